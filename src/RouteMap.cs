/*
 * Groups bodies into regions by walking parent links, and finds the fewest gate hops between
 * regions with a breadth-first search. Bodies and gates are registered first with AddBody and
 * AddGate; Region, CanTarget and Route then only read those maps.
 */
using System;
using System.Collections.Generic;

namespace ValriNex {
    public sealed class RouteMap {
        public const string Hole = "PhoenixA";
        public const string Home = "Sun";

        private readonly Dictionary<string, string> parents = new Dictionary<string, string>();
        /// <summary>
        /// Ordinal sorting fixes the order in which the search visits gates, so among equally short
        /// routes the same one is picked each time.
        /// </summary>
        private readonly SortedDictionary<string, string> gates = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public void AddBody(string name, string parent) {
            parents[name] = parent;
        }

        public void AddGate(string gate, string partner) {
            gates[gate] = partner;
        }

        /// <summary>
        /// Climbs at most eight parent links. Hole is its own region; a body under Hole, or with no
        /// usable parent, is a region itself; anything under Home is Home. Example: a moon under a
        /// planet under Home gives Home in two steps. Unknown bodies give null.
        /// </summary>
        public string Region(string body) {
            if (body == null || !parents.ContainsKey(body)) return null;
            for (int steps = 0; steps < 8; steps++) {
                if (body == Hole) return Hole;
                string above;
                if (!parents.TryGetValue(body, out above) || above == null || above == body || above == Hole) return body;
                if (above == Home) return Home;
                body = above;
            }
            return body;
        }

        /// <summary>
        /// False when aim is at itself or one of its first ancestors, true otherwise: at a moon
        /// aiming at its planet gives false.
        /// </summary>
        public bool CanTarget(string at, string aim) {
            for (int steps = 0; at != null && steps < 8; steps++) {
                if (at == aim) return false;
                string above;
                if (!parents.TryGetValue(at, out above) || above == at) return true;
                at = above;
            }
            return true;
        }

        /// <summary>
        /// Returns an empty list within one region, and null for unknown bodies or when no path
        /// exists. Each region is entered once; the path is rebuilt backward from the target
        /// through each hop's entry region.
        /// </summary>
        public List<Hop> Route(string from, string to) {
            string beginning = Region(from);
            string target = Region(to);
            if (beginning == null || target == null) return null;
            if (beginning == target) return new List<Hop>();
            var came = new Dictionary<string, Hop>();
            var pending = new Queue<string>();
            pending.Enqueue(beginning);
            while (pending.Count > 0) {
                string world = pending.Dequeue();
                foreach (var gate in gates) {
                    if (Region(gate.Key) != world) continue;
                    string beyond = Region(gate.Value);
                    if (beyond == null || beyond == beginning || came.ContainsKey(beyond)) continue;
                    came[beyond] = new Hop { Enter = gate.Key, Exit = gate.Value };
                    if (beyond == target) {
                        var all = new List<Hop>();
                        for (string at = target; at != beginning; at = Region(came[at].Enter)) all.Add(came[at]);
                        all.Reverse();
                        return all;
                    }
                    pending.Enqueue(beyond);
                }
            }
            return null;
        }
    }
}
