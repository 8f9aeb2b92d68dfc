// Stand-in for the game's own assembly (not the real game): bodies, orbits, crafts and the
// globals that hold them. The host makes the bodies and places them; nothing here flies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ITargetable { }

public class CelestialBody : MonoBehaviour, ITargetable
{
    public string bodyName, bodyDisplayName;
    public string displayName => bodyDisplayName;
    public double Radius, atmosphereDepth, sphereOfInfluence = double.PositiveInfinity, rotationPeriod, solarDayLength;
    public bool atmosphere, isHomeWorld, isStar;
    public Orbit orbit;
    public CelestialBody referenceBody;
    public readonly List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public GameObject scaledBody;
    public MapObject MapObject;
    public Planetarium.CelestialFrame BodyFrame = new Planetarium.CelestialFrame();
    /// <summary>Where the body is in the world, from the floating origin.</summary>
    public Vector3d position;

    /// <summary>The body's frame update: its solar day from its turn and its year; negative where they run against each other.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CBUpdate()
    {
        double year = orbit == null ? 0 : orbit.period;
        solarDayLength = year > 0 && rotationPeriod != 0 ? 1 / (1 / rotationPeriod - 1 / year) : rotationPeriod;
    }
}

/// <summary>A Kepler orbit in the reference body's equatorial plane.</summary>
public class Orbit
{
    public double semiMajorAxis, eccentricity, period, meanAnomalyAtEpoch;
    public CelestialBody referenceBody;
    public double ApR => semiMajorAxis * (1 + eccentricity);

    public Vector3d getPositionAtUT(double ut)
    {
        double mean = meanAnomalyAtEpoch + (period > 0 ? 2 * Math.PI * ut / period : 0), e = eccentricity, E = mean;
        for (int i = 0; i < 30; i++) E -= (E - e * Math.Sin(E) - mean) / (1 - e * Math.Cos(E));
        var local = new Vector3d(semiMajorAxis * (Math.Cos(E) - e), 0, semiMajorAxis * Math.Sqrt(1 - e * e) * Math.Sin(E));
        return (referenceBody == null ? Vector3d.zero : referenceBody.position) + local;
    }
}

public class OrbitDriver
{
    public Orbit orbit;
    /// <summary>The craft's place from its body.</summary>
    public Vector3d pos;
    public Vessel vessel;
    /// <summary>Puts the craft where its orbit and body say.</summary>
    public void updateFromParameters()
    {
        if (vessel != null && orbit?.referenceBody != null) vessel.SetPosition(orbit.referenceBody.position + pos);
    }
}

public class Vessel : MonoBehaviour, ITargetable
{
    public Guid id = Guid.NewGuid();
    public string vesselName;
    public CelestialBody mainBody;
    public OrbitDriver orbitDriver;
    public bool packed;
    Vector3d at;
    public Vector3d GetWorldPos3D() => at;
    /// <summary>Moves the craft, world position and transform together.</summary>
    public void SetPosition(Vector3d where) { at = where; transform.position = (Vector3)where; }
}

public class MapObject : MonoBehaviour
{
    public CelestialBody celestialBody;
    public Vessel vessel;
    public CelestialBody GetReferenceBody() => celestialBody ?? vessel?.mainBody;
}

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static bool overrideOrbit, ready;
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : null;
    public static CelestialBody GetBodyByName(string name) => Bodies.FirstOrDefault(b => b.bodyName == name);
    public static CelestialBody GetHomeBody() => Bodies.FirstOrDefault(b => b.isHomeWorld);
    public ITargetable VesselTarget { get; private set; }
    public void SetVesselTarget(ITargetable target, bool overrideInputLock) { VesselTarget = target; }

    /// <summary>Gets the active craft ready to have its orbit set: its body's place goes on to the craft.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepForOrbitSet()
    {
        if (ActiveVessel != null && ActiveVessel.orbitDriver != null) ActiveVessel.orbitDriver.updateFromParameters();
    }
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public static QuaternionD Rotation = QuaternionD.identity;
    public static double UniversalTime;
    public CelestialBody Sun;
    public static double GetUniversalTime() => UniversalTime;

    /// <summary>A body's own axes, in the planetarium's frame.</summary>
    public class CelestialFrame
    {
        public Vector3d X = new Vector3d(1, 0, 0), Y = new Vector3d(0, 1, 0), Z = new Vector3d(0, 0, 1);
        public Vector3d WorldToLocal(Vector3d v) => new Vector3d(Vector3d.Dot(v, X), Vector3d.Dot(v, Y), Vector3d.Dot(v, Z));
    }
}

