/*
 * Tests request validation and chat command parsing for inventory and item commands. Each Validate
 * returns an empty string when the request is accepted, invalid_request for a malformed request,
 * and out_of_range when the distance exceeds the interaction range. A malformed request gets
 * invalid_request even when it is also out of range. GrantCommand and GiveCommand parse chat
 * argument arrays into a selector, item, quantity and request id, and ImplicitId derives a command
 * id from the sender, a sequence number and the normalised arguments.
 */
using System;
using forever.Goap.Authority;
using forever.Goap.Protocol;
using Xunit;

namespace Program.Tests.Goap.Authority
{
    public class InventoryCommandTests
    {
        /// <summary>
        /// The chest is 5 from the character (a 3-4-5 triangle) and the range is 5, so the baseline
        /// sits exactly at the limit and passes.
        /// </summary>
        static InventoryMoveRequest Move(string action, string source, string target) => new InventoryMoveRequest
        {
            CommandId = Guid.NewGuid(), CharacterId = Guid.NewGuid(), ChestId = Guid.NewGuid(), Action = action, SourceRole = source, TargetRole = target,
            Quantity = 1, ChestAssetKey = "designer_chest", CharacterPosition = new Vec3(0, 0, 0), ChestPosition = new Vec3(3, 0, 4), InteractionRange = 5
        };

        [Fact]
        public void MovesAreCheckedForShapeBeforeRange()
        {
            Assert.Equal("", Move("transfer", "backpack", "chest").Validate());
            // A range of 4.9 is below the distance of 5.
            var far = Move("transfer", "chest", "backpack"); far.InteractionRange = 4.9;
            Assert.Equal("out_of_range", far.Validate());
            // A transfer from chest to ground is malformed and reported as such, even though it is
            // in range.
            var sideways = Move("transfer", "chest", "ground");
            Assert.Equal("invalid_request", sideways.Validate());

            // A drop that names an expected item and any entry is refused until SpawnData is set.
            var drop = Move("drop", "backpack", InventoryMoveRequest.GroundRole); drop.ExpectedItemKey = "Apple"; drop.EntryNo = InventoryMoveRequest.AnyEntry;
            Assert.Equal("invalid_request", drop.Validate());
            drop.SpawnData = "AQID";
            Assert.Equal("", drop.Validate());
            // A pickup from the ground accepts a quantity of 0.
            var pickup = Move("pickup", InventoryMoveRequest.GroundRole, "backpack"); pickup.Quantity = 0;
            Assert.Equal("", pickup.Validate());

            // An equip uses no chest. Its target role must agree with the slot, so switching the
            // target to main_hand fails.
            var equip = Move("equip", "backpack", "off_hand"); equip.ChestId = Guid.Empty; equip.Slot = "off_hand"; equip.ExpectedItemKey = "Torch";
            Assert.Equal("", equip.Validate());
            equip.TargetRole = "main_hand";
            Assert.Equal("invalid_request", equip.Validate());
        }

        [Fact]
        public void GrantAndGiveChatCommandsParseTheirSelectors()
        {
            var request = Guid.NewGuid();
            // The selector words before the item key are joined with a space. A trailing Guid
            // becomes the request id.
            Assert.True(GrantCommand.TryParse(new[] { "/grant", "Old", "Tom", "Sword", "3", request.ToString() }, out var grant));
            Assert.Equal(("Old Tom", false, "Sword", 3, request), (grant.Selector, grant.Resident, grant.ItemKey, grant.Quantity, grant.RequestId));
            // The command name ignores case, and an npc: prefix marks a resident and is stripped.
            Assert.True(GrantCommand.TryParse(new[] { "/GRANT", "npc:Mara", "Coin", "10000" }, out grant));
            Assert.Equal(("Mara", true), (grant.Selector, grant.Resident));
            // Quantity 10000 passes and 10001 fails. An explicit plus sign and an empty request id
            // are refused.
            Assert.False(GrantCommand.TryParse(new[] { "/grant", "Tom", "Sword", "10001" }, out _));
            Assert.False(GrantCommand.TryParse(new[] { "/grant", "Tom", "Sword", "+5" }, out _));
            Assert.False(GrantCommand.TryParse(new[] { "/grant", "Tom", "Sword", "3", Guid.Empty.ToString() }, out _));

            // A player: prefix given as its own word still attaches to the following name, and
            // give accepts 20000.
            Assert.True(GiveCommand.TryParse(new[] { "/give", "player:", "Bob", "Sword", "20000" }, out var give));
            Assert.Equal(("Bob", false, 20000), (give.Selector, give.Resident, give.Quantity));
            // A give whose selector has no prefix is refused.
            Assert.False(GiveCommand.TryParse(new[] { "/give", "Bob", "Sword", "2" }, out _));
            Guid epoch = Guid.NewGuid(), sender = Guid.NewGuid();
            // Arguments that differ only in case give the same id. A different sequence number
            // gives a different id.
            Assert.Equal(GiveCommand.ImplicitId(epoch, sender, 4, new[] { "/GIVE", "Player:Bob" }), GiveCommand.ImplicitId(epoch, sender, 4, new[] { "/give", "player:bob" }));
            Assert.NotEqual(GiveCommand.ImplicitId(epoch, sender, 4, new[] { "/give" }), GiveCommand.ImplicitId(epoch, sender, 5, new[] { "/give" }));
        }

        [Fact]
        public void GrantsAndTransfersAreValidatedBeforeTheyAreSent()
        {
            var grant = new ItemGrantRequest { CommandId = Guid.NewGuid(), GranterCharacterId = Guid.NewGuid(), RecipientId = Guid.NewGuid(), GranterAccount = "admin", ItemKey = "Sword", Quantity = 2 };
            Assert.Equal("", grant.Validate());
            grant.ItemKey = "Two Words";
            // An item key containing a space is malformed.
            Assert.Equal("invalid_request", grant.Validate());

            var sender = Guid.NewGuid();
            var transfer = new ItemTransferRequest { CommandId = Guid.NewGuid(), SenderId = sender, RecipientId = Guid.NewGuid(), ItemKey = "Apple", Quantity = 1,
                SenderPosition = new Vec3(0, 0, 0), RecipientPosition = new Vec3(0, 0, 5), InteractionRange = 5 };
            Assert.Equal("", transfer.Validate());
            // A distance of exactly 5 passes, while 5.01 exceeds the range.
            transfer.RecipientPosition = new Vec3(0, 0, 5.01);
            Assert.Equal("out_of_range", transfer.Validate());
            // With the sender as recipient the request is malformed. This is reported instead of
            // out_of_range, even though the distance is still 5.01.
            transfer.RecipientId = sender;
            Assert.Equal("invalid_request", transfer.Validate());
        }
    }
}
