using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Samples a closed Catmull-Rom loop through pts, with per samples per span. The arrays
        /// hold count + 1 entries because the last one repeats the first. With 4 points and per 8
        /// there are 32 samples in arrays of 33. An empty point list gives one zero sample and a
        /// zero length. ups, when given, needs at least as many entries as pts.
        /// </summary>
        static Lane MakeLane(IList<Vector3> pts, IList<Vector3> ups, int per)
        {
            int N = pts.Count, count = N * per;
            Lane l = new Lane { p = new Vector3[count + 1], cum = new float[count + 1],
                up = ups == null ? null : new Vector3[count + 1] };
            for (int s = 0; s < N; s++)
            {
                // Previous, current, next and the one after, wrapped so the loop closes. Adding N
                // before subtracting keeps the index non-negative at s = 0.
                Vector3 a = pts[(s + N - 1) % N], b = pts[s], c = pts[(s + 1) % N], d = pts[(s + 2) % N];
                for (int v = 0; v < per; v++)
                {
                    float t = v / (float)per, t2 = t * t, t3 = t2 * t;
                    // Uniform Catmull-Rom between b and c. At t = 0 this gives b exactly, so every
                    // control point is itself a sample and the loop passes through all of them.
                    l.p[s * per + v] = 0.5f * ((2f * b) + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (3f * b - a - 3f * c + d) * t3);
                    if (ups != null) l.up[s * per + v] = Vector3.Slerp(ups[s], ups[(s + 1) % N], t).normalized;
                }
            }
            // This closing sample lets the span back to the start take part in the arc-length
            // table and in the search in LaneAt.
            l.p[count] = l.p[0];
            if (ups != null) l.up[count] = l.up[0];
            // cum[0] stays 0 from array creation. Lengths add up chord by chord, so len is the
            // length of the sampled polyline, a little shorter than the true curve.
            for (int u = 1; u <= count; u++) l.cum[u] = l.cum[u - 1] + (l.p[u] - l.p[u - 1]).magnitude;
            l.len = l.cum[count];
            return l;
        }
        static Vector3 LaneAt(Lane l, float dist, out Vector3 tan, out Vector3 up)
        {
            // Wraps any distance onto the lap, including the negative ones Cue can produce.
            dist = Mathf.Repeat(dist, l.len);
            int lo = 0, hi = l.cum.Length - 1; // cum[0]=0, cum[last]=l.len
            // Keeps cum[lo] <= dist < cum[hi] until the two indices are adjacent.
            while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (l.cum[mid] <= dist) lo = mid; else hi = mid; }
            float span = l.cum[hi] - l.cum[lo];
            // A zero-length span comes from two coincident samples. Taking its start avoids
            // dividing by zero.
            float seg = span > 1e-5f ? (dist - l.cum[lo]) / span : 0f;
            tan = l.p[hi] - l.p[lo];
            tan = tan.sqrMagnitude > 1e-8f ? tan.normalized : Vector3.forward;
            up = l.up != null ? Vector3.Slerp(l.up[lo], l.up[hi], seg) : Vector3.up;
            return Vector3.Lerp(l.p[lo], l.p[hi], seg);
        }
        static float LaneNearest(Lane l, Vector3 at)
        {
            int best = 0; float bd = float.MaxValue;
            // Only samples are tested, so the answer is to the nearest sample, not to the curve.
            // With strict < a tie keeps the lower index, so the closing duplicate never beats
            // sample 0.
            for (int i = 0; i < l.p.Length; i++) { float d = (l.p[i] - at).sqrMagnitude; if (d < bd) { bd = d; best = i; } }
            return l.cum[best];
        }

        // ---- life: the sharks move ----
      
        static void StepLife(Vector3 me, float dt)
        {
            if (_shark == null) return;
            // A 0.3 s hitch moves everything by only 0.05 s.
            dt = Mathf.Min(dt, 0.05f); // a stall must not throw the sharks round the rocks
            _seaT += dt;
            StepRunners(dt);
            StepBluff(dt, SeaZone, Loc(me));  // the fish that only threatens
        }

        // Moves a runner's lap position so it reaches the given point after `lead` seconds.
        static void Cue(Runner r, Vector3 at, float lead, Vector3 him)
        {
            if (r == null) return;
            if ((r.pos - him).sqrMagnitude < 18f * 18f) return; // already near him: it stays on its lap
            if (_strike >= 0 && r == _sharkRun[_strike]) return;  // already going to the glass
            // Backs the lap position off by speed × lead. At speed 4 with a lead of 3, that is 12
            // before the nearest sample. The speed wobble in StepRunners makes the arrival time
            // approximate. A negative result is wrapped by LaneAt.
            r.at = LaneNearest(r.lane, at) - r.speed * lead;   // it gets there in a few seconds
            r.started = false;                                  // the bank glides back out
        }

        /// <summary>Advances every runner along its lane; sharks that strike or have left their
        /// lap during the hush are handed to their own steps.</summary>
        static void StepRunners(float dt)
        {
            // Hysteresis: once the hush has passed 0.3, the latch stays set until the hush falls
            // to 0.01 or below. Sharks leave as the hush rises past 0.01 and head home as soon as
            // it drops back under 0.3.
            bool away = SeaHush > 0.01f;
            if (SeaHush >= 0.3f) _hushHigh = true;
            else if (!away) _hushHigh = false;
            bool settling = _hushHigh && SeaHush < 0.3f; // the hush is fading: the sharks come home
            for (int i = 0; i < _runners.Count; i++)
            {
                Runner r = _runners[i];
                // The wobble is vary as a fraction of speed: with vary 0.2 the pace swings between
                // 0.8 and 1.2 times speed. The i * 1.7 phase keeps runners out of step.
                float prog = r.speed * (1f + r.vary * Mathf.Sin(_seaT * 0.37f + i * 1.7f));
                // The lap position advances even while held or away, so a released runner resumes
                // further along.
                r.at += prog * dt;
                // Clearing started makes the heading snap to the lane tangent when the hold ends.
                if (r.hold) { r.started = false; continue; }
                Vector3 pos = LaneAt(r.lane, r.at, out Vector3 tan, out Vector3 up);
                bool shark = r.kind == _shark;
                // StepStrike owns the pose. The lap point and tangent are passed in as the moving
                // target for the sweep home.
                if (shark && r.index == _strike) { StepStrike(dt, pos, tan); r.pos = _sharkAt[r.index]; r.fwd = tan; r.started = false; continue; }
                if (shark && SharkGone(r, dt, pos, tan, away && !settling)) continue;
                if (!r.started) { r.fwd = tan; r.started = true; r.bank = 0f; }
                Vector3 old = r.fwd;
                // Frame-rate independent smoothing. At dt 0.02 the blend factor is about 0.095.
                r.fwd = Vector3.Slerp(r.fwd, tan, 1f - Mathf.Exp(-dt * 5f)).normalized;
                // Yaw rate in degrees per second, taken from the horizontal parts only. The dt
                // guard avoids dividing by a near-zero step.
                float yaw = dt > 1e-4f ? Vector3.SignedAngle(new Vector3(old.x, 0f, old.z), new Vector3(r.fwd.x, 0f, r.fwd.z), Vector3.up) / dt : 0f;
                r.bank = Mathf.Lerp(r.bank, Mathf.Clamp(-yaw * r.bankK * 0.1f, -34f, FirstLightTo), 1f - Mathf.Exp(-dt * 3f));
                r.pos = pos;
                if (shark) _sharkAt[r.index] = pos;
                r.kind.m[r.index] = r.lane.up != null
                    ? PoseUp(pos, r.fwd, up, r.scale)
                    : Pose(pos, r.fwd, r.bank, r.scale);
                // The swim rate follows the momentary pace. The Max guard keeps a zero speed from
                // dividing by zero.
                r.kind.swim[r.index] = r.swim * prog / Mathf.Max(0.1f, r.speed);
            }
        }
        /// <summary>During the hush a shark leaves its lap: it swims to its refuge (or, for the one
        /// picked for the scale loop, along that loop), sliding sideways around dry ground, then
        /// swims back and rejoins its lap from where it is. True while the shark is away.</summary>
        static bool SharkGone(Runner r, float dt, Vector3 lap, Vector3 lapFwd, bool away)
        {
            int i = r.index;
            // _sharkGone holds the state: 0 on the lap, 1 away, 2 returning.
            if (_sharkGone[i] == 0)
            {
                if (!away) return false;
                // The scale-loop shark is chosen once per hush. It is released in the returning
                // branch only if it was picked here.
                if (SeaScaleShark < 0)
                {
                    // The shark that swims the scale loop is the candidate nearest the hinge.
                    Vector3 hinge = new Vector3(MegY1, Yw(-7.5f), 27f);
                    int pick = 2;
                    foreach (int k in ScaleCandidates)
                        if ((_sharkAt[k] - hinge).sqrMagnitude < (_sharkAt[pick] - hinge).sqrMagnitude) pick = k;
                    SeaScaleShark = pick;
                    _scalePicked = true;
                    Debug.Log($"[SWING] dam · sea · the hush: the sharks leave their laps; shark {pick + 1} goes to the scale loop");
                }
                _sharkGone[i] = 1; _sharkGoneT[i] = 0f;
                // A shark that never started on its lap has no smoothed heading yet, so the lane
                // tangent stands in.
                _sharkGoneFwd[i] = r.started ? r.fwd : lapFwd;
            }
            Vector3 p = _sharkAt[i];   // where the bank left it
            Vector3 fwd = _sharkGoneFwd[i];
            float gz;
            // The hush ended while the shark was out, so the return begins from its present
            // position.
            if (_sharkGone[i] == 1 && !away)   // the abort: back to the lap from WHERE IT IS
            {
                _sharkGone[i] = 2; _sharkGoneT[i] = 0f;
                _sharkGoneFrom[i] = p;
            }
            if (_sharkGone[i] == 1)
            {
                _sharkGoneT[i] += dt;
                Vector3 target; float leg;
                if (i == SeaScaleShark && !SeaScaleGo && _scaleLane != null)
                {
                    // The shark that swims the scale loop motors along that loop.
                    target = LaneAt(_scaleLane, _sharkGoneT[i] * 1.6f, out _, out _);
                    leg = 1.6f;
                }
                else
                {
                    // A circle of radius 2 about the refuge at 0.5 rad/s, phased by index so the
                    // sharks don't move in step.
                    float a = _sharkGoneT[i] * 0.5f + i * 1.3f;   // a slow wander about ITS patch
                    target = SharkRefuge[i] + new Vector3(Mathf.Cos(a) * 2.0f, 0f, Mathf.Sin(a) * 2.0f);
                    leg = 1f;
                }
                Vector3 to = target - p;
                float d = to.magnitude, step = 7f * dt;
                // Each step covers at most 7 × dt. A shark within one step lands on the target.
                Vector3 q = d <= step ? target : p + to / d * step;   // arrived → HOLD, never orbit
                if (d > step && DryAt(q, 2.5f))   // a spit is solid to any shark
                {
                    // Sidestep at the same pace, horizontally and across the heading. Try one
                    // side, then the other, then rise straight up.
                    Vector3 cross = Vector3.Cross(Vector3.up, to).normalized * step;  // slide: the glass stays open
                    q = !DryAt(p + cross, 2.5f) ? p + cross : (!DryAt(p - cross, 2.5f) ? p - cross : p + Vector3.up * step);
                }
                Vector3 d2 = q - p;
                if (d2.sqrMagnitude > 1e-8f)
                {
                    Vector3 want = Vector3.Slerp(fwd, d2.normalized, 1f - Mathf.Exp(-dt * 4f));
                    fwd = want.normalized;                       // unit by construction — re-normalize anyway
                }
                gz = d > 1.5f ? 2.4f : 0.5f + 0.3f * leg;
                p = q;
            }
            else
            {
                _sharkGoneT[i] += dt;
                Vector3 to = lap - p;
                float d = to.magnitude, step = 7f * dt;
                // Home when within one step, or when the return has lasted SndPassNear seconds. A
                // zero distance always counts as home, so the division below never sees it.
                bool home = d <= step || _sharkGoneT[i] > SndPassNear;
                Vector3 q = home ? lap : p + to / d * step;      // joins FROM WHERE IT IS — never snaps
                if (!home && DryAt(q, 2.5f))   // a spit is solid to any shark
                {
                    Vector3 cross = Vector3.Cross(Vector3.up, to).normalized * step;
                    q = !DryAt(p + cross, 2.5f) ? p + cross : (!DryAt(p - cross, 2.5f) ? p - cross : p + Vector3.up * step);
                }
                Vector3 d2 = q - p;
                if (d2.sqrMagnitude > 1e-8f)
                {
                    Vector3 want = Vector3.Slerp(fwd, d2.normalized, 1f - Mathf.Exp(-dt * 4f));
                    fwd = want.normalized;                       // unit by construction — re-normalize anyway
                }
                gz = d > 6f ? 2.4f : 1.2f;                 // dashing home, then back to lap speed
                _sharkAt[i] = p = q;
                if (home)
                {
                    // HOME: the lap itself takes over — the bank's own direction and speed, so
                    // there is no reverse jump at the handoff.
                    _sharkGone[i] = 0;
                    // started stays true and the heading carries over, so the lap's smoothing
                    // picks up from the shark's own heading with no snap to the tangent.
                    r.fwd = fwd; r.bank = 0f; r.started = true;
                    if (i == SeaScaleShark && _scalePicked) { SeaScaleShark = -1; _scalePicked = false; }
                }
            }
            _sharkGoneFwd[i] = fwd;
            _sharkAt[i] = p; r.pos = p; r.fwd = fwd;
            _shark.m[i] = Pose(p, fwd, 0f, 1f); _shark.swim[i] = gz;
            return true;
        }
        /// <summary>A lapping fish, tilted to the up vector of its lane.</summary>
        static Matrix4x4 PoseUp(Vector3 p, Vector3 fwd, Vector3 up, float scale)
        {
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            // tilted along-lane axis: the +y-flown model keeps the exact W point and scale
            Vector3 t = Vector3.ProjectOnPlane(fwd, up);
            if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(up, Vector3.right);
            return Matrix4x4.TRS(W(p), _rot * Quaternion.LookRotation(t.normalized, up), Vector3.one * scale);
        }
        static void DrawLife()
        {
            for (int i = 0; i < _seaKinds.Count; i++)
            {
                Kind k = _seaKinds[i];
                if (k.off || SeaOff(k.module)) continue; // unbuilt, or switched off
                Draw(k);
            }
        }
        /// <summary>The case reset — the runners back to their lap origins, the sharks home, the
        /// strike cancelled: a re-enter starts the lap fresh.</summary>
        static void LifeReset()
        {
            for (int i = 0; i < _runners.Count; i++) { _runners[i].at = _runners[i].at0; _runners[i].started = false; }
            for (int i = 0; i < 6; i++)
            {
                _sharkGone[i] = 0; _sharkGoneT[i] = 0f;
                // Re-syncing the stored positions to the lap matters because strike selection
                // measures from _sharkAt.
                if (_sharkRun[i] != null) _sharkAt[i] = LaneAt(_sharkRun[i].lane, _sharkRun[i].at, out _, out _);
            }
            _hushHigh = _scalePicked = false;
            _strike = -1; _strikePhase = 0; _strikeBluff = false; _strikeHitAt = -99f;
            _bluffAt = _seaT + MegY1; // a re-visit restarts the quiet clock
            // Forces one last shudder step with the window already over. That takes the mul = 1
            // branch and restores the lamp colour.
            if (_shudderT > 0f) { _shudderT = 0.0001f; StepShudder(1f); } // the cut window closes clean
        }
        /// <summary>The bed is down — the life forgets its Build references.</summary>
        static void ForgetLife()
        {
            // After this StepLife returns at once, because _shark is null.
            _shark = null; _scaleLane = null; _runners.Clear();
            for (int i = 0; i < 6; i++) { _sharkRun[i] = null; _sharkGone[i] = 0; }
            _hushHigh = _scalePicked = false;
            _thud = null; _strike = -1; _strikePhase = 0; _strikeHitAt = -99f;
            _shudderT = 0f; _strikeBluff = false;
        }
        // ---- shark at the glass ----
        /// <summary>A knock on the glass. True → the request is consumed; false → a shark is on its
        /// way to the glass and will answer the knock itself.</summary>
        public static bool SharkAtGlass(Vector3 near)
        {
            if (SeaOriginal || HybridOldFish) return SharkAtGlassOld(near);
            // Latch: for 4 s after a hit every knock is consumed without a new strike.
            if (Time.time - _strikeHitAt < 4.0f) return true; // the latch still gives: one knock per transit
            // nothing drawn: consume the knock, mark it done, show nothing
            if (!Built || _sea == null || !_seaOn || _shark == null || _shark.count == 0)
            {
                // Setting the latch here makes repeated knocks in the next 4 s take the early
                // return.
                _strike = -1; _strikePhase = 0; _strikeHitAt = Time.time;
                Debug.Log("[SWING] dam · shark at the glass: asked for while the sea hall's sea is not drawn — counted as done, nothing shown");
                try { SharkGlassHit?.Invoke(near); } catch (System.Exception e) { Debug.LogException(e); }
                return true;
            }
            if (_strike >= 0)
            {
                // a knock during the first half of a bluff's glide upgrades it to a real strike
                if (_strikeBluff && _strikePhase == 1 && _strikeT < _strikeDur * 0.55f)
                {
                    _strikeBluff = false;
                    // Moves the end point to the offset a real strike uses, the non-bluff case of
                    // the _strikeAt formula in StartStrike.
                    _strikeAt = _strikeGlass + _strikeN * (3.6f + 0.06f);
                }
                return false;
            }
            // With no usable shark or path, the knock is answered at once, with no strike.
            if (StartStrike(Loc(near), false)) return false; // the shark is on its way; the window is open
            Finish(near);
            return true;
        }
        static bool Finish(Vector3 near)
        {
            _strikeHitAt = Time.time; // the latch is the only memory of the knock
            try { SharkGlassHit?.Invoke(near); } catch (System.Exception e) { Debug.LogException(e); }
            return true;
        }
        /// <summary>A knock — or one of the sea's own tempers, a BLUFF. The same body either
        /// way; a bluff veers off before contact instead of reaching the glass.</summary>
        static bool StartStrike(Vector3 l, bool bluff)
        {
            // The bearing toward the visitor, computed fresh by whichever entry fired.
            Vector3 fwd = Vector3.zero;
            var cam = Camera.main;
            // The camera's forward is turned into local space. It stays zero with no main camera,
            // and then the side choices below take their fixed fallbacks.
            if (cam != null) fwd = _inv * cam.transform.forward;
            bool wind = l.z > 30.6f && Mathf.Abs(l.x - PierU) < 4.5f;
            // The lead grows with the visitor's speed: at speed 2 the stake is 11.
            float stake = Mathf.Max(0f, SeaHimSpeed) * 3f + 5f;
            if (bluff && (!wind || l.z < 47f || l.z > 61f)) return false; // a bluff only rides the glass window
            if (wind) // on the glass window: the strike lands a stake behind him
            {
                l.z = Mathf.Clamp(bluff ? l.z : l.z - stake, 50f, ShowHushCaseS);
                l.x = GateLine;
            }
            Vector3 cand; int befell; float toMe; Vector3 ctrl, norm;
            if (wind)
            {
                float sgn = Mathf.Abs(l.x - PierU) > 0.5f ? Mathf.Sign(l.x - PierU) : (fwd.x >= 0f ? 1f : -1f);
                // hx and W0 form a unit pair (hx² + W0² = 1).
                float W0 = 0.2708333f, hx = Mathf.Sqrt(1f - W0 * W0);
                cand = new Vector3(PierU + sgn * 3.5f * hx, -16.981657f, Mathf.Clamp(l.z, 33.5f, 70.7f));
                ctrl = new Vector3(sgn * hx / 3.5f, W0 / 4.8f, 0f); norm = ctrl.normalized;
            }
            else
            {
                float ox = l.x - TubeCU, oz = l.z - 31f;
                // Only points within 6 of the radius-13 ring about (TubeCU, 31) qualify. A point
                // 20 from the centre is 7 off and gets no strike.
                if (Mathf.Abs(Mathf.Sqrt(ox * ox + oz * oz) - 13f) > 6f) return false;
                float from = -Mathf.Atan2(oz, ox);
                // A real strike moves stake metres of arc ahead (stake / 13 radians). The clamp
                // keeps 0.08 rad off both ends.
                float ang = Mathf.Clamp(from + (bluff ? 0f : stake / 13f), 0.08f, Mathf.PI - 0.08f);
                Vector3 rim = TubeAt(ang * 13f, out ctrl, out Vector3 side);
                float reach = Vector3.Dot(l - rim, side);
                float sgn = bluff ? (Mathf.Abs(reach) > 0.35f ? Mathf.Sign(reach) : (Vector3.Dot(fwd, side) >= 0f ? 1f : -1f)) : -1f;
                float W0 = 0.5471698f, hx = Mathf.Sqrt(1f - W0 * W0);
                cand = rim + side * (sgn * 1.3f * hx) + Vector3.up * 1.7f;
                ctrl = side * (sgn * hx / 1.3f) + Vector3.up * (W0 / 2.9f);
                norm = ctrl.normalized;
            }
            norm.y = Mathf.Min(norm.y, SchBaitLen);
            norm.Normalize(); // unit by construction; re-normalize anyway

            Vector3 hit = cand;
            _strikeGlass = hit;
            _strikeN = norm;
            _strikeBluff = bluff;
            // A bluff ends 1.5 further off the glass than a real strike, so it never reaches
            // contact.
            _strikeAt = hit + norm * (3.6f + (bluff ? 1.5f : 0.06f));
            // The nearest shark that has a wet path through one of three seats off the glass.
            Vector3 gap = Vector3.Cross(Vector3.up, norm).normalized; // off the glass, horizontal
            befell = -1; toMe = float.MaxValue;
            for (int i = 0; i < 6; i++)
            {
                float d = (_sharkAt[i] - hit).sqrMagnitude;
                // Only sharks nearer than the current best are tested, so the result is the
                // nearest shark with any clear seat.
                if (d >= toMe) continue;
                Vector3 t = Vector3.Dot(gap, _sharkAt[i] - hit) < 0f ? -gap : gap; // the gap seat to its room's side
                Vector3[] seat = { hit + norm * 13f + t * 3.5f, hit + norm * 13f + Vector3.up * 4f,
                    hit + norm * ROut - t * 3.5f };
                // The first of the three seats with a wet arc becomes the control point.
                for (int k = 0; k < 3; k++) if (!PathDry(_sharkAt[i], seat[k], _strikeAt)) { befell = i; toMe = d; ctrl = seat[k]; break; }
            }
            if (befell < 0)
            {
                if (bluff) return false; // a bluff that found no wet arc simply doesn't happen
                for (int i = 0; i < 6; i++)
                {
                    float d = (_sharkAt[i] - hit).sqrMagnitude;
                    if (d < toMe) { toMe = d; befell = i; }
                }
                // Fallback: the nearest shark is placed 27 off the glass and 1.5 up, so its pass
                // starts in open water.
                _sharkAt[befell] = hit + norm * 27f + Vector3.up * 1.5f;
                ctrl = hit + norm * MegY1 + Vector3.up * 0.8f;
            }
            _strike = befell;
            _strikePhase = 1; _strikeT = 0f;
            _strikeFrom = _sharkAt[befell]; _strikeCtl = ctrl;
            // Duration is the control-polygon length at 9 per second, never under 1.5 s. Legs of
            // 18 and 9 give 3 s.
            _strikeDur = Mathf.Clamp((((ctrl - _strikeFrom).magnitude + (_strikeAt - ctrl).magnitude) / 9f), 1.5f, GateHalf);
            _strikeFwd = (ctrl - _strikeFrom).normalized;
            Debug.Log($"[SWING] dam · shark at the glass{(bluff ? " (its own temper: it will veer off)" : "")}: shark {befell + 1} turns in from {Mathf.Sqrt(toMe):0} m, {_strikeDur:0.0} s to the glass at ({W(hit).x:0.0}, {W(hit).y:0.0}, {W(hit).z:0.0})");
            return true;
        }
        /// <summary>True when the curved pass from <paramref name="from"/> through
        /// <paramref name="ctl"/> to <paramref name="to"/> meets dry ground or leaves the cavern
        /// at any sample (endpoints excluded).</summary>
        static bool PathDry(Vector3 from, Vector3 ctl, Vector3 to)
        {
            // 23 interior samples of the quadratic Bezier. The two ends are not tested.
            for (int k = 1; k < 24; k++)
            {
                float u = k / 24f;
                Vector3 q = Vector3.Lerp(Vector3.Lerp(from, ctl, u), Vector3.Lerp(ctl, to, u), u);
                if (DryAt(q, 1.1f) || !InCavern(q.x, q.z, 1.5f)) return true;
            }
            return false;
        }
        static void StepStrike(float dt, Vector3 lap, Vector3 lapFwd)
        {
            int i = _strike;
            _strikeT += dt;
            Vector3 p, fwd; float sink, gz = 0f;
            Vector3 right = Vector3.Cross(Vector3.up, _strikeN).normalized; // off the glass, horizontal
            if (_strikePhase == 1)
            {
                float u = Mathf.Clamp01(_strikeT / _strikeDur);
                float e = u * u * (0.6f + ShaftT * u); // slowest at the start
                Vector3 seg = Vector3.Lerp(_strikeFrom, _strikeCtl, e);
                Vector3 nxt = Vector3.Lerp(_strikeCtl, _strikeAt, e);
                p = Vector3.Lerp(seg, nxt, e);
                fwd = (nxt - seg).sqrMagnitude > 1e-4f ? (nxt - seg).normalized : -_strikeN;
                // Over the last 18 % of the glide it turns to face the glass. A bluff instead
                // turns toward its veer to the side.
                if (e > 0.82f) fwd = Vector3.Slerp(fwd, _strikeBluff ? (-_strikeN + right * 0.8f).normalized : -_strikeN, (e - 0.82f) / 0.18f);
                sink = 1.2f + 1.6f * u;
                // Only a real strike reaches GlassHit. A bluff goes straight to its bank-away.
                if (u >= 1f) { _strikePhase = 2; _strikeT = 0f; if (!_strikeBluff) GlassHit(); }
            }
            else if (_strikePhase == 2)
            {
                float u = Mathf.Clamp01(_strikeT / 0.9f), eo = 1f - (1f - u) * (1f - u);
                if (_strikeBluff)
                {
                    // the bluff banks away on a forward-right arc off the window
                    p = _strikeAt + right * (GateHalf * eo) + _strikeN * (0.9f * eo * eo);
                    fwd = Vector3.Slerp((-_strikeN + right * 0.8f).normalized, (right + _strikeN * 0.3f).normalized, eo); sink = 2.2f - 0.6f * u; gz = PadV * Mathf.Sin(u * Mathf.PI);
                }
                else
                {
                    p = _strikeAt + _strikeN * (2.4f * eo) + Vector3.up * (0.5f * eo);
                    fwd = Vector3.Slerp(-_strikeN, (right + _strikeN * 0.35f).normalized, eo); sink = 0.5f + 1.5f * u; gz = 24f * Mathf.Sin(u * Mathf.PI);
                }
                // The sweep home starts from wherever this phase ended, so there is no jump.
                if (u >= 1f) { _strikePhase = 3; _strikeT = 0f; _strikeFrom = p; _strikeFwd = fwd; }
            }
            else // the plain sweep home (~4.5 s to the bank's own pose) — never a snap
            {
                float u = Mathf.Clamp01(_strikeT / 4.5f);
                float e = u * u * (3f - 2f * u); // ease in and out
                // The lap point keeps moving while the sweep blends toward it. The start point
                // drifts 9 along the old heading.
                p = Vector3.Lerp(_strikeFrom + _strikeFwd * (9f * u), lap, e);
                fwd = Vector3.Slerp(_strikeFwd, lapFwd.normalized, e);
                sink = 1.5f - 0.6f * u;
                // Once _strike is cleared, StepRunners poses the shark from its lap on the next
                // frame.
                if (u >= 1f) { _strike = -1; _strikeBluff = false; } // the normal bank carries it now, continuously
            }
            _sharkAt[i] = p;
            _shark.m[i] = Pose(p, fwd, gz, 1f); _shark.swim[i] = sink;
        }
        static void StepBluff(float dt, int zn, Vector3 l)
        {
            // While anything blocks a bluff, the next one is pushed at least 4 s ahead.
            if (zn == 0 || _strike >= 0 || CaseOnItsWay || SeaHush > 0.01f) { _bluffAt = Mathf.Max(_bluffAt, _seaT + 4f); return; }
            if (_seaT < _bluffAt) return;
            // The gap is LiftBU plus 0 to 12 s.
            _bluffAt = _seaT + LiftBU + 12f * Mathf.Abs(Mathf.Sin(_seaT * 1.37f)); // never twice in quick succession
            StartStrike(l, true);
        }
        static void GlassHit()
        {
            _strikeHitAt = Time.time; // any second strike inside 4 s is a bug
            SeaThudAge = 0f; SeaThudAt = _strikeGlass;  // the thud hook names the exact glass site
            Vector3 g = W(_strikeGlass);
            Sfx("shark_glass_thud", "blast_door_stop", g, YColRank, ROut); // the dedicated thud — never the blast door
            Sfx("hull_groan", "hull_strain", g, 0.9f, ROut);
            _shudderT = FinSink;
            // 42 bubbles, 0.25 off the glass. Emission is off, so this burst is the only source.
            if (_thud != null) { _thud.transform.position = W(_strikeGlass + _strikeN * 0.25f); if (!_thud.isPlaying) _thud.Play(); _thud.Emit(42); }
            // Shake only within 14 of the hit.
            if (_it != null && _it._motor != null && ((_it._motor.transform.position - g).sqrMagnitude < 14f * 14f))
            {
                var c = _it._motor.GetComponent<SwingCombat>();
                if (c != null) c.RaiseShake(0.5f); // the hull shake — light, and only up close
            }
            Debug.Log($"[SWING] dam · shark at the glass: HIT at ({g.x:0.0}, {g.y:0.0}, {g.z:0.0}) — the glass holds");
            try { SharkGlassHit?.Invoke(g); } catch (System.Exception e) { Debug.LogException(e); }
        }

        /// <summary>The light flicker after a hit. Only the shared material's own colour and
        /// emission are scaled, and they get their colour back once the window closes.</summary>
        static void StepShudder(float dt)
        {
            if (_shudderT <= 0f || _seaGlowWhite == null) return;
            _shudderT -= dt;
            // A finished window gives mul = 1, the lamp's own colour. While the window runs, the
            // flicker stays between 0.35 and 1 times that colour.
            float mul = _shudderT <= 0f ? 1f : 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(_shudderT * 41f)) * (1f - _shudderT / FinSink * 0.6f);
            Color c = SeaLampHdr * mul;
            _seaGlowWhite.SetColor("_Color", c);
            if (_seaGlowWhite.HasProperty("_EmissionColor")) _seaGlowWhite.SetColor("_EmissionColor", c);
        }

        /// <summary>The small burst of bubbles at the glass — a separate particle system.</summary>
        static void ThudBubbles(Transform g)
        {
            var go = new GameObject("Glass thud bubbles");
            go.transform.SetParent(g, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Starts stopped and empty, with emission disabled below. Particles come only from the
            // Emit call in GlassHit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false; main.maxParticles = 120;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(ShaftT, 2.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.16f);
            main.gravityModifier = -0.22f; // up
            // Bubbles that have already left stay where they are if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(0.9f, 0.97f, 1f, FinSink);
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.5f;
            var noise = ps.noise;
            noise.enabled = true; noise.strength = ShaftT; noise.frequency = FinSink;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = SeaOwn(new Material(Shader.Find("Sprites/Default")) { name = "DamSeaThudBubble",
                mainTexture = _bubbleTex, renderQueue = 2950 });
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            _thud = ps;
        }

        static Mesh JackMesh()
        {
            float[,] sec = {
                { 0.015f, 0.020f, 0.030f, 0f }, { 0.06f, 0.050f, 0.100f, 0.010f },
                { 0.15f, PitHeight, 0.170f, 0.015f }, { 0.30f, 0.080f, 0.205f, 0.015f },
                { 0.47f, PitHeight, 0.190f, 0.010f }, { 0.64f, SeamW, 0.120f, 0.004f },
                { SchJackLen, 0.020f, 0.050f, 0.000f }, { 0.87f, 0.010f, 0.022f, 0.000f } };
            var tails = new List<Vector3[]> {
                new Vector3[] { V3(0, 0.010f, -0.37f), V3(0, 0.200f, -0.53f), V3(0, 0.030f, -0.46f) },
                new Vector3[] { V3(0, -0.010f, -0.37f), V3(0, -0.200f, -0.53f), V3(0, -0.030f, -0.46f) },
                new Vector3[] { V3(0, 0.200f, 0.020f), V3(0, 0.340f, -0.08f), V3(0, 0.160f, -0.16f), V3(0, 0.080f, -0.30f) },
                new Vector3[] { V3(0, -0.190f, 0.000f), V3(0, -0.320f, -0.10f), V3(0, -0.150f, -0.16f), V3(0, -0.070f, -0.30f) },
                new Vector3[] { V3(PitHeight, -0.02f, 0.20f), V3(0.12f, -0.14f, 0.02f), V3(PitHeight, -0.05f, 0.10f) },
                new Vector3[] { V3(-0.07f, -0.02f, 0.20f), V3(-0.12f, -0.14f, 0.02f), V3(-0.07f, -0.05f, 0.10f) } };
            return FishLoft("DamFishJack", SchJackLen, sec, 12, tails, Color.white);
        }
    }
}
