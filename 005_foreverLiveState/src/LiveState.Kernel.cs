/*
 * Value types used as identifiers and counters. Each wraps a Guid, a string or a long
 * (DefinitionRef adds an int version), checks its range in the constructor and compares by value.
 * A default struct value skips those checks, which is how the empty and None values arise.
 */
using System;

namespace forever.LiveState;
/// <summary>
/// The constructor refuses Guid.Empty, so only default(TransactionId) is empty. ToString gives 32
/// hex digits without hyphens.
/// </summary>
public readonly struct TransactionId : IEquatable<TransactionId> { public readonly Guid Value; public TransactionId(Guid value){ if(value==Guid.Empty) throw new ArgumentException("transaction_id_empty",nameof(value)); Value=value; } public static TransactionId New()=>new TransactionId(Guid.NewGuid()); public bool IsEmpty=>Value==Guid.Empty; public bool Equals(TransactionId other)=>Value==other.Value; public override bool Equals(object? obj)=>obj is TransactionId v&&Equals(v); public override int GetHashCode()=>Value.GetHashCode(); public static bool operator==(TransactionId a,TransactionId b)=>a.Equals(b); public static bool operator!=(TransactionId a,TransactionId b)=>!a.Equals(b); public override string ToString()=>Value.ToString("N"); }
/// <summary>
/// Equality and hashing are ordinal. The default value's Value is the empty string and IsEmpty is
/// true, yet new ShardId("") throws.
/// </summary>
public readonly struct ShardId : IEquatable<ShardId> {
 public const int MaxLength=64; readonly string? value;
 public ShardId(string value){ if(!IsValid(value)) throw new ArgumentException("shard_id_invalid",nameof(value)); this.value=value; }
 public string Value=>value??string.Empty; public bool IsEmpty=>string.IsNullOrEmpty(value);
 /// <summary>
 /// Valid ids are 1 to 64 characters of lowercase a-z, digits and hyphens, with no hyphen at either
 /// end. For example, "eu-west-2" passes, while "-a", "a-" and "EU" fail.
 /// </summary>
 public static bool IsValid(string? value){ if(string.IsNullOrEmpty(value)||value.Length>MaxLength) return false; if(value[0]=='-'||value[^1]=='-') return false; foreach(var c in value) if(!((c is>='a' and<='z')||(c is>='0' and<='9')||c=='-')) return false; return true; }
 public bool Equals(ShardId other)=>string.Equals(Value,other.Value,StringComparison.Ordinal); public override bool Equals(object? obj)=>obj is ShardId v&&Equals(v); public override int GetHashCode()=>StringComparer.Ordinal.GetHashCode(Value); public static bool operator==(ShardId a,ShardId b)=>a.Equals(b); public static bool operator!=(ShardId a,ShardId b)=>!a.Equals(b); public override string ToString()=>Value;
}
/// <summary>
/// A revision is never negative, and Initial is 0. Next uses checked arithmetic, so stepping past
/// long.MaxValue throws OverflowException instead of wrapping.
/// </summary>
public readonly struct Revision : IEquatable<Revision>,IComparable<Revision> { public static readonly Revision Initial=new(0); public readonly long Value; public Revision(long value){ if(value<0) throw new ArgumentOutOfRangeException(nameof(value)); Value=value; } public Revision Next()=>new(checked(Value+1)); public bool Equals(Revision other)=>Value==other.Value; public override bool Equals(object? obj)=>obj is Revision v&&Equals(v); public override int GetHashCode()=>Value.GetHashCode(); public int CompareTo(Revision other)=>Value.CompareTo(other.Value); public static bool operator==(Revision a,Revision b)=>a.Value==b.Value; public static bool operator!=(Revision a,Revision b)=>a.Value!=b.Value; public static bool operator<(Revision a,Revision b)=>a.Value<b.Value; public static bool operator>(Revision a,Revision b)=>a.Value>b.Value; public static bool operator<=(Revision a,Revision b)=>a.Value<=b.Value; public static bool operator>=(Revision a,Revision b)=>a.Value>=b.Value; }
/// <summary>
/// None (0) is the default and is not IsValid; First is 1. Next throws on overflow.
/// </summary>
public readonly struct AuthorityEpoch : IEquatable<AuthorityEpoch>,IComparable<AuthorityEpoch> { public static readonly AuthorityEpoch None=default; public static readonly AuthorityEpoch First=new(1); public readonly long Value; public AuthorityEpoch(long value){ if(value<0) throw new ArgumentOutOfRangeException(nameof(value)); Value=value; } public bool IsValid=>Value>0; public AuthorityEpoch Next()=>new(checked(Value+1)); public bool Equals(AuthorityEpoch other)=>Value==other.Value; public override bool Equals(object? obj)=>obj is AuthorityEpoch v&&Equals(v); public override int GetHashCode()=>Value.GetHashCode(); public int CompareTo(AuthorityEpoch other)=>Value.CompareTo(other.Value); public static bool operator==(AuthorityEpoch a,AuthorityEpoch b)=>a.Value==b.Value; public static bool operator!=(AuthorityEpoch a,AuthorityEpoch b)=>a.Value!=b.Value; public static bool operator<(AuthorityEpoch a,AuthorityEpoch b)=>a.Value<b.Value; public static bool operator>(AuthorityEpoch a,AuthorityEpoch b)=>a.Value>b.Value; public static bool operator<=(AuthorityEpoch a,AuthorityEpoch b)=>a.Value<=b.Value; public static bool operator>=(AuthorityEpoch a,AuthorityEpoch b)=>a.Value>=b.Value; }
/// <summary>
/// Only ==, !=, &lt; and &gt; are defined as operators; use CompareTo for &lt;= or &gt;=.
/// </summary>
public readonly struct EventSequence : IEquatable<EventSequence>,IComparable<EventSequence> { public static readonly EventSequence None=default; public readonly long Value; public EventSequence(long value){ if(value<0) throw new ArgumentOutOfRangeException(nameof(value)); Value=value; } public EventSequence Next()=>new(checked(Value+1)); public bool Equals(EventSequence other)=>Value==other.Value; public override bool Equals(object? obj)=>obj is EventSequence v&&Equals(v); public override int GetHashCode()=>Value.GetHashCode(); public int CompareTo(EventSequence other)=>Value.CompareTo(other.Value); public static bool operator==(EventSequence a,EventSequence b)=>a.Value==b.Value; public static bool operator!=(EventSequence a,EventSequence b)=>a.Value!=b.Value; public static bool operator<(EventSequence a,EventSequence b)=>a.Value<b.Value; public static bool operator>(EventSequence a,EventSequence b)=>a.Value>b.Value; }
/// <summary>
/// No ordering operators are defined, so compare generations through CompareTo.
/// </summary>
public readonly struct CheckpointGeneration : IEquatable<CheckpointGeneration>,IComparable<CheckpointGeneration> { public static readonly CheckpointGeneration None=default; public readonly long Value; public CheckpointGeneration(long value){ if(value<0) throw new ArgumentOutOfRangeException(nameof(value)); Value=value; } public CheckpointGeneration Next()=>new(checked(Value+1)); public bool Equals(CheckpointGeneration other)=>Value==other.Value; public override bool Equals(object? obj)=>obj is CheckpointGeneration v&&Equals(v); public override int GetHashCode()=>Value.GetHashCode(); public int CompareTo(CheckpointGeneration other)=>Value.CompareTo(other.Value); public static bool operator==(CheckpointGeneration a,CheckpointGeneration b)=>a.Value==b.Value; public static bool operator!=(CheckpointGeneration a,CheckpointGeneration b)=>a.Value!=b.Value; }
/// <summary>
/// Keys must be 1 to 128 characters and versions positive. default(DefinitionRef) escapes this with
/// Key "" and Version 0. Two refs are equal only if key (ordinal) and version both match.
/// </summary>
public readonly struct DefinitionRef : IEquatable<DefinitionRef> { public const int MaxKeyLength=128; readonly string? key; public readonly int Version; public DefinitionRef(string key,int version){ if(string.IsNullOrEmpty(key)||key.Length>MaxKeyLength) throw new ArgumentException("definition_key_invalid",nameof(key)); if(version<=0) throw new ArgumentOutOfRangeException(nameof(version)); this.key=key; Version=version; } public string Key=>key??string.Empty; public bool Equals(DefinitionRef other)=>string.Equals(Key,other.Key,StringComparison.Ordinal)&&Version==other.Version; public override bool Equals(object? obj)=>obj is DefinitionRef v&&Equals(v); public override int GetHashCode()=>HashCode.Combine(StringComparer.Ordinal.GetHashCode(Key),Version); }
