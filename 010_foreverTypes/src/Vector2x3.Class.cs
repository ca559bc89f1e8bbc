/*
 * Stores a pair of Unity Vector3 values as six protobuf-net serialized floats. V1 and V2 convert
 * between these floats and Vector3 for Unity code, and the two constructors fill them as an empty
 * object or from two vectors.
 */
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace forever.Types
{
    [ProtoBuf.ProtoContract()]
    public class Vector2x3 : ProtoBuf.IExtensible
    {
        /// <summary>
        /// Holds wire fields that match none of members 1 to 6, so they survive a read-then-write
        /// round trip.
        /// </summary>
        private ProtoBuf.IExtension __pbn__extensionData;

        /// <summary>
        /// These field numbers fix the wire layout, and changing them would misread previously
        /// written data.
        /// </summary>
        [ProtoBuf.ProtoMember(1, Name = @"x1")]
        public float X1 {get; set; }

        [ProtoBuf.ProtoMember(2, Name = @"y1")]
        public float Y1 {get; set; }

        [ProtoBuf.ProtoMember(3, Name = @"z1")]
        public float Z1 {get; set; }

        [ProtoBuf.ProtoMember(4, Name = @"x2")]
        public float X2 {get; set; }

        [ProtoBuf.ProtoMember(5, Name = @"y2")]
        public float Y2 {get; set; }

        [ProtoBuf.ProtoMember(6, Name = @"z2")]
        public float Z2 {get; set; }

        public Vector2x3() {}

        public Vector2x3(Vector3 v1, Vector3 v2)
        {
            X1 = v1.x;
            Y1 = v1.y;
            Z1 = v1.z;

            X2 = v2.x;
            Y2 = v2.y;
            Z2 = v2.z;
        }
        
        /// <summary>
        /// Not serialized itself. Each get returns a fresh Vector3, so assigning a component like
        /// V1.x changes only that copy, not X1.
        /// </summary>
        public Vector3 V1
        {
            get => new Vector3(X1, Y1, Z1);
            set
            {
                X1 = value.x;
                Y1 = value.y;
                Z1 = value.z;
            }
        }

        public Vector3 V2
        {
            get => new Vector3(X2, Y2, Z2);
            set
            {
                X2 = value.x;
                Y2 = value.y;
                Z2 = value.z;
            }
        }

        ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        
    }
}
