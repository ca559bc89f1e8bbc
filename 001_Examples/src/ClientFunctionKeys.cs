/*
 * Routes F1 through F15 key events seen in OnGUI into a shared router and hands them back to
 * GetKeyDown callers. Bootstrap clears the router and creates one persistent owner object before
 * the first scene loads. OnGUI records each down or up by key index and frame number, and
 * GetKeyDown asks the router to consume a press.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Delivers F1-F15 presses observed by IMGUI to GetKeyDown callers, each press
/// once, through a frame-stamped router from forever.RuntimeSupport. Other
/// keys fall back to Input.GetKeyDown.
/// </summary>
[DefaultExecutionOrder(-32000)]
public sealed class ClientFunctionKeys : MonoBehaviour {
  static readonly forever.RuntimeSupport.FunctionKeyPressRouter presses =
    new forever.RuntimeSupport.FunctionKeyPressRouter();
  static readonly bool diagnostics = Array.IndexOf(
    Environment.GetCommandLineArgs(), "-functionKeyDiagnostics") >= 0;

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void Bootstrap() {
    presses.Reset();
    var owner = new GameObject("ClientFunctionKeys");
    DontDestroyOnLoad(owner);
    // DontDestroyOnLoad keeps this component alive across scene loads, so OnGUI keeps observing
    // keys.
    owner.AddComponent<ClientFunctionKeys>();
  }

  public static bool GetKeyDown(KeyCode key) {
    if (key < KeyCode.F1 || key > KeyCode.F15) return Input.GetKeyDown(key);
    // Keys map to indices from zero: F1 is 0, F15 is 14.
    var consumed = presses.Consume((int)key - (int)KeyCode.F1, Time.frameCount);
    if (consumed && diagnostics)
      Debug.Log("[FunctionKeys] dispatched=" + key
        + ";frame=" + Time.frameCount);
    return consumed;
  }

  void OnGUI() {
    // The lowest depth makes this OnGUI receive events before other GUI scripts.
    GUI.depth = int.MinValue;
    var routedEvent = Event.current;
    if (routedEvent.type != EventType.KeyDown && routedEvent.type != EventType.KeyUp) return;
    KeyCode key = routedEvent.keyCode;
    if (key < KeyCode.F1 || key > KeyCode.F15) return;
    bool down = routedEvent.type == EventType.KeyDown;
    if (down && diagnostics) Debug.Log("[FunctionKeys] gui=" + key
      + ";frame=" + Time.frameCount
      + ";legacyDown=" + Input.GetKeyDown(key)
      + ";legacyHeld=" + Input.GetKey(key)
      + ";chat=" + SimpleChatHandler.IsTyping
      + ";keyboardControl=" + GUIUtility.keyboardControl);
    presses.Observe((int)key - (int)KeyCode.F1, down, Time.frameCount);
    // Using the event stops later OnGUI handlers from seeing this function key as a KeyDown or
    // KeyUp.
    routedEvent.Use();
  }

  void OnApplicationFocus(bool focused) {
    if (!focused) presses.Reset();
  }
}
