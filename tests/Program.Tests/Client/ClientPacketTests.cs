/*
 * Tests the client's packet dispatch and state sync, either through a ClientPeer that sends and
 * reads packets as the server or by calling ClientStateSync.Receive directly. Covered are chat and
 * world time, chat history limits and severity, replies accepted only from the live connection,
 * and synced kinds routed through batches. Also covered are gap handling and resync, snapshot
 * replacement, rejected batches, and settlement views gated by the snapshot generation. Batch and
 * Despawn build the StateSyncBatch inputs.
 */
using System;
using forever.LiveState;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Terrain;
using Xunit;

namespace Program.Tests.Client
{
    [Collection(ClientStartCollection.Name)]
    public class ClientPacketTests
    {
        /// <summary>
        /// Operations is filled after construction; the batch itself supplies the list.
        /// </summary>
        static StateSyncBatch Batch(long generation, long revision, bool snapshot, params StateSyncOperation[] operations)
        {
            var batch = new StateSyncBatch { Generation = generation, Revision = revision, Snapshot = snapshot };
            batch.Operations.AddRange(operations);
            return batch;
        }

        /// <summary>
        /// The payload is the serialized Guid, the same form a plain DE_SPAWN_OBJECT packet
        /// carries.
        /// </summary>
        static StateSyncOperation Despawn(Guid id) => new StateSyncOperation
        { PacketType = (int)PacketType.DE_SPAWN_OBJECT, Payload = UnitySerializer.Serialize(id) };

        [Fact]
        public void WorldTimeAndChatFromTheServerReachMapClockAndChatHistory()
        {
            using var peer = new ClientPeer();
            SimpleChatHandler.ResetSession();
            peer.Send(PacketType.CHAT, UnitySerializer.Serialize("anna: Hallo"));
            peer.Send(PacketType.CHAT, UnitySerializer.Serialize("ok"));
            peer.Send(PacketType.WORLD_TIME, new WorldClock { ElapsedHours = 987654.25 }.ToBytes());
            // Waits until the clock is within one hour of the sent value. The test expects the
            // bare ok line to stay out of the chat history, so only one message counts.
            ClientPeer.Until(() => Math.Abs((MapManager.Clock?.ElapsedHours ?? 0) - 987654.25) < 1);
            Assert.Equal(1, SimpleChatHandler.MessageCount);
        }

        [Fact]
        public void ChatKeepsTenLinesAndTintsByGermanKeywords()
        {
            SimpleChatHandler.ResetSession();
            // Twelve lines are added but only ten are kept.
            for (int i = 0; i < 12; i++) SimpleChatHandler.AddMessage("Zeile " + i);
            Assert.Equal(10, SimpleChatHandler.MessageCount);
            Assert.Equal(UiSeverity.Error, SimpleChatHandler.Classify("Bau abgelehnt: zu weit entfernt"));
            Assert.Equal(UiSeverity.Warning, SimpleChatHandler.Classify("[structure:x] Kein Platz"));
            Assert.Equal(UiSeverity.Info, SimpleChatHandler.Classify("[Ernte] Keiner da"));
            SimpleChatHandler.ResetSession();
        }

        [Fact]
        public void RepliesCountOnlyFromTheLiveConnection()
        {
            using var peer = new ClientPeer();
            int views = 0;
            Action<byte[], long> count = (_, _) => views++;
            NetworkClientPacketHandler.OnSettlementView += count;
            try
            {
                var reply = new NetworkPacketReceivedEventArgs(new NetworkPacket { PacketType = (int)PacketType.SETTLEMENT_VIEW_RESPONSE, PacketData = new byte[1] });
                // The sender argument decides: an unrelated sender is ignored, and only
                // GameClient.NetworkClient reaches the handler.
                NetworkClientPacketHandler.HandleNetworkPacketReceived(new object(), reply);
                Assert.Equal(0, views);
                NetworkClientPacketHandler.HandleNetworkPacketReceived(GameClient.NetworkClient, reply);
                Assert.Equal(1, views);
            }
            finally { NetworkClientPacketHandler.OnSettlementView -= count; }
        }

        [Fact]
        public void SyncedKindsComeOnlyThroughBatchesOnceSyncIsOn()
        {
            using var peer = new ClientPeer();
            var seen = new System.Collections.Concurrent.ConcurrentQueue<Guid>();
            NetworkClientPacketHandler.ReceiveDeSpawnObject record = seen.Enqueue;
            NetworkClientPacketHandler.OnDeSpawnObject += record;
            try
            {
                Guid plain = Guid.NewGuid(), dropped = Guid.NewGuid(), synced = Guid.NewGuid();
                peer.Send(PacketType.DE_SPAWN_OBJECT, UnitySerializer.Serialize(plain));
                // The test expects the despawn sent before SERVER_IDENTITY to pass and the plain
                // one sent after it to be dropped. Only the batched despawn is delivered from then
                // on.
                peer.Send(PacketType.SERVER_IDENTITY, Array.Empty<byte>());
                peer.Send(PacketType.DE_SPAWN_OBJECT, UnitySerializer.Serialize(dropped));
                peer.Send(PacketType.STATE_SYNC, Batch(1, 1, true, Despawn(synced)).Encode());
                ClientPeer.Until(() => seen.Count >= 2 && !ClientStateSync.IsStale);
                Assert.Equal(new[] { plain, synced }, seen.ToArray());
            }
            finally { NetworkClientPacketHandler.OnDeSpawnObject -= record; }
        }

