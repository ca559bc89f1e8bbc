using UnityEngine;

/// <summary>
/// Consumer-neutral focus contract. Producers tell every locally owned modal
/// control to release its editor and visual focus before a replacement pane
/// takes input; consumers then read one consistent focus snapshot.
/// </summary>
public static class ClientInputFocus {
  /// <summary>
  /// True only while PrepareModalSwitch is closing panels with the cursor captured.
  /// </summary>
  static bool switching;

  /// <summary>Frame in which focus was last transferred; gameplay input is
  /// ignored for that frame.</summary>
  static int switchFrame = -1;

  /// <summary>True while a building request dialog is open.</summary>
  public static bool BuildingRequestModalOpen { get; set; }

  /// <summary>
  /// True only during the frame stamped by ConsumeGameplayFrame.
  /// </summary>
  public static bool SwitchedThisFrame => switchFrame == Time.frameCount;

  public static void ConsumeGameplayFrame() => switchFrame = Time.frameCount;

  /// <summary>False while an active edit, keyboard modal or authoritative
  /// building dialog still owns the player's next synchronous focus action.</summary>
  public static bool CanSwitchMenus => !BuildingRequestModalOpen
    && !BuildingAccessPanel.IsOpen
    && !DesignerBuildPanel.IsEditingText
    && !SimpleChatHandler.IsTyping
    && !ConsoleController.IsOpen
    && !FeedbackPanel.IsOpen
    && !FeedbackHistoryPanel.IsOpen
    && !CraftingPanel.IsOpen;

  /// <summary>
  /// Blocks shortcuts while a building dialog is open and, while the local
  /// player is typing, every key except F1-F15.
  /// </summary>
  public static bool CanUseShortcut(KeyCode key) => !BuildingRequestModalOpen
    && !BuildingAccessPanel.IsOpen
    && (!(SimpleChatHandler.IsTyping || DesignerBuildPanel.IsEditingText)
      || (key >= KeyCode.F1 && key <= KeyCode.F15));

  /// <summary>
  /// True if any listed panel or mode is open, or if the building access panel is open.
  /// </summary>
  public static bool HasKeyboardModal => !(!SimpleChatHandler.IsTyping
    && !ConsoleController.IsOpen && !RadialMenu.ShowMenu
    && !CameraSettingsPanel.IsOpen && !AnimationPreviewPanel.IsOpen
    && !EquipmentFittingPanel.IsOpen && !ItemBrowserPanel.IsOpen
    && !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen
    && !GlobeView.IsOpen
    && !ObjectInteractionMenu.IsOpen && !CraftingPanel.IsOpen
    && !BuildingRequestModalOpen)
    || BuildingAccessPanel.IsOpen;

  static bool hasCursorSnapshot;
  static CursorLockMode savedLock;
  static bool savedVisible;

  public static void RememberCursor() {
    // The first snapshot is kept until a restore spends it, so nested modals restore the cursor
    // from before the outermost one.
    if (hasCursorSnapshot) return;
    savedLock = Cursor.lockState;
    savedVisible = Cursor.visible;
    hasCursorSnapshot = true;
  }

  public static void RestoreCursor(CursorLockMode fallbackLock, bool fallbackVisible) {
    // Outside connected play, the cursor is always unlocked and visible.
    var gameplayState = GameClient.IsConnected
      && UnitySceneManager.GameState == ForeverGameState.Play;
    // A pane change inside one event still owns the cursor even when that same
    // statement closed the window that requested it. Rebuilding the captured
    // gameplay lock would otherwise hide the replacement before it draws.
    if (gameplayState && (switching || HasKeyboardModal
      || UnityUI.ShowInventory || WorldMap.IsOpen)) {
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
      return;
    }

    // The cursor remembered when the modal opened wins over the fallback; the
    // snapshot is spent by this restore.
    Cursor.lockState = !gameplayState ? CursorLockMode.None
      : hasCursorSnapshot ? savedLock : fallbackLock;
    Cursor.visible = !gameplayState || (hasCursorSnapshot ? savedVisible : fallbackVisible);
    hasCursorSnapshot = false;
  }

