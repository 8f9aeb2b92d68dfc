// Stand-in for the Kopernicus add-on (not the real add-on): its stars and the switcher that
// picks the one in charge, holding the fields and methods ValriNex reaches by name.
using System.Collections.Generic;
using UnityEngine;

namespace Kopernicus.Components
{
    /// <summary>A star's light: how strong it shines.</summary>
    public class LightShifter
    {
        public double solarLuminosity;
        public static double SolarIntensityAtHomeMultiplier;
    }

    /// <summary>A star's sun, with the one in charge of the light and the orbit home is counted from.</summary>
    public class KopernicusStar : Sun
    {
        public static KopernicusStar Current;
        public static readonly List<KopernicusStar> Stars = new List<KopernicusStar>();
        public static double HomeBodySMA;
        public LightShifter shifter = new LightShifter();
    }
}

namespace Kopernicus.RuntimeUtility
{
    using Kopernicus.Components;

    public static class RuntimeUtility
    {
        /// <summary>Counts home's orbit round the star it hangs on, climbing from home to the body whose parent is a star.</summary>
        public static void CalculateHomeBodySMA()
        {
            for (CelestialBody b = FlightGlobals.GetHomeBody(); b?.orbit != null && b.referenceBody != null; b = b.referenceBody)
                if (b.referenceBody.isStar) { KopernicusStar.HomeBodySMA = b.orbit.semiMajorAxis; return; }
        }
    }

    /// <summary>One star on the switcher's list.</summary>
    public class StarComponent
    {
        public readonly KopernicusStar star;
        public StarComponent(KopernicusStar star) { this.star = star; }
        public CelestialBody CelestialBody => star.sun;
        public void SetAsActive() { KopernicusStar.Current = star; }
    }

    /// <summary>The switcher that puts one star in charge of the light.</summary>
    public class StarLightSwitcher : MonoBehaviour
    {
        public readonly List<StarComponent> stars = new List<StarComponent>();
    }
}
