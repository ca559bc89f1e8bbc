/*
 * Applies authoritative state batches from the server to the client's packet handlers and decides
 * when a full resync must be requested. Every public entry point takes Gate, so decoding, cursor
 * acceptance, entity tracking and settlement fencing run as one step. Receive decodes a batch,
 * rejects it on malformed data or a disallowed packet type, and lets StateSyncCursor choose
 * whether it applies. For a snapshot it first synthesizes despawns for tracked entities the
 * snapshot omits, then applies each operation while marking the thread as applying. Settlement
 * code uses the recorded generations to apply results only against the exact current snapshot.
 */
using System;
using System.Collections.Generic;
using forever.LiveState;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using UnityEngine;

/// <summary>
/// Receives one coherent authoritative snapshot and applies it to stateless packet handlers.
/// A replay receives an empty area first, so every currently alive object is reconstructed.
/// </summary>
public static class ClientStateSync
{
    private static readonly object Gate = new object();
    private static readonly StateSyncCursor Cursor = new StateSyncCursor();
    /// <summary>
    /// Maps each entity to the despawn packet type it arrived with, used to build despawn packets
    /// for entities a later snapshot leaves out.
    /// </summary>
    private static readonly Dictionary<Guid, int> Entities = new Dictionary<Guid, int>();
    /// <summary>
    /// Generation of the latest applied batch that carried a settlement mutation result; zero after
    /// Reset or a new snapshot until one arrives.
    /// </summary>
    private static long settlementGeneration;
    private static volatile bool enabled, stale;
    /// <summary>
    /// Thread-static, so only the thread running an apply inside Receive sees these values set.
    /// </summary>
    [ThreadStatic] private static bool applying;
    [ThreadStatic] private static long applyingGeneration;
    public static bool IsStale => enabled && stale;
    public static bool Enabled => enabled;
    public static bool ApplyingRevision => applying;
    public static long ApplyingGeneration => applyingGeneration;

    public static void Reset()
    {
        lock (Gate)
        {
            Cursor.Reset(); Entities.Clear(); settlementGeneration = 0;
            stale = enabled = false;
        }
    }

    public static void MarkStale()
    {
        lock (Gate)
        {
            stale = enabled = true;
            Cursor.MarkStale();
        }
    }

    public static void RequestSettlementResyncAfter(long observedGeneration)
    {
        if (observedGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(observedGeneration));
        lock (Gate)
        {
            // A fresh, unstale snapshot after the accepted mutation already contains its terminal state.
            if (!enabled || Cursor.Generation > observedGeneration && !Cursor.Stale &&
                settlementGeneration == Cursor.Generation) return;
            // Example: observed 5, cursor at 6 and not stale, settlementGeneration 6 returns
            // early; with settlementGeneration 0 a resync is requested instead.
            RequestResync();
        }
    }

    /// <summary>
    /// Example: generation 7 passes only while sync is enabled, the cursor is not stale, and
    /// Cursor.Generation is exactly 7.
    /// </summary>
    public static bool ApplySettlementIfCurrent(long generation, Action apply)
    {
        if (generation < 0) throw new ArgumentOutOfRangeException(nameof(generation));
        if (apply == null) throw new ArgumentNullException(nameof(apply));
        lock (Gate)
        {
            // Zero admits non-replicated bootstrap packets, any replicated packet fences on this exact
            // snapshot. A generation-zero packet must never pass while a replicated snapshot is pending.
            if (generation == 0 ? enabled : !enabled || Cursor.Stale || Cursor.Generation != generation)
                return false;
            // The delegate runs while Gate is held, so no batch can arrive between the check and
            // the apply.
            apply();
            return true;
        }
    }

