/*
 * Drives the client's settlement view and equipment panel through a ClientPeer. Each test sends
 * packets as the server would, then pumps the client's processing until a condition holds before
 * it asserts on GoapClientView, Minimap, TargetingOverlay or EquipmentPanel. GoapClientView is
 * static, so every test ends with ResetSession, and the scene objects a test creates are destroyed
 * in its finally block.
 */
using System;
using System.Collections.Generic;
using forever.Goap.Protocol;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    [Collection(ClientStartCollection.Name)]
    public class ClientViewTests
    {
        /// <summary>
        /// Every call gets fresh ids, so two sites never collide in GoapClientView. Size.y of 10
        /// makes the scale derived from progress easy to check.
        /// </summary>
        static BuildingView Site(float progress, bool completed) => new BuildingView
        {
            Id = Guid.NewGuid(), SettlementId = Guid.NewGuid(), WorksiteId = "hut", Position = new Vec3(10, 0, 20), Up = new Vec3(0, 1, 0),
            Size = new Vec3(4, 10, 6), Progress = progress, Completed = completed, BuildingId = Guid.NewGuid(), OwnerId = Guid.NewGuid(),
        };

        /// <summary>
        /// Sends one settlement view and steps GoapClientView.ProcessQueues until done is true.
        /// Without the wait, the assertions could run before the packet is applied.
        /// </summary>
        static void Show(ClientPeer peer, byte[] view, Func<bool> done)
        {
            peer.Send(PacketType.SETTLEMENT_VIEW_RESPONSE, view);
            ClientPeer.Until(done, GoapClientView.ProcessQueues);
        }

        [Fact]
        public void SettlementViewBuildsSitesMarkersAndRights()
        {
            using var peer = new ClientPeer();
            try
            {
                // done's SettlementId is reused as the id of the "Au" settlement added below, so
                // the settlement and its finished building belong together.
                BuildingView done = Site(1, true), growing = Site(0.5f, false);
                var packet = new SettlementViewPacket { BuildingRightsActive = true, Buildings = { done, growing } };
                packet.Settlements.Add(new SettlementView { Id = done.SettlementId, Name = "Au", Center = new Vec3(10, 0, 20), TerritoryRadius = 50 });
                Show(peer, packet.Serialize(), () => GoapClientView.BuildingCount == 2);
                Assert.True(GoapClientView.BuildingRightsActive);
                Assert.Equal("Au", Assert.Single(GoapClientView.Settlements).Name);
                Assert.True(GoapClientView.TryGetBuilding(growing.Id, out GameObject cube));
                // The unfinished site's cube height is Progress × Size.y: 0.5 × 10 = 5, compared
                // to three decimals.
                Assert.Equal(5f, cube.transform.localScale.y, 3);
                // Minimap markers are keyed "goap:" plus the building id.
                Assert.True(Minimap.Buildings.ContainsKey("goap:" + done.Id));

                // The second view holds only done and leaves BuildingRightsActive at false. It
                // replaces the first view: the count drops to 1, the rights flag clears and
                // growing's minimap marker is removed.
                Show(peer, new SettlementViewPacket { Buildings = { done } }.Serialize(), () => GoapClientView.BuildingCount == 1);
                Assert.False(GoapClientView.BuildingRightsActive);
                Assert.False(Minimap.Buildings.ContainsKey("goap:" + growing.Id));
            }
            finally { GoapClientView.ResetSession(); }
        }

        [Fact]
        public void TheCrosshairTargetsAShownBuilding()
        {
            using var peer = new ClientPeer();
            // The finally unlocks the cursor and destroys the two objects by name, because Cursor
            // state and scene objects outlive the test.
            try
            {
                BuildingView site = Site(1, true);
                Show(peer, new SettlementViewPacket { Buildings = { site } }.Serialize(), () => GoapClientView.BuildingCount == 1);
                Assert.True(GoapClientView.TryGetBuilding(site.Id, out GameObject cube));
                // The player's camera 8 m before the building, looking at it with the cursor locked, as in play.
                var camera = new GameObject("Camera").AddComponent<Camera>();
                // A new camera has identity rotation and looks along +Z, so placing it 8 m back
                // along Z points it at the cube.
                camera.transform.position = cube.transform.position - Vector3.forward * 8f;
                new GameObject("LocalUser").AddComponent<ClickToBuild>().LocalUserCharacterCamera = camera;
                Cursor.lockState = CursorLockMode.Locked;
                // One 60 Hz frame runs the components' updates, which lets the overlay pick its
                // focus.
                FrameLoop.Step(1f / 60f);
                Assert.True(TargetingOverlay.TryGetFocus(out var focus));
                Assert.Equal(TargetingOverlay.FocusKind.Building, focus.Kind);
                Assert.Equal(site.Id, focus.Building.Id);
            }
            finally { Cursor.lockState = CursorLockMode.None; UnityEngine.Object.DestroyImmediate(GameObject.Find("LocalUser")); UnityEngine.Object.DestroyImmediate(GameObject.Find("Camera")); GoapClientView.ResetSession(); }
        }

        [Fact]
        public void ShownSiteIsSeenByACameraLookingAtIt()
        {
            using var peer = new ClientPeer();
            var camera = new GameObject("Camera").AddComponent<Camera>();
            try
            {
                BuildingView site = Site(1, true);
                Show(peer, new SettlementViewPacket { Buildings = { site } }.Serialize(), () => GoapClientView.BuildingCount == 1);
                Assert.True(GoapClientView.TryGetBuilding(site.Id, out GameObject cube));
                // Set 12 m behind the cube with identity rotation, the camera faces the cube, so
                // its renderer counts as visible.
                camera.transform.SetPositionAndRotation(cube.transform.position - Vector3.forward * 12f, Quaternion.identity);
                Assert.True(GoapClientView.ShownRenderer(cube).isVisible);
                // LookRotation(Vector3.back) turns the camera half round, which puts the cube
                // behind it.
                camera.transform.rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                Assert.False(GoapClientView.ShownRenderer(cube).isVisible);
            }
            finally { UnityEngine.Object.DestroyImmediate(camera.gameObject); GoapClientView.ResetSession(); }
        }

        [Fact]
        public void UndecodableViewClearsTheShownView()
        {
            using var peer = new ClientPeer();
            try
            {
                BuildingView site = Site(1, true);
                Show(peer, new SettlementViewPacket { BuildingRightsActive = true, Buildings = { site } }.Serialize(), () => GoapClientView.BuildingCount == 1);
                // A payload that does not decode as a settlement view empties the shown view. The
                // previous view is not kept: the count, the rights flag and the minimap marker all
                // clear.
                Show(peer, new byte[] { 99, 1, 2 }, () => GoapClientView.BuildingCount == 0);
                Assert.False(GoapClientView.BuildingRightsActive);
                Assert.False(Minimap.Buildings.ContainsKey("goap:" + site.Id));
            }
            finally { GoapClientView.ResetSession(); }
        }

        [Fact]
        public void EquipmentPanelLoadsTheAnsweredSnapshotAndIgnoresStrayReplies()
        {
            using var peer = new ClientPeer();
            // Adding the panel and stepping one frame makes it send a snapshot request. Reading
            // that request gives the Id a valid reply must echo.
            new GameObject("Player").AddComponent<EquipmentPanel>();
            FrameLoop.Step(1f / 60f);
            EquipmentRequest request = EquipmentRequest.Decode(peer.Next(PacketType.EQUIPMENT_STATUS).PacketData);
            Assert.Equal("snapshot", request.Action);
            Guid character = Guid.NewGuid();
            // Each reply holds two Stone entries in the backpack, one with the given quantity and
            // one with 2, plus an Axe in the main hand.
            EquipmentResponse Reply(Guid id, string action, int stones) => new EquipmentResponse
            {
                Id = id, Action = action, Success = true, Reason = "ok", CharacterId = character,
                Containers = { new EquipmentContainer { ContainerId = character, Role = "backpack", Entries =
                    { new EquipmentEntry { EntryNo = 1, ItemId = Guid.NewGuid(), Quantity = stones, ItemKey = "Stone" },
                      new EquipmentEntry { EntryNo = 2, ItemId = Guid.NewGuid(), Quantity = 2, ItemKey = "Stone" } } } },
                Hands = { new EquipmentHand { ItemId = Guid.NewGuid(), Slot = "main_hand", ItemKey = "Axe", AssetKey = EquipmentCatalog.HandAssetKeyOf("Axe") } },
            };
            // The first reply carries an unknown id and 50 stones, and the second answers the
            // request with 3. The expected total of 5 (3 + 2) shows the stray reply was ignored;
            // taking it would give 52.
            peer.Send(PacketType.EQUIPMENT_STATUS, Reply(Guid.NewGuid(), "snapshot", 50).Encode());
            peer.Send(PacketType.EQUIPMENT_STATUS, Reply(request.Id, "snapshot", 3).Encode());
            // The loop steps frames until BackpackQuantity is no longer negative, which the test
            // treats as a snapshot being loaded.
            ClientPeer.Until(() => EquipmentPanel.BackpackQuantity("Stone") >= 0, () => FrameLoop.Step(1f / 60f));
            Assert.Equal(5, EquipmentPanel.BackpackQuantity("Stone"));
            Assert.True(EquipmentPanel.HasEquippedItem("Axe"));
            Assert.False(EquipmentPanel.HasPendingRequest);

            // A refresh sent while the panel is closed and never answered stops blocking after 20 s.
            Assert.True(EquipmentPanel.RequestRefresh());
            // Takes the refresh request off the peer and never answers it, so the panel keeps
            // waiting.
            peer.Next(PacketType.EQUIPMENT_STATUS);
            // A single 21 s frame passes the 20 s limit, so the next refresh is accepted again.
            FrameLoop.Step(21f);
            Assert.True(EquipmentPanel.RequestRefresh());
        }
    }
}
