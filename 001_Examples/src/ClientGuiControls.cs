using System;
using UnityEngine;

/// <summary>
/// Shared Immediate Mode controls. Labels are measured through
/// GUILayoutUtility.GetRect so buttons are sized to their content and expand
/// to the available width.
/// </summary>
public static class ClientGuiControls {
  public static int SelectionGrid(int selected, string[] labels, int columns,
    bool pointerInsideViewport) {
    // Columns must be positive; with zero, the row loop never ends for a non-empty label list.
    for (var row = 0; row * columns < labels.Length; row++) {
      GUILayout.BeginHorizontal();
      for (var column = 0; column < columns; column++) {
        var index = row * columns + column;
        if (index >= labels.Length) break;
        // Each button gets a fresh style, so the state overrides never touch the shared skin.
        var style = new GUIStyle(GUI.skin.button);
        var content = new GUIContent(labels[index]);
        var rect = GUILayoutUtility.GetRect(content, style, GUILayout.ExpandWidth(true));
        // Hover styling applies only while the pointer is inside the viewport.
        var hovered = pointerInsideViewport && rect.Contains(Event.current.mousePosition);
        style.normal = index == selected ? style.onNormal : hovered
          ? style.hover : style.normal;
        // Copying normal into hover stops IMGUI's own hover from appearing outside the viewport.
        style.hover = style.normal;
        if (GUI.Button(rect, content, style)) selected = index;
      }
      GUILayout.EndHorizontal();
    }
    return selected;
  }
}
