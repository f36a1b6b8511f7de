/*
 * Simulates the parachute canopy as a Verlet cloth, handles the chute once it is let go or has
 * landed, and fills the descent HUD. Each frame Cloth5 builds a Cloth through MakeCloth, which
 * needs the shared static rest grid from ClothStatics, and sets a target openness per span row.
 * StepCloth then integrates the cloth, relaxes its distance, pressure and tether constraints and
 * runs Collide. DrawCloth records or replays the result and lets Shape write the mesh vertices.
 * Release and Settle move the chute transform into _loose and clear _chute, _canopy and _lines;
 * StepLoose animates those pieces by kind and destroys each when its life ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The parachute, its cloth and its fall to the ground.
    /// </summary>
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// <summary>
        /// When Release6 or Keep3 returns true, it has taken the chute and this call ends there.
        /// Otherwise the lines are hidden and the chute becomes a kind-1 Loose piece, which
        /// StepLoose drifts down and destroys after 9 seconds.
        /// </summary>
        void Release()
        {
            // With no chute there is nothing to hand off, so a repeated call does nothing.
            if (_chute == null) return;
            if (_style >= 6 && Release6())
            {
                return;
            }
            // Panel destructuring — see Keep3.
            if (Keep3())
            {
                return;
            }
            foreach (LineRenderer l in _lines)
            {
                if (l != null)
                {
                    l.enabled = false;
                }
            }
            // Let go: it drifts off with the speed it had and a little lift.
            _loose.Add(new Loose
            {
                t = _chute, v = _vel + Vector3.up * 2f, life = 9f, kind = 1,
                rot0 = _canopy.rotation, scale0 = _canopy.localScale,
            });
            // Clearing these stops a second call from handing off the same transform; the Loose
            // entry now carries it until StepLoose destroys it.
            _chute = null;
            _canopy = null;
            _lines.Clear();
        }

        /// <summary>
        /// End of a descent. The chute is laid down ahead of the body and left there.
        /// </summary>
        void Settle(Vector3 at, bool water)
        {
            if (_chute == null)
            {
                return;
            }
            // As in Release, a true result from the style-6 handler or KeepCloth5 means the chute
            // was dealt with there.
            if (_style >= 6 && Settle6(at, water))
            {
                return;
            }
            // Panel destructuring keeps the body it landed in.
            if (KeepCloth5())
            {
                return;
            }
            foreach (LineRenderer l in _lines)
            {
                if (l != null)
                {
                    l.enabled = false;
                }
            }
            // b is the heading on the ground plane from _yaw, and the chute comes to rest 5.5 m
            // ahead of the landing point.
            Vector3 b = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            Vector3 esc = at + b * 5.5f;
            // On water the rest height is at.y plus FpChin; on land the ground is probed from 3 m
            // above that spot and raised by FpTilt.
            esc.y = water ? at.y + FpChin : Ground(esc + Vector3.up * 3f) + FpTilt;
            // Here v is not a velocity but the offset from the rest spot back to the canopy's
            // current position, so the kind-2 slide starts exactly where the canopy is. A chute on
            // water lasts 14 s, on land 40 s.
            _loose.Add(new Loose
            {
                t = _chute, v = esc - _canopy.position, to = esc,
                life = water ? 14f : 40f, kind = 2, water = water,
                rot0 = _canopy.rotation, rotTo = Quaternion.Euler(0f, _yaw, 0f),
                scale0 = _canopy.localScale,
            });
            _chute = null;
            _canopy = null;
            _lines.Clear();
        }

        /// <summary>
        /// StepLoose3 and StepLoose6 run first. Walking the list backwards lets RemoveAt drop an
        /// entry without skipping the one after it.
        /// </summary>
        void StepLoose(float dt)
        {
            StepLoose3(dt);
            StepLoose6(dt);
            for (int i = _loose.Count - 1; i >= 0; i--)
            {
                Loose L = _loose[i];
                // An entry whose transform was destroyed elsewhere is dropped without further
                // work.
                if (L.t == null)
                {
                    _loose.RemoveAt(i);
                    continue;
                }
                L.age += dt;
                // Kind 0 flies ballistically: gravity plus drag proportional to speed squared. At
                // 30 m/s the drag is 0.012 × 30 × 30 = 10.8 m/s², a little more than gravity.
                if (L.kind == 0)
                {
                    L.v += (Vector3.down * 9.81f - L.v * (0.012f * L.v.magnitude)) * dt;
                    L.t.position += L.v * dt;
                    L.t.rotation *= Quaternion.Euler(L.spin * dt);
                    if (Sea() && L.t.position.y < SeaLevel - 0.5f)
                    {
                        // Setting age to life makes the check at the bottom destroy the piece in
                        // this same step.
                        L.age = L.life;
                    }
                }
                else
                {
                    // The canopy mesh is the child, so that is what moves.
                    Transform mesh = L.t.childCount > 0 ? L.t.GetChild(0) : L.t;
                    if (L.kind == 1)
                    {
                        Vector3 fall = Wind() + Vector3.down * 3.5f;
                        // The velocity eases toward the wind plus a 3.5 m/s sink. The factor 1 -
                        // exp(-0.8 dt) keeps the easing independent of frame rate, about 0.013 of
                        // the gap per 60 Hz frame.
                        L.v = Vector3.Lerp(L.v, fall, 1f - Mathf.Exp(-dt * 0.8f));
                        mesh.position += L.v * dt;
                        // Starting from the pose and scale saved at release, the canopy tips
                        // through a fixed -120, 0, 30 degree turn over 5 s and crumples to (0.45,
                        // 0.6, 0.7) over 3 s.
                        mesh.rotation = Quaternion.Slerp(L.rot0, L.rot0 * Quaternion.Euler(-120f, 0f, 30f), Smooth01(L.age / 5f));
                        mesh.localScale = Vector3.Lerp(L.scale0, new Vector3(0.45f, 0.6f, 0.7f), Smooth01(L.age / 3f));
                        // Dropping below the local wave height ends its life.
                        if (Sea() && mesh.position.y < SeaLevel + SwingOcean.HeightAt(mesh.position.x, mesh.position.z))
                        {
                            L.age = L.life;
                        }
                    }
                    else
                    {
                        // Kind 2 glides over 2.4 s: as p runs from 0 to 1 the mesh moves from to -
                        // v, the canopy's old place, to to. On water it then sinks 0.15 m/s once
                        // older than 4 s, so at age 10 it is 0.9 m down.
                        float p = Smooth01(L.age / 2.4f);
                        mesh.position = L.to - L.v * (1f - p) - (L.water ? Vector3.up * Mathf.Max(0f, L.age - 4f) * 0.15f : Vector3.zero);
                        mesh.rotation = Quaternion.Slerp(L.rot0, L.rotTo, p);
                        mesh.localScale = Vector3.Lerp(L.scale0, new Vector3(0.82f, FpChin, TeaseCough), p);
                    }
                }
                // At the end of its life the whole chute object is destroyed, children included.
                if (L.age >= L.life)
                {
                    UnityEngine.Object.Destroy(L.t.gameObject);
                    _loose.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns without drawing while a menu, settings or the character studio is open.
        /// Otherwise it always shows the height above ground, then fills _asks from index 0 with
        /// one of two prompt sets; n counts the entries used and is passed to Prompt.
        /// </summary>
        void Post()
        {
            if (_input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)) return;
            // Opening and Canopy count as being under the chute; every other phase is handled as
            // free fall.
            bool iso = _phase == Phase.Opening || _phase == Phase.Canopy;
            float above = Mathf.Max(0f, _pos.y - Ground(_pos));
            int n = 0;
            SwingHud.Status("chute.height", "HEIGHT", SwingType.Metres(above), SwingUI.Ink, 10);
            if (iso)
            {
                // A single tilt prompt covers both steering directions: right through the
                // constructor and left through dir2.
                var steer = SwingAsk.Tilt(SwingBtn.LS, Vector2.right, "A / D", "STEER");
                steer.dir2 = Vector2.left;
                _asks[n++] = steer;
                _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "DIVE");
                // The brake prompt reads FLARE from style 2 up, and soft landing is offered only
                // below style 6.
                _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.down, "S", _style >= 2 ? "FLARE" : "BRAKE");
                if (_style < 6) _asks[n++] = SwingAsk.Click(SwingBtn.LSClick, "CTRL", "SOFT LANDING");
                _asks[n++] = SwingAsk.Press(SwingBtn.Y, "Y", "BAIL OUT");
                // Speed counts only horizontal velocity. Sink is the downward speed in tenths, so
                // a climb reads 0 through the clamp in Ms.
                SwingHud.Status("chute.speed", "SPEED", Ms(new Vector2(_vel.x, _vel.z).magnitude, false), SwingUI.Ink, 11);
                SwingHud.Status("chute.sink", "SINK", Ms(-_vel.y, true), SwingUI.Ink, 12);
                if (_preciseK > 0.5f) SwingHud.Status("chute.soft", "SOFT LANDING", "ON", SwingUI.GoodC, 13);
                // Hysteresis: the toast fires once as _swoop rises past 1.5, and _swooping stays
                // set until _swoop falls to 0.5 or below, so a value hovering near 1.5 does not
                // retrigger it.
                bool swooping = _swoop > 1.5f;
                if (swooping && !_swooping) SwingToast.Say("SWOOP", SwingToast.Rank.Info, 2f, "chute.swoop");
                _swooping = swooping || (_swooping && _swoop > 0.5f);
            }
            else
            {
                // Free fall, before the chute is pulled.
                SwingHud.Objective("PULL YOUR CHUTE", SwingHud.Pri.Vehicle);
                _asks[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "PULL");
                _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.zero, "WASD", "TRACK");
                _asks[n++] = SwingAsk.Tilt(SwingBtn.DPad, Vector2.zero, "ARROWS", "SPIN");
                _asks[n++] = SwingAsk.Named(SwingPrompt.Pad ? "RB + A / B" : "ALT + SPACE / C", "POSE");
                if (TeaseFlight && !TeaseUsed) _asks[n++] = SwingAsk.Press(SwingBtn.RT, "E", "FLY");
                // In free fall the speed is the full 3D magnitude, vertical included.
                SwingHud.Status("chute.speed", "SPEED", Ms(_vel.magnitude, false), SwingUI.Ink, 11);
                // Resetting here lets the next canopy phase show the toast again.
                _swooping = false;
            }
            // The last argument is true only in free fall.
            SwingHud.Prompt(_asks, n, SwingHud.Pri.Vehicle, !iso);
        }

        // Cached per shown value so the readout does not build a string every frame;
        // the cache is cleared once it holds 512.
        static string Ms(float v, bool tenths)
        {
            // v is clamped at 0 and rounded to whole metres, or to tenths when asked.
            int n = Mathf.RoundToInt(Mathf.Max(0f, v) * (tenths ? 10f : 1f));
            // Tenths keys are stored as -1 - n so they never collide with whole keys. For example,
            // 3.46 in tenths gives n = 35, key -36 and "3.5 M/S", while a whole 35 uses key 35.
            int key = tenths ? -1 - n : n;
            if (_ms.TryGetValue(key, out string s)) return s;
            // When the cache is full it is emptied completely rather than losing a single entry.
            if (_ms.Count >= 512) _ms.Clear();
            s = (tenths ? (n / 10f).ToString("0.0", CultureInfo.InvariantCulture) : n.ToString()) + " M/S";
            _ms[key] = s;
            return s;
        }

        /// <summary>
        /// Smoothed milliseconds spent stepping and drawing the cloth, updated by Cloth5.
        /// </summary>
        public static float ClothMs { get; private set; }

        /// <summary>
        /// Flat node index with 9 columns per row, j from 0 to 8; row 2, column 3 is 21.
        /// </summary>
        static int CI(int i, int j) { return i * 9 + j; }
        /// <summary>
        /// ClothS maps row 0 to -0.5 and row 24 to 0.5 across the span; ClothX maps column 0 to 0
        /// and column 8 to 1 along the chord.
        /// </summary>
        static float ClothS(int i) { return i / 24f - 0.5f; }
        static float ClothX(int j) { return j / 8f; }

        /// <summary>
        /// A node's rest point lies halfway between the inner and outer skin, with no rib bulge.
        /// </summary>
        static Vector3 MidRest(float s, float x) { return (Skin(s, x, true, 0f) + Skin(s, x, false, 0f)) * 0.5f; }

        /// <summary>
        /// Computed once, and the face is written as where each mesh vertex sits against
        /// the grid, so laying the mesh over the cloth is a weighted copy and not a
        /// second mapping that has to agree with the first.
        /// </summary>
        static void ClothStatics()
        {
            // The arrays are static and shared by every cloth: the first call fills them and later
            // calls return at once.
            if (_clothRest != null) return;
            _clothRest = new Vector3[ClothNS * 9];
            for (int i = 0; i < ClothNS; i++)
            for (int j = 0; j < 9; j++)
            {
                _clothRest[CI(i, j)] = MidRest(ClothS(i), ClothX(j));
            }
            var vg = new List<Vector2>();
            var vo = new List<float>();
            // Inner face and outer face as two sheets.
            for (int sheet = 0; sheet < 2; sheet++)
            for (int i = 0; i <= 28; i++)
            {
                // Each sheet is a 29 by 13 vertex grid, finer than the node grid. rib is 0 on
                // every fourth row, so Sin(rib·PI) is 0 there and peaks halfway between.
                float s = i / 28f - 0.5f;
                float rib = i % 4 / 4f;
                for (int j = 0; j <= 12; j++)
                {
                    float x = j / 12f;
                    // Half a smoothstep plus half the linear value crowds vertices toward both
                    // chord edges: j = 3 maps 0.25 to about 0.203, while j = 6 stays at 0.5.
                    x = x * x * (3f - 2f * x) * 0.5f + x * 0.5f;
                    const float flat = 0.6f;
                    float a = s * 2f * flat;
                    // across tilts with the span position, up to ±0.6 rad at the tips (s = ±0.5
                    // times 1.2).
                    Vector3 across = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                    // vg holds each vertex in node-grid units (rows 0 to 24, columns 0 to 8), and
                    // vo holds its offset from the mid surface along across; Shape turns these
                    // into a weighted copy of the cloth.
                    vg.Add(new Vector2((s + 0.5f) * 24f, x * 8f));
                    vo.Add(Vector3.Dot(Skin(s, x, sheet == 0, Mathf.Sin(rib * Mathf.PI)) - MidRest(s, x), across));
                }
            }
            // The whole two-sheet set is appended once more, so vertex k and vertex k + half
            // always share grid position and offset.
            int half = vg.Count;
            for (int i = 0; i < half; i++)
            {
                vg.Add(vg[i]);
                vo.Add(vo[i]);
            }
            _vGrid = vg.ToArray();
            _vOff = vo.ToArray();
        }

        /// <summary>
        /// Builds a Cloth for the current canopy: positions p and previous positions q, a press
        /// value per row, distance constraints, line anchor nodes with rest lengths, and the target
        /// mesh. ClothStatics must run first because every rest length is read from _clothRest.
        /// </summary>
        Cloth MakeCloth(Vector3 at, bool shaped)
        {
            ClothStatics();
            Style3Entries++;
            int n = ClothNS * 9;
            var cl = new Cloth
            {
                p = new Vector3[n],
                q = new Vector3[n],
                press = new float[ClothNS],
                c = _canopy,
                owner = _chute,
                lines = new List<LineRenderer>(_lines),
            };
            for (int i = 0; i < n; i++)
            {
                // On the canopy's rest shape when it is already open, otherwise a loose
                // bundle at the pack.
                cl.p[i] = shaped ? _canopy.TransformPoint(_clothRest[i]) : at + UnityEngine.Random.insideUnitSphere * 0.3f;
                // q equal to p gives every node zero starting velocity.
                cl.q[i] = cl.p[i];
            }
            var ca = new List<int>();
            var cb = new List<int>();
            var cln = new List<float>();
            var cks = new List<float>();
            // Adds a constraint from (i1, j1) to (i2, j2) with stiffness k and the rest-shape
            // distance as its length. A target off the grid is skipped, so edge rows and columns
            // get fewer constraints.
            void C(int i1, int j1, int i2, int j2, float k)
            {
                if (i2 < 0 || i2 >= ClothNS || j2 < 0 || j2 > 8) return;
                int a = CI(i1, j1), b = CI(i2, j2);
                ca.Add(a);
                cb.Add(b);
                cln.Add((_clothRest[a] - _clothRest[b]).magnitude);
                cks.Add(k);
            }
            for (int i = 0; i < ClothNS; i++)
            for (int j = 0; j < 9; j++)
            {
                // Structure, then shear, then bend.
                C(i, j, i + 1, j, 1f);
                C(i, j, i, j + 1, 1f);
                C(i, j, i + 1, j + 1, 0.6f);
                C(i, j, i + 1, j - 1, 0.6f);
                // Bend links skip one node, at stiffness 0.15 along the span and 0.25 along the
                // chord.
                C(i, j, i + 2, j, 0.15f);
                C(i, j, i, j + 2, 0.25f);
            }
            cl.ca = ca.ToArray();
            cl.cb = cb.ToArray();
            cl.cl = cln.ToArray();
            cl.ck = cks.ToArray();
            // The suspension lines' attachment nodes, mirrored on both sides.
            var la = new List<int>();
            var side = new List<int>();
            for (int sgn = -1; sgn <= 1; sgn += 2)
            foreach (float s in AttachS)
            foreach (float x in AttachX)
            {
                // Each attachment s is mirrored by sign and mapped to a row, and x to a column.
                // With s = 0.3 the left node is row round(0.2 × 24) = 5 and the right one row
                // round(0.8 × 24) = 19, symmetric about row 12.
                la.Add(CI(Mathf.RoundToInt((sgn * s + 0.5f) * 24f), Mathf.RoundToInt(x * 8f)));
                side.Add(sgn);
            }
            cl.la = la.ToArray();
            cl.side = side.ToArray();
            cl.ll = new float[cl.la.Length];
            // The brake lines, from the trailing edge to the hands.
            cl.ba = new int[] { CI(Mathf.RoundToInt(0.04f * 24f), 8), CI(Mathf.RoundToInt(0.96f * 24f), 8) };
            cl.bl = new float[2];
            // One slot per suspension line plus one per brake line.
            cl.le = new Vector3[cl.la.Length + 2];
            cl.leq = new Vector3[cl.la.Length + 2];
            // Rest lengths from the rest shape down to the harness.
            for (int i = 0; i < cl.la.Length; i++)
            {
                // Measured in canopy space from the rest node to a harness point 5.65 below and
                // 0.2 to its side, plus 1%, so the lines are slightly slack at rest.
                cl.ll[i] = (_clothRest[cl.la[i]]
                    - new Vector3(side[i] * 0.2f, -5.65f, 0f)).magnitude * 1.01f;
            }
            for (int r = 0; r < 2; r++)
            {
                // Brake lines run to points 5.85 below, ±FpTilt across and 0.06 forward, with only
                // 0.3% spare, so they tighten sooner than the suspension lines.
                cl.bl[r] = (_clothRest[cl.ba[r]]
                    - new Vector3((r == 0 ? -1f : 1f) * FpTilt, -5.85f, 0.06f)).magnitude * 1.003f;
            }
            // One canopy mesh, rebuilt if the canopy is not showing it.
            var cmf = _canopy.GetComponent<MeshFilter>();
            // Clearing _c3For before Ensure3 forces a rebuild, done when the mesh is missing or
            // the canopy's filter shows a different one.
            if (_c3Mesh == null || cmf == null || cmf.sharedMesh != _c3Mesh)
            {
                _c3For = null;
                Ensure3();
            }
            cl.mesh = _c3Mesh;
            // cl.v is the vertex buffer Shape rewrites each frame, one slot per _vGrid entry.
            cl.v = new Vector3[_vGrid.Length];
            return cl;
        }

        /// <summary>
        /// Steps the canopy cloth, draws it and lays the lines from the harness to it.
        /// </summary>
        bool Cloth5(Vector3 sL, Vector3 sR, Vector3 harness, float dt)
        {
            // Returns false when the cloth is not used: below style 5, with no canopy, or while
            // opening before the snatch. In that last case the cloth is also dropped so it is
            // rebuilt afterwards.
            if (_style < 5 || _canopy == null) return false;
            Style3Entries++;
            if (_phase == Phase.Opening && !_o3Snatch) { _cloth = null; return false; }
            // A different canopy transform gets a new cloth. Built during Canopy it starts on the
            // rest shape; otherwise it starts as a bundle at the canopy.
            if (_cloth == null || _cloth.c != _canopy)
            {
                _cloth = MakeCloth(_canopy.position, _phase == Phase.Canopy);
            }
            var cl = _cloth;
            // up points from _s3H to _s3Top, falling back to world up when the two are under 1 cm
            // apart.
            Vector3 up = (_s3Top - _s3H).sqrMagnitude > 1e-4f ? (_s3Top - _s3H).normalized : Vector3.up;
            // The line rings sit above the shoulders.
            Vector3 wL = sL + up * 0.75f;
            Vector3 wR = sR + up * 0.75f;
            Transform wrL = _rig != null ? _rig.BoneWristL : null;
            Transform wrR = _rig != null ? _rig.BoneWristR : null;
            // The brake lines run to the hands, not to the body point.
            Vector3 bL = wrL != null ? wrL.position : sL + up * 0.5f;
            Vector3 bR = wrR != null ? wrR.position : sR + up * 0.5f;

            // How open each panel wants to be.
            float K = 4.5f * (1f - SixE * _crFold);
            for (int i = 0; i < ClothNS; i++)
            {
                float a = 1f;
                float c = ClothS(i) * 9f;
                // The order matters: opening overrides any crash state, then collapse or stream
                // empties every row, then fold applies, then a stall leaves 0.45.
                if (_phase == Phase.Opening) a = Smooth01(_o3S);
                else if (_cr == Crash.Collapse || _cr >= Crash.Stream) a = 0f;
                else if (_cr == Crash.Fold && _crSide * c > _crSide * K) a = FpChin;
                else if (_swStall > 0f) a = 0.45f;
                // press rises at TeaseTime per second and falls at 6 per second toward its target.
                cl.press[i] = Mathf.MoveTowards(cl.press[i], a, dt * (a > cl.press[i] ? TeaseTime : 6f));
            }
            // The stopwatch brackets only the step and the draw.
            _clothWatch.Restart();
            StepCloth(cl, dt, _swWindV, true, wL, wR, bL, bR);
            DrawCloth(cl);
            _clothWatch.Stop();
            ClothMs = Mathf.Lerp(ClothMs, (float)_clothWatch.Elapsed.TotalMilliseconds, FabFs);
            // k indexes _lines in a fixed order, left side first: the body-to-ring curve, that
            // side's suspension lines in la order, then its brake line. Rope ignores indices past
            // the end of _lines.
            int k = 0;
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                Vector3 body = sgn < 0 ? sL : sR;
                Vector3 ring = sgn < 0 ? wL : wR;
                Curve(k++, body, ring, 0f, false, Vector3.zero);
                for (int i = 0; i < cl.la.Length; i++)
                {
                    if (cl.side[i] != sgn) continue;
                    Vector3 end = cl.p[cl.la[i]];
                    Rope(k++, ring, end, cl.ll[i]);
                }
                Rope(k++, cl.p[cl.ba[sgn < 0 ? 0 : 1]], sgn < 0 ? wrL != null ? wrL.position : bL : wrR != null ? wrR.position : bR, cl.bl[sgn < 0 ? 0 : 1]);
            }
            return true;
        }

        /// <summary>
        /// Lays a 7-point line from a to b that sags like a shallow parabola when len exceeds the
        /// distance between them.
        /// </summary>
        void Rope(int i, Vector3 a, Vector3 b, float len)
        {
            if (i >= _lines.Count || _lines[i] == null) return;
            var L = _lines[i];
            if (L.positionCount != 7) L.positionCount = 7;
            L.widthMultiplier = 0.02f;
            // Slack hangs under the span.
            float chord = (b - a).magnitude;
            float slack = Mathf.Max(0f, len - chord);
            // A shallow parabola is about chord + 8d²/(3·chord) long; solving for d, chord 6 with
            // len 6.06 gives slack 0.06 and depth √0.135 ≈ 0.37. A taut or stretched line gets
            // depth 0.
            float depth = Mathf.Sqrt(Mathf.Max(0f, 3f * chord * slack / 8f));
            for (int k = 0; k < 7; k++)
            {
                float q = k / 6f;
                // 4q(1 - q) is 1 at the middle and 0 at both ends, so the middle point sags the
                // full depth straight down in world space.
                L.SetPosition(k, Vector3.Lerp(a, b, q) + Vector3.down * (depth * 4f * q * (1f - q)));
            }
        }

        /// <summary>
        /// One step: integrate, three relaxation passes, then collisions and, with no rider, loose
        /// lines. Here rL and rR are the line rings, and wL and wR are the brake hands.
        /// </summary>
        void StepCloth(Cloth cl, float dt, Vector3 wind, bool flying, Vector3 rL, Vector3 rR, Vector3 wL, Vector3 wR)
        {
            // Clamping dt to between 1 ms and 1/30 s bounds dt² and the velocity estimate on a
            // very long or zero-length frame.
            dt = Mathf.Clamp(dt, 0.001f, 1f / 30f);
            int n = cl.p.Length;
            Vector3 fall = Vector3.down * 9.81f;
            // The centroid is taken before any node moves, and Collide uses it for both the
            // overlap query and the ground probe.
            Vector3 cen = Vector3.zero;
            for (int i = 0; i < n; i++) cen += cl.p[i];
            cen /= n;
            for (int i = 0; i < ClothNS; i++)
            for (int j = 0; j < 9; j++)
            {
                int k = CI(i, j);
                Vector3 x = cl.p[k];
                // Verlet keeps no velocity; it is the last displacement divided by dt.
                Vector3 vel = (x - cl.q[k]) / dt;
                // The panel's own normal, because a surface meets the air on whichever
                // face it is carrying.
                Vector3 nr = ClothNormal(cl, i, j);
                // Only a panel that is not fully open is pushed about by the air.
                float openess = cl.press[i];
                Vector3 acc = fall;
                // The push along the normal grows with the square of the normal relative speed,
                // keeping its sign through vn·|vn|, plus a linear 0.08 drag.
                if (openess < 0.98f)
                {
                    Vector3 rel = vel - wind;
                    float vn = Vector3.Dot(rel, nr);
                    acc += -nr * (vn * Mathf.Abs(vn) * 0.6f) - rel * 0.08f;
                }
                // Keeping 98.5% of the last displacement damps motion on every step.
                Vector3 next = x + (x - cl.q[k]) * 0.985f + acc * (dt * dt);
                cl.q[k] = x;
                cl.p[k] = next;
            }
            // Within each pass later steps win: distance first, then pressure, then tethers.
            for (int iter = 0; iter < 3; iter++)
            {
                for (int j = 0; j < cl.ca.Length; j++)
                {
                    int a = cl.ca[j], b = cl.cb[j];
                    Vector3 d = cl.p[b] - cl.p[a];
                    float len = d.magnitude;
                    if (len < 1e-5f) continue;
                    // Each end moves half the error times stiffness. With rest length 1, current
                    // length 1.2 and k 1, diff ≈ 0.083, so each end moves 0.1 and they meet at
                    // 1.0; with k 0.6 each moves 0.06.
                    float diff = (len - cl.cl[j]) / len * 0.5f * cl.ck[j];
                    Vector3 corr = d * diff;
                    cl.p[a] += corr;
                    cl.p[b] -= corr;
                }
                // Pressure pulls each panel toward the canopy's rest shape in proportion
                // to how open it is.
                if (flying && _canopy == cl.c)
                {
                    // Applied only while flying, and only when the cloth still belongs to the live
                    // canopy.
                    for (int i = 0; i < ClothNS; i++)
                    {
                        float c = cl.press[i];
                        if (c <= 0.001f) continue;
                        for (int j = 0; j < 9; j++)
                        {
                            float x = ClothX(j);
                            // Up to x = 0.55 a row is pulled by its full press; beyond that the
                            // pull is scaled down toward 0.2 of press by chord position.
                            float s = c * Mathf.Lerp(1f, 0.2f, Smooth01((x - 0.55f) / 0.45f));
                            if (c >= 0.98f && x < 0.55f)
                            {
                                s = 1f; // the mouth has to open, or the canopy never fills
                            }
                            int k = CI(i, j);
                            cl.p[k] = Vector3.Lerp(cl.p[k], cl.c.TransformPoint(_clothRest[k]), s);
                        }
                    }
                }

                // Tethers act only with a rider and come last, so line lengths are the final limit
                // in each pass.
                if (cl.rider)
                {
                    for (int i = 0; i < cl.la.Length; i++)
                    {
                        Tether(cl, cl.la[i], cl.side[i] < 0 ? rL : rR, cl.ll[i]);
                    }
                    Tether(cl, cl.ba[0], wL, cl.bl[0]);
                    Tether(cl, cl.ba[1], wR, cl.bl[1]);
                }
            }
            // Collisions run once after relaxation, so a node pushed out can leave its constraints
            // slightly unmet until the next step.
            Collide(cl, cen);
            // No one under it: the lines hang loose.
            if (!cl.rider)
            {
                LooseLines(cl, dt);
            }
        }

        /// <summary>
        /// Keeps a node within <paramref name="len"/> of <paramref name="from"/>.
        /// </summary>
        static void Tether(Cloth cl, int k, Vector3 from, float len)
        {
            // A zero or negative length disables it. A node already within len is left alone, so
            // lines pull but never push.
            if (len <= 0f) return;
            Vector3 d = cl.p[k] - from;
            float m = d.magnitude;
            if (m > len) cl.p[k] = from + d / m * len;
        }

        static Vector3 ClothNormal(Cloth cl, int i, int j)
        {
            return ClothNormal(cl.p, i, j);
        }

        static Vector3 ClothNormal(Vector3[] pts, int i, int j)
        {
            // Central differences along span and chord, one-sided at the edges (rows clamped to 0
            // to 24, columns to 0 to 8). A degenerate cross product falls back to world up.
            Vector3 siS = pts[CI(Mathf.Min(i + 1, 24), j)] - pts[CI(Mathf.Max(i - 1, 0), j)];
            Vector3 siS2 = pts[CI(i, Mathf.Min(j + 1, 8))] - pts[CI(i, Mathf.Max(j - 1, 0))];
            Vector3 nn = Vector3.Cross(siS, siS2);
            return nn.sqrMagnitude > 1e-8f ? nn.normalized : Vector3.up;
        }

        /// <summary>
        /// Pushes nodes out of nearby environment colliders, off the rider's body and above the
        /// ground, bleeding velocity at each contact.
        /// </summary>
        void Collide(Cloth cl, Vector3 cen)
        {
            int n = cl.p.Length;
            // Triggers are skipped, and colliders beyond the length of the _near buffer are not
            // returned.
            int found = Physics.OverlapSphereNonAlloc(cen, 6.75f, _near, Env, QueryTriggerInteraction.Ignore);
            for (int c = 0; c < found; c++)
            {
                Collider col = _near[c];
                if (col == null) continue;
                if (col is BoxCollider bc)
                {
                    Transform t = bc.transform;
                    Vector3 h = bc.size * 0.5f;
                    Vector3 cc = bc.center;
                    // Inflated by the same margin the other shapes use, in local units.
                    Vector3 ls = t.lossyScale;
                    // Each axis divides the world margin by its own scale; an axis with near-zero
                    // scale gets no margin.
                    Vector3 em = new Vector3(
                        Mathf.Abs(ls.x) > 1e-4f ? ClothMargin / Mathf.Abs(ls.x) : 0f,
                        Mathf.Abs(ls.y) > 1e-4f ? ClothMargin / Mathf.Abs(ls.y) : 0f,
                        Mathf.Abs(ls.z) > 1e-4f ? ClothMargin / Mathf.Abs(ls.z) : 0f);
                    for (int i = 0; i < n; i++)
                    {
                        Vector3 q = t.InverseTransformPoint(cl.p[i]) - cc;
                        // These are overlap depths per axis; any non-positive depth means the node
                        // is outside the box.
                        float ox = h.x + em.x - Mathf.Abs(q.x);
                        float oy = h.y + em.y - Mathf.Abs(q.y);
                        float oz = h.z + em.z - Mathf.Abs(q.z);
                        if (ox <= 0f || oy <= 0f || oz <= 0f) continue;
                        // Out through the side it is closest to, measured in world
                        // units so a non-uniform scale picks the right side.
                        float wx = ox * Mathf.Abs(ls.x), wy = oy * Mathf.Abs(ls.y), wz = oz * Mathf.Abs(ls.z);
                        // Example: in a box scaled (10, 1, 1), local overlaps of 0.05 on x and 0.2
                        // on y become 0.5 and 0.2 in world units, so the node exits through y.
                        if (wx <= wy && wx <= wz) q.x = Mathf.Sign(q.x) * (h.x + em.x);
                        else if (wy <= wz) q.y = Mathf.Sign(q.y) * (h.y + em.y);
                        else q.z = Mathf.Sign(q.z) * (h.z + em.z);
                        cl.p[i] = t.TransformPoint(q + cc);
                        // Moving q 80% toward the new p leaves a fifth of the Verlet velocity,
                        // acting as friction.
                        cl.q[i] = Vector3.Lerp(cl.q[i], cl.p[i], 0.8f);
                    }
                    continue;
                }
                // Spheres, capsules and convex meshes by their closest point.
                if (!(col is SphereCollider) && !(col is CapsuleCollider)
                    && !(col is MeshCollider mc && mc.convex)) continue;
                // ClosestPoint returns the node itself when it is inside the collider, so m is 0
                // and the push falls back to pointing away from the bounds centre.
                for (int i = 0; i < n; i++)
                {
                    Vector3 cp = col.ClosestPoint(cl.p[i]);
                    Vector3 dv = cl.p[i] - cp;
                    float m = dv.magnitude;
                    if (m >= ClothMargin) continue;
                    Vector3 d = m > 1e-5f ? dv / m : (cl.p[i] - col.bounds.center).normalized;
                    cl.p[i] = cp + d * ClothMargin;
                    cl.q[i] = Vector3.Lerp(cl.q[i], cl.p[i], 0.8f);
                }
            }
            // Keeps the cloth off the player's body.
            if (_motor != null)
            {
                // The body is a capsule of radius 0.35 from 0.3 to 1.6 along dir0 from the motor;
                // dir0 is world up in the default phase and _s3Up otherwise. A node exactly on the
                // axis is left in place.
                Vector3 dir0 = _phase == default(Phase) ? Vector3.up : _s3Up;
                Vector3 a0 = _motor.transform.position + dir0 * 0.3f;
                Vector3 b0 = _motor.transform.position + dir0 * 1.6f;
                for (int i = 0; i < n; i++)
                {
                    Vector3 seg = b0 - a0;
                    float q = Mathf.Clamp01(Vector3.Dot(cl.p[i] - a0, seg) / seg.sqrMagnitude);
                    Vector3 pt = a0 + seg * q;
                    Vector3 dv = cl.p[i] - pt;
                    float m = dv.magnitude;
                    if (m < 0.35f && m > 1e-5f)
                    {
                        cl.p[i] = pt + dv / m * 0.35f;
                    }
                }
            }
            // The ground, so the bottom edge drapes over it.
            float g = Ground(cen + Vector3.up * 2f);
            // The ground is sampled once at the centroid, so on a slope every node is held to that
            // single height.
            for (int i = 0; i < n; i++)
            {
                if (cl.p[i].y < g + ClothMargin)
                {
                    cl.p[i].y = g + ClothMargin;
                    cl.q[i] = Vector3.Lerp(cl.q[i], cl.p[i], 0.7f);
                }
            }
        }

        /// <summary>
        /// Lays the mesh over the cloth, and records it for a replay or plays it back
        /// from one.
        /// </summary>
        static void DrawCloth(Cloth cl)
        {
            // Nothing is drawn without a mesh or a canopy.
            if (cl.mesh == null || cl.c == null) return;
            if (SwingReplay.Replaying)
            {
                // The tape holds canopy-local positions with press in w. With no tape or no frame
                // for this cloth the mesh stays as it was; otherwise positions are mapped back
                // through the canopy's current transform.
                if (cl.tape == null || !SwingReplay.DrawnVectorsAt(cl, cl.tape)) return;
                for (int i = 0; i < _tapeGrid.Length; i++)
                {
                    _tapeGrid[i] = cl.c.TransformPoint(cl.tape[i]);
                }
                // Every node in a row carries the same press, so column 0 is enough.
                for (int i = 0; i < ClothNS; i++) _tapePress[i] = cl.tape[CI(i, 0)].w;
                Shape(cl, _tapeGrid, _tapePress, cl.c);
                return;
            }
            // The live mesh is shaped before recording, which only copies the state.
            Shape(cl, cl.p, cl.press, cl.c);
            if (!SwingReplay.Recording) return;
            // The tape is allocated once per cloth and overwritten on each recorded frame.
            if (cl.tape == null) cl.tape = new Vector4[_clothRest.Length];
            Transform toLocal = cl.c;
            for (int i = 0; i < ClothNS; i++)
            for (int j = 0; j < 9; j++)
            {
                int k = CI(i, j);
                Vector3 lo = toLocal.InverseTransformPoint(cl.p[k]);
                cl.tape[k] = new Vector4(lo.x, lo.y, lo.z, cl.press[i]);
            }
            SwingReplay.DrawnVectors(cl, cl.tape);
        }

        /// <summary>
        /// One panel face from a set of surface points and a normal per node, with
        /// the thickness and the open fraction added where they belong.
        /// </summary>
        static void Shape(Cloth cl, Vector3[] pts, float[] press, Transform toLocal)
        {
            // _gridN is shared static scratch, filled first so each vertex can read the normal of
            // its nearest node.
            for (int i = 0; i < ClothNS; i++)
            for (int j = 0; j < 9; j++)
            {
                _gridN[CI(i, j)] = ClothNormal(pts, i, j);
            }
            for (int k = 0; k < _vGrid.Length; k++)
            {
                Vector2 g = _vGrid[k];
                // i0 and j0 are capped so the cell's far corners stay on the grid; a vertex on the
                // last row or column uses the last cell with weight 1.
                int i0 = Mathf.Min(ClothNS - 2, Mathf.FloorToInt(g.x));
                int j0 = Mathf.Min(8 - 1, Mathf.FloorToInt(g.y));
                float ti = g.x - i0, tj = g.y - j0;
                Vector3 p = Vector3.Lerp(Vector3.Lerp(pts[CI(i0, j0)], pts[CI(i0 + 1, j0)], ti),
                                         Vector3.Lerp(pts[CI(i0, j0 + 1)], pts[CI(i0 + 1, j0 + 1)], ti), tj);
                Vector3 nr = _gridN[CI(Mathf.Clamp(Mathf.RoundToInt(g.x), 0, ClothNS - 1), Mathf.Clamp(Mathf.RoundToInt(g.y), 0, 8))];
                // Thickness shrinks with press but never below 12%: press 0.5 gives o = 0.56, so
                // the vertex sits at 56% of its rest offset.
                float o = Mathf.Lerp(0.12f, 1f, press[Mathf.Clamp(Mathf.RoundToInt(g.x), 0, ClothNS - 1)]);
                Vector3 wor = p + nr * (_vOff[k] * o);
                // toLocal is the canopy, so vertices are written in its local space; without a
                // transform they stay in world space.
                cl.v[k] = toLocal != null ? toLocal.InverseTransformPoint(wor) : wor;
            }
            // Normals and bounds are recomputed after every write so lighting and culling follow
            // the moved vertices.
            cl.mesh.vertices = cl.v;
            cl.mesh.RecalculateNormals();
            cl.mesh.RecalculateBounds();
        }
    }
}
