/*
 * Runs the client-side rules for character motion, map interaction, animation and character
 * previews, and asset provenance through literal inputs with exact expected results. Each test
 * calls static helpers or builds a fresh instance. Nothing carries between tests except the fixed
 * asset id and the Provenance builder, whose distribution flag and first preview binding hash vary
 * per call.
 */
using System;
using System.IO;
using System.Linq;
using forever.RuntimeSupport;
using Xunit;

namespace Program.Tests.RuntimeSupport
{
    public class ClientViewRulesTests
    {
        [Fact]
        public void PackedMotionAndWorkShareOneInt()
        {
            // Low bits 2 and 8, jump sequence 5 shifted by 5 and work action 3 shifted by 16 make
            // 196778. The motion and work readers each take their own bit range of that one int.
            int packed = 2 | 8 | (5 << 5) | (3 << 16);
            var motion = CharacterMotionSnapshot.Unpack(packed);
            Assert.Equal((CharacterPosture.Prone, true, false, 5), (motion.Posture, motion.Grounded, motion.Rolling, motion.JumpSequence));
            Assert.Equal((CharacterWorkAction)3, CharacterWorkAnimation.Unpack(packed));
            CharacterReplayPosture.Unpack(CharacterReplayPosture.Pack(CharacterPosture.Crouching, CharacterPosture.Prone, true), out var ground, out var desired, out var swimming);
            Assert.Equal((CharacterPosture.Crouching, CharacterPosture.Prone, true), (ground, desired, swimming));
        }

        [Fact]
        public void MotionTuningReadsSwitchesValidatesRangesAndResolvesDefaults()
        {
            // Names every tuning field under Controller, booleans as true and numbers as 1, so the
            // document is complete. Read returns floats, which is why a true switch comes back as
            // 1.
            string json = "{\"Controller\":{" + string.Join(",", MotionTuning.Fields.Select(f => "\"" + f.Name + "\":" + (f.Boolean ? "true" : "1"))) + "}}";
            Assert.Equal(1f, MotionTuning.Read(json)["AllowJumpingWhenSliding"]);
            MotionTuning.Validate(json);
            // Only Drag changes, from 1 to 99, so this failure comes from the range check. The
            // empty Controller fails because every field is absent.
            Assert.Throws<FormatException>(() => MotionTuning.Validate(json.Replace("\"Drag\":1", "\"Drag\":99")));
            Assert.Throws<FormatException>(() => MotionTuning.Validate("{\"Controller\":{}}"));
            // A value of 0 resolves to the RollSpeed default of 7, while a nonzero 3 is kept.
            Assert.Equal(7f, MotionTuning.Resolve("RollSpeed", 0f));
            Assert.Equal(3f, MotionTuning.Resolve("RollSpeed", 3f));
        }

        [Fact]
        public void ShapesGrowOnlyWithClearanceOnSlopes()
        {
            Assert.True(CharacterMotionRules.ShapeRank(CharacterPosture.Prone) < CharacterMotionRules.ShapeRank(CharacterPosture.Crouching));
            Assert.Equal(CharacterMotionRules.ShapeRank(CharacterPosture.Standing), CharacterMotionRules.ShapeRank(CharacterPosture.Swimming));
            // With 0.35 and 0.5 fixed, a third argument of 1 gives a clearance of 0.01, and 0.7
            // raises it above 0.05.
            Assert.Equal(0.01f, CharacterMotionRules.GrowthClearance(0.35f, 0.5f, 1f), 4);
            Assert.True(CharacterMotionRules.GrowthClearance(0.35f, 0.5f, 0.7f) > 0.05f);
        }

        [Fact]
        public void MapBudgetNormalizesPanKeepsOverlayRequestsAndClampsZoom()
        {
            float east = 1, north = 1;
            // A pan of (1, 1) is scaled to unit length, about 0.7071 on each axis.
            MapInteractionBudget.NormalizePan(ref east, ref north);
            Assert.Equal(1f, east * east + north * north, 4);
            var budget = new MapInteractionBudget();
            // Time 0 passes and 0.1 later is refused. At 0.6 it passes again, even with the last
            // argument false.
            Assert.True(budget.RefreshOverlay(0f, true, true));
            Assert.False(budget.RefreshOverlay(0.1f, true, true));
            Assert.True(budget.RefreshOverlay(0.6f, true, false));
            Assert.False(budget.LabelsVisible(1f, true));
            Assert.True(budget.LabelsVisible(1.3f, false));
            // 10 is raised to MinimumRadius, and float.MaxValue is lowered to the maximum for
            // 2000.
            Assert.Equal(MapViewLimits.MinimumRadius, MapViewLimits.Clamp(10f, 2000f));
            Assert.Equal(MapViewLimits.MaximumRadius(2000), MapViewLimits.Clamp(float.MaxValue, 2000f));
        }

