/*
 * Drives one crafting window, either for a completed building worksite or for the player's own
 * inventory, and only one panel instance is live at a time. Static entry points such as Open,
 * OpenInventory, ClosePanel, ResetSession and the text-command RunProbe act on that instance.
 * Receive decodes network replies into a thread-safe queue, and Update drains that queue and hands
 * each reply to Apply, which updates the catalog, the selection and the messages. Each reply and
 * the panel itself carry a session generation and a connection identity, so replies from an
 * earlier session or connection are discarded. Send allows one outstanding request; a matching
 * reply or a 10 second timeout clears it, while OnGUI draws the recipe list, the details and the
 * current job with IMGUI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using forever.Networking.NetworkPacket;
using forever.RuntimeSupport;
using UnityEngine;

public sealed class CraftingPanel : MonoBehaviour
{
    /// <summary>
    /// Layout key for the structure window, and also the key under which item icon paints are
    /// recorded and verified in both contexts.
    /// </summary>
    private const string WindowId = "crafting";
    private const string InventoryWindowId = "crafting_inventory";
    /// <summary>
    /// Seconds of unscaled time that Update waits before dropping a pending request and showing the
    /// timeout message.
    /// </summary>
    private const float RequestTimeout = 10.0f;

    /// <summary>
    /// Decoded replies waiting for Update, each tagged with the generation and connection it
    /// arrived under. Receive stops enqueuing once 16 entries are waiting.
    /// </summary>
    private static readonly ConcurrentQueue<(int Generation, long Connection, PlayerCraftCatalog Catalog)> received = new ConcurrentQueue<(int, long, PlayerCraftCatalog)>();
    /// <summary>
    /// Per-worksite flag recording whether the latest list reply had recipes, with keys compared
    /// case-insensitively. Update and ResetSession clear it whenever the session changes.
    /// </summary>
    private static readonly Dictionary<string, bool> recipeHints = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared session counter that ResetSession increments atomically and SessionGeneration reads
    /// with Volatile.
    /// </summary>
    private static int generation;
    private static CraftingPanel instance;
    /// <summary>
    /// The generation and connection this instance is bound to; Update re-binds them after a reset
    /// or reconnect.
    /// </summary>
    private int sessionGeneration;
    private long sessionConnection;
    private bool open, showAssetInfo;
    private GoapBuildingTarget target;
    private PlayerCraftContext context;
    private Guid siteId;
    private PlayerCraftCatalog catalog;
    private PlayerCraftAction pending;
    private string worksiteId = "", selected = "", message = "", actionMessage = "", lastReason = "";
    private float sentAt;
    private int cycles = 1;
    private bool messageIsError, actionMessageIsError;
    private Guid watchedJob;
    private PlayerCraftPhase watchedPhase;
    private CursorLockMode previousLock;
    private bool previousVisible;
    private PlayerCraftAction lastAction;
    private int answers;
    /// <summary>
    /// Last reason string for each List, Start and Cancel reply. Send removes an action's entry
    /// when it resends that action, so verify_answer can only match a fresh reply.
    /// </summary>
    private readonly Dictionary<PlayerCraftAction, string> answerByAction = new Dictionary<PlayerCraftAction, string>();
    private Vector2 listScroll, detailScroll;
    private GUIStyle rich;

    public static int SessionGeneration => Volatile.Read(ref generation);
    /// <summary>
    /// The session is current only while the client is connected, the generation still matches, and
    /// the building identity's connection equals the one this panel stored.
    /// </summary>
    private bool SessionIsCurrent => GameClient.IsConnected &&
        sessionGeneration == SessionGeneration && ClientLogin.TryGetBuildingIdentity(out _, out long connection) &&
        sessionConnection == connection;
    public static bool IsOpen => instance != null && instance.open && instance.SessionIsCurrent;
    public static bool IsInventoryOpen => IsOpen && instance.context == PlayerCraftContext.Inventory;
    public static GoapBuildingTarget ActiveWorksite => IsOpen && instance.context == PlayerCraftContext.Structure && instance.target != null ? instance.target : null;
    public static bool HasPendingRequest => instance != null && instance.SessionIsCurrent && instance.pending != PlayerCraftAction.None;
    /// <summary>
    /// Returns null when the answer is unknown: no instance, a stale session, an empty id or no
    /// cached hint. Otherwise it returns the last known flag.
    /// </summary>
    public static bool? HasRecipeFor(string worksiteId) =>
        instance != null && instance.SessionIsCurrent && !string.IsNullOrEmpty(worksiteId) && recipeHints.TryGetValue(worksiteId, out bool has) ? has : (bool?)null;

    /// <summary>
    /// One-line state dump for probe errors; recipes=-1 means no catalog has been received.
    /// </summary>
    public static string DiagnosticSnapshot => instance == null ? "crafting=none" :
        FormattableString.Invariant($"open={instance.open};context={instance.context};site={instance.siteId};recipes={instance.catalog?.Recipes.Count ?? -1};known={(instance.catalog?.InventoryKnown ?? false)};pending={instance.pending};selected={instance.selected};cycles={instance.cycles};answers={instance.answers};last={instance.lastAction}:{instance.lastReason};list={instance.AnswerOf(PlayerCraftAction.List)};start={instance.AnswerOf(PlayerCraftAction.Start)};cancel={instance.AnswerOf(PlayerCraftAction.Cancel)};{AssetPreviewResolver.ItemPaintSummary(WindowId)}");
    private string AnswerOf(PlayerCraftAction action) => answerByAction.TryGetValue(action, out string answer) ? answer : "-";
    /// <summary>
    /// Matches only completed buildings whose owner equals the given owner, ignoring case, so an
    /// empty owner never matches. An empty worksite accepts any worksite id.
    /// </summary>
    public static bool TryFindOwnedSite(string owner, Vector3 near, string worksite, out GoapBuildingTarget site) =>
        GoapClientView.TryFindBuilding(near, t => t.Completed && !string.IsNullOrEmpty(owner) && string.Equals(t.OwnerPlayer, owner, StringComparison.OrdinalIgnoreCase) &&
        (string.IsNullOrEmpty(worksite) || string.Equals(t.WorksiteId, worksite, StringComparison.OrdinalIgnoreCase)), out site);

    /// <summary>
    /// Runs one text command against the live panel and returns false with a message on failure.
    /// The open, open_inventory and close commands work with the window closed; verify_icon and
    /// verify_answer need it open; all remaining commands also need no request pending.
    /// </summary>
    public static bool RunProbe(string[] args, out string error)
    {
        error = "";
        CraftingPanel panel = instance;
        if (panel == null || !panel.SessionIsCurrent) { error = "Crafting panel missing or disconnected."; return false; }
        if (args == null || args.Length == 0) { error = "Empty crafting probe."; return false; }
        switch (args[0])
        {
            case "open" when args.Length == 2:
                GoapBuildingTarget building = null;
                if (Guid.TryParse(args[1], out Guid id) && GoapClientView.TryGetBuilding(id, out GameObject view))
                    building = view.GetComponent<GoapBuildingTarget>();
                // The object cast compares the reference itself rather than going through Unity's
                // overloaded equality.
                if ((object)building == null)
                {
                    error = "Unknown building " + args[1];
                    return false;
                }
                if (!Open(building)) { error = "Building cannot be opened for crafting: " + building.Describe(); return false; }
                return true;
            case "open_inventory" when args.Length == 1:
                if (!OpenInventory()) { error = "Inventory crafting cannot be opened."; return false; }
                return true;
            case "close" when args.Length == 1:
                ClosePanel();
                return true;
        }
        // Every command past this point needs the window open.
        if (!panel.open) { error = "Crafting window not open: " + DiagnosticSnapshot; return false; }
        if (args[0] == "verify_icon" && args.Length == 3) return AssetPreviewResolver.VerifyItemPaint(WindowId, args[1], args[2], out error);
        if (args[0] == "verify_answer" && args.Length == 3)
        {
            // Passes only when nothing is pending and the stored reason for the parsed action
            // equals args[2] exactly. The action name is parsed case-insensitively, and None is
            // rejected.
            if (panel.pending == PlayerCraftAction.None && Enum.TryParse(args[1], true, out PlayerCraftAction action) && action != PlayerCraftAction.None &&
                panel.answerByAction.TryGetValue(action, out string answer) && answer == args[2]) return true;
            error = "Unexpected crafting answer: " + DiagnosticSnapshot;
            return false;
        }
        // Send silently ignores calls while a request is pending, so these commands refuse early
        // with a diagnostic instead.
        if (panel.pending != PlayerCraftAction.None) { error = "Crafting request still pending: " + DiagnosticSnapshot; return false; }
        switch (args[0])
        {
            case "refresh" when args.Length == 1:
                panel.RequestList();
                // Send can return without sending, for example when the session is unavailable, so
                // success is judged by pending having become List.
                return panel.pending == PlayerCraftAction.List || Fail(out error, "List request not sent: " + panel.message);
            case "verify_no_recipes" when args.Length == 1:
                return (panel.catalog != null && panel.catalog.Reason == "no_recipes" && panel.catalog.Recipes.Count == 0) ||
                    Fail(out error, "Expected no_recipes: " + DiagnosticSnapshot);
            case "verify_catalog" when args.Length == 2:
                return (panel.catalog != null && panel.catalog.Succeeded && panel.catalog.SiteId == panel.siteId && panel.catalog.Context == panel.context && panel.catalog.InventoryKnown &&
                    panel.catalog.Recipes.Exists(r => r.Id == args[1])) || Fail(out error, "Catalog not verified for " + args[1] + ": " + DiagnosticSnapshot);
        }
        // For select this looks up the recipe named in args[1]; for every other command it looks
        // up the current selection. The result is null when there is no catalog or no match.
        PlayerCraftRecipeView recipe = panel.catalog?.Recipes.Find(r => r.Id == (args[0] == "select" && args.Length == 3 ? args[1] : panel.selected));
        switch (args[0])
        {
            case "select" when args.Length == 3:
                // Amounts run from 1 to 10, the same range the minus and plus buttons in
                // DrawDetail allow.
                if (recipe == null || !int.TryParse(args[2], out int amount) || amount < 1 || amount > 10) return Fail(out error, "Cannot select " + args[1] + " x" + args[2] + ": " + DiagnosticSnapshot);
                panel.selected = recipe.Id;
                panel.cycles = amount;
                return true;
            case "verify_owned" when args.Length == 3:
                // Inputs are searched before tools, and keys are compared case-insensitively.
                PlayerCraftItem owned = recipe?.Inputs.Find(i => string.Equals(i.Key, args[1], StringComparison.OrdinalIgnoreCase)) ?? recipe?.Tools.Find(i => string.Equals(i.Key, args[1], StringComparison.OrdinalIgnoreCase));
                return (owned != null && int.TryParse(args[2], out int wanted) && owned.Owned == wanted) ||
                    Fail(out error, "Owned " + args[1] + " mismatch (shown " + (owned?.Owned.ToString() ?? "none") + "): " + DiagnosticSnapshot);
            case "start" when args.Length == 1:
                if (!panel.CanStart(recipe)) return Fail(out error, "Start not enabled (materials/job/catalog): " + DiagnosticSnapshot);
                panel.StartSelected(recipe);
                return panel.pending == PlayerCraftAction.Start || Fail(out error, "Start request not sent: " + panel.message);
            case "cancel" when args.Length == 1:
                if (!panel.CanCancel()) return Fail(out error, "No cancellable craft job: " + DiagnosticSnapshot);
                panel.CancelJob();
                return panel.pending == PlayerCraftAction.Cancel || Fail(out error, "Cancel request not sent: " + panel.message);
            default:
                error = "Invalid crafting probe command.";
                return false;
        }

        // Sets the error text and returns false, so each check above can chain a failure with ||.
        static bool Fail(out string error, string text) { error = text; return false; }
    }

    /// <summary>
    /// Binds to the current generation and connection and registers itself as the shared instance,
    /// replacing any earlier one.
    /// </summary>
    private void Awake()
    {
        sessionGeneration = SessionGeneration;
        sessionConnection = ClientLogin.BuildingSessionGeneration;
        instance = this;
    }

    private void OnDestroy()
    {
        // A panel that has already been replaced leaves the newer instance registered.
        if (instance != this) return;
        ClosePanel();
        instance = null;
    }

    /// <summary>
    /// Refuses when there is no instance, the session is stale, the building is null or its id is
    /// empty. An incomplete building also posts a chat warning.
    /// </summary>
    public static bool Open(GoapBuildingTarget building)
    {
        if (instance == null || !instance.SessionIsCurrent || building == null || building.Id == Guid.Empty) return false;
        if (!building.Completed) { SimpleChatHandler.AddWarning(Localization.Ui("craft_reason_no_site")); return false; }
        instance.Show(building);
        return true;
    }

    public static bool OpenInventory()
    {
        if (instance == null || !instance.SessionIsCurrent) return false;
        instance.ShowInventory();
        return true;
    }

    public static void ClosePanel()
    {
        if (instance != null) instance.Hide();
    }

    /// <summary>
    /// Incrementing first makes Receive reject replies that arrive during the cleanup. Existing
    /// panels then see a stale session until Update adopts the new generation.
    /// </summary>
    public static void ResetSession()
    {
        Interlocked.Increment(ref generation);
        while (received.TryDequeue(out _)) { }
        recipeHints.Clear();
        if (instance != null) { instance.Hide(); instance.Clear(); }
        // Both layouts are released regardless of which context was open.
        ClientWindowLayout.Release(WindowId);
        ClientWindowLayout.Release(InventoryWindowId);
    }

    public static void Receive(byte[] payload, int panelGeneration, long connection)
    {
        // Replies from an older generation or another connection are dropped before any decoding.
        if (panelGeneration != SessionGeneration || !ClientLogin.TryGetBuildingIdentity(out _, out long activeConnection) || connection != activeConnection) return;
        try
        {
            PlayerCraftCatalog catalog = PlayerCraftCatalog.Decode(payload);
            // Once 16 replies are waiting, further decoded replies are discarded without notice.
            if (received.Count < 16) received.Enqueue((panelGeneration, connection, catalog));
        }
        catch (FormatException error)
        {
            Debug.LogError("[CraftingPanel] Rejected invalid crafting response: " + error.Message);
        }
    }

    private void Show(GoapBuildingTarget building)
    {
        ClientInputFocus.PrepareModalSwitch(true);
        // Cursor state is saved only on the first opening, so switching building or context while
        // open keeps the state that Hide restores.
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
        }
        // Reopening the same building keeps its catalog and selection; a different site or a
        // switch from inventory clears them.
        if (siteId != building.Id || context != PlayerCraftContext.Structure) Clear();
        open = true;
        context = PlayerCraftContext.Structure;
        target = building;
        siteId = building.Id;
        worksiteId = building.WorksiteId ?? "";
        Activate();
    }

    private void ShowInventory()
    {
        ClientInputFocus.PrepareModalSwitch(true);
        if (!open)
        {
            previousLock = Cursor.lockState;
            previousVisible = Cursor.visible;
        }
        // Switching from a building to the inventory clears the building's catalog and selection.
        if (context != PlayerCraftContext.Inventory) Clear();
        open = true;
        context = PlayerCraftContext.Inventory;
        target = null;
        // Inventory requests carry an empty site id.
        siteId = Guid.Empty;
        worksiteId = "";
        Activate();
    }

    private void Activate()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // Seeding the watched job stops WatchJob from refreshing straight away for a job phase
        // that already existed when the window opened.
        PlayerCraftStatus current = PlayerCraftPanel.Current;
        watchedJob = current?.JobId ?? Guid.Empty;
        watchedPhase = current?.Phase ?? PlayerCraftPhase.None;
        RequestList();
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Hides the window but keeps the catalog and context, so reopening the same site shows the
    /// previous data at once.
    /// </summary>
    private void Hide()
    {
        if (!open) return;
        open = false;
        target = null;
        // LayoutId follows the context, which Hide leaves unchanged, so the matching window's
        // layout is released.
        ClientWindowLayout.Release(LayoutId);
        ClientInputFocus.RestoreCursor(previousLock, previousVisible);
        ClientInputFocus.ConsumeGameplayFrame();
    }

    /// <summary>
    /// Resets the catalog, selection, pending request and messages, but not the context, site or
    /// open flag.
    /// </summary>
    private void Clear()
    {
        catalog = null; selected = ""; cycles = 1; pending = PlayerCraftAction.None;
        lastAction = PlayerCraftAction.None; lastReason = ""; answerByAction.Clear();
        message = ""; messageIsError = false; actionMessage = ""; actionMessageIsError = false; showAssetInfo = false;
    }

    private string LayoutId => context == PlayerCraftContext.Inventory ? InventoryWindowId : WindowId;
    private void RequestList() => Send(new PlayerCraftRequest
    {
        Action = PlayerCraftAction.List,
        SiteId = siteId,
        Context = context,
    });

    private void Send(PlayerCraftRequest request)
    {
        // Only one request can be outstanding; a second call while one is pending is dropped
        // without a message.
        if (pending != PlayerCraftAction.None) return;
        if (!SessionIsCurrent || GameClient.NetworkClient == null || !GameClient.NetworkClient.HasSession)
        {
            SetMessage(Localization.Ui("craft_reason_unavailable"), true);
            return;
        }
        // A start request goes through CraftRequestClient with the catalog's definition hash when
        // the catalog reports v2 support. If Submit refuses, nothing is marked pending. List and
        // cancel requests always use the CraftRequest packet.
        if (request.Action == PlayerCraftAction.Start && catalog?.CraftV2Available == true)
        {
            if (!CraftRequestClient.Submit(new CraftClientIntent
            {
                Context = request.Context,
                SiteId = request.SiteId,
                Recipe = request.Recipe,
                Cycles = request.Cycles,
                DefinitionHash = catalog.DefinitionHash,
            })) return;
        }
        else
        {
            GameClient.NetworkClient.Send(new NetworkPacket { PacketType = (int)PacketType.CraftRequest, PacketData = request.Encode() });
        }
        pending = request.Action;
        // Dropping the old answer makes verify_answer wait for this request's reply.
        answerByAction.Remove(request.Action);
        // A list refresh keeps the last start or cancel result on screen.
        if (request.Action != PlayerCraftAction.List) { actionMessage = ""; actionMessageIsError = false; }
        sentAt = Time.unscaledTime;
        SetMessage(Localization.Ui("loading"), false);
    }

    private void SetMessage(string text, bool error) { message = text; messageIsError = error; }

    private void Update()
    {
        int current = SessionGeneration;
        long connection = ClientLogin.BuildingSessionGeneration;
        // After a generation or connection change the panel hides, clears its state and the shared
        // hints, and adopts the new identity.
        if (sessionGeneration != current || sessionConnection != connection)
        {
            Hide();
            sessionGeneration = current;
            sessionConnection = connection;
            Clear(); recipeHints.Clear();
        }
        // The queue is drained every frame, even while closed. A reply is applied only if it
        // matches this panel's session and the connection is still the active one.
        while (received.TryDequeue(out var answer))
            if (answer.Generation == sessionGeneration && answer.Connection == sessionConnection && answer.Connection == ClientLogin.BuildingSessionGeneration) Apply(answer.Catalog);
        if (!open) return;
        // Because && binds tighter than ||, this closes the window when a structure window has
        // lost its target (null, or a destroyed component by Unity's equality) or when the game is
        // no longer in Play.
        if (context == PlayerCraftContext.Structure && target == null || UnitySceneManager.GameState != ForeverGameState.Play) { Hide(); return; }
        // Escape closes the panel only while none of the listed chat, console or feedback inputs
        // are open.
        if (!SimpleChatHandler.IsTyping && !ConsoleController.IsOpen && !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen && Input.GetKeyDown(KeyCode.Escape))
        { Hide(); return; }
        // After a timeout, a late reply no longer clears anything. It is still recorded and can
        // still replace the catalog.
        if (pending != PlayerCraftAction.None && Time.unscaledTime - sentAt > RequestTimeout)
        {
            pending = PlayerCraftAction.None;
            SetMessage(Localization.Ui("craft_reason_timeout"), true);
        }
        WatchJob();
    }

    private void Apply(PlayerCraftCatalog answer)
    {
        // A reply for a different action leaves the outstanding request pending; a v2 result answers a start.
        if (answer.Action == pending || answer.Action == PlayerCraftAction.Result && pending == PlayerCraftAction.Start) pending = PlayerCraftAction.None;
        // Every reply is counted and recorded as the last one, including replies for another site.
        lastAction = answer.Action; lastReason = answer.Reason; answers++;
        // Result replies are not stored per action.
        if (answer.Action == PlayerCraftAction.List || answer.Action == PlayerCraftAction.Start || answer.Action == PlayerCraftAction.Cancel) answerByAction[answer.Action] = answer.Reason ?? "";
        // Cancel requests are sent without a site id, so only Cancel replies skip this check. A
        // reply for another site or context is otherwise ignored. If the window is open with no
        // catalog and nothing pending, the list is requested again for the current site.
        if (answer.Action != PlayerCraftAction.Cancel && (answer.SiteId != siteId || answer.Context != context))
        {
            if (open && catalog == null && pending == PlayerCraftAction.None) RequestList();
            return;
        }
        if (answer.Action == PlayerCraftAction.List)
        {
            // A refresh can observe an already-empty material window after a
            // materially complete cycle. Preserve the player's work order.
            if (answer.Recipes.Count > 0 || answer.Succeeded) catalog = answer;
            if (!string.IsNullOrEmpty(answer.WorksiteId))
            {
                worksiteId = answer.WorksiteId;
                if (answer.Reason == "no_recipes") recipeHints[answer.WorksiteId] = false;
                else if (answer.Recipes.Count > 0 && recipeHints.Count < 256) recipeHints[answer.WorksiteId] = true;
            }
            // A no_recipes reply replaces the catalog even though it failed, so the list shows its
            // empty message.
            if (answer.Reason == "no_recipes") catalog = answer;
            // The selection is kept if the new catalog still has it; otherwise it falls back to
            // the first recipe, or to empty when there are none.
            if (catalog != null && catalog.Recipes.FindIndex(r => r.Id == selected) < 0)
                selected = catalog.Recipes.Count > 0 ? catalog.Recipes[0].Id : "";
            if (answer.Succeeded)
                SetMessage(answer.InventoryKnown ? "" : Localization.Ui("craft_inventory_unknown"), !answer.InventoryKnown);
            else
                SetMessage(Reason(answer.Reason), true);
        }
        else
        {
            SetMessage("", false);
            // A successful Cancel shows the cancelled text; a successful Start or Result shows the
            // started text.
            actionMessage = answer.Succeeded ? Localization.Ui(answer.Action == PlayerCraftAction.Cancel ? "craft_cancelled" : "craft_started") : Reason(answer.Reason);
            actionMessageIsError = !answer.Succeeded;
        }
    }

    /// <summary>
    /// Builds the localization key craft_reason_&lt;code&gt;, with one code mapped onto
    /// authority_unavailable.
    /// </summary>
    private static string Reason(string reason) => Localization.Ui("craft_reason_" + (reason == "production_provenance_required" ? "authority_unavailable" : reason));

    /// <summary>
    /// Refetches the catalog when a finished job (inactive, with a phase other than None) shows a
    /// new job id or phase.
    /// </summary>
    private void WatchJob()
    {
        PlayerCraftStatus current = PlayerCraftPanel.Current;
        if (current == null) return;
        if (!current.Active && current.Phase != PlayerCraftPhase.None && (current.JobId != watchedJob || watchedPhase != current.Phase))
        {
            // Returning before the watched values update means the change is seen again next
            // frame, so the refresh happens once the pending request settles.
            if (pending != PlayerCraftAction.None) return;
            RequestList();
        }
        watchedJob = current.JobId; watchedPhase = current.Phase;
    }

    private void OnGUI()
    {
        // The paint record is started every frame, even before the early return for a closed
        // window.
        AssetPreviewResolver.BeginItemPaint(WindowId);
        if (!open || !SessionIsCurrent || UnitySceneManager.GameState != ForeverGameState.Play) return;
        // The style is built once, on the first drawn frame, from the current label skin.
        if (rich == null) rich = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true };
        bool inventory = context == PlayerCraftContext.Inventory;
        // Each context has its own default rectangle and a minimum size of 460×300.
        Rect rectangle = inventory
            ? ClientWindowLayout.Apply(InventoryWindowId, new Rect(790, 100, 640, 460), new Vector2(460, 300))
            : ClientWindowLayout.Apply(WindowId, new Rect(60, 110, 680, 430), new Vector2(460, 300));
        UiTheme.DrawPanel(rectangle, UiTheme.PanelBackground, true);
        GUI.Label(new Rect(rectangle.x + 8, rectangle.y + 1, rectangle.width - 44, 22),
            inventory ? Localization.Ui("craft_window_inventory") : Localization.Ui("craft_window") + " – " + Localization.Building(worksiteId));
        // Returning before BeginArea keeps the layout groups balanced.
        if (GUI.Button(new Rect(rectangle.xMax - 28, rectangle.y + 1, 26, 21), "X")) { Hide(); return; }
        GUILayout.BeginArea(new Rect(rectangle.x + 8, rectangle.y + 28, rectangle.width - 16, rectangle.height - 56));
        // The refresh button is disabled while any request is pending.
        GUI.enabled = pending == PlayerCraftAction.None;
        if (GUILayout.Button(Localization.Ui("craft_refresh"))) RequestList();
        GUI.enabled = true;
        GUILayout.BeginHorizontal();
        // The list column takes 36% of the window width, for example about 245 pixels of a
        // 680-pixel window.
        DrawList(rectangle.width * 0.36f);
        DrawDetail();
        GUILayout.EndHorizontal();
        DrawJob();
        if (!string.IsNullOrEmpty(actionMessage)) GUILayout.Label(Colored(actionMessage, actionMessageIsError ? UiTheme.Error : UiTheme.NeonGreen), rich);
        if (!string.IsNullOrEmpty(message)) GUILayout.Label(Colored(message, messageIsError ? UiTheme.Error : UiTheme.NeonGreen), rich);
        GUILayout.EndArea();
        ClientWindowLayout.DrawGrip(rectangle);
    }

    private void DrawList(float width)
    {
        listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Width(width));
        if (catalog == null || catalog.Recipes.Count == 0)
            GUILayout.Label(catalog == null ? Localization.Ui("loading") : Localization.Ui("craft_no_recipes"), rich);
        else foreach (PlayerCraftRecipeView recipe in catalog.Recipes)
        {
            Color saved = GUI.contentColor;
            // Warning colour means the inventory is unknown; green means the inputs for one cycle
            // are present; error colour means they are missing.
            GUI.contentColor = !catalog.InventoryKnown ? UiTheme.Warning : recipe.HasAll(1) ? UiTheme.NeonGreen : UiTheme.Error;
            string text = (recipe.Id == selected ? "> " : "") + Localization.Item(recipe.Id);
            // The icon comes from the first output. Clicking a recipe selects it and resets the
            // amount to 1.
            if (AssetPreviewResolver.Button(AssetPreviewResolver.Item(recipe.Outputs[0].Key, text), recipe.Outputs[0].Key)) { selected = recipe.Id; cycles = 1; showAssetInfo = false; }
            GUI.contentColor = saved;
        }
        GUILayout.EndScrollView();
    }

    private void DrawDetail()
    {
        detailScroll = GUILayout.BeginScrollView(detailScroll);
        PlayerCraftRecipeView recipe = catalog?.Recipes.Find(r => r.Id == selected);
        // The scroll view must be ended before returning, or the GUILayout calls become
        // unbalanced.
        if (recipe == null) { GUILayout.EndScrollView(); return; }
        GUILayout.Label("<b>" + UiTheme.Escape(Localization.Item(recipe.Id)) + "</b>", rich);
        GUILayout.Label(Localization.Ui("craft_produces") + ": " + Describe(recipe.Outputs, cycles), rich);
        foreach (PlayerCraftItem output in recipe.Outputs)
            ItemRow(output.Key, UiTheme.Escape(FormattableString.Invariant($"{(long)output.Amount * cycles}× {Localization.Item(output.Key)}")));
        // The duration is per-cycle seconds times cycles, shown as whole seconds; for example 12 s
        // × 3 shows 36 s.
        GUILayout.Label(FormattableString.Invariant($"{Localization.Ui("craft_duration")}: {recipe.SecondsPerCycle * cycles:0} s"), rich);
        GUILayout.Label(Localization.Ui("materials") + " (" + Localization.Ui("craft_owned_needed") + ")", rich);
        foreach (PlayerCraftItem input in recipe.Inputs) ItemRow(input.Key, Line(recipe, input, false));
        if (recipe.Tools.Count > 0)
        {
            GUILayout.Label(Localization.Ui("craft_tools"), rich);
            foreach (PlayerCraftItem tool in recipe.Tools) ItemRow(tool.Key, Line(recipe, tool, true));
        }
        showAssetInfo = GUILayout.Toggle(showAssetInfo, Localization.Ui("designer_model_info"), GUI.skin.button);
        if (showAssetInfo) GUILayout.TextArea(AssetPreviewResolver.ItemDetails(recipe.Outputs[0].Key), GUILayout.Height(110));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.Ui("craft_amount") + ": " + cycles, GUILayout.Width(110));
        // Disabling the buttons keeps the amount between 1 and 10.
        GUI.enabled = cycles > 1;
        if (GUILayout.Button("-", GUILayout.Width(28))) cycles--;
        GUI.enabled = cycles < 10;
        if (GUILayout.Button("+", GUILayout.Width(28))) cycles++;
        GUI.enabled = true;
        GUILayout.EndHorizontal();
        bool jobActive = PlayerCraftPanel.Current?.Active == true;
        GUI.enabled = CanStart(recipe);
        if (GUILayout.Button(Localization.Ui("craft_start"))) StartSelected(recipe);
        GUI.enabled = true;
        // The busy notice takes priority over the missing-materials notice.
        if (jobActive) GUILayout.Label(Colored(Localization.Ui("craft_busy"), UiTheme.Warning), rich);
        else if (catalog.InventoryKnown && !recipe.HasAll(cycles)) GUILayout.Label(Colored(Localization.Ui("craft_missing"), UiTheme.Error), rich);
        GUILayout.EndScrollView();
    }

    private void DrawJob()
    {
        PlayerCraftStatus job = PlayerCraftPanel.Current;
        if (job == null || job.Phase == PlayerCraftPhase.None) return;
        GUILayout.BeginHorizontal();
        // The phase name is lowercased into a key, for example Completing becomes
        // craft_completing.
        string phase = Localization.Ui("craft_" + job.Phase.ToString().ToLowerInvariant());
        GUILayout.Label(FormattableString.Invariant($"{Localization.Item(job.Recipe)} ×{job.Cycles}: {phase} ({job.Progress:P0})"), rich);
        GUI.enabled = CanCancel();
        // The button appears only for active jobs and is disabled when CanCancel fails, as in the
        // Completing phase.
        if (job.Active && GUILayout.Button(Localization.Ui("craft_cancel"), GUILayout.Width(120))) CancelJob();
        GUI.enabled = true;
        GUILayout.EndHorizontal();
    }

    private void ItemRow(string itemKey, string richText)
    {
        GUIContent icon = AssetPreviewResolver.Item(itemKey, "");
        Rect rectangle = GUILayoutUtility.GetRect(GUIContent.none, rich, GUILayout.Height(28), GUILayout.ExpandWidth(true));
        // The icon takes a 26-pixel square and the text shifts 30 pixels right. Each drawn icon is
        // recorded under WindowId for verify_icon.
        if (icon.image != null) { GUI.DrawTexture(new Rect(rectangle.x, rectangle.y + 1, 26, 26), icon.image, ScaleMode.ScaleToFit, true); AssetPreviewResolver.RecordItemPaint(WindowId, itemKey, icon); rectangle.xMin += 30; }
        GUI.Label(rectangle, new GUIContent(richText, icon.tooltip), rich);
    }

    /// <summary>
    /// Start needs a recipe, no pending request, no active job, a catalog whose inventory is known,
    /// and every item for the chosen number of cycles.
    /// </summary>
    private bool CanStart(PlayerCraftRecipeView recipe) =>
        recipe != null && pending == PlayerCraftAction.None && PlayerCraftPanel.Current?.Active != true &&
        catalog != null && catalog.InventoryKnown && recipe.HasAll(cycles);

    private void StartSelected(PlayerCraftRecipeView recipe) => Send(new PlayerCraftRequest
    {
        Action = PlayerCraftAction.Start,
        SiteId = siteId,
        Recipe = recipe.Id,
        Cycles = cycles,
        Context = context,
    });

    private bool CanCancel()
    {
        PlayerCraftStatus job = PlayerCraftPanel.Current;
        // Nothing can be cancelled while a request is pending or once the active job is
        // completing.
        return pending == PlayerCraftAction.None && job != null && job.Active && job.Phase != PlayerCraftPhase.Completing;
    }

    private void CancelJob() => Send(new PlayerCraftRequest
    {
        Action = PlayerCraftAction.Cancel,
        Context = context,
    });

    private string Line(PlayerCraftRecipeView recipe, PlayerCraftItem item, bool tool)
    {
        // A tool needs one unit regardless of cycles, while an input scales with cycles: for
        // example 3 per cycle × 4 cycles needs 12.
        long required = tool ? 1 : (long)item.Amount * cycles;
        // A negative owned count means unknown; it shows as "?" in the warning colour.
        string owned = item.Owned < 0 ? "?" : item.Owned.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Color color = item.Owned < 0 ? UiTheme.Warning : recipe.IsMissing(item, tool, cycles) ? UiTheme.Error : UiTheme.NeonGreen;
        return Colored(FormattableString.Invariant($"{Localization.Item(item.Key)}: {owned}/{required}"), color);
    }

    /// <summary>
    /// Joins each output as an amount for the given cycles and its item name, separated by commas.
    /// </summary>
    private static string Describe(List<PlayerCraftItem> items, int cycles)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var item in items)
        {
            if (builder.Length > 0) builder.Append(", ");
            builder.Append(UiTheme.Escape(FormattableString.Invariant($"{(long)item.Amount * cycles}× {Localization.Item(item.Key)}")));
        }
        return builder.ToString();
    }

    /// <summary>
    /// The text passes through UiTheme.Escape before it is wrapped in a color tag, with the colour
    /// as hex.
    /// </summary>
    private static string Colored(string text, Color color) => "<color=" + UiTheme.Hex(color) + ">" + UiTheme.Escape(text) + "</color>";
}
