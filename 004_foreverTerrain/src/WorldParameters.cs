/*
 * Holds the seeded settings of one planet, checks their ranges, and turns them into a fixed
 * little-endian byte layout and back. ToBytes writes a version byte and then every field in
 * declaration order. FromBytes reads the same order, demands the exact length and reruns Validate,
 * so any object it returns has passed the same checks as a hand-built one. TerrainDetails is left
 * out of the bytes, so two parameter sets that differ only there give equal images.
 */
using System;
using System.Globalization;
using System.IO;

namespace forever.Terrain
{
    /// <summary>Seeded description of one planet; its byte image is the WORLD_PARAMETERS body and the cache identity.</summary>
    public sealed class WorldParameters
    {
        /// <summary>
        /// FromBytes refuses any image whose first byte differs from this, so a changed field list
        /// needs a new value here.
        /// </summary>
        const byte FormatVersion = 1;

        public int Seed;
        public double Radius = 2000.0;
        public double SeaLevel;
        public double ReliefScale = 1.0;
        public double TectonicStrength = 1.0;
        /// <summary>Zero or less draws the count from the seed.</summary>
        public int PlateCount;
        /// <summary>Zero or less draws the fraction from the seed.</summary>
        public double OceanFraction;
        /// <summary>Zero or less uses TectonicPlates.DefaultBoundaryWidth.</summary>
        public double BoundaryWidth;
        public double RegionSize = 500.0;
        public double RegionBlend = 60.0;
        public int ColliderDepth = 10;
        public int PatchSegments = 16;
        public int RenderDepth = 10;
        public double HydrologyCellArea = 2500.0;
        public int HydrologyMaxDepth = 10;
        public TerrainMode Mode = TerrainMode.Managed;

        /// <summary>Imported nature details; travel beside the parameters, not in their bytes.</summary>
        public TerrainDetailsDocument TerrainDetails { get; set; }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for the first field out of range; FromBytes turns
        /// that into InvalidDataException carrying the field name.
        /// </summary>
        public void Validate()
        {
            // Written as !(x > 0) so that NaN, for which every comparison is false, also fails;
            // infinity is checked separately.
            if (!(Radius > 0.0) || double.IsInfinity(Radius)) throw new ArgumentOutOfRangeException(nameof(Radius));
            // One exception covers all three fields and names SeaLevel whichever of them is not
            // finite.
            if (!Finite(SeaLevel) || !Finite(OceanFraction) || !Finite(BoundaryWidth))
                throw new ArgumentOutOfRangeException(nameof(SeaLevel), "World parameters must be finite.");
            if (!(ReliefScale >= 0.0) || !Finite(ReliefScale)) throw new ArgumentOutOfRangeException(nameof(ReliefScale));
            if (!(TectonicStrength >= 0.0) || !Finite(TectonicStrength)) throw new ArgumentOutOfRangeException(nameof(TectonicStrength));
            if (!(RegionSize > 0.0) || !Finite(RegionSize)) throw new ArgumentOutOfRangeException(nameof(RegionSize));
            if (!(RegionBlend >= 0.0) || !Finite(RegionBlend)) throw new ArgumentOutOfRangeException(nameof(RegionBlend));
            // The uint cast folds the negative case into one comparison: -1 becomes 4294967295,
            // which exceeds ChunkKey.MaxDepth, so the accepted range is 0 to MaxDepth.
            if ((uint)ColliderDepth > ChunkKey.MaxDepth) throw new ArgumentOutOfRangeException(nameof(ColliderDepth));
            if ((uint)RenderDepth > ChunkKey.MaxDepth) throw new ArgumentOutOfRangeException(nameof(RenderDepth));
            if (PatchSegments < 1) throw new ArgumentOutOfRangeException(nameof(PatchSegments));
            // Zero is allowed here; NaN fails because of the negated comparison.
            if (!(HydrologyCellArea >= 0.0)) throw new ArgumentOutOfRangeException(nameof(HydrologyCellArea));
            // Same uint cast, allowing depths 0 to 12.
            if ((uint)HydrologyMaxDepth > 12) throw new ArgumentOutOfRangeException(nameof(HydrologyMaxDepth));
            // Needed because FromBytes casts any byte to TerrainMode, so an undefined value can
            // arrive.
            if (!Enum.IsDefined(typeof(TerrainMode), Mode)) throw new ArgumentOutOfRangeException(nameof(Mode));
        }

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Produces 98 bytes: the version and mode bytes, six 4-byte ints and nine 8-byte doubles.
        /// Validate is not called, so out-of-range values are written as they are and only refused
        /// when read back.
        /// </summary>
        public byte[] ToBytes()
        {
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory);
            writer.Write(FormatVersion);
            writer.Write(Seed);
            writer.Write(Radius);
            writer.Write(SeaLevel);
            writer.Write(ReliefScale);
            writer.Write(TectonicStrength);
            writer.Write(PlateCount);
            writer.Write(OceanFraction);
            writer.Write(BoundaryWidth);
            writer.Write(RegionSize);
            writer.Write(RegionBlend);
            writer.Write(ColliderDepth);
            writer.Write(PatchSegments);
            writer.Write(RenderDepth);
            writer.Write(HydrologyCellArea);
            writer.Write(HydrologyMaxDepth);
            // Mode is stored as one byte; FromBytes reads it back with a plain cast.
            writer.Write((byte)Mode);
            // Flushes the writer so every written byte is in the stream before it is copied out.
            writer.Flush();
            return memory.ToArray();
        }

