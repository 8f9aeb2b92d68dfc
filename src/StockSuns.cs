// Places where stock takes Kerbol for the sun, set right for the worlds of this system.

using System;
using System.Reflection;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// Each Fit pairs a description with a delegate that installs a postfix. Postfixes are named by
	/// string, so renaming one of the methods below breaks its hook.
	/// </summary>
	static class StockSuns
	{
		/// <summary>Gets in front of stock at exactly the reads that need choosing, and
		/// compares nothing else.</summary>
		public static void Hook()
		{
			// Contracts that want an orbit round the sun reach only as far as Kerbol's own
			// planets go.
			Patches.Fit("contracts may ask for orbits round Kerbol that reach as far as Phoenix A", delegate
			{
				Type cu = Patches.Class("FinePrint.Utilities.CelestialUtilities");
				if (cu == null) throw new Exception("no contracts of the known kind");
				Patches.After(Patches.Method(cu, "GetSolarExtents", 0), typeof(StockSuns), "KerbolsOwn");
			});

			// A ground experiment's panels follow one tracked body and its scaled
			// transform: after OnStart both are pointed at the star the vessel is under.
			Patches.Fit("solar panels of ground experiments follow Kerbol at every star", delegate
			{
				Type gsp = typeof(ModuleGroundSciencePart);
				// The field handles are stored before the hook goes in, for FollowTheStar to use.
				tracked = Patches.Field(gsp, "trackingBody", typeof(CelestialBody));
				trackedModel = Patches.Field(gsp, "trackingTransformScaled", typeof(Transform));
				Patches.After(Patches.Method(gsp, "OnStart", 1), typeof(StockSuns), "FollowTheStar");
			});

			// A world turning backwards gets a negative solar day; on this system's worlds
			// the sign is turned round after stock has written it.
			Patches.Fit("the ground of airless moons that turn backwards has no temperature", delegate
			{
				Patches.After(Patches.Method(typeof(CelestialBody), "CBUpdate", 0),
					typeof(StockSuns), "ForwardDay");
			});
		}

		/// <summary>
		/// Runs after every CBUpdate, and changes only negative day lengths on this system's
		/// worlds.
		/// </summary>
		static void ForwardDay(CelestialBody __instance)
		{
			if (__instance.solarDayLength < 0 && Worlds.Ours(__instance))
				__instance.solarDayLength = -__instance.solarDayLength;
		}

		/// <summary>
		/// Only ever lowers the result. If stock gives 1e12 and Kerbol's farthest child has an
		/// apoapsis of 9e10, the result becomes 9e10. With no qualifying children it stays as it
		/// was.
		/// </summary>
		static void KerbolsOwn(ref double __result)
		{
			// The farthest apoapsis of the sun's own children, below 1e14, caps the extents.
			double kerbolsR = 0;
			foreach (CelestialBody o in Planetarium.fetch.Sun.orbitingBodies)
				if (o != null && o.orbit != null && o.orbit.ApR < 1e14 && o.orbit.ApR > kerbolsR)
					kerbolsR = o.orbit.ApR;
			if (kerbolsR > 0 && kerbolsR < __result) __result = kerbolsR;
		}

		static FieldInfo tracked;
		static FieldInfo trackedModel;

		/// <summary>
		/// Acts only in flight, for vessels over this system's worlds, and only when that star has
		/// a scaled body.
		/// </summary>
		static void FollowTheStar(PartModule __instance)
		{
			if (!HighLogic.LoadedSceneIsFlight || __instance.vessel == null
				|| !Worlds.Ours(__instance.vessel.mainBody)) return;
			Sun s = Worlds.StarOf(__instance.vessel.mainBody);
			if (s == null || s.sun == null || s.sun.scaledBody == null) return;
			tracked.SetValue(__instance, s.sun);
			trackedModel.SetValue(__instance, s.sun.scaledBody.transform);
		}
	}
}
