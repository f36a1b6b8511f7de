using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A gun built of boxes: rifle, shotgun, sniper rifle, pistol or dart pistol, with its grips,
    /// muzzle and torch as points in its own model units (U to the metre), a muzzle flash, an
    /// optional torch, and the ways it is held: between the wrists, aimed at a point, tucked back
    /// out of a wall. The opponents' rifle is also folded into single meshes for the army's men.
    /// </summary>
    public sealed class SwingGunProp
    {
        private const float U = 6.76f;
        /// <summary>The folded rifle is drawn this many times its own size on the army's men.</summary>
        private const float Drawn = 1.4f;

        private struct Part
        {
            public Vector3 c, s;
            public Part(float cx, float cy, float cz, float sx, float sy, float sz) { c = new Vector3(cx, cy, cz); s = new Vector3(sx, sy, sz); }
        }

        private sealed class Kind
        {
            public SwingGunner.Weapon w;
            public Part[] parts;
            public Vector3 rear, fore, muzzle, torch;
        }

        private static readonly Kind RifleKind = new Kind
        {
            w = SwingGunner.Weapon.Rifle,
            // Receiver, barrel, stock and magazine.
            parts = new[] { new Part(0f, 0f, 0.2f, 0.5f, 0.7f, 2.4f), new Part(0f, 0.06f, 2.3f, 0.34f, 0.34f, 2f), new Part(0f, -0.05f, -1.45f, 0.4f, 0.55f, 1.1f), new Part(0f, -0.68f, 0.55f, 0.3f, 0.95f, 0.5f) },
            rear = new Vector3(0f, -0.62f, -0.4f), fore = new Vector3(0f, 0.08f, 1.95f), muzzle = new Vector3(0f, 0.08f, 3.2f), torch = new Vector3(0.27f, 0.05f, 3.03f),
        };
        private static readonly Kind ShotgunKind = new Kind
        {
            w = SwingGunner.Weapon.Shotgun,
            parts = new[] { new Part(0f, 0f, 0f, 0.45f, 0.6f, 1.8f), new Part(0f, 0.1f, 2f, 0.3f, 0.3f, 2.6f), new Part(0f, -0.15f, 1.7f, 0.38f, 0.3f, 0.9f), new Part(0f, -0.1f, -1.05f, 0.4f, 0.55f, 0.95f) },
            rear = new Vector3(0f, -0.55f, -0.3f), fore = new Vector3(0f, -0.2f, 1.7f), muzzle = new Vector3(0f, 0.1f, 3.3f), torch = new Vector3(0.24f, 0.05f, 2.9f),
        };
        private static readonly Kind SniperKind = new Kind
        {
            w = SwingGunner.Weapon.Sniper,
            parts = new[] { new Part(0f, 0f, 0f, 0.5f, 0.65f, 2.6f), new Part(0f, 0.06f, 3.3f, 0.28f, 0.28f, 4f), new Part(0f, -0.1f, -1.7f, 0.42f, 0.6f, 1.2f), new Part(0f, 0.62f, 0.2f, 0.3f, 0.3f, 1.8f), new Part(0f, -0.6f, 0.4f, 0.28f, 0.6f, 0.45f) },
            rear = new Vector3(0f, -0.6f, -0.5f), fore = new Vector3(0f, -0.05f, 1.8f), muzzle = new Vector3(0f, 0.06f, 5.3f), torch = new Vector3(0.24f, 0.05f, 3.6f),
        };
        private static readonly Kind PistolKind = new Kind
        {
            w = SwingGunner.Weapon.Pistol,
            // Slide, frame and grip.
            parts = new[] { new Part(0f, 0.25f, 0.3f, 0.32f, 0.35f, 1.5f), new Part(0f, 0.05f, 0.2f, 0.3f, 0.2f, 1.2f), new Part(0f, -0.45f, -0.3f, 0.3f, 0.9f, 0.45f) },
            rear = new Vector3(0f, -0.35f, -0.3f), fore = new Vector3(0f, -0.45f, -0.25f), muzzle = new Vector3(0f, 0.25f, 1.05f), torch = new Vector3(0f, -0.12f, 0.75f),
        };
        private static readonly Kind DartKind = new Kind
        {
            w = SwingGunner.Weapon.Dart,
            parts = new[] { new Part(0f, 0.25f, 0.5f, 0.3f, 0.3f, 1.9f), new Part(0f, 0.05f, 0.2f, 0.3f, 0.2f, 1.2f), new Part(0f, -0.45f, -0.3f, 0.3f, 0.9f, 0.45f), new Part(0f, 0.48f, 0.1f, 0.18f, 0.2f, 0.6f) },
            rear = new Vector3(0f, -0.35f, -0.3f), fore = new Vector3(0f, -0.45f, -0.25f), muzzle = new Vector3(0f, 0.25f, 1.45f), torch = new Vector3(0f, -0.12f, 0.9f),
        };

        /// <summary>How the guns are built: 1 plain boxes (as they were), 2 shaped and painted (SwingGunPaint). Guns built after a change take it.</summary>
        public static int Look = 2;
        private static Material _mat, _beamMat, _flashMat, _dartMat;
        private static Mesh _foldedPlain, _foldedTorch, _beam;

        public Transform root;
        /// <summary>Seconds of muzzle flash left; the shooter sets it, StepFlash spends it.</summary>
        public float flashT;

        private readonly Kind _k;
        private readonly GameObject _flash;
        private Light _torch;
        private float _tuck;

        private SwingGunProp(Kind k, Transform parent, bool isolated)
        {
            _k = k;
            var go = new GameObject("SwingGun " + k.w);
            root = go.transform;
            if (parent != null) root.SetParent(parent, false);
            if (Look >= 2) Painted(isolated);
            else
            {
                Material m = k.w == SwingGunner.Weapon.Dart ? DartMaterial() : Finish();
                if (isolated) m = new Material(m);
                foreach (Part p in k.parts) Box(root, p.c, p.s, m, "part");
            }
            _flash = Box(root, k.muzzle + Vector3.forward * 0.2f, new Vector3(0.45f, 0.45f, 0.6f), FlashMaterial(), "flash");
            _flash.SetActive(false);
        }

        /// <summary>The gun's boxes bevelled and painted as one mesh: metal, with the stock or grip in furniture.</summary>
        private void Painted(bool isolated)
        {
            var pieces = new List<SwingGunPaint.Piece>(_k.parts.Length);
            for (int i = 0; i < _k.parts.Length; i++)
            {
                Part p = _k.parts[i];
                SwingGunPaint.Stuff stuff = i == 2 ? SwingGunPaint.Stuff.Furniture
                    : _k.w == SwingGunner.Weapon.Dart && i == 0 ? SwingGunPaint.Stuff.Bright : SwingGunPaint.Stuff.Steel;
                pieces.Add(new SwingGunPaint.Piece { mesh = SwingGunPaint.BoxMesh(p.s.x, p.s.y, p.s.z), at = Matrix4x4.Translate(p.c), stuff = stuff });
            }
            Mesh mesh = SwingGunPaint.Merged("SwingGunProp " + _k.w, pieces, out Material[] mats);
            if (isolated)
            {
                mats = (Material[])mats.Clone();
                for (int i = 0; i < mats.Length; i++) mats[i] = new Material(mats[i]);
            }
            var go = new GameObject("painted");
            go.transform.SetParent(root, false);
            go.transform.localScale = Vector3.one / U;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        public static SwingGunProp Rifle(Transform parent) { Fold(); return new SwingGunProp(RifleKind, parent, false); }
        public static SwingGunProp Shotgun(Transform parent) => new SwingGunProp(ShotgunKind, parent, false);
        public static SwingGunProp Sniper(Transform parent) => new SwingGunProp(SniperKind, parent, false);
        public static SwingGunProp Pistol(Transform parent) => new SwingGunProp(PistolKind, parent, false);
        /// <summary>The dart pistol; an isolated one has its own materials, so tinting it touches no other gun.</summary>
        public static SwingGunProp DartPistol(Transform parent, bool isolated) => new SwingGunProp(DartKind, parent, isolated);

        /// <summary>A tranquilliser dart along +z: a barrel and a tail fin, under a holder if one is given.</summary>
        public static Transform DartRound(Transform holder = null)
        {
            var go = new GameObject("SwingDart");
            Transform t = go.transform;
            if (holder != null) t.SetParent(holder, false);
            // 8 cm long, in model units.
            Box(t, Vector3.zero, new Vector3(0.08f, 0.08f, 0.54f), DartMaterial(), "barrel");
            Box(t, new Vector3(0f, 0f, -0.3f), new Vector3(0.2f, 0.2f, 0.1f), Finish(), "tail");
            return t;
        }

        public Vector3 MuzzleLocal => _k.muzzle;
        public Vector3 RearGripLocal => _k.rear;
        public Vector3 ForeGripLocal => _k.fore;
        /// <summary>The muzzle in the world, in U-scaled units.</summary>
        public Vector3 MuzzleWorld => root.TransformPoint(_k.muzzle / U) * U;
        public Vector3 RearGripWorld => root.TransformPoint(_k.rear / U);
        public Vector3 ForeGripWorld => root.TransformPoint(_k.fore / U);
        public bool IsRifle => _k.w == SwingGunner.Weapon.Rifle || _k.w == SwingGunner.Weapon.Shotgun || _k.w == SwingGunner.Weapon.Sniper;
        /// <summary>How far apart the hands hold it, in model units (0 for a one-hand gun).</summary>
        public float GripApart => IsRifle ? (_k.fore - _k.rear).magnitude : 0f;
        /// <summary>How far it is pulled back out of a wall, 0 to 1 of its length.</summary>
        public float Tucked => Mathf.Clamp01(_tuck / Mathf.Max(0.01f, Length));
        public bool HasLight => _torch != null;
        public Vector3 LightWorld => root.TransformPoint(_k.torch / U);
        public Vector3 LightForward => root.forward;

        /// <summary>A point in model units as an offset in metres along the gun's own axes.</summary>
        public Vector3 Metres(Vector3 local) => Vector3.Scale(local / U, root.lossyScale);

        public void SetVisible(bool on) { if (root != null) root.gameObject.SetActive(on); }

        /// <summary>Show the muzzle flash while flashT lasts.</summary>
        public void StepFlash(float dt)
        {
            flashT = Mathf.Max(0f, flashT - dt);
            if (_flash != null && _flash.activeSelf != flashT > 0f) _flash.SetActive(flashT > 0f);
        }

        /// <summary>Turn the gun about its rear grip so the muzzle points at a world point, by an amount 0 to 1.</summary>
        public void AimAt(Vector3 at, float amount)
        {
            if (root == null || amount <= 0f) return;
            Vector3 grip = RearGripWorld;
            Vector3 now = MuzzleWorld / U - grip, want = at - grip;
            if (now.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) return;
            root.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(now, want), Mathf.Clamp01(amount)) * root.rotation;
            root.position += grip - RearGripWorld;
        }

        /// <summary>Hold it in the rig's hands: the rear grip in the right wrist, a long gun's barrel towards the left.</summary>
        public void FitToWrists(SwingProceduralRig rig)
        {
            if (root == null || rig == null || rig.BoneWristR == null) return;
            Vector3 r = rig.BoneWristR.position;
            Vector3 dir = IsRifle && rig.BoneWristL != null ? rig.BoneWristL.position - r
                : rig.BoneElbowR != null ? r - rig.BoneElbowR.position : root.forward;
            Vector3 barrel = root.TransformDirection(IsRifle ? _k.fore - _k.rear : Vector3.forward);
            if (dir.sqrMagnitude > 1e-8f && barrel.sqrMagnitude > 1e-8f)
                root.rotation = Quaternion.FromToRotation(barrel, dir) * root.rotation;
            root.position += r - RearGripWorld;
        }

        /// <summary>Hold it between two wrists: the rear grip in the right, a long gun's barrel towards the left.</summary>
        public void PlaceOnPlayer(Transform wristR, Transform wristL)
        {
            if (root == null || wristR == null) return;
            Vector3 r = wristR.position;
            Vector3 dir = IsRifle && wristL != null ? wristL.position - r : wristR.forward;
            Vector3 barrel = root.TransformDirection(IsRifle ? _k.fore - _k.rear : Vector3.forward);
            if (dir.sqrMagnitude > 1e-8f && barrel.sqrMagnitude > 1e-8f)
                root.rotation = Quaternion.FromToRotation(barrel, dir) * root.rotation;
            root.position += r - RearGripWorld;
        }

        /// <summary>Pull the gun back along itself when its barrel is in a wall, easing over a moment.</summary>
        public void KeepOutOfWalls(LayerMask mask, float dt)
        {
            if (root == null) return;
            Vector3 grip = RearGripWorld, tip = MuzzleWorld / U;
            Vector3 d = tip - grip;
            float len = d.magnitude, want = 0f;
            if (len > 1e-4f && Physics.Raycast(grip, d / len, out RaycastHit hit, len, mask, QueryTriggerInteraction.Ignore))
                want = len - hit.distance;
            _tuck = Mathf.MoveTowards(_tuck, want, dt * 2f);
            root.position -= root.forward * _tuck;
        }

        /// <summary>Fit a torch and its lamp under the barrel, off until SetLight.</summary>
        public void MountLight()
        {
            if (_torch != null || root == null) return;
            Box(root, _k.torch, new Vector3(0.22f, 0.22f, 0.45f), Finish(), "torch");
            var go = new GameObject("torch lamp");
            go.transform.SetParent(root, false);
            go.transform.localPosition = _k.torch / U;
            _torch = go.AddComponent<Light>();
            _torch.type = LightType.Spot;
            _torch.color = new Color(0.95f, 0.9f, 0.8f);
            _torch.enabled = false;
            // The beam's cone, when the folded beam mesh is built (it sits in the rifle's space).
            if (_beam == null) return;
            var cone = new GameObject("torch cone", typeof(MeshFilter), typeof(MeshRenderer));
            cone.transform.SetParent(root, false);
            cone.transform.localPosition = (_k.torch - RifleKind.torch) / U;
            cone.GetComponent<MeshFilter>().sharedMesh = _beam;
            LightCone = cone.GetComponent<MeshRenderer>();
            LightCone.sharedMaterial = TorchBeamMaterial;
            LightCone.enabled = false;
        }

        /// <summary>The torch's beam cone, shown while the torch is on (null without one).</summary>
        public Renderer LightCone { get; private set; }

        /// <summary>The torch on or off, lit as the gun light's settings say.</summary>
        public void SetLight(bool on)
        {
            if (_torch == null) return;
            _torch.spotAngle = SwingGunLight.Cone;
            _torch.range = SwingGunLight.Reach;
            _torch.intensity = SwingGunLight.Brightness;
            _torch.shadows = SwingGunLight.Shadows ? LightShadows.Soft : LightShadows.None;
            _torch.enabled = on;
            if (LightCone != null) LightCone.enabled = on;
        }

        private float Length => (_k.muzzle - _k.rear).magnitude / U;

        // ---- the opponents' rifle, folded for the army's men ----

        /// <summary>The torch's beam starts here in the folded rifle's space.</summary>
        public static Vector3 TorchBeamLocal => RifleKind.torch / U;
        public static Mesh FoldedPlain => _foldedPlain;
        public static Mesh FoldedTorch => _foldedTorch;
        public static Mesh TorchBeamMesh => _beam;
        public static Material FoldedMaterial => _foldedPlain != null ? Finish() : null;
        public static Material TorchBeamMaterial
        {
            get
            {
                if (_beamMat == null) _beamMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.92f, 0.75f, 0.12f) };
                return _beamMat;
            }
        }

        /// <summary>Where the folded rifle goes for a pair of wrists: its rear grip in the right, its barrel towards the left.</summary>
        public static void RifleFit(Vector3 wristR, Vector3 wristL, out Quaternion rot, out Vector3 pos)
        {
            Vector3 barrel = RifleKind.fore - RifleKind.rear;
            Vector3 span = wristL - wristR;
            rot = span.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(barrel.normalized, span.normalized) : Quaternion.identity;
            pos = wristR - rot * (RifleKind.rear / U * Drawn);
        }

        /// <summary>The rifle's boxes as one mesh, plain and with the torch, and the torch's cone.</summary>
        private static void Fold()
        {
            if (_foldedPlain != null) return;
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (Part p in RifleKind.parts) AddBox(v, t, p.c / U, p.s / U);
            _foldedPlain = Made("SwingGunProp folded rifle", v, t);
            AddBox(v, t, RifleKind.torch / U, new Vector3(0.22f, 0.22f, 0.45f) / U);
            _foldedTorch = Made("SwingGunProp folded rifle with torch", v, t);
            // The cone: 12 sides, 6 m long, 1.2 m across at its end.
            const int Sides = 12;
            var cv = new List<Vector3> { Vector3.zero }; var uv = new List<Vector2> { new Vector2(0.5f, 0f) }; var ct = new List<int>();
            for (int i = 0; i <= Sides; i++)
            {
                float a = i * Mathf.PI * 2f / Sides;
                cv.Add(new Vector3(Mathf.Cos(a) * 0.6f, Mathf.Sin(a) * 0.6f, 6f));
                uv.Add(new Vector2(i / (float)Sides, 1f));
                if (i > 0) { ct.Add(0); ct.Add(i); ct.Add(i + 1); }
            }
            _beam = Made("SwingGunProp torch beam", cv, ct);
            _beam.SetUVs(0, uv);
        }

        private static Mesh Made(string name, List<Vector3> v, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static void AddBox(List<Vector3> v, List<int> t, Vector3 c, Vector3 s)
        {
            int b = v.Count;
            Vector3 h = s * 0.5f;
            for (int k = 0; k < 8; k++)
                v.Add(c + new Vector3((k & 1) == 0 ? -h.x : h.x, (k & 2) == 0 ? -h.y : h.y, (k & 4) == 0 ? -h.z : h.z));
            int[] q = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int f = 0; f < 6; f++)
            {
                int a = b + q[f * 4], c1 = b + q[f * 4 + 1], c2 = b + q[f * 4 + 2], d = b + q[f * 4 + 3];
                t.Add(a); t.Add(c1); t.Add(c2); t.Add(a); t.Add(c2); t.Add(d);
            }
        }

        private static GameObject Box(Transform parent, Vector3 c, Vector3 s, Material m, string name)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = c / U;
            go.transform.localScale = s / U;
            return go;
        }

        private static Material Finish()
        {
            if (_mat == null) _mat = new Material(Shader.Find("Standard")) { color = new Color(0.07f, 0.075f, 0.08f) };
            return _mat;
        }

        private static Material DartMaterial()
        {
            if (_dartMat == null) _dartMat = new Material(Shader.Find("Standard")) { color = new Color(0.95f, 0.45f, 0.1f) };
            return _dartMat;
        }

        private static Material FlashMaterial()
        {
            if (_flashMat == null) _flashMat = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0.8f, 0.4f) };
            return _flashMat;
        }
    }
}
