/*
 * Groups six public mesh fields, one per flare layer; it has no logic, and each field stays null
 * until assigned.
 */
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// Mesh buckets for a lens flare, so that each layer can be drawn as its own draw call. The layers are
	/// the glow, the needles, the hexagons, the discs, the rings and the burst.
	/// </summary>
	public class FlareLayers
	{
		public ISkyMesh Glow;
		public ISkyMesh Needle, Hex, Disc, Ring, Burst;
	}
}
