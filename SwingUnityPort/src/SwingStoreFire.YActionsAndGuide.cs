/*
 * Runs the Y-button actions and on-screen guidance for a store-fire sequence, along with the room
 * effects that go with it. The padlock and barricade are offered only while LockLive or RubbleLive
 * hold, and NearY acts on whichever offered thing comes first. A barricade kick goes through
 * SwingCombat by reflection, and TrackKicks chains queued presses into the next stage. NextThing
 * is the single source for where to go next: NextMark and MarkWord label it for the Map, and
 * GoalLight puts the goal light on it. TightRooms, GradeFireLights and ExposeForTheRoom each
 * record the values they override in *0 fields, using -1 or a held flag as the "not taken" sign,
 * so that GiveBackCamera, GiveBackFireLights and GiveBackExposure can restore them afterwards.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        #region Armed parts

        /// <summary>Put the Y button's parts on the padlock and the barricade.</summary>
        private void ArmTheYThings()
        {
            // Any parts from an earlier arming are removed before new ones are added, so repeated
            // calls leave at most one of each component.
            DisarmTheYThings();
            Transform lk = SwingJewelryStore.Padlock;
            // If either object is missing, its field stays null and only the other part is armed.
            if (lk != null) _lockY = lk.gameObject.AddComponent<SwingStoreFireLock>();
            Transform rb = SwingJewelryStore.Barricade;
            if (rb != null) _rubbleY = rb.gameObject.AddComponent<SwingStoreFireRubble>();
        }

        /// <summary>Take the Y button's parts off the padlock and the barricade again.</summary>
        private void DisarmTheYThings()
        {
            // Destroy removes only the added component, not the padlock or barricade object. The
            // fields are then nulled so later calls skip them.
            if (_lockY != null) Destroy(_lockY);
            if (_rubbleY != null) Destroy(_rubbleY);
            _lockY = null;
            _rubbleY = null;
        }
        #endregion

        #region What to offer at

        /// <summary>The lock, offered: the clerk's still pinned, the padlock's there and he's upstairs.</summary>
        private bool LockLive
        {
            get
            {
                // Every condition must hold at once. After _lockGone is set, the padlock is never
                // offered again, whatever else changes.
                return Running && !_choosing && !_lockGone &&
                       Clerk != null && Clerk.fate == Fate.Pinned &&
                       SwingJewelryStore.Padlock != null &&
                       SwingJewelryStore.Padlock.gameObject.activeInHierarchy &&
                       SwingJewelryStore.Upstairs(Me());
            }
        }

        /// <summary>Upstairs with the barricade up, offered.</summary>
        private bool RubbleLive
        {
            get
            {
                // Unlike LockLive, this does not check activeInHierarchy. The offer ends once
                // _barricadeDown is set or the customer's fate leaves Pinned.
                return Running && !_choosing && !_barricadeDown &&
                       Customer != null && Customer.fate == Fate.Pinned &&
                       SwingJewelryStore.Barricade != null &&
                       SwingJewelryStore.Upstairs(Me());
            }
        }

        /// <summary>Is the padlock within the Y button's reach? (Our act's prompt starts from this.)</summary>
        internal static bool LockTriable { get { return _it != null && _it.LockLive; } }

        /// <summary>Is the barricade within the Y button's reach? (Our act's prompt starts from this.)</summary>
        internal static bool RubbleKickable { get { return _it != null && _it.RubbleLive; } }

        /// <summary>
        /// Lets other code trigger the Y action without holding a reference. It does nothing while
        /// _it is null.
        /// </summary>
        internal static void TryLockFromY()
        {
            if (_it != null) _it.TryTheLock();
        }

        internal static void KickRubbleFromY()
        {
            if (_it != null) _it.KickTheRubble();
        }
        #endregion

        /// <param name="close">Nearby, and facing it — the Y button on one of these things.</param>
        /// <returns>Is there anything the Y button is for right here?</returns>
        private bool NearY(Vector3 me, bool close)
        {
            // Distances are measured from a point WayClear above the feet, so NearAt's vertical
            // limit is counted from this height.
            Vector3 chest = me + Vector3.up * WayClear;
            // Falls back to _out as the facing direction when there is no motor.
            Vector3 face = _motor != null ? Ahead(_motor.FacingYaw) : _out;

            // The order sets priority: people first, then the padlock, then the barricade. The
            // first match returns, so one press triggers at most one action, and only when close
            // is true.
            for (int i = 0; i < _people.Count; i++)
            {
                Person p = _people[i];
                if (p.a == null || !CanY(p.who)) continue;
                // With close false this is a looser test (reach PartR, no facing check) that only
                // reports something nearby. With close true the reach is 1.6 m, facing is
                // required, and the action runs.
                if (NearAt(chest, face, p.a.Chest, close ? 1.6f : PartR, close))
                {
                    if (close) Y(p.who);
                    return true;
                }
            }
            if (LockLive && NearAt(chest, face, SwingJewelryStore.Padlock.position,
                                   close ? 1.6f : 3f, close))
            {
                if (close) TryTheLock();
                return true;
            }
            if (RubbleLive && NearAt(chest, face, SwingJewelryStore.BarricadeAt,
                                     close ? 1.8f : 3f, close))
            {
                if (close) KickTheRubble();
                return true;
            }
            return false;
        }

        private static bool NearAt(Vector3 chest, Vector3 face, Vector3 at, float reach, bool facing)
        {
            Vector3 to = at - chest;
            // Fails beyond reach, or more than 1.6 m above or below the chest point. For example,
            // with reach 1.6, a target 1 m ahead and 1.3 m up gives sqrMagnitude 2.69, which
            // exceeds 2.56, so it is rejected.
            if (to.sqrMagnitude > reach * reach || Mathf.Abs(to.y) > 1.6f) return false;
            if (!facing) return true;
            Vector3 flat = Flat(to);
            // Within 0.3 m horizontally (0.09 = 0.3²) the target counts as faced. Otherwise the
            // dot product must exceed 0.5, which is within 60° of face when face is unit length.
            return flat.sqrMagnitude < 0.09f || Vector3.Dot(face, flat.normalized) > 0.5f;
        }
        private void TryTheLock()
        {
            Transform lk = SwingJewelryStore.Padlock;
            // Re-checks LockLive so that a call through the static entry does nothing when the
            // padlock isn't offered.
            if (lk == null || _lockGone || !LockLive) return;

            _lockTries++;
            // A negative _lockShakeT means no jiggle is running, and only then are the rest
            // rotations captured. A press mid-jiggle must not record an already-rotated pose as
            // the rest pose.
            if (_lockShakeT < 0f)
            {
                _lockRot0 = lk.localRotation;
                _grilleRot0 = SwingJewelryStore.Grille != null
                    ? SwingJewelryStore.Grille.localRotation : Quaternion.identity;
            }
            _lockShakeT = 0f;                                      // a jiggle that started, starts again
            _lockToldAt = Time.unscaledTime;

            SwingSfx.Scene("gear_rattle", lk.position, 1f, 5f, 22000f);
            SwingSfx.Scene("impact_steel", lk.position, 0.35f, 5f, 22000f);
            Debug.Log($"[SWING] store fire · Y on the padlock: locked — he rattles it ({_lockTries}); the hint says shoot it");
        }
        private void ShakeTheLock(float dt)
        {
            // Idle while _lockShakeT is negative; StopShake sets it to -1.
            if (_lockShakeT < 0f) return;
            _lockShakeT += dt;
            // fade falls from 1 to 0 over 0.5 s. At 0.25 s it is 0.5, so the padlock swings at
            // most 8° instead of 16°.
            float fade = 1f - Mathf.Clamp01(_lockShakeT / 0.5f);

            Transform lk = SwingJewelryStore.Padlock;
            Transform gr = SwingJewelryStore.Grille;
            // The padlock rocks about local Z at sin(62t) up to 16°, and the grille about local Y
            // at sin(47t) up to 0.9°. Both are applied on top of the captured rest rotations.
            if (lk != null) lk.localRotation = _lockRot0 * Quaternion.Euler(0f, 0f,
                Mathf.Sin(_lockShakeT * 62f) * 16f * fade);
            if (gr != null) gr.localRotation = _grilleRot0 * Quaternion.Euler(0f,
                Mathf.Sin(_lockShakeT * 47f) * 0.9f * fade, 0f);

            // At 0.5 s, StopShake snaps both objects exactly back to rest, dropping whatever the
            // last sine sample left.
            if (_lockShakeT >= 0.5f) StopShake();
        }

        private void StopShake()
        {
            if (_lockShakeT < 0f) return;
            _lockShakeT = -1f;
            Transform lk = SwingJewelryStore.Padlock;
            Transform gr = SwingJewelryStore.Grille;
            if (lk != null) lk.localRotation = _lockRot0;
            if (gr != null) gr.localRotation = _grilleRot0;
        }
        private void KickTheRubble()
        {
            // Bails out when the barricade isn't offered, including when called through
            // KickRubbleFromY.
            if (!RubbleLive) return;

            // He's still kicking — Y late in the swing queues the next one
            if (_combat != null && _combat.Active)
            {
                // A press during a kick never starts a new one at once. Past 30% of the kick's
                // progress it is queued in _yKickNext for TrackKicks to fire when the kick ends.
                // Earlier presses are dropped.
                if (_combat.ComboKind == SwingCombat.Kind.Kick && _combat.Progress > 0.3f)
                    _yKickNext = true;
                return;
            }
            YKick();
        }

        /// <summary>His kick at the barricade — turned to it, then the swing (or the hit straight away).</summary>
        private void YKick()
        {
            Vector3 me = Me();
            Vector3 to = SwingJewelryStore.BarricadeAt;
            Vector3 flat = Flat(to - me);
            // Turns to the barricade unless within 0.1 m horizontally (0.01 = 0.1²), where no
            // direction can be taken.
            if (_motor != null && flat.sqrMagnitude > 0.01f) _motor.FaceYaw(YawOf(flat));

            // Within 0.5 s of the last kick ending, and below stage 2, the next stage follows;
            // otherwise it restarts at 0. So stages run 0, 1, 2, then 0 again. For example, stage
            // 1 ended 0.3 s ago gives stage 2.
            int stage = (Time.time - _yKickEndAt < 0.5f && _yKickStage < 2)
                ? _yKickStage + 1 : 0;
            // Stamped on _t so IsYKick can recognise this as a Y kick for the next 1.2 s.
            _yKickAt = _t;
            // _yKickStage only advances when the swing actually started.
            if (StartKick(stage))
            {
                _yKickStage = stage;
                Debug.Log($"[SWING] store fire · Y on the barricade: his kick (stage {stage + 1})");
            }
            else
            {
                // The kick didn't start: land the hit without the swing
                _yKickAt = -9f;
                SwingSfx.Swing(true, to);
                // Uses -_out as the direction when he stands over the barricade and there is no
                // horizontal direction to it.
                HitBarricade(2, flat.sqrMagnitude > 0.01f ? flat.normalized : -_out);
            }
        }

        /// <summary>Put a kick in through SwingCombat's private StartCombo.</summary>
        private bool StartKick(int stage)
        {
            if (_combat == null) return false;
            // The reflection lookup runs once. _startComboLooked stops a failed lookup from being
            // retried on every kick.
            if (!_startComboLooked)
            {
                _startComboLooked = true;
                _startCombo = typeof(SwingCombat).GetMethod("StartCombo",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (_startCombo == null)
                    Debug.LogWarning("[SWING] store fire · SwingCombat.StartCombo isn't there: "
                                   + "Y on the barricade lands its kick without the swing");
            }
            if (_startCombo == null) return false;
            try
            {
                // The argument array must match StartCombo's parameters (a Kind, then an int
                // stage). A mismatch, or an exception inside the call, ends in the catch below.
                _startCombo.Invoke(_combat, new object[] { SwingCombat.Kind.Kick, stage });
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] store fire · Y's kick: "
                               + e.GetBaseException().Message + " — landing it without the swing from now on");
                // Clearing the method while _startComboLooked stays true turns off the swing path
                // for good. Every later kick lands directly through HitBarricade.
                _startCombo = null;
                return false;
            }
        }

        /// <summary>Find out when his kicking stops, so a queued Y chains into the next swing.</summary>
        private void TrackKicks()
        {
            bool kicking = _combat != null && _combat.Active
                        && _combat.ComboKind == SwingCombat.Kind.Kick;
            // Edge detection: only a call where kicking changes from true to false counts, so this
            // needs calling every frame. _kickingWas holds the previous reading.
            if (_kickingWas && !kicking)
            {
                // This end time is what YKick compares against its 0.5 s window for chaining
                // stages.
                _yKickEndAt = Time.time;
                if (_yKickNext)
                {
                    _yKickNext = false;
                    // A queued kick is dropped rather than kept if the barricade stopped being
                    // offered meanwhile.
                    if (RubbleLive) YKick();
                }
            }
            _kickingWas = kicking;
        }

        /// <summary>Is he kicking the way Y sent him at it (vs his own rounds upstairs)?</summary>
        private bool IsYKick
        {
            // Does not check Active. It stays true for 1.2 s of _t after YKick stamped _yKickAt,
            // as long as ComboKind is Kick.
            get { return _combat != null && _combat.ComboKind == SwingCombat.Kind.Kick
                      && (_t - _yKickAt) < 1.2f; }
        }
        private void CeilingHaze(float dt, float k)
        {
            // An accumulator spawns about 6·k wisps per second regardless of frame rate, carrying
            // the fraction forward. For example, dt 0.016 and k 1 add 0.096 a frame, about one
            // wisp every 11 frames.
            _hazeOwed += dt * 6f * k;
            while (_hazeOwed >= 1f)
            {
                _hazeOwed -= 1f;
                // A thin wisp of smoke under the ceiling over a lit fire
                Pad p = AnyLit();
                // With nothing lit the loop stops early; what is still owed carries into later
                // frames.
                if (p == null) break;
                Vector3 at = p.t.position + new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), 0f,
                    UnityEngine.Random.Range(-0.7f, 0.7f));
                // Height comes from the ceiling at that spot, 0.22–0.5 m below it. Velocity
                // follows SmokeOut, scaled, with a slight 0.12 downward bias.
                at.y = SwingJewelryStore.CeilingOver(at) - UnityEngine.Random.Range(0.22f, 0.5f);
                Vector3 up = SwingJewelryStore.SmokeOut(at) * UnityEngine.Random.Range(0.35f, 0.6f);
                SwingFire.Wisp(at, up + Vector3.down * 0.12f, UnityEngine.Random.Range(0.55f, 0.95f),
                    UnityEngine.Random.Range(2.6f, 4f), LayerThin);
            }

            // Smoke drifting out of the window above the sill
            _winSmokeOwed += dt * 2.2f * k;
            Vector3 sill = SwingJewelryStore.Sill;
            // The horizontal perpendicular of _out, so window wisps spread up to ±0.7 m sideways
            // along the window.
            Vector3 along = new Vector3(-_out.z, 0f, _out.x);           // along the facade
            while (_winSmokeOwed >= 1f)
            {
                _winSmokeOwed -= 1f;
                // Starts 1.2–1.38 m above the sill and 0.25–0.6 m back on the -_out side, then
                // moves along _out with a small rise.
                SwingFire.Wisp(sill + Vector3.up * UnityEngine.Random.Range(1.2f, 1.38f)
                                    - _out * UnityEngine.Random.Range(0.25f, 0.6f)
                                    + along * UnityEngine.Random.Range(-0.7f, 0.7f),
                    _out * UnityEngine.Random.Range(0.7f, 1.1f) + Vector3.up * 0.25f,
                    UnityEngine.Random.Range(0.45f, 0.75f), UnityEngine.Random.Range(1.8f, 2.6f),
                    0.06f);
            }
        }
        #region The lights

        private Light SceneLight(string name, LightType type, Vector3 at, float range, Color c)
        {
            // Every scene light gets the ~nomerge suffix. It is parented to _set without keeping
            // its world position, then placed at `at` in world space.
            GameObject go = new GameObject(name + "~nomerge");
            go.transform.SetParent(_set, false);
            go.transform.position = at;
            Light l = go.AddComponent<Light>();
            l.type = type;
            l.range = range;
            l.color = c;
            // Starts at zero intensity; WindowLights and GoalLight set the brightness later.
            l.intensity = 0f;
            l.shadows = LightShadows.None;
            l.renderMode = LightRenderMode.Auto;
            return l;
        }

        private void MakeSceneLights()
        {
            // Daylight in at the window — the street's coming in, softened and small
            Vector3 sill = SwingJewelryStore.Sill;
            // Window smoke leaves along _out, so -_out points into the room. This spot sits 1.32 m
            // up and 0.3 m inside the sill.
            Vector3 outDir = -_out;
            _winDay = SceneLight("Daylight in at the line's window", LightType.Spot,
                sill + Vector3.up * 1.32f + outDir * 0.3f, 4.6f,
                new Color(0.84f, 0.9f, 1f));
            // Aimed into the room and steeply down: if _out is unit length, about 58° below
            // horizontal (atan 1.6).
            _winDay.transform.rotation = Quaternion.LookRotation(outDir + Vector3.down * 1.6f);
            _winDay.spotAngle = 85f;
            _winDay.innerSpotAngle = 40f;

            // The fire's glow at the window
            _winFire = SceneLight("The fire's glow at the line's window", LightType.Point,
                sill + outDir * WayClear + (new Vector3(-_out.z, 0f, _out.x)) * 1.6f + Vector3.up * 1f,
                PartR, new Color(1f, 0.62f, 0.34f));

            // One light for what's next — dark until the deduction chooses a next step
            _goal = SceneLight("What's next, lit", LightType.Point,
                sill, 2.6f, new Color(0.78f, 0.88f, 1f));
            // Stays off until GoalLight enables it and drives its intensity.
            _goal.enabled = false;
        }

        /// <summary>Keep the window's light as light as the day outside is.</summary>
        private void WindowLights()
        {
            // Throttled to twice a second on unscaled time; the fire flicker below still updates
            // every call.
            if (_winDay != null && Time.unscaledTime >= _winAt)
            {
                _winAt = Time.unscaledTime + 0.5f;
                // LampNight, clamped to 0–1, blends toward a dimmer blue. At 0.5 the intensity is
                // 1.25.
                float t = Mathf.Clamp01(SwingTimeOfDay.LampNight);
                _winDay.color = Color.Lerp(new Color(0.84f, 0.9f, 1f), new Color(0.66f, 0.76f, 0.96f), t);
                _winDay.intensity = Mathf.Lerp(1.7f, 0.8f, t);
                Camera c = _cam != null ? _cam : Camera.main;
                // 676 = 26², so both window lights are on only with the camera within 26 m. The
                // fire glow also needs at least one lit pad.
                bool there = c != null && (c.transform.position - _winDay.transform.position).sqrMagnitude
                             < 676f;
                _winDay.enabled = there;
                if (_winFire != null) _winFire.enabled = there && _lit > 0;
            }
            if (_winFire != null && _winFire.enabled)
            {
                // Heat reaches full once 1/1.6 of the pads are lit; for example, 2 of 8 lit gives
                // 2·1.6/8 = 0.4. Max(1, …) avoids dividing by zero with no pads.
                float heat = Mathf.Clamp01(_lit * 1.6f / Mathf.Max(1, _pads.Count));
                // PerlinNoise mostly returns 0–1, so flicker spans about 0.75–1.12, and intensity
                // tops out near 0.84.
                float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 7f, 3.1f)
                                      + 0.12f * Mathf.PerlinNoise(Time.time * 19f, 8.7f);
                _winFire.intensity = 0.75f * heat * flicker;
            }
        }
        #endregion

        #region The Map's mark

        /// <summary>What's next for him, by where he is in the store.</summary>
        private bool NextThing(Vector3 me, out Vector3 at)
        {
            at = Vector3.zero;
            // Every early exit leaves at at Vector3.zero and returns false.
            if (!Running || _choosing || SwingCutscene.Playing || !SwingJewelryStore.Holds(me)) return false;

            Person four = Four;
            bool upstairs = SwingJewelryStore.Upstairs(me);
            bool workshop = SwingJewelryStore.InWorkshop(me);
            bool stock = SwingJewelryStore.InStockRoom(me);
            // True when help was called and not yet answered while Four is still pinned.
            bool calling = _help && !_answered && four != null && four.fate == Fate.Pinned;

            // Upstairs outside the workshop, the priorities are: nearer of padlock and barricade,
            // then the window while someone waits with nobody on the line, then the stairs top
            // while calling.
            if (upstairs && !workshop)
            {
                // The nearer of the padlock and the barricade, while either is offered
                float best = float.MaxValue;
                if (LockLive)
                {
                    at = SwingJewelryStore.Padlock.position;
                    best = (at - me).sqrMagnitude;
                }
                // The barricade replaces the padlock only if strictly nearer. Setting best to 0
                // just marks that something was chosen.
                if (RubbleLive && (SwingJewelryStore.BarricadeAt - me).sqrMagnitude < best)
                {
                    at = SwingJewelryStore.BarricadeAt;
                    best = 0f;
                }
                if (best < float.MaxValue) return true;
                if (_onLine == null && NextWaiting() != null)
                {
                    at = SwingJewelryStore.Sill + Vector3.up * 0.6f;
                    return true;
                }
                if (calling)
                {
                    at = SwingJewelryStore.StairsTop;
                    return true;
                }
                return false;
            }
            // On the ground floor outside the stock room: the stock doorway while calling, else
            // the climb point until UpstairsResolved.
            if (!upstairs && !stock)
            {
                if (calling)
                {
                    at = SwingJewelryStore.StockDoorway;
                    return true;
                }
                if (!UpstairsResolved())
                {
                    at = SwingJewelryStore.ClimbAt;
                    return true;
                }
                return false;
            }
            // Only workshop or stock-room positions reach this point, since both branches above
            // always return.
            if (workshop)
            {
                // The workshop points at DropAt only after _crashed.
                if (!_crashed) return false;
                at = SwingJewelryStore.DropAt;
                return true;
            }
            if (stock && four != null)
            {
                // While Four is pinned or talking, the target is the cable's bottom until he is
                // past the swing, then Four's chest while still pinned.
                if (four.fate == Fate.Pinned || four.fate == Fate.Talking)
                {
                    if (!SwingJewelryStore.PastTheSwing(me))
                    {
                        SwingRope cable = SwingJewelryStore.Cable;
                        if (cable != null && cable.gameObject.activeInHierarchy)
                        {
                            at = cable.Bottom;
                            return true;
                        }
                    }
                    if (four.a != null && four.fate == Fate.Pinned)
                    {
                        at = four.a.Chest;
                        return true;
                    }
                    return false;
                }
                // Once Four is saved, the target is the back door until _doorOpen.
                if (four.fate == Fate.Saved && !_doorOpen)
                {
                    // The 1 m lift matches the point MarkWord tests for "OUT".
                    at = SwingJewelryStore.BackDoorInside + Vector3.up;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The deduction's answer, for the Map: where to, and what it's called.</summary>
        public static bool NextMark(Vector3 me, out Vector3 at, out string label)
        {
            at = Vector3.zero;
            label = null;
            // NextThing fills at even when MarkWord later gives no label, but the result is then
            // false.
            if (_it == null || !_it.NextThing(me, out at)) return false;
            label = _it.MarkWord(at);
            return label != null;
        }

        /// <summary>The word for the Map at a place — every place the deduction can point at.</summary>
        private string MarkWord(Vector3 at)
        {
            // Matches within 0.6 m (0.36 = 0.6²) and ignores zero points, so an unset location
            // never matches.
            bool Near(Vector3 p) { return p != Vector3.zero && (p - at).sqrMagnitude < 0.36f; }

            // The offsets tested here repeat exactly what NextThing returns. Where two spots lie
            // within 0.6 m of each other, the earlier test wins.
            if (Near(SwingJewelryStore.ClimbAt)) return "UP HERE";
            if (SwingJewelryStore.Padlock != null && Near(SwingJewelryStore.Padlock.position)) return "THE CLERK";
            if (Near(SwingJewelryStore.BarricadeAt)) return "THE CUSTOMER";
            if (Near(SwingJewelryStore.Sill + Vector3.up * 0.6f)) return "THE WINDOW";
            if (Near(SwingJewelryStore.StairsTop)) return "DOWNSTAIRS";
            if (Near(SwingJewelryStore.StockDoorway)) return "THE BACK ROOM";
            if (Near(SwingJewelryStore.BackDoorInside + Vector3.up)) return "OUT";
            Person pn = Four;
            // Four's chest uses a looser 1 m radius, since his chest can move.
            if (pn != null && pn.a != null && (pn.a.Chest - at).sqrMagnitude < 1f) return "HIM";
            return "HERE";                                        // anything else that lights
        }
        #endregion

        #region HUD line

        /// <summary>The store fire's one HUD line.</summary>
        public static string Line(Vector3 me)
        {
            // A null return means no line is shown.
            if (_it == null || !Running || Choosing) return null;
            Person four = _it.Four;

            // Before the help call, the line asks for the two upstairs rescues while either is
            // offered, with wording that depends on the floor.
            if (!HeardHelp)
            {
                if (_it.LockLive || _it.RubbleLive)
                {
                    if (!SwingJewelryStore.Upstairs(me)) return "TWO PEOPLE ARE TRAPPED UPSTAIRS";
                    return "FREE THEM";
                }
                return "THEY'RE GETTING OUT";
            }
            // While Four is pinned, the line first points downstairs, then says "GET TO HIM" once
            // WentForFour is set.
            if (four != null && four.fate == Fate.Pinned)
            {
                if (!WentForFour)
                {
                    if (!SwingJewelryStore.Upstairs(me)) return "SOMEONE'S CALLING FROM THE BACK ROOM";
                    return "DOWNSTAIRS  ·  THE BACK ROOM'S DOOR BLEW OPEN";
                }
                return "GET TO HIM";
            }
            // Once everyone is dealt with, "GET OUT" shows only while inside the store.
            if (!SwingJewelryStore.Holds(me)) return null;
            return "GET OUT";
        }
        #endregion

        #region The goal light

        /// <summary>Keep the one goal light on what the deduction says is next.</summary>
        /// <remarks>
        /// Whatever NextMark points the Map at, and dark when there's nothing. A new place
        /// far from the last one fades the light out and back in there; a nearby one glides over.
        /// </remarks>
        private void GoalLight(float dt, Vector3 me)
        {
            if (_goal == null) return;
            Vector3 at;
            bool want = NextThing(me, out at);
            // A move means the target is more than 0.6 m from where the light currently sits.
            bool moving = want && _goalOn && (at - _goalAt).sqrMagnitude > 0.36f;

            // Fades out over 0.3 s when there's nothing, or before it moves somewhere new
            if (!want || moving) _goalK = Mathf.MoveTowards(_goalK, 0f, dt / 0.3f);
            // On first show, or once a move has faded below 0.001, the light snaps to the new
            // target instead of gliding. For example, a 3 m jump fades out over 0.3 s, snaps, then
            // fades in over 0.6 s.
            if (want && (!_goalOn || (moving && _goalK <= 0.001f)))
            {
                _goalAt = at;
                _goalOn = true;
                moving = false;
            }
            if (want && !moving)
            {
                _goalK = Mathf.MoveTowards(_goalK, 1f, dt / 0.6f);
                // Frame-rate-independent glide: after 0.1 s it covers 1 - e^-0.6, about 45% of the
                // remaining gap.
                _goalAt = Vector3.Lerp(_goalAt, at, 1f - Mathf.Exp(-dt * 6f));
            }
            // The light is marked off only after fully fading out, so a new target then snaps
            // rather than glides.
            if (!want && _goalK <= 0.001f) _goalOn = false;
            bool on = _goalK > 0.01f;
            // Writes enabled only when it changes.
            if (_goal.enabled != on) _goal.enabled = on;
            if (!on) return;

            // A little toward the player, where the way's seen nearly end-on
            Vector3 toMe = Flat(me - _goalAt);
            // Leans 0.45 m toward the player horizontally, falling back to -_out when he stands
            // right on the spot.
            toMe = toMe.sqrMagnitude > 0.01f ? toMe.normalized : -_out;
            _goal.transform.position = _goalAt + toMe * 0.45f + Vector3.up * 0.3f;
            // Pulses between 0.85 and 1.35 times _goalK, about every 2.6 s (2π/2.4).
            _goal.intensity = _goalK * (0.85f + 0.5f * (0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f)));
        }
        #endregion

        #region Tight rooms

        /// <summary>Pull the camera in while he's inside the store during a beat (reads as close).</summary>
        /// <remarks>
        /// Held distance, tighter air arm, smaller probe, eased in and out, given back once
        /// he's outside, the beat's idle or a cutscene plays.
        /// </remarks>
        private void TightRooms(float dt, Vector3 me)
        {
            bool tight = _beat != Beat.Idle && SwingJewelryStore.Ready && SwingJewelryStore.Holds(me)
                         && !SwingCutscene.Playing;

            _tightK = Mathf.MoveTowards(_tightK, tight ? 1f : 0f, dt);    // ~1 s either way
            // The cached rig is used when present; otherwise the scene is searched on each call
            // until a rig is found.
            if (_tightRig == null) _tightRig = _camRig != null ? _camRig : FindFirstObjectByType<SwingCameraRig>();
            if (_tightRig == null) return;

            // Fully eased out: restore the original values and release the hold.
            if (_tightK <= 0f) { GiveBackCamera(); return; }

            if (!_tightHeld)
            {
                // Take the rig's own numbers as the base — nothing hard-coded to restore
                _tightHeld = true;
                // Base values are captured on the first held frame, before any of them is changed.
                _tightFloor0 = _tightRig.floorDistance;
                _tightAir0 = _tightRig.airDistance;
                _tightRad0 = _tightRig.collisionRadius;
            }
            else
            {
                // If something else moved them while we held them, that's the new base
                if (!Mathf.Approximately(_tightRig.floorDistance, _tightFloorSet)) _tightFloor0 = _tightRig.floorDistance;
                if (!Mathf.Approximately(_tightRig.airDistance, _tightAirSet)) _tightAir0 = _tightRig.airDistance;
                if (!Mathf.Approximately(_tightRig.collisionRadius, _tightRadSet)) _tightRad0 = _tightRig.collisionRadius;
            }

            // At full strength: floor distance 60%, air distance 45% and collision radius 50% of
            // base. For example, a floor distance of 5 becomes 3.
            float k = Smooth(_tightK);
            _tightRig.floorDistance = _tightFloorSet = Mathf.Lerp(_tightFloor0, _tightFloor0 * 0.6f, k);
            _tightRig.airDistance = _tightAirSet = Mathf.Lerp(_tightAir0, _tightAir0 * 0.45f, k);
            _tightRig.collisionRadius = _tightRadSet = Mathf.Lerp(_tightRad0, _tightRad0 * 0.5f, k);
        }

        private void GiveBackCamera()
        {
            if (!_tightHeld) return;
            // The hold and its easing are cleared even when the rig has gone, so the next
            // TightRooms recaptures the base.
            _tightHeld = false;
            _tightK = 0f;
            if (_tightRig == null) return;
            // Only put them back if nothing else has changed them since (else we'd undo
            // someone else's move) — then back exactly what the rig had
            if (Mathf.Approximately(_tightRig.floorDistance, _tightFloorSet))
                _tightRig.floorDistance = _tightFloor0;
            if (Mathf.Approximately(_tightRig.airDistance, _tightAirSet))
                _tightRig.airDistance = _tightAir0;
            if (Mathf.Approximately(_tightRig.collisionRadius, _tightRadSet))
                _tightRig.collisionRadius = _tightRad0;
        }
        #endregion

        #region The fire's grade, dimming (in those rooms)

        /// <summary>Find the fire's lights and its FireSmoke and FireHaze particles in the world.</summary>
        private void FindFireParts()
        {
            if (Time.unscaledTime - _fireLookAt < 1f) return;       // at most one search a second
            _fireLookAt = Time.unscaledTime;
            SwingFire fire = FindFirstObjectByType<SwingFire>();
            if (fire == null) return;
            // Lights are gathered only while none are known. The first light's colour becomes the
            // base colour that all lights are restored to.
            if (_fireLights == null || _fireLights.Length == 0)
            {
                _fireLights = fire.GetComponentsInChildren<Light>(true);
                if (_fireLights.Length > 0) _fireColour = _fireLights[0].color;
            }
            if (_psSmoke == null)
            {
                var all = fire.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    // Matched by exact name, along with each system's maxParticles. If FireSmoke
                    // isn't found, _psSmoke stays null and later calls search again.
                    if (all[i].name == "FireSmoke") { _psSmoke = all[i]; _smokeMax0 = all[i].main.maxParticles; }
                    else if (all[i].name == "FireHaze") { _psHaze = all[i]; _hazeMax0 = all[i].main.maxParticles; }
                }
            }
        }
        private void GradeFireLights(bool inThere, float dt)
        {
            // Eases in over 0.6 s while he is inside, and out likewise.
            _gradeK = Mathf.MoveTowards(_gradeK, inThere ? 1f : 0f, dt / 0.6f);
            // Inside with the fire's parts not found yet: look again
            if (inThere && (_fireLights == null || _fireLights.Length == 0 || _psSmoke == null))
                FindFireParts();
            if (_fireLights == null) return;

            Camera c = _cam != null ? _cam : Camera.main;
            // Without a camera, distances are measured from Me().
            Vector3 camAt = c != null ? c.transform.position : Me();

            // Once fully out, everything is restored and grading stops.
            if (_gradeK <= 0f)
            {
                GiveBackFireLights();
                return;
            }
            // Marks that lights were changed, so GiveBackFireLights knows to restore them.
            _fireGraded = true;

            for (int i = 0, n = _fireLights.Length; i < n; i++)
            {
                Light l = _fireLights[i];
                if (l == null) continue;
                Vector3 p = l.transform.position;
                // Off, or not in the store: its own colour and no shadows
                if (!l.enabled || !SwingJewelryStore.Holds(p))
                {
                    l.color = _fireColour;
                    if (l.shadows != LightShadows.None) l.shadows = LightShadows.None;
                    continue;
                }

                // Each enabled in-store light is ranked by counting the other enabled in-store
                // lights nearer the camera.
                float d = Nearness(p, camAt);
                int closer = 0;
                for (int j = 0; j < n; j++)
                {
                    Light o = _fireLights[j];
                    if (j == i || o == null || !o.enabled || !SwingJewelryStore.Holds(o.transform.position)) continue;
                    if (Nearness(o.transform.position, camAt) < d) closer++;
                }

                // This happens only past the halfway point of the fade. A light disabled here
                // takes the first branch on later calls.
                if (closer >= 3 && _gradeK > 0.5f)
                {
                    // Three or more in the store are closer to the camera — this one goes off
                    l.enabled = false;
                    continue;
                }

                l.shadows = LightShadows.Soft;
                l.shadowStrength = 0.9f;
                l.shadowBias = 0.04f;
                l.shadowNormalBias = 0.3f;
                _shadowed = true;
                // The target range is 0.75 of the current range, clamped to 4–9 m and never above
                // the current range; for example, 10 m goes to 7.5 m at full grade. Range and
                // intensity are scaled from their current values on each call.
                float shrunk = Mathf.Clamp(l.range * 0.75f, 4f, 9f);
                l.range = Mathf.Lerp(l.range, Mathf.Min(l.range, shrunk), _gradeK);
                l.intensity *= Mathf.Lerp(1f, 0.85f, _gradeK);
                l.color = Color.Lerp(_fireColour, PaleFire, _gradeK);
            }
        }

        private static float Nearness(Vector3 p, Vector3 cam)
        {
            Vector3 dd = p - cam;
            // Vertical distance is weighted by 6.25 (2.5²), so a light 1 m above or below counts
            // like 2.5 m horizontally. This favours lights on the camera's floor.
            return dd.x * dd.x + dd.z * dd.z + dd.y * dd.y * 6.25f;
        }

        private void GiveBackFireLights()
        {
            // Exposure is restored first, even when no lights were graded.
            GiveBackExposure();
            if (!_fireGraded || _fireLights == null) { _fireGraded = false; return; }
            _fireGraded = false;
            for (int i = 0; i < _fireLights.Length; i++)
            {
                if (_fireLights[i] == null) continue;
                _fireLights[i].color = _fireColour;
                // Shadows are reset only if grading turned any on.
                if (_shadowed) _fireLights[i].shadows = LightShadows.None;
            }
            _shadowed = false;
        }
        #endregion

        #region Exposure in the rooms

        /// <summary>Ease the camera's auto exposure toward the rooms' setting by k.</summary>
        private void ExposeForTheRoom(float k)
        {
            // SwingPostFX is looked up on the camera and cached once found.
            if (_post == null)
            {
                Camera c = _cam != null ? _cam : Camera.main;
                if (c != null) _post = c.GetComponent<SwingPostFX>();
            }
            if (_post == null) return;
            // -1 means no base has been taken yet, so the first call records the current strength.
            // At k 1 the strength becomes the base times RoomAdapt.
            if (_ae0 < 0f) _ae0 = _post.autoExposureStrength;
            _post.autoExposureStrength = Mathf.Lerp(_ae0, _ae0 * RoomAdapt, k);
            // The tone-mapping base is recaptured if something else changed the value since it was
            // last set here.
            if (_te0 < 0f || (_teSet >= 0f && !Mathf.Approximately(_post.toneMappingExposure, _teSet)))
                _te0 = _post.toneMappingExposure;
            _post.toneMappingExposure = _teSet = Mathf.Lerp(_te0, _te0 * 1f, k);
        }

        private void GiveBackExposure()
        {
            // Auto exposure is restored unconditionally; tone mapping only if unchanged since it
            // was set here.
            if (_post != null && _ae0 >= 0f) _post.autoExposureStrength = _ae0;
            if (_post != null && _te0 >= 0f
                && Mathf.Approximately(_post.toneMappingExposure, _teSet)) _post.toneMappingExposure = _te0;
            // Resetting the bases to -1 makes the next ExposeForTheRoom capture fresh values.
            _ae0 = -1f;
            _te0 = -1f;
            _teSet = -1f;
            // _torch is also switched off as part of handing the rooms' settings back.
            if (_torch != null) _torch.enabled = false;
        }
        #endregion
    }
}
