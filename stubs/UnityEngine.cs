// Stand-in for the Unity engine's immediate-mode GUI: it draws nothing. The host gives the player's input for
// a frame (the text typed into a text area, the button clicked) and calls OnGUI with it; in the call after,
// without input, labels and window titles are written to the console.
using System;

namespace UnityEngine
{
    public class Color
    {
        public static readonly Color red = new Color(), white = new Color();
    }

    public struct Rect
    {
        /// <summary>
        /// Stores nothing, unlike Unity's Rect, which keeps position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public class GUIStyle
    {
        public int fontSize;
        public RectOffset padding;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            padding = other.padding;
        }
    }

    public class GUISkin
    {
        public GUIStyle GetStyle(string name) => new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at one sixtieth of a second here; in Unity it is the last frame's duration.
        /// </summary>
        public static float deltaTime = 1 / 60f;
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        // The player's input for this frame, set by the host; null in the call that only shows.
        public static string typedText, clickedButton;

        static void Show(string text)
        {
            if (typedText == null && clickedButton == null && text != "") { Console.WriteLine(text); }
        }

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginVertical(string text, string style, params GUILayoutOption[] options) => Show("== " + text + " ==");
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }

        public static void Label(string text, GUIStyle style) => Show(text);

        public static string TextArea(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            text += typedText;
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => text == clickedButton;
    }
}
