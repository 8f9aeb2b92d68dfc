// Stand-in for the Unity engine (not the real engine): clock, keys, log, platform, finds and the
// immediate-mode GUI. The host sets the clock and the keys; the GUI records what is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The clock, moved on by the host each frame.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
        public static float timeSinceLevelLoad { get; set; }
    }

    public enum KeyCode { F10, LeftShift, RightShift, LeftControl, RightControl }

    /// <summary>Keys and the mouse as the host sets them: Held keys are down, Pressed ones went down this frame.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Pressed = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    /// <summary>Writes the console.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("error: " + message); }
    }

    public enum RuntimePlatform { WindowsEditor, WindowsPlayer, OSXPlayer, LinuxPlayer }

    public static class Application
    {
        public static bool isPlaying => true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
    }

    public static class Screen
    {
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>Memory sizes in MB, as the host's machine is described to the add-on.</summary>
        public static int graphicsMemorySize { get; set; } = 4096;
        public static int systemMemorySize { get; set; } = 16384;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public static class Physics
    {
        public static void SyncTransforms() { }
    }

    public class GUISkin { }
    public class GUILayoutOption { }

    /// <summary>The immediate-mode GUI: records each line drawn, and a button whose text the host set in Click answers true once.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin;
        public static readonly List<string> Drawn = new List<string>();
        public static string Click;
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static Rect Window(int id, Rect rect, GUI.WindowFunction draw, string title, params GUILayoutOption[] options)
        {
            GUI.Drawn.Add("[" + title + "]");
            draw(id);
            return rect;
        }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Drawn.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Drawn.Add("(" + text + ")");
            if (GUI.Click != text) return false;
            GUI.Click = null;
            return true;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 at, params GUILayoutOption[] options) => at;
        public static void EndScrollView() { }
    }
}
