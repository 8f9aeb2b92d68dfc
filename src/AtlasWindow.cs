/*
 * Builds a route map from each body's parent and the PHOENIX_GATE config nodes, then groups the
 * worlds reachable from home into regions ordered home, black hole, then star systems by title;
 * with no PhoenixA body there is no map and no toolbar button. While the window is open, OnGUI
 * draws it and holds a camera and map-UI input lock as long as the mouse is over it. Draw shows
 * the clock slowdown where the player is, the foldable region list and, for the picked world, the
 * road from Road, which is cached until the current body or the pick changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

namespace ValriNex
{
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class AtlasWindow : MonoBehaviour
    {
        private const string Lock = "PhoenixAtlas";
        private const string Kerbin = "Kerbin";
        private ApplicationLauncherButton button;
        private Texture2D icon;
        private bool open;
        private bool hidden;
        private bool locked;
        /// <summary>
        /// Starts 100 high; GUILayout.Window grows it to fit, and Road sets the height to 0 on a
        /// new road so a shorter one shrinks it.
        /// </summary>
        private Rect window = new Rect(280, 80, 380, 100);
        private RouteMap map;
        private List<Region> regions;
        // The gate bodies named in the config.
        private readonly List<CelestialBody> mouths = new List<CelestialBody>();
        // Where the road back from the black hole goes.
        private CelestialBody startGate;
        private string openRegion;

        // One group of worlds in the atlas list.
        private sealed class Region
        {
            public string Key;
            // "Home", "By the black hole", or the star's system.
            public string Title;
            public int Order;
            // The worlds reachable here, planets before their moons.
            public readonly List<CelestialBody> Worlds = new List<CelestialBody>();
        }
        /// <summary>
        /// from and to are the body and pick the cached road was built for; road is null when no
        /// route exists and empty when no gate is needed.
        /// </summary>
        private string chosen;
        private string from, to;
        private List<Hop> road;
        private Vector2 scroll;

        private void Start()
        {
            if (!HighLogic.LoadedSceneIsFlight && HighLogic.LoadedScene != GameScenes.TRACKSTATION)
            {
                Destroy(this);
                return;
            }
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onHideUI.Add(Hide);
            GameEvents.onShowUI.Add(Show);
            // If the launcher was ready before this ran its event has already passed, so the
            // button is added now; a later call does nothing once the button exists.
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void Hide() { hidden = true; }
        private void Show() { hidden = false; }
        /// <summary>
        /// Clearing from forces Road to rebuild on the next pass, so the nearest gate is found
        /// again from where the craft now is.
        /// </summary>
        private void Open() { open = true; from = null; }
        private void Close() { open = false; }

        private void AddButton()
        {
            // When Chart finds no PhoenixA no button is made, and Chart runs again on the next
            // launcher-ready event.
            if (button != null || ApplicationLauncher.Instance == null || !Chart()) return;
            icon = Icon();
            button = ApplicationLauncher.Instance.AddModApplication(
                Open, Close, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW | ApplicationLauncher.AppScenes.TRACKSTATION, icon);
        }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onHideUI.Remove(Hide);
            GameEvents.onShowUI.Remove(Show);
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            if (icon != null) Destroy(icon);
            if (locked) InputLockManager.RemoveControlLock(Lock);
        }

        // Builds the road map and the list of regions. Without the black
        // hole the button has nothing to offer.
        private bool Chart()
        {
            if (FlightGlobals.GetBodyByName("PhoenixA") == null) return false;
            map = new RouteMap();
            foreach (CelestialBody body in FlightGlobals.Bodies)
                map.AddBody(body.bodyName, body.referenceBody == null || body.referenceBody == body ? null : body.referenceBody.bodyName);

            // The gates, each a body with a config of its own and a partner.
            HashSet<string> named = new HashSet<string>();
            mouths.Clear();
            foreach (ConfigNode config in GameDatabase.Instance.GetConfigNodes("PHOENIX_GATE"))
            {
                string mouth = config.GetValue("body"), partner = config.GetValue("partner");
                CelestialBody mouthBody = mouth == null ? null : FlightGlobals.GetBodyByName(mouth);
                // A gate is skipped when its partner value is missing or its body is not loaded;
                // the partner is not checked against the loaded bodies.
                if (partner == null || mouthBody == null) continue;
                map.AddGate(mouth, partner);
                named.Add(mouth);
                mouths.Add(mouthBody);
            }

            // The listed worlds, grouped by the region they are in.
            string home = FlightGlobals.GetHomeBody().bodyName;
            string homeHeading = Heading(map.Region(home));
            Dictionary<string, Region> groups = new Dictionary<string, Region>();
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                // Listed are bodies named with PHA_ that are neither stars nor gate mouths, plus
                // the home body and Kerbin, each only when a route from home reaches it.
                bool packWorld = body.bodyName.StartsWith("PHA_") && !body.isStar && !named.Contains(body.bodyName);
                if (!packWorld && body.bodyName != home && body.bodyName != Kerbin) continue;
                if (map.Route(home, body.bodyName) == null) continue;
                string key = Heading(map.Region(body.bodyName));
                if (!groups.TryGetValue(key, out Region group))
                {
                    group = new Region { Key = key };
                    // The home region's heading titles it Home with order 0, PhoenixA's gets order
                    // 1, and every other heading is named after its star with order 2, so those
                    // sort by title.
                    group.Title = key == homeHeading ? "Home" : key == "PhoenixA" ? "By the black hole" : Shown(FlightGlobals.GetBodyByName(key)) + " system";
                    group.Order = key == homeHeading ? 0 : key == "PhoenixA" ? 1 : 2;
                    groups.Add(key, group);
                }
                group.Worlds.Add(body);
            }
            regions = new List<Region>(groups.Values);
            regions.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Title, b.Title));
            foreach (Region group in regions)
            {
                string centre = group.Key;
                group.Worlds.Sort((a, b) => Outward(a, b, centre));
            }
            return true;
        }

        // The heading a region is listed under: its star, or the black hole.
        private static string Heading(string region)
        {
            if (region == null || region == "Sun" || region == "PhoenixA") return region;
            CelestialBody star = FlightGlobals.GetBodyByName(region);
            // A region that is neither a loaded star nor null, Sun or PhoenixA comes under the
            // black hole.
            return star != null && star.isStar ? region : "PhoenixA";
        }

        // Planets before their moons, by distance from the centre of the system.
        private static int Outward(CelestialBody a, CelestialBody b, string centre)
        {
            Place(a, centre, out double planetA, out double moonA);
            Place(b, centre, out double planetB, out double moonB);
            // A planet at 1e9 m gives (1e9, 0) and its moon at 5e6 m gives (1e9, 5e6), so the
            // planet leads; the centre gives -1 and comes first of all.
            return planetA == planetB ? moonA.CompareTo(moonB) : planetA.CompareTo(planetB);
        }

        // A body's orbit size, walked out to the planet its system revolves around.
        private static void Place(CelestialBody b, string centre, out double planet, out double moon)
        {
            moon = 0;
            planet = -1;
            if (b.bodyName == centre || b.orbit == null) return;
            CelestialBody p = b;
            while (p.referenceBody.bodyName != centre && p.referenceBody.orbit != null) p = p.referenceBody;
            planet = p.orbit.semiMajorAxis;
            // A body that is its own planet keeps moon 0, so it sorts ahead of the moons sharing
            // its planet value.
            if (p != b) moon = b.orbit.semiMajorAxis;
        }

        // The display name, cut at the first caret.
        private static string Shown(CelestialBody b)
        {
            string raw = b.bodyDisplayName;
            int caret = raw.IndexOf('^');
            return caret < 0 ? raw : raw.Substring(0, caret);
        }

        // The craft the player is steering, or the tracking station's subject.
        private static Vessel Craft()
        {
            if (HighLogic.LoadedSceneIsFlight) return FlightGlobals.ActiveVessel;
            MapObject target = PlanetariumCamera.fetch != null ? PlanetariumCamera.fetch.target : null;
            // In the tracking station a body as target has no vessel, which yields null and sends
            // Here to the home body.
            return target == null ? null : target.vessel;
        }

        private static CelestialBody Here()
        {
            Vessel craft = Craft();
            return craft == null ? FlightGlobals.GetHomeBody() : craft.mainBody;
        }

        private static Vector3d At(CelestialBody here)
        {
            Vessel craft = Craft();
            return craft == null ? here.position : craft.GetWorldPos3D();
        }

        private void OnGUI()
        {
            bool over = false;
            if (open && !hidden && map != null)
            {
                GUI.skin = HighLogic.Skin;
                window = GUILayout.Window(GetInstanceID(), window, Draw, "Wormhole Atlas", GUILayout.Width(380));
                // Input counts y from the screen's bottom and GUI rectangles from its top, so y is
                // flipped before the test.
                over = window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            }
            if (over == locked) return;
            locked = over;
            if (over) InputLockManager.SetControlLock(ControlTypes.CAMERACONTROLS | ControlTypes.MAP_UI, Lock);
            else InputLockManager.RemoveControlLock(Lock);
        }

        private void Draw(int id)
        {
            CelestialBody here = Here();
            GUILayout.Label("From " + Shown(here));
            NearTheHole(here);

            // The open region and pick are read once, so a click changes what is drawn only from
            // the next GUI pass and the layout and repaint passes build the same controls.
            string openWas = openRegion, picked = chosen;
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(230));
            foreach (Region group in regions)
            {
                bool open = group.Key == openWas;
                // Clicking the open region folds it and clicking another opens that one instead,
                // so at most one is expanded.
                if (GUILayout.Button((open ? "- " : "+ ") + group.Title)) openRegion = open ? null : group.Key;
                if (!open) continue;
                foreach (CelestialBody body in group.Worlds)
                    if (GUILayout.Button((body.bodyName == picked ? "> " : "    ") + Shown(body))) chosen = body.bodyName;
            }
            GUILayout.EndScrollView();

            if (picked != null) Road(here, picked); else GUILayout.Label("Pick a world to see the road to it.");
            if (GUILayout.Button("Close") && button != null) button.SetFalse(true);
            GUI.DragWindow();
        }

        private void Road(CelestialBody here, string picked)
        {
            if (from != here.bodyName || to != picked)
            {
                from = here.bodyName;
                to = picked;
                // Near the black hole the road starts at the nearest gate.
                startGate = map.Region(from) == "PhoenixA" ? NearestGate(here) : null;
                road = map.Route(startGate == null ? from : startGate.bodyName, to);
                window.height = 0;
            }
            CelestialBody body = FlightGlobals.GetBodyByName(picked);
            if (road == null) { GUILayout.Label("No wormhole road leads to " + Shown(body) + " from here."); return; }
            if (startGate != null) GUILayout.Label("You are adrift round the black hole. Make for " + Shown(startGate.referenceBody) + " first.");
            if (road.Count == 0) GUILayout.Label(body == here ? "You are at " + Shown(body) + "." : Shown(body) + " is within reach: just fly there.");
            for (int i = 0; i < road.Count; i++)
            {
                CelestialBody mouth = FlightGlobals.GetBodyByName(road[i].Enter);
                GUILayout.Label((i + 1) + ". Fly into the " + Shown(mouth) + ", round " + Shown(mouth.referenceBody));
            }
            if (road.Count > 0) GUILayout.Label("Then fly to " + Shown(body) + ".");
            // The first step is the first gate's mouth, or the world itself when no gate is
            // needed; both buttons act on it.
            CelestialBody first = road.Count > 0 ? FlightGlobals.GetBodyByName(road[0].Enter) : body;
            GUILayout.BeginHorizontal();
            // Offered only in flight with an active craft and when the route map allows targeting
            // that body from the current one.
            if (HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null && map.CanTarget(here.bodyName, first.bodyName))
                if (GUILayout.Button(road.Count > 0 ? "Target first gate" : "Target " + Shown(body))) FlightGlobals.fetch.SetVesselTarget(first, false);
            if (GUILayout.Button("Show on map")) ShowOnMap(first);
            GUILayout.EndHorizontal();
        }

        // The gate nearest to the craft.
        private CelestialBody NearestGate(CelestialBody here)
        {
            Vector3d at = At(here);
            CelestialBody nearest = null;
            double nearestGap = double.MaxValue;
            foreach (CelestialBody mouth in mouths)
            {
                // Squared distances order the gates as plain ones would, with no square root; with
                // no gates the result is null.
                double gap = (mouth.position - at).sqrMagnitude;
                if (gap < nearestGap) { nearestGap = gap; nearest = mouth; }
            }
            return nearest;
        }

        // Switches the player onto the map and turns it on the body.
        private static void ShowOnMap(CelestialBody body)
        {
            if (HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled) MapView.EnterMapView();
            if (PlanetariumCamera.fetch != null && body.MapObject != null) PlanetariumCamera.fetch.SetTarget(body.MapObject);
        }

        // How close to the hole the craft stands, and what that does to its clock.
        private void NearTheHole(CelestialBody here)
        {
            if (map.Region(here.bodyName) == "Sun") return;
            CelestialBody hole = FlightGlobals.GetBodyByName("PhoenixA");
            // A craft 5e8 m from the hole's centre with a radius of 1e6 m is 500 radii out; the
            // slowing is shown as a percent to three decimals.
            double radii = (At(here) - hole.position).magnitude / hole.Radius;
            GUILayout.Label(radii.ToString("N0") + " horizon radii from Phoenix A; clocks here run " + (SkyMath.ClockSlowing(radii) * 100).ToString("0.###") + "% slow.");
        }

        private static Texture2D Icon()
        {
            Texture2D texture = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    float dx = x - 18.5f, dy = y - 18.5f;
                    // Coordinates run from the centre at 18.5 and are divided by 19, so the
                    // midpoints of the square's edges sit near radius 1.
                    float radius = Mathf.Sqrt(dx * dx + dy * dy) / 19f;
                    // The ring peaks at 1 at radius 0.64 and drops to about 0.37 at radius 0.75,
                    // since 0.11 squared over 0.012 is near 1.
                    float ring = Mathf.Exp(-(radius - 0.64f) * (radius - 0.64f) / 0.012f);
                    Color pixel = Color.Lerp(new Color(0.01f, 0.02f, 0.06f), new Color(0.6f, 0.78f, 1.0f), ring);
                    // Past radius 0.98 pixels are clear; inside radius 0.5 alpha is at least 0.9,
                    // and at radius 0.3 the ring is exp(-9.6), so nearly the dark colour shows.
                    pixel.a = radius > 0.98f ? 0f : Mathf.Clamp01(Mathf.Max(ring, radius < 0.5f ? 0.9f : 0f));
                    texture.SetPixel(x, y, pixel);
                }
            texture.Apply();
            return texture;
        }
    }
}
