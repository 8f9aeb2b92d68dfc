// Stand-in for the game's own assembly (not the real game): the comm network. Nodes link when
// each is in the other's range, and a craft has a path home when links lead it to a home node.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CommNet
{
    /// <summary>The shadow a body casts on links that pass through it.</summary>
    public class Occluder
    {
        public readonly CelestialBody body;
        public Occluder(CelestialBody body) { this.body = body; }
        /// <summary>True when the straight line from a to b passes inside the body.</summary>
        public bool Blocks(Vector3d a, Vector3d b)
        {
            Vector3d d = b - a, c = body.position - a;
            double t = Math.Max(0, Math.Min(1, Vector3d.Dot(c, d) / d.sqrMagnitude));
            return (a + d * t - body.position).magnitude < body.Radius;
        }
    }

    public class Node
    {
        public Occluder occluder { get; protected set; }
    }

    public class CommLink
    {
        public CommNode a, b;
        public double distance;
    }

    public class CommNode : Node
    {
        public class AntennaInfo
        {
            public double power;
            public void Update(double power, DoubleCurve range, bool combined) { this.power = power; }
        }

        public string name, displayName;
        public bool isHome, isControlSourceMultiHop = true;
        public readonly AntennaInfo antennaRelay = new AntennaInfo(), antennaTransmit = new AntennaInfo();
        public Action OnNetworkPreUpdate;
        public Vector3d precisePosition;
        public readonly Transform transform;
        public readonly List<CommLink> links = new List<CommLink>();
        public CommNode() { }
        public CommNode(Transform transform) { this.transform = transform; }
        public override string ToString() => name;
    }

    public class CommNetwork
    {
        public readonly List<CommNode> nodes = new List<CommNode>();
        public void Add(CommNode node) { nodes.Add(node); }

        /// <summary>Moves every node, then links each pair that can reach one another.</summary>
        public void Rebuild()
        {
            foreach (CommNode n in nodes) { n.OnNetworkPreUpdate?.Invoke(); n.links.Clear(); }
            for (int i = 0; i < nodes.Count; i++)
                for (int j = i + 1; j < nodes.Count; j++) SetNodeConnection(nodes[i], nodes[j]);
        }

        /// <summary>Links two nodes whose ranges meet and whose line no body blocks; the range of a pair is the root of both powers.</summary>
        protected virtual bool SetNodeConnection(CommNode a, CommNode b)
        {
            double distance = (a.precisePosition - b.precisePosition).magnitude;
            double range = Math.Sqrt(Power(a) * Power(b));
            if (distance > range) return false;
            foreach (CommNode n in new[] { a, b })
                if (n.occluder != null && n.occluder.Blocks(a.precisePosition, b.precisePosition)) return false;
            return TryConnect(a, b, distance, a.antennaRelay.power > 0, b.antennaRelay.power > 0, true);
        }

        static double Power(CommNode n) => Math.Max(n.antennaRelay.power, n.antennaTransmit.power);

        protected bool TryConnect(CommNode a, CommNode b, double distance, bool aCanRelay, bool bCanRelay, bool bothRelay)
        {
            var link = new CommLink { a = a, b = b, distance = distance };
            a.links.Add(link);
            b.links.Add(link);
            return true;
        }

        /// <summary>The shortest path of links from a node to a home node, through nodes that relay; false when none leads home.</summary>
        public bool FindHome(CommNode from, List<CommNode> path)
        {
            var came = new Dictionary<CommNode, CommNode> { [from] = null };
            var queue = new Queue<CommNode>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                CommNode at = queue.Dequeue();
                if (at.isHome)
                {
                    path.Clear();
                    for (CommNode n = at; n != null; n = came[n]) path.Insert(0, n);
                    return true;
                }
                if (at != from && at.antennaRelay.power <= 0) continue;
                foreach (CommLink l in at.links)
                {
                    CommNode next = l.a == at ? l.b : l.a;
                    if (!came.ContainsKey(next)) { came[next] = at; queue.Enqueue(next); }
                }
            }
            return false;
        }
    }

    public class CommNetNetwork : MonoBehaviour
    {
        public static CommNetNetwork Instance;
        public static bool Initialized;
        public CommNetwork CommNet { get; set; }
        public static void Add(CommNode node) { Instance.CommNet.Add(node); }
    }

    public class CommNetBody : MonoBehaviour
    {
        Occluder occluder;
        void Awake() { occluder = new Occluder(GetComponent<CelestialBody>()); }
    }

    /// <summary>A ground station: a home node on its body's surface at its latitude, longitude and altitude.</summary>
    public class CommNetHome : MonoBehaviour
    {
        CelestialBody body;
        double lat, lon, alt;
        public Transform nodeTransform;
        public CommNode comm;

        /// <summary>Takes the station's place from where its model stands (single precision), then makes its node.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateNode()
        {
            body = GetComponentInParent();
            Vector3d d = body.BodyFrame.WorldToLocal(((Vector3d)nodeTransform.position - body.position).xzy);
            double length = d.magnitude;
            lat = Math.Asin(d.z / length) * 180 / Math.PI;
            lon = Math.Atan2(d.y, d.x) * 180 / Math.PI;
            alt = length - body.Radius;
            comm = new CommNode(nodeTransform) { name = name, displayName = name, isHome = true };
            comm.antennaRelay.power = 2.5e11;
            comm.OnNetworkPreUpdate = () => comm.precisePosition = Surface();
        }

        CelestialBody GetComponentInParent()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<CelestialBody>() is CelestialBody b) return b;
            return null;
        }

        Vector3d Surface()
        {
            double la = lat * Math.PI / 180, lo = lon * Math.PI / 180, r = body.Radius + alt;
            Vector3d local = new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Cos(la) * Math.Sin(lo), Math.Sin(la)) * r;
            Planetarium.CelestialFrame f = body.BodyFrame;
            return body.position + (f.X * local.x + f.Y * local.y + f.Z * local.z).xzy;
        }
    }
}
