/*
 * Keeps the last reported craft, gate and time, and compares each new report with them before
 * overwriting them.
 */
using System.Linq;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// Tells when your own vehicle passes from one gate into another, so that such a passage can be read
	/// as a transit.
	/// </summary>
	public class GateWatch
	{
		/// <summary>
		/// How recently the previous gate must have been seen for a change of gate to count as a transit,
		/// in seconds.
		/// </summary>
		private const double Moment = 3.0;

		private string vessel;
		private string gate;
		private double at;

		/// <summary>
		/// Reports a frame's proximity: <paramref name="near"/> is the gate the vehicle
		/// <paramref name="craft"/> is in, or null. It returns true when the same vehicle is now in a
		/// different gate from the one it was last seen in, less than <see cref="Moment"/> seconds ago.
		/// <paramref name="now"/> is in seconds.
		/// </summary>
		public bool Seen(string craft, string near, double now)
		{
			// A report outside any gate returns before touching the state, so empty frames do not
			// break a passage: gate A at 10 s, none at 11 s and gate B at 12 s still counts.
			if (near == null) return false;
			// A repeat of the same gate returns false but refreshes the time; a report from a
			// different craft never counts.
			bool transit = craft == vessel && gate != null && near != gate && now - at < Moment;
			vessel = craft;
			gate = near;
			at = now;
			return transit;
		}
	}
}
