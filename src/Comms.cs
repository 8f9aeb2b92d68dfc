/*
 * Replaces the stock CommNet network with WormholeNetwork and adds a GateRelay for each configured
 * gate, so partnered gates link at near-zero distance whatever their separation. WormholeComms
 * does this from Update: settings are read once, the swap waits for CommNet to initialise, and
 * relays are added only after the new network is assigned. GroundStations separately recomputes
 * ground-station latitude, longitude and altitude from local transforms when the station's body
 * lies far from the world origin.
 */
using System;
using System.Globalization;
using System.Reflection;
using CommNet;
using UnityEngine;

namespace ValriNex
{
    [KSPAddon(KSPAddon.Startup.Instantly, false)]
    public class WormholeComms : MonoBehaviour
    {
        /// <summary>
        /// read limits Settings to one run once a node is found; on is cleared for good if the swap
        /// throws; told keeps the foreign-network log to one line.
        /// </summary>
        bool read, on, told;
        double power;
        /// <summary>
        /// The WormholeNetwork check makes the swap happen once per network instance; a new stock
        /// network is replaced again on a later frame.
        /// </summary>
        void Update()
        {
            if (!read)
            {
                Settings();
            }
            if (!on || !CommNetNetwork.Initialized)
            {
                return;
            }
            CommNetNetwork network = CommNetNetwork.Instance;
            if (network == null || network.CommNet == null)
            {
                return;
            }
            CommNetwork unmodded = network.CommNet;
            if (unmodded is WormholeNetwork)
            {
                return;
            }
            // Only an exact CommNetwork is replaced; a subclass from elsewhere is left in place.
            if (!typeof(CommNetwork).IsAssignableFrom(unmodded.GetType()) || unmodded.GetType() != typeof(CommNetwork))
            {
                if (!told)
                {
                    Debug.Log("[ValriNex] another mod runs CommNet (" + unmodded.GetType().Name + "): gates carry no signal");
                }
                told = true;
                return;
            }
            try
            {
                network.CommNet = new WormholeNetwork();
                GameEvents.CommNet.OnNetworkInitialized.Fire();
                // AddRelays runs while the log text is built, so relays register only after the
                // swap and the event.
                Debug.Log("[ValriNex] wormholes carry signals: " + AddRelays() + " gate relays" + (GateRelay.Shaded ? " (each in its gate's shadow on its far side: this game keeps shadows another way)" : ""));
            }
            catch (Exception e)
            {
                on = false;
                Debug.LogError("[ValriNex] gates carry no signal: " + e);
            }
        }
        void Settings()
        {
            // Set once a PHOENIX_COMMS node is found, so bad settings aren't re-read every frame;
            // until the game has loaded one, on stays false and the next frame looks again.
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("PHOENIX_COMMS"))
            {
                read = true;
                // The out argument writes on, then && reads it back: on is true only when enabled
                // parses to true, and a missing value fails.
                on = bool.TryParse(node.GetValue("enabled") ?? "", out on) && on;
                // relayPower = 1,5 fails invariant parsing and disables everything, as do zero,
                // negatives and NaN.
                if (!double.TryParse(node.GetValue("relayPower") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out power) || !(power > 0))
                {
                    on = false;
                }
            }
        }
        int AddRelays()
        {
            int added = 0;
            // Gates lacking a known body or a partner are skipped and not counted.
            foreach (ConfigNode gate in GameDatabase.Instance.GetConfigNodes("PHOENIX_GATE"))
            {
                CelestialBody body = FlightGlobals.GetBodyByName(gate.GetValue("body"));
                string partner = gate.GetValue("partner");
                if (body == null || partner == null)
                {
                    continue;
                }
                CommNetNetwork.Add(new GateRelay(body, partner, power));
                added++;
            }
            return added;
        }
    }
    internal static class GroundStations
    {
        /// <summary>
        /// Bodies nearer the world origin than this keep their stock coordinates.
        /// </summary>
        const double Far = 1e9;

        static FieldInfo world, lat, lon, alt;
        static Action cm;

        public static void Hook()
        {
            Patches.Fit("signals home may miss the ground stations while a craft is far from Kerbin", delegate
            {
                Type type = typeof(CommNetHome);
                world = Patches.Field(type, "body", typeof(CelestialBody));
                lat = Patches.Field(type, "lat", typeof(double));
                lon = Patches.Field(type, "lon", typeof(double));
                alt = Patches.Field(type, "alt", typeof(double));
                Patches.After(Patches.Method(type, "CreateNode", 0), typeof(GroundStations), "InPlace");
            });
        }

        static void InPlace(CommNetHome __instance)
        {
            CelestialBody body = world.GetValue(__instance) as CelestialBody;
            Transform mark = __instance.nodeTransform;
            if (body == null || mark == null || body.position.magnitude < Far)
            {
                return;
            }
            // Applies each parent's scale, rotation and offset up to the body's transform, so the
            // body's large world position never enters the sum.
            Vector3d position = mark.localPosition;
            Transform parent = mark.parent;
            while (parent != null && parent != body.transform)
            {
                Vector3 scale = parent.localScale;
                position = (Vector3d)(parent.localRotation * new Vector3((float)(position.x * scale.x), (float)(position.y * scale.y), (float)(position.z * scale.z))) + parent.localPosition;
                parent = parent.parent;
            }
            if (parent == null)
            {
                return;
            }
            // z is the polar axis: direction (0,0,1) gives latitude 90, and a length of Radius +
            // 100 gives altitude 100.
            Vector3d direction = body.BodyFrame.WorldToLocal(((Vector3d)(body.transform.rotation * (Vector3)position)).xzy);
            double length = direction.magnitude;
            if (!(length > 0))
            {
                return;
            }
            direction = direction / length;
            double latitude = Math.Asin(direction.z) * 180 / Math.PI;
            double longitude = Math.Atan2(direction.y, direction.x) * 180 / Math.PI;
            double altitude = length - body.Radius;
            if (double.IsNaN(latitude + longitude + altitude))
            {
                return;
            }
            lat.SetValue(__instance, latitude);
            lon.SetValue(__instance, longitude);
            alt.SetValue(__instance, altitude);
        }
    }

    public sealed class GateRelay : CommNode
    {
        public readonly string Gate;
        public readonly string Partner;

        /// <summary>
        /// The body's private occluder and a backing field on CommNode's base type; either lookup
        /// may be null.
        /// </summary>
        static readonly FieldInfo BodyOccluder = typeof(CommNetBody).GetField("occluder", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo NodeOccluder = typeof(CommNode).BaseType == null ? null : typeof(CommNode).BaseType.GetField("<occluder>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// True when the occluder can't be copied, so relays never take their body's occluder.
        /// </summary>
        public static bool Shaded
        {
            get
            {
                return BodyOccluder == null || NodeOccluder == null || !typeof(Occluder).IsAssignableFrom(NodeOccluder.FieldType);
            }
        }

        public GateRelay(CelestialBody gate, string partner, double power)
            : base(gate.transform)
        {
            Gate = gate.bodyName;
            Partner = partner;
            string name = gate.bodyDisplayName;
            // The display name is cut at the first '^': Alpha^N becomes Alpha.
            int cut = name.IndexOf('^');
            this.name = Gate;
            displayName = cut < 0 ? name : name.Substring(0, cut);
            isControlSourceMultiHop = false;
            DoubleCurve range = GameVariables.Instance.GetDSNRangeCurve();
            // Relays at the configured power but transmits at zero.
            antennaRelay.Update(power, range, false);
            antennaTransmit.Update(0, range, false);
            CommNetBody own = gate.GetComponent<CommNetBody>();
            OnNetworkPreUpdate = delegate
            {
                // Each pre-update puts the node 30000 above the body along world y and adopts the
                // body's occluder when it changes.
                precisePosition = gate.position + new Vector3d(0, 30000, 0);
                Occluder taken = own == null || Shaded ? null : BodyOccluder.GetValue(own) as Occluder;
                if (taken != null && !ReferenceEquals(taken, occluder))
                {
                    NodeOccluder.SetValue(this, taken);
                }
            };
            precisePosition = gate.position;
        }
    }
    public sealed class WormholeNetwork : CommNetwork
    {
        protected override bool SetNodeConnection(CommNode a, CommNode b)
        {
            GateRelay left = a as GateRelay;
            GateRelay right = b as GateRelay;
            // One side naming the other suffices: with A.Partner = B and B.Partner = C, A and B
            // still link.
            if (left != null && right != null && (left.Partner == right.Gate || right.Partner == left.Gate))
            {
                // 1e-7 is passed as the distance; any other pair takes the stock path.
                return TryConnect(a, b, 1e-7, true, true, true);
            }
            return base.SetNodeConnection(a, b);
        }
    }
}
