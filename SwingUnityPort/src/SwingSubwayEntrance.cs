using UnityEngine;
using System.Collections.Generic;
using System.Collections;

namespace Swing.UnityPort
{
    /// <summary>
    /// Builds the subway under the city once it exists: for every station
    /// origin a platform hall, a parked train, the stair entrances with their
    /// street markers and the mid-flight landings, then the bores that join
    /// the stations into one line. Renderers inside the halls and trains are
    /// switched off while the main camera is above the street, and the
    /// station lamps go dark with a blackout.
    /// </summary>
    public sealed class SwingSubwayEntrance : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // Only one builder may exist; a second scene load or a builder placed in the scene
            // makes this a no-op.
            if (Object.FindAnyObjectByType<SwingSubwayEntrance>()) return;
            var go = new GameObject("~SwingSubwayEntrance");
            // Kept across scene loads so the built stations and the camera hook outlive the scene
            // that triggered them.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingSubwayEntrance>();
        }

        // The lamps that go dark while their block is out; see SwingBlackout.
        readonly List<Renderer> _grid = new List<Renderer>(128);
        /// <summary>
        /// Runs parallel to _grid: entry i is whether lamp i is currently darkened, so StepGrid
        /// only touches lamps whose state changes.
        /// </summary>
        readonly List<bool> _gridDark = new List<bool>(128);
        int _gridOut;

        // Renderers inside the halls and trains, drawn only while a camera
        // is below the street; the ones currently held off.
        readonly List<Renderer> _unseen = new List<Renderer>(2048);
        /// <summary>
        /// Only the renderers this class switched off are kept here, so ShowUnseen never turns on
        /// one that something else had forced off.
        /// </summary>
        readonly List<Renderer> _unseenHeld = new List<Renderer>(2048);
        bool _unseenOff, _unseenHooked;
        float _unseenShowUntil;

        // Footprint and street level of each dug piece: a camera inside the
        // footprint and below the street is underground.
        readonly List<Dug> _dug = new List<Dug>(64);
        /// <summary>
        /// Bounds are in world units; street is the world-space street height plus BelowOver.
        /// </summary>
        struct Dug { public float x0, x1, z0, z1, street; }
        const float BelowOver = 0.5f;  // above the street still counts as below
        const float BelowSide = 2f;    // out from the footprint's edge still counts as below

        /// <summary>
        /// Every position and size in this file is in source units and is divided by U when placed,
        /// so U converts source units to world units.
        /// </summary>
        const float U = 6.76f;
        const float SlabY = -1f;
        const float Head = 31f;
        const float MouthZ1 = 52f;

        /// <summary>
        /// Distance of each door leaf from its door centre when closed; 17.3 is used for open. Both
        /// are in source units.
        /// </summary>
        public const float DoorClosedZ = 6.9f;
        public const float DoorTravel = 10.4f;
        /// <summary>
        /// Length of the tunnel stub built past each end of a hall. The connecting bores start and
        /// stop this far from each hall.
        /// </summary>
        public const float TunnelExt = 960f;

        Transform _root;
        bool _built;
        MaterialPropertyBlock _mpb;

        // Street positions of every stair mouth built, for the openings audit.
        static readonly List<Vector2> _stairMouths = new List<Vector2>(16);

        // Breakable pieces of the bore floor, and the two panels that open.
        static readonly List<Transform> breakableBed = new List<Transform>();
        /// <summary>
        /// Set by BuildHall for the middle station only; the statics are replaced each time a
        /// matching station builds.
        /// </summary>
        static Transform middleRoof;
        static Transform southPlate;

        void LateUpdate()
        {
            // Building happens once; after that the frame is only used to follow blackouts.
            if (_built) { StepGrid(); return; }
            // Wait until the city grid exists.
            if (SwingCityBoxes.CellX <= 0f) return;
            var spec = SwingSubway.Spec;
            // No spec means nothing to build. _built is still set so this check is not repeated
            // every frame.
            if (spec == null) { _built = true; return; }
            // Set before building so that a build which throws is not retried every frame.
            _built = true;
            // Audit state is static, so mouths from an earlier build must not count toward this
            // one.
            _stairMouths.Clear();
            for (int i = 0; i < SwingSubway.Origins.Count; i++)
            {
                // Each station is isolated: an exception in one is logged and the loop moves on to
                // the next.
                try { Build(spec, SwingSubway.Origins[i], i); }
                catch (System.Exception ex)
                {
                    // The pavement holes are already punched, so a failed
                    // station is reported loudly and the rest still build.
                    Debug.LogError($"SWING SUBWAY: station {i} at " +
                        $"{SwingSubway.Origins[i]} failed to build — its pavement " +
                        $"holes are already punched, so this leaves an opening with " +
                        $"no stair. {ex}");
                }
            }
            // Bores and the audit run after every station so they can see all the stations and
            // stair mouths that did build.
            BuildConnectingBores(spec);
            AuditOpenings();
            // If gathering fails, everything is shown, so the halls are never left hidden with no
            // hook to bring them back.
            try { GatherUnseen(spec); }
            catch (System.Exception e) { Debug.LogException(e); ShowUnseen(); }
        }

        // Tunnels joining consecutive stations on one line: bed, ceiling,
        // walls and ballast from just past one station's bore to just before
        // the next.
        void BuildConnectingBores(SwingStationSpec s)
        {
            var origins = SwingSubway.Origins;
            // Bores need at least two stations and a hull to measure from.
            if (origins.Count < 2 || s == null || s.hull == null) return;

            var h = s.hull;
            var st = s.stairConfig;
            var tr = s.train;
            float floor = h.floorY;
            float hall = st.hallHeight;
            float ceilY = floor + hall + 2f;
            float trackHalf = tr != null ? tr.trackHalf : 0f;
            // Same bore and ballast widths as the stubs BuildHall lays past each hall, so the bore
            // meets them without a step.
            float platW = (trackHalf + 10f) * 2f - 0.6f;
            float trackW = trackHalf * 2f - 0.6f;
            int built = 0;

            for (int i = 0; i + 1 < origins.Count; i++)
            {
                Vector3 a = origins[i], b = origins[i + 1];
                // A bore only runs along z. Stations more than one unit apart in x are treated as
                // being on different lines.
                if (Mathf.Abs(b.x - a.x) > 1f)
                {
                    Debug.LogWarning($"SWING SUBWAY: stations {i} and {i + 1} are not on one " +
                        $"line (x {a.x:0} vs {b.x:0}) — no bore built between them.");
                    continue;
                }
                // The bore starts where station a's far stub ends and stops where station b's near
                // stub begins.
                float from = a.z + h.Z1 + TunnelExt, to = b.z + h.Z0 - TunnelExt;
                float span = to - from;
                // Stubs that already meet or overlap leave no gap to fill.
                if (span <= 1f) continue;
                float cz = (from + to) * 0.5f;
                // Only x and y come from the origin; the bore's z is absolute, so its centre cz
                // is used directly as z.
                Vector3 o = new Vector3(a.x, a.y, 0);
                var host = new GameObject($"Bore_{i}_{i + 1}").transform;
                host.SetParent(_root, false);
                // Bed and ballast go through BoreFloor so the run past the first station gets its
                // breakable sections.
                BoreFloor("TunnelBed", o, 0, floor - 9.5f - 2f, cz, platW, 4f, span, SwingStationSurfaces.Grime, host);
                Slab("TunnelCeil",  o, 0, ceilY, cz, platW, 4f, span, SwingStationSurfaces.Grime, host);
                foreach (int side in new[] { -1, 1 })
                    Slab("TunnelWall", o, side * (trackHalf + 12f), floor - 9.5f + (hall + 9.5f) / 2f,
                         cz, 4f, hall + 9.5f, span, SwingStationSurfaces.Grime, host);
                BoreFloor("Ballast", o, 0, floor - 9.5f - 3.1f, cz, trackW, 3.2f, span,
                          SwingStationSurfaces.Grime, host);
                built++;
            }
            if (built > 0)
                Debug.Log($"[SWING] subway · {built} connecting bore(s) — the line is continuous");
        }

        // Every opening in the pavement must have a stair under it. Compares
        // the map's holes to the stairs built this session and names any
        // orphan.
        static void AuditOpenings()
        {
            var holes = SwingSubway.Holes;
            var tags = SwingSubway.HoleTags;
            int orphans = 0;
            for (int i = 0; i < holes.Count; i++)
            {
                var h = holes[i];
                bool has = false;
                // A stair's mouth lies inside the hole or close beside it.
                for (int k = 0; k < _stairMouths.Count && !has; k++)
                {
                    var m = _stairMouths[k];
                    // Match window: the mouth may lie up to 60 units outside the hole's rectangle
                    // on each axis and still count as serving it.
                    has = m.x > h.x0 - 60f && m.x < h.x1 + 60f &&
                          m.y > h.z0 - 60f && m.y < h.z1 + 60f;
                }
                if (!has)
                {
                    orphans++;
                    Debug.LogError("SWING SUBWAY: pavement opening with NO STAIR — " +
                        (i < tags.Count ? tags[i] : "?") + " at " +
                        $"x[{h.x0:0}..{h.x1:0}] z[{h.z0:0}..{h.z1:0}].");
                }
            }
            Debug.Log($"SWING SUBWAY: openings audit — {holes.Count} pavement holes, " +
                $"{_stairMouths.Count} stairs built, {orphans} orphan opening(s)." +
                (orphans == 0 ? " Every opening has a stair." : ""));
        }

        // One station: hall, train, entrances (duplicate mouths skipped),
        // street markers and landings.
        void Build(SwingStationSpec s, Vector3 o, int index)
        {
            // _root is replaced for each station; all Slab calls without a parent land under the
            // station being built.
            _root = new GameObject("SubwayStation" + index).transform;
            _root.SetParent(transform, false);
            SwingStationSurfaces.EnsureBuilt();

            var c = s.stairConfig;
            BuildHall(s, o, index);
            BuildTrain(s, o, index);

            var builtMouths = new List<Vector2>();
            int builtCount = 0, skippedCount = 0;
            foreach (var e in s.entrances)
            {
                var m2 = new Vector2(e.mouth.x, e.mouth.z);
                bool dup = false;
                foreach (var keep in builtMouths)
                    if ((keep - m2).sqrMagnitude < 0.01f) { dup = true; break; }
                if (dup)
                {
                    skippedCount++;
                    Debug.LogWarning($"SWING SUBWAY: entrance {e.id} duplicates an " +
                        $"earlier mouth at ({e.mouth.x}, {e.mouth.z}) — skipped.");
                    continue;
                }
                builtMouths.Add(m2);
                // Mouths are recorded in world-origin terms (origin plus local) so the audit can
                // compare them with the map's holes.
                BuildEntrance(s, c, e, o); BuildStreetMarker(c, e, o); _stairMouths.Add(new Vector2(o.x + e.mouth.x, o.z + e.mouth.z));
                builtCount++;
            }
            BuildLandings(s, c, o);
            Debug.Log($"SWING SUBWAY: station built — hull {s.hull.width}x{s.hull.depth}, " +
                $"{builtCount} entrances ({skippedCount} duplicate skipped), " +
                $"{(s.train != null ? s.train.carCount : 0)} cars, floor {s.hull.floorY}.");
            // The manifest covers only this station, since it walks _root.
            LogManifest();
        }

        /// <summary>
        /// A pole with a sign blade and a lit globe beside the mouth, so the
        /// entrance can be found from the street. The blade is lettered on
        /// both faces.
        /// </summary>
        void BuildStreetMarker(SwingStationSpec.StairConfig c, SwingStationSpec.Entrance e,
                               Vector3 o)
        {
            // A marker needs the first flight's direction to decide which way the blade faces.
            if (c == null || e == null || e.flight1 == null || e.mouth == null) return;
            var host = new GameObject($"EntranceMarker{e.id}").transform;
            host.SetParent(_root, false);
            float flightHalf = c.stairWidth * 0.5f + 1.5f;
            float tread = c.tread;
            Vector3 along = new Vector3(e.flight1.direction.x, 0, e.flight1.direction.z);
            // A vertical or zero flight direction gives no horizontal heading, so no marker is
            // built. The empty host is already parented at this point.
            if (along.sqrMagnitude < 1e-6f) return;
            along.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, along);
            Vector3 mouthPos = new Vector3(e.mouth.x, 0, e.mouth.z);
            // The sign of the mouth's offset across the flight decides which side the pole goes
            // on, pushing it away from the station's centre line.
            float side = Vector3.Dot(mouthPos, across) >= 0 ? 1f : -1f;
            // Beside the stair, on the side away from the station's centre line.
            Vector3 inner = mouthPos + along * (tread - 7f) + across * (side * (flightHalf + 8f));
            // The blade is 13 units wide across the flight and 1.8 thick along it. Using the
            // absolute axis components keeps it axis-aligned for flights along x or z.
            float SlabX = Mathf.Abs(across.x) * 13f + Mathf.Abs(along.x) * 1.8f;
            float SlabZ = Mathf.Abs(across.z) * 13f + Mathf.Abs(along.z) * 1.8f;
            Slab("EntrancePole", o, inner.x, 11f, inner.z, 2f, 22f, 2f, SwingStationSurfaces.Rail, host);
            Slab("EntrancePoleCap", o, inner.x, 23f, inner.z, 4f, 2f, 4f, SwingStationSurfaces.Rail, host);
            Slab("EntranceBlade", o, inner.x, 16f, inner.z, SlabX, 4.5f, SlabZ, SwingStationSurfaces.Grn, host);
            // Lettered on both sides: two plates with opposed normals.
            var bladeCenter = new Vector3(o.x + inner.x, o.y + 16f, o.z + inner.z);
            // Each face sits 0.12 units proud of the blade's surface so it does not z-fight with
            // the slab.
            Plate(host, "EntranceBladeFace", SwingStationSurfaces.SignFace.mat,
                  bladeCenter + along * ((Mathf.Abs(along.x) * SlabX + Mathf.Abs(along.z) * SlabZ) * 0.5f + 0.12f), along, 12.2f, 3.8f);
            Plate(host, "EntranceBladeFace", SwingStationSurfaces.SignFace.mat,
                  bladeCenter - along * ((Mathf.Abs(along.x) * SlabX + Mathf.Abs(along.z) * SlabZ) * 0.5f + 0.12f), -along, 12.2f, 3.8f);
            var globe = SwingPrimitives.Create(host, "EntranceGlobe",
                PrimitiveType.Sphere, SwingStationSurfaces.Globe.mat);
            // The globe's scale is given directly in world units, unlike Slab sizes, which are
            // divided by U.
            globe.position = new Vector3(o.x + inner.x, o.y + 25.5f, o.z + inner.z) / U;
            globe.localScale = Vector3.one * 1.0059172f;
            // Marked as a lamp so it behaves as breakable glass, and registered on the grid so it
            // darkens in a blackout.
            globe.gameObject.AddComponent<SwingCarGlass>().lamp = true;
            OnGrid(globe);
        }

        /// <summary>
        /// One vertical single-sided quad in world space, its normal along
        /// <paramref name="face"/>, built by hand so the facing is exact.
        /// A sign meant to be read from both sides is built from two of these.
        /// </summary>
        Transform Plate(Transform parent, string name, Material mat, Vector3 centre,
                        Vector3 face, float width, float height)
        {
            var across = new Vector3(face.x, 0, face.z);
            // A vertical face has no horizontal normal, so no plate is built and the caller gets
            // null.
            if (across.sqrMagnitude < 1e-6f) return null;
            across.Normalize();
            Vector3 horiz = Vector3.Cross(across, Vector3.up).normalized * (width * 0.5f);
            Vector3 drop = Vector3.up * (height * 0.5f);
            // Corners are in world units relative to the object's origin; centre is divided by U
            // separately when the object is placed.
            Vector3 bl = (-horiz - drop) / U, br = (horiz - drop) / U;
            Vector3 tl = (-horiz + drop) / U, tr = (horiz + drop) / U;
            // The winding decides which side shows; report an inverted plate.
            Vector3 wantNormal = Vector3.Cross(tl - bl, br - bl);
            if (Vector3.Dot(wantNormal.normalized, across) < 0.99f)
                Debug.LogError("SWING SUBWAY: " + name + " plate is inside-out — normal " +
                    $"{wantNormal.normalized} against face {across}. The sign will be " +
                    "invisible from the side it is meant to be read from.");
            var mesh = new Mesh { name = name + "_Mesh" };
            mesh.SetVertices(new List<Vector3> { bl, br, tl, tr });
            mesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            // Normals come from the winding, so they point the same way as the checked normal.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.position = centre / U;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        // A bore floor split in three: solid before and after, and around the
        // point past the first station's bore a run of short breakable
        // sections that BreakUnder can drop.
        void BoreFloor(string label,
                       Vector3 o, float x, float y, float z, float width,
                       float h, float depth, SwingStationSurfaces.Surface surf,
                       Transform parent)
        {
            // The breakable run is centred 1352 units past the first station's hull end, whichever
            // bore is being built.
            float next = SwingSubway.Origins[0].z + SwingSubway.Spec.hull.Z1 + 1352f;
            float lo = z - depth / 2f, hi = z + depth / 2f;
            // Both bounds are clamped into this piece. A piece that doesn't reach the run gets
            // holeLo == holeHi: no sections, and one solid slab covers the rest, because Slab
            // drops the zero-length one.
            float holeLo = Mathf.Clamp(next - 459.68002f, lo, hi);
            float holeHi = Mathf.Clamp(next + 459.68002f, lo, hi);
            Slab(label, o, x, y, (lo + holeLo) / 2, width, h, holeLo - lo, surf, parent);
            // Example: a run of ±459.68 fully inside the piece is 919.36 long, giving 34 sections
            // of 27.04.
            const float sec = 27.04f;
            for (float t = holeLo; t < holeHi; t += sec)
            {
                // The last section is cut short at holeHi rather than overrunning it.
                float e = Mathf.Min(holeHi, t + sec);
                var p = Slab(label, o, x, y, (t + e) / 2, width, h, e - t, surf, parent);
                // The registry is static and is only added to, so it spans every station built.
                breakableBed.Add(p);
            }
            Slab(label, o, x, y, (holeHi + hi) / 2, width, h, hi - holeHi, surf, parent);
        }

        // Drops the breakable bore sections near z; bed sections fall apart
        // as they go.
        internal static void BreakUnder(float z)
        {
            for (int i = 0; i < breakableBed.Count; i++)
            {
                var p = breakableBed[i];
                // Skips destroyed pieces and pieces already dropped, so repeated calls don't
                // animate a section twice.
                if (!p || !p.gameObject.activeSelf) continue;
                // z is compared with the section's world-space z. Only sections whose centre is
                // within 7 of it drop.
                if (Mathf.Abs(p.position.z - z) >= 7f) continue;
                // Only bed sections get the falling animation; ballast sections simply vanish.
                if (p.name == "TunnelBed")
                    p.GetComponentInParent<SwingSubwayEntrance>().StartCoroutine(FallPanel(p));
                p.gameObject.SetActive(false);
            }
        }

        internal static void RestoreBed()
        {
            // Destroyed entries are pruned first so the loop below never touches a dead transform.
            breakableBed.RemoveAll(t => !t);
            foreach (var p in breakableBed) p.gameObject.SetActive(true);
        }

        internal static void OpenMiddle(bool open)
        {
            // The roof object is active while the roof is shut.
            if (middleRoof) middleRoof.gameObject.SetActive(!open);
        }

        // Opens or shuts the breakaway part of the first station's platform;
        // with crumble the opened plate falls apart.
        internal static void OpenSouth(bool open, bool crumble = false)
        {
            // Does nothing when the plate is missing or already in the requested state, so a
            // repeated open doesn't start a second fall.
            if (!southPlate || southPlate.gameObject.activeSelf != open) return;
            if (crumble && open)
                southPlate.GetComponentInParent<SwingSubwayEntrance>().StartCoroutine(FallPanel(southPlate));
            southPlate.gameObject.SetActive(!open);
        }

        // The hidden plate is replaced by two half-size copies that drop,
        // spread and tumble, shrink away at the end and are destroyed.
        static IEnumerator FallPanel(Transform plate)
        {
            var halves = new Transform[2];
            var start = new Vector3[2];
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1 : 1;
                // Clones keep the plate's mesh and material. Their colliders are turned off so the
                // falling pieces don't push anything.
                var half = Object.Instantiate(plate, plate.parent);
                half.name = "Broken platform slab";
                var col = half.GetComponent<Collider>();
                if (col) col.enabled = false;
                half.localScale = Vector3.Scale(plate.localScale, new Vector3(0.5f, 1, 1));
                // Each half is half as wide and shifted a quarter of the plate's world width, so
                // together the halves cover the plate exactly.
                half.position += plate.right * (s * plate.lossyScale.x * 0.25f);
                start[i] = half.position;
                halves[i] = half;
            }
            // One frame's wait lets the caller hide the original before the loop checks its state.
            yield return null;
            float t = 0;
            // The animation ends early if the plate is restored or destroyed. Either way the
            // halves are removed below.
            while (t < 1.5f && plate && !plate.gameObject.activeSelf)
            {
                t += Time.deltaTime;
                for (int i = 0; i < 2; i++)
                {
                    var half = halves[i];
                    if (!half) continue;
                    float s = i == 0 ? -1 : 1;
                    // Drop follows 2.2·t + 5·t², so at t = 1 a half has fallen 7.2 world units and
                    // drifted 1 unit sideways.
                    half.position = start[i] + Vector3.down * (2.2f * t + 5 * t * t) + plate.right * (s * t);
                    half.rotation = plate.rotation * Quaternion.Euler(t * (i == 0 ? 12 : -16), 0, s * t * 62);
                    half.localScale = Vector3.Scale(plate.localScale, new Vector3(0.5f, 1, 1)) *
                        (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.15f, 1.5f, t)));
                }
                yield return null;
            }
            foreach (var half in halves) if (half) Object.Destroy(half.gameObject);
        }

        // A panel with a breakaway centre: four solid strips around a middle
        // piece of <paramref name="halfX"/> by <paramref name="halfZ"/>
        // half-size, which is built under its own parent and returned.
        Transform BreakPanel(string label, Vector3 o, float x, float y,
                             float w, float d, float halfX, float halfZ,
                             SwingStationSurfaces.Surface surface, Transform parent)
        {
            // Clamping keeps the middle inside the panel, so strip sizes never go negative. A
            // strip that ends up zero-sized is dropped by Slab.
            halfX = Mathf.Min(halfX, w * 0.5f);
            halfZ = Mathf.Min(halfZ, d * 0.5f);
            foreach (int s in new[] { -1, 1 })
            {
                float l = d * 0.5f - halfZ; // depth of each end strip
                float k = w * 0.5f - halfX;
                // Example: w = 100, d = 200, halfX = 20, halfZ = 30 gives end strips 100 × 70 at z
                // ±65, and side strips 30 × 60 at x ±35 from the centre.
                Slab(label, o, x, y, s * (halfZ + l * 0.5f), w, 4f, l, surface, parent);
                Slab(label, o, x + s * (halfX + k * 0.5f), y, 0f, k, 4f, halfZ * 2f, surface, parent);
            }
            // The middle piece gets its own parent, which the returned handle can switch off
            // without touching the strips. The panel is always centred at z = 0 of o.
            var cut = new GameObject("Breakaway " + label + "~nomerge").transform;
            cut.SetParent(parent, false);
            return Slab(label, o, x, y, 0f, halfX * 2f, 4f, halfZ * 2f, surface, cut);
        }

        // ------------------------------------------------------------- hull --
        // The platform hall: two platforms either side of the track bed,
        // rails, ceiling, tiled side walls broken at the stair docks, end
        // walls, fittings, props, tunnel stubs and portals at both ends.
        void BuildHall(SwingStationSpec s, Vector3 o, int index)
        {
            var h = s.hull;
            var t = s.train;
            var c = s.stairConfig;
            // The hall is sized from the track width, so with no train spec there is no hall.
            if (t == null) return;

            var host = new GameObject("Hall").transform;
            host.SetParent(_root, false);
            float floor = h.floorY, hall = c.hallHeight, hTop = hall + 8f;
            float mid = floor + hall / 2f, ceilY = floor + hall + 2f, lz = h.Z1 - h.Z0;
            float trackHalf = t.trackHalf;
            // Each platform runs from 4 units inside the hull wall to the track edge.
            float lx0 = h.X0 + 4f, lx1 = -trackHalf, rx0 = trackHalf, rx1 = h.X1 - 4f;
            float leftW = lx1 - lx0, rightW = rx1 - rx0;
            float leftC = (lx0 + lx1) / 2f, rightC = (rx0 + rx1) / 2f;
            float trackW = trackHalf * 2f - 0.6f;
            float platW = (trackHalf + 10f) * 2f - 0.6f;

            // Platforms. The first station's right platform has a breakaway
            // middle.
            Slab("PlatformL", o, leftC, floor - 2, 0, leftW, 4f, lz, SwingStationSurfaces.Floor, host);
            // Only station 0 gets the breakaway platform that OpenSouth controls.
            if (index == 0)
            {
                // The returned handle is the hidden-on-open middle piece, 0.78 of the platform
                // width and 62.19 long.
                southPlate = BreakPanel("PlatformR", o, rightC, floor - 2f, rightW, lz,
                    rightW * 0.39f, 31.096f, SwingStationSurfaces.Floor, host);
            }
            else
            {
                Slab("PlatformR", o, rightC, floor - 2, 0, rightW, 4f, lz, SwingStationSurfaces.Floor, host);
            }
            // Platform edge strips.
            foreach (int side in new[] { -1, 1 })
            {
                Slab("PlatformEdge", o, side * (trackHalf + 4f), floor + 0.36f, 0,
                     7f, 0.6f, lz, SwingStationSurfaces.Nose, host);
            }
            // Track bed.
            Slab("TrackBed", o, 0, floor - 11.5f, 0, trackW, 4, lz, SwingStationSurfaces.Grime, host);
            // Two running rails.
            foreach (float rx in new float[] { -4.85f, 4.85f })
            {
                Slab("Rail", o, rx, floor - 9.5f + 0.94f, 0, 2.4f, 1.6f, lz, SwingStationSurfaces.Rail, host);
            }
            // Grimy face under the platform nosing
            foreach (int side in new[] { -1, 1 })
            {
                Slab("Fascia", o, side * (trackHalf + 1f - 0.18f), floor - 4.75f, 0,
                     2f, 11.5f, lz, SwingStationSurfaces.Grime, host);
            }
            // Ceiling; the middle station's has a breakaway centre.
            if (index == SwingSubway.Origins.Count / 2)
                middleRoof = BreakPanel("HallCeiling", o, 0, ceilY, h.X1 - h.X0, lz,
                    57.460003f, 60.840004f, SwingStationSurfaces.Ceil, host);
            else
                Slab("HallCeiling", o, 0, ceilY, 0, h.X1 - h.X0, 4, lz, SwingStationSurfaces.Ceil, host);

            // Tiled side walls, split around the stair docks on their side.
            foreach (float x in new[] { h.X0 + 2f, h.X1 - 2f })
            {
                var sides = new List<Vector2>();
                foreach (var e in s.entrances)
                {
                    // Only docks on this wall's side of x = 0 cut a gap in it.
                    if (!(x < 0 ? e.dock.x < 0 : e.dock.x > 0)) continue;
                    float half = c.stairWidth * 0.5f;
                    // The gap is the stair width plus 2 units each side, along z.
                    Vector2 span = new Vector2(e.dock.z - half - 2f, e.dock.z + half + 2f);
                    bool seen = false;
                    foreach (var w in sides)
                        if (Mathf.Abs(w.x - span.x) < 0.01f) seen = true;
                    if (!seen) sides.Add(span);
                }
                // Walls are laid from Z0 toward Z1 between gaps, so the gaps must be in order.
                sides.Sort((a, b) => a.x.CompareTo(b.x));
                float at = h.Z0; int part = 0;
                foreach (var gap in sides)
                {
                    // A gap starting at or before the current position adds no wall, only moves
                    // the position past it.
                    if (gap.x > at)
                        Slab($"HallSide{part++}", o, x, mid, (at + gap.x) / 2f,
                             4f, hTop, gap.x - at, SwingStationSurfaces.Tile, host);
                    at = gap.y;
                }
                // The last wall piece runs from the end of the final gap to Z1.
                if (h.Z1 > at)
                    Slab($"HallSide{part}", o, x, mid, (at + h.Z1) / 2f, 4f, hTop,
                         h.Z1 - at, SwingStationSurfaces.Tile, host);
            }
            // A floor threshold from the platform out to each dock.
            var dockDone = new List<Vector2>();
            foreach (var e in s.entrances)
            {
                var key = new Vector2(e.dock.x, e.dock.z);
                bool dup = false;
                foreach (var w in dockDone)
                    if ((w - key).sqrMagnitude < 0.01f) dup = true;
                if (dup) continue;
                dockDone.Add(key);
                // The threshold spans from the platform's outer edge to the hull wall on the
                // dock's side, with 1.2 units of overlap on each axis to hide seams.
                float from = e.dock.x < 0 ? lx0 : rx1;
                float out_ = e.dock.x < 0 ? h.X0 : h.X1;
                float cx = (from + out_) / 2f;
                float w2 = Mathf.Abs(out_ - from) + 1.2f;
                Slab("DockThreshold", o, cx, floor - 2f, e.dock.z, w2, 4f, c.stairWidth + 1.2f,
                     SwingStationSurfaces.Floor, host);
            }
            // End walls over both platforms.
            foreach (float fz in new[] { h.Z0 + 2f, h.Z1 - 2f })
            {
                Slab("HallEndL", o, (h.X0 + lx1) / 2f, mid, fz, lx1 - h.X0, hTop, 4f,
                     SwingStationSurfaces.Tile, host);
                Slab("HallEndR", o, (rx1 + h.X1) / 2f, mid, fz, h.X1 - rx1, hTop, 4f,
                     SwingStationSurfaces.Tile, host);
            }

            BuildFittings(s, o, host, floor, hall, trackHalf, leftC, rightC, rightW);
            BuildProps(s, o, host);

            // Tunnel past both ends so the track never stops at a wall.
            foreach (int n in new[] { -1, 1 })
            {
                // Stubs are centred half their length beyond each hull end, so they start flush
                // with the hall.
                float cz = n < 0 ? h.Z0 - TunnelExt / 2f : h.Z1 + TunnelExt / 2f;
                Slab("TunnelBed", o, 0, floor - 11.5f, cz, platW, 4, TunnelExt, SwingStationSurfaces.Grime, host);
                Slab("TunnelCeil", o, 0, ceilY, cz, platW, 4, TunnelExt, SwingStationSurfaces.Grime, host);
                foreach (int side in new[] { -1, 1 })
                    Slab("TunnelWall", o, side * (trackHalf + 12f), floor - 9.5f + (hall + 9.5f) / 2f,
                         cz, 4, hall + 9.5f, TunnelExt, SwingStationSurfaces.Grime, host);
            }
            // Ballast under the track.
            Slab("Ballast", o, 0, floor - 9.5f - 3.1f, 0, trackW, 3.2f, lz + 28f,
                 SwingStationSurfaces.Grime, host);
            // Tunnel portals at both ends: two jambs and a header.
            float archIn = trackHalf + 12f;
            // Each jamb fills from the tunnel wall out to 14 units beyond the hull's side.
            float archOut = (h.X1 - h.X0 + 28f) / 2f - archIn;
            float archTop = hall + 9.5f + 8f;
            float archMid = floor - 9.5f + archTop / 2f;
            foreach (float portalZ in new[] { h.Z0 - 14f, h.Z1 + 14f })
            {
                foreach (int s2 in new[] { -1, 1 })
                    Slab("Portal", o, s2 * (archIn + archOut / 2), archMid, portalZ, archOut,
                         archTop, 3f, SwingStationSurfaces.Grime, host);
                Slab("PortalHeader", o, 0, floor + hall + 4, portalZ, archIn * 2, 8f, 3f,
                     SwingStationSurfaces.Grime, host);
            }
        }

        // ------------------------------------------------------------ train --
        //
        // The parked train: cars with deck and roof, cab ends with headlights
        // on the outer cars, open gangways between cars, window bays, sliding
        // door leaves, lamp strips and seats. The door leaves are handed to
        // SwingSubwayTrain.
        void BuildTrain(SwingStationSpec s, Vector3 o, int index)
        {
            var t = s.train;
            var h = s.hull;
            // With no cars there is nothing to register with SwingSubwayTrain.
            if (t == null || t.carCount <= 0) return;

            var host = new GameObject("Train").transform;
            host.SetParent(_root, false);
            // Every door leaf, for SwingSubwayTrain to slide.
            var leafLive = new List<SwingSubwayTrain.Leaf>(32);

            float floor = h.floorY;
            float carLen = t.carLength, hgtC = t.carHeight, wC = t.carWidth;
            // Only the exact string "open" starts the doors open; any other value starts them
            // shut.
            bool doorsOpen = t.doorState == "open";

            for (int ci = 0; ci < t.carCount; ci++)
            {
                var car = new GameObject("Car" + (ci + 1)).transform;
                car.SetParent(host, false);
                float cz = t.CarZ(ci);
                Vector3 c = new Vector3(o.x, o.y, o.z + cz);

                // Car floor and roof.
                Slab("Deck", c, 0, floor - 1, 0, wC, 2, carLen, SwingStationSurfaces.CarFloor, car);
                Slab("Roof", c, 0, floor + hgtC, 0, wC, 2, carLen, SwingStationSurfaces.Grime, car);

                // Cab end with door, windscreen, band and headlights on the
                // outer ends of the first and last car.
                int end = ci == 0 ? -1 : ci == t.carCount - 1 ? 1 : 0;
                if (end != 0)
                {
                    float nz = end * (carLen / 2 - 1f);
                    float cabZ = nz + end * 1.05f;
                    Slab("CabEnd", c, 0, floor + hgtC / 2, nz, wC, hgtC, 2f,
                         SwingStationSurfaces.Car, car);
                    Slab("CabDoor", c, 0, floor + hgtC / 2, cabZ, wC - 3f, hgtC - 4f, 0.55f,
                         SwingStationSurfaces.Door, car);
                    Slab("Windscreen", c, 0, floor + hgtC - 7.1f, cabZ + end * 0.34f,
                         wC - 7f, 8.5f, 0.72f, SwingStationSurfaces.Glass, car);
                    Slab("CabBand", c, 0, floor + 5.6f, cabZ + end * 0.38f,
                         8f, 2.4f, 0.76f, SwingStationSurfaces.Car, car);
                    foreach (float hx in new float[] { -wC * 0.31f, wC * 0.31f })
                    {
                        var hl = Slab("Headlight", c, hx, floor + 6.2f, cabZ + end * 0.42f, 2.6f, 2.6f, 0.82f,
                                      SwingStationSurfaces.Glow, car);
                        // The glass behaviour is added only when the headlight came out with a
                        // collider.
                        var glass = hl != null ? hl.GetComponent<Collider>() : null;
                        if (glass != null)
                            hl.gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, true, true);
                    }
                }
                // Every car but the last gets a gangway bridging the gap to the next car.
                if (ci < t.carCount - 1)
                {
                    // Open gangway to the next car.
                    float gapLen = t.carGap + 2f;
                    // The gangway is centred in the gap, half a car plus half a gap from this
                    // car's centre.
                    float gc = carLen / 2f + t.carGap / 2f;
                    Slab("GangFloor", c, 0, floor - 1, gc, wC, 2, gapLen, SwingStationSurfaces.CarFloor, car);
                    Slab("GangRoof", c, 0, floor + hgtC, gc, wC, 2, gapLen, SwingStationSurfaces.Grime, car);
                    Slab("GangL", c, -wC / 2 + 1f, floor + hgtC / 2, gc, 2, hgtC, gapLen,
                         SwingStationSurfaces.Car, car);
                    Slab("GangR", c, wC / 2 - 1f, floor + hgtC / 2, gc, 2, hgtC, gapLen,
                         SwingStationSurfaces.Car, car);
                }

                // Both car sides: a central pier, window bays front and back,
                // and two door openings with sliding leaves.
                foreach (int side in new[] { -1, 1 })
                {
                    float px = side * (wC / 2 - 1f);
                    float jamb = side * (wC / 2 + 1.2f);
                    float drape = side * (wC / 2 + 2.25f);
                    float wallX = side * (wC / 2 + 0.25f);
                    Slab("Pier", c, px, floor + hgtC / 2, 0, 2, hgtC, 8,
                         SwingStationSurfaces.Car, car);
                    // Window bays run from each car end to 34 units from the centre, leaving the
                    // middle for the pier and the two doors at ±19.
                    foreach (var seg in new[] { new Vector2(-carLen / 2, -34), new Vector2(34, carLen / 2) })
                    {
                        float len = seg.y - seg.x;
                        float cseg = (seg.x + seg.y) / 2f;
                        Slab("BayLo", c, px, floor + 2.5f, cseg, 2, 5f, len, SwingStationSurfaces.Car, car);
                        Slab("BayHi", c, px, floor + hgtC - 2f, cseg, 2, 4f, len, SwingStationSurfaces.Car, car);
                        Slab("Mullion", c, px, floor + 12.5f, seg.x + 1.5f, 2, hgtC - 9f, 3f, SwingStationSurfaces.Car, car);
                        Slab("Mullion", c, px, floor + 12.5f, seg.y - 1.5f, 2, hgtC - 9f, 3f, SwingStationSurfaces.Car, car);
                        Slab("BayGlass", c, wallX, floor + 12.5f, cseg, 0.25f, 14f, len - 6f,
                             SwingStationSurfaces.Glass, car);
                    }
                    foreach (float dz in new[] { -19f, 19f })
                    {
                        Slab("OverDoor", c, px, floor + 17.4f + (hgtC - 17.4f) / 2f, dz,
                             2, hgtC - 17.4f, 30f, SwingStationSurfaces.Car, car);
                        Slab("UnderDoor", c, px, floor + 0.4f, dz, 2, 0.8f, 30f,
                             SwingStationSurfaces.Car, car);
                        // The sill bridges from the car side to the platform edge at trackHalf, so
                        // there is no gap under the door.
                        float pit = t.trackHalf - wC / 2f + 1.2f;
                        float sx = side * (wC / 2f + pit / 2f - 0.6f);
                        Slab("Sill", c, sx + side * 0.2f, floor - 0.17f, dz,
                             pit + 0.8f, 0.34f, 34f, SwingStationSurfaces.CarFloor, car);
                        float w = side * (wC / 2f + 1.48f);
                        foreach (float jz in new[] { dz - 15.2f, dz + 15.2f })
                            Slab("DoorJamb", c, w, floor + (hgtC - 5.6f) / 2f + 1.15f, jz,
                                 2.5f, hgtC - 5.6f, 1.9f, SwingStationSurfaces.Rail, car);
                        Slab("DoorSill", c, w, floor + 0.7f, dz, 2.5f, 1.4f, 32f,
                             SwingStationSurfaces.Rail, car);
                        Slab("DoorHead", c, w, floor + hgtC - 2.2f, dz, 2.5f, 1.9f, 32f,
                             SwingStationSurfaces.Rail, car);
                        // Lamp above the door.
                        Slab("DoorLamp", c, side * (wC / 2f + 1.72f), floor + hgtC - 1.25f, dz,
                             1.4f, 0.8f, 6f, SwingStationSurfaces.Glow, car);
                        // Two leaves, each offset from the door centre by the
                        // open or closed distance.
                        float doorVis = doorsOpen ? 17.3f : DoorClosedZ;
                        var leaf = new GameObject($"Door_{(side < 0 ? "L" : "R")}_{dz:0}").transform;
                        leaf.SetParent(car, false);
                        foreach (int sign in new[] { -1, 1 })
                        {
                            var half = new GameObject(sign < 0 ? "LeafA" : "LeafB").transform;
                            half.SetParent(leaf, false);
                            // Each half is registered with the direction it slides in: sign −1
                            // toward −z, +1 toward +z.
                            leafLive.Add(new SwingSubwayTrain.Leaf { t = half, sign = sign });
                            float doorZ = dz + sign * doorVis;
                            Slab("LeafLo", c, jamb, floor + 2.5f, doorZ,
                                 2.15f, 5f, 13.8f, SwingStationSurfaces.Door, half);
                            Slab("LeafHi", c, jamb, floor + 15f, doorZ,
                                 2.15f, 4f, 13.8f, SwingStationSurfaces.Door, half);
                            Slab("LeafGlass", c, drape, floor + 9.5f, doorZ + sign * 1.7f,
                                 0.25f, 8f, 9.5f, SwingStationSurfaces.Glass, half);
                        }
                    }
                    // Lamp strip along the side.
                    Slab("SideStrip", c, side * (wC / 2f + 0.4f), floor + 18f, -46f,
                         1.5f, 5f, 34f, SwingStationSurfaces.Glow, car);
                }

                // Full-length lamp band under the roof.
                Slab("CarLight", c, 0, floor + hgtC - 1.6f, 0, 6, 1, carLen - 10,
                     SwingStationSurfaces.Glow, car);
                // Bench line along one side.
                for (int r = -1; r <= 1; r++)
                    Slab("Seats", c, wC / 2f - 3f, floor + 3.6f, r * 38f,
                         4f, 1.6f, 32f, SwingStationSurfaces.Door, car);
            }
            // The starting offset here must match the doorVis used to place the leaves above.
            SwingSubwayTrain.Register(
                index, host, leafLive,
                doorsOpen ? 17.3f : DoorClosedZ,
                o, h, t);
        }

        // ------------------------------------------------------------ props --
        void BuildProps(SwingStationSpec s, Vector3 o, Transform g)
        {
            var h = s.hull;
            float floor = h.floorY;

            // One EXIT sign with a lit face per dock line and side.
            var exitDone = new List<Vector2>();
            foreach (var e in s.entrances)
            {
                // Keyed by wall side and dock z, so two entrances sharing a dock line get one
                // sign.
                var key = new Vector2(Mathf.Sign(e.dock.x), e.dock.z);
                bool dup = false;
                foreach (var w in exitDone) if ((w - key).sqrMagnitude < 0.01f) dup = true;
                if (dup) continue;
                exitDone.Add(key);
                int side = e.dock.x < 0 ? -1 : 1;
                float ex = side * (h.X1 - 5f), ey = floor + 22.5f;
                Slab("ExitSign", o, ex, ey, e.dock.z, 1f, 5.8f, 16f,
                     SwingStationSurfaces.ExitBack, g);
                var panel = SwingPrimitives.Create(g, "ExitFace",
                    PrimitiveType.Cube, SwingStationSurfaces.ExitFace.mat);
                panel.position = new Vector3(o.x + ex - side * 0.56f, o.y + ey,
                                             o.z + e.dock.z) / U;
                panel.localScale = new Vector3(0.12f, 5f, 15.2f) / U;
                // ExitFace is in Breaks, so the face always gets the lamp glass. It is created
                // here because it is a hand-placed cube, not a Slab.
                if (Breaks.Contains("ExitFace"))
                    panel.gameObject.AddComponent<SwingCarGlass>().lamp = true;
            }

            // Four platform waste bins: a drum, a rim and a dish top.
            foreach (int side in new[] { -1, 1 })
            {
                foreach (float bz in new[] { -105f, 105f })
                {
                    float bx = side * (h.X1 - 11f);
                    Oct("BinBody", o, bx, floor + 4.1f, bz, 3.25f, 3.65f, 8.2f, SwingStationSurfaces.Bin, g);
                    Oct("BinRim", o, bx, floor + 8.28f, bz, 3.55f, 3.55f, 0.65f, SwingStationSurfaces.Bin, g);
                    Oct("BinTop", o, bx, floor + 8.66f, bz, 2.65f, 2.65f, 0.18f, SwingStationSurfaces.BinTop, g);
                }
            }
        }

        // 8-sided centred cylinder/cone with caps, single-sided, with a mesh
        // collider.
        void Oct(string name, Vector3 o,
                 float x, float y, float z, float rTop, float rBot, float hgt,
                 SwingStationSurfaces.Surface surf, Transform parent)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            var uv = new List<Vector2>();
            float y2 = hgt * 0.5f;
            // Nine rings for eight sides: the seam vertex is repeated so its UV can run from 0 to
            // 1.
            for (int k = 0; k <= 8; k++)
            {
                float a = (k / 8f) * Mathf.PI * 2f;
                float sx = Mathf.Sin(a), cx = Mathf.Cos(a);
                v.Add(new Vector3(rTop * sx, y2, rTop * cx));
                v.Add(new Vector3(rBot * sx, -y2, rBot * cx));
                uv.Add(new Vector2(k / 8f, 1f));
                uv.Add(new Vector2(k / 8f, 0f));
            }
            for (int k = 0; k < 8; k++)
            {
                int i = k * 2, j = i + 1, p = i + 2, q = i + 3;
                // Side winding faces outward for the sin/cos ordering used above. The faces are
                // single-sided, so reversing it would turn the drum inside out.
                tri.Add(i); tri.Add(j); tri.Add(p);
                tri.Add(p); tri.Add(j); tri.Add(q);
            }
            int ct = v.Count;
            v.Add(new Vector3(0, y2, 0));
            uv.Add(new Vector2(.5f, .5f));
            int cb = v.Count;
            v.Add(new Vector3(0, -y2, 0));
            uv.Add(new Vector2(.5f, .5f));
            for (int k = 0; k < 8; k++)
            {
                // Top cap fans from ct over the top ring; bottom cap from cb over the bottom ring,
                // wound the other way so it faces down.
                tri.Add(ct); tri.Add(k * 2); tri.Add(k * 2 + 2);
                tri.Add(cb); tri.Add(k * 2 + 3); tri.Add(k * 2 + 1);
            }

            var mesh = new Mesh { name = name + "_Mesh" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = surf.mat;
            // Vertices are in source units; the transform scales them down.
            go.transform.position = new Vector3(o.x + x, o.y + y, o.z + z) / U;
            go.transform.localScale = Vector3.one / U;
            // Collider uses the same mesh, so it also picks up the 1/U scale.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // ---------------------------------------------------------- fittings --
        // Ceiling luminaires over both platforms, and columns with roof beams,
        // kept clear of the stair docks and the train doors.
        void BuildFittings(SwingStationSpec s, Vector3 host, Transform g,
                           float floor, float hall, float trackHalf,
                           float leftC, float rightC, float platW)
        {
            var h = s.hull;
            var t = s.train;
            var c = s.stairConfig;
            float Z0 = h.Z0, Z1 = h.Z1;

            var doorZ = new List<float>();
            // Counts as near when within half the stair width plus pad of any dock's z, on either
            // side of the hall.
            bool NearAccess(float z, float pad)
            {
                foreach (var e in s.entrances)
                    if (Mathf.Abs(z - e.dock.z) < c.stairWidth / 2 + pad) return true;
                return false;
            }
            bool NearDoor(float z, float pad)
            {
                // Doors are 30 wide, so 18 plus pad keeps a fitting clear of the opening.
                foreach (float dz in doorZ) if (Mathf.Abs(z - dz) < 18f + pad) return true;
                return false;
            }
            // Door centres sit at ±19 from each car's centre, the same offsets BuildTrain uses.
            for (int ci = 0; ci < t.carCount; ci++)
                foreach (float off in new float[] { -19f, 19f })
                    doorZ.Add(t.CarZ(ci) + off);

            foreach (int side in new[] { -1, 1 })
            {
                float px = side < 0 ? leftC : rightC;

                // Luminaires: a frame with a thin lit face under it.
                for (float lz = Z0 + 30; lz < Z1 - 18; lz += 48)
                {
                    if (NearAccess(lz, 20)) continue;
                    float ytop = floor + hall - 0.4f;
                    Slab("LampFrame", host, px, ytop - 0.1f, lz, 16f, 0.34f, 4.5f,
                         SwingStationSurfaces.Rail, g);
                    Slab("Lamp", host, px, ytop - 0.36f, lz, 15f, 0.08f, 3.5f,
                         SwingStationSurfaces.Glow, g);
                }

                // Columns beside the track, each with a beam across the
                // platform under the ceiling.
                float armY = floor + hall - 2.2f;
                float cx = side * (trackHalf + 9f);
                for (float cz = Z0 + 38; cz < Z1 - 30; cz += 58)
                {
                    if (NearAccess(cz, 28) || NearDoor(cz, 10)) continue;
                    Slab("Column", host, cx, floor + (hall - 3f) * 0.5f, cz,
                         3.6f, hall - 3f, 3.6f, SwingStationSurfaces.Rail, g);
                    // platW here is the right platform's width, passed in for both sides.
                    Slab("Beam", host, px, armY, cz, platW - 8f, 2.2f, 3.2f,
                         SwingStationSurfaces.Rail, g);
                }
            }
        }

        // ------------------------------------------------------------ stairs --
        //
        // Each entrance is two flights split at a landing: flight 1 runs
        // down from the street mouth, flight 2 from the landing to the hall.

        // Flight 1 of an entrance, open at the street mouth.
        void BuildEntrance(SwingStationSpec s, SwingStationSpec.StairConfig c,
                           SwingStationSpec.Entrance e, Vector3 o)
        {
            var host = new GameObject($"Entrance_{e.id}").transform;
            host.SetParent(_root, false);
            // Flight 1 always has the open street mouth; flight 2 never does.
            Treads(host, o, c, e.flight1, true);
            Soffit(host, o, c, e.flight1, true);
        }

        // One landing per distinct landing centre: floor, ceiling, two lamps,
        // walls on every side no flight uses, and flight 2 down to the hall.
        void BuildLandings(SwingStationSpec s, SwingStationSpec.StairConfig c, Vector3 host)
        {
            // Entrances that share a landing centre share one landing. Keys are exact float
            // positions, so centres must match exactly.
            var byLanding = new Dictionary<Vector2, List<SwingStationSpec.Entrance>>();
            foreach (var e in s.entrances)
            {
                var key = new Vector2(e.landingCenter.x, e.landingCenter.z);
                if (!byLanding.TryGetValue(key, out var list))
                    byLanding[key] = list = new List<SwingStationSpec.Entrance>();
                list.Add(e);
            }
            int lid = 0;
            foreach (var land in byLanding)
            {
                var g = new GameObject($"Landing_{lid++}").transform;
                g.SetParent(_root, false);
                var center = land.Key;
                var pair = land.Value;
                float half = c.landingSize / 2, wt = c.wallThickness;
                Slab("LandingFloor", host, center.x,
                     c.midLandingY - c.slabThickness / 2, center.y,
                     c.landingSize, c.slabThickness, c.landingSize, SwingStationSurfaces.Floor, g);
                // Ceiling at head height over the landing, never above the
                // street slab.
                float landingCeilY = Mathf.Min(SlabY, c.midLandingY + Head);
                Slab("LandingCeiling", host, center.x, landingCeilY, center.y,
                     c.landingSize, c.slabThickness, c.landingSize,
                     SwingStationSurfaces.Ceil, g);
                // Two lamps under the ceiling.
                float fzAt(float side) => center.y + side * half * 0.32f;
                foreach (int side in new[] { -1, 1 })
                {
                    float v = fzAt(side);
                    Slab("LandingLampFrame", host, center.x,
                         landingCeilY - 0.35f, v, 11f, 0.34f, 5.5f,
                         SwingStationSurfaces.Rail, g);
                    Slab("LandingLamp", host, center.x,
                         landingCeilY - 0.61f, v, 10f, 0.08f, 4.5f,
                         SwingStationSurfaces.Glow, g);
                }

                // Walls on the sides not taken by the end of a flight 1 or
                // the start of a flight 2.
                var taken = new HashSet<int>();
                foreach (var e in pair)
                {
                    // Flight 1 arrives moving along its direction, so it enters through the
                    // landing side opposite that direction.
                    taken.Add(Side(-e.flight1.direction.x, -e.flight1.direction.z)); // end of flight 1
                    taken.Add(Side(e.flight2.direction.x, e.flight2.direction.z));   // start of flight 2
                }
                float landTopY = Mathf.Min(SlabY, c.midLandingY + Head);
                float landRise = landTopY - c.midLandingY;
                float midY = (landTopY + c.midLandingY) / 2;
                // Walls are built only on the sides no flight reaches.
                for (int k = 0; k < 4; k++)
                {
                    if (taken.Contains(k)) continue;
                    float ox = k == 2 ? -1f : k == 0 ? 1f : 0f;
                    float oz = k == 3 ? -1f : k == 1 ? 1f : 0f;
                    // The wall is pulled 0.35 in from the landing edge to overlap the floor and
                    // close the seam.
                    float off = half + wt * 0.5f - 0.35f;
                    Slab($"LandingWall{k}", host, center.x + ox * off, midY,
                         center.y + oz * off,
                         ox != 0f ? wt : c.landingSize + wt * 2f, landRise,
                         oz != 0f ? wt : c.landingSize + wt * 2f,
                         SwingStationSurfaces.Tile, g);
                }

                // Only the first entrance's flight 2 is built. Entrances sharing the landing are
                // taken to share the flight down.
                Treads(g, host, c, pair[0].flight2, false);
                Soffit(g, host, c, pair[0].flight2, false);
            }
        }

        // Integer quadrant: 0 = +x, 1 = +z, 2 = −x, 3 = −z.
        static int Side(float dx, float dz)
        {
            // Ties go to z: a perfect diagonal counts as ±z.
            if (Mathf.Abs(dx) > Mathf.Abs(dz)) return dx > 0 ? 0 : 2;
            return dz > 0 ? 1 : 3;
        }

        // One flight: tread slabs with nosing strips, a sloped collider for
        // walking, handrails with posts, and the side walls, which stand
        // taller along the open mouth.
        void Treads(Transform g, Vector3 host, SwingStationSpec.StairConfig c,
                    SwingStationSpec.Flight f, bool hasOpenMouth)
        {
            // At least one step, even for a zero or negative count.
            int steps = Mathf.Max(1, Mathf.RoundToInt(c.stepsPerFlight));
            Vector3 start = f.start.V(f.topY), end = f.end.V(f.bottomY);
            // Flights are taken to run along x or z. A diagonal direction is sized as if it ran
            // along z.
            bool xAxis = Mathf.Abs(f.direction.x) > 0.5f;
            for (int i = 0; i < steps; i++)
            {
                float u0 = (float)i / steps, u1 = (float)(i + 1) / steps;
                Vector3 mid = Vector3.Lerp(start, end, (u0 + u1) / 2);
                // Each tread's top sits at the flight's height at that step's midpoint.
                Slab($"Tread{i}", host,
                     mid.x, mid.y - c.riser / 2, mid.z,
                     xAxis ? c.tread : c.stairWidth,
                     c.riser,
                     xAxis ? c.stairWidth : c.tread,
                     SwingStationSurfaces.Tread, g);
                // A nosing strip along each tread edge.
                Vector3 dir = new Vector3(f.direction.x, 0, f.direction.z);
                Slab($"Nose{i}", host,
                     mid.x + dir.x * (c.tread / 2 - 0.6f),
                     mid.y + 0.05f,
                     mid.z + dir.z * (c.tread / 2 - 0.6f),
                     xAxis ? 1.2f : c.stairWidth, c.riser * 0.22f,
                     xAxis ? c.stairWidth : 1.2f,
                     SwingStationSurfaces.Nose, g);
            }

            // One sloped box collider under the whole flight, so the player
            // walks it as a ramp.
            var ramp = new GameObject("StairRamp");
            ramp.transform.SetParent(g, false);
            var delta = end - start;
            // The ramp sits at the flight's mid point and is turned along its slope, then dropped
            // one unit so its top meets the tread tops rather than floating.
            ramp.transform.position =
                (new Vector3(host.x, host.y, host.z) + (start + end) / 2) / U;
            ramp.transform.rotation =
                Quaternion.LookRotation(delta.normalized, Vector3.up);
            ramp.transform.localScale = new Vector3(
                c.stairWidth, 2f, delta.magnitude) / U;
            ramp.transform.position += Vector3.down * (1f / U);
            ramp.AddComponent<BoxCollider>();

            // Handrails inboard of each tread edge, with posts along them.
            Vector3 lat = new Vector3(f.direction.x, 0, f.direction.z);
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 across = Vector3.Cross(Vector3.up, lat);
                Vector3 inset = across * (side * (c.stairWidth / 2 - 1.45f));
                Vector3 a0 = start + inset, a1 = end + inset;
                var rail = SwingPrimitives.Create(g, "Handrail",
                    PrimitiveType.Cube, SwingStationSurfaces.Rail.mat);
                rail.position = (new Vector3(host.x, host.y, host.z) + (a0 + a1) / 2
                                 + Vector3.up * 5.75f) / U;
                rail.rotation = Quaternion.LookRotation((a1 - a0).normalized, Vector3.up);
                rail.localScale = new Vector3(0.62f, 0.62f, (a1 - a0).magnitude) / U;
                // Posts at 0.14, 0.46 and 0.78 along the rail.
                for (float s = 0.14f; s < 0.94f; s += 0.32f)
                {
                    Vector3 pp = Vector3.Lerp(a0, a1, s);
                    Slab("RailPost", host, pp.x, pp.y + 2.75f, pp.z,
                         0.44f, 5.55f, 0.44f, SwingStationSurfaces.Rail, g);
                }
            }

            // Side walls, split along the run where an open mouth raises them.
            float openA = hasOpenMouth ? 2f : 0f;
            float openB = hasOpenMouth ? 54f : 0f;
            // Walls start four units below the flight's foot so no gap shows at the bottom.
            float floorY = f.bottomY - 4f;       // below the flight's foot
            float wallOff = c.stairWidth / 2 + 1.5f;
            var cuts = new List<float> { 0f, f.Run };
            if (hasOpenMouth)
            {
                // On an open mouth, the run from 2 to 54 units is cut out so that stretch can rise
                // to the street rim.
                if (openA > 0 && openA < f.Run) cuts.Add(openA);
                if (openB > 0 && openB < f.Run) cuts.Add(openB);
            }
            cuts.Sort();
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                float l0 = cuts[i], l1 = cuts[i + 1];
                // Duplicate cuts give zero-length segments, which are skipped.
                if (l1 - l0 < 0.001f) continue;
                float lm = (l0 + l1) / 2;

                float top = hasOpenMouth && lm >= openA && lm <= openB
                    ? c.rimY + 6.6f : -0.55f;
                // A top at or below the wall's foot would give a non-positive height.
                if (top <= floorY + 0.001f) continue;

                Vector3 p0 = start + lat * l0;
                Vector3 p1 = start + lat * l1;
                Vector3 mp = (p0 + p1) / 2;
                float len = l1 - l0;
                float height = top - floorY;

                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 across = Vector3.Cross(Vector3.up, lat) * (side * wallOff);
                    Slab("FlightWall", host, mp.x + across.x, (floorY + top) / 2, mp.z + across.z,
                         xAxis ? len : 3f, height,
                         xAxis ? 3f : len,
                         SwingStationSurfaces.Tile, g);
                }
            }
        }

        // The ceiling over a flight: flat under the street slab until the
        // flight has dropped a head's height below it, then sloping with the
        // flight. An open mouth starts it at the mouth's far edge, with a
        // header across the mouth.
        void Soffit(Transform g, Vector3 host, SwingStationSpec.StairConfig c,
                    SwingStationSpec.Flight f, bool hasOpenMouth)
        {
            float lEnd = f.Run;
            // YAt is the ceiling height a head above the flight at run position lz, clamped to the
            // flight's ends.
            float YAt(float lz) => Mathf.Lerp(f.topY, f.bottomY,
                                              Mathf.Clamp01(lz / lEnd)) + Head;

            float lLip = hasOpenMouth ? MouthZ1 : 0f;
            // A flight no longer than its mouth has no ceiling behind the mouth.
            if (lEnd - lLip <= 0.01f) return;

            // Solves YAt(l) = SlabY for l. Example: topY = −10, bottomY = −70, Run = 120 gives a
            // slope of −0.5, so the cut is at 80 once clamped to [lLip, Run].
            float cut = Mathf.Clamp(
                (SlabY - Head - f.topY) / ((f.bottomY - f.topY) / lEnd),
                lLip, lEnd);

            // Flat piece up to the cut, overlapping the sloped one by 0.5 to hide the seam.
            if (cut > lLip + 0.01f)
                Piece(g, host, c, f, lLip, Mathf.Min(lEnd, cut + 0.5f), SlabY, SlabY);
            if (lEnd - cut > 0.01f)
                Piece(g, host, c, f,
                      Mathf.Max(lLip, cut - 0.5f), lEnd,
                      Mathf.Min(SlabY, YAt(cut)), YAt(lEnd));

            if (hasOpenMouth)
            {
                Vector3 lat = new Vector3(f.direction.x, 0, f.direction.z);
                Vector3 at = f.start.V(0) + lat * MouthZ1;
                bool xAxis = Mathf.Abs(f.direction.x) > 0.5f;
                // The header fills from the slab's underside up to just over the rim, across the
                // mouth's far edge.
                float bottom = SlabY - c.slabThickness * 0.5f;
                float top = c.rimY + 0.2f;
                Slab("MouthHeader", host, at.x, (bottom + top) * 0.5f, at.z,
                     xAxis ? 1.6f : c.stairWidth + 1.2f, top - bottom,
                     xAxis ? c.stairWidth + 1.2f : 1.6f,
                     SwingStationSurfaces.Grime, g);
            }
        }

        // One ceiling piece between two run positions and heights, with a
        // lamp strip under it.
        void Piece(Transform g, Vector3 host, SwingStationSpec.StairConfig c,
                   SwingStationSpec.Flight f, float lz0, float lz1, float yA, float yB)
        {
            Vector3 lat = new Vector3(f.direction.x, 0, f.direction.z);
            Vector3 p0 = f.start.V(0) + lat * lz0; p0.y = yA + c.slabThickness / 2;
            Vector3 p1 = f.start.V(0) + lat * lz1; p1.y = yB + c.slabThickness / 2;
            Vector3 delta = p1 - p0;
            float len = delta.magnitude;
            // Zero-length pieces would give a degenerate LookRotation.
            if (len < 0.01f) return;

            var q = SwingPrimitives.Create(g, "Soffit",
                PrimitiveType.Cube, SwingStationSurfaces.Ceil.mat);
            q.position = (new Vector3(host.x, host.y, host.z) + (p0 + p1) / 2) / U;
            q.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
            q.localScale = new Vector3(c.stairWidth, c.slabThickness, len) / U;
            q.gameObject.AddComponent<BoxCollider>();
            // The cube is tiled only on its width and length; its thickness is too thin to show.
            Tile(q, c.stairWidth, len, SwingStationSurfaces.Ceil);

            var lamp = SwingPrimitives.Create(g, "StairLamp",
                PrimitiveType.Cube, SwingStationSurfaces.Glow.mat);
            lamp.position = (new Vector3(host.x, host.y, host.z) + (p0 + p1) / 2
                             + Vector3.down * 1.88f) / U;
            lamp.rotation = q.rotation;
            lamp.localScale = new Vector3(4.6f, 0.14f, Mathf.Clamp(len - 3f, 2f, 8.5f)) / U;
            lamp.gameObject.AddComponent<SwingCarGlass>().lamp = true;
            OnGrid(lamp);
        }

        // ---------------------------------------------------------- pieces --
        // A box of w x h x d source units centred at o + (x, y, z). Solid
        // pieces collide; glass and lamps that don't collide get SwingCarGlass.
        Transform Slab(string name, Vector3 o,
                       float x, float y, float z,
                       float w, float h, float d,
                       SwingStationSurfaces.Surface surf,
                       Transform parent = null)
        {
            // Any degenerate size or missing surface means no piece, and the caller gets null.
            // Callers rely on this to drop zero-width strips.
            if (w <= 0.001f || h <= 0.001f || d <= 0.001f || surf == null) return null;
            var p = SwingPrimitives.Create(parent != null ? parent : _root,
                name, PrimitiveType.Cube, surf.mat);
            p.position = new Vector3(o.x + x, o.y + y, o.z + z) / U;
            p.localScale = new Vector3(w, h, d) / U;
            if (Collides(name))
                p.gameObject.AddComponent<BoxCollider>();
            // Picks the two largest dimensions as the texture's tiling axes, so the thin dimension
            // is never tiled.
            float small = h <= w && h <= d ? w : w <= h && w <= d ? d : w;
            float large = h <= w && h <= d ? d : w <= h && w <= d ? h : h;
            Tile(p, small, large, surf);
            // A piece that collides never gets the glass behaviour, even if its name is listed in
            // Breaks.
            if (Breaks.Contains(name) && !Collides(name))
                p.gameObject.AddComponent<SwingCarGlass>().lamp = Lamps.Contains(name);
            if (Grid.Contains(name)) OnGrid(p);
            return p;
        }

        static bool Collides(string name)
        {
            // Names not listed collide by default. Trailing step digits are ignored, so Tread0,
            // Tread1 … match "Tread".
            return !NoCollide.Contains(name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'));
        }

        static readonly HashSet<string> NoCollide = new HashSet<string> {
            "Nose", "PlatformEdge", "Tread",
            "Lamp", "LampFrame", "LandingLamp", "LandingLampFrame", "StairLamp",
            "DoorLamp", "CarLight", "SideStrip", "Handrail", "RailPost",
            "ExitSign", "ExitFace", "BayGlass", "LeafGlass", "Windscreen",
            "EntrancePole", "EntrancePoleCap", "EntranceBlade", "EntranceBladeFace",
            "Rail", "Beam", "Mullion", "BayLo", "BayHi", "Seats", "DoorJamb", "DoorSill", "DoorHead", "LeafLo", "LeafHi",
        };

        static readonly HashSet<string> Lamps = new HashSet<string> {
            "Lamp", "LandingLamp", "DoorLamp", "CarLight", "SideStrip", "ExitFace",
        };
        /// <summary>
        /// Lamp-style pieces that break like glass. Lamps picks out which of them light up.
        /// </summary>
        static readonly HashSet<string> Breaks = new HashSet<string> {
            "BayGlass", "LeafGlass", "Windscreen",
            "Lamp", "LandingLamp", "DoorLamp", "CarLight", "SideStrip", "ExitFace",
        };
        // The lamps that follow a blackout.
        static readonly HashSet<string> Grid = new HashSet<string> {
            "Lamp", "LandingLamp",
        };

        void OnGrid(Transform t)
        {
            var r = t != null ? t.GetComponent<Renderer>() : null;
            if (r == null) return;
            // _grid and _gridDark must always be added to together so their indices stay aligned.
            _grid.Add(r);
            _gridDark.Add(false);
        }

        // Darkens the grid lamps inside a blacked-out area and relights them
        // when it ends; logs when the count of dark lamps starts or stops.
        void StepGrid()
        {
            bool out2 = SwingBlackout.AnyLive();
            // With no blackout and nothing dark there is nothing to relight, so the loop is
            // skipped.
            if (!out2 && _gridOut == 0) return;
            int n = 0;
            for (int i = 0; i < _grid.Count; i++)
            {
                var r = _grid[i];
                // Destroyed lamps are skipped but keep their slot, so the parallel list stays
                // aligned.
                if (r == null) continue;
                bool dark = out2 && SwingBlackout.Inside(r.transform.position);
                if (dark) n++;
                if (dark != _gridDark[i])
                {
                    _gridDark[i] = dark;
                    // Only state changes call Glow, so a long blackout doesn't reapply it every
                    // frame.
                    SwingBlackout.Glow(r, !dark);
                }
            }
            // Logs only when the count moves between zero and non-zero.
            if ((n > 0) != (_gridOut > 0))
                Debug.Log(n > 0
                    ? $"[SWING] subway · {n} of the stations' {_grid.Count} lamps dark: their block is out"
                    : "[SWING] subway · the stations' lamps lit again");
            _gridOut = n;
        }

        // The hall's shell, which is always drawn.
        static readonly HashSet<string> Shell = new HashSet<string> {
            "HallCeiling", "HallEndL", "HallEndR",
            "TunnelBed", "TunnelCeil", "TunnelWall", "Portal", "PortalHeader",
            "TrackBed", "Ballast",
        };
        static bool IsShell(string name)
        {
            // Side walls are numbered HallSide0, HallSide1 …, so they are matched by prefix.
            return Shell.Contains(name) || name.StartsWith("HallSide");
        }

        // ----------------------------------------------- underground occlusion --
        //
        // The halls' insides and the trains can't be seen from the street, so
        // they are switched off while the main camera is above it.
        void HideUnseen()
        {
            // Already hidden: hiding again would clear _unseenHeld and lose track of what to turn
            // back on.
            if (_unseenOff) return;
            _unseenOff = true;
            _unseenHeld.Clear();
            for (int i = 0; i < _unseen.Count; i++)
            {
                var r = _unseen[i];
                // Renderers already forced off by something else are left alone and not recorded.
                if (r == null || r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                _unseenHeld.Add(r);
            }
        }

        void ShowUnseen()
        {
            // Already shown: _unseenHeld is empty, so nothing is overridden.
            if (!_unseenOff) return;
            _unseenOff = false;
            for (int i = 0; i < _unseenHeld.Count; i++)
                if (_unseenHeld[i] != null) _unseenHeld[i].forceRenderingOff = false;
            _unseenHeld.Clear();
        }

        void OnDestroy()
        {
            if (_unseenHooked)
            {
                // The hook is static, so it must be removed or it would call into a destroyed
                // object.
                Camera.onPreCull -= UnseenPreCull;
                _unseenHooked = false;
            }
            // Leaves nothing stuck invisible when the builder goes away.
            ShowUnseen();
        }

        // Collects the hall and train renderers that may be hidden, and the
        // footprint and street level of every built piece, then hooks the
        // per-camera check.
        void GatherUnseen(SwingStationSpec spec)
        {
            _unseen.Clear();
            _dug.Clear();
            // One rim height from the spec is used for every station, offset by each origin's y.
            float rim = spec != null && spec.stairConfig != null ? spec.stairConfig.rimY : 0f;
            // The bores use the highest street of any station.
            float rimAny = float.NegativeInfinity;
            for (int i = 0; i < SwingSubway.Origins.Count; i++)
                rimAny = Mathf.Max(rimAny, SwingSubway.Origins[i].y + rim);

            for (int i = 0; i < transform.childCount; i++)
            {
                var st = transform.GetChild(i);
                float deckY = rimAny;
                if (st.name.StartsWith("SubwayStation") &&
                    int.TryParse(st.name.Substring(13), out int idx) &&
                    idx >= 0 && idx < SwingSubway.Origins.Count)
                    deckY = SwingSubway.Origins[idx].y + rim;

                for (int j = 0; j < st.childCount; j++)
                {
                    var c = st.GetChild(j);
                    bool bore = c.name.StartsWith("Bore_");

                    var rs = c.GetComponentsInChildren<Renderer>(true);
                    // Trains are hidden whole; in halls, the shell stays drawn so the street never
                    // sees through a missing wall.
                    if (c.name == "Train") _unseen.AddRange(rs);
                    else if (c.name == "Hall")
                        foreach (var r in rs) if (!IsShell(r.name)) _unseen.Add(r);

                    // Trains and street markers add no footprint: a camera near the pole or inside
                    // the train's bounds is not on its own counted as underground.
                    if (c.name == "Train" || c.name.StartsWith("EntranceMarker")) continue;
                    if (rs.Length == 0) continue;

                    var b = rs[0].bounds;
                    for (int k = 1; k < rs.Length; k++) b.Encapsulate(rs[k].bounds);
                    _dug.Add(new Dug {
                        x0 = b.min.x - BelowSide, x1 = b.max.x + BelowSide,
                        z0 = b.min.z - BelowSide, z1 = b.max.z + BelowSide,
                        street = (bore ? rimAny : deckY) / U + BelowOver,
                    });
                }
            }

            if (!_unseenHooked)
            {
                // Hooked once; a second gather reuses the same hook.
                Camera.onPreCull += UnseenPreCull;
                _unseenHooked = true;
            }
            Debug.Log($"[SWING] subway · {_unseen.Count} renderers inside the halls and the " +
                $"trains are drawn only from below the street ({_dug.Count} pieces of dug " +
                $"ground); the stairs, the landings and the halls' shells always");
        }

        bool Below(Vector3 eye)
        {
            // Below any single dug piece is enough.
            for (int i = 0; i < _dug.Count; i++)
            {
                var d = _dug[i];
                if (eye.y < d.street &&
                    eye.x > d.x0 && eye.x < d.x1 && eye.z > d.z0 && eye.z < d.z1)
                    return true;
            }
            return false;
        }

        // Runs before each game camera culls. Another camera below the street
        // shows everything for a second; the main camera shows it while below
        // (or within that second) and hides it otherwise.
        void UnseenPreCull(Camera cam)
        {
            if (cam == null || _unseen.Count == 0) return;
            if (cam.cameraType != CameraType.Game) return;
            // Bit 0 is Unity's Default layer. A camera that doesn't draw it can't see these
            // renderers, so it doesn't affect their state.
            if ((cam.cullingMask & 1) == 0) return;

            bool below = Below(cam.transform.position);
            if (cam != Camera.main)
            {
                // A secondary camera underground keeps everything shown for one second of unscaled
                // time, so the main camera doesn't hide it again in the same frame.
                if (below) { _unseenShowUntil = Time.unscaledTime + 1f; ShowUnseen(); }
                return;
            }

            // Unscaled time keeps this window running while the game is paused or slowed.
            if (below || Time.unscaledTime < _unseenShowUntil) ShowUnseen();
            else HideUnseen();
        }

        // Scales the texture to the piece's size through a property block.
        void Tile(Transform t, float a1, float a2, SwingStationSurfaces.Surface surf)
        {
            var r = t.GetComponent<Renderer>();
            if (r == null) return;
            // One block is reused for every piece. The renderer copies its values, so clearing it
            // between uses is enough.
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _mpb.Clear();
            // Tiles once per surf.ts source units, e.g. a 40 × 10 face with ts = 5 repeats 8 × 2
            // times.
            _mpb.SetVector("_MainTex_ST", new Vector4(a1 / surf.ts, a2 / surf.ts, 0f, 0f));
            r.SetPropertyBlock(_mpb);
        }

        // Logs a count of the station's renderers by name and material, and
        // their overall bounds.
        void LogManifest()
        {
            var sb = new System.Text.StringBuilder("SWING SUBWAY manifest\n");
            var tally = new Dictionary<string, int>();
            Bounds b = default;
            bool first = true;
            foreach (var r in _root.GetComponentsInChildren<Renderer>())
            {
                var mat = r.sharedMaterial != null ? r.sharedMaterial.name : "<NO MATERIAL>";
                // Trailing digits are stripped so Tread0, Tread1 … are counted together under one
                // key.
                string key = r.name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') +
                             "  [" + mat + "]";
                tally[key] = tally.TryGetValue(key, out var n) ? n + 1 : 1;
                // The first renderer seeds the bounds, so an empty station logs the default zero
                // bounds.
                if (first) { b = r.bounds; first = false; }
                else b.Encapsulate(r.bounds);
            }
            foreach (var kv in tally) sb.Append($"  {kv.Value,4}x  {kv.Key}\n");
            sb.Append($"  bounds {b.min} .. {b.max}");
            Debug.Log(sb.ToString());
        }
    }
}
