using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The aquarium's residents: each paces its tank, and when the player stands at a
    /// tank's glass the animal goes at its own pane and cracks it.
    /// </summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Per-frame driver for the aquarium residents; eye is the camera position and me the
        /// player's feet, dt the frame step. Does nothing until _lifeMade is set.
        /// </summary>
        static void ApexLifeStep(Vector3 eye, Vector3 me, float dt)
        {
            if (!_lifeMade) return;
            // The watcher is the person standing in the room: his head is the line the animals look at.
            Vector3 head = me + Vector3.up * 1.6f;
            // The glass attacks run first so a resident claimed for an attack is already in
            // _axBusy (or _axApeBusy set) before the idle loops below read those flags.
            StepApexGlass(me, head, dt);

            // the pacing residents: each walks between its two marks, and near the end of
            // its wait turns to face the watcher when he is close.
            for (int i = 0; i < _axBeasts.Count; i++)
            {
                SwingBeast b = _axBeasts[i];
                // Skips a resident still walking, or one an attack owns; otherwise both this loop
                // and the attack would steer it in the same frame.
                if (b == null || !b.Arrived || _axBusy.Contains(b)) continue;
                _axBeastWait[i] -= dt;
                if (_axBeastWait[i] > 0f)
                {
                    // Only in the last 1.2 s of the wait, and only within 14 m (196 = 14 squared),
                    // does it turn to face the head.
                    if (_axBeastWait[i] < 1.2f)
                    {
                        Vector3 d = head - b.Feet;
                        if (d.sqrMagnitude < 196f) b.Face(head);
                    }
                }
                else
                {
                    // Flips between index 0 and 1, so each entry of _axBeastWays needs two marks;
                    // the wait is redrawn at 0.4 to 3.6 s.
                    _axBeastAt[i] = 1 - _axBeastAt[i];
                    b.Walk(_axBeastWays[i][_axBeastAt[i]], 0.9f);
                    _axBeastWait[i] = Random.Range(0.4f, 3.6f);
                }
            }

            // SILVERBACK: at rest on its perch, watching the player when he is near.
            if (_axApe != null && !_axApeBusy)
            {
                // Every frame the perch pose is re-asserted, which undoes whatever AxApe left in
                // rear, crouch and fists once it lets go.
                _axApe.rear = 0.85f; _axApe.crouch = 0.25f; _axApe.pitch = 0f; _axApe.twist = 0f;
                _axApe.airborne = false; _axApe.fist[0] = _axApe.fist[1] = null;
                // Looks at the head only within 16 m (256 = 16 squared); null clears the look.
                _axApe.LookAt((head - _axApeAt).sqrMagnitude < 256f ? (Vector3?)head : null);
                _axApe.Drive(_axApeAt, _axApeYaw);
                _axApe.Step(dt, far: false);
            }

            // SNAKE: its slow track along its waypoints.
            if (_axSnake != null && _axSnakeWay != null)
            {
                _axSnakeWait -= dt;
                if (_axSnakeWait <= 0f)
                {
                    // Wraps to the first waypoint after the last; a new leg starts every 7 to 12
                    // s.
                    _axSnakeAt = (_axSnakeAt + 1) % _axSnakeWay.Length;
                    _axSnake.GoTo(_axSnakeWay[_axSnakeAt], false);
                    _axSnakeWait = Random.Range(7f, 12f);
                }
            }

            // the lioness keeps her eyes on the player
            if (_axLioness != null) _axLioness.LookAt(() => head);

            // the still subjects breathe: a slow rise and fall on their marks
            foreach (AxSubject s in _axSubjects)
            {
                // Each subject bobs 6 cm around its mark; the 0.35 rad/s rate gives a period of
                // about 18 s, and ph staggers them so they do not rise together.
                if (s.a != null) s.a.Ride(s.feet + Vector3.up * (0.06f * Mathf.Sin(Time.time * 0.35f + s.ph)), s.yaw);
            }
            if (ApexLion != null) ApexLion.lod = 0;

            StepApexEagles(me, dt);
            if (_axCroc != null)
            {
                // The crocodile tracks the camera eye within 12 m (144 = 12 squared). While an
                // attack drives it, AxCroc runs later in the same frame and overwrites hasLook and
                // look with the head.
                _axCroc.hasLook = (eye - _axCroc.pos).sqrMagnitude < 144f;
                _axCroc.look = eye;
                _axCroc.Step(dt, true);
            }
            StepApexMeg(dt);

            // the elephant sways on its mark
            if (_axElephant != null && !_axElephantBusy)
            {
                _axElephant.Drive(_axElephantAt + Dir(Vector3.forward) * (0.25f * Mathf.Sin(Time.time * 0.21f)),
                                  Vector3.zero, _axElephantYaw + 4f * Mathf.Sin(Time.time * 0.13f), false);
            }

            // ── THE TANKS' WATER AND LIGHT ──
            SwingUnderwaterRoom.TankLamp(new Color(0.75f, 0.9f, 1f) * (1.2f * _apexBrown));
            foreach (ApexTank at in ApexTanks)
            {
                // Dry tanks get no water box, and the shark tank is skipped here because it gets
                // its own clearer, brighter look below.
                if (!at.water || at.kind == "sharks") continue;
                SwingUnderwaterRoom.TankBox(at.floor, YawL(0f, 1f), new Vector3(at.size.x, at.size.y, at.size.z),
                                            new SwingUnderwaterRoom.TankLook{
                                                deep = new Color(0.03f, 0.07f, 0.05f), shallow = new Color(0.2f, 0.32f, 0.24f), murk = SearchLampR, lamp = 0.7f, veil = 3f, ripple = 0.2f});
            }
            ApexTank _sharky = ApexTankOf("sharks");
            if (_sharky != null)
            {
                SwingUnderwaterRoom.TankBox(_sharky.floor, YawL(0f, 1f), new Vector3(_sharky.size.x, _sharky.size.y, _sharky.size.z),
                                            new SwingUnderwaterRoom.TankLook{
                                                deep = new Color(0.02f, 0.11f, 0.16f), shallow = new Color(0.16f, HybridRoomLux, 0.56f), murk = SchAnthiasLen, lamp = 1f, veil = 5f, ripple = 0.5f});
                StepApexSharks(_sharky, dt);
            }

            // AMBIENCE: the aquarium's own machinery hums through the far end, and
            // slow drips sound from random tanks — never on a fixed metronome.
            Vector3 ma = W(86, AxY + 3f, 51);
            SwingSfx.LoopAt("aquarium_hum", 0.55f, ma, 40f, 1f, 3f);
            SwingSfx.LoopAt("core_hum", 0.60f, ApexMark + Vector3.up * 2f, ROut, 0.8f, 3f);
            float tA = Time.time;
            // Drips come from a random tank every 1.4 to 4.5 s, so there is no steady beat; the
            // ApexTanks.Count check keeps Random.Range from being handed an empty range.
            if (tA >= _axDripAt && ApexTanks.Count > 0)
            {
                _axDripAt = tA + Random.Range(1.4f, 4.5f);
                ApexTank dtk = ApexTanks[Random.Range(0, ApexTanks.Count)];
                SwingSfx.Scene("zoo_drip", dtk.front + Vector3.up * Random.Range(0.2f, 3f), 0.45f, 10f, 22000f);
            }
            if (tA >= _axCallAt)
            {
                _axCallAt = tA + Random.Range(5f, 11f);
                // The int overload excludes the upper bound, so c runs from 0 to 4, and 4 falls to
                // default (the ape).
                int c = Random.Range(0, 5);
                switch (c)
                {
                    case 0:
                        if (_axBeasts.Count > 0 && _axBeasts[0] != null) _axBeasts[0].Say("whine", 0.6f);
                        break;
                    case 1:
                        // The huff uses the fourth resident, which needs Count > 3.
                        if (_axBeasts.Count > 3 && _axBeasts[3] != null) _axBeasts[3].Say("huff", 0.7f);
                        break;
                    case 2:
                        if (_axTiger != null) SwingSfx.Scene("big_cat_growl", _axTiger.Feet + Vector3.up * 0.8f, 0.6f, 14f, 22000f);
                        break;
                    case 3:
                        if (_axSnake != null) SwingSfx.Scene("snake_hiss_short", _axSnakeWay[_axSnakeAt] + Vector3.up * 0.3f, 0.4f, 8f, 22000f);
                        break;
                    default:
                        if (_axApe != null) SwingSfx.Scene("monkey_threat", _axApeAt + Vector3.up * 1.2f, 0.35f, 14f, 22000f);
                        break;
                }
            }
        }

        // ───── THE GLASS REACTS — the engine's attack on its own pane ─────

        static Vector3 Outward(ApexTank t) { return Quaternion.Euler(0f, t.yaw, 0f) * Vector3.forward; }
        /// <summary>
        /// Point on the pane's middle line nearest `near` along the tank's length, kept FinSink
        /// inside each end, at height h above the floor. Example: size.z 8 and FinSink 0.5 allow a
        /// lateral of ±3.5.
        /// </summary>
        static Vector3 PaneAt(ApexTank t, Vector3 near, float h)
        {
            Vector3 o = Outward(t), f = Dir(Vector3.forward);
            // Half a metre in from the front, back along Outward.
            Vector3 mo = t.front - o * 0.5f; // on the axis through the pane's middle
            float lat = Mathf.Clamp(Vector3.Dot(near - mo, f), -(t.size.z * 0.5f - FinSink), t.size.z * 0.5f - FinSink);
            Vector3 at = mo + f * lat;
            at.y = t.floor.y + h;
            return at;
        }
        // The one crack call every attack shares: the pooled glass crash, a shake and
        // rumble weighted by the hit and its distance, one hole in the pane.
        static void AxGlassHit(ApexTank t, Vector3 at, float weight)
        {
            // With t null the hit is on the megapode's great window, which uses _apexMegGlass and
            // its own web count.
            Debug.Log($"[SWING] dam · APEX glass · a hit on the {(t != null ? t.kind + "'s glass" : "great window")}, {(at - _axHim).magnitude:0.0} m from him");
            SwingStoryZooSound.GlassHit(at, weight);
            // only proximity to the strike raises the shake
            if (_axCombat == null) _axCombat = UnityEngine.Object.FindFirstObjectByType<SwingCombat>();
            // Falloff is full at 2 m or less and zero at 16 m or more. Example: 9 m gives 1 − 7/14
            // = 0.5, so the shake is 0.6 × 0.5 × weight, with weight capped at 1.3.
            if (_axCombat != null && Mathf.Clamp01(1f - ((at - _axHim).magnitude - 2f) / 14f) > 0f) _axCombat.RaiseShake(0.6f * Mathf.Clamp01(1f - ((at - _axHim).magnitude - 2f) / 14f) * Mathf.Min(1.3f, weight));
            // a rumble in the hand when the hit is close; a heavy hit rumbles harder
            if (Mathf.Clamp01(1f - ((at - _axHim).magnitude - 2f) / 14f) > 0.3f) SwingRumble.Strike(weight > 1.1f);
            Collider g = t != null ? (t.glass.Count > 0 ? t.glass[0] : null) : _apexMegGlass;
            if (g == null) return;
            // Sound and shake always play, but a tank gets at most 4 holes and the great window at
            // most 3; later hits leave no mark.
            if (t != null) { if (t.webs >= 4) return; t.webs++; }
            else { if (_axMegWebs >= 3) return; _axMegWebs++; }
            Vector3 sn = t != null ? Outward(t) : -Dir(Vector3.forward);
            // Only the first collider of a tank's glass list takes the holes.
            SwingGlassCracks.Hole(_life, g.bounds, sn, at, SwingGlassCracks.Round.Pellet);
        }

        /// <summary>Makes every tank pane hard glass, once, and again whenever the first
        /// tank's pane changes.</summary>
        static void ApexGlassHolds()
        {
            if (ApexTanks.Count == 0) return;
            Collider first = ApexTanks[0].glass.Count > 0 ? ApexTanks[0].glass[0] : null;
            // Rerun only when nothing has been marked yet or the first pane collider is a
            // different object, as happens after the tanks are rebuilt.
            if (_axHardN > 0 && first == _axHardFirst) return;
            _axHardFirst = first; _axHardN = 0;
            // Null panes are skipped and not counted, so _axHardN can stay 0 and the pass then
            // repeats next frame.
            foreach (ApexTank t in ApexTanks) foreach (Collider g in t.glass) if (g != null) { SwingHardGlass.Make(g); _axHardN++; }
            if (_apexMegGlass != null) { SwingHardGlass.Make(_apexMegGlass); _axHardN++; }
            if (_apexPodGlassT != null) { SwingHardGlass.Make(_apexPodGlassT); _axHardN++; }
            Debug.Log($"[SWING] dam · APEX glass · {_axHardN} panes hold (SwingHardGlass): marked by what hits them, never cut or broken");
        }

        /// <summary>
        /// Base reaction delay in seconds per tank kind; StepApexGlass scales it by a factor from
        /// 0.85 to 1.25.
        /// </summary>
        static float AxDelay(string kind)
        {
            switch (kind)
            {
                case "tiger": return 0.45f;
                case "lion": return 1.6f;
                case "bears": return 0.6f;
                case "wolves": return 0.25f;
                case "silverback": return 0.8f;
                case "elephant": return 1f;
                case "crocodile": return 0.35f;
                case "sharks": return 0.5f;
                default: return 0.6f;
            }
        }

        /// <summary>When a resident's turn comes up and the player stands at that tank's
        /// glass, the animal goes at it after a short delay. <paramref name="head"/> is the player's.</summary>
        static void StepApexGlass(Vector3 me, Vector3 head, float dt)
        {
            ApexGlassHolds();
            _axHim = head;
            // The attack list is built once, on the first call. It holds only the kinds that have
            // a handler below, with the first readiness staggered by 0 to 1.5 s.
            if (_axAtk.Count == 0)
            {
                foreach (ApexTank t in ApexTanks)
                {
                    if (t.kind == "tiger" || t.kind == "lion" || t.kind == "bears" || t.kind == "wolves" ||
                        t.kind == "silverback" || t.kind == "crocodile" || t.kind == "elephant" || t.kind == "sharks")
                        _axAtk.Add(new AxAtk { t = t, kind = t.kind, stage = -1, cool = Random.Range(0f, 1.5f) });
                }
            }

            Vector3 f = Dir(Vector3.forward);
            foreach (AxAtk a in _axAtk)
            {
                a.cool -= dt;
                if (a.stage < 0)
                {
                    // Idle attacks wait for ApexGlassLive and for their cooldown to run out.
                    if (!ApexGlassLive || a.cool > 0f) continue;
                    Vector3 mo = a.t.front - Outward(a.t) * 0.5f;
                    float lat = Vector3.Dot(me - mo, f), dp = Vector3.Dot(me - mo, Outward(a.t));
                    // The player has to be in front of the glass, no more than 6.5 m out along
                    // Outward and within 1.5 m past either end. dp < 0 means behind the pane's
                    // midline, so no attack starts.
                    if (Mathf.Abs(lat) > a.t.size.z * 0.5f + 1.5f || dp < 0f || dp > 6.5f) continue;
                    a.stage = 0; a.T = 0f; a.wait = AxDelay(a.kind) * Random.Range(0.85f, 1.25f); a.hits = 0; a.landed = false; a.beast = null;
                    Debug.Log($"[SWING] dam · APEX glass · the {a.kind} has seen him ({dp:0.0} m off its glass): at it in {a.wait:0.0} s");
                    continue;
                }
                a.T += dt;
                // Stage 0 waits out the delay; the later stages step every frame.
                if (a.stage != 0 || a.T >= a.wait)
                {
                    bool done;
                    switch (a.kind)
                    {
                        case "tiger": case "lion": done = AxCat(a, me, head); break;
                        case "bears": case "wolves": done = AxBeast(a, me, head); break;
                        case "silverback": done = AxApe(a, me, head, dt); break;
                        case "crocodile": done = AxCroc(a, me, head, dt); break;
                        case "elephant": done = AxElephant(a, me, head, dt); break;
                        case "sharks": done = AxSharkRam(a, me); break;
                        default: done = true; break;
                    }
                    // A finished attack rests for 7 to 10 s before it can trigger again.
                    if (done) { a.stage = -1; a.cool = Random.Range(7f, 10f); }
                }
            }

            // THE MEGAPODE: when the player comes near its yard it arms a ram at his pane.
            Vector3 rp = W(86f, AxY + 3f, 78f);
            // A new ram starts only when none is running (_axMegRamT < 0) and the rearm time has
            // passed; whatever drives the ram itself must set _axMegRamT back below zero.
            if (_axMegRamT < 0f && ApexGlassLive && Time.time >= _axMegNext)
            {
                Vector2 d = new Vector2(me.x - rp.x, me.z - rp.z);
                if (d.magnitude < 13f)
                {
                    _axMegRamT = 0f; _axMegRamHit = false;
                    _axMegNext = Time.time + Random.Range(12f, ROut);
                    // The strike is clamped to the span of the window between 80.4 and 91.6 in
                    // local x.
                    _axMegRamAt = W(Mathf.Clamp(Loc(me).x, 80.4f, 91.6f), AxY + 3.6f, 78.4f);
                }
            }
        }

        static bool AxCat(AxAtk a, Vector3 me, Vector3 head)
        {
            SwingBigCat cat = a.kind == "lion" ? ApexLion : _axTiger;
            // A missing or downed cat ends the attack at once.
            if (cat == null || cat.Down) return true;
            Vector3 o = Outward(a.t);
            switch (a.stage)
            {
                case 0: // leap to the glass
                    a.pane = PaneAt(a.t, me, 1.45f);
                    a.foot = PaneAt(a.t, me, 0f) - o * 1.05f;
                    if (a.kind == "lion") cat.Do(SwingBigCat.Doing.Stand); // the tawny lion gets up for it
                    cat.LookAt(() => _axHim);
                    cat.Leap(a.foot, a.kind == "lion" ? 0.8f : 0.55f, () => a.landed = true);
                    a.stage = 1; a.T = 0f; return false;
                case 1:
                    // Strikes once the leap lands, or after 2.5 s so a leap that never calls back
                    // cannot stall the attack.
                    if (!a.landed && a.T < 2.5f) return false;
                    cat.Do(SwingBigCat.Doing.Stand);
                    cat.StrikeAt(true, a.pane); cat.Swipe(); cat.Roar(); // a paw UP AT THE PANE
                    AxGlassHit(a.t, a.pane, 1.15f);
                    a.stage = 2; a.T = 0f; return false;
                case 2:
                    // a second strike a beat later, lower and off to one side
                    if (a.hits == 0 && a.T >= 0.6f)
                    {
                        a.hits = 1;
                        Vector3 p2 = a.pane + Dir(Vector3.forward) * 0.25f - Vector3.up * 0.2f;
                        cat.StrikeAt(true, p2); cat.Swipe();
                        AxGlassHit(a.t, p2, 1f);
                    }
                    if (a.T < 1.7f) return false;
                    cat.StrikeAt(false, Vector3.zero); cat.LookAt(null);
                    if (a.kind == "lion") cat.Do(SwingBigCat.Doing.Lie);
                    else cat.Pace(_axTigerA, _axTigerB);
                    return true;
            }
            return true;
        }

        static bool AxBeast(AxAtk a, Vector3 me, Vector3 head)
        {
            Vector3 o = Outward(a.t);
            if (a.stage == 0)
            {
                // the free resident inside this tank nearest the player goes
                float d = float.MaxValue; a.beast = null;
                foreach (SwingBeast b in _axBeasts)
                {
                    if (b == null || _axBusy.Contains(b)) continue;
                    Vector3 fp = b.Feet;
                    // Only the horizontal footprint matters: the feet are tested at the box's own
                    // centre height.
                    if (!a.t.inside.Contains(new Vector3(fp.x, a.t.inside.center.y, fp.z))) continue;
                    float dd = (fp - me).sqrMagnitude;
                    if (dd < d) { d = dd; a.beast = b; }
                }
                // With no free resident in the tank the attack ends, and the usual cooldown
                // follows.
                if (a.beast == null) return true;
                _axBusy.Add(a.beast);
                a.pane = PaneAt(a.t, me, a.kind == "bears" ? 2.1f : 0.85f);
                a.foot = PaneAt(a.t, me, 0f) - o * (a.kind == "bears" ? 0.95f : 0.75f);
                if (a.kind == "wolves") a.beast.Leap(a.foot, 0.42f, () => a.landed = true);
                else a.beast.Walk(a.foot, 2.8f);
                a.stage = 1; a.T = 0f; return false;
            }
            SwingBeast B = a.beast;
            if (B == null) return true;
            switch (a.stage)
            {
                case 1:
                    // Wolves wait for the leap to land, or at most 1.6 s; bears wait to arrive, or
                    // at most 3 s.
                    if (a.kind == "wolves" ? (!a.landed && a.T < 1.6f) : (!B.Arrived && a.T < 3f)) return false;
                    B.Face(head);
                    // The bear's first beat is a rear and a roar with no hit; its two paw hits
                    // come in stage 2.
                    if (a.kind == "bears") { B.Play(SwingBeastRig.Move.Rear); B.Say("roar", 1f); }
                    else { B.StrikeAt(true, a.pane); B.Bite(); B.Say("snap", 1f); AxGlassHit(a.t, a.pane, 0.8f); }
                    a.stage = 2; a.T = 0f; return false;
                case 2:
                    if (a.kind == "bears")
                    {
                        // paw, a beat, the other paw a little lower and to one side
                        if (a.hits == 0 && a.T >= 0.55f)
                        {
                            a.hits = 1; B.StrikeAt(true, a.pane); B.Swipe();
                            AxGlassHit(a.t, a.pane, 1.2f);
                        }
                        if (a.hits == 1 && a.T >= 1.15f)
                        {
                            a.hits = 2;
                            Vector3 p2 = a.pane - Vector3.up * 0.3f + Dir(Vector3.forward) * 0.3f;
                            B.StrikeAt(true, p2); B.Swipe();
                            AxGlassHit(a.t, p2, 1.1f);
                        }
                        if (a.T < 2f) return false;
                    }
                    else
                    {
                        // the wolf snaps at the pane a second time, a little off to one side
                        if (a.hits == 0 && a.T >= 0.5f)
                        {
                            a.hits = 1; B.Bite(); B.Say("snap", 0.9f);
                            AxGlassHit(a.t, a.pane + Dir(Vector3.forward) * 0.2f, 0.7f);
                        }
                        if (a.T < 1.1f) return false;
                    }
                    // Releasing from _axBusy hands the resident back to the pacing loop.
                    B.StrikeAt(false, Vector3.zero); _axBusy.Remove(B); return true;
            }
            // Reached only on an unexpected stage; the beast is still released so it is never left
            // stuck in _axBusy.
            _axBusy.Remove(B);
            return true;
        }

        /// <summary>The silverback climbs to its pane, beats on it twice with both fists,
        /// then goes back to its perch.</summary>
        static bool AxApe(AxAtk a, Vector3 me, Vector3 head, float dt)
        {
            SwingPrimate P = _axApe;
            if (P == null)
            {
                _axApeBusy = false;
                return true;
            }
            Vector3 o = Outward(a.t);
            // Horizontal unit vector along the pane, used to spread the fists apart.
            Vector3 side = Vector3.Cross(Vector3.up, -o).normalized;
            if (a.stage == 0)
            {
                _axApeBusy = true;
                // The climb starts from the perch mark; _axApeFeet is the moving position while
                // the attack runs.
                _axApeFeet = _axApeAt;
                a.foot = PaneAt(a.t, me, 0f) - o * 0.85f;
                a.pane = PaneAt(a.t, me, 1.75f);
                a.stage = 1; a.T = 0f;
                P.Mouth(0.4f);
            }
            // the raised fists, placed from the shoulders so they stay on the body
            Vector3 fistL = P.ShoulderPos(0) - o * 0.1f + Vector3.up * 0.28f - side * 0.05f;
            Vector3 fistR = P.ShoulderPos(1) - o * 0.1f + Vector3.up * 0.28f + side * 0.05f;
            float yaw = YawOf(o); // turns to the pane
            switch (a.stage)
            {
                case 1: // moving up to the glass
                    _axApeFeet = Vector3.MoveTowards(_axApeFeet, a.foot, dt * 2.4f);
                    P.rear = 0.3f;
                    P.fist[0] = P.fist[1] = null;
                    // Goes on at 0.1 m (0.01 = 0.1 squared), or after 4 s.
                    if ((a.foot - _axApeFeet).sqrMagnitude <= 0.01f || a.T >= 4f) { a.stage = 2; a.T = 0f; }
                    break;
                case 2: // TWO beats, reared up the whole time
                    P.rear = Mathf.MoveTowards(P.rear, 0.95f, dt * 3f);
                    {
                        float g = a.T - 0.3f;
                        // The beats start at g = 0 (T = 0.3 s) and come every 0.85 s, so h is 0 or
                        // 1. The fists are down while p is 0.35 or more and g is at most 1.7; the
                        // crack lands at p ≥ 0.47. Example: T = 0.77 gives g 0.47, h 0, and the
                        // first hit.
                        int h = Mathf.Clamp((int)(g / 0.85f), 0, 1);
                        float p = g - h * 0.85f;
                        if (g < 0f || p < 0.35f || g > 1.7f) { P.fist[0] = fistL; P.fist[1] = fistR; }
                        else
                        {
                            // both fists come down together against the glass
                            Vector3 slam = a.pane - o * 0.12f;
                            P.fist[0] = slam - side * 0.24f;
                            P.fist[1] = slam + side * 0.24f;
                            // The a.hits == h check lets each beat crack the glass only once,
                            // however many frames pass.
                            if (a.hits == h && p >= 0.47f)
                            {
                                a.hits++;   // both fists, one crack
                                SwingSfx.BodyImpact("monkey_glass_slap", a.pane, 1f, 14f, 0.6f, 1f, 0.12f, 0f);
                                if (h == 1) SwingSfx.Scene("monkey_threat", a.pane, 1f, 24f, 22000f);
                                else P.Mouth(0.7f);
                                AxGlassHit(a.t, a.pane, 1.3f);
                            }
                        }
                        if (g >= 2f) { a.stage = 3; a.T = 0f; P.fist[0] = P.fist[1] = null; P.Mouth(0f); }
                    }
                    break;
                case 3: // back to its perch
                    P.rear = Mathf.MoveTowards(P.rear, 0.85f, dt * 1.5f);
                    P.fist[0] = P.fist[1] = null;
                    _axApeFeet = Vector3.MoveTowards(_axApeFeet, _axApeAt, dt * 1.2f);
                    yaw = _axApeYaw;
                    if ((_axApeAt - _axApeFeet).sqrMagnitude <= 0.01f || a.T >= 6f)
                    {
                        _axApeBusy = false;
                        return true;
                    }
                    break;
            }
            P.crouch = 0.2f;
            P.pitch = 0f;
            P.twist = 0f;
            P.airborne = false;
            P.LookAt(head);
            P.Drive(_axApeFeet, yaw);
            P.Step(dt, far: false);
            return false;
        }

        /// <summary>The crocodile rides up to its display pane, snaps at it twice,
        /// and drifts back to its cove.</summary>
        static bool AxCroc(AxAtk a, Vector3 me, Vector3 head, float dt)
        {
            SwingReptileRig C = _axCroc;
            if (C == null) return true;
            Vector3 o = Outward(a.t);
            if (a.stage == 0)
            {
                a.pane = PaneAt(a.t, me, 1.2f);
                a.foot = C.pos;
                SwingSfx.Scene("croc_hiss", C.HeadAt, 1f, 10f, 22000f);
                a.stage = 1; a.T = 0f;
            }
            C.hasLook = true; C.look = head;
            switch (a.stage)
            {
                case 1: // rides up to the glass with the jaw open and bites
                    {
                        float st = Vector3.Dot(a.pane - C.Snout, o) - 0.25f;
                        // No advance before ShaftT. After that it moves at most 6.5 m/s, and it
                        // may back off up to 0.2 m in a frame if it has overshot.
                        float step = a.T < ShaftT ? 0f : Mathf.Clamp(st, -0.2f, 6.5f * dt);
                        a.foot += o * step;
                        C.driven = true; C.driveAt = a.foot;
                        C.driveVel = step > 0f ? o * (step / Mathf.Max(0.0001f, dt)) : Vector3.zero;
                        C.faceTo = YawOf(o);
                        C.gapeTo = a.T < ShaftT ? 0.3f : 1f; C.liftTo = 0.55f; C.frontTo = a.T < 0.6f ? 0.15f : 0.05f;
                        // The bite lands 3 cm short of the stop, which sits 0.25 m off the pane,
                        // or after 2 s.
                        if (st <= 0.03f || a.T >= 2f)
                        {
                            SwingSfx.Scene("croc_snap", C.Snout, 1f, 9f, 22000f);
                            Debug.Log($"[SWING] dam · APEX glass · the crocodile at its glass after {a.T:0.00} s, its snout {st + 0.25f:0.00} m off it");
                            AxGlassHit(a.t, new Vector3(a.pane.x, C.Snout.y, a.pane.z), 1.15f);
                            a.stage = 2; a.T = 0f;
                        }
                        break;
                    }
                case 2: // the bite REPEATED — its head shakes at the pane and the jaw
                        // snaps a second time, a little to one side of the first
                    C.driven = true; C.driveAt = a.foot; C.driveVel = Vector3.zero;
                    // The head shakes ±14° at 2.6 Hz and fades to nothing between T 0.8 and 1.1 s.
                    C.faceTo = YawOf(o) + 14f * Mathf.Sin(a.T * 2.6f * 2f * Mathf.PI) * Mathf.Clamp01((1.1f - a.T) / 0.3f);
                    if (a.hits == 0 && a.T >= 0.45f)
                    {
                        a.hits = 1;     // the jaw snaps a second time at the pane
                        SwingSfx.Scene("croc_snap", C.Snout, 1f, 9f, 22000f);
                        AxGlassHit(a.t, new Vector3(a.pane.x, C.Snout.y, a.pane.z) + Dir(Vector3.forward) * 0.3f, 1f);
                    }
                    if (a.T >= 1.1f) { C.gapeTo = 0f; a.stage = 3; a.T = 0f; }
                    break;
                case 3: // drifts back down to its cove
                    a.foot = Vector3.MoveTowards(a.foot, _axCrocHome, dt * 1.4f);
                    C.driven = true; C.driveAt = a.foot; C.driveVel = Vector3.zero;
                    C.faceTo = YawOf(o);
                    C.liftTo = 0f; C.frontTo = 0f;
                    // Home at about 6 cm (0.004 squared), or after 5 s; then it releases the drive
                    // back to its idle step.
                    if ((a.foot - _axCrocHome).sqrMagnitude <= 0.004f || a.T >= 5f)
                    {
                        C.driven = false; C.faceTo = _axCrocHomeYaw;
                        return true;
                    }
                    break;
            }
            return false;
        }
    }
}
