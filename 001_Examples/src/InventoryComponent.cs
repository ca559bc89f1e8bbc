/*
 * Keeps a client copy of one inventory container's items and, for the player, draws them as a list
 * window. Packet events subscribed in Awake filter by container id and queue their changes, which
 * Update applies before anything else. While open, Update toggles on the inventory key or Escape
 * and asks the server for data every three seconds. If the player object has an EquipmentPanel,
 * toggling goes to that panel and this window is never drawn. Opening saves and unlocks the
 * cursor, and closing or destroying the component restores it.
 */
using forever.Inventory;
using forever.Networking.NetworkPacket;
using forever.Networking.Serializers;
using forever.RuntimeSupport;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class InventoryComponent : MonoBehaviour
{
    private Guid _id;
    public bool IsPlayer = false;

    public Guid Id
    {
        get { return _id; }
        set { _id = value; }
    }
    
    /// <summary>
    /// Keyed by entry number; fully replaced by container data, single entries replaced by item
    /// data.
    /// </summary>
    public Dictionary<int, InventoryItem> Items = new Dictionary<int, InventoryItem>();
    /// <summary>
    /// Changes queued by the packet handlers and run at the start of Update.
    /// </summary>
    private readonly ConcurrentQueue<Action> updates = new ConcurrentQueue<Action>();
    private bool _openInventory;
    private Vector2 scroll;
    private float nextRefresh;
    /// <summary>
    /// loaded stays false until the first full container is applied; openedAt times the loading
    /// message.
    /// </summary>
    private bool loaded, previousVisible; private float openedAt;
    private CursorLockMode previousLock;

    private void Awake()
    {
        // The events are static, so OnDestroy must remove these handlers.
        NetworkClientPacketHandler.OnInventoryDataReceived += NetworkClientPacketHandler_OnInventoryDataReceived;
        NetworkClientPacketHandler.OnInventoryItemDataReceived += NetworkClientPacketHandler_OnInventoryItemDataReceived;
    }

    private void Update()
    {
        while (updates.TryDequeue(out var action)) action();
        if (IsPlayer && GetComponent<EquipmentPanel>() != null)
            return;
        if (!IsPlayer) return;
        // Escape closes the window only while open, with no keyboard modal and no switch this
        // frame.
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen &&
            (Input.GetKeyDown(KeyBindings.Get("inventory")) ||
             _openInventory && !ClientInputFocus.HasKeyboardModal && !ClientInputFocus.SwitchedThisFrame && Input.GetKeyDown(KeyCode.Escape)))
            ToggleInventory();
        if (((_openInventory) && Time.unscaledTime >= nextRefresh)) {
            // Requests fresh data every three seconds while open; opening sets nextRefresh to 0 so
            // the first request goes out at once.
            nextRefresh = Time.unscaledTime + 3;
            var networkPacket = new NetworkPacket
            {
                PacketType = (byte)PacketType.UpdateInventoryDataReq,
                PacketData = UnitySerializer.Serialize(_id)
            };
            GameClient.NetworkClient.Send(networkPacket);
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        forever.UnityLogger.UnityLogger.Info($"Window dimensions changed to {Screen.width}x{Screen.height}");
    }

    public void ToggleInventory()
    {
        if (IsPlayer && GetComponent<EquipmentPanel>() != null) {
            EquipmentPanel.Toggle();
            return;
        }
        if (!IsPlayer) return;
        // The modal switch is prepared only when opening.
        if (!_openInventory) ClientInputFocus.PrepareModalSwitch(true);
        _openInventory = !_openInventory;
        UnityUI.ShowInventory = _openInventory;
        if (_openInventory)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            nextRefresh = 0;
            openedAt = Time.unscaledTime;
            loaded = false;
        }
        else
        {
            ClientWindowLayout.Release("inventory");
            ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        }
        ClientInputFocus.ConsumeGameplayFrame();
    }
    /// <summary>
    /// Closes the equipment panel and every player inventory that is open.
    /// </summary>
    public static void ClosePlayerInventory()
    {
        EquipmentPanel.ClosePanel();
        foreach (var component in FindObjectsOfType<InventoryComponent>())
            if (component.IsPlayer && component._openInventory) component.ToggleInventory();
    }

    private void NetworkClientPacketHandler_OnInventoryDataReceived(forever.Networking.Inventory.NetInventoryItems container)
    {
        // Compares against the Guid's string form, so the ids must match in that format.
        if (container.containerId != _id.ToString()) return;
        updates.Enqueue(() => ApplyInventory(container));
    }

    private void ApplyInventory(forever.Networking.Inventory.NetInventoryItems container)
    {
        // Clears before refilling; Dictionary.Add throws on a repeated entry number, and
        // Guid.Parse throws on malformed ids.
        loaded = true; Items.Clear();
        foreach (var item in container.Items)
            Items.Add(item.entryNo, new InventoryItem
            {
                ContainerId = Guid.Parse(container.containerId),
                EntryNo = item.entryNo,
                EntityType = item.entityType,
                EntityId = Guid.Parse(item.entityId),
                ItemName = item.itemName,
                Quantity = item.Quantity,
                ETag = item.Etag
            });
    }

    private void NetworkClientPacketHandler_OnInventoryItemDataReceived(InventoryItem item)
    {
        if (item.ContainerId != _id) return;
        // Inserts or replaces just that entry.
        updates.Enqueue(() => Items[item.EntryNo] = item);
    }

    private void OnGUI()
    {
        if (IsPlayer && GetComponent<EquipmentPanel>() != null)
            return;
        if (!IsPlayer || !_openInventory) return;
        // Hides zero quantities, sorts by name ordinally, and shows the entity id when the name is
        // empty.
        string[] labels = Items.Values.Where(item => item.Quantity > 0).OrderBy(item => item.ItemName, System.StringComparer.Ordinal).Select(item => Localization.Item(string.IsNullOrEmpty(item.ItemName) ? item.EntityId.ToString() : item.ItemName) + "  × " + item.Quantity).ToArray();
        // Shows loading for 15 seconds after opening, then unavailable, until data arrives.
        if (!loaded) labels = new[] { Localization.Ui(Time.unscaledTime - openedAt < 15 ? "loading" : "inventory_unavailable") };
        else if (labels.Length == 0) labels = new[] { Localization.Ui("inventory_empty") };
        UnityUI.DrawList(Localization.Ui("inventory"), labels, -1, ref scroll, true);
    }

    private void OnDestroy()
    {
        NetworkClientPacketHandler.OnInventoryDataReceived -= NetworkClientPacketHandler_OnInventoryDataReceived;
        NetworkClientPacketHandler.OnInventoryItemDataReceived -= NetworkClientPacketHandler_OnInventoryItemDataReceived;
        // Cursor and flag are restored only if the window was still open.
        if (IsPlayer && _openInventory)
        {
            UnityUI.ShowInventory = false;
            ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        }
    }
}
