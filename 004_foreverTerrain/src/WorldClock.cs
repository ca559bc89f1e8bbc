using System;
using System.Globalization;
using System.IO;

namespace forever.Terrain
{
    /// <summary>
    /// Replicated world calendar with sun and moon. The planet turns about +Y; longitude grows
    /// eastward and a direction at (lat, lon) is (cos lat sin lon, sin lat, cos lat cos lon). The
    /// year starts at the northern spring equinox. Its byte image is the WORLD_TIME body.
    /// </summary>
    public sealed class WorldClock
    {
        const byte FormatVersion = 1;
        public const double HoursPerDay = 24.0;
        public const int DaysPerMonth = 30, MonthsPerYear = 12;
        public const double DaysPerYear = DaysPerMonth * MonthsPerYear;
        public const double SynodicMonthDays = 29.5;
        const byte NoOverride = 0xFF;

        public double ElapsedHours { get; set; }
        /// <summary>World hours per real second outside a fast-forward: one day in 48 minutes.</summary>
        public double HoursPerSecond { get; set; } = HoursPerDay / 2880.0;
        public double FastForwardRemainingHours { get; set; }
        public double FastForwardHoursPerSecond { get; set; } = 1.0;
        /// <summary>Server simulation time minus wall time, in milliseconds.</summary>
        public long SimulationOffsetMs { get; set; }
        public double PlayerSpeedFactor { get; set; } = 1.0;
        public double AxialTiltDegrees { get; set; } = 23.44;
        public WeatherKind? WeatherOverride { get; set; }

        public bool IsFastForwarding => FastForwardRemainingHours > 0.0;
        public double EffectiveHoursPerSecond => IsFastForwarding ? FastForwardHoursPerSecond : HoursPerSecond;

        /// <summary>Runs the clock on by real seconds; a fast-forward ends on its target and the rest runs at the normal rate.</summary>
        public void Advance(double seconds)
        {
            if (!(seconds > 0.0)) return;
            if (IsFastForwarding)
            {
                double step = FastForwardHoursPerSecond * seconds;
                if (step < FastForwardRemainingHours)
                {
                    ElapsedHours += step;
                    FastForwardRemainingHours -= step;
                    return;
                }
                ElapsedHours += FastForwardRemainingHours;
                seconds -= FastForwardHoursPerSecond > 0.0 ? FastForwardRemainingHours / FastForwardHoursPerSecond : seconds;
                FastForwardRemainingHours = 0.0;
            }
            ElapsedHours += HoursPerSecond * seconds;
        }

        public WorldClock Clone() => (WorldClock)MemberwiseClone();

        double Days => ElapsedHours / HoursPerDay;
        double YearFraction => Fraction(Days / DaysPerYear);
        double MoonAge => Fraction(Days / SynodicMonthDays);

        public double SolarDeclinationDegrees => Declination(2.0 * Math.PI * YearFraction);

