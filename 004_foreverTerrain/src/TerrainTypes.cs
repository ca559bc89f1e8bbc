namespace forever.Terrain
{
    /// <summary>Liquid of a standing body; a byte in the basin cache.</summary>
    public enum LiquidKind : byte { Water, Lava }

    /// <summary>Salt classes come first (IsSalt is Class &lt;= Strait), lakes from LargeLake on; a byte in the hydrology cache.</summary>
    public enum WaterBodyClass : byte { Ocean, MarginalSea, InlandSea, Strait, LargeLake, MediumLake, SmallLake, Pond }

    /// <summary>None marks a plate interior farther than the boundary width from any boundary; a byte in the hydrology cache.</summary>
    public enum PlateBoundaryKind : byte { None, Transform, Convergent, Divergent }

    /// <summary>One plate boundary near a sample; Across is metres, positive on plate A's side.</summary>
    public struct PlateEdge
    {
        public int PlateA, PlateB;
        public bool OceanicA, OceanicB;
        public double Across, Envelope, Convergence, Shear;
        public PlateBoundaryKind Kind;
    }

    public struct PlateSample
    {
        public int Plate;
        /// <summary>+1 continental to -1 oceanic, blended across boundaries.</summary>
        public double Crust;
        public PlateBoundaryKind BoundaryKind;
        public double BoundaryDistance;
    }

    public enum VolcanoKind : byte { ContinentalArc, IslandArc }

    public enum CreatureHabitat { Land, Aquatic, Amphibious }

    public enum ReliefKind { Rolling, Hills, Ridged, Dunes, Mesa }

    public struct RegionWeight
    {
        public int Region;
        public double Weight;
        public double Distance;
    }

    public struct BuoyancyState
    {
        public double Height, VerticalVelocity, Pitch, Roll;
        public bool Grounded;
    }

    public enum NavigationStatus { Found, Partial, NotFound }

    public struct HydrologySample
    {
        public int Cell;
        public bool IsWater;
        public int Body;
        public WaterBodyClass Class;
        public double Height, Depth, ShoreDistance;
        public int Plate;
        public PlateBoundaryKind BoundaryKind;
        public double BoundaryDistance;
    }

    /// <summary>Managed worlds generate terrain locally; Modded (content id) worlds get the server's baked mesh.</summary>
    public enum TerrainMode : byte { Managed, Modded }

    /// <summary>Generated vegetation layers; the order feeds placement seeds and the wire, so it is fixed.</summary>
    public enum VegetationLayer : byte { Trees, Bushes, Rocks, Details, Grass }

    /// <summary>On the wire as a byte in RESOURCE_DELTAS.</summary>
    public enum VegetationDeltaState : byte { Removed, Planted }

    public enum VegetationCollisionKind { None, SpeciesCapsule, TrunkCapsule, InscribedFootprint }

    public struct VegetationObstacle
    {
        public Vec3d Position;
        public double Radius;
    }
}

namespace forever.Terrain
{
    public enum WeatherKind : byte { Clear, Fair, Cloudy, Overcast, Fog, Drizzle, Rain, Thunderstorm, Snow }

    public enum WorldSeason : byte { Spring, Summer, Autumn, Winter }

    public struct WindSample
    {
        /// <summary>Unit tangent the wind blows toward.</summary>
        public Vec3d Direction;
        public double SpeedMetersPerSecond;
        public bool IsCalm, IsStorm;
    }
}
