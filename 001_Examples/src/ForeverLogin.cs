/*
 * Drives the login screen and the character roster that may follow it. Start extends the prefab UI
 * with a cloned password field, a remember toggle and a status text. Submitting by button or Enter
 * raises a static event whose handler validates the name and connection and calls
 * ClientLogin.Begin. Update then polls ClientLogin.TakeResult and passes the result to Complete. A
 * non-null roster switches to an IMGUI selection panel, drawn in OnGUI, with an appearance editor
 * and a 3D preview. The waiting flag gates every request, and DoUpdate gates input, the preview
 * and drawing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using UnityEngine.UI;
using forever.RuntimeSupport;
using UnityLogger = forever.UnityLogger.UnityLogger;

public class ForeverLogin : MonoBehaviour
{
	[SerializeField]
	private Button buttonLogin;

	[SerializeField]
	private InputField usernameInput;

	[SerializeField]
	public UnityEngine.EventSystems.EventSystem
		eventSystem;

	// Live state: login fields, status feedback and the login/character roster controls.
	private bool DoUpdate = false;
	/// <summary>
	/// True from sending a login or character request until its result is taken; it blocks new
	/// submissions and greys out the roster panel.
	/// </summary>
	private bool waiting;
	private InputField passwordInput;
	private Toggle rememberToggle;
	private Text statusText;
	private string characterStatus = "";
	/// <summary>
	/// Replaced with a fresh instance, not reset, whenever character selection is left.
	/// </summary>
	private CharacterSelectionState characterSelection = new CharacterSelectionState();
	private readonly CharacterModelPreview creationPreview = new CharacterModelPreview();
	private Canvas accountCanvas;
	/// <summary>
	/// Non-null means the character selection panel is active; it is set only from a result with
	/// SelectionRequired.
	/// </summary>
	private LoginResult roster;
	private Vector2 rosterScroll;
	/// <summary>
	/// Set only by AutomationLogin, and passed negated as the last argument of ClientLogin.Begin.
	/// </summary>
	private bool automation;
	/// <summary>
	/// previewAppearance holds the JSON signature of the appearance loaded into the preview, so a
	/// change can be detected by string comparison.
	/// </summary>
	private string previewAppearance, previewError;
	/// <summary>
	/// previewLoadAttempted makes preview assets load once; the retry button clears it to request
	/// them again.
	/// </summary>
	private bool previewLoading, previewLoadAttempted, previewModelMissing;
	private float previewTime;
	/// <summary>
	/// Static events are shared by all instances, so handlers must be removed in OnDestroy.
	/// </summary>
	public static event OnTryLogin OnTryForeverLogin;
	public static event OnLoginComplete OnForeverLoginComplete;
	// The server's last login failure reason, or null.
	public static string LastFailure { get; private set; }

	/// <summary>
	/// BuildExtraControls must run first, because the password field and toggle it creates are used
	/// by the listeners below.
	/// </summary>
	private void Start()
	{
		BuildExtraControls();

		buttonLogin
			.onClick.AddListener(() => OnTryLoginRequest());
		OnTryForeverLogin += ForeverLogin_OnTryForeverLogin;
		usernameInput.onEndEdit.AddListener((_) => { if (DoUpdate && EnterHeld()) OnTryLoginRequest(); });
		passwordInput.onEndEdit.AddListener((_) => { if (DoUpdate && EnterHeld()) OnTryLoginRequest(); });
		// Set only after the listeners exist, since they and Update check it.
		DoUpdate = true;
		FocusName();
	}

	private void OnDestroy()
	{
		// Without this, the static event would keep calling the handler of a destroyed component.
		OnTryForeverLogin -= ForeverLogin_OnTryForeverLogin;
		creationPreview.Dispose();
	}

	// onEndEdit also fires when focus leaves the field (clicking elsewhere), so only
	// a deliberate Return/Enter key press may submit the login.
	private static bool EnterHeld()
	{
		return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
	}

	// Extend the pre-built login UI at runtime: a password field, a "keep this device"
	// toggle and a status text. The account canvas only holds these three controls, so
	// this stays self-contained and leaves the prefab/scenes themselves untouched.
	private void BuildExtraControls()
	{
		accountCanvas = usernameInput.GetComponentInParent<Canvas>();
		RectTransform nameRect = (RectTransform)usernameInput.transform;
		// Vertical row pitch: field height plus a 4 px gap. For a 30 px field the step is 34, so
		// the password sits 34 below the name, the toggle 68, the button 102 and the status 146.
		float step = nameRect.sizeDelta.y + 4f;

		// The clone keeps the name field's look; its listeners and text are cleared before it is
		// made a masked field.
		passwordInput = UnityEngine.Object.Instantiate(usernameInput, usernameInput.transform.parent);
		passwordInput.name = "PasswordInput";
		passwordInput.onEndEdit.RemoveAllListeners();
		passwordInput.text = "";
		passwordInput.contentType = InputField.ContentType.Password;
		passwordInput.characterLimit = 128;
		if (passwordInput.placeholder is Text passwordPlaceholder) passwordPlaceholder.text = "Passwort";
		((RectTransform)passwordInput.transform).anchoredPosition = nameRect.anchoredPosition - new Vector2(0f, step);

		if (usernameInput.placeholder is Text namePlaceholder) namePlaceholder.text = "Name";

		Font font = usernameInput.textComponent.font;
		// Built with default resources, with a Text label child that receives the name field's
		// font.
		var toggleObject = DefaultControls.CreateToggle(default);
		toggleObject.name = "RememberToggle";
		toggleObject.transform.SetParent(usernameInput.transform.parent, false);
		rememberToggle = toggleObject.GetComponent<Toggle>();
		rememberToggle.isOn = true;
		var toggleLabel = toggleObject.GetComponentInChildren<Text>();
		toggleLabel.font = font;
		toggleLabel.text = "Gerät merken";
		toggleLabel.raycastTarget = true;
		var toggleRect = (RectTransform)toggleObject.transform;
		toggleRect.anchoredPosition = nameRect.anchoredPosition - new Vector2(0f, 2f * step);
		toggleRect.sizeDelta = new Vector2(nameRect.sizeDelta.x, 20f);

		((RectTransform)buttonLogin.transform).anchoredPosition = nameRect.anchoredPosition - new Vector2(0f, 3f * step);

		var statusObject = new GameObject("LoginStatus", typeof(RectTransform), typeof(Text));
		statusObject.transform.SetParent(usernameInput.transform.parent, false);
		statusText = statusObject.GetComponent<Text>();
		statusText.font = font;
		statusText.fontSize = 14;
		statusText.alignment = TextAnchor.UpperCenter;
		statusText.supportRichText = true;
		statusText.raycastTarget = false;
		statusText.text = "";
		var statusRect = (RectTransform)statusObject.transform;
		statusRect.anchoredPosition = nameRect.anchoredPosition - new Vector2(0f, 4f * step + 10f);
		statusRect.sizeDelta = new Vector2(420f, 60f);

		// Runs after all added controls exist, so they get the same styling as the prefab ones.
		UiTheme.ApplyPreGame(usernameInput.transform.parent);
	}

	// Put keyboard focus into the account name field so typed characters reach the
	// login form.
	private void FocusName()
	{
		if (usernameInput == null) return;
		usernameInput.Select();
		usernameInput.ActivateInputField();
	}

	// Fill both fields and submit through the normal login path. Testing hook only.
	public bool AutomationLogin(string username, string password = "")
	{
		// Returns false when the form is inactive or a request is already pending. Otherwise it
		// returns whether a request actually started, since failed validation leaves waiting
		// false.
		if (!DoUpdate || waiting) return false;
		usernameInput.text = username;
		passwordInput.text = password ?? "";
		// True unless the option is exactly "true" ignoring case. A missing option also gives
		// true.
		automation = !string.Equals(RuntimePaths.Option(Environment.GetCommandLineArgs(), "-autoCharacterSelection"), "true", StringComparison.OrdinalIgnoreCase);
		OnTryLoginRequest();
		return waiting;
	}

	private void OnTryLoginRequest()
	{
		OnTryForeverLogin?.Invoke();
	}

	private void ForeverLogin_OnTryForeverLogin()
	{
		// Ignores repeat submissions while waiting and any login while ClientUpdateCheck blocks
		// it.
		if (waiting || ClientUpdateCheck.LoginBlocked) return;
		string name = usernameInput.text?.Trim();
		if (!forever.RuntimeSupport.AccountNames.IsValid(name))
		{
			ShowStatus(ClientLogin.Describe("invalid_name"), UiSeverity.Error);
			return;
		}
		if (!GameClient.IsConnected)
		{
			ShowStatus(ClientLogin.Describe("not_connected"), UiSeverity.Error);
			return;
		}
		waiting = true;
		LastFailure = null;
		buttonLogin.interactable = false;
		ShowStatus("Anmeldung läuft …", UiSeverity.Info);
		// Cleared before every attempt, so permissions from a previous session cannot carry over.
		ClientPermissions.Clear();
		ClientLogin.Begin(name, passwordInput.text, rememberToggle.isOn, !automation);
		// Cleared right after handing the password to ClientLogin, so it does not stay in the
		// field after a submit.
		passwordInput.text = "";
	}

	private void ShowStatus(string text, UiSeverity severity)
	{
		// Null or empty text clears the status; other text is colored by severity.
		if (statusText != null) statusText.text = string.IsNullOrEmpty(text) ? "" : UiTheme.Colorize(text, severity);
	}


	private void Update()
	{
		// A lost connection while browsing the roster returns to sign-in. While waiting, the
		// pending result is left to Complete instead.
		if (roster != null && !waiting && !GameClient.IsConnected)
		{
			LeaveCharacterSelection();
			ShowStatus(ClientLogin.Describe("not_connected"), UiSeverity.Error);
		}
		if (waiting)
		{
			// Null means no result yet, so polling continues next frame.
			var result = ClientLogin.TakeResult();
			if (result != null) Complete(result);
		}

		// eventSystem is disabled by a completed login; re-enable it only once we are
		// back at the login screen.
		if (DoUpdate && !eventSystem.enabled
			&& UnitySceneManager.GameState == ForeverGameState.Login)
		{
			eventSystem.enabled = true;
			FocusName();
		}

		// Tab moves focus from the name field to the password field.
		if (DoUpdate && Input.GetKeyDown(KeyCode.Tab) && usernameInput.isFocused)
		{
			passwordInput.Select();
			passwordInput.ActivateInputField();
		}

		if (DoUpdate && roster != null)
		{
			if (!previewLoadAttempted)
			{
				previewLoadAttempted = true;
				previewLoading = true;
				AssetCache.LoadCharacterPreviewAssets(failure =>
				{
					// A destroyed component compares equal to null in Unity, so a late callback
					// must not touch its state.
					if (this == null) return;
					previewError = failure;
					previewLoading = false;
				});
			}
			var appearance = characterSelection.PreviewAppearance;
			// The appearance is serialized as a change signature. Cycling hair, for example,
			// yields a new string, and the preview reloads with its time reset to 0.
			string signature = appearance == null ? null : JsonConvert.SerializeObject(appearance);
			if (appearance == null && previewAppearance != null) { creationPreview.Dispose(); previewAppearance = null; }
			if (appearance != null && !previewLoading && previewError == null && previewAppearance != signature)
			{
				previewAppearance = signature;
				previewTime = 0f;
				// Load returning false is recorded as a missing model, which OnGUI reports as
				// unavailable.
				previewModelMissing = !creationPreview.Load(appearance.Body, signature);
			}
			if (creationPreview.HasIdle)
			{
				bool ignored = false;
				// Unscaled delta keeps the idle loop running whatever Time.timeScale is; the ref
				// flag's output is unused.
				previewTime = AnimationPreviewCatalog.Advance(previewTime, Time.unscaledDeltaTime, creationPreview.Length, true, ref ignored);
				creationPreview.Evaluate(previewTime);
			}
		}
	}

	private void LateUpdate()
	{
		if (DoUpdate && roster != null) creationPreview.LateUpdate();
	}

	/// <summary>
	/// Handles both login results and character request results, since both come through
	/// TakeResult.
	/// </summary>
	private void Complete(LoginResult result)
	{
		waiting = false;
		buttonLogin.interactable = true;
		if (!result.Ok)
		{
			if (roster != null)
			{
				characterStatus = ClientLogin.Describe(result.Reason);
				// These three reasons end selection mode; other failures keep the roster and show
				// the message in the panel.
				if (result.Reason == "selection_expired" || result.Reason == "blocked" || result.Reason == "not_connected") LeaveCharacterSelection();
			}
			LastFailure = result.Reason;
			// A missing password is shown as a warning and moves focus to the password field.
			bool needsPassword = result.Reason == "password_required";
			ShowStatus(ClientLogin.Describe(result.Reason),
				needsPassword ? UiSeverity.Warning : UiSeverity.Error);
			if (needsPassword)
			{
				passwordInput.Select();
				passwordInput.ActivateInputField();
			}
		}
		else if (result.SelectionRequired)
		{
			roster = result;
			characterStatus = string.IsNullOrEmpty(result.Reason) ? "" : ClientLogin.Describe(result.Reason);
			SetAccountControlsVisible(false);
			characterSelection.SetRoster(roster.Characters);
		}
		else if (!(Guid.TryParse(result.CharacterId, out var confirmedCharacterId) && confirmedCharacterId != Guid.Empty)
			|| string.IsNullOrWhiteSpace(result.DisplayName))
		{
			// A successful login that omits the selected character's identity is not safely
			// usable.  Keep the UI on the login screen instead of inferring a character from
			// the account name or entering a partially initialized player.
			LastFailure = "malformed";
			UnityLogger.Warn("[ForeverLogin] Successful login omitted the selected character identity.");
			ShowStatus(ClientLogin.Describe(LastFailure), UiSeverity.Error);
		}
		else
		{
			GameClient.LocalPlayer.Name = result.Name;
			GameClient.LocalCharacterName = result.DisplayName;

			if (result.Registered)
				UnityLogger.Info("[ForeverLogin] new account '" + result.Name + "' registered.");

			ShowStatus("", UiSeverity.Info);
			// DoUpdate false stops input handling, preview updates and roster drawing here before
			// listeners are told.
			eventSystem.enabled = false;
			DoUpdate = false;
			creationPreview.Dispose();

			OnForeverLoginComplete?.Invoke();
		}
	}

	// Toggle the visibility of the account controls. The event system lives on its own object,
	// so it is not affected.
	private void SetAccountControlsVisible(bool visible)
	{
		// The canvas is hidden as a whole, and each control is also deactivated.
		if (accountCanvas != null) accountCanvas.enabled = visible;
		usernameInput.gameObject.SetActive(visible);
		passwordInput.gameObject.SetActive(visible);
		rememberToggle.gameObject.SetActive(visible);
		buttonLogin.gameObject.SetActive(visible);
		statusText.gameObject.SetActive(visible);
	}

	// A return to the account sign-in screen: drop the character roster/selection state
	// and restore the sign-in controls.
	private void LeaveCharacterSelection()
	{
		// Clearing roster first is what makes Update, LateUpdate and OnGUI stop the selection
		// panel.
		roster = null;
		characterSelection = new CharacterSelectionState();
		creationPreview.Dispose();
		previewAppearance = previewError = null;
		SetAccountControlsVisible(true);
		FocusName();
	}

	private void SendCharacterAction(string action)
	{
		// Defensive no-op: the buttons are disabled whenever an action cannot be sent,
		// so this only guards against a race between a click and a state refresh.
		if (waiting || roster == null || (action == "create" && (!characterSelection.Creating || roster.Characters.Length >= roster.CharacterLimit)) || (action == "select" && (characterSelection.Creating || string.IsNullOrEmpty(characterSelection.SelectedId)))) return;
		// The reply arrives through Update's TakeResult poll and is handled by Complete.
		waiting = true;
		characterStatus = "Anfrage läuft …";
		// The selection token is a bearer credential. Use only its transient copy in this
		// request payload; never copy it into the display/status string.
		ClientLogin.CharacterRequest(roster.Name, roster.SelectionToken, action,
			characterSelection.SelectedId, characterSelection.DraftName, characterSelection.DraftAppearance);
	}

	private void OnGUI()
	{
		if (!DoUpdate || roster == null) return;
		// The panel is capped at 940 by 720 with 8 px margins. On an 800 px wide screen it is 784
		// wide.
		float width = Mathf.Min(940f, Screen.width - 16f);
		float height = Mathf.Min(720f, Screen.height - 16f);
		var content = GUI.contentColor; var background = GUI.backgroundColor;
		GUI.contentColor = UiTheme.NeonGreen; GUI.backgroundColor = new Color(.1f, .6f, .1f, 1f);
		UiTheme.BeginPanel(new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height));
		GUILayout.Label("Charakterauswahl – Konto: " + roster.Name);
		GUILayout.Label(roster.Characters.Length + " / " + roster.CharacterLimit + " Charaktere (bestehende bleiben bei niedrigerem Limit erhalten)");
		// The original enabled state is saved and restored after the panel.
		bool savedEnabled = GUI.enabled; GUI.enabled = !waiting;
		GUILayout.BeginHorizontal();
		// The roster column takes 62% of the panel width, but at least 260 px.
		GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(260f, width * .62f)));
		rosterScroll = GUILayout.BeginScrollView(rosterScroll);
		foreach (var character in roster.Characters)
		{
			// The selected character is marked with "> " unless a new one is being created.
			if (GUILayout.Button((!characterSelection.Creating && characterSelection.SelectedId == character.Id ? "> " : "") + character.DisplayName + (character.LegacyDefault ? " (bisheriger Charakter)" : ""))) characterSelection.Select(character.Id);
		}
		GUI.enabled = !waiting && !characterSelection.Creating && !string.IsNullOrEmpty(characterSelection.SelectedId);
		if (GUILayout.Button("Mit ausgewähltem Charakter spielen", GUILayout.Height(32))) SendCharacterAction("select");
		// Creating is offered only while the account is under its character limit.
		GUI.enabled = !waiting && roster.Characters.Length < roster.CharacterLimit;
		GUILayout.Space(18f);
		if (GUILayout.Button("Neuen Charakter erstellen", GUILayout.Height(32))) characterSelection.ToggleCreation();
		if (characterSelection.Creating)
		{
			characterSelection.DraftName = GUILayout.TextField(characterSelection.DraftName, 30);
			GUILayout.Label("Aussehen – nur tatsächlich verfügbare Optionen");
			// Converting to JObject lets option fields be read and written by the names the server
			// sends.
			var values = Newtonsoft.Json.Linq.JObject.FromObject(characterSelection.DraftAppearance);
			foreach (var option in roster.AppearanceOptions)
			{
				string currentBody = values.Value<string>("Body") ?? "";
				// An option with a non-empty Bodies list applies only to those bodies; an empty
				// list applies to all.
				if (option.Bodies.Length != 0 && Array.IndexOf(option.Bodies, currentBody) < 0) continue;
				if (option.Values.Length == 0) continue;
				GUILayout.BeginHorizontal();
				GUILayout.Label(AppearanceLabel(option.Field), GUILayout.Width(140));
				string current = values.Value<string>(option.Field) ?? "";
				if (GUILayout.Button(current))
				{
					int index = Array.IndexOf(option.Values, current);
					// Cycles to the next value and wraps around. With [A, B, C], C goes to A, and
					// a value not in the list gives index -1 and so also A.
					values[option.Field] = option.Values[(index + 1) % option.Values.Length];
					// After a body change, each dependent field whose value is invalid for the new
					// body is reset to its first allowed value.
					if (option.Field == "Body")
					{
						string body = values.Value<string>("Body") ?? "";
						foreach (var dependent in roster.AppearanceOptions)
						{
							if (dependent.Field == "Body" || dependent.Values.Length == 0 || (dependent.Bodies.Length != 0 && Array.IndexOf(dependent.Bodies, body) < 0)) continue;
							if (Array.IndexOf(dependent.Values, values.Value<string>(dependent.Field)) < 0) values[dependent.Field] = dependent.Values[0];
						}
					}
				}
				GUILayout.EndHorizontal();
			}
			// Written back every frame, so edits take effect immediately in the draft and the
			// preview signature.
			characterSelection.DraftAppearance = values.ToObject<CharacterAppearance>();
			if (GUILayout.Button("Charakter erstellen", GUILayout.Height(32))) SendCharacterAction("create");
			GUILayout.Label("Name und Identität sind nach dem Erstellen unveränderlich. Keine Löschung oder Umbenennung.");
		}
		GUILayout.EndScrollView(); GUILayout.EndVertical();
		GUI.enabled = !waiting;
		GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
		if (characterSelection.PreviewAppearance != null)
		{
			GUILayout.Label(Localization.Ui("character_preview_title"));
			// The preview area stretches between 140 and 4000 px on each axis.
			var previewRect = GUILayoutUtility.GetRect(140, 4000, 140, 4000, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
			creationPreview.Draw(previewRect);
			GUILayout.Label(previewLoading ? Localization.Ui("character_preview_loading") : previewError != null || previewModelMissing ? Localization.Ui("character_preview_unavailable") : creationPreview.HasIdle ? Localization.Ui("animation_preview_loop") : Localization.Ui("character_preview_no_idle"));
			GUILayout.Label(Localization.Ui("character_preview_rotate"), new GUIStyle(GUI.skin.label) { wordWrap = true });
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("◀")) creationPreview.Rotate(-15f);
			if (GUILayout.Button("▶")) creationPreview.Rotate(15f);
			GUILayout.EndHorizontal();
			// Resetting these fields makes Update request the assets and load the model again on
			// the next frame.
			if (!previewLoading && (previewError != null || previewModelMissing) && GUILayout.Button(Localization.Ui("character_preview_retry"))) { creationPreview.Dispose(); previewAppearance = previewError = null; previewLoadAttempted = false; }
		}
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		GUI.enabled = !waiting;
		if (GUILayout.Button("Zurück zur Kontoanmeldung")) LeaveCharacterSelection();
		GUI.enabled = savedEnabled; GUILayout.Label(characterStatus); GUILayout.EndArea();
		GUI.contentColor = content; GUI.backgroundColor = background;
	}

	/// <summary>
	/// Unknown field names are shown as they are.
	/// </summary>
	private static string AppearanceLabel(string field)
	{
		switch (field)
		{
			case "Body": return "Körper / Modell"; case "Hair": return "Haare"; case "Beard": return "Bart";
			case "SkinColor": return "Hautfarbe"; case "HairColor": return "Haarfarbe"; case "EyeColor": return "Augenfarbe";
			case "Clothing": return "Kleidung"; case "Armor": return "Rüstung"; default: return field;
		}
	}

// Notifies when there is a login request
public delegate void OnTryLogin();

// Notifies when login is complete.
public delegate void OnLoginComplete();

}
