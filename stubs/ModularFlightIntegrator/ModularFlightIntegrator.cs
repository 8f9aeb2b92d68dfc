// Stand-in for the ModularFlightIntegrator add-on (not the real add-on): the flight integrator
// that lets other add-ons run before and after its sun-body flux pass.
using System;
using System.Collections.Generic;

namespace ModularFI
{
    public class ModularFlightIntegrator : FlightIntegrator
    {
        static readonly List<Action<ModularFlightIntegrator>> before = new List<Action<ModularFlightIntegrator>>(), after = new List<Action<ModularFlightIntegrator>>();

        public static bool RegisterCalculateSunBodyFluxPre(Action<ModularFlightIntegrator> hook) { before.Add(hook); return true; }
        public static bool RegisterCalculateSunBodyFluxPost(Action<ModularFlightIntegrator> hook) { after.Add(hook); return true; }

        /// <summary>The sun-body flux pass: the hooks before, the game's own pass, the hooks after.</summary>
        public void CalculateSunBodyFlux()
        {
            foreach (var hook in before) hook(this);
            SunBodyFlux();
            foreach (var hook in after) hook(this);
        }
    }
}
