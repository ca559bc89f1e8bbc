/*
 * Tests the world clock's sun, moon, calendar and fast-forward arithmetic on fixed directions,
 * then samples wind and weather across the shared seeded world. The clock tests use zero tilt so
 * that +z is noon and +x is 18:00 at 12 elapsed hours, and they work through the new and full
 * moon, the solstice and a fast-forward step. The weather test checks the rules tying weather
 * samples to wind samples at 60 scattered directions, and then forces snow and a thunderstorm
 * through the clock override.
 */
using System;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Terrain
{
    [Collection(TerrainWorldCollection.Name)]
    public class WeatherTests
    {
        private readonly TerrainWorld world;
        public WeatherTests(TerrainWorld world) { this.world = world; }

        [Fact]
        public void WorldClockSunMoonAndLocalTimeAgree()
        {
            var clock = new WorldClock { ElapsedHours = 12.0, AxialTiltDegrees = 0.0 };
            Vec3d noon = new Vec3d(0, 0, 1), evening = new Vec3d(1, 0, 0), south = new Vec3d(0, -1, 0.5);
            Assert.Equal("01.01.1", clock.DateText);
            // Local time is elapsed hours plus longitude over 15: +x has longitude 90, so 12 + 6
            // gives 18:00.
            Assert.Equal("12:00", clock.LocalTimeText(noon));
            Assert.Equal("18:00", clock.LocalTimeText(evening));
            // The direction is normalized first, so a point 50 units out has the same full
            // exposure as the unit noon direction.
            Assert.Equal(1.0, clock.SunExposure(noon * 50.0), 9);
            // At 18:00 the point lies on the day-night line, so exposure is 0.
            Assert.Equal(0.0, clock.SunExposure(evening), 9);
            Assert.Equal(90.0, WorldClock.Longitude(evening), 9);
            // The y axis is the polar axis: -y has latitude -90.
            Assert.Equal(-90.0, WorldClock.Latitude(new Vec3d(0, -3, 0)), 9);
            Assert.Equal(WorldSeason.Spring, clock.Season(noon));
            // The south direction has the opposite season to the north.
            Assert.Equal(WorldSeason.Autumn, clock.Season(south));

            // New moon at the start stands with the sun; full moon after half a synodic month stands opposite.
            var start = new WorldClock();
            Assert.Equal(0.0, start.MoonPhase, 9);
            Assert.Equal(1.0, Vec3d.Dot(start.MoonDirection, start.SunDirection), 9);
            // SynodicMonthDays times 12 hours is half a synodic month, when the moon stands
            // opposite the sun.
            var full = new WorldClock { ElapsedHours = WorldClock.SynodicMonthDays * 12.0 };
            Assert.Equal(1.0, full.MoonPhase, 9);
            Assert.Equal(-1.0, Vec3d.Dot(full.MoonDirection, full.SunDirection), 9);

            // A quarter year on, the sun stands over the northern tropic.
            var summer = new WorldClock { ElapsedHours = WorldClock.DaysPerYear * 24.0 / 4 + 0.5 };
            Assert.Equal(23.44, summer.SolarDeclinationDegrees, 2);
            Assert.Equal(WorldSeason.Summer, summer.Season(noon));
            Assert.Equal(WorldSeason.Winter, summer.Season(south));
            Assert.Equal("01.04.1", summer.DateText);

            // A fast-forward ends on its target and the rest of the step runs at the normal rate.
            var fast = new WorldClock { FastForwardRemainingHours = 2.0, FastForwardHoursPerSecond = 1.0 };
            // While a fast-forward runs, the effective rate is the fast-forward rate.
            Assert.Equal(1.0, fast.EffectiveHoursPerSecond);
            // Three seconds at 1 hour per second would overshoot: two seconds reach the 2-hour
            // target and the last second runs at HoursPerSecond.
            fast.Advance(3.0);
            Assert.False(fast.IsFastForwarding);
            Assert.Equal(2.0 + fast.HoursPerSecond, fast.ElapsedHours, 12);
            // A negative step is ignored and the clock does not move.
            fast.Advance(-1.0);
            Assert.Equal(2.0 + fast.HoursPerSecond, fast.ElapsedHours, 12);
        }

        [Fact]
        public void WeatherAndWindFollowTheClock()
        {
            PlanetTerrain terrain = world.Terrain;
            var weather = new WeatherModel(terrain);
            var wind = new WindField(terrain);
            var clock = new WorldClock { ElapsedHours = 30.0 };
            // Sampling wind without a clock throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => wind.Sample(new Vec3d(0, 1, 0), null));
            for (int i = 0; i < 60; i++)
            {
                // Sixty directions spread by sines and cosines of different frequencies cover the
                // sphere without random numbers.
                Vec3d d = new Vec3d(Math.Sin(i * 0.7), Math.Cos(i * 1.3), Math.Sin(i * 2.1) + 0.1).Normalized();
                WindSample w = wind.Sample(d * 2000.0, clock);
                Assert.Equal(1.0, w.Direction.Length, 9);
                // Wind is a unit vector tangent to the surface, so its dot product with the
                // surface direction is 0.
                Assert.Equal(0.0, Vec3d.Dot(w.Direction, d), 9);
                Assert.InRange(w.SpeedMetersPerSecond, 0.0, 32.0);
                Assert.Equal(w.SpeedMetersPerSecond == 0.0, w.IsCalm);
                Assert.Equal(w.SpeedMetersPerSecond >= wind.StormThreshold, w.IsStorm);

                WeatherSample s = weather.Sample(d, clock);
                // A cloned clock gives the same weather kind, so weather depends only on the
                // clock's values.
                Assert.Equal(s.Kind, weather.Sample(d, clock.Clone()).Kind);
                // Weather wind is the field speed plus 6 per unit of precipitation, in the same
                // direction.
                Assert.Equal(w.SpeedMetersPerSecond + 6 * s.Precipitation, s.WindMetersPerSecond, 9);
                Assert.Equal(0.0, (w.Direction - s.WindDirection).Length, 9);
                Assert.Equal(clock.Season(d), s.Season);
                bool precipitating = s.Kind == WeatherKind.Drizzle || s.Kind == WeatherKind.Rain || s.Kind == WeatherKind.Snow || s.Kind == WeatherKind.Thunderstorm;
                // The four precipitating kinds occur exactly when precipitation exceeds 0.02, and
                // snow only below 1 °C.
                Assert.Equal(s.Precipitation > 0.02, precipitating);
                if (s.Kind == WeatherKind.Snow) Assert.True(s.TemperatureC < 1);
            }

            Vec3d point = new Vec3d(0.2, 0.1, 1).Normalized();
            clock.WeatherOverride = WeatherKind.Snow;
            WeatherSample snow = weather.Sample(point, clock);
            // The override fixes kind, cloudiness and precipitation, and holds the temperature at
            // -1 °C or below for snow.
            Assert.Equal((WeatherKind.Snow, 0.9, 0.5), (snow.Kind, snow.Cloudiness, snow.Precipitation));
            Assert.True(snow.TemperatureC <= -1);
            // KindText and Name return German labels.
            Assert.Equal("Schnee", snow.KindText);
            clock.WeatherOverride = WeatherKind.Thunderstorm;
            WeatherSample storm = weather.Sample(point, clock);
            Assert.Equal(0.9, storm.Precipitation);
            Assert.True(storm.TemperatureC >= 1);
            Assert.Equal("Frühling", WeatherModel.Name(WorldSeason.Spring));
        }
    }
}
