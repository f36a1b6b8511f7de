using UnityEngine;
using System;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    /// <summary>
    /// Two-hand web swing controller.
    ///
    /// Controls:
    ///   Hold left web  → left line
    ///   Hold right web → right line
    ///   Release        → detach + release boost when airborne
    ///   Hold jump      → climb the line (reel in), topping out at the anchor
    ///   Jump           → yank (impulse along current velocity)
    /// </summary>
    [RequireComponent(typeof(SwingPlayerMotor), typeof(SwingInput), typeof(Rigidbody))]
    [DefaultExecutionOrder(20)]
    public sealed class SwingWebSystem : MonoBehaviour
    {
        [Header("References")]
        public SwingPlayerMotor motor;
        public SwingInput input;
        public SwingProceduralRig rig;
        public SwingAirTricks tricks;
        public Camera aimCamera;

        [Header("Source-tuned web physics (metres)")]
        public float grappleRange = 91.71597f;
        public float webShotSpeed = 82.84023f;
        public float webTravelTimeCap = 0.48f;
        public float ropeStiffness = 1f;
        public float reelSpeed = 14.053254f;
        public float jumpReelSpeed = 11.834319f;
        public float minRopeLength = 1.7751479f;
        public float releaseBoost = 1.13f;
        public float pullPunch = 11.538461f;
        public float pullUpBias = 0.38f;
        public float pullSideBias = 0.3f;
        public float swingPumpAcceleration = 11.538461f;
        public float jumpYank = 3.2544377f;
        public float swingMax = 59.171597f;
        public float aimTargetRange = 281.0651f;
        public float aimViewportY = 0.55f;
        public LayerMask grappleMask = ~(1 << 2); // everything but Ignore Raycast

        [Header("Visual")]
        public float lineWidth = 0.06508876f;
        public HandState leftHand = new HandState { left = true };
        public HandState rightHand = new HandState { left = false };

        // The line's width while it holds a body: a base factor plus a pulse
        // driven by the opponent AI's web-pull phase.
        private const float TetherBase  = 1.22f;
        private const float TetherPulse = 0.22f;

        // Four thwip shapes; each fire advances the cycle by one plus a random skip.
        int   _thwipCycle;
        float _fireAnimL, _fireAnimR;  // > 0 while that hand's fire anim is running
        int   _styleL = 0, _styleR = 0; // which of the four each hand ran
        SwingOpponentDirector _director;
        SwingLockOn       _lock;
        SwingRival        _rival;
        SwingWebThrow     _throw;

        public const float GrabHold = 0.2f;   // shorter release = bump, longer = hurl

        Rigidbody _rb;

        private static readonly float[] ThwipDur = { 0.28f, 0.24f, 0.32f, 0.28f };
        private static readonly Vector3[] ThwipWindT =
        {
            new Vector3(1.15f, 0.4f, -0.7f),
            new Vector3(1.35f, -1.7f, -0.8f),
            new Vector3(1.95f, -0.4f, -1.3f),
            new Vector3(0.95f, 0.9f, -0.5f),
        };
        private static readonly Vector3[] ThwipSnapT =
        {
            new Vector3(0.35f, 2.35f, 3.6f),
            new Vector3(0.55f, 0.55f, 4.1f),
            new Vector3(-1.65f, 1.7f, 3.2f),
            new Vector3(0.1f, 3.15f, 3.1f),
        };

        public float WebFireAnim(bool left) => left ? _fireAnimL : _fireAnimR;

        /// <summary>Which of the four shapes this hand runs.</summary>
        public int ThwipStyle(bool left) => left ? _styleL : _styleR;

        /// How long this shape's shot runs.
        public static float ThwipDuration(int style) =>
            ThwipDur[Mathf.Clamp(style, 0, 3)];

        /// The wind-up offset of this shape, mirrored by side.
        public static Vector3 ThwipWind(int style, float side)
        {
            Vector3 t = ThwipWindT[Mathf.Clamp(style, 0, 3)];
            return new Vector3(side * t.x, t.y, t.z);
        }

        /// The snap offset of this shape at the end of the shot, same idea.
        public static Vector3 ThwipSnap(int style, float side)
        {
            Vector3 t = ThwipSnapT[Mathf.Clamp(style, 0, 3)];
            return new Vector3(side * t.x, t.y, t.z);
        }

        /// Fire one web thwip: rumble, play the sound, pick the next shape,
        /// return the fire anim's length.
        public float PlayThwip(bool left)
        {
            SwingRumble.WebShot(left);
            SwingSfx.WebShot(transform.position + Vector3.up * 1.4f);
            // Advance by one or two shapes so the same thwip rarely plays twice in a row; e.g.
            // from shape 3 a roll of 1 gives (3 + 1 + 1) % 4 = 1.
            _thwipCycle = (_thwipCycle + 1 + UnityEngine.Random.Range(0, 2))
                          % ThwipDur.Length;
            // The chosen shape's duration becomes both the hand's fire-anim timer and the return
            // value, so callers that scale it stay in step with the animation.
            float durs = ThwipDur[_thwipCycle];
            if (left) { _styleL = _thwipCycle; _fireAnimL = durs; }
            else      { _styleR = _thwipCycle; _fireAnimR = durs; }
            return durs;
        }

        /// <summary>
        /// Counts both fire-anim timers down and holds them at zero, never negative, so "&gt; 0"
        /// keeps meaning the anim is running.
        /// </summary>
        private void TickThwip(float dt)
        {
            if (_fireAnimL > 0f) _fireAnimL = Mathf.Max(0f, _fireAnimL - dt);
            if (_fireAnimR > 0f) _fireAnimR = Mathf.Max(0f, _fireAnimR - dt);
        }

        public bool HasAttachedWeb   => leftHand.attached || rightHand.attached;
        /// Attached OR still flying.
        public bool HasAnyWeb        => HasAttachedWeb || leftHand.flying || rightHand.flying;

        private void Reset()
        {
            motor = GetComponent<SwingPlayerMotor>();
            input = GetComponent<SwingInput>();
            rig = GetComponentInChildren<SwingProceduralRig>();
            tricks = GetComponent<SwingAirTricks>();
            grappleMask = ~(1 << 2); // exclude Ignore Raycast
        }

        /// <summary>The render material both lines share.</summary>
        public Material LineMaterial => _lineMaterial;

        /// <summary>A web line (unlit, white near, cooler far), hidden until used.</summary>
        public static LineRenderer MakeLine(Transform parent, string name, Material mat, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.positionCount         = 2;
            line.useWorldSpace         = true;
            line.widthMultiplier       = width;
            line.numCapVertices        = 4;
            line.numCornerVertices     = 3;
            line.material              = mat;
            line.startColor            = Color.white;
            line.endColor              = LineFar;
            line.enabled               = false;
            return line;
        }

        /// White near the shooter, a half-step cooler far off.
        public static readonly Color LineFar = new Color(0.82f, 0.9f, 1f, 1f);

        Material _lineMaterial;

        void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!input) input = GetComponent<SwingInput>();
            if (!rig)   rig   = GetComponentInChildren<SwingProceduralRig>();
            if (!tricks) tricks = GetComponent<SwingAirTricks>();
            if (!aimCamera) aimCamera = Camera.main;

            // Try the render-pipeline unlit shader first, then fall back, so the line material
            // still builds under other pipelines.
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (!sh) sh = Shader.Find("Sprites/Default");
            if (!sh) sh = Shader.Find("Standard");
            _lineMaterial = new Material(sh);
            EnsureLine(leftHand,  "Web_L");
            EnsureLine(rightHand, "Web_R");
        }

        /// <summary>
        /// Builds each hand's line and tip only when they are missing, so lines set up in the
        /// inspector are kept as they are.
        /// </summary>
        void EnsureLine(HandState hand, string name)
        {
            if (!hand.line)
                hand.line = MakeLine(transform, name, _lineMaterial, lineWidth);
            if (hand.tip == null)
                hand.tip = SwingWebTip.Make(hand.line.transform, _lineMaterial, LineFar);
        }

        /// <summary>
        /// Tips are hidden here because Update, which would otherwise hide them, stops running
        /// while the component is disabled.
        /// </summary>
        void OnDisable()
        {
            SwingWebTip.Hide(leftHand.tip);
            SwingWebTip.Hide(rightHand.tip);
        }

        void Update()
        {
            if (!aimCamera) aimCamera = Camera.main;

            HandleHeldInput(leftHand,  input && input.LeftWebHeld);
            // The dish line holds the right hand exactly as a held right web does.
            HandleHeldInput(rightHand, OnDishLine || (input && input.RightWebHeld));

            if (input)
            {
                // Detach also works from the d-pad's up press, but only while grounded or
                // climbing.
                if (input.DetachPressed || (motor && (motor.Grounded || motor.Climbing)
                                            && input.DpadUpPressed))
                {
                    Release(leftHand);
                    Release(rightHand);
                    // Fire-locking both hands stops a still-held web button from firing again on
                    // the next frame; each lock clears only once its button is let go.
                    leftHand.fireLock = rightHand.fireLock = true;
                }
            }

            // Runs before the fire locks are cleared, so the hold time measured here comes from
            // the same held state as the release.
            ResolveGrabRelease(leftHand,  input && input.LeftWebHeld,  Time.deltaTime);
            ResolveGrabRelease(rightHand, input && input.RightWebHeld, Time.deltaTime);
            // A lock lasts only while the button stays down; letting go re-arms that hand.
            if (input && !input.LeftWebHeld)  leftHand.fireLock = false;
            if (input && !input.RightWebHeld) rightHand.fireLock = false;

            // The thrown bodies are followed every frame, whatever the hand state.
            TickThrown();
            TickThwip(Time.deltaTime);
            TickVehicleAnchor(leftHand);
            TickVehicleAnchor(rightHand);
            TickBodyAnchor(leftHand);
            TickBodyAnchor(rightHand);
            TickGrabShot(leftHand,  Time.deltaTime);
            TickGrabShot(rightHand, Time.deltaTime);

            UpdateLineVisual(leftHand);
            UpdateLineVisual(rightHand);
            SwingSfx.Climb(Climb01);
            TeachClimb();
        }

        // A released grab: a short hold bumps the target away from the player,
        // a long hold hurls it along the aim. A grabbed car is shoved or hurled.
        void ResolveGrabRelease(HandState hand, bool held, float dt)
        {
            // While the button is held the hold time keeps adding up; all of the work below waits
            // for the release.
            if (held) { hand.grabT += dt; return; }
            // A release with no time counted, such as a hand that was never held, does nothing.
            if (hand.grabT <= 0f) return;
            // Read and zero the hold time together so one release is resolved only once.
            float held_ = hand.grabT; hand.grabT = 0f;

            var target   = hand.left ? SwingCombatWeb.TargetL : SwingCombatWeb.TargetR;
            var rivalTgt = hand.left ? SwingCombatWeb.RivalL  : SwingCombatWeb.RivalR;

            // A civilian or actor grab is dropped, not thrown.
            var grab = hand.left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
            if (grab != null &&
                (grab.civ != null || grab.actor != null))
            {
                // This only clears the grab; the target and rival read above are still handled
                // below.
                SwingCombatWeb.ClearHand(hand.left);
            }

            SwingVehicleGrab.Ref carAtt = hand.carAttach;
            if (carAtt != null && carAtt.Valid)
            {
                // The car point is read from the car's current pose so the shove or hurl starts
                // from where the car is now.
                Vector3 car = SwingVehicleGrab.ToWorld(carAtt, hand.carOff);
                if (held_ < SwingWebSystem.GrabHold)
                    SwingVehicleGrab.Shove(carAtt, car, transform.position);
                else
                {
                    Vector3 aimH = aimCamera ? aimCamera.transform.forward : transform.forward;
                    // Flatten the aim to the ground plane; a camera looking straight up or down
                    // falls back to a length of 1 so nothing divides by zero.
                    float hl = Mathf.Sqrt(aimH.x * aimH.x + aimH.z * aimH.z);
                    if (hl < 1e-4f) hl = 1f;
                    if (SwingVehicleGrab.Hurl(carAtt, car,
                            new Vector3(aimH.x / hl, 0f, aimH.z / hl),
                            out float hv, out Vector3 hDir))
                        _rb.linearVelocity -= hDir * (hv * 0.08f / 6.76f);
                }
                hand.carAttach = null;
                // A car grab with no body also held ends here.
                if (target == null && rivalTgt == null) return;
            }

            if (target == null && rivalTgt == null) return;
            // A body already in the air from a throw is not thrown again.
            if (_throw == null) _throw = GetComponent<SwingWebThrow>();
            // A body already owned by an active web throw is only let go, never thrown a second
            // time.
            if (_throw != null && _throw.Active && (_throw.Owns(target) || _throw.Owns(rivalTgt)))
            {
                SwingCombatWeb.ClearHand(hand.left);
                return;
            }

            // The player's position is scaled by 6.76 into the space the opponents' chest
            // positions are kept in; grab points are divided by the same factor elsewhere.
            Vector3 ep = transform.position * 6.76f;
            // The opponent's chest node comes first; a rival grab uses the rival's chest.
            Vector3 grabPos = target != null ? target.N[1].pos : rivalTgt.ChestPos;

            if (held_ < SwingWebSystem.GrabHold)
            {
                float hdx = grabPos.x - ep.x, hdz = grabPos.z - ep.z;
                float hd = Mathf.Sqrt(hdx * hdx + hdz * hdz);
                // With the body right on top of the player the bump falls back to +Z instead of
                // dividing by zero.
                if (hd < 1e-4f) { hdx = 0f; hdz = 1f; hd = 1f; }
                Bump(target, rivalTgt, hdx / hd, hdz / hd);
                return;
            }

            Vector3 aim = aimCamera ? aimCamera.transform.forward : transform.forward;
            float hl2 = Mathf.Sqrt(aim.x * aim.x + aim.z * aim.z);
            if (hl2 < 1e-4f) hl2 = 1f;
            object thrown = (target != null) ? (object)target : (object)rivalTgt;
            // Looks for a landing spot on another body along the flattened aim; with none found
            // the throw goes straight out from the player.
            if (SwingThrowTarget.Best(grabPos.x, grabPos.z, aim.x / hl2, aim.z / hl2, thrown, out Vector3 land))
            {
                float dx = land.x - grabPos.x, dz = land.z - grabPos.z;
                float dl = Mathf.Sqrt(dx * dx + dz * dz);
                if (dl < 1e-4f) dl = 1f;
                // Horizontal speed is never under 150, however low the web force.
                float vH = Mathf.Max(150f, SwingWebThrow.WebForce * 1.55f);
                // The lift is the ballistic fit for this range, so a far catch
                // carries far and a near one drops fast.
                float up = SwingThrowTarget.BallisticLift(grabPos, land, vH,
                    SwingTraffic.CarGravity, 16f, float.MaxValue);
                Hurl(target, rivalTgt, dx / dl, dz / dl, vH, up);
            }
            else
            {
                // No body to aim at: throw straight away from the player.
                float nx = grabPos.x - ep.x, nz = grabPos.z - ep.z;
                float nl = Mathf.Sqrt(nx * nx + nz * nz);
                if (nl < 1e-4f) { nx = 0f; nz = 1f; nl = 1f; }
                // A throw with no target uses a fixed floor on speed and lift; Max(20, 21.76)
                // always comes to 21.76.
                Hurl(target, rivalTgt, nx / nl, nz / nl, Mathf.Max(108f, SwingWebThrow.WebForce * 1.05f), Mathf.Max(20f, 21.76f));
            }
        }

        /// <summary>Short-hold bump for whoever the grab's target is — an opponent or a rival.</summary>
        static void Bump(SwingOpponent o, SwingRival rv, float nx, float nz)
        {
            // The bump speed is never under 30; the 9 passed below is its lift.
            float v = Mathf.Max(30f, SwingWebThrow.WebForce * 0.3f);
            if (o != null)
            {
                // cd is set to zero before the hit on both bump paths.
                o.cd = 0f;
                SwingOpponentDamage.Hit(o, nx, nz, v, 9f);
                SwingCombatWeb.ClearTarget(o);
            }
            else if (rv != null)
            {
                rv.cd = 0f;
                rv.TakeHit(nx, nz, v, 9f, 0.25f);
                SwingCombatWeb.ClearTarget(rv);
            }
        }

        /// <summary>
        /// Hurl a grabbed body. A thrown opponent is hit with the "throw" cause
        /// and then followed (<see cref="Follow"/>) so that it knocks down other
        /// opponents it passes on the way.
        /// </summary>
        static void Hurl(SwingOpponent o, SwingRival rv,
            float nx, float nz, float v, float up)
        {
            if (o != null)
            {
                // The damage cause is set to "throw" only for this one hit and then put back, so
                // later hits keep the cause they had.
                string prior = SwingArmy.Cause;
                SwingArmy.Cause = "throw";
                o.cd = 0f;
                SwingOpponentDamage.Hit(o, nx, nz, v, up);
                SwingArmy.Cause = prior;
                SwingCombatWeb.ClearTarget(o);
                // The follow is started only after the hit, so it begins from the body's launch
                // position.
                Follow(o, v, up);
            }
            else if (rv != null)
            {
                rv.cd = 0f;
                rv.TakeHit(nx, nz, v, up, 0.25f);
                SwingCombatWeb.ClearTarget(rv);
            }
        }

        // ---------------------------------------------------------------
        // Thrown-man follow: while a hurled opponent flies, every other
        // standing opponent near his path takes one clean hit, at most once.
        // ---------------------------------------------------------------

        static readonly List<Thrown> _thrown = new List<Thrown>(4);

        /// <summary>
        /// Follow state for one hurled opponent; hit lists the bodies it has already struck, so
        /// each one is hit at most once.
        /// </summary>
        private sealed class Thrown
        {
            public SwingOpponent o;
            public Vector3 from;   // where he left
            public Vector3 last;   // last tick
            public Vector3 mark;   // a sample about a tenth of a second ago
            public float at, markAt, v, up;
            public int felled;     // bodies this throw took down
            public readonly List<SwingOpponent> hit = new List<SwingOpponent>(4);
        }

        /// <summary>No throws or hooks carry across a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetThrown() { _thrown.Clear(); KickFromFeet = null; StoryAnchor = null; StoryAnchorDeg = 0f; }

        private static void Follow(SwingOpponent o, float v, float up)
        {
            // Anything without nodes cannot be followed, because its chest is read from N[1].
            if (o == null || o.N == null) return;
            // Throwing the same body again replaces its old follow instead of adding a second one.
            for (int i = _thrown.Count - 1; i >= 0; i--)
                if (_thrown[i].o == o) _thrown.RemoveAt(i);
            // No more than eight are followed at once; the oldest one goes first.
            if (_thrown.Count >= 8) _thrown.RemoveAt(0);
            Vector3 chest = o.N[1].pos;
            _thrown.Add(new Thrown
            {
                o = o, from = chest, last = chest, mark = chest,
                at = Time.time, markAt = Time.time, v = v, up = up
            });
        }

        private void TickThrown()
        {
            if (_thrown.Count == 0) return;
            // The director is looked up lazily and kept, so the scene search runs only until one
            // is found.
            if (_director == null) _director = FindAnyObjectByType<SwingOpponentDirector>();
            IReadOnlyList<SwingOpponent> opponents = _director ? _director.Opponents : null;
            for (int i = _thrown.Count - 1; i >= 0; i--)
            {
                Thrown t = _thrown[i];
                float age = Time.time - t.at;
                // A follow ends after 3 s, or once the body is gone or disabled, or when there is
                // no opponent list to test against.
                bool done = t.o == null || t.o.N == null || t.o.populationDisabled
                            || t.o.corpseRemoved || age > 3f || opponents == null;
                if (!done)
                {
                    Vector3 now = t.o.N[1].pos;
                    Vector3 step = now - t.last;
                    Vector3 flown = now - t.from;
                    // Only the ground-plane distance from the launch point counts toward the
                    // 20-unit clearance.
                    flown.y = 0f;
                    // Only once he is well clear of where he was thrown from.
                    if (flown.magnitude >= 20f)
                    {
                        Vector3 dir = flown.normalized;
                        float damage = SwingOpponentDamage.HitDamage(t.v, t.up, null);
                        // Each tick checks the segment the body swept since the last tick, so a
                        // fast body cannot pass between samples without a test.
                        float stepSq = step.sqrMagnitude;
                        for (int k = 0; k < opponents.Count; k++)
                        {
                            SwingOpponent n = opponents[k];
                            if (n == null || n == t.o || n.populationDisabled || n.vanPassenger || n.Dead) continue;
                            // Only standing or recovering opponents can be knocked down; anyone
                            // already falling is left alone.
                            if (n.state != "stand" && n.state != "recover") continue;
                            if (t.hit.Contains(n)) continue;
                            Vector3 chest = n.N[1].pos;
                            // s is where the closest point of this tick's step lies, clamped onto
                            // the segment; with no movement the test uses the current position.
                            float s = stepSq > 1e-6f
                                ? Mathf.Clamp01(Vector3.Dot(chest - t.last, step) / stepSq) : 1f;
                            // 182.25 is 13.5 squared, so a body counts as hit within 13.5 units of
                            // the swept path.
                            if ((chest - (t.last + step * s)).sqrMagnitude > 182.25f) continue;
                            t.hit.Add(n);
                            n.cd = 0f;
                            string prior = SwingArmy.Cause;
                            SwingArmy.Cause = "throw";
                            // Hit with a fixed speed of 120 and lift of 20, but with the damage
                            // worked out from the throw's own speed and lift.
                            SwingOpponentDamage.Hit(n, dir.x, dir.z, 120f, 20f, null, damage, SwingMorality.Officer(n));
                            SwingArmy.Cause = prior;
                            // Anyone killed or knocked off their feet counts toward this throw's
                            // felled tally.
                            if (n.Dead || n.state != "stand") t.felled++;
                        }
                    }
                    // last moves up every tick, while mark only moves about every 0.1 s.
                    t.last = now;
                    if (Time.time - t.markAt >= 0.1f)
                    {
                        // Stop following once he has slowed down.
                        if (age > 0.3f && (now - t.mark).magnitude / (Time.time - t.markAt) < 6f)
                            done = true;
                        t.mark = now;
                        t.markAt = Time.time;
                    }
                }
                if (done)
                {
                    if (t.felled > 0 && SwingArmy.Active)
                        Debug.Log("[SWING] way out · a thrown man took " + t.felled + " down");
                    _thrown.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------
        // The dish line: a story-driven right-hand line to a fixed point.
        // ---------------------------------------------------------------

        internal void FireDishLine()
        {
            // Both hands are dropped and fire-locked first, and the right hand is cleared of any
            // car or body so the dish line anchors to the world point alone.
            ReleaseAll();
            rightHand.carAttach = null;
            rightHand.anchorBody = null;
            LaunchWorldLine(rightHand, SwingDam.DishWebPoint, Vector3.down);
        }

        internal bool OnDishLine
        {
            get
            {
                if (SwingStoryApex.DishReturn && (rightHand.attached || rightHand.flying))
                    return (rightHand.anchor - SwingDam.DishWebPoint).sqrMagnitude < 0.001f;
                return false;
            }
        }

        /// <summary>Kick returned for a grounded catch at this anchor; 0 for none.</summary>
        public static Func<Vector3, float> KickFromFeet;

        /// <summary>An optional story point the aim ray bends toward when it is
        /// within <see cref="StoryAnchorDeg"/> degrees of the aim.</summary>
        public static Func<Vector3?> StoryAnchor;

        /// <summary>Degrees around the aim within which <see cref="StoryAnchor"/> wins.</summary>
        public static float StoryAnchorDeg;

        public static bool ClimbOn = true;

        /// <summary>Lines caught so far; a yank and a pump are per caught line.</summary>
        private int _caught;
        /// <summary>Ceiling of the climb's pump gain per line.</summary>
        public const float PumpMax = 1.4f;
        /// Tangential speed band over which the climb pump fades in.
        public const float PumpStill = 2f;
        public const float PumpFull  = 6f;
        public const float TopOutCone  = 50f;   // anchor this far off vertical
        public const float TopOutClear = 2.5f;  // land this far over the top
        public const float TopOutFaceClear = 1.5f; // rise this far over the anchor up a face
        public const float TopOutInset = 1.6f;  // probe this far past the brow
        public const float TopOutFaceOut = 1.2f; // push away from a face with no top
        private const float TopOutTook = 0.5f;  // metres reeled before a top-out
        private const float TopOutAim  = 0.85f; // share of the sideways speed dropped over a top
        private const float TopOutFlatMax = 7f; // never glide faster than this
        private const float TopOutTuck = 0.7f;  // ground normal that counts as walkable
        private const float TopOutLandIn = 0.6f; // land this far in past the top
        private const float TopOutFeetClear = 0.15f; // feet this high over the landing before steering

        Vector3 _overTo;
        float _overUntil;
        bool _overOn;

        CapsuleCollider _capsule;

        float _holdTook;

        /// <summary>Which line was yanked last — one yank per caught line.</summary>
        int _yankedOn = -1;

        private float _pumpGain = 1f;
        private float _pumpHold = 1f;
        private int _pumpLine = -1;

        void FixedUpdate()
        {
            // With webs off, every line is dropped and the climb readouts are zeroed, so nothing
            // below acts on a line that is being removed; the dish line is kept.
            if (!SwingAbilityWheel.WebsEnabled && !OnDishLine)
            {
                if (HasAnyWeb) ReleaseAll();
                ClimbSpeed = 0f;
                ClimbFor = 0f;
                return;
            }
            float dt = Time.fixedDeltaTime;
            // The entry speed is taken before any web force is applied; Cap uses it so a fast
            // entry decays instead of being cut.
            float speedIn = _rb.linearVelocity.magnitude;
            // Flights land before reeling, so a line that catches this step can be reeled in the
            // same step.
            AdvanceFlight(leftHand, dt);
            AdvanceFlight(rightHand, dt);
            if (input && input.ReelHeld)
                ReelBoth(reelSpeed * dt);

            bool poseEatsJump = tricks && tricks.PoseConsumesJump;
            float reeled = 0f;
            bool feel5 = SwingProceduralRig.Feel5;
            // The climb needs jump held in the air on a world line, and is blocked while a trick
            // pose is using the jump.
            bool climbing = ClimbOn && input && input.JumpHeld && !poseEatsJump
                            && motor && !motor.Grounded && RopeOnWorld;
            // Rope lengths from before the reel, used by ClimbPump to see how much each line
            // shortened.
            float wasL = leftHand.ropeLength;
            float wasR = rightHand.ropeLength;
            // Checked before reeling, so the climb's pace still reads full speed on the step that
            // reaches the minimum length.
            bool hasRoom = climbing && LineHasRoom();
            if (climbing)
                reeled = feel5 && SwingProceduralRig.FeelHeaves && rig
                    ? ReelBoth(jumpReelSpeed * rig.ClimbReelPulse * dt)
                    : ReelBoth(jumpReelSpeed * dt);
            // ClimbSpeed comes from the rope actually taken in, so it falls to 0 once every line
            // is at its minimum length.
            ClimbSpeed = dt > 0f ? reeled / dt : 0f;
            ClimbPace = hasRoom ? jumpReelSpeed : ClimbSpeed;
            ClimbFor = (feel5 && SwingProceduralRig.FeelHeaves ? ClimbPace : ClimbSpeed) > 0.5f
                ? ClimbFor + dt : 0f;
            // Metres reeled in this climb; letting go of the climb resets it, so a top-out needs
            // one unbroken climb.
            _holdTook = climbing ? _holdTook + reeled : 0f;
            // When a climb ends, a pump gain is logged if there was one, then the tally goes back
            // to 1.
            if (!climbing && _pumpHold > 1.005f)
            {
                Debug.Log("[SWING] climb · the climb pumped the swing x" + _pumpHold.ToString("0.00"));
                _pumpHold = 1f;
            }
            if (feel5 && SwingProceduralRig.FeelTopOut && climbing)
                TopOut();
            if (_overOn)
                TopOutOver();

            // At most one yank per caught line: _yankedOn is compared with the catch count.
            if (input && input.JumpPressed && !poseEatsJump && motor && !motor.Grounded
                && RopeOnWorld && _yankedOn != _caught)
            {
                Vector3 v = _rb.linearVelocity;
                // With almost no speed there is no direction to yank along, so the jump does
                // nothing.
                if (v.sqrMagnitude > 1f)
                {
                    _rb.linearVelocity = v + v.normalized * jumpYank;
                    _yankedOn = _caught;
                }
            }

            if (rightHand.attached && OnDishLine)
            {
                // The dish line reels itself and steers the player under it.
                float reel = Mathf.Clamp(jumpReelSpeed * 1.6f, 14f, 24f);
                rightHand.ropeLength = Mathf.Max(minRopeLength, rightHand.ropeLength - reel * dt);
                Vector3 v = _rb.linearVelocity;
                Vector3 toAnchor = Vector3.ProjectOnPlane(rightHand.anchor - _rb.position, Vector3.up);
                // Horizontal speed is steered toward 2.5 times the flat offset to the anchor,
                // capped at 8, at up to 32 units/s²; vertical speed is left alone.
                Vector3 flat = Vector3.MoveTowards(Vector3.ProjectOnPlane(v, Vector3.up),
                    Vector3.ClampMagnitude(toAnchor * 2.5f, 8f), 32f * dt);
                _rb.linearVelocity = flat + Vector3.up * v.y;
            }
            else
            {
                ApplyPlayerPump(dt);
            }

            // Body-anchored lines are refreshed before the rope constraint so it acts on the
            // body's current point.
            SlackOnBody(leftHand);
            SlackOnBody(rightHand);
            // The position before the ropes are applied, which ClimbPump uses to see how far out
            // the player was before the rope pulled them in.
            Vector3 reeledAt = feel5 ? _rb.position : Vector3.zero;
            if (leftHand.attached) ApplyRope(leftHand);
            if (rightHand.attached) ApplyRope(rightHand);
            if (feel5 && SwingProceduralRig.FeelPump && reeled > 0f)
                ClimbPump(reeledAt, wasL, wasR);
            // The speed cap runs last, after every push this step.
            Cap(_rb, speedIn, swingMax, dt);
        }

        // ---------------------------------------------------------------
        // Rope, pump and speed cap — shared by anything that swings.
        // ---------------------------------------------------------------

        public static void Rope(Rigidbody rb, Vector3 anchor, float length, float stiffness)
        {
            Vector3 p = rb.position;
            // Acts only when the body is past the rope's length; a slack rope leaves both position
            // and velocity as they are.
            if (!RopeHold(ref p, anchor, length, out Vector3 n)) return;
            rb.position = p;
            Vector3 v = rb.linearVelocity;
            if (RopeCarry(ref v, n, stiffness))
                rb.linearVelocity = v;
        }

        public static void Rope(ref Vector3 position, ref Vector3 velocity, Vector3 anchor, float length, float stiffness)
        {
            if (!RopeHold(ref position, anchor, length, out Vector3 n)) return;
            RopeCarry(ref velocity, n, stiffness);
        }

        private static bool RopeHold(ref Vector3 p, Vector3 anchor, float length, out Vector3 n)
        {
            n = Vector3.zero;
            Vector3 d = p - anchor;
            float dist = d.magnitude;
            // Inside the length, or sitting right on the anchor with no direction to use, the rope
            // does nothing.
            if (dist <= length || dist < 1e-4f) return false;
            n = d / dist;
            p = anchor + n * length;
            return true;
        }

        // Removes the outward share of the velocity and hands most of the lost
        // speed back along the swing.
        private static bool RopeCarry(ref Vector3 v, Vector3 n, float stiffness)
        {
            float outward = Vector3.Dot(v, n);
            // Velocity heading back toward the anchor is never changed.
            if (outward <= 0f) return false;
            float before = v.magnitude;
            v -= n * (outward * stiffness);
            float after = v.magnitude;
            // Most of the lost speed is handed back along the swing, at most 1.35 times, then
            // 0.9995 is kept per step as slight damping; e.g. 10 m/s falling to 8 becomes 8 × 1.25
            // × 0.9995 ≈ 9.99.
            if (after > 0.001f)
                v *= Mathf.Min(before / after, 1.35f) * 0.9995f;
            return true;
        }

        public static void Pump(Rigidbody rb, Vector3 wish, Vector3 radial, float acceleration, float dt)
        {
            rb.linearVelocity += PumpAdd(wish, radial, acceleration, dt);
        }

        public static void Pump(ref Vector3 velocity, Vector3 wish, Vector3 radial, float acceleration, float dt)
        {
            velocity += PumpAdd(wish, radial, acceleration, dt);
        }

        // Only the share of the wish across the lines pumps.
        private static Vector3 PumpAdd(Vector3 wish, Vector3 radial, float acceleration, float dt)
        {
            // The wish is left whole when the summed radial is near zero, for example two lines
            // pulling in opposite directions.
            if (radial.sqrMagnitude > 1e-4f)
            {
                radial.Normalize();
                wish -= radial * Vector3.Dot(wish, radial);
            }
            return wish * (acceleration * dt);
        }

        public static Vector3 PullDir(Vector3 toAnchor, Vector3 camRight, float side, float upBias)
        {
            Vector3 d = toAnchor;
            // A downward pull is flattened to level before the lift is added, so a catch never
            // drags the player down.
            d.y = Mathf.Max(d.y, 0f) + upBias;
            d += camRight * side;
            return d.normalized;
        }

        public static void Cap(Rigidbody rb, float speedIn, float swingMax, float dt)
        {
            Vector3 v = rb.linearVelocity;
            float speed = v.magnitude;
            float top = CapTop(speedIn, swingMax, dt);
            // A kinematic body is never slowed by the cap.
            if (speed > top && !rb.isKinematic)
                rb.linearVelocity = v * (top / speed);
        }

        public static void Cap(ref Vector3 velocity, float speedIn, float swingMax, float dt)
        {
            float speed = velocity.magnitude;
            float top = CapTop(speedIn, swingMax, dt);
            if (speed > top)
                velocity *= top / speed;
        }

        // Above the cap, a faster entry speed decays instead of being cut.
        private static float CapTop(float speedIn, float swingMax, float dt)
        {
            // Without continuous physics the cap is simply swingMax; with it, an entry above the
            // cap comes down by about 6 % per second.
            if (!SwingPlayerMotor.ContinuousPhysics) return swingMax;
            return Mathf.Max(swingMax, speedIn * Mathf.Exp(-0.6f * dt));
        }

        private bool OnBody(HandState hand)
        {
            if (!hand.attached) return false;
            // A hand counts as on a body only while it is attached and that side's combat grab is
            // still valid.
            var g = hand.left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
            return g != null && g.Valid;
        }

        private bool RopeOnWorld =>
            (leftHand.attached && !OnBody(leftHand)) || (rightHand.attached && !OnBody(rightHand));

        public bool OnWorldLine => OnWorld(leftHand) || OnWorld(rightHand);

        private bool OnWorld(HandState hand) =>
            hand.attached && !OnBody(hand) && hand.carAttach == null;

        // A line on a body follows it and never pulls shorter than the distance.
        private void SlackOnBody(HandState hand)
        {
            if (!OnBody(hand))
            {
                // A line that was on a body whose grab has since ended is cleared, not kept as a
                // world line; car and kinematic-body lines are left alone.
                if (hand.onBody && hand.attached && hand.carAttach == null && hand.anchorBody == null)
                    ClearHand(hand);
                hand.onBody = false;
                return;
            }
            hand.onBody = true;
            var g = hand.left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
            // The grab point is divided by 6.76 to bring it into the player's space.
            hand.anchor = SwingCombatWeb.GrabPoint(g) / 6.76f;
            // The rope is never shorter than the current distance plus 0.05, so a grabbed body
            // cannot yank the player toward it.
            hand.ropeLength = Mathf.Max(hand.ropeLength,
                Vector3.Distance(_rb.position, hand.anchor) + 0.05f);
        }

        /// Reel both attached lines in; returns the most taken in on a world line.
        private float ReelBoth(float amount)
        {
            float most = 0f;
            if (leftHand.attached)
            {
                float was = leftHand.ropeLength;
                leftHand.ropeLength = Mathf.Max(minRopeLength, was - amount);
                // Only world lines count toward the climb's figure; rope reeled in on a body line
                // is still added to takenIn.
                if (!OnBody(leftHand)) most = Mathf.Max(most, was - leftHand.ropeLength);
                leftHand.takenIn += was - leftHand.ropeLength;
            }
            if (rightHand.attached)
            {
                float was = rightHand.ropeLength;
                rightHand.ropeLength = Mathf.Max(minRopeLength, was - amount);
                if (!OnBody(rightHand)) most = Mathf.Max(most, was - rightHand.ropeLength);
                rightHand.takenIn += was - rightHand.ropeLength;
            }
            return most;
        }

        private bool LineHasRoom() =>
            (leftHand.attached && !OnBody(leftHand) && leftHand.ropeLength > minRopeLength)
            || (rightHand.attached && !OnBody(rightHand) && rightHand.ropeLength > minRopeLength);

        /// <summary>The climb's pace: the full reel speed while a line still has room.</summary>
        public float ClimbPace { get; private set; }

        public float PumpGainLine => (_pumpLine == _caught) ? _pumpGain : 1f;

        static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private HandState[] Hands => _hands ?? (_hands = new[] { leftHand, rightHand });
        private HandState[] _hands;

        // The climb pumps the swing: the tangential speed grows by how much
        // the line shortened this step, up to PumpMax per caught line and never
        // past swingMax.
        private void ClimbPump(Vector3 reeledAt, float wasL, float wasR)
        {
            // A new caught line starts its pump gain over at 1, so the PumpMax limit applies per
            // line.
            if (_pumpLine != _caught) { _pumpLine = _caught; _pumpGain = 1f; }
            if (_rb.isKinematic) return;
            HandState best = null;
            float ratio = 1f;
            foreach (var h in Hands)
            {
                if (!h.attached || OnBody(h) || h.carAttach != null || h.anchorBody != null) continue;
                float was = h.left ? wasL : wasR;
                float len = h.ropeLength;
                // Only a line that shortened this step can pump; a line under 0.01 is skipped so
                // the ratio cannot blow up.
                if (len < 0.01f || len >= was - 1e-5f) continue;
                float from = Mathf.Min(Vector3.Distance(reeledAt, h.anchor), was);
                // The line that shortened the most by ratio is picked; ratio starts at 1, so only
                // a real shortening is chosen.
                if (from > len && from / len > ratio) { ratio = from / len; best = h; }
            }
            if (best == null) return;

            Vector3 radial = _rb.position - best.anchor;
            float dist = radial.magnitude;
            if (dist < 0.001f) return;
            radial /= dist;
            Vector3 v = _rb.linearVelocity;
            float along = Vector3.Dot(v, radial);
            Vector3 tangent = v - radial * along;
            float tSpeed = tangent.magnitude;
            if (tSpeed < 0.001f) return;
            // The gain fades in between tangential speeds of 2 and 6: below 2 there is none, above
            // 6 it is the full length ratio.
            float gain = 1f + (ratio - 1f) * Smooth01((tSpeed - PumpStill) / (PumpFull - PumpStill));
            // Together with earlier pumps, this line's gain never goes past PumpMax; e.g. after
            // 1.2 so far, at most 1.4 / 1.2 ≈ 1.167 more.
            gain = Mathf.Min(gain, PumpMax / _pumpGain);
            if (gain <= 1f) return;
            if ((radial * along + tangent * gain).sqrMagnitude > swingMax * swingMax)
            {
                // Already at or over swingMax: no pump. Otherwise the tangential part is raised
                // only as far as swingMax allows.
                if (v.sqrMagnitude >= swingMax * swingMax) return;
                gain = Mathf.Sqrt(Mathf.Max(0f, swingMax * swingMax - along * along)) / tSpeed;
                if (gain <= 1f) return;
            }
            // Only the tangential part is scaled; the speed along the rope is left as it was.
            _rb.linearVelocity = radial * along + tangent * gain;
            _pumpGain *= gain;
            _pumpHold *= gain;
        }

        // ---------------------------------------------------------------
        // The TOP-OUT: climbing a line all the way to its anchor launches the
        // player over the top (or up and away from a face with no top).
        // ---------------------------------------------------------------
        /// <summary>Time.unscaledTime of the last top-out.</summary>
        public float TopOutTime { get; private set; } = -10f;

        private void TopOut()
        {
            // A top-out needs at least 0.5 reeled in this climb, and none happens while the motor
            // is wall-climbing.
            if (_holdTook < TopOutTook || !motor || motor.Climbing) return;
            HandState anchor = null;
            for (int i = 0; i < 2; i++)
            {
                var h = Hands[i];
                if (h.attached && !OnBody(h) && h.carAttach == null && h.anchorBody == null)
                {
                    // Only a line reeled all the way in has a hand at the anchor.
                    if (h.ropeLength > minRopeLength + 1e-4f) continue;
                    // Out of two lines fully reeled in, the one with the higher anchor is used.
                    if (anchor == null || h.anchor.y > anchor.anchor.y) anchor = h;
                }
            }
            if (anchor == null) return;

            Vector3 pos     = _rb.position;
            Vector3 anch    = anchor.anchor;
            Vector3 toAnchor = anch - pos;
            // The player must be within minRopeLength + 0.6 of the anchor and inside a 50° cone
            // above it.
            if (toAnchor.magnitude > minRopeLength + TopOutLandIn) return;
            if (Vector3.Angle(toAnchor, Vector3.up) > TopOutCone) return;
            Vector3 n = anchor.anchorNormal;
            if (n.y < -0.5f) return;                  // never from underside

            // Go inward, against the surface's flat normal; a near-horizontal surface falls back
            // to the flat direction to the anchor, then to facing.
            Vector3 dir = new Vector3(-n.x, 0f, -n.z);
            if (dir.sqrMagnitude < 0.04f)
                dir = new Vector3(toAnchor.x, 0f, toAnchor.z);
            if (dir.sqrMagnitude < 4e-4f)
                dir = new Vector3(transform.forward.x, 0f, transform.forward.z);
            if (dir.sqrMagnitude < 1e-6f) return;                      // no plan view
            dir.Normalize();

            int mask = motor.environmentMask;
            bool found = FindTop(anch, dir, mask, out Vector3 land);
            // With no top found, the climb goes up the face only when that feel option is on.
            if (!found && !SwingProceduralRig.FeelTopOutFace) return;

            float surface = found ? land.y : anch.y;
            float top     = Mathf.Max(anch.y, surface) + (found ? TopOutClear : TopOutFaceClear);
            // Rise at least 0.5, whatever the heights.
            float rise    = Mathf.Max(0.5f, top - pos.y);
            // Nothing overhead on the way up.
            if (Physics.Raycast(pos, Vector3.up, rise + 0.3f, mask, QueryTriggerInteraction.Ignore)) return;

            float gUnscaled = motor.gravity * SwingSpace.GravityScale;
            if (gUnscaled < 0.5f) return;
            // Launch speed for a ballistic rise to that height: v = √(2gh); e.g. g = 20 and h = 5
            // gives 14.14.
            float rise0 = Mathf.Sqrt(2f * gUnscaled * rise);

            Vector3 vNow  = _rb.linearVelocity;
            Vector3 along = new Vector3(vNow.x, 0f, vNow.z);
            float into = Vector3.Dot(along, dir);
            // Any flat speed into the wall is removed so the launch cannot drive into the face.
            if (into > 0f) along -= dir * into;   // never launch INTO the wall

            Vector3 fall;
            if (found)
            {
                fall = along * (1f - TopOutAim);
                // Aim past the top by TopOutLandIn; TopOutOver steers toward it for up to 2 s.
                _overTo = land + dir * TopOutLandIn;
                _overUntil = Time.time + 2f;
                _overOn = true;
            }
            else
            {
                // With no top, half the flat speed is kept and the player is pushed out from the
                // face.
                fall = along * 0.5f - dir * TopOutFaceOut;
            }

            string anchorRead = (anchor.left ? "left" : "right") + " line "
                + anchor.ropeLength.ToString("0.0") + " m, "
                + Vector3.Angle(toAnchor, Vector3.up).ToString("0") + " deg off upright";
            // World lines are dropped and fire-locked before the launch, so ropes do not pull the
            // player back down and a held button cannot refire at once.
            foreach (var h in Hands)
                if (h.attached && !OnBody(h) && h.carAttach == null && h.anchorBody == null)
                { Release(h); h.fireLock = true; }
            _rb.linearVelocity = fall + Vector3.up * rise0;
            // Resetting this means another top-out needs a fresh 0.5 of climb.
            _holdTook = 0f;   // has to be a fresh climb for another
            if (tricks) tricks.StartPoseClip(SwingAirPoseKind.Knees, TopOutTuck);
            TopOutTime = Time.unscaledTime;
            if (SwingProceduralRig.FeelSound)
                SwingSfx.ClimbTopOut(pos + Vector3.up * TopOutFaceOut);
            if (SwingProceduralRig.FeelRumble) SwingRumble.ClimbTopOut();
            Debug.Log("[SWING] climb · top-out "
                + (found ? "over onto the top" : "up the face") + " (" + anchorRead + "): "
                + rise.ToString("0.0") + " m up at " + rise0.ToString("0.0")
                + " m/s, " + fall.magnitude.ToString("0.0") + " m/s across");
        }

        // Once the feet clear the landing, steer across so the fall ends on it.
        private void TopOutOver()
        {
            // Stops when the player lands, grabs on, shoots a web or the 2 s window runs out.
            if (!motor || motor.Grounded || motor.Climbing || HasAnyWeb || Time.time > _overUntil)
            { _overOn = false; return; }
            if (_capsule == null) _capsule = GetComponent<CapsuleCollider>();
            Vector3 pos  = _rb.position;
            // Feet height above the landing, from the capsule's bottom where there is a capsule.
            float feet = pos.y
                + (_capsule != null ? _capsule.center.y - _capsule.height * 0.5f : 0f)
                - _overTo.y;
            if (feet < TopOutFeetClear) return;   // still ascending toward it
            float gUnscaled = motor.gravity * SwingSpace.GravityScale;
            float gUp       = gUnscaled * motor.fallMultiplier;
            if (gUnscaled < 0.5f) { _overOn = false; return; }
            Vector3 v = _rb.linearVelocity;
            // Time until the feet are back down at the landing height.
            float dt = v.y > 0f
                ? v.y / gUnscaled + Mathf.Sqrt(2f * (feet + v.y * v.y / (2f * gUnscaled)) / gUp)
                : (v.y + Mathf.Sqrt(v.y * v.y + 2f * gUp * feet)) / gUp;
            Vector3 flat = _overTo - pos; flat.y = 0f;
            // The time is never taken as under 0.25 s, so a near-landed player is not whipped
            // across.
            Vector3 want = flat / Mathf.Max(0.25f, dt);
            if (want.magnitude > TopOutFlatMax) want = want.normalized * TopOutFlatMax;
            _rb.linearVelocity = new Vector3(want.x, v.y, want.z);
            _overOn = false;
        }

        /// <summary>A walkable top past the brow: nothing blocks the way in over
        /// the anchor, and a walkable surface no lower than the anchor lies just
        /// past it along <paramref name="inward"/>.</summary>
        static bool FindTop(Vector3 anchor, Vector3 inward, int mask, out Vector3 land)
        {
            // land defaults to the anchor so callers get a set value when there is no top.
            land = anchor;
            Vector3 top = anchor + Vector3.up * 2.5f;
            // A wall across the way in, 2.5 up and just before the brow, means there is no top to
            // land on.
            if (Physics.Raycast(top - inward * TopOutLandIn, inward, 2.2f, mask,
                    QueryTriggerInteraction.Ignore)) return false;
            if (!Physics.Raycast(top + inward * TopOutInset, Vector3.down, out var hit,
                    5.5f, mask, QueryTriggerInteraction.Ignore)) return false;
            // The landing must be walkable and no more than TopOutFaceClear below the anchor.
            if (hit.normal.y < TopOutTuck || hit.point.y < anchor.y - TopOutFaceClear) return false;
            land = hit.point;
            return true;
        }

        /// <summary>Metres per second reeled by the climb this step.</summary>
        public float ClimbSpeed { get; private set; }

        /// <summary>ClimbSpeed over the top pace, 0..1.</summary>
        public float Climb01 => jumpReelSpeed > 0f
            ? Mathf.Clamp01(ClimbSpeed / jumpReelSpeed) : 0f;

        /// <summary>How long the climb has run this stretch — reset the moment it stops.</summary>
        public float ClimbFor { get; private set; }

        /// <summary>The world line this hand climbs — its own, else the other
        /// hand's. False while this hand is flying or holds a body.</summary>
        public bool ClimbLine(bool left, out Vector3 anchor)
        {
            var hand  = left ? leftHand : rightHand;
            var other = left ? rightHand : leftHand;
            anchor = Vector3.zero;
            // A hand in flight or holding a body has no line to climb, even if the other hand
            // does.
            if (hand.flying || (hand.attached && OnBody(hand))) return false;
            if (hand.attached) { anchor = hand.anchor; return true; }
            if (other.attached && !OnBody(other)) { anchor = other.anchor; return true; }
            return false;
        }

        /// <summary>Both hands hold a world line.</summary>
        public bool ClimbTwoLines => leftHand.attached && !OnBody(leftHand)
                                  && rightHand.attached && !OnBody(rightHand);

        // ---------------------------------------------------------------
        // The climb tip: a prompt shown a few times while the player hangs
        // low on a line without climbing, until they have climbed on their own.
        // ---------------------------------------------------------------
        static readonly SwingAsk ClimbAsk = SwingAsk.Hold(SwingBtn.A, "SPACE", "CLIMB YOUR LINE", -1f);

        private const string ClimbTipsKey = "swing.climb.tips";
        private const string ClimbsKey = "swing.climb.climbs";
        private const int ClimbTipTimes = 3;
        private const int ClimbsKnown = 3;
        private const float ClimbTipLow = 12f;
        private const float ClimbTipFor = 3f;
        private const float ClimbCounts = 0.4f;
        private bool _climbCounted;
        private float _climbTipUntil = -1f;

        private void TeachClimb()
        {
            if (!ClimbOn) { _climbTipUntil = -1f; return; }

            // A climb of 0.4 s or more counts once; the counter only re-arms after ClimbFor drops
            // back to 0.
            if (ClimbFor >= ClimbCounts && !_climbCounted)
            {
                _climbCounted = true;
                // The climb tally is kept in PlayerPrefs, so it lasts between sessions.
                int climbs = PlayerPrefs.GetInt(ClimbsKey, 0) + 1;
                PlayerPrefs.SetInt(ClimbsKey, climbs);
                _climbTipUntil = -1f;
                if (climbs <= ClimbsKnown)
                    Debug.Log("[SWING] climb · his own, " + climbs + " of " + ClimbsKnown + " before the tip stops");
            }
            else if (ClimbFor <= 0f)
            {
                _climbCounted = false;
            }

            bool hanging = motor && !motor.Grounded && !motor.Climbing && RopeOnWorld && ClimbSpeed <= 0.5f;
            float now = Time.unscaledTime;
            // While a tip shows, it is re-prompted each frame; it ends early once the player stops
            // hanging.
            if (_climbTipUntil > now)
            {
                if (!hanging) { _climbTipUntil = -1f; return; }
                SwingHud.Prompt(ClimbAsk, SwingHud.Pri.Teach);
                return;
            }
            // A tip needs the player to be hanging and dropping at over 1 unit/s, with tips and
            // play on.
            if (!hanging || !SwingHud.Tips || !SwingHud.Play || _rb.linearVelocity.y > -1f) return;
            // Ground is the park surface in player units when one is set, otherwise 0.12.
            float ground = SwingCentralPark.SurfaceTop > 0f ? SwingCentralPark.SurfaceTop / 6.76f : 0.12f;
            if (_rb.position.y - ground > ClimbTipLow || SwingDam.Holds(_rb.position)) return;
            // The tip stops for good after three of the player's own climbs or three tips shown.
            if (PlayerPrefs.GetInt(ClimbsKey, 0) >= ClimbsKnown) return;
            int tips = PlayerPrefs.GetInt(ClimbTipsKey, 0);
            if (tips >= ClimbTipTimes) return;
            PlayerPrefs.SetInt(ClimbTipsKey, tips + 1);
            _climbTipUntil = now + ClimbTipFor;
            SwingHud.Prompt(ClimbAsk, SwingHud.Pri.Teach);
            Debug.Log("[SWING] climb · tip " + (tips + 1) + " of " + ClimbTipTimes
                + " (" + (SwingPrompt.Pad ? "pad" : "keys") + ")");
        }

        /// <summary>The player's own pump on the held lines.</summary>
        private void ApplyPlayerPump(float dt)
        {
            if (!motor) return;
            // Below an input of 0.05 there is no pump, so stick drift does not pump.
            if (motor.Grounded || motor.Climbing || !HasAttachedWeb || motor.InputMagnitude <= 0.05f) return;
            Vector3 wish = motor.WishDirection;
            if (wish.sqrMagnitude < 1e-4f) return;
            wish.Normalize();
            // The summed directions to both anchors give the pull-in axis; only the wish across it
            // pumps.
            Vector3 radial = Vector3.zero;
            if (leftHand.attached)
                radial += (leftHand.anchor - _rb.position).normalized;
            if (rightHand.attached)
                radial += (rightHand.anchor - _rb.position).normalized;
            Pump(_rb, wish, radial, swingPumpAcceleration, dt);
        }

        // ---------------------------------------------------------------
        // Per-hand fire / aim / release.
        // ---------------------------------------------------------------

        private void HandleHeldInput(HandState hand, bool held)
        {
            if (held)
            {
                // Fire only from an idle, unlocked hand; a shot that launches locks the hand until
                // its button is let go.
                if (!hand.attached && !hand.flying && !hand.fireLock)
                {
                    if (FireAtCrosshair(hand)) hand.fireLock = true;
                }
            }
            else if (hand.attached || hand.flying)
            {
                Release(hand);
            }
        }

        /// <summary>Fires at the crosshair (the lock-on's aim point, else the
        /// centre): a body under it first, then a car, a rider's line, then the
        /// world.</summary>
        private bool FireAtCrosshair(HandState hand)
        {
            if (!SwingAbilityWheel.WebsEnabled) return false;
            if (!aimCamera) return false;

            if (_director == null) _director = FindAnyObjectByType<SwingOpponentDirector>();
            if (_lock == null)     _lock     = FindAnyObjectByType<SwingLockOn>();
            if (_rival == null)    _rival    = FindAnyObjectByType<SwingRival>();

            Vector3 crosshair = _lock ? _lock.AimViewportPoint(aimViewportY)
                                      : new Vector3(0.5f, aimViewportY, 0f);
            // Reach is measured from the camera and may be shortened by SwingSwim.
            float pickRange = SwingSwim.WebReach(
                aimCamera != null ? aimCamera.transform.position : transform.position, aimTargetRange);
            IReadOnlyList<SwingOpponent> opponents = _director ? _director.Opponents : null;
            SwingOpponent lockO = _lock ? _lock.Target : null;
            // With no lock-on target, an opponent marked under the crosshair is used.
            if (lockO == null)
                lockO = SwingCombatWeb.MarkedFor(aimCamera.ViewportPointToRay(crosshair));
            var pick = SwingCombatWeb.PickAtCrosshair(aimCamera, crosshair,
                pickRange, grappleMask,
                opponents, lockO, _rival,
                _lock ? _lock.RivalTarget : null,
                SwingBystanders.Instance ? SwingBystanders.Instance.Civs : null);
            if (pick != null && SwingCombatWeb.SetGrab(hand.left, pick))
            {
                // A body grab attaches at once, with no flight; the line is drawn out by the grab
                // shot instead.
                hand.anchor = SwingCombatWeb.GrabPoint(pick) / 6.76f;
                hand.flying = false;
                hand.attached = true;
                SwingRumble.WebCatch(hand.left);
                SwingSfx.WebCatch(transform.position + Vector3.up * 1.4f);
                hand.ropeLength = Vector3.Distance(_rb.position, hand.anchor);
                if (hand.line) hand.line.enabled = true;
                PlayThwip(hand.left);
                hand.shotT = hand.shotK = 0f;
                hand.shotHit = false;
                // Shot time is the distance over shot speed, between 0.04 s and the travel cap.
                hand.shotTotal = Mathf.Clamp(
                    Vector3.Distance(_rb.position, hand.anchor) / Mathf.Max(0.01f, webShotSpeed),
                    0.04f, webTravelTimeCap);
                hand.tipSpin = UnityEngine.Random.value * 360f;
                return true;
            }

            Ray aim = aimCamera.ViewportPointToRay(crosshair);
            // Range is grappleRange times TopOutInset, 1.6, and SwingSwim may shorten it.
            float maxD = grappleRange * TopOutInset;
            maxD = SwingSwim.WebReach(aim.origin, maxD);
            // A story point near the aim bends the ray onto itself.
            if (StoryAnchor != null)
                try
                {
                    Vector3? ap = StoryAnchor();
                    if (ap.HasValue)
                    {
                        Vector3 to = ap.Value - aim.origin;
                        float ad = to.magnitude;
                        if (ad > 0.01f && ad <= maxD
                            && Vector3.Angle(aim.direction, to) <= StoryAnchorDeg)
                            aim = new Ray(aim.origin, to / ad);
                    }
                }
                catch (Exception e) { Debug.LogException(e); }

            // The sea span reaches at most the camera-to-player distance plus TopOutCone past the
            // player.
            float span = Mathf.Min(grappleRange * TopOutInset,
                                   Vector3.Distance(aim.origin, transform.position) + TopOutCone);
            float seaD = span > maxD ? SwingGiantRide.SeaWebDistance(aim, span) : 0f;
            if (seaD > maxD && !Physics.Raycast(aim, seaD, grappleMask, QueryTriggerInteraction.Ignore))
                maxD = seaD + 0.05f; // a clear span reaches it; anything in the way still refuses
            // His own body is no place for a line: the nearest hit that is not him.
            bool mapHit = false;
            RaycastHit hit = default;
            foreach (RaycastHit h in Physics.RaycastAll(aim, maxD, grappleMask, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(transform) && (!mapHit || h.distance < hit.distance)) { hit = h; mapHit = true; }
            // Cars and rider lines are picked only nearer than the world hit, so a wall blocks
            // them.
            float cap = mapHit ? hit.distance : maxD;

            // Cleared before the pick so a stale car from an earlier line is not kept.
            hand.carAttach = null;
            if (SwingVehicleGrab.Pick(aim, cap, out var carHit, out var carPt, true))
            {
                hand.anchor = carPt;
                hand.anchorNormal = (aim.origin - carPt).normalized;
                hand.carAttach = carHit;
                hand.carOff = SwingVehicleGrab.ToLocal(carHit, carPt);
                hand.flying = true;
                hand.attached = false;
                float dist = Vector3.Distance(_rb.position, hand.anchor);
                // A negative start puts off the flight by 32 % of the thwip anim, so the line
                // leaves in time with the hand's throw.
                hand.flightTime = -(PlayThwip(hand.left) * 0.32f);
                hand.flightTotal = Mathf.Clamp(dist / Mathf.Max(0.01f, webShotSpeed), 0.04f, webTravelTimeCap);
                hand.shotTotal = 0f;
                hand.tipSpin = UnityEngine.Random.value * 360f;
                if (hand.line) hand.line.enabled = true;
                return true;
            }
            if (SwingGiantRide.LinePick(aim, cap, hand.left, out var rider, out var linePoint, out var lineN))
            {
                hand.anchor = linePoint;
                hand.anchorNormal = lineN;
                hand.anchorBody = rider;  // the line rides the rider
                hand.anchorLocal = Vector3.zero;
                hand.flying = true;
                hand.attached = false;
                hand.flightTime = -(PlayThwip(hand.left) * 0.32f);
                hand.flightTotal = Mathf.Clamp(Vector3.Distance(_rb.position, linePoint) / Mathf.Max(0.01f, webShotSpeed), 0.04f, webTravelTimeCap);
                hand.shotTotal = 0f;
                hand.tipSpin = UnityEngine.Random.value * 360f;
                if (hand.line) hand.line.enabled = true;
                return true;
            }
            if (!mapHit) return false;

            // Only kinematic rigidbodies are followed; a dynamic body's hit point stays fixed in
            // the world.
            hand.anchorBody = hit.rigidbody != null && hit.rigidbody.isKinematic
                              ? hit.rigidbody.transform : null;
            if (hand.anchorBody != null)
                hand.anchorLocal = hand.anchorBody.InverseTransformPoint(hit.point);
            LaunchWorldLine(hand, hit.point, hit.normal);
            return true;
        }

        /// <summary>Start a line flying out to a world-space point.</summary>
        private void LaunchWorldLine(HandState hand, Vector3 point, Vector3 normal)
        {
            hand.anchor = point;
            hand.anchorNormal = normal;
            hand.flying = true;
            hand.attached = false;
            float dist = Vector3.Distance(_rb.position, hand.anchor);
            hand.flightTime = -(PlayThwip(hand.left) * 0.32f);
            hand.flightTotal = Mathf.Clamp(dist / Mathf.Max(0.01f, webShotSpeed), 0.04f, webTravelTimeCap);
            hand.shotTotal = 0f;
            hand.tipSpin = UnityEngine.Random.value * 360f;
            if (hand.line) hand.line.enabled = true;
        }

        private void AdvanceFlight(HandState hand, float dt)
        {
            if (!hand.flying) return;

            hand.flightTime += dt;
            // flightTime starts negative from the fire delay, so the flight lasts its full time
            // after the delay.
            if (hand.flightTime < hand.flightTotal) return;

            hand.flying   = false;
            hand.attached = true;
            // A new catch number lets the yank and the climb pump work once more.
            _caught++;
            hand.takenIn  = 0f;
            // Rope length is the distance at the catch, so catching never tugs on its own.
            hand.ropeLength = Vector3.Distance(_rb.position, hand.anchor);

            SwingRumble.WebCatch(hand.left);
            SwingSfx.WebCatch(transform.position + Vector3.up * 1.4f);
            var burst = SwingWebBurst.Instance;
            if (burst) burst.Spawn(hand.anchor, hand.anchorNormal, 8f);
            var mark = SwingWebMark.Instance;
            if (mark) mark.Spawn(hand.anchor, hand.anchorNormal, 8f);

            // A grounded catch only pulls when something grants a kick.
            float kicked = 0f;
            // A grounded catch pulls only when KickFromFeet grants one or the dish line forces it;
            // otherwise only the flash plays.
            if (motor && motor.Grounded)
            {
                if (KickFromFeet != null)
                {
                    try
                    {
                        kicked = KickFromFeet(hand.anchor);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        kicked = 0f;
                    }
                }
                if (hand == rightHand && OnDishLine)
                    kicked = 1f;
                if (kicked <= 0f)
                {
                    SwingImpactFlash.Fire(1f);  // landed; flash only
                    return;
                }
                // The motor is told to leave the ground first, so grounding does not cancel the
                // pull.
                motor.LeaveGroundForImpulse();
            }

            Vector3 dir = hand.anchor - _rb.position;
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();

            // Airborne catches lean the pull to the hand's side of the camera.
            Vector3 right = Vector3.zero;
            // A kicked catch pulls straight with no side lean; an airborne one leans toward its
            // hand's side.
            if (kicked <= 0f)
            {
                right = aimCamera ? aimCamera.transform.right : transform.right;
                right.y = 0f;
                if (right.sqrMagnitude > 0.001f) right.Normalize();
            }
            dir = PullDir(dir, right, hand.left ? -pullSideBias : pullSideBias, pullUpBias);
            // A grounded kick scales pullPunch by the kick value; an airborne catch uses it in
            // full.
            _rb.linearVelocity += dir * (kicked > 0f ? pullPunch * kicked : pullPunch);
            SwingImpactFlash.Fire(1f);
        }

        private void ApplyRope(HandState hand)
        {
            // The rope is never shorter than a quarter of the minimum length in the constraint.
            Rope(_rb, hand.anchor,
                Mathf.Max(minRopeLength * 0.25f, hand.ropeLength), ropeStiffness);
        }

        public void ReleaseAll() { Release(leftHand); Release(rightHand); leftHand.fireLock = rightHand.fireLock = true; }

        public void Release(HandState hand)
        {
            if (!hand.attached && !hand.flying) return;
            bool wasAttached = hand.attached;
            // A line let go mid-flight keeps going as a free shot from where it had reached, with
            // the same ease-out as the drawn line.
            if (!wasAttached && hand.flying)
            {
                var shot = SwingFreeWebShot.Instance;
                if (shot != null)
                {
                    // Released mid-flight: the shot keeps flying from where
                    // the line had reached.
                    Vector3 wrist = rig ? rig.GetWristWorld(hand.left)
                                        : transform.position + Vector3.up * 1.4f;
                    float t = Mathf.Clamp01(hand.flightTime / Mathf.Max(0.001f, hand.flightTotal));
                    // Ease-out 1 − (1 − t)², so at t = 0.5 the line is 75 % of the way.
                    float ease = 1f - Mathf.Pow(1f - t, 2f);
                    Vector3 reached = Vector3.Lerp(wrist, hand.anchor, ease);
                    shot.shotSpeed = webShotSpeed;
                    shot.lineWidth = lineWidth;
                    shot.Spawn(reached, hand.anchor, Vector3.Distance(wrist, reached), hand.anchorNormal);
                    PlayThwip(hand.left);
                }
            }
            // An attached shot still on its way flies out its remaining reach.
            if (wasAttached && hand.shotTotal > 0f)
            {
                var grow = SwingWebShot.Instance;
                if (grow != null)
                {
                    Vector3 from = LineWrist(hand);
                    Vector3 to = ShotTarget(hand);
                    Vector3 at = Vector3.Lerp(from, to, hand.shotK);
                    grow.SpawnLine(at, to, Vector3.Distance(from, at),
                                       webShotSpeed, lineWidth, !hand.shotHit);
                }
            }
            hand.shotTotal = 0f; // no shot half-finishes under a released web
            hand.attached = false;
            hand.flying = false;
            hand.takenIn = 0f;
            hand.tailLen = 0f;
            if (hand.line) hand.line.enabled = false;

            // The release boost applies only when the last attached line goes and the player is
            // airborne.
            bool allFree = !leftHand.attached && !rightHand.attached;
            if (wasAttached && allFree && motor && !motor.Grounded)
                _rb.linearVelocity *= releaseBoost;
        }

        /// <summary>Release both hands; with <paramref name="applyReleaseBoost"/>
        /// false the hand state is cleared without the release boost.</summary>
        public void ReleaseBoth(bool applyReleaseBoost = true)
        {
            if (applyReleaseBoost)
            {
                Release(leftHand);
                Release(rightHand);
                return;
            }
            ClearHand(leftHand);
            ClearHand(rightHand);
        }

        /// <summary>Boost-free half of <see cref="Release"/>.</summary>
        private static void ClearHand(HandState hand)
        {
            hand.shotTotal = 0f;
            hand.attached = false;
            hand.flying = false;
            hand.takenIn = 0f;
            hand.tailLen = 0f;
            if (hand.line) hand.line.enabled = false;
        }

        /// <summary>
        /// Keep a body-anchored hand riding its target: each frame the anchor is
        /// re-read from the body's fixed local point.
        /// </summary>
        private void TickBodyAnchor(HandState hand)
        {
            if (hand.anchorBody == null) return;
            // The body follow is dropped once the hand is idle, goes to a car, or its body is
            // inactive.
            if ((!hand.attached && !hand.flying) || hand.carAttach != null
                || !hand.anchorBody.gameObject.activeInHierarchy)
            {
                hand.anchorBody = null;
                return;
            }
            hand.anchor = hand.anchorBody.TransformPoint(hand.anchorLocal);
        }

        /// <summary>
        /// Keep a car-anchored hand riding its car. A line that does not tow
        /// takes the car's drive-off as slack.
        /// </summary>
        private void TickVehicleAnchor(HandState hand)
        {
            if (hand.carAttach == null) return;
            if (!hand.attached && !hand.flying) { hand.carAttach = null; return; }
            if (!hand.carAttach.Valid) { hand.carAttach = null; return; }
            hand.anchor = SwingVehicleGrab.ToWorld(hand.carAttach, hand.carOff);
            // A car that does not tow adds slack as it drives off, so it never pulls the player
            // along.
            if (hand.attached && !hand.carAttach.Tows)
                hand.ropeLength = Vector3.Distance(_rb.position, hand.anchor);
        }

        /// <summary>A line on this car, either hand.</summary>
        public bool HoldsCar(SwingTraffic.Car car)
        {
            if (car == null) return false;
            return (leftHand.carAttach  != null && leftHand.carAttach.car  == car)
                || (rightHand.carAttach != null && rightHand.carAttach.car == car);
        }

        /// <summary>Is this hand already engaged in a swing or flight.</summary>
        public bool HandBusy(bool left)
        {
            var h = left ? leftHand : rightHand;
            return h.attached || h.flying;
        }

        /// <summary>Where a busy hand is aiming. Returns false when the hand is idle.</summary>
        public bool TryGetAnchor(bool left, out Vector3 anchor)
        {
            var h = left ? leftHand : rightHand;
            anchor = h.anchor;
            return h.attached || h.flying;
        }

        // ---------------------------------------------------------------
        // Line visual: draw a world-space segment wrist↔anchor.
        // ---------------------------------------------------------------

        private void UpdateLineVisual(HandState hand)
        {
            if (!hand.line) return;
            if (!DrawLine(hand))
                SwingWebTip.Hide(hand.tip);
        }

        /// Draws the hand's line; true when the tip is posed this frame.
        private bool DrawLine(HandState hand)
        {
            // A slam draws the lines to the slam points.
            if (!hand.attached && !hand.flying && motor && motor.SlamTimer > 0f)
            {
                hand.line.enabled = true;
                hand.line.positionCount = 2;
                Vector3 from = rig ? rig.GetWristWorld(hand.left) : _rb.position;
                hand.line.SetPosition(0, from);
                hand.line.SetPosition(1, hand.left ? motor.SlamRight : motor.SlamLeft);
                return false;
            }
            if (!hand.attached && !hand.flying)
            {
                hand.line.enabled = false;
                return false;
            }
            hand.line.enabled = true;

            Vector3 wrist = rig ? rig.StrandWrist(hand.left) : transform.position + Vector3.up * 1.4f;
            if (hand.attached)
            {
                var g = hand.left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
                if (g != null && g.Valid)
                {
                    // The anchor follows the grabbed body every frame, and the tether's width
                    // pulses with the opponents' pull phase.
                    hand.anchor = SwingCombatWeb.GrabPoint(g) / 6.76f;
                    float pulse = 0.5f + 0.5f * Mathf.Sin(SwingOpponentAI.WebPullPhase * Mathf.PI * 2f);
                    hand.line.widthMultiplier = lineWidth * (TetherBase + pulse * TetherPulse);
                }
                else
                {
                    hand.line.widthMultiplier = lineWidth;
                }
                if (hand.shotTotal > 0f)
                {
                    Vector3 reached = Vector3.Lerp(wrist, hand.anchor, hand.shotK);
                    hand.line.widthMultiplier = lineWidth;   // no tether while the shot is in the air
                    if (hand.line.positionCount != 2) hand.line.positionCount = 2;
                    hand.line.SetPosition(0, wrist);
                    hand.line.SetPosition(1, reached);
                    // Until the shot moves, there is no tip to pose.
                    if (hand.shotK <= 0f) return false;
                    SwingWebTip.Pose(hand.tip, reached, hand.anchor - wrist,
                        lineWidth, 0f, hand.tipSpin);
                    return true;
                }
                // The climb strand draws only for world lines, never for body tethers.
                if (SwingProceduralRig.Feel5 && (g == null || !g.Valid)
                    && DrawClimbStrand(hand, wrist))
                    return false;
                if (hand.line.positionCount != 2) hand.line.positionCount = 2;
                hand.line.SetPosition(0, wrist);
                hand.line.SetPosition(1, hand.anchor);
                return false;
            }

            hand.line.widthMultiplier = lineWidth;
            if (hand.line.positionCount != 2) hand.line.positionCount = 2;
            // Same ease-out as a release mid-flight, so a line let go carries on from where it was
            // drawn.
            float ft = Mathf.Clamp01(hand.flightTime / Mathf.Max(0.001f, hand.flightTotal));
            float fe = 1f - Mathf.Pow(1f - ft, 2f);
            Vector3 ap = Vector3.Lerp(wrist, hand.anchor, fe);
            hand.line.SetPosition(0, wrist);
            hand.line.SetPosition(1, ap);
            // During the negative fire delay the line is drawn but the tip is hidden.
            if (ft <= 0f) return false;
            SwingWebTip.Pose(hand.tip, ap, hand.anchor - wrist,
                lineWidth, 0f, hand.tipSpin);
            return true;
        }

        /// <summary>The wrist the line is drawn out of this frame.</summary>
        private Vector3 LineWrist(HandState hand)
        {
            if (rig == null) return transform.position + Vector3.up * 1.4f;
            return rig.StrandWrist(hand.left);
        }

        /// <summary>Where the hand's shot is aiming this frame: the live grab
        /// point while the grab is valid, the anchor otherwise.</summary>
        private Vector3 ShotTarget(HandState hand)
        {
            var grab = hand.left ? SwingCombatWeb.GrabL : SwingCombatWeb.GrabR;
            if (grab == null || !grab.Valid) return hand.anchor;
            return SwingCombatWeb.GrabPoint(grab) / 6.76f;
        }

        /// <summary>Walk a committed shot toward its target with an ease-out;
        /// the first time its end reaches an opponent it strikes.</summary>
        private void TickGrabShot(HandState hand, float dt)
        {
            if (hand.shotTotal <= 0f) return;
            // A shot with no attached line is dropped rather than left part done.
            if (!hand.attached) { hand.shotTotal = 0f; return; }   // a released line forgets its shot
            hand.shotT += dt;
            float u = Mathf.Clamp01(hand.shotT / Mathf.Max(0.001f, hand.shotTotal));
            // Ease-out 1 − (1 − u)², the same curve the flying line uses.
            hand.shotK = 1f - (1f - u) * (1f - u);
            if (!hand.shotHit && SwingWebStrike.Instance != null)
            {
                Vector3 from = LineWrist(hand), to = ShotTarget(hand);
                Vector3 f = to - from;
                hand.shotHit = SwingWebStrike.WebHitOpponents(
                    Vector3.Lerp(from, to, hand.shotK) * 6.76f, f.x, f.z);
            }
            if (u >= 1f) { hand.shotTotal = 0f; hand.shotK = 1f; }
        }

        // The climb strand: a hanging tail of the rope taken in, and one wave
        // (thrum) along the line per climb beat.
        private const float ThrumAmp = 0.35f;
        private const float ThrumFade = 0.22f;
        private const float ThrumSpeed = 45f;
        private const float ThrumWidth = 0.18f;
        private const float ThrumWaves = 2.5f;
        private const float ThrumTaut = 0.15f;
        private const int ThrumPoints = 14;
        private const int TailLinks = 9;
        private const float TailMax = 2.6f;
        private const float TailOut = 6f;
        private const float TailIn = 3f;
        private const float TailDrag = 8f;

        private bool DrawClimbStrand(HandState hand, Vector3 wrist)
        {
            // The step is kept at 0.05 s or less so a hitch does not throw the strand.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
            float w = rig ? rig.ClimbPoseWeight : 0f;
            // The tail grows toward the rope taken in, up to 2.6, only while climb-posed and not
            // on a body.
            float want = SwingProceduralRig.TailOn && w > 0.05f && !OnBody(hand)
                ? Mathf.Min(TailMax, hand.takenIn) : 0f;
            hand.tailLen = Mathf.MoveTowards(hand.tailLen, want,
                dt * (want > hand.tailLen ? TailOut : TailIn));
            // One beat per climb effort.
            if (rig && rig.ClimbBeats != hand.thrumBeat)
            {
                // thrumBeat starts at −1, so the first beat seen only syncs and a strand never
                // rings on creation.
                bool sustain = hand.thrumBeat < 0;   // first sample: sync only, never fire
                hand.thrumBeat = rig.ClimbBeats;
                if (!sustain)
                {
                    hand.thrumT = 0f;
                    hand.thrumK = rig.ClimbBeatStrength;
                }
            }
            else hand.thrumT += dt;
            // A ring lasts six fade times, 1.32 s.
            bool ringing = SwingProceduralRig.FeelThrum && hand.thrumT < ThrumFade * 6f;
            bool tail = hand.tailLen > 0.05f;
            if (!tail) hand.tailLive = false;
            if (!ringing && !tail) return false;
            var lr = hand.line;
            if (tail)
            {
                if (hand.tail == null)
                {
                    hand.tail = new Vector3[TailLinks];
                    hand.tailWas = new Vector3[TailLinks];
                }
                float seg = hand.tailLen / (TailLinks - 1);
                // Reseed straight down from the wrist on a fresh tail or a teleport.
                if (!hand.tailLive || (hand.tail[0] - wrist).sqrMagnitude > 25f)
                {
                    for (int i = 0; i < TailLinks; ++i)
                        hand.tailWas[i] = hand.tail[i] = wrist + Vector3.down * (seg * i);
                    hand.tailLive = true;
                }
                if (dt > 0f)
                {
                    // Verlet with drag and gravity.
                    Vector3 grav = Vector3.down
                        * ((motor ? motor.gravity : 9.81f) * dt * dt);
                    float drag = Mathf.Exp(-TailDrag * dt);
                    // The first link is pinned to the wrist with no velocity, so it never drifts.
                    hand.tail[0] = hand.tailWas[0] = wrist;
                    for (int i = 1; i < TailLinks; ++i)
                    {
                        var here = hand.tail[i];
                        hand.tail[i] = here + (here - hand.tailWas[i]) * drag + grav;
                        hand.tailWas[i] = here;
                    }
                    // Distance sweeps: no kink, no wrist stretch.
                    for (int k = 0; k < 6; ++k)
                        for (int i = 1; i < TailLinks; ++i)
                        {
                            var d = hand.tail[i] - hand.tail[i - 1];
                            float dist = d.magnitude;
                            if (dist < 1e-5f) continue;
                            Vector3 stretch = d * ((dist - seg) / dist);
                            // The link next to the wrist moves alone, so the wrist is never
                            // pulled.
                            if (i == 1) hand.tail[i] -= stretch;
                            else { hand.tail[i] -= stretch * 0.5f;
                                   hand.tail[i - 1] += stretch * 0.5f; }
                        }
                    // It only hangs below its wrist.
                    for (int i = 1; i < TailLinks; ++i)
                        if (hand.tail[i].y > wrist.y - 0.03f * i)
                            hand.tail[i].y = wrist.y - 0.03f * i;
                }
            }
            // Tail links without the wrist one, then the line's points; the tail is drawn from its
            // free end up to the wrist, so it is one strip.
            int n = (tail ? TailLinks - 1 : 0) + ThrumPoints + 1;
            int j = 0;
            if (lr.positionCount != n) lr.positionCount = n;
            if (tail)
                for (int i = TailLinks - 1; i >= 1; --i)
                    lr.SetPosition(j++, hand.tail[i]);

            // The line itself, from the wrist to the anchor, with the beat's wave on it.
            Vector3 axis = hand.anchor - wrist;
            float aLen = axis.magnitude;
            Vector3 ringDir = aLen > 1e-4f ? axis / aLen : Vector3.up;
            Vector3 view = aimCamera ? aimCamera.transform.forward : transform.forward;
            Vector3 bend = Vector3.Cross(ringDir, view);
            if (bend.sqrMagnitude < 1e-4f)
                bend = Vector3.Cross(ringDir, Vector3.right);
            bend.Normalize();
            float amp = ringing
                ? ThrumAmp * hand.thrumK * Mathf.Exp(-hand.thrumT / ThrumFade)
                : 0f;
            // The wave front travels along the line in 0.12 to 0.35 s whatever its length.
            float wave = hand.thrumT / Mathf.Clamp(aLen / ThrumSpeed, 0.12f, 0.35f);
            for (int i = 0; i <= ThrumPoints; ++i)
            {
                float s = (float)i / ThrumPoints;
                Vector3 p = wrist + axis * s;
                if (amp > 1e-4f)
                {
                    float off = (s - wave) / ThrumWidth;
                    // A Gaussian packet around the wave front, held to zero at both ends by
                    // sin(πs).
                    p += bend * (amp * Mathf.Exp(-off * off)
                        * Mathf.Sin(Mathf.PI * s)
                        * Mathf.Sin(off * ThrumWaves * Mathf.PI));
                }
                lr.SetPosition(j++, p);
            }
            // The strand thins with the climb's effort.
            lr.widthMultiplier = lineWidth
                * (1f - ThrumTaut * (rig ? rig.ClimbEffort : 0f));
            return true;
        }

        /// <summary>Per-hand swing state.</summary>
        [Serializable]
        public sealed class HandState
        {
            public bool left;
            public bool flying;
            public bool attached;
            public bool fireLock;

            public Vector3 anchor;
            public float ropeLength;
            public float flightTime;
            public float flightTotal;
            public LineRenderer line;

            // How long the web button has been held; read on release to tell a
            // bump from a hurl.
            public float grabT;

            // World-space surface normal the line latched onto.
            public Vector3 anchorNormal;

            // A line cast onto a car: the anchor is re-read through the car's
            // motion every frame.
            public SwingVehicleGrab.Ref carAttach;

            // The anchor's place in the car's own space, latch time.
            public Vector3 carOff;

            // A line on a kinematic body or rider follows it at a fixed local point.
            [NonSerialized] public Transform anchorBody;
            [NonSerialized] public Vector3 anchorLocal;
            // Was on a grabbed body last tick.
            [NonSerialized] public bool onBody;
            // Metres taken in since attach, and the climb strand's tail and thrum.
            [NonSerialized] public float takenIn;
            [NonSerialized] public float tailLen;
            [NonSerialized] public float thrumK;   // current beat's strength
            [NonSerialized] public bool tailLive;  // tail[] holds the current strand
            [NonSerialized] public Vector3[] tail;
            [NonSerialized] public Vector3[] tailWas;

            // The grab shot: the line's end walks out to the grabbed body and
            // strikes once when it gets there.
            [NonSerialized] public float shotT;
            [NonSerialized] public float shotTotal;
            [NonSerialized] public float shotK;
            /// <summary>The tip's roll, degrees, seeded per shot.</summary>
            [NonSerialized] public float tipSpin;
            [NonSerialized] public bool shotHit;
            [NonSerialized] public LineRenderer[] tip;

            /// <summary>
            /// thrumT starts far past the fade, so a new hand does not ring.
            /// </summary>
            [NonSerialized] public float thrumT = 10f;
            [NonSerialized] public int thrumBeat = -1;
        }
    }
}
