// Stand-in for the Unity engine: only the members the mod calls, plus the host's input for the next
// frame and a record of what each OnGUI drew, so the example host and the tests can play the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextAnchor { MiddleCenter }
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        public HideFlags hideFlags;
    }

    public class MonoBehaviour : Object { }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            _components.Add(component);
            Call(component, "Awake");
            return component;
        }

        /// <summary>Calls the named method (Start, Update, OnGUI) on every component, private ones too, as the engine does.</summary>
        public void SendMessage(string name)
        {
            foreach (var component in _components.ToArray())
                Call(component, name);
        }

        private static void Call(MonoBehaviour component, string name)
        {
            var method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null)
                method.Invoke(component, null);
        }
    }

    /// <summary>The frame clock; the host moves it on.</summary>
    public static class Time
    {
        public static float time;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>The host's input for the next frame: a key, the text the next field takes, the label the next OnGUI clicks.</summary>
    public static class Input
    {
        public static KeyCode Key;
        public static string Typed;
        public static string Click;

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Key; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
        public static float Min(float a, float b) { return a < b ? a : b; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    /// <summary>A texture for the renderer, of which there is none here: its pixels go nowhere.</summary>
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
            fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        /// <summary>A rough measure: a glyph is half the font size wide, a line 1.2 font sizes high.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var size = fontSize > 0 ? fontSize : 13;
            var inner = Math.Max(1f, width - padding.left - padding.right);
            var lines = wordWrap ? Math.Max(1, (int)Math.Ceiling(content.text.Length * size * 0.5f / inner)) : 1;
            return lines * size * 1.2f + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static Color color = new Color(1f, 1f, 1f);
        /// <summary>What OnGUI drew, with the alpha of GUI.color at the time; the host clears it each frame.</summary>
        public static readonly List<(string text, float alpha)> Drawn = new List<(string text, float alpha)>();

        public static void DrawTexture(Rect position, Texture2D image) { }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add((text, color.a)); }
    }

    /// <summary>The window calls; a click or typed text the host queued is taken by the first control that matches.</summary>
    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            Label(text);
            func(id);
            return screenRect;
        }

        public static string TextField(string text)
        {
            if (Input.Typed != null)
            {
                text = Input.Typed;
                Input.Typed = null;
            }
            Label("> " + text);
            return text;
        }

        public static bool Toggle(bool value, string text)
        {
            if (Clicked(text))
                value = !value;
            Label((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        public static bool Button(string text)
        {
            Label("[" + text + "]");
            return Clicked(text);
        }

        public static void Label(string text) { GUI.Drawn.Add((text, GUI.color.a)); }

        private static bool Clicked(string text)
        {
            if (Input.Click != text)
                return false;
            Input.Click = null;
            return true;
        }
    }
}