  /// <summary>
  /// Explicitly transfer focus to another menu/editor: optionally remembers
  /// the cursor, closes every locally owned modal and consumes this gameplay
  /// frame.
  /// </summary>
  public static void PrepareModalSwitch(bool captureCursor = true) {
    if (captureCursor) RememberCursor();
    // A switch without a cursor capture leaves switching false, so RestoreCursor calls from the
    // closes below apply the normal rules.
    switching = captureCursor;
    try {
      SimpleChatHandler.CloseInput();
      ConsoleController.ClosePanel();
      CameraSettingsPanel.ClosePanel();
      AnimationPreviewPanel.ClosePanel();
      EquipmentFittingPanel.ClosePanel();
      ItemBrowserPanel.ClosePanel();
      RadialMenu.Close();
      ObjectInteractionMenu.Close();
      CraftingPanel.ClosePanel();
      BuildingAccessPanel.ClosePanel();
    } finally {
      switching = false;
    }
    // Stamped after the closes, so gameplay ignores the remainder of this frame.
    ConsumeGameplayFrame();
  }

  /// <summary>
  /// True while a dialog, menu, map or text entry owns input, in the frame the
  /// map key is pressed or focus was switched, or while a window is being
  /// dragged.
  /// </summary>
  public static bool BlocksMovement => (!(!BuildingRequestModalOpen
      && !BuildingAccessPanel.IsOpen && !DesignerBuildPanel.IsEditingText
      && !SimpleChatHandler.IsTyping
      && !RadialMenu.ShowMenu && !WorldMap.IsOpen
      && !Input.GetKeyDown(KeyBindings.Get("map")) && !GlobeView.IsOpen && !CameraSettingsPanel.IsOpen
      && !AnimationPreviewPanel.IsOpen && !EquipmentFittingPanel.IsOpen
      && !ItemBrowserPanel.IsOpen
      && !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen
      && !UnityUI.ShowInventory && !ConsoleController.IsOpen
      && !ObjectInteractionMenu.IsOpen && !CraftingPanel.IsOpen
      && !SwitchedThisFrame) || ClientWindowLayout.IsInteracting);

  /// <summary>True while a dialog, menu, map or text entry owns input, in the
  /// frame focus was switched, while a window is being dragged, or while the
  /// pointer is over a window.</summary>
  public static bool BlocksGameplay => (!(!BuildingRequestModalOpen
    && !BuildingAccessPanel.IsOpen && !DesignerBuildPanel.IsEditingText
    && !SimpleChatHandler.IsTyping
    && !RadialMenu.ShowMenu && !WorldMap.IsOpen && !GlobeView.IsOpen && !CameraSettingsPanel.IsOpen
    && !AnimationPreviewPanel.IsOpen && !EquipmentFittingPanel.IsOpen
    && !ItemBrowserPanel.IsOpen
    && !FeedbackPanel.IsOpen && !FeedbackHistoryPanel.IsOpen
    && !UnityUI.ShowInventory && !ConsoleController.IsOpen
    && !ObjectInteractionMenu.IsOpen && !CraftingPanel.IsOpen
    && !SwitchedThisFrame) || ClientWindowLayout.IsInteracting)
    || ClientWindowLayout.PointerOverWindow;

  /// <summary>True while gameplay is blocked, a build or placement mode is
  /// active, a control key is held, or the build key is held.</summary>
  public static bool BlocksMotionGestures =>
    (!(!BlocksGameplay && !ClickToBuild.buildModeEnabled
      && !ClickToBuild.BlueprintModeEnabled && !ClickToBuild.CraftedPlacementActive
      && !Input.GetKey(KeyCode.LeftControl)
      && !Input.GetKey(KeyCode.RightControl))
    || Input.GetKey(KeyBindings.Get("build")));

  /// <summary>True while gameplay is blocked, a build or placement mode is
  /// active, the map or globe key is held, or the radial menu key is held.</summary>
  public static bool BlocksCameraScroll =>
    (!(!BlocksGameplay && !ClickToBuild.buildModeEnabled
      && !ClickToBuild.BlueprintModeEnabled && !ClickToBuild.CraftedPlacementActive
      && !Input.GetKey(KeyBindings.Get("map"))
      && !Input.GetKey(KeyBindings.Get("globe")))
    || Input.GetKey(KeyBindings.Get("radialMenu")));
}
