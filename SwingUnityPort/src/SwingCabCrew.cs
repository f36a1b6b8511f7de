using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
        // people who sit — the ones a vehicle carries. a seat is a place in a model's local
        // frame, so the same body goes wherever the vehicle carries it without anything
        // being remade.
        public sealed class SwingCabCrew
        {
            public sealed class Seat
            {
                public Transform frame;             // what the body follows
                public Marks marks;                 // the model's own numbers for where this man is
                public SwingBystanders.Outfit? outfit;
                public System.Action<SwingEnemyMesh> dress;
                public System.Func<(Vector3 pos, Vector3 up, Quaternion rot)[]> round;
                public System.Action<Seat, Vector3, Vector3> died;   // he died: the seat, where, and which way
                public System.Action<Vector3, Vector3> bled;         // blood on him: where, and which way
                public System.Func<Vector3> moving;                  // the velocity he is carried at, where the frame's rigidbody is not asked
                public bool shadows;                // whether the body casts shadows
                public SwingBystanders.Side side;   // whose side the man is on
                public bool army;
                public bool posted;                 // a man at a gun: crossfire passes him

                public bool Made => civ != null;    // there is a man here right now

                public SwingBystanders.Civ civ;     // the body, while it is made; then null
                public Transform home;              // where the body's root belonged
                public LODGroup lod;
                public string who = "a man";        // the word the log uses for him
                public int idBase = 35000;

                public readonly List<Collider> parts = new List<Collider>(56);
                // the man's own joints, measured in the frame's space, in the rig's own order
                public readonly Vector3[] pose = new Vector3[15];
                public Vector3 shL, shR;
                public float upper, fore;                           // upper and fore arm, scaled units

                public SwingSeatBody slump;         // set when he dies: the man falls in his seat
                public float hurt;
                public float retryAt;
                public bool dead, wounded, hidden;
                internal int jolted = -1;

                // where the shot has been: the part hit, where inside it, and how hard — so when
                // this man turns into another body the hole is still there
                public readonly List<Transform> bones = new List<Transform>(32);
                public readonly List<Hole> holes = new List<Hole>(6);
                public int gotOut = -1;
            }

            public struct Hole
            {
                public int part; public SwingCharacterRegion region; public SwingCharacterSide side;
                public Vector3 at, dir; public float force;     // into the part's own bone, where the body is posed
            }

            // where a seated man's parts are, in the model's own frame
            public struct Marks
            {
                public Vector3 hips;
                public float lean;                  // degrees about the frame's x
                public Vector3 handL, handR;
                public Vector3 footL, footR;
                public Vector3 knees;               // the way the knees point
                public bool standing;
                public bool hang;                   // the hands stay where the body puts them
                public float elbowsOut;
            }

            // something a round did that runs later, kept in the frame's own space
            struct Late
            {
                public Seat s;
                public Vector3 at, d;
                public float force;
                public bool killing;   // the round that killed him
                public bool blood;     // the blood call, not the wound
                public bool local;     // "at" and "d" are still in the frame's own space
            }

            const float U = 6.76f;            // the rig's units to a metre
            const float CullScreen = 0.009f;

            public static bool HisRound;
            public static bool Crossfire;

            static int _madeFrame = -100;
            static readonly HashSet<Seat> _blasted = new HashSet<Seat>();   // one round, one body
            // a collider an aircraft's round can tell from any other collider: a map from
            // collider to whoever owns it, with the region the round reaches on him.
            static readonly Dictionary<Collider, (Seat s, SwingCharacterRegion region)> _of = new Dictionary<Collider, (Seat, SwingCharacterRegion)>(512);
            static readonly List<Seat> _seats = new List<Seat>(16);
            static readonly List<Renderer> _rs = new List<Renderer>(96);

            // the round takes its people one body at a time, for as long as the round lasts
            internal static bool InBlast => _inBlast > 0;
            internal static int BlastNumber { get; private set; }
            static int _inBlast;
            /// <summary>
            /// Only the outermost BlastBegin clears the once-per-round set and bumps BlastNumber;
            /// nested begins share the round already open.
            /// </summary>
            public static void BlastBegin() { if (_inBlast++ == 0) { _blasted.Clear(); BlastNumber++; } }
            /// <summary>
            /// Only the matching outermost BlastEnd clears the set; an extra BlastEnd with nothing
            /// open is ignored rather than driving the count below zero.
            /// </summary>
            public static void BlastEnd() { if (_inBlast > 0 && --_inBlast == 0) _blasted.Clear(); }

            /// <summary>
            /// Statics survive a play session when domain reload is off, so the collider map, seat
            /// list, blast depth and queued work are emptied before each new one.
            /// </summary>
            [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
            static void Fresh()
            {
                _of.Clear();
                _seats.Clear();
                _madeFrame = -100;
                _inBlast = 0;
                _blasted.Clear();
                _late.Clear();
            }

            // the wounds a blast leaves are not put down this frame: they are kept in the
            // frame's own space and set down later where the body will be.
            static readonly Queue<Late> _late = new Queue<Late>(16);
            static SwingCabCrewLate _lateRun;

            public static bool IsBody(Collider col) => col != null && _of.ContainsKey(col);

            // a few frames between bodies made, and a street to make them
            public static bool Ready => Time.frameCount - _madeFrame >= Age && SwingBystanders.Instance != null;
            const int Age = 3;   // frames between bodies made

            // Directions are world space: callers compute them from hit.point/origin (both
            // truly world). Only the remote-space data (body bone pose) is projected onto the
            // part, and gore evidence is published in that part's own space.
            public static bool Shot(Collider col, Vector3 at, Vector3 dir, float force)
            {
                // A collider not in the map is not a crew part, so the caller gets false and may
                // treat the hit as an ordinary one; every known collider answers true from here
                // on.
                if (col == null || !_of.TryGetValue(col, out var hit))
                    return false;
                Seat s = hit.s;
                if (s == null || s.civ == null)
                    return true;   // no body made: nothing to mark

                // crossfire passes a posted gunner
                if (Crossfire && s.posted && !s.dead)
                    return true;
                // a blast is one round, and the whole cab crew answers it once, not once per
                // collider it pokes this tick
                if (_inBlast > 0 && !_blasted.Add(s)) return true;

                // A zero or near-zero direction cannot be normalised, so the wound is driven
                // straight down instead.
                var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
                s.wounded = true;
                bool killing = false;
                // Taken before the damage is added, so a round that kills him still counts as one
                // that struck a living man below.
                bool alive = !s.dead;
                if (alive)
                {
                    // Hurt piles up across rounds; at 1 or more he dies. For example, two rounds
                    // of force 0.6 on a region weighted 1 reach 1.2 and the second one kills.
                    s.hurt += force * SwingHeliCrew.Weight(hit.region);
                    if (s.hurt >= 1f) { Dies(s, at, d); killing = true; }
                }

                // Recorded on every hit, dead or alive, so a later HandOver can put the same holes
                // on the body he becomes.
                Keep(s, col, hit.region, at, d, force);   // the body changes hands later; the round goes in as it lands

                // inside a blast the wound and the blood run later; otherwise now
                if (_inBlast > 0) Later(s, at, d, force, killing);
                else { Wound(s, at, d, force, killing); s.bled?.Invoke(at, d); }

                // his own round on a man who was still alive
                if (HisRound && alive)
                    SwingBystanders.ByHim(s.side, s.army, killing, killing ? 1f : 0.3f, killing ? "innocent killed" : "innocent hurt", at);

                return true;
            }

            /// <summary>
            /// The point and direction are stored in the frame's space because the vehicle moves
            /// before the queue runs; with no frame they stay in world space.
            /// </summary>
            static void Later(Seat s, Vector3 at, Vector3 d, float force, bool killing)
            {
                var fr = s.frame;
                var local = fr != null;
                var k = local ? fr.InverseTransformPoint(at) : at;
                var kd = local ? fr.InverseTransformDirection(d) : d;
                _late.Enqueue(new Late { s = s, at = k, d = kd, force = force, killing = killing, local = local });
                // Two entries per hit, wound first then blood, so LateStep puts down the wound
                // before the blood is called.
                _late.Enqueue(new Late { s = s, at = k, d = kd, force = force, killing = killing, local = local, blood = true });
                // One hidden runner object is made on first use and kept across scene loads; it is
                // only re-enabled after that.
                if (_lateRun == null)
                {
                    var go = new GameObject("~SwingCabCrewLate");
                    Object.DontDestroyOnLoad(go);
                    _lateRun = go.AddComponent<SwingCabCrewLate>();
                }
                _lateRun.enabled = true;
            }

            /// <summary>
            /// Runs one queued entry per call and reports whether more remain, so the runner can
            /// spread a blast over several steps.
            /// </summary>
            internal static bool LateStep()
            {
                if (_late.Count == 0) return false;
                var w = _late.Dequeue();
                var s = w.s;
                // An entry whose body was put away or lost meanwhile is dropped unused.
                if (s != null && s.civ != null)
                {
                    var fr = s.frame;
                    // Only entries stored in frame space are carried back into world space, and
                    // only while the frame still exists.
                    var world = w.local && fr != null;
                    var at = world ? fr.TransformPoint(w.at) : w.at;
                    var d = world ? fr.TransformDirection(w.d) : w.d;
                    if (w.blood) s.bled?.Invoke(at, d);
                    else Wound(s, at, d, w.force, w.killing);
                }
                return _late.Count > 0;
            }

            static void Wound(Seat s, Vector3 at, Vector3 d, float force, bool killing)
            {
                // Without a made, posed body there is nothing for the round to mark.
                if (s.civ == null || s.civ.mesh == null || s.civ.mesh.root == null) return;
                var rigV = Moving(s, at);
                // a man already slumped takes the round on his falling body; the velocity he
                // is carried at goes with it.
                if (s.slump != null && !s.slump.Over) s.slump.Shot(at, d, force, killing, rigV);
                else SwingFleshDummy.Shot(s.civ.mesh, at, d, force, s.civ.shirt != null ? s.civ.shirt.color : new Color(0.30f, 0.30f, 0.32f),
                    null, null, rigV);
                // A round can hide a drawn part; its collider is switched off too, so later rounds
                // and ShootNearest cannot find a part that is no longer drawn.
                for (int i = 0; i < s.parts.Count; i++)
                {
                    var c = s.parts[i];
                    if (c == null || !c.enabled) continue;
                    var rn = c.transform.parent != null ? c.transform.parent.GetComponent<Renderer>() : null;
                    if (rn != null && !rn.enabled) c.enabled = false;
                }
            }

            // where a round went in, kept where a body can find it again when the man is no
            // longer where this one is: its part, the skin over that part, and where in it.
            // bounded, because a man caught in a minigun burst takes a whole line and a body
            // does not want every last decal in it.
            static void Keep(Seat s, Collider col, SwingCharacterRegion region, Vector3 at, Vector3 d, float force)
            {
                // At most 12 holes are kept; a hit on a collider whose parent bone is not in this
                // body's bone list is not kept.
                if (s.holes.Count >= 12 || col == null) return;
                var bone = col.transform.parent;
                int idx = bone != null ? s.bones.IndexOf(bone) : -1;
                if (idx < 0) return;
                var p = bone.GetComponent<SwingCharacterPart>();
                s.holes.Add(new Hole {
                    part = idx, region = region, side = p != null ? p.side : default,
                    at = bone.InverseTransformPoint(at), dir = bone.InverseTransformDirection(d),
                    force = force,
                });
            }

            // the man gets out: the dressed body takes the floor wherever this one is, wears
            // what is left of him, and carries the hole that killed him. the round is kept as
            // a fraction of where it went, on the part it went through — the crew's own rig
            // and the ground's have the same bone names, so it lands on the right place.
            public static void HandOver(Seat s, SwingEnemyMesh to, Color cloth)
            {
                if (s == null) return;
                int kept = 0;
                // Holes are only carried onto a target that has a rig and is active in the
                // hierarchy; otherwise he is still logged and put away.
                if (s.holes.Count > 0 && to != null && to.root != null && to.Rig != null && to.root.gameObject.activeInHierarchy)
                {
                    var parts = to.Rig.GetComponentsInChildren<SwingCharacterPart>(true);
                    for (int i = 0; i < s.holes.Count; i++)
                    {
                        var h = s.holes[i];
                        // The hole's part index is tried first, but only used if that part still
                        // has the same region and side; otherwise the first part matching both is
                        // searched for.
                        var p = h.part < parts.Length ? parts[h.part] : null;
                        var t = p != null && p.region == h.region && p.side == h.side ? p.transform : null;
                        for (int j = 0; t == null && j < parts.Length; j++)
                            if (parts[j] != null && parts[j].region == h.region && parts[j].side == h.side) t = parts[j].transform;
                        if (t == null) continue;
                        SwingFleshDummy.Shot(to, t.TransformPoint(h.at), t.TransformDirection(h.dir), h.force, cloth, null, null, null);
                        kept++;
                    }
                }
                Debug.Log($"[SWING] cab crew · {s.who} gets out: the man on foot is him from here" +
                          (kept > 0 ? $", {kept} wound{(kept == 1 ? "" : "s")} on him" : s.wounded ? ", hurt" : ""));
                // The seat's own body is discarded after the hand-over, whether or not any wound
                // was carried across.
                PutAway(s);
            }

            // with no body made: does the segment pass within r of where he sits — his hips,
            // two points up his leaning trunk, and halfway to his feet.
            public static bool Along(Seat s, Vector3 a, Vector3 b, float r)
            {
                // Only for a living man with no body made: once there is a body, its colliders
                // take the round instead.
                if (s == null || s.frame == null || s.civ != null || s.dead) return false;
                var fr = s.frame;
                var m = s.marks;
                var fl = (m.footL + m.footR) * 0.5f;
                // A standing man's hips are put 0.9 above the middle of his feet rather than at
                // the marked height.
                var hips = m.standing ? new Vector3(m.hips.x, fl.y + 0.9f, m.hips.z) : m.hips;
                // Seated, the fourth point is toward his feet at hip height; standing, it is
                // halfway between hips and feet.
                var hod = m.standing ? (hips + fl) * 0.5f : new Vector3(fl.x, hips.y + 0.04f, fl.z - 0.05f);
                var tilt = fr.TransformDirection(Quaternion.Euler(m.lean, 0, 0) * Vector3.up);
                var wp = fr.TransformPoint(hips);
                // Four spheres, each radius widened by r: the hips at 0.18, up the leaning trunk
                // 0.34 and 0.68 at 0.20 and 0.14, and toward the feet at 0.12.
                return Near(a, b, wp, 0.18f + r)
                    || Near(a, b, wp + tilt * 0.34f, 0.20f + r)
                    || Near(a, b, wp + tilt * 0.68f, 0.14f + r)
                    || Near(a, b, (wp + fr.TransformPoint(hod)) * 0.5f, 0.12f + r);
            }
            static bool Near(Vector3 a, Vector3 b, Vector3 p, float within) => (ClosestOn(a, b, p) - p).sqrMagnitude < within * within;
            static Vector3 ClosestOn(Vector3 a, Vector3 b, Vector3 p)
            {
                var q = b - a;
                // A segment of zero length is treated as its start point.
                float f = q.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - a, q) / q.sqrMagnitude) : 0f;
                return a + q * f;
            }

            // the part of his body nearest the segment takes the round, at the segment's
            // point nearest to it.
            public static bool ShootNearest(Seat s, Vector3 a, Vector3 b, Vector3 dir, float force)
            {
                if (s == null || s.civ == null) return false;
                Collider best = null;
                float bd = float.MaxValue;
                Vector3 bp = b;
                for (int i = 0; i < s.parts.Count; i++)
                {
                    var c = s.parts[i];
                    if (c == null || !c.enabled) continue;
                    // Spheres and capsules are measured from their centres, which can sit off the
                    // transform; any other collider uses its transform position.
                    var at = c is SphereCollider sp ? sp.transform.TransformPoint(sp.center)
                        : c is CapsuleCollider cp ? cp.transform.TransformPoint(cp.center) : c.transform.position;
                    var p = ClosestOn(a, b, at);
                    float dd = (p - at).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = c; bp = p; }
                }
                // The chosen part goes through Shot, so blast dedupe, crossfire and damage all
                // still apply.
                return best != null && Shot(best, bp, dir, force);
            }

            public static void Show(Seat s, bool on)
            {
                // A call that does not change the hidden state does nothing, so a repeated Show
                // cannot slump him twice.
                if (s == null || s.hidden == !on) return;
                s.hidden = !on;
                if (s.civ == null || !s.civ.root) return;
                s.civ.root.gameObject.SetActive(on);
                // A man who died while hidden could not be slumped then; he is slumped now, from
                // his frame, falling straight down.
                if (on && s.dead && s.slump == null)
                    Slump(s, s.frame != null ? s.frame.position : s.civ.root.position, Vector3.down);
            }

            static Vector3 Moving(Seat s, Vector3 at)
            {
                // A given velocity function wins; otherwise the point velocity of the nearest
                // parent rigidbody is used, and zero when there is none.
                if (s.moving != null) return s.moving();
                var rb = s.frame != null ? s.frame.GetComponentInParent<Rigidbody>() : null;
                return rb != null ? rb.GetPointVelocity(at) : Vector3.zero;
            }

            // the man is dead where he sits
            public static void Kill(Seat s, Vector3 at, Vector3 dir)
            {
                // Killing the dead again does nothing, so died fires only once.
                if (s == null || s.dead) return;
                var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
                Dies(s, at, d);
            }

            // ======= a blow at the seats =======

            // the joints a blow is measured at, and the reach of each
            static readonly int[] Marks3 = { 2, 1, 0 };
            static readonly float[] Marks3R = { 0.13f, 0.20f, 0.18f };

            public static int Struck(in SwingBystanders.SeatBlow b)
            {
                // Blasts are not handled here, and a blow with no single target must reach the
                // seats at all before any is judged.
                if (b.harm == SwingBystanders.Harm.Blast || (b.only == null && !b.Reaches(true))) return 0;
                int struck = 0;
                // the round can cut one down while it is judging the next: read the count now.
                for (int i = _seats.Count - 1; i >= 0; i--)
                {
                    // A death can remove seats from the list mid-loop, so an index now past the
                    // end is skipped.
                    if (i >= _seats.Count) continue;
                    var s = _seats[i];
                    if (s == null || s.dead || s.civ == null || s.frame == null || !s.civ.root || !s.civ.root.gameObject.activeInHierarchy) continue;
                    // Compared as objects, so this is a plain reference check against the one body
                    // the blow is meant for.
                    if (b.only != null && (object)s.civ != (object)b.only) continue;
                    if (b.not != null && s.frame.IsChildOf(b.not)) continue;
                    float dist = -1f; var struckAt = s.frame.position;
                    for (int m = 0; m < Marks3.Length; m++)
                    {
                        var w = s.frame.TransformPoint(s.pose[Marks3[m]]);
                        // A blow aimed at one body takes him at distance 0 without measuring;
                        // otherwise the nearest joint the blow reaches wins.
                        float near = b.only == null ? b.Near(w, Marks3R[m], true) : 0f;
                        if (near < 0) continue;
                        if (dist < 0 || near < dist) { dist = near; struckAt = w; }
                    }
                    if (dist < 0 || !SwingBystanders.SeatReady(s, in b)) continue;
                    struck++;
                    var way = b.Way(struckAt);
                    s.wounded = true;
                    bool lethal = b.LethalAt(dist);
                    // Only a man with a non-zero side collects hurt toward death; with side 0 he
                    // dies only from a lethal distance.
                    if (!lethal && s.side != 0) { s.hurt += b.ManAt(dist); lethal = s.hurt >= 1f; }
                    if (lethal) Dies(s, struckAt, way);
                    Debug.Log($"[SWING] cab crew · {s.who}: {b.harm} on him where he sits — {(lethal ? "dead" : "hurt")}");
                    SwingBystanders.SeatHurt(s, in b, s.side, s.army, lethal, struckAt, true);
                }
                return struck;
            }

            // ======= what a jolt does to a seat, and to who sits in it =======

            // a crash where he sits. reports 1 dead, 0 hurt, or -1: nothing done.
            public static int Jolt(Seat s, float dv, Vector3 way, bool his)
            {
                // Below 7 m/s a crash does nothing, and only one jolt counts per seat per frame
                // however many contacts report it.
                if (s == null || s.dead || dv < 7f || s.jolted == Time.frameCount) return -1;
                s.jolted = Time.frameCount;
                var d = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.down;
                // With a body, the point is the posed joint 2; without one, 0.75 up from the
                // frame; with no frame, world origin.
                var at = s.frame == null ? Vector3.zero : s.civ != null ? s.frame.TransformPoint(s.pose[2]) : s.frame.position + s.frame.up * 0.75f;
                s.wounded = true;
                // the car's own rule, 4 m/s softer: a man should not be the machine's fragile bit
                bool lethal = SwingCarGore.Lethal(dv - 4f);
                // For a man with a side, hurt grows with speed above 7, capped at 0.6 per crash
                // from 22 m/s up: a 14.5 m/s crash adds 0.3.
                if (!lethal && s.side != 0) { s.hurt += 0.6f * Mathf.Clamp01((dv - 7f) / 15f); lethal = s.hurt >= 1f; }
                if (lethal) Dies(s, at, d);
                else if (s.civ != null && SwingBreakable.GoreOn) s.bled?.Invoke(at + d * 0.12f, d);
                Debug.Log($"[SWING] cab crew · {s.who}: a crash of {dv:0.0} m/s where he sits — {(lethal ? "dead" : "hurt")}{(s.civ == null ? " (no body made)" : "")}");
                if (his) SwingBystanders.ByHim(s.side, s.army, lethal, lethal ? 1f : 0.3f, lethal ? "innocent killed" : "innocent hurt", at);
                return lethal ? 1 : 0;
            }

            // all of one machine's own
            public static void JoltAboard(Transform root, float dv, Vector3 way, bool his, ref int dead, ref int hurt)
            {
                if (root == null) return;
                for (int i = _seats.Count - 1; i >= 0; i--)
                {
                    if (i >= _seats.Count) continue;
                    var s = _seats[i];
                    // Only men with made bodies in this machine's hierarchy are jolted; bodiless
                    // men are left out of the counts.
                    if (s == null || s.dead || s.civ == null || s.frame == null || !s.frame.IsChildOf(root)) continue;
                    int r = Jolt(s, dv, way, his);
                    // A return of -1 (nothing done) is counted in neither total.
                    if (r > 0) dead++; else if (r == 0) hurt++;
                }
            }

            // the living seated men near a point
            public static void Civs(Vector3 me, float r, List<SwingBystanders.Civ> into)
            {
                for (int i = 0; i < _seats.Count; i++)
                {
                    var s = _seats[i];
                    if (s == null || s.dead || !SwingBystanders.SeatedNear(s.civ, me, r)) continue;
                    into.Add(s.civ);
                }
            }

            // ======= the one body =======

            static void Dies(Seat s, Vector3 at, Vector3 d)
            {
                s.dead = true;
                s.wounded = true;
                SwingBystanders.Civ civ = s.civ;
                // The dead flag is set on the seat even with no body, so a body made later knows
                // nothing of it unless the seat is cleared.
                if (civ != null) civ.isDead = true;
                Slump(s, at, d);
                Debug.Log($"[SWING] cab crew · {s.who} is dead" + (s.slump != null ? $" where he {(s.marks.standing ? "stood" : "sat")}" : civ == null ? " (no body made)" : ""));
                s.died?.Invoke(s, at, d);
            }

            // the man down where he sits: the dressed civilian's own rig, seated in his seat's
            // place and pose, jointed to every bone its body already has — the shot's impulse,
            // then the way a limp body runs out.
            static void Slump(Seat s, Vector3 at, Vector3 d)
            {
                var civ = s.civ;
                if (s.slump != null || civ == null || !civ.root || civ.mesh == null || civ.mesh.Rig == null || s.frame == null) return;
                // A hidden body is not slumped now; Show does it when the body is shown again.
                if (!civ.root.gameObject.activeInHierarchy) return;   // hidden: the next Show places the body and opens it there
                var live = civ.mesh.Rig.ReadRagdollJointsSource();
                // The rig's joints are scaled by U into metres before the falling body is started
                // from them.
                for (int i = 0; i < live.Length; i++) live[i] = live[i] / U;
                // With no round function, the falling body starts with an empty list.
                s.slump = SwingSeatBody.Begin(s.frame, civ, live, s.round != null ? s.round() : System.Array.Empty<(Vector3, Vector3, Quaternion)>(), d, at, s.marks.standing);
                if (s.slump != null) s.slump.solid = true;
            }

            // ======= making and putting the body =======

            // make the seat's body once a few frames have passed since the last one
            public static bool Make(Seat s, int layer) => Ready && MakeNow(s, layer);

            public static bool MakeNow(Seat s, int layer)
            {
                // A failed make holds the seat off for 10 seconds through retryAt.
                if (s == null || s.frame == null || s.civ != null || Time.time < s.retryAt || SwingBystanders.Instance == null) return false;
                // Set even when the make fails, so every attempt spaces the next by Age frames.
                _madeFrame = Time.frameCount;
                // The serial wraps at 1024, so ids run from idBase to idBase + 1023 and repeat
                // after that.
                var civ = SwingBystanders.SeatBody(s.idBase + (_serial++ & 1023), s.frame.position, s.outfit, s.dress);
                if (civ == null || civ.mesh == null || civ.mesh.Rig == null || !civ.root)
                {
                    if (civ != null) SwingBystanders.DiscardSeated(civ);
                    s.retryAt = Time.time + 10f;
                    Debug.LogWarning($"[SWING] cab crew · {s.who}: the street could not make a body — nobody there for now");
                    return false;
                }
                s.civ = civ;
                s.home = civ.root.parent;
                civ.isDead = false;
                civ.side = s.side;
                if (!_seats.Contains(s)) _seats.Add(s);
                // World position is kept when the body joins the frame; its old parent is
                // remembered in home for when it leaves.
                civ.root.SetParent(s.frame, true);
                Sit(s);
                Fit(s, layer);
                if (!s.shadows) civ.mesh.CastShadows(false);
                Lod(s);
                if (s.hidden) civ.root.gameObject.SetActive(false);
                Debug.Log($"[SWING] cab crew · {s.who} is the street's body: {s.parts.Count} parts a round can find");
                return true;
            }

            static int _serial;

            // set the seated man's joints from the marks, in the frame's space: the trunk over
            // the hips, the legs down to the feet, the hands where the model put them, then
            // the arms from the shoulders.
            static void Sit(Seat s)
            {
                var proc = s.civ.mesh.Rig;
                var rd = SwingBystanders.EnsureRagdoll(s.civ, false);
                var j = proc.ReadRagdollJointsSource();
                // Bone lengths are averaged over left and right: arms from joints 3–8, legs from
                // 9–14.
                float hip = (j[1] - j[0]).magnitude;                  // hips -> spine is one of the rig's verticals; this is the body's own
                s.upper = ((j[4] - j[3]).magnitude + (j[7] - j[6]).magnitude) * 0.5f;
                s.fore  = ((j[5] - j[4]).magnitude + (j[8] - j[7]).magnitude) * 0.5f;
                float thigh = ((j[10] - j[9]).magnitude + (j[13] - j[12]).magnitude) * 0.5f;
                float shin = ((j[11] - j[10]).magnitude + (j[14] - j[13]).magnitude) * 0.5f;
                var fr = s.frame;
                var m = s.marks;
                var lean = Quaternion.Euler(m.lean, 0f, 0f);
                var up = fr.TransformDirection(lean * Vector3.up).normalized;       // the body's axis off a level floor is the aircraft's, not world up
                var fwd = fr.TransformDirection(lean * Vector3.forward).normalized; // the model's own "ahead"
                var side = Vector3.Cross(up, fwd).normalized;
                var hips = m.hips;
                if (m.standing)
                    hips.y = (m.footL.y + m.footR.y) * 0.5f + (thigh + shin) / U * 0.95f;
                // Rig space is world metres times U, so the hips are scaled up before the rig is
                // posed.
                var hw = fr.TransformPoint(hips) * U;
                float hiph = 2.028f;   // the width the hips are allowed
                var l = hw;
                var rr = hw + up * hip;
                // few iterations plus a translate: the hips must sit where the pose actually
                // settles, not where the solve stopped partway
                for (int it = 0; it < 2; it++)
                {
                    SwingHeliCrew.Trunk(rd, l, rr, side, up, hiph, s.upper + s.fore, thigh + shin);
                    proc.PoseFromRagdoll(rd);
                    var p = proc.ReadRagdollJointsSource();
                    // The pose is moved so the middle of the two hip joints lands on the wanted
                    // hip point.
                    var shift = hw - (p[9] + p[12]) * 0.5f;
                    l += shift; rr += shift;
                }
                // One more solve after the last shift, so the pose read next matches the moved
                // hips.
                SwingHeliCrew.Trunk(rd, l, rr, side, up, hiph, s.upper + s.fore, thigh + shin);
                proc.PoseFromRagdoll(rd);
                var pp = proc.ReadRagdollJointsSource();
                // With no knee direction marked, the knees point along the frame's forward.
                var knees = fr.TransformDirection(m.knees.sqrMagnitude > 1e-6f ? m.knees : Vector3.forward);
                var footL = fr.TransformPoint(m.footL) * U;
                var footR = fr.TransformPoint(m.footR) * U;
                // each leg reaches from its hip to its foot, the knee bent the way the model says
                rd.N[10].pos = SwingHeliCrew.Reach(pp[9], footL, thigh, shin, knees);
                rd.N[11].pos = footL;
                rd.N[13].pos = SwingHeliCrew.Reach(pp[12], footR, thigh, shin, knees);
                rd.N[14].pos = footR;
                // The pose is stored in frame space, in metres, so it can be laid down again as
                // the vehicle moves.
                for (int i = 0; i < 15; i++) s.pose[i] = fr.InverseTransformPoint(rd.N[i].pos / U);
                s.pose[2] = fr.InverseTransformPoint(pp[2] / U);
                s.shL = fr.InverseTransformPoint(pp[3] / U);
                s.shR = fr.InverseTransformPoint(pp[6] / U);
                // With hang set, the hands stay where the solve left them instead of the marks.
                if (!m.hang) { s.pose[5] = m.handL; s.pose[8] = m.handR; }   // his hands, where the model said
                Place(s);
            }

            // the arms from the shoulders down, to where the hands rest: the held
            // grip, the wheel, the gun — or wherever the pose carries them
            // when the model did not say.
            static void Place(Seat s)
            {
                if (s.civ == null || s.civ.mesh == null || s.civ.mesh.Rig == null || s.frame == null) return;
                var rd = SwingBystanders.EnsureRagdoll(s.civ, false);
                var fr = s.frame;
                for (int i = 0; i < 15; i++) rd.N[i].pos = fr.TransformPoint(s.pose[i]) * U;
                var hL = rd.N[5].pos; var hR = rd.N[8].pos;
                // the shoulders are the body's own, carried into the aircraft's frame
                var sL = fr.TransformPoint(s.shL) * U;
                var sR = fr.TransformPoint(s.shR) * U;
                var up = fr.up; var across = (sR - sL).normalized;
                // his own elbows where the model spoke; a model that did not speak of them
                // gets 0.6.
                float co = s.marks.elbowsOut > 0 ? s.marks.elbowsOut : 0.6f;
                // The elbow hint points down, outward along the shoulder line and a little back,
                // mirrored between the arms.
                rd.N[4].pos = SwingHeliCrew.Reach(sL, hL, s.upper, s.fore, -up * 0.7f - across * co - fr.forward * 0.2f);
                rd.N[7].pos = SwingHeliCrew.Reach(sR, hR, s.upper, s.fore, -up * 0.7f + across * co - fr.forward * 0.2f);
                s.civ.mesh.Rig.PoseFromRagdoll(rd);
            }

            // sit him again in the frame as it is now
            public static void Reseat(Seat s)
            {
                // A dead, falling or bodiless man is left as he is.
                if (s == null || s.civ == null || s.dead || s.slump != null || s.civ.mesh == null || s.civ.mesh.Rig == null) return;
                Sit(s);
            }

            // one body's collider per drawn part, all of them answering to their region —
            // a round's nearest wins between parallel limbs.
            static void Fit(Seat s, int layer)
            {
                // Every part's bone is listed, even those given no collider, so hole indices stay
                // aligned with the part order HandOver reads.
                s.bones.Clear();
                var cols = s.civ.mesh.Rig.GetComponentsInChildren<SwingCharacterPart>(true);
                for (int i = 0; i < cols.Length; i++)
                {
                    var c = cols[i]; var t = c.transform;
                    s.bones.Add(t);
                    var mf = c.GetComponent<MeshFilter>(); var rn = c.GetComponent<Renderer>();
                    if (mf == null || mf.sharedMesh == null || rn == null || !rn.enabled) continue;
                    var b = mf.sharedMesh.bounds; var sc = t.lossyScale;
                    sc = new Vector3(Mathf.Abs(sc.x), Mathf.Abs(sc.y), Mathf.Abs(sc.z));
                    var size = Vector3.Scale(b.size, sc);
                    float mx = Mathf.Max(size.x, Mathf.Max(size.y, size.z)), mn = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    // Parts larger than 0.7 or smaller than 0.03 in world size get no collider.
                    if (mx > 0.7f || mx < 0.03f) continue;
                    var o = new GameObject("Cab crew body") { layer = layer };
                    o.transform.SetParent(t, false);
                    Collider col;
                    // A part whose largest side is under 1.4 times its smallest becomes a sphere;
                    // longer ones become capsules along their longest side.
                    if (mx < mn * 1.4f)
                    {
                        var sp = o.AddComponent<SphereCollider>(); sp.center = b.center;
                        // Radius is the mean half-size in world units divided by the largest
                        // scale, because the sphere scales with its bone.
                        sp.radius = (size.x + size.y + size.z) / 6f / Mathf.Max(1e-5f, Mathf.Max(sc.x, Mathf.Max(sc.y, sc.z)));
                        col = sp;
                    }
                    else
                    {
                        int a = (size.x >= size.y && size.x >= size.z) ? 0 : (size.y >= size.z ? 1 : 2);
                        int o1 = (a + 1) % 3, o2 = (a + 2) % 3;
                        var cp = o.AddComponent<CapsuleCollider>(); cp.center = b.center; cp.direction = a;
                        // Height is the unscaled length along the long axis; the radius is the
                        // mean half of the other two sides, divided by their larger scale.
                        cp.height = b.size[a]; cp.radius = (size[o1] + size[o2]) * 0.25f / Mathf.Max(1e-5f, Mathf.Max(sc[o1], sc[o2]));
                        col = cp;
                    }
                    s.parts.Add(col);
                    _of[col] = (s, c.region);
                }
            }

            static void Lod(Seat s)
            {
                if (s.civ == null || !s.civ.root) return;
                s.civ.root.GetComponentsInChildren(true, _rs);
                // Particle renderers are not part of the level of detail group.
                _rs.RemoveAll(r => r == null || r is ParticleSystemRenderer);
                if (_rs.Count == 0) return;
                s.lod = s.civ.root.gameObject.AddComponent<LODGroup>();
                // One level only: below CullScreen of the screen the body is culled.
                s.lod.SetLODs(new[] { new LOD(CullScreen, _rs.ToArray()) });
                s.lod.RecalculateBounds();
                _rs.Clear();
            }

            // out of the aircraft: the body goes back to the street — hauled out of the
            // door if it is still falling, laid down if he is dead, and running if he lives.
            public static void ThrowOut(Seat s, Vector3 shiftMetres, Vector3 inheritedSource, Vector3 outward)
            {
                if (s == null || s.civ == null) return;
                var civ = s.civ;
                var m = new Vector3(outward.x, 0f, outward.z);
                // Only the level part of outward is used; if that is near zero he is sent along
                // world left.
                m = m.sqrMagnitude > 1e-4f ? m.normalized : Vector3.left;
                Unlod(s);
                Drop(s);                      // off the crew's list: the body belongs to the street now
                s.civ = null;
                // A body already destroyed still leaves the seat cleared of it.
                if (!civ.root) { s.slump = null; return; }
                if (civ.mesh != null) civ.mesh.CastShadows(true);
                if (s.home != null) civ.root.SetParent(s.home, true);
                civ.side = s.side;
                // A body still falling is thrown out as it is, keeping its motion.
                if (s.slump != null && !s.slump.Over)
                {
                    s.slump.Eject(shiftMetres, inheritedSource, m, 20f, 7f);
                    s.slump = null;
                    Debug.Log($"[SWING] cab crew · {s.who}'s body is hauled out of his door, the street's from here");
                    return;
                }
                s.slump = null;
                if (civ.mesh != null && civ.mesh.Rig != null)
                {
                    // this one's rig is the dressed body's own: his pose is wherever the aircraft left him
                    var j = civ.mesh.Rig.ReadRagdollJointsSource();
                    var rd2 = SwingBystanders.EnsureRagdoll(civ, false);
                    // Previous and last-good positions equal the current, so the street's solver
                    // starts him at rest instead of with a jump.
                    for (int i = 0; i < 15; i++) { rd2.N[i].pos = j[i]; rd2.N[i].prev = j[i]; rd2.N[i].lastGood = j[i]; }
                }
                if (s.dead)
                {
                    SwingBystanders.Unseat(civ, shiftMetres, inheritedSource, m, 20f, 7f);
                    Debug.Log($"[SWING] cab crew · {s.who}'s body is hauled out of his door, the street's from here");
                    return;
                }
                // The living are thrown harder than the dead, 30 and 9 against 20 and 7.
                SwingBystanders.Unseat(civ, shiftMetres, inheritedSource, m, 30f, 9f);   // the street will run it later
                civ.isDead = false;
                civ.downT = 1.4f;
                Debug.Log($"[SWING] cab crew · {s.who} is put out of his door" + (s.wounded ? ", wounded," : "") + " and runs");
            }

            public static void PutAway(Seat s)
            {
                if (s == null || s.civ == null) return;
                Unlod(s);
                Drop(s);
                SwingBystanders.DiscardSeated(s.civ);
                s.civ = null;
            }

            // a fresh life for the same seat: a new body, never these numbers
            public static void Clear(Seat s)
            {
                if (s == null) return;
                // A falling body is discarded by the slump itself, so only the seat's bookkeeping
                // is cleared here; otherwise the body is put away.
                if (s.slump != null)
                {
                    if (!s.slump.Over) s.slump.Discard();
                    s.slump = null; Unlod(s); Drop(s);
                    s.civ = null;
                }
                else PutAway(s);
                // Damage and retry time are reset so the next body starts whole and can be made at
                // once.
                s.dead = s.wounded = false;
                s.hurt = 0; s.retryAt = 0;
            }

            public static void Tick(Seat s)
            {
                if (s == null) return;
                // Once the fall is over the body belongs elsewhere, so the seat forgets it and may
                // make another.
                if (s.slump != null && s.slump.Over)
                {
                    s.slump = null; Lost(s);
                    return;
                }
                // A body destroyed from outside is forgotten rather than kept as a dead reference.
                if (s.civ != null && !s.civ.root) Lost(s);
            }

            static void Lost(Seat s)
            {
                Drop(s);
                s.civ = null;
                s.slump = null;
                s.lod = null;
            }

            static void Unlod(Seat s) { if (s.lod != null) Object.Destroy(s.lod); s.lod = null; }

            static void Drop(Seat s)
            {
                _seats.Remove(s);
                s.bones.Clear();
                s.holes.Clear();
                for (int i = 0; i < s.parts.Count; i++)
                {
                    var c = s.parts[i];
                    // Checked as an object so a destroyed collider is still removed from the map;
                    // only a live one is switched off and destroyed.
                    if ((object)c == null) continue;
                    _of.Remove(c);
                    if (c != null) { c.enabled = false; Object.Destroy(c.gameObject); }
                }
                s.parts.Clear();
            }
        }
}
