using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        // ---------------- the render-to-texture desks (v2.60), now with their own senses (v2.67) ----

        /// <summary>Walk the warehouse's desks (v1.03): each one the arc feeds sparks, and a live
        /// desk fed long enough shorts out. City power (or the black-out) repaints the lot.</summary>
        void StepConsoles(float dt)
        {
            if (_consoles.Count == 0) return;
            bool grid = !_gridDown && !_powerOff;                    // City Power / the Arcade's melt-away
            // Repaint on the edge only, so every desk redraws once when the grid changes state,
            // rather than every frame.
            if (grid != _gridWas)                                    // throws at the office, or on a return
            {
                _gridWas = grid;
                foreach (var c in _consoles) c.busy = true;          // repaint everyone: on ..or off
            }
            // This is read once per frame and gates the arc for every desk, not just the office
            // desk.
            bool range = ConsoleLive(0);                             // the office desk's arc-range gate
            bool sweeping = false;                                   // the Spy-vision SWEEP (v2.82)
            for (int i = 0; i < _consoles.Count; i++)
            {
                var d = _consoles[i];
                // the office lock ignores the arc once the glass is open
                bool left = d.kind == DeskKind.MagLock && !_magBurnt && !_powerOff && !_gridDown
                            && !_shattered && Defied && GlassOpen;
                // The lock that has been left behind takes no feed, so it never sparks or shorts.
                if (range && !left && DeskFed(d, out Vector3 arcAt))
                {
                    d.fed += dt; d.busy = true;
                    if (Time.time >= d.sparkAt)
                    {
                        d.sparkAt = Time.time + 0.18f;
                        SwingFire.Sparks(arcAt, 6, 2.6f);
                        SwingSfx.Scene("arc_crack", arcAt, 0.45f, 7f, 22000f);
                    }
                    // A short needs half a second of accumulated feed, no short already running,
                    // the 3.5 s cooldown set in Short to have passed, and a powered desk. An
                    // unpowered desk sparks and flickers but never shorts.
                    if (d.fed >= 0.5f && d.effectT < 0f && Time.time >= d.again
                        && DeskPowered(d)) Short(d, arcAt);      // only a live desk answers its element
                }
                else if (d.fed > 0f) { d.fed = Mathf.MoveTowards(d.fed, 0f, dt); d.busy = true; }
                if (d.deniedT >= 0f)
                {
                    d.deniedT += dt; if (d.deniedT > DeniedFor) d.deniedT = -1f; d.busy = true;
                }
                if (d.effectT >= 0f)
                {
                    d.effectT += dt; StepShort(d); d.busy = true;
                    // This is checked after StepShort because StepShort may have ended the effect
                    // by setting effectT to -1 this frame. The sweep is then not reported for that
                    // frame.
                    if (d.kind == DeskKind.Cctv && d.effectT >= 0f) sweeping = true;
                }
                if (d.busy) PaintDesk(d);
            }
            // reflash the shared static-noise sheet while any desk sweeps - one render, every monitor
            if (sweeping && _staticMat != null)
                _staticMat.mainTextureOffset = new Vector2(Random.value, Random.value);
        }

        /// <summary>Is the arc at this desk? Either hand's aim point inside the desk's box, grown
        /// by a margin, while that hand is firing.</summary>
        bool DeskFed(ControlDesk d, out Vector3 hit)
        {
            hit = Vector3.zero;
            // Only the ELECTRIC power feeds desks; any other selection leaves them untouched.
            if (_arc == null || !_arc.isActiveAndEnabled || d.col == null || SwingAbilityWheel.SelectedName != "ELECTRIC") return false;
            for (int i = 0; i < 2; i++)
            {
                bool right = i == 0;
                // A hand counts only once its fire animation is at least 0.3. The right hand is
                // tried first and wins if both are on the desk.
                if (_arc.FireAnim(right) < 0.3f) continue;
                Vector3 p = _arc.AimPoint(right);
                // The aim point is moved into the collider's local space, so the box test follows
                // the desk's rotation and scale.
                Vector3 local = d.col.transform.InverseTransformPoint(p) - d.col.center;
                // The box is grown by FireAfter on every side: a 2 m wide collider accepts hits up
                // to 1 + FireAfter from its centre on that axis.
                Vector3 half = d.col.size * 0.5f + Vector3.one * FireAfter;
                if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) continue;
                hit = p; return true;
            }
            return false;
        }
        /// <summary>The ELECTRIC answers what the desk RUNS (v1.03: was one blanket 3.5 s reply):
        /// each kind its own short; the locks hold.</summary>
        void Short(ControlDesk d, Vector3 hit)
        {
            // The cooldown runs from the start of the short, not its end, so a short longer than
            // 3.5 s can be followed by another as soon as it finishes.
            d.effectT = 0f; d.again = Time.time + 3.5f;
            SwingFire.Sparks(hit, 18, 3.5f); SwingSfx.Scene("zap_hit", hit, 0.8f, 8f, 22000f);
            string what;
            switch (d.kind)
            {
                case DeskKind.Lights:
                    SwingSfx.Scene("lamp_click", hit, 0.9f, 6f, 22000f);
                    SwingSfx.SceneInRoom("power_down", hit + Vector3.up * 3f, 0.35f, 10f);
                    what = "the room's lights stutter"; break;
                case DeskKind.Cctv:
                    SwingSfx.Scene("pa_crackle", DeskFace(d), 0.9f, 6f, 22000f);
                    SwingSfx.Scene("space_radio", DeskFace(d), 0.5f, 6f, 22000f);
                    what = "the monitors go to static"; break;
                case DeskKind.Vent:
                    SwingSfx.Scene("car_steam", W(-6f, Yf + 0.25f, OZ1 - 0.3f), 0.9f, 9f, 22000f);
                    SwingSfx.Scene("car_steam", W(-2f, Yf + 0.25f, OZ1 - 0.3f), 0.7f, 9f, 22000f);
                    what = "the vents hiss, its gauge swings"; break;
                case DeskKind.Door:
                    d.dead = true;                                  // its lamps die (v2.79)
                    SwingSfx.Scene("power_down", DeskFace(d), 0.5f, 6f, 22000f);
                    SwingSfx.Scene("relay_clunk", DeskFace(d), 0.8f, 6f, 22000f);
                    what = "its lamps die (the door stays sealed)"; break;
                case DeskKind.Breakers:
                    if (d.breaker != null) d.breaker.localRotation = Quaternion.Euler(48f, 0f, 0f);
                    // The last lamp's material is replaced in the list itself, so it stays red
                    // through every later repaint.
                    if (d.lampMats.Count > 0) d.lampMats[d.lampMats.Count - 1] = _redLamp;
                    SwingSfx.Scene("relay_clunk", DeskFace(d), 1f, 7f, 22000f);
                    what = "a breaker trips"; break;
                default:
                    what = "sparks off it"; break;
            }
            Log("ELECTRIC on " + d.label + ": " + what + "; the locks hold");
        }

        /// <summary>The short, run out: the lights stutter, the monitors go to static, the
        /// gauge swings (v1.03); anything else is a brief beat.</summary>
        void StepShort(ControlDesk d)
        {
            float t = d.effectT;
            switch (d.kind)
            {
                case DeskKind.Lights:                                    // the room's lights; City Power
                    bool live = !_powerOff && !_gridDown;                //  or the darkness keeps its dark
                    // The lights flicker for DoorH seconds. Each light has its own noise row from
                    // its instance id, so they do not blink together. When the grid is down the
                    // lights are left alone.
                    if (t < DoorH)
                    {
                        if (live)
                            foreach (var l in _roomLights)
                                if (l != null) l.enabled = Mathf.PerlinNoise(t * 19f, l.GetInstanceID() * 0.013f) > 0.42f;
                    }
                    else
                    {
                        // At the end every light is switched back on, but only while the grid is
                        // live.
                        if (live) foreach (var l in _roomLights) if (l != null) l.enabled = true;
                        d.effectT = -1f;
                    }
                    break;
                case DeskKind.Cctv:                                      // the monitors' snow, briefly
                    if (t > 4f) d.effectT = -1f;
                    break;
                case DeskKind.Vent:                                      // the gauge swings, then drops
                    if (t < DoorH)
                    {
                        // Sin(t / DoorH * PI) goes 0 to 1 to 0, so the needle reaches -115 halfway
                        // through and returns to rest, with ±5 degrees of jitter on top.
                        if (d.needle != null) d.needle.localRotation = Quaternion.Euler(0f, 0f,
                            Mathf.Lerp(NeedleRest, -115f, Mathf.Sin(t / DoorH * Mathf.PI)) + Random.Range(-5f, 5f));
                    }
                    else { if (d.needle != null) d.needle.localRotation = Quaternion.Euler(0f, 0f, NeedleRest); d.effectT = -1f; }
                    break;
                default:                                                 // the breaker (v1.03): a beat, and done
                    if (t > 0.6f) d.effectT = -1f;
                    break;
            }
        }

        /// <summary>Paint a desk: its denied blink, its screens (dark when unpowered, flickering
        /// while fed, static while the CCTV sweeps) and its lamps.</summary>
        void PaintDesk(ControlDesk d)
        {
            bool powered = DeskPowered(d);                           // its own senses (v2.79)
            bool denied = d.deniedT >= 0f                            // the denied sign blinks
                && ((int)(d.deniedT * 6f) & 1) == 0 && (powered || d.kind == DeskKind.MagLock);
            if (d.denied != null && d.denied.enabled != denied) d.denied.enabled = denied;
            bool fed = d.fed > 0f;                                   // the arc is on it
            // Recomputed after every paint, so a desk drops out of the paint loop once it has no
            // feed, no denied blink and no effect. StepConsoles then stops repainting it.
            d.busy = fed || d.deniedT >= 0f || d.effectT >= 0f;      // still something to paint next frame
            if (d.kind == DeskKind.MagLock)
            {
                for (int i = 0; i < d.screens.Count; i++)
                {
                    var r = d.screens[i]; if (r == null) continue;
                    // While denied, the first screen shows the denied material. The others keep
                    // their feeds.
                    var m = denied && i == 0 ? _deniedMat : d.feeds[i];
                    if (r.sharedMaterial != m) r.sharedMaterial = m;
                    // Lock screens are switched on for the denial but are never switched off here.
                    if (denied && !r.enabled) r.enabled = true;
                }
                return;
            }
            // feed screens: dark without power, flickering while fed, the shared static while the
            // CCTV sweeps; then the lamps
            bool cctvSweep = d.kind == DeskKind.Cctv && d.effectT >= 0f;
            for (int i = 0; i < d.screens.Count; i++)
            {
                var r = d.screens[i]; if (r == null) continue;
                // A fed screen goes dark whenever its noise drops below 0.3. Each screen index
                // reads its own noise row.
                bool lit = powered && !(fed && Mathf.PerlinNoise(Time.time * 21f, i * 1.7f) < 0.3f);
                if (r.enabled != lit) r.enabled = lit;
                var m = denied && i == 0 ? _deniedMat : cctvSweep ? _staticMat : d.feeds[i];
                if (r.sharedMaterial != m) r.sharedMaterial = m;
            }
            bool lampSweep = d.kind == DeskKind.Lights && d.effectT >= 0f;
            for (int i = 0; i < d.lamps.Count; i++)
            {
                var r = d.lamps[i]; if (r == null) continue;
                // lampMats is indexed alongside lamps, so it needs at least as many entries as
                // lamps.
                var m = powered && !((fed || lampSweep) && Mathf.PerlinNoise(Time.time * 17f, i * 2.3f) < 0.4f) ? d.lampMats[i] : _lampOff;
                if (r.sharedMaterial != m) r.sharedMaterial = m;
            }
        }

        /// <summary>Forget the desks, their power state and their shared materials.</summary>
        void StrikeConsoles()
        {
            // _gridWas starts true. The first step after this repaints all desks only if the grid
            // is down at that moment.
            _consoles.Clear(); _magBurnt = _gridDown = false; _gridWas = true;
            _deniedMat = _staticMat = _redLamp = _letterMat = null;
        }

        /// <summary>The shark's face: the LIVE rig (v2.50), else his mark.</summary>
        Vector3 SharkHead() => _shark != null && _shark.isActiveAndEnabled
            ? _shark.Head : SharkMark + Vector3.up * 1.64f;
        /// <summary>His face: his body, else the mark (v2.50).</summary>
        Vector3 HisHead() => _motor != null ? _motor.transform.position + Vector3.up * 1.62f
            : HisMark + Vector3.up * 1.62f;
        /// <summary>The marks, plan wise, for the headroom proof (v2.50).</summary>
        Vector3 SharkPlannedHead => SharkMark + Vector3.up * 1.64f;
        Vector3 HisPlannedHead => HisMark + Vector3.up * 1.62f;
        void PlayArrival()
        {
            // the SUBJECT (v2.73): the player's CAR if he drives one, else the man himself; only
            // the renderers are gathered, so nothing live is moved
            _subjRs.Clear();
            // Only enabled mesh and skinned renderers are gathered. Their bounds are read later,
            // and nothing is moved.
            var car = SwingDriver.Active && SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            _subjCar = car != null && car.root != null;
            _subjRoot = _subjCar ? car.root : _motor != null ? _motor.transform : null;
            if (_subjRoot != null)
                foreach (var r in _subjRoot.GetComponentsInChildren<Renderer>())
                    if (r != null && r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)) _subjRs.Add(r);
            // the camera's mark: the mastermind's mounted camera with a clear view of the subject
            var subj = SubjectCentre();
            var eye = Mount(subj);
            System.Func<Vector3> follow = SubjectCentre;                  // him; his CAR when we reach it
            _cctvFollow = follow;
            AimMonitor0(eye, subj);
            _monitorsWanted = true;                                       // the set's screens (v2.73 stinger)
            SharkTo(DeskMark, DeskYaw);
            if (_shark != null) _shark.LookAt(() => W(-11.6f, Yf + 1.12f, OZ1 - 1.86f));
            SwingMap.StreetNoirReady();
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // 1. CCTV: the mastermind's camera on the subject, following whatever he came in
            shots.Add(new SwingCutscene.Shot { at = 0f, len = 4.4f, eye = eye, eyeTo = eye, look = subj, lookTo = subj,
                lookOn = follow, fov = 48f, aperture = 0f, hand = 0f, note = "CCTV" });
            Cue(cues, 0f, () => CctvOn());
            Cue(cues, 4.4f, () => CctvOff());
            // 2. the man at his desk, watching
            var overGlass = DeskMark + Vector3.up * 1.64f;
            var studyEye = W(-11.26f, Yf + 1.6f, OZ1 - 0.6f);
            shots.Add(Sh(4.4f, 3.3f, studyEye, overGlass - Vector3.up * 0.1f, OZ1, "FASCINATING", 0.14f, SharkHead));
            Say(cues, lines, 4.4f + 0.65f, "ch2_fascinating", "Fascinating.", 3.0f);
            SwingMusic.Hush = true;
            // The look target switches from the subject to the shark once playback passes 4.4 s,
            // where the CCTV shot ends.
            _cut = SwingCutscene.Play("the warehouse: arrival", shots, cues, lines, () =>
                    _cut != null && _cut.Now > 4.4f ? SharkHead() : SubjectCentre(),
                    Arrived, Arrived)
                .Fades(0.5f, 0.35f);
            Log("the arrival: the security camera (" + _camName + ") on " + (_subjCar ? "his car" : "him") + ", then the man at his monitors");
        }

        Vector3 SubjectCentre()
        {
            if (SubjectBounds(out var b)) return b.center;
            return _motor != null ? _motor.transform.position + Vector3.up : W(_doorX, 1f, -30f);
        }

        /// <summary>The subject's visible parts, combined (v2.73); absurdly large ones are skipped.</summary>
        bool SubjectBounds(out Bounds b)
        {
            b = default;
            bool any = false;
            for (int i = 0; i < _subjRs.Count; i++)
            {
                var r = _subjRs[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var rb = r.bounds;                                         // skinned: the POSED extent
                // A renderer whose bounds diagonal exceeds 30 m (squared size over 900) is left
                // out so it cannot swamp the subject's centre.
                if (rb.size.sqrMagnitude > 30f * 30f) continue;
                if (!any) { b = rb; any = true; } else b.Encapsulate(rb);
            }
            return any;
        }

        /// <summary>Where the mastermind's MOUNTED camera is: one of his high corners, the one with
        /// a clear line to the subject nearest a 13 m frame; else a fallback seat.</summary>
        Vector3 Mount(Vector3 subj)
        {
            DoorLocal(out var dl, out var flow, out _);
            var seats = new List<(Vector3 p, string name, float bias)>                   // v2.66: lofts (v2.49)
            {
                (new Vector3(dl.x + LiftH, 8.6f, dl.z + flow.z * OffR), "CAM 04  ·  YARD", 0f),           // yard ledge (v2.81 geometry: 26 m house)
                (new Vector3(dl.x - LiftH, 8.6f, dl.z + flow.z * OffR), "CAM 03  ·  YARD", 0f),
                (new Vector3(Mathf.Clamp(dl.x + 9f, -RamFull, RamFull), 8.3f, dl.z - flow.z * 1.6f), "CAM 02  ·  BAY DOOR", 2f),   // east balcony
                (new Vector3(Mathf.Clamp(dl.x - 9f, -RamFull, RamFull), 8.3f, dl.z - flow.z * 1.6f), "CAM 01  ·  BAY DOOR", 2f),   // west balcony
                (new Vector3(24f, 9.2f, 31.5f),  "CAM 07  ·  FLOOR", 3f),
                (new Vector3(24f, 9.2f, 9.5f),   "CAM 06  ·  FLOOR", 3f),
            };
            // If no seat passes the distance and line checks, this fixed seat and its name are
            // used.
            float best = float.MaxValue; Vector3 bestP = W(dl.x + 6f, 9f, dl.z + flow.z * 9f);
            string bestName = "CAM 05  ·  YARD";
            foreach (var s in seats)
            {
                var eye = W(s.p);
                float d = (subj - eye).magnitude;
                // Seats nearer than 5 m or farther than 45 m are rejected. The score is the
                // distance from 13 m plus the seat's bias: a balcony at 15 m scores 2 + 2 = 4 and
                // loses to a yard ledge at 16 m, which scores 3.
                if (d < 5f || d > 45f) continue;
                if (Blocked(eye, subj)) continue;                                // a wall between seat and subject
                float score = Mathf.Abs(d - 13f) + s.bias;
                if (score < best) { best = score; bestP = eye; bestName = s.name; }
            }
            _camName = bestName;
            return bestP;
        }

        /// <summary>Is a CAMERA cut from seat to subject cut by any collider that is not the
        /// subject or the player? (v2.79)</summary>
        bool Blocked(Vector3 a, Vector3 b)
        {
            var d = b - a; float len = d.magnitude;
            if (len < 0.1f) return false;
            // The ray stops StairHalfW short of the subject, so colliders right at the subject's
            // centre do not count as a wall.
            var hits = SwingRayHits.All(a, d / len, len - StairHalfW, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i]; var c = h.collider; if (c == null) continue;
                // The subject's own colliders and the player's never block the view.
                if (_subjRoot != null && c.transform.IsChildOf(_subjRoot)) continue;
                if (_motor != null && c.transform.IsChildOf(_motor.transform)) continue;
                return true;
            }
            return false;
        }

        /// <summary>Clear the subtitles, put him at his mark and the shark at his, looking at him.</summary>
        void OnHisMark()
        {
            SwingSubtitle.Clear();
            ToSpot(HisMark, HisYaw);                              // v2.70: he is IN his office
            SharkTo(SharkMark, SharkYaw);
            if (_shark != null) _shark.LookAt(HisHead);
        }

        // ---------------- PHASE: THE OFFICE: "Are you done?" ----------------

        /// <summary>The declining player's scene (v2.69): the smoke, the monitors, then
        /// "Are you done?" and back to him.</summary>
        void PlayOfficeDecline()
        {
            OnHisMark(); Clap(true);
            _phase = Phase.Office;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            shots.Add(Establish(0f, 3.0f));
            float t = AppendSmoke(shots, cues, lines, 3.0f, false);
            shots.Add(Monitors(t, 1.5f));                                 // the set's CCTV (v2.73 stinger)
            float spoken = Len("ch2_done", 0.92f);
            shots.Add(OnHim(t + 1.5f, spoken + 2.0f, 30f, 0.22f, "ARE YOU DONE?"));
            Cue(cues, t + 1.7f, () => Clap(false));                       // his clap stops
            Say(cues, lines, t + DoorH, "ch2_done", "Are you done?", 3.0f);
            // This is when the OnHim shot ends, so the return shot follows on without a gap.
            float late = t + 1.5f + spoken + 2.0f;
            shots.Add(OnOurMan(late, 1.5f, "HIM"));                             // the return
            SwingMusic.Hush = true;
            _cut = SwingCutscene.Play("the warehouse: the office", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, ShootTheGlass, ShootTheGlass)  // (v2.71: fitted to runtime)
                .Fades(0.4f, 0.01f);
            Log("DECLINE · the office: 'Are you done?'");
        }

        /// <summary>The DECLINER'S answer (v2.58): the player is free to shoot at the glass, which
        /// stops every round. On a rewatch it goes straight on to the chance.</summary>
        void ShootTheGlass()
        {
            // Both the end and the skip callbacks land here. The guard keeps a late callback from
            // restarting the phase once it has moved on.
            if (_phase != Phase.Office) return;      // (v2.79) once the glass goes, only the way out is left
            if (_watching) { PlayChance(); return; }                     // the chance is the story's
            SwingPlayerDamage.Heal();
            if (_powersOff) PowersBack();            // the office's own goodbye (CHANGE 8)
            Clap(false);
            SwingMusic.Hush = false;
            // Star counting starts from the current count, so only stars added after this moment
            // belong to the shower.
            _starsAtShoot = _stars.Count; _lastStarAt = -1f;             // the shower: from this moment
            _phase = Phase.Shoot; _phaseT = 0f;
            Log("DECLINE · his to shoot at (the glass stops every round)");
        }

        /// <summary>The player who walked up (v2.69): the SAME room and the smoke, then straight
        /// on to the question.</summary>
        void PlayOfficeWalked()
        {
            OnHisMark(); Clap(true);
            _phase = Phase.Office;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            shots.Add(Establish(0f, 3.0f));                               // (v2.81)
            AppendSmoke(shots, cues, lines, 3.0f, false);
            SwingMusic.Hush = true;
            _cut = SwingCutscene.Play("the warehouse: the walk up", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, ToChance, ToChance)        // (v2.71: fitted to runtime)
                .Fades(0.4f, 0.01f);
            Log("the office, walked up to: no shot fired, straight on to the question");
        }

        /// <summary>On to his one more chance: the unskippable bridge (v2.25). Shared by the
        /// decline's skip and the walked-up route (v2.64).</summary>
        void ToChance()
        {
            // Both callbacks land here. Once the phase has left Office, a late callback does
            // nothing.
            if (_phase != Phase.Office) return;              // (v2.79) the bullet already took this scene's cue
            SwingPlayerDamage.Heal();
            if (_powersOff) PowersBack();
            Clap(false);
            PlayChance();
        }

        /// <summary>The accepting player's own scene (v2.49, v2.81): the smoke and the empire,
        /// and the answer recorded as the partner.</summary>
        void PlayOfficeAccept()
        {
            OnHisMark(); Clap(true);
            _phase = Phase.Smoke;
            // The answer is saved only outside a rewatch, and only if it is not already 1, so a
            // replay does not write again.
            if (!_watching && PlayerPrefs.GetInt(AnswerKey, 0) != 1)
            {
                PlayerPrefs.SetInt(AnswerKey, 1); PlayerPrefs.Save();
            }
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            shots.Add(Establish(0f, 3.2f));                             // (v2.81)
            float t = AppendSmoke(shots, cues, lines, 3.2f, false);
            t = AppendEmpire(shots, cues, lines, t);
            SwingMusic.Hush = true;
            _cut = SwingCutscene.Play("the warehouse: the empire", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, ToTalk, SkipToTalk)   // (v2.71: fitted to runtime)
                .Fades(0.4f, 0.01f);
            Log("ACCEPT · the office: the smoke, the empire");
        }

        // ---------------- PHASE: THE FORK IN THE ROAD (v2.20; seats v2.64) ----------------

        /// <summary>ANOTHER chance, and the player's own words (v2.64): PARTNER, or
        /// "I'll take my chances." The cut waits for the pick and cannot be skipped.</summary>
        void PlayChance()
        {
            _phase = Phase.Chance;
            OnHisMark();           // (v2.70: at his desk)
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            // the apology, his offer, then one TWO SHOT that holds for the pick (v2.73)
            float t = AppendApology(shots, cues, lines, 0f);
            float spoken = Len("ch2_chance", 4.2f);
            shots.Add(OnHim(t, spoken + 1f, 28f, 0.3f, "ONE MORE CHANCE", 24f));
            Say(cues, lines, t + 0.45f, "ch2_chance", "I'll give you one more chance. Join me. Or become extinct.", 3.0f);
            float pick = t + spoken + 1f;
            shots.Add(TwoShot(pick, 2.3f, "JOIN OR NOT"));
            Cue(cues, pick + 0.5f, () => _choice.Begin());
            SwingMusic.Hush = true;
            _cut = SwingCutscene.Play("the warehouse: one more chance", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, Answered, null)
                .Fades(0.3f, 0.01f).WaitAt(pick + 1.4f, () => _choice.Picked != 0);
            _cut.noSkip = true;
        }

        /// <summary>The player's words (v2.66): the answer is saved, the earlier couch deal is
        /// held or retracted, and the matching scene plays.</summary>
        void Answered()
        {
            // Picked 0 means no choice was made; it is treated as the first answer, PARTNER.
            int pick = _choice.Picked == 0 ? 1 : _choice.Picked;          // a skip: the first answer
            _choice.Close();
            if (!_watching)
            {
                PlayerPrefs.SetInt(AnswerKey, pick);
                PlayerPrefs.Save();
            }
            if (!_watching)
            {
                // the earlier deal on the couch: refusing now retracts it, joining holds it
                bool tookScene2 = PlayerPrefs.GetInt("swing.story.couch", 0) == 1;
                // With the couch deal taken, refusing retracts it and joining holds it. Without
                // it, joining records a new pledge, while joining after the couch deal retracts
                // the separate office entry.
                if (tookScene2 && pick == 2) SwingMorality.Retract("couch", quiet: true);
                else if (tookScene2) SwingMorality.Pledge(true,
                        "took the Shark Man's deal, and held to it at the glass", "couch", quiet: true);
                if (pick == 2) SwingMorality.Choice(true, SwingMorality.Weight.Step,
                        "refused the Shark Man: \"I'll take my chances.\"", "office");
                else if (!tookScene2) SwingMorality.Pledge(true, "joined the Shark Man at the glass", "office");
                else SwingMorality.Retract("office");
            }
            // Any pick other than 1 is treated as the refusal.
            if (pick == 1) { PlayJoin(); return; }
            PlayRefused();
        }

        /// <summary>PARTNER: the same positions, HIS own eyes: the empire told straight to him.</summary>
        void PlayJoin()
        {
            _phase = Phase.Smoke;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            shots.Add(OnOurMan(0f, 1.6f, "JOIN"));
            lines.Add(new SwingCutscene.Line { at = GStep, len = 1.3f, who = "YOU", text = "Join.", colour = SwingUI.Ink });
            Cue(cues, 0.6f, () => Clap(true));                            // two devils, one applause
            AppendEmpire(shots, cues, lines, 1.6f);
            _cut = SwingCutscene.Play("the warehouse: the partner", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, ToTalk, SkipToTalk)       // (v2.71: fitted to runtime)
                .Fades(0.01f, 0.01f);
            Log("JOIN · the empire");
        }

        /// <summary>"I'll take my chances." (v2.64): his line, the shark's silence and nod, then
        /// the player is left to get through the glass.</summary>
        void PlayRefused()
        {
            _phase = Phase.Smoke;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            shots.Add(OnOurMan(0f, 2.3f, "I'LL TAKE MY CHANCES."));
            lines.Add(new SwingCutscene.Line { at = GStep, len = FistReach, who = "YOU", text = "I'll take my chances.", colour = SwingUI.Ink });
            shots.Add(OnHim(2.3f, 2.6f, 30f, FuelHeat, "HIS SILENCE"));
            Cue(cues, 3.0f, () => { if (_shark != null) _shark.Nod(); });
            _cut = SwingCutscene.Play("the warehouse: on his own", shots, cues, lines,
                    () => (SharkHead() + HisHead()) * 0.5f, ToMeltAlone, ToMeltAlone)    // (v2.71: fitted to runtime)
                .Fades(0.01f, 0.01f);
            Log("I'LL TAKE MY CHANCES. · the glass held by its live locks: GET THROUGH THE GLASS");
        }

        /// <summary>After the refusal: the player gets his powers back and is on his own against
        /// the glass; on a rewatch the watch simply ends.</summary>
        void ToMeltAlone()
        {
            // Both callbacks land here. Only the first, while still in Smoke, moves the player on.
            if (_phase != Phase.Smoke) return;
            if (_watching) { EndWatch(); return; }
            LiveHush();
            SwingPlayerDamage.Heal();
            // Powers are restored through PowersBack if they were taken; otherwise they are
            // switched on directly.
            if (_powersOff) PowersBack(); else Powers(true);
            DefyArm(false);
            HoldShove(true);
            _refStep = 0; _refAt = 0f;
            _phase = Phase.Refused; _phaseT = 0f;
        }
    }
}
