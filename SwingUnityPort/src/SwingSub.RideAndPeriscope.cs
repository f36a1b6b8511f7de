/*
 * Runs the sub's ride and its periscope. RideUpdate either drives a live ride or waits on the ride
 * film. Skipping that film early sets _skipToSurfacing, and RideUpdate then plays the surfacing
 * film once no cutscene is playing. The films end through OnFilmEnd and FinishRide, which put the
 * player ashore and hand over the _rideDone callback. The static ScopeUpdate, ScopeLate and
 * ScopeGui hooks pass each frame to the one instance held in _it. StepScope reads input and moves
 * the mast, PlaceScope draws the mast and aims the main camera, MarkAhead picks a target, and
 * FireMark launches a missile that keeps following it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        /// <summary>
        /// Ignores a null clip. The voice source is built on the first call as a child of the sub,
        /// partly 3D with linear falloff between 3 and 30 m and no doppler. Priority 0 is Unity's
        /// most important level. Stop comes before Play, so a new line cuts off any line still
        /// playing.
        /// </summary>
        private void SayRideLine(AudioClip clip)
        {
            if (clip == null) return;
            if (_rideVoice == null)
            {
                GameObject go = new GameObject("The sub's pilot (voice)");
                go.transform.SetParent(transform, false);
                _rideVoice = go.AddComponent<AudioSource>();
                _rideVoice.spatialBlend = 0.6f;
                _rideVoice.minDistance = 3f;
                _rideVoice.maxDistance = 30f;
                _rideVoice.rolloffMode = AudioRolloffMode.Linear;
                _rideVoice.dopplerLevel = 0f;
                _rideVoice.priority = 0;
            }
            // Moved on every call so the voice comes from the pilot's head, or from the seat point
            // on the hull when there is no pilot.
            _rideVoice.transform.position = _pilot != null ? _pilot.Head
                : _root.TransformPoint(new Vector3(-SeatX, 0.5f, SeatZ));
            _rideVoice.Stop();
            _rideVoice.clip = clip;
            _rideVoice.Play();
        }

        // A camera point beside her run: every candidate is checked for no collider in a small
        // sphere around it, and a ray from it to a point ahead of her that only her own hull
        // may cross. With none clear, the first candidate is used anyway.
        private Vector3 PassingEye(Vector3 start, Vector3 f0, Vector3 r0)
        {
            // The point 11 m ahead on her run that each candidate camera must be able to see.
            Vector3 at = start + f0 * 11f;
            (float ahead, float across)[] tries =
            {
                (17f, -7f), (17f, 7f), (24f, -10f), (24f, 10f), (12f, 9f), (12f, -9f)
            };
            foreach ((float ahead, float across) in tries)
            {
                // With start at the origin, f0 = (0,0,1) and r0 = (1,0,0), the first try gives
                // (-7, 1.6, 17), which is 17 m ahead, 7 m to her left and 1.6 m up.
                Vector3 e = start + f0 * ahead + r0 * across + Vector3.up * 1.6f;
                // A candidate whose 0.8 m sphere touches any non-trigger collider would put the
                // camera inside geometry, so it is dropped.
                if (Physics.CheckSphere(e, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                bool clear = true;
                var hits = SwingRayHits.All(e, (at - e).normalized, Vector3.Distance(e, at),
                                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit h = hits[i];
                    // A wall between them is no look-through. The hull itself is not a wall.
                    if (h.collider.transform.IsChildOf(_root)) continue;
                    clear = false;
                    break;
                }
                if (clear) return e;
            }
            // This fallback is the same point as the first candidate.
            return start + f0 * 17f - r0 * 7f + Vector3.up * 1.6f;
        }

        /// <summary>
        /// Builds the shots with t0 = -3.7, so the film starts 3.7 s into the sequence. The first
        /// shot (at -3.7) is dropped, the second starts at 0 and the third at 3.6. The hatch cue
        /// lands at 7.6 - 3.7 = 3.9 s.
        /// </summary>
        private void PlaySurfacing()
        {
            JumpToSurfacing(17f, 3.2f);
            _surfacingFilm = true;
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            AddSurfacingShots(shots, -3.7f);
            // The -0.01 tolerance keeps the shot whose start works out to about zero, and the
            // clamp on the next line sets it to exactly zero.
            shots.RemoveAll(sh => sh.at < -0.01f);
            foreach (SwingCutscene.Shot sh in shots) { sh.at = Mathf.Max(0f, sh.at); }
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>();
            // The film cannot be skipped for its first second.
            cues.Add(new SwingCutscene.Cue { at = 1f, act = () => { if (_film != null) _film.noSkip = false; } });
            AddSurfacingCues(cues, -3.7f);
            cues.RemoveAll(c => c.at < 0f);
            _filmCam = true;
            // The last delegate returns a point on the hull computed when it is called, so it
            // follows the moving sub.
            _film = SwingCutscene.Play("THE SUB · SURFACING", shots, cues, null,
                () => _root.TransformPoint(new Vector3(0f, 0.5f, 2.2f)),
                OnFilmEnd, OnFilmSkip).Fades(0.3f, 0.35f);
            _film.noSkip = true;
        }

        /// <summary>
        /// Lays three shots end to end: 3.7 s from under the pier, 3.6 s from the pier top, then
        /// 3.1 s on the hatch. FindOldPier is called before any of the pier fields are read.
        /// </summary>
        private void AddSurfacingShots(List<SwingCutscene.Shot> shots, float t0)
        {
            FindOldPier();
            float sl = SeaLevel;
            // Starts 3.2 m under the sea, 5.5 m back along -_toPier and 3 m along the pier. It
            // looks toward a point 6 m down and 30 m along the pier.
            Vector3 low = new Vector3(_alongside.x, sl - 3.2f, _alongside.z) - _toPier * 5.5f + _pierAlong * 3f;
            Vector3 arc = new Vector3(_alongside.x, sl - 6f, _alongside.z) + _pierAlong * 30f;
            Vector3 mast = new Vector3(_alongside.x, sl + 0.8f, _alongside.z) + _pierAlong * 12f;
            Vector3 topside = _pierFeet + Vector3.up * 1.75f + _pierAlong * 5.5f - _toPier * 0.4f;
            Vector3 deck = _pierFeet + Vector3.up * 1.55f + _pierAlong * 3.5f;
            // eyeOn and lookOn are lambdas, so they read the sub's position when the film calls
            // them, not when the shot is built.
            shots.Add(new SwingCutscene.Shot { at = t0, len = 3.7f, fov = 60f, hand = 0.2f, eye = low,
                look = arc, lookOn = () => _pos + Vector3.up * 0.5f,
                note = "under the old pier: she comes in rising" });
            shots.Add(new SwingCutscene.Shot { at = t0 + 3.7f, len = 3.6f, fov = 55f, hand = 0.25f, eye = topside,
                look = mast, lookOn = () => _root.TransformPoint(new Vector3(0f, 1.2f, 0.6f)),
                note = "from the pier: she breaks the top" });
            shots.Add(new SwingCutscene.Shot { at = t0 + 7.3f, len = 3.1f, fov = 46f, hand = 0.2f, eye = deck,
                look = new Vector3(_alongside.x, sl + 2f, _alongside.z),
                eyeOn = () => _root.TransformPoint(HatchLocal) + _toPier * 2.8f - _pierAlong * 2.4f + Vector3.up * 2.6f,
                lookOn = () => _root.TransformPoint(HatchLocal + new Vector3(0f, 0.4f, 0f)),
                note = "her hatch, as she comes alongside" });
        }

        // The surfacing film ends on her hatch coming open.
        private void AddSurfacingCues(List<SwingCutscene.Cue> cues, float t0)
        {
            // Fires 0.3 s into the hatch shot, which starts at t0 + 7.3.
            cues.Add(new SwingCutscene.Cue { at = t0 + 7.6f, act = () =>
            {
                // FinishRide sets _hatchWant back to 0, which closes the hatch at the end of the
                // ride.
                _hatchWant = 1f;
                SwingSfx.Sea("sub_hatch", _root.TransformPoint(HatchLocal), 1f, 12f);
            }});
        }

        // Skipping the ride film early takes her straight to her surfacing.
        private void OnFilmSkip()
        {
            // Acts only during the first 8.3 s of the ride film, never for the surfacing film.
            // While the flag is set, OnFilmEnd returns without finishing the ride and RideUpdate
            // starts the surfacing film.
            if (!_surfacingFilm && _film != null && _film.Now < 8.3f && _ride == RideKind.Film)
            {
                _skipToSurfacing = true;
                Debug.Log("[SWING] sub · skipped: to her surfacing");
            }
        }

        /// <summary>
        /// The film references are cleared first, so later code sees no film playing.
        /// </summary>
        private void OnFilmEnd()
        {
            _filmCam = false;
            _film = null;
            if (_skipToSurfacing) { return; }
            if (!_arrived) { Arrive(); }
            FinishRide();
        }

        /// <summary>
        /// Resets the ride state and lands the player either at the pier's feet or, with no pier,
        /// at a point on the hull. The player and camera are then turned to _alongYaw. With the
        /// camera at 350° and _alongYaw at 10°, DeltaAngle gives +20, so the camera turns the short
        /// way. _rideDone is cleared before it is invoked, so it runs once and a handler that sets
        /// a new one keeps it. Any exception it throws is logged.
        /// </summary>
        private void FinishRide()
        {
            _ride = RideKind.None;
            _surfacingFilm = false;
            _hatchWant = 0f;
            // FindOldPier is only called when the player is aboard, because of the short-circuit.
            if (_in != In.None && FindOldPier()) { Out(_pierFeet, false, false); }
            else if (_in != In.None) { Out(_root.TransformPoint(new Vector3(0f, 1.26f, -1.2f)), false, false); }
            if (_motor != null) { _motor.FaceYaw(_alongYaw); }
            if (_camRig != null) { _camRig.AddYawDegrees(Mathf.DeltaAngle(_camRig.CameraYawDegrees, _alongYaw)); }
            Action done = _rideDone;
            _rideDone = null;
            try { done?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Order matters here. A pending skip is handled first. Next, a live ride starts itself
        /// when the pilot drives with the player as passenger, planning a route if fewer than two
        /// waypoints exist. Last come the hold-to-skip logic and the arrival check.
        /// </summary>
        private void RideUpdate(float dt)
        {
            if (_skipToSurfacing && !SwingCutscene.Playing)
            {
                _skipToSurfacing = false;
                PlaySurfacing();
                return;
            }
            if (_drive == Drive.Pilot && _ride == RideKind.None && _in == In.Passenger)
            {
                _ride = RideKind.Live;
                if (_route.Count < 2) { PlanRoute(); }
            }
            if (_ride != RideKind.Live)
            {
                _skipHold = 0f;
                return;
            }
            // While leaving or during the pen film, the hold is reset and disarmed, so the button
            // has to be let go before it counts again.
            if (_leaveT >= 0f || _penFilm != null)
            {
                _skipHold = 0f;
                _skipArmed = false;
                return;
            }
            bool held = false;
            Keyboard k = Keyboard.current;
            Gamepad g = Gamepad.current;
            if (k != null && (k.tKey.isPressed || k.yKey.isPressed || k.enterKey.isPressed)) { held = true; }
            if (g != null && g.buttonNorth.isPressed) { held = true; }
            // A press only counts once the button has been let go since the skip was last used.
            if (!held) { _skipArmed = true; }
            if (!_skipArmed) { held = false; }
            // Uses unscaled time, so the hold is unaffected by time scale. It fills at 1 per
            // second and drains at 2 per second. A full second of holding triggers the skip, and a
            // 0.6 s hold that is let go drains in 0.3 s.
            _skipHold = held ? _skipHold + Time.unscaledDeltaTime
                             : Mathf.Max(0f, _skipHold - Time.unscaledDeltaTime * 2f);
            // She counts as far out while not arrived and either more than one waypoint remains or
            // she is over 60 m from the alongside point. On the last waypoint 40 m out, no skip is
            // offered.
            bool farOut = !_arrived && (_wp < _route.Count - 1 || Vector3.Distance(_pos, _alongside) > 60f);
            if (_skipHold >= 1f && farOut)
            {
                _skipHold = 0f;
                _skipArmed = false;
                // The jump is handed to Dip as a callback instead of being run here.
                Dip(() => JumpToSurfacing(26f, 4f));
            }
            // Waits 1.6 s after arriving and until the screen is fully clear. _ride is set to None
            // at once, so this cannot fire again next frame. The pier feet are copied now for the
            // callback to use.
            if (_arrived && Time.time - _arrivedAt > 1.6f && _black <= 0f && _blackWant <= 0f)
            {
                _ride = RideKind.None;
                Vector3 feet = _pierFeet;
                Dip(() =>
                {
                    Out(feet, false, false);
                    if (_motor != null) { _motor.FaceYaw(_alongYaw); }
                });
            }
        }

        private void Prompts()
        {
        }

        /// <summary>
        /// Static, so subscribers outlive any one sub. ScopeFresh clears them.
        /// </summary>
        public static event Action<Vector3> MissileLanded;
        public static event Action MissileAway;

        /// <summary>
        /// True only while the single instance exists and its mast is more than 95% raised.
        /// </summary>
        public static bool ScopeRaised => _it != null && _it._mastK > 0.95f;
        public static float Speed => _it != null ? Mathf.Abs(_it._u) : 0f;             // metres / second
        public static Vector3 Velocity => _it != null ? _it._vel : Vector3.zero;

        /// <summary>
        /// Runs at subsystem registration, before any scene loads. This clears the static sight
        /// list and event subscribers left over from a previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ScopeFresh()
        {
            _sights.Clear();
            MissileLanded = null;
            MissileAway = null;
        }

        /// <summary>
        /// A null transform is ignored. Unsight runs first, so registering a transform again
        /// replaces its entry instead of adding a second one.
        /// </summary>
        public static void Sight(Transform t, string name, float length, Transform middle = null)
        {
            if (t == null) { return; }
            Unsight(t);
            _sights.Add(new SightMark { t = t, name = name, length = length, middle = middle });
        }

        public static void Unsight(Transform t)
        {
            // Walks backward so RemoveAt does not skip entries. Destroyed transforms, which
            // compare equal to null, are pruned at the same time.
            for (int i = _sights.Count - 1; i >= 0; i--)
            {
                if (_sights[i].t == null || _sights[i].t == t) { _sights.RemoveAt(i); }
            }
            // A live mark of kind 1 on this transform is dropped too, so the scope cannot keep
            // aiming at a sight that was withdrawn.
            if (_it != null && _it._marked != null && _it._marked.kind == 1
                && _it._marked.t == t) { _it._marked = null; }
        }

        /// <summary>
        /// Each hook does nothing until the instance and its root exist.
        /// </summary>
        internal static void ScopeUpdate() { if (_it != null && _it._root != null) { _it.StepScope(Time.deltaTime); } }
        internal static void ScopeLate() { if (_it != null && _it._root != null) { _it.PlaceScope(); } }
        internal static void ScopeGui() { if (_it != null && _it._root != null) { _it.DrawScope(); } }

        /// <summary>
        /// The scope works only while the player drives from the helm, no film plays, the screen is
        /// not dipped and the player is not leaving.
        /// </summary>
        private bool ScopeHis => _in == In.Helm && _drive == Drive.Player && !SwingCutscene.Playing
                              && _black < 0.01f && _leaveT < 0f;

        /// <summary>
        /// Each raw pressed state is compared with its Prev field for the last frame, so a verb
        /// fires on the press, not every frame. The Prev fields are updated even when the scope is
        /// not live. A button already held when the player sits down therefore fires nothing, and
        /// the 0.6 s delay after sitting adds further margin.
        /// </summary>
        private void StepScope(float dt)
        {
            // One latched bool per verb, so a held button fires its verb once per press.
            bool up = false; bool rt = false; bool lt = false;
            bool mark = false; bool fire = false; float wheel = 0f;
            Keyboard k = Keyboard.current;
            if (k != null)
            {
                up = k.rKey.isPressed;
                rt = k.zKey.isPressed;
                lt = k.xKey.isPressed;
                mark = k.gKey.isPressed;
                fire = k.enterKey.isPressed || k.numpadEnterKey.isPressed;
            }
            Mouse m = Mouse.current;
            if (m != null)
            {
                mark |= m.rightButton.isPressed;
                fire |= m.leftButton.isPressed;
                wheel = m.scroll.ReadValue().y;
            }
            Gamepad g = Gamepad.current;
            if (g != null)
            {
                up |= g.dpad.up.isPressed;
                rt |= g.dpad.right.isPressed;
                lt |= g.dpad.left.isPressed;
                mark |= g.buttonSouth.isPressed;
                fire |= g.buttonEast.isPressed;
            }
            bool live = ScopeHis;
            if (live && !MenuUp && Time.time - _seatedAt > 0.6f)
            {
                if (up && !_scopePrev)
                {
                    if (_scopeWant) { ScopeDown(); } else { ScopeUp(); }
                }
                if (_scopeView)
                {
                    // Wheel ticks are rate-limited to one zoom step per 0.14 s of unscaled time.
                    bool ticked = Mathf.Abs(wheel) > 0.01f && Time.unscaledTime >= _wheelAt;
                    if (ticked) { _wheelAt = Time.unscaledTime + 0.14f; }
                    // Zoom in takes precedence over zoom out in the same frame.
                    if ((rt && !_inPrev) || (ticked && wheel > 0f)) { Zoom(1); }
                    else if ((lt && !_wayOutPrev) || (ticked && wheel < 0f)) { Zoom(-1); }
                    if (mark && !_markPrev) { MarkAhead(); }
                }
                else if (mark && !_markPrev)
                {
                    HelmSay(SwingPrompt.Say("MARK THROUGH THE PERISCOPE  ·  D-PAD UP||MARK THROUGH THE PERISCOPE  ·  R"));
                }
                if (fire && !_firePrev) { FireMark(); }
            }
            _scopePrev = up;
            _inPrev = rt;
            _wayOutPrev = lt;
            _markPrev = mark;
            _firePrev = fire;
            // Outside a film, losing control also drops the raise request. During a film, the
            // request is kept.
            if (!live && !SwingCutscene.Playing) { _scopeWant = false; }
            // Leaving the helm drops the mark.
            if (_in != In.Helm) { _marked = null; }
            // Diving lowers the mast. Raised at depth, she is ordered up to the periscope's
            // working depth.
            if (_scopeWant && _vertSet < -0.05f) { ScopeDown(); }
            else if (_scopeWant && !_scopeView && _depth > 8f && _ballast >= 0.97f
                     && _vertSet <= 0f && live) { _depthOrder = ScopeDepth; }
            // The mast only rises at 8 m or shallower. Deeper, it retracts, moving at
            // 1/MastSeconds per second, so a full travel takes MastSeconds.
            bool high = _depth <= 8f;
            _mastK = Mathf.MoveTowards(_mastK, _scopeWant && high ? 1f : 0f, dt / MastSeconds);
            bool view = live && _scopeWant && _mastK > 0.95f;
            // On entering the view, the scope starts level along her heading. On leaving it, the
            // chase camera state is reset.
            if (view && !_scopeView)
            {
                _scopeYaw = _yaw;
                _scopePitch = 0f;
            }
            else if (!view && _scopeView)
            {
                _camHas = false;
                _orbit = 0f;
                _orbitPitch = 0f;
            }
            _scopeView = view;
            _reload = Mathf.Max(0f, _reload - dt);
            TrackMark();
        }


        // Raise the periscope; refused in the pen. Deep down, she is ordered up to periscope depth.
        private void ScopeUp()
        {
            // Refused in or at the pen with a message and the back sound. A successful raise
            // always resets zoom to the widest step. Depth is ordered only when she is deeper than
            // ScopeDepth with ballast at 0.97 or more, and the spoken line only past 8 m.
            if (UpInThePen() || AtPenBerth())
            {
                HelmSay("NOT IN THE PEN");
                SwingSfx.Ui("ui_back");
                return;
            }
            _scopeWant = true;
            _zoom = 0;
            if (_depth > ScopeDepth && _ballast >= 0.97f)
            {
                _depthOrder = ScopeDepth;
                if (_depth > 8f) { HelmSay("COMING UP TO PERISCOPE DEPTH"); }
            }
            SwingSfx.Sea("relay_clunk", _root.TransformPoint(HatchLocal), 0.6f, 8f);
        }

        private void ScopeDown()
        {
            _scopeWant = false;
            SwingSfx.Sea("relay_clunk", _root.TransformPoint(HatchLocal), 0.5f, 8f);
        }

        private void Zoom(int by)
        {
            // Clamped to the indices of ScopeFov. A step past either end changes nothing and makes
            // no sound.
            int to = Mathf.Clamp(_zoom + by, 0, ScopeFov.Length - 1);
            if (to == _zoom) { return; }
            _zoom = to;
            SwingSfx.Sea("relay_clunk", _root.position, 0.25f, 6f);
        }

        /// <summary>
        /// Shows for 2.5 s of unscaled time, and a newer line replaces the one showing.
        /// </summary>
        private void HelmSay(string text)
        {
            _say = text;
            _sayUntil = Time.unscaledTime + 2.5f;
        }

        private Vector3 ScopeEye()
        {
            Vector3 basis = _root.TransformPoint(new Vector3(0f, SailTop, 1.65f));
            // the telescope riding over swell, never below the masthead's own line
            float water = SeaLevel + Mathf.Max(0f, WaveAt(basis.x, basis.z)) + 1.35f;
            return new Vector3(basis.x, Mathf.Max(water, basis.y + MastSeconds), basis.z);
        }

        /// <summary>
        /// Scores every candidate by how far it lies off the view line, beyond its own angular
        /// half-size, and marks the lowest score within slack. At fov 60, slack is 0.2 + 2.7 =
        /// 2.9°. A 100 m target 1000 m away has a half-size of atan(42/1000), about 2.4°. With its
        /// centre 4° off, it scores 1.6 and can be marked. Only targets between 12 m and SightRange
        /// count.
        /// </summary>
        private void MarkAhead()
        {
            Vector3 eye = ScopeEye();
            Vector3 look = Quaternion.Euler(_scopePitch, _scopeYaw, 0f) * Vector3.forward;
            Marked best = null;
            float bestOff = float.MaxValue;
            float slack = 0.2f + ScopeFov[_zoom] * 0.045f;
            void Try(int kind, Transform t, Vector3 p, string name, float length)
            {
                Vector3 to = p - eye;
                float d = to.magnitude;
                if (d < 12f || d > SightRange) { return; }
                float off = Mathf.Max(0f, Vector3.Angle(look, to) - Mathf.Atan2(length * 0.42f, d) * Mathf.Rad2Deg);
                if (off > slack || off >= bestOff) { return; }
                // The occlusion ray stops 0.6 of the target's length plus 12 m short of it, so the
                // target's own colliders do not count as cover. Under 8 m of ray, the check is
                // skipped.
                float clear = d - length * 0.6f - 12f;
                if (clear > 8f && SightBlocked(eye, to / d, clear)) { return; }
                bestOff = off;
                best = new Marked { kind = kind, t = t, pos = p, name = name, length = length };
            }
            foreach (SightMark s in _sights)
            {
                if (s.t == null || !s.t.gameObject.activeInHierarchy) { continue; }
                // Aims 5 m above the given middle transform when there is one, else at the sight's
                // own position.
                Vector3 p = s.middle != null ? s.middle.position + Vector3.up * 5f : s.t.position;
                Try(1, s.t, p, s.name, s.length);
            }
            SwingBoats.MapBoats(_boatsNear);
            foreach (SwingBoats.MapBoat b in _boatsNear)
            {
                // Kind 2 marks have no transform. Other boats are marked by position, and those
                // over 70 m long are named SHIP.
                if (!b.mine) { Try(2, null, b.at + Vector3.up * 2.5f, b.length > 70f ? "SHIP" : "BOAT", b.length); }
            }
            // Aircraft well above the water, other than the one being flown, can be marked too.
            foreach (SwingAircraft cr in SwingAircraft.All)
            {
                if (cr == null || cr == SwingAircraft.Flown || !cr.gameObject.activeInHierarchy) { continue; }
                if (cr.transform.position.y <= SeaLevel + 30f) { continue; }
                Try(1, cr.transform, cr.transform.position, cr.label, 16f);
            }
            // Assigned even when nothing qualified, so a missed mark clears the old one.
            _marked = best;
            SwingSfx.Ui(best != null ? "lamp_click" : "ui_back");
            if (best != null) { SwingSfx.Sea("sub_ping", _root.position, 0.4f, 20f); }
        }

        private bool SightBlocked(Vector3 eye, Vector3 dir, float len)
        {
            // Uses the shared _hits buffer, so no array is allocated per check.
            int n = Physics.RaycastNonAlloc(eye, dir, _hits, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _hits[i].collider;
                if (c == null) { continue; }
                // her own hull and the player never block the sight
                if (c.transform.IsChildOf(_root)) { continue; }
                if (_motor != null && c.transform.IsChildOf(_motor.transform)) { continue; }
                return true;
            }
            return false;
        }

        private void TrackMark()
        {
            Marked k = _marked;
            if (k == null) { return; }
            Follow(k);
            if (k.gone) { _marked = null; }
        }

        /// <summary>
        /// Kind 1 follows its transform and ends when it is destroyed or inactive. Kind 2 is
        /// re-found at most every 0.15 s as the nearest other boat within 40 m (1600 is 40 squared)
        /// of its last position. With none in range, it is gone. The last known position is still
        /// returned after that, so a missile holding this mark flies to where it was lost.
        /// </summary>
        private Vector3 Follow(Marked k)
        {
            if (k.gone) { return k.pos; }
            if (k.kind == 1)
            {
                if (k.t == null || !k.t.gameObject.activeInHierarchy) { k.gone = true; }
                else { k.Now(); }
                return k.pos;
            }
            if (Time.time < k.lookAt) { return k.pos; }
            k.lookAt = Time.time + 0.15f;
            SwingBoats.MapBoats(_boatsNear);
            float best = 1600f;
            bool found = false;
            Vector3 nearest = k.pos;
            foreach (SwingBoats.MapBoat b in _boatsNear)
            {
                if (b.mine) { continue; }
                Vector3 p = b.at + Vector3.up * 2.5f;
                float d = (p - k.pos).sqrMagnitude;
                if (d < best) { best = d; nearest = p; found = true; }
            }
            if (found) { k.pos = nearest; }
            else { k.gone = true; }
            return k.pos;
        }

        /// <summary>
        /// Checks run in a fixed order: a mark, then reload, then horizontal range (height is
        /// ignored), then the arming minimum, then pen and overhead water. Each refusal is spoken.
        /// </summary>
        private void FireMark()
        {
            Marked k = _marked;
            if (k == null)
            {
                HelmSay(_scopeView
                    ? SwingPrompt.Say("NOTHING MARKED  ·  {A}||NOTHING MARKED  ·  RIGHT CLICK")
                    : SwingPrompt.Say("NOTHING MARKED  ·  D-PAD UP, THE PERISCOPE||NOTHING MARKED  ·  R, THE PERISCOPE"));
                SwingSfx.Ui("ui_back");
                return;
            }
            if (_reload > 0f) { HelmSay("LOADING"); return; }
            Vector3 from = _root.TransformPoint(new Vector3(0f, 1.4f, -1.4f));
            Vector3 d3 = k.Now() - from;
            float d = new Vector2(d3.x, d3.z).magnitude;
            if (d > FireRange) { HelmSay("TOO FAR  ·  CLOSE TO " + FireRange.ToString("0") + " M"); SwingSfx.Ui("ui_back"); return; }
            if (d < FireNear) { HelmSay("TOO CLOSE TO ARM"); SwingSfx.Ui("ui_back"); return; }
            // The height from the launch point up to 1 m above the sea. At from.y = -4 with sea
            // level 0, a 5 m upward ray must hit nothing but her hull or the player. Above that
            // line, no ray is cast.
            float clear = SeaLevel + 1f - from.y;
            if (UpInThePen() || AtPenBerth()
                || (clear > 0f && SightBlocked(from, Vector3.up, clear)))
            { HelmSay("NO CLEAR WATER OVER HER"); SwingSfx.Ui("ui_back"); return; }
            _reload = 6f;
            _ventBurst = 1.6f;
            // The missile's lambda holds k itself, so it keeps tracking after _marked is cleared.
            SwingSubMissile.Launch(from, () => Follow(k), _root, true, TellLanded);
            SwingRumble.Pulse(0.6f, 0.4f, 0.25f, 0f, 0f);
            if (MissileAway != null) { try { MissileAway(); } catch (Exception e) { Debug.LogException(e); } }
            Debug.Log(string.Format("[SWING] sub · missile away at {0:0.0} m for {1}, {2:0} m off", _depth, k.name, d));
        }

        /// <summary>
        /// Exceptions from subscribers are logged instead of reaching the missile code.
        /// </summary>
        private static void TellLanded(Vector3 at)
        {
            if (MissileLanded == null) { return; }
            try { MissileLanded(at); } catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Hides the mast while it is down or while the camera is inside the scope. The mast
        /// objects are made the first time they are shown, and active state is only changed when it
        /// differs.
        /// </summary>
        private void PlaceScope()
        {
            bool showMast = _mastK > 0.01f && !_scopeView && _root.gameObject.activeInHierarchy;
            if (showMast && _mast == null)
            {
                Material mm = Std("Periscope", new Color(0.16f, 0.17f, 0.18f), 0.6f, 0.7f);
                _mast = SwingPrimitives.Create(transform, "Periscope mast", PrimitiveType.Cylinder, mm);
                _mastHead = SwingPrimitives.Create(transform, "Periscope head", PrimitiveType.Cube, mm);
            }
            if (_mast != null)
            {
                if (_mast.gameObject.activeSelf != showMast)
                {
                    _mast.gameObject.SetActive(showMast);
                    _mastHead.gameObject.SetActive(showMast);
                }
                if (showMast)
                {
                    Vector3 baseTop = _root.TransformPoint(new Vector3(0f, 2.45f, 1.65f));
                    Vector3 eye = ScopeEye();
                    // The tube top eases from the base to the eye. At _mastK 0.5, SmoothStep gives
                    // 0.5, so it sits halfway.
                    Vector3 tube = Vector3.Lerp(baseTop, eye, Mathf.SmoothStep(0f, 1f, _mastK));
                    Vector3 span = tube - baseTop;
                    float h = Mathf.Max(0.02f, span.magnitude);
                    _mast.SetPositionAndRotation((baseTop + tube) * 0.5f,
                        Quaternion.FromToRotation(Vector3.up, span.sqrMagnitude > 1e-6f ? span : Vector3.up));
                    // Unity's cylinder primitive is 2 units tall, so a Y scale of half the span
                    // makes it exactly span long.
                    _mast.localScale = new Vector3(0.11f, h * 0.5f, 0.11f);
                    _mastHead.SetPositionAndRotation(tube, Quaternion.Euler(0f, _yaw, 0f));
                    _mastHead.localScale = new Vector3(0.17f, 0.24f, 0.26f);
                }
            }
            // No periscope view while a film plays.
            if (!_scopeView || SwingCutscene.Playing) { return; }
            Camera cam = Camera.main;
            if (cam == null) { return; }
            float fov = ScopeFov[_zoom];
            if (_input != null && !MenuUp)
            {
                // Turning is scaled by fov/60, so at fov 15 the sight turns at a quarter speed.
                Vector2 look = _input.Look * (fov / 60f);
                bool inv = _camRig != null && _camRig.invertY;
                _scopeYaw = Mathf.Repeat(_scopeYaw + look.x, 360f);
                // In Unity a negative X rotation tilts up, so the sight reaches 50° above the
                // horizon and 12° below it. invertY flips the sign of vertical input.
                _scopePitch = Mathf.Clamp(_scopePitch - (inv ? look.y : -look.y), -50f, 12f);
            }
            // The chase orbit stays reset while the sight is up.
            _orbit = 0f;
            _orbitPitch = 0f;
            cam.transform.SetPositionAndRotation(ScopeEye(), Quaternion.Euler(_scopePitch, _scopeYaw, 0f));
            cam.fieldOfView = fov;
            cam.nearClipPlane = 0.3f;
        }
    }
}
