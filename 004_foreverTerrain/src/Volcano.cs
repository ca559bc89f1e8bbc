namespace forever.Terrain;

/// <summary>Deterministic description of one visible focused-island volcano.</summary>
public readonly struct Volcano
{
    /// <summary>
    /// Stores the values as given, without validation.
    /// </summary>
    public Volcano(
        Vec3d direction,
        VolcanoKind kind,
        int plate,
        double height,
        double baseRadius,
        double craterRadius,
        double craterDepth)
    {
        Direction = direction;
        Kind = kind;
        Plate = plate;
        Height = height;
        BaseRadius = baseRadius;
        CraterRadius = craterRadius;
        CraterDepth = craterDepth;
    }

    /// <summary>Unit vector from the world center to the centerline of the cone and vent.</summary>
    public Vec3d Direction { get; }

    public VolcanoKind Kind { get; }

    /// <summary>Plate owning the volcano.</summary>
    public int Plate { get; }

    public double Height { get; }
    public double BaseRadius { get; }
    public double CraterRadius { get; }
    public double CraterDepth { get; }
}