        [Fact]
        public void GapAsksTheServerForOneResyncAndASnapshotEndsIt()
        {
            using var peer = new ClientPeer();
            peer.Send(PacketType.STATE_SYNC, Batch(1, 1, true).Encode());
            ClientPeer.Until(() => ClientStateSync.Enabled && !ClientStateSync.IsStale);
            // Revision 3 after 1 skips 2, a gap. The client sends one STATE_SYNC_REQUEST and marks
            // sync stale.
            peer.Send(PacketType.STATE_SYNC, Batch(1, 3, false, Despawn(Guid.NewGuid())).Encode());
            peer.Next(PacketType.STATE_SYNC_REQUEST);
            Assert.True(ClientStateSync.IsStale);
            // Revision 4 neither ends staleness nor triggers a second request. Only the snapshot
            // of generation 2 ends it, and Silent confirms that no further request follows.
            peer.Send(PacketType.STATE_SYNC, Batch(1, 4, false).Encode());
            peer.Send(PacketType.STATE_SYNC, Batch(2, 1, true).Encode());
            ClientPeer.Until(() => !ClientStateSync.IsStale);
            Assert.True(peer.Silent(PacketType.STATE_SYNC_REQUEST));
        }

        [Fact]
        public void SnapshotDespawnsWhatItNoLongerHoldsBeforeReplaying()
        {
            ClientStateSync.Reset();
            try
            {
                Guid kept = Guid.NewGuid(), gone = Guid.NewGuid();
                var applied = new System.Collections.Generic.List<(int Type, bool Applying)>();
                Action<NetworkPacket> apply = p => applied.Add((p.PacketType, ClientStateSync.ApplyingRevision));
                StateSyncOperation Spawn(Guid id) => new StateSyncOperation
                { Entity = id, PacketType = (int)PacketType.SPAWN_OBJECT, DespawnType = (int)PacketType.DE_SPAWN_OBJECT, Payload = new byte[1] };
                // The first snapshot spawns both entities. The second holds only kept, so gone's
                // DespawnType is applied first with ApplyingRevision false, then kept is replayed
                // with it true.
                ClientStateSync.Receive(Batch(1, 1, true, Spawn(kept), Spawn(gone)).Encode(), apply);
                applied.Clear();
                ClientStateSync.Receive(Batch(2, 1, true, Spawn(kept)).Encode(), apply);
                Assert.Equal(new[] { ((int)PacketType.DE_SPAWN_OBJECT, false), ((int)PacketType.SPAWN_OBJECT, true) }, applied);
                // The flag is cleared once Receive returns.
                Assert.False(ClientStateSync.ApplyingRevision);
            }
            finally { ClientStateSync.Reset(); }
        }

        [Fact]
        public void BadBatchesAreNotAppliedAndMarkSyncStale()
        {
            ClientStateSync.Reset();
            try
            {
                int applied = 0;
                // A LOGIN_RESULT inside a batch rejects the whole batch, as do three undecodable
                // bytes. Both leave sync stale and apply nothing.
                var login = Batch(1, 1, true, new StateSyncOperation { PacketType = (int)PacketType.LOGIN_RESULT, Payload = new byte[1] });
                ClientStateSync.Receive(login.Encode(), _ => applied++);
                Assert.True(ClientStateSync.IsStale);
                ClientStateSync.Reset();
                ClientStateSync.Receive(new byte[] { 1, 2, 3 }, _ => applied++);
                Assert.True(ClientStateSync.IsStale);
                Assert.Equal(0, applied);
            }
            finally { ClientStateSync.Reset(); }
        }

        [Fact]
        public void SettlementViewsApplyOnlyForTheCurrentSnapshot()
        {
            ClientStateSync.Reset();
            try
            {
                int applied = 0;
                // Before any snapshot, generation 0 applies. After a snapshot of generation 3 only
                // 3 applies, and 0 and 2 are refused, so applied ends at 2.
                Assert.True(ClientStateSync.ApplySettlementIfCurrent(0, () => applied++));
                ClientStateSync.Receive(Batch(3, 1, true).Encode(), _ => { });
                Assert.False(ClientStateSync.ApplySettlementIfCurrent(0, () => applied++));
                Assert.False(ClientStateSync.ApplySettlementIfCurrent(2, () => applied++));
                Assert.True(ClientStateSync.ApplySettlementIfCurrent(3, () => applied++));
                Assert.Equal(2, applied);
            }
            finally { ClientStateSync.Reset(); }
        }
    }
}
