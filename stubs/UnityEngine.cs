// Stand-in for the Unity engine (UnityEngine): live objects, behaviours with Invoke, the keyboard,
// the clock and the immediate-mode GUI. There is no renderer: GUI.Label writes its text as a line to
// standard output and everything else that draws does nothing. PlayerLoop.RunFrame plays one frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum KeyCode { BackQuote, LeftArrow, RightArrow, F5, F8, F9, F10 }

    public enum TextAnchor { UpperCenter, MiddleCenter }

    public enum FontStyle { Normal, Bold }

    public static class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>Every key of a frame is pressed in that frame.</summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Unity's value stays fixed for the whole frame, but this clock moves on between reads
        /// within one frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 by 1080, where Unity reports the real screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class PlayerLoop
    {
        /// <summary>
        /// One frame: the keys held, then the due Invoke calls, then Update, then OnGUI of every
        /// live behaviour.
        /// </summary>
        public static void RunFrame(IEnumerable<KeyCode> keys)
        {
            Input.Held = new HashSet<KeyCode>(keys);
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.RunDueInvokes();
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.Call("Update");
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.Call("OnGUI");
        }
    }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new List<Object>();

        public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        /// <summary>There are no scenes to change, so every object lives on.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Nothing ever leaves Live, so every object made so far is found, whereas Unity skips
        /// destroyed and inactive objects.
        /// </summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().ToArray());
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) : base(NewPointer()) { }

        /// <summary>Builds T through its (IntPtr) constructor, then runs its Awake.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP.");
            T component = (T)Activator.CreateInstance(typeof(T), NewPointer());
            component.Call("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        private readonly List<(string Name, float Due)> _invokes = new List<(string Name, float Due)>();

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        public void Invoke(string methodName, float time) => _invokes.Add((methodName, Time.unscaledTime + time));

        public void CancelInvoke(string methodName) => _invokes.RemoveAll(invoke => invoke.Name == methodName);

        internal void RunDueInvokes()
        {
            float now = Time.unscaledTime;
            foreach ((string Name, float Due) invoke in _invokes.Where(invoke => invoke.Due <= now).ToList())
            {
                _invokes.Remove(invoke);
                Call(invoke.Name);
            }
        }

        internal void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        /// <summary>
        /// The position is dropped, unlike Unity's Rect, which keeps it.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }

        public static GUIContent none { get; } = new GUIContent();

        public string text = "";
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize = 12;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        /// <summary>No font is loaded: each character is taken as half the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.5f, fontSize);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Console.WriteLine(text);

        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void Box(Rect position, GUIContent content) { }
    }
}
