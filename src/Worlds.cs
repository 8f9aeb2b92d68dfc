// The worlds this system has, and which sun is the one a body should face. A star's
// family is whatever sits under its Sun in the hierarchy, named or not.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValriNex
{
	static class Worlds
	{
		/// <summary>
		/// Each body mapped to the Sun that lights its family. Look fills it, and entries are
		/// replaced but never removed.
		/// </summary>
		static readonly Dictionary<CelestialBody, Sun> stars = new Dictionary<CelestialBody, Sun>();
		static float nextLook;

		public static ICollection<CelestialBody> Stars
		{
			get
			{
				if (stars.Count == 0) Look();
				return stars.Keys;
			}
		}

		// Kerbol itself, looked up by name once for the session. Only a star apart from
		// the planetarium's own sun is kept; otherwise the planetarium's sun answers.
		static CelestialBody kerbolNamed;
		static bool kerbolLooked;
		public static CelestialBody Kerbol()
		{
			// The search waits until bodies exist, and then runs once even if no distinct Kerbol
			// is found.
			if (!kerbolLooked && FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0)
			{
				kerbolLooked = true;
				CelestialBody k = FlightGlobals.Bodies.Find(delegate (CelestialBody b)
					{ return b != null && b.bodyName == "Kerbol"; });
				if (k != null && k.isStar && Planetarium.fetch != null && k != Planetarium.fetch.Sun)
					kerbolNamed = k;
			}
			if (kerbolNamed != null) return kerbolNamed;
			return Planetarium.fetch == null ? null : Planetarium.fetch.Sun;
		}

		/// <summary>
		/// Walks up the reference chain, stopping at a body that is its own reference.
		/// </summary>
		public static bool Ours(CelestialBody world)
		{
			// A world is ours when it is PhoenixA or goes round it, however far down.
			for (CelestialBody b = world; b != null; b = b.referenceBody)
			{
				if (b.bodyName == "PhoenixA") return true;
				if (b.referenceBody == b) break;
			}
			return false;
		}

		/// <summary>
		/// Returns null when no star is found up the chain.
		/// </summary>
		public static Sun StarOf(CelestialBody world)
		{
			if (stars.Count == 0) Look();
			Sun near = Up(world);
			// A world of ours still answering to the planetarium's sun looks again, at
			// the slow pace Look allows.
			if ((near == null || Planetarium.fetch != null && near.sun == Planetarium.fetch.Sun) && Ours(world) && Look())
				near = Up(world);
			return near;
		}

		/// <summary>
		/// The nearest star up the chain, starting with the world itself.
		/// </summary>
		static Sun Up(CelestialBody world)
		{
			for (CelestialBody b = world; b != null; b = b.referenceBody)
			{
				Sun s;
				if (stars.TryGetValue(b, out s) && s != null) return s;
				if (b.referenceBody == b) break;
			}
			return null;
		}

		// Not a fixed table: every Sun whose body is known is taken, and one of a type
		// derived from Sun takes a body's place over what was there. Returns true
		// whenever it looked, at most every five seconds.
		static bool Look()
		{
			// Calls within five real seconds of the last look return false without looking.
			if (Time.realtimeSinceStartup < nextLook) return false;
			nextLook = Time.realtimeSinceStartup + 5;
			foreach (Sun s in Resources.FindObjectsOfTypeAll<Sun>())
			{
				// Suns whose body is not among the flight bodies are skipped.
				if (s.sun == null || !FlightGlobals.Bodies.Contains(s.sun)) continue;
				Sun prior;
				// A plain Sun fills only an empty or null entry, while a Sun of a derived type
				// always takes the entry. A derived Sun found after a plain one therefore wins for
				// that body.
				if (!stars.TryGetValue(s.sun, out prior)
					|| prior == null || s.GetType() != typeof(Sun))
					stars[s.sun] = s;
			}
			return true;
		}
	}
}
