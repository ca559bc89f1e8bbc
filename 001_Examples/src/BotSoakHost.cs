/*
 * Runs a bot soak test from the command line. When -botSoakCount is given, Bootstrap builds a
 * persistent host object after the first scene loads. Each Update, once the player is connected in
 * Play, asks the server by chat to start bots in free slots, with profiles taken in turn from a
 * BotSoakPlan. A start counts only when the launcher's BotLaunched event echoes the requested
 * profile, which clears the pending request and advances the plan. A stop file, the soak time
 * limit, a lost connection or an unconfirmed start puts the host into a shutdown phase that stops
 * child bots, leaves the session and quits with code 0 or 1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using forever.RuntimeSupport;
using Debug = UnityEngine.Debug;

/// <summary>
/// Measurement-only host. Normal game code never references or executes it.
/// </summary>
public sealed class BotSoakHost : MonoBehaviour
{
    /// <summary>
    /// Set true only by Bootstrap, once a host has been created.
    /// </summary>
    public static bool Enabled { get; private set; }
    private BotSoakPlan plan;
    private int count;
    /// <summary>
    /// Float times here use -1 as unset. requestedAt marks a start request still awaiting
    /// BotLaunched, enteredAt the first frame in Play, quitAt (any non-negative value) the shutdown
    /// phase, and loggedOutAt the moment the session was left.
    /// </summary>
    private float requestedAt = -1f;
    private float nextStart;
    private float enteredAt = -1f;
    private float shutdownDeadline;
    private float quitAt = -1f;
    private float loggedOutAt = -1f;
    private int exitCode;
    private int seconds;
    private string stopFile;
    private string statusFile;
    private string player;
    private int stopped;
    private bool connectedOnce;
    private float nextStatus;
    private bool retiring;

    /// <summary>
    /// Written to status.json every 15 seconds while active; JsonUtility serializes its public
    /// fields.
    /// </summary>
    [Serializable]
    private struct Status
    {
        public string Player;
        public string UpdatedUtc;
        public string NextProfile;
        public int Pid;
        public int Alive;
        public int Started;
        public bool Retiring;
    }

    [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void Bootstrap()
    {
        // Without -botSoakCount the method returns at once, so no host is made and Enabled stays
        // false.
        string[] args = Environment.GetCommandLineArgs();
        string rawCount = RuntimePaths.Option(args, "-botSoakCount");
        if (rawCount == null) return;
        if (ClientBotDriver.IsBot) throw new ArgumentException("A bot cannot be a soak host.");
        int count = Parse(rawCount, 1, 100, "-botSoakCount");
        string player = RuntimePaths.Option(args, "-autoPlayerName");
        BotSoakPlan.BotName(player, 1);
        GameObject host = new GameObject("Bot Soak Host");
        DontDestroyOnLoad(host);
        BotSoakHost instance = host.AddComponent<BotSoakHost>();
        instance.plan = new BotSoakPlan(RuntimePaths.Option(args, "-botSoakProfiles")
            ?? string.Join(",", BotSoakPlan.DefaultProfiles));
        instance.count = count;
        instance.player = player;
        // Defaults to 21600 seconds (six hours); any value must lie in 30..86400.
        instance.seconds = Parse(RuntimePaths.Option(args, "-botSoakSeconds")
            ?? "21600", 30, 86400, "-botSoakSeconds");
        instance.stopFile = RuntimePaths.Option(args, "-botSoakStopFile")
            ?? throw new ArgumentException("-botSoakStopFile required.");
        // status.json is placed in the same directory as the stop file.
        instance.statusFile = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(instance.stopFile)), "status.json");
        // This is a static event subscription, which OnDestroy removes.
        HeadlessBotLauncher.BotLaunched += instance.Launched;
        Enabled = true;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so input such as '+5', ' 5' or '1,000' fails like an
    /// out-of-range value: both throw with the option name.
    /// </summary>
    private static int Parse(string value, int min, int max, string name)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int result)
            || result < min || result > max) throw new ArgumentException(name + " out of range.");
        return result;
    }

    // The launcher reports presence only after Unity has started the child
    // process. Never count an attempted command as a successful launch.
    private void Launched(string profile)
    {
        // Ignores launches when nothing is pending or when the profile is not the one requested,
        // so only the echo of the current request advances the plan.
        if (requestedAt < 0f || profile != plan.Profile) return;
        requestedAt = -1f;
        plan.Advance();
        // Leaves 8 seconds before the next slot may be requested.
        nextStart = Time.realtimeSinceStartup + 8f;
    }

    private void Update()
    {
        float now = Time.realtimeSinceStartup;
        // Shutdown phase: once BeginStop has run, every later frame ends in this branch, so
        // BeginStop takes effect only once. Example: a stop at t=100 gives a deadline of 120. If
        // the children are gone at 105, the session is left at 105 and Quit runs from 107;
        // otherwise the session is left at 120 and Quit runs from 122.
        if (quitAt >= 0f)
        {
            if (HeadlessBotLauncher.Alive == 0 || now >= shutdownDeadline)
            {
                // Leave the session first, then wait briefly before quitting.
                if (loggedOutAt < 0f)
                {
                    if (GameClient.IsConnected) GameClient.LeaveSession();
                    loggedOutAt = now;
                }
                if (now - loggedOutAt >= 2f) Application.Quit(exitCode);
            }
            return;
        }
        // Active means the Play state with a live connection; the first such frame sets enteredAt
        // and starts the soak timer.
        bool active = UnitySceneManager.GameState == ForeverGameState.Play && GameClient.IsConnected;
        if (active && enteredAt < 0f)
        {
            connectedOnce = true;
            enteredAt = now;
            Debug.Log("[BotSoak] host_ready player=" + player + ";count=" + count);
        }
        // The stop file is checked before the other stop conditions and ends the run with exit
        // code 0.
        if (File.Exists(stopFile))
        {
            BeginStop(0, "requested_stop");
            return;
        }
        // After the soak time, no new bots are requested. Running ones keep their profile budgets,
        // and the host stops once none are alive.
        if (!retiring && enteredAt >= 0f && now - enteredAt >= seconds)
        {
            retiring = true;
            Debug.Log("[BotSoak] cycle_retiring;allowing_active_profile_budgets_to_finish");
        }
        // && binds tighter than ||. Before the first connection the host waits until 150 seconds
        // after startup; after it, any frame without an active connection stops the run with code
        // 1.
        if (!connectedOnce && now > 150f
            || connectedOnce && !active)
        {
            BeginStop(1, "connection_unavailable");
            return;
        }
        if (!active) return;
        if (now >= nextStatus)
        {
            nextStatus = now + 15f;
            File.WriteAllText(statusFile, JsonUtility.ToJson(new Status {
                Player = player, Pid = Process.GetCurrentProcess().Id,
                Alive = HeadlessBotLauncher.Alive, Started = HeadlessBotLauncher.Started,
                UpdatedUtc = DateTime.UtcNow.ToString("O"), NextProfile = plan.Profile,
                Retiring = retiring
            }));
        }
        // While a request awaits BotLaunched, no other request is sent; 45 seconds without
        // confirmation stops the run with code 1.
        if (requestedAt >= 0f)
        {
            if (now - requestedAt > 45f)
                BeginStop(1, "bot_start_not_confirmed_check_cmd.bots_permission");
            return;
        }
        if (retiring)
        {
            if (HeadlessBotLauncher.Alive == 0)
                BeginStop(0, "cycle_complete");
            return;
        }
        // Picks the lowest free slot: with count 3 and bots in slots 1 and 3 alive, slot 2 is
        // requested.
        if (now < nextStart || HeadlessBotLauncher.Alive >= count) return;
        int slot = 1;
        while (slot <= count && HeadlessBotLauncher.IsAlive(BotSoakPlan.BotName(player, slot))) slot++;
        if (slot > count) return;
        requestedAt = now;
        // The request goes out as a chat command carrying the slot, profile and minutes from the
        // plan.
        GameClient.SendChatBroadcast(player + ": /bots cycle " + slot.ToString(CultureInfo.InvariantCulture)
            + " " + plan.Profile + " " + plan.Minutes.ToString(CultureInfo.InvariantCulture));
        Debug.Log("[BotSoak] requesting slot=" + slot + ";profile=" + plan.Profile
            + ";minutes=" + plan.Minutes);
    }

    /// <summary>
    /// Records the exit code and asks the launcher to stop its children; the number it returns is
    /// logged as children.
    /// </summary>
    private void BeginStop(int code, string reason)
    {
        // Stop the next command immediately.
        exitCode = code;
        // Caps the wait for children at 20 seconds.
        shutdownDeadline = Time.realtimeSinceStartup + 20f;
        quitAt = Time.realtimeSinceStartup + 3f;
        stopped = HeadlessBotLauncher.RequestGracefulStop();
        Debug.Log("[BotSoak] stopping reason=" + reason + ";children=" + stopped);
    }

    private void OnDestroy() => HeadlessBotLauncher.BotLaunched -= Launched;
}
