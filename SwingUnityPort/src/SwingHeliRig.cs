using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

    /// <summary>
    /// The helicopter model's moving parts: rotors and their blur discs, the two sliding doors,
    /// the nav lights and light bar, and a steerable searchlight with its beam, glare and downwash.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingHeliRig : MonoBehaviour {
        private const float U = 6.76f;
        /// <summary>rotor rate at full spool, in radians per second</summary>
        public const float MainRate = 40f;
        public const float FanRate = 230f;
        /// <summary>the spotlight beam's spread, in degrees</summary>
        public const float BeamAngle = 5.5f;
        /// <summary>the search head's tilt while nothing is aimed</summary>
        public const float ParkTilt = 38f;

        /// <summary>the beam tube's radius</summary>
        private const float LampRadius = 0.13f;

        public Transform MainRotor;
        public Transform TailRotor;
        public Transform DoorStarboard;
        public Transform DoorPort;
        public Transform StarboardDoorway;
        public Transform PortDoorway;
        public Transform SearchPan;
        public Transform SearchHead;
        public Transform SearchLamp;
        public Transform NoseLamp;
        public Transform NavRed;
        public Transform Pilot;
        public Transform Interior;
        public SwingHeliFlight Flight;
        public SwingHeliDamage Damage;
        /// <summary>The crew in the doorway; unset, the seat is empty.</summary>
        public SwingHeliCrew Crew;
        public bool Manned = false;
        /// <summary>Hides the pilot figure whatever the spool.</summary>
        internal bool hidePilot;

        public SwingHeli.Livery Livery {
            get; internal set;
        }

        // ---- main-rotor blur: the model's own two discs, crossfaded --------------------------
        /// <summary>spool at which the discs start to crossfade</summary>
        const float BlurFrom = 0.36f;
        /// <summary>spool at which the disc is fully in</summary>
        const float BlurFull = 0.74f;
        /// <summary>spool below which the blades show</summary>
        const float BladesTo = 0.6f;

        internal UnityEngine.Transform[] blades;
        internal UnityEngine.Renderer[] bladeR;   // the blades, to withdraw once the disc has it
        internal UnityEngine.Renderer disc;
        internal UnityEngine.Renderer fan;        // the tail fan
        internal UnityEngine.Renderer fanDisc;    // and its blur
        internal UnityEngine.Renderer beam, glare, lens;
        internal UnityEngine.Renderer barRed, barBlue;   // the light bar's two end caps
        internal UnityEngine.Collider lampCollider;
        internal UnityEngine.Collider hullSolid, tailSolid, engineSolid, skidSolid, cabinSolid;
        internal UnityEngine.Collider pilotSolid;
        internal UnityEngine.Collider headSolid;
        internal UnityEngine.Collider doorSolidS, doorSolidP;
        internal UnityEngine.MeshRenderer hullSkin, tailSkin, deckSkin, skidSkin;
        internal UnityEngine.MeshRenderer doorSkinS, doorSkinP;
        /// <summary>withdrawn at destruction only</summary>
        internal bool fanGone, bladesGone, dead;
        // the light bar's two lit materials
        internal UnityEngine.Material barRedOn, barBlueOn;
        internal UnityEngine.Light beamLight;
        internal UnityEngine.GameObject[] navSteady;   // the steady nav lights
        internal UnityEngine.GameObject beaconTop;     // the tail beacon
        internal UnityEngine.GameObject strobes;       // the tail strobes
        internal UnityEngine.GameObject landingBeam;   // the landing light's cone
        internal int tris;
        internal SwingHeliRig.Lamp noseLamp;

        public float Rotor = 0f;      // 0..1 spool
        public bool Lights = false;   // the nav lights
        public bool LightBar = false; // the blue and red wigwag
        public bool LandingLight = false;
        public bool Searchlight = false;

        float _angle, _fanAngle, _discAngle, _k, _handK, _handWas;
        bool _spinning;
        float _doorS, _doorP, _wantS, _wantP;

        int _aim;                      // 0 parked, 1 a point, 2 a pan and tilt, 3 a sweep
        Vector3 _aimPoint;
        float _aimYaw, _aimPitch = ParkTilt, _yaw, _pitch = ParkTilt, _yawV, _pitchV;
        float _beamLen = 60f, _phase, _washAt, _foamAt, _lit;
        bool _lampDead, _onSea;
        Vector3 _spot;
        float _smokeUntil, _smokeAt;
        readonly Vector4[] _beamTape = new Vector4[1];
        bool _hits, _listed, _barR, _barB;
        int _frame;
        bool _lightsRan;
        MaterialPropertyBlock _mpb;
        float _flapWas = float.NaN, _blurWas = -1f, _fanBlurWas = -1f;
        bool _bladesShown = true, _fanShown = true;
        public readonly List<Renderer> Panes = new List<Renderer>(10);
        public readonly List<Collider> Solids = new List<Collider>(20);
        internal readonly List<Collider> paneSolids = new List<Collider>(10);
        // the skins' renderers with the material index the stripe sits at
        internal readonly List<SwingHeliRig.Sub> accents = new List<SwingHeliRig.Sub>(8);
        internal readonly List<Renderer> far = new List<Renderer>(8);
        internal readonly List<SwingHeliRig.Lamp> lamps = new List<SwingHeliRig.Lamp>(12);

        // the spotlight's slew limit, reach and spring stiffness
        public float SearchSlew = 70f, SearchRange = 340f, SearchHand = 3.4f;
        public bool Downwash = true;
        public float DoorSpeed = 0.85f;

        /// <summary>
        /// Raycasts skip layers 2, 5, 6 and 30, so triggers, UI-style layers and the heli's own
        /// layers do not stop beams or the wash.
        /// </summary>
        static readonly int Env = ~((1 << 30) | (1 << 6) | (1 << 5) | (1 << 2));
        public static int RealSearchlights = 2;
        // only the nearest searchlight casts a hard shadow
        public static bool SearchShadows = true;
        // the searchlights that are lit, ranked each frame for the real-light budget
        static readonly List<SwingHeliRig> _searching = new List<SwingHeliRig>(8);
        static int _budgetFrame = -1, _airFrame = -1;
        static SwingOcean _ocean;
        static float _oceanAt = -99f;   // FindFirstObjectByType walks the scene, so it is asked rarely
        public static float GlareFace = 0.2f, GlareBroad = 0.5f, GlareOnEye = 2.2f;
        public static float PoolLight = 8.5f;
        public static float PoolPainted = 0.7f, PoolOnSea = 0.35f;
        static readonly RaycastHit[] _rays = new RaycastHit[16];
        internal sealed class Lamp {
            public string name;
            public Transform at;
            public Collider col;
            public Renderer[] lit;
            public float size;         // the lens's cross-section, for the shards
            public bool dead;          // shot out
        }

        public float Turning => _k;   // how alive she is, 0..1

        /// <summary>The door's slide: 0 closed ... 1 open.</summary>
        public void Open(float open) => _wantS = Mathf.Clamp01(open);
        public void OpenPort(float open) => _wantP = Mathf.Clamp01(open);
        public void SetDoors(float starboard, float port) {
            // Sets the target and the current position together, so the doors jump rather than
            // slide.
            _wantS = _doorS = Mathf.Clamp01(starboard);
            _wantP = _doorP = Mathf.Clamp01(port);
            PlaceDoors();
        }
        public float StarboardOpen => _doorS;
        public float PortOpen => _doorP;

        // a door's own runner, in its own local: out a touch and aft as it opens, so it clears the sill
        static Vector3 Slide(float k, float side) {
            // Moves 6 cm out over the first 14% of travel, and starts the 1.4 m aft slide only
            // after 6%, so the door clears the sill before it moves aft.
            return new Vector3(side * 0.06f * Mathf.SmoothStep(0f, 1f, k / 0.14f),
                               0f,
                              -1.4f * Mathf.SmoothStep(0f, 1f, (k - 0.06f) / 0.94f));
        }
        void PlaceDoors() {
            if (DoorStarboard != null) DoorStarboard.localPosition = Slide(_doorS, 1f);
            if (DoorPort != null) DoorPort.localPosition = Slide(_doorP, -1f);
        }

        // ---- the searchlight, driven even while the lights are off -------------------------

        /// <summary>Aim() a point the lamp should light; AimLocal() a pan and a tilt off the nose;
        /// Sweep() a slow search pattern; Park() stands it down.</summary>
        public void Aim(Vector3 worldPoint) { _aim = 1; _aimPoint = worldPoint; }
        /// <summary>the pan and tilt relative to her own axes</summary>
        public void AimLocal(float yaw, float pitch) { _aim = 2; _aimYaw = yaw; _aimPitch = Mathf.Clamp(pitch, -8f, 88f); }
        public void Sweep() { _aim = 3; }
        public void Park() { _aim = 0; }

        /// <summary>Where the beam falls and whether it lands, this frame</summary>
        public Vector3 SearchSpot => _spot;
        public bool SearchLands => _hits;
        /// <summary>Whether the beam has a real Light this frame</summary>
        public bool SearchIsReal => beamLight != null && beamLight.enabled;


        // ---- shot out ------------------------------------------------------------------------

        public bool SearchlightAlive => !_lampDead;
        /// <summary>lens alive, switch on and the light up</summary>
        public bool SearchlightShining => Searchlight && !_lampDead && _lit > 0.05f;
        /// <summary>Bullets off the glass: light and beam go out, the housing stays on the head
        /// and smokes for a while after</summary>
        public void ShootOutSearchlight(Vector3 at, Vector3 dir) {
            // Shooting an already dead lamp does nothing, so the effects and the smoke timer are
            // not repeated.
            if (_lampDead) return;
            _lampDead = true;
            _lit = 0f;
            _smokeUntil = Time.time + 16f;
            Unlist();
            if (beamLight != null) beamLight.enabled = false;
            if (beam != null) Show(beam.transform.parent.gameObject, false);
            if (glare != null) glare.enabled = false;
            if (SearchLamp != null) foreach (var r in SearchLamp.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
            Vector3 lens = SearchLamp != null ? SearchLamp.TransformPoint(0, 0, 0.2f) : at;
            Vector3 b = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            // the shard box lies thin along the lamp's own axis
            Vector3 axis = SearchLamp != null ? SearchLamp.forward : b;
            float ax = Mathf.Abs(axis.x), ay = Mathf.Abs(axis.y), az = Mathf.Abs(axis.z);
            // The shard box is thinnest along the lamp's dominant axis: 5 cm deep, 28 cm across.
            Vector3 dim = (ax > ay && ax > az) ? new Vector3(0.05f, 0.28f, 0.28f)
                        : (ay > az ? new Vector3(0.28f, 0.05f, 0.28f) : new Vector3(0.28f, 0.28f, 0.05f));
            SwingGlassShards.Break(new Bounds(lens, dim), at, b, 0.25f, true);
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(lens, -b);
            SwingFire.Sparks(lens, 16, 3.5f);
            SwingSfx.BulletImpact(lens, SwingSfx.Surface.Glass);
            SwingSfx.PowerDown(lens);
            Debug.Log("[SWING] heli · searchlight shot out: the beam and its pool gone, the housing smoking");
        }
        public void RepairSearchlight() {
            _lampDead = false;
            _smokeUntil = 0;
            if (SearchLamp != null) foreach (var r in
                        SearchLamp.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        internal Lamp LampOf(Collider col) {
            if (col == null) return null;
            for (int i = 0; i < lamps.Count; i++)
                if (lamps[i].col == col) return lamps[i];
            return null;
        }
        /// <summary>True unless the nose lamp has been shot out.</summary>
        public bool NoseLampAlive => noseLamp == null || !noseLamp.dead;
        public int LampsOut {
            get { int n = 0; for (int i = 0; i < lamps.Count; i++) if (lamps[i].dead) n++; return n; }
        }

        /// <summary>A bullet took the lens that owns this collider.</summary>
        public bool ShootOutLamp(Collider col, Vector3 at, Vector3 dir)
            => PutOut(LampOf(col), at, dir);

        /// <summary>A blast took every lamp of hers within reach that was still alive.</summary>
        public int PutOutLampsNear(Vector3 p, float reach, Vector3 dir) {
            int n = 0;
            for (int i = 0; i < lamps.Count; i++) {
                var l = lamps[i];
                if (l.dead || l.at == null) continue;
                if ((l.at.position - p).sqrMagnitude > reach * reach) continue;
                if (PutOut(l, l.at.position, dir)) n++;
            }
            return n;
        }

        bool PutOut(Lamp l, Vector3 at, Vector3 dir) {
            if (l == null || l.dead) return false;
            l.dead = true;
            if (l.lit != null)
                for (int i = 0; i < l.lit.Length; i++) if (l.lit[i] != null) l.lit[i].enabled = false;
            if (l.col != null) l.col.enabled = false;
            // The nose lamp takes its landing cone with it.
            if (l == noseLamp) Show(landingBeam, false);           // its own cone goes with it
            Vector3 lens = l.at != null ? l.at.position : at;
            Vector3 b = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            // The shard box is at least 7 cm, or three times the lens size, across, and 2 cm thin
            // along the bullet's dominant axis.
            float k = Mathf.Max(0.07f, l.size * 3f);
            float ax = Mathf.Abs(b.x), ay = Mathf.Abs(b.y), az = Mathf.Abs(b.z);
            Vector3 dim = (ax > ay && ax > az) ? new Vector3(0.02f, k, k)
                        : (ay > az ? new Vector3(k, 0.02f, k) : new Vector3(k, k, 0.02f));
            SwingGlassShards.Break(new Bounds(lens, dim), at, b, 0.12f, true);
            if (SwingBulletMark.Instance != null) SwingBulletMark.Instance.SpawnSpark(lens, -b);
            SwingFire.Sparks(lens, 5, 2.4f);
            SwingSfx.BulletImpact(lens, SwingSfx.Surface.GlassSmall, 0.8f);
            Debug.Log($"[SWING] heli · lamp shot out: {l.name} ({LampsOut} of her {lamps.Count} dark)");
            return true;
        }
        /// <summary>All of them back.</summary>
        public void RepairLamps() {
            for (int i = 0; i < lamps.Count; i++) {
                var l = lamps[i];
                if (!l.dead) continue;
                l.dead = false;
                if (l.lit != null) for (int j = 0; j < l.lit.Length; j++) if (l.lit[j] != null) l.lit[j].enabled = true;
                if (l.col != null) l.col.enabled = true;
            }
        }

        /// <summary>A beam's shape in the shared material, by property block: its length, radius,
        /// taper, glow, end and pool. The material itself stays shared.</summary>
        static MaterialPropertyBlock _shape;
        internal static void Shape(Renderer r, float length, float radius, float tan, float glow, float end,
                float pool = 0f) {
            if (r == null) return;
            if (_shape == null) _shape = new MaterialPropertyBlock();
            r.GetPropertyBlock(_shape);
            _shape.SetFloat("_Len", length);
            _shape.SetFloat("_R0", radius);
            _shape.SetFloat("_Tan", tan);
            _shape.SetFloat("_Share", glow);
            _shape.SetFloat("_End", end);
            _shape.SetFloat("_Pool", pool);
            r.SetPropertyBlock(_shape);
        }

        /// <summary>Puts the stripe material on every recorded accent slot.</summary>
        public void SetStripe(Material m) {
            if (m == null) return;
            for (int i = 0; i < accents.Count; i++) {
                var r = accents[i].r;
                if (r == null) continue;
                var mats = r.sharedMaterials;
                // Slots past the renderer's material count are skipped. The array is copied back
                // because sharedMaterials returns a copy.
                if (accents[i].index >= mats.Length) continue;
                mats[accents[i].index] = m;
                r.sharedMaterials = mats;
            }
        }
        public struct Sub { public Renderer r; public int index; } // one renderer, one material index

        public void Snap() {
            _doorS = (_wantS); _doorP = (_wantP);
            PlaceDoors();
            Wanted(Time.time, out _yaw, out _pitch);
            _yawV = _pitchV = 0;
            // A shot-out light stays dark even when snapped on.
            if (Searchlight && !_lampDead) _lit = 1;   // a shot-out light stays out
            if (SearchPan != null) SearchPan.localRotation = Quaternion.Euler(0, _yaw, 0);
            if (SearchHead != null) SearchHead.localRotation = Quaternion.Euler(_pitch, 0, 0);
            if (SearchLamp != null && SearchHead != null)
                SearchLamp.SetPositionAndRotation(SearchHead.position, SearchHead.rotation);
        }

        void Awake() {
            _mpb = new MaterialPropertyBlock();
            // A per-instance phase in 0..12.6 radians, so sweeps and rays stay out of step between
            // helis.
            _phase = (GetInstanceID() & 1023) * 0.0123f;
        }
        void Start() {
            // Only the Custom livery carries stripe boxes to fold into the hull's stripe; only the
            // first box's material is used.
            if (Livery != SwingHeli.Livery.Custom) return;
            // a custom model's stripe boxes are put away, and their colour goes onto the hull's stripe
            Material stripe = null;
            for (int i = 0; i < transform.childCount; i++) {
                var t = transform.GetChild(i);
                if (t.name != "Livery stripe") continue;
                var r = t.GetComponent<Renderer>();
                if (stripe == null && r != null) stripe = r.sharedMaterial;
                t.gameObject.SetActive(false);
            }
            if (stripe != null) {
                SetStripe(stripe);
                Debug.Log("[SWING] heli · a caller's stripe boxes put away: its colour is on the hull's own stripe now (ask for SwingHeli.Livery.Villain instead)");
            }
        }

        void OnDisable() { Unlist(); if (beamLight != null) beamLight.enabled = false; if (glare != null) glare.enabled = false; }
        void OnDestroy() { Unlist(); }
        void Unlist() { if (_listed) { _searching.Remove(this); _listed = false; } }

        void LateUpdate() {
            // dt is capped at 0.05 s so a hitch cannot throw the spring or the doors far past
            // their targets.
            float dt = Mathf.Min(Time.deltaTime, 0.05f), t = Time.time;
            _frame++;
            // Air is set once per frame for all helis. Fog counts 1.4 times toward the murk, and
            // the result is clamped to 0..1.
            if (_airFrame != Time.frameCount) {
                _airFrame = Time.frameCount;
                SwingHeliBuild.Air(SwingTimeOfDay.LampNight,
                    Mathf.Clamp01(Mathf.Max(SwingWeather.Rain, Mathf.Max(SwingWeather.Storm, SwingWeather.Fog * 1.4f))),
                    SwingWeather.Rain);
            }
            Rotors(dt);
            if (_doorS != _wantS || _doorP != _wantP) {
                _doorS = Mathf.MoveTowards(_doorS, _wantS, DoorSpeed * dt);
                _doorP = Mathf.MoveTowards(_doorP, _wantP, DoorSpeed * dt);
                PlaceDoors();
            }
            // Lights blink on the replay's pose time while replaying, so flashes match the
            // recording.
            Lamps(SwingReplay.Replaying ? SwingReplay.PoseTime : t);
            Search(dt, t);
            Wash(t);
        }

        void Rotors(float dt) {
            if (MainRotor == null || TailRotor == null) return;
            float w = Mathf.Clamp(Rotor, 0f, 1.3f);
            if (w > 0.0005f) {
                // Starts from wherever the rotor was left so spooling up does not snap the blades.
                if (!_spinning) { _angle = MainRotor.localEulerAngles.y; _spinning = true; }
                // The main rotor turns one way, the tail fan the other. At full spool, 40 rad/s
                // comes to about 2292° a second.
                _angle = Mathf.Repeat(_angle - w * MainRate * Mathf.Rad2Deg * dt, 360f);
                MainRotor.localRotation = Quaternion.Euler(0f, _angle, 0f);
                _fanAngle = Mathf.Repeat(_fanAngle + w * FanRate * Mathf.Rad2Deg * dt, 360f);
                TailRotor.localRotation = Quaternion.Euler(_fanAngle, 0f, 0f);
                _handK = 0f; _handWas = _angle;
            } else {                                  // not spooled: read the turn from the rotor itself
                _spinning = false;
                float my = MainRotor.localEulerAngles.y;
                // Unpowered, the turn rate is read off whatever else moved the rotor, for example
                // a replay or an animation, so the blur and pilot still follow a rotor someone
                // else turns.
                float rate = dt > 1e-5f ? Mathf.Abs(Mathf.DeltaAngle(_handWas, my)) / dt : 0f;   // deg/s
                _handWas = my;
                // Normalised so a hand-turned rotor at MainRate reads 1. The value eases with a
                // time constant of about a sixth of a second and drops to zero below 0.01.
                _handK = Mathf.Lerp(_handK, Mathf.Clamp(rate / (MainRate * Mathf.Rad2Deg), 0f, 1.2f), 1f - Mathf.Exp(-dt * 6f));
                if (_handK < 0.01f) _handK = 0f;
                w = _handK;
            }
            _k = w;
            if (Pilot != null) Show(Pilot.gameObject, (w > 0.02f || Manned) && !hidePilot);
            // The blade flap goes from 2.4° down at rest to 2.8° up once spooled to 0.85.
            float flapping = Mathf.Lerp(-2.4f, 2.8f, Mathf.SmoothStep(0, 1, w / 0.85f));

            if (blades != null) {
                // only when the flap angle moves
                if (float.IsNaN(_flapWas) || Mathf.Abs(flapping - _flapWas) > 0.02f) {
                    _flapWas = flapping;
                    for (int i = 0; i < blades.Length; i++)
                        if (blades[i] != null) blades[i].localRotation =
                                Quaternion.Euler(0, i * 360f / 4f, flapping);
                }
            }
            // the blades withdraw once the blur has them, and return when she spools down
            bool on = w < BladesTo && !bladesGone;   // gone withdraws the blades for good at destruction
            if (on != _bladesShown && bladeR != null) {
                _bladesShown = on;
                for (int i = 0; i < bladeR.Length; i++)
                    if (bladeR[i] != null) bladeR[i].enabled = on;
            }
            Blur(disc, bladesGone ? 0f : Mathf.InverseLerp(BlurFrom, BlurFull, w), ref _blurWas);
            bool fanOn = w < 0.3f && !fanGone;   // fanGone withdraws the fan for good at destruction
            if (fanOn != _fanShown && fan != null) { _fanShown = fanOn; fan.enabled = fanOn; }
            Blur(fanDisc, fanGone ? 0f : Mathf.InverseLerp(0.08f, BlurFrom, w), ref _fanBlurWas);
            if (w > BlurFrom && disc != null) {
                // The disc turns slowly, backwards below about 0.96 spool and forwards above it,
                // so the blurred pattern seems to creep rather than strobe.
                _discAngle = Mathf.Repeat(_discAngle + ((w - 0.93f) * 420f - 14f) * dt, 360f);
                disc.transform.parent.localRotation = Quaternion.Euler(0f, _discAngle, 0f);
                if (fanDisc != null) fanDisc.transform.parent.localRotation =
                        Quaternion.Euler(_discAngle * 1.7f, 0f, 0f);
            }
        }

        /// <summary>A blur disc's opacity, written by property block only when it changes</summary>
        void Blur(Renderer r, float a, ref float was) {
            if (r == null) return;
            bool on = a > 0.01f;
            if (r.enabled != on) r.enabled = on;
            // Property-block writes are skipped for changes under 0.01. NoteBlock brackets the
            // write, presumably so replay can record the change.
            if (!on || Mathf.Abs(a - was) < 0.01f) return;
            was = a;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            SwingReplay.NoteBlock(r, true);
            r.GetPropertyBlock(_mpb);
            _mpb.SetColor("_Color", new Color(0.055f, 0.057f, 0.062f, a));
            r.SetPropertyBlock(_mpb);
            SwingReplay.NoteBlock(r, false);
        }

        string _beamKey;
        string BeamKey => _beamKey ?? (_beamKey = "heli.beam." + GetInstanceID());

        /// <summary>The beam's shape off the replay's recorded vectors, when there are any.</summary>
        void BeamFromTape() {
            if (beam == null || !SwingReplay.DrawnVectorsAt(BeamKey, _beamTape)) return;
            var v = _beamTape[0];
            Shape(beam, v.x, LampRadius, Mathf.Tan(BeamAngle * Mathf.Deg2Rad), v.y, v.z, v.w);
        }

        static void Show(GameObject g, bool on) { if (g != null && g.activeSelf != on) g.SetActive(on); }
        /// <summary>
        /// On for 0–0.1 and 0.17–0.27 of a cycle: a double flash in the first half.
        /// </summary>
        static float Strobe(float w) => (w < 0.1f || (w > 0.17f && w < 0.27f)) ? 1f : 0f;
        void Lamps(float t) {
            // a wreck stays dark
            if (dead) {
                if (NavRed != null) Show(NavRed.gameObject, false);
                Show(beaconTop, false); Show(strobes, false); Show(landingBeam, false);
                if (navSteady != null) for (int i = 0; i < navSteady.Length; i++) Show(navSteady[i], false);
                if (NoseLamp != null) Show(NoseLamp.gameObject, false);
                if (SearchLamp != null) Show(SearchLamp.gameObject, false);
                if (barRed != null && _barR) { _barR = false; barRed.sharedMaterial = SwingHeliBuild.BarOff; }
                if (barBlue != null && _barB) { _barB = false; barBlue.sharedMaterial = SwingHeliBuild.BarOff; }
                _lightsRan = true;
                return;
            }
            if (Lights) {
                _lightsRan = true;
                // Beacon: flashes for 0.13 s every 1.1 s. Strobe: a double flash every 1.5 s,
                // offset 0.4 s from the beacon.
                bool nav = Mathf.Repeat(t, 1.1f) < 0.13f;
                float s = Mathf.Repeat(t + 0.4f, 1.5f);
                bool strobe = s < 0.05f || (s > 0.15f && s < 0.2f);   // a double flash
                if (NavRed != null) Show(NavRed.gameObject, nav);
                Show(beaconTop, nav); Show(strobes, strobe);
                if (navSteady != null) for (int i = 0; i < navSteady.Length; i++) Show(navSteady[i], true);
                if (NoseLamp != null) Show(NoseLamp.gameObject, LandingLight);
                if (SearchLamp != null) Show(SearchLamp.gameObject, Searchlight && !_lampDead);
            } else {
                // Lights off shows the lamps as built, rather than hiding them, and does so only
                // once after they have been driven.
                if (_lightsRan) {                   // switched off: put the lights back as built
                    _lightsRan = false;
                    if (NavRed != null) Show(NavRed.gameObject, true);
                    Show(strobes, true);
                    if (NoseLamp != null) Show(NoseLamp.gameObject, true);
                    if (SearchLamp != null) Show(SearchLamp.gameObject, true);
                }
                if (beaconTop != null && NavRed != null) Show(beaconTop, NavRed.gameObject.activeSelf);
                if (Searchlight && !_lampDead && SearchLamp != null) Show(SearchLamp.gameObject, true);
            }
            // The landing cone only shows at night, above 0.2, and dies with the nose lamp.
            Show(landingBeam, LandingLight && SwingTimeOfDay.LampNight > 0.2f && NoseLampAlive);

            // the light bar: red and blue alternating, half a cycle apart
            if (barRed != null && barBlue != null) {
                // 1.55 cycles a second. Blue runs half a cycle behind red, so each shows a double
                // flash while the other is dark.
                float w = Mathf.Repeat(t * 1.55f, 1f);
                bool red = LightBar && Strobe(w) > 0f;
                bool blue = LightBar && Strobe(w < 0.5f ? w + 0.5f : w - 0.5f) > 0f;
                if (red != _barR) { _barR = red; barRed.sharedMaterial = red ? barRedOn : SwingHeliBuild.BarOff; }
                if (blue != _barB) { _barB = blue; barBlue.sharedMaterial = blue ? barBlueOn : SwingHeliBuild.BarOff; }
            }
        }

        /// <summary>The lights back to their built state, the searchlight and nose lamp on or off as given.</summary>
        public void HandLampsBack(bool searchLamp, bool noseLamp) {
            Lights = false; _lightsRan = false;
            if (NavRed != null) Show(NavRed.gameObject, true);
            Show(strobes, true);
            if (SearchLamp != null) Show(SearchLamp.gameObject, searchLamp);
            if (NoseLamp != null) Show(NoseLamp.gameObject, noseLamp);
        }

        // ---- the searchlight: a spotlight you steer -----------------------------------------

        static float SeaLevel => -2.0710058f;   // the sea's rest level
        /// <summary>
        /// The lookup only runs when no ocean is held, so after one is found it is never searched
        /// for again. Until then, a missing ocean costs one scene walk every 3 s of unscaled time.
        /// </summary>
        static bool Sea() {   // the ocean is looked up every 3 s at most
            if (_ocean == null && Time.unscaledTime - _oceanAt > 3f) {
                _oceanAt = Time.unscaledTime;
                _ocean = Object.FindFirstObjectByType<SwingOcean>();
            }
            return _ocean != null && _ocean.isActiveAndEnabled;
        }

        /// <summary>Where she is pointed, each frame: parked, an aimed point, a pan-and-tilt
        /// off her own axes, or a sweep.</summary>
        void Wanted(float t, out float wantYaw, out float wantPitch) {
            wantYaw = 0f;
            wantPitch = ParkTilt;
            if (_aim == 1) {
                // The aim is taken from the pivot at the pan plus tilt offset, not from the heli's
                // origin. Within 20 cm of the pivot the direction is unreliable, so the head
                // parks.
                Vector3 lp = transform.InverseTransformPoint(_aimPoint)
                             - (SwingHeliShape.SearchPan + SwingHeliShape.SearchTilt);
                if (lp.sqrMagnitude > 0.04f) {          // 20 cm
                    wantYaw = Mathf.Atan2(lp.x, lp.z) * Mathf.Rad2Deg;
                    // The pitch is positive when looking down, because the point's height is
                    // negated.
                    wantPitch = Mathf.Atan2(-lp.y, new Vector2(lp.x, lp.z).magnitude) * Mathf.Rad2Deg;
                }
            } else if (_aim == 2) {
                wantYaw = _aimYaw;
                wantPitch = _aimPitch;
            } else if (_aim == 3) {
                // A slow figure sweep: yaw ±58°, pitch 34..66°. _phase keeps several helis from
                // sweeping in step.
                wantYaw = 58f * Mathf.Sin(t * 0.37f + _phase);
                wantPitch = 50f + 16f * Mathf.Sin(t * 0.53f + _phase * 1.7f);
            }
            // -8..88 keeps the head from tipping past straight down or too far up; AimLocal clamps
            // to the same range.
            wantPitch = Mathf.Clamp(wantPitch, -8f, 88f);
        }

        void Search(float dt, float t) {
            if (SearchPan == null || SearchHead == null || SearchLamp == null) return;
            Wanted(t, out float wantYaw, out float wantPitch);

            // the head settles its pan and tilt on a damped spring, its speed capped at the slew
            // rate; the pan is taken the short way round
            float stiff = Mathf.Max(0.5f, SearchHand);
            float damp = 1.24f * stiff;
            float push = Mathf.DeltaAngle(_yaw, wantYaw);
            float pushp = wantPitch - _pitch;
            // While the head is at rest on its target, its transforms are left alone.
            if (Mathf.Abs(push) > 0.01f || Mathf.Abs(pushp) > 0.01f
                    || Mathf.Abs(_yawV) > 0.05f || Mathf.Abs(_pitchV) > 0.05f) {
                // A damped spring: the stiffness squared pulls, the damping of 1.24 times the
                // stiffness slows, and the speed is clamped to ±SearchSlew degrees a second. A
                // stiffness below 0.5 is raised to 0.5.
                _yawV = Mathf.Clamp(_yawV + (push * stiff * stiff - _yawV * damp) * dt, -SearchSlew, SearchSlew);
                _pitchV = Mathf.Clamp(_pitchV + (pushp * stiff * stiff - _pitchV * damp) * dt, -SearchSlew, SearchSlew);
                // Keeps the yaw in -180..180 so DeltaAngle always turns the short way round.
                _yaw = Mathf.Repeat(_yaw + _yawV * dt + 180f, 360f) - 180f;
                _pitch = Mathf.Clamp(_pitch + _pitchV * dt, -8f, 88f);
                SearchPan.localRotation = Quaternion.Euler(0, _yaw, 0);
                SearchHead.localRotation = Quaternion.Euler(_pitch, 0, 0);
            }
            SearchLamp.SetPositionAndRotation(SearchHead.position, SearchHead.rotation);

            // shot out: the head smokes, thinning out as time goes on
            if (_lampDead) {
                if (t < _smokeUntil && t >= _smokeAt) {
                    // k runs from 1 at the shot down to 0 after 16 s, so puffs come every 0.11 s
                    // at first and every 0.5 s at the end, and shrink as they go.
                    float k = Mathf.Clamp01((_smokeUntil - t) / 16f);
                    _smokeAt = t + Mathf.Lerp(0.5f, 0.11f, k);
                    SwingFire.Wisp(SearchLamp.TransformPoint(0, 0, 0.15f),
                        (Vector3.up) * 0.9f + Random.insideUnitSphere * 0.3f, 0.3f + 0.4f * k, 1.4f + k, 0.22f);
                    if (k > 0.75f && Random.value < 0.45f)   // a dying glow
                        SwingFire.Sparks(SearchLamp.TransformPoint(0, 0, 0.18f), 3, 2.2f);
                }
                return;
            }

            // the light fades up and down with the switch
            bool want = Searchlight && SearchLamp.gameObject.activeInHierarchy;
            // Fades up in a fifth of a second and out in a ninth. Its gameObject must be active in
            // the hierarchy, so with nav lights on the Lamps pass gates it.
            _lit = Mathf.MoveTowards(_lit, want ? 1f : 0f, dt * (want ? 5f : 9f));
            bool on = _lit > 0.01f;                 // the beam, its glare and its light together
            if (beam != null) Show(beam.transform.parent.gameObject, on);
            // An unlit beam leaves the budget and drops its real light and glare at once, without
            // waiting for Budget.
            if (!on) {
                if (SwingReplay.Replaying) BeamFromTape();
                Unlist();
                if (beamLight != null && beamLight.enabled) beamLight.enabled = false;
                if (glare != null && glare.enabled) glare.enabled = false;
                return;
            }
            // a lit searchlight is listed for the budget
            if (!_listed) { _searching.Add(this); _listed = true; }

            Vector3 origin = SearchLamp.TransformPoint(0f, 0f, 0.24f);
            Vector3 dir = SearchLamp.forward;
            // the ray is cast one frame in three, each heli on its own phase
            if ((_frame + (GetInstanceID() & 3)) % 3 == 0) {
                float dist = SearchRange;
                bool hit = false;
                // her own colliders are skipped
                int n = Physics.RaycastNonAlloc(origin, dir, _rays, SearchRange, Env, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++) {
                    var h = _rays[i];
                    // Only the nearest hit that is not one of her own colliders counts, so hits on
                    // the fuselage, skids or doors never shorten the beam. The buffer holds 16, so
                    // past that many hits the nearest may be missed.
                    if (h.collider == null || h.distance >= dist || h.collider.transform.IsChildOf(transform)) continue;
                    dist = h.distance;
                    hit = true;
                }
                bool onSea = false;
                // then the water: where the beam goes down into the sea, the sea level is its ground
                if (dir.y < -0.02f && Sea()) {
                    // The distance along the beam to the rest plane: from 30 m up, pointing
                    // straight down, the beam meets the sea after 32.07 m. The sea only wins when
                    // it comes before any solid hit.
                    float seaT = (origin.y - SeaLevel) / -dir.y;
                    if (seaT > 0f && seaT < dist) { dist = seaT; hit = true; onSea = true; }
                }
                _hits = hit;
                _onSea = onSea;
                // Eases toward the new length instead of jumping, since the ray only runs one
                // frame in three; the 2 m floor keeps the tube from collapsing when the lens sits
                // against a wall.
                _beamLen = Mathf.Lerp(_beamLen, Mathf.Max(2f, dist), 0.6f);
            }
            _spot = origin + dir * _beamLen;
            float tan = Mathf.Tan(BeamAngle * Mathf.Deg2Rad);

            Budget();

            Camera cam = Camera.main;
            float glow = SwingHeliBuild.Glow;
            bool drawn = beamLight != null && beamLight.enabled;
            if (drawn) {
                beamLight.range = _beamLen * 1.6f + 8f;
                beamLight.intensity = PoolLight * _lit * Mathf.Lerp(0.3f, 1f, SwingTimeOfDay.LampNight);
            }
            // With no hit there is no pool. A real light in deferred rendering lights the ground
            // itself, so the painted pool is only kept over the sea, at a lower strength;
            // otherwise the pool is painted on.
            float pool = !_hits ? 0f : (drawn && SwingRenderPath.Deferred) ? (_onSea ? PoolOnSea * glow : 0f) : PoolPainted * glow;
            if (SwingReplay.Replaying) BeamFromTape();
            else {
                // The packed beam state, x length, y lit, z open end, w pool, is what replay
                // records and plays back. A beam that lands reaches 1.3 times as far plus 4 m so
                // its end buries into the ground; one that hits nothing stops at its length with
                // an open end.
                var v = new Vector4(_hits ? _beamLen * 1.3f + 4f : _beamLen, _lit, _hits ? 0f : 1f, pool);
                _beamTape[0] = v;
                SwingReplay.DrawnVectors(BeamKey, _beamTape);
                Shape(beam, v.x, LampRadius, tan, v.y, v.z, v.w);
            }

            // the lens's glare: faint from the side, full and streaked when the beam faces the camera
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            if (glare != null) {
                var lens = SearchLamp.TransformPoint(0f, 0f, 0.21f);
                float d = cam != null ? (cam.transform.position - lens).magnitude : 0f;
                // The 0.3 m floor keeps the division by d below from blowing up.
                bool viewing = cam != null && d > 0.3f && d < 1500f;
                if (glare.enabled != viewing) glare.enabled = viewing;
                if (viewing) {
                    // The cosine between the beam and the direction to the camera. Raised to the
                    // 6th it gives the core; raised to the 60th, the on-eye flare, which only
                    // shows within a few degrees of dead on.
                    float facing = Vector3.Dot(dir, (cam.transform.position - lens) / d);
                    float broad = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.05f, 0.45f, facing));
                    float core = Mathf.Pow(Mathf.Clamp01(facing), 6f);
                    float eye = Mathf.Pow(Mathf.Clamp01(facing), 60f);
                    glare.transform.position = lens;
                    // The sprite grows 1.1 cm for each metre of distance so it holds its size on
                    // screen, and it swells further as the beam faces the camera.
                    float s = (0.32f + d * 0.011f) * (0.55f + 0.9f * core + 2.0f * eye);
                    glare.GetPropertyBlock(_mpb);
                    _mpb.SetVector("_Size", new Vector4(s * (1f + 1.2f * eye), s, 3.5f, 0f));
                    _mpb.SetFloat("_Glow", (GlareFace * broad + GlareBroad * core + GlareOnEye * eye)
                        * Mathf.Lerp(0.3f, 1f, glow) * _lit);
                    _mpb.SetFloat("_Streak", 0.25f + 0.9f * eye);
                    glare.SetPropertyBlock(_mpb);
                }
            }
        }

        /// <summary>The budget on real lights: of all the lit searchlights, the RealSearchlights
        /// nearest to the camera keep a real Light, the nearest one a hard shadow; none beyond 700 m.
        /// Ranked by the nearer of the lamp and its spot.</summary>
        static void Budget() {
            // Runs once a frame however many helis call it; the first lit searchlight to reach it
            // ranks them all.
            if (_budgetFrame == Time.frameCount) return;
            _budgetFrame = Time.frameCount;
            var cam = Camera.main;
            Vector3 e = cam != null ? cam.transform.position : Vector3.zero;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _searching.Count - 1; i >= 0; i--)
                if (_searching[i] == null) _searching.RemoveAt(i);   // destroyed ones leave now
            int n = _searching.Count;
            for (int i = 0; i < n; i++) {
                var r = _searching[i];
                float d = r.Near(e);
                int better = 0;
                // Rank counts how many are nearer. Ties go to the lower list index, so two at
                // equal distance never both count as nearest.
                for (int j = 0; j < n; j++)
                    if (j != i) { float dj = _searching[j].Near(e);
                        if (dj < d || (dj == d && j < i)) better++; }
                if (r.beamLight == null) continue;
                // The squared distance is compared with 700 squared, since Near returns squared
                // distances.
                bool on = better < RealSearchlights && d < 700f * 700f;
                if (r.beamLight.enabled != on) r.beamLight.enabled = on;
                var want = on && better == 0 && SearchShadows ? LightShadows.Hard : LightShadows.None;
                // Shadow settings are only written when the shadow mode changes, so a light keeps
                // whatever was set before between changes.
                if (r.beamLight.shadows != want) {
                    r.beamLight.shadows = want;
                    r.beamLight.shadowNearPlane = 0.8f;
                    r.beamLight.shadowStrength = 0.9f;
                }
            }
        }

        /// <summary>The nearer of her two — the searchlight and where the beam comes down.</summary>
        float Near(Vector3 eye) => Mathf.Min((SearchLamp.position - eye).sqrMagnitude, (_spot - eye).sqrMagnitude);

        // the downwash: dust off the first floor under her hub, or spray and foam over the sea
        void Wash(float t) {
            if (!Downwash || _k < 0.55f || t < _washAt) return;
            _washAt = t + 0.07f;
            var cam = Camera.main;
            if (cam == null) return;
            var hub = transform.TransformPoint(0f, -1.3f, SwingHeliShape.Hub.z);   // under the rotor hub
            // Beyond 240 m from the camera no wash is made.
            if ((cam.transform.position - hub).sqrMagnitude > 240f * 240f) return;
            float floorY = float.NegativeInfinity;
            bool overSea = false;
            // The wash reaches 24 m. The sea wins over a lower solid floor, taking wave height
            // into account.
            if (Physics.Raycast(hub, Vector3.down, out var hit, 24f, Env, QueryTriggerInteraction.Ignore)) {
                floorY = hit.point.y;
            }
            // over the waves the wash takes the sea's own surface
            if (Sea()) {
                float seaY = SeaLevel + SwingOcean.HeightAt(hub.x, hub.z);
                if (seaY > floorY && hub.y - seaY < 24f) { floorY = seaY; overSea = true; }
            }
            float agl = hub.y - floorY;
            // Below -1 m the hub is under the floor, and nothing is thrown.
            if (agl > 24f || agl < -1f) return;
            // Strength falls linearly with height and rises with spool from 0.55 to 0.95: at 12 m
            // and full spool it is 0.5.
            float k = (1f - Mathf.Clamp01(agl / 24f)) * Mathf.InverseLerp(0.55f, 0.95f, _k);
            if (k < 0.04f) return;
            var spot = new Vector3(hub.x, floorY, hub.z);
            float radius = 2.6f + agl * 0.4f;
            {
                // Over sea up to 6 drops a pulse, over land up to 4 wisps, every 0.07 s.
                int n = 1 + (int)(k * (overSea ? 5f : 3f));
                for (int i = 0; i < n; i++) {
                    float a = Random.value * Mathf.PI * 2f;
                    var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    var at = spot + dir * (radius * Random.Range(0.6f, 1.25f));
                    if (overSea) {
                        SwingBoats.Drip(at + Vector3.up * 0.15f,
                            dir * (5f + 9f * k) + Vector3.up * (1.6f + 2.6f * k), 1, 1.1f);
                    } else {
                        SwingFire.Wisp(at + Vector3.up * 0.25f,
                            dir * (4f + 7f * k) + Vector3.up * (0.5f + 1.3f * k),
                            1.5f + 2.3f * k, 1.1f + 1.4f * k,
                            Mathf.Lerp(0.56f, 0.8f, SwingWeather.Wet) + Random.value * 0.08f);
                    }
                }
            }
            // a foam patch on the sea under her
            if (overSea && t > _foamAt) {
                _foamAt = t + 0.3f;
                var a = Random.insideUnitCircle;
                SwingBoats.FoamPatch(
                    new Vector2(hub.x, hub.z) + a * radius * 0.8f, a * 2.5f,
                    2.6f, radius * 0.5f, radius * 1.7f, 0.4f * k, 0f);
            }
        }
    }
}
