// Stand-in game server: what one client sees of the others and of the world's residents, and the
// state sync that carries it. Every 100 ms the server's pump hands each spawned player the other
// players and the 008 world's residents within 005's InterestPolicy radius as ENTITIES (players as
// Player entities, residents as the GoapResident proxies NetEntityUpdateHandler builds), and
// DE_SPAWN_PLAYER / DE_SPAWN_NPC for those that left range, logged out or died; a player's jump
// goes as SOUND_PLAYBACK (CharacterSound) to the players near it. The kinds ClientStateSync takes
// only in batches go, once the player has spawned, as 005 StateSyncBatch deltas; a spawn and each
// STATE_SYNC_REQUEST get a snapshot of a new generation. Players spawn beside the first settlement, with room to
// build clear of the world's buildings.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using forever.LiveState;
using forever.Movement;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using forever.RuntimeSupport;
using forever.Terrain;
using Newtonsoft.Json;
using UnityEngine;

namespace GameServer
{
    sealed partial class ClientSession
    {
        /// <summary>Snapshot generations rise across sessions and reconnects, as the client's cursor keeps its last one.</summary>
        static long generations;
        /// <summary>The farthest a character's sound carries: the largest audio distance the client allows.</summary>
        const double SoundRange = 100;
        /// <summary>What the client holds by entity (ClientStateSync's tracking): the last spawn or pose sent and its despawn kind.</summary>
        readonly Dictionary<Guid, StateSyncOperation> held = new();
        long syncGeneration;
        long residentsVersion;
        bool wasGrounded;
        int jumps;

        /// <summary>The kinds ClientStateSync applies only from batches once synchronisation is on.</summary>
        static bool Synchronized(PacketType type) => type is PacketType.STATE_PAYLOAD or PacketType.SPAWN_OBJECT or PacketType.ENTITIES
            or PacketType.SPAWN_NPC or PacketType.DE_SPAWN_OBJECT or PacketType.DE_SPAWN_PLAYER or PacketType.DE_SPAWN_NPC
            or PacketType.RESOURCE_DELTAS or PacketType.SETTLEMENT_VIEW_RESPONSE or PacketType.SETTLEMENT_MUTATION_RESULT;

        /// <summary>One batch operation, with the entity and despawn kind the client tracks it under.</summary>
        static StateSyncOperation Operation(PacketType type, byte[] data)
        {
            var operation = new StateSyncOperation { PacketType = (int)type, Payload = data };
            switch (type)
            {
                case PacketType.SPAWN_OBJECT:
                    if (Guid.TryParse(UnitySerializer.Deserialize<SpawnObjectData>(data).WorldEntityId, out operation.Entity))
                        operation.DespawnType = (int)PacketType.DE_SPAWN_OBJECT;
                    break;
                case PacketType.SPAWN_NPC:
                    if (Guid.TryParse(UnitySerializer.Deserialize<NetEntityData>(data).worldEntityId, out operation.Entity))
                        operation.DespawnType = (int)PacketType.DE_SPAWN_NPC;
                    break;
                case PacketType.ENTITIES:
                    var set = UnitySerializer.Deserialize<NetEntityDataSet>(data);
                    if (set.Entities.Count == 1 && Guid.TryParse(set.Entities[0].worldEntityId, out operation.Entity))
                        operation.DespawnType = (int)(set.Entities[0].Type == (int)EntityType.Player ? PacketType.DE_SPAWN_PLAYER : PacketType.DE_SPAWN_NPC);
                    break;
                case PacketType.DE_SPAWN_OBJECT or PacketType.DE_SPAWN_PLAYER or PacketType.DE_SPAWN_NPC:
                    operation.Entity = UnitySerializer.Deserialize<Guid>(data);
                    operation.DespawnType = -1;
                    break;
            }
            return operation;
        }

        /// <summary>Sends the operations as one delta of the current generation, or as plain packets before the first snapshot.</summary>
        void Replicate(IReadOnlyList<StateSyncOperation> operations)
        {
            if (operations.Count == 0) return;
            lock (sendLock)
            {
                foreach (var operation in operations)
                {
                    if (operation.DespawnType > 0) held[operation.Entity] = operation;
                    else if (operation.DespawnType < 0) held.Remove(operation.Entity);
                }
                if (syncGeneration == 0) { foreach (var operation in operations) Write(new NetworkPacket { PacketType = operation.PacketType, PacketData = operation.Payload }); return; }
                for (int start = 0; start < operations.Count; start += StateSyncBatch.MaxOperations)
                {
                    var batch = new StateSyncBatch { Generation = syncGeneration, Revision = ++syncRevision };
                    batch.Operations.AddRange(operations.Skip(start).Take(StateSyncBatch.MaxOperations));
                    Write(new NetworkPacket { PacketType = (int)PacketType.STATE_SYNC, PacketData = batch.Encode() });
                }
            }
        }

