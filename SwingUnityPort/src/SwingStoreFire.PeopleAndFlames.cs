using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        /// <summary>The clerk (who 1), the customer (who 2) and #4 (who 3), once cast.</summary>
        Person Clerk => Who(1);
        Person Customer => Who(2);
        Person Four => Who(3);

        Person Who(int who)
        {
            for (int i = 0; i < _people.Count; i++)
                if (_people[i].who == who) return _people[i];
            return null;
        }

        /// <summary>Stops a person's voice, or everyone's when p is null, and drops the line on screen.</summary>
        void Hush(Person p)
        {
            for (int i = 0; i < _people.Count; i++)
            {
                Person q = _people[i];
                if (p != null && q != p) continue;
                if (q.voice != null) q.voice.Stop();
            }
            if (p == null || _subWho == p.label) _subText = null;
        }

        /// <summary>Plays a person's line from where they are (or at 'at') and puts the text at
        /// the bottom of the screen; returns how long the line lasts.</summary>
        float Say(Person p, string clip, string text, Vector3 at, float loud)
        {
            if (p == null) return 0f;
            AudioClip c = SwingSfx.Clip(clip);
            float len = c != null ? c.length : 2.5f; // chosen: a missing clip still reads for 2.5 s
            if (c != null)
            {
                if (p.voice == null)
                {
                    Transform head = p.a != null ? p.a.transform : transform;
                    p.voice = head.gameObject.AddComponent<AudioSource>();
                    p.voice.spatialBlend = 1f;
                }
                p.voice.transform.position = p.a != null ? p.a.Head : at;
                p.voice.clip = c;
                p.voice.volume = Mathf.Clamp01(loud);
                p.voice.Play();
            }
            if (text != null) Sub(p.label, text, p.colour, len);
            return len;
        }

        /// <summary>The line at the bottom of the screen: who, what, their colour, for how long.</summary>
        void Sub(string who, string text, Color colour, float len)
        {
            _subWho = who;
            _subText = text;
            _subC = colour;
            _subLen = len;
            _subAt = Time.time;
        }

        /// <summary>Bursts the stock room's door unless the call's cue already did it this run.</summary>
        void BurstStockDoorIfShut()
        {
            Transform door = SwingJewelryStore.StockDoor;
            if (door == null) return;
            // BurstStockDoor remembers the door before swinging it, so a kept door is open.
            for (int i = 0; i < _kept.Count; i++)
                if (_kept[i].t == door) return;
            BurstStockDoor();
        }

        /// <summary>One shot of the call's cutscene, framed like the other story cuts.</summary>
        static SwingCutscene.Shot CallShot(float at, float len, Vector3 eye, Vector3 look, float fov, string note, Func<Vector3> on)
        {
            return new SwingCutscene.Shot
            {
                at = at, len = len, eye = eye, eyeTo = eye, look = look, lookTo = look,
                fov = fov, note = note, focusOn = on
            };
        }

        /// <summary>The eye pulled in toward 'look' until nothing stands between them.</summary>
        static Vector3 Seen(Vector3 eye, Vector3 look)
        {
            Vector3 d = eye - look;
            float dist = d.magnitude;
            if (dist < 0.01f) return eye;
            // 0.25 m short of whatever is in the way, so the camera isn't inside the wall.
            if (Physics.Raycast(look, d / dist, out RaycastHit hit, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return look + d / dist * Mathf.Max(0.3f, hit.distance - 0.25f);
            return eye;
        }

        /// <summary>Any pad now burning, picked at random; null when none is lit.</summary>
        Pad AnyLit()
        {
            if (_pads.Count == 0) return null;
            int start = UnityEngine.Random.Range(0, _pads.Count);
            for (int i = 0; i < _pads.Count; i++)
            {
                Pad p = _pads[(start + i) % _pads.Count];
                if (p.lit && p.t != null) return p;
            }
            return null;
        }

        /// <summary>#4 is left behind: he stays where he is, and Leaving plays it out from here.</summary>
        void Leave(Person f, string why)
        {
            if (f == null || f.fate == Fate.Left || f.fate == Fate.Lost) return;
            f.fate = Fate.Left;
            f.since = _t;
            f.step = 0;
            Hush(f);
            Debug.Log("[SWING] store fire · #4 left: " + why + ", " + _t.ToString("0") + " s in");
        }

        /// <summary>He went without answering #4's call: counted as ignoring him.</summary>
        void Ignore(string why)
        {
            if (IgnoredFour) return;
            IgnoredFour = true;
            Debug.Log("[SWING] store fire · #4 ignored: " + why + ", " + _t.ToString("0") + " s in");
        }
            // ------------------------------------------------------ the cast

        /// <summary>A plain look: this outfit, this skin, nothing else on.</summary>
        SwingCharacterSkinData Look(int outfit, string skin)
        {
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = outfit;
            look.skinColor = skin;
            look.clothingColor = "";
            look.headgear = 0;
            look.facialHair = 0;
            look.medals = 0;
            look.parts.Clear();
            return look;
        }

        /// <summary>Puts one of the three in the store, with their body's puppet, their lines, where they
        /// stand and Y on them.</summary>
        Person Cast(int who, string name, string label, Color colour, SwingCharacterSkinData look, Vector3 at, float yaw,
            string[] lines, string[] texts, Fate fate)
        {
            SwingActor a = SwingActor.Create("Store fire · " + name, look, at, yaw, null);
            if (_set != null) a.transform.SetParent(_set, true);
            // Y on them: what the fire's Y does for this one (SwingStoreFireRescue).
            a.gameObject.AddComponent<SwingStoreFireRescue>().who = who;
            var p = new Person
            {
                who = who, name = name, label = label, colour = colour, lines = lines, texts = texts,
                a = a, p = new Puppet(a), fate = fate, since = _t
            };
            _people.Add(p);
            return p;
        }

        void MakeClerk()
        {
            // chosen: outfit 28, the shop's own; he crouches behind the grille, coughing.
            Person c = Cast(1, "The clerk", "CLERK", SwingUI.Ink, Look(28, "#C68E64"), SwingJewelryStore.CounterSpot,
                SwingJewelryStore.ClerkYaw, ClerkLines, ClerkText, Fate.Pinned);
            c.p.Hold(Crouch);
            c.p.coughs = true;
            c.p.lookF = HisHead;
        }

        void MakeCustomer()
        {
            // chosen: outfit 12, street clothes; she huddles behind the barricaded door.
            Person c = Cast(2, "The customer", "CUSTOMER", SwingUI.Ink, Look(12, "#8D5A3B"), SwingJewelryStore.CustomerSpot,
                SwingJewelryStore.CustomerYaw, CustomerLines, CustomerText, Fate.Pinned);
            c.p.Hold(Huddle);
            c.p.coughs = true;
        }

        // ------------------------------------------------------ Y on the people

        /// <summary>Y does something for this one: #4 pinned and calling, or someone waiting at the window with the line free.</summary>
        bool CanY(int who)
        {
            Person p = Who(who);
            if (p == null || !p.Alive || _choosing) return false;
            if (who == 3) return p.fate == Fate.Pinned && _help;
            return p.fate == Fate.Waiting && _onLine == null;
        }

        string Verb(int who) => !CanY(who) ? "" : who == 3 ? "TALK" : "SEND DOWN THE LINE";

        void Y(int who)
        {
            if (!CanY(who)) return;
            Person p = Who(who);
            if (who == 3) OpenChoice();
            else StartSlide(p, "he sent " + (who == 1 ? "him" : "her"));
        }

        // ------------------------------------------------------ the fire

        /// <summary>One flame pad at 'at', this big, catching at 'catchAt'; burns 'fuel' seconds (0: till it's over).</summary>
        Pad AddPad(Vector3 at, float size, float catchAt, float fuel, bool door)
        {
            var go = new GameObject("Store fire pad");
            if (_set != null) go.transform.SetParent(_set, false);
            go.transform.position = at;
            var p = new Pad { t = go.transform, home = at, catchAt = catchAt, cap = size, size2 = size * size, fuel = fuel };
            _pads.Add(p);
            if (door) _doorPads.Add(p);
            return p;
        }

        /// <summary>The fire's laid on the store's seeds, catching one after another; three more at the door.</summary>
        void LayFuel()
        {
            IReadOnlyList<Vector3> seeds = SwingJewelryStore.FireSeeds;
            if (seeds != null)
                for (int i = 0; i < seeds.Count; i++)
                    // chosen: one catching every 0.6 s from half a second in.
                    AddPad(seeds[i] + Vector3.up * 0.3f, 1f, 0.5f + 0.6f * i, 0f, false);
            Vector3 side = new Vector3(-_out.z, 0f, _out.x);
            for (int j = -1; j <= 1; j++)
                AddPad(Ground(_door - _out * 1.2f + side * 0.9f * j) + Vector3.up * 0.4f, 0.8f, 1f + 0.3f * (j + 1), 0f, true);
        }

        /// <summary>A burst of flame where someone was lost.</summary>
        void Flare(Vector3 at)
        {
            SwingSfx.Scene("fire_catch", at + Vector3.up, 1f, 8f, 22000f);
            SwingFire.Sparks(at + Vector3.up * 0.8f, 30, 4f);
            AddPad(at + Vector3.up * 0.4f, 1.2f, _t, 0f, false);
        }

        /// <summary>Pads catch on time and burn: flames licking up, pushed aside while the tease parts them, out when their fuel is.</summary>
        void Fire(float dt, Vector3 me)
        {
            for (int i = 0; i < _pads.Count; i++)
            {
                Pad p = _pads[i];
                if (p.t == null) continue;
                if (!p.caught && _t >= p.catchAt)
                {
                    p.caught = p.lit = true;
                    _lit++;
                    p.outAt = p.fuel > 0f ? _t + p.fuel : float.MaxValue;
                    SwingFire.Ignite(p.t.position, p.cap * 0.8f, 1f, false);
                    if (Time.time - _catchSaidAt > 1f)
                    {
                        _catchSaidAt = Time.time;
                        SwingSfx.Scene("fire_catch", p.t.position, 0.8f, 8f, 22000f);
                    }
                }
                if (!p.lit) continue;
                if (_t >= p.outAt || _t >= p.feedTo)
                {
                    p.lit = false;
                    _lit--;
                    continue;
                }
                p.t.position = p.home + p.push * p.pushK;
                // Five licks a second on a pad of size 1.
                p.owed += dt * 5f * p.cap;
                while (p.owed >= 1f)
                {
                    p.owed -= 1f;
                    Vector3 at = p.t.position + UnityEngine.Random.insideUnitSphere * 0.3f * p.cap;
                    SwingFire.Lick(at, Vector3.up * UnityEngine.Random.Range(0.9f, 1.5f), UnityEngine.Random.Range(0.4f, 0.7f) * p.cap);
                }
            }
            // The back door's backdraft is only hot for 2.5 s.
            if (_flare == 1 && _t - _flareAt > 2.5f) _flare = 2;
        }

        /// <summary>Smoke off the lit pads, more the more there are.</summary>
        void Smoke(float dt)
        {
            _smokeOwed += dt * 0.8f * _lit;
            while (_smokeOwed >= 1f)
            {
                _smokeOwed -= 1f;
                Pad p = AnyLit();
                if (p == null) { _smokeOwed = 0f; break; }
                Vector3 at = p.t.position + Vector3.up * 0.8f;
                SwingFire.Wisp(at, SwingJewelryStore.SmokeOut(at) * 0.5f + Vector3.up * 0.6f,
                    UnityEngine.Random.Range(0.8f, 1.3f), UnityEngine.Random.Range(3f, 5f), LayerThin);
            }
        }

        /// <summary>At the door the fire flares at him for a moment, then parts to let him in.</summary>
        void Tease(float dt)
        {
            if (!_rushed && _doorAt >= 0f && Flat(Me() - _door).magnitude < PartR)
            {
                _rushed = true;
                _teaseT = 0f;
                _partAt = _door;
                SwingSfx.Scene("fire_catch", _door + Vector3.up, 1.2f, 9f, 22000f);
                Debug.Log("[SWING] store fire · the door: the fire flares at him, then parts");
            }
            if (_teaseT < 0f) return;
            _teaseT += dt;
            // Out of the way over the first half, back in over the last second.
            float k = Smooth(_teaseT / (TeaseFor * 0.5f)) * (1f - Smooth((_teaseT - (TeaseFor - 1f)) / 1f));
            for (int i = 0; i < _doorPads.Count; i++)
            {
                Pad p = _doorPads[i];
                Vector3 away = Flat(p.home - _partAt);
                p.push = away.sqrMagnitude > 1e-4f ? away.normalized * 1.2f : Vector3.zero;
                p.pushK = k;
            }
            if (_teaseT >= TeaseFor)
            {
                _teaseT = -1f;
                for (int i = 0; i < _doorPads.Count; i++) _doorPads[i].pushK = 0f;
            }
        }

        /// <summary>His arm comes up in front of his face while the fire flares at him.</summary>
        void ThrowArm(float dt)
        {
            _armT = Mathf.MoveTowards(Mathf.Max(0f, _armT), _teaseT >= 0f ? 1f : 0f, dt / 0.25f);
            if (_armT <= 0f || _motor == null) return;
            if (_hisRig == null) _hisRig = _motor.GetComponentInChildren<SwingProceduralRig>();
            SwingProceduralRig rig = _hisRig;
            if (rig == null || rig.BoneUpperBody == null || rig.BoneShoulderR == null || rig.BoneElbowR == null || rig.BoneHead == null) return;
            Transform ub = rig.BoneUpperBody, sh = rig.BoneShoulderR, el = rig.BoneElbowR;
            // The forearm across the face, a hand's length in front of it.
            Vector3 hand = rig.BoneHead.position + rig.transform.forward * 0.25f - rig.transform.right * 0.1f;
            Vector3 pole = rig.transform.right - rig.transform.up * 0.5f;
            Quaternion s0 = sh.localRotation, e0 = el.localRotation;
            SwingProceduralRig.SolveIK(sh.localPosition * U, ub.InverseTransformPoint(hand) * U,
                ArmUpper, ArmLower, ub.InverseTransformDirection(pole), _armPole, out Quaternion s, out Quaternion e);
            float w = Smooth(_armT);
            sh.localRotation = Quaternion.Slerp(s0, s, w);
            el.localRotation = Quaternion.Slerp(e0, e, w);
        }

        /// <summary>The beam and the rubble on #4 heave off him, each in its turn.</summary>
        void HeaveRubble(float dt)
        {
            if (_liftT < 0f) return;
            _liftT += dt;
            bool all = true;
            for (int i = 0; i < _lifts.Count; i++)
            {
                Lift l = _lifts[i];
                if (l.t == null) continue;
                // Each piece comes up over 0.7 s after its delay.
                float k = Smooth((_liftT - l.delay) / 0.7f);
                if (k <= 0f) { all = false; continue; }
                if (!l.moved)
                {
                    l.moved = true;
                    SwingSfx.Scene("impact_wood", l.t.position, 0.7f, 6f, 22000f);
                }
                l.t.position = l.p0 + l.shift * k + Vector3.down * l.drop * k * k;
                l.t.rotation = l.r0 * Quaternion.Euler(l.tilt * k) * Quaternion.Euler(0f, l.turn * k, 0f);
                if (k >= 1f && !l.landed)
                {
                    l.landed = true;
                    SwingSfx.Scene("body_fall", l.t.position, 0.6f, 6f, 22000f);
                }
                all &= l.landed;
            }
            if (all) _liftT = -1f;
        }

        /// <summary>#4 is being got out: the rubble comes off him, he gets up, and he follows the way out.</summary>
        void Saving(Person p, float dt, Vector3 me)
        {
            float since = _t - p.since;
            if (p.step == 0)
            {
                p.step = 1;
                _lifts.Clear();
                Vector3 side = new Vector3(-_out.z, 0f, _out.x);
                Transform beam = SwingJewelryStore.Beam;
                if (beam != null)
                {
                    Remember(beam);
                    _lifts.Add(new Lift { t = beam, p0 = beam.position, r0 = beam.rotation, shift = side * 0.9f + Vector3.up * 0.5f, drop = 0.5f, tilt = new Vector3(0f, 0f, 25f) });
                }
                IReadOnlyList<Transform> rubble = SwingJewelryStore.Rubble;
                for (int i = 0; rubble != null && i < rubble.Count; i++)
                {
                    Transform r = rubble[i];
                    if (r == null) continue;
                    Remember(r);
                    _lifts.Add(new Lift { t = r, p0 = r.position, r0 = r.rotation, delay = 0.4f + 0.3f * i,
                        shift = side * (i % 2 == 0 ? 0.7f : -0.7f), turn = 30f * (i % 2 == 0 ? 1f : -1f) });
                }
                _liftT = 0f;
                if (p.p != null) { p.p.struggles = false; p.p.lookF = HisHead; }
            }
            else if (p.step == 1 && since > 1.5f && _liftT < 0f)
            {
                p.step = 2;
                if (p.p != null) { p.p.Release(0.9f); p.p.hunch = 1f; }
                _marks.Clear();
                IReadOnlyList<Vector3> way = SwingJewelryStore.FourWay;
                for (int i = 0; way != null && i < way.Count; i++) _marks.Add(way[i]);
                if (_marks.Count > 0) p.a.Walk(_marks, 1.5f, null);
                Debug.Log("[SWING] store fire · #4's up: following the way out");
            }
            else if (p.step == 2 && (p.a.Arrived || since > 40f))
            {
                p.fate = Fate.Out;
                p.since = _t;
                p.step = 0;
                if (p.p != null) p.p.hunch = 0.4f;
                Debug.Log("[SWING] store fire · #4 out of the store, " + _t.ToString("0") + " s in");
            }
        }

        /// <summary>#4 left behind: he shouts after him once, heaves at the weight, and the fire has him in the end.</summary>
        void Leaving(Person p, Vector3 me)
        {
            float since = _t - p.since;
            if (p.step == 0 && since > 0.5f)
            {
                p.step = 1;
                int n = p.lines != null ? p.lines.Length : 0;
                if (n > 0) Say(p, p.lines[n - 1], p.texts != null && p.texts.Length >= n ? p.texts[n - 1] : null, me, 1.4f);
                if (p.p != null) { p.p.struggles = true; p.p.lookF = HisHead; }
            }
            // chosen: 25 s, after he's well on his way.
            else if (p.step == 1 && since > 25f)
            {
                p.step = 2;
                Lose(p, "left to the fire");
            }
        }

        /// <summary>The stock room's back door, out to the alley: it gives, and the fire breathes through it.</summary>
        void OpenBackDoor(string why)
        {
            if (_doorOpen) return;
            _doorOpen = true;
            _backTaken = true;
            Transform leaf = SwingJewelryStore.BackDoorLeaf;
            if (leaf != null)
            {
                Remember(leaf);
                Hinge(leaf, 100f, 0.35f);
            }
            Vector3 at = SwingJewelryStore.BackDoor + Vector3.up * 1.1f;
            SwingSfx.Scene("impact_wood", at, 1.2f, 9f, 22000f);
            SwingFire.Sparks(at, 30, 4f);
            _flare = 1;
            _flareAt = _t;
            Debug.Log("[SWING] store fire · the back door: " + why);
        }

        // ------------------------------------------------------ the van of the five, the alarm, the sirens

        /// <summary>The five's van at the kerb, idling, facing up the street.</summary>
        void MakeVan()
        {
            _van = SwingVan.Create(_set, SwingVan.Kind.Villain, 0, new List<SwingOpponent>(0), null, SwingVan.Model.Transport);
            if (_van == null || _van.root == null) return;
            Vector3 side = new Vector3(-_street.z, 0f, _street.x);
            // chosen: 6 m up the street from the kerb spot, on the road side.
            _van.root.position = Ground(_kerb + _street * 6f + side * (Vector3.Dot(side, _kerb - _door) > 0f ? 1.2f : -1.2f));
            _van.root.rotation = Quaternion.LookRotation(_street, Vector3.up);
            _van.SyncFromRoot();
            _vanT = -1f;
            _vanV = 0f;
            _revved = _vanSkid2 = _vanPast = false;
            _vanIdle = LoopAt(_van.root, "car_eng_idle", 4f, 60f, 0.5f);
        }

        /// <summary>A looping sound on t.</summary>
        static AudioSource LoopAt(Transform t, string clip, float near, float far, float loud)
        {
            AudioClip c = SwingSfx.Clip(clip);
            if (t == null || c == null) return null;
            var go = new GameObject("Loop " + clip);
            go.transform.SetParent(t, false);
            go.transform.localPosition = Vector3.up;
            var s = go.AddComponent<AudioSource>();
            s.clip = c;
            s.loop = true;
            s.spatialBlend = 1f;
            s.minDistance = near;
            s.maxDistance = far;
            s.volume = loud;
            s.Play();
            return s;
        }

        /// <summary>The van pulls out from the kerb and away.</summary>
        void Pull(Vector3 me)
        {
            if (_van == null || _van.root == null || _vanT >= 0f) return;
            _vanT = 0f;
            _pullOut = Ground(_van.root.position + _street * 10f - new Vector3(-_street.z, 0f, _street.x) * 2f);
            if (!_revved)
            {
                _revved = true;
                SwingSfx.Scene("car_rev", _van.root.position + Vector3.up, 1f, 20f, 22000f);
            }
            // The van going is what calls the responders out.
            SwingStoreResponders.VanAway();
            Debug.Log("[SWING] store fire · the van pulls out, " + Flat(me - _van.root.position).magnitude.ToString("0") + " m from him");
        }

        /// <summary>Once he's near enough to see it, the van goes: out from the kerb and off up the street.</summary>
        void DriveVan(float dt, Vector3 me)
        {
            if (_van == null || _van.root == null || _van.TakenFromScene || _vanPast) return;
            if (_vanT < 0f)
            {
                if (!HoldVan && Flat(me - _van.root.position).magnitude < VanSees) Pull(me);
                return;
            }
            _vanT += dt;
            _vanV = Mathf.MoveTowards(_vanV, 16f, 5f * dt);
            Transform r = _van.root;
            Vector3 goal = Flat(_pullOut - r.position).magnitude > 2f ? _pullOut : r.position + _street * 20f;
            Vector3 d = Flat(goal - r.position);
            if (d.sqrMagnitude > 1e-4f)
            {
                Quaternion want = Quaternion.LookRotation(d.normalized, Vector3.up);
                r.rotation = Quaternion.RotateTowards(r.rotation, want, 60f * dt);
            }
            Vector3 p = r.position + r.forward * _vanV * dt;
            r.position = Ground(p);
            _van.SyncFromRoot();
            if (!_vanSkid2 && _vanT > 0.4f)
            {
                _vanSkid2 = true;
                SwingSfx.Scene("tire_skid", r.position, 0.8f, 15f, 22000f);
            }
            // chosen: gone 180 m on from the door.
            if (Flat(r.position - _door).magnitude > 180f)
            {
                _vanPast = true;
                if (_vanIdle != null) { Destroy(_vanIdle.gameObject); _vanIdle = null; }
                r.gameObject.SetActive(false);
                Debug.Log("[SWING] store fire · the van's gone");
            }
        }

        /// <summary>The store's alarm bell over the door, silent till the act runs.</summary>
        void MakeAlarm()
        {
            if (_bell == null) _bell = SwingSfx.Clip("alarm_bell");
            var go = new GameObject("Store alarm");
            if (_set != null) go.transform.SetParent(_set, false);
            go.transform.position = _door + Vector3.up * 3.2f;
            _alarm = go.AddComponent<AudioSource>();
            _alarm.clip = _bell;
            _alarm.loop = true;
            _alarm.spatialBlend = 1f;
            _alarm.minDistance = 4f;
            _alarm.maxDistance = 90f;
            _alarm.volume = 0f;
            _alarmK = 0f;
            _alarmQuietFor = 0f;
            if (_bell != null) _alarm.Play();
        }

        /// <summary>The bell rings while it's on, and fades once it's over.</summary>
        void AlarmLevel(float dt)
        {
            if (_alarm == null) return;
            bool on = _beat == Beat.Upstairs || _beat == Beat.Four;
            _alarmK = Mathf.MoveTowards(_alarmK, on ? 1f : 0f, dt / (on ? 1f : 6f));
            _alarm.volume = AlarmVolume * _alarmK;
            _alarmQuietFor = _alarmK <= 0f ? _alarmQuietFor + dt : 0f;
            if (_alarmQuietFor > 1f && _alarm.isPlaying) _alarm.Stop();
            else if (_alarmK > 0f && !_alarm.isPlaying && _bell != null) _alarm.Play();
        }

        /// <summary>Sirens down the street while the act runs, a few of them, nearer each time.</summary>
        void Sirens()
        {
            if (_beat == Beat.After || _sirenN >= 4) return;
            if (_sirenAt < 0f) { _sirenAt = _t + 6f; return; }
            if (_t < _sirenAt) return;
            // chosen: 220 m off, 30 m nearer each time, 7 to 11 s apart.
            Vector3 at = _door + _street * (220f - 30f * _sirenN) + Vector3.up * 3f;
            SwingSfx.Scene("siren", at, 0.7f, 40f, 22000f);
            _sirenN++;
            _sirenAt = _t + UnityEngine.Random.Range(7f, 11f);
        }

        /// <summary>The trapped call out in turn, each line once it's their go and the last has finished.</summary>
        void Calls(Vector3 me)
        {
            if (_t < _callAt || _people.Count == 0) return;
            for (int k = 0; k < _people.Count; k++)
            {
                Person p = _people[(_callNext + k) % _people.Count];
                bool calls = p.Alive && p.lines != null && p.lines.Length > 0
                    && (p.who == 3 ? _help && p.fate == Fate.Pinned : p.fate == Fate.Pinned);
                if (!calls) continue;
                int i = p.line % p.lines.Length;
                p.line++;
                float len = Say(p, p.lines[i], p.texts != null && i < p.texts.Length ? p.texts[i] : null, me, 1.2f);
                if (p.p != null && p.p.coughs) p.p.Cough();
                _callNext = (_callNext + k + 1) % _people.Count;
                // chosen: 3 to 5 s between calls.
                _callAt = _t + len + UnityEngine.Random.Range(3f, 5f);
                return;
            }
            _callAt = _t + 1f;
        }

        // ------------------------------------------------------ the end

        /// <summary>The act's over: the outcomes stand, the bell fades, and it's tidied once he's away.</summary>
        void Finish(string why)
        {
            if (_beat == Beat.After || _beat == Beat.Idle) return;
            _beat = Beat.After;
            _afterT = 0f;
            Running = false;
            Over = true;
            _choosing = false;
            Hush(null);
            SwingJewelryStore.ShowWayToHim(false);
            SwingStoreResponders.Over();
            Debug.Log("[SWING] store fire · over" + (why != null ? " (" + why + ")" : "") + ": clerk " + (SavedClerk ? "saved" : "lost")
                + ", customer " + (SavedCustomer ? "saved" : "lost") + ", #4 " + (SavedFour ? "saved" : LeftFour ? "left" : IgnoredFour ? "ignored" : "lost"));
        }

        /// <summary>After it's over: once he's well away, or after two minutes, the set is cleared.</summary>
        void Tidy(Vector3 me)
        {
            if (_tidied) return;
            // chosen: 80 m away and 20 s on, or 120 s on regardless.
            if (_afterT > 20f && Flat(me - _door).magnitude > 80f || _afterT > 120f)
            {
                _tidied = true;
                Debug.Log("[SWING] store fire · tidied away, " + _afterT.ToString("0") + " s after it ended");
                Clear();
            }
        }
    }
}
