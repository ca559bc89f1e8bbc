/*
 * Keeps one shared list of console commands and runs typed lines against it. The first AddCommand
 * creates a persistent host object. The host's Update toggles the console with the bound key, and
 * its OnGUI draws the log, the command help and the input line. Enter hands the line to Execute,
 * which picks the command by its first word and lets that command parse the remaining words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public abstract class ConsoleCommandBase
{
    public string Id { get; }
    public string Description { get; }
    public string Format { get; }

    protected ConsoleCommandBase(string id, string description, string format)
    {
        Id = id; Description = description; Format = format;
    }

    /// <summary>Runs the command with the typed arguments; false when they do not fit.</summary>
    public abstract bool Invoke(string[] args);

    /// <summary>
    /// Converts through Convert.ChangeType with the invariant culture, so "42" becomes the int 42,
    /// while "abc" (FormatException), "99999999999" for an int (OverflowException) or a target type
    /// that cannot be converted (InvalidCastException) yield false and default instead of throwing.
    /// </summary>
    protected static bool TryParse<T>(string text, out T value)
    {
        try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); return true; }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { value = default; return false; }
    }
}

public sealed class ConsoleCommand<T1, T2> : ConsoleCommandBase
{
    private readonly Action<T1, T2> action;

    public ConsoleCommand(string id, string description, string format, Action<T1, T2> action) : base(id, description, format)
        => this.action = action;

    public override bool Invoke(string[] args)
    {
        // Exactly two arguments are required; "tp 10" or "tp 10 20 30" fails here, and Execute
        // then logs the usage format.
        if (args.Length != 2 || !TryParse(args[0], out T1 a) || !TryParse(args[1], out T2 b)) return false;
        action(a, b);
        return true;
    }
}

/// <summary>The developer console (console key): a log and a command line running registered commands.</summary>
public static class ConsoleController
{
    private static readonly List<ConsoleCommandBase> commands = new List<ConsoleCommandBase>();
    public static List<string> consoleLog = new List<string>();
    public static bool IsOpen { get; private set; }

    public static void AddCommand(ConsoleCommandBase command)
    {
        // Commands are never removed, so the list is empty only before the first registration and
        // the host is created once; DontDestroyOnLoad keeps it across scene loads.
        if (commands.Count == 0)
        {
            var host = new GameObject("ConsoleController");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Host>();
        }
        commands.Add(command);
    }

    public static void ClosePanel() => IsOpen = false;

    private static void Execute(string line)
    {
        // A null separator splits on whitespace and drops empty entries, so "tp   10 20" gives the
        // id "tp" and the arguments "10" and "20"; a blank line returns before anything is logged.
        var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        consoleLog.Add("> " + line);
        // Ids match case-insensitively, and when two commands share an id the first registered one
        // wins.
        var command = commands.FirstOrDefault(c => string.Equals(c.Id, parts[0], StringComparison.OrdinalIgnoreCase));
        if (command == null) consoleLog.Add("Unbekannter Befehl: " + parts[0]);
        else if (!command.Invoke(parts.Skip(1).ToArray())) consoleLog.Add("Aufruf: " + command.Format);
    }

    private sealed class Host : MonoBehaviour
    {
        private string input = "";
        private Vector2 scroll;

        private void Update()
        {
            if (!ClientFunctionKeys.GetKeyDown(KeyBindings.Get("console"))) return;
            // Closing is always allowed, but opening waits until the input focus allows a menu
            // switch, and the switch is prepared before the console takes over.
            if (IsOpen) { IsOpen = false; return; }
            if (!ClientInputFocus.CanSwitchMenus) return;
            ClientInputFocus.PrepareModalSwitch();
            IsOpen = true;
        }

        private void OnGUI()
        {
            if (!IsOpen) return;
            var e = Event.current;
            // Enter is handled before the text field is drawn and the event is marked used, so the
            // field does not also receive it and starts empty after the line is run.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                Execute(input);
                input = "";
                e.Use();
            }
            UiTheme.BeginPanel(new Rect(10f, 10f, Mathf.Min(720f, Screen.width - 20f), 300f));
            scroll = GUILayout.BeginScrollView(scroll);
            foreach (var line in consoleLog) GUILayout.Label(line);
            foreach (var command in commands) GUILayout.Label(command.Format + " – " + command.Description);
            GUILayout.EndScrollView();
            input = GUILayout.TextField(input ?? "");
            GUILayout.EndArea();
        }
    }
}
