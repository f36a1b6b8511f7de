using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The rock's fence material, doors and gates, safe-room zones, lamp culling,
    /// tower searchlights, lighthouse and security alarm.
    /// </summary>
    public sealed partial class SwingRock : MonoBehaviour
    {
        // ---------------------------------------------------------- the chain link

        /// <summary>A fence panel's links are alpha, so the panel is a cutout.</summary>
        private static Material ChainLink()
        {
            var m = SwingLairKit.Std("Rock chain-link", new Color(0.56f, 0.58f, 0.60f),
                0.5f, 0.75f);
            if (_chainTex == null)
            {
                // The texture is built once and shared by every chain-link material; later calls
                // only reuse it and reset the cutout settings.
                var t = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: true)
                { name = "RockChainLink" };
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Bilinear;
                t.anisoLevel = 4;
                _chainTex = t;
                var px = new Color32[64 * 64];
                for (int row = 0; row < 64; row++)
                {
                    for (int col = 0; col < 64; col++)
                    {
                        // Two sets of diagonal wires.
                        int da = Mathf.Abs(((col + row) % 32) - 16);
                        // C#'s % keeps the sign of a negative left side, and col - row can fall to
                        // -63, so adding 64 keeps the remainder in 0..31. Because 64 is a multiple
                        // of 32, the pattern meets itself at the edges and tiles under Repeat.
                        int db = Mathf.Abs(((col - row + 64) % 32) - 16);
                        // Each distance runs from 0 to 16, so a wire covers the values 14 to 16.
                        // That means 5 of every 32 diagonals, where the remainder is 30, 31, 0, 1
                        // or 2.
                        bool wire = da > 13 || db > 13;
                        // Wire pixels keep at least 223, since min is at most 16. They darken
                        // slightly towards the wire's centre; the gaps stay black and fully
                        // transparent.
                        byte g = (byte)(wire ? 255 - (byte)(Mathf.Min(da, db) * 2) : 0);
                        px[row * 64 + col] = new Color32(g, g, g, (byte)(wire ? 255 : 0));
                    }
                }
                t.SetPixels32(px);
                // Mipmaps are rebuilt from the new pixels, and the texture stays readable.
                t.Apply(true, false);
            }
            m.mainTexture = _chainTex;
            // Cutout also needs the blend, depth-write, keyword, tag and queue settings below, or
            // it draws with a mix of the old mode's state.
            m.SetFloat("_Mode", 1f);   // Standard's Cutout mode
            m.SetFloat("_Cutoff", 0.5f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            m.SetInt("_ZWrite", 1);  // an opaque cutout fills the depth buffer
            m.EnableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "TransparentCutout");
            m.renderQueue = 2450;    // AlphaTest: drawn cut, not sorted like glass
            return m;
        }

        // --------------------------------------------------------------- doors

        /// <summary>Register one leaf of a named door or gate, with its shut and open poses.</summary>
        private static void AddLeaf(string name, Transform t, Vector3 shutP, Vector3 openP,
            Quaternion shutR, Quaternion openR, float speed, string sfx)
        {
            _leaves.Add(new Leaf
            {
                name = name, t = t, shutP = shutP, openP = openP,
                shutR = shutR, openR = openR, speed = speed, sfx = sfx
            });
        }

        /// <summary>Open or shut a named door or gate.</summary>
        public static void Door(string name, bool open)
        {
            Door(name, open, false);
        }

        /// <summary>
        /// Open or shut a named door or gate.  Every leaf of that name gets the new
        /// target; snap settles the leaves at once and plays no sound.
        /// </summary>
        public static void Door(string name, bool open, bool snap)
        {
            // Before the build, or with no name, the call does nothing and logs no warning.
            if (!Built || string.IsNullOrEmpty(name)) return;
            float want = open ? 1f : 0f;
            bool moving = false;
            int found = 0;
            Vector3 centre = Vector3.zero;
            string motor = null;
            for (int i = 0; i < _leaves.Count; i++)
            {
                Leaf l = _leaves[i];
                if (l.name != name) continue;
                // Only a leaf whose target actually changes counts as moving, so repeating the
                // same call stays silent.
                if (l.want != want)
                {
                    moving = true;
                    // Each touched leaf is flagged to the replay so that its pose is recorded.
                    if (l.t != null) SwingReplay.Touch(l.t);
                }
                l.want = want;
                if (snap)
                {
                    // With snap, k jumps straight to the target and the pose is applied now
                    // instead of being eased by speed.
                    l.k = want;
                    l.Pose();
                    if (l.t != null) SwingReplay.Touch(l.t);
                }
                found++;
                if (l.t != null) centre += l.t.position;
                // When several leaves share the name, the last one's sound choice wins.
                motor = l.sfx;
            }
            if (found == 0)
            {
                Debug.LogWarning("[SWING] rock · no door called \"" + name
                    + "\" (there are: " + string.Join(", ", Doors) + ")");
                return;
            }
            // Sound plays only for a real change, never on a snap, and never for a leaf registered
            // with a null sound.
            if (!moving || snap || motor == null) return;
            // This averages every matched leaf, including those without a transform, which add
            // zero to the sum.
            Vector3 at = centre / found;
            // A plain door plays its open or close event; any other motor plays its own.
            string ev = motor == "door" ? (open ? "door_open" : "door_close") : motor;
            // One sound for all the leaves, at their middle.
            SwingSfx.Scene(ev, at + Vector3.up * 1.2f,
                motor == "gate_motor" ? 0.9f : 0.7f,
                motor == "gate_motor" ? 14f : 8f, 22000f);
        }

        /// <summary>True once every leaf of the named door has reached its open end.</summary>
        public static bool DoorOpen(string name)
        {
            bool any = false;
            for (int i = 0; i < _leaves.Count; i++)
            {
                if (_leaves[i].name != name) continue;
                any = true;
                // The 0.95 margin counts a leaf that is still easing into its last few percent as
                // open.
                if (_leaves[i].k < 0.95f) return false;
            }
            // With no leaf of that name this returns false, so an unknown door never reads as
            // open.
            return any;
        }

        // --------------------------------------------------------- safe room

        /// <summary>A named box, stored as its min and max corners.</summary>
        private static void AddZone(string name, Vector3 a, Vector3 b)
        {
            // Corners are sorted here so callers may pass any two opposite corners.
            _zones.Add(new Zone { name = name, a = Vector3.Min(a, b), b = Vector3.Max(a, b) });
        }

        /// <summary>True inside any named zone.</summary>
        public static bool Inside(Vector3 worldPos)
        {
            return ZoneOf(worldPos) != null;
        }

        /// <summary>The name of the zone a world point is in, or null.</summary>
        public static string ZoneOf(Vector3 worldPos)
        {
            if (!Built) return null;
            // Zones are kept in the rock's local frame, so the point is converted first.
            Vector3 p = Loc(worldPos);
            for (int i = 0; i < _zones.Count; i++)
            {
                Zone z = _zones[i];
                // The comparisons are strict: a point exactly on a face is outside. Overlapping
                // zones resolve to the one added first.
                if (p.x > z.a.x && p.x < z.b.x && p.y > z.a.y && p.y < z.b.y
                    && p.z > z.a.z && p.z < z.b.z) return z.name;
            }
            return null;
        }

        // ----------------------------------------------------- pool lighting

        /// <summary>A real light in the lair, kept off and without shadows; Cull switches
        /// it by the distance from `near`.  Night lights only burn once the lamps are lit.</summary>
        private static void AddLight(string group, Light l, Vector3 nearLocal, float range, bool night)
        {
            if (l == null) return;
            // Every light starts off; Cull alone decides which ones burn.
            l.enabled = false;
            l.shadows = LightShadows.None;
            _lights.Add(new Fitting { group = group, light = l, near = nearLocal,
                                      range = range, night = night });
        }

        /// <summary>Switch the dressing and the local lamps by where the eye is.</summary>
        private static void Cull(Vector3 eye)
        {
            // The dressing is shown only near the lair.
            bool dress = new Vector2(eye.x - _o.x, eye.z - _o.z).magnitude < DressFar;
            if (_dress != null && dress != _dressShown)
            {
                _dress.gameObject.SetActive(dress);
                _dressShown = dress;
            }
            // The lamps count as lit only past a small threshold, so a trace of night does not
            // switch them on.
            bool lit = SwingTimeOfDay.LampNight > 0.05f;
            bool blackout = SwingBlackout.AnyLive();
            for (int i = 0; i < _lights.Count; i++)
            {
                Fitting f = _lights[i];
                if (f.light == null) continue;
                bool on = dress
                    && (W(f.near) - eye).sqrMagnitude < f.range * f.range
                    && (!f.night || lit);
                // A blackout darkens the lamps inside its footprint.
                if (on && blackout && SwingBlackout.Inside(W(f.near)))
                    on = false;
                // The enabled flag is written only on a change, so steady lights see no per-frame
                // assignment.
                if (f.light.enabled != on) f.light.enabled = on;
            }
        }

        /// <summary>Turn the tower searchlights on or off.</summary>
        public static void Searchlights(bool on)
        {
            if (_search == on) return;
            _search = on;
            Debug.Log("[SWING] rock · searchlights " + (on ? "on, sweeping" : "off"));
        }

        public static bool SearchlightsOn => _search;

        // ----------------------------------------------------- searchlights (the lamps)

        /// <summary>Mount one of them, on its tower.</summary>
        private static void MakeLamp(int i, Vector3 at, Vector2 tower)
        {
            Transform s = new GameObject("Searchlight " + (i + 1)).transform;
            s.SetParent(_moving, false);
            s.localPosition = at;
            // Aimed away from a point south of the centre.
            Vector2 d = new Vector2(0f, -35f) - tower;
            // Atan2 takes x then the planar z, giving a yaw about y. For example, d = (0, 10)
            // gives 0 and d = (10, 0) gives 90.
            float baseYaw = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
            s.localRotation = Quaternion.Euler(30f, baseYaw, 0f);

            Transform body = SwingPrimitives.Create(s, "Searchlight housing",
                PrimitiveType.Cylinder, _steelDark);
            // A cylinder's axis is its own y: turn it onto the lamp's z.
            body.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.localScale = V(0.75f, 0.42f, 0.75f);

            Transform lens = SwingPrimitives.Create(s, "Searchlight lens",
                PrimitiveType.Cylinder, _lensDark);
            lens.localRotation = Quaternion.Euler(90f, 0f, 0f);
            lens.localPosition = V(0f, 0f, 0.43f);
            lens.localScale = V(0.62f, 0.02f, 0.62f);
            SwingLairKit.Quiet(lens);

            // Its own spot light, off until the lamp is one of the real ones.
            GameObject lo = new GameObject("Searchlight light");
            lo.transform.SetParent(s, false);
            lo.transform.localPosition = V(0f, 0f, 0.6f);
            var l = lo.AddComponent<Light>();
            l.type = LightType.Spot;
            l.color = new Color(1f, 0.97f, 0.88f);
            l.range = 120f;
            // Zero intensity and disabled: the light burns only after StepSearchlights picks this
            // lamp as one of the near two.
            l.intensity = 0f;
            l.spotAngle = 11.5f;
            l.shadows = LightShadows.None;
            l.enabled = false;

            // The beam is fitted when the lamp is first switched on, see Fit.
            _lamps.Add(new Lamp
            {
                head = s, lens = lens.GetComponent<Renderer>(), light = l,
                baseYaw = baseYaw, yaw = baseYaw, pitch = 30f,
                phase = i * 1.7f
            });
            _made += 3;
        }

        /// <summary>Borrow the beam materials and meshes from the helicopter build, once.</summary>
        private static bool Look()
        {
            // This is cached after the first success; while either borrowed item is missing, every
            // call asks again.
            if (_hBeam != null && _hHull != null) return true;
            SwingHeliBuild.SearchlightLook(out _hBeam, out _hHull, out _hGlare, out _hFlare, out _hCookie);
            return _hBeam != null && _hHull != null;
        }

        /// <summary>
        /// An unlit shaft of light parented to a head and turned onto its axis, with its
        /// flare on the moving root.
        /// </summary>
        private static void Shaft(Transform parent, Vector3 local, Quaternion turn,
            out GameObject hold, out Renderer shaft, out Renderer glare)
        {
            // All outputs are null when the borrowed look is unavailable, and callers check for
            // that.
            hold = null; shaft = null; glare = null;
            if (!Look()) return;

            // `local` and `turn` are in the parent's own frame.
            Transform bk = new GameObject("Beam").transform;
            bk.SetParent(parent, false);
            bk.localPosition = local;
            bk.localRotation = turn;
            // The shaft casts and receives no shadows.
            GameObject sh = new GameObject("Shaft", typeof(MeshFilter), typeof(MeshRenderer));
            sh.transform.SetParent(bk, false);
            sh.GetComponent<MeshFilter>().sharedMesh = _hHull;
            shaft = sh.GetComponent<MeshRenderer>();
            shaft.sharedMaterial = _hBeam;
            shaft.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shaft.receiveShadows = false;
            hold = bk.gameObject;

            // The flare, hidden until Glare shows it.
            if (_hGlare != null && _hFlare != null)
            {
                GameObject fl = new GameObject("Glare", typeof(MeshFilter), typeof(MeshRenderer));
                // The flare hangs on the moving root rather than the beam, so it does not turn
                // with the head. Glare places it every frame.
                fl.transform.SetParent(_moving, false);
                fl.GetComponent<MeshFilter>().sharedMesh = _hFlare;
                glare = fl.GetComponent<MeshRenderer>();
                glare.sharedMaterial = _hGlare;
                glare.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                glare.receiveShadows = false;
                glare.enabled = false;
            }
        }

        /// <summary>Fit a lamp's beam the first time it is needed, see MakeLamp.</summary>
        private static void Fit(Lamp s)
        {
            // A lamp whose shaft already exists is left alone, so Fit is cheap to call every
            // frame.
            if (s.shaft != null || s.head == null) return;
            Shaft(s.head, V(0f, 0f, 0.44f), Quaternion.identity,
                out s.beamHold, out s.shaft, out s.glare);
            // A new beam starts hidden; the step shows it once the lamp's brightness rises.
            if (s.beamHold != null) s.beamHold.SetActive(false);
            if (s.light != null && _hCookie != null)
            {
                s.light.cookie = _hCookie;
                // Dividing the half-angle's tangent by 0.88 widens the cone so the cookie's edge
                // falls inside it.
                s.light.spotAngle = 2f * Mathf.Atan(Mathf.Tan(0.08726646f) / 0.88f) * Mathf.Rad2Deg;
            }
        }

        /// <summary>Feed the night and the weather into the beams' air.</summary>
        private static void Air()
        {
            SwingHeliBuild.Air(SwingTimeOfDay.LampNight,
                Mathf.Clamp01(Mathf.Max(SwingWeather.Rain,
                    Mathf.Max(SwingWeather.Storm, SwingWeather.Fog * 1.4f))), SwingWeather.Rain);
        }

        /// <summary>
        /// Place and size the flare of one beam at its lens, by how head-on the eye looks
        /// up the beam.  Hidden when the eye is too near or too far, or the beam is unlit.
        /// </summary>
        private static void Glare(Renderer glare, Vector3 lensAt, Vector3 dir,
            Vector3 eye, Camera cam, float lit, float scale)
        {
            if (glare == null) return;
            float d = (eye - lensAt).magnitude;
            // The lower distance limit also keeps the division by d below away from zero.
            bool show = cam != null && d > DeckY && d < 2500f && lit > 0.01f;
            if (glare.enabled != show) glare.enabled = show;
            if (!show) return;

            // This is the cosine between the beam and the direction to the eye: 1 when looking
            // straight down the beam, and negative from behind.
            float face = Vector3.Dot(dir, (eye - lensAt) / d);
            float streak = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.05f, 0.45f, face));
            float round = Mathf.Pow(Mathf.Clamp01(face), 6f);
            float disc = Mathf.Pow(Mathf.Clamp01(face), SearchSlew);

            glare.transform.position = lensAt;
            float size = (0.5f + d * 0.011f) * (0.55f + 0.9f * round + 2f * disc) * scale;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            glare.GetPropertyBlock(_mpb);
            _mpb.SetVector("_Size", new Vector4(size * (1f + 1.2f * disc), size, 3.5f, 0f));
            _mpb.SetFloat("_Glow",
                (SwingHeliRig.GlareFace * streak + SwingHeliRig.GlareBroad * round + SwingHeliRig.GlareOnEye * disc)
                * Mathf.Lerp(DeckY, 1f, SwingHeliBuild.Glow) * lit);
            _mpb.SetFloat("_Streak", 0.25f + 0.9f * disc);
            glare.SetPropertyBlock(_mpb);
        }

        // ------------------------------------------------------- tape: stable per-object key strings.

        private static string BeamKey(int i)
        {
            if (i < 0 || i >= _beamKeys.Length)
                return "rock.beam." + i;
            return _beamKeys[i];
        }

        private static int LampIndex(Lamp s)
        {
            // A lamp missing from the list gives -1, which BeamKey turns into its fallback key.
            return _lamps.IndexOf(s);
        }

        /// <summary>While replaying, pose each lamp's shaft and flare from the taped beam
        /// values instead of stepping them.</summary>
        private static void SearchlightsFromTape(Vector3 eye, Camera cam)
        {
            float hc = Mathf.Tan(0.08726646f);
            for (int i = 0; i < _lamps.Count; i++)
            {
                Lamp s = _lamps[i];
                if (s.head == null) continue;
                // A lamp with no taped entry for this frame keeps its last pose.
                if (!SwingReplay.DrawnVectorsAt(BeamKey(i), _beamTape)) continue;
                Vector4 p = _beamTape[0];
                // The beam is only fitted when the tape shows the lamp lit.
                if (p.y > 0.01f) Fit(s);
                if (s.beamHold != null && s.beamHold.activeSelf != (p.y > 0.01f))
                    s.beamHold.SetActive(p.y > 0.01f);
                if (s.shaft != null)
                    SwingHeliRig.Shape(s.shaft, p.x, SearchLampR, hc, p.y, p.z, p.w);
                Glare(s.glare, s.head.TransformPoint(0f, 0f,
                    0.46f), s.head.forward, eye, cam, p.y / 1.5f, 1f);
            }
        }

        /// <summary>
        /// The searchlights: one per tower, sweeping, or following the target when one is
        /// set.  Each beam is cut where it hits something, and is taped for the replay.
        /// </summary>
        private static void StepSearchlights(float dt, Vector3 eye, Camera cam)
        {
            if (_lamps.Count == 0) return;
            bool want = _search;
            bool has = false; Vector3 w = default;
            var fn = SearchlightTarget;
            if (want && fn != null)
            {
                // A target callback that throws is dropped for good, and the lamps go back to
                // sweeping.
                try { w = fn(); has = true; }
                catch (Exception) { SearchlightTarget = null; }
            }

            float t = _searchT += dt;                   // one sway for all four
            _searchFrame++;
            float lampNight = SwingTimeOfDay.LampNight;

            bool any = false;
            for (int i = 0; i < _lamps.Count; i++)
            {
                Lamp s = _lamps[i];
                if (s.head == null) continue;
                if (want) Fit(s);
                if (want || s.lit > 0.01f)
                {
                    float yaw = s.baseYaw + 70f * Mathf.Sin(t * 0.27f + s.phase);
                    float pitch = 22f + 9f * Mathf.Sin(t * 0.31f + s.phase * 2f);
                    if (has)
                    {
                        Vector3 aim = Loc(w) - s.head.localPosition;
                        // The aim is tracked only when the target is more than 2 units from the
                        // head, which avoids a wild yaw at close range.
                        if (aim.sqrMagnitude > 4f)
                        {
                            yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg + Mathf.Sin(t * 0.9f + s.phase) * 1.2f;
                            pitch = Mathf.Atan2(-aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg
                                + Mathf.Sin(t * 1.3f + s.phase) * 0.8f;
                        }
                    }
                    pitch = Mathf.Clamp(pitch, -6f, 86f);

                    // A damped spring towards the aim, so the heads slew rather than snap.
                    float yawTime = 3f, rate = 1.24f * yawTime;
                    // The step is capped at 0.05 s so a long frame cannot make the spring
                    // overshoot.
                    float yawDt = Mathf.Min(dt, 0.05f);
                    // DeltaAngle takes the short way round, so the head never spins the long way
                    // across ±180.
                    float yawE = Mathf.DeltaAngle(s.yaw, yaw), pitchE = pitch - s.pitch;
                    s.yawV = Mathf.Clamp(s.yawV + (yawE * yawTime * yawTime - s.yawV * rate) * yawDt,
                        -60f, SearchSlew);
                    s.pitchV = Mathf.Clamp(s.pitchV + (pitchE * yawTime * yawTime - s.pitchV * rate) * yawDt,
                        -60f, SearchSlew);
                    // Yaw is kept in [-180, 180).
                    s.yaw = Mathf.Repeat(s.yaw + s.yawV * yawDt + 180f, 360f) - 180f;
                    s.pitch = Mathf.Clamp(s.pitch + s.pitchV * yawDt, -6f, 86f);
                    s.head.localRotation = Quaternion.Euler(s.pitch, s.yaw, 0f);
                }

                // Fade the lamp in or out.
                s.lit = Mathf.MoveTowards(s.lit, want ? 1f : 0f, dt * (want ? 5f : 9f));
                bool on = s.lit > 0.01f;
                Lens(s.lens, on ? _lensLit : _lensDark);
                if (s.beamHold != null && s.beamHold.activeSelf != on) s.beamHold.SetActive(on);
                // A dark lamp drops its real light and flare and skips the beam test.
                if (!on) { s.real = false;
                    if (s.light != null && s.light.enabled) s.light.enabled = false;
                    if (s.glare != null && s.glare.enabled) s.glare.enabled = false; continue; }
                any = true;

                Vector3 at = s.head.TransformPoint(0f, 0f, 0.9f);
                Vector3 dir = s.head.forward;
                // Where the beam lands, worked out every third frame and carried between.
                if ((_searchFrame + i) % 3 == 0)
                {
                    float reach = SearchRange; bool hit = false;
                    int n = Physics.RaycastNonAlloc(at, dir, _searchRays, SearchRange,
                        SearchEnv, QueryTriggerInteraction.Ignore);
                    for (int k = 0; k < n; k++)
                    {
                        RaycastHit q = _searchRays[k];
                        if (q.collider == null || q.distance >= reach) continue;
                        // Hits on the lamp's own housing and lens are skipped, or the beam would
                        // stop at its own glass.
                        if (q.collider.transform.IsChildOf(s.head)) continue;      // the lamp's own fixture
                        reach = q.distance; hit = true;
                    }
                    // The sea has no collider, so its plane is tested apart.
                    bool sea = false;
                    // The sea plane is tested only for beams pointing downward, which also keeps
                    // the division by -dir.y away from zero.
                    if (dir.y < -0.02f)
                    {
                        float t2 = (at.y - SeaY) / -dir.y;
                        if (t2 > 0f && t2 < reach) { reach = t2; hit = true; sea = true; }
                    }
                    s.hits = hit; s.onSea = sea;
                    // The length eases 60% of the way towards the new reach on each test, and
                    // never drops below 2.
                    s.beamLen = Mathf.Lerp(s.beamLen, Mathf.Max(2f, reach + 0.26f), 0.6f);
                }
                s.spot = s.head.TransformPoint(0f, 0f, 0.44f) + dir * s.beamLen;
            }

            if (!any) return;
            Air();

            // Only the two lamps nearest the eye get a real light; the nearest casts shadows.
            Lamp near = null, nearB = null;
            float nearDist = 1e12f, nearDistB = 1e12f;
            foreach (Lamp n in _lamps)
            {
                if (n.head == null || n.lit <= 0.01f) continue;
                // A lamp counts as near when either its head or its spot is close, so a distant
                // tower lighting up ground near the eye still qualifies.
                float dd = Mathf.Min((n.head.position - eye).sqrMagnitude,
                    (n.spot - eye).sqrMagnitude);
                if (dd < nearDist) { nearB = near; nearDistB = nearDist; near = n; nearDist = dd; }
                else if (dd < nearDistB) { nearB = n; nearDistB = dd; }
            }
            float scaHalf = Mathf.Tan(0.08726646f);
            float glow = SwingHeliBuild.Glow;
            foreach (Lamp s in _lamps)
            {
                if (s.head == null || s.lit <= 0.01f) continue;
                bool real = s.light != null && ((s == near && nearDist < 250000f)
                    || (s == nearB && nearDistB < 250000f));
                s.real = real;
                if (s.light != null)
                {
                    if (s.light.enabled != real) s.light.enabled = real;
                    if (real)
                    {
                        s.light.range = s.beamLen * 1.6f + 8f;
                        s.light.intensity = SwingHeliRig.PoolLight * s.lit * Mathf.Lerp(DeckY, 1f, lampNight);
                        var shadow = s == near ? LightShadows.Hard : LightShadows.None;
                        if (s.light.shadows != shadow) s.light.shadows = shadow;
                    }
                }
                // A painted pool stands in for lamps without a real light; a real light adds a
                // painted pool only on the sea.
                float poolWant = !s.hits ? 0f
                    : (!real ? SwingHeliRig.PoolPainted * glow : (s.onSea ? SwingHeliRig.PoolOnSea * glow : 0f));
                // A beam that hits is stretched by 1.3× plus 4 so its end reaches past the
                // surface; z is 0 for a hit and 1 for open air.
                _beamTape[0] = new Vector4(s.hits ? s.beamLen * 1.3f + 4f : s.beamLen, 1.5f * s.lit, s.hits ? 0f : 1f, poolWant);
                SwingReplay.DrawnVectors(BeamKey(LampIndex(s)), _beamTape);
                if (s.shaft != null)
                    SwingHeliRig.Shape(s.shaft, _beamTape[0].x, SearchLampR, scaHalf,
                        _beamTape[0].y, _beamTape[0].z, _beamTape[0].w);
                Glare(s.glare, s.head.TransformPoint(0f, 0f, 0.46f), s.head.forward, eye, cam, s.lit, 1f);
            }
        }

        // ----------------------------------------------------- lighthouse

        /// <summary>Turn the lighthouse's two beams, and sound the horn in fog or storm.</summary>
        private static void TurnLighthouse(float dt, Vector3 eye, Camera cam)
        {
            if (_rotor == null) return;
            if (_beamL == null && Look())
            {
                // Two beams, back to back.
                Shaft(_rotor, Vector3.zero, Quaternion.identity, out _beamL, out _shaftL, out _glareL);
                Shaft(_rotor, Vector3.zero, Quaternion.Euler(0f, 180f, 0f), out _beamR, out _shaftR, out _glareR);
            }

            // The replay poses the rotor itself.
            if (!SwingReplay.Replaying)
            {
                // While replaying, the turn angle is not advanced.
                _turn = Mathf.Repeat(_turn + PU1 * dt, 360f);
                _rotor.localRotation = Quaternion.Euler(0f, _turn, 0f);
            }
            Air();

            float hc = Mathf.Tan(0.0418879f);
            // Both beams share one fixed shape: the same length, radius and spread.
            if (_shaftL != null) SwingHeliRig.Shape(_shaftL, 420f, 0.5f, hc, 1.1f, 1f, 0f);
            if (_shaftR != null) SwingHeliRig.Shape(_shaftR, 420f, 0.5f, hc, 1.1f, 1f, 0f);

            Vector3 c = _rotor.position;
            // The glare never falls below 0.15, so the beams still show by day.
            float lampNight = Mathf.Lerp(0.15f, 1f, SwingTimeOfDay.LampNight);
            Glare(_glareL, c + _rotor.forward * 0.6f, _rotor.forward, eye, cam, lampNight, 1.6f);
            Glare(_glareR, c - _rotor.forward * 0.6f, -_rotor.forward, eye, cam, lampNight, 1.6f);

            // A horn now and then when the air is thick, within earshot only.
            if (SwingWeather.Fog > 0.25f || SwingWeather.Storm > 0.35f)
            {
                if (Time.time >= _hornAt)
                {
                    float dh = (c - eye).sqrMagnitude;
                    // The horn sounds only within 1200 units (1.44e6 is 1200²). Outside that range
                    // the timer is not reset, so the horn sounds as soon as the eye comes within
                    // earshot.
                    if (dh < 1.44e6f)
                    {
                        _hornAt = Time.time + PU1;
                        SwingSfx.Scene("foghorn", c, 0.55f, 90f, 22000f);
                    }
                }
            }
        }

        // ----------------------------------------------------------------- alarm

        /// <summary>
        /// The security alarm: flashing beacons, a klaxon outdoors and a bell indoors.
        /// Switching it off darkens the beacons and stops the bell.
        /// </summary>
        public static void Alarm(bool on)
        {
            if (_alarm == on) return;
            // Resetting the timers makes the first flash and the klaxon fire on the next step. The
            // new flash is true, which differs from _flashWas, so the lenses are redrawn.
            _alarm = on; _alarmT = 0f; _klaxonAt = 0f; _flashWas = false;
            // Lenses go dark on both switch-on and switch-off; StepAlarm relights them.
            foreach (Beacon b in _beacons) Lens(b.lens, _redOff);
            if (!on)
            {
                if (_alarmLight != null) _alarmLight.enabled = false;
                if (_bellOn)
                {
                    // Volume 0 stops the bell's loop.
                    SwingSfx.LoopAt("store_alarm", 0f, null, 14f, 1f, 3f);
                    _bellOn = false;
                }
            }
            Debug.Log("[SWING] rock · alarm " + (on ? "ON: beacons, klaxon, the bell indoors" : "off"));
        }

        public static bool AlarmOn => _alarm;

        // Two roof beacons, one on each tower, and four indoors; then the one red light.
        private static void Beacons()
        {
            float roof = 21.9f;
            AddBeacon(V(-10f, roof + 0.45f, 19f), true);
            AddBeacon(V(12f, roof + 0.45f, 19f), true);
            for (int i = 0; i < 4; i++)
            {
                Vector2 d = TowerAt(i);
                // Each tower beacon is pulled 1.6 units towards the centre on both axes.
                AddBeacon(V(d.x - Mathf.Sign(d.x) * 1.6f, WalkY + 3.05f + 0.45f,
                    d.y - Mathf.Sign(d.y) * 1.6f), true);
            }
            AddBeacon(V(-19.35f, 19.2f, 19f), false);
            AddBeacon(V(21.35f, 19.2f, 15f), false);
            AddBeacon(V(36f, 15.9f, 25.4f), false);
            AddBeacon(V(-42f, 16.6f, 29.4f), false);
            // One red light, moved to the nearest beacon. No shadows, like the others.
            GameObject ao = new GameObject("Alarm light");
            ao.transform.SetParent(_moving, false);
            _alarmLight = ao.AddComponent<Light>();
            _alarmLight.type = LightType.Point;
            _alarmLight.color = new Color(1f, 0.08f, 0.04f);
            _alarmLight.range = 18f; _alarmLight.intensity = 0f;
            _alarmLight.shadows = LightShadows.None;
            _alarmLight.enabled = false;
        }

        private static void Lens(Renderer r, Material m)
        {
            if (r == null || r.sharedMaterial == m) return;
            // The replay is told of the material change both before and after, so it can record
            // the swap.
            SwingReplay.NoteMaterials(r, true);
            r.sharedMaterial = m;
            SwingReplay.NoteMaterials(r, false);
        }

        /// <summary>Flash the beacons, sound the klaxon outside and ring the bell indoors.</summary>
        private static void StepAlarm(float dt, Vector3 eye)
        {
            if (!_alarm) return;
            _alarmT += dt;
            // The cycle lasts 1/1.6 = 0.625 s and is on for 45% of it, about 0.28 s.
            bool flash = Mathf.Repeat(_alarmT * 1.6f, 1f) < 0.45f;
            if (flash != _flashWas)
            {
                _flashWas = flash;
                foreach (Beacon b in _beacons) Lens(b.lens, flash ? _redOn : _redOff);
            }

            bool inRoof = Inside(eye);
            Beacon near = null, nearO = null;
            float nearDist = 1e12f, nearDistO = 1e12f;
            foreach (Beacon b in _beacons)
            {
                float dd = (W(b.at) - eye).sqrMagnitude;
                // Indoors this picks the nearest indoor beacon, and outdoors the nearest outdoor
                // one. The klaxon always uses the nearest outdoor beacon.
                if (b.outdoor != inRoof && dd < nearDist) { near = b; nearDist = dd; }
                if (b.outdoor && dd < nearDistO) { nearO = b; nearDistO = dd; }
            }

            // The red light sits at the nearest beacon on the eye's side of the walls.
            if (_alarmLight != null)
            {
                // The light is used only within 70 units (4900 is 70²).
                bool on = near != null && nearDist < 4900f;
                if (_alarmLight.enabled != on) _alarmLight.enabled = on;
                if (on)
                {
                    _alarmLight.transform.position = W(near.at)
                        + (inRoof ? Vector3.down * 0.6f : Vector3.zero);
                    _alarmLight.intensity = flash ? 3.2f : 0.5f;
                }
            }

            // The klaxon sounds every few seconds from the nearest outdoor beacon.
            if (nearO != null && nearDistO < 490000f && _alarmT >= _klaxonAt)
            {
                _klaxonAt = _alarmT + 4.2f;
                SwingSfx.Scene("alarm_klaxon", W(nearO.at), inRoof ? 0.45f : 0.85f, PU1, 22000f);
            }

            // The bell, held at the player while indoors, stopped on the way out.
            if (inRoof)
            {
                // The loop is refreshed at the eye each step while indoors, so it follows the
                // player.
                SwingSfx.LoopAt("store_alarm", 0.7f, eye, MV0, 1f, 3f);
                _bellOn = true;
            }
            else if (_bellOn)
            {
                SwingSfx.LoopAt("store_alarm", 0f, null, 14f, 1f, 3f);
                _bellOn = false;
            }
        }
    }
}
