/*
 * Holds the fixed table of named vegetation collision profiles, each a kind, a trunk radius and
 * the asset categories it accepts, and turns imported model measurements into species collider
 * sizes. LegacyAssignment picks a profile name for an asset key, by exact key first and then by
 * the first matching prefix family; ApplyImported looks that name up, checks the category and
 * writes radius and height per kind; Validate rechecks a species afterwards. String lookups and
 * comparisons are ordinal.
 */
using System;
using System.Collections.Generic;

namespace forever.Terrain
{
    public sealed class VegetationCollisionProfile
    {
        internal VegetationCollisionProfile(string name, VegetationCollisionKind kind, double radius, params string[] categories)
        {
            Name = name;
            Kind = kind;
            Radius = radius;
            Categories = categories;
        }

        public string Name { get; }
        public VegetationCollisionKind Kind { get; }
        public double Radius { get; }
        public IReadOnlyList<string> Categories { get; }
    }

    public static class VegetationCollisionProfiles
    {
        public const string Schema = "forever.vegetation-collision";
        public const int Version = 1;
        /// <summary>
        /// InscribedFootprint objects whose top is at or below this height get no collider.
        /// </summary>
        public const double StepOverHeight = 0.5;

        public const string None = "none";
        public const string BuiltInSpeciesCapsule = "legacy-v1.species-capsule";
        public const string Palm = "tree.trunk.palm";
        public const string Broadleaf = "tree.trunk.broadleaf";
        public const string Conifer = "tree.trunk.conifer";
        public const string Slender = "tree.trunk.slender";
        public const string Sapling = "tree.trunk.sapling";
        public const string Dead = "tree.trunk.dead";
        public const string RockFootprint = "rock.inscribed_footprint";
        public const string OffsetPivotNonBlocking = "tree.nonblocking.offset_pivot";

        /// <summary>
        /// Trunk profiles share this list, so each accepts both tree and palm categories.
        /// </summary>
        static readonly string[] TreeCategories = { "tree", "palm" };

        /// <summary>
        /// The none profile lists the small-plant categories LegacyAssignment may map to it. The
        /// built-in species capsule lists no categories, so ApplyImported rejects it at the
        /// category check.
        /// </summary>
        static readonly Dictionary<string, VegetationCollisionProfile> Profiles = new(StringComparer.Ordinal)
        {
            [None] = new(None, VegetationCollisionKind.None, 0, "shrub", "grass", "flower", "mushroom", "deadwood"),
            [BuiltInSpeciesCapsule] = new(BuiltInSpeciesCapsule, VegetationCollisionKind.SpeciesCapsule, 0),
            [Palm] = new(Palm, VegetationCollisionKind.TrunkCapsule, 0.25, TreeCategories),
            [Broadleaf] = new(Broadleaf, VegetationCollisionKind.TrunkCapsule, 0.35, TreeCategories),
            [Conifer] = new(Conifer, VegetationCollisionKind.TrunkCapsule, 0.30, TreeCategories),
            [Slender] = new(Slender, VegetationCollisionKind.TrunkCapsule, 0.20, TreeCategories),
            [Sapling] = new(Sapling, VegetationCollisionKind.TrunkCapsule, 0.12, TreeCategories),
            [Dead] = new(Dead, VegetationCollisionKind.TrunkCapsule, 0.25, TreeCategories),
            // Pivots outside the bounds are explicit non-blocking decorations.
            [OffsetPivotNonBlocking] = new(OffsetPivotNonBlocking, VegetationCollisionKind.None, 0, "tree"),
            [RockFootprint] = new(RockFootprint, VegetationCollisionKind.InscribedFootprint, 0, "rock"),
        };

        /// <summary>
        /// Checked before the prefix families, so a key listed here overrides its family: a winter
        /// tree key here gets Sapling rather than the Conifer its prefix would give.
        /// </summary>
        static readonly Dictionary<string, string> LegacyKeys = new(StringComparer.Ordinal)
        {
            ["craftpix_winter_tree_tree_winter_009"] = Sapling,
            ["craftpix_winter_tree_tree_winter_010"] = Sapling,
            ["craftpix_winter_tree_tree_winter_019"] = Sapling,
            ["quaternius_nature_willow_dead_3"] = Sapling,
            ["quaternius_nature_willow_dead_snow_3"] = Sapling,
            ["brokenvector_tree_tree_type1_01"] = Slender,
            ["godgoldfear_dead_tree_deadtree1"] = OffsetPivotNonBlocking,
            ["godgoldfear_dead_tree_deadtree2"] = OffsetPivotNonBlocking,
            ["godgoldfear_dead_tree_deadtree3"] = OffsetPivotNonBlocking,
            ["godgoldfear_dead_tree_deadtree4"] = OffsetPivotNonBlocking,
        };

        /// <summary>
        /// Searched in order and the first matching prefix wins, so a longer prefix must precede
        /// any shorter one it starts with, as the dead common tree and dead willow prefixes precede
        /// the plain common tree and willow ones.
        /// </summary>
        static readonly KeyValuePair<string, string>[] LegacyFamilies =
        {
            new("craftpix_tropical_palm_tree_tree_tropic_", Palm),
            new("craftpix_winter_tree_tree_winter_", Conifer),
            new("craftpix_tree_tree_temp_climate_", Broadleaf),
            new("craftpix_stone_stone_", RockFootprint),
            new("craftpix_shrubs_flowers_and_mushrooms_stone", RockFootprint),
            new("quaternius_nature_palmtree", Palm),
            new("quaternius_nature_pinetree", Conifer),
            new("quaternius_nature_birchtree", Slender),
            new("quaternius_nature_commontree_dead", Slender),
            new("quaternius_nature_willow_dead", Slender),
            new("quaternius_nature_commontree", Broadleaf),
            new("quaternius_nature_willow", Broadleaf),
            new("quaternius_nature_rock", RockFootprint),
            new("brokenvector_tree_", Broadleaf),
            new("godgoldfear_dead_tree_", Dead),
            new("almighty_rock_", RockFootprint),
        };

