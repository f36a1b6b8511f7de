// Half a device pixel. A small renderer whose whole projected footprint is smaller than
// that is not drawn: the city's small parts are grouped into LOD bands (per parent kit,
// or per world cell) whose later levels leave them out. The reference height is at least
// 1080 lines. `Pixels = 0` switches it off.
//
// Materials that carry one repeated mesh on many parts are switched to GPU instancing.
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// This runs late in the frame, after other LateUpdates, so it sees where parts ended up that
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(31800)]
    public sealed class SwingRenderBudget : MonoBehaviour
    {
        public static bool On = true;
        public static float Pixels = 0.5f;
        public static bool Instancing = true;

        // Parts this big across or bigger are never banded.
        public const float Biggest = 3f;

        // World cell size for parts that have no kit of their own to be banded under.
        private const float Cell = 40f;

        // A parent with more children than this is a container, not a kit: its parts
        // go into world cells instead of a band on the parent.
        private const int Wide = 64;

        // The widest field of view the game runs under, so the threshold holds at every one of them.
        private const float WidestFov = 110f;

        private static readonly string[] BarredNames =
        {
            "Civ_", "seated", "Opponent", "Rival", "Player", "Crew", "Pilot", "Heli", "Boat", "Aircraft",
            "Carrier", "Hornet", "Lightning", "Starfighter", "Skydiver", "Bystander", "Army", "Shark",
            "Responder", "Beacon"
        };

        // Upper edge of each size level, in metres of the member's measured extent.
        private static readonly float[] BandEdge = { 0.08f, 0.14f, 0.24f, 0.4f, 0.7f, 1.2f, 2f, 3.4f };

        private readonly List<Band> _bands = new List<Band>();
        private readonly Dictionary<Renderer, Band> _of = new Dictionary<Renderer, Band>();
        private readonly Dictionary<Transform, Band> _byParent = new Dictionary<Transform, Band>();
        private readonly Dictionary<Vector3Int, Band> _byCell = new Dictionary<Vector3Int, Band>();
        private readonly Dictionary<Transform, bool> _barred = new Dictionary<Transform, bool>();
        private readonly HashSet<Renderer> _foreign = new HashSet<Renderer>();
        private readonly List<Transform> _containers = new List<Transform>();
        private readonly HashSet<int> _seenChild = new HashSet<int>();
        private readonly List<Material> _mats = new List<Material>(8);
        private readonly List<MeshRenderer> _rs = new List<MeshRenderer>(256);
        private int _sweepC;
        private int _sweepI;
        // Children of known containers looked at per frame.
        private const int SweepPerFrame = 256;
        private Transform _holders;
        private Transform _city;
        private float _nextSweep;
        private float _readyAt = -1f;
        private float _href;
        private float _bias;
        private bool _on = true;
        private int _fullScans;
        private float _pixels = -1f;
        private int _validateAt;

        // A full find over the city's renderers, worked through across frames, at most
        // twice per city.
        private MeshRenderer[] _scan;
        private int _scanAt = -1;
        private float _findMs;

        // Tally of mesh use per material, taken during a full pass and decided on once
        // by ChooseInstanced.
        private readonly Dictionary<Material, Dictionary<Mesh, int>> _useBy =
            new Dictionary<Material, Dictionary<Mesh, int>>();
        private readonly List<Material> _instanced = new List<Material>();
        private readonly HashSet<Material> _blocked = new HashSet<Material>();
        private bool _inst;

        private sealed class Member { public Renderer r; public float e; }

        private sealed class Band
        {
            public LODGroup lod;
            public Transform parent;
            public Vector3Int cell;
            public Vector3 refWorld;
            public float reach;
            public bool dirty;
            public readonly List<Member> m = new List<Member>();
        }

        // Size levels a band is split into, by BandEdge.
        private const int Levels = 8;

        private readonly List<Renderer>[] _lv = new List<Renderer>[Levels];
        private readonly float[] _lvE = new float[Levels];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Spawn()
        {
            // There is one instance across scenes. DontDestroyOnLoad keeps it between loads.
            if (_it != null) return;
            GameObject go = new GameObject("~SwingRenderBudget");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingRenderBudget>();
        }

        // Settings change the toggle or the threshold over a city that is already drawn,
        // so the change has to take effect right away.
        public static void ApplyNow() { if (_it != null) _it.Apply(true); }

        private static SwingRenderBudget _it;

        private void LateUpdate()
        {
            if (_city == null)
            {
                if (Time.unscaledTime >= _nextSweep)
                {
                    _nextSweep = Time.unscaledTime + 1f; // idle: once a second, not every frame
                    SwingCityGenerator gen = FindAnyObjectByType<SwingCityGenerator>();
                    Transform made = gen != null ? gen.transform.Find("Generated") : null;
                    if (made != null && made.childCount > 0)
                    {
                        Forget(); // a new run's parts are new objects - the old verdicts are void
                        _city = made;
                        // The first find waits 6 s, so that the generator can finish populating.
                        _readyAt = Time.unscaledTime + 6f;
                    }
                }
                return;
            }
            if (_readyAt > 0f && Time.unscaledTime < _readyAt) return; // let it settle first
            // At most two full finds per city. The second comes 20 s after the first, to catch
            // parts that generated in between.
            if (_scan == null && _fullScans < 2 && _readyAt > 0f)
            {
                // renderers already held by another LODGroup are left out of the bands
                RefreshForeign();
                Stopwatch sw = Stopwatch.StartNew();
                _scan = FindObjectsByType<MeshRenderer>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                _findMs = (float)sw.Elapsed.TotalMilliseconds;
                _scanAt = 0;
            }
            if (_scan != null)
            {
                // Up to 600 renderers per frame, so a large city is spread over many frames.
                int stop = Mathf.Min(_scan.Length, _scanAt + 600);
                for (; _scanAt < stop; _scanAt++)
                {
                    Consider(_scan[_scanAt], true);
                    Tally(_scan[_scanAt]);
                }
                if (_scanAt < _scan.Length)
                {
                    return; // the tally belongs to this pass, whole or not at all
                }
                _scan = null;
                _fullScans++;
                // After the second find, _readyAt goes negative and no further find can start.
                _readyAt = _fullScans < 2 ? Time.unscaledTime + 20f : -1f;
                ChooseInstanced();
                // the find covered these already - a sweep over their children
                // would be the same pass twice
                foreach (Transform c in _containers)
                {
                    if (c == null) continue;
                    // Children already covered by the find are marked seen, so SweepContainers
                    // skips them.
                    for (int j = 0; j < c.childCount; j++) _seenChild.Add(c.GetChild(j).GetInstanceID());
                }
                if (_fullScans == 1) Report();
                return;
            }
            else
            {
                SweepContainers(SweepPerFrame); // its places only, as they generate
                if (!_on && Time.unscaledTime >= _nextSweep)
                {
                    _nextSweep = Time.unscaledTime + 5f;
                    Force(); // a part that generated while the budget was off
                }
            }
            Validate(200); // work is bounded here, never by how many parts there are
            Build(150);
            Apply(false);
        }

        // Counts, per opaque Standard material on a single-material part, how often each
        // mesh is drawn with it.
        private void Tally(MeshRenderer r)
        {
            // Only enabled parts on layer 0 that are not statically batched are counted, matching
            // what can be instanced.
            if (r == null || !r.enabled || r.isPartOfStaticBatch || r.gameObject.layer != 0) return;
            r.GetSharedMaterials(_mats);
            if (_mats.Count != 1) return;
            Material m = _mats[0];
            // 2450 is the render queue where alpha-tested and transparent materials begin. Only
            // opaque Standard materials are tallied.
            if (m == null || m.renderQueue >= 2450 || m.shader == null
                || m.shader.name != "Standard") return;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            // a part with a property block keeps its material out of instancing
            if (r.HasPropertyBlock()) _blocked.Add(m);
            if (!_useBy.TryGetValue(m, out Dictionary<Mesh, int> meshes)) _useBy[m] = meshes = new();
            meshes.TryGetValue(mf.sharedMesh, out int n);
            meshes[mf.sharedMesh] = n + 1;
        }

        // GPU instancing pays only where one mesh repeats: a material qualifies when it is
        // drawn at least 50 times and one mesh carries at least 80% of those draws.
        private void ChooseInstanced()
        {
            foreach (KeyValuePair<Material, Dictionary<Mesh, int>> kv in _useBy)
            {
                Material m = kv.Key;
                // The check on a positive instance id passes only materials whose id is negative,
                // which are created at runtime. Materials already instanced, already chosen or
                // written to by a property block are skipped.
                if (m == null || m.enableInstancing || _instanced.Contains(m)
                    || _blocked.Contains(m) || m.GetInstanceID() > 0) continue;
                int total = 0, most = 0;
                foreach (int n in kv.Value.Values) { total += n; if (n > most) most = n; }
                // For example, 60 draws with 50 of one mesh qualify, because 50 ≥ 48. 60 draws
                // split 40 and 20 do not.
                if (total >= 50 && most >= 0.8f * total) _instanced.Add(m);
            }
            _useBy.Clear();
            _blocked.Clear();
            // _inst is set opposite to Instancing so that Instance() is sure to write the flag on
            // every chosen material.
            _inst = !Instancing;
            Instance();
        }

        private void Instance()
        {
            // The materials are written only when the switch has changed since the last write.
            if (_inst == Instancing) return;
            _inst = Instancing;
            foreach (Material m in _instanced)
                if (m != null) m.enableInstancing = _inst;
        }

        // A new run's parts are new objects: the old verdicts, bounds and parents point
        // at a scene that is gone. Every band's LODGroup goes too - host cells included.
        private void Forget()
        {
            foreach (Band b in _bands)
            {
                if (b.lod == null) continue;
                // A host cell's group lives on its own GameObject, which goes whole. On a kit,
                // only the added component goes.
                if (b.parent == null) Destroy(b.lod.gameObject);
                else Destroy(b.lod);
            }

            _bands.Clear(); _of.Clear(); _byParent.Clear(); _byCell.Clear();
            _barred.Clear(); _containers.Clear(); _seenChild.Clear(); _sweepC = _sweepI = 0;
            // With _pixels set to -1, the next Apply sees a change and rebuilds.
            _fullScans = 0; _scan = null; _pixels = -1f; // the next run earns its own find
        }

        // Renderers of any LODGroup this script did not build are kept out of the bands,
        // and taken out of any band they are already in.
        private void RefreshForeign()
        {
            _foreign.Clear();
            foreach (LODGroup lg in FindObjectsByType<LODGroup>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Groups this script built are skipped. Otherwise every banded renderer would
                // count as foreign.
                if (lg == null || IsOurs(lg)) continue;
                LOD[] lds = lg.GetLODs();
                for (int i = 0; i < lds.Length; i++)
                    foreach (Renderer r in lds[i].renderers)
                        if (r != null) _foreign.Add(r);
            }
            foreach (Renderer r in _foreign)
                if (_of.TryGetValue(r, out Band b))
                {
                    _of.Remove(r);
                    for (int i = b.m.Count - 1; i >= 0; i--)
                        if (b.m[i].r == r) b.m.RemoveAt(i);
                    b.dirty = true;
                }
        }

        // one this script built - a host cell, or a band installed on a parent
        private bool IsOurs(LODGroup g)
        {
            // Host cells are the children of _holders.
            if (_holders != null && g.transform.parent == _holders) return true;
            return g.transform != null
                && _byParent.TryGetValue(g.transform, out Band b) && b.lod == g;
        }

        // Walks the children of known containers a few at a time, so parts that generate
        // later are banded too.
        private void SweepContainers(int budget)
        {
            for (int n = 0; n < budget && _containers.Count > 0; n++)
            {
                // This wraps around to the first container after the last, so the sweep cycles
                // without end.
                if (_sweepC >= _containers.Count) _sweepC = 0;
                Transform c = _containers[_sweepC];
                // A destroyed container is dropped. The same slot is read again on the next step.
                if (c == null) { _containers.RemoveAt(_sweepC); continue; }
                if (_sweepI >= c.childCount) { _sweepI = 0; _sweepC++; continue; }
                Transform child = c.GetChild(_sweepI++);
                // Each child is banded once. Add returns false when it was seen before.
                if (!_seenChild.Add(child.GetInstanceID())) continue; // this one is done
                // This takes active renderers only, and reuses _rs to avoid allocating.
                child.GetComponentsInChildren(false, _rs);
                for (int i = 0; i < _rs.Count; i++) Consider(_rs[i], false);
                _rs.Clear();
            }
        }

        // Drops members that are gone or have left their band, and empty bands with them.
        private void Validate(int budget)
        {
            if (_bands.Count == 0) return;
            for (int n = 0; n < _bands.Count && budget > 0; n++)
            {
                // This advances before reading, so the pass resumes after the band checked last
                // frame. The budget is charged per member, not per band.
                _validateAt = (_validateAt + 1) % _bands.Count;
                Band b = _bands[_validateAt];
                budget -= b.m.Count + 1;
                for (int i = b.m.Count - 1; i >= 0; i--)
                {
                    Renderer r = b.m[i].r;
                    // an installed band owns what is still under its parent; a host cell
                    // owns what stays within its reach of the cell's reference point
                    bool ok = r != null;
                    // When r is null, ok is already false and neither ownership test runs.
                    if (ok && b.parent != null) ok = r.transform.parent == b.parent;
                    else if (ok) ok = r.isPartOfStaticBatch
                        || (r.bounds.center - b.refWorld).sqrMagnitude
                            <= (b.reach + 2f) * (b.reach + 2f);
                    if (!ok)
                    {
                        if (r != null) _of.Remove(r);
                        b.m.RemoveAt(i);
                        b.dirty = true;
                    }
                }
                if (b.m.Count > 0) continue;
                // `is null` skips Unity's overloaded null check. A parent that has been destroyed
                // still counts as an installed band here.
                if (b.parent is null)
                {
                    _byCell.Remove(b.cell);
                    if (b.lod != null) Destroy(b.lod.gameObject);
                }
                else
                {
                    _byParent.Remove(b.parent);
                    if (b.lod != null) Destroy(b.lod); // cell objects live in _holders
                }
                // Swap-remove: the last band takes this slot in O(1), so list order is not kept.
                _bands[_validateAt] = _bands[_bands.Count - 1];
                _bands.RemoveAt(_bands.Count - 1);
                if (_bands.Count == 0) return;
                // the band swapped into this slot was passed over this pass: look at it next
                _validateAt = (_validateAt + _bands.Count - 1) % _bands.Count;
            }
        }

        private void Build(int budget)
        {
            Thresholds(out float tRel, out float slack);
            for (int n = 0; n < _bands.Count && budget > 0; n++)
            {
                Band b = _bands[n];
                if (!b.dirty) continue;
                b.dirty = false;
                budget--;
                Measure(b, slack);
                SetLods(b, tRel);
            }
        }

        // The band's reference point is the centre of its members' bounds; each member's
        // extent grows with its distance from it.
        private static void Measure(Band b, float slack)
        {
            if (b.m.Count == 0) return;
            Bounds all = default(Bounds);
            bool any = false;
            for (int i = 0; i < b.m.Count; i++)
            {
                Renderer r = b.m[i].r;
                if (r == null) continue;
                if (!any) { all = r.bounds; any = true; }
                else all.Encapsulate(r.bounds);
            }
            b.refWorld = all.center;
            float reach = 0f;
            for (int i = 0; i < b.m.Count; i++)
            {
                Renderer r = b.m[i].r;
                if (r == null) continue;
                Bounds mb = r.bounds;
                float span = mb.size.magnitude;
                float to = Vector3.Distance(mb.center, b.refWorld) + span * 0.5f;
                reach = Mathf.Max(reach, to);
                // The member's extent is its diagonal plus that slack. A part far from the
                // reference point is treated as bigger, so it is not dropped while it still covers
                // the threshold.
                b.m[i].e = span + slack * to;
            }
            b.reach = reach;
        }

        private void Thresholds(out float tRel, out float slack)
        {
            Camera cam = Camera.main;
            // The reference height is never below 1080 lines. It takes the larger of the screen
            // and the main camera.
            float lines = Mathf.Max(1080f, Screen.height, cam != null ? cam.pixelHeight : 0f);
            float px = Mathf.Max(0f, Pixels);
            _href = lines;
            _bias = Mathf.Max(0.01f, QualitySettings.lodBias);
            _pixels = px;
            tRel = px / lines;
            // Slack turns a member's distance from the band's reference point into extra extent.
            // The group measures distance from one point, so a member off to one side can be
            // nearer the camera than that point. For example, at a 110° field of view, tan(55°) is
            // about 1.43, which makes slack about 2.86 times tRel.
            slack = tRel * 2f * Mathf.Tan(WidestFov * 0.5f * Mathf.Deg2Rad);
        }

        // Sorts the band's members into size levels and builds one LOD per filled level:
        // each LOD holds its level and every bigger one, so smaller parts drop out first.
        private void SetLods(Band b, float tRel)
        {
            for (int i = 0; i < Levels; i++)
            {
                if (_lv[i] == null) _lv[i] = new List<Renderer>();
                _lv[i].Clear();
                _lvE[i] = 0f;
            }
            for (int i = 0; i < b.m.Count; i++)
            {
                Member mem = b.m[i];
                if (mem.r == null) continue;
                int l = 0;
                // This finds the first level whose upper edge is at least e. Anything above the
                // last edge but one lands in the last level.
                for (; l < Levels - 1 && mem.e > BandEdge[l]; l++) { }
                _lv[l].Add(mem.r);
                _lvE[l] = Mathf.Max(_lvE[l], mem.e);
            }
            float size = 0f;
            for (int i = 0; i < Levels; i++) size = Mathf.Max(size, _lvE[i]);
            // A band with nothing measurable, or a threshold of 0, keeps its group with no LODs,
            // so nothing is culled by it.
            if (size <= 0f || tRel <= 0f)
            {
                if (b.lod != null) b.lod.SetLODs(new LOD[0]);
                return;
            }
            if (b.lod == null)
            {
                if (b.parent != null)
                {
                    // A parent that already carries an LODGroup of its own is left alone. The band
                    // stays without a group.
                    if (b.parent.GetComponent<LODGroup>() != null) return; // one more LOD would conflict
                    b.lod = b.parent.gameObject.AddComponent<LODGroup>();
                }
                else
                {
                    if (_holders == null)
                    {
                        _holders = new GameObject("~SwingRenderBudget cells").transform;
                        DontDestroyOnLoad(_holders.gameObject);
                    }
                    GameObject cell = new GameObject("cell");
                    cell.transform.SetParent(_holders, false);
                    b.lod = cell.AddComponent<LODGroup>();
                }
                b.lod.fadeMode = LODFadeMode.None;
                b.lod.animateCrossFading = false;
            }
            Transform t = b.lod.transform;
            // Only a host cell is moved onto its members. An installed band's transform is the
            // kit's own and is never moved.
            if (b.parent == null) t.position = b.refWorld;
            Vector3 s = t.lossyScale;
            float scale = Mathf.Max(0.0001f,
                Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
            b.lod.localReferencePoint = t.InverseTransformPoint(b.refWorld);
            // LODGroup.size is in local units, so the world size is divided by the largest
            // absolute axis of the lossy scale. The 0.0001 floor keeps a zero scale from dividing
            // by zero.
            b.lod.size = size / scale;
            List<LOD> lods = new List<LOD>(Levels);
            List<Renderer> shown = new List<Renderer>(b.m.Count);
            // This starts above 1, so the first LOD's height is kept as computed.
            float prev = 2f;
            for (int o = 0; o < Levels; o++)
            {
                if (_lv[o].Count == 0) continue;
                shown.Clear();
                // Each LOD shows its own level and every bigger one. Leaving a LOD hides only the
                // smallest parts still drawn.
                for (int q = o; q < Levels; q++) shown.AddRange(_lv[q]);
                // Transition height for level o: the screen fraction at which a part of that
                // level's largest extent reaches the threshold, scaled by the LOD bias and capped
                // at 1. For example, with 0.5 px on 1080 lines, tRel is about 0.00046; with a band
                // size of 2 and a level extent of 0.1 at bias 1, h comes to about 0.0093.
                float h = Mathf.Min(1f, tRel * size / _lvE[o] * _bias);
                // LODGroup needs strictly falling heights. Two levels that come out equal are
                // nudged just below the one before.
                if (h >= prev) h = prev * 0.999f; // transition heights must fall
                lods.Add(new LOD(h, shown.ToArray()));
                prev = h;
            }
            b.lod.SetLODs(lods.ToArray());
            // While the budget is off, a freshly rebuilt group is held at LOD 0, so nothing is
            // hidden.
            if (!_on && b.lod.enabled && b.lod.gameObject.activeInHierarchy) b.lod.ForceLOD(0);
        }

        // Rebuilds every band when the screen, the LOD bias or the threshold changed, and
        // applies the on/off switch.
        private void Apply(bool force)
        {
            // A threshold of 0 or below turns the budget off just as the switch does.
            bool on = On && Pixels > 0f;
            // These values must match Thresholds() exactly, or every frame would count as a
            // change.
            if (!Mathf.Approximately(
                    Mathf.Max(1080f, Screen.height, Camera.main != null ? Camera.main.pixelHeight : 0f), _href)
                || !Mathf.Approximately(Mathf.Max(0.01f, QualitySettings.lodBias), _bias)
                || !Mathf.Approximately(Mathf.Max(0f, Pixels), _pixels))
            {
                Thresholds(out float tRel, out float slack);
                foreach (Band b in _bands)
                {
                    Measure(b, slack);
                    SetLods(b, tRel);
                    b.dirty = false;
                }
            }
            Instance();
            // The forced LOD is rewritten only when the on state changed, or when the settings ask
            // for it.
            if (on == _on && !force) return;
            _on = on;
            Force();
        }

        private void Force()
        {
            foreach (Band b in _bands)
                if (b.lod != null && b.lod.enabled && b.lod.gameObject.activeInHierarchy)
                    b.lod.ForceLOD(_on ? -1 : 0);
        }

        private void Report()
        {
            int parts = 0, moving = 0, cells = 0;
            foreach (Band b in _bands)
            {
                parts += b.m.Count;
                if (b.parent != null) moving++;
                else cells++;
            }
            UnityEngine.Debug.Log(
                string.Format("[SWING] render budget · {0} parts banded ({1} moving bands, {2} static cells): a part under ",
                    parts, moving, cells)
                + string.Format("{0:0.##} px on a {1:0}-line screen is not drawn, for the camera or the sun (the look took {2:0.0} ms ",
                    Pixels, _href, _findMs)
                + string.Format("to find them) · instancing on {0} materials{1}",
                    _instanced.Count, Instancing ? "" : " (switched off)"));
        }

        private void OnDestroy()
        {
            if (_it == this) _it = null;
        }

        // Bands one renderer: under its parent kit, or in a world cell when it is
        // statically batched, has no parent, or sits in a wide container.
        private void Consider(MeshRenderer r, bool full)
        {
            // A renderer belongs to at most one band.
            if (r == null || _of.ContainsKey(r) || !r.enabled) return;
            if (r.gameObject.layer != 0 || _foreign.Contains(r)) return;
            Transform p = r.transform;
            Bounds b = r.bounds;
            // 0 is a mesh with no bounds; Biggest is the ceiling above
            float size = b.size.magnitude;
            if (size <= 0f || size >= Biggest) // band only; never cull by size
                return;
            // every material on the part has to admit banding
            r.GetSharedMaterials(_mats);
            if (_mats.Count == 0) return;
            for (int i = 0; i < _mats.Count; i++)
                if (!Plain(_mats[i])) return;
            Transform parent = p.parent;
            if (Barred(parent)) return;
            // the enclosing container for this part, swept later for parts that generate after the find
            if (full && !r.isPartOfStaticBatch)
            {
                Transform t = parent;
                // This climbs to the first ancestor with more than Wide children. That ancestor
                // holds parts that may still generate.
                for (; t != null && t.childCount <= Wide; t = t.parent) { }
                if (t != null && !_containers.Contains(t)) _containers.Add(t);
            }
            Band band;
            // Batched parts, parts with no parent and parts in a wide container are grouped into
            // 40 m world cells, keyed by their bounds centre.
            if (r.isPartOfStaticBatch || parent == null || parent.childCount > Wide)
            {
                Vector3Int cell = new Vector3Int(
                    Mathf.FloorToInt(b.center.x / Cell), Mathf.FloorToInt(b.center.y / Cell),
                    Mathf.FloorToInt(b.center.z / Cell));
                if (!_byCell.TryGetValue(cell, out band))
                {
                    _byCell[cell] = band = new Band { cell = cell };
                    _bands.Add(band);
                }
            }
            else if (!_byParent.TryGetValue(parent, out band))
            {
                if (parent.GetComponent<LODGroup>() != null) return; // one more LOD would conflict
                _byParent[parent] = band = new Band { parent = parent };
                _bands.Add(band);
            }
            band.m.Add(new Member { r = r });
            _of[r] = band;
            band.dirty = true;
        }

        // A material shape = one draw: opaque, one of the three lit shaders, not emissive.
        private static bool Plain(Material m)
        {
            // AlphaTest queue and above are left out, so only opaque geometry is banded.
            if (m == null || m.renderQueue >= (int)RenderQueue.AlphaTest) return false;
            Shader s = m.shader;
            if (s == null) return false;
            string n = s.name;
            if (n != "Standard" && n != "Swing/Triplanar" && n != "Swing/VertexColorLit") return false;
            // Emissive parts stay drawn at any size.
            return !m.IsKeywordEnabled("_EMISSION");
        }

        // A parent is barred when its name or an ancestor's holds one of BarredNames, or
        // when it or an ancestor carries an LODGroup this script did not build.
        private bool Barred(Transform t)
        {
            if (t == null) return false;
            // Verdicts are cached per transform. Forget clears them for a new run.
            if (_barred.TryGetValue(t, out bool known)) return known;
            bool hit = false;
            string n = t.name;
            for (int i = 0; i < BarredNames.Length && !hit; i++)
                if (n.IndexOf(BarredNames[i], System.StringComparison.Ordinal) >= 0) hit = true;
            if (!hit && t.GetComponent<LODGroup>() != null && !IsOurs(t.GetComponent<LODGroup>())) hit = true;
            // Barring is inherited from any ancestor, and each step up is cached on the way.
            if (!hit && t.parent != null) hit = Barred(t.parent);
            _barred[t] = hit;
            return hit;
        }
    }
}
