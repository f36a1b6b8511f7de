/*
 * Describes creature skeletons as parallel per-part arrays (radius, limit multiplier, width, name,
 * part kind, parent, sever level, mass share, bone rounds) plus link tables, and builds them for a
 * fixed set of body kinds. Every builder except Human feeds parts one at a time into the private B
 * accumulator. B assigns indices in call order and records each parent link as a bone; the builder
 * then adds cross-bones and limit pairs and calls Done to freeze the lists into arrays. The nested
 * index classes (Q, Pr, Bd, Sn, Sh, Ep) hard-code those call orders, so reordering J calls in a
 * builder breaks every constant and literal index that refers to it. Bear and Wolf start from
 * Quadruped and rescale its arrays in place, and Human is built once and cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

/// A creature's skeleton: how thick every bone is, how heavy, what it's called, a LIMIT TABLE.
/// A plan never holds a Transform, a Rigidbody or a collider; bodies are built FROM it.
public sealed class SwingBodyPlan {
	/// <summary>
	/// B.J multiplies every radius it is given by this factor, and Bear's and Wolf's later
	/// multipliers apply on top of it.
	/// </summary>
	const float U = 6.76f;  // scale from metres to ragdoll radius

	public string name;
	public float kg = 80f;
	public bool human;
	/// <summary>
	/// These arrays are indexed by the same part index as Names, Parts and Parent, and every
	/// builder writes one entry per part into each; Count reads R's length.
	/// </summary>
	public float[] R, LM, W;           // ragdoll radius, limit multiplier, width factor
	public string[] Names;
	public Part[] Parts;
	/// <summary>
	/// Parent holds -1 for the root part, the first J call in every builder, and otherwise another
	/// part's index; in Bird with a longer neck the head's parent is a later index.
	/// </summary>
	public int[] Parent, SeverFrom;
	public float[] Share;
	public float[] BoneRounds;          // extra rounds of settling for the bones this part hangs from

	public enum Part { Trunk, Neck, Head, Leg, Foot, Tail, Wing, Fin }

	public int Count => R.Length;
	/// <summary>
	/// Linear scan by exact name that returns the first match, or -1 when no part has that name.
	/// </summary>
	public int Index(string n) { for (int i = 0; i < Names.Length; i++) if (Names[i] == n) return i; return -1; }
	/// <summary>
	/// The threshold is exclusive, so a plan of exactly 6 kg is not Small.
	/// </summary>
	public bool Small => kg < 6f;
	/// <summary>
	/// Walks up the Parent chain from k and returns true if k itself or any ancestor equals of; it
	/// stops with false at the root's -1 or after 32 steps. With Human, Under(5, 3) steps from hand
	/// L (5) to elbow L (4) to shoulder L (3) and returns true, while Under(3, 9) goes 3, 1, 0, -1
	/// and returns false.
	/// </summary>
	public bool Under(int k, int of) { for (int g = 0; k >= 0 && g < 32; g++) { if (k == of) return true; k = Parent[k]; } return false; }

	/// <summary>
	/// Bones has one row per link, covering every parent-child pair plus any cross-bones a builder
	/// adds; Chain holds only the parent-child rows, with the root excluded.
	/// </summary>
	public int[,] Bones, Chain;
	public Vector3Int[] LimitPairs;      // (a,b): pairs of bones held apart
	/// <summary>
	/// Stiffness for the pair at the same index in LimitPairs; the builder always writes z as 0.
	/// </summary>
	public float[] LimitK;

	/// <summary>
	/// Indices of reference parts; latL2 and latR2 keep their -1 default in plans that never set
	/// them (Shark, Snake).
	/// </summary>
	public int front, back, latL, latR, latL2 = -1, latR2 = -1;
	/// <summary>
	/// Indices of the parts counted as feet; Primate includes the hands, and Shark and Snake use an
	/// empty array.
	/// </summary>
	public int[] feet;
	public float standUp;
	public bool swims, floats, feathers;

	/// How much a strained joint yields, by region; the builtin shapes scale it with weight.
	public float giveLegs = 0.35f, giveTrunk = 0.7f, giveHead = 1.05f;

	#region Part indices, per builtin kind. These name the parts a builtin builder creates.
	/// <summary>
	/// These values equal the order of the J calls in Quadruped: trunk, neck and head at 0–4, then
	/// four parts per limb in fore L, fore R, hind L, hind R order, then the tail. Elephant creates
	/// the same first 24 parts in the same order.
	/// </summary>
	public static class Q {                 // quadruped: pelvis is 0; a leg's hip/knee/paw
		public const int Pelvis = 0, Loin = 1, Chest = 2, Neck = 3, Head = 4;
		public const int ShL = 5, ElL = 6, WrL = 7, PawFL = 8,        // left forelimb (shoulder..paw)
			ShR = 9, ElR = 10, WrR = 11, PawFR = 12,                  // right forelimb
			HipL = 13, KnL = 14, HkL = 15, PawHL = 16,                // left hind limb (hip..hind paw)
			HipR = 17, KnR = 18, HkR = 19, PawHR = 20;                // right hind limb
		public const int Tail0 = 21, Tail1 = 22, Tail2 = 23;
		public const int Count = 24;
		/// <summary>
		/// Returns the top part of limb 0–3; because a limb's four parts are created consecutively,
		/// +1, +2 and +3 reach the lower parts down to the paw. Any value other than 0, 1 or 2
		/// falls through to HipR.
		/// </summary>
		public static int Leg(int leg) { return leg == 0 ? ShL : leg == 1 ? ShR : leg == 2 ? HipL : HipR; }  // shoulder/hip
	}
	public static class Pr {                // primate: a standing upright thing
		/// <summary>
		/// Matches Primate's J order and Human's Names and Parent tables, which list the same 15
		/// parts in this order.
		/// </summary>
		public const int Pelvis = 0, Chest = 1, Head = 2;
		public const int ShL = 3, ElL = 4, HaL = 5, ShR = 6, ElR = 7, HaR = 8;
		public const int HipL = 9, KnL = 10, FtL = 11, HipR = 12, KnR = 13, FtR = 14;
		/// <summary>
		/// These exist only when Primate is given a tail over 0.02; otherwise the plan ends at
		/// index 14.
		/// </summary>
		public const int Tail0 = 15, Tail1 = 16, Tail2 = 17;
		/// <summary>
		/// Like Q.Leg but for three-part limbs, so +2 reaches the hand or foot.
		/// </summary>
		public static int Limb(int l) { return l == 0 ? ShL : l == 1 ? ShR : l == 2 ? HipL : HipR; }
	}
	public static class Bd {                // bird
		public const int Body = 0, Breast = 1, Neck = 2, Head = 3, Tail = 4;
		public const int WingL = 5, WristL = 6, TipL = 7, WingR = 8, WristR = 9, TipR = 10;
		/// <summary>
		/// Neck2 and Neck3 are appended after the feet only when Bird gets neckSegs of 2 or 3, so
		/// the lower indices never move.
		/// </summary>
		public const int FootL = 11, FootR = 12, Neck2 = 13, Neck3 = 14;
	}
	public static class Sn {                // snake: a spine running along the body
		/// <summary>
		/// Middle is the root; indices 1–5 run forward to the head and 6–13 backward to the tail
		/// tip, matching Snake's two loops.
		/// </summary>
		public const int Mid = 0, Neck = 4, Head = 5, Tip = 13, Count = 14;
		/// <summary>
		/// Position of each index along the body, from head (0) to tail tip (1), which Snake reads
		/// as s for girth, width and mass share.
		/// </summary>
		public static readonly float[] At = { 0.41f, 0.32f, 0.23f, 0.14f, 0.06f, 0, .50f, .58f, .66f, .74f, .82f, .89f, .95f, 1f };
	}
	public static class Sh {                // shark: a back, a belly ridge, fins
		public const int Mid = 0, Front = 1, Head = 2, Back = 3, Tail = 4, Fluke = 5, FinL = 6, FinR = 7, Dorsal = 8;
	}
	public static class Ep {                // elephant = its quadruped legs + a trunk hanging off the head
		/// <summary>
		/// Elephant creates its four trunk parts straight after the 24 quadruped parts.
		/// </summary>
		public const int Trunk0 = Q.Count, Trunk1 = Q.Count + 1, Trunk2 = Q.Count + 2, Trunk3 = Q.Count + 3;
		public const int Count = Q.Count + 4;
	}
	#endregion

	#region The forms

	static SwingBodyPlan _human;
	/// The human being the ragdoll mirrors, bone for bone.
	public static SwingBodyPlan Human {
		// The first read builds the plan, and every later read returns that same instance, so
		// changing its arrays changes them for all callers.
		get {
			if (_human != null) return _human;
			var sp = new SwingBodyPlan { name = "person", human = true, kg = 80f };
			sp.R = SwingRigRagdoll.HumanR; sp.LM = SwingRigRagdoll.HumanLM; sp.W = SwingRigRagdoll.HumanW;
			sp.Bones = SwingRigRagdoll.HumanBones; sp.Chain = SwingRigRagdoll.HumanChain;
			sp.Names = new[] { "pelvis", "chest", "head", "shoulder L", "elbow L", "hand L",
				"shoulder R", "elbow R", "hand R", "hip L", "knee L", "foot L", "hip R", "knee R", "foot R" };
			// Chest and both hips hang from the pelvis, while head and both shoulders hang from
			// the chest.
			sp.Parent = new[] { -1, 0, 1, 1, 3, 4, 1, 6, 7, 0, 9, 10, 0, 12, 13 };
			sp.Parts = new[] { Part.Trunk, Part.Trunk, Part.Head, Part.Leg, Part.Leg, Part.Foot,
				Part.Leg, Part.Leg, Part.Foot, Part.Leg, Part.Leg, Part.Foot, Part.Leg, Part.Leg, Part.Foot };
			sp.Share = new[] { 0.16f, 0.27f, 0.08f, 0.03f, 0.02f, 0.01f, 0.03f, 0.02f, 0.01f, 0.1f, 0.05f, 0.015f, 0.1f, 0.05f, 0.015f };  // mass shares
			// Only the pelvis has 0; every other part has 1.
			sp.SeverFrom = new[] { 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
			sp.BoneRounds = new[] { 3f, 3, 2, 2, 2, 1, 2, 2, 1, 2, 2, 1, 2, 2, 1 };
			sp.front = Pr.Chest; sp.back = Pr.Pelvis;
			sp.latL = Pr.ShL; sp.latR = Pr.ShR;
			sp.latL2 = Pr.HipL; sp.latR2 = Pr.HipR;
			sp.feet = new[] { Pr.FtL, Pr.FtR };
			// Empty tables, so the human plan has no limit pairs.
			sp.LimitPairs = new Vector3Int[0]; sp.LimitK = new float[0];
			return _human = sp;
		}
	}

	#region A shape, written as measurements
	/// <summary>
	/// Holds one list per per-part array; J appends to all of them together so they stay aligned.
	/// </summary>
	class B { public readonly List<string> n = new List<string>(32); public readonly List<float> r = new List<float>(32), lm = new List<float>(32), w = new List<float>(32), share = new List<float>(32), bone = new List<float>(32);
		public readonly List<int> parent = new List<int>(32), sever = new List<int>(32); public readonly List<Part> part = new List<Part>(32);
		public readonly List<Vector2Int> bones = new List<Vector2Int>(64); public readonly List<Vector3Int> lim = new List<Vector3Int>(16);
		public readonly List<float> limK = new List<float>(16);
		/// <summary>
		/// Appends one part and returns its index, which equals the number of parts before it. A
		/// parent of -1 makes a root and records no bone; otherwise the parent-child pair goes into
		/// bones. severFrom defaults to 0 and boneRounds to 2.
		/// </summary>
		public int J(string name, Part p, float rM, float lm_, float w_, int par, float sh, int severFrom = 0, float boneRounds = 2f) {
			n.Add(name); part.Add(p); r.Add(rM * U); lm.Add(lm_); w.Add(w_); parent.Add(par); share.Add(sh); sever.Add(severFrom); bone.Add(boneRounds);
			int i = n.Count - 1;
			if (par >= 0) bones.Add(new Vector2Int(par, i));
			return i;
		}
		public void Bone(int a, int b) { bones.Add(new Vector2Int(a, b)); }
		public void Limit(int a, int b, float k) { lim.Add(new Vector3Int(a, b, 0)); limK.Add(k); }
		/// <summary>
		/// Copies every list into arrays and flattens bones into (a, b) rows. Chain is rebuilt from
		/// parent in two passes, first counting non-root parts to size it, then filling (parent,
		/// child) rows. Because it reads parent rather than bones, a re-parenting through b.parent
		/// before Done, as Bird does, shows up in Chain.
		/// </summary>
		public SwingBodyPlan Done(string name, float kg) {
			var sp = new SwingBodyPlan { name = name, kg = kg };
			sp.Names = n.ToArray(); sp.Parts = part.ToArray(); sp.R = r.ToArray(); sp.LM = lm.ToArray(); sp.W = w.ToArray();
			sp.Parent = parent.ToArray(); sp.Share = share.ToArray(); sp.SeverFrom = sever.ToArray();
			sp.BoneRounds = bone.ToArray();
			sp.Bones = new int[bones.Count, 2];
			for (int i = 0; i < bones.Count; i++) { sp.Bones[i, 0] = bones[i].x; sp.Bones[i, 1] = bones[i].y; }
			int c = 0;
			for (int i = 0; i < parent.Count; i++) if (parent[i] >= 0) c++;
			sp.Chain = new int[c, 2]; c = 0;
			for (int i = 0; i < parent.Count; i++) if (parent[i] >= 0) { sp.Chain[c, 0] = parent[i]; sp.Chain[c, 1] = i; c++; }
			sp.LimitPairs = lim.ToArray(); sp.LimitK = limK.ToArray();
			return sp;
		}
	}

	/// A four-legged thing: spine (pelvis, loin, chest), neck, head, a fore and hind limb
	/// (upper, lower, paw) each side, a three-bone tail.
	public static SwingBodyPlan Quadruped(string name, float len, float hgt, float tail, float kg) {
		var b = new B();
		// Height is floored at 0.05, and trunk radii come from legH, 27% of that height.
		float h = Mathf.Max(0.05f, hgt), legH = h * 0.27f;
		float tR = Mathf.Max(0.01f, tail * 0.06f);           // a tail is thin and light
		// Both grow with the square root of weight relative to 190 kg and are clamped: 190 kg
		// gives rr 3 and rl 2, while 80 kg gives 1.95, so rr is 2 and rl about 1.30.
		float rr = Mathf.Clamp(Mathf.Sqrt(kg / 190f) * 3f, 2f, 3f), rl = Mathf.Clamp(Mathf.Sqrt(kg / 190f) * 2f, 1f, 2f);
		int pelvis = b.J("pelvis", Part.Trunk, legH * 0.9f, 0.95f, 0.09f, -1, 0.16f, boneRounds: rr);
		int loin = b.J("loin", Part.Trunk, legH * 0.92f, 1.00f, 0.09f, pelvis, 0.14f, severFrom: 1, boneRounds: rr);
		int chest = b.J("chest", Part.Trunk, legH, 1.00f, 0.08f, loin, 0.20f, boneRounds: rr);
		int neck = b.J("neck", Part.Neck, legH * 0.55f, 1.10f, 0.20f, chest, 0.05f, severFrom: 1, boneRounds: rl);
		int head = b.J("head", Part.Head, legH * 0.6f, 1.20f, 0.22f, neck, 0.07f, severFrom: 1, boneRounds: rl);
		for (int leg = 0; leg < 2; leg++) {                                // two forelimbs
			string s = leg == 0 ? " L" : " R";
			// Limb radii scale with the full height h, not legH.
			int sh = b.J("shoulder" + s, Part.Leg, 0.11f * h, 0.95f, 0.26f, chest, 0.05f, severFrom: 1, boneRounds: rl);
			int el = b.J("elbow" + s, Part.Leg, 0.075f * h, 0.60f, 0.42f, sh, 0.025f, severFrom: 1, boneRounds: rl);
			int wr = b.J("wrist" + s, Part.Leg, 0.055f * h, 0.40f, 0.70f, el, 0.012f, severFrom: 1, boneRounds: 1);
			b.J("forepaw" + s, Part.Foot, 0.050f * h, 0.25f, 0.90f, wr, 0.008f, boneRounds: 1);
		}
		for (int leg = 0; leg < 2; leg++) {                                // two hind limbs
			string s = leg == 0 ? " L" : " R";
			int hip = b.J("hip" + s, Part.Leg, 0.12f * h, 0.95f, 0.24f, pelvis, 0.06f, severFrom: 1, boneRounds: rl);
			int kn = b.J("knee" + s, Part.Leg, 0.085f * h, 0.60f, 0.42f, hip, 0.03f, severFrom: 1, boneRounds: rl);
			int hk = b.J("hock" + s, Part.Leg, 0.055f * h, 0.40f, 0.70f, kn, 0.012f, severFrom: 1, boneRounds: 1);
			b.J("hind paw" + s, Part.Foot, 0.050f * h, 0.25f, 0.90f, hk, 0.008f, boneRounds: 1);
		}
		int tail0 = b.J("tail 1", Part.Tail, tR * 1.3f, 0.9f, 0.5f, pelvis, 0.01f, severFrom: 1, boneRounds: 1);
		int tail1 = b.J("tail 2", Part.Tail, tR, 0.9f, 0.8f, tail0, 0.006f, boneRounds: 1);
		int tail2 = b.J("tail 3", Part.Tail, tR * 0.8f, 0.9f, 0.95f, tail1, 0.004f, boneRounds: 1);
		// These cross-links use the Q constants, which are valid only because the J calls above
		// ran in that exact order.
		b.Bone(Q.ShL, Q.ShR); b.Bone(Q.HipL, Q.HipR);      // the shoulders and hips are TWINNED: a bone across
		b.Bone(Q.Pelvis, Q.Chest); b.Bone(Q.ShL, Q.Loin); b.Bone(Q.ShR, Q.Loin);
		b.Bone(Q.HipL, Q.Loin); b.Bone(Q.HipR, Q.Loin); b.Bone(Q.ShL, Q.HipR); b.Bone(Q.ShR, Q.HipL);
		// Each limb gets a limit from its top part to its paw (l+3) and to its third part (l+2).
		for (int leg = 0; leg < 4; leg++) { int l = Q.Leg(leg); b.Limit(l, l + 3, 0.42f); b.Limit(l, l + 2, 0.5f); }
		b.Limit(Q.Head, Q.Chest, 0.70f);
		b.Limit(Q.Head, Q.Loin, 0.80f);
		b.Limit(Q.PawFL, Q.PawFR, 0.25f); b.Limit(Q.PawHL, Q.PawHR, 0.25f);
		b.Limit(Q.ElL, Q.ElR, 0.40f); b.Limit(Q.KnL, Q.KnR, 0.40f);
		b.Limit(Q.Tail2, Q.Pelvis, 0.45f);
		var sp = b.Done(name, kg);
		sp.front = Q.Chest; sp.back = Q.Pelvis; sp.latL = Q.ShL; sp.latR = Q.ShR; sp.latL2 = Q.HipL; sp.latR2 = Q.HipR;
		sp.feet = new[] { Q.PawFL, Q.PawFR, Q.PawHL, Q.PawHR };
		// qn is 1 at 190 kg, and Mathf.Lerp clamps its factor, so heavier animals get the upper
		// values. At 47.5 kg qn is 0.5, giving giveLegs 0.335, giveTrunk 0.625 and giveHead 0.9.
		float qn = Mathf.Sqrt(Mathf.Clamp(kg, 0.3f, 300f) / 190f);
		sp.giveLegs = Mathf.Lerp(0.22f, 0.45f, qn); sp.giveTrunk = Mathf.Lerp(0.40f, 0.85f, qn); sp.giveHead = Mathf.Lerp(0.6f, 1.2f, qn);
		return sp;
	}

	/// <summary>
	/// Passes a tail of 0.13 times the height, then thickens the spine and neck and each limb more
	/// toward the paw (1.2 at the top to 1.5 at the paw). Wrists, hocks and the tail base get
	/// SeverFrom 0, and the head gets one extra bone round.
	/// </summary>
	public static SwingBodyPlan Bear(string name, float len, float hgt, float kg) { var sp = Quadruped(name, len, hgt, 0.13f * hgt, kg); sp.R[Q.Pelvis] *= 1.08f; sp.R[Q.Loin] *= 1.12f; sp.R[Q.Chest] *= 1.15f; sp.R[Q.Neck] *= 1.3f; sp.R[Q.Head] *= 1.05f; for (int l = 0; l < 4; l++) { int i = Q.Leg(l); sp.R[i] *= 1.2f; sp.R[i + 1] *= 1.35f; sp.R[i + 2] *= 1.45f; sp.R[i + 3] *= 1.5f; sp.SeverFrom[i + 2] = 0; } sp.BoneRounds[Q.Head] += 1; sp.SeverFrom[Q.Tail0] = 0; return sp; }
	/// <summary>
	/// Leaves shoulders, hips, neck and head as Quadruped made them, and slims the spine and the
	/// lower three parts of every limb.
	/// </summary>
	public static SwingBodyPlan Wolf(string name, float len, float hgt, float tail, float kg) { var sp = Quadruped(name, len, hgt, tail, kg); sp.R[Q.Chest] *= 0.88f; sp.R[Q.Loin] *= 0.80f; sp.R[Q.Pelvis] *= 0.85f; for (int l = 0; l < 4; l++) { int i = Q.Leg(l); sp.R[i + 1] *= 0.80f; sp.R[i + 2] *= 0.75f; sp.R[i + 3] *= 0.80f; } return sp; }

	/// An ape, or a human-shaped thing: upright, lighter limbs, a tail optional.
	public static SwingBodyPlan Primate(string name, float trunk, float arm, float leg, float tail, float kg, float stand) {
		var b = new B();
		// trunk sets the torso radius with a floor of 0.04, while arm and leg set limb radii with
		// floors of 0.012 and 0.014.
		float tR = Mathf.Max(0.04f, trunk * 0.36f);
		float al = Mathf.Max(0.012f, arm * 0.07f), ll = Mathf.Max(0.014f, leg * 0.09f);
		float rr = Mathf.Clamp(Mathf.Sqrt(kg / 190f) * 3f, 2f, 3f), rl = Mathf.Clamp(Mathf.Sqrt(kg / 190f) * 2f, 1f, 2f);
		int pelvis = b.J("pelvis", Part.Trunk, tR * 0.95f, 0.72f, 0.09f, -1, 0.20f, boneRounds: rr);
		int chest = b.J("chest", Part.Trunk, tR, 1.0f, 0.08f, pelvis, 0.28f, boneRounds: rr);
		int head = b.J("head", Part.Head, Mathf.Max(0.03f, trunk * 0.20f), 1.3f, 0.22f, chest, 0.09f, severFrom: 1, boneRounds: rl);
		for (int side = 0; side < 2; side++) { string s = side == 0 ? " L" : " R";
			int sh = b.J("shoulder" + s, Part.Leg, al * 1.25f, 1.1f, 0.28f, chest, 0.035f, severFrom: 1, boneRounds: rl);
			int el = b.J("elbow" + s, Part.Leg, al, 1.24f, 0.55f, sh, 0.025f, severFrom: 1, boneRounds: rl);
			b.J("hand" + s, Part.Foot, al * 0.9f, 1.36f, 0.95f, el, 0.012f, severFrom: 1, boneRounds: 1); }
		for (int side = 0; side < 2; side++) { string s = side == 0 ? " L" : " R";
			int hip = b.J("hip" + s, Part.Leg, ll * 1.2f, 0.55f, 0.26f, pelvis, 0.07f, severFrom: 1, boneRounds: rl);
			int kn = b.J("knee" + s, Part.Leg, ll, 0.34f, 0.42f, hip, 0.04f, severFrom: 1, boneRounds: rl);
			b.J("foot" + s, Part.Foot, ll * 0.8f, 0.12f, 0.8f, kn, 0.02f, severFrom: 1, boneRounds: 1); }
		// The tail is added after both limb pairs, so it takes indices 15–17 and leaves the Pr
		// limb indices in place.
		if (tail > 0.02f) {
			float tl = Mathf.Max(0.008f, tail * 0.07f);
			int t0 = b.J("tail 1", Part.Tail, tl * 1.2f, 0.9f, 0.5f, pelvis, 0.01f, severFrom: 1, boneRounds: 1);
			int t1 = b.J("tail 2", Part.Tail, tl, 0.9f, 0.8f, t0, 0.006f, boneRounds: 1);
			int t2 = b.J("tail 3", Part.Tail, tl * 0.8f, 0.9f, 0.95f, t1, 0.004f, boneRounds: 1);
		}
		// The extra links join shoulders across and hips across, each shoulder to both hips, both
		// shoulders to the pelvis and the head to both shoulders.
		b.Bone(Pr.ShL, Pr.ShR); b.Bone(Pr.HipL, Pr.HipR);   // TWINNED across the symmetry
		b.Bone(Pr.ShL, Pr.HipL); b.Bone(Pr.ShR, Pr.HipR);
		b.Bone(Pr.ShL, Pr.HipR); b.Bone(Pr.ShR, Pr.HipL);
		b.Bone(Pr.ShL, Pr.Pelvis); b.Bone(Pr.ShR, Pr.Pelvis);
		b.Bone(Pr.Head, Pr.ShL); b.Bone(Pr.Head, Pr.ShR);
		// Each limb gets a limit from its top part to its hand or foot.
		for (int l = 0; l < 4; l++) { int i = Pr.Limb(l); b.Limit(i, i + 2, 0.30f); }
		b.Limit(Pr.Head, Pr.Pelvis, 0.70f);
		b.Limit(Pr.KnL, Pr.KnR, 0.35f);
		b.Limit(Pr.FtL, Pr.FtR, 0.20f); b.Limit(Pr.HaL, Pr.HaR, 0.20f);
		// Guarded like the tail itself, since Pr.Tail2 exists only then.
		if (tail > 0.02f) b.Limit(Pr.Tail2, Pr.Pelvis, 0.40f);
		var sp = b.Done(name, kg);
		sp.front = Pr.Chest; sp.back = Pr.Pelvis; sp.latL = Pr.ShL; sp.latR = Pr.ShR; sp.latL2 = Pr.HipL; sp.latR2 = Pr.HipR;
		sp.feet = new[] { Pr.HaL, Pr.HaR, Pr.FtL, Pr.FtR };
		float nn = Mathf.Sqrt(Mathf.Clamp(kg, 0.3f, 300f) / 190f);
		sp.giveLegs = Mathf.Lerp(0.20f, 0.42f, nn); sp.giveTrunk = Mathf.Lerp(0.38f, 0.80f, nn); sp.giveHead = Mathf.Lerp(0.55f, 1.1f, nn);
		// standUp is floored at 0.05.
		sp.standUp = Mathf.Max(0.05f, stand);
		return sp;
	}

	public static SwingBodyPlan Bird(string name, float len, float span, float kg, int neckSegs = 1) {
		var b = new B();
		// Every radius in Bird derives from bR, 16% of length, floored at 0.02.
		float bR = Mathf.Max(0.02f, len * 0.16f);                  // the body the wings and neck hang off
		int body = b.J("body", Part.Trunk, bR, 1f, 0.12f, -1, 0.45f, boneRounds: 2f);
		int breast = b.J("breast", Part.Trunk, bR * 0.95f, 1f, 0.12f, body, 0.20f, boneRounds: 2f);
		int neck = b.J("neck", Part.Neck, bR * 0.45f, 1.1f, 0.4f, breast, 0.04f, severFrom: 1, boneRounds: 1f);
		int head = b.J("head", Part.Head, bR * 0.55f, 1.2f, 0.45f, neck, 0.05f, severFrom: 1, boneRounds: 1f);
		b.J("tail", Part.Tail, bR * 0.4f, 0.9f, 0.6f, body, 0.03f, severFrom: 2, boneRounds: 1f);
		for (int s = 0; s < 2; s++) { string sd = s == 0 ? " L" : " R";
			int wing = b.J("wing" + sd, Part.Wing, bR * 0.35f, 1f, 0.35f, breast, 0.06f, severFrom: 1, boneRounds: 1f);
			int wr = b.J("wrist" + sd, Part.Wing, bR * 0.25f, 1.1f, 0.7f, wing, 0.025f, severFrom: 1, boneRounds: 1f);
			b.J("tip" + sd, Part.Wing, bR * 0.2f, 1.2f, 0.95f, wr, 0.01f, severFrom: 0, boneRounds: 1f); }
		b.J("foot L", Part.Foot, bR * 0.2f, 0.3f, 0.8f, body, 0.010f, severFrom: 0, boneRounds: 1);
		b.J("foot R", Part.Foot, bR * 0.2f, 0.3f, 0.8f, body, 0.010f, severFrom: 0, boneRounds: 1);
		// With neckSegs 2 one extra neck part follows neck, and with 3 a second one follows that;
		// n3 ends as the last neck part either way.
		if (neckSegs >= 2) {                                       // a longer neck, linked in the chain
			int n2 = b.J("neck 2", Part.Neck, bR * 0.4f, 1.1f, 0.45f, neck, 0.03f, severFrom: 1, boneRounds: 1f);
			int n3 = n2;
			if (neckSegs >= 3) n3 = b.J("neck 3", Part.Neck, bR * 0.38f, 1.15f, 0.5f, n2, 0.03f, severFrom: 1, boneRounds: 1f);
			// The head was created with neck as its parent, so this rewrites both its parent entry
			// and the matching bone, and Done's Chain and Bones both run through the longer neck.
			b.parent[head] = n3;                                   // the head hangs off the longer neck
			for (int i = 0; i < b.bones.Count; i++) if (b.bones[i] == new Vector2Int(neck, head)) b.bones[i] = new Vector2Int(n3, head);
		}
		// These literal indices follow the Bd layout: 5 and 8 are the wing roots, 0 the body, 1
		// the breast, 4 the tail, and 11 and 12 the feet.
		b.Bone(5, 8); b.Bone(5, 0); b.Bone(8, 0);                  // the wings don't collapse into the body
		b.Bone(4, 1); b.Bone(11, 1); b.Bone(12, 1); b.Bone(11, 12);
		// Each wing tip is held off its own wing root, and the two tips off each other.
		b.Limit(7, 5, 0.30f); b.Limit(10, 8, 0.30f); b.Limit(7, 10, 0.15f);  // wings stay out, don't cross
		b.Limit(3, 1, 0.55f); b.Limit(3, 0, 0.60f);
		var sp = b.Done(name, kg);
		sp.front = 1; sp.back = 0; sp.latL = 5; sp.latR = 8; sp.latL2 = 11; sp.latR2 = 12;
		sp.feet = new[] { 11, 12 }; sp.feathers = true; sp.floats = true;
		// Fixed values rather than weight-scaled ones.
		sp.giveLegs = 0.15f; sp.giveTrunk = 0.3f; sp.giveHead = 0.45f;
		return sp;
	}

	/// A shark: a long body, a belly axis, a dorsal and two pectoral fins.
	public static SwingBodyPlan Shark(string name, float len, float kg) {
		var b = new B();
		// rr is 9% of length, floored at 0.05; rl scales with sqrt(kg/190) times 2.5 and is
		// clamped to 1–4, so 190 kg gives 2.5.
		float rr = Mathf.Max(0.05f, len * 0.09f);
		float rl = Mathf.Clamp(Mathf.Sqrt(kg / 190f) * 2.5f, 1f, 4f);
		int middle = b.J("middle", Part.Trunk, rr, 1.0f, 0.07f, -1, 0.30f, boneRounds: rl);
		int front = b.J("front", Part.Trunk, rr * 0.95f, 1.0f, 0.08f, middle, 0.22f, boneRounds: rl);
		int head = b.J("head", Part.Head, rr * 0.7f, 1.1f, 0.14f, front, 0.14f, severFrom: 2, boneRounds: rl);
		int back = b.J("back", Part.Trunk, rr * 0.75f, 1.0f, 0.12f, middle, 0.15f, severFrom: 2, boneRounds: rl);
		int tail = b.J("tail", Part.Tail, rr * 0.45f, 1.0f, 0.3f, back, 0.08f, severFrom: 1, boneRounds: rl * 0.6f);
		b.J("fluke", Part.Fin, rr * 0.3f, 1.0f, 0.6f, tail, 0.04f, severFrom: 1, boneRounds: 1);
		int fL = b.J("fin L", Part.Fin, rr * 0.25f, 1.0f, 0.6f, front, 0.02f, severFrom: 1, boneRounds: 1);
		int fR = b.J("fin R", Part.Fin, rr * 0.25f, 1.0f, 0.6f, front, 0.02f, severFrom: 1, boneRounds: 1);
		b.J("dorsal", Part.Fin, rr * 0.25f, 1.0f, 0.5f, middle, 0.03f, severFrom: 2, boneRounds: 1);
		// The fins are linked to each other and to the middle; the dorsal fin, created last at
		// index 8, is linked to front and back.
		b.Bone(fL, fR); b.Bone(fL, middle); b.Bone(fR, middle);            // the fins twin each other and stay on the flanks
		b.Bone(Sh.Dorsal, front); b.Bone(Sh.Dorsal, back);   // the dorsal fin stays on the back
		b.Limit(head, back, 0.75f);
		b.Limit(front, tail, 0.70f);
		b.Limit(head, tail, 0.60f);
		var sp = b.Done(name, kg);
		sp.front = Sh.Front; sp.back = Sh.Back; sp.latL = Sh.FinL; sp.latR = Sh.FinR; sp.feet = new int[0];
		sp.swims = true; sp.giveLegs = 0.2f; sp.giveTrunk = 1.2f; sp.giveHead = 1.6f;
		return sp;
	}

	/// An elephant: quadruped, with a trunk hung off the head.
	public static SwingBodyPlan Elephant(string name, float hgt, float kg) {
		var b = new B();
		// Height is floored at 0.3, and trunk radii come from a quarter of it.
		float h = Mathf.Max(0.3f, hgt), legH = h * 0.25f;
		// Scaled against 600 kg: at 600 kg rr is 4 and rl 2.6, while at 5400 kg the factor is 3,
		// which clamps rr to 7 and rl to 4.5.
		float rr = Mathf.Clamp(Mathf.Sqrt(kg / 600f) * 4f, 3f, 7f), rl = Mathf.Clamp(Mathf.Sqrt(kg / 600f) * 2.6f, 2f, 4.5f);
		int pelvis = b.J("pelvis", Part.Trunk, legH * 0.95f, 0.9f, 0.08f, -1, 0.17f, boneRounds: rr);
		int loin = b.J("loin", Part.Trunk, legH * 1.0f, 0.95f, 0.08f, pelvis, 0.16f, boneRounds: rr);
		int chest = b.J("chest", Part.Trunk, legH * 1.02f, 0.95f, 0.07f, loin, 0.20f, boneRounds: rr);
		// Unlike Quadruped, the neck and head keep severFrom 0.
		int neck = b.J("neck", Part.Neck, legH * 0.72f, 1.0f, 0.16f, chest, 0.05f, boneRounds: rr * 0.8f);
		int head = b.J("head", Part.Head, legH * 0.86f, 1.05f, 0.18f, neck, 0.08f, boneRounds: rr * 0.7f);
		for (int leg = 0; leg < 2; leg++) { string s = leg == 0 ? " L" : " R";
			int sh = b.J("shoulder" + s, Part.Leg, 0.13f * h, 0.9f, 0.24f, chest, 0.045f, severFrom: 1, boneRounds: rl);
			int el = b.J("elbow" + s, Part.Leg, 0.105f * h, 0.60f, 0.36f, sh, 0.025f, severFrom: 1, boneRounds: rl);
			int wr = b.J("wrist" + s, Part.Leg, 0.09f * h, 0.45f, 0.55f, el, 0.014f, severFrom: 1, boneRounds: rl * 0.8f);
			int paw = b.J("forefoot" + s, Part.Foot, 0.09f * h, 0.30f, 0.70f, wr, 0.012f, boneRounds: rl * 0.8f); }
		for (int leg = 0; leg < 2; leg++) { string s = leg == 0 ? " L" : " R";
			int hip = b.J("hip" + s, Part.Leg, 0.135f * h, 0.9f, 0.22f, pelvis, 0.05f, severFrom: 1, boneRounds: rl);
			int kn = b.J("knee" + s, Part.Leg, 0.105f * h, 0.60f, 0.36f, hip, 0.026f, severFrom: 1, boneRounds: rl);
			int hk = b.J("hock" + s, Part.Leg, 0.085f * h, 0.45f, 0.55f, kn, 0.012f, severFrom: 1, boneRounds: rl * 0.8f);
			int paw = b.J("hind foot" + s, Part.Foot, 0.085f * h, 0.30f, 0.70f, hk, 0.010f, boneRounds: rl * 0.8f); }
		float tR = 0.022f * h; int t0 = b.J("tail 1", Part.Tail, tR * 1.3f, 0.9f, 0.6f, pelvis, 0.004f, severFrom: 1, boneRounds: 1), t1 = b.J("tail 2", Part.Tail, tR, 0.9f, 0.8f, t0, 0.002f, boneRounds: 1), t2 = b.J("tail 3", Part.Tail, tR * 0.8f, 0.9f, 0.95f, t1, 0.001f, boneRounds: 1);
		// The trunk hangs from the head, is typed as Part.Leg, and takes indices 24–27 (Ep.Trunk0
		// to Trunk3) because it is created last.
		int tr0 = b.J("trunk 1", Part.Leg, 0.070f * h, 1.0f, 0.5f, head, 0.012f, severFrom: 1, boneRounds: 2);
		int tr1 = b.J("trunk 2", Part.Leg, 0.055f * h, 1.05f, 0.65f, tr0, 0.008f, boneRounds: 2);
		int tr2 = b.J("trunk 3", Part.Leg, 0.042f * h, 1.1f, 0.8f, tr1, 0.005f, boneRounds: 1);
		int tr3 = b.J("trunk 4", Part.Leg, 0.032f * h, 1.15f, 0.92f, tr2, 0.003f, boneRounds: 1);
		b.Bone(Q.ShL, Q.ShR); b.Bone(Q.HipL, Q.HipR);      // the shoulders and hips are TWINNED: a bone across
		b.Bone(Q.Pelvis, Q.Chest); b.Bone(Q.ShL, Q.Loin); b.Bone(Q.ShR, Q.Loin);
		b.Bone(Q.HipL, Q.Loin); b.Bone(Q.HipR, Q.Loin); b.Bone(Q.ShL, Q.HipR); b.Bone(Q.ShR, Q.HipL);
		// On top of the Quadruped links, the neck is tied to both shoulders.
		b.Bone(Q.Neck, Q.ShL); b.Bone(Q.Neck, Q.ShR);
		for (int leg = 0; leg < 4; leg++) { int l = Q.Leg(leg); b.Limit(l, l + 3, 0.55f); b.Limit(l, l + 2, 0.60f); }
		b.Limit(Q.Head, Q.Chest, 0.75f);
		b.Limit(Q.Head, Q.Loin, 0.85f); b.Limit(Q.PawFL, Q.PawFR, 0.30f); b.Limit(Q.PawHL, Q.PawHR, 0.30f);
		b.Limit(Q.ElL, Q.ElR, 0.45f); b.Limit(Q.KnL, Q.KnR, 0.45f);
		// The trunk tip is held off the head, and the third trunk part off the neck.
		b.Limit(Q.Tail2, Q.Pelvis, 0.45f); b.Limit(tr3, head, 0.30f);
		b.Limit(tr2, neck, 0.40f);
		var sp = b.Done(name, kg);
		sp.front = Q.Chest; sp.back = Q.Pelvis; sp.latL = Q.ShL; sp.latR = Q.ShR; sp.latL2 = Q.HipL; sp.latR2 = Q.HipR;
		sp.feet = new[] { Q.PawFL, Q.PawFR, Q.PawHL, Q.PawHR };
		// en is clamped to 0–1 and reaches 1 at 3500 kg; at 875 kg en is 0.5, giving giveLegs
		// 0.75, giveTrunk 1.35 and giveHead 1.9.
		float en = Mathf.Clamp01(Mathf.Sqrt(kg / 3500f)); sp.giveLegs = Mathf.Lerp(0.55f, 0.95f, en); sp.giveTrunk = Mathf.Lerp(1.0f, 1.7f, en); sp.giveHead = Mathf.Lerp(1.4f, 2.4f, en);
		return sp;
	}

	/// A snake: a spine of bones running the length, out from the middle both ways.
	public static SwingBodyPlan Snake(string name, float len, float kg) {
		var b = new B();
		// The radius is 2.1% of length, floored at 0.008.
		float rr = Mathf.Max(0.008f, len * 0.021f);
		// rl reaches its cap of 2 at 40 kg and its floor of 1 at 10 kg or less.
		float rl = Mathf.Clamp(Mathf.Sqrt(kg / 40f) * 2f, 1f, 2f);
		// Girth rises from 0.75 at the head (s 0) to 1 at s 0.12, stays at 1 up to 0.72, then
		// falls to 0.25 at the tail tip. The neck at s 0.06 gives 0.875, and s 0.89 gives Lerp(1,
		// 0.25, 0.607), about 0.545.
		float Girth(float s) { return s < 0.12f ? Mathf.Lerp(0.75f, 1f, s / 0.12f) : s < 0.72f ? 1f : Mathf.Lerp(1f, 0.25f, (s - 0.72f) / 0.28f); }
		int middle = b.J("middle", Part.Trunk, rr, 1.0f, 0.12f, -1, 0.14f, boneRounds: rl);
		int prev = middle;
		// Each step hangs off the previous one, so indices 1–5 form one chain from the middle to
		// the head. The head is 15% thicker than its girth alone, and the neck and head get
		// severFrom 1 with one bone round.
		for (int i = 1; i <= 5; i++) {                              // the front end, from the middle forwards
			float s = Sn.At[i]; var part = i == 5 ? Part.Head : (i == 4 ? Part.Neck : Part.Trunk);
			prev = b.J(i == 5 ? "head" : (i == 4 ? "neck" : "body " + i), part, rr * Girth(s) * (i == 5 ? 1.15f : 1f),
				1f + 0.05f * i, 0.14f + 0.05f * i, prev, i == 5 ? 0.06f : 0.080f, severFrom: i >= 4 ? 1 : 2,
				boneRounds: i >= 4 ? 1f : rl);
		}
		// Resetting prev makes the back chain start from the middle again rather than from the
		// head.
		prev = middle;                                              // the back end
		for (int i = 6; i < 14; i++) {
			// Parts at s 0.74 or beyond (indices 9–13) are tail: they are named "tail 1" to "tail
			// 4" and "tail tip", with severFrom 1 and one bone round.
			float s = Sn.At[i]; bool tail = s >= 0.74f;
			// Width runs from 0.16 at s 0.5 up to 0.90 at the tip, and mass share from 0.07 down
			// to 0.015.
			prev = b.J(i == 13 ? "tail tip" : (tail ? "tail " + (i - 8) : "body " + i), tail ? Part.Tail : Part.Trunk, rr * Girth(s),
				1f + 0.04f * (i - 5), Mathf.Lerp(0.16f, 0.90f, (s - 0.5f) / 0.5f), prev, Mathf.Lerp(0.07f, 0.015f, (s - 0.5f) / 0.5f),
				severFrom: tail ? 1 : 2, boneRounds: tail ? 1f : rl);
		}
		// Each limit spans two links, skipping one part between: i 1 gives (0, 2) and i 4 gives
		// (3, 5).
		for (int i = 1; i <= 4; i++) b.Limit(i == 1 ? 0 : i - 1, i + 1, 0.50f);  // body
		// This pair straddles the middle, joining the first forward part to the first backward
		// part.
		b.Limit(1, 6, 0.50f);
		// The back chain uses the same two-link spacing: (0, 7), then (6, 8) up to (11, 13).
		for (int i = 6; i < 13; i++) b.Limit(i == 6 ? 0 : i - 1, i + 1, 0.50f);  // tail
		var sp = b.Done(name, kg);
		// The snake has one centre line, so both lateral indices point at the middle, and it has
		// no feet.
		sp.front = 1; sp.back = 6; sp.latL = sp.latR = Sn.Mid; sp.feet = new int[0];
		float sn_ = Mathf.Sqrt(Mathf.Clamp(kg, 0.2f, 120f) / 40f);
		// sn_ reaches 1 at 40 kg, and heavier snakes get the top values through Lerp's clamping.
		sp.giveLegs = 0.15f; sp.giveTrunk = Mathf.Lerp(0.6f, 1.4f, sn_); sp.giveHead = Mathf.Lerp(0.9f, 1.9f, sn_);
		return sp;
	}
	#endregion

	#endregion
}
}
