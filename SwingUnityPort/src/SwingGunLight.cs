/*
 * Decides whether a spotlight on the gun is on and drives how it looks. Each Step call checks
 * whether the chest point counts as dark, at most once every Look seconds, using space, water,
 * night, a dark room or being below the street, and how much nearby point and spot light reaches
 * it. It then flips the shared dark state with hysteresis, and Apply combines the player's choice,
 * hold keys, Auto and the lock into SwingGunner.LightOn. Shine, given the actual Light, sets its
 * range, angle, cookie and glare-boosted intensity, and records the lens and aim that Shines uses
 * to say how lit any point is. Draw then builds one dynamic world-space mesh of camera-facing dust
 * motes plus a flat glare disc where the beam lands. All of this state is static, and Fresh resets
 * it at subsystem registration.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public static class SwingGunLight
    {
        /// <summary>
        /// When true, the light comes on by itself once the spot counts as dark, unless _his holds
        /// a player choice; Apply reads it every time it runs.
        /// </summary>
        public static bool Auto = true;

        /// <summary>
        /// Picks hard shadows or none; Shine only rewrites the light's shadow settings when this
        /// choice differs from what the light already has.
        /// </summary>
        public static bool Shadows = false;

        /// <summary>
        /// When true, Shine gives the light the procedural cookie with a bright core; when false it
        /// clears the cookie.
        /// </summary>
        public static bool HotCentre = true;

        /// <summary>
        /// Turns the drifting motes off or on; the glare disc is still drawn when it is strong
        /// enough.
        /// </summary>
        public static bool Motes = true;

        /// <summary>
        /// Beam range in metres; Shine gives the light at least 1, and Shines returns zero beyond
        /// it.
        /// </summary>
        public static float Reach = 24f;

        /// <summary>
        /// Full cone angle in degrees; Shine and Draw clamp it to 5–160 before use, while Shines
        /// uses it as set.
        /// </summary>
        public static float Cone = 40f;

        /// <summary>
        /// Base intensity before the glare boost; negative values act as zero.
        /// </summary>
        public static float Brightness = 2.4f;

        /// <summary>
        /// Scales both the intensity boost and the glare disc; negative values act as zero.
        /// </summary>
        public static float Glare = 1f;

        /// <summary>
        /// Distance in metres, at least 1, at which the reference lamp is measured; Measure divides
        /// local light by that amount to get Seen.
        /// </summary>
        public static float LampNear = 14f;

        /// <summary>
        /// Multiplies positions before the ocean, island and street-height queries, and scales
        /// UnderStreet the same way.
        /// </summary>
        private const float U = 6.76f;

        /// <summary>
        /// Measure treats SwingTimeOfDay.LampNight at or above this as night.
        /// </summary>
        private const float NightAt = 0.55f;

        /// <summary>
        /// How far below the street, in unscaled position units, a point must be to count as
        /// underground.
        /// </summary>
        private const float UnderStreet = 2f;

        /// <summary>
        /// By day, water only counts as dark if the point this far higher is also under water.
        /// </summary>
        private const float DeepM = 4f;

        /// <summary>
        /// Seconds of unscaled time between darkness samples; Draw also uses it as the nearest
        /// distance from the camera at which a mote is drawn.
        /// </summary>
        private const float Look = 0.25f;

        /// <summary>
        /// Seconds of unbroken dark samples needed to turn the state dark.
        /// </summary>
        private const float OnAfter = 0.75f;

        /// <summary>
        /// Seconds of unbroken lit samples needed to turn it back; at twice OnAfter, a short patch
        /// of light does not switch the state.
        /// </summary>
        private const float OffAfter = 1.5f;

        /// <summary>
        /// Seconds between rescans of the scene's lights in Local; Draw also uses it to centre the
        /// mote cube this far ahead of the lens.
        /// </summary>
        private const float Relist = 2.5f;

        /// <summary>
        /// Share of the half-cone angle that forms the hot core: with Cone 40 the core reaches 6.6°
        /// either side of the axis. The cookie uses it as the core radius on its −1..1 grid.
        /// </summary>
        private const float HotShare = 0.33f;

        private const float GlareNear = 0.5f;

        /// <summary>
        /// Glare is full at GlareNear or closer and zero at this distance or beyond, easing between
        /// them through Smooth.
        /// </summary>
        private const float GlareFrom = 3f;

        /// <summary>
        /// With 1, full glare doubles the base intensity.
        /// </summary>
        private const float GlareBoost = 1f;

        private const float GlareCard = 0.55f;

        private const float TeachFor = 6f;

        /// <summary>
        /// PlayerPrefs key set to 1 after the prompt's first showing, so it starts only once per
        /// stored preferences.
        /// </summary>
        private const string ToldKey = "swing.told.gunlight";

        /// <summary>
        /// Motes drawn with the lens under water; MoteDry is the count out of water. The mesh holds
        /// MoteN quads plus one for the glare disc.
        /// </summary>
        private const int MoteN = 360;

        private const int MoteDry = 120;

        /// <summary>
        /// Side in metres of the cube the motes wrap inside.
        /// </summary>
        private const float MoteBox = 5f;

        /// <summary>
        /// Ray length for the glare test, and the farthest distance along the beam at which a mote
        /// is drawn.
        /// </summary>
        private const float MoteFar = 4.2f;

        /// <summary>
        /// Turns a mote's or the disc's size into its quad half-extent.
        /// </summary>
        private const float QuadK = 3.3f;

        private static readonly Color Colour = new Color(1f, 0.94f, 0.82f);

        /// <summary>
        /// The player's own choice: 1 on, −1 off, 0 none. With 0, hold keys and Auto decide.
        /// </summary>
        private static int _his;

        /// <summary>
        /// Dark state after hysteresis; read by Apply, DarkHere and Draw's mote strength.
        /// </summary>
        private static bool _dark;

        /// <summary>
        /// When true, the next time the light becomes shown this flag is spent instead of starting
        /// the teach prompt.
        /// </summary>
        private static bool _quietOn;

        /// <summary>
        /// Whether the light was shown on the previous Step, so Step can see it becoming shown.
        /// </summary>
        private static bool _wasOn;

        /// <summary>
        /// Seconds of consecutive dark samples; a lit sample resets it, and _litFor mirrors it for
        /// lit samples.
        /// </summary>
        private static float _darkFor;

        private static float _litFor;

        private static float _nextLook;

        /// <summary>
        /// Local light at the chest as a share of the reference lamp; 1 whenever the setting is not
        /// a dark one.
        /// </summary>
        private static float _seen;

        /// <summary>
        /// Cached scene lights, rescanned at most every Relist seconds; entries destroyed since the
        /// scan are skipped.
        /// </summary>
        private static Light[] _lights;

        private static Texture2D _cookie;

        private static Mesh _mesh;

        private static Material _mat;

        /// <summary>
        /// Set once material creation has been tried, so a missing material or shader is looked for
        /// only once.
        /// </summary>
        private static bool _matTried;

        /// <summary>
        /// Quads in the mesh: MoteN motes plus one glare disc.
        /// </summary>
        private static int _cap;

        /// <summary>
        /// Vertex positions and colours, rewritten by each Draw and pushed to the mesh.
        /// </summary>
        private static Vector3[] _pos;

        private static Color[] _col;

        /// <summary>
        /// Each mote's place in the cube, as fractions 0..1 per axis.
        /// </summary>
        private static Vector3[] _seed;

        /// <summary>
        /// Per-mote drift in metres per second out of water; _wet holds the same under water.
        /// </summary>
        private static Vector3[] _dry;

        private static Vector3[] _wet;

        private static float[] _phase;

        private static float[] _rate;

        private static float[] _size;

        /// <summary>
        /// Camera eye, camera forward, and the running bounds minimum and maximum for the current
        /// Draw.
        /// </summary>
        private static Vector3 _eye;

        private static Vector3 _cf;

        private static Vector3 _lo;

        private static Vector3 _hi;

        /// <summary>
        /// Keys holding the light on; a non-empty set turns it on in Apply unless _his holds a
        /// player choice.
        /// </summary>
        private static readonly HashSet<string> _force = new HashSet<string>();

        /// <summary>
        /// Time of the previous sample, or −1 before the first.
        /// </summary>
        private static float _lastLook = -1f;

        /// <summary>
        /// Unscaled time until which the teach prompt is shown; −1 means none.
        /// </summary>
        private static float _teachUntil = -1f;

        /// <summary>
        /// Frame of the last Shine; it starts low enough for Lit to be false.
        /// </summary>
        private static int _litFrame = -10;

        private static float _lightsAt = -99f;

        /// <summary>
        /// Reads the shared flag, which can be true while the gun is put away; Step's shown state
        /// also needs the gun out.
        /// </summary>
        public static bool On
        {
            get
            {
                return SwingGunner.LightOn;
            }
        }

        /// <summary>
        /// True when Shine ran this frame or the one before; Shines returns zero otherwise.
        /// </summary>
        public static bool Lit
        {
            get
            {
                return _litFrame >= Time.frameCount - 1;
            }
        }

        /// <summary>
        /// Lens position and beam direction from the last Shine; Shines measures from them.
        /// </summary>
        public static Vector3 LensAt { get; private set; }

        public static Vector3 Aim { get; private set; } = Vector3.forward;

        public static bool DarkHere
        {
            get
            {
                return _dark;
            }
        }

        public static bool Forced
        {
            get
            {
                return _force.Count > 0;
            }
        }

        /// <summary>
        /// Latest ratio from Measure; 1 when the setting is not dark.
        /// </summary>
        public static float Seen
        {
            get
            {
                return _seen;
            }
        }

        /// <summary>
        /// Reason named by the latest sample's darkness test; set on every sample and logged when
        /// the state turns dark.
        /// </summary>
        private static string Why = "";

        /// <summary>
        /// Resets the runtime state at subsystem registration, before the first scene loads. A
        /// session therefore starts with no player choice, no hold keys, not dark and fresh caches,
        /// even when static fields survive from an earlier session. The public settings keep their
        /// values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _force.Clear();
            _his = 0;
            _wasOn = (_quietOn = (_dark = false));
            _seen = (_nextLook = (_litFor = (_darkFor = 0f)));
            _lastLook = -1f;
            _teachUntil = -1f;
            _litFrame = -10;
            _lights = null;
            _lightsAt = -99f;
            _mesh = null;
            _mat = null;
            _matTried = false;
            _cookie = null;
            _cap = 0;
        }

        /// <summary>
        /// Flips the current flag, so a light that holds or Auto turned on becomes an explicit off.
        /// </summary>
        public static void Toggle()
        {
            Set(!SwingGunner.LightOn);
        }

        /// <summary>
        /// Records an explicit choice, which outranks hold keys and Auto in Apply; it does nothing
        /// while the light is locked. Clearing _quietOn lets the teach prompt follow a manual
        /// switch-on.
        /// </summary>
        public static void Set(bool on)
        {
            if (SwingGunner.LightLocked)
            {
                return;
            }
            _his = (on ? 1 : (-1));
            _quietOn = false;
            Apply();
            Debug.Log("[SWING] gun light " + (on ? "on" : "off"));
        }

        /// <summary>
        /// Switches the light on as an explicit choice. If it was off, the next showing is quiet,
        /// so this switch-on starts no teach prompt.
        /// </summary>
        internal static void MissionDefault()
        {
            if (SwingGunner.LightLocked)
            {
                return;
            }
            _quietOn = !SwingGunner.LightOn;
            _his = 1;
            Apply();
        }

        /// <summary>
        /// Adds a hold key; a null or empty key is stored as "section". Only a key added to an
        /// empty set acts: it clears an explicit off so the hold can light the beam, then applies.
        /// A repeated key or a second key just joins the set, and an explicit on stays.
        /// </summary>
        public static void ForceOn(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = "section";
            }
            // Taken before Add, because Add changes the count.
            bool was = _force.Count > 0;
            if (!_force.Add(key) || was)
            {
                return;
            }
            if (_his < 0)
            {
                _his = 0;
            }
            Apply();
            Debug.Log("[SWING] gun light · held on by " + key);
        }

        /// <summary>
        /// Removes a hold key and reapplies; empty or unknown keys do nothing. The light goes off
        /// only once the set is empty and neither a player choice nor Auto darkness keeps it on.
        /// </summary>
        public static void Release(string key)
        {
            if (string.IsNullOrEmpty(key) || !_force.Remove(key))
            {
                return;
            }
            Apply();
            if (_force.Count == 0)
            {
                Debug.Log("[SWING] gun light · let go by " + key);
            }
        }

        /// <summary>
        /// Drops every hold at once and reapplies, without logging.
        /// </summary>
        public static void ReleaseAll()
        {
            if (_force.Count == 0)
            {
                return;
            }
            _force.Clear();
            Apply();
        }

        /// <summary>
        /// Returns 0..1 for how strongly the last beam lights a point. It is zero when nothing was
        /// shone this frame or the last, at the lens itself, beyond Reach, or outside the
        /// half-cone. Otherwise it is a smoothstep from the cone edge to the hot core, times the
        /// rig's falloff, times 1.05, clamped. With Cone 40 the edge is cos 20° ≈ 0.940 and the
        /// core cos 6.6° ≈ 0.993, so a point 15° off axis (cos 0.966) gets t ≈ 0.49 and a ramp of ≈
        /// 0.48 before falloff.
        /// </summary>
        public static float Shines(Vector3 at)
        {
            if (!Lit)
            {
                return 0f;
            }
            Vector3 d = at - LensAt;
            float dist = d.magnitude;
            if (dist < 0.001f || dist > Reach)
            {
                return 0f;
            }
            float cos = Vector3.Dot(
                d / dist,
                Aim);
            float outer = Mathf.Cos(Cone * 0.5f * (Mathf.PI / 180f));
            if (cos <= outer)
            {
                return 0f;
            }
            float inner = Mathf.Cos(
                Cone * 0.5f
                    * HotShare
                    * (Mathf.PI / 180f));
            return
                Mathf.Clamp01(
                    Smooth(outer, inner, cos)
                        * SwingLightRig.UnityAttenuation(dist, Reach)
                        * 1.05f);
        }

        /// <summary>
        /// Sets the shared flag in priority order. The lock forces it off, then an explicit choice
        /// in _his wins, otherwise any hold key, or Auto while dark, turns it on. Example: _his 0,
        /// no keys, Auto on and dark gives on; Set(false) then makes _his −1 and the light off
        /// although it is still dark.
        /// </summary>
        private static void Apply()
        {
            SwingGunner.LightOn =
                !SwingGunner.LightLocked
                    && (
                        _his != 0
                            ? _his > 0
                            : _force.Count > 0
                                || (Auto && _dark));
        }

        /// <summary>
        /// Samples darkness when one is due, reads the toggle key, reapplies, then runs the teach
        /// prompt. chest is the point sampled; gunOut decides whether the light is shown; keys
        /// allows the keyboard toggle; me and mine are left out of the local-light sum.
        /// </summary>
        internal static void Step(
            Vector3 chest,
            bool gunOut,
            bool keys,
            Transform me,
            Light mine)
        {
            // Unscaled time keeps sampling and the teach window at real speed whatever the time
            // scale is.
            float now = Time.unscaledTime;
            if (now >= _nextLook)
            {
                // Each sample counts the real time since the last one, capped at 0.5 s so one long
                // stall cannot meet OnAfter or OffAfter alone; the first counts as one Look. At
                // 0.25 s steps, three dark samples reach 0.75 s.
                float span =
                    _lastLook < 0f
                        ? Look
                        : Mathf.Min(
                            now - _lastLook,
                            0.5f);
                _lastLook = now;
                _nextLook = now + Look;
                // A dark sample lengthens the dark run and zeroes the lit run, and the reverse, so
                // only unbroken runs count.
                if (Measure(chest, me, mine))
                {
                    _darkFor += span;
                    _litFor = 0f;
                }
                else
                {
                    _litFor += span;
                    _darkFor = 0f;
                }
                // Turning dark forgets an explicit off, so Auto can light the beam; an explicit on
                // is kept.
                if (!_dark && _darkFor >= OnAfter)
                {
                    _dark = true;
                    if (_his < 0)
                    {
                        _his = 0;
                    }
                    // Logged only when the change can actually move the light.
                    if (
                        Auto
                        && !SwingGunner.LightLocked
                    )
                    {
                        Debug.Log(
                            "[SWING] gun light · dark here ("
                                + Why
                                + ", "
                                + _seen.ToString("0.00")
                                + " of a lamp)");
                    }
                }
                else if (
                    _dark
                    && _litFor >= OffAfter
                )
                {
                    _dark = false;
                    if (
                        Auto
                        && !SwingGunner.LightLocked
                    )
                    {
                        Debug.Log(
                            "[SWING] gun light · light here ("
                                + _seen.ToString("0.00")
                                + " of a lamp)");
                    }
                }
            }
            // The digit-4 toggle needs keys allowed, the gun out and the light unlocked, and plays
            // a click.
            if (keys
                && gunOut
                && !SwingGunner.LightLocked
                && FourPressed())
            {
                Toggle();
                SwingSfx.Ui("lamp_click");
            }
            // Reapplying on every call picks up changes to Auto, the lock, holds and darkness made
            // since the last call.
            Apply();
            bool shown =
                SwingGunner.LightOn && gunOut;
            // On becoming shown, a pending quiet flag is spent instead of teaching; otherwise, on
            // the first showing recorded in PlayerPrefs, a TeachFor-second prompt window opens.
            if (shown && !_wasOn)
            {
                if (_quietOn)
                {
                    _quietOn = false;
                }
                else if (
                    PlayerPrefs.GetInt(
                        ToldKey,
                        0
                    )
                        == 0
                )
                {
                    PlayerPrefs.SetInt(ToldKey, 1);
                    _teachUntil = now + TeachFor;
                    Debug.Log(
                        "[SWING] gun light · taught (once)"
                    );
                }
            }
            _wasOn = shown;
            // The prompt is posted on every call while shown within the window; putting the gun
            // away hides it, but the window keeps running.
            if (shown && now < _teachUntil)
            {
                SwingHud.Prompt(
                    TeachAsk(),
                    SwingHud.Pri.Teach
                );
            }
        }

        /// <summary>
        /// Builds the teach prompt: on a pad, hold RB and press D-pad down; otherwise, press 4.
        /// </summary>
        private static SwingAsk TeachAsk()
        {
            // The explainer only appears while the gun is out, so
            // "tidy the gun away first" would be noise on top of the
            // one about the light.
            return
                SwingPrompt.Pad
                    ? SwingAsk.Hold(
                        SwingBtn.RB,
                        null,
                        "FLASHLIGHT"
                    )
                        .And(
                            SwingBtn.DPadDown, null, SwingGesture.Press
                        )
                    : SwingAsk.Press(
                        SwingBtn.None,
                        "4",
                        "FLASHLIGHT"
                    );
        }

        private static bool FourPressed()
        {
            // False when there is no current keyboard.
            Keyboard kb = Keyboard.current;
            return
                kb != null
                    && kb.digit4Key
                        .wasPressedThisFrame;
        }

        /// <summary>
        /// Sets up the given Light for this frame and records the beam for Shines. Range, angle and
        /// colour are written on every call; shadows and cookie only when they differ. A ray up to
        /// MoteFar finds the surface ahead. Its distance sets the glare, which brightens the light
        /// and feeds the disc that Draw adds with the motes.
        /// </summary>
        internal static void Shine(
            Light l,
            Vector3 lens,
            Vector3 fwd
        )
        {
            if (l == null)
            {
                return;
            }
            // Marks this frame, so Lit holds through the next one.
            _litFrame = Time.frameCount;
            LensAt = lens;
            Aim = fwd;
            l.range = Mathf.Max(1f, Reach);
            l.spotAngle = Mathf.Clamp(Cone, 5f, 160f);
            l.color = Colour;
            LightShadows want =
                Shadows
                    ? LightShadows.Hard
                    : LightShadows.None;
            // Near plane and strength are set only along with a change of shadow mode.
            if (l.shadows != want)
            {
                l.shadows = want;
                l.shadowNearPlane = 0.2f;
                l.shadowStrength = 0.85f;
            }
            Texture2D cookie =
                HotCentre ? Cookie() : null;
            if (l.cookie != cookie)
            {
                l.cookie = cookie;
            }
            float hit = float.PositiveInfinity;
            Vector3 hitPoint = Vector3.zero;
            Vector3 hitNormal = Vector3.up;
            bool movable = false;
            // The mask ~4 leaves out layer 2, Unity's Ignore Raycast layer, and trigger colliders
            // are ignored.
            if (
                Physics.Raycast(
                    lens,
                    fwd,
                    out RaycastHit h,
                    MoteFar,
                    ~4,
                    QueryTriggerInteraction.Ignore
                )
            )
            {
                hit = h.distance;
                hitPoint = h.point;
                hitNormal = h.normal;
                Rigidbody body = h.rigidbody;
                // A hit with no rigidbody or a kinematic one passes its glare to the disc; a
                // non-kinematic body still boosts intensity but gets no disc.
                movable =
                    body == null
                        || body.isKinematic;
            }
            // Glare is 1 at GlareNear or closer, and 0 at GlareFrom or beyond or with no hit; a
            // hit at 1.75 m gives 0.5.
            float glare =
                float.IsInfinity(hit)
                    ? 0f
                    : 1f
                        - Smooth(
                            GlareNear,
                            GlareFrom,
                            hit
                        );
            // With defaults, a hit at 1.75 m gives 2.4 × 1.5 = 3.6, and one at 0.5 m gives 4.8.
            l.intensity =
                Mathf.Max(0f, Brightness)
                    * (
                        1f
                        + GlareBoost
                            * Mathf.Max(0f, Glare)
                            * glare
                    );
            Draw(
                lens,
                fwd,
                hit,
                hitPoint,
                hitNormal,
                movable ? glare : 0f
            );
        }

        /// <summary>
        /// Returns whether this sample counts as dark, and updates _seen. It first decides whether
        /// the setting can be dark, in this order: space never; under water when it is night or the
        /// water reaches DeepM higher; night; a dark room per SwingEyeShine; otherwise below the
        /// street. If it can, local light is compared with the reference lamp seen from LampNear
        /// away.
        /// </summary>
        private static bool Measure(
            Vector3 p,
            Transform me,
            Light mine
        )
        {
            if (SwingSpace.InSpace)
            {
                _seen = 1f;
                return false;
            }
            bool dark;
            if (SwingWaterRounds.Under(p))
            {
                dark =
                    SwingTimeOfDay.LampNight
                        >= NightAt
                        || SwingWaterRounds.Under(
                            p + Vector3.up * DeepM
                        );
                Why = "under the water";
            }
            else if (
                SwingTimeOfDay.LampNight
                    >= NightAt
            )
            {
                dark = true;
                Why = "night";
            }
            else if (SwingEyeShine.Dark
                >= 0.5f)
            {
                dark = true;
                Why = "a dark room";
            }
            else
            {
                dark = Underground(p);
                Why = "under the street";
            }
            if (!dark)
            {
                _seen = 1f;
                return false;
            }
            // Reference brightness: the rig lamp at unit intensity times its falloff at LampNear
            // metres within its own range, times a fixed factor.
            float lampAt =
                SwingLightRig.Lamp.Intensity(1f)
                    * SwingLightRig.UnityAttenuation(
                        Mathf.Max(1f, LampNear),
                        SwingLightRig.Lamp.RangeMetres
                    )
                    * 0.948f;
            // The floor on the divisor keeps the ratio finite if the reference comes out zero.
            _seen =
                Local(p, me, mine)
                    / Mathf.Max(1e-5f, lampAt);
            // Hysteresis on the ratio: while lit, a sample is dark below 0.8 of a lamp; once dark,
            // it takes 1.25 or more to read as lit. A ratio of 1.0 therefore keeps whichever state
            // holds.
            return _seen < (_dark ? 1.25f : 0.8f);
        }

        /// <summary>
        /// True when p is over land or an island surface and more than UnderStreet below the street
        /// height there, all compared after scaling by U. Example: street height 10 and p.y −1 give
        /// −6.76, below 10 − 13.52 = −3.52, so underground.
        /// </summary>
        private static bool Underground(
            Vector3 p
        )
        {
            float wx = p.x * U;
            float wz = p.z * U;
            // Over open water there is no street, so the result is false.
            if (
                !SwingOcean.IsLand(wx, wz)
                && !SwingIslands.SurfaceAt(
                    wx,
                    wz,
                    out _
                )
            )
            {
                return false;
            }
            float street =
                SwingCityBoxes
                    .StreetSurfaceHeightAt(
                        wx,
                        wz
                    );
            return p.y * U
                < street
                    - UnderStreet * U;
        }

        /// <summary>
        /// Sums the light reaching p from active point and spot lights: intensity times the rig's
        /// falloff, a spot-edge ramp and the Rec. 709 luma of the colour. mine and any light under
        /// me are left out. The list is rescanned at most every Relist seconds, so a light created
        /// after a scan counts only from the next one.
        /// </summary>
        private static float Local(
            Vector3 p,
            Transform me,
            Light mine
        )
        {
            float now = Time.unscaledTime;
            if (
                _lights == null
                    || now - _lightsAt > Relist
            )
            {
                _lights =
                    Object.FindObjectsByType<Light>(
                        FindObjectsSortMode
                            .None
                    );
                _lightsAt = now;
            }
            float sum = 0f;
            for (int i = 0; i < _lights.Length; i++)
            {
                Light l = _lights[i];
                // Destroyed lights compare equal to null under Unity's object equality, so they
                // are skipped.
                if (l == null || l == mine)
                {
                    continue;
                }
                if (!l.isActiveAndEnabled)
                {
                    continue;
                }
                LightType t = l.type;
                if (
                    t != LightType.Point
                    && t != LightType.Spot
                )
                {
                    continue;
                }
                float k = l.intensity;
                if (k <= 0.001f)
                {
                    continue;
                }
                Transform tr =
                    l.transform;
                Vector3 d = p - tr.position;
                float reach = l.range;
                float rr =
                    d.sqrMagnitude;
                // Squared distances keep the range test free of a square root; the root is taken
                // only for lights in range.
                if (rr >= reach * reach)
                {
                    continue;
                }
                if (
                    me != null
                    && tr.IsChildOf(me)
                ) // its own light
                {
                    continue;
                }
                float dist =
                    Mathf.Sqrt(rr);
                float fall =
                    SwingLightRig
                        .UnityAttenuation(
                            dist,
                            reach
                        );
                if (t == LightType.Spot)
                {
                    // Cosine between the spot's forward and the direction to p; at the light's own
                    // position it counts as on axis.
                    float cos =
                        dist > 0.001f
                            ? Vector3
                                .Dot(
                                    tr.forward,
                                    d / dist
                                )
                            : 1f;
                    float outer =
                        Mathf.Cos(
                            l
                                .spotAngle
                                * 0.5f
                                * (
                                    Mathf.PI
                                        / 180f
                                )
                        );
                    if (cos <= outer)
                    {
                        continue;
                    }
                    // Inside the cone, strength ramps up across the outer quarter of the cosine
                    // span. With spotAngle 60 the edge is cos 30° ≈ 0.866, and full strength
                    // starts at cos ≈ 0.900, about 26° off axis.
                    fall *=
                        Mathf.Clamp01(
                            (
                                cos
                                    - outer
                            )
                            / Mathf.Max(
                                1e-3f,
                                (
                                    1f
                                    - outer
                                )
                                    * 0.25f
                            )
                        );
                }
                Color c =
                    l.color;
                // Colour counts as Rec. 709 luma, so a green light weighs far more than a blue one
                // of equal intensity.
                sum +=
                    k
                        * fall
                        * (
                            0.2126f
                                * c.r
                            + 0.7152f
                                * c.g
                            + 0.0722f
                                * c.b
                        );
            }
            return sum;
        }

        /// <summary>
        /// Builds once and caches a 64 × 64 linear texture whose alpha is the beam shape. That
        /// shape is a Gaussian core of radius HotShare plus a 0.3 shelf that fades between radius
        /// 0.6 and 0.96, cut to zero from 0.97. The centre gets 1.0 (255), r 0.33 about 0.7e⁻¹ +
        /// 0.3 ≈ 0.56, and r 0.8 about 0.13.
        /// </summary>
        private static Texture2D Cookie()
        {
            if (_cookie != null)
            {
                return
                    _cookie;
            }
            const int G = 64;
            Texture2D cookie =
                new Texture2D(
                    G,
                    G,
                    TextureFormat
                        .RGBA32,
                    false,
                    true
                )
                {
                    name =
                        "His gun light's beam",
                };
            cookie.wrapMode =
                TextureWrapMode.Clamp;
            cookie.filterMode =
                FilterMode.Bilinear;
            // Kept out of the hierarchy and not saved with the scene.
            cookie.hideFlags =
                HideFlags.HideAndDontSave;
            _cookie = cookie;
            Color32[]
                px =
                    new Color32[
                        G * G
                    ];
            for (
                int gy = 0;
                gy < G;
                gy++
            )
            {
                for (
                    int gx = 0;
                    gx < G;
                    gx++
                )
                {
                    // Pixel centres map to −1..1 across the texture, so r is 1 at the middle of
                    // each edge and the corners lie past the cutoff.
                    float cx =
                        (gx + 0.5f)
                            / G * 2f
                            - 1f;
                    float cy =
                        (gy + 0.5f)
                            / G * 2f
                            - 1f;
                    float r =
                        Mathf.Sqrt(
                            cx * cx
                                + cy * cy
                        );
                    float rr =
                        r
                        / HotShare;
                    float plate =
                        r >= 0.97f
                            ? 0f
                            : 0.7f
                                * Mathf.Exp(
                                    -rr * rr
                                )
                            + 0.3f
                                * (
                                    1f
                                    - Smooth(
                                        0.6f,
                                        0.96f,
                                        r
                                    )
                                );
                    px[
                        gy * G + gx
                    ] = new Color32(
                        255,
                        255,
                        255,
                        (byte)Mathf.RoundToInt(
                            Mathf.Clamp01(
                                plate
                            ) * 255f
                        )
                    );
                }
            }
            _cookie.SetPixels32(px);
            // No mipmaps are updated, and the CPU copy is released, so the pixels cannot be read
            // back afterwards.
            _cookie.Apply(
                false,
                true
            );
            return _cookie;
        }

        /// <summary>
        /// Creates, on first need, the mote material and the mesh with its per-mote random data. It
        /// returns false when no material can be made, and after one failed try it never tries
        /// again.
        /// </summary>
        private static bool Ready()
        {
            if (_mat == null)
            {
                if (_matTried)
                {
                    return false;
                }
                _matTried = true;
                // Prefer the instanced artwork; fall back to the plain glow.
                Material source =
                    Resources.Load<Material>(
                        "Instancing/BoatGlowInstanced"
                    );
                // The loaded material is copied, so the property changes below do not touch the
                // asset.
                if (source != null)
                {
                    _mat =
                        new Material(
                            source
                        );
                }
                else
                {
                    Shader sh =
                        Shader.Find(
                            "Swing/BoatGlow"
                        );
                    if (sh != null)
                    {
                        _mat =
                            new Material(
                                sh
                            );
                    }
                }
                if (_mat == null)
                {
                    Debug.LogWarning(
                        "[SWING] gun light · "
                            + "Swing/BoatGlow is not there: no motes, "
                            + "no glare disc"
                    );
                    return false;
                }
                _mat.name =
                    "His gun light's motes";
                _mat.SetFloat(
                    "_Intensity",
                    1f
                );
                _mat.SetFloat(
                    "_PixelSize",
                    0f
                );
            }
            if (_mesh == null)
            {
                // One quad per mote plus one for the glare disc; Draw keeps the last slot for the
                // disc.
                int cards = MoteN + 1;
                _cap = cards;
                int v = cards * 4;
                _pos =
                    new Vector3[
                        v
                    ];
                _col =
                    new Color[
                        v
                    ];
                Vector2[]
                    c1 =
                        new Vector2[
                            v
                        ];
                Vector2[]
                    c2 =
                        new Vector2[
                            v
                        ];
                Vector3[]
                    no =
                        new Vector3[
                            v
                        ];
                int[]
                    tri =
                        new int[
                            cards * 6
                        ];
                // Every vertex gets the same second UV, (0, −2); the first UV holds the corner at
                // ±1.
                Vector2 off =
                    new Vector2(
                        0f,
                        -2f
                    );
                for (
                    int q = 0;
                    q < cards;
                    q++
                )
                {
                    int b =
                        q * 4;
                    int t =
                        q * 6;
                    c1[b] =
                        new Vector2(
                            -1f,
                            -1f
                        );
                    c1[b + 1] =
                        new Vector2(
                            1f,
                            -1f
                        );
                    c1[b + 2] =
                        new Vector2(
                            1f,
                            1f
                        );
                    c1[b + 3] =
                        new Vector2(
                            -1f,
                            1f
                        );
                    c2[b] =
                        c2[b + 1] =
                            c2[
                                b + 2
                            ] =
                                c2[
                                    b + 3
                                ] =
                                    off;
                    no[b] =
                        no[b + 1] =
                            no[
                                b + 2
                            ] =
                                no[
                                    b + 3
                                ] =
                                    Vector3
                                        .up;
                    // Two triangles per quad, 0-1-2 and 0-2-3, matching Card's corner order.
                    tri[t] =
                        b;
                    tri[t + 1] =
                        b + 1;
                    tri[t + 2] =
                        b + 2;
                    tri[t + 3] =
                        b;
                    tri[t + 4] =
                        b + 2;
                    tri[t + 5] =
                        b + 3;
                }
                _mesh =
                    new Mesh
                    {
                        name =
                            "His gun light's motes",
                        hideFlags =
                            HideFlags
                                .HideAndDontSave,
                    };
                // Marked dynamic because positions and colours are rewritten by each Draw.
                _mesh.MarkDynamic();
                _mesh.vertices =
                    _pos;
                _mesh.normals =
                    no;
                _mesh.uv =
                    c1;
                _mesh.uv2 =
                    c2;
                _mesh.colors =
                    _col;
                _mesh.triangles =
                    tri;
                // A fixed seed gives the same mote layout every run.
                System.Random rnd =
                    new System.Random(
                        1127
                    );
                float R() =>
                    (float)rnd
                        .NextDouble();
                _seed =
                    new Vector3[
                        MoteN
                    ];
                _dry =
                    new Vector3[
                        MoteN
                    ];
                _wet =
                    new Vector3[
                        MoteN
                    ];
                _phase =
                    new float[
                        MoteN
                    ];
                _rate =
                    new float[
                        MoteN
                    ];
                _size =
                    new float[
                        MoteN
                    ];
                for (
                    int i = 0;
                    i < MoteN;
                    i++
                )
                {
                    _seed[
                        i
                    ] =
                        new Vector3(
                            R(),
                            R(),
                            R()
                        );
                    // Out of water, motes drift slowly: ±0.04 m/s sideways and −0.018 to +0.012
                    // m/s vertically, so most of them sink.
                    _dry[
                        i
                    ] =
                        new Vector3(
                            (
                                R()
                                - 0.5f
                            )
                                * 0.08f,
                            (
                                R()
                                - 0.6f
                            )
                                * 0.03f,
                            (
                                R()
                                - 0.5f
                            )
                                * 0.08f
                        );
                    // Under water they move more: ±0.06 m/s sideways and −0.021 to +0.039 m/s
                    // vertically, so most of them rise.
                    _wet[
                        i
                    ] =
                        new Vector3(
                            (
                                R()
                                - 0.5f
                            )
                                * 0.12f,
                            (
                                R()
                                - 0.35f
                            )
                                * 0.06f,
                            (
                                R()
                                - 0.5f
                            )
                                * 0.12f
                        );
                    // Phase covers a full turn, rate runs 0.6 to 2.8 radians per second, and the
                    // size factor runs 0.6 to 1.4.
                    _phase[
                        i
                    ] =
                        R()
                        * 6.2832f;
                    _rate[
                        i
                    ] =
                        0.6f
                        + R()
                            * 2.2f;
                    _size[
                        i
                    ] =
                        0.6f
                        + R()
                            * 0.8f;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the shared mesh in world space with mote billboards and the optional glare disc,
        /// then queues it for this frame without shadows. Quads fill from index 0 upward; leftover
        /// slots collapse to the lens with clear colour, and the bounds follow every vertex
        /// written. h is the hit distance (infinity with no hit), hp and hn are the hit point and
        /// normal, and glare is the disc amount.
        /// </summary>
        private static void Draw(
            Vector3 lens,
            Vector3 fwd,
            float h,
            Vector3 hp,
            Vector3 hn,
            float glare
        )
        {
            bool motesOn = Motes;
            float cardAmt =
                GlareCard
                * Mathf.Max(0f, Glare)
                * glare;
            // Nothing is drawn when motes are off and the disc would fall below 0.01.
            if (!motesOn
                && cardAmt < 0.01f)
            {
                return;
            }
            Camera cam =
                Camera.main;
            if (
                cam == null
                || !Ready()
            )
            {
                return;
            }
            Transform ct =
                cam.transform;
            _eye = ct.position;
            _cf = ct.forward;
            Vector3 plRight =
                ct.right;
            Vector3 plUp =
                ct.up;
            // Bounds start inverted, so the first Grow sets both ends.
            _lo =
                new Vector3(
                    float.MaxValue,
                    float.MaxValue,
                    float.MaxValue
                );
            _hi =
                -_lo;
            // World height of one pixel at one metre from the camera; a 60° field over 1080 pixels
            // gives 2 × tan 30° / 1080 ≈ 0.00107 m.
            float pix =
                2f
                * Mathf.Tan(
                    Mathf.Clamp(
                        cam.fieldOfView,
                        1f,
                        179f
                    )
                        * 0.5f
                        * (
                            Mathf.PI
                            / 180f
                        )
                )
                / Mathf.Max(
                    1,
                    cam.pixelHeight
                );
            int used = 0;
            if (motesOn)
            {
                // A lens under water picks the larger, denser and steadier mote set and the wet
                // drift.
                bool wet =
                    SwingWaterRounds.Under(
                        lens
                    );
                int want =
                    wet
                        ? MoteN
                        : MoteDry;
                // Overall mote strength is 0.7 dry or 0.5 wet while dark, and 0.4 of that
                // otherwise, e.g. 0.28 dry when not dark.
                float dark =
                    (
                        wet
                            ? 0.5f
                            : 0.7f
                    )
                    * (
                        _dark
                            ? 1f
                            : 0.4f
                    );
                // Wet motes are 6 mm against 3.5 mm dry, before the per-mote factor and QuadK.
                float sizeK =
                    wet
                        ? 0.006f
                        : 0.0035f;
                float time =
                    Time.time;
                // Cosines of the clamped half-angle and of its hot share, matching the light set
                // in Shine.
                float cone =
                    Mathf.Cos(
                        (
                            Mathf.Clamp(
                                Cone,
                                5f,
                                160f
                            )
                            / 2f
                        )
                            * (
                                Mathf.PI
                                / 180f
                            )
                    );
                float inner =
                    Mathf.Cos(
                        (
                            Mathf.Clamp(
                                Cone,
                                5f,
                                160f
                            )
                            / 2f
                        )
                            * HotShare
                                * (
                                    Mathf.PI
                                    / 180f
                                )
                    );
                // Motes stop at the surface the ray hit, or at MoteFar.
                float far =
                    Mathf.Min(
                        h,
                        MoteFar
                    );
                // Low corner of a cube centred Relist metres ahead of the lens; since MoteBox is
                // twice Relist, the cube's side equals the wrap size.
                Vector3 cell =
                    lens
                        + fwd * Relist
                        - Vector3.one
                            * Relist;
                Vector3[]
                    drift =
                        wet ? _wet : _dry;
                // Stops one quad short of capacity, so the disc always has a slot.
                for (
                    int i = 0;
                    i < want
                        && used
                            < _cap - 1;
                    i++
                )
                {
                    Vector3 s =
                        _seed[i];
                    Vector3 d =
                        drift[i];
                    // Each mote drifts with time and is wrapped into the cube, so motes stay put
                    // in the world while the cube follows the lens, and a mote leaving one face
                    // reappears on the opposite one. On x, seed 0.5 gives 2.5, plus 0.04 × 100 s
                    // makes 6.5. With cell.x 3 that wraps to 3.5 and lands at 6.5; with cell.x 7,
                    // −0.5 wraps to 4.5 and lands at 11.5.
                    Vector3 p =
                        new Vector3(
                            Wrap(
                                s.x
                                    * MoteBox
                                    + d.x
                                        * time
                                    - cell.x
                            ),
                            Wrap(
                                s.y
                                    * MoteBox
                                    + d.y
                                        * time
                                    - cell.y
                            ),
                            Wrap(
                                s.z
                                    * MoteBox
                                    + d.z
                                        * time
                                    - cell.z
                            )
                        )
                        + cell;
                    Vector3 mv =
                        p - lens;
                    float along =
                        Vector3.Dot(
                            mv,
                            fwd
                        );
                    // Only motes between 0.3 m and far along the beam axis are drawn.
                    if (
                        along < 0.3f
                        || along > far
                    )
                    {
                        continue;
                    }
                    float mc =
                        mv.magnitude;
                    // Cosine of the angle between the mote and the beam axis.
                    float seen0 =
                        along / mc;
                    if (seen0 <= cone)
                    {
                        continue;
                    }
                    float angK =
                        Smooth(
                            cone,
                            inner,
                            seen0
                        );
                    // Fades in between 0.3 and 0.8 m, fades out over the last 1.2 m before
                    // MoteFar, and dims with squared distance; on axis at 2 m this is 1 / 1.48 ≈
                    // 0.68.
                    float nearK =
                        Smooth(
                            0.3f,
                            0.8f,
                            along
                        )
                        * (
                            1f
                            - Smooth(
                                MoteFar
                                    - 1.2f,
                                MoteFar,
                                along
                            )
                        )
                        / (
                            1f
                            + 0.12f * mc
                                * mc
                        );
                    // Each mote pulses 0..1 at its own rate and phase.
                    float pulse =
                        0.5f
                        + 0.5f
                            * Mathf.Sin(
                                time
                                    * _rate[
                                        i
                                    ]
                                + _phase[
                                    i
                                ]
                            );
                    // Under water the pulse only swings from 0.65 to 1; dry, the cubed pulse keeps
                    // most motes near 0.35 with short bright peaks.
                    float show =
                        wet
                            ? (
                                0.65f
                                + 0.35f * pulse
                            )
                            : (
                                0.35f
                                + 0.65f * pulse * pulse * pulse
                            );
                    float alpha =
                        dark
                        * angK
                        * nearK
                        * show;
                    if (alpha < 0.004f)
                    {
                        continue;
                    }
                    float ed =
                        (
                            p
                            - _eye
                        ).magnitude;
                    // Motes closer than Look to the camera are skipped.
                    if (ed < Look)
                    {
                        continue;
                    }
                    float size =
                        sizeK
                        * _size[
                            i
                        ];
                    // A mote is never smaller than 0.45 of a pixel; a smaller one is widened to
                    // that and its alpha cut by the square of the shortfall. Dry with factor 1 at
                    // 10 m and 0.00107 m pixels, the floor is 0.0048, the size 0.0035, and alpha ×
                    // 0.53.
                    float floor =
                        ed * pix * 0.45f;
                    if (size < floor)
                    {
                        alpha *=
                            (
                                size
                                / floor
                            )
                            * (
                                size
                                / floor
                            );
                        size = floor;
                    }
                    if (alpha < 0.004f)
                    {
                        continue;
                    }
                    // Billboards face the camera along its right and up axes, and their centre
                    // goes through Fed first.
                    Card(
                        used++,
                        Fed(p),
                        plRight
                            * (
                                size
                                * QuadK
                            ),
                        plUp
                            * (
                                size
                                * QuadK
                            ),
                        Colour * alpha
                    );
                }
            }
            // The disc's axes come from crossing the hit normal with world up, or with world right
            // when the normal is within about 26° of vertical, so the cross product never nears
            // zero.
            if (cardAmt >= 0.01f)
            {
                // The spot where the beam lands, lit, growing with the
                // distance it had to reach, laid flat on the surface.
                Vector3 sn =
                    Vector3.Cross(
                        hn,
                        Mathf.Abs(
                            hn.y
                        ) < 0.9f
                            ? Vector3.up
                            : Vector3.right
                    ).normalized;
                Vector3 sg =
                    Vector3.Cross(
                        hn,
                        sn
                    );
                // Disc radius is the hot core's spread at the hit distance plus 3 cm: with Cone 40
                // and a 2 m hit, 0.03 + 2 × tan 6.6° ≈ 0.26 m, a half-extent of about 0.86 after
                // QuadK.
                float seen =
                    0.03f
                    + h
                        * Mathf.Tan(
                            Mathf.Clamp(
                                Cone,
                                5f,
                                160f
                            )
                                * 0.5f
                                * HotShare
                                * (
                                    Mathf.PI
                                    / 180f
                                )
                        );
                // A head-on surface gets the full disc colour, which fades to nothing as the beam
                // grazes it.
                float facing =
                    Mathf.Abs(
                        Vector3.Dot(
                            hn,
                            fwd
                        )
                    );
                // A centimetre and a half proud of the surface so its
                // depth test doesn't fight it.
                Vector3 c =
                    hp + hn * 0.015f;
                float s =
                    seen * QuadK;
                // Passed as flat, so Card pushes each corner through Fed separately.
                Card(
                    used++,
                    c,
                    sn * s,
                    sg * s,
                    Colour
                        * (
                            cardAmt
                            * facing
                        ),
                    true
                );
            }
            // With nothing written, the mesh is not drawn this frame.
            if (used == 0)
            {
                return;
            }
            // Slots from used upward collapse to the lens with clear colour, so quads from an
            // earlier, busier frame disappear.
            for (
                int i = used * 4;
                i < _cap * 4;
                i++
            )
            {
                _pos[
                    i
                ] = lens;
                _col[
                    i
                ] = Color.clear;
            }
            _mesh.SetVertices(
                _pos
            );
            _mesh.SetColors(_col);
            // The lens joins the bounds because the collapsed vertices sit there.
            Grow(lens);
            // Bounds are set by hand around the world-space vertices with 0.5 m of padding, since
            // the mesh uses an identity matrix and is culled by these bounds.
            _mesh.bounds =
                new Bounds(
                    (_lo + _hi) * 0.5f,
                    (_hi - _lo)
                        + Vector3.one * 0.5f
                );
            // Drawn on layer 0 for every camera, casting and receiving no shadows.
            Graphics.DrawMesh(
                _mesh,
                Matrix4x4.identity,
                _mat,
                0,
                null,
                0,
                null,
                UnityEngine
                    .Rendering
                    .ShadowCastingMode
                    .Off,
                false
            );
        }

        /// <summary>
        /// Writes quad q as centre c with half-axes x and y, in the corner order Ready's triangles
        /// expect. Flat quads push each corner through Fed; billboards come with their centre
        /// already pushed. Colour alpha is forced to 1, so strength travels in the RGB scale, and
        /// every corner widens the bounds.
        /// </summary>
        private static void Card(
            int q,
            Vector3 c,
            Vector3 x,
            Vector3 y,
            Color col,
            bool flat = false
        )
        {
            int b = q * 4;
            if (flat)
            {
                _pos[b] =
                    Fed(
                        c
                        - x
                        - y
                    );
                _pos[b + 1] =
                    Fed(
                        c
                        + x
                        - y
                    );
                _pos[b + 2] =
                    Fed(
                        c
                        + x
                        + y
                    );
                _pos[b + 3] =
                    Fed(
                        c
                        - x
                        + y
                    );
            }
            else
            {
                _pos[b] =
                    c
                    - x
                    - y;
                _pos[b + 1] =
                    c
                    + x
                    - y;
                _pos[b + 2] =
                    c
                    + x
                    + y;
                _pos[b + 3] =
                    c
                    - x
                    + y;
            }
            col.a = 1f;
            _col[b] =
                _col[
                    b + 1
                ] =
                    _col[
                        b + 2
                    ] =
                        _col[
                            b + 3
                        ] =
                            col;
            Grow(_pos[b]);
            Grow(
                _pos[b + 1]
            );
            Grow(
                _pos[b + 2]
            );
            Grow(
                _pos[b + 3]
            );
        }

        // Pushes a point along the camera's forward; points close to
        // the eye are pushed by a share of their own distance.
        private static Vector3 Fed(Vector3 w)
        {
            // A point whose pushed position is at least 2.4 m from the eye moves a fixed 0.6 m
            // along the camera's forward.
            Vector3 corner =
                w
                + _cf * 0.6f;
            if (
                (
                    corner
                    - _eye
                )
                .sqrMagnitude
                >= 0.36f * 16f
            )
            {
                return corner;
            }
            // Nearer points iterate k = 0.25 × the pushed point's distance three times, starting
            // from a quarter of the raw distance. For a point 1 m straight ahead, k goes 0.25,
            // 0.3125, 0.328, 0.332, near the fixed point 1/3.
            float k =
                0.25f
                * (
                    w
                    - _eye
                )
                .magnitude;
            for (
                int it = 0;
                it < 3;
                it++
            )
            {
                k =
                    0.25f
                    * (
                        w
                        + _cf * k
                        - _eye
                    )
                    .magnitude;
            }
            return w + _cf * k;
        }

        /// <summary>
        /// Widens the running minimum and maximum corners to take in p, one axis at a time.
        /// </summary>
        private static void Grow(
            Vector3 p
        )
        {
            if (p.x < _lo.x)
            {
                _lo.x = p.x;
            }
            if (p.y < _lo.y)
            {
                _lo.y = p.y;
            }
            if (p.z < _lo.z)
            {
                _lo.z = p.z;
            }
            if (p.x > _hi.x)
            {
                _hi.x = p.x;
            }
            if (p.y > _hi.y)
            {
                _hi.y = p.y;
            }
            if (p.z > _hi.z)
            {
                _hi.z = p.z;
            }
        }

        /// <summary>
        /// Positive remainder in [0, MoteBox): C# % keeps the sign of its left operand, so −0.5
        /// stays −0.5 and is lifted to 4.5.
        /// </summary>
        private static float Wrap(
            float a
        )
        {
            float m = a % MoteBox;
            return m < 0f
                ? m + MoteBox
                : m;
        }

        /// <summary>
        /// Smoothstep: clamps how far x lies from a to b into 0..1 and eases it with 3t² − 2t³, so
        /// halfway gives 0.5 and a quarter of the way gives 0.156.
        /// </summary>
        private static float Smooth(
            float a,
            float b,
            float x
        )
        {
            float t =
                Mathf.Clamp01(
                    (x - a)
                        / (b - a)
                );
            return t
                * t
                * (3f - 2f * t);
        }
    }
}
