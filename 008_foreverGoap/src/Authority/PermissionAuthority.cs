/*
 * Keeps the server's permission table as one snapshot reference that readers query without locking
 * and that writers replace whole. The factory methods choose where it comes from; only the
 * Business Central one starts a background loop, which reloads from the store every 60 seconds,
 * retries 15 seconds after a failure and reloads early when RefreshNow is called. The loop and
 * ChangeGroupAsync take turns on the store through one gate, and each puts the override names back
 * with full rights on every snapshot it installs. Dispose cancels the loop, which then disposes
 * the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace forever.Goap.Authority
{
    /// <summary>The server's current permission table, from a local admin list, a fixed snapshot or
    /// Business Central (reloaded periodically, with optional admin overrides on top).</summary>
    public sealed class PermissionAuthority : IDisposable
    {
        /// <summary>
        /// Wait after a successful load; RetryInterval replaces it for the wait after a failed one.
        /// </summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(15);

        readonly Action<string> info;
        readonly Action<string> warn;
        readonly string[] overrides;
        /// <summary>
        /// Swapped whole, never changed in place, so a reader sees either the previous table or the
        /// new one.
        /// </summary>
        volatile PermissionSnapshot snapshot;
        volatile string source;
        /// <summary>
        /// Both counters change only through Interlocked and are read through Volatile.Read.
        /// </summary>
        int loads;
        int failures;
        BusinessCentralPermissionStore store;
        /// <summary>
        /// Maximum count 1, so several RefreshNow calls made before the loop wakes cause a single
        /// early reload.
        /// </summary>
        readonly SemaphoreSlim wake = new SemaphoreSlim(0, 1);
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Because loads and group changes hold this gate in turn, a load either finishes before a
        /// change, which is then applied to its result, or starts after the store already holds the
        /// change.
        /// </summary>
        readonly SemaphoreSlim storeGate = new SemaphoreSlim(1, 1);

        PermissionAuthority(PermissionSnapshot initial, string source, string[] overrides, Action<string> info, Action<string> warn)
        {
            snapshot = initial;
            this.source = source;
            this.overrides = overrides;
            this.info = info;
            this.warn = warn;
        }

        public static PermissionAuthority Local(IEnumerable<string> admins, Action<string> info, Action<string> warn)
            => new PermissionAuthority(PermissionSnapshot.ForAdmins(admins), "local", Array.Empty<string>(), info, warn);

        /// <summary>Starts empty (plus overrides) and loads from the store in the background.</summary>
        public static PermissionAuthority BusinessCentral(BusinessCentralPermissionStore store, IEnumerable<string> overrides,
            Action<string> info, Action<string> warn)
        {
            // Blank names are dropped; when none remain, no overrides are applied and no warning
            // is logged.
            var names = overrides.Where(n => !string.IsNullOrWhiteSpace(n)).ToArray();
            var authority = new PermissionAuthority(
                names.Length != 0 ? PermissionSnapshot.Empty.WithFullRights(names) : PermissionSnapshot.Empty,
                "bc-pending", names, info, warn);
            if (names.Length != 0)
                warn("[Permissions] admin override on top of Business Central: full rights for " + string.Join(", ", names) + ".");
            authority.store = store;
            var token = authority.cts.Token;
            // Runs on the instance's own token, so Dispose ends the loop.
            Task.Run(() => authority.RefreshLoop(store, token), token);
            return authority;
        }

        public static PermissionAuthority Fixed(PermissionSnapshot snapshot, Action<string> info, Action<string> warn)
            => new PermissionAuthority(snapshot ?? throw new ArgumentNullException(nameof(snapshot)), "fixed", Array.Empty<string>(), info, warn);

        public static PermissionAuthority Unavailable(Action<string> info, Action<string> warn)
            => new PermissionAuthority(PermissionSnapshot.Empty, "unavailable", Array.Empty<string>(), info, warn);

        public string Source => source;
        public int Loads => Volatile.Read(ref loads);
        public int Failures => Volatile.Read(ref failures);
        /// <summary>
        /// Counts "bc-pending" as well, so group changes are accepted before the first load has
        /// succeeded.
        /// </summary>
        public bool IsBusinessCentral => source == "bc" || source == "bc-pending";
        public PermissionSnapshot Snapshot => snapshot;

        /// <summary>
        /// A null or empty account has no permissions, whatever the snapshot holds.
        /// </summary>
        public bool Has(string account, string permission) => !string.IsNullOrEmpty(account) && snapshot.Has(account, permission);

        public IReadOnlyCollection<string> PermissionsOf(string account)
            => !string.IsNullOrEmpty(account) ? snapshot.PermissionsOf(account) : Array.Empty<string>();

        public string GroupOf(string account) => string.IsNullOrEmpty(account) ? null : snapshot.GroupOf(account);

        /// <summary>The account's permissions, lowercased and sorted, one per line.</summary>
        public string Text(string account) => string.Join("\n",
            PermissionsOf(account).Select(p => p.ToLowerInvariant()).OrderBy(p => p, StringComparer.Ordinal));

        /// <summary>Wakes the refresh loop for an immediate reload.</summary>
        public void RefreshNow()
        {
            try
            {
                // The count check and the caught SemaphoreFullException together make a second
                // call before the loop wakes do nothing.
                if (wake.CurrentCount == 0) wake.Release();
            }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>Assigns a player to a group (or removes the assignment when group is null) and
        /// applies it to the live snapshot. Returns a reason code.</summary>
        public async Task<string> ChangeGroupAsync(string actor, string player, string group, CancellationToken ct)
        {
            // Either the caller's token or Dispose can cancel the wait for the gate and the store
            // calls.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token))
            {
                await storeGate.WaitAsync(linked.Token).ConfigureAwait(false);
                try
                {
                    // An actor without "admin.groups" gets the same code as for an unknown
                    // command.
                    if (!Has(actor, "admin.groups")) return "command_unknown";
                    if (!IsBusinessCentral || store == null) return "group_bc_required";
                    if (!BusinessCentralPermissionStore.IsValidPlayerName(player)) return "group_player_invalid";
                    if (player.Equals(actor, StringComparison.OrdinalIgnoreCase)) return "group_self_change_forbidden";
                    // The snapshot supplies the group's canonical name; an unknown group, or the
                    // OVERRIDE group, is refused before the store is touched.
                    var canonical = group == null ? null : snapshot.FindGroup(group);
                    if (group != null && (canonical == null || canonical.Equals("OVERRIDE", StringComparison.OrdinalIgnoreCase)))
                        return "group_unknown";
                    var changed = true;
                    // AssignAsync reports nothing, so an assignment always counts as a change;
                    // RemoveAsync reports whether there was an assignment to remove.
                    if (canonical != null) await store.AssignAsync(player, canonical, linked.Token).ConfigureAwait(false);
                    else changed = await store.RemoveAsync(player, linked.Token).ConfigureAwait(false);
                    // The live snapshot changes only after the store call returns; if it throws,
                    // the snapshot stays as it was and the exception reaches the caller after the
                    // gate is released.
                    var updated = snapshot.WithAssignment(player, canonical);
                    snapshot = overrides.Length != 0 ? updated.WithFullRights(overrides) : updated;
                    // For example, removing a player who had no group returns
                    // "group_assignment_absent".
                    return canonical != null ? "group_assigned" : changed ? "group_removed" : "group_assignment_absent";
                }
                finally
                {
                    storeGate.Release();
                }
            }
        }

        public void Dispose()
        {
            cts.Cancel();
            cts.Dispose();
        }

        async Task RefreshLoop(BusinessCentralPermissionStore store, CancellationToken token)
        {
            // The store is disposed as soon as the loop returns.
            using (store)
            {
                var failing = false;
                while (!token.IsCancellationRequested)
                {
                    var wait = RefreshInterval;
                    try
                    {
                        await storeGate.WaitAsync(token).ConfigureAwait(false);
                        try
                        {
                            var loaded = await store.LoadAsync(token).ConfigureAwait(false);
                            snapshot = overrides.Length != 0 ? loaded.WithFullRights(overrides) : loaded;
                            Interlocked.Increment(ref loads);
                            // Uses the non-short-circuit operator; this logs the first load and
                            // the first load after failures, and stays silent on routine reloads.
                            if (source != "bc" | failing)
                                info("[Permissions] Loaded from Business Central (default group " + (loaded.DefaultGroup ?? "-") + ").");
                            source = "bc";
                            failing = false;
                        }
                        finally
                        {
                            storeGate.Release();
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        // Only cancellation of the loop's own token ends it here; any other
                        // exception is handled by the next catch.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref failures);
                        wait = RetryInterval;
                        // Warns once for each run of failures; while it lasts, the previous
                        // snapshot stays in place, so rights already loaded are kept.
                        if (!failing)
                        {
                            var root = ex.GetBaseException();
                            warn("[Permissions] Business Central load failed (" + root.GetType().Name + ": " + root.Message + "); "
                                + (source == "bc" ? "keeping the last loaded permissions." : "no elevated rights until it succeeds."));
                        }
                        failing = true;
                    }
                    try
                    {
                        // Returns early when RefreshNow releases the semaphore; either way the
                        // next pass reloads.
                        await wake.WaitAsync(wait, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }
    }
}
