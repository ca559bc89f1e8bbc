/*
 * Turns commands, events and receipts into self-checking binary frames and parses them back. A
 * frame is an 11-byte header (four magic bytes, a kind byte, a little-endian schema version and a
 * body length), then the body, then a four-byte checksum over header and body. Encoders validate,
 * write fields through Writer and wrap them with Frame. Decoders run Verify on the whole frame and
 * then read the body through Reader in the same field order, so a field-order change on one side
 * must be mirrored on the other.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using forever.Terrain;
namespace forever.LiveState;

/// <summary>
/// IsIncompatible marks frames this code cannot interpret (unknown schema, kind, outcome or
/// durability), as opposed to frames that are malformed or corrupt.
/// </summary>
public sealed class FrameFormatException : Exception {
 public FrameFormatException(string reasonKey):this(reasonKey,false){} private FrameFormatException(string reasonKey,bool incompatible):base(reasonKey){ReasonKey=reasonKey;IsIncompatible=incompatible;}
 public static FrameFormatException Incompatible(string reasonKey)=>new(reasonKey,true); public string ReasonKey{get;} public bool IsIncompatible{get;}
}
public static partial class LiveStateCodec {
 /// <summary>
 /// The header is 4 magic + 1 kind + 2 schema + 4 length bytes. MaxBodyLength is 4 MiB plus 64 KiB
 /// (4,259,840 bytes), which leaves room above the 4 MiB event payload limit for the other fields.
 /// </summary>
 public const int HeaderLength=11; public const int TrailerLength=4; public const int MaxBodyLength=4*1024*1024+64*1024;
 /// <summary>
 /// Utf8 writes no byte-order mark and throws on invalid bytes instead of substituting characters,
 /// which is what lets Reader.String report string_invalid_utf8.
 /// </summary>
 static readonly byte[] Magic=new byte[]{(byte)'F',(byte)'L',(byte)'S',(byte)'1'}; static readonly UTF8Encoding Utf8=new(false,true);
 /// <summary>
 /// ExpectedRevision is written as a presence byte plus a 64-bit value that is always present (0
 /// when absent), so the body layout never depends on it. The Writer starts at payload size plus
 /// 128 bytes and grows if needed.
 /// </summary>
 public static byte[] Encode(CommandEnvelope command){ if(command is null) throw new ArgumentNullException(nameof(command)); if(command.SchemaVersion!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); var invalid=command.Validate(); if(invalid is not null) throw new FrameFormatException(invalid); var w=new Writer(128+command.Payload.Length); w.Guid(command.CommandId.Value);w.Guid(command.CorrelationId);w.Guid(command.CausationId);w.U8((byte)command.Dependencies.Count);foreach(var d in command.Dependencies)w.Guid(d.Value);w.Guid(command.Actor.Value);w.Guid(command.Target.Value);w.Region(command.Region);w.String(command.SourceShard.Value);w.String(command.TargetShard.Value);w.I64(command.Epoch.Value);w.U8(command.ExpectedRevision.HasValue?(byte)1:(byte)0);w.I64(command.ExpectedRevision?.Value??0);w.I64(command.SessionSequence);w.String(command.TypeKey);w.Bytes(command.Payload);w.I64(command.IssuedUtcTicks); return Frame(FrameKind.Command,command.SchemaVersion,w); }
 /// <summary>
 /// WorldTime goes out as the raw bits of its Hours value.
 /// </summary>
 public static byte[] Encode(EventRecord record){ if(record is null) throw new ArgumentNullException(nameof(record)); if(record.SchemaVersion!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); var invalid=record.Validate(); if(invalid is not null) throw new FrameFormatException(invalid); var w=new Writer(128+record.Payload.Length); w.I64(record.Sequence.Value);w.Region(record.Region);w.String(record.Shard.Value);w.I64(record.Epoch.Value);w.Guid(record.CausationCommand.Value);w.Guid(record.Entity.Value);w.I64(record.ResultRevision.Value);w.String(record.TypeKey);w.Bytes(record.Payload);w.F64(record.WorldTime.Hours); return Frame(FrameKind.Event,record.SchemaVersion,w); }
 /// <summary>
 /// A null ReasonKey is written as an empty string, so it decodes as empty, not null.
 /// </summary>
 public static byte[] Encode(Receipt receipt){ if(receipt is null) throw new ArgumentNullException(nameof(receipt)); if(receipt.SchemaVersion!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); if(receipt.CommandId.IsEmpty) throw new FrameFormatException("command_id_missing"); if((receipt.ReasonKey??string.Empty).Length>128) throw new FrameFormatException("reason_key_too_long"); var w=new Writer(96);w.Guid(receipt.CommandId.Value);w.U8((byte)receipt.Outcome);w.String(receipt.ReasonKey??string.Empty);w.String(receipt.Shard.Value);w.I64(receipt.Epoch.Value);w.I64(receipt.Revision.Value);w.I64(receipt.FirstEvent.Value);w.I64(receipt.LastEvent.Value);w.U8((byte)receipt.Durability); return Frame(FrameKind.Receipt,receipt.SchemaVersion,w); }
 /// <summary>
 /// Lets a stream reader learn a frame's full size early. It returns -1 until 11 bytes are present;
 /// otherwise it checks the magic and returns header plus body plus trailer, so a 100-byte body
 /// gives 115. It does not check the checksum or the kind.
 /// </summary>
 public static int PeekFrameLength(ReadOnlySpan<byte> buffer){ if(buffer.Length<HeaderLength) return -1; CheckMagic(buffer); var length=BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(7,4)); if(length>MaxBodyLength) throw new FrameFormatException("frame_too_large"); return HeaderLength+(int)length+TrailerLength; }
 public static FrameKind ReadKind(ReadOnlySpan<byte> frame){ Verify(frame,out var kind,out _); return kind; }
 /// <summary>
 /// ReadKind verifies the whole frame, and then each branch verifies it again before reading the
 /// body.
 /// </summary>
 public static object Decode(ReadOnlySpan<byte> frame)=>ReadKind(frame) switch { FrameKind.Command=>DecodeCommand(frame), FrameKind.Event=>DecodeEvent(frame), FrameKind.Receipt=>DecodeReceipt(frame), _=>throw FrameFormatException.Incompatible("frame_kind_unknown") };
 /// <summary>
 /// The command id and each dependency id must be non-empty, while correlation and causation ids
 /// may be Guid.Empty. More than 16 dependencies is rejected before any are read. The revision
 /// value is read even when its flag is 0, matching Encode. Validate runs last, so decoded commands
 /// meet the encoder's rules.
 /// </summary>
 public static CommandEnvelope DecodeCommand(ReadOnlySpan<byte> frame){ var body=Verify(frame,out var kind,out var schema); if(kind!=FrameKind.Command) throw new FrameFormatException("frame_kind_mismatch"); if(schema!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); var r=new Reader(body); var command=new CommandEnvelope{SchemaVersion=schema};command.CommandId=new CommandId(r.NonEmptyGuid());command.CorrelationId=r.Guid();command.CausationId=r.Guid();var dependencies=r.U8();if(dependencies>16) throw new FrameFormatException("too_many_dependencies");for(var i=0;i<dependencies;i++)command.Dependencies.Add(new CommandId(r.NonEmptyGuid()));command.Actor=r.Entity();command.Target=r.Entity();command.Region=r.Region();command.SourceShard=r.Shard();command.TargetShard=r.Shard();command.Epoch=new AuthorityEpoch(r.NonNegativeI64());var hasRevision=r.Bool();var revision=r.NonNegativeI64();command.ExpectedRevision=hasRevision?new Revision(revision):null;command.SessionSequence=r.NonNegativeI64();command.TypeKey=r.String(128);command.Payload=r.Bytes(1024*1024);command.IssuedUtcTicks=r.I64();r.End();var invalid=command.Validate();if(invalid is not null) throw new FrameFormatException(invalid);return command; }
 /// <summary>
 /// Unlike commands, an empty causation guid decodes to a default CommandId instead of failing.
 /// World time must be finite and non-negative. Payloads may reach 4 MiB here, against 1 MiB for
 /// commands.
 /// </summary>
 public static EventRecord DecodeEvent(ReadOnlySpan<byte> frame){ var body=Verify(frame,out var kind,out var schema); if(kind!=FrameKind.Event) throw new FrameFormatException("frame_kind_mismatch"); if(schema!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); var r=new Reader(body);var record=new EventRecord{SchemaVersion=schema};record.Sequence=new EventSequence(r.NonNegativeI64());record.Region=r.Region();record.Shard=r.Shard();record.Epoch=new AuthorityEpoch(r.NonNegativeI64());var causation=r.Guid();record.CausationCommand=causation==Guid.Empty?default:new CommandId(causation);record.Entity=r.Entity();record.ResultRevision=new Revision(r.NonNegativeI64());record.TypeKey=r.String(128);record.Payload=r.Bytes(4*1024*1024);var world=r.F64();if(double.IsNaN(world)||double.IsInfinity(world)||world<0) throw new FrameFormatException("world_time_invalid");record.WorldTime=new WorldTime(world);r.End();var invalid=record.Validate();if(invalid is not null) throw new FrameFormatException(invalid);return record; }
 /// <summary>
 /// Outcome must lie between Accepted and DuplicateConflict, and Durability must be at most
 /// Checkpoint; any other value is treated as incompatible. A receipt whose FirstEvent equals its
 /// LastEvent is allowed.
 /// </summary>
 public static Receipt DecodeReceipt(ReadOnlySpan<byte> frame){ var body=Verify(frame,out var kind,out var schema); if(kind!=FrameKind.Receipt) throw new FrameFormatException("frame_kind_mismatch"); if(schema!=1) throw FrameFormatException.Incompatible("schema_version_unsupported"); var r=new Reader(body);var receipt=new Receipt{SchemaVersion=schema};receipt.CommandId=new CommandId(r.NonEmptyGuid());var outcome=r.U8();if(outcome<(byte)CommandOutcome.Accepted||outcome>(byte)CommandOutcome.DuplicateConflict) throw FrameFormatException.Incompatible("outcome_unknown");receipt.Outcome=(CommandOutcome)outcome;receipt.ReasonKey=r.String(128);receipt.Shard=r.Shard();receipt.Epoch=new AuthorityEpoch(r.NonNegativeI64());receipt.Revision=new Revision(r.NonNegativeI64());receipt.FirstEvent=new EventSequence(r.NonNegativeI64());receipt.LastEvent=new EventSequence(r.NonNegativeI64());var durability=r.U8();if(durability>(byte)Durability.Checkpoint) throw FrameFormatException.Incompatible("durability_unknown");receipt.Durability=(Durability)durability;r.End();if(receipt.LastEvent<receipt.FirstEvent) throw new FrameFormatException("event_range_invalid");return receipt; }

 /// <summary>
 /// Builds the frame in one array: header, copied body, then the checksum over both, written after
 /// them. A 200-byte body gives 215 bytes, with the checksum at offset 211.
 /// </summary>
 static byte[] Frame(FrameKind kind,ushort schema,Writer body){ var length=body.Length; if(length>MaxBodyLength) throw new FrameFormatException("frame_too_large"); var output=new byte[HeaderLength+length+TrailerLength]; Magic.CopyTo(output,0); output[4]=(byte)kind; BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(5,2),schema); BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(7,4),(uint)length); body.CopyTo(output.AsSpan(HeaderLength,length)); var crc=Crc32C.Compute(output.AsSpan(0,HeaderLength+length)); BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(HeaderLength+length,4),crc); return output; }
 static void CheckMagic(ReadOnlySpan<byte> buffer){ for(var i=0;i<Magic.Length;i++) if(buffer[i]!=Magic[i]) throw new FrameFormatException("frame_magic_invalid"); }
 /// <summary>
 /// The checks run in this order: minimum size, magic, length bound, exact total (extra bytes are
 /// an error), checksum, and only then the kind byte. Because of this order, a corrupted kind byte
 /// reports frame_checksum_mismatch rather than an incompatibility. The returned body is a slice of
 /// frame, not a copy.
 /// </summary>
 static ReadOnlySpan<byte> Verify(ReadOnlySpan<byte> frame,out FrameKind kind,out ushort schema){ if(frame.Length<HeaderLength+TrailerLength) throw new FrameFormatException("frame_truncated"); CheckMagic(frame); var rawKind=frame[4]; schema=BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(5,2)); var length=BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(7,4)); if(length>MaxBodyLength) throw new FrameFormatException("frame_too_large"); var total=HeaderLength+(long)length+TrailerLength; if(frame.Length<total) throw new FrameFormatException("frame_truncated"); if(frame.Length>total) throw new FrameFormatException("frame_trailing_bytes"); var stored=BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(HeaderLength+(int)length,4)); var computed=Crc32C.Compute(frame.Slice(0,HeaderLength+(int)length)); if(stored!=computed) throw new FrameFormatException("frame_checksum_mismatch"); if(rawKind<(byte)FrameKind.Command||rawKind>(byte)FrameKind.Receipt) throw FrameFormatException.Incompatible("frame_kind_unknown"); kind=(FrameKind)rawKind; return frame.Slice(HeaderLength,(int)length); }
 /// <summary>
 /// Reserve hands out the next count bytes and advances Length. When space runs out it doubles
 /// capacity under overflow checking, so 120 of 128 used plus 20 requested grows to 256. Each
 /// reserved span must be filled before the next call, since a resize moves the buffer.
 /// </summary>
 sealed class Writer { byte[] buffer; public int Length{get;private set;} public Writer(int capacity){buffer=new byte[Math.Max(16,capacity)];} Span<byte> Reserve(int count){ if(Length+count>buffer.Length){int capacity=buffer.Length;while(capacity<Length+count)capacity=checked(capacity*2);Array.Resize(ref buffer,capacity);} var span=buffer.AsSpan(Length,count);Length+=count;return span;} public void CopyTo(Span<byte> target)=>buffer.AsSpan(0,Length).CopyTo(target);
   /// <summary>
   /// Bytes writes a 32-bit length prefix. String writes a 16-bit UTF-8 byte count (at most 65,535
   /// bytes). Region writes a presence byte, then face, depth and path.
   /// </summary>
   public void U8(byte value)=>Reserve(1)[0]=value; public void I64(long value)=>BinaryPrimitives.WriteInt64LittleEndian(Reserve(8),value); public void F64(double value)=>BinaryPrimitives.WriteInt64LittleEndian(Reserve(8),BitConverter.DoubleToInt64Bits(value)); public void Guid(Guid value){if(!value.TryWriteBytes(Reserve(16)))throw new InvalidOperationException("guid_write_failed");} public void Bytes(byte[] value){BinaryPrimitives.WriteInt32LittleEndian(Reserve(4),value.Length);value.AsSpan().CopyTo(Reserve(value.Length));} public void String(string value){value??=string.Empty;var count=Utf8.GetByteCount(value);if(count>ushort.MaxValue)throw new FrameFormatException("string_too_long");BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2),(ushort)count);Utf8.GetBytes(value,Reserve(count));} public void Region(RegionId region){if(region.IsEmpty){U8(0);return;}U8(1);U8(region.Key.Face);U8(region.Key.Depth);BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8),region.Key.Path);} }
 ref partial struct Reader { readonly ReadOnlySpan<byte> data; int position; public Reader(ReadOnlySpan<byte> data){this.data=data;position=0;} public byte U8()=>Take(1)[0]; public bool Bool(){var value=U8();if(value>1)throw new FrameFormatException("bool_invalid");return value==1;} public long I64()=>BinaryPrimitives.ReadInt64LittleEndian(Take(8)); public long NonNegativeI64(){var value=I64();if(value<0)throw new FrameFormatException("negative_value");return value;} public double F64()=>BitConverter.Int64BitsToDouble(I64()); public Guid Guid()=>new(Take(16)); public Guid NonEmptyGuid(){var value=Guid();if(value==System.Guid.Empty)throw new FrameFormatException("id_missing");return value;} public EntityId Entity(){var value=Guid();return value==System.Guid.Empty?default:new EntityId(value);}
   /// <summary>
   /// Bytes rejects negative or over-limit counts and returns a copy that outlives the frame.
   /// String's limit counts decoded characters, not bytes. An empty shard string becomes the
   /// default ShardId.
   /// </summary>
   public byte[] Bytes(int max){var count=BinaryPrimitives.ReadInt32LittleEndian(Take(4));if(count<0||count>max)throw new FrameFormatException("payload_too_large");return Take(count).ToArray();} public string String(int maxChars){var count=BinaryPrimitives.ReadUInt16LittleEndian(Take(2));string value;try{value=Utf8.GetString(Take(count));}catch(DecoderFallbackException){throw new FrameFormatException("string_invalid_utf8");}if(value.Length>maxChars)throw new FrameFormatException("string_too_long");return value;} public ShardId Shard(){var value=String(ShardId.MaxLength);if(value.Length==0)return default;if(!ShardId.IsValid(value))throw new FrameFormatException("shard_id_invalid");return new(value);}
   /// <summary>
   /// The path may use only its low 2×depth bits, so at depth 3 it must be under 64. A flag other
   /// than 0 or 1 is rejected.
   /// </summary>
   public RegionId Region(){var flag=U8();if(flag==0)return default;if(flag!=1)throw new FrameFormatException("region_flag_invalid");var face=U8();var depth=U8();var path=BinaryPrimitives.ReadUInt64LittleEndian(Take(8));if(face>=20||depth<1||depth>12)throw new FrameFormatException("region_invalid");if((path>>(2*depth))!=0)throw new FrameFormatException("region_invalid");return new(new ChunkKey(face,depth,path));} }
}
