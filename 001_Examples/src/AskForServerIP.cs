/*
 * Builds the server-selection screen at runtime by cloning the connect button into a quit button
 * and one button per server profile, then adds a status panel at the bottom of the canvas. Both
 * the manual address fields and the profile buttons end in ConnectProfile, which selects the
 * profile, clears the attempt log and tries to connect. A failed attempt leaves the screen up and
 * shows the reason with the recent attempt history. A successful one disables the event system,
 * stops Update from re-enabling it and raises OnConnectCompleted.
 */
using forever.RuntimeSupport;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AskForServerIP : MonoBehaviour
{
    [SerializeField] public InputField serverIPInput;
    [SerializeField] public InputField serverPortInput;
    [SerializeField] public Button buttonConnect;
    [SerializeField] public EventSystem eventSystem;

    /// <summary>
    /// Raised only from ConnectProfile, after TryConnect has succeeded.
    /// </summary>
    public static event Action OnConnectCompleted;

    private Text status;
    /// <summary>
    /// Set at the end of Start and cleared after a successful connect; while it is set, Update may
    /// turn the event system back on.
    /// </summary>
    private bool doUpdate;

    void Start()
    {
        // Prefill with the currently selected server's address and port.
        var active = ServerProfiles.Active;
        // Only the placeholder is filled, so the field stays empty and ConnectManual falls back to
        // the active profile for it.
        SetPlaceholder(serverIPInput, active.Host);
        SetPlaceholder(serverPortInput, active.Port.ToString());
        buttonConnect.onClick.AddListener(ConnectManual);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // ---- Exit button ----
        var exitButton = Instantiate(buttonConnect, buttonConnect.transform.parent);
        exitButton.name = "btnQuit";
        // Clears any listeners the clone may carry over from the connect button before it is wired
        // to Application.Quit.
        exitButton.onClick.RemoveAllListeners();
        exitButton.onClick.AddListener(Application.Quit);
        var exitLabel = exitButton.GetComponentInChildren<Text>();
        if (exitLabel != null) exitLabel.text = Localization.Ui("quit");
        ((RectTransform)exitButton.transform).anchoredPosition =
            ((RectTransform)buttonConnect.transform).anchoredPosition + new Vector2(0, -90);

        // ---- Server-profile buttons ----
        for (var i = 0; i < ServerProfiles.All.Length; i++)
        {
            // Declared inside the loop, so each lambda below captures its own profile rather than
            // the last one.
            var profile = ServerProfiles.All[i];
            var button = Instantiate(buttonConnect, buttonConnect.transform.parent);
            button.name = "btnProfile_" + profile.Key;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ConnectProfile(profile));
            var label = button.GetComponentInChildren<Text>();
            if (label != null) label.text = profile.Label;
            var rect = (RectTransform)button.transform;
            // Spaces the buttons 170 units apart in a row 45 units below the connect button; with
            // three profiles, i = 0, 1, 2 gives x offsets of -170, 0 and +170. The quit button
            // sits 90 units below.
            rect.anchoredPosition = ((RectTransform)buttonConnect.transform).anchoredPosition
                                    + new Vector2((i - 1) * 170, -45);
        }

        // ---- Connection status panel (a reason instead of silent failure) ----
        status = CreateStatusPanel(buttonConnect);
        SetStatus($"Keine Verbindung zu {active.Host}:{active.Port}. Server wählen oder Adresse eingeben.", UiSeverity.Warning,
            withAttempts: true);

        // Runs after all clones and the status panel exist, so they are themed along with the
        // original controls.
        UiTheme.ApplyPreGame(buttonConnect.transform.root);
        doUpdate = true;
    }

    private static void SetPlaceholder(InputField field, string value)
    {
        // Does nothing for a missing field or a placeholder that is not a Text.
        if (field != null && field.placeholder is Text text)
            text.text = value;
    }

    private static Text CreateStatusPanel(Button template)
    {
        var labelSource = template.GetComponentInChildren<Text>();
        var parent = template.GetComponentInParent<Canvas>().transform;
        var panelObject = new GameObject("ServerSelectionStatusPanel", typeof(RectTransform), typeof(Image));
        panelObject.transform.SetParent(parent, false);
        var panelRect = (RectTransform)panelObject.transform;
        panelRect.anchorMin = new Vector2(0f, 0f);
        panelRect.anchorMax = new Vector2(1f, 0f);
        panelRect.pivot = new Vector2(0.5f, 0f);
        panelRect.offsetMin = new Vector2(10, 10);
        // Both anchors are at the bottom edge, so the panel spans the canvas width minus 10 on
        // each side and is 180 units tall (190 - 10).
        panelRect.offsetMax = new Vector2(-10, 190);
        var panelImage = panelObject.GetComponent<Image>();
        panelImage.color = UiTheme.PanelBackground;
        // The panel and its text ignore raycasts, so they never block clicks on the buttons behind
        // them.
        panelImage.raycastTarget = false;

        var textObject = new GameObject("ServerSelectionStatus", typeof(RectTransform), typeof(Text));
        textObject.transform.SetParent(panelObject.transform, false);
        var rect = (RectTransform)textObject.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(10, 6);
        rect.offsetMax = new Vector2(-10, -6);
        var text = textObject.GetComponent<Text>();
        // Takes the font from the button label when one exists; otherwise the Text keeps its
        // default font.
        if (labelSource != null) text.font = labelSource.font;
        text.fontSize = 14;
        text.supportRichText = true;
        text.alignment = TextAnchor.LowerLeft;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.raycastTarget = false;
        text.color = UiTheme.Info;
        return text;
    }

    private void SetStatus(string message, UiSeverity severity, bool withAttempts)
    {
        // Calls made before CreateStatusPanel has run are ignored.
        if (status == null) return;
        var builder = new StringBuilder();
        // The coloured attempt lines go above the message, and each ends with a newline.
        if (withAttempts) builder.Append(AttemptSummary());
        builder.Append(UiTheme.Colorize(message, severity));
        status.text = builder.ToString();
    }

    // Connects to whatever the user typed, falling back to the active profile for a
    // blank field (typing a port alone only changes the port half of the address).
    private void ConnectManual()
    {
        // A blank host with port "9000" connects to the active profile's host on port 9000. The
        // host is trimmed, but the port text is passed as typed.
        var host = string.IsNullOrWhiteSpace(serverIPInput.text)
            ? ServerProfiles.Active.Host
            : serverIPInput.text.Trim();
        var portText = string.IsNullOrWhiteSpace(serverPortInput.text)
            ? ServerProfiles.Active.Port.ToString()
            : serverPortInput.text;
        ServerProfile target;
        // ParsePort and the constructor report bad input as an ArgumentException, which is shown
        // as an error without attempt history.
        try
        {
            // A typed host gets its asset root derived from the host itself.
            target = new ServerProfile(
                "custom",
                "Custom",
                host,
                ServerProfiles.ParsePort(portText),
                RuntimePaths.AssetUrlForHost(host));
        }
        catch (ArgumentException exception)
        {
            SetStatus(exception.Message, UiSeverity.Error, false);
            return;
        }
        ConnectProfile(target);
    }

    // Selects the given server profile and connects to it, reporting the reason
    // when the server is unreachable.
    private void ConnectProfile(ServerProfile profile)
    {
        ServerProfiles.Select(profile, true);
        // Clears the log so that the summary after a failure lists only this connect's attempts.
        ServerProfiles.ClearAttempts();
        SetStatus($"Verbinde mit {profile.Host}:{profile.Port} …", UiSeverity.Info, false);
        if (!ServerProfiles.TryConnect(profile))
        {
            SetStatus($"{profile.Label}: {profile.Host}:{profile.Port} ist nicht erreichbar " +
                      "(Server gestartet? Ports 27017/tcp, 27018-27019/udp offen?)",
                UiSeverity.Error, withAttempts: true);
            return;
        }
        // Disabling the event system and clearing doUpdate together keep this screen's input off
        // after connecting.
        eventSystem.enabled = false;
        doUpdate = false;
        OnConnectCompleted?.Invoke();
    }

    private static string AttemptSummary()
    {
        var attempts = ServerProfiles.Attempts;
        // Keeps only the last six entries: with 10 attempts, start is 4 and entries 4 to 9 are
        // shown.
        var start = Math.Max(0, attempts.Count - 6);
        var builder = new StringBuilder();
        for (var i = start; i < attempts.Count; i++)
        {
            // Only entries ending with ": verbunden" are coloured as success; every other entry is
            // shown as an error.
            var severity = attempts[i].EndsWith(": verbunden", StringComparison.Ordinal)
                ? UiSeverity.Success
                : UiSeverity.Error;
            builder.Append(UiTheme.Colorize(attempts[i], severity)).Append('\n');
        }
        return builder.ToString();
    }

    void Update()
    {
        // While the screen is active, a disabled event system is re-enabled only when the game
        // state is Login.
        if (doUpdate && !eventSystem.enabled)
            eventSystem.enabled = UnitySceneManager.GameState == ForeverGameState.Login;
    }
}
