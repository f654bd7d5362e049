/*
 * Holds one caption at a time: Show formats and times it, Clear drops it, and Draw paints it with
 * Unity's immediate-mode GUI near the top of the screen.
 */
using UnityEngine;

namespace HuginWhispers
{
    /// <summary>
    /// A screen caption for a custom raven call: name and line, fading out over the
    /// last second, replaced by the next call. It is drawn only while a local player
    /// exists; otherwise it is dropped.
    /// </summary>
    internal static class Overlay
    {
        /// <summary>
        /// Alpha is the time left divided by this, clamped to 0..1: a 5 s caption stays opaque for
        /// 4 s and is half transparent at 0.5 s left.
        /// </summary>
        private const float FadeSeconds = 1f;
        private static string _text;
        private static bool _munin;
        private static float _until;
        private static GUIStyle _label;
        private static Texture2D _bgHugin;
        private static Texture2D _bgMunin;

        internal static void Show(bool munin, string ravenName, string line, float seconds)
        {
            var color = munin ? "#C8102E" : "#FFC94A";
            var body = munin ? line : "<color=#FFE6BF>" + line + "</color>";
            _text = "<b><color=" + color + ">" + ravenName + "</color></b>:  " + body;
            _munin = munin;
            _until = Time.time + seconds;
        }

        internal static void Clear()
        {
            _text = null;
        }

        internal static void Draw()
        {
            if (_text == null)
                return;
            var left = _until - Time.time;
            if (left <= 0f || Player.m_localPlayer == null)
            {
                _text = null;
                return;
            }
            // Built here because GUI.skin is usable only during OnGUI; the texture checks also
            // rebuild them after Unity destroys them.
            if (_label == null || _bgHugin == null || _bgMunin == null)
            {
                _label = new GUIStyle(GUI.skin.label);
                _label.richText = true;
                _label.wordWrap = true;
                _label.alignment = TextAnchor.MiddleCenter;
                _label.normal.textColor = new Color(0.93f, 0.93f, 0.93f);
                _bgHugin = Solid(new Color(0.06f, 0.05f, 0.04f, 0.62f));
                _bgMunin = Solid(new Color(0.03f, 0.01f, 0.01f, 0.78f));
            }
            // Scales from 1080p and is clamped: 720 px gives 0.67, raised to 0.7, so the font is
            // 15 px.
            var k = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            _label.fontSize = Mathf.RoundToInt(22f * k);
            _label.padding = new RectOffset(Mathf.RoundToInt(18f * k), Mathf.RoundToInt(18f * k), Mathf.RoundToInt(10f * k), Mathf.RoundToInt(10f * k));
            var width = Mathf.Min(1000f * k, Screen.width * 0.8f);
            var height = _label.CalcHeight(new GUIContent(_text), width);
            var rect = new Rect((Screen.width - width) / 2f, Screen.height * 0.11f, width, height);
            // The old color is restored so later GUI drawing is not faded as well.
            var oldColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(left / FadeSeconds));
            GUI.DrawTexture(rect, _munin ? _bgMunin : _bgHugin);
            GUI.Label(rect, _text, _label);
            GUI.color = oldColor;
        }

        private static Texture2D Solid(Color c)
        {
            // DrawTexture stretches this 1x1 texture over the rect; HideAndDontSave keeps it out
            // of the scene.
            var t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
