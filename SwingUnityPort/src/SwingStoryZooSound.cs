/*
 * Drives the zoo story's looping beds and timed one-shot cues from a per-frame Step call. Step
 * records the player's position and advances a private clock by the capped frame time. It then
 * switches mood through Enter, hushes or releases the music, eases the four bed levels in Beds,
 * schedules walk drips and roars, and fires queued cues that are due. GlassHit, PowerDown, Hold
 * and Down are event calls that zero beds and set clock deadlines, which Beds and NowAndThen then
 * respect. A hidden persistent object fades everything out when Step stops arriving, and Fresh
 * resets the state at each play start.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    // The zoo delivery's sound. It keeps four beds (drone · pulse · hum · buzz) and the
    // one-shot cues (the glass, the power going, the gates' slides, the drip and a far
    // roar) the way the other story sounds keep theirs.
    //
    // The made sounds, loaded from the clips folder:
    //   zoo_drone — the walk's low bed; its level rises near a room not yet spent
    //   zoo_pulse — the chase's tone; level and pitch rise with the threat
    //   zoo_hum   — the mains while the power is on; leaning to the inside while walking
    //   zoo_buzz  — heard once the power is off; from the yard, or in your head
    //   zoo_glass_thud — the glass's hit
    //   zoo_glass_tick — the crack's tinkle after a hit
    //   zoo_power_down — the power going
    //   zoo_gate_slide — a gate's slide
    //   zoo_drip — a drop round the listener while walking
    // A missing thud, power or gate file is stood in for by the shipped one.
    public static class SwingStoryZooSound
    {
        /// <summary>
        /// Only Walk, Yard, Dark and Hunt hush the music and give any bed a target; in Off, Drive,
        /// Street and Done every bed target is zero.
        /// </summary>
        public enum Mood
        {
            Off,
            Drive,
            Walk,
            Street,     // on foot outside the zoo: no zoo bed, like Drive
            Yard,
            Dark,
            Hunt,
            Done
        }

        public const string Key = "swing.story.zoo";

        private const string Drone = "zoo_drone";
        private const string Pulse = "zoo_pulse";
        private const string Hum = "zoo_hum";
        private const string Buzz = "zoo_buzz";
        private const string Thud = "zoo_glass_thud";
        private const string Tick = "zoo_glass_tick";
        private const string PowerOff = "zoo_power_down";
        private const string Gate = "zoo_gate_slide";
        private const string Drip = "zoo_drip";
        private const string FarRoar = "big_cat_roar";

        /// <summary>
        /// Fallback clip names used when the matching zoo clip is not loaded; Check sets which one
        /// plays.
        /// </summary>
        private const string ThudShipped = "shark_glass_thud";
        private const string PowerShipped = "power_down";
        private const string GateShippedName = "gate_motor";

        // Bed levels and eases.
        private const float DroneBase = 0.4f;
        /// <summary>
        /// The drone's target is DroneBase + DroneRise × rise, eased up at DroneUp and down at
        /// DroneDown per second. RiseOver is the metres beyond a room's trigger radius over which
        /// rise falls from 1 to 0. Example: a rise of 1 gives 0.9, reached from silence in 7.5 s.
        /// </summary>
        private const float DroneRise = 0.5f;
        private const float DroneUp = 0.12f;
        private const float DroneDown = 0.3f;
        private const float RiseOver = 10f;
        private const float HumWalk = 0.6f;
        private const float HumYard = 0.75f;
        private const float HumOutside = 0.35f;
        private const float HumEase = 0.35f;
        private const float BuzzScale = 0.9f;
        private const float BuzzNear = 16f;
        private const float BuzzUp = 3f;
        private const float BuzzInHead = 0.45f;
        private const float BuzzIn = 1.6f;
        private const float BuzzOut = 0.5f;
        /// <summary>
        /// A threat of 0..1 maps the pulse level from PulseFar to PulseNear and its pitch from
        /// PitchFar to PitchNear; Breath is how long Down keeps the pulse silent.
        /// </summary>
        private const float PulseFar = 0.8f;
        private const float PulseNear = 2.8f;
        private const float PitchFar = 0.92f;
        private const float PitchNear = 1.3f;
        private const float PulseIn = 0.9f;
        private const float PulseOut = 1.2f;
        private const float ThreatUp = 0.9f;
        private const float ThreatDown = 0.35f;
        private const float Breath = 2.4f;

        // One-shot dials.
        private const float ThudScale = 2.4f;
        private const float ThudNear = 7f;
        private const float TickScale = 1.3f;
        private const float TickNear = 5f;
        private const float PowerScale = 3f;
        private const float PowerNear = 30f;
        private const float GateScale = 2.2f;
        private const float GateNear = 12f;
        private const float GateShippedScale = 1.3f;
        /// <summary>
        /// With the shipped gate clip, gates play at GateShippedScale with a cutoff of 1100 instead
        /// of Open.
        /// </summary>
        private const float GateShippedCut = 1100f;
        private const float DripLo = 0.5f;
        private const float DripHi = 0.9f;
        private const float DripNear = 3f;

        private const float RoarScale = 1.2f;
        private const float RoarNear = 10f;
        private const float RoarFar = 55f;
        private const float RoarCut = 900f;
        private const int RoarMost = 2;

        /// <summary>
        /// Seconds after a glass hit: the drone stays down for QuietAfterHit, roars wait at least
        /// RoarAfterHit, and drips wait DripAfterHit. The NotNearer values are rise levels above
        /// which a roar or drip is put off.
        /// </summary>
        private const float QuietAfterHit = 7f;
        private const float RoarAfterHit = 6f;
        private const float DripAfterHit = 2.5f;
        private const float RoarNotNearer = 0.6f;
        private const float DripNotNearer = 0.8f;

        /// <summary>
        /// Beds keeps passing Dead as the drone's fade for CutFor seconds after _cutAt; Follow and
        /// Dead are the fade times handed to SwingSfx.LoopAt.
        /// </summary>
        private const float CutFor = 0.3f;
        private const float Open = 22000f;   // clip-long: a state speaking where it is
        private const float Follow = 4f;
        private const float Dead = 60f;
        private const float LapseFade = 1.5f;

        // After a delay this far off the script has not called Step: the beds are
        // silenced. A Step after a longer gap starts the mood afresh.
        private const float LapseAfter = 0.25f;
        private const float FreshAfter = 3f;
        /// <summary>
        /// In the yard, the power coming back clears the dark only once this many seconds have
        /// passed since it went.
        /// </summary>
        private const float PowerGrace = 1.5f;

        public const float BuzzAfter = 1f;

        // The gates' cycle: FIRST after the power goes, then one every EVERY.
        public const float GateFirst = 2.2f;
        public const float GateEvery = 1.6f;
        /// <summary>
        /// GateOpen01 waits GateLatch past a gate's due time, then eases the gate open over
        /// GateSlide seconds; MaxGates bounds how many gates PowerDown schedules.
        /// </summary>
        public const float GateLatch = 0.1f;
        public const float GateSlide = 2.3f;
        private const int MaxGates = 4;

        /// <summary>
        /// Public multipliers on each bed's eased level. GateShipped forces the gate_motor clip
        /// even when zoo_gate_slide is loaded.
        /// </summary>
        public static float DroneLevel = 1f;
        public static float PulseLevel = 1f;
        public static float HumLevel = 1f;
        public static float BuzzLevel = 1f;
        public static bool GateShipped = false;

        // ------------------------------------------------------------ state

        private static Mood _mood = Mood.Off;
        private static bool _idle = true;
        /// <summary>
        /// The unscaled time and frame of the last Step; -9 makes the first Step count as a fresh
        /// start.
        /// </summary>
        private static float _stepAt = -9f;
        private static int _stepFrame = -1;
        private static Vector3 _him;                // the player (valid while _haveHim)
        private static bool _haveHim;
        private static bool _hushed;
        private static bool _checked;

        private static bool _hasThud;       // zoo_glass_thud made, else shark_glass_thud
        private static bool _hasPower;      // zoo_power_down made, else power_down
        private static bool _hasGate;        // zoo_gate_slide made, else gate_motor

        /// <summary>
        /// Advances only inside Step, by the frame time capped at 0.1 s, so every clock deadline
        /// freezes while Step is not called.
        /// </summary>
        private static float _clock;
        private static float _hushCheckAt;
        private static int _lapseSent;

        /// <summary>
        /// Eased bed levels. _rise is the latest nearness to an unspent room, and _inside is the
        /// eased 0..1 indoor share that feeds the hum and the drips.
        /// </summary>
        private static float _droneK;
        private static float _pulseK;
        private static float _humK;
        private static float _buzzK;
        private static float _threat;
        private static float _rise;
        private static float _inside = 1f;

        /// <summary>
        /// _sawOn and _sawOff record power readings seen from the back house, so the yard changes
        /// state only on a real transition.
        /// </summary>
        private static bool _dark;
        private static bool _buzzPlaced;
        private static bool _sawOn;
        private static bool _sawOff;
        private static float _darkAt;
        private static Vector3 _buzzAt;

        /// <summary>
        /// Clock deadlines for the drone hold, the post-hit quiet and the pulse rest. _hitAt and
        /// _cutAt start far in the past so they do not count at first.
        /// </summary>
        private static float _holdUntil = -1f;
        private static float _quietUntil = -1f;
        private static float _downUntil = -1f;
        private static float _hitAt = -99f;
        private static float _cutAt = -99f;

        /// <summary>
        /// One flag each for the first three rooms; a spent room no longer lifts the drone. _dripIn
        /// and _roarIn count down the seconds to the next drip or roar.
        /// </summary>
        private static readonly bool[] _spent = new bool[3];
        private static float _dripIn = 6f;
        private static float _roarIn = 30f;
        private static int _roars;

        // ------------------------------------------------------------- gates

        // Per gate: the clocked second the next cycle opens.
        private static readonly float[] _gateDue = new float[MaxGates];
        /// <summary>
        /// _gateFar holds each gate's squared distance, used for sorting; _gateOrder holds the
        /// indices from farthest to nearest.
        /// </summary>
        private static readonly float[] _gateFar = new float[MaxGates];
        private static readonly int[] _gateOrder = new int[MaxGates];
        private static bool _gatesSet;
        private static int _gateN;

        private static Watcher _watcher;

        private static readonly string[] Made = {
            "zoo_drone", "zoo_pulse", "zoo_hum", "zoo_buzz", "zoo_glass_thud",
            "zoo_glass_tick", "zoo_power_down", "zoo_gate_slide", "zoo_drip",
        };

        // -------------------------------------------------------------- cues

        private struct Shot
        {
            public string name;
            public Vector3 at;
            public float scale;
            public float near;
            public float cutoff;
            public float due;
        }
        /// <summary>
        /// Eight cue slots; a null name marks a free slot.
        /// </summary>
        private static readonly Shot[] _q = new Shot[8];

        /// <summary>
        /// Lives on a hidden object so Lapse runs every frame, even while Step is not being called.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            private void Update() {
                Lapse();
            }
        }

        /// <summary>
        /// Unity runs this at the start of play, before scenes load; statics could otherwise carry
        /// the last session's state. Clearing _checked makes Check run again; the public levels and
        /// _buzzAt are left as they were.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() {
            _mood = Mood.Off;
            _him = Vector3.zero;
            _haveHim = false;
            _idle = true;
            _hushed = false;
            _checked = false;
            _clock = 0f;
            _stepAt = -9f;
            _hushCheckAt = 0f;
            _stepFrame = -1;
            _lapseSent = 0;
            _droneK = _pulseK = _humK = _buzzK = _threat = _rise = 0f;
            _inside = 1f;
            _holdUntil = _quietUntil = _downUntil = -1f;
            _hitAt = _cutAt = -99f;
            _dark = _buzzPlaced = _sawOn = _sawOff = false;
            _darkAt = 0f;
            _roars = 0;
            _dripIn = 6f;
            _roarIn = 30f;
            _gatesSet = false;
            _gateN = 0;
            _watcher = null;
            for (int i = 0; i < _spent.Length; i++) _spent[i] = false;
            for (int i = 0; i < _q.Length; i++) _q[i].name = null;
        }

        // ---------------------------------------------------------------------- API

        public static void Step(Mood mood, Vector3 him, float threat = 0f) {
            // A second call in the same frame only updates the position and mood, so beds never
            // advance twice in one frame. A gap over FreshAfter forces Off, so Enter resets the
            // mood. Check runs before Enter and Beds so the fallback flags are set, and Cues runs
            // last so cues queued this frame with no delay fire now.
            _him = him;
            _haveHim = true;
            if (Time.frameCount == _stepFrame) {
                if (mood != _mood) Enter(mood);
                return;
            }
            _stepFrame = Time.frameCount;
            float now = Time.unscaledTime;
            // The cap keeps a long frame from jumping the clock; at 30 fps, a dt of about 0.033 s
            // passes unchanged.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (now - _stepAt > FreshAfter) _mood = Mood.Off;
            _stepAt = now;
            _idle = false;
            _lapseSent = 0;
            Watch();
            if (!_checked) Check();
            _clock += dt;
            if (mood != _mood) Enter(mood);
            Music(now);
            Beds(dt, threat);
            NowAndThen(dt);
            Cues();
        }

        /// <summary>
        /// Keeps the drone silent for up to 8 s of clock time, never shortening an earlier hold; a
        /// negative value adds nothing. The drone is cut at once with the Dead fade.
        /// </summary>
        public static void Hold(float seconds) {
            _holdUntil = Mathf.Max(_holdUntil, _clock + Mathf.Clamp(seconds, 0f, 8f));
            _droneK = 0f;
            _cutAt = _clock;
            SwingSfx.LoopAt(Drone, 0f, null, 14f, 1f, Dead);
        }

        public static void GlassHit(Vector3 at, float weight = 1f) {
            if (!_checked) Check();
            // Weight is clamped to 0.3..1.6 and scales the thud; from 0.9 up, a second, softer
            // tick follows half the time.
            float w = Mathf.Clamp(weight, 0.3f, 1.6f);
            // Without the zoo thud, the shipped thud plays at 1.2 instead of ThudScale.
            SwingSfx.Scene(_hasThud ? Thud : ThudShipped, at, (_hasThud ? ThudScale : 1.2f) * w, ThudNear, Open);
            Cue(Tick, at + Vector3.up * 0.3f, TickScale * UnityEngine.Random.Range(0.8f, 1.05f), TickNear, Open,
                UnityEngine.Random.Range(0.45f, 0.75f));
            if (w >= 0.9f && UnityEngine.Random.value < 0.5f)
                Cue(Tick, at - Vector3.up * 0.2f, 0.715f, TickNear, Open, UnityEngine.Random.Range(1.3f, 1.9f));
            _hitAt = _clock;
            _quietUntil = _clock + QuietAfterHit;
            _droneK = 0f;
            _cutAt = _clock;
            SwingSfx.LoopAt(Drone, 0f, null, 14f, 1f, Dead);
            // Pushes the next roar at least 6 to 9 s away, without pulling an already later roar
            // closer.
            _roarIn = Mathf.Max(_roarIn, RoarAfterHit + UnityEngine.Random.Range(0f, 3f));
            Spend(at);
        }

        // The power goes: the hum and the drone stop, the power-off cue plays at the
        // switch, the buzz is placed, and the gates slide in turn, farthest first.
        public static void PowerDown(Vector3 at, Vector3[] gates) {
            if (!_checked) Check();
            // One power-off, not two, while the gates' series is still running.
            if (_gatesSet && _clock - _darkAt < GateNear) return;
            _dark = true;
            _darkAt = _cutAt = _clock;
            _buzzK = 0f;
            _droneK = 0f;
            _humK = 0f;
            SwingSfx.LoopAt(Hum, 0f, null, 14f, 1f, Dead);
            SwingSfx.LoopAt(Drone, 0f, null, 14f, 1f, Dead);
            if (_hasPower) SwingSfx.Scene(PowerOff, at, PowerScale, PowerNear, Open);
            else SwingSfx.SceneInRoom(PowerShipped, at, 1.6f, PowerNear);
            PlaceBuzz(at, true);
            // At most MaxGates gates are used; a null array schedules none.
            int n = gates != null ? Mathf.Min(gates.Length, MaxGates) : 0;
            for (int i = 0; i < n; i++) {
                _gateOrder[i] = i;
                // Without a player position, -i makes the sort keep the given order.
                _gateFar[i] = _haveHim ? (gates[i] - _him).sqrMagnitude : -i;
            }
            // An insertion sort of indices by descending squared distance, so the farthest gate
            // slides first. Example: squared distances 4, 100 and 25 give the order 1, 2, 0.
            for (int i = 1; i < n; i++)
                for (int j = i; j > 0 && _gateFar[_gateOrder[j]] > _gateFar[_gateOrder[j - 1]]; j--) {
                    int t = _gateOrder[j]; _gateOrder[j] = _gateOrder[j - 1]; _gateOrder[j - 1] = t;
                }
            bool motor = GateShipped || !_hasGate;
            float capG = motor ? GateShippedCut : Open;
            for (int i = 0; i < n; i++) {
                int g = _gateOrder[i];
                // The i-th gate in order slides at GateFirst + i × GateEvery: 2.2, 3.8, 5.4 and
                // 7.0 s. _gateDue keeps the caller's index.
                float due = GateFirst + i * GateEvery;
                _gateDue[g] = _clock + due;
                Cue(motor ? GateShippedName : Gate, gates[g] + Vector3.up * 1.2f,
                    motor ? GateShippedScale : GateScale, GateNear, capG, due);
            }
            _gateN = n;
            _gatesSet = n > 0;
            Debug.Log("[SWING] zoo delivery · sound: the power goes; the buzz in " + BuzzAfter.ToString("0.0")
                + " s, " + n.ToString() + " gate(s) from " + GateFirst.ToString("0.0") + " s, one every "
                + GateEvery.ToString("0.0") + " s" + (motor ? " (the shipped gate_motor)" : ""));
        }

        // How far a gate has slid open, eased 0..1; -1 while no gate is scheduled.
        public static float GateOpen01(int gate) {
            // Takes the caller's gate index, not the slide order. The smoothstep 3t² − 2t³ eases
            // both ends: 1.15 s past the latch gives t = 0.5, which is half open.
            if (!_gatesSet || gate < 0 || gate >= _gateN) return -1f;
            float t = Mathf.Clamp01((_clock - _gateDue[gate] - GateLatch) / GateSlide);
            return t * t * (3f - 2f * t);
        }

        public static void Down() {
            // Beds keeps the pulse at zero and passes a 12 s fade until this deadline.
            _downUntil = _clock + Breath;
            _threat = 0f;
            _pulseK = 0f;
            SwingSfx.LoopAt(Pulse, 0f, null, 14f, PitchFar, 12f);
        }

        public static void Stop() {
            // Clears pending cues, fades every bed with Dead, releases the music, and marks the
            // class idle so Lapse does nothing until the next Step, which re-enters its mood from
            // Off.
            for (int i = 0; i < _q.Length; i++) _q[i].name = null;
            Quiet(Dead);
            _mood = Mood.Off;
            _stepAt = -9f;
            _idle = true;
            _holdUntil = _quietUntil = _downUntil = -1f;
            _hitAt = _cutAt = -99f;
            _threat = 0f;
            _dark = _buzzPlaced = _sawOn = _sawOff = false;
            _gatesSet = false;
            _gateN = 0;
            for (int i = 0; i < _spent.Length; i++) _spent[i] = false;
        }

        public static bool Inside(Vector3 p) {
            // Reports false when there is no usable room data.
            return !_idle && _mood == Mood.Walk && Indoors(p, false);
        }

        // ------------------------------------------------------------ mood

        private static void Enter(Mood to) {
            // Off, Drive, Street and Done change only the stored mood.
            Mood from = _mood;
            _mood = to;
            switch (to) {
                // A walk starts with every room unspent, the roar count cleared, the first roar
                // 2.5 to 5.5 s away and the first drip 3 to 7 s away.
                case Mood.Walk:
                    _dark = false;
                    _gatesSet = false;
                    for (int i = 0; i < _spent.Length; i++) _spent[i] = false;
                    _roars = 0;
                    _roarIn = UnityEngine.Random.Range(2.5f, 5.5f);
                    _dripIn = UnityEngine.Random.Range(3f, 7f);
                    _holdUntil = _quietUntil = -1f;
                    _hitAt = _cutAt = -99f;
                    return;
                case Mood.Yard:
                    // Coming from Off, an existing dark state is kept; from any other mood, the
                    // yard starts with the power on.
                    if (from != Mood.Off) {
                        _dark = false;
                        _gatesSet = false;
                    }
                    _holdUntil = -1f;
                    return;
                case Mood.Dark:
                case Mood.Hunt:
                    if (!_dark) {
                        _dark = true;
                        // From Yard or Walk, the buzz waits BuzzAfter; from any other mood,
                        // _darkAt is backdated so the buzz target is met at once.
                        _darkAt = from == Mood.Yard || from == Mood.Walk ? _clock : _clock - BuzzAfter;
                        _humK = 0f;
                        SwingSfx.LoopAt(Hum, 0f, null, 14f, 1f, Dead);
                    }
                    // With no yard bounds and no fallback, the buzz stays unplaced and plays
                    // unpositioned.
                    if (!_buzzPlaced) PlaceBuzz(Vector3.zero, false);
                    if (to == Mood.Hunt) {
                        _threat = 0f;
                        _downUntil = -1f;
                    }
                    return;
                default:
                    return;
            }
        }

        private static void Music(float now) {
            if (_mood == Mood.Walk || _mood == Mood.Yard || _mood == Mood.Dark || _mood == Mood.Hunt) {
                // After the first hush, it is re-sent at most about once a second, and only while
                // SwingMusic.CueHolds reads false; leaving the four zoo moods releases it once.
                if (!_hushed || (now >= _hushCheckAt && !SwingMusic.CueHolds)) {
                    SwingMusic.CueHush(true, Key);
                    _hushed = true;
                }
                if (now >= _hushCheckAt) _hushCheckAt = now + 1f;
            } else if (_hushed) {
                SwingMusic.CueOff(Key);
                _hushed = false;
            }
        }

        private static void Beds(float dt, float threat) {
            bool held = _clock < _holdUntil;
            bool quiet = _clock < _quietUntil;
            // Converts the music trim from decibels to a gain for the drone and the pulse; -6 dB
            // gives about 0.5. With the music off the gain is 0, which silences both.
            float trim = SwingMusic.On ? Mathf.Pow(10f, SwingMusic.TrimDb / 20f) : 0f;

            // The drone: walking only, rising near a room not yet spent.
            _rise = _mood == Mood.Walk ? Rise(_him) : 0f;
            float droneTo = _mood == Mood.Walk && !held && !quiet ? DroneBase + DroneRise * _rise : 0f;
            if (held) _droneK = 0f;
            else _droneK = Mathf.MoveTowards(_droneK, droneTo, (droneTo > _droneK ? DroneUp : DroneDown) * dt);
            SwingSfx.LoopAt(Drone, _droneK * trim * DroneLevel, null, 14f, 1f,
                held || _clock - _cutAt < CutFor ? Dead : Follow);

            // The power as the back house reads it.
            if (SwingZooBackHouse.Ready) {
                // The yard goes dark only after a power-on reading has been seen, and lights again
                // only after an off reading plus PowerGrace seconds.
                bool on = SwingZooBackHouse.It.PowerOn;
                if (on) _sawOn = true;
                else _sawOff = true;
                if (_mood == Mood.Yard) {
                    if (_dark && _sawOff && on && _clock - _darkAt > PowerGrace) {
                        _dark = false;
                        _gatesSet = false;
                    } else if (!_dark && _sawOn && !on) {
                        _dark = true;
                        _darkAt = _cutAt = _clock;
                        if (!_buzzPlaced) PlaceBuzz(Vector3.zero, false);
                    }
                }
            }

            // The hum: while the power is on.
            float humTo = 0f;
            if (!_dark) {
                if (_mood == Mood.Yard) {
                    humTo = HumYard;
                } else if (_mood == Mood.Walk) {
                    // _inside crosses fully in 1.2 s. With no room data, Indoors answers true, so
                    // the hum stays at the indoor level. Example: an _inside of 0.5 gives a hum
                    // target of 0.475.
                    _inside = Mathf.MoveTowards(_inside, Indoors(_him, true) ? 1f : 0f, dt / 1.2f);
                    humTo = Mathf.Lerp(HumOutside, HumWalk, _inside);
                }
                _humK = Mathf.MoveTowards(_humK, humTo, HumEase * dt);
            } else {
                _humK = 0f;
            }
            SwingSfx.LoopAt(Hum, _humK * HumLevel, null, 14f, 1f, _dark ? Dead : Follow);

            // The buzz: a beat after the power goes.
            float buzzTo = _dark && (_mood == Mood.Yard || _mood == Mood.Dark || _mood == Mood.Hunt)
                && _clock - _darkAt >= BuzzAfter ? BuzzScale : 0f;
            // The buzz target is 0.9 once the dark is BuzzAfter old in Yard, Dark or Hunt. It
            // rises at 1.6 per second, reaching full in about 0.56 s, and falls at 0.5 per second.
            _buzzK = Mathf.MoveTowards(_buzzK, buzzTo, (buzzTo > _buzzK ? BuzzIn : BuzzOut) * dt);
            if (_buzzPlaced) SwingSfx.LoopAt(Buzz, _buzzK * BuzzLevel, _buzzAt, BuzzNear, 1f, Follow);
            else SwingSfx.LoopAt(Buzz, _buzzK * BuzzLevel * BuzzInHead, null, 14f, 1f, Follow);

            // The pulse: the hunt only, with the threat.
            float want = threat > 0f ? Mathf.Clamp01(threat) : 0f;
            // Outside Hunt, the threat eases back to zero.
            _threat = Mathf.MoveTowards(_threat, _mood == Mood.Hunt ? want : 0f,
                (want > _threat ? ThreatUp : ThreatDown) * dt);
            bool down = _clock < _downUntil;
            // Example: a threat of 0.5 gives a pulse level of 1.8 and a pitch of 1.11.
            float pulseTo = _mood == Mood.Hunt && !down ? Mathf.Lerp(PulseFar, PulseNear, _threat) : 0f;
            if (down) _pulseK = 0f;
            else _pulseK = Mathf.MoveTowards(_pulseK, pulseTo, (pulseTo > _pulseK ? PulseIn : PulseOut) * dt);
            SwingSfx.LoopAt(Pulse, _pulseK * trim * PulseLevel, null, 14f,
                Mathf.Lerp(PitchFar, PitchNear, _threat), down ? 12f : Follow);
        }

        // ------------------------------------------------- boundaries (mood-facts)

        private static float Rise(Vector3 him) {
            // Returns the greatest nearness to any unspent room among the first three, measured
            // flat from the trigger. Example: 8 m from a trigger of radius 5 gives 1 − 3/10 = 0.7;
            // inside the radius gives 1; 15 m or more gives 0.
            if (!SwingZooBackHouse.Ready) return 0f;
            SwingZooBackHouse.Room[] rooms = SwingZooBackHouse.It.Rooms;
            if (rooms == null) return 0f;
            float best = 0f;
            for (int i = 0; i < rooms.Length && i < _spent.Length; i++) {
                SwingZooBackHouse.Room r = rooms[i];
                if (r == null || _spent[i]) continue;
                float dx = him.x - r.trigger.x;
                float dz = him.z - r.trigger.z;
                float k = 1f - Mathf.Clamp01((Mathf.Sqrt(dx * dx + dz * dz) - r.triggerR) / RiseOver);
                if (k > best) best = k;
            }
            return best;
        }

        private static bool Indoors(Vector3 him, bool unknown = true) {
            // Returns the unknown argument when there is no back house, no rooms, or no room whose
            // footprint is at least 0.5 m. Otherwise the point counts as indoors within 1.5 m of
            // any room's bounds on x and z.
            if (!SwingZooBackHouse.Ready) return unknown;
            SwingZooBackHouse.Room[] rooms = SwingZooBackHouse.It.Rooms;
            if (rooms == null || rooms.Length == 0) return unknown;
            bool any = false;
            for (int i = 0; i < rooms.Length; i++) {
                SwingZooBackHouse.Room r = rooms[i];
                if (r == null) continue;
                Bounds b = r.inside;
                if (b.size.x < 0.5f || b.size.z < 0.5f) continue;
                any = true;
                if (Mathf.Abs(him.x - b.center.x) <= b.extents.x + 1.5f &&
                    Mathf.Abs(him.z - b.center.z) <= b.extents.z + 1.5f)
                    return true;
            }
            return any ? false : unknown;
        }

        // A glass hit spends the room whose glass is nearest (within 8 m).
        private static void Spend(Vector3 at) {
            // Measures on the ground plane. bestD starts at 64, the square of 8 m, so a hit
            // farther from every glass spends nothing. Only the first three rooms can be spent.
            if (!SwingZooBackHouse.Ready) return;
            SwingZooBackHouse.Room[] rooms = SwingZooBackHouse.It.Rooms;
            if (rooms == null) return;
            int best = -1;
            float bestD = 64f;
            for (int i = 0; i < rooms.Length && i < _spent.Length; i++) {
                SwingZooBackHouse.Room r = rooms[i];
                if (r == null) continue;
                Vector3 a = r.glassA;
                Vector3 ab = r.glassB - r.glassA;
                float len2 = ab.x * ab.x + ab.z * ab.z;
                // Projects the hit onto the glass segment, clamped so the closest point stays
                // between its ends; a zero-length glass is measured from glassA.
                float t = len2 > 0.0001f ? Mathf.Clamp01(((at.x - a.x) * ab.x + (at.z - a.z) * ab.z) / len2) : 0f;
                float dx = at.x - (a.x + ab.x * t);
                float dz = at.z - (a.z + ab.z * t);
                float d2 = dx * dx + dz * dz;
                if (d2 < bestD) {
                    bestD = d2;
                    best = i;
                }
            }
            if (best >= 0) _spent[best] = true;
        }

        private static void PlaceBuzz(Vector3 fallback, bool hasFallback) {
            // Prefers 3 m above the yard floor at its centre when the yard is over 1 m both ways;
            // otherwise 1 m above the fallback; with neither, _buzzPlaced keeps its old value.
            if (SwingZooBackHouse.Ready) {
                Bounds yard = SwingZooBackHouse.It.Yard;
                if (yard.size.x > 1f && yard.size.z > 1f) {
                    _buzzAt = new Vector3(yard.center.x, yard.min.y + 3f, yard.center.z);
                    _buzzPlaced = true;
                    return;
                }
            }
            if (hasFallback) {
                _buzzAt = fallback + Vector3.up;
                _buzzPlaced = true;
            }
        }

        // ------------------------------------------------- the walk's drips and roars

        private static void NowAndThen(float dt) {
            if (_mood != Mood.Walk || _dark) return;
            bool held = _clock < _holdUntil;

            _dripIn -= dt;
            if (_dripIn <= 0f) {
                // A due drip waits 1 to 2.5 s under a hold, within 2.5 s of a hit, near an unspent
                // room, or while mostly outside. Otherwise it plays 4 to 8 m off in a random
                // direction, and the next comes 5 to 12 s later.
                if (held || _clock - _hitAt < DripAfterHit || _rise > DripNotNearer || _inside < 0.5f) {
                    _dripIn = UnityEngine.Random.Range(1f, 2.5f);
                } else {
                    float ang = UnityEngine.Random.value * 6.2832f;
                    float dist = UnityEngine.Random.Range(4f, 8f);
                    SwingSfx.Scene(Drip, _him + new Vector3(Mathf.Cos(ang) * dist, 0.1f, Mathf.Sin(ang) * dist),
                        UnityEngine.Random.Range(DripLo, DripHi), DripNear, Open);
                    _dripIn = UnityEngine.Random.Range(5f, 12f);
                }
            }

            if (_roars >= RoarMost) return;
            _roarIn -= dt;
            if (_roarIn > 0f) return;
            // A due roar waits 2 to 4 s under a hold, within 6 s of a hit, or above a rise of 0.6.
            if (held || _clock - _hitAt < RoarAfterHit || _rise > RoarNotNearer) {
                _roarIn = UnityEngine.Random.Range(2f, 4f);
                return;
            }
            // The roar sounds 55 m off toward the position SwingZooLand.W(150, 0, -120) returns,
            // flattened; otherwise, or within 1 m of it, a fixed direction is used.
            Vector3 dir = SwingZooLand.Built ? SwingZooLand.W(150f, 0f, -120f) - _him : new Vector3(1f, 0f, -0.2f);
            dir.y = 0f;
            if (dir.sqrMagnitude < 1f) dir = Vector3.right;
            SwingSfx.Scene(FarRoar, _him + dir.normalized * RoarFar + Vector3.up * 2f, RoarScale, RoarNear, RoarCut);
            _roars++;
            _roarIn = UnityEngine.Random.Range(20f, 30f);
        }

        // ----------------------------------------------------------- one-shots

        private static void Cue(string name, Vector3 at, float scale, float near, float cutoff, float delay) {
            // Due times use the private clock; with all eight slots taken, the cue is dropped.
            for (int i = 0; i < _q.Length; i++) {
                if (_q[i].name != null) continue;
                _q[i].name = name;
                _q[i].at = at;
                _q[i].scale = scale;
                _q[i].near = near;
                _q[i].cutoff = cutoff;
                _q[i].due = _clock + delay;
                return;
            }
        }

        private static void Cues() {
            for (int i = 0; i < _q.Length; i++) {
                // Each slot is freed before it plays, so each cue plays once; delays stretch while
                // Step is not called.
                if (_q[i].name == null || _clock < _q[i].due) continue;
                string name = _q[i].name;
                _q[i].name = null;
                SwingSfx.Scene(name, _q[i].at, _q[i].scale, _q[i].near, _q[i].cutoff);
            }
        }

        // ----------------------------------------------------------------- cycle

        private static void Quiet(float fade) {
            // Zeroing the eased levels makes the beds ease back in from silence.
            _droneK = _pulseK = _humK = _buzzK = 0f;
            SwingSfx.LoopAt(Drone, 0f, null, 14f, 1f, fade);
            SwingSfx.LoopAt(Pulse, 0f, null, 14f, 1f, fade);
            SwingSfx.LoopAt(Hum, 0f, null, 14f, 1f, fade);
            SwingSfx.LoopAt(Buzz, 0f, null, 14f, 1f, fade);
            SwingMusic.CueOff(Key);
            _hushed = false;
        }

        private static void Lapse() {
            // Acts once Step has been missing for over 0.25 s and at least two frames; after two
            // fades it marks the class idle and stops.
            if (_idle || Time.unscaledTime - _stepAt <= LapseAfter) return;
            if (Time.frameCount - _stepFrame < 2) return;
            Quiet(LapseFade);
            if (++_lapseSent >= 2) _idle = true;
        }

        private static void Watch() {
            // Fresh drops the reference at each play start, so a new watcher is made.
            if (_watcher != null) return;
            GameObject go = new GameObject("~SwingStoryZooSound");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _watcher = go.AddComponent<Watcher>();
        }

        private static void Check() {
            // Runs once per play start, on the first Step, GlassHit or PowerDown. Only the thud,
            // power and gate clips set fallback flags; other missing clips are only logged.
            _checked = true;
            int found = 0;
            string missing = null;
            for (int i = 0; i < Made.Length; i++) {
                if (SwingSfx.Clip(Made[i]) != null) found++;
                else missing = missing == null ? Made[i] : missing + ", " + Made[i];
            }
            _hasThud = SwingSfx.Clip(Thud) != null;
            _hasPower = SwingSfx.Clip(PowerOff) != null;
            _hasGate = SwingSfx.Clip(Gate) != null;
            if (missing == null) {
                Debug.Log("[SWING] zoo delivery · sound: the nine made sounds are loaded (zoo_drone, zoo_pulse, zoo_hum, zoo_buzz, zoo_glass_thud, zoo_glass_tick, zoo_power_down, zoo_gate_slide, zoo_drip)");
                return;
            }
            Debug.LogWarning("[SWING] zoo delivery · sound: " + found.ToString() + " of the nine made sounds are loaded; not there: "
                + missing + " (~/SWING-tools/work/zoodelivery1125/sound/make_zoo_sounds.py makes them; a new file is heard from the next play start)");
        }
    }
}
