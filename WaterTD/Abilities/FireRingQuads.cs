using UnityEngine;
using System.Collections.Generic;

namespace WaterTD.Abilities
{
	/// <summary>
	/// The Fireball's rings, drawn as one mesh: one quad per ring, each quad bounded to
	/// its ring's rectangle (<see cref="AbilityReticle.FireRingRect"/>).
	/// <para>
	/// Plain mesh, rebuilt every frame.  The rings are placed in map world space; the
	/// pool's transform is posed each frame to cancel its parent's scale, with position
	/// and rotation reset.
	/// </para>
	/// </summary>
	public sealed class FireRingQuads
	{
		private readonly Transform tf;

		private readonly Mesh mesh;
		private readonly Material material;
		private readonly float z;
		private readonly List<Vector3> verts = new List<Vector3>();
		private readonly List<Vector4> look0 = new List<Vector4>();
		private readonly List<Vector4> look1 = new List<Vector4>();
		private readonly List<int> tris = new List<int>();
		private bool meshEmpty = true;

		/// <summary>Build the pool's one GameObject under <paramref name="parent"/>.</summary>
		public FireRingQuads(Transform parent, string name, int sortingOrder, float z)
		{
			GameObject go = new GameObject(name);
			go.transform.SetParent(parent, false);
			tf = go.transform;
			this.z = z;

			mesh = new Mesh();
			mesh.name = name;
			mesh.MarkDynamic();
			go.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer mr = go.AddComponent<MeshRenderer>();
			material = NewMaterial();
			mr.sharedMaterial = material;
			mr.sortingOrder = sortingOrder;
		}

		/// <summary>A new material instance for one owner, with the ten palette tones
		/// uploaded; <c>null</c> when the shader is missing.</summary>
		public static Material NewMaterial()
		{
			Shader sh = Shader.Find("WaterTD/FireRing");
			if (sh == null)
			{
				Debug.LogError("FireRingQuads: the WaterTD/FireRing shader is missing; the Fireball's ring will not draw.");
				// Callers get this null straight through: the constructor hands it to the
				// renderer, and Free skips it.
				return null;
			}
			Material m = new Material(sh);
			m.name = "FireRing";
			// Under a linear colour space the tones are converted to linear; alpha is kept.
			bool linear = UnityEngine.QualitySettings.activeColorSpace == ColorSpace.Linear;
			Vector4[] tones = new Vector4[10];
			for (int i = 0; i < tones.Length; i++)
			{
				Color c = PaletteColour(i);
				Color outC = linear ? new Color(c.r, c.g, c.b, 1f).linear : c;
				outC.a = c.a;
				tones[i] = outC;
			}
			m.SetVectorArray(Ids.Tones, tones);
			return m;
		}

		/// <summary>Palette entry <c>k</c>: the ring tone of <c>k % 5</c>, with the
		/// reticle's flag set for the first five entries.</summary>
		public static Color PaletteColour(int k) => AbilityReticle.ToneOf(AbilityReticle.RingTone(k % AbilityReticle.RingTones),
			k < AbilityReticle.RingTones);

		/// <summary>
		/// Empties the lists only; the mesh keeps its last upload until Apply.
		/// </summary>
		public void Clear()
		{
			verts.Clear();
			look0.Clear();
			look1.Clear();
			tris.Clear();
		}

		/// <summary>Add one cast's ring quad, given its already-fitted look (see
		/// <see cref="AbilityReticle.FireRingRect"/>).</summary>
		public void Add(in AbilityReticle.FireRingLook p)
		{
			Rect r = AbilityReticle.FireRingRect(in p);
			int b = verts.Count;
			verts.Add(new Vector3(r.xMin, r.yMin, z));
			verts.Add(new Vector3(r.xMin, r.yMax, z));
			verts.Add(new Vector3(r.xMax, r.yMax, z));
			verts.Add(new Vector3(r.xMax, r.yMin, z));
			// All four vertices of a quad carry the same two look vectors, so the shader reads
			// per-ring constants however they are interpolated. uv0 holds centre, radius and t;
			// uv1 holds hot, then ready as 1 or 0.
			Vector4 u0 = new Vector4(p.centre.x, p.centre.y, p.radius, p.t);
			Vector4 u1 = new Vector4(p.hot, p.ready ? 1f : 0f, 0f, 0f);
			for (int i = 0; i < 4; i++) { look0.Add(u0); look1.Add(u1); }

			// Two triangles sharing the b to b+2 diagonal, in the vertices' corner order.
			tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
			tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
		}

		/// <summary>
		/// Pose the pool and upload.  Position and rotation are reset and the parent's
		/// scale is cancelled, so the mesh built in map world space lands where it was placed.
		/// </summary>
		public void Apply()
		{
			// Position and rotation are reset every frame, so whatever the parent does, the ring
			// vertices keep the map world coordinates they were built in.
			tf.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
			Vector3 ps = tf.parent != null ? tf.parent.lossyScale : Vector3.one;
			// A parent scale of 2 gives a local scale of 0.5, so one mesh unit is one world unit.
			// The 1e-4 floor turns a zero parent scale into 10000 rather than infinity. Z is left
			// at 1.
			tf.localScale = new Vector3(1f / Mathf.Max(1e-4f, ps.x), 1f / Mathf.Max(1e-4f, ps.y), 1f);

			if (verts.Count == 0 && meshEmpty) return;   // nothing rang; clear once
			mesh.Clear();
			mesh.SetVertices(verts);
			mesh.SetUVs(0, look0);
			mesh.SetUVs(1, look1);
			mesh.SetTriangles(tris, 0);
			// Records whether this upload was empty, so a run of empty frames clears the mesh on
			// the first frame and skips the rest.
			meshEmpty = verts.Count == 0;
		}

		public void Free()
		{
			// Destroys only the mesh and material made here; the GameObject is left to its parent.
			if (mesh != null) Object.Destroy(mesh);
			if (material != null) Object.Destroy(material);
		}

		/// <summary>Shader property ids.</summary>
		private static class Ids
		{
			public static readonly int Tones = Shader.PropertyToID("_Tones");
		}
	}
}
