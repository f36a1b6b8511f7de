using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Builds an opponent figure out of stock primitives: one capped cylinder
    /// per skeleton bone, a sphere at each joint, three spheroids for the
    /// chest / mid spine / pelvis trunk, a head sphere and box shoes. SWAT
    /// opponents additionally get a vest, helmet, belt and knee pads, which
    /// stay hidden for everyone else. Dress picks the faction's materials,
    /// Render poses every piece from the opponent's skeleton each frame.
    /// Skeleton positions are in source units and are divided by U.
    /// </summary>
    public sealed class SwingOpponentVisual
    {
        public static readonly Color BodyColor = Hex(0x3F4636);
        public static readonly Color LimbColor = Hex(0x4C5340);
        public static readonly Color HeadColor = Hex(0x14161A);
        public static readonly Color ShoeColor = Hex(0x0F1114);
        public static readonly Color VestColor = Hex(0x24282A);
        public static readonly Color GearColor = Hex(0x1A1D20);
        public static readonly Color PadColor = Hex(0x2B2F31);

        // Candidate palettes, indexed by SwingOpponent.skinIdx / teeIdx.
        static readonly int[] SkinTones = { 0xF0C8A0, 0xD9A878, 0xB98455, 0x8D5F3C, 0x6B4429, 0x4A2F1E };
        static readonly int[] CrookTee  = { 0x8D2F34, 0x2F4A6D, 0x6D5A2F, 0x3D3D42, 0x5C2F5C, 0x2F6D5A };

        // One lazily built material per tone, shared by every opponent.
        static Material[] _skinMats;
        static Material[] _teeMats;
        static Material[] Bank(ref Material[] slot, int[] cols, string name, float rough, float metal, int emis, float ei)
        {
            // The whole bank is built on first use and then reused. A later call with different
            // colours or settings still returns the first bank.
            if (slot != null) return slot;
            slot = new Material[cols.Length];
            // Each tone gets its own material named by prefix and index, for example OppSkin0 to
            // OppSkin5. The rough argument is turned into Standard-shader smoothness as 1 - rough,
            // so 0.58 becomes 0.42.
            for (var i = 0; i < cols.Length; i++) slot[i] = Mat(ref slot[i], name + i, Hex(cols[i]), 1f - rough, metal, Hex(emis) * ei);
            return slot;
        }
        /// <summary>
        /// An out-of-range index is clamped to the ends of the palette, so -3 picks tone 0 and 99
        /// picks tone 5, and no lookup can throw.
        /// </summary>
        static Material SkinMat(int i) { return Bank(ref _skinMats, SkinTones, "OppSkin", 0.58f, 0.02f, 0x030201, 0.14f)[Mathf.Clamp(i, 0, SkinTones.Length - 1)]; }
        /// <summary>The colour of the given skin tone, clamped to the palette.</summary>
        public static Color SkinTone(int i) { return Hex(SkinTones[Mathf.Clamp(i, 0, SkinTones.Length - 1)]); }
        static Material TeeMat(int i)  { return Bank(ref _teeMats, CrookTee, "OppTee", 0.72f, 0.04f, 0x020202, 0.18f)[Mathf.Clamp(i, 0, CrookTee.Length - 1)]; }
        static Material CrookJeans  { get { return Mat(ref _crookJeans, "CrookJeans", Hex(0x2D3A4D), 1f - 0.8f, 0.03f, Hex(0x020304) * 0.15f); } }
        static Material CopShirt    { get { return Mat(ref _copShirt, "CopShirt", Hex(0x182A42), 1f - 0.78f, 0.03f, Hex(0x010306) * 0.12f); } }
        static Material CopTrouser  { get { return Mat(ref _copTrouser, "CopTrouser", Hex(0x0C1522), 0.18f, 0.02f, Hex(0x010203) * 0.1f); } }
        static Material CopSkin     { get { return Mat(ref _copSkin, "CopSkin", Hex(0xB98455), 0.37f, 0.01f, Hex(0x030201) * 0.1f); } }
        static Material CopLeather  { get { return Mat(ref _copLeather, "CopLeather", Hex(0x07090D), 1f - 0.58f, 0.28f, Color.black); } }
        static Material SwatUniform { get { return Mat(ref _swatUniform, "SwatUniform", Hex(0x111B28), 1f - 0.76f, 0.04f, Hex(0x010203) * 0.1f); } }
        static Material SwatArmor   { get { return Mat(ref _swatArmor, "SwatArmor", Hex(0x080D14), 0.31f, 0.10f, Hex(0x000102) * 0.08f); } }
        static Material SwatGear    { get { return Mat(ref _swatGear, "SwatGear", Hex(0x05080D), 0.45f, 0.30f, Color.black); } }
        static Material _crookJeans, _copShirt, _copTrouser, _copSkin;
        static Material _copLeather, _swatUniform, _swatArmor, _swatGear;

        static Color Hex(int rgb)
        {
            // Splits a 0xRRGGBB integer into channels 0 to 1 with alpha 1. For example, 0x3F4636
            // gives (63, 70, 54) / 255 ≈ (0.247, 0.275, 0.212).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        // Standard-shader material, built once into its slot. Emission stays a
        // tint of its own hue, not white.
        static Material Mat(ref Material slot, string name, Color c, float smooth, float metal, Color emissive)
        {
            // This is Unity's object test, so a material that was destroyed counts as missing and
            // is rebuilt into the same slot.
            if (slot) return slot;
            slot = new Material(Shader.Find("Standard")) { name = name, color = c };
            slot.SetFloat("_Glossiness", smooth);
            slot.SetFloat("_Metallic", metal);
            // Emission is switched on only for a non-black tint. A Color.black argument leaves the
            // keyword off entirely.
            if (emissive.maxColorComponent > 0f)
            {
                slot.EnableKeyword("_EMISSION");
                slot.SetColor("_EmissionColor", emissive);
            }
            return slot;
        }

        static Material BodyMat  { get { return Mat(ref _body, "OppBody", BodyColor, 0.55f, 0.15f, Hex(0x050603) * 0.5f); } }
        static Material LimbMat  { get { return Mat(ref _limb, "OppLimb", LimbColor, 0.50f, 0.10f, Hex(0x050603) * 0.4f); } }
        static Material HeadMat  { get { return Mat(ref _headMat, "OppHead", HeadColor, 0.60f, 0.10f, Hex(0x020203) * 0.6f); } }
        static Material ShoeMat  { get { return Mat(ref _shoe, "OppShoe", ShoeColor, 0.38f, 0.08f, Hex(0x010102) * 0.25f); } }
        static Material VestMat  { get { return Mat(ref _vest, "OppVest", VestColor, 1f - 0.72f, 0.06f, Hex(0x020303) * 0.2f); } }
        static Material GearMat  { get { return Mat(ref _gear, "OppGear", GearColor, 0.45f, 0.30f, Hex(0x010101) * 0.15f); } }
        static Material PadMat   { get { return Mat(ref _pad, "OppPad", PadColor, 1f - 0.8f, 0.04f, Hex(0x020202) * 0.15f); } }

        // --- faction dressing -------------------------------------------

        /// <summary>The set of materials one opponent wears, read off the
        /// SwingOpponent itself.</summary>
        public struct FactionKit
        {
            public Material shirt, trousers, skin, leather, armor, gear;
            public bool swat, crook;
        }

        public static FactionKit KitFor(SwingOpponent o)
        {
            // These are exact string matches. Any faction other than "crook" is dressed as a cop,
            // and role only matters for the "swat" value.
            var crook = o.faction == "crook";
            var swat = o.role == "swat";
            return new FactionKit
            {
                crook = crook,
                swat = swat,
                skin = crook ? SkinMat(o.skinIdx) : CopSkin,
                shirt = crook ? TeeMat(o.teeIdx) : (swat ? SwatUniform : CopShirt),
                trousers = crook ? CrookJeans : (swat ? SwatUniform : CopTrouser),
                leather = CopLeather,
                armor = SwatArmor,
                gear = SwatGear
            };
        }

        public Transform root;

        /// <summary>
        /// These arrays hold exactly the nine segments and ten joints that Build adds. Their sizes
        /// must match the AddPart and AddJoint calls, and Render and Dress loop over the full
        /// length, so every slot must be filled.
        /// </summary>
        readonly int[] _partA = new int[9];
        readonly int[] _partB = new int[9];
        readonly Segment[] _parts = new Segment[9];
        readonly Transform[] _joints = new Transform[10];
        readonly int[] _jointNode = new int[10];
        Transform _shoeL, _shoeR;
        // Trunk: one body-tone spheroid each for the chest, mid spine and pelvis.
        Transform _chestBlob, _midBlob, _pelvisBlob;
        Transform _head;

        // SWAT gear, each piece a handful of primitive children under its own parent.
        Transform _vestT, _helmetT, _beltT, _padLT, _padRT;

        /// <summary>One bone: a cylinder with a sphere cap at each end.</summary>
        sealed class Segment
        {
            public Transform holder;
            Transform _mid, _capA, _capB;
            float _radius;

            public static Segment Create(Transform parent, string name, float radiusSrc, float boneLenSrc, Material mat)
            {
                var seg = new Segment();
                var r = radiusSrc / U;
                // The cylinder length is the bone minus both caps, with a floor of 0.2 source
                // units. For example, a 6-unit upper arm with radius 0.62 gives r ≈ 0.0917, and
                // the cylinder is 0.888 - 0.183 ≈ 0.704 world units long.
                var mid = Mathf.Max(0.2f / U, boneLenSrc / U - 2f * r);
                seg._radius = r;

                seg.holder = new GameObject(name).transform;
                seg.holder.SetParent(parent, false);
                var m = Part(seg.holder, "Mid", PrimitiveType.Cylinder, mat);
                // A cylinder is 2 deep and 2 wide before scaling: 2r wide, `mid` long.
                m.localScale = new Vector3(r * 2f, mid * 0.5f, r * 2f);
                seg._mid = m;
                seg._capA = MakeCap(seg.holder, "CapTop", r, mat, 1f, mid);
                seg._capB = MakeCap(seg.holder, "CapBottom", r, mat, -1f, mid);
                return seg;
            }

            /// A sphere cap at one end of the cylinder, with the cylinder's diameter.
            static Transform MakeCap(Transform parent, string name, float r, Material mat, float sign, float mid)
            {
                var cap = Part(parent, name, PrimitiveType.Sphere, mat);
                // Each cap's centre sits at the cylinder's end, so half of each sphere sticks out
                // past the bone length.
                cap.localPosition = new Vector3(0f, sign * mid * 0.5f, 0f);
                cap.localScale = Vector3.one * (r * 2f);
                return cap;
            }

            public void SetMaterial(Material m)
            {
                SetOne(_mid, m); SetOne(_capA, m); SetOne(_capB, m);
            }

            static void SetOne(Transform t, Material m)
            {
                if (!t) return; var r = t.GetComponent<Renderer>(); if (r) r.sharedMaterial = m;
            }

            /// Stretches the segment between two points: the holder sits at the
            /// midpoint aimed along the bone, the cylinder takes the length
            /// between the caps and the caps move to its ends.
            public void Span(Vector3 a, Vector3 b)
            {
                var d = b - a;
                var len = d.magnitude;
                holder.position = a + d * 0.5f;
                // For a zero-length bone the holder keeps its previous rotation, because there is
                // no direction to aim along.
                if (len > 1e-5f) holder.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
                // When the bone is shorter than two radii, the cylinder shrinks to 1e-3 rather
                // than zero or negative. The caps then overlap around the midpoint.
                var mid = Mathf.Max(1e-3f, len - 2f * _radius);
                var ls = _mid.localScale;
                _mid.localScale = new Vector3(ls.x, mid * 0.5f, ls.z);
                _capA.localPosition = new Vector3(0f, mid * 0.5f, 0f);
                _capB.localPosition = new Vector3(0f, -mid * 0.5f, 0f);
            }
        }

        /// <summary>Source units per world unit.</summary>
        const float U = 6.76f;

        static Material _body, _limb, _headMat, _shoe, _vest, _gear, _pad;

        public void Build(SwingOpponent o, Transform parent)
        {
            root = new GameObject("Opponent").transform;
            root.SetParent(parent, false);

            // seg counts up with each AddPart. The order only sets the slot, but the start joint
            // stored in _partA is what Dress uses to choose each bone's clothing.
            var seg = 0;
            AddPart(ref seg, o, SwingOpponent.J.ShL, SwingOpponent.J.ElL, 0.62f); // upper arm
            AddPart(ref seg, o, SwingOpponent.J.ElL, SwingOpponent.J.HaL, 0.52f); // forearm
            AddPart(ref seg, o, SwingOpponent.J.ShR, SwingOpponent.J.ElR, 0.62f);
            AddPart(ref seg, o, SwingOpponent.J.ElR, SwingOpponent.J.HaR, 0.52f);
            AddPart(ref seg, o, SwingOpponent.J.HipL, SwingOpponent.J.KnL, 0.72f); // thigh
            AddPart(ref seg, o, SwingOpponent.J.KnL, SwingOpponent.J.FtL, 0.60f); // shin
            AddPart(ref seg, o, SwingOpponent.J.HipR, SwingOpponent.J.KnR, 0.72f);
            AddPart(ref seg, o, SwingOpponent.J.KnR, SwingOpponent.J.FtR, 0.60f);
            AddPart(ref seg, o, SwingOpponent.J.Neck, SwingOpponent.J.Head, 0.50f); // neck
            // The joint indices here are fixed slots 0 to 9 and must each be used once, or a slot
            // stays null and Render fails.
            AddJoint(0, SwingOpponent.J.ShL, 0.82f);
            AddJoint(1, SwingOpponent.J.ShR, 0.82f);
            AddJoint(2, SwingOpponent.J.ElL, 0.55f);
            AddJoint(3, SwingOpponent.J.ElR, 0.55f);
            AddJoint(4, SwingOpponent.J.HaL, 0.58f);
            AddJoint(5, SwingOpponent.J.HaR, 0.58f);
            AddJoint(6, SwingOpponent.J.HipL, 0.78f);
            AddJoint(7, SwingOpponent.J.HipR, 0.78f);
            AddJoint(8, SwingOpponent.J.KnL, 0.66f);
            AddJoint(9, SwingOpponent.J.KnR, 0.66f);

            _shoeL = MakeShoe("ShoeL");
            _shoeR = MakeShoe("ShoeR");

            _chestBlob = Blob("ChestBlob", 2.18f, 1.92f, 1.08f);
            _midBlob = Blob("MidBlob", 1.68f, 1.38f, 0.96f);
            _pelvisBlob = Blob("PelvisBlob", 1.5f, 1.32f, 0.96f);
            _head = Sphere(root, "Head", 1.05f, HeadMat);
            // The head sphere is stretched after sizing, so it ends up 0.92 wide, 1.08 tall and
            // 0.98 deep relative to a 1.05 radius.
            _head.localScale = Vector3.Scale(_head.localScale, new Vector3(0.92f, 1.08f, 0.98f));

            // SWAT gear: vest + helmet + belt + knee pads, one root per piece so
            // Dress and Render each get exactly one transform to work on.
            _vestT = MakeVest();
            _helmetT = MakeHelmet();
            _beltT = MakeBelt();
            _padLT = MakePad("PadL");
            _padRT = MakePad("PadR");
        }

        void AddPart(ref int i, SwingOpponent o, SwingOpponent.J a, SwingOpponent.J b, float radius)
        {
            // The length measured here only fixes the initial cylinder size. Render stretches each
            // segment to the live pose every frame.
            var len = Vector3.Distance(o.N[(int)a].pos, o.N[(int)b].pos);
            _parts[i] = Segment.Create(root, a + "_" + b, radius, len, LimbMat);
            _partA[i] = (int)a; _partB[i] = (int)b; i++;
        }

        void AddJoint(int i, SwingOpponent.J n, float radius)
        {
            _joints[i] = Sphere(root, "Joint_" + n, radius, LimbMat);
            _jointNode[i] = (int)n;
        }

        /// <summary>One stock primitive with the given material.</summary>
        static Transform Part(Transform parent, string name, PrimitiveType type, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Of(type);
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        static Transform Sphere(Transform parent, string name, float radiusSrc, Material mat)
        {
            var t = Part(parent, name, PrimitiveType.Sphere, mat);
            // The stock sphere has diameter 1, so the scale is 2r / U. For the head that is 2.1 /
            // 6.76 ≈ 0.311.
            t.localScale = Vector3.one * (radiusSrc * 2f / U);
            return t;
        }

        static Transform Box(Transform parent, string name, Vector3 sizeSrc, Vector3 posSrc, Material mat)
        {
            var t = Part(parent, name, PrimitiveType.Cube, mat);
            t.localPosition = posSrc / U;
            t.localScale = sizeSrc / U;
            return t;
        }

        // One trunk spheroid with the given half-extents in source units.
        Transform Blob(string name, float sx, float sy, float sz)
        {
            var t = Part(root, name, PrimitiveType.Sphere, BodyMat);
            // The arguments are half-extents, so they are doubled into a full diameter. The chest
            // becomes 4.36 × 3.84 × 2.16 source units.
            t.localScale = new Vector3(sx, sy, sz) * 2f / U;
            return t;
        }

        Transform MakeShoe(string name)
        {
            var shoe = new GameObject(name).transform;
            shoe.SetParent(root, false);
            Box(shoe, "Sole", new Vector3(1.34f, 0.4f, 2.24f), new Vector3(0f, -0.04f, 0.28f), ShoeMat);
            Box(shoe, "Upper", new Vector3(1.1f, 0.58f, 1.42f), new Vector3(0f, 0.28f, 0.02f), ShoeMat);
            Box(shoe, "Heel", new Vector3(1.02f, 0.54f, 0.66f), new Vector3(0f, 0.22f, -0.74f), ShoeMat);
            // A rounded toe at the front of the shoe.
            var toe = Part(shoe, "Toe", PrimitiveType.Sphere, ShoeMat);
            toe.localPosition = new Vector3(0f, 0.05f, 1.16f) / U;
            // The toe is a spheroid whose axes are 1.02, 0.48 and 1.18 times a 1.28 source-unit
            // base, centred 1.16 units ahead of the shoe origin.
            toe.localScale = new Vector3(1.02f, 0.48f, 1.18f) * (1.28f / U);
            return shoe;
        }

        // --- SWAT gear: vest, helmet, belt and knee pads, parented under root ---

        Transform MakeVest()
        {
            var v = new GameObject("Vest").transform;
            v.SetParent(root, false);
            Box(v, "Front", new Vector3(4.3f, 3.5f, 0.62f), new Vector3(0f, 0f, 1.02f), VestMat);
            Box(v, "Back", new Vector3(4.3f, 3.5f, 0.55f), new Vector3(0f, 0f, -1.02f), VestMat);
            for (var sx = -1; sx <= 1; sx += 2)
            {
                Box(v, "Strap" + sx, new Vector3(0.78f, 0.42f, 2.3f), new Vector3(sx * 1.5f, 1.72f, 0f), GearMat);
                Box(v, "Side" + sx, new Vector3(0.5f, 2.1f, 1.9f), new Vector3(sx * 2.06f, -0.5f, 0f), GearMat);
            }
            Box(v, "PouchL", new Vector3(0.86f, 1.06f, 0.4f), new Vector3(-0.9f, -1f, 1.44f), GearMat);
            Box(v, "PouchR", new Vector3(0.86f, 1.06f, 0.4f), new Vector3(0.9f, -1f, 1.44f), GearMat);
            return v;
        }

        Transform MakeBelt()
        {
            var b = new GameObject("Belt").transform;
            b.SetParent(root, false);
            Box(b, "Belt", new Vector3(3.3f, 0.72f, 2.2f), Vector3.zero, GearMat);
            for (var sx = -1; sx <= 1; sx += 2)
                Box(b, "Pouch" + sx, new Vector3(0.9f, 1.16f, 0.86f), new Vector3(sx * 1.5f, -0.72f, 0.2f), GearMat);
            return b;
        }

        // Helmet: a flattened sphere shell, a brim box at the front and a
        // mount box above it.
        Transform MakeHelmet()
        {
            var h = new GameObject("Helmet").transform;
            h.SetParent(root, false);
            var shell = Sphere(h, "Shell", 1.2f, GearMat);
            shell.localScale = Vector3.Scale(shell.localScale, new Vector3(1f, 0.86f, 1.06f));
            shell.localPosition = new Vector3(0f, 0.3f / U, 0f);
            Box(h, "Brim", new Vector3(2.16f, 0.26f, 0.72f), new Vector3(0f, 0.1f, 0.92f), GearMat);
            Box(h, "Mount", new Vector3(0.5f, 0.44f, 0.46f), new Vector3(0f, 0.72f, 0.86f), GearMat);
            return h;
        }

        Transform MakePad(string name)
        {
            var p = new GameObject(name).transform;
            p.SetParent(root, false);
            Box(p, "Pad", new Vector3(1.28f, 1.24f, 0.78f), Vector3.zero, PadMat);
            return p;
        }

        public void Dress(SwingOpponent o)
        {
            var crook = o.faction == "crook";
            var swat = o.role == "swat";

            // Crooks: skin tone and tee by their own index, jeans. Cops: cop
            // skin, shirt and trousers. SWAT: uniform everywhere, armour chest.
            var skinCol = crook ? SkinMat(o.skinIdx) : CopSkin;
            Material tee = crook ? TeeMat(o.teeIdx) : (swat ? SwatUniform : CopShirt);
            var pants = crook ? CrookJeans : (swat ? SwatUniform : CopTrouser);
            var gear = SwatGear;
            SetMat(_chestBlob, swat ? SwatArmor : tee);
            SetMat(_midBlob, tee);
            SetMat(_pelvisBlob, pants);
            // A SWAT head takes the uniform material instead of skin.
            SetMat(_head, swat ? SwatUniform : skinCol);
            // Legs wear the trousers, upper arms the shirt, forearms and neck
            // show skin.
            for (var i = 0; i < _parts.Length; i++)
            {
                var a = (SwingOpponent.J)_partA[i];
                var hidden = a == SwingOpponent.J.HipL || a == SwingOpponent.J.HipR || a == SwingOpponent.J.KnL || a == SwingOpponent.J.KnR;
                var arm = a == SwingOpponent.J.ShL || a == SwingOpponent.J.ShR;
                var here = a == SwingOpponent.J.ElL || a == SwingOpponent.J.ElR || a == SwingOpponent.J.Neck;
                var mat = hidden ? pants : (swat ? SwatUniform : (arm ? tee : (here ? skinCol : tee)));
                _parts[i].SetMaterial(mat);
            }
            // Joint balls follow the same rule, except that elbows and hands fall into the skin
            // branch.
            for (var i = 0; i < _joints.Length; i++)
            {
                var n = (SwingOpponent.J)_jointNode[i];
                var hidden = n == SwingOpponent.J.HipL || n == SwingOpponent.J.HipR || n == SwingOpponent.J.KnL || n == SwingOpponent.J.KnR;
                var arm = n == SwingOpponent.J.ShL || n == SwingOpponent.J.ShR;
                SetMat(_joints[i], hidden ? pants : (swat ? SwatUniform : (arm ? tee : skinCol)));
            }

            // Every faction gets the same leather shoes.
            SetTree(_shoeL, CopLeather);
            SetTree(_shoeR, CopLeather);

            // Gear pieces are shown only for SWAT opponents.
            foreach (var g in new[] { _vestT, _helmetT, _beltT, _padLT, _padRT })
                if (g) g.gameObject.SetActive(swat);
            if (swat)
            {
                SetTree(_vestT, SwatArmor);
                SetTree(_helmetT, gear);
                SetTree(_beltT, gear);
                SetTree(_padLT, SwatArmor);
                SetTree(_padRT, SwatArmor);
            }
        }

        static void SetMat(Transform t, Material m)
        {
            if (!t) return;
            var r = t.GetComponent<Renderer>();
            if (r) r.sharedMaterial = m;
        }

        // Set every Renderer under a root (shoes and gear are multi-child trees).
        static void SetTree(Transform root, Material m)
        {
            if (!root) return;
            // The true argument includes inactive children, so hidden gear is still repainted.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = m;
        }

        /// <summary>Everything here is a child of root, so activating root alone
        /// shows or hides the whole figure.</summary>
        public void SetVisible(bool on) { if (root) root.gameObject.SetActive(on); }

        public void Render(SwingOpponent o)
        {
            var n = o.N;

            for (var i = 0; i < _parts.Length; i++) _parts[i].Span(n[_partA[i]].pos / U, n[_partB[i]].pos / U);
            // Joint balls only move and are never rotated, since they are spheres.
            for (var i = 0; i < _joints.Length; i++) _joints[i].position = n[_jointNode[i]].pos / U;

            var a = n[(int)SwingOpponent.J.Pelvis].pos;
            var b = n[(int)SwingOpponent.J.Chest].pos;
            var d = b - a;
            var dlen = d.magnitude;
            // A degenerate (hip dead on the spine) bone would put NaN in the
            // trunk direction.
            if (dlen < 1e-6f) dlen = 1f;
            var dir = d / dlen;
            var bodyRot = o.BodyQuaternion();
            var look = bodyRot * Vector3.forward;
            // The frame's forward comes from the body rotation and is handed to the opponent
            // before the shoes use the same vector.
            o.CacheFrameForward(look);

            _chestBlob.position = b / U;
            _chestBlob.rotation = bodyRot;
            // The mid spheroid sits 47% of the way from hip to spine and the belt sits 16% of the
            // way. For example, with the hip at y = 10 and the spine at y = 16, the mid spheroid
            // is at 12.82 and the belt at 10.96, in source units.
            _midBlob.position = (a + dir * (dlen * 0.47f)) / U;
            _midBlob.rotation = bodyRot;
            // The pelvis offset is a fixed 0.12 source units below the hip along the trunk and
            // does not scale with trunk length.
            _pelvisBlob.position = (a + dir * -0.12f) / U;
            _pelvisBlob.rotation = bodyRot;

            var headPos = n[(int)SwingOpponent.J.Head].pos / U;
            _head.position = headPos;
            _head.rotation = bodyRot;

            // Gear is posed every frame even when hidden, so it is already in place if Dress shows
            // it.
            _vestT.position = b / U;
            _vestT.rotation = bodyRot;
            _helmetT.position = headPos;
            _helmetT.rotation = bodyRot;
            _beltT.position = (a + dir * (dlen * 0.16f)) / U;
            _beltT.rotation = bodyRot;

            PlacePad(_padLT, n[(int)SwingOpponent.J.KnL], n[(int)SwingOpponent.J.FtL], bodyRot);
            PlacePad(_padRT, n[(int)SwingOpponent.J.KnR], n[(int)SwingOpponent.J.FtR], bodyRot);

            PlaceShoe(_shoeL, o, n[(int)SwingOpponent.J.KnL], n[(int)SwingOpponent.J.FtL], look);
            PlaceShoe(_shoeR, o, n[(int)SwingOpponent.J.KnR], n[(int)SwingOpponent.J.FtR], look);
        }

        // A knee pad sits on the knee with its long axis along the shin; a
        // shin too short to aim along falls back to the body rotation.
        static void PlacePad(Transform pad, SwingOpponent.Node knee, SwingOpponent.Node foot, Quaternion q)
        {
            pad.position = knee.pos / U;
            var shin = foot.pos - knee.pos;
            // 0.02 is a squared length in source units, so shins shorter than about 0.141 units
            // use the body rotation.
            if (shin.sqrMagnitude > 0.02f)
            {
                pad.rotation = Quaternion.FromToRotation(Vector3.up, shin.normalized);
                return;
            }
            pad.rotation = q;
        }

        static void PlaceShoe(Transform shoe, SwingOpponent o, SwingOpponent.Node knee, SwingOpponent.Node foot, Vector3 frameFwd)
        {
            // Up the shin, not world up.
            var up = knee.pos - foot.pos;
            // This uses the same 0.02 squared-length threshold as the pad. A collapsed shin points
            // the shoe straight up.
            if (up.sqrMagnitude < 0.02f) up = Vector3.up; else up.Normalize();
            // Project the frame's forward onto the plane perpendicular to the shin.
            var fwd = frameFwd - up * Vector3.Dot(up, frameFwd);
            // When the frame forward lies along the shin, the opponent's own forward flattened
            // onto the ground is used instead.
            if (fwd.sqrMagnitude < 0.02f) fwd = new Vector3(o.forward.x, 0f, o.forward.z);
            fwd.Normalize();
            // The two cross products rebuild a forward that is exactly perpendicular to the shin.
            // The variable right ends up holding that forward, which is then copied into fwd.
            var right = Vector3.Cross(up, fwd);
            right = Vector3.Cross(right.normalized, up);
            fwd = right.normalized;
            // The shoe origin is pushed 0.46 source units ahead of the foot and 0.34 down the
            // shin, so the sole lands under the ankle rather than centred on it.
            shoe.position = (foot.pos + fwd * 0.46f + up * -0.34f) / U;
            shoe.rotation = Quaternion.LookRotation(fwd, up);
        }
    }
}