        /// <summary>Reads a ToBytes image; a wrong version, a short or a long body throws InvalidDataException.</summary>
        public static WorldParameters FromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using var reader = new BinaryReader(new MemoryStream(data));
            try
            {
                // Reading past the end throws EndOfStreamException, which the catch below turns
                // into a truncation error.
                if (reader.ReadByte() != FormatVersion) throw new InvalidDataException("unknown world parameters format");
                // Object initialisers assign in written order, so the reads consume the stream in
                // exactly the sequence ToBytes wrote.
                var parameters = new WorldParameters
                {
                    Seed = reader.ReadInt32(),
                    Radius = reader.ReadDouble(),
                    SeaLevel = reader.ReadDouble(),
                    ReliefScale = reader.ReadDouble(),
                    TectonicStrength = reader.ReadDouble(),
                    PlateCount = reader.ReadInt32(),
                    OceanFraction = reader.ReadDouble(),
                    BoundaryWidth = reader.ReadDouble(),
                    RegionSize = reader.ReadDouble(),
                    RegionBlend = reader.ReadDouble(),
                    ColliderDepth = reader.ReadInt32(),
                    PatchSegments = reader.ReadInt32(),
                    RenderDepth = reader.ReadInt32(),
                    HydrologyCellArea = reader.ReadDouble(),
                    HydrologyMaxDepth = reader.ReadInt32(),
                    Mode = (TerrainMode)reader.ReadByte()
                };
                // The body has a fixed size, so any byte left after Mode is refused.
                if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("trailing world parameters bytes");
                // Validation runs on the decoded values; its ArgumentOutOfRangeException is
                // reported below with the field name.
                parameters.Validate();
                return parameters;
            }
            catch (EndOfStreamException e)
            {
                throw new InvalidDataException("truncated world parameters", e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new InvalidDataException("invalid world parameters: " + e.ParamName, e);
            }
        }

        /// <summary>
        /// Only the planet-shape fields appear; the region, depth and hydrology settings are not
        /// printed. Invariant culture keeps decimal points stable.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "seed={0} radius={1} sea={2} relief={3} tectonic={4} plates={5} ocean={6} mode={7}",
            Seed, Radius, SeaLevel, ReliefScale, TectonicStrength, PlateCount, OceanFraction, Mode);
    }
}
