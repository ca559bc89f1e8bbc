/*
 * Keeps a client-side, read-only picture of server-authored settlements, building sites, dashboard
 * data and inspect data. The network handlers registered by Initialize only enqueue raw bytes,
 * tagged with the session generation and the sync generation at the moment each packet arrives.
 * ProcessQueues runs on the main thread: it drains the queues, decodes the newest usable
 * settlement snapshot, and applies it through ClientStateSync. Apply keeps one cube per building
 * Guid, together with its material, optional model and minimap marker, and then rebuilds the
 * collidable solids. A failed decode or apply clears the current session's view and latches the
 * rejected sync generation until a newer snapshot succeeds, while ResetSession tears everything
 * down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using forever.Goap.Protocol;
using forever.Movement;
using forever.Terrain;
using forever.Terrain.Unity;
using forever.UnityLogger;
using UnityEngine;

/// <summary>
/// Renders read-only GOAP settlements and buildings from server packets.
/// </summary>
public static class GoapClientView
{
    /// <summary>
    /// Pairs the raw bytes with the session generation reported by the handler and with
    /// ClientStateSync.ApplyingGeneration as it was sampled when the packet was enqueued.
    /// </summary>
    private sealed class SettlementPacket
    {
        public byte[] Data;
        public long Generation;
        public long SyncGeneration;
    }

    /// <summary>
    /// Network callbacks write to these queues and only ProcessQueues reads them, so no Unity
    /// object is touched at enqueue time.
    /// </summary>
    private static readonly ConcurrentQueue<SettlementPacket> settlementQueue = new ConcurrentQueue<SettlementPacket>();
    private static readonly ConcurrentQueue<byte[]> dashboardQueue = new ConcurrentQueue<byte[]>();
    private static readonly ConcurrentQueue<byte[]> inspectQueue = new ConcurrentQueue<byte[]>();
    /// <summary>
    /// Cubes keyed by server Guid; materials holds the per-building material instance that this
    /// class destroys when the building goes away.
    /// </summary>
    private static readonly Dictionary<Guid, GameObject> buildings = new Dictionary<Guid, GameObject>();
    private static readonly Dictionary<Guid, Material> materials = new Dictionary<Guid, Material>();
    /// <summary>
    /// Ids whose cube currently uses the planned material; SetPlannedLook compares against this set
    /// to skip redundant material swaps.
    /// </summary>
    private static readonly HashSet<Guid> plannedLook = new HashSet<Guid>();
    private static readonly Dictionary<Guid, GameObject> models = new Dictionary<Guid, GameObject>();
    /// <summary>
    /// The model's original shared materials, captured when the model is created, so a planned tint
    /// can be undone later.
    /// </summary>
    private static readonly Dictionary<Guid, Material[]> modelMaterials = new Dictionary<Guid, Material[]>();
    private static readonly List<GoapBuildingTarget> plannedSites = new List<GoapBuildingTarget>();
    public static IReadOnlyList<forever.Goap.Protocol.BlueprintOption> Blueprints { get; private set; } = System.Array.Empty<forever.Goap.Protocol.BlueprintOption>();
    public static string ModuleCatalogId { get; private set; } = "";
    public static string ModuleCatalogHash { get; private set; } = "";
    /// <summary>
    /// The session for which the unversioned-view warning was last logged, so the warning appears
    /// once per session; MinValue means it has not been logged.
    /// </summary>
    static long unversionedWarningGeneration = long.MinValue;
    public static IReadOnlyList<SettlementView> Settlements { get; private set; } = System.Array.Empty<SettlementView>();
    public static IReadOnlyList<GoapBuildingTarget> PlannedSites => plannedSites;
    public static MovementSolid[] StructureSolids { get; private set; } = new MovementSolid[0];
    public const string BuildingRequestPrefix = "goap:";
    const string FallbackSuffix = "-fallback-cube";
    /// <summary>
    /// solidTemplate is taken from the first cube's default shared material; plannedTemplate is
    /// created lazily the first time a site turns planned.
    /// </summary>
    static Material solidTemplate, plannedTemplate;
    static Transform root;
    static bool initialized;
    static bool buildingRightsActive;
    /// <summary>
    /// The session generation of the last applied view; zero means nothing has been applied yet, or
    /// the view was rejected.
    /// </summary>
    static long buildingRightsGeneration;
    /// <summary>
    /// The highest rejected sync generation, which is only meaningful while
    /// rejectedSessionGeneration matches the current session; zero means no latch is set.
    /// </summary>
    static long rejectedSyncGeneration;
    static long rejectedSessionGeneration;
    /// <summary>
    /// Both flags hold only while the login's building session equals the generation of the last
    /// applied view, so a view from an earlier session stops counting as soon as the session
    /// changes.
    /// </summary>
    public static bool BuildingRightsActive => buildingRightsActive
        && ClientLogin.BuildingSessionGeneration == buildingRightsGeneration;
    public static bool ViewReceived => buildingRightsGeneration != 0
        && ClientLogin.BuildingSessionGeneration == buildingRightsGeneration;
    public static int BuildingCount => buildings.Count;
    public static GoapDashboardPacket Dashboard { get; private set; }
    public static float DashboardReceivedAt { get; private set; }
    public static GoapInspectPacket Inspect { get; private set; }
    public static float InspectReceivedAt { get; private set; }
    /// <summary>The authoritative snapshot row containing a position; no separate map is kept.</summary>
    public static SettlementView TerritoryAt(Vector3 position)
        => SettlementTerritory.Owner(Settlements, new Vec3(position.x, position.y, position.z));

    /// <summary>
    /// Linear scan for the nearest unfinished site whose OwnerPlayer equals owner exactly; the
    /// strict &lt; keeps the first site found on ties, and the method returns false with Guid.Empty
    /// when nothing matches.
    /// </summary>
    public static bool TryFindPlayerSite(string owner, Vector3 near, out Guid id)
    {
        id = Guid.Empty;
        float best = float.MaxValue;
        foreach (var pair in buildings)
        {
            // The != null test uses Unity's object comparison, so cubes that were destroyed but
            // are still in the dictionary are skipped.
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            if (target == null || target.Completed || target.OwnerPlayer != owner) continue;
            float d = Vector3.Distance(pair.Value.transform.position, near);
            if (d < best)
            {
                best = d;
                id = target.Id;
            }
        }
        return id != Guid.Empty;
    }

    /// <summary>Returns every unfinished site with an accepted owner within the given radius.</summary>
    public static List<Guid> FindPlayerSites(Func<string, bool> owner, Vector3 near, float radius)
    {
        // Results follow dictionary enumeration order, not distance; the radius is inclusive.
        var result = new List<Guid>();
        foreach (var pair in buildings)
        {
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            // Null or empty owners are filtered out before the predicate runs, so owner never
            // receives them.
            if (target == null || target.Completed || string.IsNullOrEmpty(target.OwnerPlayer)
                || !owner(target.OwnerPlayer)) continue;
            if (Vector3.Distance(pair.Value.transform.position, near) <= radius) result.Add(target.Id);
        }
        return result;
    }

    /// <summary>
    /// Fails both for unknown ids and for cubes that have been destroyed but are still in the
    /// dictionary.
    /// </summary>
    public static bool TryGetBuilding(Guid id, out GameObject cube) => buildings.TryGetValue(id, out cube) && cube != null;

    /// <summary>
    /// Same nearest-site scan as TryFindPlayerSite, but the caller's predicate decides eligibility,
    /// so completed sites are included unless accept rejects them.
    /// </summary>
    public static bool TryFindBuilding(Vector3 near, Func<GoapBuildingTarget, bool> accept,
        out GoapBuildingTarget found)
    {
        found = null;
        var best = float.MaxValue;
        foreach (var pair in buildings)
        {
            var target = pair.Value != null ? pair.Value.GetComponent<GoapBuildingTarget>() : null;
            if (target == null || !accept(target)) continue;
            var d = Vector3.Distance(pair.Value.transform.position, near);
            if (d < best)
            {
                best = d;
                found = target;
            }
        }
        return found != null;
    }

    public static void Initialize()
    {
        // A repeated call returns early, so the handlers are subscribed only once.
        if (initialized) return;
        initialized = true;
        // ApplyingGeneration is sampled when the packet arrives, not when it is processed later on
        // the main thread.
        NetworkClientPacketHandler.OnSettlementView += (data, generation) => settlementQueue.Enqueue(
            new SettlementPacket { Data = data, Generation = generation,
                SyncGeneration = ClientStateSync.ApplyingGeneration });
        NetworkClientPacketHandler.OnGoapDashboard += data => dashboardQueue.Enqueue(data);
        NetworkClientPacketHandler.OnGoapInspect += data => inspectQueue.Enqueue(data);
    }

    /// <summary>Must be called from the Unity main thread.</summary>
    public static void ProcessQueues()
    {
        // The request clients are pumped first on every call, before any snapshot is examined.
        BuildingRequestClient.Process();
        CraftRequestClient.Process();
        // The session is read once; queued packets from any other session are dropped in the loop
        // below.
        long session = ClientLogin.BuildingSessionGeneration;
        // A rejection latch from an earlier session is cleared as soon as the session changes.
        if (rejectedSyncGeneration > 0 && rejectedSessionGeneration != session)
            rejectedSyncGeneration = rejectedSessionGeneration = 0;
        SettlementPacket latest = null;
        SettlementViewPacket decoded = null;
        BlueprintOption[] blueprints = null;
        string blueprintCatalogId = "", blueprintCatalogHash = "";
        // Every queued snapshot is decoded in order, and the last successful one wins, so Apply
        // runs at most once per call. For example, with three queued packets where the second
        // fails, that failure resets latest to null and the third becomes latest.
        while (settlementQueue.TryDequeue(out var packet))
        {
            if (packet.Generation != session) continue;
            // While synchronization is enabled, a packet with sync generation zero is dropped, and
            // the warning is logged only once per session.
            if (packet.SyncGeneration == 0 && ClientStateSync.Enabled)
            {
                if (unversionedWarningGeneration != session)
                {
                    unversionedWarningGeneration = session;
                    UnityLogger.Warn("[GoapClientView] ignored unversioned settlement view while synchronization is active.");
                }
                continue;
            }
            // While the latch is set, packets at or below the rejected generation are dropped, and
            // so is every packet while ClientStateSync reports stale. With a latch of 7, packet 7
            // is dropped and packet 8 passes if sync is not stale.
            if (rejectedSyncGeneration > 0 && (packet.SyncGeneration <= rejectedSyncGeneration
                || ClientStateSync.IsStale)) continue;
            try
            {
                decoded = SettlementViewPacket.Deserialize(packet.Data);
                // Blueprints carry over only between packets of the same sync generation; a newer
                // generation that has none of its own discards the older ones.
                if (latest != null && latest.SyncGeneration != packet.SyncGeneration) blueprints = null;
                latest = packet;
                // An empty blueprint list means the blueprints are unchanged, not that there are
                // none.
                if (decoded.Blueprints.Count > 0)
                {
                    blueprints = decoded.Blueprints.ToArray();
                    blueprintCatalogId = decoded.ModuleCatalogId ?? "";
                    blueprintCatalogHash = decoded.ModuleCatalogHash ?? "";
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.IO.InvalidDataException
                || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                // Discard all building side effects from the pending complete snapshot.
                decoded = null;
                latest = null;
                blueprints = null;
                // The view is cleared immediately, without waiting for a replacement snapshot, and
                // later packets in the queue can still become latest.
                RejectSettlement(packet, ex.Message);
            }
        }
        // The session is checked again, and once more inside the callback, before applying.
        if (latest != null && latest.Generation == ClientLogin.BuildingSessionGeneration)
        {
            // attempted and applied separate the case where ClientStateSync skipped the callback
            // from the case where Apply threw partway through.
            bool attempted = false, applied = false;
            try
            {
                // If the callback throws, the finally block rejects the view, and the exception
                // still propagates out of ProcessQueues.
                ClientStateSync.ApplySettlementIfCurrent(latest.SyncGeneration, () =>
                {
                    if (latest.Generation != ClientLogin.BuildingSessionGeneration) return;
                    attempted = true;
                    Apply(decoded, latest.Generation);
                    // Apply sets Blueprints only from the decoded packet; this step also publishes
                    // blueprints carried over from an earlier packet of the same sync generation.
                    if (blueprints != null)
                    {
                        Blueprints = blueprints;
                        ModuleCatalogId = blueprintCatalogId;
                        ModuleCatalogHash = blueprintCatalogHash;
                    }
                    applied = true;
                    // A successful apply past the latched generation clears the latch.
                    if (rejectedSyncGeneration > 0 && latest.SyncGeneration > rejectedSyncGeneration)
                        rejectedSyncGeneration = rejectedSessionGeneration = 0;
                });
            }
            finally
            {
                if (attempted && !applied) RejectSettlement(latest, "view application failed");
            }
        }
        // Only the newest dashboard is decoded; if it fails, the previous Dashboard and its
        // timestamp are kept.
        byte[] dashboardData = null;
        while (dashboardQueue.TryDequeue(out var data)) dashboardData = data;
        if (dashboardData != null) try
        {
            Dashboard = GoapDashboardPacket.Deserialize(dashboardData);
            DashboardReceivedAt = Time.unscaledTime;
        }
        catch (Exception ex)
        {
            UnityLogger.Warn($"[GoapClientView] dashboard packet rejected: {ex.Message}");
        }
        // Works like the dashboard step: the newest inspect packet wins, and a failure keeps the
        // old value.
        byte[] inspectData = null;
        while (inspectQueue.TryDequeue(out var data)) inspectData = data;
        if (inspectData != null) try
        {
            Inspect = GoapInspectPacket.Deserialize(inspectData);
            InspectReceivedAt = Time.unscaledTime;
        }
        catch (Exception ex)
        {
            UnityLogger.Warn($"[GoapClientView] inspect packet rejected: {ex.Message}");
        }
    }

    /// <summary>Fails closed when a rejected packet is still the active building session.</summary>
    static void RejectSettlement(SettlementPacket packet, string reason)
    {
        // Packets from a session that is no longer current are ignored without touching state.
        if (packet.Generation != ClientLogin.BuildingSessionGeneration) return;
        UnityLogger.Warn($"[GoapClientView] settlement packet rejected: {reason}");
        Settlements = System.Array.Empty<SettlementView>();
        Blueprints = System.Array.Empty<BlueprintOption>();
        ModuleCatalogId = ModuleCatalogHash = "";
        buildingRightsActive = false;
        buildingRightsGeneration = 0;
        // The keys are copied because RemoveBuilding modifies the dictionary.
        foreach (var id in new List<Guid>(buildings.Keys)) RemoveBuilding(id);
        // Publishing an empty list clears every solid and bumps the version only if solids existed
        // before.
        PublishStructureSolids(new List<BuildingView>(), null);
        // Only minimap entries with the building prefix are removed, and they are collected first
        // so the dictionary is not modified during enumeration.
        var stale = new List<string>();
        foreach (var id in Minimap.Buildings.Keys)
            if (id.StartsWith(BuildingRequestPrefix, StringComparison.Ordinal)) stale.Add(id);
        foreach (var id in stale) Minimap.Buildings.Remove(id);
        long syncGeneration = packet.SyncGeneration;
        if (syncGeneration <= 0) return;   // Legacy/pre-versioned server: keep its existing behavior.
        // Latch the rejected generation and request a resync: a later complete snapshot clears this latch.
        rejectedSessionGeneration = packet.Generation;
        // Max keeps the latch monotonic: rejecting 5 after 9 leaves the latch at 9.
        rejectedSyncGeneration = System.Math.Max(rejectedSyncGeneration, syncGeneration);
        ClientStateSync.RequestSettlementResyncAfter(syncGeneration);
    }

    static void Apply(SettlementViewPacket packet, long generation)
    {
        // The root is created lazily and recreated after ResetSession has destroyed it.
        if (root == null) root = new GameObject("GoapBuildings").transform;
        Settlements = packet.Settlements;
        buildingRightsActive = packet.BuildingRightsActive;
        buildingRightsGeneration = generation;
        // Catalogs are registered before the IsBoundModule checks below, so modules from this
        // packet count as bound.
        ConstructionModuleVisuals.RegisterDataCatalogs(packet.ModuleCatalogs);
        if (packet.Blueprints.Count > 0)
        {
            Blueprints = packet.Blueprints;
            ModuleCatalogId = packet.ModuleCatalogId ?? "";
            ModuleCatalogHash = packet.ModuleCatalogHash ?? "";
        }
        HashSet<Guid> unboundSites = null;
        // First pass: a site is kept if it has a worksite id that is either not reserved, or
        // reserved and bound to its catalog. A site with a blank worksite id, or with a reserved
        // but unbound id, is torn down and excluded from rendering and solids.
        foreach (var b in packet.Buildings)
        {
            if (!string.IsNullOrWhiteSpace(b.WorksiteId)
                && (!ConstructionModuleVisuals.IsReservedModuleId(b.WorksiteId)
                    || ConstructionModuleVisuals.IsBoundModule(b.WorksiteId, b.CatalogId, b.CatalogHash)))
                continue;
            (unboundSites ?? (unboundSites = new HashSet<Guid>())).Add(b.Id);
            RemoveBuilding(b.Id);
        }
        // Ids kept by this snapshot; every other cube still in buildings is removed after the
        // loop.
        var seen = new HashSet<Guid>();
        foreach (var b in packet.Buildings)
        {
            if (unboundSites != null && unboundSites.Contains(b.Id)) continue;
            seen.Add(b.Id);
            // A new cube is created when the id is unknown or its cube was destroyed.
            if (!buildings.TryGetValue(b.Id, out var cube) || cube == null)
            {
                cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The N format has no dashes, so the suffix is the first six hex digits of the
                // Guid.
                cube.name = "GoapBuilding-" + b.WorksiteId + "-" + b.Id.ToString("N").Substring(0, 6);
                cube.transform.SetParent(root, false);
                cube.AddComponent<GoapBuildingTarget>();
                // The template is captured from sharedMaterial before .material creates this
                // renderer's own instance.
                if (solidTemplate == null) solidTemplate = cube.GetComponent<Renderer>().sharedMaterial;
                // Renderer.material instantiates a per-renderer copy, which is stored so
                // RemoveBuilding can destroy it.
                var m = cube.GetComponent<Renderer>().material;
                materials[b.Id] = m;
                buildings[b.Id] = cube;
            }
            var target = cube.GetComponent<GoapBuildingTarget>();
            target.Id = b.Id;
            target.BuildingId = b.BuildingId;
            target.OwnerId = b.OwnerId;
            target.WorksiteId = b.WorksiteId;
            target.Completed = b.Completed;
            target.Progress = b.Progress;
            target.OwnerPlayer = b.OwnerPlayer;
            target.Origin = new Vec3d(b.Position.X, b.Position.Y, b.Position.Z);
            target.Up = new Vec3d(b.Up.X, b.Up.Y, b.Up.Z);
            target.Yaw = b.Yaw;
            target.Pitch = b.Pitch;
            target.Roll = b.Roll;
            target.Size = new Vec3d(b.Size.X, b.Size.Y, b.Size.Z);
            // Only reserved module ids carry a pose.
            target.HasPose = ConstructionModuleVisuals.IsReservedModuleId(b.WorksiteId);
            var w = ToUnity(b.Position);
            var local = FloatingOrigin.ToLocal(new Vec3d(b.Position.X, b.Position.Y, b.Position.Z));
            var up = ToUnity(b.Up).normalized;
            // Planned means an unfinished site of a reserved module; other unfinished sites grow
            // with progress instead.
            bool planned = !b.Completed && target.HasPose;
            // Completed and planned sites use the full height, while other unfinished sites scale
            // by progress clamped to [0.1, 1]. With Size.Y 4, progress 0.05 gives 0.4 and progress
            // 0.5 gives 2.
            float height      = (float)b.Size.Y * (b.Completed || planned ? 1 : Mathf.Clamp(b.Progress, 0.1f, 1.0f));
            var rotation      = ClickToBuild.ComponentRotation(up, b.Yaw, b.Pitch, b.Roll);
            // A cube's pivot is at its center, so it is raised half its height along the rotated
            // up axis to put its base on the site origin in floating-origin local space.
            cube.transform.SetPositionAndRotation(local + rotation * Vector3.up * (height * 0.5f), rotation);
            cube.transform.localScale = new Vector3(
                (float)b.Size.X,
                height,
                (float)b.Size.Z);
            if (cube.TryGetComponent<Collider>(out var cubeCollider))
            {
                cubeCollider.enabled = true;
                // Planned sites stay detectable as triggers but do not block movement.
                cubeCollider.isTrigger = planned;
            }
            // The material may be replaced here, so the color below is applied to the current
            // instance.
            SetPlannedLook(b.Id, cube, planned);
            var color = ColorOf(b.ColorRgba);
            // The planned alpha grows with progress: 0 gives 0.28, 0.5 gives 0.48 and 1 gives
            // 0.68. Other unfinished sites move 35% of the way from brown toward the server color.
            if (planned)
                color = new Color(1f, 0.62f, 0.15f, 0.28f + 0.4f * Mathf.Clamp01(b.Progress));
            else if (!b.Completed)
                color = Color.Lerp(new Color(0.55f, 0.45f, 0.3f), color, 0.35f);
            materials[b.Id].color = color;
            // ApplyModel runs after the color step, so a planned model's tint matches the cube's
            // current material.
            ApplyModel(b, cube, local, rotation, planned);
            // The minimap uses the world position w rather than the floating-origin local
            // position.
            Minimap.Buildings[BuildingRequestPrefix + b.Id] = new MinimapMarker
            {
                Position = w,
                Size = new Vector2((float)b.Size.X, (float)b.Size.Z),
                Rotation = rotation,
                Color = color
            };
        }
        // Ids are collected first because RemoveBuilding modifies the dictionary.
        var missing = new List<Guid>();
        foreach (var id in buildings.Keys) if (!seen.Contains(id)) missing.Add(id);
        foreach (var id in missing) RemoveBuilding(id);
        // The planned-site list is rebuilt from plannedLook after removals, so it holds only live
        // cubes.
        plannedSites.Clear();
        foreach (var id in plannedLook)
            if (buildings.TryGetValue(id, out var cube) && cube != null)
                plannedSites.Add(cube.GetComponent<GoapBuildingTarget>());
        // Sites marked unbound in the first pass are excluded from solids.
        PublishStructureSolids(packet.Buildings, unboundSites);
    }

    /// <summary>Presentation only; the cube remains the collision owner and a modelless build falls back.</summary>
    static void ApplyModel(BuildingView b, GameObject cube, Vector3 local, Quaternion rotation, bool planned)
    {
        var r = cube.GetComponent<Renderer>();
        models.TryGetValue(b.Id, out var model);
        // Only planned or completed sites of bound modules get a model; every other site drops any
        // model it had.
        bool visual = (planned || b.Completed)
            && ConstructionModuleVisuals.IsBoundModule(b.WorksiteId, b.CatalogId, b.CatalogHash);
        if (!visual) { RemoveModel(b.Id); return; }
        // A model is created only when none exists; if the asset cache cannot supply one, the cube
        // stays as a fallback and the next Apply tries again.
        if (model == null && ConstructionModuleVisuals.TryCreateFromAssetCache(
                b.WorksiteId, b.CatalogId, b.CatalogHash, out model))
        {
            model.transform.SetParent(root, false);
            models[b.Id] = model;
            modelMaterials[b.Id] = model.GetComponent<MeshRenderer>().sharedMaterials;
            cube.name = cube.name.Replace(FallbackSuffix, "");
            // The model inherits the cube's current visibility: a visible cube is hidden and the
            // model shows, while a cube hidden by distance leaves the model hidden too.
            if (r.enabled) r.enabled = false; else model.GetComponent<Renderer>().enabled = false;
        }
        if (model == null)
        {
            if (!cube.name.EndsWith(FallbackSuffix)) cube.name += FallbackSuffix;
            return;
        }
        // The model is placed at the site base without the cube's half-height lift.
        model.transform.SetPositionAndRotation(local, rotation);
        var mr = model.GetComponent<MeshRenderer>();
        var owned = modelMaterials[b.Id];
        if (planned)
        {
            var tint = materials[b.Id];
            var shared = mr.sharedMaterials;
            // Materials are reassigned only when the slot count or the first slot differs, so an
            // unchanged planned site is not retinted on every snapshot. The planned tint fills
            // every slot with the cube's material and turns shadows off.
            if (shared.Length != owned.Length || shared[0] != tint)
            {
                var tinted = new Material[owned.Length];
                for (int i = 0; i < tinted.Length; i++) tinted[i] = tint;
                mr.sharedMaterials = tinted;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        else if (mr.sharedMaterials.Length == 0 || mr.sharedMaterials[0] != owned[0])
        {
            // Leaving the planned state restores the captured original materials and shadows.
            mr.sharedMaterials = owned;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }

    static void RemoveModel(Guid id)
    {
        models.TryGetValue(id, out var model);
        // The entries are removed even when the model object is already gone.
        models.Remove(id); modelMaterials.Remove(id);
        if (model == null) return;
        // The placeholder may have been hidden by distance visibility while the model was live.
        if (buildings.TryGetValue(id, out var cube) && cube != null)
            cube.GetComponent<Renderer>().enabled = model.GetComponent<Renderer>().enabled;
        // Deactivating first hides the model at once, because Unity defers Destroy to the end of
        // the frame.
        model.SetActive(false); DestroyViewObject(model);
    }

    /// <summary>The renderer displayed for a site: its model when present, otherwise the cube.</summary>
    public static Renderer ShownRenderer(GameObject cube)
    {
        // Looks the model up by the cube's GoapBuildingTarget id and falls back to the cube's own
        // renderer.
        if (cube == null) return null;
        var target = cube.GetComponent<GoapBuildingTarget>();
        return target != null && models.TryGetValue(target.Id, out var m) && m != null
            ? m.GetComponent<Renderer>() : cube.GetComponent<Renderer>();
    }

    /// <summary>Shared sites keep their authority geometry; presentation state uses material only.</summary>
    static void SetPlannedLook(Guid id, GameObject cube, bool planned)
    {
        // Nothing happens when the site is already in the requested look, or before any cube has
        // supplied solidTemplate.
        if (plannedLook.Contains(id) == planned || solidTemplate == null) return;
        if (planned && plannedTemplate == null)
            plannedTemplate = TargetingOverlay.CreateMaterial(false);
        // Each switch creates a new material, replaces the entry in materials so later tints use
        // it, and destroys the previous one.
        var material = new Material(planned ? plannedTemplate : solidTemplate);
        materials.TryGetValue(id, out var priorMaterial);
        cube.GetComponent<Renderer>().sharedMaterial = material;
        materials[id] = material;
        if (priorMaterial != null) DestroyViewObject(priorMaterial);
        if (planned) plannedLook.Add(id);
        else plannedLook.Remove(id);
    }

    public static Vector3 ToUnity(Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    public static int StructureSolidsVersion { get; private set; }

    /// <summary>Rebuilt upright collidable solids from hosted authority; unknown modules are visual only.</summary>
    static void PublishStructureSolids(List<BuildingView> views, HashSet<Guid> unboundSites)
    {
        // Only completed, upright sites (pitch and roll zero) that are not unbound produce solids.
        // Data-module sites contribute their parts, and single-solid modules contribute one box,
        // while any other site contributes none.
        var next = new List<MovementSolid>();
        foreach (var v in views)
        {
            if (!v.Completed || v.Pitch != 0 || v.Roll != 0
                || (unboundSites != null && unboundSites.Contains(v.Id))) continue;
            var position = new Vec3d(v.Position.X, v.Position.Y, v.Position.Z);
            var up = new Vec3d(v.Up.X, v.Up.Y, v.Up.Z);
            if (ConstructionModuleVisuals.TryDataModuleSolids(v.WorksiteId, v.CatalogId, v.CatalogHash,
                out var parts))
            {
                // A composition is all-or-nothing: never leave a truncated hull.
                int start = next.Count;
                var prism = default(MovementSolid);
                foreach (var part in parts)
                {
                    if (!MovementSolid.TryUpright(position, up, v.Yaw,
                        new Vec3d(part.Center.X, part.Center.Y, part.Center.Z),
                        new Vec3d(part.Size.X, part.Size.Y, part.Size.Z), out prism))
                    {
                        next.RemoveRange(start, next.Count - start);
                        break;
                    }
                    next.Add(prism);
                }
            }
            else if (ConstructionModuleVisuals.IsSingleSolidModule(v.WorksiteId))
            {
                var size = new Vec3d(v.Size.X, v.Size.Y, v.Size.Z);
                var obb = default(MovementSolid);
                // The box center is offset by half its height so the box rests on the site origin.
                if (MovementSolid.TryUpright(position, up, v.Yaw, new Vec3d(0, size.Y * .5, 0),
                    size, out obb)) next.Add(obb);
            }
        }
        // The version increments only when the solids actually change, so consumers can compare
        // versions instead of arrays.
        if (SameSolids(next)) return;
        StructureSolids = next.ToArray();
        StructureSolidsVersion++;
    }

    /// <summary>
    /// Compares Center, AxisX and HalfExtents element by element, in order; the same solids in a
    /// different order count as a change.
    /// </summary>
    static bool SameSolids(List<MovementSolid> next)
    {
        if (next.Count != StructureSolids.Length) return false;
        for (int i = 0; i < next.Count; i++)
            if (!next[i].Center.Equals(StructureSolids[i].Center)
                || !next[i].AxisX.Equals(StructureSolids[i].AxisX)
                || !next[i].HalfExtents.Equals(StructureSolids[i].HalfExtents)) return false;
        return true;
    }

    static void RemoveBuilding(Guid id)
    {
        // Safe to call for unknown ids. The model is removed first, while the cube still exists,
        // so RemoveModel can copy its visibility onto the cube.
        Minimap.Buildings.Remove(BuildingRequestPrefix + id);
        RemoveModel(id);
        buildings.TryGetValue(id, out var cube);
        materials.TryGetValue(id, out var material);
        // The cube is deactivated before the deferred Destroy, so it stops rendering and colliding
        // this frame.
        if (cube != null) cube.SetActive(false);
        buildings.Remove(id);
        materials.Remove(id);
        plannedLook.Remove(id);
        if (cube != null) DestroyViewObject(cube);
        if (material != null) DestroyViewObject(material);
    }

    static void DestroyViewObject(UnityEngine.Object value)
        => UnityEngine.Object.Destroy(value);

    /// <summary>
    /// Hide only the geometry beyond <paramref name="distance"/>; tasks and
    /// inspection read the data-only views and remain accurate out of sight.
    /// </summary>
    public static void UpdateVisibility(Vector3 viewer, float distance)
    {
        // Compares squared distances from each shown object's cube center to avoid a square root;
        // a distance of 100 gives a limit of 10000.
        var limit = distance * distance;
        foreach (var cube in buildings.Values)
        {
            if (cube == null) continue;
            var r = ShownRenderer(cube);
            var visible = (cube.transform.position - viewer).sqrMagnitude <= limit;
            // The renderer is written only when its state changes.
            if (r.enabled != visible) r.enabled = visible;
        }
        VisibilityDistance = distance;
    }
    public static float VisibilityDistance { get; private set; }
    public static int VisibleBuildingCount
    {
        get
        {
            // Recounted on every read with a linear scan.
            int n = 0;
            foreach (var cube in buildings.Values)
                if (cube != null && ShownRenderer(cube).enabled) n++;
            return n;
        }
    }

    /// <summary>Removes server-owned buildings when the client returns to title.</summary>
    public static void ResetSession()
    {
        // Packets that are still queued are discarded so they cannot be applied after the reset.
        while (settlementQueue.TryDequeue(out _)) { }
        while (dashboardQueue.TryDequeue(out _)) { }
        while (inspectQueue.TryDequeue(out _)) { }
        foreach (var model in models.Values)
        {
            if (model == null) continue;
            model.SetActive(false);
            DestroyViewObject(model);
        }
        models.Clear();
        modelMaterials.Clear();
        foreach (var cube in buildings.Values)
        {
            if (cube == null) continue;
            // Disable immediately so the authoritative colliders cannot repopulate
            // the server-session obstacle cache while the old client is returning.
            cube.SetActive(false);
            DestroyViewObject(cube);
        }
        foreach (var material in materials.Values)
            if (material != null) DestroyViewObject(material);
        buildings.Clear();
        materials.Clear();
        plannedLook.Clear();
        plannedSites.Clear();
        Minimap.Buildings.Clear();
        PublishStructureSolids(new List<BuildingView>(), null);
        if (root != null)
        {
            root.gameObject.SetActive(false);
            DestroyViewObject(root.gameObject);
        }
        root = null;
        Settlements = System.Array.Empty<SettlementView>();
        Blueprints = System.Array.Empty<BlueprintOption>();
        ModuleCatalogId = ModuleCatalogHash = "";
        buildingRightsActive = false;
        buildingRightsGeneration = 0;
        rejectedSyncGeneration = rejectedSessionGeneration = 0;
        // Resetting this lets the unversioned warning fire again in the next session.
        unversionedWarningGeneration = long.MinValue;
        Dashboard = null;
        Inspect = null;
        InspectReceivedAt = DashboardReceivedAt = 0f;
        VisibilityDistance = 0;
    }
    /// <summary>
    /// Unpacks the color with red in the top byte and alpha in the lowest: 0xFF800040 gives r 1, g
    /// about 0.502, b 0 and a about 0.251.
    /// </summary>
    public static Color ColorOf(uint rgba) => new Color(
        ((rgba >> 24) & 0xFF) / 255f,
        ((rgba >> 16) & 0xFF) / 255f,
        ((rgba >> 8) & 0xFF) / 255f,
        (rgba & 0xFF) / 255f);
}
