using UnityEngine;

namespace WaterTD.Abilities
{
	/// <summary>
	/// The Reverse ability's expanding front: pure numbers, no scene object.
	/// </summary>
	public static class ReverseFront
	{
		/// <summary>The rise, in seconds.</summary>
		public const float Seconds = 1.6f;

		/// <summary>The share of the rise cut from the front's sweep time.</summary>
		public const float BreakShare = 0.15f;

		/// <summary>How far the front travels: from the base out to the farthest corner
		/// of the map, given the map's half extents.</summary>
		public static float Reach(Vector2 basePos, Vector2 mapHalf)
		{
			// The farthest corner lies opposite the base on each axis. Base (3, 4) with half (5,
			// 6) gives 8 and 10, so reach is about 12.81.
			float dx = Mathf.Abs(basePos.x) + mapHalf.x;
			float dy = Mathf.Abs(basePos.y) + mapHalf.y;
			return Mathf.Sqrt(dx * dx + dy * dy);
		}

		/// <summary>
		/// The front's radius <paramref name="t"/> seconds into the firing — eased out,
		/// reaching <paramref name="reach"/> at <c>1.36</c> s.
		/// </summary>
		public static float Radius(float reach, float t)
		{
			// The sweep ends at 1.6 × 0.85 = 1.36 s, and the clamp holds the radius at reach after
			// that.
			float f = Mathf.Clamp01(t / (Seconds * (1f - BreakShare)));
			// Quadratic ease-out: halfway through the sweep, the radius is 0.75 of reach.
			return reach * (1f - (1f - f) * (1f - f));
		}
	}
}
