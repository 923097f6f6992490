// Stand-in for Unity's immediate-mode GUI, input, screen and cursor (UnityEngine): nothing is drawn; GUI records the texts drawn each frame, and tests press buttons and keys.
using System;
using System.Collections.Generic;

namespace UnityEngine {
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

public class GUIContent {
  public GUIContent(string text) { this.text = text; }
  public string text { get; set; } = "";
}

public class GUIStyleState {
  public Color textColor { get; set; } = Color.white;
}

public class GUIStyle {
  public GUIStyle() { }
  public GUIStyle(GUIStyle other) {
    normal = new GUIStyleState { textColor = other.normal.textColor };
    fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
  }
  public GUIStyleState normal { get; set; } = new GUIStyleState();
  /// <summary>0 means the default size (13).</summary>
  public int fontSize { get; set; }
  public FontStyle fontStyle { get; set; }
  public TextAnchor alignment { get; set; }
  public bool wordWrap { get; set; }
  /// <summary>Estimated height: lines of 1.2 × font size, a character being 0.55 × font size wide when wrapping, plus 4 px padding.</summary>
  public float CalcHeight(GUIContent content, float width) {
    float size = fontSize > 0 ? fontSize : 13;
    int perLine = Math.Max(1, (int)(width / (size * 0.55f)));
    int lines = 0;
    foreach (string line in (content?.text ?? "").Split('\n')) lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
    return MathF.Ceiling(size * 1.2f) * lines + 4f;
  }
}

public sealed class GUISkin : ScriptableObject {
  public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
  public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
  public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
}

public sealed class GUILayoutOption {
  internal readonly string kind;
  internal readonly float value;
  internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
}

/// <summary>
/// Draws nothing. Every text given to Box, Label and Button in the frame is appended to <see cref="Drawn"/>; the frame loop
/// clears it with <see cref="BeginFrame"/> before the OnGUI pass. A button returns true once for each press queued by
/// <see cref="Press"/> whose text equals the button's text or, failing that, with which the button's text starts; a press
/// that no button of the frame's OnGUI pass matched is dropped by <see cref="EndFrame"/>.
/// </summary>
public static class GUI {
  public static readonly List<string> Drawn = new List<string>();
  /// <summary>Where each box text was drawn in the frame (IMGUI screen pixels, y from the top).</summary>
  public static readonly Dictionary<string, Rect> Boxes = new Dictionary<string, Rect>();
  static readonly List<string> presses = new List<string>();
  static GUISkin defaultSkin;

  /// <summary>Queues a click for a button of the next OnGUI pass showing this text (or starting with it).</summary>
  public static void Press(string text) { if (text != null) presses.Add(text); }
  internal static void BeginFrame() { Drawn.Clear(); Boxes.Clear(); }
  internal static void EndFrame() => presses.Clear();
  internal static void Draw(string text) { if (text != null) Drawn.Add(text); }
  internal static bool Click(string text) {
    Draw(text);
    if (text == null || presses.Count == 0) return false;
    int i = presses.IndexOf(text);
    if (i < 0) i = presses.FindIndex(p => text.StartsWith(p, StringComparison.Ordinal));
    if (i < 0) return false;
    presses.RemoveAt(i);
    return true;
  }

  public static Color color { get; set; } = Color.white;
  public static int depth { get; set; }
  public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }
  public static void Box(Rect position, string text) { Draw(text); if (text != null) Boxes[text] = position; }
  public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
  public static bool Button(Rect position, string text) => Click(text);
  public static void DrawTexture(Rect position, Texture image) { }
  public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
  public static void EndScrollView() { }
}

public static class GUILayout {
  public static void BeginArea(Rect screenRect) { }
  public static void EndArea() { }
  public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
  public static void EndScrollView() { }
  public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);
  public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text);
  public static bool Button(string text, params GUILayoutOption[] options) => GUI.Click(text);
  public static void Space(float pixels) { }
  public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
}

public enum KeyCode { None = 0, Escape = 27, F7 = 288, F9 = 290 }

/// <summary>Keys pressed with <see cref="Press"/> are down until the frame loop calls <see cref="EndFrame"/> at the end of the frame.</summary>
public static class Input {
  static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
  /// <summary>Makes GetKeyDown(key) and GetKey(key) true for the next frame (or the rest of the current one).</summary>
  public static void Press(KeyCode key) => down.Add(key);
  internal static void EndFrame() => down.Clear();
  public static bool GetKeyDown(KeyCode key) => down.Contains(key);
  public static bool GetKey(KeyCode key) => down.Contains(key);
  public static Vector3 mousePosition { get; set; }
}

public static class Screen {
  public static int width { get; set; } = 1920;
  public static int height { get; set; } = 1080;
}

public enum CursorLockMode { None, Locked, Confined }
public static class Cursor {
  public static CursorLockMode lockState { get; set; }
  public static bool visible { get; set; } = true;
}
}
