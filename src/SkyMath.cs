/*
 * Builds the sky's distant objects as meshes placed around the camera, and holds the pure
 * arithmetic that decides their sizes, fades and hand-overs. SkyFlare turns a star's direction and
 * strength into rotated sprites on a plane a fixed depth in front of the camera, handing each
 * sprite to SkyShapes.Billboard on an ISkyMesh. SkyLayer is one such mesh: each frame it takes
 * Begin, then vertices and triangles, then End, and after that Show places it for a camera or
 * AddTo records it into a command buffer. FrontPass shares one command buffer among the cameras it
 * has attached, and Detach must be called to remove it. SkyMath, Vec3d and Rgba hold the numeric
 * helpers, and SkyLook and SkyLayers hold the drawing values and mesh slots by role.
 * (SkyFlare and SkyLayer themselves stand in SkyFlare.cs and SkyLayer.cs.)
 */
namespace ValriNex {

/// <summary>Runs a command buffer just before the image effects, for draws that must land in
/// front of geometry they would otherwise sit behind.</summary>
internal class FrontPass
  {
    /// <summary>
    /// Commands run after the camera's normal geometry but before its image effects.
    /// </summary>
    const UnityEngine.Rendering.CameraEvent When = UnityEngine.Rendering.CameraEvent.BeforeImageEffects;

/// <summary>
/// One buffer serves every attached camera, so all of them run whatever the latest Draw recorded.
/// </summary>
readonly UnityEngine.Rendering.CommandBuffer buffer = new UnityEngine.Rendering.CommandBuffer();
    /// <summary>
    /// Tracks which cameras carry the buffer, so that Draw attaches it once and Detach can remove
    /// it.
    /// </summary>
    readonly System.Collections.Generic.List<UnityEngine.Camera> attached = new System.Collections.Generic.List<UnityEngine.Camera>();

    public FrontPass()
      {
        buffer.name = "ValriNex jets in front of the disk";
      }

    public void Draw(UnityEngine.Camera cam, SkyLayer[] layers)
      {
        // The buffer is rebuilt on each call: the camera's own view and projection come first,
        // then every built layer in array order.
        buffer.Clear();
        buffer.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
        foreach (SkyLayer layer in layers) layer.AddTo(buffer);
        if (!attached.Contains(cam))
          {
            // Destroyed cameras compare equal to null in Unity, so they are pruned before a new
            // camera is added.
            attached.RemoveAll(c => c == null);
            cam.AddCommandBuffer(When, buffer);
            attached.Add(cam);
          }
      }

/// <summary>
/// Empties the commands but leaves the buffer attached, so the cameras run an empty pass.
/// </summary>
public void Clear() => buffer.Clear();

public void Detach()
      {
        // Skips cameras already destroyed, then forgets them all, so the next Draw attaches
        // afresh.
        foreach (UnityEngine.Camera cam in attached)
          if (cam != null) cam.RemoveCommandBuffer(When, buffer);
        attached.Clear();
      }
  }

  /// <summary>Three numbers and the few things done with them: dot and cross products, unit
/// vectors, and components taken along and across an axis.</summary>
public struct Vec3d
  {
    public double x, y, z;

    public Vec3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    /// <summary>How long the vector is.</summary>
public double Length => System.Math.Sqrt(x * x + y * y + z * z);

    /// <summary>Unit vector along the same direction; zero if the vector was.</summary>
public Vec3d Normalized
      {
        // A zero or NaN length fails m > 0, so both give the zero vector rather than NaN
        // components.
        get { double m = Length; return m > 0 ? new Vec3d(x / m, y / m, z / m) : new Vec3d(0, 0, 0); }
      }

