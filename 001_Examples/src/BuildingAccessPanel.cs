/*
 * Runs a modal IMGUI panel that shows one page at a time of a building's builder or worker access
 * list and lets the player grant or revoke access. Open snapshots the building and the login
 * identity and queues a page query. Receive may run off the main thread: it only bounds, copies
 * and tags packets into a concurrent queue. Process runs on the main thread each frame. It closes
 * the panel when anything it snapshotted has changed, applies the reply that matches the pending
 * query, and sends or times out that query. Draw renders the page and turns a clicked button into
 * a change request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using forever.RuntimeSupport;
using UnityEngine;

public static class BuildingAccessPanel
{
    private const int MaxQueuedPages = 16;
    private const int MaxCandidates = 24;
    private const float CandidateRadius = 20f;
    private const float QueryInterval = 0.3f;
    private const float QueryTimeout = 8f;
    /// <summary>
    /// Filled by Receive and drained only by Process, ClearIncoming and ResetSession; queued tracks
    /// its length so the cap can be checked without counting.
    /// </summary>
    private readonly static ConcurrentQueue<Incoming> incoming = new ConcurrentQueue<Incoming>();
    private readonly static BuildingAccessListedPrincipals listed = new BuildingAccessListedPrincipals();
    private sealed class Incoming
    {
        public byte[] Payload; public string Scope; public long Generation;
    }
    private struct Candidate
    {
        public Guid Id; public string Name; public float Distance;
    }

    /// <summary>
    /// queued is the number of items in incoming; invalid is a flag set by Receive and reported
    /// once by Process.
    /// </summary>
    private static int queued, invalid;
    private static bool open, sent;
    private static TargetingOverlay.Focus target;
    private static Guid building, site;
    private static string scope;
    /// <summary>
    /// scope and generation are snapshotted from the identity at Open, so packets or identities
    /// from another login are rejected.
    /// </summary>
    private static long generation;
    private static BuildingAccessList list;
    /// <summary>
    /// pending is the query still awaiting a reply, or null once answered, failed or timed out;
    /// current is the most recent query and supplies After for First and Refresh.
    /// </summary>
    private static BuildingAccessQuery pending, current;
    private static BuildingAccessPage page;
    private static string error;
    /// <summary>
    /// nextSend throttles sends; sentAt starts the reply timeout.
    /// </summary>
    private static float nextSend, sentAt;
    private static Vector2 scroll;
    public static bool IsOpen { get { return open; } }

    public static void Open(TargetingOverlay.Focus focus)
    {
        // Refuses to open, with a warning, unless rights are active, both building ids are set and
        // the focus is within reach.
        if (!GoapClientView.BuildingRightsActive || focus.Building == null ||
            focus.Building.Id == Guid.Empty || focus.Building.BuildingId == Guid.Empty ||
            !ObjectInteractionMenu.InReach(focus))
        { SimpleChatHandler.AddWarning(Localization.Ui("interaction_unavailable")); return; }
        BuildingRequestIdentity id; long gen;
        if (!BuildingRequestClient.TryCurrentIdentity(out id, out gen))
        { SimpleChatHandler.AddError(Localization.Ui("building_request_character_required")); return; }
        ClientInputFocus.PrepareModalSwitch(true);
        target = focus; building = focus.Building.BuildingId; site = focus.Building.Id;
        scope = id.Scope; generation = gen; list = BuildingAccessList.Builders;
        // nextSend of zero lets the first query go out on the next Process call.
        scroll = Vector2.zero; nextSend = 0f; open = true;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // Every open starts on the first page of the builders list.
        Query(list, Guid.Empty);
    }

    /// <summary>The receive callback copies only a bounded packet and identity. UI state is mutated on main.</summary>
    public static void Receive(byte[] payload)
    {
        BuildingRequestIdentity id; long gen;
        // Without a building identity the packet is dropped silently and no invalid flag is set.
        if (!ClientLogin.TryGetBuildingIdentity(out id, out gen)) return;
        // Payloads shorter than 69 or longer than 4197 bytes are rejected and flagged.
        if (payload == null || payload.Length < 69 || payload.Length > 4197)
        { Interlocked.Exchange(ref invalid, 1); return; }
        // Increments first to reserve a slot atomically. When that pushes the count past 16 it
        // undoes the increment, so queued keeps matching the queue length.
        if (Interlocked.Increment(ref queued) > MaxQueuedPages)
        { Interlocked.Decrement(ref queued); Interlocked.Exchange(ref invalid, 1); return; }
        // The copy keeps later changes to the caller's buffer out of the queued payload.
        incoming.Enqueue(new Incoming { Payload = (byte[])payload.Clone(), Scope = id.Scope, Generation = gen });
    }

    public static void Process()
    {
        if (!open) { ClearIncoming(); return; }
        BuildingRequestIdentity id; long gen;
        // Any change to rights, identity, generation, the targeted building or reach closes the
        // panel and discards queued pages.
        if (!GoapClientView.BuildingRightsActive ||
            !BuildingRequestClient.TryCurrentIdentity(out id, out gen) || id.Scope != scope ||
            gen != generation || target.Building == null || target.Building.Id != site ||
            target.Building.BuildingId != building || !ObjectInteractionMenu.InReach(target))
        { ClosePanel(); ClearIncoming(); return; }
        if (Input.GetKeyDown(KeyCode.Escape)) { ClosePanel(); ClearIncoming(); return; }
        // Exchange clears the flag while reading it, so many rejected packets produce one warning
        // per frame.
        if (Interlocked.Exchange(ref invalid, 0) != 0)
            SimpleChatHandler.AddWarning(Localization.Ui("building_access_bad_page"));
        Incoming item;
        while (incoming.TryDequeue(out item))
        {
            // Decrements before any filtering, so skipped items also free their queue slot.
            Interlocked.Decrement(ref queued);
            if (item.Scope != scope || item.Generation != generation || pending == null) continue;
            BuildingAccessPage decoded;
            try { decoded = BuildingAccessPage.Decode(item.Payload); }
            catch (FormatException) { SimpleChatHandler.AddWarning(Localization.Ui("building_access_bad_page")); continue; }
            BuildingAccessQuery q = decoded.Query;
            // A page is accepted only when every field of its echoed query equals pending. A reply
            // to a query replaced by a tab or page click is therefore ignored.
            if (q.Id != pending.Id || q.Building != pending.Building || q.Site != pending.Site ||
                q.List != pending.List || q.After != pending.After || q.Version != pending.Version)
                continue;
            page = decoded; listed.Observe(decoded); current = pending; pending = null; sent = false;
        }
        if (pending == null) return;
        // Query resets sent but not nextSend, so a new query made 0.1s after a send waits until
        // 0.3s have passed since it.
        if (!sent && Time.realtimeSinceStartup >= nextSend)
        {
            // error holds a localization key that Draw shows while no page is loaded.
            if (!GameClient.RequestBuildingAccessPage(pending))
            { error = "building_access_request_failed"; pending = null; return; }
            sent = true; sentAt = Time.realtimeSinceStartup; nextSend = sentAt + QueryInterval;
        }
        // After 8 seconds without a matching reply the query is dropped. The Refresh button then
        // reappears.
        if (sent && Time.realtimeSinceStartup - sentAt >= QueryTimeout)
        { pending = null; sent = false; error = "building_access_request_failed"; }
    }

    private static void Query(BuildingAccessList selected, Guid after)
    {
        list = selected;
        // The fresh random id lets Process match replies to this query alone. After is the last
        // principal of the previous page, or empty for the first page.
        current = new BuildingAccessQuery(Guid.NewGuid(), building, site, list, after, (byte)2);
        // Clearing page makes Draw show the loading text until the reply arrives.
        pending = current; page = null; error = null; sent = false; scroll = Vector2.zero;
    }

    /// <summary>Draws the open modal and returns true while it consumes all IMGUI input.</summary>
    public static bool Draw()
    {
        if (!open) return false;
        float width = Mathf.Min(620f, Screen.width - 20f), height = Mathf.Min(650f, Screen.height - 20f);
        Rect rect = new Rect((Screen.width - width) * .5f, (Screen.height - height) * .5f, width, height);
        GUI.Box(rect, Localization.Ui("building_access_title"));
        GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 30f, rect.width - 24f, rect.height - 40f));
        GUIStyle wrap = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false };
        GUILayout.Label(target.Building != null ? target.Building.Describe() : Localization.Ui("unknown"), wrap);
        BuildingClientAction? action = null; Guid actionPrincipal = Guid.Empty, grant = Guid.Empty;
        if (page == null) GUILayout.Label(Localization.Ui(error ?? "building_access_loading"), wrap);
        else if (page.Status != BuildingAccessStatus.Ok)
            GUILayout.Label(Localization.Ui(page.Status == BuildingAccessStatus.NotOwner ? "building_access_public" :
                page.Status == BuildingAccessStatus.TooManyRequests ? "building_access_rate_limited" : "building_access_unavailable"), wrap);
        else
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.Ui("building_access_builders"))) Query(BuildingAccessList.Builders, Guid.Empty);
            if (GUILayout.Button(Localization.Ui("building_access_workers"))) Query(BuildingAccessList.Workers, Guid.Empty);
            GUILayout.EndHorizontal();
            // Rechecked because the tab buttons above call Query, which sets page to null within
            // this same Draw call.
            if (page != null)
            {
                // The local copy keeps the rest of this frame drawing from one page even if a
                // button below calls Query.
                BuildingAccessPage displayed = page;
                GUILayout.Label(Localization.Ui(list == BuildingAccessList.Builders ? "building_access_builders_help" : "building_access_workers_help"), wrap);
                scroll = GUILayout.BeginScrollView(scroll);
                GUILayout.Label(Localization.Ui("building_access_existing"), wrap);
                if (displayed.Entries.Count == 0) GUILayout.Label(Localization.Ui("building_access_empty"), wrap);
                foreach (BuildingAccessEntry entry in displayed.Entries)
                    if (GUILayout.Button(Localization.Ui("building_access_revoke") + ": " + Label(entry.Principal, entry.Name, list)))
                    { action = list == BuildingAccessList.Builders ? BuildingClientAction.RevokeBuildingAccess : BuildingClientAction.RevokeExtensionAccess; actionPrincipal = entry.Principal; grant = entry.Grant; }
                GUILayout.Label(Localization.Ui("building_access_nearby"), wrap);
                List<Candidate> nearby = Nearby(list);
                // Candidates already on this page, or already recorded by listed, are not offered
                // again.
                nearby.RemoveAll(candidate => displayed.Lists(candidate.Id) || listed.Contains(candidate.Id));
                if (nearby.Count == 0) GUILayout.Label(Localization.Ui("building_access_no_nearby"), wrap);
                foreach (Candidate candidate in nearby)
                {
                    string key = list == BuildingAccessList.Builders ? "building_access_invite" : "building_access_order";
                    if (GUILayout.Button(Localization.Ui(key) + ": " + Label(candidate.Id, candidate.Name, list)))
                    { action = list == BuildingAccessList.Builders ? BuildingClientAction.GrantBuildingAccess : BuildingClientAction.GrantExtensionAccess; actionPrincipal = candidate.Id; }
                }
                GUILayout.EndScrollView();
                GUILayout.BeginHorizontal();
                if (current.After != Guid.Empty && GUILayout.Button(Localization.Ui("building_access_first"))) Query(list, Guid.Empty);
                // Paging continues from the last principal shown on this page.
                if (displayed.HasMore && GUILayout.Button(Localization.Ui("building_access_next"))) Query(list, displayed.Entries[displayed.Entries.Count - 1].Principal);
                GUILayout.EndHorizontal();
            }
        }
        if (pending == null && GUILayout.Button(Localization.Ui("building_access_refresh"))) Query(list, current != null ? current.After : Guid.Empty);
        if (GUILayout.Button(Localization.Ui("close"))) ClosePanel();
        GUILayout.EndArea();
        // Runs after EndArea so the layout closes first. The open check skips the request when
        // Close was clicked in the same frame. Only worker actions pass the site id; builder
        // actions pass an empty one. The panel closes only when the request call returns true.
        if (open && action.HasValue && page != null && page.Status == BuildingAccessStatus.Ok &&
            GameClient.RequestBuildingAccessChange(action.Value, building,
                action.Value == BuildingClientAction.GrantExtensionAccess || action.Value == BuildingClientAction.RevokeExtensionAccess ? site : Guid.Empty,
                actionPrincipal, grant))
            ClosePanel();
        return true;
    }
    private static List<Candidate> Nearby(BuildingAccessList selected)
    {
        List<Candidate> result = new List<Candidate>();
        if (ClickToBuild.Active == null || ClickToBuild.Active.Character == null) return result;
        Vector3 origin = ClickToBuild.Active.Character.position;
        // Builders are chosen from remote players and workers from NPCs.
        IEnumerable<NetEntityUpdateHandler.RemoteEntity> entities = selected == BuildingAccessList.Builders
            ? NetEntityUpdateHandler.RemotePlayers() : NetEntityUpdateHandler.Npcs();
        // If the local id does not parse it stays empty, which the loop already excludes.
        Guid localCharacter; Guid.TryParse(NetEntityUpdateHandler.LocalCharacterId, out localCharacter);
        foreach (NetEntityUpdateHandler.RemoteEntity entity in entities)
        {
            Guid id;
            if (!Guid.TryParse(entity.Id, out id) || id == Guid.Empty || id == localCharacter) continue;
            // Squared distance is compared against 400, the squared 20 unit radius.
            float distance = (entity.Position - origin).sqrMagnitude;
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance > CandidateRadius * CandidateRadius) continue;
            if (result.Exists(item => item.Id == id)) continue;
            Candidate candidate = new Candidate { Id = id, Name = BuildingAccessPage.SafeName(entity.Name), Distance = distance };
            // Insertion keeps the list sorted by Compare. Example: with 24 entries and a newcomer
            // nearer than the third, it goes in at index 2 and the 25th is dropped. A newcomer
            // that would land at index 24 is skipped.
            int insert = 0;
            while (insert < result.Count && Compare(result[insert], candidate) < 0) insert++;
            if (insert >= MaxCandidates) continue;
            result.Insert(insert, candidate);
            if (result.Count > MaxCandidates) result.RemoveAt(MaxCandidates);
        }
        return result;
    }
    private static int Compare(Candidate left, Candidate right)
    {
        int byDistance = left.Distance.CompareTo(right.Distance);
        // Equal distances fall back to the id, so the order stays fixed from frame to frame.
        return byDistance != 0 ? byDistance : left.Id.CompareTo(right.Id);
    }
    private static string Label(Guid id, string name, BuildingAccessList selected)
    {
        // An empty name is filled by a lookup on the matching player or NPC table; a failed lookup
        // leaves it empty.
        if (String.IsNullOrEmpty(name))
            name = (selected == BuildingAccessList.Builders
                ? NetEntityUpdateHandler.TryGetPlayerName(id.ToString("D"), out name)
                : NetEntityUpdateHandler.TryGetNpcName(id.ToString("D"), out name))
                ? BuildingAccessPage.SafeName(name) : "";
        if (String.IsNullOrEmpty(name)) name = Localization.Ui("unknown");
        // The id is always appended, so two entries with the same name still differ.
        return name + " · " + id.ToString("D");
    }
    public static void ClosePanel()
    {
        // Returns at once when already closed, so repeated calls do nothing.
        if (!open) return;
        open = false; target = default(TargetingOverlay.Focus); page = null; listed.Clear();
        // Clearing scope and generation also stops any still-queued packets from matching.
        pending = null; current = null; scope = null; generation = 0;
        ClientInputFocus.ConsumeGameplayFrame(); ClientInputFocus.RestoreCursor(CursorLockMode.Locked, false);
    }
    public static void ResetSession()
    {
        // Unlike ClosePanel, also drains the queue and clears the invalid flag, even when the
        // panel is already closed.
        ClosePanel(); ClearIncoming(); Interlocked.Exchange(ref invalid, 0);
    }
    private static void ClearIncoming()
    {
        // Decrements once per removed item so queued stays equal to the queue length.
        Incoming ignored;
        while (incoming.TryDequeue(out ignored)) Interlocked.Decrement(ref queued);
    }
}
