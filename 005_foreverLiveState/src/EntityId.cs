/*
 * Wraps a Guid as an entity identity with value equality, Guid ordering and a hyphen-free hex
 * string, so it works as a dictionary key and a sort key.
 */
using System;

namespace forever.LiveState
{
    /// <summary>Stable identity of a device, creature, player body, item, or aggregate entity.</summary>
    public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
    {
        public readonly Guid Value;
        public EntityId(Guid value)
        {
            // Only explicit construction rejects the empty Guid; default(EntityId) is empty, which
            // IsEmpty detects.
            if (value == Guid.Empty) throw new ArgumentException("entity_id_empty", nameof(value));
            Value = value;
        }
        public static EntityId New() => new EntityId(Guid.NewGuid());
        public bool IsEmpty => Value == Guid.Empty;
        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId entity && Equals(entity);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(EntityId other) => Value.CompareTo(other.Value);
        public static bool operator ==(EntityId a, EntityId b) => a.Equals(b);
        public static bool operator !=(EntityId a, EntityId b) => !a.Equals(b);
        public override string ToString() => Value.ToString("N");
    }
}