        [Fact]
        public void AnimationCatalogParsesFiltersAndAdvances()
        {
            var catalog = AnimationPreviewCatalog.Parse("{\"Libraries\":[{\"Key\":\"ual\",\"Controller\":\"c\",\"Clips\":[{\"Name\":\"Idle_Loop\",\"Length\":2,\"Loop\":true},{\"Name\":\"Wave\",\"Length\":1}]}]}");
            // The match ignores case, since "wa" selects Wave; Idle_Loop lacks the text.
            Assert.Equal(new[] { "Wave" }, AnimationPreviewCatalog.Filter(catalog.Entries(), "wa").Select(e => e.Clip));
            Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse("{\"Libraries\":[{\"Key\":\"ual\"}]}"));
            Assert.Throws<FormatException>(() => AnimationPreviewCatalog.Parse("{"));
            bool ended = false;
            // Advancing 1.5 by 1 against length 2 wraps to 0.5 when looping. Without looping it
            // stops at 2 and sets ended.
            Assert.Equal(0.5f, AnimationPreviewCatalog.Advance(1.5f, 1f, 2f, true, ref ended), 4);
            Assert.False(ended);
            Assert.Equal(2f, AnimationPreviewCatalog.Advance(1.5f, 1f, 2f, false, ref ended));
            Assert.True(ended);
            // Idle_Loop is picked although A_Idle also contains Idle.
            Assert.Equal("Idle_Loop", CharacterPreviewCatalog.IdleClip(new[] { "Run", "Idle_Loop", "A_Idle" }));
        }

        [Fact]
        public void AppearanceResolvesPartsAndTintsAndRejectsInvalid()
        {
            var look = CharacterAppearanceParts.ResidentAppearance("resident-7");
            Assert.Equal(look.Hair, CharacterAppearanceParts.ResidentAppearance("resident-7").Hair);
            // Hair bald adds no part, so only the beard and a clothing part not named in the input
            // remain. An unknown hair such as purple makes TryResolve fail.
            Assert.True(CharacterAppearanceParts.TryResolve(new CharacterAppearance { Hair = "bald", Beard = "full" }, out var active, out var tints));
            Assert.Equal(new[] { "Beard_full", "Clothing_peasant" }, active);
            Assert.Contains(tints, t => t.Property == "_SkinColor");
            Assert.All(active, part => Assert.Contains(part, CharacterAppearanceParts.Find(look.Body).AllParts()));
            Assert.False(CharacterAppearanceParts.TryResolve(new CharacterAppearance { Hair = "purple" }, out _, out _));
        }

        static readonly Guid Asset = Guid.Parse("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// Both sources and the preview carry the fixed asset id. The second source is superseded,
        /// and the second preview binding names a shader with no source entry.
        /// </summary>
        static string Provenance(bool distributable, string bindingSha) =>
            "{\"assetId\":\"" + Asset + "\",\"sources\":[{\"packageKey\":\"p\",\"runtimePath\":\"a/m.fbx\",\"runtimeFileSha256\":\"ab\",\"allowGameUse\":true,\"allowRuntimeDistribution\":" + (distributable ? "true" : "false") + "}," +
            "{\"packageKey\":\"old\",\"supersededAtUtc\":\"2024-01-01T00:00:00Z\"}]," +
            "\"preview\":{\"assetId\":\"" + Asset + "\",\"assetPath\":\"a/m.prefab\",\"runtimePath\":\"a/m.png\",\"outputSha256\":\"" + new string('0', 64) + "\"," +
            "\"sourceBindings\":[{\"runtimePath\":\"a/m.fbx\",\"sha256\":\"" + bindingSha + "\"},{\"runtimePath\":\"x/lit.shader\",\"sha256\":\"zz\"}]}}";

        [Fact]
        public void ProvenanceRequiresDistributableCurrentSourcesAndMatchingPreviewInputs()
        {
            var document = AssetProvenanceDocument.Parse(Provenance(true, "ab"));
            // Only the current source p is returned; the superseded entry is dropped.
            var sources = document.RequireDistribution(Asset, AssetDistribution.PreviewOnly);
            Assert.Equal("p", Assert.Single(sources).PackageKey);
            // Validate passes because the fbx binding hash matches source hash ab, even with the
            // unmatched shader binding present.
            AssetPreviewMetadata.FromProvenance(Provenance(true, "ab")).Validate(Asset, "a/m.prefab", sources);
            // Each of these raises InvalidDataException: an unknown asset id, a source barred from
            // runtime distribution under BothVariants, and binding hash cd against source ab.
            Assert.Throws<InvalidDataException>(() => document.RequireDistribution(Guid.NewGuid(), AssetDistribution.BothVariants));
            Assert.Throws<InvalidDataException>(() => AssetProvenanceDocument.Parse(Provenance(false, "ab")).RequireDistribution(Asset, AssetDistribution.BothVariants));
            Assert.Throws<InvalidDataException>(() => AssetPreviewMetadata.FromProvenance(Provenance(true, "cd")).Validate(Asset, "a/m.prefab", sources));
            // Provenance without a preview section yields null rather than an exception.
            Assert.Null(AssetPreviewMetadata.FromProvenance("{\"sources\":[]}"));
        }
    }
}
