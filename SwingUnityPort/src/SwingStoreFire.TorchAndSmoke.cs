/*
 * Runs the in-store side of the jewelry-store fire each frame: SeeInThere decides whether the
 * camera is inside the store, then grades the fire lights, adds a torch held at the camera,
 * switches on warm fill lights, and swaps the smoke onto a room-aware shader while capping smoke
 * and haze particle counts under a downward-facing collision lid. Everything it lends (material,
 * particle budgets, collision, lights) is handed back through GiveBackAll, which OnDestroy also
 * calls. It also registers THE CALL with the debug map's cutscene list. WatchCall moves the player
 * in front of the store and starts the fire, and CallWatchTick waits, plays the cut and, through
 * EndCallWatch, strikes everything and returns the player to where he stood.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort {
    public sealed partial class SwingStoreFire : MonoBehaviour {
        /// <summary>His light: a handheld torch, a spot pointing where the camera looks.</summary>
        void Torch(Camera cam, float k) {
            // The torch is built once and reused, and k is the grade blend, so it fades with the
            // look: at k = 0.5 the intensity is 1.3, and at or below 0.01 the light is disabled
            // rather than dimmed to nothing. Each enabled frame it is placed 0.3 m ahead of and
            // 0.15 m below the camera, with the camera's rotation.
            if (cam == null) return;
            if (_torch == null) {  // live, no shadows — a single glow
                var go = new GameObject("His torch~nomerge");
                if (_set != null) go.transform.SetParent(_set, false);
                _torch = go.AddComponent<Light>();
                _torch.type = LightType.Spot;
                _torch.range = 11f;
                _torch.spotAngle = 72f;
                _torch.innerSpotAngle = 34f;
                _torch.color = new Color(0.86f, 0.92f, 1f);
                _torch.shadows = LightShadows.None;
                _torch.renderMode = LightRenderMode.ForcePixel;
            }
            bool on = k > 0.01f;
            if (_torch.enabled != on) _torch.enabled = on;
            if (!on) return;
            Transform t = cam.transform;
            _torch.transform.SetPositionAndRotation(
                t.position + t.forward * 0.3f - t.up * 0.15f, t.rotation);
            _torch.intensity = 2.6f * k;  // a flashlight just ahead of the lens
        }

        /// <summary>
        /// The fill lights and the smoke material are updated first in both cases, and only then
        /// are the caps handed back when outside. Inside, the budgets step down a little each frame
        /// rather than dropping at once.
        /// </summary>
        void CapParticles(bool inThere, float dt) {
            Fills(inThere);
            SmokeFromInside(inThere, dt);
            if (!inThere) { GiveBackCaps(); return; }
            _capped = true;
            // Smoke sheds up to 900 particles a second toward SmokeCap. Haze sheds FourClock a
            // second toward a quarter of its prefab budget, never below 40.
            Step(_psSmoke, _smokeMax0, SmokeCap, 900f * dt);
            Step(_psHaze, _hazeMax0, Mathf.Max(40, _hazeMax0 / 4), FourClock * dt);
            Ceiling(_psSmoke, true);
            Ceiling(_psHaze, true);
        }

        /// <summary>A collision plane at the store's upper ceiling, facing down: particles that reach it
        /// lose all their lifetime there instead of rising through the roof.</summary>
        void Ceiling(ParticleSystem ps, bool on) {
            if (ps == null) return;
            ParticleSystem.CollisionModule col = ps.collision;
            if (!on) { if (col.enabled) col.enabled = false; return; }
            // The lid is a single transform, made once and shared by both systems. It stays in
            // place after collision is turned off.
            if (_smokeLid == null) {
                _smokeLid = new GameObject("~SmokeLid~nomerge").transform;
                _smokeLid.SetParent(_set, false);
                _smokeLid.position = SwingJewelryStore.InStore(new Vector3(0f, 3.55f, 8f));
                // The lid is turned 180° about X so its up axis, which Unity uses as the plane's
                // normal, points down into the room.
                _smokeLid.rotation = Quaternion.Euler(180f, 0f, 0f);
            }
            // A module that is already enabled is left as it is, so the settings below are written
            // only on the switch from off to on.
            if (col.enabled) return;  // already set up
            col.enabled = true;
            col.type = ParticleSystemCollisionType.Planes;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.SetPlane(0, _smokeLid);
            // Zero bounce, full dampening and full lifetime loss mean a puff that touches the lid
            // dies there instead of sliding along it.
            col.bounce = 0f;
            col.dampen = 1f;
            col.lifetimeLoss = 1f;
            col.radiusScale = 1f;
        }

        void Fills(bool on) {
            // The lights are made once, when first wanted and only if _set exists; if the first
            // entry has been destroyed, the whole set is rebuilt. They start disabled, and the
            // loop at the end switches only the lights whose state differs.
            if (_fills == null || _fills.Length == 0 || _fills[0] == null) {
                if (!on || _set == null) return;
                // Three store-local points, each mapped through InStore, paired by index with
                // ranges of 9, 8 and 6.5.
                var pts = new[] {
                    new Vector3(0f, 2.2f, 5.5f), new Vector3(0f, 5.6f, 5.5f), new Vector3(1.5f, 2f, 14f) };
                var rng = new[] {
                    9f, 8f, 6.5f };
                _fills = new Light[pts.Length];
                for (int i = 0; i < pts.Length; i++) {
                    var go = new GameObject("StoreFill~nomerge");
                    go.transform.SetParent(_set, false);
                    go.transform.position = SwingJewelryStore.InStore(pts[i]);
                    var m = go.AddComponent<Light>();
                    m.type = LightType.Point;
                    m.range = rng[i];
                    m.intensity = 0.45f;
                    m.color = new Color(1f, 0.74f, 0.55f);
                    m.shadows = LightShadows.None;
                    m.renderMode = LightRenderMode.Auto;
                    m.enabled = false;
                    _fills[i] = m;
                }
            }
            for (int i = 0; i < _fills.Length; i++) if (_fills[i] != null && _fills[i].enabled != on) _fills[i].enabled = on;
        }

        /// <summary>
        /// maxParticles is lowered gradually but raised at once. With cur 5000, target 1000 and by
        /// 14.4 (900 × 0.016 s), the new value is 5000 − 15 = 4985. It never steps below target and
        /// always moves by at least one. A system with no recorded prefab budget (max0 ≤ 0) is left
        /// alone.
        /// </summary>
        static void Step(ParticleSystem ps, int max0, int target, float by) {
            if (ps == null || max0 <= 0) return;
            ParticleSystem.MainModule main = ps.main;
            int cur = main.maxParticles;
            if (cur == target) return;
            main.maxParticles = cur > target ? Mathf.Max(target, cur - Mathf.Max(1, Mathf.CeilToInt(by))) : target;
        }

        void GiveBackParticles() { GiveBackSmoke(); GiveBackCaps(); }

        /// <summary>
        /// The lids are turned off on every call, but the budgets are restored to the prefab values
        /// only once per capping, guarded by _capped.
        /// </summary>
        void GiveBackCaps() {
            Ceiling(_psSmoke, false);
            Ceiling(_psHaze, false);
            if (!_capped) return;
            _capped = false;
            if (_psSmoke != null && _smokeMax0 > 0) { ParticleSystem.MainModule main = _psSmoke.main; main.maxParticles = _smokeMax0; }
            if (_psHaze != null && _hazeMax0 > 0) { ParticleSystem.MainModule main = _psHaze.main; main.maxParticles = _hazeMax0; }
        }

        /// <summary>How many puffs he's capped at — a fifth of the prefab's full budget (`_smokeMax0`),
        /// never under 400.</summary>
        int SmokeCap => Mathf.Max(400, _smokeMax0 / 5);

        /// <summary>Draws the smoke with the inside look while he's in the store, easing it in and out,
        /// and feeds it the store's floors, origin and axes.</summary>
        void SmokeFromInside(bool inThere, float dt) {
            // Outside, with nothing lent, there is nothing to ease out, so it returns at once.
            // Once a failed LendSmoke has set _noRoomSmoke, every later call only hands back.
            if (!inThere && !_smokeLent) return;
            if (_psSmoke == null || _noRoomSmoke) { GiveBackSmoke(); return; }
            // _smokeK covers 0 to 1 in half a second. Leaving the store fades it out first, and
            // the original material is restored only once it reaches zero.
            _smokeK = Mathf.MoveTowards(_smokeK, inThere ? 1f : 0f, dt / 0.5f);
            if (!inThere && _smokeK <= 0f) { GiveBackSmoke(); return; }
            Vector3 o = SwingJewelryStore.InStore(Vector3.zero);
            float h = Me().y - o.y;  // metres off the store's floor
            // The low floor is his height when he is more than 0.3 m under the upper floor,
            // clamped to 0..UpFloor; otherwise it is 0. It is set outright on the lend and
            // afterwards eased at 3 m/s only while he is grounded, so jumps and falls don't move
            // it.
            if (!_smokeLent) {
                if (!LendSmoke()) return;
                _lowFloor = h < UpFloor - 0.3f ? Mathf.Clamp(h, 0f, UpFloor) : 0f;
            } else if (_motor != null && _motor.Grounded) {   // on a step — never snap — eases too
                _lowFloor = Mathf.MoveTowards(_lowFloor, h < UpFloor - 0.3f ? Mathf.Clamp(h, 0f, UpFloor) : 0f, 3f * dt);
            }
            // The store's right and forward directions go to the shader as xz pairs, and the
            // floors go as world heights built from the store origin's y.
            Vector3 ax = SwingJewelryStore.Dir(Vector3.right), az = SwingJewelryStore.Dir(Vector3.forward);
            _roomSmoke.SetFloat(RoomK,    Smooth(_smokeK));
            _roomSmoke.SetVector(RoomFloors, new Vector4(o.y + _lowFloor, o.y + UpFloor, o.y + UpSplit, 0));
            _roomSmoke.SetVector(RoomO,   o);
            _roomSmoke.SetVector(RoomAxes, new Vector4(ax.x, ax.z, az.x, az.z));
        }

        /// <summary>Swaps the smoke renderer's material for the inside-look one, keeping the original to
        /// give back. Gives up for good when the shader isn't there or isn't supported.</summary>
        bool LendSmoke() {
            // The renderer is looked up once and cached. Any missing piece sets _noRoomSmoke,
            // which SmokeFromInside checks so the lend is never tried again; the particle caps in
            // CapParticles still apply.
            if (_smokeR == null) _smokeR = _psSmoke.GetComponent<ParticleSystemRenderer>();
            Shader sh = Shader.Find("Swing/SmokeRoom");
            if (_smokeR == null || _smokeR.sharedMaterial == null || sh == null || !sh.isSupported) {
                _noRoomSmoke = true;
                Debug.Log("[SWING] store fire · smoke: no Swing/SmokeRoom to draw it with in here: the fewer puffs only (" + SmokeCap + " of " + _smokeMax0 + ")");
                return false;
            }
            // The original material is saved on every lend so GiveBackSmoke can restore it. The
            // room material is made once, with its fixed near, layer and box settings, and reused.
            _smokeMat0 = _smokeR.sharedMaterial;
            if (_roomSmoke == null) {
                // HideAndDontSave keeps the material out of the scene, which is why OnDestroy
                // destroys it explicitly.
                _roomSmoke = new Material(sh) { name = "SwingSmokeRoom", hideFlags = HideFlags.HideAndDontSave };
                _roomSmoke.SetVector(RoomNear,  new Vector4(1f, 3f, 0, 0));
                _roomSmoke.SetVector(RoomLayer, new Vector4(LayerClear, LayerDark, LayerThin, 0));
                _roomSmoke.SetVector(RoomBox,   new Vector4(StoreHalfW, StoreDeep, 0.4f, 0));
            }
            // Texture, tint (when the original has _Color) and render queue are copied on every
            // lend. K starts at 0, so the swap itself shows no jump.
            _roomSmoke.mainTexture = _smokeMat0.mainTexture;
            if (_smokeMat0.HasProperty("_Color")) _roomSmoke.color = _smokeMat0.color;
            _roomSmoke.renderQueue = _smokeMat0.renderQueue;
            _roomSmoke.SetFloat(RoomK, 0f);
            _smokeR.sharedMaterial = _roomSmoke;
            _smokeLent = true;
            Debug.Log("[SWING] store fire · smoke: the inside look on, " + _t.ToString("0") + " s in — gone within "
                + 1f.ToString("0.0") + " m of the lens, all there past " + 3f.ToString("0.0") + " m; thin (" + LayerThin.ToString("0.00") + ") under " + LayerClear.ToString("0.0") + " m over his floor, all there from " + LayerDark.ToString("0.0") + " m (the floors at y " + SwingJewelryStore.InStore(Vector3.zero).y.ToString("0.0") + " and " + (SwingJewelryStore.InStore(Vector3.zero).y + UpFloor).ToString("0.0") + "); " + SmokeCap + " puffs at most, of " + _smokeMax0);
            return true;
        }

        void GiveBackSmoke() {
            // K is zeroed even when nothing is lent. The material is put back only if the renderer
            // still shows the room material, so one set by something else in between is not
            // overwritten. With no saved original, it falls back to SwingSmokeSprite.Material.
            _smokeK = 0f;
            if (!_smokeLent) return;
            _smokeLent = false;
            if (_smokeR != null && _smokeR.sharedMaterial == _roomSmoke) _smokeR.sharedMaterial = _smokeMat0 != null ? _smokeMat0 : SwingSmokeSprite.Material;
            _smokeMat0 = null;
            Debug.Log("[SWING] store fire · smoke: given back, " + _t.ToString("0") + " s in — its own material on again, " + _smokeMax0 + " puffs");
        }

        /// <summary>What it does every frame while it's going: shaking the locked door, tracking the kicks,
        /// the window lights, the goal light and the tight rooms.</summary>
        void Guide(float dt, Vector3 me) {
            // These run in this fixed order every frame, and only the goal light and the tight
            // rooms receive the player position.
            ShakeTheLock(dt);
            TrackKicks();
            WindowLights();
            GoalLight(dt, me);
            TightRooms(dt, me);
        }

        void SeeInThere() {
            // Easing runs on unscaled time, while a scaled delta of zero is taken as paused and
            // leaves everything as it was.
            float dt = Time.unscaledDeltaTime;
            if (Time.deltaTime <= 0f) return;  // paused
            var cam = _cam != null ? _cam : Camera.main;
            // He counts as inside only during a beat, with the store built, and with the camera
            // not judged outside by SwingJewelryStore.Out with a 1.5 margin.
            bool inThere = _beat != Beat.Idle && SwingJewelryStore.Ready && cam != null
                && !SwingJewelryStore.Out(cam.transform.position, 1.5f);
            GradeFireLights(inThere, dt);
            // _gradeK, eased by GradeFireLights, drives both the exposure and the torch.
            if (_gradeK > 0f) ExposeForTheRoom(_gradeK);
            Torch(cam, _gradeK);  // last — after the look's parts have eased to this frame's value
            CapParticles(inThere, dt);
        }

        void GiveBackAll() { GiveBackCamera(); GiveBackFireLights(); GiveBackParticles(); _gradeK = 0f; }

        /// <summary>
        /// GiveBackAll does not release the room material, so it is destroyed here.
        /// </summary>
        void OnDestroy() { GiveBackAll(); if (_roomSmoke != null) Destroy(_roomSmoke); }

        // ── THE CALL, watched from the debug map ──
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void RegisterCall() {
            // Runs after the first scene loads and adds THE CALL to SwingCutscenes, with
            // CallBlocked and WatchCall as its callbacks.
            SwingCutscenes.Add(new SwingCutscenes.Entry {
                name = "THE CALL", where = "JEWELRY STORE · #4 TRAPPED",
                blocked = CallBlocked, watch = WatchCall });
        }

        /// <summary>
        /// An empty string means the cut may be watched; anything else is the reason it can't,
        /// checked in this order.
        /// </summary>
        static string CallBlocked() {
            if (_it == null) return "NOT YET";
            if (_it._callWatch != CallWatch.Off) return "PLAYING";
            if (SwingCutscene.Playing) return "A SCENE'S ON";
            if (Running) return "THE STORE'S ON FIRE NOW";
            return "";
        }

        /// <summary>
        /// Saves where he stood, his facing and whether the store already existed, so EndCallWatch
        /// can put all of that back. It then builds the store if needed and leaves any driving.
        /// </summary>
        static void WatchCall() {
            SwingStoreFire f = _it;
            if (f == null || CallBlocked().Length > 0) return;
            SwingPlayerMotor motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null) return;
            f._callBack = motor.transform.position; f._callBackYaw = motor.FacingYaw;
            f._callStoreWas = SwingJewelryStore.Ready;
            if (!SwingJewelryStore.Ready && !SwingJewelryStore.Build()) { Debug.Log("[SWING] store fire · THE CALL, to watch: this city drew no jewelry store"); return; }
            if (SwingDriver.Active && SwingDriver.Instance != null) SwingDriver.Instance.Exit();
            // directly in front of the store, facing the door
            Vector3 u = Ahead(SwingJewelryStore.FrontYaw);
            // u is flipped to point the way from Entrance to Door, so the spot lies 3 m past the
            // door. The yaw from atan2(−u.x, −u.z) faces back along −u toward the door: for u =
            // (1, 0, 0) it gives −90°, facing −x.
            if (Vector3.Dot(u, Flat(SwingJewelryStore.Door - SwingJewelryStore.Entrance)) < 0f) u = -u;
            Vector3 spot = SwingJewelryStore.Door + u * 3f;
            if (!SwingFastTravel.ToSpot(motor, spot, out string why)) { Debug.Log("[SWING] store fire · THE CALL, to watch: not now — " + why); return; }
            float yaw = Mathf.Atan2(-u.x, -u.z) * Mathf.Rad2Deg;
            motor.FaceYaw(yaw);
            SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
            f.Go(true);
            // Every pad's catchAt is pulled down to at most 0.3. The watch then starts in Setting,
            // with its timer and seen flag reset.
            foreach (Pad p in f._pads) p.catchAt = Mathf.Min(p.catchAt, 0.3f);
            f._callWatch = CallWatch.Setting; f._callT = 0f; f._callSeen = false;
            Debug.Log("[SWING] store fire · THE CALL, to watch from the map");
        }

        /// <summary>Lets the fire settle, has #4 call out and struggle, plays THE CALL, then waits for that
        /// cut to finish before putting everything back.</summary>
        void CallWatchTick() {
            // Timed on unscaled time. In Setting it waits 2.2 s, then has #4 speak and struggle
            // and starts the cut; a failure at either step ends the watch with that reason.
            if (_callWatch == CallWatch.Off) return;
            _callT += Time.unscaledDeltaTime;
            if (_callWatch == CallWatch.Setting) {
                if (_callT < 2.2f) return;   // settle first
                Person f = Four;
                if (f == null || f.a == null) { EndCallWatch("no #4 in it"); return; }
                Hush(null);
                Say(f, "store_four_left", FourTalk, Me(), 1.6f);
                if (f.p != null) { f.p.struggles = true; f.p.Heave(); }
                if (!TheCall(f)) { EndCallWatch("the cut didn't play"); return; }
                _callWatch = CallWatch.Playing; _callT = 0f; return;
            }
            // In Playing, once the cut has been seen running, the watch ends when it stops. If the
            // cut never shows, the watch still ends after 1 s.
            if (SwingCutscene.Playing) { _callSeen = true; return; }  // the cut is still going
            if (_callSeen || _callT > 1f) EndCallWatch(null);
        }

        /// <summary>
        /// Strikes the fire and the store, then rebuilds the store only if it existed before
        /// WatchCall. He is moved back to the saved spot, and his facing and the camera are
        /// restored only if that move succeeds.
        /// </summary>
        void EndCallWatch(string why) {
            _callWatch = CallWatch.Off;
            Strike();
            SwingJewelryStore.Strike();
            if (_callStoreWas) SwingJewelryStore.Build();
            SwingPlayerMotor m = FindFirstObjectByType<SwingPlayerMotor>();
            if (m != null && SwingFastTravel.ToSpot(m, _callBack, out _)) {
                m.FaceYaw(_callBackYaw);
                SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
                if (rig != null) rig.SnapLook(_callBackYaw, 0f);
            }
            Debug.Log("[SWING] store fire · THE CALL watched" + (why != null ? " (" + why + ")" : "") + ": back where he was");
        }

        float _doorAt = -1f;
        float _upLostAt = float.MaxValue, _helpDue = -1f, _fourLostAt = float.MaxValue, _lookedFor = -9f;
        float _outAt = -1f;
        readonly List<Vector3> _marks = new List<Vector3>(16);
        readonly List<Vector3> _hotSpots = new List<Vector3>(4);
        float _offCableAt = -99f, _wayOffAt = -1f;

        /// <summary>
        /// WatchCall lowers each pad's catchAt in _pads to at most 0.3 before the call is played.
        /// </summary>
        readonly List<Pad> _pads = new List<Pad>(64), _pushed = new List<Pad>(24);
        float _catchSaidAt = -9f, _vanT = -1f;

        readonly List<Person> _people = new List<Person>(3);
        int _punchStage = -1;
        readonly SwingChoice _choice = new SwingChoice();
        readonly List<Lift> _lifts = new List<Lift>(6);
        float _liftT = -1f;
        readonly List<Pad> _doorPads = new List<Pad>(3);
        float _teaseT = -1f;
        float _armT = -1f;
        readonly SwingProceduralRig.PoleMemory _armPole = new SwingProceduralRig.PoleMemory();
        readonly Dictionary<string, AudioClip> _vo = new Dictionary<string, AudioClip>(8);
        float _subAt = -10f;
        float _sirenAt = -1f;
        readonly List<Kept> _kept = new List<Kept>(24);
        readonly List<Tween> _tweens = new List<Tween>(8);
        float _doorNoteAt = -99f;
        int _cpStage = -1;
        int _cpWant = -1;
        float _cpShownAt = -9f;
        float _cpResetAt = -9f;
        float _lockShakeT = -1f;
        float _lockToldAt = -9f;
        Quaternion _lockRot0 = Quaternion.identity;
        Quaternion _grilleRot0 = Quaternion.identity;
        float _yKickAt = -9f;
        float _yKickEndAt = -9f;
        Color _fireColour = new Color(1f, 0.55f, 0.22f);
        float _fireLookAt = -9f;
        float _ae0 = -1f;
        float _te0 = -1f;
        float _teSet = -1f;
    }
}
