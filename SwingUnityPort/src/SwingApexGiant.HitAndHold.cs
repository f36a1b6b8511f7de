/*
 * Handles the giant's area blows and the bodies it seizes, plus its death, camera easing,
 * fixed-step dispatch, prompt row and change flash. Hit sweeps bystanders, opponents and cars,
 * then the ring actors and the rival. It adds up the living targets struck and uses that count to
 * pick heavy blow feedback or a plain rumble. Take puts one body into _heldCiv or _heldOpp, and
 * StepHeld poses it in the jaws each frame. Swallowed, Fling or Let end the hold, and each calls
 * Unhold before clearing both references. _struck holds a per-car cooldown time and is shared by
 * Cars and World, which clears it once it passes 256 entries.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // One blow through everything in reach: the strays, the rivals, the cars and
        // whatever the rival side answers for.
        private void Hit(Vector3 at, Vector3 dir, float r, float cosHalf, float force, float up, float damage, bool hard, string by, bool his = true)
        {
            // A cone is used only when cosHalf is above -0.99 and dir is non-zero; cosHalf of -1
            // gives a full ring whatever dir is.
            bool cone = cosHalf > -0.99f && dir.sqrMagnitude > 0.0001f;
            Vector3 flat = dir;
            flat.y = 0f;
            // Only the cone case normalizes, so a zero dir is never normalized.
            if (cone)
                flat.Normalize();

            // The unscaled force is kept so the BlowWeightFrom check at the end compares the
            // requested force, not the size-scaled one.
            float rawForce = force;
            // Only the giant's own blows (his) scale force and lift by BlowSizeK; damage is scaled
            // only for the rival further down.
            float sizeK = his ? BlowSizeK : 1f;
            force *= sizeK;
            up *= sizeK;
            // Counts living targets hit here; cars, the ring and the rival add the counts their
            // own calls return.
            int struck = 0;
            // NaN for blows that are not his; the value is passed to InReach for every target
            // kind.
            float floor = his ? BlowFloor : float.NaN;

            // With no bystander instance the list is null and the loop is skipped.
            IReadOnlyList<SwingBystanders.Civ> civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
            {
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ civ = civs[i];
                    // Carried bodies are skipped, and Take marks the seized body carried, so a
                    // blow never strikes what is already in the jaws.
                    if (civ == null || civ.root == null || !civ.root.gameObject.activeInHierarchy || civ.carried)
                        continue;

                    Vector3 away;
                    // civ.pos is divided by U to bring it into the same space as at before the
                    // reach test fills away.
                    if (!InReach(at, floor, flat, cone, cosHalf, r, civ.pos / U, out away))
                        continue;

                    away = Along(away, flat, cone);
                    // Dead bystanders are still knocked about but do not count toward struck.
                    if (!civ.isDead)
                        struck++;

                    // His blows go through HisBlow with SlamGore; other blows use Hit, whose flag
                    // is set when damage reaches BlowWeightFrom.
                    if (his)
                        SwingBystanders.HisBlow(civ, away.x, away.z, force, up, true, SwingBystanders.SlamGore, -1, null);
                    else
                        SwingBystanders.Hit(civ, away.x, away.z, force, up, damage >= BlowWeightFrom, false, -1, false, null);
                }
            }

            // The director is cached in _dir; while none exists, the scene is searched again on
            // every Hit.
            if (_dir == null)
                _dir = FindFirstObjectByType<SwingOpponentDirector>();

            IReadOnlyList<SwingOpponent> opps = _dir != null ? _dir.Opponents : null;
            if (opps != null)
            {
                for (int i = 0; i < opps.Count; i++)
                {
                    SwingOpponent opp = opps[i];
                    // Off and carried opponents are skipped, for the same reason as carried
                    // bystanders.
                    if (SwingOpponentDirector.Off(opp) || opp.carried)
                        continue;

                    Vector3 away;
                    // An opponent's position is read from its node 0.
                    if (!InReach(at, floor, flat, cone, cosHalf, r, opp.N[0].pos / U, out away))
                        continue;

                    // Life is read before the hit, which may kill, so SlamKilled learns whether
                    // the opponent was alive before this blow.
                    bool alive = !opp.Dead;
                    away = Along(away, flat, cone);
                    if (alive)
                        struck++;

                    opp.cd = 0f;
                    SwingOpponentDamage.Hit(opp, away.x, away.z, force, up, null, damage, !his, -1, false, his);
                    if (his)
                        SwingCarGore.SlamKilled(opp, alive, away.x, away.z, _dir);
                }
            }

            // Cars are tested with the radius widened by RoomHeadroom and a fixed damage of 1.
            struck += Cars(at, flat, cone, cosHalf, r + RoomHeadroom, force, 1f, his, floor);

            // Ring actors are struck only by his blows that name a thrower, and they get both half
            // and full force and lift.
            if (his && !string.IsNullOrEmpty(by))
                struck += SwingActor.Ring(at, r, force * 0.5f, force, up * 0.5f, up, "thrown by " + by, 2f, false);

            if (his)
                struck += BlowRival(at, floor, flat, cone, cosHalf, r, force, up, damage * sizeK, hard);

            // A heavy blow that struck anything hands its feedback to BlowWeight and returns
            // early, so the hard rumble below is skipped in that case.
            if (his && struck > 0 && rawForce >= BlowWeightFrom)
            {
                BlowWeight(rawForce, hard, at);
                return;
            }

            // Otherwise a hard blow gets one fixed rumble pulse.
            if (hard)
                SwingRumble.Pulse(0.6f, 0.4f, 0.18f, 0f, 0f);
        }

        /// <summary>
        /// Tests a point against a flat disc of radius r and a vertical band, optionally cut to a
        /// cone, and gives a horizontal push direction in n.
        /// </summary>
        private static bool Inside(Vector3 at, Vector3 fl, bool cone, float cosHalf, float r, Vector3 p, out Vector3 n)
        {
            n = Vector3.zero;
            Vector3 off = p - at;
            float rise = off.y;
            off.y = 0f;
            float dist = off.magnitude;
            // The band is max(3, r/2): r = 4 allows 3 up or down, and r = 10 allows 5.
            if (dist > r || Mathf.Abs(rise) > Mathf.Max(3f, r * 0.5f))
                return false;

            // Within 0.5 of the centre the cone test is skipped, so targets at the feet are always
            // caught and no tiny distance is divided.
            if (cone && dist > 0.5f && Vector3.Dot(off / dist, fl) < cosHalf)
                return false;

            // A target almost exactly at the centre has no direction of its own, so it takes the
            // cone axis or world forward.
            n = dist > 0.001f ? off / dist : cone ? fl : Vector3.forward;
            // In a cone the push is blended halfway toward the axis; a target square to the side,
            // n = (1,0,0) with fl = (0,0,1), is pushed along (0.707,0,0.707).
            if (cone)
                n = (n + fl).normalized;
            return true;
        }

        /// <summary>
        /// Pushes each car in reach and puts it into the loose state, then adds the count from the
        /// U-scaled ApplyAt impact.
        /// </summary>
        private int Cars(Vector3 at, Vector3 fl, bool cone, float cosHalf, float r, float force, float dmg, bool his = true, float floor = float.NaN)
        {
            float now = Time.time;
            int struck = 0;
            SwingTraffic traffic = SwingTraffic.Instance;
            IReadOnlyList<SwingTraffic.Car> cars = traffic != null ? traffic.Cars : null;
            for (int i = 0; cars != null && i < cars.Count; i++)
            {
                SwingTraffic.Car car = cars[i];
                if (car == null || car.root == null || !car.root.gameObject.activeSelf)
                    continue;

                // A loose car is placed by its transform, and any other car by its traffic
                // position divided by U.
                Vector3 pos = car.loose ? car.root.position : car.WorldPos / U;
                Vector3 away;
                if (!InReach(at, floor, fl, cone, cosHalf, r, pos, out away))
                    continue;

                // One car takes one blow per half second.
                float last;
                if (_struck.TryGetValue(car, out last) && now - last < 0.5f)
                    continue;

                _struck[car] = now;
                // Heavier cars take a larger push through MassRatio: force 100 with MassRatio 2
                // gives 220.
                float push = force * 1.1f * car.MassRatio;
                // The third value comes from the car's index and has no randomness: (i*37 % 11)/11
                // - 0.5 spans about -0.5 to 0.41, so i = 1 gives (4/11 - 0.5)*3 ≈ -0.41, times
                // MassRatio.
                SwingLooseCars.GoLoose(car, away.x * push, away.z * push, (i * 37 % 11 / 11f - 0.5f) * 3f * car.MassRatio, dmg * 3f, his);
                SwingVehicleImpact.Dent(car, away, push, his);
                struck++;
            }

            // Position and radius are scaled by U for ApplyAt, with force*1.28 and force*0.4, and
            // its count is added to the per-car count.
            struck += SwingVehicleImpact.ApplyAt(at * U, r * U, at * U, force * 3.2f * 0.4f, force * 0.4f, 5f, dmg * 2f, true, his, false, false, 0f);
            return struck;
        }

        /// <summary>
        /// Alerts bystanders every 0.8 s around the body's middle at rig height, and treads every
        /// 0.12 s while moving at 1.5 or more horizontally on dry ground.
        /// </summary>
        private void World(float dt)
        {
            float now = Time.time;
            Vector3 mid = _body.Middle;
            mid.y = _rig.transform.position.y;
            if (now >= _panicAt)
            {
                _panicAt = now + 0.8f;
                SwingBystanders.TriggerAlert(mid.x * U, mid.z * U, 3f, 2f);
            }

            Vector3 vel = _motor.Velocity;
            vel.y = 0f;
            float speed = vel.magnitude;
            // Slow, wet or between-tread frames return before the cooldown trim, so _struck is
            // only trimmed while treading.
            if (speed < 1.5f || now < _treadAt || Wet)
                return;

            _treadAt = now + 0.12f;
            Tread(speed);
            // Clearing drops every live cooldown, so a car may take a blow again sooner than half
            // a second.
            if (_struck.Count > 256)
                _struck.Clear();
        }

        /// <summary>
        /// RaiseShake gets the raw k, while the rumble clamps it to 1; k = 2 and k = 1 both pulse
        /// at 0.5 and 0.3.
        /// </summary>
        private void Shake(float k)
        {
            if (_combat != null)
                _combat.RaiseShake(k);
            SwingRumble.Pulse(0.5f * Mathf.Min(1f, k), 0.3f * Mathf.Min(1f, k), 0.25f, 0f, 0f);
        }

        /// <summary>
        /// At most one of the two is set, because Take refuses while either is held.
        /// </summary>
        private bool Held
        {
            get { return _heldCiv != null || _heldOpp != null; }
        }

        /// <summary>
        /// A held bystander yields its rag, which may be null; a held opponent is itself the body.
        /// </summary>
        private ISwingRagBody HeldBody
        {
            get
            {
                if (_heldCiv == null)
                    return _heldOpp;
                return _heldCiv.rag;
            }
        }

        /// <summary>
        /// Seizes a bystander if one is given, otherwise the opponent; it refuses while already
        /// holding or when both are null.
        /// </summary>
        private bool Take(SwingBystanders.Civ bc, SwingOpponent bo, Vector3 at, Vector3 bn, Vector3 fl)
        {
            if (Held || (bc == null && bo == null))
                return false;

            if (bc != null)
            {
                float man = SwingBystanders.ManOf(200f, 30f);
                // Force is 220 divided by ManOf when that is under 1.1, floored at 0.05, else 200:
                // 0.5 gives 440, 1.0 gives 220, 0.01 gives 4400.
                float force = man < 1.1f ? 220f / Mathf.Max(0.05f, man) : 200f;
                SwingBystanders.HisBlow(bc, bn.x, bn.z, force, 30f, true, 0f, -1, null);
                // With no ragdoll after the blow the bystander is only struck, yet this counts as
                // a take with nothing held, and the counter, sound and log are skipped.
                if (bc.rag == null)
                    return true;

                _heldCiv = bc;
                bc.carried = true;
                bc.state = "ragdoll";
                Still(bc.rag);
                // The third argument cycles through seven values, 3.1 + (_seizes % 7)*1.7, from
                // 3.1 to 13.3; _seizes 3 gives 8.2.
                bc.rag.Brain.Hold(bc.rag, KMap, 3.1f + _seizes % 7 * 1.7f, 0f);
            }
            else
            {
                bo.cd = 0f;
                SwingOpponentDamage.Hit(bo, bn.x, bn.z, 40f, 6f, null, 150f, false, -1, false, false);
                _heldOpp = bo;
                bo.carried = true;
                // Sleep, settle time and recovery are cleared so the opponent keeps simulating
                // while held.
                bo.corpseSleeping = false;
                bo.settleT = 0f;
                bo.WantsRecovery = false;
                Still(bo);
                bo.Brain.Hold(bo, SwingOpponent.JMap, 3.1f + _seizes % 7 * 1.7f, 0f);
            }

            _seizes++;
            _heldT = 0f;
            _swallowT = -1f;
            // +1 when bn points to the right of fl, since Cross(up, forward) is the right vector;
            // Fling throws the body toward this side.
            _heldSide = Vector3.Dot(bn, Vector3.Cross(Vector3.up, fl)) >= 0f ? 1f : -1f;
            if (SwingBreakable.GoreOn)
                SwingBreakable.Pool(new Vector3(at.x, _rig.transform.position.y + 0.3f, at.z), 0.45f);
            SwingSfx.Scene("kick_hit", at, 1.2f, 18f, 22000f);
            Say("seized one in its jaws");
            return true;
        }

        // Keeps the seized body in the jaws, shaking it, and lets the snake swallow it.
        private void StepHeld(float dt)
        {
            if (!Held)
                return;

            SnakeBody snakeBody = _body as SnakeBody;
            ISwingRagBody held = HeldBody;
            // A bystander is gone when its root or rag is missing or inactive; an opponent is gone
            // when it is null, removed or off.
            bool gone = _heldCiv != null
                ? _heldCiv.root == null || _heldCiv.rag == null || !_heldCiv.root.gameObject.activeInHierarchy
                : _heldOpp == null || _heldOpp.corpseRemoved || SwingOpponentDirector.Off(_heldOpp);
            // Only these body kinds, or a snake body with a live snake, can keep a hold; anything
            // else releases through Let.
            bool canHold = _body is ApeBody || _body is CatBody || _body is ElephantBody || _body is BeastBody
                || (snakeBody != null && snakeBody.Snake != null);
            if (!canHold || held == null || gone)
            {
                Let();
                return;
            }

            SwingSnake snake = snakeBody != null ? snakeBody.Snake : null;
            _heldT += dt;
            Vector3 fwd = _body.Forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            float len = _body.Length;
            Vector3 mouth = snake != null ? snake.Snout - fwd * (0.025f * len) : _body.Jaws;
            // The sideways shake decays as exp(-1.3t) at 40 rad/s; at t = 1 its amplitude is about
            // 0.0082 of the body length.
            float shake = Mathf.Exp(-_heldT * 1.3f) * 0.03f * len * Mathf.Sin(_heldT * 40f);
            Vector3 hold = mouth + side * shake;

            // A snake starts swallowing after 1.6 s held; _swallowT below zero means no swallow
            // has begun.
            if (snake != null && _swallowT < 0f && _heldT > 1.6f)
                Swallow();

            if (snake != null && _swallowT >= 0f)
            {
                _swallowT += dt;
                // The hold point slides from the mouth to just behind the head along a smoothstep
                // over SwallowFor, then Swallowed ends the hold and returns before any posing.
                hold = Vector3.Lerp(mouth, snake.Head - fwd * (0.03f * len), Smooth(_swallowT / SwallowFor));
                if (_swallowT >= SwallowFor)
                {
                    Swallowed(snake);
                    return;
                }
            }

            // Girth is 2.8% of length, at least 0.2: a length of 20 gives 0.56.
            float girth = Mathf.Max(0.2f, 0.028f * len);
            Vector3 grip = hold + Vector3.up * girth;
            Vector3 front = snake != null ? snake.Snout : _body.Jaws + fwd * girth;
            Vector3 back = snake != null ? snake.Head : _body.Jaws - fwd * girth;
            Vector3 behind = back - fwd * (0.06f * len);

            if (_heldCiv != null)
            {
                SwingBystanders.Civ civ = _heldCiv;
                // Every point handed to the brain is multiplied by U into the body's space.
                civ.rag.Brain.HoldFrame(grip * U, side, Vector3.up, fwd, back * U, behind * U, girth * U, front * U, girth * 0.5f * U);
                civ.rag.Advance(dt);
                Vector3 pelvis = civ.rag.N[0].pos;
                // The bystander's position follows the pelvis horizontally, but its height stays
                // pinned to rig height, and the root is kept upright.
                civ.pos = new Vector3(pelvis.x, _rig.transform.position.y * U, pelvis.z);
                civ.chest = civ.rag.N[1].pos;
                if (civ.root != null)
                {
                    civ.root.position = civ.pos / U;
                    civ.root.rotation = Quaternion.identity;
                }
                if (civ.mesh != null && civ.mesh.Rig != null && !civ.mesh.LimpHeld)
                    civ.mesh.Rig.PoseFromRagdoll(civ.rag);
            }
            else
            {
                SwingOpponent opp = _heldOpp;
                opp.Brain.HoldFrame(grip * U, side, Vector3.up, fwd, back * U, behind * U, girth * U, front * U, girth * 0.5f * U);
                // Sleep is cleared both before and after the step, and recovery after it, so
                // RagdollStep cannot leave the held opponent asleep or recovering; dt is capped at
                // 0.033.
                opp.corpseSleeping = false;
                opp.settleT = 0f;
                opp.RagdollStep(Mathf.Min(dt, 0.033f));
                opp.WantsRecovery = false;
                opp.corpseSleeping = false;

                SwingOpponentDirector director = SwingOpponentDirector.Live;
                SwingEnemyMesh mesh = director != null ? director.MeshOf(opp) : null;
                if (mesh != null && mesh.Rig != null && mesh.root != null && !mesh.LimpHeld)
                {
                    if (_oppShadow == null)
                        _oppShadow = new SwingRigRagdoll();
                    // The 15 opponent nodes are copied through JMap into one reused rig ragdoll,
                    // so the enemy mesh is posed by the same PoseFromRagdoll used for bystanders.
                    for (int i = 0; i < 15; i++)
                        _oppShadow.N[i].pos = opp.N[SwingOpponent.JMap[i]].pos;
                    mesh.Rig.PoseFromRagdoll(_oppShadow);
                }
            }
        }

        /// <summary>
        /// Releases the held body's flags but leaves the references set; each caller clears them
        /// afterwards.
        /// </summary>
        private void Unhold()
        {
            if (_heldCiv != null)
            {
                SwingBystanders.Civ civ = _heldCiv;
                if (civ.rag != null)
                    SwingBystanders.SetDown(civ, civ.rag.N[0].pos);
                civ.carried = false;
            }

            if (_heldOpp != null)
            {
                SwingOpponent opp = _heldOpp;
                opp.carried = false;
                // Only a brain still in Held mode is switched off; any other mode is left alone.
                if (opp.Brain.mode == SwingRagdollBrain.Mode.Held)
                    opp.Brain.mode = SwingRagdollBrain.Mode.Off;
            }
        }

        /// <summary>
        /// Starts the swallow clock at most once per hold.
        /// </summary>
        private void Swallow()
        {
            if (Held && _swallowT < 0f)
            {
                _swallowT = 0f;
                SwingSfx.Scene("snake_hiss_short", _body.Jaws, 1f, 14f, 22000f);
            }
        }

        private void Swallowed(SwingSnake s)
        {
            // The body is captured first, and Unhold sets a bystander down at its pelvis before it
            // is moved.
            ISwingRagBody held = HeldBody;
            Unhold();
            if (held != null)
            {
                // Out of the world, below the ground.
                Move(held, Vector3.down * (40f * U));
                // Move keeps the gap between pos and prev, so Still then removes that carried
                // motion and the sunk body stays put.
                Still(held);
            }
            if (_heldCiv != null)
                _heldCiv.downT = Mathf.Min(_heldCiv.downT, 0.5f);

            s.Bulge(0.32f, 3.6f);
            SwingSfx.Scene("body_fall", s.Head, 0.7f, 12f, 22000f);
            Say("swallowed it");
            _heldCiv = null;
            _heldOpp = null;
            _swallowT = -1f;
        }

        /// <summary>
        /// Refuses once a swallow has begun, so a body part-way down the snake cannot be thrown.
        /// </summary>
        private bool Fling(Vector3 fwd)
        {
            if (!Held || _swallowT >= 0f)
                return false;

            ISwingRagBody held = HeldBody;
            Vector3 flat = fwd;
            flat.y = 0f;
            flat.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, flat).normalized;
            // The throw is 9 forward, 11 toward the side it was seized from and 7 up, scaled by U
            // and given equally to every node.
            Vector3 impulse = (flat * 9f + side * (11f * _heldSide) + Vector3.up * 7f) * U;
            // Unhold runs before the impulse, so the brain has already left Held mode when the
            // body is thrown.
            Unhold();
            if (held != null)
            {
                for (int i = 0; i < held.NodeTotal; i++)
                    held.NodeImpulse(i, impulse);
            }

            SwingSfx.Scene("throw_body", _body.Jaws, 1.2f, 18f, 22000f);
            Say("flung it aside");
            _heldCiv = null;
            _heldOpp = null;
            return true;
        }

        /// <summary>
        /// The general release; unlike Fling it also resets the swallow clock.
        /// </summary>
        private void Let()
        {
            Unhold();
            _heldCiv = null;
            _heldOpp = null;
            _swallowT = -1f;
        }

        /// <summary>
        /// Setting pos, prev and lastGood to one point places a node there with no carried motion;
        /// an index out of range or any other body type is ignored.
        /// </summary>
        private static void Pin(ISwingRagBody b, int node, Vector3 p)
        {
            if (b == null || node < 0 || node >= b.NodeTotal)
                return;

            SwingRigRagdoll rag = b as SwingRigRagdoll;
            if (rag != null)
            {
                SwingRigRagdoll.Node n = rag.N[node];
                n.lastGood = p;
                n.prev = p;
                n.pos = p;
                return;
            }

            SwingOpponent opp = b as SwingOpponent;
            if (opp != null)
            {
                SwingOpponent.Node n = opp.N[node];
                n.lastGood = p;
                n.prev = p;
                n.pos = p;
            }
        }

        /// <summary>
        /// Setting prev to pos removes the motion carried as the gap between them; null nodes are
        /// skipped.
        /// </summary>
        private static void Still(ISwingRagBody b)
        {
            SwingRigRagdoll rag = b as SwingRigRagdoll;
            if (rag != null)
            {
                foreach (SwingRigRagdoll.Node n in rag.N)
                {
                    if (n != null)
                        n.prev = n.pos;
                }
                return;
            }

            SwingOpponent opp = b as SwingOpponent;
            if (opp != null)
            {
                foreach (SwingOpponent.Node n in opp.N)
                {
                    if (n != null)
                        n.prev = n.pos;
                }
            }
        }

        /// <summary>
        /// Shifting pos, prev and lastGood together moves the body without changing its motion.
        /// </summary>
        private static void Move(ISwingRagBody b, Vector3 d)
        {
            SwingRigRagdoll rag = b as SwingRigRagdoll;
            if (rag != null)
            {
                foreach (SwingRigRagdoll.Node n in rag.N)
                {
                    if (n != null)
                    {
                        n.pos += d;
                        n.prev += d;
                        n.lastGood += d;
                    }
                }
                return;
            }

            SwingOpponent opp = b as SwingOpponent;
            if (opp != null)
            {
                foreach (SwingOpponent.Node n in opp.N)
                {
                    if (n != null)
                    {
                        n.pos += d;
                        n.prev += d;
                        n.lastGood += d;
                    }
                }
            }
        }

        /// <summary>
        /// On the player's death this runs once, guarded by _died: it releases any hold, drops the
        /// body behind the rig and returns to the man phase. It undoes that state on the first step
        /// after death ends.
        /// </summary>
        private void StepDeath()
        {
            if (SwingPlayerDamage.Dead)
            {
                if (_body != null && !_died)
                {
                    _died = true;
                    Let();
                    _body.Die(_rig.transform.position - _body.Forward);
                    _body = null;
                    _form = null;
                    _phase = Phase.Man;
                    TakeView(false);
                    Say("killed as a giant");
                }
                return;
            }

            if (_died)
            {
                _died = false;
                HideMan(false);
                // The rig's scale is put back only when it was kept aside.
                if (_scaleKept)
                {
                    _rig.transform.localScale = _rigScale0;
                    _scaleKept = false;
                }
                _next = null;
            }
        }

        private void Camera(float dt, float real)
        {
            float lift = 0f;
            float k = 1f;
            float fov = 0f;
            float frameA = 0f;
            float frameB = 0f;
            float frameC = 0f;

            if (_body != null && _form != null)
            {
                // Growth rises by smoothstep over 0.444 s (halfway, 0.222 s, gives 0.5), falls
                // linearly over ShrinkFor while shrinking, and is otherwise 1.
                float grown = _phase == Phase.Growing ? Smooth(Mathf.Clamp01(_t / 0.444f))
                    : _phase == Phase.Shrinking ? 1f - Mathf.Clamp01(_t / ShrinkFor)
                    : 1f;
                View view = ViewOf(_form.name);
                // Framing is set only for views other than first person; the lens calls below run
                // whatever the view.
                if (view != View.First)
                    FrameFor(view, grown, ref k, ref lift, ref fov, ref frameA, ref frameB, ref frameC);
            }

            FormLens(ref k, ref lift, ref fov);
            EagleLens(ref lift, ref fov, real);
            // With no real time passing, the lens settings are made but nothing is eased.
            if (real <= 0f)
                return;

            // Growing eases over 0.3 s and anything else over 0.7 s; the field of view always
            // eases over 0.7 s.
            float ease = _phase == Phase.Growing ? 0.3f : 0.7f;
            FrameEase(frameA, frameB, frameC, real, ease);
            _camK = Mathf.SmoothDamp(_camK, k, ref _camKV, ease, float.PositiveInfinity, real);
            CameraK = _camK;
            CameraLift = Mathf.SmoothDamp(CameraLift, lift, ref _liftV, ease, float.PositiveInfinity, real);
            _fovBase = Mathf.SmoothDamp(_fovBase, fov, ref _fovV, 0.7f, float.PositiveInfinity, real);
            CameraFov = _fovBase + LensKick(real) + QuadLensFov(real);
            MegaCamera(real);
        }

        private void FixedUpdate()
        {
            // Nothing steps while a replay runs or before the motor and rigidbody exist.
            if (_motor == null || _rb == null || SwingReplay.Replaying)
                return;

            MegaFixed(Time.fixedDeltaTime);
            WildFixed(Time.fixedDeltaTime);
            FormFixed(Time.fixedDeltaTime);
            FeelFixed(Time.fixedDeltaTime);
            CatFixed(Time.fixedDeltaTime);
            ReptileFixed(Time.fixedDeltaTime);
        }

        // The prompt row for the current form.
        private void Row()
        {
            // Nothing is shown without a form or outside play.
            if (_form == null || !SwingHud.Play)
                return;

            _rowFor -= Time.unscaledDeltaTime;
            if (_rowFor <= 0f)
            {
                // Once _rowFor runs out, the row only appears while the pose modifier is held and
                // the pad bumper is not waiting.
                if (!_input.PoseModifierHeld || SwingInput.PadBumperWaits(false))
                    return;
            }

            int n = 0;
            // WildRow may fill the whole row itself, and then nothing else is added.
            if (WildRow(_row, ref n))
            {
                SwingHud.Prompt(_row, n, SwingHud.Pri.Teach, false);
                return;
            }

            // Standing as a bear relabels X as the paw slam and drops the B entry.
            bool bearUp = _form.name == "BEAR" && BearUp;
            if (_form.x != null)
                _row[n++] = SwingAsk.Press(SwingBtn.X, "X", bearUp ? "PAW SLAM" : _form.x);
            if (_form.b != null && !bearUp)
                _row[n++] = SwingAsk.Press(SwingBtn.B, "C", _form.b);
            if (_form.rt != null)
                _row[n++] = SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", _form.rt);
            if (_form.lt != null)
                _row[n++] = SwingAsk.Press(SwingBtn.LT, "RIGHT CLICK", _form.lt);
            // Every form shows the forms hold, at whatever index n has reached.
            _row[n++] = SwingAsk.Hold(SwingBtn.RB, "ALT", "FORMS", -1f);

            if (_form.name == "APE")
            {
                _row[n++] = SwingAsk.DoubleTap(SwingBtn.B, "C", "FIST SMASH");
                _row[n++] = SwingAsk.Press(SwingBtn.Y, "T", "GRAB");
            }
            if (_form.name == "APE" && _apeBeatRow)
                _row[n++] = SwingAsk.Press(SwingBtn.DPadDown, "DOWN", "CHEST BEAT");

            string emote = EmoteRowName();
            if (emote != null)
                _row[n++] = bearUp ? SwingAsk.Hold(SwingBtn.DPadDown, "DOWN", "STAY UP", -1f) : SwingAsk.Press(SwingBtn.DPadDown, "DOWN", emote);

            if (_form.name == "WOLF")
                _row[n++] = SwingAsk.Hold(SwingBtn.LT, "RIGHT CLICK", "STALK", -1f);

            if (_form.name == "CAT")
            {
                _row[n++] = SwingAsk.Hold(SwingBtn.LT, "RIGHT CLICK", "STALK", -1f);
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", CatOnFace ? "WALL LEAP" : "JUMP");
            }
            else if (_form.name == "APE" && _motor.Climbing && !_apeHanging)
            {
                _row[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "CLIMB");
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "LUNGE UP");
            }
            else if (_form.name == "APE")
            {
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "WALL LEAP");
            }
            else if (_form.name == "WOLF")
            {
                // The wolf's label offers a wall kick while clinging, or while airborne with fewer
                // than two wall touches.
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", _cling || (!_motor.Grounded && _wrTouches < 2) ? "KICK OFF A WALL" : "JUMP");
            }
            else if (_form.name == "BEAR")
            {
                if (_motor.Climbing)
                {
                    _row[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W / S", "CLIMB");
                    _row[n++] = SwingAsk.Hold(SwingBtn.A, "SPACE", "LET GO", -1f);
                }
                else
                {
                    _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "JUMP");
                    _row[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "INTO A WALL: CLIMB");
                }
            }
            else if (_form.name == "ELEPHANT")
            {
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "STOMP");
            }
            else if (_form.name == "SNAKE" && OnWall)
            {
                _row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "LEAP ACROSS");
            }

            // The view button names the view it switches to.
            View view = ViewOf(_form.name);
            string viewLabel;
            // Views cycle first person to third person, to wide, and back to first person.
            switch (view)
            {
                case View.Wide:
                    viewLabel = "VIEW · FIRST PERSON";
                    break;
                case View.Third:
                    viewLabel = "VIEW · WIDE";
                    break;
                default:
                    viewLabel = "VIEW · THIRD PERSON";
                    break;
            }
            _row[n++] = SwingAsk.Press(SwingBtn.RS, "MIDDLE MOUSE", viewLabel);
            SwingHud.Prompt(_row, n, SwingHud.Pri.Teach, false);
        }

        /// <summary>
        /// Stores where the flash is and how strong it is; Glow scales its own k by that strength.
        /// </summary>
        private void Flash(Vector3 at, float k)
        {
            _flashAt = at;
            _flashK = k;
        }

        private void Glow(float k)
        {
            k *= _flashK;

            // The point light is made once, as a shadowless child of this object, and starts
            // disabled.
            if (_light == null)
            {
                GameObject go = new GameObject("Change · flash");
                go.transform.SetParent(transform, false);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Apex;
                _light.shadows = LightShadows.None;
                _light.enabled = false;
            }

            Vector3 at = _body != null ? _body.Middle : _flashAt;
            // Size follows the body: max(2, height*1.6), else 2.5; height 5 gives 8.
            float size = _body != null ? Mathf.Max(2f, _body.Height * 1.6f) : 2.5f;
            _light.enabled = k > 0.02f;
            if (_light.enabled)
            {
                _light.transform.position = at;
                // k = 0.5 with size 8 gives range 24 and intensity 3.
                _light.range = size * 3f;
                _light.intensity = 6f * k;
                SwingReplay.NoteLight(_light);
            }

            // Below 0.02 the light is off and no sprite is drawn.
            if (k <= 0.02f)
                return;

            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null)
                return;

            // The quad, texture, material and property block are built once, on the first visible
            // flash.
            if (_flashMat == null)
            {
                _quad = SwingPrimitives.Of(PrimitiveType.Quad);
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp
                };

                // A soft round spot, brightest in the middle.
                Color32[] pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float u = (x + 0.5f) / 64f * 2f - 1f;
                        float v = (y + 0.5f) / 64f * 2f - 1f;
                        // Pixel centres are mapped to -1..1 and the falloff is squared; the pixel
                        // at (32,32) gives about 0.956, or 243, while the corners reach 0.
                        float fade = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                        fade *= fade;
                        byte c = (byte)(255f * fade);
                        pixels[y * 64 + x] = new Color32(c, c, c, c);
                    }
                }
                tex.SetPixels32(pixels);
                // Apply's second argument makes the texture no longer readable on the CPU after
                // upload.
                tex.Apply(false, true);
                _flashMat = SwingLairKit.Add("Change · flash", Apex, tex);
                _mpb = new MaterialPropertyBlock();
            }

            _mpb.SetColor("_Color", new Color(Apex.r * 1.6f * k, Apex.g * 1.6f * k, Apex.b * 1.6f * k, 1f));
            // The quad faces along the camera's rotation, is scaled by size*(0.6 + 0.6k), so 1.2
            // times size at k = 1, and is drawn for this camera only.
            Graphics.DrawMesh(_quad, Matrix4x4.TRS(at, cam.transform.rotation, Vector3.one * size * (0.6f + 0.6f * k)), _flashMat, 0, cam, 0, _mpb, ShadowCastingMode.Off, false);
        }

        /// <summary>
        /// Smoothstep of t clamped to 0..1; 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private static void Say(string what)
        {
            Debug.Log("[SWING] giant · " + what);
        }

        /// <summary>
        /// Reads _root through the static _it and is null when _it is unset.
        /// </summary>
        private static Transform Root
        {
            get
            {
                if (_it == null)
                    return null;
                return _it._root;
            }
        }
    }
}
