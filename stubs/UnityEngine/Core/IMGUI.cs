// Stand-in for UnityEngine's immediate-mode GUI (not Unity's code): only what the project calls.
// Plain: nothing is laid out or drawn. OnGUI runs once a frame (StudyPlayerLoop); each button or toggle drawn is
// remembered, and the host's "click TEXT" presses the one with that text on the next OnGUI; "dump" lists
// what the last pass drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; richText = other.richText; fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }

    public static partial class GUI
    {
        static GUISkin defaultSkin;
        public static GUISkin skin { get => defaultSkin ??= ScriptableObject.CreateInstance<GUISkin>(); set => defaultSkin = value; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>Set when a control's value changed during this OnGUI.</summary>
        public static bool changed { get; set; }

        public static void Label(Rect position, string text) => Imgui.Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Text(text);
        public static void Box(Rect position, string text) => Imgui.Text(text);
        public static void Box(Rect position, string text, GUIStyle style) => Imgui.Text(text);
        public static bool Button(Rect position, string text) => Imgui.Control(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Imgui.Control(text);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
    }

    public static partial class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text, GUIStyle style) => Imgui.Text(text);
        public static bool Button(string text) => Imgui.Control(text);
        public static bool Toggle(bool value, string text) => Imgui.Control(text) ? !value : value;
        public static float HorizontalSlider(float value, float leftValue, float rightValue) => value;
    }

    /// <summary>Stand-in plumbing (not a Unity API): the controls of the last OnGUI pass and a queued click.</summary>
    internal static class Imgui
    {
        // (text, is a button or toggle) in drawing order
        static List<(string text, bool control)> drawing = new List<(string, bool)>(), drawn = new List<(string, bool)>();
        static string pressed;

        internal static void Reset() { drawing.Clear(); drawn.Clear(); pressed = null; GUI.matrix = Matrix4x4.identity; GUI.changed = false; GUI.skin = null; }

        internal static void Text(string text) { if (!string.IsNullOrEmpty(text)) drawing.Add((text, false)); }

        internal static bool Control(string text)
        {
            drawing.Add((text, true));
            if (pressed == null || text != pressed) return false;
            pressed = null;
            GUI.changed = true;
            return true;
        }

        /// <summary>One OnGUI pass of every script: calls the message on each.</summary>
        internal static void Pass(IEnumerable<MonoBehaviour> scripts)
        {
            drawing = new List<(string, bool)>();
            foreach (var s in scripts)
            {
                GUI.matrix = Matrix4x4.identity; GUI.changed = false;
                EngineHost.Send(s, "OnGUI");
            }
            drawn = drawing;
            pressed = null;
        }

        /// <summary>The text of a button or toggle drawn last frame equal to what (else containing it), or null.</summary>
        internal static string Find(string what)
        {
            string contains = null;
            foreach (var (t, control) in drawn)
            {
                if (!control) continue;
                if (t == what) return t;
                if (contains == null && t != null && t.Contains(what)) contains = t;
            }
            return contains;
        }

        internal static void Press(string text) => pressed = text;

        /// <summary>What the last OnGUI pass drew ([button] before a button's or toggle's text), or null for nothing.</summary>
        internal static string Dump()
        {
            if (drawn.Count == 0) return null;
            var sb = new System.Text.StringBuilder("[IMGUI]\n");
            foreach (var (t, control) in drawn) sb.Append(control ? "  [button] " : "  ").Append((t ?? "").Replace("\n", "\\n")).Append('\n');
            return sb.ToString().TrimEnd('\n');
        }
    }
}