        /// <summary>
        /// A snapshot of a new generation: everything the client holds and the settlement view. The stand-in keeps no past
        /// revisions, so a client asking again (gap) is told first that the revision it holds is gone (STATE_SYNC_GAP).
        /// </summary>
        void Resync(bool gap)
        {
            var view = server.ViewBytes();
            lock (sendLock)
            {
                if (gap) Write(new NetworkPacket { PacketType = (int)PacketType.StateSyncGap, PacketData = Array.Empty<byte>() });
                var batch = new StateSyncBatch { Generation = syncGeneration = Interlocked.Increment(ref generations), Revision = ++syncRevision, Snapshot = true };
                batch.Operations.AddRange(held.Values);
                batch.Operations.Add(new StateSyncOperation { PacketType = (int)PacketType.SETTLEMENT_VIEW_RESPONSE, Payload = view });
                Write(new NetworkPacket { PacketType = (int)PacketType.STATE_SYNC, PacketData = batch.Encode() });
            }
        }

        void Write(NetworkPacket packet)
        {
            packet.SessionId = SessionId;
            var frame = PacketFraming.Frame(NetworkPacketSerializer.ToBytes(packet));
            try { lock (sendLock) stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { Close(); }
        }

        /// <summary>
        /// Where players spawn: a character that played before where it left; else dry ground next to the world's first settlement,
        /// so players meet each other and the residents; each session starts its search on its own bearing. A random surface point
        /// while the world has no settlement yet. Nor does a tree or rock stand within half the craft reach, so a new character
        /// walks off without running into one.
        /// </summary>
        Vec3d SpawnPoint()
        {
            if (server.LeftAt.TryGetValue(character, out var left)) return left;
            var view = server.Host.LatestView;
            var settlements = view?.Settlements;
            if (settlements == null || settlements.Count == 0) return server.SurfacePoint(random);
            // Room to build: each building's footprint lies farther than 008's placement clearance for the largest
            // blueprint (both footprints plus one unit) from every point the player may place at from the spawn.
            double room = server.Blueprints.Select(b => Footprint(b.Size)).DefaultIfEmpty(0).Max() + 1 + CraftReach * 2;
            var center = settlements[0].Center;
            var up = new Vec3d(center.X, center.Y, center.Z).Normalized();
            var east = MovementMath.AnyTangent(up).Normalized();
            var north = Vec3d.Cross(up, east);
            for (double distance = 8; distance <= 400; distance += 8)
                for (int step = 0; step < 16; step++)
                {
                    double angle = (step + SessionId) * Math.PI / 8;
                    var direction = (up * server.Parameters.Radius + (east * Math.Cos(angle) + north * Math.Sin(angle)) * distance).Normalized();
                    var point = direction * server.Terrain.SurfaceRadius(direction);
                    if (server.Terrain.Height(direction) >= StandingWater.WaterLevelAt(server.Terrain, direction) + 1
                        && view.Buildings.All(b => (new Vec3d(b.Position.X, b.Position.Y, b.Position.Z) - point).Length >= Footprint(b.Size) + room))
                        lock (server.Vegetation)
                            if (server.Vegetation.IsClear(point, CraftReach / 2)) return point;
                }
            return server.SurfacePoint(random);
        }

        /// <summary>A building's footprint radius from its scaled size, as 008's AgentWorld takes it: half the diagonal of its base.</summary>
        static double Footprint(forever.Goap.Protocol.Vec3 size) => 0.5 * Math.Sqrt(size.X * size.X + size.Z * size.Z);

        /// <summary>One player as the others see it, sampled now.</summary>
        sealed class PlayerSample
        {
            public ClientSession Session;
            public Vec3d Position;
            public NetEntityData Data;
        }

        /// <summary>The pump's replication step: the players and residents each spawned player sees, and the players' jump sounds.</summary>
        internal static void Replicate(Server server, ClientSession[] sessions)
        {
            double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            var players = new List<PlayerSample>();
            foreach (var session in sessions)
                if (session.Authenticated && session.movement is { } movement)
                {
                    MovementState state;
                    Quaternion rotation;
                    lock (server.Vegetation) { state = movement.State; rotation = movement.Rotation(); }
                    var up = state.Position.Normalized();
                    // Leaving the ground upwards is a jump: the client counts it in the motion bits and plays its sound.
                    bool jumped = session.wasGrounded && !state.Grounded && Vec3d.Dot(state.Velocity, up) > 1;
                    session.wasGrounded = state.Grounded;
                    if (jumped) session.jumps++;
                    players.Add(new PlayerSample
                    {
                        Session = session, Position = state.Position,
                        Data = Entity(EntityType.Player, NetEntityDataType.Player.ToString(), session.character, session.displayName, state.Position, rotation, now,
                            session.appearance.Body, JsonConvert.SerializeObject(session.appearance), state.Velocity,
                            ((int)state.Posture & 7) | (state.Grounded ? 8 : 0) | (state.RollRemaining > 0 ? 16 : 0) | ((session.jumps & 0xFF) << 5)),
                    });
                    if (jumped) Sound(sessions, session, state.Position);
                }
            var view = server.Host.LatestView;
            foreach (var observer in players)
            {
                var operations = new List<StateSyncOperation>();
                var seen = new HashSet<Guid>();
                Dictionary<Guid, StateSyncOperation> held;
                lock (observer.Session.sendLock) held = new Dictionary<Guid, StateSyncOperation>(observer.Session.held);
                foreach (var other in players)
                {
                    if (other == observer || other.Session.character == observer.Session.character) continue;
                    if (!InterestPolicy.Relevant(observer.Position, other.Position, InterestCategory.Player, held.ContainsKey(other.Session.character))) continue;
                    seen.Add(other.Session.character);
                    operations.Add(Operation(PacketType.ENTITIES, NetEntitySegments.Encode(other.Data)));
                }
                if (view != null && view.Version != observer.Session.residentsVersion)
                {
                    observer.Session.residentsVersion = view.Version;
                    double sampled = (double)view.SampledAtTimestamp / Stopwatch.Frequency;
                    foreach (var resident in view.Residents)
                    {
                        var position = new Vec3d(resident.Position.X, resident.Position.Y, resident.Position.Z);
                        bool known = held.TryGetValue(resident.Id, out var last);
                        if (!InterestPolicy.Relevant(observer.Position, position, InterestCategory.Npc, known)) continue;
                        seen.Add(resident.Id);
                        operations.Add(Operation(PacketType.ENTITIES, NetEntitySegments.Encode(Entity(EntityType.Npc, ResidentType, resident.Id,
                            resident.Name, position, Facing(position, known ? last : null), sampled, CharacterBodyAssets.DefaultKey, "", default, 0))));
                    }
                }
                else
                    // No new view: the residents the client holds stay as they are.
                    foreach (var entry in held) if (entry.Value.DespawnType == (int)PacketType.DE_SPAWN_NPC) seen.Add(entry.Key);
                foreach (var entry in held)
                    if (entry.Value.DespawnType is (int)PacketType.DE_SPAWN_PLAYER or (int)PacketType.DE_SPAWN_NPC && !seen.Contains(entry.Key))
                        operations.Add(Operation((PacketType)entry.Value.DespawnType, UnitySerializer.Serialize(entry.Key)));
                observer.Session.Replicate(operations);
            }
        }

        /// <summary>The worldEntityType NetEntityUpdateHandler builds resident proxies for.</summary>
        const string ResidentType = "GoapResident";

        static NetEntityData Entity(EntityType type, string kind, Guid id, string name, Vec3d position, Quaternion rotation, double sampleTime,
            string body, string appearance, Vec3d velocity, int motion) => new()
        {
            Type = (int)type, worldEntityId = id.ToString("D"), worldEntityType = kind, displayName = name ?? "",
            positionX = (float)position.X, positionY = (float)position.Y, positionZ = (float)position.Z,
            rotationX = rotation.x, rotationY = rotation.y, rotationZ = rotation.z, rotationW = rotation.w, scaleX = 1, scaleY = 1, scaleZ = 1,
            velocityX = (float)velocity.X, velocityY = (float)velocity.Y, velocityZ = (float)velocity.Z,
            bodyAsset = body, appearanceJson = appearance, sampleTime = sampleTime, motionState = motion,
        };

        /// <summary>Upright on the planet, facing the way the resident moved since the pose last sent; its old facing while it stands.</summary>
        static Quaternion Facing(Vec3d position, StateSyncOperation last)
        {
            var up = position.Normalized();
            var before = last?.PacketType == (int)PacketType.ENTITIES ? UnitySerializer.Deserialize<NetEntityDataSet>(last.Payload).Entities[0] : null;
            var facing = before == null ? default : MovementMath.Tangent(position - new Vec3d(before.positionX, before.positionY, before.positionZ), up);
            if (facing.LengthSquared < 0.01)
                return before != null ? new Quaternion(before.rotationX, before.rotationY, before.rotationZ, before.rotationW)
                    : Quaternion.LookRotation(V(MovementMath.AnyTangent(up)), V(up));
            return Quaternion.LookRotation(V(facing.Normalized()), V(up));
        }

        static Vector3 V(Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

        /// <summary>SOUND_PLAYBACK (CharacterSound: id, sequence, position; little-endian) to every player within hearing.</summary>
        static void Sound(ClientSession[] sessions, ClientSession source, Vec3d position)
        {
            var payload = new byte[32];
            source.character.TryWriteBytes(payload);
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(16), source.jumps);
            BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(20), (float)position.X);
            BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(24), (float)position.Y);
            BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(28), (float)position.Z);
            foreach (var listener in sessions)
                if (listener.Authenticated && listener.movement is { } heard && (heard.Position - position).LengthSquared <= SoundRange * SoundRange)
                    listener.Send(PacketType.SOUND_PLAYBACK, payload);
        }
    }
}
