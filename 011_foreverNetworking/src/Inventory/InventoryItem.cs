using System;

namespace forever.Inventory
{
    /// <summary>One inventory entry of a container as the client keeps it.</summary>
    public class InventoryItem
    {
        public Guid ContainerId { get; set; }
        public int EntryNo { get; set; }
        public string EntityType { get; set; }
        public Guid EntityId { get; set; }
        public string ItemName { get; set; }
        public int Quantity { get; set; }
        public string ETag { get; set; }
    }
}
