/*
 * Pins the binary frame codec and its supporting pieces. Commands, events and receipts are encoded
 * to frames and decoded back, with a CRC-32C trailer over the rest of the frame. The tests tamper
 * with single bytes and then reseal the checksum, so a change can get past the CRC and reach the
 * deeper checks. Failures surface as a FrameFormatException carrying a reason key and an
 * IsIncompatible flag, which separates corrupt input from input of an unsupported version or kind.
 * The payload reader/writer pair, command validation and command fingerprinting are covered here
 * too. The Command factory is shared with the other LiveState test classes.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using forever.LiveState;
using Xunit;

namespace Program.Tests.LiveState;

public class CodecTests
{
    /// <summary>
    /// Builds a complete, valid command aimed at shard eu-west-2 at the first epoch with the
    /// initial expected revision. Each call gets fresh command, correlation and target ids, so two
    /// calls never share an identity.
    /// </summary>
    internal static CommandEnvelope Command(EntityId actor = default, long sequence = 0, byte[] payload = null) => new CommandEnvelope
    {
        CommandId = CommandId.New(), CorrelationId = Guid.NewGuid(), Actor = actor, Target = EntityId.New(),
        Region = RegionId.Parse("7-0123"), SourceShard = new ShardId("eu-west-1"), TargetShard = new ShardId("eu-west-2"),
        Epoch = AuthorityEpoch.First, ExpectedRevision = Revision.Initial, TypeKey = "build.place",
        Payload = payload ?? new byte[] { 1, 2, 3 }, SessionSequence = sequence, IssuedUtcTicks = 1000,
    };

    /// <summary>
    /// Recomputes CRC-32C over everything but the last four bytes and writes it little-endian into
    /// that trailer. The frame is changed in place and also returned, so a tampered frame passes
    /// the checksum and reaches the later checks.
    /// </summary>
    static byte[] Resealed(byte[] frame)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(frame.Length - 4), Crc32C.Compute(frame.AsSpan(0, frame.Length - 4)));
        return frame;
    }

    static FrameFormatException Refused(byte[] frame) => Assert.Throws<FrameFormatException>(() => LiveStateCodec.Decode(frame));

    [Fact]
    public void Command_frame_round_trips_and_a_corrupt_crc_is_refused()
    {
        var command = Command(EntityId.New(), 4);
        command.Dependencies.Add(CommandId.New());
        byte[] frame = LiveStateCodec.Encode(command);

        // PeekFrameLength reads the whole frame's length from the header alone, and returns -1
        // when even the header is not fully present.
        Assert.Equal(frame.Length, LiveStateCodec.PeekFrameLength(frame));
        Assert.Equal(-1, LiveStateCodec.PeekFrameLength(frame.AsSpan(0, LiveStateCodec.HeaderLength - 1)));
        var back = Assert.IsType<CommandEnvelope>(LiveStateCodec.Decode(frame));
        // Equal fingerprints stand for an equal command body without comparing every field one by
        // one; the initial expected revision must survive as a value, not turn into null.
        Assert.True(CommandBinding.SameFingerprint(CommandBinding.Fingerprint(command), CommandBinding.Fingerprint(back)));
        Assert.Equal(Revision.Initial, back.ExpectedRevision);

        // Flipping one bit three bytes into the body changes the checksum, and the frame is
        // refused as corrupt, not as incompatible.
        frame[LiveStateCodec.HeaderLength + 3] ^= 0x10;
        var error = Refused(frame);
        Assert.Equal("frame_checksum_mismatch", error.ReasonKey);
        Assert.False(error.IsIncompatible);
    }

    [Fact]
    public void Malformed_frames_are_told_apart_from_incompatible_ones()
    {
        byte[] Frame() => LiveStateCodec.Encode(Command());
        // A flipped kind byte is caught by the checksum first; resealed, it is an unknown kind.
        var kind = Frame(); kind[4] = 9;
        // The kind byte sits at offset 4; until the checksum is resealed, the CRC mismatch is what
        // gets reported.
        Assert.Equal("frame_checksum_mismatch", Refused(kind).ReasonKey);
        var unknown = Refused(Resealed(kind));
        Assert.Equal("frame_kind_unknown", unknown.ReasonKey);
        Assert.True(unknown.IsIncompatible);

        var frame = Frame();
        // One extra byte after a valid frame, or one byte missing, is refused with distinct
        // reasons, so the decoder never accepts a frame whose length disagrees with its header.
        Assert.Equal("frame_trailing_bytes", Refused([.. frame, 0]).ReasonKey);
        Assert.Equal("frame_truncated", Refused(frame[..^1]).ReasonKey);
        var magic = Frame(); magic[0] = (byte)'X';
        Assert.Equal("frame_magic_invalid", Refused(magic).ReasonKey);
        // A valid command frame passed to DecodeEvent is refused, because the typed decoders check
        // the frame's kind.
        Assert.Equal("frame_kind_mismatch", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeEvent(frame)).ReasonKey);
        // The body length is a little-endian uint32 at offset 7; one past MaxBodyLength makes
        // PeekFrameLength throw instead of returning a length.
        var huge = Frame(); BinaryPrimitives.WriteUInt32LittleEndian(huge.AsSpan(7), LiveStateCodec.MaxBodyLength + 1u);
        Assert.Equal("frame_too_large", Assert.Throws<FrameFormatException>(() => LiveStateCodec.PeekFrameLength(huge)).ReasonKey);

        var schema = Command(); schema.SchemaVersion = 2;
        // The encoder refuses an unsupported schema version as incompatible and an empty type key
        // as invalid, so bad frames are stopped on the sending side.
        Assert.True(Assert.Throws<FrameFormatException>(() => LiveStateCodec.Encode(schema)).IsIncompatible);
        var invalid = Command(); invalid.TypeKey = "";
        Assert.Equal("type_key_invalid", Assert.Throws<FrameFormatException>(() => LiveStateCodec.Encode(invalid)).ReasonKey);
    }

    [Fact]
    public void Event_and_receipt_frames_carry_the_top_enum_values_and_refuse_higher_ones()
    {
        var record = new EventRecord
        {
            Sequence = new EventSequence(5), Region = RegionId.Parse("2-31"), Shard = new ShardId("eu-1"), Epoch = AuthorityEpoch.First,
            Entity = EntityId.New(), ResultRevision = new Revision(3), TypeKey = "tree.felled", Payload = new byte[] { 9 }, WorldTime = new WorldTime(12.5),
        };
        var ev = Assert.IsType<EventRecord>(LiveStateCodec.Decode(LiveStateCodec.Encode(record)));
        Assert.Equal((record.Sequence, record.Region, record.Shard, record.Entity, record.ResultRevision, record.WorldTime),
            (ev.Sequence, ev.Region, ev.Shard, ev.Entity, ev.ResultRevision, ev.WorldTime));
        // A record encoded without a causation command decodes with an empty one.
        Assert.True(ev.CausationCommand.IsEmpty);
        record.Sequence = EventSequence.None;
        // EventSequence.None is refused when encoding, so a record must carry a real sequence.
        Assert.Equal("sequence_invalid", Assert.Throws<FrameFormatException>(() => LiveStateCodec.Encode(record)).ReasonKey);

        var receipt = Receipt.For(CommandId.New(), CommandOutcome.DuplicateConflict, "id_reused");
        receipt.Durability = Durability.Checkpoint; receipt.FirstEvent = receipt.LastEvent = new EventSequence(4);
        byte[] frame = LiveStateCodec.Encode(receipt);
        var back = LiveStateCodec.DecodeReceipt(frame);
        Assert.Equal((receipt.CommandId, CommandOutcome.DuplicateConflict, "id_reused", Durability.Checkpoint),
            (back.CommandId, back.Outcome, back.ReasonKey, back.Durability));

        // The test treats the byte at HeaderLength + 16 as the receipt outcome; 11 is refused as
        // outcome_unknown once the frame is resealed.
        var outcome = (byte[])frame.Clone(); outcome[LiveStateCodec.HeaderLength + 16] = 11;
        Assert.Equal("outcome_unknown", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeReceipt(Resealed(outcome))).ReasonKey);
        // The byte just before the four-byte CRC trailer holds durability; one past Checkpoint is
        // refused as incompatible.
        var durability = (byte[])frame.Clone(); durability[^5] = (byte)Durability.Checkpoint + 1;
        Assert.True(Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeReceipt(Resealed(durability))).IsIncompatible);
        receipt.FirstEvent = new EventSequence(6);
        // A receipt whose first event is 6 and last event is 4 is refused with
        // event_range_invalid.
        Assert.Equal("event_range_invalid", Assert.Throws<FrameFormatException>(() => LiveStateCodec.DecodeReceipt(LiveStateCodec.Encode(receipt))).ReasonKey);
    }

    [Fact]
    public void Crc32c_matches_the_castagnoli_check_value_and_chains()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        // 0xE3069283 is the standard CRC-32C check value for the ASCII digits 1 to 9.
        Assert.Equal(0xE3069283u, Crc32C.Compute(data));
        // Append continues a CRC from a prior result, so checksumming the first four bytes and
        // then appending the rest gives the same value as one pass.
        Assert.Equal(Crc32C.Compute(data), Crc32C.Append(Crc32C.Compute(data.AsSpan(0, 4)), data.AsSpan(4)));
    }

    [Fact]
    public void Payload_reader_reads_what_the_writer_wrote_and_refuses_bad_input()
    {
        var region = RegionId.Parse("19-3210");
        // The writer methods chain; default entity and region values are written and must read
        // back as empty.
        var writer = new PayloadWriter(16).U8(7).Bool(true).I32(-5).I64(long.MinValue).F64(0.25).Entity(default)
            .String("Grüße €").Bytes(new byte[100]).Region(region).Region(default);
        var reader = new PayloadReader(writer.ToArray());
        Assert.Equal(((byte)7, true, -5, long.MinValue, 0.25), (reader.U8(), reader.Bool(), reader.I32(), reader.I64(), reader.F64()));
        Assert.True(reader.Entity().IsEmpty);
        // The limit passed to String here is 7, which the seven-character text meets even though
        // its UTF-8 form is longer.
        Assert.Equal("Grüße €", reader.String(7));
        Assert.Equal(100, reader.Bytes(100).Length);
        Assert.Equal(region, reader.Region());
        Assert.True(reader.Region().IsEmpty);
        reader.End();

        // End is always called after the read, so leftover bytes fail the case just as truncation
        // or bad values do.
        string Fails(byte[] data, Action<PayloadReader> read) => Assert.Throws<FrameFormatException>(() => { var r = new PayloadReader(data); read(r); r.End(); }).ReasonKey;
        Assert.Equal("region_invalid", Fails(new PayloadWriter().Region(new RegionId(new forever.Terrain.ChunkKey(5, 2, 16))).ToArray(), r => r.Region()));
        Assert.Equal("bool_invalid", Fails(new byte[] { 2 }, r => r.Bool()));
        Assert.Equal("string_too_long", Fails(new PayloadWriter().String("abcd").ToArray(), r => r.String(3)));
        Assert.Equal("string_invalid_utf8", Fails(new byte[] { 1, 0, 0xFF }, r => r.String(8)));
        // A byte run longer than the reader's limit is refused, and so are too few bytes for an
        // I64 and an unread byte after an I32.
        Assert.Equal("payload_too_large", Fails(new PayloadWriter().Bytes(new byte[5]).ToArray(), r => r.Bytes(4)));
        Assert.Equal("payload_truncated", Fails(new byte[4], r => r.I64()));
        Assert.Equal("payload_trailing_bytes", Fails(new byte[5], r => r.I32()));
        // The writer refuses NaN with an ArgumentException rather than a FrameFormatException,
        // because it is a caller error, not bad input.
        Assert.Throws<ArgumentException>(() => new PayloadWriter().F64(double.NaN));
    }

    [Fact]
    public void Command_validation_and_fingerprint_follow_their_rules()
    {
        string Reason(Action<CommandEnvelope> change) { var c = Command(); change(c); return c.Validate(); }
        Assert.Null(Reason(_ => { }));
        // Validate returns a reason key for the first rule broken, or null for a valid command; 17
        // dependencies are already too many.
        Assert.Equal("dependency_self", Reason(c => c.Dependencies.Add(c.CommandId)));
        var dep = CommandId.New();
        Assert.Equal("dependency_duplicate", Reason(c => { c.Dependencies.Add(dep); c.Dependencies.Add(dep); }));
        Assert.Equal("too_many_dependencies", Reason(c => { for (int i = 0; i < 17; i++) c.Dependencies.Add(CommandId.New()); }));
        Assert.Equal("payload_too_large", Reason(c => c.Payload = new byte[CommandEnvelope.MaxPayloadBytes + 1]));
        Assert.Equal("session_sequence_negative", Reason(c => c.SessionSequence = -1));
        Assert.Equal("issued_time_invalid", Reason(c => c.IssuedUtcTicks = -1));

        var command = Command(); CommandId a = CommandId.New(), b = CommandId.New();
        command.Dependencies.AddRange(new[] { a, b });
        byte[] print = CommandBinding.Fingerprint(command);
        // Dependency order does not change the fingerprint, so reversing the list still matches.
        command.Dependencies.Reverse();
        Assert.True(CommandBinding.SameFingerprint(print, CommandBinding.Fingerprint(command)));
        // A null expected revision gives a different fingerprint from Revision.Initial, so the two
        // are not treated as the same.
        command.ExpectedRevision = null;
        Assert.False(CommandBinding.SameFingerprint(print, CommandBinding.Fingerprint(command)));
        // Fingerprints of different lengths never match, and Canonical throws when given a 31-byte
        // destination.
        Assert.False(CommandBinding.SameFingerprint(print, print[..31]));
        Assert.Throws<ArgumentException>(() => CommandBinding.Canonical(command, new byte[31]));
    }
}
