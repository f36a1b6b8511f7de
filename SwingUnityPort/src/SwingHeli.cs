using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The flying ship: a police helicopter that hunts a wanted player.
    ///
    /// She belongs to the city: she rides her racetrack through the sky, circling the block,
    /// and once the wanted stars climb high enough she turns for him, circles him and her
    /// door gunner fires at him from the open door.
    /// </summary>
    public sealed class SwingHeli : MonoBehaviour
    {
        private const float U = 6.76f;   // game units per Unity unit
        public const float MaxRoof = 1500f;
        public const float HeliY = 1830f;
        public const float PathSpeed = 0.008f;              // laps/sec ≈ one circuit of the block in ~2 min

        public float pathOffset;      // place on the lap (point + this, 0..1)
        public float altitudeBias;    // its height over the rest of the flotilla

        private Transform _root;                // we drive its pose; it's just the visual
        private SwingHeliRig _rig;              // the airframe
        private AudioSource _beat;              // her rotor beat, riding her throttle
        private SwingHeliAttitude _att;
        private Vector3 _pos;         // game units
        private float _yaw, _pathT, _clock;
        private bool _crashing; private float _crashT;
        private Vector3 _shake, _shakeDamp;

        private bool _hunting;        // hunting him, or still flying back to her lap
        private Vector3 _knownAt;      // where she last had him (game units)
        private float _lostFor;        // how long she's been over that spot without him
        private float _radioAt;        // next moment the radio may place him again
        private float _onLap;          // time back on her lap
        private bool _knows, _sees;
        public const float DarkSight = 300f;   // her sight at night once her searchlight is gone
        public const float Sight = 2200f;      // her eye: past it she flies the lap like any other ship

        private bool _covered;   // cached line verdict
        private float _coverAt;

        private bool _netAimOn;
        private Vector3 _netAim;
        private bool _netFollowed;
        private bool _netDown, _netWreck;

        private Transform _gunner, _gunArm, _gunBarrel, _muzzle;
        private float _fireT, _burstLeft, _burstCool;
        public const float GunnerRange = 2600f;
        public const float GunnerEngage = 2200f;
        private Transform _flash;
        private SwingPlayerMotor _player;

        private Vector3 _tugV, _tugOff;
        public const float Respite = 240f;
        private float _goneAt;

        /// <summary>Her eye: the line she sees him along (not just her somewhere in range).</summary>
        public bool SeesHim => alive && !_crashing && _hunting && _sees;

        /// <summary>Where she is, in game units.</summary>
        public Vector3 ShipSource => _pos;

        /// <summary>Is the line from her to him blocked?</summary>
        private bool Covered(Vector3 himSource)
        {
            // Cached 0.25s. The result is only read by her own AI, so a quarter second of staleness is fine.
            if (_clock < _coverAt) return _covered;
            _coverAt = _clock + 0.25f;

            // While he drives, flies or steers a boat, nothing is treated as blocking her line to
            // him.
            if (SwingDriver.Active || SwingAircraft.Piloting || SwingBoats.AtHelm) return _covered = false;
            // 7.436 game units is 1.1 Unity units, roughly his chest.
            var him = himSource + Vector3.up * 7.436f;   // the source is at his feet
            var toHim = him - _pos;
            float distance = toHim.magnitude;
            // Inside her own deck the line has nothing to tell her — and a cast started there hits her own rigging.
            if (distance < 67.6f) return _covered = false;
            // The cast starts 54.08 game units (8 Unity units) out along the line, beyond her own
            // hull. The 67.6 cut above (10 Unity units) keeps that start short of him.
            var c = _pos + toHim / distance * 54.08f;
            return _covered = !SwingBullets.ClearLine(c, him);
        }

        private void OnEnable()
        {
            if (!Ships.Contains(this)) Ships.Add(this);
        }
        private void OnDisable() { Ships.Remove(this); }

        /// <summary>Which of the two this is, by where she rides — 0 the low one, 1 the high one.
        /// The network pairs them by this.</summary>
        public int NetIndex => pathOffset < 0.25f ? 0 : 1;

        // Snapshot flags: 1 on, 2 going down, 4 wreck, 8 light bar, 16 searchlight, 32 bulb alive, 64 aiming.

        /// <summary>Her half of the sky, for the network — only while she's one to give.</summary>
        public SwingNet.HeliSnap NetSnap()
        {
            var s = default(SwingNet.HeliSnap);
            // A default snapshot has flags 0, which followers read as her being off.
            if (_root == null || !_root.gameObject.activeSelf || !alive) return s;
            s.flags = 1;
            var f = _rig != null ? _rig.Flight : null;
            if (_crashing) s.flags |= 2;
            if (f != null && f.Wrecked) s.flags |= 4;
            if (_rig != null)
            {
                if (_rig.LightBar) s.flags |= 8;
                if (_rig.Searchlight) s.flags |= 16;
                if (_rig.SearchlightAlive) s.flags |= 32;
                s.rotor = _rig.Rotor;
            }
            if (_netAimOn && !_crashing) { s.flags |= 64; s.aim = _netAim; }
            s.pos = _root.position; s.rot = _root.rotation;
            return s;
        }

        private void NetFollow()
        {
            _netFollowed = true;
            if (_rig == null) return;
            if (_rig.Damage != null) _rig.Damage.netPuppet = true;
            if (!SwingNet.HeliAt(NetIndex, out var s)) return;

            bool on = (s.flags & 1) != 0;
            if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
            if (!on) return;

            bool down = (s.flags & 2) != 0;
            bool wreck = (s.flags & 4) != 0;
            // A whole snapshot after down or wreck resets her first, so the checks below see clean
            // flags.
            if (!down && !wreck && (_netDown || _netWreck)) NetWhole();   // the server brought her up
            if (down && !_netDown)
            {
                _netDown = true;
                if (_rig.Damage != null) _rig.Damage.NetDown();
            }
            if (wreck && !_netWreck)
            {
                _netWreck = true;
                // She counts as at sea only when nearly at sea level over water. It picks the
                // wreck's sea or land end.
                bool sea = s.pos.y < 2f && !SwingOcean.IsLand(s.pos.x * U, s.pos.z * U);
                if (_rig.Damage != null) _rig.Damage.NetWreck(s.pos, sea);
                SwingSfx.Sea("heli_down", s.pos, 1f, 60f);
            }
            _root.SetPositionAndRotation(s.pos, s.rot);
            // _root works in Unity units and _pos in game units, so scale by U.
            _pos = s.pos * U;            // game units, for the gun that sights from here
            _rig.Rotor = s.rotor;
            _rig.LightBar = (s.flags & 8) != 0;
            // The host says her bulb is whole again: mend it here too.
            if ((s.flags & 32) != 0 && !_rig.SearchlightAlive && !down)
                _rig.RepairSearchlight();
            bool lit = (s.flags & 16) != 0 && !wreck;
            _rig.Searchlight = lit;
            if (lit)
            {
                // What she's carrying right now rides the snapshot — the beam comes from her own bulb.
                if ((s.flags & 64) != 0) _rig.Aim(s.aim); else _rig.Sweep();
            }
            if (_beat != null)
            {
                // Going down, the rotor beat's pitch and volume drop with the rotor, as in the
                // local crash.
                _beat.pitch = down ? 0.55f + 0.45f * _rig.Rotor : 1f;
                _beat.volume = SwingSfx.LevelOf("heli_rotor") * (down ? Mathf.Clamp01(_rig.Rotor * 1.4f) : 1f);
            }
        }

        /// <summary>The server brought her back whole.</summary>
        private void NetWhole()
        {
            _netDown = _netWreck = false;
            _crashing = false;
            alive = true;
            health = 4f;
            if (_rig.Flight != null) _rig.Flight.Respawn();
            _rig.Rotor = 1f; _rig.Snap();
        }

        private void NetLetGo()
        {
            _netFollowed = false;
            if (_rig != null && _rig.Damage != null) _rig.Damage.netPuppet = false;
            // A down, wrecked or hidden ship can't carry on locally, so a fresh one takes the lap.
            if (_netDown || _netWreck || (_root != null && !_root.gameObject.activeSelf))
            {
                _netDown = _netWreck = false;
                Replace();
                return;
            }
            // Resyncs _pos to the host's last pose so she doesn't jump back to stale local state.
            if (_root != null) _pos = _root.position * U;   // she carries on from wherever the host left her
        }

        private void Start()
        {
            // Wraps any offset into 0 to 1. OrbitPos wraps again, but _pathT itself must stay in
            // range.
            _pathT = Mathf.Repeat(pathOffset, 1f);
            _pos = OrbitPos(_pathT) + new Vector3(0f, altitudeBias, 0f);
            Build();
        }

        // ---- The city's two ships ----

        /// <summary>After the scene loads: if the city has one ship, a second one joins her half a lap
        /// round and a little higher.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureFlight()
        {
            // Only a lone ship gets a partner. She is reset to offset 0, and the new one goes at
            // offset 0.5, 90 units higher.
            var all = Object.FindObjectsByType<SwingHeli>(FindObjectsSortMode.None);
            if (all == null || all.Length == 0) return;   // no ship in the scene, nothing to pair
            if (all.Length >= 2) return;
            all[0].pathOffset = 0f; all[0].altitudeBias = 0f;
            for (int i = all.Length; i < 2; i++)
            {
                var go = new GameObject($"Helicopter_{i}");
                go.transform.SetParent(all[0].transform.parent, false);
                var h = go.AddComponent<SwingHeli>();
                h.pathOffset = i / 2f;
                h.altitudeBias = i * 90f;
            }
        }

        // ---- Build: the flying thing, and the man in the door ----

        private void Build()
        {
            var villainMat = Mat("HeliVillain", new Color(0.13f, 0.04f, 0.04f), 0.8f, 0.02f);
            var gearMat = Mat("HeliGear", new Color(0.16f, 0.18f, 0.21f), 0.45f, 0.55f);
            _rig = Airframe(transform, Livery.Police, null, null);
            _root = _rig.transform;
            _rig.Rotor = 1f; _rig.Lights = true;
            _rig.SearchRange = 480f;
            // The right door is open. Gunner placement and firing side depend on it.
            _rig.SetDoors(0f, 1f);              // the right one open — the gunner stands in it
            if (_rig.Flight != null) { _rig.Flight.boardable = false; _rig.Flight.label = "POLICE HELICOPTER"; }  // she's the city's, not anyone's to fly off
            if (_rig.Damage != null)
            {
                _rig.Damage.onHurt += Hurt;
                _rig.Damage.onDown += WentDown;
            }
            // Respawns go through Replace, so position and state reset along with the airframe.
            if (_rig.Flight != null) _rig.Flight.respawns = false;   // she comes back through Replace
            _beat = SwingSfx.AttachLoop("heli_rotor", _root, 24f);

            BuildGunner(villainMat, gearMat);

            SwingDynamicLightProbe.Attach(_root.gameObject, 0.5f, 12);
        }

        /// <summary>A bare airframe: police livery, or custom when a body paint is given.</summary>
        public static Transform Airframe(Transform parent, Material body = null)
            => SwingHeliBuild.Build(parent, body == null ? Livery.Police : Livery.Custom, body, null).transform;

        /// <summary>The whole airframe in the given livery.</summary>
        public static SwingHeliRig Airframe(Transform parent, Livery livery,
                                            Material paint = null, Material stripe = null)
            => SwingHeliBuild.Build(parent, livery, paint, stripe);

        private void BuildGunner(Material cloth, Material gear)
        {
            const int skin = 0x210A0A, vest = 0x292E36;

            _gunner = new GameObject("DoorGunner").transform;
            _gunner.SetParent(_root, false);
            var seat = SwingHeliShape.DoorSeat;
            _gunner.localPosition = new Vector3(-seat.x + 0.06f, seat.y + 0.12f, seat.z);  // on the right door's inside
            _gunner.localRotation = Quaternion.Euler(0f, -90f, 0f);     // faces out into the slipstream

            // Gathered on the way up — Part returns its transform, and its renderer goes on the list.
            var him = new List<Renderer>(10);
            void Him(Transform t) { var r = t.GetComponent<Renderer>(); if (r != null) him.Add(r); }

            Him(Part(_gunner, "Torso", PrimitiveType.Capsule, cloth, new Vector3(0f, 0.36f, 0f), new Vector3(0.4f, 0.52f, 0.24f)));
            Him(Part(_gunner, "Vest", PrimitiveType.Capsule, gear, new Vector3(0f, 0.4f, 0f), new Vector3(0.43f, 0.34f, 0.27f)));
            Him(Part(_gunner, "Head", PrimitiveType.Sphere, cloth, new Vector3(0f, 0.76f, 0.02f), Vector3.one * 0.21f));
            Him(Part(_gunner, "Helmet", PrimitiveType.Sphere, gear, new Vector3(0f, 0.79f, 0f), Vector3.one * 0.25f));

            // Trouser legs that stop so the cab wall can't eat them.
            Him(Part(_gunner, "ThighL", PrimitiveType.Capsule, cloth, new Vector3(-0.1f, 0.02f, 0.24f), new Vector3(0.15f, 0.15f, 0.44f)));
            Him(Part(_gunner, "ThighR", PrimitiveType.Capsule, cloth, new Vector3(0.1f, 0.02f, 0.24f), new Vector3(0.15f, 0.15f, 0.44f)));
            Him(Part(_gunner, "ShinL", PrimitiveType.Capsule, cloth, new Vector3(-0.1f, -0.24f, 0.46f), new Vector3(0.13f, 0.44f, 0.13f)));
            Him(Part(_gunner, "ShinR", PrimitiveType.Capsule, cloth, new Vector3(0.1f, -0.24f, 0.46f), new Vector3(0.13f, 0.44f, 0.13f)));

            // The gun arm — this is what tracks and fires; the bullet leaves from the muzzle.
            _gunArm = new GameObject("GunArm").transform;
            _gunArm.SetParent(_gunner, false);
            _gunArm.localPosition = new Vector3(0f, 0.5f, 0.14f);
            Him(Part(_gunArm, "ArmL", PrimitiveType.Capsule, cloth, new Vector3(-0.15f, 0f, 0.16f), new Vector3(0.09f, 0.09f, 0.36f)));
            Him(Part(_gunArm, "ArmR", PrimitiveType.Capsule, cloth, new Vector3(0.15f, 0f, 0.16f), new Vector3(0.09f, 0.09f, 0.36f)));
            Part(_gunArm, "Receiver", PrimitiveType.Capsule, gear, new Vector3(0f, -0.03f, 0.34f), new Vector3(0.07f, 0.1f, 0.42f));
            _gunBarrel = Part(_gunArm, "Barrel", PrimitiveType.Capsule, gear, new Vector3(0f, -0.03f, 0.78f), new Vector3(0.035f, 0.035f, 0.5f));
            Part(_gunArm, "Drum", PrimitiveType.Capsule, gear, new Vector3(0f, -0.13f, 0.3f), new Vector3(0.14f, 0.14f, 0.14f));

            _muzzle = new GameObject("Muzzle").transform;
            _muzzle.SetParent(_gunArm, false);
            _muzzle.localPosition = new Vector3(0f, -0.03f, 1.04f);
            _flash = Part(_gunArm, "MuzzleFlash", PrimitiveType.Sphere, Unlit("HeliFlash", new Color(1f, 0.86f, 0.45f)), new Vector3(0f, -0.03f, 1.10f), Vector3.one * 0.2f);
            _flash.gameObject.SetActive(false);

            // Hand the gunner over to her crew.
            if (_rig.Crew != null)
                _rig.Crew.SeatGunner(_gunner, _gunArm, new Vector3(0.05f, -0.08f, 0.24f),
                                     new Vector3(-0.04f, -0.06f, 0.60f), him.ToArray(), skin, vest, gear);
        }

        private static Transform Part(Transform parent, string name, PrimitiveType kind, Material mat, Vector3 at, Vector3 size)
        {
            var t = SwingPrimitives.Create(parent, name, kind, mat);
            t.localPosition = at;
            t.localScale = size;
            return t;
        }

        private void TickGunner(float dt, Vector3 heliSource)
        {
            if (_gunArm == null) return;
            if (_flash) _flash.gameObject.SetActive(false);
            if (_crashing || !alive) { _burstLeft = 0f; return; }

            // Her gunner is down: no fire, and the gun arm hangs.
            if (_rig.Crew != null && _rig.Crew.HasGunner && !_rig.Crew.GunnerAlive)
            {
                _burstLeft = 0f;
                _gunArm.localRotation = Quaternion.Slerp(_gunArm.localRotation, Quaternion.Euler(55f, 20f, 0f), dt * 2f);
                return;
            }

            if (!_player) _player = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (!_player) return;

            // Blind means she knows roughly where he is but is working from _knownAt, not from
            // sight.
            bool blind = _knows && _lostFor > 0f;
            // Once she has been blind for more than 2.5 s she holds fire and points the gun at the
            // last known spot.
            if (blind && _lostFor > 2.5f) { _burstLeft = 0f;
                if (_gunArm != null) _gunArm.rotation = Quaternion.Slerp(_gunArm.rotation, Quaternion.LookRotation(_knownAt - heliSource, Vector3.up), dt * 1.5f); return; }
            var aimAt = blind ? _knownAt : _player.transform.position * U;
            var toTarget = aimAt - heliSource;
            float distance = toTarget.magnitude;
            Vector3 aim = distance > 1f ? toTarget / distance : Vector3.down;

            // The gunner sits on the root's -x side. She only fires when the aim points out that
            // side by more than 0.2, which is about 12° past straight fore or aft or down.
            bool cleared = _root.InverseTransformDirection(aim).x < -0.2f;
            if (!cleared)   // can't trace a bullet through a solid fuselage — stow the gun and keep looking
            {
                _gunArm.rotation = Quaternion.Slerp(_gunArm.rotation,
                    Quaternion.LookRotation(_root.TransformDirection(new Vector3(-0.8f, -0.6f, 0f)), Vector3.up), dt * 3f);
                _burstLeft = 0f;
                return;
            }
            _gunArm.rotation = Quaternion.LookRotation(aim, Vector3.up);

            // You don't kill a beaten man.
            if (SwingSurrender.Busy) { _burstLeft = 0f; return; }

            if (distance > GunnerEngage) { _burstLeft = 0f; return; }

            _burstCool -= dt;
            if (_burstLeft <= 0f)
            {
                if (_burstCool > 0f) return;
                // Each burst is 3 to 5 shots. The cooldown of 1.6 to 3.4 s is set at the burst's
                // start and keeps counting down during it.
                _burstLeft = 3f + Mathf.Floor(UnityEngine.Random.value * 3f);
                _burstCool = 1.6f + UnityEngine.Random.value * 1.8f;
                _fireT = 0f;
            }
            _fireT -= dt;
            if (_fireT > 0f) return;
            // 0.11 s between rounds, about 9 a second. The first round of a burst goes the same
            // frame.
            _fireT = 0.11f;

            _burstLeft--;
            var bullets = SwingBullets.Instance;
            if (bullets == null) return;
            var origin = _muzzle ? _muzzle.position * U : heliSource;
            // The origin is pushed 1.3 Unity units past the muzzle along the aim, so the line test
            // and the bullet start clear of her own door.
            origin += aim * (SwingHeli.U * 1.3f);
            // Only fire where the line to him is clear.
            if (!SwingBullets.ClearLine(origin, aimAt + Vector3.up * 6f)) { _burstLeft = 0f; return; }

            if (_rig.Damage != null) _rig.Damage.OwnFire(0.3f);   // before the shot — see OwnFire
            // Lead him by his velocity while she sees him.
            float tof = distance / 430f;
            Vector3 lead = blind ? Vector3.zero : _player.Velocity * U * tof * 0.65f;
            // A last known spot gets the wide spray. A seen target gets the tight cone.
            bullets.FireFrom(origin, (aimAt + lead) - origin, GunnerRange, blind ? /*spray*/ 0.085f : 0.03f);
            if (_flash) _flash.gameObject.SetActive(true);
        }

        private static Material Mat(string n, Color c, float rough, float metal)
        {
            var m = new Material(Shader.Find("Standard")) { name = n, color = c };
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        private static Material Unlit(string n, Color c)
            => new Material(Shader.Find("Swing/Emissive") ?? Shader.Find("Unlit/Color")) { name = n, color = c };

        /// <summary>Her place on the lap: a racetrack laid on a rectangle a little inside the city's edge,
        /// at <see cref="HeliY"/> with a gentle rise and fall. <c>t</c> is 0..1, one whole lap.</summary>
        public static Vector3 OrbitPos(float t)
        {
            // Worked example: with half-extent 1000, rx is 820 and each side is 1640, so the lap
            // is 6560. At t = 0.25, d is 1640, the corner (820, -820).
            float halfX = (SwingCityBoxes.CityRadius + 1) * SwingCityBoxes.CellX;
            float halfZ = (SwingCityBoxes.CityRadius + 1) * SwingCityBoxes.CellZ;
            float rx = halfX * 0.82f, rz = halfZ * 0.82f;
            float sideX = rx * 2f, sideZ = rz * 2f;
            float lap = 2f * (sideX + sideZ);
            // d is the distance along the perimeter, walked in order: south edge, east edge, north
            // edge, west edge.
            float d = Mathf.Repeat(t, 1f) * lap;
            float x, z;
            if (d < sideX) { x = -rx + d; z = -rz; }
            else if (d < sideX + sideZ) { x = rx; z = -rz + (d - sideX); }
            else if (d < 2f * sideX + sideZ) { x = rx - (d - sideX - sideZ); z = rz; }
            else { x = -rx; z = rz - (d - 2f * sideX - sideZ); }
            float bob = Mathf.Sin(t * Mathf.PI * 2.2f) * 70f + Mathf.Sin(t * Mathf.PI * 7f) * 18f;
            return new Vector3(x, HeliY + bob, z);
        }

        private void Update()
        {
            if (_root == null) return;
            // Clamped to 0.033 s so a long frame can't fling her across the sky or skip gun
            // timing. On such frames _clock runs slower than real time.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            _clock += dt;

            if (SwingNet.Following) { NetFollow(); return; }
            if (_netFollowed) NetLetGo();

            if (!alive)
            {
                if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                // She stays gone for Respite (240 s) of the clamped clock before a new ship takes
                // the lap.
                if (_clock - _goneAt > Respite) Replace();
                return;
            }

            if (_crashing)
            {
                _crashT += dt;
                _rig.LightBar = false;
                if (_beat != null)
                {
                    _beat.pitch = 0.55f + 0.45f * _rig.Rotor;
                    _beat.volume = SwingSfx.LevelOf("heli_rotor") * Mathf.Clamp01(_rig.Rotor * 1.4f);
                }
                _pos = _root.position * U;  // she rides it down
                // Gone once she has lain as a wreck long enough, or has come to rest; without a flight
                // model, after a fixed time.
                var f = _rig.Flight;
                // With no flight model she is gone after 20 s. A wreck is gone after lying 80 s.
                // Otherwise she is gone once she stops falling and at least 3 s have passed.
                if (f == null ? _crashT > 20f
                              : (f.Wrecked ? f.WreckedFor > 80f : (!f.Falling && _crashT > 3f)))
                { alive = false; _goneAt = _clock; }
                return;
            }

            // While her flight model is busy with her, just follow where it puts her.
            var f2 = _rig != null ? _rig.Flight : null;
            // While the flight model is busy with her, the lap, the hunt and the gun all pause;
            // she only tracks its position.
            if (f2 != null && f2.Busy) { _pos = _root.position * U; return; }

            _pathT = Mathf.Repeat(_pathT + PathSpeed * dt, 1f);

            if (_player == null) _player = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            bool hunt = SwingWanted.Stars >= 4 && _player != null;
            // At night her searchlight runs, and without it her sight shrinks.
            bool night = SwingTimeOfDay.LampNight > 0.3f;
            bool hunting = hunt;

            if (hunting)
            {
                // Within her sight and with a clear line she sees him; otherwise she works from where she last had him.
                var p = _player.transform.position * U;
                float sight = night && !_rig.SearchlightAlive ? DarkSight : Sight;
                // Range uses only horizontal distance, so her height doesn't count. The line test
                // only runs once he is in range.
                bool sights = new Vector2(p.x - _pos.x, p.z - _pos.z).sqrMagnitude < sight * sight && !Covered(p);
                _sees = sights;
                // The radio places him roughly while he's seen by others, at most every 3.5 s.
                if (!sights && SwingWanted.Seen && _clock > _radioAt)
                {
                    _radioAt = _clock + 3.5f;
                    _knownAt = p + new Vector3(UnityEngine.Random.Range(-70f, 70f), 0f, UnityEngine.Random.Range(-70f, 70f));
                    // A radio fix caps the lost time at 2 s, pulling her search ring back in
                    // toward the new spot.
                    _lostFor = Mathf.Min(_lostFor, 2f);
                    _knows = true;
                }
                if (sights || !_knows) { _knownAt = p; _lostFor = 0f; _knows = true; }
                else
                {
                    var at = _knownAt - _pos;
                    // Lost time only grows while she is within 1500 units horizontally of the
                    // spot. Flying there doesn't count as losing him.
                    if (new Vector2(at.x, at.z).sqrMagnitude < 1500f * 1500f) _lostFor += dt;   // she's over where he was, and he isn't there
                }
                // lost01 reaches 1 after 9 s. The fan-out then grows to 380 and the ring from 430
                // to 990 units.
                float lost01 = Mathf.Clamp01(_lostFor / 9f);
                var willBe = _knownAt +
                    new Vector3(Mathf.Cos(_clock * 0.09f + pathOffset * 5f), 0, Mathf.Sin(_clock * 0.07f + pathOffset * 3f))
                    * (380f * lost01);   // and she fans out to find him again the longer he isn't there
                // pathOffset puts the two ships at different angles on the circle around him.
                float ang = _clock * 0.22f + pathOffset * Mathf.PI * 2f;
                float ring = 430f + UnityEngine.Mathf.Lerp(0f, 560f, lost01);   // a wider circling while she's looking
                var goal = willBe + new Vector3(Mathf.Cos(ang) * ring,
                    560f + altitudeBias,
                    Mathf.Sin(ang) * ring);
                // She flies the real distance there, at her own speed.
                _pos = Vector3.MoveTowards(_pos, goal, dt * DarkSight);
                _hunting = true; _onLap = 0f;
                Vector3 look = willBe - _pos;             // side-on to where she thinks he is
                if (new Vector2(look.x, look.z).sqrMagnitude > 1f)
                    _yaw = Mathf.LerpAngle(_yaw * Mathf.Rad2Deg, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg + 90f, dt * 2f) * Mathf.Deg2Rad;
            }
            else
            {
                var goal = OrbitPos(_pathT) + new Vector3(0f, altitudeBias, 0f);
                var fwd = OrbitPos(Mathf.Repeat(_pathT + 0.006f, 1f));
                // 3600 is 60 squared. Coming back from a hunt she flies at fixed speed until
                // within 60 units, then eases onto the lap.
                bool alongTheLap = !_hunting || (goal - _pos).sqrMagnitude <= 3600f;   // 60 units — close enough to take up her station
                if (_hunting && !alongTheLap) _pos = Vector3.MoveTowards(_pos, goal, dt * DarkSight);
                else { _hunting = false; _pos = Vector3.Lerp(_pos, goal, Mathf.Min(1f, dt * 2f)); }
                _knows = false; _lostFor = 0f; _sees = false; _onLap += dt;
                // Two minutes back on her lap: her searchlight and lamps are replaced.
                if (_onLap > 120f) if (!_rig.SearchlightAlive || _rig.LampsOut > 0) { _rig.RepairSearchlight(); _rig.RepairLamps(); Debug.Log("[SWING] heli · police ship's searchlight and lamps replaced (two minutes back on her lap)"); }
                var fwdDir = fwd - goal;                  // face along the lap
                if (fwdDir.sqrMagnitude > 0.01f) _yaw = Mathf.Atan2(fwdDir.x, fwdDir.z);
            }

            // A spring and damper for the hit shake. _shakeDamp is the shake's velocity, pulled
            // back with stiffness 200 and damped by 8 per second. Hit kicks it by 60 along the hit
            // direction, and the shake rings out over a fraction of a second.
            _shakeDamp += _shake * (-200f * dt); _shakeDamp *= Mathf.Max(0f, 1f - 8f * dt); _shake += _shakeDamp * dt;

            // Rotor at full, the light bar while she hunts, and her rotor beat under it.
            _rig.Rotor = 1f; _rig.LightBar = hunt;
            if (_beat != null) _beat.volume = SwingSfx.LevelOf("heli_rotor");

            // Searchlight at night: on him while she hunts, sweeping otherwise.
            _rig.Searchlight = night;
            // The aim goes in the snapshot in Unity units, one above his feet, so followers point
            // their own bulb there.
            _netAimOn = night & hunt;
            if (night)
            {
                if (hunt)
                {
                    _netAim = _player.transform.position + Vector3.up;
                    _rig.Aim(_netAim);
                }
                else _rig.Sweep();
            }

            // Decaying push.
            if (_tugV.sqrMagnitude > 0.0001f || _tugOff.sqrMagnitude > 0.0001f)
            {
                _tugOff += _tugV * dt;
                _tugV *= Mathf.Exp(-dt * 0.8f);
                // 45.6976 is U squared (6.76 × 6.76), so this test means the push is slower than
                // one Unity unit per second. Only then does the offset drift home, at 3 Unity
                // units per second, so she doesn't snap back while still being shoved.
                if (_tugV.sqrMagnitude < 45.6976f) _tugOff = Vector3.MoveTowards(_tugOff, Vector3.zero, dt * 3f * U);
            }
            _root.position = (_pos + _shake + _tugOff) / U;
            _root.rotation = _att.Step(_pos / U, _yaw * Mathf.Rad2Deg, dt);

            if (hunting) TickGunner(dt, _pos);
            else { _burstLeft = 0f; if (_flash) _flash.gameObject.SetActive(false); }
        }

        /// <summary>Push the ship by dv (Unity units); the push decays again.
        /// Returns whether anything was pushed.</summary>
        public bool Tug(Vector3 dv)
        {
            if (!alive || _crashing || _root == null || SwingNet.Following) return false;
            // Stored in game units. The push decays in Update.
            _tugV += dv * U;          // Unity→game
            return true;
        }

        private void Hurt(SwingHeliDamage.Hit h)
        {
            if (!alive || _crashing) return;

            // A shot from him tells her where he is now.
            if (h.byPlayer && _player != null && _hunting) { _knownAt = _player.transform.position * U; _lostFor = 0f; _knows = true; }

            // A searchlight hit does no harm to her hull.
            if (h.zone == SwingHeliDamage.Zone.Searchlight) return;

            // Nor does a lamp or gunner hit.
            if (h.zone == SwingHeliDamage.Zone.Lamp || h.zone == SwingHeliDamage.Zone.Gunner) return;

            // The hull takes 0.29 of the hit force. Searchlight, lamp and gunner hits have
            // returned above without touching health.
            Hit(h.force * 0.29f, h.dir);   // scaled to her
        }

        private void WentDown(SwingHeliDamage.Zone why)
        {
            if (_crashing) return;
            _crashing = true; _crashT = 0f;
            // The root's position is used when the airframe exists, the component's otherwise.
            SwingSfx.Scene("heli_down", _root != null ? _root.position : transform.position, 1f, 90f, 22000f);
            Debug.Log("[SWING] heli · police ship going down (" + why + ")");
        }

        /// <summary>She's scrap on the ground — bring another ship up and give her the whole lap.</summary>
        private void Replace()
        {
            health = 4f;
            alive = true; _crashing = false; _hunting = false; _knows = false; _lostFor = 0f; _onLap = 0f;
            _tugV = _tugOff = Vector3.zero;
            _pos = OrbitPos(_pathT) + new Vector3(0f, altitudeBias, 0f);
            _root.gameObject.SetActive(true);
            if (_rig.Flight != null) _rig.Flight.Respawn();
            _root.position = _pos / U; _rig.Rotor = 1f; _rig.Snap();
            Debug.Log("[SWING] heli · another police ship takes up the lap");
        }

        // ---- Damage ----

        /// <summary>Damage from a hit coming along fromDir; once her health is gone she is brought down.</summary>
        public void Hit(float damage, Vector3 fromDir)
        {
            if (!alive || _crashing) return;
            // While following, damage is only forwarded. Health changes come back from the host.
            if (SwingNet.Following) { SwingNet.HeliHitAsk(NetIndex, damage, fromDir); return; }   // the host decides
            health -= damage;
            _shakeDamp += fromDir.normalized * 60f;
            // She is only brought down through Damage. Without it, health can drop below zero and
            // she keeps flying.
            if (health <= 0f && _rig != null && _rig.Damage != null) _rig.Damage.BringDown(fromDir);
        }

        /// <summary>The ships in the city.</summary>
        public static readonly List<SwingHeli> Ships = new(2);
        public float health = 4f;
        public bool alive = true;

        /// <summary>The paint an airframe is built in.</summary>
        public enum Livery { Police, Villain, Custom, Heli }
    }
}