    /// <summary>True when any component is not a number or infinite.</summary>
public bool IsBad => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) ||
      double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);

    public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vec3d operator *(Vec3d a, double s) => new Vec3d(a.x * s, a.y * s, a.z * s);

    public static double Dot(Vec3d a, Vec3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

    /// <summary>
    /// Right-handed cross product: its length is the sine of the angle times both lengths, which
    /// SideOn relies on.
    /// </summary>
    public static Vec3d Cross(Vec3d a, Vec3d b) => new Vec3d(
      a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
  }

  /// <summary>Counts failures in a row so a renderer that keeps failing stops posting its error.</summary>
public sealed class ErrorStreak
  {
    readonly int limit;
    int run;

    public ErrorStreak(int limit) { this.limit = limit; }

    /// <summary>Failures since the last success.</summary>
public int Run => run;

    /// <summary>Resets the count after a successful pass.</summary>
public void Succeeded() { run = 0; }

    /// <summary>Counts a failure; true while the count is still under the limit.</summary>
public bool Failed()
      {
        // Each failure lengthens the run until Succeeded resets it to zero.
        run++;
        // With a limit of 3, the first two failures return true and every later one returns false.
        // A limit of 1 or less returns false from the first failure.
        return run < limit;
      }
  }

  /// <summary>Scale and orientation arithmetic: distances, where a position sits in the drawn
/// sky's own frame, the jet's spine and its fades, and when a status line is worth printing.
/// No Unity type appears here.</summary>
public static class SkyMath
  {
    /// <summary>One drawn-scale unit in metres.</summary>
public const double MetresPerScaledUnit = 6000.0;

/// <summary>The distance to measure from: the true distance within the soi, the virtual one
    /// beyond three soi, and a blend on a log scale between, so the two join.</summary>
public static double EffectiveDistance(double trueDistance, double soi, double virtualDistance)
      {
        // k runs from 0 at one soi to 1 at three soi, and the result blends the logarithms. For
        // example, at 1.732 soi k is 0.5, giving the geometric mean of the true and virtual
        // distances.
        if (trueDistance <= soi) return trueDistance;
        if (trueDistance >= 3.0 * soi) return virtualDistance;
        double k = System.Math.Log(trueDistance / soi) / System.Math.Log(3.0);
        return System.Math.Exp((1 - k) * System.Math.Log(trueDistance) + k * System.Math.Log(virtualDistance));
      }

    /// <summary>The jet's direction: perpendicular to the sun-to-body line, as near the reference
    /// orientation as possible.</summary>
public static Vec3d JetAxis(Vec3d sunToBody, Vec3d up)
      {
        Vec3d f = sunToBody.Normalized;
        // Removes the part of up along f, leaving the nearest direction perpendicular to it.
        Vec3d u = up - f * Vec3d.Dot(up, f);
        // When up is almost parallel to f, the x axis is tried instead, and the z axis if that is
        // parallel too. A zero sunToBody makes f zero, so up itself comes back normalised.
        if (u.Length < 1e-6)
          {
            Vec3d fallback = new Vec3d(1, 0, 0);
            u = fallback - f * Vec3d.Dot(fallback, f);
            if (u.Length < 1e-6) u = new Vec3d(0, 0, 1);
          }
        return u.Normalized;
      }

    /// <summary>The displacement from the camera in metres, from both positions in drawn-scale
    /// units.</summary>
public static Vec3d FromCamera(Vec3d bodyScaled, Vec3d cameraScaled, double metresPerUnit)
      {
        return (bodyScaled - cameraScaled) * metresPerUnit;
      }

    /// <summary>Keeps directions at any distance, converts metres into the scene, and keeps
    /// projection from exploding.</summary>
public static Vec3d ToProxy(Vec3d relativeMetres, double radius)
      {
        // A zero, NaN or infinite length returns the origin instead of dividing by it.
        double m = relativeMetres.Length;
        if (!(m > 0) || double.IsInfinity(m)) return new Vec3d(0, 0, 0);
        // Metres become scene units by MetresPerScaledUnit, capped at radius. For example, 1.2e7 m
        // is 2000 units; with a radius of 1000 the point moves to 1000 along the same direction.
        double scene = System.Math.Min(m / SkyMath.MetresPerScaledUnit, radius);
        return relativeMetres * (scene / m);
      }

    /// <summary>A radius comfortably inside the far plane: 85% of it, and never beyond 1e12.</summary>
public static double ProxyRadius(double farClip) =>
      System.Math.Min(0.85 * farClip, 1.0e12);

    /// <summary>Samples along the jet: the first half of the segments spaced geometrically out to
/// a detailed reach near the source, the rest evenly to the end.</summary>
public static System.Collections.Generic.List<JetSample> BuildJet(Vec3d axis, Vec3d side, double baseDistance,
        double length, int segments, double opening, double wobble, double collimation = 0)
      {
        System.Collections.Generic.List<JetSample> line = new System.Collections.Generic.List<JetSample>(segments + 1);
        // The detailed reach is the larger of a twentieth of the length and twice the base
        // distance.
        double detailed = System.Math.Max(length / 20.0, baseDistance * 2.0);
        int half = segments / 2;
        for (int i = 0; i <= segments; i++)
          {
            // With 4 segments, a base of 1 and a detailed reach of 100, samples 0 to 2 sit at 1,
            // 10 and 100, and samples 3 and 4 at the midpoint between 100 and the length and at
            // the length itself.
            double d = i <= half
              ? baseDistance * System.Math.Pow(detailed / baseDistance, (double)i / half)
              : detailed + (length - detailed) * (i - half) / (segments - half);
            line.Add(JetAt(axis, side, baseDistance, length, d, opening, wobble, collimation));
          }
        return line;
      }

    /// <summary>The jet's half width at a distance: a fixed core at the source plus the opening
/// times the distance. Inside the collimation distance the distance is replaced by its
/// geometric mean with the collimation distance, so the near jet is wider.</summary>
public static double JetHalfWidth(double d, double baseDistance, double opening, double collimation)
      {
        // Inside the collimation distance the reach is the geometric mean; for d = 1 and
        // collimation 100 it is 10, so the near jet is wider than the opening alone gives.
        double reach = collimation > d ? System.Math.Sqrt(d * collimation) : d;
        // A core of 15% of the base distance keeps the jet from narrowing to a point at its root.
        return baseDistance * 0.15 + opening * reach;
      }

    /// <summary>How much of a billboard remains once the distance grows past the range it is
    /// meant for: full at the start, nothing from the end, smooth between on a log scale so the
    /// hand-off does not pop.</summary>
public static double FarFade(double distance, double start, double end)
      {
        // At or before the start, and for NaN distances, the billboard is kept whole.
        if (!(distance > start)) return 1;
        if (!(end > start) || distance >= end) return 0;
        // k is the log-scale position between start and end, eased by 3k² - 2k³. For a start of 1
        // and an end of 100, distance 10 gives k = 0.5 and a fade of 0.5.
        double k = System.Math.Log(distance / start) / System.Math.Log(end / start);
        return 1.0 - k * k * (3 - 2 * k);
      }

    /// <summary>How side-on a line is seen from the camera: 0 when it runs along the sightline,
/// 1 once the sine between them passes 0.35, smooth between.</summary>
public static double SideOn(Vec3d tangent, Vec3d fromCamera)
      {
        // The cross product's length of two unit vectors is the sine of the angle between them.
        double sine = Vec3d.Cross(tangent.Normalized, fromCamera.Normalized).Length;
        // Sines below 0.08 map to 0 and above 0.35 to 1, and the smoothstep removes the corners.
        double swing = System.Math.Max(0.0, System.Math.Min(1.0, (sine - 0.08) / 0.27));
        return swing * swing * (3 - 2 * swing);
      }

    /// <summary>How much brighter the jet appears because its axis is roughly along the line of sight.
/// A jet pointed at the viewer appears brighter; one pointed away appears dimmer.</summary>
public static double JetDoppler(double cosToViewer, double beta)
      {
        // For example, with beta 0.5 a jet pointing straight at the viewer gives 2^2.5 ≈ 5.66,
        // clamped to 2.8; pointing straight away gives (2/3)^2.5 ≈ 0.36.
        return System.Math.Max(0.12, System.Math.Min(2.8, System.Math.Pow(1 / (1 - beta * cosToViewer), 2.5)));
      }

    /// <summary>True when a diagnostic line is due: five seconds after the last one when something
/// changed, otherwise one minute.</summary>
public static bool StatusDue(double now, double last, bool changed) =>
      now - last >= (changed ? 5 : 60);

    /// <summary>One number from a configuration file, read in the invariant culture, or the
/// fallback when the text holds nothing usable. Unreadable, negative and infinite values never
/// come back. mustBePositive refuses zero too, for scales where zero means an empty image.</summary>
public static double Setting(string text, double fallback, bool mustBePositive)
      {
        double value;
        // Float style takes a sign, a decimal point, an exponent and surrounding white space but
        // no thousands separators, so "1,5" falls back.
        if (text == null ||
            !double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out value))
          return fallback;
        // The fallback is returned as given and is not checked against these rules.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || (mustBePositive && value == 0))
          return fallback;
        return value;
      }

    /// <summary>How far a hand-over has progressed at a distance: 0 closer than 20% of the reach,
    /// 1 from 80% of it, smooth between; 1 when there is no reach.</summary>
public static double Handover(double d, double reach)
      {
        // With no reach, or a NaN one, the hand-over counts as finished.
        if (!(reach > 0)) return 1.0;
        // For a reach of 100, d = 20 gives 0, d = 80 gives 1 and d = 50 gives k = 0.5, which
        // smooths to 0.5.
        double k = System.Math.Max(0, System.Math.Min(1, (d - 0.2 * reach) / (0.6 * reach)));
        return k * k * (3 - 2 * k);
      }

    /// <summary>The position, width and tangent at a distance along the jet's centre line. The wobble
    /// rides across the axis in proportion to the distance, so the line precesses as it rises
    /// rather than staying straight; both the mesh and the streaks follow this one.</summary>
public static JetSample JetAt(Vec3d axis, Vec3d side, double baseDistance, double length, double d,
      double opening, double wobble, double collimation = 0)
      {
        // The wobble makes 0.9 of a full turn over the jet's length.
        const double Turns = 0.9 * 2.0 * System.Math.PI;
        double k = d / length;
        double phase = Turns * k;
        double halfWidth = JetHalfWidth(d, baseDistance, opening, collimation);
        return new JetSample
          {
            Distance = d,
            Fraction = k,
            Offset = axis * d + side * (wobble * d * System.Math.Sin(phase)),
            Tangent = (axis + side * (wobble * (System.Math.Sin(phase) + k * Turns * System.Math.Cos(phase)))).Normalized,
            HalfWidth = halfWidth,
            // The spine keeps what the snake's swing leaves of the half width, and folds count
            // e-folds of distance from the root: a half width of 100 gives a spine of 55, and d at
            // e² base distances gives 2 folds.
            Spine = halfWidth * (1 - SkyShapes.SnakeShare),
            Folds = System.Math.Log(d / baseDistance),
          };
      }

    /// <summary>A direction across the jet at a point, perpendicular to both the jet and the line
    /// from the camera; where those two are parallel it falls back on a fixed axis.</summary>
public static Vec3d RibbonSide(Vec3d pointFromCamera, Vec3d tangent)
      {
        Vec3d t = tangent.Normalized;
        // The side vector is perpendicular to both the jet and the view line, so a ribbon built on
        // it faces the camera.
        Vec3d s = Vec3d.Cross(t, pointFromCamera.Normalized);
        // If the jet runs along the view line, the x axis is crossed in, then the z axis if the
        // jet also lies along x.
        if (s.Length < 1e-6)
          {
            s = Vec3d.Cross(t, new Vec3d(1, 0, 0));
            if (s.Length < 1e-6) s = Vec3d.Cross(t, new Vec3d(0, 0, 1));
          }
        return s.Normalized;
      }
    /// <summary>True when a body's far edge, in drawn-scale units, lies beyond 90% of the far
/// clip, so it needs a stand-in sprite.</summary>
public static bool NeedsStandIn(double distance, double enclosingRadius, double farClipScaled)
      {
        return (distance + enclosingRadius) / MetresPerScaledUnit > 0.9 * farClipScaled;
      }

    /// <summary>Whether the hole's banded sprite is drawn: never, always, or when the hole needs it
/// and nothing else already draws it.</summary>
public static bool StandInWanted(string mode, bool needed, bool otherDraws)
      {
        // Modes are matched exactly and case-sensitively, so any other string falls to the
        // automatic rule.
        if (mode == "never") return false;
        if (mode == "always") return true;
        return needed && !otherDraws;
      }

    /// <summary>How much of the sky renderers remains inside an atmosphere: 1 in space and above
    /// the air, down to 0.35 at the ground in full daylight. The sun's elevation sine fades the
    /// daylight in between -0.2 and +0.2.</summary>
public static double DayFade(double altitude, double atmosphereDepth, double sunElevationSine)
      {
        // The air-column fraction is 1 at the ground and 0 at the atmosphere's top.
        if (atmosphereDepth <= 0 || altitude >= atmosphereDepth) return 1.0;
        double column = System.Math.Min(1.0, 1.0 - altitude / atmosphereDepth);
        // The sun's elevation sine maps from -0.2 to 0.2 onto 0..1 and is then smoothstepped. At
        // the ground with the sun on the horizon this gives 0.5, so 1 - 0.65 * 0.5 = 0.675; at
        // noon it gives 0.35.
        double light = System.Math.Max(0.0, System.Math.Min(1.0,
          (sunElevationSine + 0.2) / 0.4));
        light = light * light * (3 - 2 * light);
        return 1.0 - 0.65 * light * column;
      }

    /// <summary>Which camera layer a renderer draws into: 9 when the camera's mask draws layer 9,
/// otherwise 10.</summary>
public static int SkyLayerFor(int cameraMask)
      {
        // Shift binds tighter than &, so this tests bit 9 of the mask.
        return (cameraMask & 1 << 9) != 0 ? 9 : 10;
      }

    /// <summary>The angle a star's glint covers on the sky, growing with the logarithm of its
/// brightness at the camera and clamped between 0.0009 and 0.008.</summary>
public static double GlintAngle(double luminosity, double distance)
      {
        // A zero or negative distance gives the largest angle, and a dark star the smallest.
        if (!(distance > 0)) return 8e-3;
        if (!(luminosity > 0)) return 9e-4;
        double lux = 1.36e10 / distance;
        // Each decade of brightness adds 6.83e-4 radians from 9e-4 at a log of -12. The 8e-3 cap
        // is reached near a log of -1.6.
        double angle = 9e-4 + (System.Math.Log10(luminosity * lux * lux) + 12.0) * 6.833333333333334e-4;
        return System.Math.Max(9e-4, System.Math.Min(8e-3, angle));
      }

    /// <summary>How strong the glint is next to the star's true angle: 1 for a star with no disc,
/// falling to 0 once the disc is as large as the glint.</summary>
public static double GlintFade(double glintAngle, double trueAngle)
      {
        if (!(glintAngle > 0)) return 0.0;
        // For a glint of 0.004 and a disc of 0.001 the strength is 0.75; a disc as large as the
        // glint gives 0.
        return System.Math.Max(0.0, System.Math.Min(1.0, 1.0 - trueAngle / glintAngle));
      }

    /// <summary>How a star's glint is drawn: its angle and strength. A star that needs a stand-in
/// gets full strength at no less than its disc's angle; otherwise the strength fades as the
/// disc grows toward the glint's size.</summary>
public static void StarGlint(double luminosity, double distance, double radius, double farClipScaled,
        out double angle, out double strength)
      {
        // Flooring the distance at 1 avoids division by zero, and capping the ratio keeps Asin
        // defined.
        double bodySize = System.Math.Asin(System.Math.Min(1.0, radius / System.Math.Max(distance, 1.0)));
        angle = GlintAngle(luminosity, distance);
        if (NeedsStandIn(distance, radius, farClipScaled))
          {
            angle = System.Math.Max(angle, bodySize);
            strength = 1.0;
            return;
          }
        strength = GlintFade(angle, bodySize);
      }

    /// <summary>The angle a star is drawn at: the glint's angle, moved toward a larger visible size
/// that grows with its luminosity as outside goes from 0 to 1.</summary>
public static double StarSize(double luminosity, double distance, double outside)
      {
        double flared = GlintAngle(luminosity, distance);
        double logLum = luminosity > 0 ? System.Math.Log10(luminosity) : -2.0;
        // The visible size rises from 0.0025 at a log luminosity of -1 to 0.0055 at 5, and it is
        // never below the glint.
        double visible = System.Math.Max(flared, 0.0025 + 0.003 *
                         System.Math.Max(0.0, System.Math.Min(1.0, (logLum + 1.0) / 6.0)));
        // outside is clamped to 0..1, so values outside that range cannot overshoot either size.
        return flared + (visible - flared) * System.Math.Max(0.0, System.Math.Min(1.0, outside));
      }

    /// <summary>The length of a star's diffraction spikes: nothing up to a luminosity of 1e2,
    /// growing to 8.5 times the glint's angle by 1e6.</summary>
public static double SpikeLength(double luminosity, double glintAngle)
      {
        if (!(luminosity > 1e2)) return 0.0;
        // grow rises over four decades from 1e2, while appear fades the spikes in over the first
        // decade.
        double grow = System.Math.Max(0.0, System.Math.Min(1.0, (System.Math.Log10(luminosity) - 2.0) / 4.0));
        double appear = System.Math.Max(0.0, System.Math.Min(1.0, System.Math.Log10(luminosity) - 2.0));
        // For example, at 1e3 grow is 0.25 and appear is 1, giving 4 times the glint; at 10^2.5 it
        // gives 3.25 * 0.5 = 1.625 times.
        return glintAngle * (2.5 + 6.0 * grow) * appear;
      }

    /// <summary>Whether an object's name is one of the decorator prefabs, with or without Unity's
/// (Clone) suffix.</summary>
public static bool IsDecoratorPrefab(string name)
      {
        if (name == null) return false;
        // Only the exact names and the same names with "(Clone)" appended match.
        foreach (string known in SkyMath.DecoratorPrefabs)
          if (name == known || name == known + "(Clone)") return true;
        return false;
      }

    /// <summary>Whether a stand-in decorator is drawn: the dust is hidden while another renderer
/// draws the hole; everything else stays.</summary>
public static bool DecoratorShown(string name, bool otherDrawsHole) =>
      !otherDrawsHole || name == null || !name.StartsWith("PhoenixA_Dust");

    /// <summary>The radius of a stand-in decorator in model units: the longer jet for the jets,
/// 41 units for the dust, nothing for anything else.</summary>
public static double DecoratorExtent(string name, double unitMetres, double northJetMetres, double southJetMetres)
      {
        if (name == null || !(unitMetres > 0)) return 0.0;
        // Unity's "(Clone)" suffix is removed so that copies size like their prefab.
        string kind = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        // The jets' extent is the longer jet in model units; any other name, or a unit that is not
        // positive, gives zero.
        if (kind == "PhoenixA_Jets") return System.Math.Max(northJetMetres, southJetMetres) / unitMetres;
        if (kind == "PhoenixA_Dust") return 41.0;
        return 0.0;
      }

    /// <summary>How much of a stand-in decorator fits inside the far plane: the room left before
/// 98% of the far clip, as a share of the decorator's scaled extent, from 0 to 1.</summary>
public static double DecoratorFit(double proxyDistance, double scale, double extentUnits, double farClip)
      {
        double span = scale * extentUnits;
        if (!(span > 0)) return 0.0;
        // beyond is the room left before 98% of the far clip. For a far clip of 1000, a proxy
        // distance of 900 and a span of 100, it is 80, so the fit is 0.8.
        double beyond = 0.98 * farClip - proxyDistance;
        if (!(beyond > 0)) return 0.0;
        return System.Math.Max(0.0, System.Math.Min(1.0, beyond / span));
      }

    /// <summary>How much the stand-in reads now: nothing while half or less of it fits, full once
    /// all of it fits, smooth between.</summary>
public static double DecoratorOpacity(double fit)
      {
        // A fit of 0.8 gives k = 0.6 and an opacity of 0.648; a fit of 0.5 or less gives 0.
        double k = System.Math.Max(0, System.Math.Min(1, (fit - 0.5) / 0.5));
        return k * k * (3 - 2 * k);
      }

    /// <summary>The stand-in's scale, so that its drawn size keeps the same proportion to its
    /// distance as the real object would.</summary>
public static double DecoratorScale(double proxyDistance, double drawnMetres, double unitMetres)
      {
        if (!(drawnMetres > 0)) return 0.0;
        // A drawn size that is not positive gives zero scale instead of dividing by it.
        return proxyDistance * unitMetres / drawnMetres;
      }

    /// <summary>The heat pulse: a sharp peak once every 3.76 seconds over a floor of 0.3.</summary>
public static double Pulse(double seconds)
      {
        double phase = seconds / 3.760;
        // The cosine is clamped to zero for half of each cycle, which holds the floor of 0.3
        // there. The peak of 1 falls at whole multiples of 3.76 seconds, and the eighth power
        // narrows it.
        double bright = System.Math.Max(0.0, System.Math.Cos(2.0 * System.Math.PI *
          (phase - System.Math.Floor(phase))));
        return 0.3 + 0.7 * System.Math.Pow(bright, 8.0);
      }

    /// <summary>How much the cloud layers stretch: 1 at the apoapsis and beyond, up to 7 at the
    /// periapsis.</summary>
public static double CloudStretch(double distance, double periapsis, double apoapsis)
      {
        if (!(apoapsis > periapsis)) return 1.0;
        // nearness is 0 at or beyond the apoapsis and 1 at or inside the periapsis. Halfway
        // between it is 0.5, which gives 1 + 6 * 0.0625 = 1.375.
        double nearness = System.Math.Max(0.0, System.Math.Min(1.0, (apoapsis - distance) / (apoapsis - periapsis)));
        return 1.0 + 6.0 * nearness * nearness * nearness * nearness;
      }

    /// <summary>How hard a jet glows because its axis points along the line of sight: receding partners
/// dim and approaching ones brighten, and the whole pair no longer brighten together.</summary>
public static double Beaming(double cosToViewer, double beta)
      {
        // The Doppler factor is squared and clamped to 0.25..2.5. With beta 0.5 a jet facing the
        // viewer gives 4, clamped to 2.5, and one facing away gives 0.44.
        double doppler = 1.0 / (1.0 - beta * cosToViewer);
        double gain = doppler * doppler;
        return System.Math.Max(0.25, System.Math.Min(2.5, gain));
      }

    /// <summary>The names of the decorator prefabs.</summary>
public static readonly string[] DecoratorPrefabs = { "PhoenixA_Jets", "PhoenixA_Dust" };

    /// <summary>Whether the sky shows the hole from this far: not from within four horizon radii,
/// nor from a distance that is not a number.</summary>
public static bool SkyShows(double distance, double horizonRadius) =>
      !double.IsNaN(distance) && distance > 4 * horizonRadius;

    /// <summary>Whether another add-on's black hole shader draws here: only when it was found, the
/// GPU supports it, and this is the Windows player its shaders are built for.</summary>
public static bool OthersCanDraw(bool found, bool supported, bool windows) =>
      found && supported && windows;

    /// <summary>Whether a hole's disk is this renderer's to switch back on: the configured body,
/// matched exactly.</summary>
public static bool DiskIsOurs(string ourBody, string holeBody) =>
      holeBody != null && string.Equals(ourBody, holeBody, System.StringComparison.Ordinal);

    /// <summary>Whether a decorator's material takes a game shader instead of its own: when its
/// own is unsupported, or when it is the pack's particle shader on a strict (Windows) platform.</summary>
public static bool NeedsGameShader(bool supported, bool packParticleShader, bool strict) =>
      !supported || (packParticleShader && strict);

    /// <summary>An angle cut down to under one turn when it is more than a few turns, so wrapping
/// it a turn at a time ends quickly; an infinite angle becomes NaN, which no wrap loops on.</summary>
public static double FewTurns(double angle)
      {
        const double Turn = 2 * System.Math.PI;
        return System.Math.Abs(angle) > 4 * Turn ? angle % Turn : angle;
      }

    /// <summary>How far a body's model has strayed: true when the drawn offset misses the true one
/// by more than a thousandth of its length.</summary>
public static bool Astray(Vec3d drawn, Vec3d truth) =>
      (drawn - truth).Length > 1e-3 * truth.Length;

    /// <summary>Whether a home switch is off: empty, or False in any case.</summary>
public static bool SwitchOff(string asked) =>
      string.IsNullOrEmpty(asked) || asked.Equals("False", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>How much slower clocks run at a distance in horizon radii, as a share: 1 at the
/// horizon and inside it, falling as 1 - sqrt(1 - 1/r) farther out.</summary>
public static double ClockSlowing(double horizonRadii) =>
      horizonRadii <= 1 ? 1.0 : 1.0 - System.Math.Sqrt(1.0 - 1.0 / horizonRadii);

    /// <summary>The stock worlds, apart from Kerbin, whose orbits tell how far the solar system
/// has been stretched, and their stock orbits in metres.</summary>
public static readonly string[] Yardsticks = { "Moho", "Eve", "Duna", "Jool" };
    public static readonly double[] YardstickOrbits = { 5263138304, 9832684544, 20726155264, 68773560320 };

    /// <summary>How far the yardstick orbits found stand from their stock lengths: the mean ratio
/// over those found (non-zero), or 0 when none was found.</summary>
public static double Stretched(double[] orbits, double[] stock)
      {
        double sum = 0;
        int found = 0;
        for (int i = 0; i < orbits.Length && i < stock.Length; i++)
          if (orbits[i] > 0 && stock[i] > 0) { sum += orbits[i] / stock[i]; found++; }
        return found == 0 ? 0 : sum / found;
      }
  }

  /// <summary>A colour as four floats.</summary>
public struct Rgba
  {
    public float r, g, b, a;
    public Rgba(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    /// <summary>A colour partway between two, with t clamped to the 0 to 1 range.</summary>
public static Rgba Lerp(Rgba x, Rgba y, float t)
      {
        // t is clamped first, so the result never leaves the span between x and y, alpha included.
        t = System.Math.Max(0f, System.Math.Min(1f, t));
        return new Rgba(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t,
                        x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
      }
  }

  /// <summary>Every shape and brightness value that belongs to how a renderer draws rather than to
/// physics, in one place, so the editor's form and the drawing code read the same values and no
/// number is kept twice.</summary>
public class SkyLook
  {
    /// <summary>How far the camera must be from the hole before a renderer draws only
    /// the distant image.</summary>
public double NearHandover, HorizonRadius = 2.954e13, NorthJet = 4.011e19, SouthJet = 6.171e19,
      GalaxyRadius = 1.697e20, FilamentLength = 9e19,
      Opening = 0.018, Wobble = 0.035, Collimation = 2.954e17;

/// <summary>
/// Brightness multipliers for the jet, lobes, galaxy and core, all starting at 1.
/// </summary>
public float JetLight = 1f, LobeLight = 1f, GalaxyLight = 1f, CoreLight = 1f;

    /// <summary>Whether the distant lobes are drawn.</summary>
public bool Lobes = true;
    public double ThinAngle = 1.0;
  }

  /// <summary>Everything a geometry renderer draws with, by role rather than by asset name.</summary>
public class SkyLayers
  {
    /// <summary>
    /// Every slot starts null until assigned; a renderer picks meshes by their role here.
    /// </summary>
    public ISkyMesh Halo, Filaments, Lobes, HotSpots, DiskFar, Arc, Shadow, Ring, DiskNear;
    public ISkyMesh JetGlow, JetCore, Core, Spikes, Glints, GalaxyArt, Sparks;
  }
}
