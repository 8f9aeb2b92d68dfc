// A star's own face, filled on its GPU: the limb, surface cells, spots, core, corona and
// streamers, and their motion.

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValriNex
{
	/// <summary>
	/// Per-star values that StarImpostor.Fill writes and StarShaderPool.Draw hands to the material.
	/// Each float[4] becomes one Vector4 uniform, and the arrays are made once and overwritten on
	/// every fill.
	/// </summary>
	public class StarUniforms
	{
		/// <summary>
		/// Spots stops filling at this many slots. Draw always uploads all of them, and SpotCount
		/// tells the shader how many are live.
		/// </summary>
		public const int MostSpots = 16;

		public readonly float[] Colour = new float[4];
		public readonly float[] Tint = new float[4];
		public readonly float[] Shape = new float[4];
		public readonly float[] Face = new float[4];
		public readonly float[] Corona = new float[4];
		public readonly float[] Motion = new float[4];
		public readonly float[] Skins = new float[4];
		public readonly float[] East = new float[4];
		public readonly float[] Pole = new float[4];
		public readonly float[] Front = new float[4];

		public readonly float[][] Spot;
		public int SpotCount;

		/// <summary>
		/// Toward is the unit direction from the camera to the star's centre, and Right and Up come
		/// from SkyShapes.Facing. Tan is the square's half-width as a view tangent, and Depth is
		/// how far along Toward the square's plane sits.
		/// </summary>
		public Vec3d Right, Up, Toward;
		public double Tan, Depth;

		public StarUniforms()
		{
			Spot = new float[MostSpots][];
			for (int i = 0; i < MostSpots; i++) Spot[i] = new float[4];
		}
	}

	public static class StarImpostor
	{
		/// <summary>
		/// Caps the half-width tangent so the square stays finite; atan(5.5) is about 80 degrees.
		/// </summary>
		const double WidestTan = 5.5;

		/// <summary>
		/// The corona's extent in star radii, with a margin and a floor of 2.6. For example, Reach
		/// 2 gives max(2.5, 2.6) = 2.6, and Reach 4 gives 4.8.
		/// </summary>
		public static double Reach(GlowStyle s)
		{
			return Math.Max(s.Reach * 1.15 + 0.2, 2.6);
		}

		static void Set(float[] to, double x, double y, double z, double w)
		{
			to[0] = (float)x;
			to[1] = (float)y;
			to[2] = (float)z;
			to[3] = (float)w;
		}

		/// <summary>
		/// Returns false, leaving the cheaper drawing in place, when the radius is not positive,
		/// the camera is within 1.02 radii of the centre, the distance is infinite, Surface is
		/// zero, or neither face nor corona is positive. The negated comparisons also reject NaN.
		/// On true, every uniform and the spots are written.
		/// </summary>
		public static bool Fill(StarUniforms u, Vec3d centre, Vec3d north, Vec3d pole,
			double radius, GlowStyle s, Rgba colour, double seconds, float face, float corona)
		{
			double d = centre.Length;
			if (!(radius > 0) || !(d > radius * 1.02) || double.IsInfinity(d)
				|| s.Surface == 0) return false;
			// Nothing of it visible: the cheap path stands.
			if (!(face > 0) && !(corona > 0)) return false;

			// frac is the distance in radii, and ratio is the sine of the corona's angular
			// half-size. At 10 radii with a reach of 2.6, ratio is 0.26.
			double frac = d / radius, ratio = Reach(s) / frac;

			u.Toward = centre * (1 / d);
			SkyShapes.Facing(centre, north, out u.Right, out u.Up);
			// tan(asin ratio): 0.26 gives 0.269. From 0.98 upward, the widest tangent is used
			// instead of letting the square run off toward infinity.
			u.Tan = ratio < 0.98 ? Math.Min(WidestTan, ratio / Math.Sqrt(1 - ratio * ratio))
				: WidestTan;
			// Positive because of the 1.02-radius check above, so the square's plane lies between
			// the camera and the star's near surface.
			u.Depth = d - radius * 1.02;

			// The star's own turning axes, in the frame of this face.
			Vec3d pl = pole.Normalized, east, day;
			// The star's pole, east and day axes are projected onto Right, Up and Toward, so the
			// shader can turn surface features in the square's own frame.
			SkySurface.Frame(pl, out east, out day);
			Set(u.East, Vec3d.Dot(east, u.Right), Vec3d.Dot(east, u.Up), Vec3d.Dot(east, u.Toward), 0);
			Set(u.Pole, Vec3d.Dot(pl, u.Right), Vec3d.Dot(pl, u.Up), Vec3d.Dot(pl, u.Toward), 0);
			Set(u.Front, Vec3d.Dot(day, u.Right), Vec3d.Dot(day, u.Up), Vec3d.Dot(day, u.Toward), 0);

			// Wraps time every 36000 seconds so the value stays small once sent to the GPU as a
			// float.
			double t = seconds % 36000;

			Set(u.Colour, colour.r, colour.g, colour.b, u.Tan);
			Set(u.Tint, s.TintR, s.TintG, s.TintB, s.Surface);
			// z is the turning phase in radians. With SurfaceTurn 0.001 and 1500 seconds, (1.5 %
			// 1) times 2π gives π. The seed is folded below 97.
			Set(u.Shape, frac, t, 2 * Math.PI * ((seconds * s.SurfaceTurn) % 1), s.Seed % 97);
			// face and corona are clamped to 0..1 in the w slots, which the shader uses as the two
			// visibility weights.
			Set(u.Face, s.LimbDarkening, s.Heat, s.Lumpy, Math.Max(0f, Math.Min(1f, face)));
			Set(u.Corona, s.Reach, s.Streamers, s.Uneven, Math.Max(0f, Math.Min(1f, corona)));
			Set(u.Motion, s.Flow, s.Spin, s.Twist, s.Breathe);
			Set(u.Skins, s.Rays, s.Wisps, s.Bloom, s.Fringe);
			Spots(u, s, seconds);
			return true;
		}

		// Each spot of the surface, with up to two smaller ones trailing it.
		static void Spots(StarUniforms u, GlowStyle s, double seconds)
		{
			// Counting restarts each fill, so slots beyond the new count keep old values the
			// shader is told to ignore.
			u.SpotCount = 0;
			// Each spot takes up to three slots. With six spots, five full groups take slots 0 to
			// 14, and the sixth spot's leader takes slot 15.
			for (int i = 0; i < s.Spots && u.SpotCount < StarUniforms.MostSpots; i++)
			{
				double latitude, longitude, size;
				SkySurface.SpotPlace(s, i, seconds, out latitude, out longitude, out size);
				for (int n = 0; n < 3 && u.SpotCount < StarUniforms.MostSpots; n++)
				{
					// The leader sits on the spot itself. Trailers fall behind in longitude by
					// size times (1.5 + 1.1n + hash). For size 0.1, n = 1 and hash 0.5, that is
					// 0.31 radians.
					double dist = n == 0 ? 0 : size * (1.5 + 1.1 * n
						+ SkyNoise.Hash(s.Seed, 580 + i * 3 + n));
					// A trailer's latitude shifts by up to one spot size either way.
					double lat = latitude + (n == 0 ? 0 : size
						* (SkyNoise.Hash(s.Seed, 600 + i * 3 + n) - 0.5) * 2);
					// The leader keeps the full size as relief, and trailers get 25 to 55 percent
					// of it.
					double relief = n == 0 ? size : size
						* (0.25 + 0.3 * SkyNoise.Hash(s.Seed, 620 + i * 3 + n));
					double dlon = longitude - dist;
					// A unit vector on the star's sphere, with y toward the pole and z at
					// longitude zero, plus relief in w.
					Set(u.Spot[u.SpotCount], Math.Cos(lat) * Math.Sin(dlon), Math.Sin(lat),
						Math.Cos(lat) * Math.Cos(dlon), relief);
					u.SpotCount++;
				}
			}
		}

		/// <summary>
		/// Corner 0 is bottom-left, 1 bottom-right, 2 top-left and 3 top-right. Parity picks the x
		/// sign and i &lt; 2 picks the y sign, and scaling by Depth puts every corner on the
		/// square's plane.
		/// </summary>
		public static Vec3d Corner(StarUniforms u, int i)
		{
			double sx = (i % 2 == 0 ? -1 : 1) * u.Tan, sy = (i < 2 ? -1 : 1) * u.Tan;
			return (u.Toward + u.Right * sx + u.Up * sy) * u.Depth;
		}
	}

	// Square faces, one per star, fed from their own material so each carries its
	// own look. Without the shader nothing is drawn here.
	sealed class StarShaderPool
	{
		/// <summary>
		/// At most six stars get a shaded face per frame, and Draw refuses any more.
		/// </summary>
		const int Most = 6;
		/// <summary>
		/// Applied to each material when it is made.
		/// </summary>
		const int Queue = 2493;

		sealed class Square
		{
			public GameObject Obj;
			public Mesh Mesh;
			public MeshRenderer Renderer;
			public Material Material;
		}

		/// <summary>
		/// Shared by all pools. looked makes Load try only once per session, even when loading
		/// fails.
		/// </summary>
		static Shader shader;
		static bool looked;

		readonly Transform parent;
		/// <summary>
		/// Squares are made lazily and reused by index. used counts those handed out since Begin.
		/// </summary>
		readonly Square[] squares = new Square[Most];
		int used;
		/// <summary>
		/// Scratch arrays reused by every Draw.
		/// </summary>
		readonly Vector3[] corners = new Vector3[4];
		readonly Vector2[] uvs = new Vector2[4];
		readonly Vector4[] spots = new Vector4[StarUniforms.MostSpots];

		public StarShaderPool(Transform parent)
		{
			this.parent = parent;
		}

		public bool Ready { get { return shader != null; } }

		// Each platform has its own bundle.
		public static string BundleFor(RuntimePlatform platform)
		{
			// Only these three player platforms have a bundle. Any other platform gets null, and
			// Load leaves the shader unset.
			if (platform == RuntimePlatform.WindowsPlayer) return "phoenixa-stars-windows.shaderbundle";
			if (platform == RuntimePlatform.OSXPlayer) return "phoenixa-stars-macosx.shaderbundle";
			if (platform == RuntimePlatform.LinuxPlayer) return "phoenixa-stars-linux.shaderbundle";
			return null;
		}

		public static void Load()
		{
			if (looked) return;
			looked = true;
			try
			{
				string name = BundleFor(Application.platform);
				string path = name == null ? null
					: KSPUtil.ApplicationRootPath + "GameData/PhoenixA/Shaders/" + name;
				if (path == null || !File.Exists(path))
				{
					// Asked for by platform, so no warning: stars are drawn plainly.
					Debug.Log("[ValriNex] no star shader for " + Application.platform
						+ ": stars drawn without it");
					return;
				}
				AssetBundle bundle = AssetBundle.LoadFromFile(path);
				if (bundle == null)
				{
					Debug.LogWarning("[ValriNex] could not open " + name
						+ ": stars drawn without it");
					return;
				}
				Shader[] all = bundle.LoadAllAssets<Shader>();
				// Unloading with false frees the bundle while keeping the shader already taken
				// from it.
				bundle.Unload(false);
				// Only the first shader in the bundle is used. If none is supported by this GPU,
				// shader stays null and Ready stays false.
				if (all.Length == 0 || !all[0].isSupported)
				{
					Debug.LogWarning("[ValriNex] the star shader cannot run here: stars drawn without it");
					return;
				}
				shader = all[0];
				Debug.Log("[ValriNex] star shader " + shader.name + " from " + name);
			}
			catch (Exception e)
			{
				Debug.LogWarning("[ValriNex] star shader not loaded: " + e.Message);
			}
		}

		/// <summary>
		/// Call Begin before a frame's Draw calls and End after them. Draw hands out squares in
		/// order from slot 0.
		/// </summary>
		public void Begin()
		{
			used = 0;
		}

		static Vector4 V4(float[] a)
		{
			return new Vector4(a[0], a[1], a[2], a[3]);
		}

		public bool Draw(StarUniforms u, double proxyRadius, Vector3 cameraPosition, int unityLayer)
		{
			// False tells the caller to draw this star without the shader.
			if (shader == null || used >= Most) return false;
			Square sq = squares[used] ?? (squares[used] = Make(used));
			used++;

			for (int i = 0; i < 4; i++)
			{
				// Corners are mapped through SkyMath.ToProxy. The uv carries the same ±Tan view
				// tangent per corner for the shader to interpolate.
				Vec3d c = SkyMath.ToProxy(StarImpostor.Corner(u, i), proxyRadius);
				corners[i] = new Vector3((float)c.x, (float)c.y, (float)c.z);
				uvs[i] = new Vector2((float)((i % 2 == 0 ? -1 : 1) * u.Tan),
					(float)((i < 2 ? -1 : 1) * u.Tan));
			}
			sq.Mesh.vertices = corners;
			sq.Mesh.uv = uvs;
			// The vertices move every frame, so the bounds are set by hand around the square's
			// object, spanning four proxy radii.
			sq.Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (float)(proxyRadius * 4));

			Material m = sq.Material;
			m.SetVector("_Colour", V4(u.Colour));
			m.SetVector("_Tint", V4(u.Tint));
			m.SetVector("_Shape", V4(u.Shape));
			m.SetVector("_Face", V4(u.Face));
			m.SetVector("_Corona", V4(u.Corona));
			m.SetVector("_Motion", V4(u.Motion));
			m.SetVector("_Skins", V4(u.Skins));
			m.SetVector("_East", V4(u.East));
			m.SetVector("_Pole", V4(u.Pole));
			m.SetVector("_Front", V4(u.Front));
			// All 16 slots are sent, including any left over from earlier fills.
			for (int i = 0; i < spots.Length; i++) spots[i] = V4(u.Spot[i]);
			m.SetVectorArray("_Spot", spots);
			m.SetFloat("_SpotCount", u.SpotCount);

			sq.Obj.layer = unityLayer;
			// The object stands at the camera, so the proxy-space corners are offsets from it.
			sq.Obj.transform.position = cameraPosition;
			sq.Renderer.enabled = true;
			return true;
		}

		/// <summary>
		/// The two triangles, 0-2-1 and 1-2-3, follow Corner's order. The renderer starts disabled
		/// until a Draw enables it.
		/// </summary>
		Square Make(int i)
		{
			Square sq = new Square();
			sq.Obj = new GameObject("ValriNex star " + i);
			sq.Obj.transform.parent = parent;
			sq.Mesh = new Mesh();
			sq.Mesh.MarkDynamic();
			sq.Mesh.vertices = new Vector3[4];
			sq.Mesh.triangles = new int[] { 0, 2, 1, 1, 2, 3 };
			sq.Obj.AddComponent<MeshFilter>().sharedMesh = sq.Mesh;
			sq.Renderer = sq.Obj.AddComponent<MeshRenderer>();
			// Each square has its own Material, so each star's uniforms stay separate.
			sq.Material = new Material(shader);
			sq.Material.renderQueue = Queue;
			sq.Renderer.sharedMaterial = sq.Material;
			sq.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			sq.Renderer.receiveShadows = false;
			sq.Renderer.enabled = false;
			return sq;
		}

		public void End()
		{
			// Disables every square not handed out since Begin.
			for (int i = used; i < Most; i++)
				if (squares[i] != null) squares[i].Renderer.enabled = false;
		}

		public void Hide()
		{
			// Resetting the count first makes End hide every square.
			used = 0;
			End();
		}
	}
}
