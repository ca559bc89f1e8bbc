// Stand-in game server: the other players a client sees. The server's pump sends each client the players
// within its interest radius as ENTITIES (NetEntityData of kind Player, timed by arrival) and DE_SPAWN_PLAYER
// for one that left the radius or the server.
using System;
using System.Collections.Generic;
using System.Linq;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.Networking.Types;
using Newtonsoft.Json;

namespace GameServer
{
    sealed partial class ClientSession
    {
        /// <summary>Metres within which another player is shown.</summary>
        const double PlayerInterestRadius = 300;
        readonly HashSet<Guid> shownPlayers = new();

        internal void RelayPlayers(ClientSession[] sessions)
        {
            var here = movement;
            if (!Authenticated || here == null) return;
            var set = new NetEntityDataSet();
            var seen = new HashSet<Guid>();
            foreach (var other in sessions)
            {
                var there = other.movement;
                if (other == this || !other.Authenticated || there == null || (there.Position - here.Position).Length > PlayerInterestRadius) continue;
                seen.Add(other.character);
                var p = there.Position;
                var r = there.Rotation();
                set.Entities.Add(new NetEntityData
                {
                    Type = (int)EntityType.Player, worldEntityId = other.character.ToString("D"), worldEntityType = NetEntityDataType.Player.ToString(),
                    positionX = (float)p.X, positionY = (float)p.Y, positionZ = (float)p.Z, rotationX = r.x, rotationY = r.y, rotationZ = r.z, rotationW = r.w,
                    scaleX = 1, scaleY = 1, scaleZ = 1, displayName = other.displayName, bodyAsset = other.appearance.Body, appearanceJson = JsonConvert.SerializeObject(other.appearance),
                });
            }
            if (set.Entities.Count > 0) Send(PacketType.ENTITIES, UnitySerializer.Serialize(set));
            foreach (var gone in shownPlayers.Where(id => !seen.Contains(id)).ToList())
            {
                Send(PacketType.DE_SPAWN_PLAYER, UnitySerializer.Serialize(gone));
                shownPlayers.Remove(gone);
            }
            shownPlayers.UnionWith(seen);
        }
    }
}
