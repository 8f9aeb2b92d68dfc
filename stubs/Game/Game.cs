// Stand-in for the game's own assembly (not the real game): scenes, add-on starts, events,
// messages, timing, locks and the other globals ValriNex calls. The host plays the game's loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin = new GUISkin();
}

/// <summary>Marks a class the game starts in the given scene; once means only the first time.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, SpaceCentre = 5, Flight = 7, TrackingStation = 8 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class KSPUtil
{
    /// <summary>The game's folder, ending in a slash; GameData lies under it.</summary>
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
}

/// <summary>Events with real subscribe and fire.</summary>
public class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action a) { handlers.Add(a); }
    public void Remove(Action a) { handlers.Remove(a); }
    public void Fire() { foreach (Action a in handlers.ToArray()) a(); }
}
public class EventData<T>
{
    readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> a) { handlers.Add(a); }
    public void Remove(Action<T> a) { handlers.Remove(a); }
    public void Fire(T value) { foreach (Action<T> a in handlers.ToArray()) a(value); }
}
public class EventData<T1, T2>
{
    readonly List<Action<T1, T2>> handlers = new List<Action<T1, T2>>();
    public void Add(Action<T1, T2> a) { handlers.Add(a); }
    public void Fire(T1 one, T2 two) { foreach (Action<T1, T2> a in handlers.ToArray()) a(one, two); }
}
public static class GameEvents
{
    public struct HostedFromToAction<A, B>
    {
        public A host;
        public B from, to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }
    public static class CommNet
    {
        public static readonly EventVoid OnNetworkInitialized = new EventVoid();
    }
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
    public static readonly EventData<HostedFromToAction<Vessel, CelestialBody>> onVesselSOIChanged = new EventData<HostedFromToAction<Vessel, CelestialBody>>();
    public static readonly EventData<Vector3d, Vector3d> onFloatingOriginShift = new EventData<Vector3d, Vector3d>();
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER }

/// <summary>Messages on the screen: kept, and written to the console.</summary>
public class ScreenMessages : MonoBehaviour
{
    public static ScreenMessages Instance;
    public static readonly List<string> Shown = new List<string>();
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Shown.Add(message);
        Console.WriteLine("[screen] " + message);
    }
}

/// <summary>Calls registered in a stage of the frame; the host runs them in order of stage.</summary>
public static class TimingManager
{
    public enum TimingStage { ObscenelyEarly, Early, Earlyish, Normal, FashionablyLate, Late }
    public static readonly List<KeyValuePair<TimingStage, Action>> Updates = new List<KeyValuePair<TimingStage, Action>>(),
        FixedUpdates = new List<KeyValuePair<TimingStage, Action>>(), LateUpdates = new List<KeyValuePair<TimingStage, Action>>();
    public static void UpdateAdd(TimingStage stage, Action a) { Updates.Add(new KeyValuePair<TimingStage, Action>(stage, a)); }
    public static void FixedUpdateAdd(TimingStage stage, Action a) { FixedUpdates.Add(new KeyValuePair<TimingStage, Action>(stage, a)); }
    public static void LateUpdateAdd(TimingStage stage, Action a) { LateUpdates.Add(new KeyValuePair<TimingStage, Action>(stage, a)); }
    /// <summary>Runs one list's calls in the stages from first to last, earliest stage first.</summary>
    public static void Run(List<KeyValuePair<TimingStage, Action>> calls, TimingStage first = TimingStage.ObscenelyEarly, TimingStage last = TimingStage.Late)
    {
        foreach (var c in calls.Where(c => c.Key >= first && c.Key <= last).OrderBy(c => c.Key).ToList()) c.Value();
    }
}

[Flags]
public enum ControlTypes : ulong { CAMERACONTROLS = 1, MAP_UI = 2 }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes what, string id) { Locks[id] = what; }
    public static void RemoveControlLock(string id) { Locks.Remove(id); }
}

/// <summary>The assemblies the game has loaded from GameData, by name.</summary>
public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public readonly string name;
        public readonly Assembly assembly;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; name = assembly.GetName().Name; }
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

/// <summary>A curve through keys.</summary>
public class DoubleCurve
{
    readonly List<KeyValuePair<double, double>> keys = new List<KeyValuePair<double, double>>();
    public void Add(double time, double value) { keys.Add(new KeyValuePair<double, double>(time, value)); keys.Sort((a, b) => a.Key.CompareTo(b.Key)); }
}

public class GameVariables
{
    public static GameVariables Instance = new GameVariables();
    /// <summary>The ground stations' range by tracking-station level (0 to 1), in metres.</summary>
    public DoubleCurve GetDSNRangeCurve()
    {
        var c = new DoubleCurve();
        c.Add(0, 2e9); c.Add(0.5, 5e10); c.Add(1, 2.5e11);
        return c;
    }
}

namespace FinePrint.Utilities
{
    public static class CelestialUtilities
    {
        /// <summary>How far the sun's system reaches: the farthest apoapsis of the bodies round it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double GetSolarExtents()
        {
            CelestialBody sun = Planetarium.fetch?.Sun;
            return FlightGlobals.Bodies.Where(b => b.orbit != null && b.referenceBody == sun).Select(b => b.orbit.ApR).DefaultIfEmpty(0).Max();
        }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue, onFalse;
        public void SetTrue(bool makeCall = true) { if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { if (makeCall) onFalse?.Invoke(); }
    }

    public delegate void Callback();

    /// <summary>The toolbar: the buttons that add-ons put on it.</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags] public enum AppScenes { FLIGHT = 1, MAPVIEW = 2, TRACKSTATION = 4, SPACECENTER = 8 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleIn, Texture texture)
        {
            var button = new GameObject("button").AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue; button.onFalse = onFalse;
            Buttons.Add(button);
            return button;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }
}