        /// <summary>
        /// A null name returns false before the lookup, since Dictionary throws on a null key.
        /// </summary>
        public static bool TryGet(string name, out VegetationCollisionProfile profile)
        {
            profile = null;
            return name != null && Profiles.TryGetValue(name, out profile);
        }

        public static IEnumerable<string> Names => Profiles.Keys;

        /// <summary>
        /// Exact keys win whatever the category. For categories other than tree, palm and rock the
        /// result is none when the none profile lists the category, as for grass, and null
        /// otherwise. Families ignore the category, so a rock-prefixed key with category tree still
        /// returns the rock profile, which ApplyImported then rejects.
        /// </summary>
        public static string LegacyAssignment(string key, string category)
        {
            if (key == null) return null;
            if (LegacyKeys.TryGetValue(key, out string exact)) return exact;
            if (category != "tree" && category != "palm" && category != "rock")
                return TryGet(None, out VegetationCollisionProfile fallback) && Contains(fallback.Categories, category) ? None : null;
            foreach (var family in LegacyFamilies)
                if (key.StartsWith(family.Key, StringComparison.Ordinal)) return family.Value;
            return null;
        }

        /// <summary>
        /// marginX and marginZ are the distances from the pivot to the nearest footprint edge on
        /// each axis: size 2 with centre offset 0.3 gives 0.7. The profile name is stored before
        /// the kind checks, so an exception in the trunk branch leaves it set over the previous
        /// dimensions.
        /// </summary>
        public static void ApplyImported(VegetationSpecies species, VegetationCatalog.ImportedNatureDetail detail, string profileName)
        {
            if (species == null) throw new ArgumentNullException(nameof(species));
            if (detail == null) throw new ArgumentNullException(nameof(detail));
            if (!TryGet(profileName, out VegetationCollisionProfile profile))
                throw new ArgumentException("Unknown or missing vegetation collision profile for " + detail.Key + ": " + (profileName ?? "<none>"));
            if (!Contains(profile.Categories, detail.Category))
                throw new ArgumentException("Collision profile " + profileName + " is not valid for category " + detail.Category + ": " + detail.Key);

            double marginX = detail.SizeX * 0.5 - Math.Abs(detail.CenterX);
            double marginZ = detail.SizeZ * 0.5 - Math.Abs(detail.CenterZ);
            double lateral = Math.Max(0, Math.Min(marginX, marginZ));
            double top = detail.GroundMinY + detail.SizeY;
            species.CollisionProfile = profileName;
            switch (profile.Kind)
            {
                case VegetationCollisionKind.None:
                    species.ColliderRadius = species.ColliderHeight = 0;
                    break;
                // Height is floored at the diameter, like TryDimensions: Broadleaf's 0.35 radius
                // on a model with top 0.5 gives height 0.7.
                case VegetationCollisionKind.TrunkCapsule:
                    if (profile.Radius > Math.Min(detail.SizeX, detail.SizeZ) * 0.5)
                        throw new ArgumentException("Trunk profile " + profileName + " is wider than the measured model: " + detail.Key);
                    if (!(marginX > 0) || !(marginZ > 0))
                        throw new ArgumentException("Trunk profile " + profileName + " needs the pivot inside the model footprint: " + detail.Key);
                    species.ColliderRadius = (float)profile.Radius;
                    species.ColliderHeight = (float)Math.Max(top, 2 * profile.Radius);
                    break;
                // Sizes 3 by 2 with centre offsets 0.2 and 0.1 give margins 1.3 and 0.9, so radius
                // 0.9, and a top of 1.2 gives height 1.8.
                case VegetationCollisionKind.InscribedFootprint:
                    // Sub-StepOverHeight objects stay non-blocking instead of retaining a stale capsule.
                    bool blocks = top > StepOverHeight && lateral > 0;
                    species.ColliderRadius = blocks ? (float)lateral : 0;
                    species.ColliderHeight = blocks ? (float)Math.Max(top, 2 * lateral) : 0;
                    break;
                default:
                    throw new ArgumentException("Profile " + profileName + " is reserved for built-in species: " + detail.Key);
            }
        }

        /// <summary>
        /// Zero radius and height pass the dimension checks; only a none-kind profile forbids a
        /// collider.
        /// </summary>
        public static void Validate(VegetationSpecies species)
        {
            if (species == null) throw new ArgumentNullException(nameof(species));
            if (!TryGet(species.CollisionProfile, out VegetationCollisionProfile profile)) throw new ArgumentException("Unknown or missing vegetation collision profile for species " + species.Id);
            if (profile.Kind == VegetationCollisionKind.None && species.HasCollider)
                throw new ArgumentException("Non-blocking profile with a collider: " + species.Id);
            if (float.IsNaN(species.ColliderRadius) || float.IsInfinity(species.ColliderRadius) || species.ColliderRadius < 0
                || float.IsNaN(species.ColliderHeight) || float.IsInfinity(species.ColliderHeight) || species.ColliderHeight < 0)
                throw new ArgumentException("Invalid collider dimensions: " + species.Id);
        }

        /// <summary>
        /// Linear ordinal scan; a null value matches only a null entry.
        /// </summary>
        static bool Contains(IReadOnlyList<string> values, string value)
        {
            for (int i = 0; i < values.Count; i++) if (string.Equals(values[i], value, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
