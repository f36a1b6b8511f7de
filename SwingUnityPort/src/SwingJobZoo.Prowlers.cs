/*
 * Runs the loose big cats of a night chase, one prowler at a time, with dt. StepProwler checks a
 * prowler's state in priority order and returns after the first behaviour that acts: coming out,
 * recovering, bound, leaving the zoo, going at the player, stalking a bystander, or roaming a grid
 * of road nodes. StepHits and Strand compare web hand states and arc counters against the values
 * they saw last time, and pass each new hit to Struck. Struck adds to p.bind until Bind puts the
 * cat in Bound, and StepBound later frees it. Movement goes through Onward, which either walks an
 * ExitPath out of the zoo or has Rejoin place the cat on a lane node for Next to continue from.
 * Every timer is compared against the shared clock _nightT.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        /// <summary>
        /// Only one branch acts per call. While Coming, a prowler only tries ComeOut once _nightT
        /// reaches the shared _nextOut. A success pushes _nextOut NightEvery ahead, which spaces
        /// out the arrivals of all prowlers.
        /// </summary>
        void StepProwler(Prowler p, Vector3 me, float dt)
        {
            if (p.resolved) return;
            if (p.mode == Mode.Coming)
            {
                if (_nightT >= _nextOut && ComeOut(p, me))
                    _nextOut = _nightT + NightEvery;
                return;
            }
            SwingBigCat cat = p.cat;
            // The cat object is gone, so the prowler is reset to Coming with its grab struck and
            // its web wrap dropped. _nextOut is pulled to at most 3 s away, so it reappears soon.
            // For example, if the next arrival was 20 s off, it becomes 3 s.
            if (cat == null)
            {
                if (p.grab != null) p.grab.Strike();
                p.grab = null;
                p.wrap = null;
                p.mode = Mode.Coming;
                p.exiting = p.limp = p.leaving = false;
                p.bind = 0f;
                _nextOut = Mathf.Min(_nextOut, _nightT + 3f);
                Note("the chase: the " + p.kind + " is gone from the world: out again");
                return;
            }
            // Downed, crated and dead prowlers get no behaviour at all.
            if (cat.Down || p.mode == Mode.Crated || p.mode == Mode.Dead) return;
            // While the cat is limp, only the flag is set. The recovery branch below runs on the
            // first call after the cat stops being limp.
            if (cat.Gore != null && cat.Gore.Limp) { p.limp = true; p.prey = null; return; }
            Vector3 him = cat.Feet;
            float dHim = Flat(me - him);

            // cool counts down on every live step. While it is above zero, the prowler cannot turn
            // on the player or pick prey.
            p.cool -= dt;
            if (p.limp)
            {
                p.limp = false;
                // The 3 s cool stops the recovered cat from turning straight onto a nearby player.
                // A bound cat keeps its mode and is not sent running.
                p.cool = 3f;
                p.bind = 0f;
                if (p.mode != Mode.Bound)
                {
                    p.mode = Mode.Bolt;
                    Onward(p, me, true, true);
                }
                Note("the chase: the " + p.kind + " is up again");
                return;
            }
            if (cat.holds < p.holds) // A GRAB GAVE: take a hit where it landed
            {
                // Syncing p.holds down makes each release count once. A rise in cat.holds is not
                // copied here, so only a later drop below the stored count counts again.
                p.holds = cat.holds;
                if (cat.LastHitByHim) Hurt(p, me);
            }

            if (cat.Webs != p.webs)
            {
                p.webs = cat.Webs;
                // Struck stamps webAt for every web hit, including those from Strand. A web
                // already counted within WebOnce is therefore not counted a second time through
                // this counter.
                if (_nightT - p.webAt > WebOnce)
                {
                    Note("the chase: a web's blow on the " + p.kind);
                    Struck(p, 0.5f, true, me);
                }
                // Struck may have bound the cat or resolved the prowler. The rest of the step must
                // not run on top of that.
                if (p.resolved || cat.Down) return;
            }

            if (p.mode == Mode.Bound)
            {
                // While bound, bar decay, scanning and all movement are skipped. StepBound alone
                // decides when the cat tears free.
                StepBound(p, me, dt);
                return;
            }

            // THE HIT DECAYS: a cat that goes many seconds without being struck gives its
            // bar back slowly rather than keeping every fraction it has ever lost.
            if (_nightT - p.hitAt > 8f)
                p.bind = Mathf.Max(0f, p.bind - BindDecay * dt);

            // Scan refreshes p.near. Both the run test and the panic alert read it.
            Scan(p, him);
            if (cat.Leaping) return;

            if (p.exiting)
            {
                // The exit path is re-checked only once the previous walk has arrived. If the
                // rebuilt path still ends more than 4 units away, the cat keeps walking it.
                if (!cat.Arrived) return;
                if (OnZoo(him))
                {
                    List<Vector3> path = ExitPath(him, SideOf(p));
                    if (Flat(path[path.Count - 1] - him) > 4f)
                    {
                        cat.Walk(path, true);
                        return;
                    }
                }
                // The cat has left zoo land or is near the path's end. It then joins the street
                // grid at walking pace, with no bias away from the player.
                p.exiting = false;
                p.mode = Mode.Roam;
                Rejoin(p, me, true, false);
                Note("the chase: the " + p.kind + " is out of the zoo and in the streets");
                return;
            }

            // A PLAYER IN RANGE TURNS THE CAT TO HIM AT ONCE.
            if (p.cool <= 0f && dHim < 9f && Mathf.Abs(me.y - him.y) < 2.5f && !SwingDriver.Active)
            {
                // All four conditions must hold: the cool has expired, the flat distance is under
                // 9, the height difference is under 2.5, and SwingDriver is not active. The test
                // runs again on every step, so AtHim lasts only while these stay true.
                GoFor(p, me, dHim);
                return;
            }

            if (p.mode == Mode.AtHim) // THE PLAYER WENT: he runs with its own head start
            {
                // It reaches here only when the range test above failed. Onward is called with run
                // and away both false.
                p.mode = Mode.Roam;
                Onward(p, me, false, false);
                return;
            }

            if (p.mode == Mode.Stalk)
            {
                StepStalk(p, me);
                return;
            }

            // The prey search runs at most every 0.5 s and only once the cool has expired. A found
            // bystander switches the prowler to Stalk from the next step.
            if (p.cool <= 0f && _nightT >= p.repathAt)
            {
                p.repathAt = _nightT + 0.5f;
                SwingBystanders.Civ pick = Prey(him);
                if (pick != null)
                {
                    p.prey = pick;
                    p.mode = Mode.Stalk;
                    return;
                }
            }

            if (dHim < 50f && _nightT >= p.growlAt)
            {
                cat.Growl();
                // The next growl comes at a random 6 to 11 s later, and only while the player is
                // within 50.
                p.growlAt = _nightT + UnityEngine.Random.Range(6f, 11f);
            }
            if (cat.Arrived)
            {
                // Arrived means the cat reached its current grid node, so Next chooses the
                // following one.
                Next(p, me);
                return;
            }
            // HE CRUISES and HE SPRINTS: he RUNS when he is bolting, or when the player is
            // far off and nobody is near him.
            bool fast = p.mode == Mode.Bolt || dHim > 70f && p.near > 32f;
            // The walk is re-issued to the same target node gx,gz with the new speed. The 1 s
            // repathAt stop limits how often the speed can flip. For example, with dHim 80 and
            // near 40 the cat runs; with near 20 it walks.
            if (fast != p.run && _nightT >= p.repathAt) // ONE SET PER CHANGE
            {
                p.repathAt = _nightT + 1f;
                p.run = fast;
                cat.Walk(new[] { NodeAt(p.gx, p.gz) }, fast);
            }
        }

        /// <summary>
        /// Finds the flat distance to the nearest living bystander, at most every 0.4 s. Bystander
        /// positions are U times this class's units, hence v.pos / U here and at * U for the alert.
        /// </summary>
        void Scan(Prowler p, Vector3 at)
        {
            if (_nightT < p.scanAt) return;
            p.scanAt = _nightT + 0.4f;
            // 999 stands for no bystander found. It also passes StepProwler's near > 32 run test.
            p.near = 999f;
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ v = civs[i];
                    if (!Alive(v)) continue;
                    float dv = Flat(v.pos / U - at);
                    if (dv < p.near) p.near = dv;
                }
            // The alert repeats at most every 0.8 s while someone is within PanicAt.
            if (p.near < PanicAt && _nightT >= p.alertAt)
            {
                p.alertAt = _nightT + 0.8f;
                SwingBystanders.TriggerAlert(at.x * U, at.z * U, 2.6f, 1.2f);
            }
        }

        // Bystanders the cats hunt.
        static bool Alive(SwingBystanders.Civ v)
            => v != null && v.root != null && v.root.gameObject.activeInHierarchy
               && !v.isDead && !v.seated && v.state != "ragdoll";

        /// <summary>
        /// Returns the nearest living bystander closer than 18 flat units who stands where
        /// SwingRoads.Dry holds. On equal distance the first in the list is kept. It returns null
        /// when there are no bystanders or none qualify.
        /// </summary>
        static SwingBystanders.Civ Prey(Vector3 at)
        {
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs == null) return null;
            SwingBystanders.Civ best = null;
            float bestD = 18f;
            for (int i = 0; i < civs.Count; i++)
            {
                SwingBystanders.Civ v = civs[i];
                if (!Alive(v)) continue;
                float d = Flat(v.pos / U - at);
                if (d >= bestD) continue;
                if (!SwingRoads.Dry(v.pos.x, v.pos.z)) continue;
                bestD = d;
                best = v;
            }
            return best;
        }

        /// <summary>
        /// Keeps a stalk going. It gives up on a dead mark or a running cool, or when the mark is
        /// more than 27 away. It pounces inside PounceAt; otherwise it re-aims the walk every 0.4
        /// s, running while the mark is more than 7 away.
        /// </summary>
        void StepStalk(Prowler p, Vector3 me)
        {
            SwingBigCat cat = p.cat;
            SwingBystanders.Civ mark = p.prey;
            if (!Alive(mark) || p.cool > 0f)
            {
                p.prey = null;
                p.mode = Mode.Roam;
                Onward(p, me, false, false);
                return;
            }
            Vector3 mp = Ground(mark.pos / U);
            float dMark = Flat(mp - cat.Feet);
            if (dMark > 27f) // THE MARK WALKED OFF: the cat does not give chase.
            {
                p.prey = null;
                p.mode = Mode.Roam;
                Onward(p, me, false, false);
                return;
            }
            if (dMark < PounceAt)
            {
                // The 7 s cool makes StepStalk drop the stalk on its next call. This stops a
                // second pounce before this one plays out.
                p.cool = 7f;
                Vector3 from = cat.Feet;
                cat.Growl();
                cat.Leap(mp, 0.5f, () =>
                {
                    // The landing callback acts only if the cat still exists, is still stalking
                    // and no cutscene plays. It then bolts away from the player's current
                    // position, or from the launch point when there is no motor.
                    if (p.cat == null || p.mode != Mode.Stalk || SwingCutscene.Playing)
                        return;
                    p.prey = null;
                    p.mode = Mode.Bolt;
                    Onward(p, _motor != null ? _motor.transform.position : from, true, true);
                });
                // Floored down, and NOT lethal.
                SwingContact.Window win = SwingApexBeasts.Pounce(cat, 0.5f, 110f, FirstLeaves,
                    SwingOpponentDamage.HitDamage(110f, FirstLeaves), "a big cat",
                    false, null, () => p.cat == cat);
                // Pounce may return null, so the not-lethal and floored flags are set only on a
                // real window. The said latch keeps the roar and note to one per pounce, however
                // many times landed fires.
                if (win != null)
                {
                    win.lethal = false;
                    win.floored = true;
                    bool said = false;
                    win.landed = t =>
                    {
                        if (said || p.cat == null) return;
                        said = true;
                        p.cat.Roar(); Note("the chase: the " + p.kind + " knocked someone down");
                    };
                }
                return;
            }
            if (_nightT >= p.repathAt)
            {
                p.repathAt = _nightT + 0.4f;
                cat.Walk(new[] { mp }, dMark > 7f);
            }
        }

        /// HIM: walk at the player and pounce at the last of the ground between.
        void GoFor(Prowler p, Vector3 me, float dHim)
        {
            SwingBigCat cat = p.cat;
            // Entering AtHim clears repathAt, so the first walk toward the player is issued on
            // this very call.
            if (p.mode != Mode.AtHim)
            {
                p.mode = Mode.AtHim;
                p.prey = null;
                p.repathAt = 0f;
                cat.Growl();
            }
            // Beyond SwipeAt, the cat closes in at walking pace and re-aims every 0.35 s.
            if (dHim > SwipeAt)
            {
                if (_nightT >= p.repathAt)
                {
                    p.repathAt = _nightT + 0.35f;
                    cat.Walk(new[] { Ground(me) }, false);
                }
                return;
            }
            // The 5 s cool stops another leap and blocks the range test in StepProwler until it
            // runs out.
            p.cool = 5f;
            cat.Leap(Ground(me), 0.45f, () =>
            {
                if (p.cat == null || p.mode != Mode.AtHim || SwingCutscene.Playing || _motor == null)
                    return;
                Vector3 now = _motor.transform.position;
                p.mode = Mode.Bolt;
                Onward(p, now, true, true);
            });
            // Floored down, not lethal.
            SwingContact.Window win = SwingApexBeasts.Pounce(cat, 0.45f, 110f, FirstLeaves,
                SwingOpponentDamage.HitDamage(110f, FirstLeaves),
                "a big cat",
                false,
                t =>
                {
                    // The hit deals 1 damage to the player and the cat roars. It does nothing once
                    // the player is dead, during a cutscene, or after the cat is gone.
                    if (SwingPlayerDamage.Dead || SwingCutscene.Playing || p.cat == null) return;
                    SwingPlayerDamage.Hurt(this, 1f, "a big cat");
                    p.cat.Roar(); Note("the chase: the " + p.kind + " got him");
                },
                () => p.cat == cat);
            if (win != null)
            {
                win.lethal = false;
                win.floored = true;
            }
        }

        /// <summary>
        /// Reacts to a grab released by the player. A bound, leaping or exiting cat ignores it.
        /// Within 16 and not tangled, the cool is cleared, so the range test can turn the cat
        /// straight back onto the player. Otherwise it bolts.
        /// </summary>
        void Hurt(Prowler p, Vector3 me)
        {
            if (p.mode == Mode.Bound || p.cat.Leaping || p.exiting) return;
            p.prey = null;
            if (Flat(me - p.cat.Feet) < 16f && !p.cat.Tangled)
            {
                p.cool = 0f;
                p.mode = Mode.Roam;
                return;
            }
            p.mode = Mode.Bolt;
            Onward(p, me, true, true);
        }

        /// <summary>
        /// Chooses the next grid node from the up to four edges EdgeOk allows. Each edge gets a
        /// random score. Stepping back to the previous node costs 2, so it loses to any other edge
        /// unless bias outweighs that. If no edge is allowed, nx,nz stay at the previous node.
        /// </summary>
        void Next(Prowler p, Vector3 me)
        {
            int x = p.gx, z = p.gz;
            Vector3 at = NodeAt(x, z);
            Vector3 away = me - at; away.y = 0f;
            var flat = away.magnitude;
            if (flat > 1f) away /= flat;
            bool leaving = p.leaving || p.mode == Mode.Bolt;
            float best = float.MinValue;
            int nx = p.px, nz = p.pz;
            for (int i = 0; i < 4; i++)
            {
                int tx = x + StepX[i], tz = z + StepZ[i];
                if (!EdgeOk(x, z, tx, tz)) continue;
                Vector3 step = NodeAt(tx, tz) - at; step.y = 0f;
                step.Normalize();
                float s = UnityEngine.Random.value;
                if (tx == p.px && tz == p.pz) s -= 2f;
                // While leaving, a step straight at the player scores between -1.5 and -0.5, and a
                // step straight away scores between 1.5 and 2.5. So the step away always beats the
                // step toward. Past 90, a roaming cat drifts toward the player instead.
                if (leaving) s -= Vector3.Dot(step, away) * 1.5f;
                else if (flat > 90f) s += Vector3.Dot(step, away) * 0.8f;
                if (s > best) { best = s; nx = tx; nz = tz; }
            }
            p.px = x; p.pz = z;
            p.gx = nx; p.gz = nz;
            // A bolt ends once the cat is more than 40 from the player.
            if (p.mode == Mode.Bolt && flat > 40f) p.mode = Mode.Roam;
            bool run = p.leaving || p.mode == Mode.Bolt || (flat > 70f && p.near > PanicAt);
            p.run = run;
            p.cat.Walk(new[] { NodeAt(nx, nz) }, run);
        }

        /// <summary>
        /// Puts the cat onto the centre line of the nearest road lane, and picks a start node on
        /// that line. If no lane is valid, the lane is taken to run along Z. px,pz are set to the
        /// node not chosen, so Next treats it as the node just left and avoids turning back.
        /// </summary>
        void Rejoin(Prowler p, Vector3 me, bool run, bool away)
        {
            SwingBigCat cat = p.cat;
            if (cat == null) return;
            Vector3 at = cat.Feet;
            SwingRoads.Lane lane = SwingRoads.NearestLane(at.x * U, at.z * U);
            bool alongZ = !lane.valid || lane.alongZ;
            float centre = SwingRoads.CentreLine(alongZ, alongZ ? at.x * U : at.z * U);
            Vector3 onLane = Ground(alongZ ? new Vector3(centre / U, 0f, at.z) : new Vector3(at.x, 0f, centre / U));
            int ax, az, bx, bz;
            if (alongZ)
            {
                // The column is rounded onto the centre line. The two rows bracket the cat: for
                // example, a ratio at.z*U/CellZ of 3.2 gives rows 2 and 3.
                ax = bx = Mathf.RoundToInt(centre / CellX - 0.5f);
                az = Mathf.FloorToInt(at.z * U / CellZ - 0.5f);
                bz = az + 1;
            }
            else
            {
                az = bz = Mathf.RoundToInt(centre / CellZ - 0.5f);
                ax = Mathf.FloorToInt(at.x * U / CellX - 0.5f);
                bx = ax + 1;
            }
            bool aOk = NodeOk(ax, az);
            bool bOk = NodeOk(bx, bz);
            // Neither bracketing node is usable, so the 3x3 block of cells around the cat is
            // searched for the nearest usable node.
            if (!aOk && !bOk)
            {
                int ox, oz;
                NodeOf(at, out ox, out oz);
                float bestD = float.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!NodeOk(ox + dx, oz + dz)) continue;
                        float d = Flat(NodeAt(ox + dx, oz + dz) - at);
                        if (d < bestD)
                        {
                            bestD = d;
                            ax = ox + dx;
                            az = oz + dz;
                        }
                    }
                // No usable node nearby. The cat is parked on its own cell and walks toward the
                // player at walking pace, with at least 2 s of cool.
                if (bestD == float.MaxValue)
                {
                    p.gx = p.px = ox;
                    p.gz = p.pz = oz;
                    p.run = false;
                    p.cool = Mathf.Max(p.cool, 2f);
                    cat.Walk(new[] { Ground(me) }, false);
                    return;
                }
                p.gx = p.px = ax;
                p.gz = p.pz = az;
                p.run = run;
                cat.Walk(new[] { NodeAt(ax, az) }, run);
                return;
            }
            Vector3 a = NodeAt(ax, az);
            Vector3 b = NodeAt(bx, bz);
            // If only one node is usable, it is taken. When fleeing, the one farther from the
            // player is taken; otherwise the one nearer the cat. The cat walks to the lane point
            // first, then to that node.
            bool first = aOk != bOk ? aOk
                : away ? Flat(a - me) > Flat(b - me)
                : Flat(a - at) < Flat(b - at);
            p.gx = first ? ax : bx;
            p.gz = first ? az : bz;
            p.px = first ? bx : ax;
            p.pz = first ? bz : az;
            p.run = run;
            cat.Walk(new[] { onLane, first ? a : b }, run);
        }

        void Onward(Prowler p, Vector3 me, bool run, bool away)
        {
            SwingBigCat cat = p.cat;
            if (cat == null) return;
            // Once a cat is on zoo land, or already exiting, it always runs the exit path,
            // whatever run and away were asked for.
            if (p.exiting || OnZoo(cat.Feet))
            {
                p.exiting = true;
                p.prey = null;
                cat.Walk(ExitPath(cat.Feet, SideOf(p)), true);
                return;
            }
            Rejoin(p, me, run, away);
        }

        static bool OnZoo(Vector3 at) => SwingZooLand.IsZoo(at.x * U, at.z * U);

        /// <summary>
        /// Index mod 3 gives side offsets of -1.7, 0 and 1.7. For example, prowlers 0, 1, 2 and 3
        /// get -1.7, 0, 1.7 and -1.7, so cats leaving together take parallel lines.
        /// </summary>
        float SideOf(Prowler p) => (_night.IndexOf(p) % 3 - 1) * 1.7f;

        /// <summary>
        /// Builds the route as _flee in reverse followed by _wayOut. Each point is shifted sideways
        /// by side, then the route is joined from the cat's position.
        /// </summary>
        List<Vector3> ExitPath(Vector3 from, float side)
        {
            List<Vector3> route = new List<Vector3>(_flee.Count + _wayOut.Count);
            for (int i = _flee.Count - 1; i >= 0; i--) route.Add(_flee[i]);
            int outFrom = route.Count;
            foreach (Vector3 v in _wayOut) route.Add(v);

            List<Vector3> lane = new List<Vector3>(route.Count);
            for (int k = 0; k < route.Count; k++)
            {
                // This is a central difference, so each point's offset follows the local heading.
                // The first and last points use a one-sided difference.
                Vector3 dir = route[Mathf.Min(k + 1, route.Count - 1)] - route[Mathf.Max(k - 1, 0)];
                dir.y = 0f;
                // Cross(up, dir) is horizontal and at right angles to dir. A near-zero dir gives
                // no offset instead of a NaN.
                Vector3 off = dir.sqrMagnitude > 0.0001f ? Vector3.Cross(Vector3.up, dir.normalized) : Vector3.zero;
                lane.Add(Ground(route[k] + off * side));
            }

            List<Vector3> path = new List<Vector3>(lane.Count + 1);
            // Fewer than two lane points cannot form a segment, so the path is just the cat's own
            // ground point.
            if (lane.Count < 2)
            {
                path.Add(Ground(from));
                return path;
            }
            Vector3 local = L(from);
            int next;
            // Inside this local-frame box, the cat is led out by fixed local points: along a
            // column to z 15.5, then to z 20.5. The path then joins the route at the first _wayOut
            // point, which skips the reversed _flee part.
            if (Mathf.Abs(local.x) < HalfX && local.z < 19f && local.z > HouseBack)
            {
                float col = float.MaxValue;
                int hit = -1;
                // When several entries of Lanes match, the last one wins. A cat on one is first
                // sent to z -2.4, then across 2.75 to the column beside it.
                for (int i = 0; i < Lanes.Length; i++)
                    if (Mathf.Abs(local.x - Lanes[i]) < 1.5f && local.z > -2.7f && local.z < 14f)
                        hit = i;
                if (hit >= 0)
                {
                    col = Lanes[hit] + 2.75f;
                    path.Add(Ground(W(Lanes[hit], 0f, -2.4f)));
                    path.Add(Ground(W(col, 0f, -2.4f)));
                }
                else
                {
                    // col starts at MaxValue, so the first candidate is always taken and the
                    // nearest of the four columns wins.
                    foreach (float s in new[] { -8.25f, -2.75f, 2.75f, 8.25f })
                        if (Mathf.Abs(local.x - s) < Mathf.Abs(local.x - col)) col = s;
                    if (Mathf.Abs(local.x - col) > 0.5f && local.z < 15.5f)
                        path.Add(Ground(W(col, 0f, local.z)));
                }
                if (local.z < 15.5f) path.Add(Ground(W(col, 0f, 15.5f)));
                path.Add(Ground(W(Mathf.Clamp(side * 1.3f, -2.6f, 2.6f), 0f, 20.5f)));
                next = outFrom;
            }
            else
            {
                float bestD = float.MaxValue;
                int seg = 0;
                Vector3 foot = lane[0];
                for (int i = 0; i + 1 < lane.Count; i++)
                {
                    Vector3 a = lane[i];
                    Vector3 ab = lane[i + 1] - a; ab.y = 0f;
                    Vector3 af = from - a; af.y = 0f;
                    // Projects the cat onto the segment with t clamped to 0 to 1. The path joins
                    // at the closest foot and continues from the segment's end point.
                    float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(af, ab) / ab.sqrMagnitude) : 0f;
                    Vector3 q = Vector3.Lerp(lane[i], lane[i + 1], t);
                    float d = Flat(q - from);
                    if (d < bestD)
                    {
                        bestD = d;
                        seg = i;
                        foot = q;
                    }
                }
                path.Add(Ground(foot));
                next = seg + 1;
            }
            for (; next < lane.Count; next++) path.Add(lane[next]);

            int n = path.Count;
            if (n >= 2)
            {
                Vector3 tail = path[n - 1] - path[n - 2]; tail.y = 0f;
                // Only the final point is pushed on along the last heading. Side -1.7 gives 0,
                // side 0 gives 9 and side 1.7 gives 18, which spreads the cats where the route
                // ends.
                float push = Mathf.Clamp(Mathf.RoundToInt(side / 1.7f) + 1, 0, 2) * 9f;
                if (tail.sqrMagnitude > 1f && push > 0f)
                    path[n - 1] = Ground(path[n - 1] + tail.normalized * push);
            }
            return path;
        }

        /// <summary>
        /// Hits count only on a live, standing cat that is out and neither coming nor crated. Bound
        /// cats stay hittable, so webs can extend their hold.
        /// </summary>
        bool Hittable(Prowler p)
            => !p.resolved && p.cat != null && !p.cat.Down && p.mode != Mode.Coming && p.mode != Mode.Crated;

        void Struck(Prowler p, float worth, bool web, Vector3 me)
        {
            SwingBigCat cat = p.cat;
            if (!Hittable(p)) return;
            // webAt is stamped before the mode checks. A web on a bound cat therefore also blocks
            // StepProwler's counter from counting it again.
            if (web) p.webAt = _nightT;
            if (p.mode == Mode.Bound)
            {
                // On a bound cat, a hit only lifts the remaining hold to at least WebHold for a
                // web or 16 otherwise. The first web also adds the wrap.
                p.hold = Mathf.Max(p.hold, web ? WebHold : 16f);
                if (web && !p.webbed)
                {
                    p.webbed = true;
                    Wrap(p, true);
                }
                return;
            }
            // hitAt restarts the 8 s quiet period before StepProwler begins draining bind.
            p.bind += worth;
            p.hitAt = _nightT;
            if (p.bind >= DownAt)
            {
                Bind(p, web);
                return;
            }
            p.prey = null;
            if (web)
            {
                cat.Growl();
                cat.Tangle(5f, me);
                p.cool = Mathf.Max(p.cool, 6f);
                Note("the chase: the " + p.kind + " tangled, " + p.bind.ToString("0.00") + " of the way down");
                if (!cat.Leaping)
                {
                    p.mode = Mode.Bolt;
                    Onward(p, me, true, true);
                }
                return;
            }
            cat.Roar();
            if (!cat.Leaping)
            {
                p.mode = Mode.Bolt;
                Onward(p, me, true, true);
            }
        }

        /// <summary>
        /// Bind is pinned at 1 for as long as the cat is bound. growlAt is pushed 2 s ahead so
        /// StepBound does not growl at once.
        /// </summary>
        void Bind(Prowler p, bool web)
        {
            p.mode = Mode.Bound;
            p.bind = 1f;
            p.hold = web ? WebHold : 16f;
            p.webbed = web;
            p.prey = null;
            p.leaving = false;
            p.cat.Bind(web);
            p.cat.Growl();
            if (web) Wrap(p, true);
            p.growlAt = _nightT + 2f;
            Note("the chase: the " + p.kind + " is down, " + (web ? "webbed" : "stunned") + ": its cage is the catch's");
        }

        void StepBound(Prowler p, Vector3 me, float dt)
        {
            SwingBigCat cat = p.cat;
            p.hold -= dt;
            // In the last 6 s of the hold, the cat growls every 1.6 s as a warning.
            if (p.hold < 6f && _nightT >= p.growlAt)
            {
                cat.Growl();
                p.growlAt = _nightT + 1.6f;
            }
            // When the hold runs out, the wrap is removed, bind and webbed are cleared, and the
            // cat bolts with a 3 s cool.
            if (p.hold > 0f) return;
            Wrap(p, false);
            cat.Free();
            p.bind = 0f;
            p.webbed = false;
            p.mode = Mode.Bolt;
            p.cool = 3f;
            cat.Roar();
            Onward(p, me, true, true);
            Note("the chase: the " + p.kind + " tore free");
        }

        /// <summary>
        /// Passing false removes the wrap. Passing true builds it once per binding. The _strand
        /// material is created the first time and shared by later wraps.
        /// </summary>
        void Wrap(Prowler p, bool on = false)
        {
            if (!on)
            {
                if (p.wrap != null) Gone(p.wrap);
                p.wrap = null;
                return;
            }
            if (p.wrap != null || p.cat == null) return;
            if (_strand == null)
                _strand = SwingLairKit.Std("Web on a big cat", new Color(0.9f, 0.9f, 0.87f), 0.35f, 0f);
            // Parenting the wrap to the cat makes it follow the cat. Its local layout is scaled by
            // the kind's body length.
            Transform webs = new GameObject("His webs").transform;
            webs.SetParent(p.cat.transform, false);
            webs.SetPositionAndRotation(p.cat.Feet, Quaternion.Euler(0f, p.cat.Yaw, 0f));
            float len = SwingBigCat.LengthOf(p.kind);
            float half = len * 0.2f;
            for (int i = 0; i < 7; i++)
            {
                // Seven rods span -0.42 to 0.42 of the body length. Their skew alternates in sign
                // and grows with i, so the strands cross the back at slight angles.
                float z = Mathf.Lerp(-0.42f, 0.42f, i / 6f) * len;
                float skew = (i % 2 == 0 ? 1f : -1f) * (0.08f + 0.02f * i);
                SwingLairKit.Rod(webs, new Vector3(-half * 1.15f, 0.04f, z - skew),
                    new Vector3(half * 1.15f, half * 1.3f, z + skew), 0.024f, _strand, "Strand");
            }
            SwingLairKit.Rod(webs, new Vector3(0.05f, half * 1.2f, -0.45f * len),
                new Vector3(-0.05f, half * 1.2f, 0.45f * len), 0.02f, _strand, "Strand");
            SwingLairKit.Rod(webs, new Vector3(-half * 1.2f, 0.03f, -0.3f * len),
                new Vector3(-half * 1.2f, 0.03f, 0.3f * len), 0.02f, _strand, "Strand");
            foreach (Renderer r in webs.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.wrap = webs;
            SwingReplay.Adopt(webs.gameObject);
        }

        void SyncPowers()
        {
            // Taking the current counters and marking both hands as already out means nothing
            // existing before this call is read as a new hit.
            _pulses = SwingElectricArc.PulseCount;
            _blasts = SwingElectricArc.BlastCount;
            _webL = _webR = true;
        }

        void StepHits(Vector3 me)
        {
            if (_webs == null || _arc == null)
            {
                // While the web or arc system is missing, the lookup retries at most every 2
                // unscaled seconds. It tries the motor's own components before searching the
                // scene.
                if (Time.unscaledTime >= _powersAt)
                {
                    _powersAt = Time.unscaledTime + 2f;
                    if (_webs == null) _webs = _motor.GetComponent<SwingWebSystem>();
                    if (_webs == null) _webs = FindFirstObjectByType<SwingWebSystem>();
                    if (_arc == null) _arc = _motor.GetComponent<SwingElectricArc>();
                    if (_arc == null) _arc = FindFirstObjectByType<SwingElectricArc>();
                }
            }
            if (_webs != null)
            {
                Strand(_webs.leftHand, ref _webL, me);
                Strand(_webs.rightHand, ref _webR, me);
            }
            int pulses = SwingElectricArc.PulseCount;
            int blasts = SwingElectricArc.BlastCount;
            // A counter change means at least one pulse since the last check. Several pulses in
            // between still count as one.
            if (_arc != null && pulses != _pulses)
            {
                Vector3 from = me + Vector3.up * 1.3f;
                float reach = _arc.zapRadius * 0.6f;
                for (int i = 0; i < 2; i++)
                {
                    bool left = i == 0;
                    // Each hand is tested only while its fire animation is at least halfway. The
                    // line runs from 1.3 above the player to that hand's aim point.
                    if (_arc.FireAnim(left) < 0.5f) continue;
                    Vector3 aim = _arc.AimPoint(left);
                    foreach (Prowler p in _night)
                    {
                        float along;
                        if (Hittable(p) && Across(p, from, aim, reach, out along))
                            Struck(p, BoltBind, false, me);
                    }
                }
            }
            if (_arc != null && blasts != _blasts)
            {
                Vector3 at = SwingElectricArc.BlastAt;
                float reach = _arc.slamRadius * 0.8f;
                foreach (Prowler p in _night)
                {
                    // A blast hits cats whose feet are within 0.8 of slamRadius on the flat and
                    // within 4 vertically.
                    if (Hittable(p) && Flat(p.cat.Feet - at) < reach && Mathf.Abs(p.cat.Feet.y - at.y) < 4f)
                        Struck(p, SlamBind, false, me);
                }
            }
            // Storing the counters after handling means each change is acted on once.
            _pulses = pulses;
            _blasts = blasts;
        }

        void Strand(SwingWebSystem.HandState hand, ref bool was, Vector3 me)
        {
            bool shot = hand != null && (hand.flying || hand.attached);
            // Only the rise of a hand from idle to flying or attached counts, so a held strand
            // strikes once.
            bool fresh = shot && !was;
            was = shot;
            if (!fresh) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            Prowler best = null;
            float bestAlong = float.MaxValue;
            foreach (Prowler p in _night)
            {
                float along;
                // The test line runs from the camera to the strand anchor. Only the cat hit
                // nearest the camera is struck, so one strand webs at most one cat.
                if (Hittable(p) && Across(p, eye, hand.anchor, 0.15f, out along) && along < bestAlong)
                {
                    bestAlong = along;
                    best = p;
                }
            }
            if (best == null) return;
            Note("the chase: a web across the " + best.kind);
            Struck(best, 0.5f, true, me);
        }

        /// <summary>
        /// Tests a line from a to b against three points along the cat's heading: its middle and
        /// 0.3 of the body length ahead and behind. Each point has a radius of 0.2 body length plus
        /// extra. along is the distance from a of the first point hit.
        /// </summary>
        static bool Across(Prowler p, Vector3 a, Vector3 b, float extra, out float along)
        {
            along = 0f;
            SwingBigCat cat = p.cat;
            Vector3 ray = b - a;
            float len = ray.magnitude;
            if (cat == null || len < 0.1f) return false;
            Vector3 dir = ray / len;
            float body = SwingBigCat.LengthOf(p.kind);
            float radius = body * 0.2f + extra;
            Vector3 fwd = Quaternion.Euler(0f, cat.Yaw, 0f) * Vector3.forward;
            // A bound cat lies low, so its test point is taken 0.35 above its feet instead of its
            // middle.
            Vector3 mid = p.mode == Mode.Bound ? cat.Feet + Vector3.up * 0.35f : cat.Middle;
            for (int k = -1; k <= 1; k++)
            {
                Vector3 pt = mid + fwd * (k * 0.3f * body);
                float t = Mathf.Clamp(Vector3.Dot(pt - a, dir), 0f, len);
                // Points whose closest approach is within 0.5 of the line's start are ignored.
                if (t < 0.5f) continue;
                if ((a + dir * t - pt).sqrMagnitude <= radius * radius)
                {
                    along = t;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a local point to world space. It uses origin _o with _r and _n as the local x and z
        /// axes, and y goes straight up.
        /// </summary>
        Vector3 W(Vector3 l) => _o + _r * l.x + Vector3.up * l.y + _n * l.z;
        Vector3 W(float x, float y, float z) => W(new Vector3(x, y, z));
    }
}
