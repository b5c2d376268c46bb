/*
 * Builds broken ribs and stringers of a round fuselage as loose wreckage. Throw first asks Round
 * whether the hull's bounding box is a near-circular cylinder along y, and throws nothing
 * otherwise. For each piece it makes a mesh with Arc or Bar. Both lay out cross-sections of four
 * corners, which Tube stitches into an open square tube and Finish turns into a centred Mesh. Each
 * piece then goes to Piece.Make with a tint, a mass and a throw velocity. The one material is
 * fetched on first use and kept in a static field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fragmentation
{
	/// The skeletons of a round fuselage: the ribs and stringers thrown when it breaks up.
	public static class Frames
	{
		/// <summary>
		/// Mass factors used only when Crashes.BurstByPropellant is set: a ring's mass is RingKg
		/// times 1e-3 times its arc length, and a stringer's is BarKg times 1e-3 times its length.
		/// </summary>
		public static float RingKg = 0.8f, BarKg = 0.3f;
		/// <summary>
		/// Fetched from Hull.Inside on the first Throw and reused for every later piece.
		/// </summary>
		private static Material metal;

		/// <summary>
		/// Treats the plan's box as a cylinder: radius averages the half-widths in x and z, and
		/// length is the y extent. It is round only if x exceeds 0.4, x and z differ by under 12%
		/// of x, and length exceeds 0.35 of x; e.g. x 2, z 2.1, y 1 gives radius 1.025 and passes
		/// (0.1 &lt; 0.24, 1 &gt; 0.7).
		/// </summary>
		public static bool Round(HullPlan plan, out float radius, out float length)
		{
			Vector3 side = plan.hi - plan.lo;
			radius = 0.25f * (side.x + side.z);
			length = side.y;
			return side.x > 0.4f && Mathf.Abs(side.x - side.z) < 0.12f * side.x && length > 0.35f * side.x;
		}

		public static void Throw(HullPlan plan, Vector3 at, Quaternion partTurn, Vector3 v,
			float kick, int rings, int stringers, float soot, Part from)
		{
			float radius, length;
			// A hull that is not round throws nothing; radius and length size every piece below.
			if (!Round(plan, out radius, out length)) return;
			if (metal == null) metal = Hull.Inside();

			// Frame depth is 6% of the radius held to 0.03..0.12: radius 1 gives 0.06, radius 0.3
			// gives 0.03, radius 3 gives 0.12.
			float thick = Mathf.Clamp(radius * 0.06f, 0.03f, 0.12f);
			for (int i = 0; i < rings + stringers; i++) {
				// Once the piece count reaches its cap, the rest of this throw is dropped, not
				// just this piece.
				if (Piece.Count >= Piece.Most) return;
				// The first rings passes make hoops and the remaining stringers passes make bars.
				bool hoop = i < rings;
				float degrees = UnityEngine.Random.Range(30f, 120f);
				// Stringer length is 0.56 to 1.82 radii but never more than the hull's length;
				// radius 1 with length 0.8 caps it at 0.8.
				float bar = Mathf.Min(length, UnityEngine.Random.Range(0.4f, 1.3f) * radius * 1.4f);
				Mesh frame = hoop
					? Arc(radius * UnityEngine.Random.Range(0.97f, 1f), degrees, thick, thick * 0.35f,
						UnityEngine.Random.Range(0.2f, 0.7f))
					: Bar(bar, thick * 0.5f, UnityEngine.Random.Range(-35f, 35f),
						UnityEngine.Random.Range(-15f, 15f));
				Material[] materials = { metal };
				// Soot darkens the grey toward 45%: soot 0 keeps 1, while soot 1 with a draw of
				// 0.5 gives 0.725 and a red of about 0.62.
				float burnt = Mathf.Lerp(1f, 0.45f, soot * UnityEngine.Random.Range(0.4f, 1f));
				Color[] tint = { new Color(0.86f * burnt, 0.86f * burnt, 0.84f * burnt, 1f) };
				Vector3 outward = UnityEngine.Random.onUnitSphere;
				// In a propellant burst the direction is flattened onto the plane across the
				// part's up axis, so pieces fly sideways out of the fuselage. A draw lying almost
				// along that axis is left as it is, because flattening it would leave no usable
				// direction.
				if (Crashes.BurstByPropellant) {
					Vector3 along = Vector3.ProjectOnPlane(outward, partTurn * Vector3.up);
					if (along.sqrMagnitude > 1e-4f) outward = along.normalized;
				}
				// Pieces start half a radius out from the break point, along their flight
				// direction.
				Vector3 here = at + outward * (radius * 0.5f);
				Quaternion turn = partTurn * UnityEngine.Random.rotation;
				// Both branches keep the mass at 0.003 or more. A radius-1, 90° ring in a burst
				// gives 0.8e-3 × 1.571 ≈ 0.0013 and is raised to 0.003. Outside a burst, a
				// radius-1 hoop is 0.012 and a bar 0.006.
				float kg = Crashes.BurstByPropellant
					? Mathf.Max(0.003f, hoop ? RingKg * 1e-3f * radius * degrees * Mathf.Deg2Rad
						: BarKg * 1e-3f * bar)
					: Mathf.Max(0.003f, (hoop ? 0.012f : 0.006f) * radius);
				Piece p = Piece.Make(frame, materials, tint, here, turn,
					v + outward * kick * UnityEngine.Random.Range(0.4f, 1f),
					UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 8f),
					kg, frame.bounds.size.x * thick * 2f,
					soot > 0.3f ? 0.3f : 0f, 0f, 0, false, from, 0f);
				// Pieces from a sooty hull (soot over 0.3) smoke thick and dark for 6 to 12 s;
				// others give a thin, pale wisp for 3 s.
				p.smoke = soot > 0.3f ? UnityEngine.Random.Range(0.2f, 0.4f) : 0.06f;
				p.smokeUntil = Time.time + (soot > 0.3f ? UnityEngine.Random.Range(6f, 12f) : 3f);
				p.shade = soot > 0.3f ? 0.08f : 0.4f;
				p.warm = 0.25f;
			}
		}

		/// An arc of a hoop, with the curving it keeps.
		private static Mesh Arc(float radius, float degrees, float wide, float thick, float bent)
		{
			// About one segment per 10°, with at least 4: 30° gives 4 and 120° gives 12, and
			// steps+1 cross-sections are laid down.
			int steps = Mathf.Max(4, Mathf.RoundToInt(degrees / 10f));
			List<Vector3> v = new List<Vector3>();
			List<Vector3> mids = new List<Vector3>();
			float bump = UnityEngine.Random.Range(0.2f, 0.8f), twist = UnityEngine.Random.Range(-1.2f, 1.2f);
			for (int s = 0; s <= steps; s++) {
				float t = s / (float)steps;
				float ang = (t - 0.5f) * degrees * Mathf.Deg2Rad;
				// The radius wobbles by ±25% of bent along the arc and dips by up to 40% of bent
				// in a bell-shaped dent centred at bump; with bent 0.5, the dent pulls the hoop in
				// by 20% there.
				float r = radius * (1f + bent * 0.25f * Mathf.Sin(t * Mathf.PI * 2f)
					- bent * 0.4f * Mathf.Exp(-Mathf.Pow((t - bump) * 6f, 2f)));
				// The arc is centred on +z and spans -degrees/2..+degrees/2 around y; the y term
				// warps it out of its plane by a quarter of bent times the radius, plus a linear
				// twist.
				Vector3 c = new Vector3(Mathf.Sin(ang) * r,
					bent * 0.25f * radius * (Mathf.Sin(t * 5f) + (t - 0.5f) * twist),
					Mathf.Cos(ang) * r);
				Vector3 outward = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
				// Four corners per cross-section in a fixed order (outer, inner, inner-up,
				// outer-up), which Tube's index arithmetic s*4+k relies on; mids keeps each
				// cross-section's centre.
				v.Add(c); v.Add(c - outward * wide);
				v.Add(c - outward * wide + Vector3.up * thick); v.Add(c + Vector3.up * thick);
				mids.Add(c - outward * wide * 0.5f + Vector3.up * thick * 0.5f);
			}
			return Finish(v, Tube(v, mids, steps));
		}

		/// <summary>
		/// Joins consecutive four-corner cross-sections with two triangles per side, steps*4 quads
		/// in all, and leaves the ends open; (k+1)%4 closes the square by joining corner 3 back to
		/// corner 0.
		/// </summary>
		private static List<int> Tube(List<Vector3> v, List<Vector3> mids, int steps)
		{
			List<int> t = new List<int>();
			for (int s = 0; s < steps; s++) for (int k = 0; k < 4; k++) {
				int a0 = s * 4 + k, a1 = s * 4 + (k + 1) % 4, b0 = a0 + 4, b1 = a1 + 4;
				Vector3 mid = (mids[s] + mids[s + 1]) * 0.5f;
				// The winding is chosen per quad by testing whether its normal points away from
				// the local centre line, so the faces come out facing outward whatever order the
				// corners were laid in.
				Vector3 face = Vector3.Cross(v[b0] - v[a0], v[a1] - v[a0]);
				Vector3 spot = (v[a0] + v[a1] + v[b0] + v[b1]) * 0.25f;
				if (Vector3.Dot(face, spot - mid) >= 0f) { t.Add(a0); t.Add(b0); t.Add(a1); t.Add(a1); t.Add(b0); t.Add(b1); }
				else { t.Add(a0); t.Add(a1); t.Add(b0); t.Add(a1); t.Add(b1); t.Add(b0); }
			}
			return t;
		}

		/// A stringer: a square bar of the structure, bent along its length.
		private static Mesh Bar(float length, float thick, float bendA, float bendB)
		{
			// Eight equal segments. The bend is applied at each step whose t lies within 0.13 of
			// bump, which is two of the steps 0.125 apart, or three when bump lies within 0.005 of
			// a step such as 0.5.
			int steps = 8;
			List<Vector3> v = new List<Vector3>();
			List<Vector3> mids = new List<Vector3>();
			float bump = UnityEngine.Random.Range(0.3f, 0.7f);
			// The bar starts half its length behind the origin, so an unbent bar runs from
			// -length/2 to +length/2 along z.
			Vector3 c = new Vector3(0, 0, -length * 0.5f);
			Vector3 dir = Vector3.forward;
			for (int s = 0; s <= steps; s++) {
				float t = s / (float)steps;
				if (s > 0) {
					if (Mathf.Abs(t - bump) < 0.13f) dir = Quaternion.Euler(bendA * 0.5f, bendB * 0.5f, 0f) * dir;
					c += dir * (length / steps);
				}
				// Each cross-section is built square to the current direction, 2×thick wide and
				// thick deep.
				Vector3 across = Vector3.Cross(dir, Vector3.up).normalized;
				Vector3 extra = Vector3.Cross(across, dir).normalized;
				v.Add(c - across * thick - extra * thick * 0.5f);
				v.Add(c + across * thick - extra * thick * 0.5f);
				v.Add(c + across * thick + extra * thick * 0.5f);
				v.Add(c - across * thick + extra * thick * 0.5f);
				mids.Add(c);
			}
			return Finish(v, Tube(v, mids, steps));
		}

		/// <summary>
		/// Recentres the vertices on their bounding-box centre so the piece's position and rotation
		/// act about its middle, then builds the Mesh.
		/// </summary>
		private static Mesh Finish(List<Vector3> v, List<int> t)
		{
			Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
			foreach (Vector3 p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
			Vector3 mid = (lo + hi) * 0.5f;
			for (int i = 0; i < v.Count; i++) v[i] -= mid;
			List<Vector2> shell = new List<Vector2>(v.Count);
			// Every vertex gets the same texture coordinate, so the whole frame samples one spot
			// of the material's texture.
			for (int i = 0; i < v.Count; i++) shell.Add(new Vector2(0.5f, 0.9f));
			Mesh m = new Mesh();
			m.name = "Fragmentation frame";
			m.SetVertices(v);
			m.SetUVs(0, shell);
			m.SetTriangles(t, 0);
			// Normals and bounds are computed after the triangles and the recentred positions are
			// set, since they are derived from them.
			m.RecalculateNormals();
			m.RecalculateBounds();
			return m;
		}
	}
}