        /// <summary>Lit fraction of the moon's disc: 0 new, 1 full.</summary>
        public double MoonPhase => 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * MoonAge));

        /// <summary>Unit direction from the planet centre toward the sun; noon at longitude 0 when the day is half over.</summary>
        public Vec3d SunDirection => Direction(SolarDeclinationDegrees, SunLongitude);

        /// <summary>The moon trails the sun eastward by its age, on the ecliptic.</summary>
        public Vec3d MoonDirection
        {
            get
            {
                double elongation = 360.0 * MoonAge;
                double declination = Declination(2.0 * Math.PI * YearFraction + elongation * Math.PI / 180.0);
                return Direction(declination, SunLongitude + elongation);
            }
        }

        double SunLongitude => (12.0 - Fraction(Days) * HoursPerDay) * 15.0;

        /// <summary>Sine of the sun's elevation seen from a position.</summary>
        public double SunExposure(Vec3d position) => Vec3d.Dot(position.Normalized(), SunDirection);
        public double MoonExposure(Vec3d position) => Vec3d.Dot(position.Normalized(), MoonDirection);

        /// <summary>Astronomical season of the position's hemisphere.</summary>
        public WorldSeason Season(Vec3d position)
        {
            int quarter = (int)(YearFraction * 4.0) & 3;
            if (Latitude(position) < 0.0) quarter = (quarter + 2) & 3;
            return (WorldSeason)quarter;
        }

        public string DateText
        {
            get
            {
                long day = (long)Math.Floor(Days);
                long year = day / (long)DaysPerYear;
                int dayOfYear = (int)(day - year * (long)DaysPerYear);
                return string.Format(CultureInfo.InvariantCulture, "{0:00}.{1:00}.{2}",
                    dayOfYear % DaysPerMonth + 1, dayOfYear / DaysPerMonth + 1, year + 1);
            }
        }

        /// <summary>Local solar time at the position's longitude, as HH:mm.</summary>
        public string LocalTimeText(Vec3d position)
        {
            double hours = Fraction((ElapsedHours + Longitude(position) / 15.0) / HoursPerDay) * HoursPerDay;
            int minutes = (int)Math.Floor(hours * 60.0) % 1440;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minutes / 60, minutes % 60);
        }

        public bool TryGetWeatherOverride(out WeatherKind kind)
        {
            kind = WeatherOverride ?? default;
            return WeatherOverride.HasValue;
        }

        /// <summary>Degrees north of the equator (+Y is north).</summary>
        public static double Latitude(Vec3d position)
        {
            double length = position.Length;
            return length > 0.0 ? Math.Asin(Math.Max(-1.0, Math.Min(1.0, position.Y / length))) * 180.0 / Math.PI : 0.0;
        }

        /// <summary>Degrees east, -180..180; longitude 0 lies on +Z.</summary>
        public static double Longitude(Vec3d position) => Math.Atan2(position.X, position.Z) * 180.0 / Math.PI;

        double Declination(double eclipticLongitude) =>
            Math.Asin(Math.Sin(AxialTiltDegrees * Math.PI / 180.0) * Math.Sin(eclipticLongitude)) * 180.0 / Math.PI;

        static Vec3d Direction(double latitudeDegrees, double longitudeDegrees)
        {
            double lat = latitudeDegrees * Math.PI / 180.0, lon = longitudeDegrees * Math.PI / 180.0;
            return new Vec3d(Math.Cos(lat) * Math.Sin(lon), Math.Sin(lat), Math.Cos(lat) * Math.Cos(lon));
        }

        static double Fraction(double value) => value - Math.Floor(value);

        public byte[] ToBytes()
        {
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory);
            writer.Write(FormatVersion);
            writer.Write(ElapsedHours);
            writer.Write(HoursPerSecond);
            writer.Write(FastForwardRemainingHours);
            writer.Write(FastForwardHoursPerSecond);
            writer.Write(SimulationOffsetMs);
            writer.Write(PlayerSpeedFactor);
            writer.Write(AxialTiltDegrees);
            writer.Write(WeatherOverride.HasValue ? (byte)WeatherOverride.Value : NoOverride);
            writer.Flush();
            return memory.ToArray();
        }

        /// <summary>Reads a ToBytes image; a wrong version, length, non-finite time or unknown weather throws InvalidDataException.</summary>
        public static WorldClock FromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using var reader = new BinaryReader(new MemoryStream(data));
            try
            {
                if (reader.ReadByte() != FormatVersion) throw new InvalidDataException("unknown world time format");
                var clock = new WorldClock
                {
                    ElapsedHours = reader.ReadDouble(),
                    HoursPerSecond = reader.ReadDouble(),
                    FastForwardRemainingHours = reader.ReadDouble(),
                    FastForwardHoursPerSecond = reader.ReadDouble(),
                    SimulationOffsetMs = reader.ReadInt64(),
                    PlayerSpeedFactor = reader.ReadDouble(),
                    AxialTiltDegrees = reader.ReadDouble()
                };
                byte weather = reader.ReadByte();
                if (reader.BaseStream.Position != data.Length) throw new InvalidDataException("trailing world time bytes");
                if (weather != NoOverride)
                {
                    if (!Enum.IsDefined(typeof(WeatherKind), weather)) throw new InvalidDataException("unknown weather override");
                    clock.WeatherOverride = (WeatherKind)weather;
                }
                if (double.IsNaN(clock.ElapsedHours) || double.IsInfinity(clock.ElapsedHours) ||
                    double.IsNaN(clock.HoursPerSecond) || double.IsNaN(clock.FastForwardRemainingHours))
                    throw new InvalidDataException("invalid world time");
                return clock;
            }
            catch (EndOfStreamException e)
            {
                throw new InvalidDataException("truncated world time", e);
            }
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "{0} {1} UTC ({2:F3} h, {3:F4} h/s{4})", DateText, LocalTimeText(new Vec3d(0.0, 0.0, 1.0)),
            ElapsedHours, EffectiveHoursPerSecond, IsFastForwarding ? ", fast-forward" : "");
    }
}
