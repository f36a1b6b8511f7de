using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
	/// <summary>
	/// Wreckage from the same anatomy.
	/// </summary>
	public static class SwingAnatomyDebris
	{
		/// <summary>
		/// The bumper cover coming off: a curved bar with a lip above and below it, swept
		/// across the given width and dropped as a loose metal piece.
		/// </summary>
		public static void BumperCover(SwingTraffic.Car car, bool front, Vector3 at, Material paint, Vector3 velocity, Vector3 spin, float width)
		{
			// Nothing is dropped when the car, its root, or the paint is missing.
			if (car == null || car.root == null || paint == null)
			{
				return;
			}
			// _m is shared with Flake, so it must be cleared before each new piece.
			SwingAnatomyDebris._m.Clear();
			SwingAnatomyDebris._m.Detail = 1;
			float half = width * 0.5f;
			float dir = front ? 1f : -1f;
			List<Vector3> bar = new List<Vector3>();
			List<Vector3> upper = new List<Vector3>();
			List<Vector3> lower = new List<Vector3>();
			for (int i = 0; i <= 12; i++)
			{
				float t = (float)i / 12f;
				float x = Mathf.Lerp(-half, half, t);
				// This is a parabolic bow. z is 0.06 at the centre and -0.10 at both ends,
				// mirrored by dir for the rear. A width of 0 makes half zero, which divides zero
				// by zero and yields NaN.
				float z = dir * (0.06f - 0.16f * (x * x) / (half * half));
				bar.Add(new Vector3(x, 0f, z));
				// Both lips sit 0.13 above and below the bar and are set back 0.06 toward the car.
				upper.Add(new Vector3(x, 0.13f, z - dir * 0.06f));
				lower.Add(new Vector3(x, -0.13f, z - dir * 0.06f));
			}
			Vector2[] barShape = new Vector2[]
			{
				new Vector2(-0.012f, -0.135f),
				new Vector2(0.012f, -0.135f),
				new Vector2(0.012f, 0.135f),
				new Vector2(-0.012f, 0.135f)
			};
			Vector2[] lipShape = new Vector2[]
			{
				new Vector2(-0.06f, -0.01f),
				new Vector2(0.06f, -0.01f),
				new Vector2(0.06f, 0.01f),
				new Vector2(-0.06f, 0.01f)
			};
			SwingAnatomyDebris._m.SweepShape(bar, barShape, null, 1f, true, false, new Vector3?(Vector3.up));
			SwingAnatomyDebris._m.SweepShape(upper, lipShape, null, 1f, true, false, new Vector3?(Vector3.up));
			SwingAnatomyDebris._m.SweepShape(lower, lipShape, null, 1f, true, false, new Vector3?(Vector3.up));
			// The cover gets the car's rotation and a mass of 6.
			SwingAnatomyDebris.Drop("Bumper", SwingAnatomyDebris._m.ToMesh("Bumper cover"), paint, at, car.root.rotation, velocity, spin, 6f);
		}

		/// <summary>
		/// Cuts the upward-facing triangles of the body shell between z0 and z1 out of the
		/// body, as a double-sided piece with the shell's material, and drops it as loose
		/// metal. Returns false when the shell or its readable mesh is missing, or nothing
		/// was cut.
		/// </summary>
		public static bool Peel(SwingTraffic.Car car, float z0, float z1, Vector3 velocity, Vector3 spin, string name)
		{
			if (car == null || car.root == null)
			{
				return false;
			}
			Transform shell = car.root.Find("driverFidelityRoot/driverFidelityVisual/driverExterior/driverBodyShell");
			MeshFilter meshFilter = (shell != null) ? shell.GetComponent<MeshFilter>() : null;
			MeshRenderer meshRenderer = (shell != null) ? shell.GetComponent<MeshRenderer>() : null;
			if (meshFilter == null || meshRenderer == null || meshFilter.sharedMesh == null || !meshFilter.sharedMesh.isReadable)
			{
				return false;
			}
			// Maps shell-local points into the car root's space, where the z0..z1 band is
			// measured.
			Matrix4x4 toCar = car.root.worldToLocalMatrix * shell.localToWorldMatrix;
			List<Vector3> tris = new List<Vector3>(512);
			if (!SwingCarDamage.Strip(car, meshFilter, delegate(Vector3 a, Vector3 b, Vector3 c)
			{
				Vector3 p0 = toCar.MultiplyPoint3x4(a);
				Vector3 p1 = toCar.MultiplyPoint3x4(b);
				Vector3 p2 = toCar.MultiplyPoint3x4(c);
				Vector3 centre = (p0 + p1 + p2) / 3f;
				// Triangles are chosen by their centroid z. The bounds are accepted in either
				// order.
				if (centre.z < Mathf.Min(z0, z1) || centre.z > Mathf.Max(z0, z1))
				{
					return false;
				}
				Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
				// Degenerate triangles are rejected. A face counts as upward when its normal is
				// within about 66 degrees of straight up, meaning y > 0.4.
				return normal.sqrMagnitude > 1E-10f && normal.normalized.y > 0.4f;
			}, tris) || tris.Count < 3)
			{
				return false;
			}
			List<Vector3> verts = new List<Vector3>(tris.Count * 2);
			List<int> indices = new List<int>(tris.Count * 2);
			for (int i = 0; i + 2 < tris.Count; i += 3)
			{
				int start = verts.Count;
				verts.Add(tris[i]);
				verts.Add(tris[i + 1]);
				verts.Add(tris[i + 2]);
				// Each triangle is added a second time with reversed winding, so the piece is
				// visible from both sides. Its vertices are not shared, so faces stay flat.
				verts.Add(tris[i]);
				verts.Add(tris[i + 2]);
				verts.Add(tris[i + 1]);
				indices.Add(start);
				indices.Add(start + 1);
				indices.Add(start + 2);
				indices.Add(start + 3);
				indices.Add(start + 4);
				indices.Add(start + 5);
			}
			Mesh mesh = new Mesh
			{
				name = name
			};
			mesh.SetVertices(verts);
			mesh.SetTriangles(indices, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			GameObject piece = new GameObject(name);
			// The piece is built in shell space, so it has to take the shell's world pose and
			// scale for the vertices to land where they were.
			piece.transform.SetPositionAndRotation(shell.position, shell.rotation);
			piece.transform.localScale = shell.lossyScale;
			piece.AddComponent<MeshFilter>().sharedMesh = mesh;
			piece.AddComponent<MeshRenderer>().sharedMaterial = meshRenderer.sharedMaterial;
			Rigidbody body = SwingBreakable.DropClone(piece.transform, SwingBreakable.Stuff.Metal, velocity, spin, 16f, false);
			// Only the clone that DropClone returns is kept. The template is always destroyed.
			Object.Destroy(piece);
			if (body != null)
			{
				body.gameObject.AddComponent<SwingAnatomyDebris.OwnMesh>().mesh = mesh;
			}
			else
			{
				// If no clone was made, the mesh has no owner, so it is freed here.
				Object.Destroy(mesh);
			}
			return true;
		}

		/// <summary>
		/// Throws n small flakes of the given metal up and out from a point, carried along
		/// with the given velocity.
		/// </summary>
		public static void Shrapnel(Vector3 at, int n, float speed, Material metal, Vector3 carry)
		{
			if (metal == null)
			{
				return;
			}
			// The four flake meshes are built once and then shared by every piece of shrapnel, so
			// they are never freed.
			for (int i = 0; i < 4; i++)
			{
				if (SwingAnatomyDebris._flakes[i] == null)
				{
					SwingAnatomyDebris._flakes[i] = SwingAnatomyDebris.Flake(i);
				}
			}
			for (int j = 0; j < n; j++)
			{
				Vector3 dir = Random.onUnitSphere;
				// This forces y into the range 0.2 to 0.9, so every flake flies at least a little
				// upward.
				dir.y = Mathf.Abs(dir.y) * 0.7f + 0.2f;
				float size = Random.Range(0.05f, 0.14f);
				GameObject piece = new GameObject("Shrapnel");
				piece.transform.SetPositionAndRotation(at + dir * 0.3f, Random.rotation);
				piece.transform.localScale = Vector3.one * size;
				// The j & 3 index cycles through the four flake shapes.
				piece.AddComponent<MeshFilter>().sharedMesh = SwingAnatomyDebris._flakes[j & 3];
				piece.AddComponent<MeshRenderer>().sharedMaterial = metal;
				// Each flake spins randomly, with a component of up to 20 on each axis, and has a
				// mass of 0.3.
				SwingBreakable.DropClone(piece.transform, SwingBreakable.Stuff.Metal, carry + dir.normalized * speed * Random.Range(0.4f, 1f), Random.insideUnitSphere * 20f, 0.3f, false);
				Object.Destroy(piece);
			}
		}

		/// <summary>
		/// A thin seven-sided flake, its positive-x half bent up by 25..70 degrees: two caps
		/// and a rim, seeded so each of the four flakes always comes out the same.
		/// </summary>
		private static Mesh Flake(int seed)
		{
			SwingAnatomyDebris._m.Clear();
			SwingAnatomyDebris._m.Detail = 1;
			// The fixed seed makes each flake index produce the same shape every time.
			System.Random rnd = new System.Random(seed * 7919 + 3);
			// R is called in a fixed order, so reordering the calls changes the shapes.
			float bend = R(25f, 70f) * Mathf.Deg2Rad;
			float R(float min, float max)
			{
				return min + (float)rnd.NextDouble() * (max - min);
			}
			Vector3 Bend(Vector2 s, float off)
			{
				// Only points with x >= 0 are rotated about the z axis. The seam lies along x = 0.
				if (!(s.x < 0f))
				{
					return new Vector3(s.x * Mathf.Cos(bend), s.x * Mathf.Sin(bend) + off, s.y);
				}
				return new Vector3(s.x, off, s.y);
			}
			List<Vector2> outline = new List<Vector2>();
			int sides = 7;
			for (int i = 0; i < sides; i++)
			{
				// Each corner is jittered by up to 0.3 of a step around the circle, and the radii
				// form a rough ellipse, wider in x.
				float angle = ((float)i + R(-0.3f, 0.3f)) / (float)sides * Mathf.PI * 2f;
				outline.Add(new Vector2(Mathf.Cos(angle) * R(0.3f, 0.55f), Mathf.Sin(angle) * R(0.2f, 0.45f)));
			}
			for (int j = 0; j < 2; j++)
			{
				float height = (j == 0) ? 0.015f : -0.015f;
				Vector3[] cap = new Vector3[sides];
				for (int k = 0; k < sides; k++)
				{
					cap[k] = Bend(outline[k], height);
				}
				SwingAnatomyDebris._m.Cap(cap, (j == 0) ? Vector3.up : Vector3.down);
			}
			for (int l = 0; l < sides; l++)
			{
				Vector2 p0 = outline[l];
				Vector2 p1 = outline[(l + 1) % sides];
				Vector3 a = Bend(p0, 0.015f);
				Vector3 b = Bend(p1, 0.015f);
				Vector3 c = Bend(p1, -0.015f);
				Vector3 d = Bend(p0, -0.015f);
				Vector3 normal = Vector3.Cross(b - a, Vector3.up);
				// The rim normal is flipped to face away from the origin, which sits inside the
				// outline.
				if (Vector3.Dot(normal, (a + b) * 0.5f) < 0f)
				{
					normal = -normal;
				}
				SwingAnatomyDebris._m.Quad(a, b, c, d, normal.normalized);
			}
			Mesh mesh = SwingAnatomyDebris._m.ToMesh("Shrapnel " + seed.ToString());
			// Smooth normals are recalculated over the whole mesh, replacing the ones passed to
			// Cap and Quad.
			mesh.RecalculateNormals();
			return mesh;
		}

		/// <summary>
		/// Drops a clone that owns the mesh. The mesh is freed immediately when no clone comes
		/// back.
		/// </summary>
		private static void Drop(string name, Mesh mesh, Material mat, Vector3 at, Quaternion rot, Vector3 velocity, Vector3 spin, float kg)
		{
			GameObject piece = new GameObject(name);
			piece.transform.SetPositionAndRotation(at, rot);
			piece.AddComponent<MeshFilter>().sharedMesh = mesh;
			piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
			Rigidbody body = SwingBreakable.DropClone(piece.transform, SwingBreakable.Stuff.Metal, velocity, spin, kg, false);
			Object.Destroy(piece);
			if (body != null)
			{
				body.gameObject.AddComponent<SwingAnatomyDebris.OwnMesh>().mesh = mesh;
				return;
			}
			Object.Destroy(mesh);
		}

		private static readonly AnatomyMesh _m = new AnatomyMesh();

		private static readonly Mesh[] _flakes = new Mesh[4];

		/// <summary>
		/// BumperCover and Peel hand the dropped clone its own mesh, which Unity does not
		/// free when the object is destroyed, so this frees it along with the clone.
		/// </summary>
		private sealed class OwnMesh : MonoBehaviour
		{
			public Mesh mesh;

			private void OnDestroy()
			{
				if (this.mesh != null)
				{
					Object.Destroy(this.mesh);
				}
			}
		}
	}
}
