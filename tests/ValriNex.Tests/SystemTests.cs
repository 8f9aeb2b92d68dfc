/*
 * Flies a craft at a named body, runs frames and checks three results: the heat integrator's solar
 * flux, the comm network's path home and the text the atlas window draws. RouteMap is checked on
 * its own with a small made-up system. The tests that change the scaled collider or the loaded
 * configs restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommNet;
using Host;
using KSP.UI.Screens;
using ModularFI;
using UnityEngine;
using Xunit;

namespace ValriNex.Tests
{
    /// <summary>HeatGuard, the wormhole comms and the atlas window, run through the game as the host plays it.</summary>
    public class SystemTests
    {
        static CelestialBody Body(string name) => FlightGlobals.GetBodyByName(name);

        static Vessel FlyingAt(string body, double altitude)
        {
            Started.AtMainMenu();
            Vessel craft = World.Craft("Test craft", Body(body), altitude);
            Game.Fly(craft);
            return craft;
        }

        [Fact]
        public void CraftByAStarOfOursIsWarmedByThatStar()
        {
            Vessel craft = FlyingAt("PHA_Haven", 400000);
            // The first frame puts the world's star in charge, the next one's physics step is warmed by it.
            Game.Frame();
            Game.Frame();
            Assert.Equal("PHA_Alpha", FlightIntegrator.sunBody.bodyName);
            double d = (Body("PHA_Alpha").position - craft.GetWorldPos3D()).magnitude;
            // The expected flux is luminosity spread over a sphere of radius d, L/(4πd²), compared
            // to six places. Doubling d would quarter it.
            Assert.Equal(PhysicsGlobals.SolarLuminosity / (4 * Math.PI * d * d), craft.GetComponent<ModularFlightIntegrator>().solarFlux, 6);
        }

        [Fact]
        public void SleepingModelOfTheCraftsWorldStillCastsItsNight()
        {
            Vessel craft = FlyingAt("PHA_Haven", 400000);
            Game.Frame();
            // Kopernicus keeps no flag that hides PHA_Haven's shape, so the heat guard stands it in while it sleeps.
            SphereCollider shape = Body("PHA_Haven").scaledBody.GetComponent<SphereCollider>();
            shape.enabled = false;
            // Negates the orbit position so the craft sits across Haven's centre from where it
            // was, then updates the driver from it. The expected flux there is 0.
            craft.orbitDriver.pos = -craft.orbitDriver.pos;
            craft.orbitDriver.updateFromParameters();
            try
            {
                Game.Frame();
                Assert.Equal(0, craft.GetComponent<ModularFlightIntegrator>().solarFlux);
            }
            finally { shape.enabled = true; }
        }

        [Fact]
        public void AirWorldOutsideTheChosenStarsSystemKeepsItsHeatAsItWas()
        {
            FlyingAt("PHA_Haven", 400000);
            Game.Frame();
            Vessel craft = FlyingAt("Kerbin", 100000);
            var heat = craft.GetComponent<ModularFlightIntegrator>();
            // -1 marks the flux as untouched. It is still -1 after a frame, so nothing rewrote the
            // heat at Kerbin while PHA_Alpha stayed the current star.
            heat.solarFlux = -1;
            Game.Frame();
            Assert.Equal("PHA_Alpha", Kopernicus.Components.KopernicusStar.Current.sun.bodyName);
            Assert.Equal(-1, heat.solarFlux);
        }

        /// <summary>
        /// World.Links gives the craft's comm node. FindHome fills path and reports whether a path
        /// was found.
        /// </summary>
        static bool PathHome(Vessel craft, List<CommNode> path) =>
            CommNetNetwork.Instance.CommNet.FindHome(World.Links[craft], path);

        [Fact]
        public void CraftBeyondAGateHasAPathHomeThroughItsPartner()
        {
            Vessel craft = FlyingAt("PHA_GateP", 50000);
            Game.Frame();
            Assert.IsType<WormholeNetwork>(CommNetNetwork.Instance.CommNet);
            var path = new List<CommNode>();
            Assert.True(PathHome(craft, path));
            // Skips the path's first entry and expects the hops GateP, GateK and KSC, in that
            // order.
            Assert.Equal(new[] { "PHA_GateP", "PHA_GateK", "KSC" }, path.Skip(1).Select(n => n.name));

            // Comms that start on a frame before the game has loaded the configs carry signal once it has.
            List<UrlDir.UrlConfig> configs = GameDatabase.Instance.root.AllConfigs;
            List<UrlDir.UrlConfig> comms = configs.FindAll(c => c.config.name == "PHOENIX_COMMS");
            // Takes the PHOENIX_COMMS configs out and replaces the network with a plain
            // CommNetwork. The craft then flies a frame without them. The finally puts the configs
            // back, and the next frame must restore the wormhole network.
            configs.RemoveAll(comms.Contains);
            CommNetNetwork.Instance.CommNet = new CommNetwork();
            try { Game.Fly(craft); Game.Frame(); }
            finally { configs.AddRange(comms); }
            Game.Frame();
            Assert.IsType<WormholeNetwork>(CommNetNetwork.Instance.CommNet);
            Assert.True(PathHome(craft, path));
        }

        [Fact]
        public void CraftWhereNoGateLeadsHasNoPathHome()
        {
            // PHA_Cinder has no gate leading to it, so no path home may be found.
            Vessel craft = FlyingAt("PHA_Cinder", 50000);
            Game.Frame();
            Assert.False(PathHome(craft, new List<CommNode>()));
        }

        [Fact]
        public void AtlasButtonOpensTheWindowWithTheRoadThroughTheGates()
        {
            FlyingAt("PHA_Haven", 400000);
            Game.Frame();
            // Presses the last launcher button. Clicks "+ Home", then the indented "    Kerbin",
            // then runs one frame with no click. The window's drawn labels collect in GUI.Drawn.
            ApplicationLauncher.Instance.Buttons.Last().SetTrue();
            foreach (string click in new[] { "+ Home", "    Kerbin", null })
            {
                UnityEngine.GUI.Click = click;
                Game.Frame();
            }
            Assert.Contains("From PHA_Haven", UnityEngine.GUI.Drawn);
            Assert.Contains("1. Fly into the PHA_GateP, round PHA_Alpha", UnityEngine.GUI.Drawn);
            Assert.Contains("Then fly to Kerbin.", UnityEngine.GUI.Drawn);
        }

        [Fact]
        public void RouteMapFindsNoRoadWhereNoGateLeadsAndNoneForUnknownWorlds()
        {
            var map = new RouteMap();
            // Each pair is a body and its parent, with null for the root.
            foreach (var (body, parent) in new[] { ("Sun", null), ("Kerbin", "Sun"), ("PhoenixA", "Sun"), ("Alpha", "PhoenixA"), ("Haven", "Alpha"),
                ("Ember", "PhoenixA"), ("Cinder", "Ember"), ("GateK", "Sun"), ("GateA", "Alpha") })
                map.AddBody(body, parent);
            // The gate is added in both directions, GateK to GateA and back.
            map.AddGate("GateK", "GateA");
            map.AddGate("GateA", "GateK");
            // Kerbin to Haven goes through one gate, entered at GateK. Kerbin to the Sun needs no
            // gate, so its route is empty rather than null. Null marks no road at all, both for
            // Cinder, which no gate reaches, and for an unknown name.
            Assert.Equal("GateK", map.Route("Kerbin", "Haven").Single().Enter);
            Assert.Empty(map.Route("Kerbin", "Sun"));
            Assert.Null(map.Route("Kerbin", "Cinder"));
            Assert.Null(map.Route("Kerbin", "Nowhere"));
        }
    }
}
