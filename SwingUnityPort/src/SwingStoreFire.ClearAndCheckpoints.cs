/*
 * Tears down the store-fire run, keeps and restores the city poses it borrows, tweens transforms,
 * draws the run's on-screen text and hints, and runs the checkpoint system. Clear hands everything
 * back: spawned set and people are destroyed, held flags are returned, and Restore puts each
 * transform recorded by Remember back to its first saved pose and active state. Tweens advances
 * queued moves against _t, the run clock that TweenTo stamps as each start. Checkpoints follows a
 * fixed order: Earn marks a wanted stage dirty, PlaceCheckpoint sets it once CpThere says she
 * stands there, and Y or a respawn lands her on it through BackToCheckpoint and Arrived.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingStoreFire : MonoBehaviour {
        // Everything the run put up or moved goes back to how the street was before it.
        void Clear() {
            SwingStoreResponders.Strike();
            _pulse = 0;
            _burningFor = 0f;
            _scorchSaid = false;
            // Fireproof is handed back to the ability wheel's fire setting only when the run took
            // hold of it; otherwise it is left as it is.
            if (_fpHeld) {
                SwingFire.Fireproof = SwingAbilityWheel.FireEnabled;
                _fpHeld = false;
            }
            // The choice opened settings on the input, so that is closed only while a choice was
            // actually up.
            if (_choosing && _input != null) _input.SetSettingsOpen(false);
            _choosing = false;
            if (_lockTarget != null) Destroy(_lockTarget);
            _lockTarget = null;
            _lockGone = false;
            StopShake();
            // Checkpoints go before anything else resets, so the player-damage respawn override
            // stops pointing at this run.
            LetCheckpointsGo();
            DisarmTheYThings();
            GiveBackAll();
            _lockTries = 0;
            _lockToldAt = -9f;
            _yKickAt = _yKickEndAt = -9f;
            _yKickNext = _kickingWas = false;
            _goalK = 0f;
            _goalOn = false;
            // Queued tweens are dropped before Restore, so none moves a transform again after it
            // has been put back.
            _tweens.Clear();
            _lifts.Clear();
            _liftT = -1f;
            // Restore runs before the set is destroyed, while the recorded city transforms are
            // still reachable.
            Restore();
            if (_set != null) Destroy(_set.gameObject);
            _set = null;
            _pads.Clear();
            _pushed.Clear();
            _doorPads.Clear();
            _hotSpots.Clear();
            // Each person's actor object is destroyed; entries whose actor is already gone are
            // skipped.
            for (int i = 0; i < _people.Count; i++) {
                if (_people[i].a != null) Destroy(_people[i].a.gameObject);
            }
            _people.Clear();
            _onLine = null;
            _van = null;
            _vanIdle = _vanRev = null;
            _beamL = _beamR = null;
            _alarm = null;
            _teaseT = -1f;
            _armT = -1f;
            _sirenAt = -1f;
            _vanT = -1f;
            _flare = 0;
            _barricadeHits = 0;
            _barricadeDown = false;
            _punchStage = -1;
            _punchProg = 0f;
            _subText = null;
            _lit = 0;
            // Beat.Idle also stops OnGUI from drawing anything for the run.
            _beat = Beat.Idle;
            _dev = false;
        }
        // A transform of the city's the run is about to touch: its pose and whether it was on, once.
        void Remember(Transform t) {
            if (t == null) return;
            // Only the first record per transform is kept, so touching it again later still
            // restores the pose from before the run.
            for (int i = 0; i < _kept.Count; i++)
                if (_kept[i].t == t) return;
            _kept.Add(new Kept { t = t, lp = t.localPosition, lr = t.localRotation, active = t.gameObject.activeSelf });
        }
        void Restore() {
            // Transforms destroyed since they were recorded compare equal to null and are skipped.
            for (int i = _kept.Count - 1; i >= 0; i--) {
                var k = _kept[i];
                if (k.t == null) continue;
                k.t.localPosition = k.lp;
                k.t.localRotation = k.lr;
                k.t.gameObject.SetActive(k.active);
            }
            // Emptied afterwards, so a second Restore does nothing.
            _kept.Clear();
        }
        void TweenTo(Transform t, Vector3 p1, Quaternion r1, float len, bool accel, Action land = null) {
            if (t == null) return;
            // Start pose is the world pose at call time and the start time is _t; the length is
            // floored at LayerThin before Tweens divides by it.
            _tweens.Add(new Tween { t = t, p0 = t.position, r0 = t.rotation, p1 = p1, r1 = r1, at = _t, len = Mathf.Max(LayerThin, len), accel = accel, land = land });
        }
        void Hinge(Transform pivot, float yaw, float len) {
            if (pivot == null) return;
            // Turns the pivot in place about its own up axis with smooth easing; a yaw of 90 over
            // 1 s gives a quarter turn in one second.
            TweenTo(pivot, pivot.position, pivot.rotation * Quaternion.Euler(0f, yaw, 0f), len, false);
        }
        void Tweens() {
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = _tweens.Count - 1; i >= 0; i--) {
                var tw = _tweens[i];
                if (tw.t == null) { _tweens.RemoveAt(i); continue; }
                // Progress runs 0 to 1: at 2, len 0.5, _t 2.25 gives u 0.5, which eases to 0.25
                // with accel and to 0.5 with Smooth.
                float u = Mathf.Clamp01((_t - tw.at) / tw.len);
                float e = tw.accel ? u * u : Smooth(u);
                tw.t.SetPositionAndRotation(Vector3.Lerp(tw.p0, tw.p1, e), Quaternion.Slerp(tw.r0, tw.r1, e));
                // Removed before land runs, so a callback that queues another tween appends behind
                // the loop's index and is not lost.
                if (u >= 1f) {
                    _tweens.RemoveAt(i);
                    tw.land?.Invoke();
                }
            }
        }
        void Awake() {
            // Turns off the layout pass; OnGUI only draws on Repaint anyway.
            useGUILayout = false;
        }
        void OnGUI() {
            // Draws only on Repaint and only while a beat is running, with no cutscene, no
            // suppressed HUD, no pause menu and no settings menu.
            if (Event.current.type != EventType.Repaint || _beat == Beat.Idle || SwingCutscene.Playing || SwingHomeScreen.HudSuppressed) return;
            if (SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen) return;
            float W = Screen.width, H = Screen.height, k = SwingUI.K;
            GUI.depth = -42;
            // While she is choosing, the choice is the only thing drawn.
            if (_choosing) { DrawChoice(W, H, k); return; }
            if (_subText != null) {
                float since = Time.time - _subAt;
                if (since <= _subLen + 0.4f) {
                    // Fades in over 0.12 s, so 0.06 s in gives half alpha, then fades out over 0.3
                    // s starting RoomAdapt after the line's length; the check above stops drawing
                    // 0.4 s after it.
                    float alpha = Mathf.Clamp01(since / 0.12f) * (1f - Mathf.Clamp01((since - _subLen - RoomAdapt) / 0.3f));
                    SwingSubtitle.OldLine(_subWho, _subC, _subText, alpha, H - UpClock * k, SwingHud.Id("storefire.line"));
                }
            }
            if (Running) {
                Hints(W, H, k);
                CheckpointHud(W, H, k);
                DoorNote(W, H, k);
            }
        }
        void DoorNote(float W, float H, float k) {
            float since = Time.time - _doorNoteAt;
            // Shown for LineSpeed seconds after _doorNoteAt: fades in over 0.25 s, then fades out
            // over 0.7 s starting at 4.8 s.
            if (since > LineSpeed) return;
            float alpha = Mathf.Clamp01(since / 0.25f) * (1f - Mathf.Clamp01((since - 4.8f) / 0.7f));
            var r = SwingHud.OldText(new Rect(0f, H * 0.2f, W, 44f * k), "SLOW DOWN  ·  DON'T GET BURNED", 28f, true);
            // Block may move the measured rect; dy carries that shift to the text and the hint
            // below, and EndBlock closes it.
            float dy = SwingHud.Block(r, SwingHud.Id("storefire.doornote")).y - r.y;
            SwingUI.Text(new Rect(0f, H * 0.2f + dy, W, 44f * k), "SLOW DOWN  ·  DON'T GET BURNED", 28f, new Color(1f, 0.62f, 0.3f, alpha), TextAnchor.MiddleCenter, true);
            SwingHud.EndBlock();
            // The two halves around || carry the controller wording and the mouse wording.
            SwingUI.HintLine(H * 0.2f + 44f * k + dy, "STAY ON THE CLEAR PATH  ·  CLICK {RS}: FIRST PERSON||STAY ON THE CLEAR PATH  ·  MIDDLE MOUSE: FIRST PERSON", SwingUI.Ink, alpha, 16f);
        }
        void DrawChoice(float W, float H, float k) {
            float y = H * 0.6f;
            // Plate width is the wider of the plea text and 360·k, plus 140·k of margin.
            float w = Mathf.Max(SwingUI.Width(FourPlea, 28f, false), 360f * k) + 140f * k;
            var plate = new Rect(W * 0.5f - w * 0.5f, y - 34f * k, w, 92f * k);
            y += SwingHud.Block(plate, SwingHud.Id("storefire.plea")).y - plate.y;
            SwingUI.Plate(new Rect(plate.x, y - 34f * k, w, 92f * k), 0.8f);
            SwingUI.Text(new Rect(0f, y - 30f * k, W, 24f * k), "ONE OF THE FIVE", 16f, SwingUI.VillainC, TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(0f, y - 2f * k, W, 40f * k), FourPlea, 28f, SwingUI.Ink, TextAnchor.MiddleCenter, false);
            SwingHud.EndBlock();
            // The answers wait until _choiceT reaches _answersAt and _choiceUp is set; the plea
            // shows alone until then.
            if (_choiceT < _answersAt || !_choiceUp) return;
            _choice.Draw(y + 72f * k, Answers[0], Answers[1], 1f);
        }
        // One hint at a time, for whatever is right in front of her.
        void Hints(float W, float H, float k) {
            var focus = SwingInteract.Focus;
            // Hints give way to any interact focus except the store's lock.
            if (_motor == null || focus != null && !(focus is SwingStoreFireLock)) return;
            var me = Me();
            string key = null, say = null;
            var clerk = Clerk;
            var customer = Customer;
            bool pad = SwingPrompt.Pad;
            // One hint only, checked in order: padlock within 5 m, rubble within 3.5 m, sill
            // within 3 m, then the safe spot within 4.5 m (the square roots of 25, 12.25, 9 and
            // 20.25).
            if (clerk != null && clerk.fate == Fate.Pinned && SwingJewelryStore.Padlock != null && SwingJewelryStore.Upstairs(me)
                && Flat(me - SwingJewelryStore.Padlock.position).sqrMagnitude < 25f) {
                // Within 3.5 s of _lockToldAt the wording says it is locked; Clear sets that time
                // to −9, so the first look gives the plain wording.
                bool told = Time.unscaledTime - _lockToldAt < 3.5f;
                if (!SwingAbilityWheel.GunnerEnabled) {
                    key = pad ? "LB" : "TAB";
                    say = told ? "LOCKED — GUNNER, THEN SHOOT IT" : "GUNNER — THEN SHOOT THE PADLOCK";
                } else {
                    key = SwingPrompt.RT;
                    say = told ? "LOCKED — SHOOT IT OFF" : "SHOOT THE PADLOCK";
                }
            } else if (customer != null && customer.fate == Fate.Pinned && !_barricadeDown && SwingJewelryStore.Upstairs(me)
                && Flat(me - SwingJewelryStore.BarricadeAt).sqrMagnitude < 12.25f) {
                // The lock-on component is looked up once and cached.
                if (_lockFor == null) _lockFor = _motor != null ? _motor.GetComponent<SwingLockOn>() : null;
                // A lock-on target that is not an actor counts as rubble, which switches the hint
                // from focusing to punching.
                bool onRubble = _lockFor != null && _lockFor.ThingTarget != null && !(_lockFor.ThingTarget is SwingActor);
                if (!onRubble) {
                    key = SwingPrompt.Key("LS", "SHIFT");
                    say = "FOCUS ON THE RUBBLE";
                } else {
                    key = "X  " + SwingPrompt.Key("B", "C");
                    say = "PUNCH · KICK THE RUBBLE";
                }
            } else if (_help && !_answered && Four != null && Four.fate == Fate.Pinned && SwingJewelryStore.Upstairs(me)
                && Flat(me - SwingJewelryStore.Sill).sqrMagnitude < 9f) {
                key = pad ? "A + HOLD RT" : "SPACE + HOLD CLICK";
                say = "GO DOWN THE LINE";
            } else if (SwingJewelryStore.Holds(me) && !SwingJewelryStore.Upstairs(me) && !SwingJewelryStore.InStockRoom(me)
                && Flat(me - SwingJewelryStore.SafeSpot).sqrMagnitude < 20.25f) {
                // The free-run hint drops away while free run is already held.
                if (_input == null || !_input.FreeRunHeld) {
                    key = pad ? "HOLD RT" : "HOLD LEFT CLICK";
                    say = "FREE RUN: VAULT, CLIMB";
                }
            }
            if (key == null) return;
            SwingUI.Prompt(W * 0.5f, H - 262f * k, key, say, SwingUI.SwingC);
        }
        // F10: out of whatever she's in, down the street from the door, facing it, and the run begins.
        void Watch() {
            if (SwingCutscene.Playing) return;
            // The store is built on demand; if the city has none, F10 does nothing but log it.
            if (!SwingJewelryStore.Ready && !SwingJewelryStore.Build()) {
                Debug.Log("[SWING] store fire · F10: no jewelry store in this city");
                return;
            }
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null) return;
            // Driving is left first so the move lands on foot.
            if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.Exit();
            Strike();
            Measure();
            // Start is 2.2 m out from the door and 40 m back along the street, dropped to the
            // ground.
            Vector3 start = Ground(_door + _out * 2.2f - _street * 40f);
            // Fast travel may refuse; the reason is logged and the run does not start.
            if (!SwingFastTravel.ToSpot(motor, start, out string why)) {
                Debug.Log("[SWING] store fire · F10: not now — " + why);
                return;
            }
            // She and the camera are both turned to face the door before Go starts the run.
            float yaw = YawOf(_door - start);
            motor.FaceYaw(yaw);
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            Go(true);
        }
        Vector3 Me() {
            // With no motor this falls back to a point 400 m out from the door, far outside the
            // short distance checks below.
            return _motor != null ? _motor.transform.position : _door + _out * 400f;
        }
        Vector3 HisHead() {
            return Me() + Vector3.up * 1.6f;
        }
        // Where someone trapped looks: at her when she's close, otherwise at what holds them in.
        Vector3 LookFor(Person p) {
            var me = Me();
            // Within 14 m (196 squared) the trapped person looks at her head.
            if (p.a != null && Flat(me - p.a.Feet).sqrMagnitude < 196f) return me + Vector3.up * 1.55f;
            // Person 1 looks at the grille and person 2 at the barricade; anyone else looks above
            // and in from their own feet, or at the door if they have no actor.
            if (p.who == 1 && SwingJewelryStore.Grille != null) return SwingJewelryStore.Grille.position + Vector3.up * 1.4f - _out * 0.5f;
            if (p.who == 2) return SwingJewelryStore.BarricadeAt + Vector3.up * 0.4f;
            return p.a != null ? p.a.Feet + Vector3.up * 3f - _out * 2f : _door;
        }
        static Vector3 Flat(Vector3 v) {
            v.y = 0f;
            return v;
        }
        static float YawOf(Vector3 d) {
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }
        static Vector3 Ahead(float yawDegrees) {
            float r = yawDegrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }
        static float Smooth(float x) {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        static Vector3 Floor(Vector3 s) {
            // Casts 3 m down from 0.4 m above the spot; on a miss the spot comes back unchanged.
            if (Physics.Raycast(s + Vector3.up * 0.4f, Vector3.down, out RaycastHit hit, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return hit.point;
            return s;
        }
        // The nearest ground under a spot that isn't the van, a person or something loose.
        Vector3 GroundClear(Vector3 p) {
            // RaycastAll returns hits in no set order, so the loop keeps the nearest one that
            // passes the filters.
            var hits = Physics.RaycastAll(p + Vector3.up * 2f, Vector3.down, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 at = Vector3.zero;
            bool found = false;
            for (int i = 0; i < hits.Length; i++) {
                var c = hits[i].collider;
                if (c == null || hits[i].distance >= best) continue;
                if (_van != null && _van.root != null && c.transform.IsChildOf(_van.root)) continue;
                if (c.GetComponentInParent<SwingActor>() != null) continue;
                var body = c.attachedRigidbody;
                // Moving rigidbodies are skipped; kinematic ones still count as ground.
                if (body != null && !body.isKinematic) continue;
                best = hits[i].distance;
                at = hits[i].point;
                found = true;
            }
            if (found) return at;
            // With no hit, height comes from the city's street surface, converted with U in and
            // out.
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }
        static Vector3 Ground(Vector3 p) {
            // Takes the first hit of any kind, unlike GroundClear, with the same street-height
            // fallback.
            if (Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return hit.point;
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }
        static float Open(Vector3 from, Vector3 dir, float max, float height = 1.2f) {
            // Clear distance along dir at the given height, or max when nothing is hit.
            if (Physics.Raycast(from + Vector3.up * height, dir, out RaycastHit hit, max, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return hit.distance;
            return max;
        }
        // On screen and not behind anything but itself, her, or the set.
        bool Seen(Vector3 at, Transform own = null) {
            if (_cam == null) return false;
            var v = _cam.WorldToViewportPoint(at);
            // Must be in front of the camera, within 220 m, and inside the viewport with a 0.1
            // margin.
            if (v.z <= 0f || v.z > 220f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) return false;
            var from = _cam.transform.position;
            var to = at - from;
            float dist = to.magnitude;
            // Anything within 0.5 m of the camera counts as seen without a ray.
            if (dist < 0.5f) return true;
            // Stops 0.3 m short so the target's own surface does not block it; the _sight buffer
            // caps how many hits are looked at.
            int n = Physics.RaycastNonAlloc(from, to / dist, _sight, dist - 0.3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                var c = _sight[i].collider;
                if (c == null) continue;
                var t = c.transform;
                if (own != null && t.IsChildOf(own)) continue;
                if (_motor != null && t.IsChildOf(_motor.transform)) continue;
                if (_set != null && t.IsChildOf(_set)) continue;
                // The first hit that is not the target, her or the set means it is hidden.
                return false;
            }
            return true;
        }

        public static bool HasCheckpoint => _it != null && Running && _it._cpStage >= 0;

        // A stage's checkpoint, earned going forward. Standing back at an earlier one earns nothing.
        void Earn(int stage) {
            // A stage behind the current checkpoint is ignored, and _cpWant only ever rises.
            if (stage < _cpStage) return;
            _cpWant = Mathf.Max(_cpWant, stage);
            _cpDirty = true;
        }
        bool CpThere(int stage, Vector3 me) {
            switch (stage) {
                // Stage 0 counts inside the store or within 4 m of the door; every stage from 4 up
                // uses the past-the-swing test.
                case 0: return SwingJewelryStore.Holds(me) ? true : Flat(me - _door).sqrMagnitude < 16f;
                case 1: return SwingJewelryStore.Upstairs(me);
                case 2: return SwingJewelryStore.Holds(me);
                case 3: return SwingJewelryStore.InStockRoom(me);
                default: return SwingJewelryStore.PastTheSwing(me);
            }
        }
        void PlaceCheckpoint(int stage) {
            Vector3 at = SwingJewelryStore.CheckpointAt(stage, out float yaw);
            if (stage == 1) {                            // the stairhead: face what she climbed for, not up the stairs
                Vector3 aim = Flat(UpNext() - at);
                if (aim.sqrMagnitude > 0.01f) yaw = YawOf(aim);
            }
            // Dropped to solid floor, then lifted 0.06 m.
            _cp = FloorAt(at) + Vector3.up * 0.06f;
            _cpYaw = yaw;
            // The respawn override is installed only on the first placement; the same delegate is
            // kept so LetCheckpointsGo can tell whether it is still this run's.
            bool first = _cpStage < 0;
            _cpStage = stage;
            _cpDirty = false;
            _cpShownAt = Time.unscaledTime;
            if (first) {
                _cpRespawn = CheckpointSpot;
                SwingPlayerDamage.RespawnOverride = _cpRespawn;
            }
            // Stage is clamped into CpNames so an out-of-range stage still logs a name.
            Debug.Log("[SWING] store fire · checkpoint " + stage + ": " + CpNames[Mathf.Clamp(stage, 0, CpNames.Length - 1)] + ", " + _t.ToString("0") + " s in");
        }
        // The scene ahead of her, for the best the checkpoint can aim at.
        Vector3 UpNext() {
            var c = Customer;
            var k = Clerk;
            // Order: barricade while the customer is trapped, then padlock while the clerk is,
            // else the sill.
            if (c != null && c.fate == Fate.Pinned && !_barricadeDown) return SwingJewelryStore.BarricadeAt;
            if (k != null && k.fate == Fate.Pinned && SwingJewelryStore.Padlock != null) return SwingJewelryStore.Padlock.position;
            return SwingJewelryStore.Sill;
        }
        // The highest solid ground under a spot, but nothing well above it.
        static Vector3 FloorAt(Vector3 at) {
            // Scans 1.2 m above to 1.2 m below and keeps the highest hit less than 0.6 m above the
            // spot; at y 5 with hits at 5.8 and 4.9 it takes 4.9.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 1.2f, Vector3.down, _floorScan, 2.4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            for (int i = 0; i < n; i++) {
                var c = _floorScan[i].collider;
                // Anything with a rigidbody is skipped, loose or not.
                if (c == null || c.attachedRigidbody != null) continue;
                if (_floorScan[i].point.y > best && _floorScan[i].point.y < at.y + 0.6f) best = _floorScan[i].point.y;
            }
            // With no usable hit the height is kept as it came in.
            if (best > float.NegativeInfinity) at.y = best;
            return at;
        }
        // The respawn override: the checkpoint, while the run has one.
        Vector3? CheckpointSpot() {
            // Returning null leaves respawn to its default.
            if (!Running || _cpStage < 0) return null;
            return _cp;
        }
        void LetCheckpointsGo() {
            // The override is cleared only if it is still the one this run installed.
            if (_cpRespawn != null && SwingPlayerDamage.RespawnOverride == _cpRespawn) SwingPlayerDamage.RespawnOverride = null;
            _cpRespawn = null;
            _cpStage = _cpWant = -1;
            _cpDirty = _yArmed = _cpDead = false;
            OwnsY = false;
        }
        // The standing orders: checkpoints 0 → 4 as they are earned, Y as she stands, and Y answering a death.
        void Checkpoints() {
            var me = Me();
            bool dead = SwingPlayerDamage.Dead;
            if (Running && !dead) {
                // Stage 0 is earned once, outside cutscenes and drives; stage 4 needs the crash,
                // solid footing and being past the swing.
                if (_cpStage < 0 && !SwingCutscene.Playing && !SwingDriver.Active && CpThere(0, me)) Earn(0);
                if (_crashed && _cpStage < 4 && _motor != null && _motor.Grounded && SwingJewelryStore.PastTheSwing(me)) Earn(4);
                // A wanted stage is placed only when she stands where that stage belongs.
                if (_cpDirty && _cpWant >= 0 && CpThere(_cpWant, me)) PlaceCheckpoint(_cpWant);
            }
            if (dead && _choosing) PutOffTheTalk();
            // Y is the checkpoint's only in or right by the store, and never during a cutscene or a drive.
            bool want = SwingJewelryStore.Holds(me) || !SwingJewelryStore.Out(me, 2.5f);
            // HasCheckpoint already requires a running run with a placed checkpoint.
            OwnsY = HasCheckpoint && want && !SwingCutscene.Playing && !SwingDriver.Active && !SwingDriver.Transitioning;
            // Respawned onto the checkpoint after a death: settle her there as a Y would.
            if (dead) _cpDead = true;
            else if (_cpDead) { _cpDead = false; if (HasCheckpoint && (Me() - _cp).sqrMagnitude < 6.25f) Arrived("after a death"); }
            // _yArmed needs Y released before a press counts, so a Y still held from a menu or a
            // reset does nothing.
            if (_input == null || !HasCheckpoint || _choosing) { _yArmed = false; return; }
            if (_input.MenuOpen || _input.SettingsOpen || SwingPauseMenu.Up || SwingSettingsMenu.IsOpen || SwingHomeScreen.HudSuppressed || SwingDirector.On) { _yArmed = false; return; }
            if (!_input.InteractHeld) _yArmed = true;
            if (!_yArmed || !_input.InteractPressed) return;
            // Dead, Y respawns at once.
            if (dead) { _yArmed = false; SwingPlayerDamage.RespawnNow(); return; }
            if (!OwnsY || SwingInteract.Focus != null) return;      // a held Y is for what's held, not this
            if (NearY(me, true)) { _yArmed = false; return; }        // the store's own Y has the floor right there
            if (NearY(me, false)) return;
            // No Y while the tease is running.
            if (_teaseT >= 0f) return;
            if (_motor != null && _motor.Seated) return;
            _yArmed = false;
            BackToCheckpoint();
        }
        void StandAtTheCallsDoor() {
            // Puts the checkpoint at Stage 2 if nothing earned it yet, and sends her there.
            if (_cpStage < 2) PlaceCheckpoint(2);
            // If a later checkpoint is already set, nothing is placed and she is not moved.
            if (_cpStage != 2) return;
            BackToCheckpoint("the call");
        }

        // Y: back to the checkpoint, where the run begins again.
        void BackToCheckpoint(string how = "Y") {
            if (_motor == null) return;
            // Only a Y press plays the sound and counts as a reset.
            if (how == "Y") SwingSfx.Ui("checkpoint");
            var web = _motor.GetComponent<SwingWebSystem>();
            // Web lines, air tricks, traversal state and the remembered safe position are cleared
            // before the move so none drag her off the checkpoint.
            if (web) { web.Release(web.leftHand); web.Release(web.rightHand); }
            var tricks = _motor.GetComponent<SwingAirTricks>();
            if (tricks) tricks.Clear();
            _motor.ResetTraversalState();
            _motor.ForgetSafePosition();
            var body = _motor.GetComponent<Rigidbody>();
            if (body) {
                // Both the rigidbody and the transform are set, with velocities zeroed, so she
                // arrives still.
                body.position = _cp;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            _motor.transform.position = _cp;
            SwingFire.PutOutPlayer();
            if (how == "Y") _cpResets++;
            Arrived(how);
        }
        // Where Y lands her: the point, facing the checkpoint's way, with what she was last inside reset.
        void Arrived(string how) {
            if (_motor != null) _motor.FaceYaw(_cpYaw);
            if (_camRig == null) _camRig = FindFirstObjectByType<SwingCameraRig>();
            if (_camRig != null) _camRig.SnapLook(_cpYaw, 8f);
            // Whether she is outside the store is judged by the checkpoint with a 0.6 m margin;
            // outside resets _inSinceHelp.
            _wasGone = SwingJewelryStore.Out(_cp, 0.6f);
            if (_wasGone) _inSinceHelp = false;
            if (SwingJewelryStore.Holds(_cp)) _lastIn = _cp;
            _burningFor = 0f;
            // This time restarts the CHECKPOINT flash in CheckpointHud.
            _cpResetAt = Time.unscaledTime;
            Debug.Log("[SWING] store fire · back at the checkpoint (" + CpNames[Mathf.Clamp(_cpStage, 0, CpNames.Length - 1)] + ", " + how + (how == "Y" ? ", reset " + _cpResets : "") + "), " + _t.ToString("0") + " s in");
        }
        // A death mid-talk with #4 puts the talk off: he goes back to being trapped, waiting for her.
        void PutOffTheTalk() {
            _choosing = false;
            if (_input != null) _input.SetSettingsOpen(false);
            var p = Four;
            // Only a #4 still talking goes back to trapped; his clock restarts at _t.
            if (p != null && p.fate == Fate.Talking) {
                p.fate = Fate.Pinned;
                p.since = _t;
                // q is captured for the look callback so it tracks this person.
                if (p.p != null) { p.p.struggles = true; var q = p; p.p.lookF = () => LookFor(q); }
            }
            Debug.Log("[SWING] store fire · he died in the talk with #4: it's put off till he's back to him");
        }

        // CHECKPOINT flashes when one is placed or reached; otherwise the Y badge shows where Y would take her.
        void CheckpointHud(float W, float H, float k) {
            if (!HasCheckpoint || SwingPlayerDamage.Dead) return;
            float rise = SwingMorality.Below + 14f * k;
            float shown = Time.unscaledTime - _cpShownAt;
            float after = Time.unscaledTime - _cpResetAt;
            // The flash follows whichever came last, placement or reset: 0.15 s fade-in, fade-out
            // over 0.5 s from WayClear, and nothing after 1.8 s.
            float since = Mathf.Min(shown, after);
            float pop = since < 1.8f ? Mathf.Clamp01(since / 0.15f) * (1f - Mathf.Clamp01((since - WayClear) / 0.5f)) : 0f;
            if (pop > 0.01f) {
                var am = SwingHud.OldText(new Rect(0f, rise, W, 34f * k), "CHECKPOINT", 28f, true);
                float dy = SwingHud.Block(am, CpTag).y - am.y;
                SwingUI.Text(new Rect(0f, rise + dy, W, 34f * k), "CHECKPOINT", 28f, new Color(SwingUI.GoodC.r, SwingUI.GoodC.g, SwingUI.GoodC.b, pop), TextAnchor.MiddleCenter, true);
                SwingHud.EndBlock();
                return;
            }
            // The Y badge shows only when Y is this run's, nothing is focused and no store Y is
            // near.
            if (!OwnsY || SwingInteract.Focus != null || NearY(Me(), false)) return;
            float sc = SwingButtonBadge.Scale;
            float size = 26f * sc, gap = 9f * sc;
            const string tag = "CHECKPOINT";
            float tw = SwingUI.Width(tag, 16f, true), pillW = SwingButtonBadge.Width("Y", size);
            float left = W * 0.5f - (pillW + gap + tw) * 0.5f;
            float cy = rise + StoreDeep * k;
            // The box wraps pill, gap and label, with 8·k of padding on the left and 6·k above and
            // below.
            var box = new Rect(left - 8f * k, cy - Mathf.Max(size, 24f * k) * 0.5f - 6f * k, pillW + gap + tw + 22f * k, Mathf.Max(size, 24f * k) + 12f * k);
            cy += SwingHud.Block(box, CpTag).y - box.y;
            SwingButtonBadge.Draw(new Vector2(left + pillW * 0.5f, cy), size, "Y", 0.85f);
            SwingUI.Text(new Rect(left + pillW + gap, cy - 12f * k, tw + 6f * k, 24f * k), tag, 16f, new Color(1f, 1f, 1f, 0.85f), TextAnchor.MiddleLeft, true);
            SwingHud.EndBlock();
        }
    }
}
