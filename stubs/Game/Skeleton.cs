// Stand-in for the game's own assembly (not the real game): only what ValriNex calls.
using System;
using System.Collections.Generic;
using UnityEngine;
public struct Vector3d { }
public class CelestialBody : MonoBehaviour { }
public class ConfigNode { }
public class Vessel : MonoBehaviour { }
public class Sun : MonoBehaviour { }
public class SunFlare : MonoBehaviour { }
public class FlightIntegrator : MonoBehaviour { }
public class PartModule : MonoBehaviour { }
public enum GameScenes { }

/// <summary>Marks a class the game starts in the given scene; once means only the first time.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu, SpaceCentre, Flight, TrackingStation, EveryScene }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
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
    public static readonly EventData<Vector3d> onFloatingOriginShift = new EventData<Vector3d>();
}
namespace CommNet
{
    public class CommNode { }
    public class CommNetwork
    {
        protected virtual bool SetNodeConnection(CommNode a, CommNode b) { return false; }
    }
    public class CommNetHome : MonoBehaviour { }
}
namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton : MonoBehaviour { }
}