/// <summary>The scaled (map) world: the real one shrunk by ScaleFactor, its origin moved by totalOffset.</summary>
public class ScaledSpace : MonoBehaviour
{
    public static ScaledSpace Instance;
    public static float ScaleFactor = 6000f;
    public static float InverseScaleFactor => 1f / ScaleFactor;
    static Vector3d totalOffset;

    public static Vector3d LocalToScaledSpace(Vector3d local) => local * InverseScaleFactor - totalOffset;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3d ScaledToLocalSpace(Vector3d scaled) => (scaled + totalOffset) * ScaleFactor;
}

public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public CelestialBody sun;
    Light scaledSunLight;
}

public class SunFlare : MonoBehaviour
{
    public CelestialBody sun;
    public float brightnessMultiplier = 1f;
}

/// <summary>A craft's heat for one physics step: the fluxes it takes from its sun and its body.</summary>
public class FlightIntegrator : MonoBehaviour
{
    public static CelestialBody sunBody;
    protected CelestialBody currentMainBody;
    public double solarFlux, bodyAlbedoFlux, bodyEmissiveFlux, atmosphereTemperatureOffset;
    public Vessel Vessel => GetComponent<Vessel>();

    /// <summary>The sun's light on the craft: its power spread over the sphere out to the craft, or none
    /// when a body's scaled model (an enabled sphere collider on it) stands on the line from the craft to the sun's model.</summary>
    protected void SunBodyFlux()
    {
        Vessel craft = Vessel;
        currentMainBody = craft.mainBody;
        CelestialBody sun = sunBody ?? Planetarium.fetch.Sun;
        Vector3d from = ScaledSpace.LocalToScaledSpace(craft.transform.position), to = sun.scaledBody.transform.position;
        double d = (sun.position - craft.GetWorldPos3D()).magnitude;
        solarFlux = Shadowed(from, to, sun) ? 0 : PhysicsGlobals.SolarLuminosity / (4 * Math.PI * d * d);
    }

    static bool Shadowed(Vector3d from, Vector3d to, CelestialBody sun)
    {
        foreach (CelestialBody b in FlightGlobals.Bodies)
        {
            if (b == sun || b.scaledBody == null) continue;
            Vector3d centre = b.scaledBody.transform.position, line = to - from;
            double t = Math.Max(0, Math.Min(1, Vector3d.Dot(centre - from, line) / line.sqrMagnitude));
            double gap = (from + line * t - centre).magnitude;
            foreach (SphereCollider shape in b.scaledBody.GetComponents<SphereCollider>())
                if (shape.enabled && gap < shape.radius * b.scaledBody.transform.lossyScale.x) return true;
        }
        return false;
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Flying }
    public Vessel vessel;
}

/// <summary>A ground experiment that turns a model toward the body it tracks.</summary>
public class ModuleGroundSciencePart : PartModule
{
    CelestialBody trackingBody;
    Transform trackingTransformScaled;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStart(StartState state) { trackingBody = Planetarium.fetch?.Sun; }
}

public class PhysicsGlobals : MonoBehaviour
{
    public static PhysicsGlobals Instance;
    public static double SolarLuminosityAtHome = 1360;
    double solarLuminosity;
    public static double SolarLuminosity => Instance == null ? 0 : Instance.solarLuminosity;

    /// <summary>The sun's power, from its strength at home's orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateValues()
    {
        CelestialBody home = FlightGlobals.GetHomeBody();
        double orbit = home?.orbit == null ? 13599840256 : home.orbit.semiMajorAxis;
        solarLuminosity = orbit * orbit * 4 * Math.PI * SolarLuminosityAtHome;
    }
}

public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch;
    public static Camera Camera;
    public MapObject target;
    public void SetTarget(MapObject to) { target = to; }
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;
    public Camera cam;
}

public static class MapView
{
    public static bool MapIsEnabled;
    public static void EnterMapView() { MapIsEnabled = true; }
}

/// <summary>The floating origin: moving it moves every body and craft the other way.</summary>
public static class FloatingOrigin
{
    public static void SetOffset(Vector3d offset)
    {
        foreach (CelestialBody b in FlightGlobals.Bodies) b.position -= offset;
        foreach (Vessel v in FlightGlobals.VesselsLoaded) v.SetPosition(v.GetWorldPos3D() - offset);
        GameEvents.onFloatingOriginShift.Fire(offset, Vector3d.zero);
    }
    public static void ResetTerrainShaderOffset() { }
}