    public static void Receive(byte[] payload, Action<NetworkPacket> apply)
    {
        lock (Gate)
        {
            StateSyncBatch batch;
            // Only a FormatException turns into a resync request; any other decoding exception
            // leaves this method.
            try { batch = StateSyncBatch.Decode(payload); }
            catch (FormatException) { RequestResync(); return; }
            // Never containerize packets that could be mistaken for another top-level protocol object.
            foreach (var operation in batch.Operations) if (!Allowed(operation.PacketType)) { RequestResync(); return; }

            // Any batch that decodes and passes the type check switches sync on, even when the
            // cursor then rejects it.
            enabled = true;
            var result = Cursor.Accept(batch); stale = Cursor.Stale;
            // requestedByCursor skips the cursor invalidation step and sends the request directly.
            if (result == StateSyncResult.ResyncRequired) RequestResync(requestedByCursor: true);
            // Any result other than Applied drops the batch without touching handlers or entity
            // tracking.
            if (result != StateSyncResult.Applied) return;
            if (batch.Snapshot)
            {
                settlementGeneration = 0;
                // A replay is generation 1. A zero value would look like local authority.
                NetEntityUpdateHandler.ResetSourceGeneration();
                // Entities that the snapshot spawns with a positive despawn type count as still
                // alive.
                var authoritative = new HashSet<Guid>();
                foreach (var o in batch.Operations)
                    if (o.Entity != Guid.Empty && o.DespawnType > 0) authoritative.Add(o.Entity);
                // Example: with A and B tracked and a snapshot that contains only A, B receives a
                // despawn packet of its stored type carrying its serialized Guid.
                foreach (var entry in Entities)
                    if (!authoritative.Contains(entry.Key)) apply(new NetworkPacket {
                        PacketType = entry.Value, PacketData = UnitySerializer.Serialize(entry.Key) });
                // Tracking restarts empty and is rebuilt from the snapshot's own operations in the
                // loop below.
                Entities.Clear();
            }
            foreach (var operation in batch.Operations)
            {
                if (operation.Entity != Guid.Empty)
                {
                    // A negative type stops tracking, a positive one records it, and zero leaves
                    // tracking unchanged.
                    if (operation.DespawnType < 0) Entities.Remove(operation.Entity);
                    else if (operation.DespawnType > 0) Entities[operation.Entity] = operation.DespawnType;
                }
                // The previous values are saved and restored afterwards, so a nested apply on the
                // same thread leaves the outer state intact.
                bool outer = applying; long outerGeneration = applyingGeneration; applying = true; applyingGeneration = batch.Generation;
                try { apply(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload }); }
                finally { applying = outer; applyingGeneration = outerGeneration; }
                // Recorded only after the handler applied the result, for the fences in
                // RequestSettlementResyncAfter and ApplySettlementIfCurrent.
                if (operation.PacketType == (int)PacketType.SETTLEMENT_MUTATION_RESULT)
                    settlementGeneration = batch.Generation;
            }
        }
    }

    private static bool Allowed(int type) => type == (int)PacketType.SPAWN_OBJECT || type == (int)PacketType.ENTITIES || type == (int)PacketType.SPAWN_NPC ||
        type == (int)PacketType.DE_SPAWN_OBJECT || type == (int)PacketType.DE_SPAWN_NPC || type == (int)PacketType.DE_SPAWN_PLAYER ||
        type == (int)PacketType.RESOURCE_DELTAS || type == (int)PacketType.SETTLEMENT_VIEW_RESPONSE || type == (int)PacketType.STATE_PAYLOAD ||
        type == (int)PacketType.SETTLEMENT_MUTATION_RESULT;

    /// <summary>
    /// Sync is always marked enabled and stale, even when no request is sent.
    /// </summary>
    private static void RequestResync(bool requestedByCursor = false)
    {
        enabled = stale = true;
        // When the cursor did not ask for it, a request goes out only if Invalidate returns true.
        if (!requestedByCursor && !Cursor.Invalidate()) return;
        GameClient.NetworkClient?.Send(new NetworkPacket { PacketType = (int)PacketType.STATE_SYNC_REQUEST, PacketData = Array.Empty<byte>() });
    }

    /// <summary>
    /// Keeps the shard indicator alive across scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void InitializeIndicator()
    {
        // Runs before the first scene loads, and the object survives later scene changes.
        var indicatorRoot = new GameObject("ShardStateIndicator");
        UnityEngine.Object.DontDestroyOnLoad(indicatorRoot);
        indicatorRoot.AddComponent<ShardStateIndicator>();
    }
}
