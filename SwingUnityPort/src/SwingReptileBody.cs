/*
 * Builds one skinned hide per reptile kind, caches it, and attaches it to each creature. A kind's
 * kit holds the body mesh, eye mesh, optional tongue, material, bind frame and shader proportions.
 * The kit is either copied from a baked Resources asset or sculpted from the rig's bind pose by
 * Build. Build's work is exposed as an enumerator, so Warm can spread it over several calls while
 * KitFor finishes it at once when needed. Build lays out a spine line, records blended primitives
 * and lofts rings through them for the body, jaw and legs, then adds strands for teeth, toes,
 * claws, crest and scales. Each instance puts a SkinnedMeshRenderer over the shared mesh and sends
 * its seed, size and wetness through a MaterialPropertyBlock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Swing;

namespace Swing.UnityPort {
	/// Skinned hide for every reptile kind: one sculpted mesh per kind, built from the
	/// bind pose (or read back from a baked asset), shared by every instance of that kind.
	public sealed class SwingReptileBody {
		/// <summary>
		/// Finished kits per kind; a kind appears here only after its Making enumerator has run to
		/// the end.
		/// </summary>
		static readonly Dictionary<SwingReptileRig.Kind, Kit> _kits = new Dictionary<SwingReptileRig.Kind, Kit>();
		/// <summary>
		/// Rays that found no skin during the latest Build, counted per pass (body, jaw, legs);
		/// read only by the MakeGeometry log line.
		/// </summary>
		static readonly int[] _miss = new int[3];
		/// per-instance wetness, folded in by the hide shader
		static readonly int IdWet = Shader.PropertyToID("_Wet");
		/// per-instance vector: .x the seed, .y the size factor
		static readonly int IdOwn = Shader.PropertyToID("_Own");

		/// <summary>
		/// Part ids written into each sculpted vertex; crest, beard and scale spikes all share
		/// PSpine, while tongue and dewlap have their own ids.
		/// </summary>
		public const int PBody = 0, PHead = 1, PJaw = 2, PLeg = 3, PFoot = 4, PToe = 5, PClaw = 6, PTooth = 7, PEye = 8, PSpine = 9, PDewlap = 10, PTongue = 11, PRattle = 12;

		/// <summary>
		/// Everything shared by the instances of one kind. bp and br are bind positions and
		/// rotations indexed by bone, proportions holds the spine fractions and total length,
		/// shield a disc on the side of the head, and eyePos/eyeRot place the eye in the head
		/// bone's frame when eyesFound is set.
		/// </summary>
		sealed class Kit {
			public Mesh mesh;
			public Mesh eye;
			public Mesh tongue;
			public Material mat, eyeMat;
			public Bounds bounds;
			public Vector3[] bp;
			public Quaternion[] br;
			public Vector4 proportions;
			public Vector4 shield;
			public float scale;
			public bool eyesFound;
			public Vector3 eyePos;
			public Quaternion eyeRot = Quaternion.identity;
		}
		/// the eye mesh of a kind, in its own local frame
		public static Mesh EyeMesh(SwingReptileRig.Spec s, out Material mat) { var k = KitFor(s); mat = k.eyeMat; return k.eye; }
		/// <summary>
		/// Gives the eye placement relative to the head bone; the result is false when no ray hit
		/// the skull, which is always so for crocodiles sculpted here, and pos/rot then hold zero
		/// and identity.
		/// </summary>
		public static bool EyePlace(SwingReptileRig.Spec s, out Vector3 pos, out Quaternion rot) {
			var k = KitFor(s); pos = k.eyePos; rot = k.eyeRot; return k.eyesFound;
		}
		/// <summary>
		/// Builds the tongue on first request and only for forked kinds; for other kinds the result
		/// is null. The material returned is the kind's hide material.
		/// </summary>
		public static Mesh TongueMesh(SwingReptileRig.Spec s, out Material mat) {
			Kit k = KitFor(s); mat = k.mat;
			if (k.tongue == null && s.forked) {
				// two prongs on a flattened base
				SwingSculpt.Builder b = new SwingSculpt.Builder();
				// Prong radius follows head width with a floor of 0.0012; the gap sets how far the
				// two prong tips spread sideways. The tongue is modelled along +Z out to one unit.
				float tr = Mathf.Max(0.0012f, s.headW * 0.09f), gap = s.headW * 0.22f;
				var tv = new SwingSculpt.Vtx { part = SwingReptileBody.PTongue, flow = Vector3.forward };
				tv.w = SwingSculpt.W4.One(0);
				// A stem from the origin to z 0.62, then one prong per side that starts inside it
				// at z 0.58 so the pieces overlap, tapering from 0.75 to 0.12 of the tongue
				// radius.
				SwingSculpt.Strand(b, Vector3.zero, new Vector3(0f, 0f, 0.62f), tr * 1.1f, tr * 0.8f, Vector3.up, 0f, 7, tv, 0);
				for (int side = -1; side <= 1; side += 2)
					SwingSculpt.Strand(b, new Vector3(0f, 0f, 0.58f), new Vector3(side * gap, 0.002f, 1f), tr * 0.75f, tr * 0.12f, Vector3.up, 0.004f, 6, tv, 0);
				// Bound to a single bone at the origin with identity rotation, so every tongue
				// vertex follows bone 0 rigidly.
				k.tongue = b.Make("Reptile tongue " + s.kind, new Vector3[] { Vector3.zero }, new Quaternion[] { Quaternion.identity });
			}
			return k.tongue;
		}

		/// <summary>
		/// Reused block; each update first reads the renderer's current block, so that writing one
		/// property keeps the other.
		/// </summary>
		readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
		/// <summary>
		/// Starts at -1 so the first Wet call with any value in 0..1 always passes the change test.
		/// </summary>
		float _wetShown = -1f;
		/// the size factor last sent to the shader
		float _sizeShown = 1f;
		public readonly SkinnedMeshRenderer Renderer;
		public readonly Transform transform;
		/// <summary>
		/// Kept because Size rewrites the whole _Own vector, seed included.
		/// </summary>
		float _seed;

		public readonly SwingMuscles.Body Muscles;

		/// <summary>
		/// bones must be ordered like the kit's bind arrays, since rootBone indexes both bones and
		/// bp/br. If Warm has not finished this kind, the kit is built synchronously here.
		/// </summary>
		public SwingReptileBody(Transform parent, Transform[] bones, SwingReptileRig.Spec baseSpec, int rootBone, float seed, bool shadows) {
			Kit k = KitFor(baseSpec);
			var go = new GameObject("Skin");
			transform = go.transform;
			transform.SetParent(parent, false);
			Renderer = go.AddComponent<SkinnedMeshRenderer>();
			Renderer.sharedMesh = k.mesh;
			Renderer.bones = bones;
			Renderer.rootBone = bones[rootBone];
			Renderer.sharedMaterial = k.mat;
			Renderer.quality = SkinQuality.Bone4;
			Renderer.updateWhenOffscreen = false;
			Vector3 rootPos = k.bp[rootBone];
			// The bind-space bounds are re-expressed in the root bone's frame: the centre is
			// shifted by the root's bind position and rotated back by its bind rotation. The box
			// is a cube with side 1.2 times the bind bounds' diagonal, so it covers the bind-pose
			// body in any orientation of the root. Bounds of size (3,1,1) have a diagonal of about
			// 3.32, giving a cube side of about 3.98.
			Renderer.localBounds = new Bounds(Quaternion.Inverse(k.br[rootBone]) * (k.bounds.center - rootPos), Vector3.one * (k.bounds.size.magnitude * 1.2f));
			Renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
			Renderer.receiveShadows = true;
			_seed = seed;
			// _Own.y starts at 1, matching _sizeShown, so Size only sends a value once the factor
			// moves away from 1.
			_mpb.SetVector(IdOwn, new Vector4(seed, 1f, 0f, 0f));
			_mpb.SetVector(IdWet, Vector4.zero);
			Renderer.SetPropertyBlock(_mpb);
			Muscles = SwingMuscles.Attach(Renderer, bones, SwingMuscles.Plan.Reptile);
		}

		public void Size(float k) {
			// Skips changes under 1% of the last sent factor, using 0.05 as the smallest
			// reference. From 1, a new 1.005 is ignored and 1.02 is sent; from 0.01, the threshold
			// is 0.0005.
			if (Renderer == null || Mathf.Abs(k - _sizeShown) < 0.01f * Mathf.Max(0.05f, _sizeShown)) return;
			_sizeShown = k;
			Renderer.GetPropertyBlock(_mpb);
			_mpb.SetVector(IdOwn, new Vector4(_seed, k, 0f, 0f));
			Renderer.SetPropertyBlock(_mpb);
		}

		public void Wet(float k) {
			// Ignores changes under 0.01. The stored value is the raw k while the shader gets it
			// clamped to 0..1, so small steps above 1 are skipped as well.
			if (Mathf.Abs(k - _wetShown) < 0.01f || Renderer == null) return;
			_wetShown = k;
			Renderer.GetPropertyBlock(_mpb);
			_mpb.SetVector(IdWet, new Vector4(Mathf.Clamp01(k), 0f, 0f, 0f));
			Renderer.SetPropertyBlock(_mpb);
		}

		/// <summary>
		/// Runs at subsystem registration, so kits, unfinished bakes and the shader lookup left
		/// from an earlier play session are dropped.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void Fresh() { _kits.Clear(); _making.Clear(); _sh = null; }

		// one bake per kind, started the moment it is asked for
		static readonly Dictionary<SwingReptileRig.Kind, IEnumerator<int>> _making = new Dictionary<SwingReptileRig.Kind, IEnumerator<int>>();
		/// <summary>
		/// Returns the kit. Any bake Warm left unfinished is resumed, or a new one is started, and
		/// it is run to the end in one blocking loop.
		/// </summary>
		static Kit KitFor(SwingReptileRig.Spec s) {
			if (_kits.TryGetValue(s.kind, out Kit kit)) return kit;
			if (!_making.TryGetValue(s.kind, out IEnumerator<int> w)) _making[s.kind] = w = Making(s.kind);
			while (w.MoveNext()) {}
			_making.Remove(s.kind);
			return _kits[s.kind];
		}
		/// Steps the bake until it is finished or the deadline passes; true once the kind is ready.
		public static bool Warm(SwingReptileRig.Kind k, long until) {
			// until is a Stopwatch timestamp. The clock is checked after each step, so every call
			// advances at least one step. An unfinished enumerator stays in _making, and the next
			// Warm or KitFor resumes it where it stopped.
			if (_kits.ContainsKey(k)) return true;
			if (!_making.TryGetValue(k, out IEnumerator<int> w)) _making[k] = w = Making(k);
			while (w.MoveNext()) if (Stopwatch.GetTimestamp() >= until) return false;
			_making.Remove(k); return true;
		}
		public static bool Ready(SwingReptileRig.Kind k) => _kits.ContainsKey(k);
		/// <summary>
		/// Produces one kind's kit; each yield marks a bounded piece of sculpting, and the kit is
		/// stored in _kits only after the last one.
		/// </summary>
		static IEnumerator<int> Making(SwingReptileRig.Kind kind) {
			var s = SwingReptileRig.SpecOf(kind);
			var kit = new Kit();
			// a baked asset, when there is one, carries the mesh and its bind frame
			var asset = Resources.Load<SwingReptileSkin>("ReptileSkin" + kind);
			SwingReptileRig.BoneMap m;
			// Both the body and eye meshes must be present in the asset, otherwise the kind is
			// sculpted from scratch.
			if (asset && asset.body && asset.eye) {
				// The body mesh is instantiated as a copy while the eye mesh is used as is; the
				// copy's name is reset so it matches the asset's mesh name.
				kit.mesh = UnityEngine.Object.Instantiate(asset.body); kit.mesh.name = asset.body.name;
				kit.eye = asset.eye;
				kit.bp = asset.bonePositions; kit.br = asset.boneRotations;
				// The bone map comes from the rig here, because this branch builds no bind pose.
				m = SwingReptileRig.MapFor(s);
				kit.proportions = asset.proportions;
				kit.shield = asset.shield;
				kit.eyesFound = asset.eyesFound;
				kit.eyePos = asset.eyePosition;
				kit.eyeRot = asset.eyeRotation;
			} else {
				var bind = SwingReptileRig.Bind(s); m = bind.map;
				kit.bp = bind.pos; kit.br = bind.rot;
				// Passes MakeGeometry's steps through, so a caller can pause between any two of
				// them.
				foreach (int done in MakeGeometry(s, bind, kit)) yield return done;
			}
			// Muscle preparation runs on the kit's own mesh in both branches, before the bounds
			// and material are taken from it.
			SwingMuscles.Prepare(kit.mesh, m);
			kit.bounds = kit.mesh.bounds;
			kit.mat = Material(s, false);
			// Guarded by HasProperty because the fallback Standard material has neither vector.
			if (kit.mat.HasProperty("_Kit")) kit.mat.SetVector("_Kit", kit.proportions);
			if (kit.mat.HasProperty("_Shield")) kit.mat.SetVector("_Shield", kit.shield);
			// The eye uses the very same material instance as the hide.
			kit.eyeMat = kit.mat;
			_kits[s.kind] = kit;
		}

		/// Builds the mesh in the model's bind space, in bounded steps.
		static IEnumerable<int> MakeGeometry(SwingReptileRig.Spec s, SwingReptileRig.BindPose bind, Kit kit) {
			SwingSculpt.Builder builder = new SwingSculpt.Builder();
			// The callback stores Build's spine fractions and total length into kit.proportions.
			foreach (int done in Build(s, bind, builder, v => kit.proportions = v, kit)) yield return done;
			// The mesh is assembled only after every Build step, with the bind pose as its bind
			// frame.
			kit.mesh = builder.Make("Reptile " + s.kind, bind.pos, bind.rot);
			kit.eye = EyeBuild(s);
			UnityEngine.Debug.Log($"[SWING] reptile skin · {s.name}: {builder.v.Count} vertices, {builder.tri.Count / 3} triangles, rays without skin {_miss[0]} body / {_miss[1]} jaw / {_miss[2]} legs");
		}

		/// <summary>
		/// The hide shader is looked up once and kept; _warned limits the fallback warning to a
		/// single message.
		/// </summary>
		static Shader _sh;
		static bool _warned;
		/// <summary>
		/// Snapshot of SwingSculpt.Misses; the difference since the last snapshot is what one loft
		/// step added.
		/// </summary>
		static int _mark;
		/// <summary>
		/// Makes a new material for each kind. If the hide shader is missing or unsupported, a
		/// Standard material tinted with the flank colour is returned and none of the hide
		/// properties are set. The eye flag does not change the result.
		/// </summary>
		static Material Material(SwingReptileRig.Spec s, bool eye) {
			if (_sh == null) _sh = Shader.Find("Swing/ReptileHide");
			if (_sh == null || !_sh.isSupported) {
				if (!_warned) {
					_warned = true;
					UnityEngine.Debug.LogWarning("[SWING] reptile skin · Swing/ReptileHide missing or unsupported: plain Standard");
				}
				var f = new Material(Shader.Find("Standard")) { name = "Reptile " + s.kind + " (plain)", color = s.flank };
				f.SetFloat("_Glossiness", 0.3f); return f;
			}
			var m = new Material(_sh) { name = "Reptile hide · " + s.kind };
			m.SetFloat("_Kind", (int)s.kind);
			m.SetColor("_Back", s.back); m.SetColor("_Flank", s.flank); m.SetColor("_Belly", s.belly);
			m.SetColor("_Mark", s.mark); m.SetColor("_Iris", s.eye);
			// _Size is the same length factor Build calls sc: a reptile 3.8 long gets 1.
			m.SetFloat("_Size", s.Length / 3.8f);
			// The default kind gets no pupil and its own mouth colour; Dragon and all other kinds
			// share the other two mouth colours between them.
			m.SetFloat("_Gloss", s.gloss); m.SetFloat("_Pupil", s.kind == default(SwingReptileRig.Kind) ? 0f : 1f);
			m.SetColor("_Mouth", s.kind == default(SwingReptileRig.Kind) ? new Color(0.62f, 0.42f, 0.36f)
				: s.kind == SwingReptileRig.Kind.Dragon ? new Color(0.78f, 0.62f, 0.42f) : new Color(0.66f, 0.44f, 0.42f));
			m.SetColor("_Tongue", s.kind == SwingReptileRig.Kind.Monitor ? new Color(0.36f, 0.27f, 0.42f) : new Color(0.7f, 0.42f, 0.42f));
			m.enableInstancing = false;
			return m;
		}

		/// <summary>
		/// Sculpts one kind into the builder in bind space and yields after each loft step.
		/// Primitives are recorded first and turned into shapes only near the rings that need them.
		/// The local functions at the end share the spine line, its arc lengths and the region
		/// fractions computed here.
		/// </summary>
		static IEnumerable<int> Build(SwingReptileRig.Spec s, SwingReptileRig.BindPose b, SwingSculpt.Builder bd, System.Action<Vector4> downOut, Kit kit) {
			kit.shield = Vector4.zero;
			bool croc = s.kind == SwingReptileRig.Kind.Crocodile;
			var m = b.map;
			// The miss counters and the mark restart with every build.
			_miss[0] = _miss[1] = _miss[2] = 0;
			_mark = SwingSculpt.Misses;
			var pos = b.pos; var rot = b.rot;
			// sc scales every absolute size to the reptile's length, with 3.8 giving 1; a reptile
			// 1.9 long halves all these offsets and radii.
			float len = s.Length; float sc = len / 3.8f;
			var hj = pos[m.head]; var hq = rot[m.head]; var up = hq * Vector3.up; var hFwd = hq * Vector3.forward;
			// the spine line: snout tip, brow, head rear, then every vertebra of neck, trunk and tail
			var line = new List<Vector3>(48); var acc = new List<int>(48);
			// snoutR lifts the head points of the line to mid height of the skull.
			float snoutR = s.headH * 0.38f;
			line.Add(HeadPoint(0f, snoutR * 0.7f, s.head * 0.99f)); acc.Add(m.head);
			line.Add(HeadPoint(0f, snoutR, s.head * 0.45f)); acc.Add(m.head);
			line.Add(HeadPoint(0f, snoutR, 0f)); acc.Add(m.head);
			// Neck and trunk bones are walked from the highest index down and tail bones upward,
			// so the line runs from snout to tail. acc holds the bone that gave each point, and
			// the head points use the head bone.
			for (int i = m.nNeck - 1; i >= 0; i--) { line.Add(pos[m.neck0 + i]); acc.Add(m.neck0 + i); }
			for (int i = m.nTrunk - 1; i >= 0; i--) { line.Add(pos[m.trunk0 + i]); acc.Add(m.trunk0 + i); }
			for (int i = 0; i < m.nTail; i++) { line.Add(pos[m.tail0 + i]); acc.Add(m.tail0 + i); }
			// The tail tip is tagged with the last tail bone.
			line.Add(b.tailTip); acc.Add(m.tail0 + m.nTail - 1);
			// Drops any point closer than 0.01*sc to its predecessor, together with its bone.
			// Walking from the end keeps removals from shifting points still to be checked.
			for (int i = line.Count - 1; i > 0; i--) if ((line[i] - line[i - 1]).sqrMagnitude < 0.01f * sc * (0.01f * sc)) { line.RemoveAt(i); acc.RemoveAt(i); }
			int nl = line.Count; var cum = new float[nl];                                          // accumulated length
			for (int i = 1; i < nl; i++) cum[i] = cum[i - 1] + (line[i] - line[i - 1]).magnitude;
			// sHead, sChest and sHips are fractions of the total length at the head rear (point
			// 2), after the neck points and after the trunk points. Each index is clamped to the
			// last point in case removals shortened the line. For example, cum[2]=0.3 with total 3
			// gives sHead 0.1.
			float total = cum[nl - 1];
			float sHead = cum[2] / total;
			float sChest = cum[Mathf.Min(nl - 1, 2 + m.nNeck)] / total;
			float sHips = cum[Mathf.Min(nl - 1, 2 + m.nNeck + m.nTrunk)] / total;
			// Sent as (sHead, sChest, sHips, total); this becomes kit.proportions and the
			// material's _Kit vector.
			downOut(new Vector4(sHead, sChest, sHips, total));
			// spine weights: one bone per stretch of the line
			var place = new List<float>(32); var placeBone = new List<int>(32);
			// The head bone owns the arc from the snout to 85% of the head length. Each later
			// stretch is marked at its midpoint with the bone SegBone picks, and the last mark
			// puts the final tail bone at the full length.
			place.Add(0f); placeBone.Add(m.head);
			place.Add(cum[2] * 0.85f); placeBone.Add(m.head);
			for (int i = 2; i + 1 < nl; i++) {
				place.Add((cum[i] + cum[i + 1]) * 0.5f); placeBone.Add(SegBone(m, acc[i], acc[i + 1]));
			}
			place.Add(total); placeBone.Add(m.tail0 + m.nTail - 1);
			float[] placeArr = place.ToArray();
			// Deferred primitives: each Rec knows its centre, its reach and how to add itself to a
			// shape.
			var recs = new List<Rec>(96);

			// the skull
			int nH = croc ? 12 : 8;
			// Per-kind exponents set how fast the skull narrows toward the snout and how low its
			// top drops; crocodiles also get more slices.
			float snoutBound = croc ? 1.12f : s.kind == SwingReptileRig.Kind.Iguana ? 1.6f : s.kind == SwingReptileRig.Kind.Monitor ? 0.95f : 1f;
			float headTopMax = croc ? 0.5f : s.kind == SwingReptileRig.Kind.Iguana ? 0.74f : 0.58f;
			for (int i = 0; i <= nH; i++) { float t = (float)i / nH;
				// Slices run from a tenth of a head length behind the joint to 97% ahead of it.
				// Each slice is hr thick, so neighbours overlap slightly (1.07 head lengths shared
				// over nH slices).
				float hLen = Mathf.Lerp(-0.1f * s.head, 0.97f * s.head, t);
				float hw = Mathf.Lerp(s.headW, s.snoutW, Mathf.Pow(t, snoutBound));
				float ht = Mathf.Lerp(s.headH * (croc ? 1.12f : 1.05f), s.headH * headTopMax, Mathf.Pow(t, croc ? 0.75f : 1.1f));
				if (croc) hw += s.headW * 0.1f * SwingSculpt.Gauss((t - 0.05f) / 0.12f);                       // cheek bump
				if (croc) hw += s.snoutW * 0.22f * SwingSculpt.Gauss((t - 0.9f) / 0.06f) - s.snoutW * 0.08f * SwingSculpt.Gauss((t - 0.78f) / 0.05f);  // nostril bulge
				float hr = 1.07f * s.head / nH;
				// Front slices are rounded slabs. Rear slices (t up to 0.22 for crocodiles, 0.15
				// otherwise) are ellipsoids set lower below the joint.
				if (croc && t > 0.22f) AddSlab(HeadPoint(0f, 0.04f * ht, hLen), new Vector3(hw, ht * 0.98f, hr * 0.75f), hq, Mathf.Min(hw, ht) * 0.62f, hr * 0.7f);
				else if (!croc && t > 0.15f) AddSlab(HeadPoint(0f, -0.06f * ht, hLen), new Vector3(hw, ht * 1.06f, hr * 0.75f), hq, Mathf.Min(hw, ht) * 0.78f, hr * 0.7f);
				else AddEll(HeadPoint(0f, -0.18f * ht, hLen), new Vector3(hw, ht * 1.18f, hr * 0.95f), hq, hr * 0.6f);
			}
			if (croc) {
				// Crocodile extras: a pair of small ellipsoids high on the rear skull, one each
				// side, and a knob near the snout tip.
				for (int side = -1; side <= 1; side += 2) AddEll(HeadPoint(side * s.headW * 0.46f, s.headH * 0.86f, s.head * 0.1f), new Vector3(0.042f, 0.03f, 0.052f) * sc, hq, 0.025f * sc);
				AddEll(HeadPoint(0f, s.headH * 0.36f, s.head * 0.915f), new Vector3(0.042f, 0.026f, 0.036f) * sc, hq, 0.02f * sc);
				AddEll(HeadPoint(0f, s.headH * 0.72f, s.head * 0.0f), new Vector3(s.headW * 0.72f, s.headH * 0.5f, 0.1f * sc), hq, 0.040f * sc); // raised brow plates over the eyes
			}
			else AddEll(HeadPoint(0f, s.headH * 0.4f, s.head * 0.05f), new Vector3(s.headW * 0.85f, s.headH * 0.75f, s.head * 0.32f), hq, s.head * 0.12f);   // a brow over the eye

			// the trunk and tail
			AddCut(hj, -up, 0.006f * sc);
			// Trunk ellipsoids every 0.07*sc of arc from the head rear to just past the tail end.
			// Each is at least 1.1 steps long, so neighbours overlap.
			float step = 0.07f * sc;
			for (float u = cum[2]; u <= total + step * 0.5f; u += step) {
				float al = u / total;
				Vector2 bz = Girth(al); Vector3 q = At(u), fw = Fwd(u);
				// From head to chest, the line is raised by up to 0.6 snoutR, fading out by
				// sChest, so the neck meets the lifted head points.
				if (al < sChest) q += up * (snoutR * (1f - SwingSculpt.Smooth(sHead, sChest, al)) * 0.6f);
				// The frame looks along the spine with world up flattened onto its plane, and
				// falls back to world up when the spine points straight up or down.
				AddEll(q, new Vector3(bz.x, bz.y, Mathf.Max(step * 1.1f, Mathf.Min(bz.x, bz.y) * 0.9f)),
					Quaternion.LookRotation(fw, Vector3.ProjectOnPlane(Vector3.up, fw).sqrMagnitude > 1e-6f ? Vector3.ProjectOnPlane(Vector3.up, fw) : Vector3.up), step * 1.2f);
			}
			// Crocodile shoulder bulges beside the first trunk bone.
			if (croc) for (int side = -1; side <= 1; side += 2) AddBall(pos[m.trunk0] + new Vector3(side * s.trunkW * 0.55f, -s.trunkH * 0.1f, -0.05f * sc), new Vector3(0.12f, 0.1f, 0.16f) * sc, 0.06f * sc);

			// eyes and shield, found by rays against the skull
			if (!croc) {
				// A skull shape assembled from every record near the head centre, plus the cut
				// that is always included.
				var skull = new SwingSculpt.Shape();
				var hC = hj + hFwd * (s.head * 0.35f);
				foreach (var rc in recs) if (rc.always || (rc.c - hC).magnitude <= rc.reach + s.head) rc.add(skull);
				float eyeR = EyeR(s);
				var eyesOn = HeadPoint(0f, s.headH * 0.42f, s.head * 0.32f);
				var outN = (hq * new Vector3(1f, 0.3f, 0.05f)).normalized;
				// Casts one ray from inside the head toward its +x side, slightly upward; a
				// positive distance gives the point where it leaves the skin. The eye centre is
				// sunk 0.42 eye radii below that point along the surface normal. Both position and
				// rotation are stored in the head bone's frame.
				float tE = skull.Exit(eyesOn, outN, 0f, s.headW * 4f);
				if (tE > 0f) {
					Vector3 hitE = eyesOn + outN * tE;
					Vector3 nE = skull.Normal(hitE);
					Vector3 center = hitE - nE * (eyeR * 0.42f);
					Vector3 lookE = (nE * 0.85f + hFwd * 0.3f).normalized;
					kit.eyesFound = true;
					kit.eyePos = Quaternion.Inverse(hq) * (center - hj);
					kit.eyeRot = Quaternion.Inverse(hq) * Quaternion.LookRotation(lookE, up);
				}
				// Iguana only: a sideways ray at mid head height. The hit is stored in bind space
				// with x made positive, and w holds a radius of 0.13 head lengths, which reaches
				// the material as _Shield.
				if (s.kind == SwingReptileRig.Kind.Iguana) {
					var shO = HeadPoint(0f, s.headH * 0.15f, s.head * 0.04f);
					var sideN = (hq * new Vector3(1f, 0.05f, 0f)).normalized;
					float tS = skull.Exit(shO, sideN, 0f, s.headW * 4f);
					if (tS > 0f) { Vector3 hitS = shO + sideN * tS;
						kit.shield = new Vector4(Mathf.Abs(hitS.x), hitS.y, hitS.z, s.head * 0.13f); }
				}
			}

			// the body rings, tail tip to snout
			var rs = new List<SwingSculpt.Ring>(256);
			// Ring spacing along the spine, 0.021*sc.
			float ringStep = 0.021f * sc;
			// The four tail cap rings each get the arc length total in ringU, and the six snout
			// caps get 0. The counts match those passed to Caps, which keeps ringU in step with rs
			// so ScuteRidge can turn a ring index into an arc length.
			SwingSculpt.Caps(rs, b.tailTip - Fwd(total) * 0.002f, Fwd(total), Vector3.ProjectOnPlane(Vector3.up, Fwd(total)).normalized, true, 4);
			var ringU = new List<float>(256);
			for (int i = 0; i < 4; i++) ringU.Add(total);
			for (float u = total; u >= 0f; u -= ringStep) {
				float al = u / total;
				Vector3 q = At(u), fw = Fwd(u);
				if (al < sChest && al > sHead) q += up * (snoutR * (1f - SwingSculpt.Smooth(sHead, sChest, al)) * 0.6f);
				// Rings on the head take the head's up, all others world up. Either is flattened
				// onto the ring plane and falls back to world up if it vanishes.
				Vector3 hn = Vector3.ProjectOnPlane(al <= sHead + 0.01f ? up : Vector3.up, fw);
				rs.Add(new SwingSculpt.Ring { o = q, ax = fw, up = hn.sqrMagnitude > 1e-8f ? hn.normalized : Vector3.up });
				ringU.Add(u);
			}
			SwingSculpt.Caps(rs, line[0], hFwd, up, false, 6);
			for (int i = 0; i < 6; i++) ringU.Add(0f);
			// Vertices around each body ring.
			int around = croc ? 52 : 36;
			float[] ringArr = ringU.ToArray();
			// Crocodiles get a surface offset from ScuteRidge; other kinds pass null.
			Func<int, int, Vector3, float> ridge = null;
			if (croc) ridge = ScuteRidge;
			var groups = new Dictionary<int, SwingSculpt.Shape>();
			// Extra margin used by ShapeNear when choosing records for a ring group.
			float rayR = (croc ? 0.42f : 0.3f) * sc;
			// At each pause, the misses added since the mark are charged to the body count. The
			// mark is taken again on resuming, so misses counted while this bake waits are not
			// charged to it.
			foreach (int done in SwingSculpt.Loft(bd, ShapeNear, rs, around, 0.8f * sc, BodyVtx, m.head, ridge)) {
				_miss[0] += SwingSculpt.Misses - _mark;
				yield return 0;
				_mark = SwingSculpt.Misses;
			}
			_miss[0] += SwingSculpt.Misses - _mark;
			_mark = SwingSculpt.Misses;

			// the jaw, hung at the jaw joint
			var jaw = new SwingSculpt.Shape();
			// Jaw slices follow the skull's pattern but reach further back and sit lower. They go
			// straight into one shape, because the jaw is lofted on its own bone.
			int nJ = croc ? 11 : 7;
			for (int i = 0; i <= nJ; i++) { float t = (float)i / nJ;
				float jLen = Mathf.Lerp(-0.16f * s.head, 0.95f * s.head, t);
				float jw = Mathf.Lerp(s.headW * 0.98f, s.snoutW * 0.86f, Mathf.Pow(Mathf.Clamp01(t), croc ? 1.12f : 1.2f));
				float jh = Mathf.Lerp(s.headH * (croc ? 0.98f : 0.8f), s.headH * 0.3f, Mathf.Pow(t, croc ? 0.75f : 0.9f));
				if (croc) jw += s.headW * 0.1f * SwingSculpt.Gauss((t - 0.02f) / 0.12f);
				if (croc) jw += s.snoutW * 0.16f * SwingSculpt.Gauss((t - 0.9f) / 0.06f);
				float jr = 1.11f * s.head / nJ;
				if (croc && t > 0.25f) jaw.Slab(HeadPoint(0f, -0.1f * jh, jLen), new Vector3(jw, jh * 0.95f, jr * 0.75f), hq, Mathf.Min(jw, jh) * 0.6f, jr * 0.7f);
				else jaw.Ell(HeadPoint(0f, 0.12f * jh, jLen), new Vector3(jw, jh * 1.12f, jr * 0.95f), hq, jr * 0.6f);
			}
			// A cut plane just below the joint, facing up.
			jaw.Cut(hj - up * 0.003f * sc, up, 0.005f * sc);
			Vector3 jBase = HeadPoint(0f, -0.3f * s.headH, -0.15f * s.head);
			Vector3 jTip = HeadPoint(0f, -0.1f * s.headH, 0.94f * s.head);
			// Rings laid along the straight line from jBase to jTip, oriented with -up; crocodiles
			// get twice as many.
			var jRings = SwingSculpt.Along(jBase, jTip, -up, croc ? 48 : 24, 4, 5);
			foreach (int done in SwingSculpt.Loft(bd, jaw, jRings, croc ? 40 : 28, 0.4f * sc, JawVtx, m.jaw, null)) {
				_miss[1] += SwingSculpt.Misses - _mark;
				yield return 0;
				_mark = SwingSculpt.Misses;
			}
			_miss[1] += SwingSculpt.Misses - _mark;
			_mark = SwingSculpt.Misses;

			// teeth, upper and lower rows
			if (croc) {
				// Teeth are rigid. Upper teeth hang from the head bone and point down; lower teeth
				// ride the jaw and point up.
				var upperTooth = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(m.head), part = PTooth, q = Vector4.zero, flow = -up, fur = 0f };
				var lowerTooth = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(m.jaw), part = PTooth, q = Vector4.zero, flow = up, fur = 0f };
				for (int i = 0; i < 12; i++) {
					// Upper teeth spread from 18% to 95% of the head length, with a small hashed
					// jitter added to the slot index.
					float ta = Mathf.Lerp(0.18f, 0.95f, (i + 0.15f * (Hash(i, 9f) - 0.5f)) / 11f);
					float tz = ta * s.head;
					// Repeats the crocodile skull's width curve, cheek and nostril terms included,
					// so the teeth sit at the edge of the head. The lower row uses the jaw's curve
					// instead.
					float tw = Mathf.Lerp(s.headW, s.snoutW, Mathf.Pow(ta, 1.12f)) + s.headW * 0.1f * SwingSculpt.Gauss((ta - 0.05f) / 0.12f) + s.snoutW * 0.22f * SwingSculpt.Gauss((ta - 0.9f) / 0.06f) - s.snoutW * 0.08f * SwingSculpt.Gauss((ta - 0.78f) / 0.05f);
					// Lengths are in sc units, with longer fangs at slots 3 and 10 (slot 9 in the
					// lower row).
					float tl = (0.008f + 0.014f * Hash(i, 3f) * Hash(i, 5f) + (i == 3 || i == 10 ? 0.014f : 0f)) * sc;
					// Radius grows with length: a tooth 0.028*sc long gets a radius of 0.008*sc.
					float tr = (0.0055f + 0.0025f * (tl / sc / 0.028f)) * sc;
					for (int side = -1; side <= 1; side += 2) {
						Vector3 o = HeadPoint(side * tw * 0.9f, 0.004f * sc, tz);
						// HeadPoint adds hj, so subtracting it leaves only the rotated offset. The
						// tip therefore lands slightly outward, down and forward of o.
						SwingSculpt.Strand(bd, o, o + HeadPoint(side * tw * 0.06f, -tl, tl * 0.15f) - hj, tr, tr * 0.15f, hFwd, -tl * 0.12f, 6, upperTooth, m.head);
					}
				}
				for (int i = 0; i < 11; i++) {
					float ta = Mathf.Lerp(0.22f, 0.92f, (i + 0.5f + 0.15f * (Hash(i, 4f) - 0.5f)) / 11f);
					float tz = ta * s.head;
					float tw = Mathf.Lerp(s.headW * 0.98f, s.snoutW * 0.86f, Mathf.Pow(ta, 1.12f)) + s.headW * 0.1f * SwingSculpt.Gauss((ta - 0.02f) / 0.12f) + s.snoutW * 0.16f * SwingSculpt.Gauss((ta - 0.9f) / 0.06f);
					float tl = (0.01f + 0.014f * Hash(i, 7f) * Hash(i, 2f) + (i == 9 ? 0.016f : 0f)) * sc;
					float tr = (0.0055f + 0.0025f * (tl / sc / 0.028f)) * sc;
					for (int side = -1; side <= 1; side += 2) {
						Vector3 o = HeadPoint(side * tw * 1f, -0.004f * sc, tz);
						SwingSculpt.Strand(bd, o, o + HeadPoint(side * tw * 0.05f, tl, -tl * 0.1f) - hj, tr, tr * 0.15f, hFwd, tl * 0.1f, 6, lowerTooth, m.jaw);
					}
				}
			}

			// the legs
			for (int li = 0; li < 4; li++) {
				// For each leg, the shoulder or hip, the knee and the wrist are three consecutive
				// bone indices starting at leg0. Front legs anchor on the last trunk bone and hind
				// legs on the first.
				bool front = li < 2;
				int iS = m.leg0 + li * 3, iK = iS + 1, iW = iS + 2;
				int anchor = front ? m.trunk0 + m.nTrunk - 1 : m.trunk0;
				Vector3 S = pos[iS], K = pos[iK], Wr = pos[iW];
				Vector3 toe = b.toe[li];
				// Radii at the root, knee and wrist; hind legs are thicker.
				float r0 = s.legR * (front ? 1.3f : 1.6f), r1 = s.legR * (front ? 0.95f : 1.1f), r2 = s.legR * (front ? 0.7f : 0.75f);
				// The horizontal direction from the limb joint toward its anchor. The root is
				// pushed 1.2 root radii that way and a little up, so the leg starts inside the
				// body.
				Vector3 toBody = pos[anchor] - S;
				toBody.y = 0f;
				toBody = toBody.sqrMagnitude > 1e-8f ? toBody.normalized : Vector3.zero;
				Vector3 root = S + toBody * r0 * 1.2f + Vector3.up * r0 * 0.3f;
				var limb = new SwingSculpt.Shape();
				limb.Rod(root, r0 * 1.25f, S, r0, r0 * 0.6f);
				limb.Ell(Vector3.Lerp(S, K, 0.4f), new Vector3(r0 * 1.15f, r0 * 1.05f, (K - S).magnitude * 0.5f), Quaternion.LookRotation((K - S).normalized, Vector3.up), r0 * 0.5f);
				limb.Rod(S, r0, K, r1, r1 * 0.6f);
				limb.Rod(K, r1, Wr, r2, r2 * 0.6f);
				Vector3 fd = toe - Wr;
				float fLen = fd.magnitude;
				fd = fLen > 1e-6f ? fd / fLen : Vector3.forward;
				// The foot centre sits a third of the way from wrist to toe, slightly lowered.
				Vector3 foot = Wr + fd * fLen * 0.32f + Vector3.down * r2 * 0.2f;
				limb.Ell(foot, new Vector3(r2 * 1.55f, r2 * 0.55f, fLen * 0.38f), Quaternion.LookRotation(fd, Vector3.up), r2 * 0.6f);
				// A cut plane just above the ground at y 0.002*sc, facing down.
				limb.Cut(new Vector3(0f, 0.002f * sc, 0f), Vector3.down, 0.01f * sc);
				// Loft path: body root, shoulder, knee, wrist, then a point past the foot centre.
				var path = new Vector3[] { root, S, K, Wr, foot + fd * fLen * 0.25f };
				var lr = new List<SwingSculpt.Ring>(64);
				Vector3 d0 = (path[1] - path[0]).normalized;
				SwingSculpt.Caps(lr, path[0], d0, Vector3.ProjectOnPlane(Vector3.up, d0).normalized, true, 4);
				for (int k = 0; k + 1 < path.Length; k++) {
					// The first segment gets 4 steps starting at its own start. Later segments get
					// 10 and skip r=0, because that ring is the last one of the previous segment.
					int nSeg = k != 0 ? 10 : 4;
					for (int r = k != 0 ? 1 : 0; r <= nSeg; r++) {
						float t = (float)r / nSeg;
						Vector3 o = Vector3.Lerp(path[k], path[k + 1], t);
						Vector3 dir = (path[k + 1] - path[k]).normalized;
						Vector3 next = k + 2 < path.Length ? (path[k + 2] - path[k + 1]).normalized : dir;
						Vector3 prev = k > 0 ? (path[k] - path[k - 1]).normalized : dir;
						// Over the first half of a segment, the axis turns from the mean of the
						// previous and current directions to the current one. Over the second
						// half, it turns toward the mean with the next direction. Adjacent
						// segments therefore agree at every joint, and the tube bends without a
						// kink.
						Vector3 ax = t < 0.5f ? Vector3.Slerp(Vector3.Slerp(prev, dir, 0.5f), dir, t * 2f) : Vector3.Slerp(dir, Vector3.Slerp(dir, next, 0.5f), (t - 0.5f) * 2f);
						Vector3 rUp = Vector3.ProjectOnPlane(Vector3.up, ax);
						// When the axis is vertical, the foot direction supplies the ring's up.
						if (rUp.sqrMagnitude < 1e-6f) rUp = Vector3.ProjectOnPlane(fd, ax);
						lr.Add(new SwingSculpt.Ring { o = o, ax = ax.normalized, up = rUp.normalized });
					}
				}
				Vector3 d4 = (path[4] - path[3]).normalized;
				SwingSculpt.Caps(lr, path[4], d4, Vector3.ProjectOnPlane(Vector3.up, d4).normalized, false, 4);
				// Skinning segments: the anchor piece with weight 0.6 reaching to the root, then
				// the upper leg, lower leg and foot.
				var segs = new SwingSculpt.Seg[] {
					new SwingSculpt.Seg(anchor, pos[anchor], root, 0.6f),
					new SwingSculpt.Seg(iS, S, K, 1f),
					new SwingSculpt.Seg(iK, K, Wr, 1f),
					new SwingSculpt.Seg(iW, Wr, toe, 1.1f) };
				float lenAll = (K - S).magnitude + (Wr - K).magnitude;
				foreach (int done in SwingSculpt.Loft(bd, limb, lr, croc ? 22 : 16, 0.3f * sc, (ri, rj, phi, p, n) => {
					SwingSculpt.W4 w = SwingSculpt.Weigh(p, segs, 0.02f * sc);
					// Foot vertices lie beyond a point just behind the wrist along the foot
					// direction and more than 0.6 wrist radii from it. q.x is the distance from
					// the shoulder divided by the upper plus lower leg length.
					bool onFoot = Vector3.Dot(p - Wr, fd) > -r2 * 0.3f && (p - Wr).magnitude > r2 * 0.6f;
					return new SwingSculpt.Vtx { w = w, part = onFoot ? PFoot : PLeg, q = new Vector4((p - S).magnitude / Mathf.Max(1e-4f, lenAll), 0f, n.y, 0f),
						flow = Vector3.ProjectOnPlane(p - S, n).normalized, fur = 0f };
				}, iS, null)) {
					_miss[2] += SwingSculpt.Misses - _mark;
					yield return 0;
					_mark = SwingSculpt.Misses;
				}
				_miss[2] += SwingSculpt.Misses - _mark;
				_mark = SwingSculpt.Misses;

				// toes and claws
				int nToes = croc && !front ? 4 : 5;
				Quaternion fr = Quaternion.LookRotation(fd, Vector3.up);
				// Legs with an odd index mirror the toe fan. Yaw spreads from -42 to 38 degrees,
				// narrower on hind feet, and the two outer toes are three quarters as long.
				float mirror = (li & 1) != 0 ? 1f : -1f;
				var toeV = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(iW), part = PToe, q = Vector4.zero, flow = fd, fur = 0f };
				var clawV = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(iW), part = PClaw, q = Vector4.zero, flow = fd, fur = 0f };
				for (int ti = 0; ti < nToes; ti++) {
					// A 0..1 spread fraction across the toes; a single toe would sit in the
					// middle.
					float f = nToes != 1 ? (float)ti / (nToes - 1) : 0.5f;
					float yaw = Mathf.Lerp(-42f, 38f, f) * mirror * (front ? 1f : 0.85f);
					Vector3 td = fr * Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, -0.06f, 1f).normalized;
					float tLen = fLen * (front ? 0.58f : 0.66f) * (ti != 0 && ti != nToes - 1 ? 1f : 0.75f);
					Vector3 tBase = foot + fr * new Vector3(Mathf.Lerp(-1f, 1f, f) * mirror * r2 * 1.05f, -r2 * 0.1f, fLen * 0.2f);
					Vector3 tTip = tBase + td * tLen;
					float tr = r2 * (front ? 0.36f : 0.4f);
					SwingSculpt.Strand(bd, tBase - td * tr, tTip, tr, tr * 0.55f, Vector3.down, tLen * 0.06f, 7, toeV, iW);
					// Non-crocodiles get a claw on every toe. Crocodile hind feet claw toes 0 to 2
					// of their four. Crocodile front feet claw all five toes on even legs and toes
					// 0 to 2 on odd legs.
					bool claw = !croc || (front ? ti <= 2 || (mirror < 0f && ti >= 2) : ti <= 2);
					if (claw) SwingSculpt.Strand(bd, tTip - td * tr * 0.4f, tTip + td * tr * 2.2f + Vector3.down * tr * 0.5f, tr * 0.55f, tr * 0.06f, Vector3.down, tr * 0.5f, 6, clawV, iW);
				}
				// webbing on the hind feet
				if (croc && !front)
					SwingSculpt.Egg(bd, foot + fd * fLen * 0.42f + Vector3.down * r2 * 0.12f, fr, new Vector3(r2 * 2.1f, r2 * 0.12f, fLen * 0.35f), 6, 14, 0f, 0f,
						(uu, pp) => new SwingSculpt.Vtx { w = SwingSculpt.W4.One(iW), part = PToe, q = Vector4.zero, flow = fd, fur = 0f }, iW);
			}

			// the crest along the back, never over the hips
			if (s.crest) {
				// The crest runs from just behind the head rear to 45% of the way from hips to
				// tail end. It has one spike per 0.0135 of arc, and never fewer than six.
				float from = cum[2] * 1.02f, to = Mathf.Lerp(sHips, 1f, 0.45f) * total, crestEnd = Mathf.Lerp(sHips, 1f, 0.45f);
				int nC = Mathf.Max(6, Mathf.RoundToInt((to - from) / 0.0135f));
				for (int ci = 0; ci < nC; ci++) {
					float cu = Mathf.Lerp(from, to, (ci + 0.5f) / nC), d = cu / total;
					Vector3 q = At(cu), fw = Fwd(cu);
					if (d < sChest) q += up * (snoutR * (1f - SwingSculpt.Smooth(sHead, sChest, d)) * 0.6f);
					Vector2 gz = Girth(d);
					// Spike height grows from 0.014 to 0.034 over the neck, falls to 0.004 at the
					// crest end, and is jittered by a factor of 0.82 to 1.18.
					float sz = (d < sChest ? Mathf.Lerp(0.014f, 0.034f, SwingSculpt.Smooth(sHead, sChest, d)) : Mathf.Lerp(0.034f, 0.004f, SwingSculpt.Smooth(sChest, crestEnd, d))) * (0.82f + 0.36f * Hash(ci, 2f));
					// Spikes start at 0.9 of the local half height above the spine and lean
					// backward.
					Vector3 o = q + Vector3.up * (gz.y * 0.9f);
					// Weighted along the spine so the spikes bend with it; q.x holds the arc
					// fraction.
					var cv = new SwingSculpt.Vtx { w = SpineWeight(cu), part = PSpine, q = new Vector4(d, 0f, 1f, 0f), flow = Vector3.up, fur = 0f };
					SwingSculpt.Strand(bd, o, o + Vector3.up * sz + fw * (-sz * 0.45f), sz * 0.2f + 0.0014f, 0.0005f, -fw, sz * 0.12f, 6, cv, m.head);
				}
			}
			if (s.dewlap) {
				// A thin sheet under the throat. Its weights are split between jaw (0.5), last
				// neck bone (0.35) and head (0.15), summing to 1.
				var dpos = HeadPoint(0f, -s.headH * 0.85f, 0.08f * s.head);
				var dn = default(SwingSculpt.W4); dn.Add(m.jaw, 0.5f); dn.Add(m.head, 0.15f); dn.Add(m.neck0 + m.nNeck - 1, 0.35f);
				var dg = new Vector3(0.002f, s.headH * 0.58f, s.head * 0.44f);                                   // thin sheet
				SwingSculpt.Egg(bd, dpos, hq, dg, SwingReptileBody.PDewlap, 14, 0f, 0f, (uu, pp) => new SwingSculpt.Vtx { w = dn, part = SwingReptileBody.PDewlap, q = Vector4.zero, flow = Vector3.down, fur = 0f }, m.jaw);
				// Six small spines along the sheet's front lower edge, from 25 to 95 degrees below
				// forward.
				for (int i = 0; i < 6; i++) { float ang = Mathf.Lerp(25f, 95f, i / 5f) * Mathf.Deg2Rad;
					var tp = new Vector3(0f, -Mathf.Sin(ang), Mathf.Cos(ang));
					Vector3 sp = dpos + hq * new Vector3(0f, tp.y * dg.y * 0.96f, tp.z * dg.z * 0.96f);
					SwingSculpt.Strand(bd, sp, sp + hq * tp * 0.0045f, 0.0013f, 0.0003f,
						hq * Vector3.back, 0.0008f, 5, new SwingSculpt.Vtx { w = dn, part = PSpine, q = Vector4.zero, flow = hq * tp, fur = 0f }, m.jaw); }
			}
			if (s.beard) {
				// Eleven spikes fanned across the throat from -80 to 80 degrees, all bound to the
				// jaw bone.
				for (int i = 0; i < 11; i++) { float ang = Mathf.Lerp(-80f, 80f, i / 10f) * Mathf.Deg2Rad;
					Vector3 o = HeadPoint(Mathf.Sin(ang) * s.headW * 0.95f, -s.headH * 0.55f, -0.05f * s.head + Mathf.Cos(ang) * 0.01f),
						tipD = (hq * new Vector3(Mathf.Sin(ang), -0.6f, -0.4f)).normalized;
					SwingSculpt.Strand(bd, o, o + tipD * 0.011f, 0.0026f, 0.0004f, Vector3.down, 0.002f, 5,
						new SwingSculpt.Vtx { w = SwingSculpt.W4.One(m.jaw), part = PSpine, q = Vector4.zero, flow = tipD, fur = 0f }, m.jaw); }
				// side scales between chest and hips
				for (int i = 0; i < 12; i++) { float T = Mathf.Lerp(sChest, sHips, (i + 0.5f) / 12f) * total, d = T / total;
					Vector3 rP = At(T);
					var gs = Girth(d);
					for (int side = -1; side <= 1; side += 2) { Vector3 outS = Vector3.Cross(Fwd(T), Vector3.up).normalized * side;
						Vector3 o = rP + outS * gs.x * 0.95f;
						SwingSculpt.Strand(bd, o, o + outS * 0.008f + Vector3.down * 0.002f, 0.0022f, 0.0004f, Vector3.up, 0.001f, 5,
							new SwingSculpt.Vtx { w = SpineWeight(T), part = PSpine, q = Vector4.zero, flow = outS, fur = 0f }, m.trunk0); } }
				// cheek scales
				for (int side = -1; side <= 1; side += 2)
					for (int i = 0; i < 4; i++) { Vector3 o = HeadPoint(side * s.headW * 0.9f, s.headH * (0.12f + 0.16f * i), (0.16f - 0.08f * i) * s.head);
						Vector3 fwd = (hq * new Vector3(side, 0.3f, -0.55f)).normalized;
						SwingSculpt.Strand(bd, o, o + fwd * (0.006f + 0.0025f * (i & 1)), 0.0021f, 0.0004f, hq * Vector3.up, 0.0008f, 5, new SwingSculpt.Vtx { w = SwingSculpt.W4.One(m.head), part = PSpine, q = Vector4.zero, flow = fwd, fur = 0f }, m.head); }
			}

			// Maps an offset in the head frame to bind space.
			Vector3 HeadPoint(float x, float y, float z) => hj + hq * new Vector3(x, y, z);
			// a point on the spine line at arc length su
			Vector3 At(float su) {
				// Clamps to the line and searches linearly; the a==nl-2 test makes the last
				// segment take anything left over.
				su = Mathf.Clamp(su, 0f, total);
				for (int a = 0; a + 1 < nl; a++) {
					if (su <= cum[a + 1] || a == nl - 2) {
						float f = Mathf.Clamp01((su - cum[a]) / Mathf.Max(1e-6f, cum[a + 1] - cum[a]));
						return Vector3.Lerp(line[a], line[a + 1], f);
					}
				}
				return line[nl - 1];
			}
			Vector3 Fwd(float su) {
				// A central difference over 1% of the length each way. Since arc length grows
				// toward the tail, the result points toward the snout; Vector3.forward is used
				// when the difference is zero.
				Vector3 dv = At(su - 0.01f * total) - At(su + 0.01f * total);
				return dv.sqrMagnitude > 1e-12f ? dv.normalized : Vector3.forward;
			}
			// arc length of the spine point nearest to p
			float Nearest(Vector3 np) {
				// Projects onto every segment, clamped to its ends, and keeps the arc length of
				// the closest one.
				float best = float.MaxValue, bestU = 0f;
				for (int a = 0; a + 1 < nl; a++) {
					Vector3 a0 = line[a], seg = line[a + 1] - a0;
					float f = seg.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(np - a0, seg) / seg.sqrMagnitude) : 0f;
					float dist = (np - (a0 + seg * f)).sqrMagnitude;
					if (dist < best) { best = dist; bestU = cum[a] + f * (cum[a + 1] - cum[a]); }
				}
				return bestU;
			}
			SwingSculpt.W4 SpineWeight(float su) {
				// SwingSpine.Between gives the bracketing mark and the fraction past it. The two
				// bones are blended linearly, and the second index is clamped to the last mark.
				SwingSpine.Between(su, placeArr, out int a, out float f);
				var sw = default(SwingSculpt.W4);
				sw.Add(placeBone[a], 1f - f);
				sw.Add(placeBone[Mathf.Min(placeBone.Count - 1, a + 1)], f);
				return sw;
			}
			// half width and half height of the body at a fraction along the spine
			Vector2 Girth(float sAlong) {
				// Four regions by fraction. The head uses the head size. The neck blends from head
				// size to about 0.82 trunk width and 0.92 trunk height. The trunk swells, and the
				// tail tapers.
				if (sAlong <= sHead) return new Vector2(s.headW, s.headH);
				if (sAlong < sChest) {
					float e = SwingSculpt.Smooth(sHead, sChest, sAlong);
					return new Vector2(Mathf.Lerp(s.headW * (croc ? 1.02f : 0.95f), s.trunkW * 0.82f, e), Mathf.Lerp(s.headH * (croc ? 1.55f : 1.1f), s.trunkH * 0.92f, e));
				}
				if (sAlong < sHips) {
					float f = (sAlong - sChest) / Mathf.Max(0.0001f, sHips - sChest);
					// The sine runs from 0.05π to 0.95π and peaks mid trunk. At f=0.5 the width is
					// 0.98 trunkW, since the 0.92 narrowing is applied by f squared, and the
					// height is trunkH.
					float swell = Mathf.Sin(Mathf.PI * Mathf.Clamp01(f * 0.9f + 0.05f));
					return new Vector2(Mathf.Lerp(s.trunkW * 0.84f, s.trunkW, swell) * Mathf.Lerp(1f, 0.92f, f * f), Mathf.Lerp(s.trunkH * 0.92f, s.trunkH, swell));
				}
				// Over the tail, the size eases from trunk values to tail values within the first
				// 12%. It is then scaled by a power of (1-a) and never drops below 0.004*sc.
				float a = Mathf.Clamp01((sAlong - sHips) / Mathf.Max(0.0001f, 1f - sHips));
				float taper = Mathf.Pow(Mathf.Max(0f, 1f - a), croc ? 0.9f : 1.05f);
				float tailWide = Mathf.Lerp(s.trunkW * 0.78f, s.tailW, SwingSculpt.Smooth(0f, 0.12f, a));
				float tailHigh = Mathf.Lerp(s.trunkH * 0.86f, s.tailH * (croc ? 1.05f : 1f), SwingSculpt.Smooth(0f, 0.12f, a));
				return new Vector2(Mathf.Max(0.004f * sc, tailWide * taper * (croc ? 0.88f : 1f)), Mathf.Max(0.004f * sc, tailHigh * taper));
			}
			void AddEll(Vector3 center, Vector3 radii, Quaternion frame, float blend) {
				// Reach is the largest radius plus the blend; ShapeNear uses it to decide which
				// ring groups include this primitive.
				recs.Add(new Rec { c = center, reach = Mathf.Max(radii.x, Mathf.Max(radii.y, radii.z)) + blend, add = shape => shape.Ell(center, radii, frame, blend) });
			}
			void AddBall(Vector3 center, Vector3 radii, float blend) {
				recs.Add(new Rec { c = center, reach = Mathf.Max(radii.x, Mathf.Max(radii.y, radii.z)) + blend, add = shape => shape.Ell(center, radii, blend) });
			}
			void AddSlab(Vector3 center, Vector3 half, Quaternion frame, float round, float blend) {
				// A slab's reach uses the diagonal of its half size.
				recs.Add(new Rec { c = center, reach = half.magnitude + blend, add = shape => shape.Slab(center, half, frame, round, blend) });
			}
			void AddCut(Vector3 center, Vector3 normal, float blend) {
				// Cuts carry no reach, because they are added to every shape.
				recs.Add(new Rec { c = center, always = true, add = shape => shape.Cut(center, normal, blend) });
			}
			// the shape for a group of eight rings: every record within reach of them
			SwingSculpt.Shape ShapeNear(int ri) {
				// Eight consecutive rings share one shape, built on first use and cached in
				// groups. A record is included when its reach touches the sphere around the rings'
				// mean centre, widened by rayR.
				int g = ri / 8;
				if (groups.TryGetValue(g, out var found)) return found;
				int first = g * 8, last = Mathf.Min(rs.Count - 1, first + 7);
				var c0 = Vector3.zero;
				for (int a = first; a <= last; a++) c0 += rs[a].o;
				c0 /= last - first + 1;
				float rr = 0f;
				for (int a = first; a <= last; a++) rr = Mathf.Max(rr, (rs[a].o - c0).magnitude);
				var sh = new SwingSculpt.Shape();
				foreach (var rc in recs) if (rc.always || (rc.c - c0).magnitude <= rc.reach + rr + rayR) rc.add(sh);
				groups[g] = sh;
				return sh;
			}
			// the two scute keels along the crocodile's tail
			float ScuteRidge(int ri, int rj, Vector3 nrm) {
				// Applies to tail rings only. ang is measured from ring vertex 0 and wrapped to
				// -π..π. Two keels sit at ±apart radians and merge into one between 36% and 56% of
				// the tail, narrowing as they go. Saw makes one tooth per 0.058*sc of arc,
				// shrinking to 70% at the tip. Height follows the half height and fades at both
				// ends of the tail.
				float ru = ringArr[Mathf.Clamp(ri, 0, ringArr.Length - 1)], ral = ru / total;
				float ang = 2f * Mathf.PI * rj / around;
				if (ang > Mathf.PI) ang -= 2f * Mathf.PI;
				if (ral >= sHips) {
					float f = (ral - sHips) / Mathf.Max(0.0001f, 1f - sHips);
					Vector2 gr = Girth(ral);
					float apart = Mathf.Lerp(0.42f, 0f, SwingSculpt.Smooth(0.36f, 0.56f, f));
					float width = 0.1f + 0.08f * (1f - f);
					float keel = Mathf.Max(SwingSculpt.Gauss((ang - apart) / width), SwingSculpt.Gauss((ang + apart) / width));
					float saw = Saw(ru / (0.058f * sc * Mathf.Lerp(1f, 0.7f, f)));
					return gr.y * Mathf.Lerp(0.42f, 0.2f, f) * keel * (0.35f + 0.65f * saw) * SwingSculpt.Smooth(0f, 0.05f, f) * SwingSculpt.Smooth(1f, 0.92f, f);
				}
				return 0f;
			}
			SwingSculpt.Vtx BodyVtx(int ri, int rj, float phi, Vector3 vp, Vector3 vn) {
				// Vertices before 98% of the head fraction belong to the head. In the rear quarter
				// of that span, up to half the weight passes to the spine bones, shared out as
				// SpineWeight does.
				float vu = Nearest(vp), val = vu / total;
				int part = val < sHead * 0.98f ? PHead : PBody;
				var w = part == PHead ? SwingSculpt.W4.One(m.head) : SpineWeight(vu);
				// the back of the head blends into the spine
				if (part == PHead && val > sHead * 0.75f) {
					w = default; float out0 = SwingSculpt.Smooth(sHead * 0.75f, sHead, val); w.Add(m.head, 1f - out0 * 0.5f);
					var onSpine = SpineWeight(vu); w.Add(onSpine.b0, out0 * 0.5f * onSpine.w0); if (onSpine.w1 > 0f) w.Add(onSpine.b1, out0 * 0.5f * onSpine.w1);
				}
				Vector2 gv = Girth(val);
				// q holds the arc fraction, the local half width, the normal's y and a ±1 side
				// sign, positive on the side Cross(forward, up) points to. flow points toward the
				// tail.
				return new SwingSculpt.Vtx { w = w, part = part, q = new Vector4(val, gv.x, vn.y, Vector3.Dot(vp - At(vu), Vector3.Cross(Fwd(vu), Vector3.up).normalized) >= 0f ? 1f : -1f),
					flow = -Fwd(vu), fur = 0f };
			}
			// Rigid on the jaw bone; q.x is the forward distance from the head joint, in head
			// lengths.
			SwingSculpt.Vtx JawVtx(int ri, int rj, float phi, Vector3 vp, Vector3 vn) => new SwingSculpt.Vtx {
				w = SwingSculpt.W4.One(m.jaw), part = PJaw, q = new Vector4(Vector3.Dot(vp - hj, hFwd) / s.head, 0f, vn.y, 0f), flow = hFwd, fur = 0f };
		}

		/// <summary>
		/// A deferred primitive: a centre, a reach and a delegate that adds it to a shape; the
		/// always flag marks cuts.
		/// </summary>
		struct Rec { public Vector3 c; public float reach; public bool always; public System.Action<SwingSculpt.Shape> add; }

		/// which bone a stretch of the spine between bones a and b follows
		static int SegBone(SwingReptileRig.BoneMap m, int a, int b) {
			// A stretch between two tail bones follows the lower index. A stretch touching one
			// tail bone follows that bone. Any other stretch follows b, the bone of its second
			// point.
			bool tail(int x) => x >= m.tail0 && x < m.tail0 + m.nTail;
			return tail(a) && tail(b) ? Mathf.Min(a, b) : tail(a) ? a : tail(b) ? b : b;
		}

		/// <summary>
		/// A sine-fract hash that gives values in 0..1 from an index and a salt.
		/// </summary>
		static float Hash(float a, float c) { float t = Mathf.Sin(a * 127.1f + c * 311.7f) * 43758.5453f; return t - Mathf.Floor(t); }
		/// <summary>
		/// One bump per unit of x. It is zero at whole numbers and reaches 1 where x^0.75 is 0.5,
		/// about x 0.4, so it rises faster than it falls.
		/// </summary>
		static float Saw(float x) { x -= Mathf.Floor(x); return Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(x, 0.75f)), 2f); }

		/// <summary>
		/// Eye radius as a share of head length for each kind; the default kind uses 0.033 times
		/// the length factor instead.
		/// </summary>
		static float EyeR(SwingReptileRig.Spec s) {
			if (s.kind != default(SwingReptileRig.Kind))
				return s.head * (s.kind == SwingReptileRig.Kind.Monitor ? 0.05f : s.kind == SwingReptileRig.Kind.Iguana ? 0.075f : 0.068f);
			return 0.033f * (s.Length / 3.8f);
		}

		/// the eyeball: a slightly flattened sphere
		static Mesh EyeBuild(SwingReptileRig.Spec s) {
			// A 13 by 19 latitude-longitude grid with the seam and poles duplicated. Vertices are
			// squashed to 0.85 in y, but the normals stay spherical.
			float r = EyeR(s);
			var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uv2 = new List<Vector4>(); var tris = new List<int>();
			for (int i = 0; i <= 12; i++) {
				float th = i / 12f * Mathf.PI;
				for (int j = 0; j <= 18; j++) {
					float ph = j / 18f * Mathf.PI * 2f;
					var n = new Vector3(Mathf.Sin(th) * Mathf.Sin(ph), Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th));
					verts.Add(new Vector3(n.x * r, n.y * r * 0.85f, n.z * r));
					norms.Add(n);
					// UV channel 2 carries the unit direction with 8 in w; channel 3 is filled
					// with zeros.
					uv2.Add(new Vector4(n.x, n.y, n.z, 8f));
				}
			}
			for (int i = 0; i < 12; i++)
				for (int j = 0; j < 18; j++) {
					// Each row holds 19 vertices, so c is the same column one row further on.
					int a = i * 19 + j, c = a + 18 + 1;
					tris.Add(a); tris.Add(a + 1); tris.Add(c);
					tris.Add(a + 1); tris.Add(c + 1); tris.Add(c);
				}
			var mesh = new Mesh { name = "Reptile eye " + s.kind };
			mesh.SetVertices(verts);
			mesh.SetNormals(norms);
			mesh.SetUVs(2, uv2);
			mesh.SetUVs(3, new List<Vector4>(new Vector4[verts.Count]));
			mesh.SetTriangles(tris, 0);
			int[] t = mesh.triangles;
			Vector3[] v = mesh.vertices;
			if (t.Length >= 3 && Vector3.Dot(Vector3.Cross(v[t[1]] - v[t[0]], v[t[2]] - v[t[0]]), v[t[0]] + v[t[1]] + v[t[2]]) < 0f) {
				for (int k = 0; k + 2 < t.Length; k += 3) { int x = t[k + 1]; t[k + 1] = t[k + 2]; t[k + 2] = x; }
				mesh.triangles = t;
			}
			var tan = new Vector4[verts.Count];
			// Every vertex gets the same +x tangent.
			for (int i = 0; i < tan.Length; i++) tan[i] = new Vector4(1f, 0f, 0f, 1f);
			mesh.tangents = tan;
			mesh.RecalculateBounds();
			return mesh;
		}
	}
}
