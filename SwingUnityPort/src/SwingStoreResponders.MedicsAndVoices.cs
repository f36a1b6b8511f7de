/*
 * Holds several nested pieces of SwingStoreResponders: a Body that eases a pose weight toward 0 or
 * 1 at a rate set from a duration, and Response logic for medics, blankets, oxygen gear, the
 * ambulance leaving, firefighter voice lines and the vehicle bodies it hands out. Medic is a
 * per-hand step machine: walk to the ambulance's rear, wait, claim a rescued person in _medicFor,
 * then kneel and fit oxygen. Answer picks a speaker and line and fills _subText, _subAt and
 * _subLen, which Subtitle reads each repaint while Voices keeps the sound on the speaker. Meshes
 * built here go into _made, which FreeBody releases. Truck, Hand, Rescued and Tape are the plain
 * records this state lives in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Body
        {
            /// <summary>
            /// Set once in the constructor; the Body never swaps actors.
            /// </summary>
            private readonly SwingActor _a;
            /// <summary>
            /// The pose being blended toward; Down replaces it, Up keeps it while the weight falls
            /// back.
            /// </summary>
            private SwingStoreResponders.Pose _pose;
            // 0 where we start, 1 where we want to be.
            private float _w;
            /// <summary>
            /// Target weight: Down sets it to 1, Up to 0.
            /// </summary>
            private float _wTo;
            /// <summary>
            /// Weight change per second, the reciprocal of a duration; the default 3 is about a
            /// third of a second.
            /// </summary>
            private float _wRate = 3f;
            private float _al;
            private float _ar;
            public Vector3 poleL = new Vector3(-0.7f, -0.5f, -0.4f);
            public Vector3 poleR = new Vector3(+0.7f, -0.5f, -0.4f);
            private float _hy, _hp;
            private Vector3 _lastL;
            private Vector3 _lastR;
            /// <summary>
            /// Fixed per Body at construction, in the range 0 to 10, so bodies built together still
            /// differ.
            /// </summary>
            private readonly float _seed = Random.value * 10f;
            /// <summary>
            /// Each Body gets its own four PoleMemory instances, so no state is shared between
            /// bodies.
            /// </summary>
            private readonly SwingProceduralRig.PoleMemory _kL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _kR = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _eL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _eR = new SwingProceduralRig.PoleMemory();
            /// <summary>
            /// Sampled by callers when needed; Hands sets both hand delegates together, and any of
            /// these may be null.
            /// </summary>
            public System.Func<Vector3> handL;
            public System.Func<Vector3> handR;
            public System.Func<Vector3> look;

            public Body(SwingActor a)
            {
                _a = a;
            }

            /// <summary>
            /// Neither method resets the current weight, so a blend picks up where it is. The rate
            /// is 1 / max(0.05, seconds): 0.5 s gives 2 per second, while 0 or a negative value is
            /// clamped to 0.05 s, giving 20 per second instead of a division by zero.
            /// </summary>
            public void Down(in SwingStoreResponders.Pose p, float seconds)
            {
                _pose = p;
                _wTo = 1f;
                _wRate = 1f / Mathf.Max(0.05f, seconds);
            }

            public void Up(float seconds)
            {
                _wTo = 0f;
                _wRate = 1f / Mathf.Max(0.05f, seconds);
            }

            /// <summary>
            /// Replaces both delegates at once; passing null clears that hand.
            /// </summary>
            public void Hands(System.Func<Vector3> l, System.Func<Vector3> r)
            {
                handL = l;
                handR = r;
            }
        }

        private sealed partial class Response
        {
            /// <summary>
            /// Steps: 1 walks to the ambulance's rear, 2 waits to arrive and opens the rear doors,
            /// 3 waits AmbTankR seconds, takes a kit and claims a rescued person, 4 kneels and fits
            /// oxygen, then 5; 9 means nothing to do. Other steps return here untouched.
            /// </summary>
            private void Medic(Hand h)
            {
                switch (h.step)
                {
                    case 1:
                        if (AmbulanceAway)
                        {
                            // The ambulance is already going, so skip the wait.
                            h.since = _t - AmbTankR;
                            h.step = 3;
                            return;
                        }
                        // A point 4.71 behind the ambulance root, 0.75 to the left for door 0 or
                        // to the right for any other door, dropped to the ground; the medic faces
                        // back toward the root from there.
                        var VAN = _amb.root.TransformPoint(new Vector3((h.door == 0 ? -1f : 1f) * 0.75f, 0f, -4.7094674f));
                        var V = Ground(VAN);
                        GoTo(h, V, YawOf(_amb.root.position - V));
                        h.step = 2;
                        return;
                    case 2:
                        if (AmbulanceAway)
                        {
                            h.since = _t - AmbTankR;
                            h.step = 3;
                            return;
                        }
                        if (Arrived(h, 0.8f))
                        {
                            // Only door 2's target is checked; doors 2 and 3 are opened as a pair.
                            if (_amb.openTo[2] < 1f)
                            {
                                OpenDoor(_amb, 2, true);
                                OpenDoor(_amb, 3, true);
                            }
                            // Starts the wait that step 3 times.
                            h.since = _t;
                            h.step = 3;
                        }
                        return;
                    case 3:
                        if (_t - h.since < AmbTankR)
                        {
                            return;
                        }
                        // Carried only once, so revisiting step 3 doesn't make a second kit.
                        if (h.carry == null)
                        {
                            h.carry = Carried("Oxygen kit", OxygenKit(_root));
                        }
                        // First pass takes the first person still up whose medic slot is free,
                        // already this hand, or held by a dead medic. The second pass accepts
                        // anyone still up even if a live medic has them, so two medics can share
                        // one person; step 4 lets only the claimed medic fit the mask.
                        Rescued r = null;
                        foreach (var q in _rescued)
                        {
                            if (q.a == null || q.a.Down)
                            {
                                continue;
                            }
                            if (q.medic == null || q.medic == h || q.medic.dead)
                            {
                                r = q;
                                break;
                            }
                        }
                        if (r == null)
                        {
                            foreach (var q in _rescued)
                            {
                                if (q.a != null && !q.a.Down)
                                {
                                    r = q;
                                    break;
                                }
                            }
                        }
                        if (r == null)
                        {
                            // No one left to tend: stand and face the store.
                            h.step = 9;
                            Face(h, YawOf(StoreLook - Feet(h)));
                            return;
                        }
                        if (r.medic == null || r.medic.dead)
                        {
                            r.medic = h;
                        }
                        // Kneels 0.6 to the side given by -KneelSide(r) and 0.15 forward of the
                        // person, facing their feet; Oxygen uses the same KneelSide to place the
                        // kit.
                        var p = Ground(r.a.transform.TransformPoint(new Vector3(-KneelSide(r) * 0.6f, 0f, 0.15f)));
                        GoTo(h, p, YawOf(r.a.Feet - p));
                        // Step 4 reads the target back from here rather than searching again.
                        _medicFor[h] = r;
                        h.step = 4;
                        return;
                    case 4:
                        // Both closeness within 0.6 and Able are needed; until then the step
                        // simply repeats each call.
                        if (Arrived(h, 0.6f) && Able(h))
                        {
                            // A hand missing from _medicFor or whose person is gone drops to step
                            // 9.
                            var hr = _medicFor.TryGetValue(h, out var rr) ? rr : null;
                            if (hr == null || hr.a == null)
                            {
                                h.step = 9;
                                return;
                            }
                            h.crouch = 1f;
                            // The carried kit is destroyed before Oxygen places a fresh kit on the
                            // ground, so the kit looks set down rather than duplicated.
                            if (hr.mask == null && hr.medic == h)
                            {
                                if (h.carry != null)
                                {
                                    Destroy(h.carry.gameObject);
                                    h.carry = null;
                                }
                                Oxygen(hr);
                            }
                            h.tend = 4;
                            // who == 1 is logged as the clerk, any other value as the customer.
                            Debug.Log(Mark + h.name.ToLowerInvariant() + " with " + (hr.who == 1 ? "the clerk" : "the customer") + (hr.mask != null ? ", the oxygen on" : ""));
                            h.step = 5;
                        }
                        return;
                    default:
                        return;
                }
            }

            /// <summary>A blanket round the shoulders of someone sitting up, hung off their upper body.</summary>
            private Transform DrapeBlanket(SwingActor who)
            {
                // Returns null when there is no rig or upper body bone, so callers must cope with
                // no blanket.
                var rig = who.Rig;
                var chest = rig != null ? rig.BoneUpperBody : null;
                if (chest == null)
                {
                    return null;
                }
                var go = new GameObject("Blanket (round them)", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(chest, false);
                go.transform.localPosition = new Vector3(0f, 0.23668638f, -0.014792899f);
                go.transform.localRotation = Quaternion.identity;
                var verts = new List<Vector3>();
                var norms = new List<Vector3>();
                var tris = new List<int>();
                // Builds an 8-row by 15-column grid. Row 0 sits at the top and row 7 at 0.52
                // below, with the radius widening from 1 to 1.18 times. Each row is an arc of an
                // ellipse 0.235 wide and 0.19 deep; angle 0 lands at negative z, and the ±115°
                // ends leave the positive-z side open.
                for (int row = 0; row <= 7; row++)
                {
                    float drop = -row / 7f * 0.52f;
                    float flare = 1f + 0.18f * row / 7f;
                    for (int col = 0; col <= 14; col++)
                    {
                        float ang = Mathf.Lerp(-115f, 115f, col / SightWait) * Mathf.Deg2Rad;
                        var o = new Vector3(Mathf.Sin(ang) * 0.235f * flare, 0f, -Mathf.Cos(ang) * 0.19f * flare);
                        // Only the top row gets the lip: 0.03 up at the middle of the arc and
                        // slightly down past ±90° where the cosine turns negative.
                        float lip = row == 0 ? 0.03f * Mathf.Cos(ang) : 0f;
                        verts.Add(o + Vector3.up * (drop + lip));
                        // Outward normals tilted 0.2 upward, then normalised.
                        norms.Add(new Vector3(o.x, 0.2f, o.z).normalized);
                    }
                }
                // Each grid row holds 15 vertices, so i2 = i0 + 15 is the same column one row
                // down; every cell becomes two triangles through Tri.
                for (int row = 0; row < 7; row++)
                {
                    for (int col = 0; col < 14; col++)
                    {
                        int i0 = row * 15 + col;
                        int i1 = i0 + 1;
                        int i2 = i0 + 14 + 1;
                        int i3 = i2 + 1;
                        Tri(verts, tris, i0, i2, i1, norms[i0]);
                        Tri(verts, tris, i1, i2, i3, norms[i1]);
                    }
                }
                // The inside face, a hair in and wound the other way.
                int front = verts.Count;
                for (int i = 0; i < front; i++)
                {
                    verts.Add(verts[i] - norms[i] * 0.006f);
                    norms.Add(-norms[i]);
                }
                // The count is taken before the loop; reading tris.Count inside it would keep
                // walking the triangles being appended.
                int count = tris.Count;
                for (int i = 0; i < count; i += 3)
                {
                    // Each triangle is copied with indices shifted by front and its last two
                    // swapped, which reverses the winding so the inside face renders from within.
                    tris.Add(tris[i] + front);
                    tris.Add(tris[i + 2] + front);
                    tris.Add(tris[i + 1] + front);
                }
                var mesh = new Mesh { name = "Blanket" };
                mesh.SetVertices(verts);
                mesh.SetNormals(norms);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                // Tracked so FreeBody can release the mesh later.
                _made.Add(mesh);
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                go.GetComponent<MeshRenderer>().sharedMaterial = Mat("Blanket grey", 7301730, PumpLevel, 0f, null);
                return go.transform;
            }

            /// <summary>A mask on their face, the kit on the ground beside them and a tube between the two.</summary>
            private void Oxygen(Rescued r)
            {
                // Gives up when there is no head bone or OnHead returns null; r.mask then stays
                // null.
                var rig = r.a.Rig;
                if (rig == null || rig.BoneHead == null)
                {
                    return;
                }
                var mask = OnHead(rig.BoneHead, "Oxygen mask");
                if (mask == null)
                {
                    return;
                }
                var clear = Mat("Mask clear", 12116168, 0.85f, 0f, null);
                // The scale is divided by U, so it is given in the same units as the offsets
                // passed to Part.
                Part(mask, "Mask", SwingPrimitives.Sphere, clear, 0f, -0.42f, 0.86f).localScale = new Vector3(0.7f, 0.62f, 0.5f) / U;
                B(mask, "Mask strap", Mat("Engine black", 1184533, 0.35f, 0.2f, null), 2f, 0.08f, 2.1f, 0f, -0.2f, -0.05f, 0f, 0f, 0f);
                r.mask = mask;
                var kit = OxygenKit(_root);
                // The kit is grounded beside the person on the KneelSide(r) side, 0.3 back, lifted
                // 0.24, with a random yaw from 0 to 180 degrees.
                var at = Ground(r.a.transform.TransformPoint(new Vector3(KneelSide(r) * SirenPeak, 0f, -0.3f)));
                kit.SetPositionAndRotation(at + Vector3.up * 0.24f, Quaternion.Euler(0f, Random.Range(0f, 180f), 0f));
                r.bottle = kit;
                // A three-point world-space line; no points are set here, and r is added to _tubes
                // alongside it.
                var tube = new GameObject("Oxygen tube").AddComponent<LineRenderer>();
                tube.transform.SetParent(_root, false);
                tube.useWorldSpace = true;
                tube.positionCount = 3;
                tube.widthMultiplier = 0.009f;
                tube.numCapVertices = 0;
                tube.sharedMaterial = Mat("Mask clear", 12116168, 0.85f, 0f, null);
                tube.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.tube = tube;
                _tubes.Add(r);
                SwingSfx.Scene("cloth_turn", r.a.Head, Quiet, 3f, 22000f);
            }

            #region The calls

            /// <summary>
            /// Returns false while not live; once over, every later call returns true with no
            /// further effect. If no call has been made yet it calls first, and still returns false
            /// if that didn't take or there is no ambulance.
            /// </summary>
            public bool OnOver()
            {
                if (!live)
                {
                    return false;
                }
                if (over)
                {
                    return true;
                }
                if (!called)
                {
                    Call("it's over");
                }
                if (!called || _amb == null)
                {
                    return false;
                }
                over = true;
                _overAt = _t;
                // The kerb spot lies past the scene edge opposite _dir. For example, _dir = -1
                // gives sign = 1, the edge is max(_sceneHi, _trafficL.x), say max(20, 18) = 20, so
                // x = 25.81; z is _zEdge less 1.40.
                var sign = -_dir;
                var edge = sign > 0f ? Mathf.Max(_sceneHi, _trafficL.x) : Mathf.Min(_sceneLo, _trafficL.x);
                var V = new Vector2(edge + sign * 5.8094673f, _zEdge - 0.22f - 1.1834319f);
                Settle(_amb, V, new Vector2(_dir, 0f));
                // Due 13 seconds from now; spawnAt only ever moves later, at least 4 seconds out.
                Due(_amb, _t + 4.0f + 9f);
                _amb.spawnAt = Mathf.Max(_t + 4.0f, _amb.spawnAt);
                Debug.Log("[SWING] responders · it's over: the ambulance is on its way (its siren the end's), to the kerb at x " + _amb.spotL.x.ToString("0.0"));
                return true;
            }
            #endregion

            /// <summary>Gives every firefighter with a voice something to be talked to by.</summary>
            private void Talkers()
            {
                // Only voiced hands without a talker get one, so repeat calls add nothing; a hand
                // with no civ or root is skipped.
                foreach (var h in _hands)
                {
                    if (h.voice < 0 || h.talk != null)
                    {
                        continue;
                    }
                    var c = h.c;
                    if (c != null && c.root != null)
                    {
                        h.talk = c.root.gameObject.AddComponent<SwingStoreResponderTalk>();
                    }
                }
            }

            /// <summary>
            /// False until live and called, and for 3.2 s after the last line. The first hand
            /// owning t decides, and an unknown t gives false.
            /// </summary>
            public bool TalkReady(SwingStoreResponderTalk t)
            {
                if (!live || !called || _t - _talkedAt < 3.2f)
                {
                    return false;
                }
                foreach (var h in _hands)
                {
                    if (h.talk != t)
                    {
                        continue;
                    }
                    return h.voice >= 0 && !h.dead && !h.inCar && Standing(h);
                }
                return false;
            }

            /// <summary>How the night's gone, which picks the lines they say.</summary>
            private static int Phase()
            {
                // 2 when the fire is over and anyone was saved. 1 when help was heard, the fire is
                // over with no one saved, or both clerk and customer are out. For example, only
                // SavedFour, not over and no help heard, gives 0.
                var any = SwingStoreFire.SavedClerk || SwingStoreFire.SavedCustomer || SwingStoreFire.SavedFour;
                if (SwingStoreFire.Over && any)
                {
                    return 2;
                }
                if (SwingStoreFire.HeardHelp || SwingStoreFire.Over || (SwingStoreFire.SavedClerk && SwingStoreFire.SavedCustomer))
                {
                    return 1;
                }
                return 0;
            }

            /// <summary>The closest firefighter with a voice who's out and standing says a line.</summary>
            public void Answer()
            {
                // Nearest by flat squared distance; on a tie the earlier hand in _hands wins.
                Hand pick = null;
                var best = float.MaxValue;
                var me = Me();
                foreach (var h in _hands)
                {
                    if (h.voice < 0 || h.dead || h.inCar || !Standing(h))
                    {
                        continue;
                    }
                    var d = Flat(Feet(h) - me).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        pick = h;
                    }
                }
                if (pick == null)
                {
                    return;
                }
                Line line = default;
                var got = false;
                var lines = Lines[pick.voice];
                // Starts at the current phase, capped to the sets this voice has, and steps down.
                // Each set drops the clip this hand said last, so, for example, at phase 2 a set
                // holding only that clip falls through to set 1.
                for (var tries = Mathf.Min(Phase(), lines.Length - 1); tries >= 0 && !got; tries--)
                {
                    var ok = new System.Collections.Generic.List<Line>(4);
                    foreach (var l in lines[tries])
                    {
                        if (l.clip != pick.lastClip)
                        {
                            ok.Add(l);
                        }
                    }
                    if (ok.Count == 0)
                    {
                        continue;
                    }
                    line = ok[Random.Range(0, ok.Count)];
                    got = true;
                }
                // With no line found, _talkedAt is left alone, so TalkReady's 3.2 s wait doesn't
                // restart.
                if (!got)
                {
                    return;
                }
                // Recorded before loading, so a missing clip still counts as said and still blocks
                // TalkReady.
                pick.lastClip = line.clip;
                _talkedAt = _t;
                var clip = Resources.Load<AudioClip>("VO/" + line.clip);
                if (clip != null)
                {
                    // Made once per hand and reused. Priority 0 is the highest Unity priority; the
                    // source is 60% spatial with linear falloff from 6 to 70 metres.
                    if (pick.voiceSrc == null)
                    {
                        var go = new GameObject("Voice · " + pick.name);
                        go.transform.SetParent(_root, false);
                        var s = go.AddComponent<AudioSource>();
                        s.priority = 0;
                        s.playOnAwake = false;
                        s.spatialBlend = 0.6f;
                        s.spread = 110f;
                        s.dopplerLevel = 0f;
                        s.rolloffMode = AudioRolloffMode.Linear;
                        s.minDistance = 6f;
                        s.maxDistance = 70f;
                        pick.voiceSrc = s;
                    }
                    pick.voiceSrc.transform.position = ChestOf(pick) + Vector3.up * 0.35f;
                    pick.voiceSrc.volume = 0.85f * Vol;
                    pick.voiceSrc.PlayOneShot(clip);
                }
                _subText = line.text;
                _subAt = UnityEngine.Time.time;
                // Without a clip the subtitle is shown for 2 s; talking runs 0.6 s past it on the
                // _t clock, while the subtitle uses Time.time, matching Subtitle.
                _subLen = clip != null ? clip.length : 2.0f;
                pick.talking = true;
                pick.talkUntil = _t + _subLen + 0.6f;
                Debug.Log("[SWING] responders · a firefighter (" + pick.name.ToLowerInvariant() + "): \"" + line.text + "\"" + (clip == null ? " (no voice: VO/" + line.clip + ")" : ""));
            }

            /// <summary>Keep every voice that is playing on the speaker's head.</summary>
            private void Voices()
            {
                foreach (var h in _hands)
                {
                    if (h.voiceSrc == null || !h.voiceSrc.isPlaying)
                    {
                        continue;
                    }
                    var rig = RigOf(h);
                    // Follows the head bone, falling back to the chest point Answer used when the
                    // rig or head is missing.
                    h.voiceSrc.transform.position = rig != null && rig.BoneHead != null ? rig.BoneHead.position : (ChestOf(h) + Vector3.up * 0.35f);
                }
            }

            /// <summary>The line being spoken, unless a cutscene, the home screen or a menu is up.</summary>
            public void Subtitle()
            {
                // Draws only in repaint events, so layout and input passes of OnGUI skip it.
                if (Event.current.type != EventType.Repaint || !live || _subText == null)
                {
                    return;
                }
                if (SwingCutscene.Playing || SwingHomeScreen.HudSuppressed || SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen)
                {
                    return;
                }
                var age = UnityEngine.Time.time - _subAt;
                // Hidden once the line's length plus 0.4 s has passed.
                if (age > _subLen + 0.4f)
                {
                    return;
                }
                // Fades in over HoseLevel seconds and fades out over 0.3 s, starting PumpLevel
                // after the line ends; both factors are clamped to 0..1.
                var a = Mathf.Clamp01(age / HoseLevel) * (1f - Mathf.Clamp01((age - _subLen - PumpLevel) / 0.3f));
                float top = Screen.height;
                var k = SwingUI.K;
                var y = top - Again * k;
                GUI.depth = -41;
                SwingSubtitle.OldLine("FIREFIGHTER", new Color(1f, 0.58f, 0.24f), _subText, a, y, SwingHud.Id("responders.line"));
            }

            /// <summary>A fire engine or an ambulance body for someone else to drive, its lamps dark.</summary>
            public WorkBody MakeWorkBody(bool engine, int number, Transform parent)
            {
                // Overwrites _root and _engineNo, so these bodies and later parts built by this
                // Response share them.
                _root = parent;
                _engineNo = number;
                var tr = engine ? MakeEngine() : MakeAmbulance();
                var van = engine ? EngineRecord(tr) : AmbulanceRecord(tr);
                Glow(tr.flashA, tr.colA, false);
                Glow(tr.flashB, tr.colB, false);
                Glow(tr.flashC, tr.colC, false);
                Glow(tr.flashD, tr.colD, false);
                // The light is destroyed rather than only disabled, and the field is cleared so
                // nothing refers to it.
                if (tr.light != null)
                {
                    tr.light.enabled = false;
                    Destroy(tr.light.gameObject);
                    tr.light = null;
                }
                // wheelBase is multiplied by U here. free hands FreeBody to the new owner, who is
                // expected to call it when the body goes.
                return new WorkBody
                {
                    van = van,
                    spin = tr.spin,
                    steer = tr.steerers,
                    wheelR = tr.wheelR,
                    wheelBase = tr.wheelBase * U,
                    rearAxle = engine ? EngineSpeed : 12.5f,
                    nose = engine ? 37.5f : 25f,
                    tail = engine ? -36.3f : -24.8f,
                    free = FreeBody
                };
            }

            /// <summary>
            /// Releases every mesh in _made, including blankets and bodies alike, destroys the
            /// owned materials, skipping ones Unity reports as already gone, and empties _trucks.
            /// </summary>
            private void FreeBody()
            {
                foreach (var m in _made)
                {
                    SwingFidelityCar.Release(m);
                }
                _made.Clear();
                foreach (var m in _ownedMats)
                {
                    if (m != null)
                    {
                        Destroy(m);
                    }
                }
                _ownedMats.Clear();
                _trucks.Clear();
            }

            private static readonly Vector3 EngineCabShift = new Vector3(-0.55f, 1.0f, 22.3f);
            private static readonly float[] CrewX = { 5.1f, 1.7f, -1.7f };
            /// <summary>
            /// Scratch buffers shared by every Response; they hold at most 8, 12 and 8 hits.
            /// </summary>
            private static readonly RaycastHit[] _walk = new RaycastHit[8];
            private static readonly List<Corner> _clipIn = new List<Corner>(16);
            private static readonly List<Corner> _clipOut = new List<Corner>(16);
            private static readonly RaycastHit[] _down = new RaycastHit[12];
            private static readonly RaycastHit[] _sight = new RaycastHit[8];
            private static readonly Vector3 AmbTank = new Vector3(-5f, 3.4f, 1.5f);
            private static readonly Vector3 AmbCabShift = new Vector3(0f, -1.2f, 4.2f);

            /// <summary>
            /// One mesh corner: position, normal and texture coordinate.
            /// </summary>
            private struct Corner
            {
                public Vector3 p;
                public Vector3 n;
                public Vector2 u;
            }
        }

        /// <summary>A fire engine or an ambulance: its body, how it drives, its lamps, sounds and doors.</summary>
        private sealed class Truck
        {
            public Kind kind;
            public string name;
            public Transform root;
            public SwingTraffic.Car shell;
            public bool seatedSaid;
            public float len;
            public float wid;
            public float tall;
            public float speed;
            public Vector2 spotL;
            public Vector2 headL;
            public float s;
            public float v;
            public float lastV;
            public float total;
            public float waited;
            public bool spawned;
            public bool parked;
            public bool leaving;
            public bool gone;
            public bool reverse;
            public bool hornDone;
            public bool cabinShown;
            public bool driverShown;
            public float pitch;
            public float pitchV;
            public float roll;
            public float rollV;
            public float spinA;
            public float steer;
            public float parkSteer;
            public float settleUntil;
            public Renderer[] flashA;
            public Renderer[] flashB;
            public Renderer[] flashC;
            public Renderer[] flashD;
            public Renderer[] barLamps;
            public Color colA;
            public Color colB;
            public Color colC;
            public Color colD;
            public Light light;
            public float phase;
            public AudioSource siren;
            public AudioSource motor;
            public AudioLowPassFilter sirenLp;
            public AudioLowPassFilter motorLp;
            public float sirenK;
            public string motorClip;
            public BoxCollider col;
            public Transform rollUp;
            public float roll01;
            public float rollTo;
            public float leaveT;
            public Vector3 leaveFrom;
            public float leaveYaw0;
            public float leaveYaw1;
            public SwingVan van;
            public Hand wheel;
            public bool wheelDead;
            public bool dark;
            public SwingSeatBody seatBody;
            public float heldFor;
            public bool stuck;
            public bool burnt;
            public bool blown;
            public bool loose;
            public bool thrown;
            public bool wasLeaving;
            public float looseFor;
            public List<MeshRenderer> unbaked;
            public List<GameObject> baked;
            public List<SwingCarGlass> panes;
            public float wheelR = 0.42f;
            public float wheelBase = 2.9f;
            /// <summary>
            /// Pre-sized to 512 so filling them doesn't reallocate.
            /// </summary>
            public readonly List<Vector3> pts = new List<Vector3>(512);
            public readonly List<float> acc = new List<float>(512);
            /// <summary>
            /// -1 marks these times as unset; OnOver only pushes spawnAt later.
            /// </summary>
            public float spawnAt = -1f;
            public float dueAt = -1f;
            public float parkedAt = -1f;
            public bool driverIn = true;
            public readonly List<Transform> spin = new List<Transform>(8);
            public readonly List<Transform> steerers = new List<Transform>(4);
            public float rate = 1.3f;
            /// <summary>
            /// Four doors, each with parallel open, target and limit arrays; Medic opens indices 2
            /// and 3 as the rear pair.
            /// </summary>
            public readonly Transform[] doors = new Transform[4];
            public readonly float[] open = new float[4];
            public readonly float[] openTo = new float[4];
            public readonly float[] doorSign = new float[4];
            public readonly float[] doorMax = new float[4];
            public readonly float[] shutAt = new float[4];
            public readonly Vector3[] doorOut = new Vector3[4];
            public string goneNote = "";
            public readonly List<float> litAt = new List<float>(4);
            public readonly List<bool> litOn = new List<bool>(4);
            public string stuckWhy = "";
        }

        /// <summary>One of the crew: who they are, what they ride in and where they are in their job.</summary>
        private sealed class Hand
        {
            public Role role;
            public string name;
            public Staff s;
            public string lastClip;
            public Truck car;
            public int door;
            public int order;
            public int seat;
            public bool doorDone;
            public bool arresting;
            public bool talking;
            public bool fire;
            public bool homeward;
            public bool home;
            public bool dead;
            /// <summary>
            /// Medic's progress: steps 1 to 5, with 9 for idle.
            /// </summary>
            public int step;
            public int back;
            public float since;
            public float nextAt;
            public float backAt;
            public int mark;
            public float markYaw;
            public float crouch;
            public Rescued @with;
            public int tend;
            public float tendAt;
            public Transform carry;
            public AudioSource voiceSrc;
            public SwingStoreResponderTalk talk;
            public SwingCabCrew.Seat ride;

            /// <summary>
            /// Null when the hand has no Staff.
            /// </summary>
            public SwingBystanders.Civ c
            {
                get
                {
                    if (s == null)
                    {
                        return null;
                    }
                    return s.c;
                }
            }

            /// <summary>
            /// -1 means no voice; Talkers, TalkReady and Answer skip such hands.
            /// </summary>
            public int voice = -1;
            public bool inCar = true;
            public float outAt = -1f;
            public readonly List<Vector3> marks = new List<Vector3>(16);
            public float talkUntil = -1f;
        }

        /// <summary>Someone brought out, and what the medics have put on and beside them.</summary>
        private sealed class Rescued
        {
            /// <summary>
            /// 1 is logged as the clerk; any other value is logged as the customer.
            /// </summary>
            public int who;
            public SwingActor a;
            public float downAt;
            public Hand tender;
            /// <summary>
            /// Claimed in Medic step 3, and taken over if the holder is dead.
            /// </summary>
            public Hand medic;
            public Transform blanket;
            /// <summary>
            /// Null until Oxygen succeeds; Medic checks it so the mask is fitted once.
            /// </summary>
            public Transform mask;
            public Transform bottle;
            public LineRenderer tube;
        }

        private sealed class Tape
        {
            public bool live;
            public readonly List<Vector3> at = new List<Vector3>(6);
            public Mesh mesh;
            public Transform t;
        }
    }
}
