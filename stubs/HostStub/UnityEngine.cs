/*
 * Stand-in of the host engine's UnityEngine calls that the mod makes. It renders nothing: GUI
 * labels and buttons go to the Verse.HostUI recorder, and coroutines are stepped by the start's
 * frame loop through MonoBehaviour.RunFrame.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public Vector2 position => new Vector2(x, y);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
        public static Color cyan => new Color(0, 1, 1);
        public static Color magenta => new Color(1, 0, 1);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Compares each channel exactly, while Unity's Color equality allows a small tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Matrix4x4 { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }
    public enum KeyCode { None, C, H }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Copies only alignment and fontSize, where Unity copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; fontSize = other.fontSize; } }
        public static GUIStyle none => new GUIStyle();
    }

    public class Event
    {
        /// <summary>
        /// A plain field that stays null unless it is set. Unity fills it with the event being
        /// handled during OnGUI.
        /// </summary>
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public bool control, shift;
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix;
        public static void Label(Rect rect, string text) => Verse.HostUI.Record("label", text, rect);
        public static void Label(Rect rect, string text, GUIStyle style) => Label(rect, text);
        /// <summary>
        /// An empty text makes an invisible button that is matched only by its rect. Unity still
        /// draws a button here.
        /// </summary>
        public static bool Button(Rect rect, string text) => Verse.HostUI.Button(text, rect, string.IsNullOrEmpty(text));
        public static bool Button(Rect rect, string text, GUIStyle style) => Button(rect, text);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Does nothing, while Unity rotates GUI.matrix about the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;
        public static float Clamp(float f, float min, float max) => f < min ? min : f > max ? max : f;
        public static int Clamp(int f, int min, int max) => f < min ? min : f > max ? max : f;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static float value => (float)rng.NextDouble();
    }

    /// <summary>Frame time; the start advances it by one sixtieth of a second per tick.</summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime = 1f / 60f;
        /// <summary>
        /// Follows the stepped game time, where in Unity it is real time since startup.
        /// </summary>
        public static float realtimeSinceStartup => time;
    }

    public class Object
    {
        public string name;
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }
        /// <summary>
        /// Returns a new component that is not attached to this object. Unity attaches it and runs
        /// its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => new T();
    }

    public class Component : Object { }
    public class Behaviour : Component { }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal MonoBehaviour owner;
        public bool Finished => stack.Count == 0;
    }

    /// <summary>
    /// Holds the coroutines it starts; RunFrame steps each one, honouring WaitForSeconds against
    /// Time.time and nested IEnumerators.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            running.Add(c);
            Step(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => running.Remove(routine);

        public static int RunningCount => running.Count;

        public static void RunFrame()
        {
            foreach (var c in running.ToArray())
                if (running.Contains(c) && Time.time >= c.resumeAt) Step(c);
        }

        private static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Verse.Log.Error("Coroutine threw: " + ex); running.Remove(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.resumeAt = Time.time + w.seconds; return;
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    // Any other value, including a Coroutine, resumes at the next frame. Unity
                    // waits for a yielded Coroutine to finish.
                    default: return;
                }
            }
            running.Remove(c);
        }
    }
}
