// Stand-in for the Unity engine (assembly UnityEngine): only the members the plugin, the game stand-in and the
// host call. Time is simulated: each frame advances it by a fixed step. The GUI records what OnGUI drew as text
// lines instead of rendering it. Engine is the host's side: it runs frames and plays the player's hands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Engine
    {
        public const float Step = 0.05f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static double Now;
        internal static KeyCode Pressed;
        internal static string Clicked;
        internal static string Typed;

        public static IList<string> Drawn { get { return GUI.Lines; } }

        public static void PressKey(KeyCode key) { Pressed = key; }
        public static void Click(string button) { Clicked = button; }
        public static void TypeText(string text) { Typed = text; }

        // One frame as Unity runs it: Update on each component, then the coroutines, then OnGUI twice: once for
        // the player's input, once to draw what follows from it.
        public static void Frame()
        {
            Now += Step;
            // Start, OnEnable and other messages are never sent here, while Unity sends Start
            // before a component's first Update.
            foreach (var b in Behaviours.ToArray()) Call(b, "Update");
            foreach (var c in Coroutines.ToArray())
                if (c.Born < Now && Now >= c.WaitUntil) c.Step();
            Coroutines.RemoveAll(c => c.Done);
            foreach (var b in Behaviours.ToArray()) Call(b, "OnGUI");
            Pressed = KeyCode.None;
            Clicked = null;
            Typed = null;
            GUI.Lines.Clear();
            foreach (var b in Behaviours.ToArray()) Call(b, "OnGUI");
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            var m = b.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[ENGINE] " + name + " threw: " + e.InnerException); }
        }
    }

    public class Object { }

    public class GameObject : Object
    {
        public string name;
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour { return (T)AddComponent(typeof(T)); }

        public MonoBehaviour AddComponent(System.Type type)
        {
            var b = (MonoBehaviour)Activator.CreateInstance(type);
            b.gameObject = this;
            Engine.Behaviours.Add(b);
            Engine.Call(b, "Awake");
            return b;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            Engine.Coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal readonly double Born = Engine.Now;
        internal double WaitUntil;
        internal bool Done;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        // Runs up to the next yield; a yielded IEnumerator runs nested to its end first.
        internal void Step()
        {
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                var wait = top.Current as WaitForSecondsRealtime;
                if (top.Current is IEnumerator) _stack.Push((IEnumerator)top.Current);
                else { WaitUntil = wait == null ? 0 : Engine.Now + wait.Seconds; return; }
            }
            Done = true;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public static class Time
    {
        /// <summary>
        /// Advances only by Engine.Step each frame, so this is simulated time, while Unity returns
        /// wall-clock seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)Engine.Now; } }
        public static float unscaledDeltaTime { get { return Engine.Step; } }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == Engine.Pressed; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed here, while Unity reports the current screen height.
        /// </summary>
        public static int height { get { return 1080; } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 13 };
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        internal static readonly List<string> Lines = new List<string>();
        public static GUISkin skin = new GUISkin();

        public static void Box(Rect position, string text) { if (text != "") Lines.Add(text); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        /// <summary>
        /// Layout calls do nothing here and the Rect and width options are ignored, while Unity
        /// uses them to position the controls.
        /// </summary>
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Lines.Add(text); }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            if (Engine.Typed != null) text = Engine.Typed;
            GUI.Lines.Add("[" + text + "]");
            return text;
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Lines.Add("<" + text + ">");
            return text == Engine.Clicked;
        }
    }
}
