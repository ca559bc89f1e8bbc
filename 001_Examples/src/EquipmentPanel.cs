/*
 * Keeps a client-side inventory window in step with the authority: equip, unequip, transfer, drop
 * and pickup are sent as EquipmentRequest packets, and local state changes only when a matching
 * response arrives. Receive may run off the main thread, so it only decodes responses, tags each
 * with the current session generation and queues it. Update drains that queue on the main thread
 * and applies either the response to the single pending request or an unsolicited "changed" push
 * for the current character and chest. OnGUI draws hands and containers with IMGUI and turns
 * clicks and drag releases into requests through Send, which allows one request in flight until
 * its response arrives or 20 seconds pass. A static instance and static entry points let other
 * client code and scripted probes query and drive the panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using forever.Networking.Equipment;
using forever.Networking.NetworkPacket;
using forever.Terrain.Unity;
using UnityEngine;

// Reusable server-owned container view. Without a chest it shows only this
// character; with a chest it shows both sides and every movement is confirmed
// by the server. Old/rejected responses cannot overwrite the current container.
// Immediate movement uses Unity's native IMGUI controls, optimized for speed
// rather than animation, skinning, or visual polish.
public sealed class EquipmentPanel : MonoBehaviour

{
    /// <summary>
    /// The single live panel. Static accessors return defaults while it is null; Awake sets it, and
    /// OnDestroy clears it only if it still points at that object.
    /// </summary>
    static EquipmentPanel instance;
    /// <summary>
    /// Session counter incremented by ResetSession. It is accessed through Volatile and Interlocked
    /// because Receive and Update may run on different threads.
    /// </summary>
    static int generation;
    /// <summary>
    /// Handoff from Receive to Update. Each response carries the generation that was current when
    /// it was queued, so responses from an earlier session can be discarded. Receive caps it at 64
    /// entries.
    /// </summary>
    static readonly ConcurrentQueue<(int Generation, EquipmentResponse Response)> received = new ConcurrentQueue<(int, EquipmentResponse)>();
    /// <summary>
    /// Generation captured in Awake. Update processes nothing once the static counter has moved
    /// past this value.
    /// </summary>
    int sessionGeneration;
    bool open;
    /// <summary>
    /// Set by the first successful response after Open and cleared by Open. Probe commands and
    /// drag-to-world drops wait for it.
    /// </summary>
    bool loaded;
    /// <summary>
    /// Guid.Empty means a character-only view. A non-empty id makes snapshots use "open" and shows
    /// the chest column and transfer buttons.
    /// </summary>
    Guid chest;
    /// <summary>
    /// Id of the one request in flight; Guid.Empty means none. Send sets it, and it is cleared by
    /// the request's own response or by the timeout in Update.
    /// </summary>
    Guid pending;
    Guid characterId;
    /// <summary>
    /// Storage captured by CaptureContext for a later OpenContextChest. It outlives Close and is
    /// cleared only by ResetSession.
    /// </summary>
    static Guid contextChest;
    /// <summary>
    /// Unscaled time of the last Send, used for the 20-second unconfirmed timeout.
    /// </summary>
    float sentAt;
    string status = "";
    string assetInfoItem = "";
    Vector2 backpackScroll;
    Vector2 chestScroll;
    /// <summary>
    /// The entry being dragged. Together with dragSource (container role), dragControl (IMGUI hot
    /// control id) and dragStart (screen point), it describes one armed drag; CancelDrag resets all
    /// of them.
    /// </summary>
    EquipmentEntry dragged;
    string dragSource;
    int dragControl;
    Vector2 dragStart;
    /// <summary>
    /// Becomes true only after the pointer moves more than 4 pixels from dragStart (squared
    /// distance above 16). A press without motion therefore never drops into the world.
    /// </summary>
    bool dragging;
    /// <summary>
    /// Cursor state saved when the panel goes from closed to open and restored by Close.
    /// </summary>
    CursorLockMode previousLock;
    bool previousVisible;
    /// <summary>
    /// Containers from the last successful response, keyed by their Role, such as "backpack" and
    /// "chest".
    /// </summary>
    readonly Dictionary<string, EquipmentContainer> containers = new Dictionary<string, EquipmentContainer>();
    List<EquipmentHand> hands = new List<EquipmentHand>();
    /// <summary>
    /// Ground item id from the last successful drop response, or from a probe pickup. verify_drop,
    /// pickup_last and verify_picked read it.
    /// </summary>
    Guid lastGroundId;
    string lastDropOutcome = "";
    /// <summary>
    /// Horizontal distance ahead of the character where TryDropTargetAhead starts its downward ray.
    /// DropSearch is that ray's length.
    /// </summary>
    const float DropAhead = 1.5f;
    const float DropSearch = 4f;
    /// <summary>
    /// Probe counters: snapshotRequests counts RequestSnapshot calls, receivedPushes counts
    /// accepted "changed" pushes, and idleRequestBaseline holds the count recorded by idle_start.
    /// </summary>
    int snapshotRequests;
    int receivedPushes;
    int idleRequestBaseline;
    /// <summary>
    /// Screen-space rectangles of painted rows, keyed "role:ItemKey" and rebuilt on each Repaint.
    /// verify_row checks them to confirm an item was actually drawn.
    /// </summary>
    readonly Dictionary<string, Rect> rowRects = new Dictionary<string, Rect>();
    /// <summary>
    /// Label for how the last drag ended, such as "pressed", "panel_target", "unseen_release",
    /// "window:&lt;name&gt;" or "world:&lt;reason&gt;". Probes compare against it.
    /// </summary>
    string lastRelease = "none";
    public static bool IsOpen => instance != null && instance.open;
    public static bool HasPendingRequest => instance != null && instance.pending != Guid.Empty;
    /// <summary>
    /// Reads the last received hands list, whether or not a snapshot has loaded since the last
    /// Open.
    /// </summary>
    public static bool HasEquippedItem(string itemKey) =>
        instance != null && instance.hands.Exists(h => h.ItemKey == itemKey);
    /// <summary>
    /// False when no backpack is held. Entries with a quantity of zero or less do not count as
    /// owned.
    /// </summary>
    public static bool HasBackpackItem(string itemKey)
    {
        if (instance == null || !instance.containers.TryGetValue("backpack", out EquipmentContainer backpack))
            return false;
        return backpack.Entries.Exists(e => e.ItemKey == itemKey && e.Quantity > 0);
    }
    /// <summary>
    /// Returns -1 before a snapshot has loaded or when there is no backpack, so callers can tell
    /// "unknown" from 0. Otherwise it sums every stack with the key; stacks of 3 and 5 give 8.
    /// </summary>
    public static int BackpackQuantity(string itemKey)
    {
        if (instance == null || !instance.loaded ||
            !instance.containers.TryGetValue("backpack", out EquipmentContainer backpack))
            return -1;
        int total = 0;
        foreach (EquipmentEntry item in backpack.Entries)
            if (item.ItemKey == itemKey) total += item.Quantity;
        return total;
    }
    /// <summary>
    /// Comma-joined "key=quantity" pairs for the backpack, for example "Stone=3,Stick=2", or "none"
    /// when no backpack is held.
    /// </summary>
    public static string BackpackSummary =>
        instance != null && instance.containers.TryGetValue("backpack", out EquipmentContainer backpack)
            ? string.Join(",", System.Linq.Enumerable.Select(backpack.Entries, e => e.ItemKey + "=" + e.Quantity))
            : "none";
    // Ask the authority for the canonical loadout now, unless the panel is
    // open or a request is still pending.
    public static bool RequestRefresh()
    {
        if (instance == null || instance.open || instance.pending != Guid.Empty)
            return false;
        instance.RequestSnapshot();
        return true;
    }
    /// <summary>
    /// One-line, semicolon-separated dump of panel state that probe failures append to their error
    /// text. Returns "missing" without an instance.
    /// </summary>
    public static string DiagnosticSnapshot =>
        instance == null ? "missing" : string.Format(
            "open={0};loaded={1};character={2};pending={3};chest={4};hands={5};snapshots={6};pushes={7};lastGround={8};lastDrop={9};drag={10}/{11};release={12};rows={13};surface={14}x{15};status={16};{17}",
            instance.open, instance.loaded, instance.characterId, instance.pending, instance.chest,
            instance.hands.Count, instance.snapshotRequests, instance.receivedPushes,
            instance.lastGroundId, instance.lastDropOutcome, instance.dragged?.ItemKey ?? "none", instance.dragging, instance.lastRelease, instance.RowSummary(), Screen.width, Screen.height, instance.status,
            AssetPreviewResolver.ItemPaintSummary("equipment"));

    /// <summary>
    /// Formats each painted row as "role:key@x,y,wxh" and joins the rows with "|".
    /// </summary>
    string RowSummary()
    {
        var values = new List<string>();
        foreach (var row in rowRects)
            values.Add($"{row.Key}@{row.Value.x:0},{row.Value.y:0},{row.Value.width:0}x{row.Value.height:0}");
        return string.Join("|", values);
    }
    // Picks up a ground item into the backpack. The authority revalidates
    // the request before accepting it.
    public static bool RequestPickup(Guid groundId)
    {
        if (instance == null || groundId == Guid.Empty)
            return false;
        if (instance.pending != Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("equipment_pending"));
            return false;
        }
        // The ground item id travels in the chest field of the request.
        instance.Send(new EquipmentRequest
        {
            Action = "pickup",
            ChestId = groundId,
            TargetContainer = "backpack"
        });
        return true;
    }

    // Live probe only: request the same authority path and remember the
    // ground item so later probe steps can verify it.
    internal static bool RequestProbePickup(Guid groundId)
    {
        // lastGroundId is set only when RequestPickup accepted the request, so a rejected pickup
        // leaves the earlier id in place.
        if (!RequestPickup(groundId))
            return false;
        instance.lastGroundId = groundId;
        return true;
    }

    // Complete command verifier. Every accepted command also requires its
    // authority response; verifiers never mutate directly to fake success.
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        EquipmentPanel panel = instance;
        if (panel == null)
        {
            error = "Equipment panel missing.";
            return false;
        }
        if (args.Length == 1 && args[0] == "open")
        {
            OpenCharacter();
            return true;
        }
        if (args.Length == 1 && args[0] == "close")
        {
            ClosePanel();
            return true;
        }
        // Fails while the item browser covers the panel, because OnGUI returns early then and
        // registers no item paint.
        if (args.Length == 3 && args[0] == "verify_icon")
        {
            // Verify the item paint registered during OnGUI rather than
            // polling screen pixels.
            if (!panel.open || ItemBrowserPanel.IsOpen)
            {
                error = "Inventory is not visible.";
                return false;
            }
            return AssetPreviewResolver.VerifyItemPaint(
                "equipment", args[1], args[2], out error);
        }
        // "chest <guid>" opens that storage directly, skipping the focus check in
        // TryOpenFocusedChest.
        if (args.Length == 2 && args[0] == "chest" &&
            Guid.TryParse(args[1], out Guid opened))
        {
            panel.Open(opened);
            return true;
        }
        // Readiness gate: the commands below read containers and hands, which reflect the
        // authority only after a loaded response with nothing in flight.
        if (panel.pending != Guid.Empty || !panel.loaded)
        {
            error = "Authoritative equipment snapshot not ready: " + DiagnosticSnapshot;
            return false;
        }
        // idle_start records the snapshot count. idle_verify then passes only if no
        // RequestSnapshot has run since.
        if (args.Length == 1 && args[0] == "idle_start")
        {
            panel.idleRequestBaseline = panel.snapshotRequests;
            return true;
        }
        if (args.Length == 1 && args[0] == "idle_verify")
        {
            if (panel.idleRequestBaseline == panel.snapshotRequests) return true;
            error = "Unexpected idle inventory snapshot requests: " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "verify_push")
        {
            if (panel.receivedPushes > 0) return true;
            error = "No confirmed inventory push received.";
            return false;
        }
        // "empty" expects no hand in the slot. Any other value must match the hand's item key, and
        // the renderer must show that item id in that slot on this character.
        if (args.Length == 3 && args[0] == "verify" &&
            EquipmentKeys.IsSlot(args[1]))
        {
            EquipmentHand hand = panel.hands.Find(h => h.Slot == args[1]);
            bool verified = args[2] == "empty"
                ? hand == null
                : hand != null && hand.ItemKey == args[2] &&
                  CharacterEquipmentRenderer.HasRenderedHand(
                      panel.characterId, hand.Slot, hand.ItemId);
            if (!verified)
                error = "Hand/item/visual mismatch: " + DiagnosticSnapshot;
            return verified;
        }
        // Sums every stack of args[2] in container args[1]. For example, stacks of 2 and 4 satisfy
        // an expected value of 6.
        if (args.Length == 4 && args[0] == "quantity" &&
            int.TryParse(args[3], out int expected))
        {
            int actual = 0;
            if (!panel.containers.TryGetValue(args[1], out EquipmentContainer container))
            {
                error = "Container not loaded.";
                return false;
            }
            foreach (EquipmentEntry item in container.Entries)
                if (item.ItemKey == args[2]) actual += item.Quantity;
            if (actual == expected) return true;
            error = $"Expected {expected} {args[2]} in {args[1]}, actual {actual}.";
            return false;
        }
        if (args.Length == 2 && args[0] == "unequip" &&
            EquipmentKeys.IsSlot(args[1]))
        {
            panel.Send(new EquipmentRequest
            {
                Action = "unequip",
                TargetContainer = "backpack",
                Slot = args[1]
            });
            return true;
        }
        // Equips one unit from the first backpack entry with this key and a positive quantity.
        if (args.Length == 3 && args[0] == "equip" &&
            EquipmentKeys.IsSlot(args[1]) &&
            panel.containers.TryGetValue("backpack", out EquipmentContainer backpackEquip))
        {
            EquipmentEntry item = backpackEquip.Entries.Find(e =>
                e.ItemKey == args[2] && e.Quantity > 0);
            if (item == null)
            {
                error = "No owned " + args[2] + " in authoritative backpack.";
                return false;
            }
            panel.Send(new EquipmentRequest
            {
                Action = "equip",
                SourceContainer = "backpack",
                EntryNo = item.EntryNo,
                Quantity = 1,
                Slot = args[1]
            });
            return true;
        }
        // Needs an open chest. The target is the opposite side of args[1]. A single entry must
        // hold the whole amount, so stacks of 3 and 3 cannot satisfy an amount of 5.
        if (args.Length == 4 && args[0] == "transfer" &&
            EquipmentKeys.IsStorage(args[1]) &&
            int.TryParse(args[3], out int amount) && amount > 0 &&
            panel.chest != Guid.Empty &&
            panel.containers.TryGetValue(args[1], out EquipmentContainer source))
        {
            EquipmentEntry item = source.Entries.Find(e =>
                e.ItemKey == args[2] && e.Quantity >= amount);
            if (item == null)
            {
                error = "Transfer source item/quantity missing.";
                return false;
            }
            string target = args[1] == "backpack" ? "chest" : "backpack";
            panel.Transfer(item, args[1], target, amount);
            return true;
        }
        if (args.Length == 3 && args[0] == "drop" &&
            int.TryParse(args[2], out int dropAmount) && dropAmount > 0 &&
            panel.containers.TryGetValue("backpack", out EquipmentContainer dropSource))
        {
            EquipmentEntry item = dropSource.Entries.Find(entry =>
                entry.ItemKey == args[1] && entry.Quantity >= dropAmount);
            if (item == null)
            {
                error = "No " + dropAmount + " " + args[1] + " in authoritative backpack.";
                return false;
            }
            if (!TryDropTargetAhead(out Vector3 drop))
            {
                error = "No ground in front of the character.";
                return false;
            }
            // Cleared before sending so that verify_drop sees only the outcome of this drop's
            // response.
            panel.lastGroundId = Guid.Empty;
            panel.lastDropOutcome = "";
            panel.Drop(item, dropAmount, drop);
            return true;
        }
        if (args.Length == 2 && args[0] == "verify_drop")
        {
            // For "ok", the response must have succeeded and the spawner must already hold an
            // object with the returned ground id. Any other argument is compared with the response
            // reason.
            bool spawnedBeforeResponse = panel.lastGroundId != Guid.Empty &&
                UnityQueuedObjectSpawner.Objects != null &&
                UnityQueuedObjectSpawner.Objects.ContainsKey(panel.lastGroundId);
            bool outcome = args[1] == "ok"
                ? panel.lastDropOutcome == "ok" && spawnedBeforeResponse
                : panel.lastDropOutcome == args[1];
            if (!outcome) error = "Drop outcome/visibility mismatch: " + DiagnosticSnapshot;
            return outcome;
        }
        if (args.Length == 3 && args[0] == "verify_row" &&
            EquipmentKeys.IsStorage(args[1]))
        {
            // Needs a row rectangle recorded during a Repaint while the panel is open, with
            // positive width.
            if (panel.open && panel.rowRects.TryGetValue(args[1] + ":" + args[2], out Rect rect) &&
                rect.width > 0)
                return true;
            error = "Item row not painted: " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "reset_drag_release")
        {
            panel.lastRelease = "none";
            return true;
        }
        if (args.Length == 2 && args[0] == "verify_drag_release")
        {
            if (panel.lastRelease == args[1]) return true;
            error = "Drag release mismatch, expected " + args[1] +
                    ": " + DiagnosticSnapshot;
            return false;
        }
        if (args.Length == 1 && args[0] == "pickup_last")
        {
            if (panel.lastGroundId == Guid.Empty)
            {
                error = "No confirmed ground item from the last drop.";
                return false;
            }
            return RequestPickup(panel.lastGroundId);
        }
        if (args.Length == 1 && args[0] == "verify_picked")
        {
            // Passes when the spawner's object map is null or no longer holds the last ground id.
            bool removed = panel.lastGroundId != Guid.Empty &&
                (UnityQueuedObjectSpawner.Objects == null ||
                 !UnityQueuedObjectSpawner.Objects.ContainsKey(panel.lastGroundId));
            if (!removed) error = "Ground item still present: " + DiagnosticSnapshot;
            return removed;
        }
        error = "Invalid equipment probe command.";
        return false;
    }

    void Awake()
    {
        instance = this;
        // Capturing the generation here means responses queued under an earlier session are never
        // applied by this panel.
        sessionGeneration = Volatile.Read(ref generation);
    }

    /// <summary>
    /// The loadout is requested while the panel is still closed, so the static queries and hand
    /// rendering have data before the window is first opened.
    /// </summary>
    void Start() => RequestSnapshot();

    void OnDestroy()
    {
        // Close restores the cursor and sends the chest "close" notice before the static instance
        // is cleared.
        Close();
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Does no UI work, so it can be called from a network thread. The item browser gets first
    /// claim; otherwise the response is queued for Update. At 64 queued responses new ones are
    /// logged and dropped. Only FormatException from decoding is caught.
    /// </summary>
    public static void Receive(byte[] payload)
    {
        try
        {
            EquipmentResponse response = EquipmentResponse.Decode(payload);
            // The item browser consumes its own responses first.
            if (ItemBrowserPanel.ReceiveEquipment(response))
                return;
            if (received.Count >= 64)
            {
                Debug.LogError("[EquipmentPanel] Equipment response queue is full.");
                return;
            }
            received.Enqueue((Volatile.Read(ref generation), response));
        }
        catch (FormatException exception)
        {
            Debug.LogError(
                "[EquipmentPanel] Rejected invalid equipment response: " +
                exception.Message);
        }
    }

    public static void ResetSession()
    {
        // Incrementing first makes Update of a panel created before the bump return early. The
        // queue is then drained so nothing from the old session remains.
        Interlocked.Increment(ref generation);
        ClosePanel();
        contextChest = Guid.Empty;
        while (received.TryDequeue(out _))
        {
        }
        CharacterEquipmentRenderer.ResetSession();
    }

    /// <summary>
    /// Bound to the inventory key through Update: closes an open panel, otherwise opens the
    /// character-only view.
    /// </summary>
    public static void Toggle()
    {
        if (instance == null) return;
        if (instance.open) ClosePanel();
        else OpenCharacter();
    }

    public static void OpenCharacter()
    {
        if (instance != null) instance.Open(Guid.Empty);
    }

    /// <summary>
    /// An empty id is ignored here; OpenCharacter is the path for the character-only view.
    /// </summary>
    public static void OpenChest(Guid id)
    {
        if (instance != null && id != Guid.Empty) instance.Open(id);
    }

    public static void ClosePanel()
    {
        if (instance != null) instance.Close();
    }

    // Captures the currently focused storage so a later open can use it.
    public static void CaptureContext() => contextChest = FocusedChest();

    /// <summary>
    /// Uses the storage recorded by CaptureContext rather than the current focus, and warns in chat
    /// when none was captured.
    /// </summary>
    public static void OpenContextChest()
    {
        if (contextChest == Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("storage_no_target"));
            return;
        }
        if (instance != null) instance.Open(contextChest);
    }

    /// <summary>
    /// Returns true whenever a storage entity is focused, even if there is no panel instance to
    /// open.
    /// </summary>
    public static bool TryOpenFocusedChest()
    {
        Guid id = FocusedChest();
        if (id == Guid.Empty) return false;
        if (instance != null) instance.Open(id);
        return true;
    }

    // Only storage entities observed by the targeting overlay can be opened.
    static Guid FocusedChest()
    {
        if (!TargetingOverlay.TryGetFocus(out TargetingOverlay.Focus focus) ||
            focus.Kind != TargetingOverlay.FocusKind.Entity ||
            focus.Entity == null || !focus.Entity.IsStorage)
            return Guid.Empty;
        return focus.Entity.Id;
    }

    /// <summary>
    /// Refused while a request is pending, because the snapshot it sends would be rejected by Send.
    /// Cursor state is saved and the gesture played only when going from closed to open, so
    /// switching views while open keeps the cursor state that existed before the first open.
    /// Containers and loaded are cleared so the previous view is not shown until the new snapshot
    /// arrives.
    /// </summary>
    void Open(Guid id)
    {
        if (pending != Guid.Empty)
        {
            SimpleChatHandler.AddWarning(Localization.Ui("equipment_pending"));
            return;
        }
        ClientInputFocus.PrepareModalSwitch(true);
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
            PlayOpenGesture();
        }
        open = true;
        UnityUI.ShowInventory = true;
        chest = id;
        loaded = false;
        containers.Clear();
        status = "";
        // IMGUI is pointer-first, so inventory keeps a usable OS cursor.
        // Restore captured camera mode on close.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        RequestSnapshot();
        ClientInputFocus.ConsumeGameplayFrame();
    }
    // Plays the character's inventory gesture immediately, without waiting
    // for server confirmation.
    static void PlayOpenGesture()
    {
        Transform character = ClickToBuild.Active != null ? ClickToBuild.Active.Character : null;
        CharacterAnimationDriver rig = character != null ? character.GetComponentInChildren<CharacterAnimationDriver>() : null;
        if (rig != null) rig.PlayInventory();
    }

    /// <summary>
    /// Does nothing when already closed. The chest notice is sent directly rather than through
    /// Send, so it neither waits for nor occupies the pending slot and no response is tracked.
    /// </summary>
    void Close()
    {
        if (!open) return;
        open = false;
        UnityUI.ShowInventory = false;
        CancelDrag();
        ClientWindowLayout.Release("equipment");
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
        // Tell the authority the storage is no longer observed.
        if (chest != Guid.Empty && GameClient.NetworkClient != null)
            GameClient.NetworkClient.Send(new NetworkPacket
            {
                PacketType = (int)PacketType.EquipmentRequest,
                PacketData = new EquipmentRequest { Id = Guid.NewGuid(), Action = "close" }.Encode()
            });
        chest = Guid.Empty;
        // Avoid briefly showing the removed observation, while retaining the
        // character's own loadout.
        containers.Remove("chest");
    }

    void RequestSnapshot()
    {
        ItemAssetMetadataClient.RequestIfNeeded();
        snapshotRequests++;
        // Uses "open" with the chest id when a chest is selected, otherwise "snapshot". The
        // counter increases even if Send declines because a request is already in flight.
        Send(new EquipmentRequest { Action = chest == Guid.Empty ? "snapshot" : "open", ChestId = chest });
    }

    /// <summary>
    /// Single-flight sender: while a request is pending, new requests only set a status and are not
    /// queued. A fresh id is assigned on each call, and pending is set only after the packet has
    /// been passed to the network client.
    /// </summary>
    void Send(EquipmentRequest request)
    {
        if (pending != Guid.Empty)
        {
            status = Localization.Ui("equipment_pending");
            return;
        }
        request.Id = Guid.NewGuid();
        if (GameClient.NetworkClient == null)
        {
            status = Localization.Ui("inventory_unavailable");
            return;
        }
        GameClient.NetworkClient.Send(new NetworkPacket
        {
            PacketType = (int)PacketType.EquipmentRequest,
            PacketData = request.Encode()
        });
        pending = request.Id;
        sentAt = Time.unscaledTime;
        status = Localization.Ui("equipment_pending");
    }

    void Update()
    {
        // If the queue surface was closed/replaced, ignore its late decodes
        // outright instead of letting an old snapshot spoof current success.
        if (sessionGeneration != Volatile.Read(ref generation)) return;
        // Each queued response is checked against the session, then against the pending id or the
        // push rules below, before it can change panel state.
        while (received.TryDequeue(out var item))
        {
            if (item.Generation != sessionGeneration) continue;
            EquipmentResponse response = item.Response;
            // Hands are rendered for every successful response, including ones the checks below
            // skip for panel state, so other characters' visuals still update.
            if (response.Success)
                CharacterEquipmentRenderer.Apply(response.CharacterId, response.Hands);
            // While a request is pending, an unsolicited push may carry a
            // stale container snapshot; wait for the request's own response.
            bool authoritativeInventory = response.Action == "changed" &&
                response.CharacterId == characterId && response.ChestId == chest;
            // A push that arrives while a request is in flight is dropped, not deferred; the
            // request's own response is expected to carry the current state.
            if (authoritativeInventory && pending != Guid.Empty)
                continue;
            // Appearance responses, and non-push responses whose id is not the pending id (such as
            // late replies after a timeout), never touch panel state.
            if (response.Action == "appearance" ||
                (!authoritativeInventory && response.Id != pending)) continue;
            // The authority has not settled yet, so pending stays set and the 20-second timeout
            // still applies.
            if (response.Reason == "confirmation_pending")
            {
                status = Localization.Ui("equipment_pending");
                continue;
            }
            // Only the request's own response frees the slot; pushes leave pending untouched.
            if (!authoritativeInventory) pending = Guid.Empty;
            if (response.Action == "drop")
            {
                lastDropOutcome = response.Reason;
                if (response.Success) lastGroundId = response.GroundId;
            }
            if (!response.Success)
            {
                // A push reporting out_of_range for the open chest drops the chest view locally
                // and ends any drag that came from it.
                if (authoritativeInventory && response.Reason == "out_of_range")
                {
                    chest = Guid.Empty;
                    containers.Remove("chest");
                    CancelDrag();
                }
                // The reason becomes part of a localization key; for example, reason "full" looks
                // up "equipment_full".
                status = Localization.Ui("equipment_error") + ": " + Localization.Ui("equipment_" + response.Reason);
                SimpleChatHandler.AddWarning(status);
            }
            else
            {
                if (authoritativeInventory) receivedPushes++;
                // A drop or pickup response may omit the chest container. The previous chest view
                // is kept so the open chest column does not go blank; all other containers are
                // replaced wholesale.
                containers.TryGetValue("chest", out EquipmentContainer retainedChest);
                bool hadChest = (response.Action == "drop" || response.Action == "pickup") && chest != Guid.Empty && retainedChest != null;
                containers.Clear();
                CancelDrag();
                foreach (var c in response.Containers) containers.Add(c.Role, c);
                if (hadChest && !containers.ContainsKey("chest")) containers.Add("chest", retainedChest);
                hands = response.Hands;
                characterId = response.CharacterId;
                loaded = true;
                status = "";
            }
        }
        // The toggle is suppressed while the map or globe is open. Escape closes the panel only
        // when no keyboard modal has focus.
        if (ClientInputFocus.CanSwitchMenus && !WorldMap.IsOpen && !GlobeView.IsOpen && Input.GetKeyDown(global::KeyBindings.Get("inventory"))) Toggle();
        else if (open && !ClientInputFocus.HasKeyboardModal && Input.GetKeyDown(KeyCode.Escape)) Close();
        // Mouse release liveness: continuously probe button state while a drag
        // is armed to catch a release that GUI Event loop missed.
        if (open)
        {
            // While a drag is armed, losing focus or a button already up (without an up event this
            // frame) cancels it, so a release that IMGUI never delivered cannot leave a drag
            // stuck.
            if (!Application.isFocused) CancelDrag();
            if (dragged != null && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
            {
                lastRelease = "unseen_release";
                CancelDrag();
            }
        }
        // Unscaled time keeps the timeout independent of Time.timeScale. This check runs whether
        // or not the panel is open.
        if (pending != Guid.Empty && Time.unscaledTime - sentAt > 20f)
        {
            pending = Guid.Empty;
            status = Localization.Ui("equipment_unconfirmed");
            SimpleChatHandler.AddWarning(status);
        }
    }

    void OnGUI()
    {
        // Called before the early returns so that a hidden panel still resets its item-paint
        // record for verify_icon.
        AssetPreviewResolver.BeginItemPaint("equipment");
        if (!open || UnitySceneManager.GameState != ForeverGameState.Play) return;
        if (ItemBrowserPanel.IsOpen) return;
        // Cleared only on Repaint, so layout and mouse events see the rectangles from the previous
        // paint.
        if (Event.current.type == EventType.Repaint) rowRects.Clear();
        const float width = 760f, height = 460f;
        Rect panel = ClientWindowLayout.Apply("equipment", new Rect(20f, 100f, width, height), new Vector2(460f, 320f));
        UiTheme.DrawPanel(panel, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(panel.x + 8f, panel.y + 1f, panel.width - 44f, 22f),
            Localization.Ui(chest == Guid.Empty ? "equipment" : "storage_and_equipment"));
        if (GUI.Button(new Rect(panel.xMax - 28f, panel.y + 1f, 26f, 21f), "X")) { Close(); return; }
        Rect body = new Rect(panel.x + 8f, panel.y + 28f, panel.width - 16f, panel.height - 56f);
        GUILayout.BeginArea(body);
        GUILayout.BeginHorizontal();
        // ready gates item actions. Reload needs only an empty pending slot, so it works before
        // the first snapshot has loaded.
        bool ready = loaded && pending == Guid.Empty;
        GUI.enabled = pending == Guid.Empty;
        if (GUILayout.Button(Localization.Ui("designer_reload"), GUILayout.Width(120f))) RequestSnapshot();
        GUI.enabled = true;
        GUI.enabled = dragged == null;
        if (GUILayout.Button(Localization.Ui("craft_inventory_open"), GUILayout.Width(110f))) CraftingPanel.OpenInventory();
        GUI.enabled = true;
        if (ItemBrowserPanel.CanOpen && !ItemBrowserPanel.IsOpen)
        {
            GUI.enabled = dragged == null;
            if (GUILayout.Button(Localization.Ui("item_browser_title"), GUILayout.Width(140f)))
                ItemBrowserPanel.Open();
            GUI.enabled = true;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        DrawHand("main_hand", ready);
        DrawHand("off_hand", ready);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        DrawContainer("backpack", ref backpackScroll, ready);
        if (chest != Guid.Empty) DrawContainer("chest", ref chestScroll, ready);
        GUILayout.EndHorizontal();
        GUILayout.Label(loaded || !string.IsNullOrEmpty(status) ? status : Localization.Ui("loading"));
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(panel);
        // Handled after the body so that drop targets inside the panel, through DropOn, can
        // consume MouseUp first; any MouseUp left over goes to ReleaseOutsideTargets.
        if (dragged != null)
        {
            if (Event.current.type == EventType.MouseDrag)
            {
                // The comparison is in screen points against dragStart; a squared distance above
                // 16 means more than 4 pixels of motion.
                dragging |= (GUIUtility.GUIToScreenPoint(Event.current.mousePosition) - dragStart).sqrMagnitude > 16f;
                Event.current.Use();
            }
            if (dragging)
                AssetPreviewResolver.DrawItem(new Rect(Event.current.mousePosition + new Vector2(12f, 10f), new Vector2(220f, 42f)), dragged.ItemKey, Localization.Item(dragged.ItemKey) + " × " + dragged.Quantity);
            if (Event.current.type == EventType.MouseUp && Event.current.button == 0)
            {
                if (ReleaseOutsideTargets(Event.current.mousePosition, Event.current.shift)) Event.current.Use();
            }
        }
    }

    /// <summary>
    /// Draws one slot box. An empty slot doubles as a drop target, but only backpack items may be
    /// equipped; drops from the chest just show a hint.
    /// </summary>
    void DrawHand(string slot, bool ready)
    {
        EquipmentHand hand = hands.Find(h => h.Slot == slot);
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.MinWidth(140f));
        GUILayout.Label(Localization.Ui(slot));
        if (hand == null) GUILayout.Label(Localization.Ui("equipment_empty_slot"));
        else AssetPreviewResolver.DrawItem(GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.label, GUILayout.Height(42f), GUILayout.ExpandWidth(true)), hand.ItemKey, Localization.Item(hand.ItemKey));
        if (hand != null && GUILayout.Button(Localization.Ui("designer_model_info")))
            assetInfoItem = assetInfoItem == hand.ItemKey ? "" : hand.ItemKey;
        if (hand != null && assetInfoItem == hand.ItemKey)
            GUILayout.TextArea(AssetPreviewResolver.ItemDetails(hand.ItemKey), GUILayout.Height(100f));
        GUI.enabled = ready && hand != null;
        if (GUILayout.Button(Localization.Ui("unequip"))) Send(new EquipmentRequest { Action = "unequip", TargetContainer = "backpack", Slot = slot });
        GUI.enabled = true;
        GUILayout.EndVertical();
        // After EndVertical this returns the whole slot box, which serves as the drop rectangle.
        Rect target = GUILayoutUtility.GetLastRect();
        if (ready && hand == null && DropOn(target, out var item, out var source))
        {
            if (source != "backpack") status = Localization.Ui("equipment_from_backpack");
            else Send(new EquipmentRequest { Action = "equip", SourceContainer = source, EntryNo = item.EntryNo, Quantity = 1, Slot = slot });
        }
    }

    /// <summary>
    /// Draws one container column. Rows with a quantity of zero or less are skipped. The column as
    /// a whole accepts drops from the other side only while a chest is open.
    /// </summary>
    void DrawContainer(string role, ref Vector2 scroll, bool ready)
    {
        GUILayout.BeginVertical(GUI.skin.box, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        GUILayout.Label(Localization.Ui(role == "backpack" ? "inventory" : "storage"));
        scroll = GUILayout.BeginScrollView(scroll);
        if (containers.TryGetValue(role, out EquipmentContainer container))
        {
            foreach (EquipmentEntry item in container.Entries)
            {
                if (item.Quantity <= 0) continue;
                GUILayout.BeginHorizontal();
                Rect content = GUILayoutUtility.GetRect(new GUIContent(Localization.Item(item.ItemKey) + " × " + item.Quantity), GUI.skin.label,
                    GUILayout.ExpandWidth(true), GUILayout.Height(42f));
                AssetPreviewResolver.DrawItem(content, item.ItemKey, Localization.Item(item.ItemKey) + " × " + item.Quantity);
                Rect row = GUILayoutUtility.GetLastRect();
                if (GUILayout.Button(Localization.Ui("designer_model_info"), GUILayout.ExpandWidth(false)))
                    assetInfoItem = assetInfoItem == item.ItemKey ? "" : item.ItemKey;
                if (Event.current.type == EventType.Repaint)
                {
                    Vector2 min = GUIUtility.GUIToScreenPoint(row.min);
                    Vector2 max = GUIUtility.GUIToScreenPoint(row.max);
                    // Rows with the same item key overwrite each other here, so the last painted
                    // stack's rectangle is the one kept.
                    rowRects[role + ":" + item.ItemKey] = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                }
                // Arms a drag only. Taking hotControl keeps later mouse events routed to this
                // window; motion and release are handled in OnGUI.
                if (ready && Event.current.type == EventType.MouseDown && Event.current.button == 0 && row.Contains(Event.current.mousePosition))
                {
                    dragged = item;
                    dragSource = role;
                    lastRelease = "pressed";
                    dragStart = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
                    dragControl = GUIUtility.GetControlID(FocusType.Passive);
                    GUIUtility.hotControl = dragControl;
                    Event.current.Use();
                }
                if (role == "backpack")
                {
                    // Campfire gets a placement button that closes the panel before handing the
                    // item to build placement.
                    if (item.ItemKey == "Campfire")
                    {
                        GUI.enabled = ready;
                        if (GUILayout.Button(Localization.Ui("crafted_place"), GUILayout.ExpandWidth(false)))
                        {
                            Close();
                            ClickToBuild.StartCraftedPlacement(item.ItemKey);
                        }
                    }
                    GUI.enabled = ready;
                    if (GUILayout.Button(Localization.Ui("item_drop"), GUILayout.ExpandWidth(false)))
                    {
                        // Shift drops the whole stack, otherwise one unit, at the ground ahead of
                        // the character.
                        if (TryDropTargetAhead(out var drop)) Drop(item, Event.current.shift ? item.Quantity : 1, drop);
                        else status = Localization.Ui("equipment_no_surface");
                    }
                    bool equippable = EquipmentCatalog.TryGet(item.ItemKey, out _);
                    GUI.enabled = ready && equippable;
                    if (GUILayout.Button(Localization.Ui("main_hand"), GUILayout.ExpandWidth(false)))
                        Send(new EquipmentRequest { Action = "equip", SourceContainer = role, EntryNo = item.EntryNo, Quantity = 1, Slot = "main_hand" });
                    if (GUILayout.Button(Localization.Ui("off_hand"), GUILayout.ExpandWidth(false)))
                        Send(new EquipmentRequest { Action = "equip", SourceContainer = role, EntryNo = item.EntryNo, Quantity = 1, Slot = "off_hand" });
                }
                if (chest != Guid.Empty)
                {
                    GUI.enabled = ready;
                    // Shift moves the whole stack, otherwise one unit, to the opposite side.
                    if (GUILayout.Button(role == "backpack" ? "→" : "←", GUILayout.Width(28f)))
                        Transfer(item, role, role == "backpack" ? "chest" : "backpack", Event.current.shift ? item.Quantity : 1);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (assetInfoItem == item.ItemKey)
                    GUILayout.TextArea(AssetPreviewResolver.ItemDetails(item.ItemKey), GUILayout.Height(100f));
            }
            if (container.Entries.Count == 0) GUILayout.Label(Localization.Ui("inventory_empty"));
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        Rect target = GUILayoutUtility.GetLastRect();
        // Dropping onto the column an item came from does nothing, as does any drop while no chest
        // is open.
        if (ready && DropOn(target, out var droppedItem, out var droppedFrom) && droppedFrom != role && chest != Guid.Empty)
            Transfer(droppedItem, droppedFrom, role, Event.current.shift ? droppedItem.Quantity : 1);
    }

    /// <summary>
    /// The chest id is always sent so the authority knows which storage the transfer involves.
    /// </summary>
    void Transfer(EquipmentEntry item, string source, string target, int quantity)
    {
        Send(new EquipmentRequest
        {
            Action = "transfer",
            ChestId = chest,
            SourceContainer = source,
            TargetContainer = target,
            EntryNo = item.EntryNo,
            Quantity = quantity
        });
    }

    // Event-state drag/drop works inside Unity IMGUI. Correctness does not
    // depend on pixel-polling mouse state after a GUI event was consumed.
    bool DropOn(Rect target, out EquipmentEntry item, out string source)
    {
        // Matches only a left-button release inside the target while a drag is armed. It consumes
        // the event so that the release handler in OnGUI does not also act on it.
        item = null;
        source = null;
        if (dragged == null || Event.current.type != EventType.MouseUp ||
            Event.current.button != 0 || !target.Contains(Event.current.mousePosition)) return false;
        item = dragged;
        source = dragSource;
        lastRelease = "panel_target";
        CancelDrag();
        Event.current.Use();
        return true;
    }

    /// <summary>
    /// Returns whether the caller should consume the release. Only a backpack item that actually
    /// moved, released outside every registered window, becomes a world-drop candidate. A release
    /// over another window is consumed only when that window is the equipment panel itself.
    /// </summary>
    bool ReleaseOutsideTargets(Vector2 guiPoint, bool wholeStack)
    {
        var itemToDrop = dragged;
        string target = ClientWindowLayout.WindowAt(guiPoint);
        bool candidate = dragging && dragSource == "backpack" && target == null;
        lastRelease = target != null ? "window:" + target : !dragging ? "no_drag_motion" : dragSource != "backpack" ? "not_backpack" : "world";
        CancelDrag();
        // A candidate that arrives while a request is pending or before a snapshot has loaded
        // records "world_busy" and sends nothing.
        if (candidate && (pending != Guid.Empty || !loaded)) lastRelease = "world_busy";
        if (!(candidate && itemToDrop != null && pending == Guid.Empty && loaded)) return target == null || target == "equipment";
        string rejection = TryDropTargetAtPointer(out Vector3 drop);
        lastRelease = "world:" + (rejection.Length > 0 ? rejection : "drop_sent");
        if (rejection.Length > 0)
        {
            // Keep the existing local representation unchanged. A rejected
            // world point never sends a request.
            status = Localization.Ui("equipment_" + rejection);
            SimpleChatHandler.AddWarning(status);
            return true;
        }
        Drop(itemToDrop, wholeStack ? itemToDrop.Quantity : 1, drop);
        return true;
    }

    /// <summary>
    /// The quantity is clamped to the stack size; a request for 10 from a stack of 3 sends 3, and 0
    /// sends 1. The item key travels alongside the entry number.
    /// </summary>
    void Drop(EquipmentEntry item, int quantity, Vector3 world)
    {
        var request = new EquipmentRequest
        {
            Action = "drop", SourceContainer = "backpack", EntryNo = item.EntryNo,
            Quantity = Mathf.Clamp(quantity, 1, item.Quantity), ItemKey = item.ItemKey,
            Target = new[] { world.x, world.y, world.z }
        };
        Send(request);
    }

    // Left release can be outside the inventory window. This uses the
    // interaction ray from the camera and rejects an aiming error before the
    // authority is contacted.
    static string TryDropTargetAtPointer(out Vector3 world)
    {
        world = default;
        ClickToBuild build = ClickToBuild.Active;
        if (build == null || !build.TryRaycastFromCamera(out RaycastHit hit))
            return "no_surface";
        if (hit.collider.isTrigger) return "no_surface";
        if (!build.InReach(hit.point)) return "out_of_range";
        world = FloatingOrigin.ToWorldVector3(hit.point);
        return "";
    }

    // Drop where the character is facing: step forward, then probe from above
    // and choose the nearest hit that is not part of the character.
    internal static bool TryDropTargetAhead(out Vector3 world)
    {
        world = default;
        Transform character = ClickToBuild.Active != null ? ClickToBuild.Active.Character : null;
        if (character == null) return false;
        Vector3 up = FloatingOrigin.ToWorldVector3(character.position).normalized;
        if (up.sqrMagnitude < 0.5f) up = character.up;
        Vector3 flatForward = Vector3.ProjectOnPlane(character.forward, up).normalized;
        Vector3 origin = character.position + flatForward * DropAhead + up * 2f;
        RaycastHit[] hits = Physics.RaycastAll(origin, -up, DropSearch, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            // Skips the character's own colliders so an item is never placed on the character.
            if (hit.transform.IsChildOf(character)) continue;
            world = FloatingOrigin.ToWorldVector3(hit.point);
            return true;
        }
        return false;
    }

    void CancelDrag()
    {
        // Releases the hot control only if the drag still owns it, so control taken by another
        // widget is left alone.
        if (dragControl != 0 && GUIUtility.hotControl == dragControl) GUIUtility.hotControl = 0;
        dragControl = 0;
        dragged = null;
        dragSource = null;
        dragging = false;
    }
}
