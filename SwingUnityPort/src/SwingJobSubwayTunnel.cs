using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    // THE SUBWAY HIJACK: the tunnel going by. The train stays where it is; lengths of the bore drift past it instead,
    // and the beams across the bore can catch the rider if he's up too high when one goes over him.
    internal sealed class SwingJobSubwayTunnel
    {
        private const float U = 6.76f;
        private const int Lengths = 15;
        private const float Len = 90f;
        public const float RoofTop = 29.04f;
        public const float CeilOver = 17.6f;
        public const float BeamOver = 8.8f;
        public const float LedgeIn = 16.6f;
        public const float LedgeTop = -0.4f;
        private readonly int _station;
        private Transform _root;
        private Transform _set;
        private float _rear, _front, _wallIn, _ceilY, _beamY;
        private float _rearHome;                       // where the rear of the dark is when he starts the trip
        private float _mouth;
        private Mesh _beamTrim, _beamLamps, _gantryTrim, _gantryLamps, _ductTrim, _ductLamps;

        private sealed class Beam
        {
            public int kind;                           // 0 girder · 1 gantry · 2 duct
            public Transform t;
            public float z, zWas, half;    // along the bore: where it is, and where it was last frame (what he clears)
            public bool hitHim;
            public bool heard;
        }
        private readonly System.Collections.Generic.List<Beam> _beams = new System.Collections.Generic.List<Beam>(3);
        private static readonly int[] BeamAt = { 1, 6, 11 };              // which lengths carry the true girders
        private static readonly int[] BeamKind = { 0, 1, 2 };             // the girder · the gantry · the duct
        private static readonly float[] BeamHalf = { 1.6f, 1.6f, 4.9f };
        private readonly System.Collections.Generic.List<Transform> _lengths = new System.Collections.Generic.List<Transform>(Lengths);
        private readonly float[] _z = new float[Lengths];
        private readonly System.Collections.Generic.List<(Component c, bool on)> _putBy
            = new System.Collections.Generic.List<(Component, bool)>(8);
        private readonly System.Collections.Generic.List<Transform> _dark = new System.Collections.Generic.List<Transform>(2);
        private Mesh[] _trim = new Mesh[3];
        private Mesh[] _lamps = new Mesh[3];
        private int _sign = 1;
        public SwingJobSubwayTunnel(int station) { _station = station; }
        public bool Built => _root != null;

        private static SwingStationSpec.Train T => SwingSubway.Spec.train;

        // A point in the bore in metres, placed in the station's frame.
        private Vector3 S(float x, float y, float z) { return SwingSubwayTrain.StationPoint(_station, x, y, z); }
        // How far along the bore (the way he's going) a world point is, in the game's own units.
        private float Along(Vector3 world) { return (world - S(0f, 0f, 0f)).z * U; }

        public void Build(Transform under)
        {
            // Building twice is a no-op. If the spec is missing, nothing is made and Built stays
            // false.
            if (_root != null) return;
            SwingStationSpec st = SwingSubway.Spec;
            if (st == null || st.train == null || st.hull == null) return;

            SwingStationSpec.Train t = st.train; SwingStationSpec.Hull h = st.hull;
            // Every along-the-bore quantity below is multiplied by _sign, so the same code serves
            // both directions.
            _sign = SwingSubwayTrain.HeldSign >= 0 ? 1 : -1;      // the way he's going
            float frontier = Along(SwingSubwayTrain.HeldPoint(_station, -1, 0, 0, 0));
            float bore = _sign * (h.depth * 0.5f + 960f);         // the bore's front end, out his way
            _rear = frontier - _sign * (t.halfLength + 170f);     // its back end
            _rearHome = _rear;
            _mouth = _sign * h.depth * 0.5f;                      // where the platform hall ends, along
            _front = bore - _sign * 6f;
            _wallIn = t.trackHalf + 10f;
            _ceilY = 46.64f; _beamY = 37.84f;
            _root = new GameObject("The tunnel going by (the subway hijack)").transform;
            _root.SetParent(under, false); _root.position = S(0, 0, 0); _root.rotation = Quaternion.identity;

            PutBy(h);
            Ceiling(t, _sign * h.depth * 0.5f, bore);    // ... and one overhead, from the mouth to the far end

            Dark(t);
            Meshes();

            _set = new GameObject("Lengths").transform;
            _set.SetParent(_root, false); _set.localPosition = Vector3.zero;
            _lengths.Clear(); _beams.Clear();
            Material mat = SwingSubwayTrain.TrimMaterial;
            Material lampMat = SwingSubwayTrain.LampMaterial;
            for (int i = 0; i < Lengths; i++)
            {
                Transform g = new GameObject("Length " + i).transform; g.SetParent(_set, false);
                // Picks one of the three tube variants: 0 and 1 alternate, and lengths 3, 8 and 13
                // use variant 2.
                int v = (i % 5 == 3) ? 2 : (i & 1);
                Draw(g, "Bore", _trim[v], mat);
                Draw(g, "Lamps", _lamps[v], lampMat);
                // b indexes BeamKind and BeamHalf together. Only lengths 1, 6 and 11 carry a beam,
                // in that order.
                int b = System.Array.IndexOf(BeamAt, i);
                if (b >= 0)
                {
                    Transform beam = new GameObject("Beam").transform; beam.SetParent(g, false);
                    int kind = BeamKind[b];
                    Draw(beam, "Beam", kind == 1 ? _gantryTrim : kind == 0 ? _beamTrim : _ductTrim, mat);
                    Draw(beam, "Lamps", kind == 1 ? _gantryLamps : kind == 0 ? _beamLamps : _ductLamps, lampMat);
                    _beams.Add(new Beam { kind = kind, t = beam, half = BeamHalf[b] });
                }
                _lengths.Add(g);
                // Lengths are laid 90 apart starting half a length behind _rear. Length 0 starts
                // at _rear - 45, which is inside Place's window, so Place(true) only positions
                // them.
                _z[i] = _rear - _sign * Len * 0.5f + _sign * (i * Len);
            }
            Place(true);
            SwingReplay.Keep(_root);
            Debug.Log($"[SWING] job · the subway hijack: the tunnel goes by, {Lengths} lengths of {Len / U:0.0} m, {_beams.Count} beams, the dark {(_front - frontier) * _sign / U:0} m ahead of the train's middle and {(frontier - _rear) * _sign / U:0} m behind");
        }

        // What was put by is put back, and the bore goes.
        public void Strike()
        {
            // Each component gets back the enabled state it had when put by, not simply true.
            // Components already destroyed are skipped.
            foreach ((Component c, bool on) in _putBy)
            {
                if (c == null) continue;
                if (c is Renderer rr) rr.enabled = on;
                else if (c is Collider cc) cc.enabled = on;
            }
            _putBy.Clear();
            // It is hidden at once, because Destroy only takes effect at the end of the frame. It
            // is handed to the replay first while it still exists.
            if (_root != null) { SwingReplay.Ghost(_root.gameObject); _root.gameObject.SetActive(false); Object.Destroy(_root.gameObject); }
            _root = null; _set = null; _lengths.Clear(); _beams.Clear(); _dark.Clear();
        }

        // The hall's own bore trim is switched off, and its tunnel ceiling past the mouth with its collider; each is kept to be put back.
        private void PutBy(SwingStationSpec.Hull h)
        {
            _putBy.Clear();
            Transform train = SwingSubwayTrain.TrainRoot(_station);
            Transform stationRoot = train != null ? train.parent : null;
            Transform hall = stationRoot != null ? stationRoot.Find("Hall") : null;
            if (hall == null) { Debug.LogWarning("[SWING] job · the subway hijack: no hall to raise the bore's ceiling in"); return; }
            float fz = Along(S(0f, 0f, 0f));
            foreach (Transform t in hall)
            {
                // The hall's bore trim and lamps are switched off wherever they are.
                bool bore = t.name == "BoreTrim" || t.name == "BoreLamps";
                bool ceiling = t.name == "TunnelCeil";
                if (!bore && !ceiling) continue;
                Renderer r = t.GetComponent<Renderer>();
                if (ceiling)
                {
                    if (r == null) continue;
                    // Ceiling pieces whose centres lie inside the hall depth stay on. Only those
                    // past the mouth go off with their colliders, since the raised ceiling
                    // replaces them.
                    if ((Along(r.bounds.center) - fz) * _sign < h.depth * 0.5f) continue;   // inside the hall: left as it is
                    Collider wc = t.GetComponent<Collider>();
                    if (wc != null) { _putBy.Add((wc, wc.enabled)); wc.enabled = false; }
                }
                if (r != null) { _putBy.Add((r, r.enabled)); r.enabled = false; }
            }
        }

        // The bore's own roof: a ceiling slab over the whole run, a wall over each side, and a step down at each end.
        private void Ceiling(SwingStationSpec.Train t, float mouth, float end)
        {
            SwingStationSurfaces.Surface grime = SwingStationSurfaces.Grime;
            if (grime == null || grime.mat == null) return;
            Transform g = new GameObject("The raised ceiling").transform; g.SetParent(_root, false);
            // Min and max are used because mouth and end are swapped when he goes the negative
            // way. Both ends reach 2 past them.
            float z0 = Mathf.Min(mouth, end) - 2f, z1 = Mathf.Max(mouth, end) + 2f;
            float len = z1 - z0, mid = (z0 + z1) * 0.5f;
            float wide = (t.trackHalf + 14f) * 2f;
            float wallX = t.trackHalf + 12f;
            float wallFoot = 31f, stepFoot = 35f;
            Slab(g, "Ceiling", new Vector3(0f, _ceilY + 2f, mid), new Vector3(wide, 4f, len), grime);
            for (int s = -1; s <= 1; s += 2)
                Slab(g, "Wall over", new Vector3(s * wallX, (wallFoot - 1f + _ceilY + 1f) * 0.5f, mid), new Vector3(4f, _ceilY + 2f - wallFoot, len), grime);
            foreach (float z in new float[] { mouth + _sign * 2f, end - _sign * 2f })
                Slab(g, "Step in the roof", new Vector3(0f, (stepFoot - 1f + _ceilY + 4f) * 0.5f, z), new Vector3(wide, _ceilY + 5f - stepFoot, 4f), grime);
        }

        // A box of the surface's material in the bore's metres, with a collider and its texture tiled to its largest faces.
        private void Slab(Transform under, string name, Vector3 c, Vector3 size, SwingStationSurfaces.Surface surf)
        {
            Transform e = SwingPrimitives.Create(under, name, PrimitiveType.Cube, surf.mat);
            e.position = S(c.x, c.y, c.z);
            // Sizes are in the bore's measure, and S places in the station's frame, so the scale
            // is divided by U to match.
            e.localScale = size / U;
            e.gameObject.AddComponent<BoxCollider>();
            Renderer r = e.GetComponent<Renderer>();
            MaterialPropertyBlock mpb = new MaterialPropertyBlock();
            float tu = size.x, tv = size.z;
            // The texture is tiled over the two largest dimensions. When x is the thinnest, as for
            // the side walls, z and y are used instead.
            if (size.x <= size.y && size.x <= size.z) { tu = size.z; tv = size.y; }
            mpb.SetVector("_MainTex_ST", new Vector4(tu / Mathf.Max(1f, surf.ts), tv / Mathf.Max(1f, surf.ts), 0f, 0f));
            r.SetPropertyBlock(mpb);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Two black walls across the bore, one at its rear and one at its front, so it never shows an end.
        private void Dark(SwingStationSpec.Train t)
        {
            Material m = SwingLairKit.Std("The dark down the bore", new Color(0.005f, 0.005f, 0.006f), 0f, 0f);
            float wide = (t.trackHalf + 12f) * 2f;
            float foot = -12f, top = _ceilY + 1f;
            _dark.Clear();
            foreach (float z in new float[] { _rear, _front })
            {
                Transform d = SwingLairKit.Box(_root, Vector3.zero, Vector3.one, m, false, 0f, "The dark");
                d.position = S(0f, (foot + top) * 0.5f, z);
                d.localScale = new Vector3(wide, top - foot, 2f) / U;
                SwingLairKit.Quiet(d);
                _dark.Add(d);
            }
        }

        public bool DarkSeen(System.Func<Vector3, bool> seen)
        {
            foreach (Transform d in _dark)
            {
                if (d == null || !d.gameObject.activeSelf) continue;
                Vector3 c = d.position;
                // Besides the centre, points at 80% of the half-width each side and 60% of the
                // half-height up are tested, so a wall only partly in view still counts.
                Vector3 ext = d.lossyScale * 0.5f;   // its centre, both sides and its top
                if (seen(c) || seen(c + Vector3.right * ext.x * 0.8f) || seen(c - Vector3.right * ext.x * 0.8f)
                    || seen(c + Vector3.up * ext.y * 0.6f)) return true;
            }
            return false;
        }

        public void LiftDark()
        {
            // The touch on either side of the change lets the replay hold the before and after
            // states.
            foreach (Transform d in _dark) if (d != null) { SwingReplay.Touch(d); d.gameObject.SetActive(false); SwingReplay.Touch(d); }
        }

        // The rear wall either comes up to just past the hall's mouth or goes back to where it started.
        public void DarkBack(bool back)
        {
            if (_dark.Count == 0 || _dark[0] == null) return;
            // Moving the wall forward puts it 12 past the hall's mouth. Moving it back returns it
            // to where Build put it.
            float behind = back ? _mouth + _sign * 12f : _rearHome;
            Transform d = _dark[0]; Vector3 p = new Vector3(d.position.x, d.position.y, S(0, 0, behind).z);
            // An unchanged position is not recorded for the replay.
            if ((d.position - p).sqrMagnitude < 1e-6f) return;
            SwingReplay.Touch(d); d.position = p; SwingReplay.Touch(d);
        }
        // Along the bore of the rear wall's near face and the front wall's.
        public float DarkBehind => _dark.Count > 0 && _dark[0] != null ? Along(_dark[0].position) + _sign * 1f : _rear;
        public float DarkAhead => _dark.Count > 1 && _dark[1] != null ? Along(_dark[1].position) - _sign * 1f : _front;
        public Vector3 At(float x, float y, float z) { return S(x, y, z); }
        public float AlongOf(Vector3 world) { return Along(world); }

        private static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject g = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));   // a bare body: no collider
            g.transform.SetParent(parent, false);
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = g.GetComponent<MeshRenderer>(); r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return r;
        }

        // Three tubes and three beam kits, all in the bore's own metres: x across it, y up, z out along it.
        private void Meshes()
        {
            float wi = _wallIn, fw = -9.5f;
            float c = 45f;
            int concrete = 3;
            for (int v = 0; v < 3; v++)
            {
                SwingSubwayTrain.Kit3 shell = new SwingSubwayTrain.Kit3(Vector3.zero), lite = new SwingSubwayTrain.Kit3(Vector3.zero);
                for (float zc = -c + 7.5f; zc < c; zc += 30f)
                {
                    // Concrete ribs every 30 across the 90 span: the two walls and a cross piece
                    // under the ceiling.
                    for (int s = -1; s <= 1; s += 2) shell.Box(new Vector3(s * (wi - 0.4f), (fw + _ceilY) * 0.5f, zc), new Vector3(0.8f, _ceilY - fw, 1.4f), concrete);
                    shell.Box(new Vector3(0, _ceilY - 0.4f, zc), new Vector3(2 * wi, 0.8f, 1.4f), concrete);
                }
                // Running along the walls: two rails each side, with the posts between them and the floor strips below.
                for (int s = -1; s <= 1; s += 2)
                {
                    shell.Box(new Vector3(s * (wi - 0.45f), 19f, 0), new Vector3(0.5f, 0.5f, Len), Lengths);
                    shell.Box(new Vector3(s * (wi - 0.45f), 21.4f, 0), new Vector3(0.5f, 0.5f, Len), Lengths);
                    for (float zc = -c + 3f; zc < c; zc += 15f)
                        shell.Box(new Vector3(s * (wi - 0.5f), 20.2f, zc), new Vector3(1.0f, 3.6f, 0.5f), 2);
                    for (float zc = -c + 5f; zc < c; zc += 10f)
                        shell.Box(new Vector3(s * 21.5f, fw + 0.25f, zc), new Vector3(11f, 0.5f, 9.4f), 2);
                }

                // The ledge and its edge strip.
                shell.Box(new Vector3((LedgeIn + wi) * 0.5f, (fw + LedgeTop) * 0.5f, 0), new Vector3(wi - LedgeIn, LedgeTop - fw, Len), Lengths);
                shell.Box(new Vector3(17.5f, -0.37f, 0), new Vector3(1.6f, 0.06f, Len), 6);
                // The wall box and lamp sit on one side in variant 0 and on the other in variants
                // 1 and 2, so neighbouring lengths differ.
                int sn = v == 0 ? 1 : -1;
                shell.Box(new Vector3(sn * (wi - 0.4f), 13.5f, 0), new Vector3(0.9f, 2f, 1.6f), 24);
                lite.Box(new Vector3(sn * (wi - 0.9f), 13.5f, 0), new Vector3(0.14f, 1.5f, 1.2f), 39);
                // The signal post exists only in variant 2. Its lamp faces are offset by _sign
                // toward where he comes from.
                if (v == 2)   // a signal post by the wall, with its lamps
                {
                    float q = 30f;
                    float r = q - _sign * 0.85f;
                    shell.Box(new Vector3(wi - 1.2f, 15f, q), new Vector3(1.6f, 7f, 1.6f), concrete);
                    shell.Box(new Vector3(wi - 0.5f, 15f, q), new Vector3(0.6f, 1.2f, 0.6f), concrete);
                    shell.Box(new Vector3(wi - 1.2f, 17.4f, r), new Vector3(1f, 1f, 0.2f), 37);
                    shell.Box(new Vector3(wi - 1.2f, 15f, r), new Vector3(1f, 1f, 0.2f), 37);
                    lite.Box(new Vector3(wi - 1.2f, 12.6f, r), new Vector3(1f, 1f, 0.22f), 40);
                }
                _trim[v] = shell.Build("HijackBore" + v, false);
                _lamps[v] = lite.Build("HijackBoreLamps" + v, false);
            }

            // The girder: a lintel across the bore from the beam line up to the ceiling, striped, with one lamp.
            float y0 = _beamY, ceil0 = _ceilY, fz = -_sign * 1.6f;
            SwingSubwayTrain.Kit3 lin = new SwingSubwayTrain.Kit3(Vector3.zero), fun = new SwingSubwayTrain.Kit3(Vector3.zero);
            lin.Box(new Vector3(0, (y0 + ceil0) * 0.5f, 0), new Vector3(2f * wi, ceil0 - y0, 3.2f), 2);
            Stripes(lin, y0, fz, wi);
            fun.Box(new Vector3(0, y0 + 3.4f, fz - _sign * 0.15f), new Vector3(1.2f, 1.2f, 0.3f), 34);
            _beamTrim = lin.Build("HijackGirder", false); _beamLamps = fun.Build("HijackGirderLamp", false);

            // The gantry: a beam under the ceiling and two towers down to the beam line, each with its lamps.
            SwingSubwayTrain.Kit3 gantry = new SwingSubwayTrain.Kit3(Vector3.zero), gantryLamps = new SwingSubwayTrain.Kit3(Vector3.zero);
            gantry.Box(new Vector3(0, ceil0 - 1.6f, 0), new Vector3(2f * wi, 3.2f, 3.2f), 2);
            for (int aw = 0; aw < 2; aw++)
            {
                float xa = aw == 0 ? -6f : 6f;
                gantry.Box(new Vector3(xa, (y0 + ceil0 - 3.2f) * 0.5f, 0), new Vector3(2.4f, ceil0 - 3.2f - y0, 2.4f), concrete);
                gantryLamps.Box(new Vector3(xa, y0 + 1.6f, fz - _sign * 0.1f), new Vector3(1.2f, 1.2f, 0.3f), 41);
                gantry.Box(new Vector3(xa, y0 + 3.6f, fz - _sign * 0.1f), new Vector3(1.2f, 1.2f, 0.3f), 37);
            }
            Stripes(gantry, ceil0 - 3.2f, fz, wi);
            _gantryTrim = gantry.Build("HijackGantry", false); _gantryLamps = gantryLamps.Build("HijackGantryLamps", false);

            // The duct: a pipe across the bore, its underside on the beam line, ringed every nine metres and hung from the ceiling.
            SwingSubwayTrain.Kit3 duct = new SwingSubwayTrain.Kit3(Vector3.zero), ductLamps = new SwingSubwayTrain.Kit3(Vector3.zero);
            float half = BeamHalf[2];
            // The duct's axis is raised by its radius, so its underside rests on the beam line
            // like the other kinds. This is why its BeamHalf is 4.9 and not 1.6.
            float axw = y0 + half;
            duct.Prism(new Vector3(-wi, axw, 0), new Vector3(wi, axw, 0), half, 10, 1, true);
            for (float w2 = -wi + 4f; w2 < wi; w2 += 9f)
                duct.Prism(new Vector3(w2 - 0.4f, axw, 0), new Vector3(w2 + 0.4f, axw, 0), half + 0.35f, 10, concrete, true);
            duct.Box(new Vector3(0, (axw + ceil0) * 0.5f, 0), new Vector3(1.2f, ceil0 - axw, 1.2f), concrete);
            ductLamps.Box(new Vector3(0, y0 + 1.2f, -_sign * (half + 0.2f)), new Vector3(1.2f, 1.2f, 0.3f), 34);
            _ductTrim = duct.Build("HijackDuct", false); _ductLamps = ductLamps.Build("HijackDuctLamp", false);
        }

        // Diagonal stripes across a beam's face, alternating two colours, three metres apart.
        private static void Stripes(SwingSubwayTrain.Kit3 k, float y, float fz, float wi)
        {
            int n = 0;
            // Stripes run 1.5 in from each wall and alternate colour index 6 and 4.
            for (float x = -wi + 1.5f; x < wi - 1.5f; x += 3f, n++)
                k.Box(new Vector3(x, y + 1.1f, fz), new Vector3(2.9f, 2.2f, 0.12f), Quaternion.Euler(0f, 0f, 30f), (n & 1) == 0 ? 6 : 4);
        }

        // The lengths drift back past the train at its speed.
        public void Step(float dt, float speed)
        {
            // Nothing moves while a replay is playing, and the beams' last positions are not
            // touched then either, so a hit or a sound can't be set off by replayed motion.
            if (_root == null || SwingReplay.Replaying) return;
            float move = speed * U * dt;
            // The beams' positions are saved before the move. Hit and Heard test the span from
            // zWas to z, so a beam that goes right past him in one frame is still caught.
            foreach (Beam b in _beams) b.zWas = b.z;
            // A zero or negative speed never moves the lengths back. zWas is still updated, so
            // that frame sweeps nothing.
            if (move > 0f)
                for (int i = 0; i < Lengths; i++) _z[i] -= _sign * move;
            Place(false);
        }

        // Each length wraps round to stay within one cycle of the rear; the beams pick up where they now are.
        private void Place(bool first)
        {
            float cycle = Lengths * Len;
            float lo = _rear - _sign * Len;
            for (int i = 0; i < Lengths; i++)
            {
                float was = _z[i];
                while ((_z[i] - lo) * _sign < 0f) _z[i] += _sign * cycle;
                while ((_z[i] - lo) * _sign >= cycle) _z[i] -= _sign * cycle;
                // Only a length that actually wrapped is recorded for the replay. A jump is not
                // recorded on the first placing.
                if (_z[i] != was && !first) SwingReplay.Touch(_lengths[i]);
                _lengths[i].position = S(0f, 0f, _z[i]);
            }
            foreach (Beam b in _beams)
            {
                b.z = Along(b.t.position);
                // On a first placing the sweep is emptied, so nothing counts as having just passed
                // him.
                if (first) b.zWas = b.z;
                // A normal frame moves a beam far less than one length, so a jump of more than 90
                // can only be a wrap. The beam then gets a fresh pass: it may hit and sound again,
                // and the wrap itself is not swept as a crossing.
                if (Mathf.Abs(b.z - b.zWas) > Len) { b.zWas = b.z; b.hitHim = false; b.heard = false; }   // wrapped round: a fresh pass
            }
        }

        // Moves the lengths on until no beam is over him or will reach him within the given time.
        public void ClearAhead(Vector3 hisAt, float seconds, float speed)
        {
            if (_root == null) return;
            float his = Along(hisAt);
            float reach = seconds * speed * U;
            float cycle = Lengths * Len;
            float lo = _rear - _sign * Len;
            float Wrap(float q)
            {
                // This is the same window as Place uses, so a trial shift lands each beam where
                // Place would put it.
                float k = Mathf.Repeat((q - lo) * _sign, cycle);
                return lo + _sign * k;
            }
            float shift = 0f;
            // Shifts are tried 15 at a time across one whole cycle. If no shift clears him, shift
            // stays 0 and nothing moves.
            for (float e = 0f; e < cycle; e += 15f)
            {
                bool clear = true;
                foreach (Beam b in _beams)
                {
                    float ahead = (Wrap(b.z + _sign * e) - his) * _sign;
                    // A beam still within its half-depth plus 6 behind him, or anywhere closer
                    // ahead than the distance covered in the given time, blocks that shift.
                    if (ahead > -(b.half + 6f) && ahead < reach) { clear = false; break; }
                }
                if (clear) { shift = e; break; }
            }
            for (int i = 0; i < Lengths; i++) _z[i] += _sign * shift;
            // The shift goes through Place as a first placing, so the jump is not swept as a
            // crossing. The flags below are reset so every beam may strike and sound again.
            Place(true);
            foreach (Beam b in _beams) { b.hitHim = false; b.heard = false; }
        }

        public float BeamBottom => S(0f, _beamY, 0f).y;

        // Whether a beam has just gone through him: he's inside the walls, standing, and his head is up at the beams' underside.
        public bool Hit(Vector3 at, float headTop, bool low)
        {
            if (_root == null) return false;
            float his = Along(at);
            float bottom = BeamBottom;
            // Anyone outside the walls across the bore can't be reached by a beam.
            if (Mathf.Abs((at - S(0f, 0f, 0f)).x * U) > _wallIn) return false;
            foreach (Beam b in _beams)
            {
                if (b.hitHim) continue;
                // If the product is zero or negative, he lies between where the beam was and where
                // it is now, meaning it crossed him this frame. Failing that, it counts when he is
                // within its half-depth plus 2 of its centre.
                bool over = (b.zWas - his) * (b.z - his) <= 0f || Mathf.Abs(b.z - his) < b.half + 2f;
                // Only the first beam found is reported in a call. Each beam strikes at most once
                // per pass, since hitHim is cleared only on a wrap or by ClearAhead.
                if (over && !low && headTop >= bottom - 0.03f) { b.hitHim = true; return true; }
            }
            return false;
        }

        // How far ahead of him (in metres) the next beam is; float.MaxValue when there's none.
        public float NextAhead(Vector3 at)
        {
            if (_root == null) return float.MaxValue;
            float his = Along(at);
            float best = float.MaxValue;
            foreach (Beam b in _beams)
            {
                float ahead = (b.z - his) * _sign;
                // A beam whose centre is still within its half-depth behind him counts as next, so
                // one over his head reports as near or negative.
                if (ahead > -b.half && ahead < best) best = ahead;
            }
            // The result is divided by U to give metres. The float.MaxValue result for no beam is
            // passed through unscaled.
            return best < float.MaxValue ? best / U : best;
        }

        // Each beam passing over the listener, while he's near the train, is heard once.
        public void Heard(Vector3 eye, Vector3 trainMid, float halfLen)
        {
            if (_root == null || SwingReplay.Replaying) return;
            float his = Along(eye);
            float mid = Along(trainMid);
            // The sound is kept to listeners within the train's half-length (scaled) plus 40 of
            // its middle.
            if (Mathf.Abs(his - mid) > halfLen * U + 40f) return;
            foreach (Beam b in _beams)
            {
                // The crossing test is the same as in Hit. heard keeps each pass to one sound
                // until the beam wraps.
                if (b.heard || (b.zWas - his) * (b.z - his) > 0f) continue;
                b.heard = true;
                SwingSfx.Scene("car_pass", S((eye - S(0f, 0f, 0f)).x * U, _beamY + 2f, b.z), 0.55f, 9f, 22000f);
            }
        }
    }
}
