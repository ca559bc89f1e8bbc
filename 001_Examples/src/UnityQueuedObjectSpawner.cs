/*
 * Applies network spawn and despawn messages to the Unity scene from the main loop. Network
 * callbacks only enqueue operations. ProcessQueues drains at most two per call, routing despawns
 * to Despawn and spawns to ProcessSpawnObjectQueue, then retries one spawn whose prefab was not
 * yet in AssetCache.Memory. Non-player, non-NPC objects are catalogued in Objects by entity id.
 * Despawned ids are remembered so that a spawn arriving afterwards is dropped, and a replayed
 * spawn clears that memory first. Initialize must run before the other members, since it creates
 * the queue and catalog they read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain.Unity;
using forever.UnityLogger;
using UnityEngine;

public static class UnityQueuedObjectSpawner
{
    /// <summary>
    /// Handlers receive the entity id string as sent and the transform of the spawned object.
    /// </summary>
    public delegate void ObjectSpawned(string worldEntityId, Transform transform);

    /// <summary>
    /// A null data entry means despawn; replay holds the ClientStateSync.ApplyingRevision value
    /// captured when the entry was enqueued.
    /// </summary>
    private static ConcurrentQueue<(Guid id, SpawnObjectData data, bool replay)> operations;

    /// <summary>
    /// Only default-branch objects are added here, so players and NPCs never appear in it and
    /// DespawnAll does not reach them.
    /// </summary>
    public static ConcurrentDictionary<Guid, Transform> Objects { get; private set; }

    // Spawns that lose to the asset load, and despawns that lose to a spawn
    // whose asset load has not finished. Both orders are rare (only under
    // spawn/despawn races near a scene boundary), so unbounded would do, but
    // bounded with recency tracking keeps a long session from accumulating.
    private static readonly Dictionary<Guid, SpawnObjectData> waiting = new();
    /// <summary>
    /// FIFO of waiting entries; an entry whose map slot was later replaced or removed is skipped by
    /// the reference check in RetryWaiting.
    /// </summary>
    private static readonly Queue<SpawnObjectData> waitingOrder = new();
    /// <summary>
    /// Maps a despawned id to the sequence number of its latest removal.
    /// </summary>
    private static readonly Dictionary<Guid, long> removed = new();
    private static readonly Queue<(Guid id, long sequence)> removedOrder = new();
    private static long removalSequence;
    private const int MaxRemembered = 4096;
    /// <summary>
    /// Caps queued operations per ProcessQueues call; the retry in RetryWaiting comes on top, so
    /// one call can make up to three spawn attempts.
    /// </summary>
    private const int OperationsPerFrame = 2;

    public static event ObjectSpawned OnAfterObjectSpawned;
    public static event ObjectSpawned OnAfterPlayerSpawned;
    public static event ObjectSpawned OnAfterNpcSpawned;

    public static void Initialize()
    {
        Objects = new ConcurrentDictionary<Guid, Transform>();
        operations = new ConcurrentQueue<(Guid, SpawnObjectData, bool)>();
        // These callbacks only enqueue, so Unity objects are created and destroyed only inside
        // ProcessQueues.
        GameClient.OnSpawnObject += EnqueueSpawnObject;
        GameClient.OnDeSpawnObject += EnqueueDeSpawnObject;
    }

    private static void EnqueueSpawnObject(SpawnObjectData spawnObjectData)
    {
        // An unparsable id leaves Guid.Empty as the key; the spawn path parses the string again
        // itself.
        Guid.TryParse(spawnObjectData.WorldEntityId, out var worldEntityId);
        operations.Enqueue((worldEntityId, spawnObjectData, ClientStateSync.ApplyingRevision));
    }

    private static void EnqueueDeSpawnObject(Guid worldEntityId)
    {
        operations.Enqueue((worldEntityId, null, false));
    }

    // Returns the spawn catalog to its pre-world state. The Unity objects go
    // with the scene; nothing else may still refer to them. Replay is explicit
    // state, never inferred from a snapshot having just been applied.
    public static void ResetSession()
    {
        Objects.Clear();
        // Drains pending operations so that nothing from the old session is applied to the next
        // one.
        while (operations.TryDequeue(out _))
        {
        }
        waiting.Clear();
        waitingOrder.Clear();
        removed.Clear();
        removedOrder.Clear();
    }

    /// <summary>
    /// Remembered despawns do not count against a clear session.
    /// </summary>
    public static bool IsSessionClear => Objects.IsEmpty && operations.IsEmpty && waiting.Count == 0;

    public static void ProcessQueues()
    {
        var processed = 0;
        while (processed < OperationsPerFrame && operations.TryDequeue(out var operation))
        {
            // Null data is how EnqueueDeSpawnObject and DespawnAll mark a despawn.
            if (operation.data == null)
                Despawn(operation.id);
            else
            {
                // A replayed spawn forgets an earlier despawn of the same id, so a dynamic object
                // comes back instead of being ignored as a late spawn.
                if (operation.replay)
                    removed.Remove(operation.id);
                ProcessSpawnObjectQueue(operation.data);
            }
            processed++;
        }

        // Runs even when the queue was empty, so waiting spawns keep being retried once per call.
        RetryWaiting();
    }

    public static void DespawnAll()
    {
        // ToList snapshots the keys; the actual despawns happen later, two per ProcessQueues call
        // and shared with other queued operations.
        foreach (var id in Objects.Keys.ToList())
            operations.Enqueue((id, null, false));
    }

    public static bool IsDespawnQueueEmpty()
    {
        // Also true only when no spawns are queued, not just no despawns.
        return operations.IsEmpty;
    }

    /// <summary>
    /// Removes one trailing occurrence: "a.txt.txt" with ".txt" gives LastIndexOf 5 and returns
    /// "a.txt".
    /// </summary>
    public static string TrimEnd(this string source, string value)
    {
        if (!source.EndsWith(value))
        {
            return source;
        }

        return source.Remove(source.LastIndexOf(value));
    }

    /// <summary>
    /// Removes one leading occurrence: "abab" with "ab" returns "ab".
    /// </summary>
    public static string TrimStart(this string source, string value)
    {
        if (!source.StartsWith(value))
        {
            return source;
        }

        return source.Substring(value.Length);
    }

    private static void Despawn(Guid id)
    {
        // A catalogued transform may already be destroyed along with its scene; Unity's null check
        // then skips Destroy.
        if (Objects.TryRemove(id, out var transform))
        {
            if (transform != null)
                UnityEngine.Object.Destroy(transform.gameObject);
        }
        else if (waiting.Remove(id))
        {
            Remember(id);
            return;
        }
        else
            UnityLogger.Verbose($"[UnityQueuedObjectSpawner] despawn of unknown object {id} remembered");

        // Unknown ids are remembered too, which covers a despawn that overtakes its spawn.
        Remember(id);
    }

    /// <summary>
    /// Records a despawn under a new sequence number and evicts the oldest records beyond
    /// MaxRemembered.
    /// </summary>
    private static void Remember(Guid id)
    {
        var sequence = ++removalSequence;
        removed[id] = sequence;
        removedOrder.Enqueue((id, sequence));
        while (removedOrder.Count > MaxRemembered)
        {
            var (forgotten, seq) = removedOrder.Dequeue();
            // Example: id A removed at sequence 1 and again at 4100; when (A,1) is evicted,
            // removed[A] is 4100, so A stays remembered until (A,4100) goes.
            if (removed.TryGetValue(forgotten, out var current) && current == seq)
                removed.Remove(forgotten);
        }
    }

    // Processed spawn entries for missing assets are remembered instead of
    // being re-enqueued as fresh ones, so a stale or corrupt cache entry
    // cannot spin the queue every frame forever.
    private static void RetryWaiting()
    {
        // Retries at most one waiting spawn per call, oldest first.
        if (waitingOrder.Count == 0) return;
        var candidate = waitingOrder.Dequeue();
        // An entry superseded by a newer spawn for the same id, or removed by Despawn, fails the
        // reference check and is dropped.
        if (Guid.TryParse(candidate.WorldEntityId, out var id)
            && waiting.TryGetValue(id, out var current) && ReferenceEquals(current, candidate))
        {
            waiting.Remove(id);
            // If the asset is still missing, this spawn adds itself to the back of both waiting
            // collections again.
            ProcessSpawnObjectQueue(candidate);
        }
    }

    private static void ProcessSpawnObjectQueue(SpawnObjectData spawnObjectData)
    {
        if (spawnObjectData.WorldEntityType?.StartsWith("construction:", StringComparison.Ordinal) == true)
            return; // World construction is integrated by .NET; Unity authors no building geometry.

        var parsed = Guid.TryParse(spawnObjectData.WorldEntityId, out var id);
        // Only players and NPCs bypass the despawn memory; an object without NetEntityData counts
        // as dynamic.
        var isDynamic = spawnObjectData.NetEntityData == null
                        || (spawnObjectData.NetEntityData.Type != (int)EntityType.Player
                            && spawnObjectData.NetEntityData.Type != (int)EntityType.Npc);
        if (isDynamic && parsed && removed.ContainsKey(id))
        {
            UnityLogger.Verbose($"[UnityQueuedObjectSpawner] object {id} was already despawned; late spawn ignored");
            return;
        }

        // The asset key is the prefab path's file name without extension; it is used for the fire
        // check and stored lowercased on the component.
        var assetPath = UnityAssetPaths.PrefabPath(spawnObjectData.AssetName);
        var assetKey = System.IO.Path.GetFileNameWithoutExtension(assetPath);
        // A missing or null cache entry sends the spawn to the waiting collections instead.
        if (AssetCache.Memory.TryGetValue(assetPath, out var rawAsset) && rawAsset != null)
        {
            var asset = (GameObject)rawAsset;
            switch (spawnObjectData.NetEntityData?.Type)
            {
                case (int)EntityType.Player:
                    PlayerSpawner.SpawnPlayer(asset, spawnObjectData, out var playerObject);
                    UnityLogger.Verbose("[UnityQueuedObjectSpawner] ProcessSpawnObjectQueue(): Spawned Player with WorldEntityId " + spawnObjectData.WorldEntityId);
                    OnAfterPlayerSpawned?.Invoke(spawnObjectData.WorldEntityId, playerObject.transform);
                    break;

                case (int)EntityType.Npc:
                    // NPC duplicates are detected through NetEntityUpdateHandler, because NPCs are
                    // never added to Objects.
                    if (NetEntityUpdateHandler.HasNpc(spawnObjectData.WorldEntityId))
                    {
                        UnityLogger.Verbose("[UnityQueuedObjectSpawner] NPC " + spawnObjectData.WorldEntityId + " already spawned, duplicate ignored.");
                        break;
                    }
                    var npcObject = NpcSpawner.SpawnNpc(asset, spawnObjectData);
                    UnityLogger.Verbose("[UnityQueuedObjectSpawner] ProcessSpawnObjectQueue(): Spawned NPC with WorldEntityId " + spawnObjectData.WorldEntityId);
                    OnAfterNpcSpawned?.Invoke(spawnObjectData.WorldEntityId, npcObject.transform);
                    break;

                default:
                    if (Guid.TryParse(spawnObjectData.WorldEntityId, out var existingId) && Objects.ContainsKey(existingId))
                    {
                        UnityLogger.Verbose("[UnityQueuedObjectSpawner] object " + spawnObjectData.WorldEntityId + " already spawned, duplicate ignored.");
                        break;
                    }

                    GameObject gameObject;
                    // Assets with this prefab name go through ChestSpawner; the component lookup
                    // below tolerates an object without WorldEntityComponent.
                    if (asset.name == "Apfelbox")
                    {
                        ChestSpawner.SpawnChest(asset, spawnObjectData, out var chestObject);
                        gameObject = chestObject;
                    }
                    else
                    {
                        // Without NetEntityData the prefab keeps its own pose; otherwise the
                        // position passes through FloatingOrigin.ToLocal and the rotation
                        // quaternion is used as sent.
                        gameObject = spawnObjectData.NetEntityData == null
                            ? UnityEngine.Object.Instantiate(asset)
                            : UnityEngine.Object.Instantiate(asset, FloatingOrigin.ToLocal(new Vector3(spawnObjectData.NetEntityData.positionX, spawnObjectData.NetEntityData.positionY, spawnObjectData.NetEntityData.positionZ)), new Quaternion(spawnObjectData.NetEntityData.rotationX, spawnObjectData.NetEntityData.rotationY, spawnObjectData.NetEntityData.rotationZ, spawnObjectData.NetEntityData.rotationW));
                        // The id prefix tells instances of one prefab apart, for example
                        // "<id>-Prefab(Clone)".
                        gameObject.name = spawnObjectData.WorldEntityId + "-" + gameObject.name;

                        var worldEntityComponent = gameObject.AddComponent<WorldEntityComponent>();
                        worldEntityComponent.Id = Guid.Parse(spawnObjectData.WorldEntityId);
                    }

                    // A scale of 0 leaves the prefab scale unchanged; any other value multiplies
                    // it, so 2 doubles each axis.
                    if (spawnObjectData.Scale != 0.0f) gameObject.transform.localScale *= spawnObjectData.Scale;
                    WorldObjectColliders.Ensure(gameObject);

                    var spawned = gameObject.GetComponent<WorldEntityComponent>();
                    if (spawned != null)
                    {
                        spawned.AssetKey = assetKey.ToLowerInvariant();
                        spawned.DeclaredStorage = spawnObjectData.IsStorage;
                        // A null entity type is stored as an empty string.
                        spawned.EntityType = spawnObjectData.WorldEntityType ?? "";
                    }

                    // Campfire and torch prefabs ship unlit placeholder props; the visible
                    // flame is client-side presentation attached to those server-known objects.
                    if (assetKey == "designer_campfire" || assetKey == "designer_torch")
                        PropFireEffects.Attach(
                            gameObject,
                            assetKey == "designer_campfire",
                            System.Guid.Parse(spawnObjectData.WorldEntityId).GetHashCode());

                    // Registration comes last, so OnAfterObjectSpawned handlers see a fully
                    // configured object.
                    if (!TryAddObject(spawnObjectData.WorldEntityId, gameObject.transform))
                        UnityLogger.Error("[UnityQueuedObjectSpawner] FATAL unable to add spawned entity to object cache!");
                    else
                        OnAfterObjectSpawned?.Invoke(spawnObjectData.WorldEntityId, gameObject.transform);
                    break;
            }
        }
        else
        {
            UnityLogger.Warn("[UnityGameServer] WARNING AssetCache.Memory.TryGetValue(" + assetPath + ") failed!");
            if (parsed)
            {
                // Keyed by id, so a newer spawn for the same id replaces the older one; a spawn
                // whose id does not parse is never retried.
                waiting[id] = spawnObjectData;
                waitingOrder.Enqueue(spawnObjectData);
            }
        }
    }

    /// <summary>
    /// Guid.Parse throws on an id string that is not a valid GUID.
    /// </summary>
    private static bool TryAddObject(string id, Transform transform)
    {
        return TryAddObject(Guid.Parse(id), transform);
    }

    private static bool TryAddObject(Guid id, Transform transform)
    {
        return Objects.TryAdd(id, transform);
    }
}
