using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The subway job · the hijack: the next train coming up the bore behind the riders. It is a copy of the authored
    /// cars, with its two lamps shown in the dark until it is close. A walkway leads along the wall to an emergency
    /// door that slides open when someone is near it. If the wait runs out, the crash plays where the riders are.
    /// </summary>
    internal sealed class SwingJobSubwayNext
    {
        const float U = 6.76f;
        public const float Mps = 12f;
        public const float BrakesAt = 34f;
        static readonly float[] HornAt = { 380f, 250f, 140f, 70f, 26f };
        const float DoorHalf = 3.6f, DoorTall = 14.5f, DoorSlide = 7.8f;

        readonly int _station;
        readonly SwingJobSubwayTunnel _tunnel;
        Transform _root, _way, _train, _glow, _door, _leaf;
        BoxCollider _leafCol;
        Vector3 _leafHome;
        float _nose0, _left, _nose;
        public bool Hit => _hit;
        public float Metres => Mathf.Max(0, _left) * Mps;
        public float Left => Mathf.Max(0, _left);
        public float NoseAlong => _nose;
        /// <summary>Its headlight, on the running rail.</summary>
        public Vector3 Nose => S(0, 7f, _nose);
        /// <summary>The emergency door, seen from the bore.</summary>
        public Vector3 ExitAt => S(T.trackHalf + 4.6f, -0.4f, _exit) + Drifted;
        /// <summary>The same door, about eight metres further from the track.</summary>
        public Vector3 ExitIn => S(T.trackHalf + 12.5f, -0.4f, _exit) + Drifted;
        Vector3 Drifted => _way != null ? _way.localPosition : Vector3.zero;
        public float ExitAlong => _exit;
        Material _black, _steel, _edge;
        int _horn;
        bool _rumbled, _braked;
        int _sign = 1;                                        // which way she comes in along the bore
        bool _hit, _held, _away;
        float _doorOpen, _doorKeep;                           // the leaf's slide (0 shut .. 1 open), and how long the
                                                               // approach holds it open once it has been touched
        float _tail, _gap0, _gap1, _exit;                     // their tail along the bore, the gap's two ends, and the exit halfway

        public SwingJobSubwayNext(int station, SwingJobSubwayTunnel tunnel)
        {
            _station = station;
            _tunnel = tunnel;
        }

        public bool Built => _root != null;
        static SwingStationSpec.Train T => SwingSubway.Spec.train;
        Vector3 S(float x, float y, float z) => _tunnel.At(x, y, z);

        float Along(Vector3 w) => _tunnel.AlongOf(w);

        public void Build(Transform under, float tail, float gap0, float gap1)
        {
            // Build runs once; Strike must clear _root before it can build again.
            if (_root != null) return;
            // Without the spec or a built tunnel nothing is made and Built stays false.
            if (SwingSubway.Spec == null || SwingSubway.Spec.train == null || !_tunnel.Built) return;
            // The side she comes in, from the held train's side.
            _sign = SwingSubwayTrain.HeldSign >= 0 ? 1 : -1;

            // The exit sits at the midpoint of the gap.
            _tail = tail; _gap0 = gap0; _gap1 = gap1; _exit = (gap0 + gap1) * 0.5f;
            // The train is a copy of the authored cars; its lamps, the door and the walkway are built here.
            _root = new GameObject("The next train and the way out (the subway hijack)").transform;
            _root.SetParent(under, false);
            _root.position = Vector3.zero;
            _root.rotation = Quaternion.identity;
            _black = SwingLairKit.Std("The dark of the stair", new Color(0.005f, 0.005f, 0.006f), 0, 0);
            _steel = SwingLairKit.Std("Walkway steps", new Color(0.24f, 0.25f, 0.27f), 0.35f, 0.6f);
            _edge = SwingLairKit.Lit("Walkway steps' edge", new Color(0.95f, 0.75f, 0.12f), new Color(0.7f, 0.5f, 0.05f), 0.3f);

            // The walkway and the door hang under one transform, so Drift moves them as one.
            _way = new GameObject("The walkway and the way out").transform;
            _way.SetParent(_root, false);
            Walkway();
            Exit();
            Copy();
            Glow();
            // Colliders made this frame are pushed to physics now, so queries before the next
            // simulation step see the walkway and door.
            Physics.SyncTransforms();
            SwingReplay.Keep(_root);

            // Building starts a 30 s wait.
            Begin(30);
            Debug.Log($"[SWING] job · the subway hijack: the next train up the bore behind them, the walkway, the way out {(_exit - tail) * _sign / U:0} m in front of their tail");
        }

        public void Strike()
        {
            if (_root != null)
            {
                SwingReplay.Ghost(_root.gameObject);
                _root.gameObject.SetActive(false);
                Object.Destroy(_root.gameObject);
            }
            // Everything is cleared so Built reads false and a later Build makes a fresh set.
            _root = _way = _train = _glow = _door = _leaf = null;
            _leafCol = null;
            _black = _steel = _edge = null;
        }

        /// <summary>Restarts the wait. A timing change, not a structure one.</summary>
        public void Begin(float seconds)
        {
            // At least one second, so a zero or negative wait still lets one step pass before the
            // hit.
            _left = Mathf.Max(1, seconds);
            _horn = 0;
            _rumbled = _braked = _hit = _held = _away = false;
            _doorOpen = 0f;
            _doorKeep = 0f;
            if (_leaf != null) PoseDoor();
            Place();
        }

        public void Hurry(float seconds)
        {
            if (_hit || _held) return;
            // Hurry only shortens the wait; a longer time than what is left changes nothing.
            if (_left > seconds) _left = seconds;
        }

        /// <summary>
        /// The train stops coming: its lamps go dark in the bore. Timing only: no placement moves.
        /// </summary>
        public void Hold()
        {
            _held = true;
        }

        /// <summary>
        /// Holds the train and hides it and its lamps.
        /// </summary>
        public void Away()
        {
            _held = true;
            _away = true;
            if (_train != null && _train.gameObject.activeSelf)
            {
                SwingReplay.Touch(_train);
                _train.gameObject.SetActive(false);
            }
            if (_glow != null && _glow.gameObject.activeSelf)
            {
                SwingReplay.Touch(_glow);
                _glow.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the drawn and collidable walkway and door assembly as one along the bore.
        /// </summary>
        public void Drift(float worldZ)
        {
            if (_way == null) return;
            Vector3 pose = Vector3.forward * worldZ;
            // An unchanged drift skips the replay touch.
            if (_way.localPosition == pose) return;
            SwingReplay.Touch(_way);
            _way.localPosition = pose;
        }

        /// <summary>Plays the crash at the given tail.</summary>
        public void CrashAt(float tail)
        {
            _tail = tail;
            Crash();
        }

        /// <summary>Returns true on the one frame the train reaches them, so the caller runs the other half of the hit.</summary>
        public bool Step(float dt, float tail)
        {
            // During a replay nothing is timed or placed here; the replay poses the objects.
            if (_root == null || SwingReplay.Replaying) return false;
            _tail = tail;
            // Held or already hit, the clock stops but the train is still placed against the
            // riders' moving tail.
            if (_hit || _held) { Place(); return false; }

            float was = Metres;
            _left -= dt;
            float now = Metres;
            Sounds(was, now);
            // The hit is reported on this step only; after it _hit makes Step return false.
            if (_left <= 0)
            {
                _left = 0;
                _hit = true;
                Place();
                return true;
            }
            Place();
            return false;
        }

        /// <summary>The train and its two lamps, from how close she is to the swing.</summary>
        void Place()
        {
            if (_root == null) return;
            // The nose sits Metres behind the tail against the direction she comes in; Metres is
            // in metres, so it is scaled by U into the tunnel's units. At 30 s left that is 360 m,
            // 2433.6 units behind.
            _nose = _tail - _sign * Metres * U;
            float dark = _tunnel.DarkBehind;
            // The copy shows once the nose is within 60 units of the dark's edge on the outside,
            // so the cars are already drawn when she crosses into the light; before that only the
            // glow stands for her.
            bool show = (_nose - dark) * _sign > -60f && !_away;  // till she is 60 m in, she is just the red behind
            if (_train != null)
            {
                if (_train.gameObject.activeSelf != show)
                {
                    SwingReplay.Touch(_train);
                    _train.gameObject.SetActive(show);
                }
                // The copy was placed where the held train's last car sits, so its offset is the
                // nose's distance from _nose0, turned back from tunnel units into the copy's local
                // units by U.
                if (_train.localPosition != Vector3.forward * ((_nose - _nose0) / U))
                {
                    _train.localPosition = Vector3.forward * ((_nose - _nose0) / U);
                    if (show) SwingReplay.Touch(_train);
                }
            }
            if (_glow != null)
            {
                // The lamps show only while the nose is still beyond the dark's edge, and never
                // once she is held, so the glow and the copy hand over at the edge.
                bool up = (_nose - dark) * _sign < 0 && !_held;
                if (_glow.gameObject.activeSelf != up)
                {
                    SwingReplay.Touch(_glow);
                    _glow.gameObject.SetActive(up);
                }
                if (up)
                {
                    // Two red dots at the edge of the dark:
                    // its nearness from its size (never shorter than a dot).
                    float dist = Mathf.Max(1, (dark - _nose) * _sign / U);
                    // The dots are full size within 26 m and shrink as 26 over the distance, never
                    // below 0.06; at 130 m that is 0.2.
                    float k = Mathf.Clamp(26f / dist, 0.06f, 1f);
                    _glow.position = S(0, 7f, dark + _sign * 0.4f);
                    _glow.localScale = new Vector3(k, k, 1);
                }
            }
        }

        void Sounds(float was, float now)
        {
            Vector3 ear = Heard(now);
            int before = _horn;
            while (_horn < HornAt.Length && now <= HornAt[_horn]) _horn++;
            // Louder as she nears: 45 / metres + 0.22, kept between 0.25 and 1; at 250 m that is
            // 0.40, at 26 m it is capped at 1.
            if (_horn > before) SwingSfx.Scene("air_horn", ear, Mathf.Clamp(45f / Mathf.Max(1, now) + 0.22f, 0.25f, 1f), 10, 22000f);

            // The rumble once she is within 170 m, the screech and the air brake once she is within braking distance.
            if (!_rumbled && now <= 170f) { _rumbled = true; SwingSfx.Subway("subway_arrive", ear, 18); }
            if (!_braked && now <= BrakesAt) { _braked = true; SwingSfx.Subway("subway_screech", ear, 22); SwingSfx.Scene("air_brake", ear, 1f, Mps, 22000f); }
        }

        /// <summary>
        /// Where the platform hears her: just out of the dark while she is still in it, her headlight once she is past it.
        /// </summary>
        Vector3 Heard(float metres)
        {
            float dark = _tunnel.DarkBehind;
            // While the nose is still in the dark the sound comes from 2 units out of the dark's
            // edge on her side, so it is never placed deep in the unseen bore.
            if ((_nose - dark) * _sign <= 0) return S(0, 8, dark + _sign * 2f);
            return Nose;
        }

        public void Crash()
        {
            Vector3 u = S(0, 8, _tail);
            SwingSfx.Scene("car_crash", u, 1f, 24, 22000f);
            SwingSfx.Scene("impact_steel", u, 1f, 18, 22000f);
            SwingSfx.Scene("car_crunch", u + Vector3.up * 0.5f, 1f, 16, 22000f);
            SwingSfx.Scene("window_shatter", u + Vector3.forward * (_sign * 3f), 0.9f, Mps, 22000f);
            SwingSfx.Scene("lamp_burst", u + Vector3.forward * (_sign * 8f), 0.8f, 10, 22000f);
            SwingSfx.Scene("power_down", S(0, Mps, _tail + _sign * 140f), 0.8f, 14, 22000f);
        }

        /// <summary>
        /// The emergency door: it opens while anyone is by it and stays open a little after, then shuts, with a sound
        /// each way. Only the leaf moves.
        /// </summary>
        public void Door(float dt, Vector3 him, List<Vector3> near)
        {
            if (_leaf == null || SwingReplay.Replaying) return;
            bool atDoor = ByDoor(him);
            // Stops at the first body found by the door; a null list counts as nobody else.
            for (int i = 0; !atDoor && near != null && i < near.Count; i++) atDoor = ByDoor(near[i]);

            // Hold it open for 1.4 s past the last time anyone was by it.
            if (atDoor) _doorKeep = Time.time + 1.4f;
            float target = Time.time < _doorKeep ? 1f : 0f;

            float was = _doorOpen;
            // A full open or shut takes 0.5 s.
            _doorOpen = Mathf.MoveTowards(_doorOpen, target, dt / 0.5f);
            // No change means the door is at rest, so no sound and no transform touch.
            if (_doorOpen == was) return;
            if (was <= 0 && _doorOpen > 0f) SwingSfx.Scene("door_open", ExitAt + Vector3.up * 1.2f, 0.9f, 8, 22000f);
            // The close sound fires at the half-way mark on the way down, where the collider comes
            // back on.
            if (was > 0.5f && _doorOpen <= 0.5f) SwingSfx.Scene("door_close", ExitAt + Vector3.up * 1.2f, 0.9f, 8, 22000f);
            PoseDoor();
        }

        bool ByDoor(Vector3 p)
        {
            // Offsets are scaled into the tunnel's metre units by U before the box test.
            Vector3 at = (p - ExitAt) * U;
            // Along is taken with the drift removed, since _exit was fixed before any Drift.
            return Mathf.Abs(Along(p - Drifted) - _exit) < 14f && at.x > -12f && at.x < 14f && Mathf.Abs(at.y) < 14f;
        }

        void PoseDoor()
        {
            if (_leaf == null) return;
            SwingReplay.Touch(_leaf);
            // The leaf slides along the bore towards her side by up to DoorSlide, eased at both
            // ends.
            _leaf.localPosition = _leafHome + Vector3.forward * (_sign * DoorSlide / U * Mathf.SmoothStep(0, 1, _doorOpen));
            // An open door is a doorway: the collider is off while the leaf is more than half open.
            if (_leafCol != null) _leafCol.enabled = _doorOpen < 0.5f;
        }

        /// <summary>True once a body has crossed the threshold: past the door, on its far side.</summary>
        public bool Through(Vector3 p)
        {
            if (_root == null) return false;
            // Across the track the body must be more than 10.2 past the track's half width, and
            // along the bore within 5.6 of the door's middle.
            return (p - S(0, 0, 0)).x * U > T.trackHalf + 10.2f && Mathf.Abs(Along(p - Drifted) - _exit) < 5.6f;
        }

        // ---- the structure: the way up, and the door at the end of it ---------------------------------------------

        /// <summary>
        /// The walkway: a collidable floor along the bed, and a ramp of plates from the landing up to its head with a
        /// nose step at the top. Built in the tunnel's frame and placed by S.
        /// </summary>
        void Walkway()
        {
            // Sizes here are in metres and divided by U into the tunnel's units where they are
            // set.
            float skirt = 16.6f, back = T.trackHalf + 10, top = -0.4f, bottom = -9.5f;
            float c = _tunnel.DarkBehind, n = _tunnel.DarkAhead;

            // One collider, the bore's length, between the skirt and the back.
            var ramp = new GameObject("StairRamp (the bench wall's floor)");
            ramp.transform.SetParent(_way, false);
            ramp.transform.position = S((back + skirt) * 0.5f, (bottom + top) * 0.5f, (c + n) * 0.5f);
            // The floor runs the whole length between the two dark ends, whichever way round they
            // lie.
            ramp.AddComponent<BoxCollider>().size = new Vector3(back - skirt, top - bottom, Mathf.Abs(n - c)) / U;

            var rake = new GameObject("The ramp up to the walkway").transform;
            rake.SetParent(_way, false);
            // The ramp's head is 10 m short of the gap's far end on her side, its landing 40 m
            // before that.
            float rampX = skirt - 5, rise = 10f / U, alongHead = _gap1 - _sign * 10f, alongLanding = alongHead - _sign * 40f;
            SwingJobSubway.Plate(rake, S(rampX, bottom + 0.15f, alongLanding), S(rampX, top, alongHead), rise, _steel, _edge);
            SwingJobSubway.Plate(rake, S(rampX, top, alongHead), S(rampX, top, alongHead + _sign * 7), rise, _steel, _edge);   // the nose step at the top
        }

        /// <summary>
        /// The emergency door halfway along the gap: jambs and a lintel, a lit sign over it, an arc lamp beside it,
        /// the dark of the opening and a sliding leaf.
        /// </summary>
        void Exit()
        {
            float skirt = T.trackHalf + 10, top = -0.4f, along = _exit;
            _door = new GameObject("The emergency exit").transform;
            _door.SetParent(_way, false);
            _door.position = S(0, 0, along);

            var dark = new SwingSubwayTrain.Kit3(Vector3.zero);
            var glow = new SwingSubwayTrain.Kit3(Vector3.zero);
            for (int side = -1; side <= 1; side += 2)
            {
                dark.Box(new Vector3(skirt - 0.4f, top + (DoorTall + 1) / 2, side * 4.1f), new Vector3(0.8f, DoorTall + 1, 1f), 2);
                Solid(_door, new Vector3(skirt - 0.4f, top + (DoorTall + 1) / 2, side * 4.1f), new Vector3(0.8f, DoorTall + 1, 1f));
            }
            dark.Box(new Vector3(skirt - 0.4f, top + DoorTall + 0.5f, 0), new Vector3(0.8f, 1f, DoorHalf * 2 + 2), 2);
            Solid(_door, new Vector3(skirt - 0.4f, top + DoorTall + 0.5f, 0), new Vector3(0.8f, 1f, DoorHalf * 2 + 2));
            dark.Box(new Vector3(skirt - 0.25f, top + DoorTall + 2.9f, 0), new Vector3(0.5f, 2.2f, 6.6f), 3);   // a striped lintel
            glow.Box(new Vector3(skirt - 0.62f, top + DoorTall + 2.9f, 0), new Vector3(0.12f, 1.6f, 5.8f), 40);  // and the sign over it: EXIT
            dark.Box(new Vector3(skirt - 0.4f, top + DoorTall - 1, _sign * 7), new Vector3(0.9f, 1.8f, 1.4f), 24);           // an arc lamp beside the frame
            glow.Box(new Vector3(skirt - 0.9f, top + DoorTall - 1, _sign * 7), new Vector3(0.14f, 1.3f, 1.0f), 39);
            Draw(_door, "Frame", dark.Build("HijackExitFrame", false), SwingSubwayTrain.TrimMaterial);
            Draw(_door, "Lamps", glow.Build("HijackExitLamps", false), SwingSubwayTrain.LampMaterial);
            SwingLairKit.Quiet(SwingLairKit.Box(_door, new Vector3(skirt - 0.12f, top + DoorTall / 2, 0) / U,   // the opening's darkness, just inside the leaf
                new Vector3(0.1f, DoorTall, DoorHalf * 2) / U, _black, false, 0, "The dark of the stair"));

            // The leaf: a slab across the opening with stripes on its face. Hung off the frame so the slide is one
            // localPosition.
            _leaf = new GameObject("Door").transform;
            _leaf.SetParent(_door, false);
            _leafHome = new Vector3(skirt - 1.35f, top, 0) / U;
            _leaf.localPosition = _leafHome;
            var slab = new SwingSubwayTrain.Kit3(Vector3.zero);
            slab.Box(new Vector3(0, DoorTall / 2, 0), new Vector3(0.4f, DoorTall, DoorHalf * 2), 1);
            slab.Box(new Vector3(-0.3f, 7, 0), new Vector3(0.3f, 0.5f, 5.6f), 9);
            slab.Box(new Vector3(-0.22f, 11.5f, 0), new Vector3(0.06f, 1.4f, 3.4f), 6);
            Draw(_leaf, "Leaf", slab.Build("HijackExitDoor", false), SwingSubwayTrain.TrimMaterial);
            _leafCol = _leaf.gameObject.AddComponent<BoxCollider>();
            _leafCol.center = new Vector3(0, DoorTall / 2, 0) / U;
            _leafCol.size = new Vector3(0.6f, DoorTall, DoorHalf * 2) / U;
        }

        static void Solid(Transform under, Vector3 c, Vector3 size)
        {
            var t = new GameObject("Frame").transform;
            t.SetParent(under, false);
            t.localPosition = c / U;
            t.gameObject.AddComponent<BoxCollider>().size = size / U;
        }

        static MeshRenderer Draw(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>
        /// Copies the authored train's car bodies, each shifted back by its car's shift, and strips the copies of
        /// behaviours, colliders, rigidbodies and marks, with the hatches shut and the lamps on.
        /// </summary>
        void Copy()
        {
            var t = T;
            Transform root = new GameObject("The next train").transform;
            root.SetParent(_root, false);
            root.position = Vector3.zero;
            // The copy starts hidden; Place shows it when she is close.
            root.gameObject.SetActive(false);

            for (int i = 0; i < t.carCount; i++)
            {
                Transform body = SwingSubwayTrain.CarBody(_station, i);
                // A missing car body is skipped, leaving a gap in the copy.
                if (body == null) continue;
                // Each copy is placed back by its car's shift so the copies line up with the held
                // train's resting layout.
                var go = UnityEngine.Object.Instantiate(body.gameObject, body.position - Vector3.forward * SwingSubwayTrain.CarShift(_station, i), body.rotation, root);
                go.name = "Car " + i;
                // DestroyImmediate so the stripped parts are gone before the name scans below run
                // in this same call.
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
                var marks = new List<GameObject>();
                foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                    if (tr.name == "BulletMark" || tr.name == "SparkLight" || tr.name == "BloodStain") marks.Add(tr.gameObject);
                // The marks are gathered first and destroyed after, so the hierarchy is not
                // changed while it is being walked.
                foreach (var m in marks) if (m != null) UnityEngine.Object.DestroyImmediate(m);
                foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name == "HatchHinge") tr.localRotation = Quaternion.identity;
                    else if (tr.name == "HatchPanel") { var rr = tr.GetComponent<Renderer>(); if (rr != null) rr.enabled = true; }
                    else if (tr.name == "CarLight" || tr.name == "Lamps") tr.gameObject.SetActive(true);
                    else if (tr.name == "DoorLamps") tr.gameObject.SetActive(true);
                }
            }

            // Zero point for the copy's offset: the middle of the held train's last car, taken
            // along the bore.
            _nose0 = Along(SwingSubwayTrain.HeldPoint(_station, t.carCount - 1, 0, 0, t.carLength / 2));
            _train = root;
        }

        /// <summary>Her two lamps up the bore, shown while she is still in the dark.</summary>
        void Glow()
        {
            _glow = new GameObject("Its lamps up the bore").transform;
            _glow.SetParent(_root, false);
            var k = new SwingSubwayTrain.Kit3(Vector3.zero);
            for (int side = -1; side <= 1; side += 2)
                k.Box(new Vector3(side * 7.4f, 0, 0), new Vector3(2.2f, 2.2f, 0.1f), 33);
            Draw(_glow, "Lamps", k.Build("HijackNextGlow", false), SwingSubwayTrain.LampMaterial);
            _glow.gameObject.SetActive(false);
        }

        /// <summary>Whether anything of the hijack is on screen: three points along the train copy while it shows,
        /// and the door.</summary>
        public bool Seen(System.Func<Vector3, bool> seen)
        {
            if (_root == null) return false;
            if (_train != null && _train.gameObject.activeSelf)
                for (int skip = 0; skip < 3; skip++) if (seen(S(0, 10f, _nose - _sign * (40f + skip * 150f)))) return true;
            if (_door != null && seen(ExitAt + Vector3.up * 1.5f)) return true;
            return false;
        }
    }
}
