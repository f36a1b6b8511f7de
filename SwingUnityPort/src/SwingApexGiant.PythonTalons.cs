/*
 * Runs the giant's wild animal forms: the snake's crush and its flinch when hurt; the eagle's
 * talons or the croc's jaws taking a person, carrying him and letting him go; the landing of
 * anyone dropped; the eagle's shed feathers; the room check before becoming an eagle or croc; the
 * control prompts; and the eagle's wing gauges. _wCiv and _wOpp hold the single carried person,
 * and only one of them is ever set. WildTake fills one of them, StepTalons lays the carried body
 * on the carrier each frame, and Release clears both, either setting him down or dropping him into
 * the _falls list. WildLate runs the per-frame upkeep at most once a frame, and WildGUI calls it
 * before drawing.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        #region wild -- the python (coils, henges) and the eagle (talons: grip and FALL)
        // His python: a coil closes on a touched body, crushes it and puts the weight of the squeeze on it.
        void SnakeCrush(Vector3 c, float tight)
        {
            // Only a SnakeBody can crush, so any other body, or none, makes the call do nothing.
            if (_body == null || !(_body is SnakeBody)) return;
            // The touch callback succeeds only when GripCrush does, and the && means the 200 of
            // weight is added only after a successful grip; Weighed always returns true, so it
            // never changes the outcome.
            Contact(0, 0, 0.3f, SwingContact.Strikes.Coils, 60f, 4f, 0, true, "his wrap",
                t => GripCrush(t) && Weighed(200f, t), true);
        }

        // Be HIT while a snake: the snake flinches, to alternating sides, and hisses. Each hurt time
        // is read once.
        void SnakeHurt(float now, SwingSnake s)
        {
            // HurtAt is a time stamp of the player's last hurt, and comparing it with _hurtSeen
            // makes each stamp count at most once.
            float at = SwingPlayerDamage.HurtAt;
            if (at == _hurtSeen) return;
            // A stamp counts only if it is newer than the last one seen and under 0.25 s old. A
            // stamp of 10.0 read at 10.1 makes him flinch; first read at 10.4, it is recorded but
            // ignored.
            bool hurt = at > _hurtSeen && now - at < 0.25f;
            _hurtSeen = at;
            if (!hurt) return;
            _hurts++;
            // The side alternates with the parity of the count: the first hurt (_hurts 1) flinches
            // to -1 and the second to +1.
            s.Flinch((_hurts & 1) == 0 ? 1f : -1f, 1f);
            SwingSfx.Animal("snake_hiss_short", s.Head, 1f, 10f, Oswald, 0.15f);
        }

        /// <summary>
        /// Release clears both fields, and both WildTake overloads refuse while this is true, so at
        /// most one person is carried at a time.
        /// </summary>
        bool _wHeld => _wCiv != null || _wOpp != null;

        /// <summary>WILD ANIMAL, CARRY: his eagle's talons or his croc's jaws close on a touched
        /// person (a bystander or an opponent) and hold him. False when one is already held, or the
        /// touch is not a person who can be taken.</summary>
        bool WildTake(SwingContact.Touch t, bool alive)
        {
            if (_wHeld || _body == null) return false;
            // This is the horizontal direction from the body's middle to the touch, and it is used
            // as the direction of the seizing blow.
            Vector3 fwd = Flat(t.at - _body.Middle);
            if (t.who == SwingContact.Who.Civilian)
            {
                SwingBystanders.Civ c = t.Civ;
                // Bystanders who are already carried, seated or dead cannot be taken.
                if (c == null || c.carried || c.seated || c.isDead) return false;
                if (!WildTake(c, null, t.at, fwd, alive)) return false;
            }
            else if (t.who == SwingContact.Who.Man)
            {
                SwingOpponent o = t.Man;
                // Opponents who are carried, dead or switched off by the director cannot be taken.
                if (o == null || o.carried || o.Dead || SwingOpponentDirector.Off(o)) return false;
                if (!WildTake(null, o, t.at, fwd, alive)) return false;
            }
            else return false;
            // Gore is spawned only after the seize itself has succeeded.
            SwingContact.GoreAt(t);
            return true;
        }

        /// <summary>A man taken in the croc's jaws: seized as dead weight, then the weight of the
        /// bite is put on him.</summary>
        bool GripJaws(SwingContact.Touch t, float weight)
        {
            // Passing false chooses the croc branch of the seize: the heavier blow, the jaws sound
            // and the "jaws" message.
            return WildTake(t, false) && Weighed(weight, t);
        }

        /// <summary>Puts a blow's weight at the touch point. Always true, so it chains after a
        /// grip.</summary>
        bool Weighed(float force, SwingContact.Touch t) { BlowWeight(force, true, t.at); return true; }

        /// <summary>
        /// Does the seizing once the touch has been vetted. It strikes the person, marks him
        /// carried, stills him and hands his ragdoll brain to Hold with a grip value. alive picks
        /// the eagle's lighter blow, the talons sound and a hold value of 1; otherwise it picks the
        /// croc's.
        /// </summary>
        bool WildTake(SwingBystanders.Civ c, SwingOpponent o, Vector3 at, Vector3 fwd, bool alive)
        {
            if (_wHeld || (c == null && o == null)) return false;
            if (c != null)
            {
                // alive gives a light blow of 30 with a lift of 6; otherwise the blow is 200 with
                // the lift set to ApeAimPlant.
                float power = alive ? 30f : 200f;
                float up = alive ? 6f : ApeAimPlant;
                SwingBystanders.HisBlow(c, fwd.x, fwd.z, power, up, true, 0f);
                // Returning here skips storing the bystander, the _seizes count, the sounds and
                // the message, so nothing is carried afterwards.
                if (c.rag == null) return true; // no ragdoll to hold: the blow alone
                _wCiv = c;
                c.carried = true;
                c.state = "ragdoll";
                Still(c.rag);
                // The hold value cycles through seven values as seizes accumulate: 2.3, 4.0, 5.7,
                // 7.4, 9.1, 10.8 and 12.5, then back to 2.3.
                c.rag.Brain.Hold(c.rag, KMap, 2.3f + (_seizes % 7) * 1.7f,
                    alive ? 1f : 0f);
            }
            else
            {
                o.cd = 0f;
                SwingOpponentDamage.Hit(o, fwd.x, fwd.z, alive ? 20f : MegaLine, 4f, null,
                    alive ? 10f : 60.000004f, false);
                _wOpp = o;
                o.carried = true;
                // The same flags are cleared again every frame in StepTalons while he is carried.
                o.corpseSleeping = false;
                o.settleT = 0f;
                o.WantsRecovery = false;
                Still(o);
                o.Brain.Hold(o, SwingOpponent.JMap, 2.3f + (_seizes % 7) * 1.7f, alive ? 1f : 0f);
            }
            // Counted only for seizes that got this far, which moves the next hold value one step
            // along the cycle.
            _seizes++;
            SwingSfx.Animal(alive ? "eagle_talons" : "croc_snap", at, BwFat, PlungeClimb, Oswald, -1f);
            SwingSfx.Scene("kick_hit", at, 1f, 14f, 22000f);
            Say(alive ? "took one in its talons" : "took one in its jaws");
            return true;
        }

        /// <summary>
        /// Drops the vertical part and normalizes. A near-zero vector (for example straight up,
        /// (0,5,0)) falls back to world forward, so the result is always a horizontal unit vector.
        /// </summary>
        static Vector3 Flat(Vector3 d) { d.y = 0f; return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward; }

        /// <summary>The held man or civilian is laid on the carrier every frame: chest above the
        /// hold point, knees and ankles behind it, head at the talons or the jaws. He is let go when
        /// he is gone or the carrier is.</summary>
        void StepTalons(float dt)
        {
            if (!_wHeld) return;
            // The carried person counts as gone when his root or ragdoll is missing or inactive.
            // For an opponent, he is gone when his corpse has been removed or the director has
            // switched him off.
            bool gone = _wCiv != null
                ? _wCiv.root == null || _wCiv.rag == null || !_wCiv.root.gameObject.activeInHierarchy
                : _wOpp == null || _wOpp.corpseRemoved || SwingOpponentDirector.Off(_wOpp);
            // Releasing with zero velocity and no fall sets him down where he is.
            if (gone || _body == null) { Release(Vector3.zero, false); return; }

            // The default frame is the body's heading with world up; each branch below may replace
            // it.
            Vector3 fwd = _body.Forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 up = Vector3.up;
            // The carrier's frame: the eagle's own turn, or the croc's heading turned by its roll.
            float radius;
            Vector3 held;
            Vector3 knee, ankle, snout;
            if (_body is EagleBody eg)
            {
                radius = 0.3f;
                held = eg.Talons + Vector3.down * 0.35f;
                knee = eg.Middle; ankle = eg.Middle - fwd * 0.15f * eg.Length;
                snout = eg.Talons;
                Quaternion tilt = eg.Turn;
                right = tilt * Vector3.right; up = tilt * Vector3.up; fwd = tilt * Vector3.forward;
                // When the eagle's tilted up is within about 78° of horizontal or points downward,
                // up is reset to world up, while right and fwd keep the tilt.
                if (Vector3.Dot(up, Vector3.up) < 0.2f) up = Vector3.up;
            }
            else
            {
                // The croc's radius grows with its length but never drops below 0.2.
                CrocBody cb = (CrocBody)_body; radius = Mathf.Max(0.2f, CD0 * cb.Length);
                held = cb.Jaws - fwd * 0.04f * cb.Length;
                // The hold point sits 0.04 body lengths behind the jaws. The knee is 0.10 lengths
                // behind the jaws, and the ankle is another 0.10 behind the knee.
                knee = cb.Jaws - fwd * 0.10f * cb.Length; ankle = knee - fwd * 0.10f * cb.Length;
                snout = cb.Jaws;
                // A croc in a ROLL turns the frame about its own heading.
                float roll = cb.RollDeg;
                // Rolls under 0.1° are ignored. Only right and up turn, because the roll axis is
                // fwd itself.
                if (Mathf.Abs(roll) > 0.1f)
                {
                    Quaternion r = Quaternion.AngleAxis(roll, fwd);
                    right = r * right; up = r * up;
                }
            }
            // The chest sits one radius above the hold point along the frame's up, so it follows
            // the croc's roll or the eagle's bank.
            Vector3 chestW = held + up * radius;
            if (_wCiv != null)
            {
                SwingBystanders.Civ c = _wCiv;
                // Every point and length is multiplied by U before it is passed to the ragdoll
                // brain.
                c.rag.Brain.HoldFrame(chestW * U, right, up, fwd,
                    knee * U, ankle * U, radius * U, snout * U,
                    radius * 0.5f * U);
                c.rag.Advance(dt);
                // The bystander's position is read back from ragdoll node 0, lowered by a fixed
                // offset, and his root object is moved to it with its rotation cleared.
                Vector3 cp = c.rag.N[0].pos; c.pos = new Vector3(cp.x, cp.y - 6.084f, cp.z);
                c.chest = c.rag.N[1].pos;
                if (c.root != null) { c.root.position = c.pos / U; c.root.rotation = Quaternion.identity; }
                // A limp-held mesh is left alone; otherwise the rig copies the ragdoll's pose.
                if (c.mesh != null && c.mesh.Rig != null && !c.mesh.LimpHeld)
                    c.mesh.Rig.PoseFromRagdoll(c.rag);
            }
            else
            {
                SwingOpponent o = _wOpp;
                o.Brain.HoldFrame(chestW * U, right, up, fwd,
                    knee * U, ankle * U, radius * U, snout * U,
                    radius * 0.5f * U);
                o.corpseSleeping = false; o.settleT = 0f;
                // The step is capped at 0.033 s, so a 0.1 s frame advances the opponent's ragdoll
                // by only 0.033.
                o.RagdollStep(Mathf.Min(dt, 0.033f));
                o.WantsRecovery = false;
                // These flags are cleared both before and after the step, so the step cannot leave
                // him sleeping or trying to recover while carried.
                o.corpseSleeping = false;
                SwingOpponentDirector dir = SwingOpponentDirector.Live;
                SwingEnemyMesh em = dir != null ? dir.MeshOf(o) : null;
                if (em != null && em.Rig != null && em.root != null && !em.LimpHeld)
                { // Pose the mesh from a shadow copy of his nodes, never from his own ragdoll.
                    if (_wShadow == null) _wShadow = new SwingRigRagdoll();
                    // The first 15 nodes are copied through JMap into a shadow ragdoll that is
                    // allocated once and reused. Only this copy drives the mesh.
                    for (int ni = 0; ni < 15; ni++) _wShadow.N[ni].pos = o.N[SwingOpponent.JMap[ni]].pos;
                    em.Rig.PoseFromRagdoll(_wShadow);
                }

            }
        }

        /// <summary>
        /// Strikes whoever is carried with a heavy blow along fwd, and a bystander takes
        /// precedence. It does not release him; only Release clears the hold.
        /// </summary>
        void KillHeld(Vector3 fwd)
        {
            if (_wCiv != null)
            {
                SwingBystanders.HisBlow(_wCiv, fwd.x, fwd.z, 260f, 10f, true, 0.6f);
                return;
            }
            if (_wOpp != null)
                SwingOpponentDamage.Hit(_wOpp, fwd.x, fwd.z, 60f, 6f, null, 200f, false);
        }

        /// <summary>Opens the talons or jaws. Set down in place, or, when he falls, thrown with the
        /// carrier's velocity and watched until he lands.</summary>
        void Release(Vector3 v, bool falls)
        {
            SwingBystanders.Civ c = _wCiv;
            SwingOpponent o = _wOpp;
            // The fields are cleared first, so _wHeld is already false for everything below and
            // for any later take.
            _wCiv = null;
            _wOpp = null;
            // The throw direction is v's horizontal direction when the speed exceeds 0.1.
            // Otherwise it is the body's forward, or world forward when there is no body.
            Vector3 dir = Flat(v.sqrMagnitude > 0.01f ? v : _body != null ? _body.Forward : Vector3.forward);
            // Fast drops are pushed further along dir. A fall at 20 m/s leaves at 24 m/s, and one
            // at 10 m/s is unchanged.
            if (falls && v.magnitude > 14f) v += dir * 4f;
            if (c != null)
            {
                c.carried = false;
                if (c.rag != null)
                {
                    // A plain release puts the bystander down at the position of his ragdoll node
                    // 0.
                    if (!falls) SwingBystanders.SetDown(c, c.rag.N[0].pos);
                    else
                    {
                        SwingRigRagdoll rag = c.rag;
                        // The brain is switched off before the launch so the hold no longer pins
                        // him.
                        rag.Brain.mode = SwingRagdollBrain.Mode.Off;
                        rag.Launch(v * U, dir.x, dir.z, 18f, 0f);
                        rag.Think(dir, 150f, -1, !c.isDead, true, rag.N[1].pos);
                        c.state = "ragdoll";
                        c.moveSpeed = 0f;
                        c.hitCd = 0.24f;
                        // A dead bystander stays down at least 30 s; a live one gets up after 2.4
                        // s.
                        c.downT = c.isDead ? Mathf.Max(c.downT, 30f) : 2.4f;
                        c.routePanic = true;
                        c.panicT = Mathf.Max(c.panicT, 6f);
                        // Each dropped body is handed to StepFalls, which watches it for its
                        // landing.
                        _falls.Add(new Dropped { civ = c, at = Time.time });
                    }
                }
            }
            if (o != null)
            {
                o.carried = false;
                // Only a brain still in Held mode is switched off; any other mode is left as it
                // is.
                if (o.Brain.mode == SwingRagdollBrain.Mode.Held) o.Brain.mode = SwingRagdollBrain.Mode.Off;
                if (falls)
                {
                    o.corpseSleeping = false;
                    o.settleT = 0f;
                    o.WantsRecovery = false;
                    o.cd = 0f;
                    // Each of the 16 nodes gets a previous position 1/60 s behind along v, scaled
                    // by U. When the ragdoll step takes velocity from pos minus prev, this starts
                    // the body moving with the carrier.
                    for (int ni = 0; ni < 16; ni++)
                    {
                        SwingOpponent.Node node = o.N[ni];
                        node.prev = node.pos - v * U * (1f / 60f);
                    }
                    o.Brain.Begin(o, SwingOpponent.JMap, dir, 150f, -1, !o.Dead, true, o.N[1].pos);
                    _falls.Add(new Dropped { opp = o, at = Time.time });
                }
            }
            if (falls)
            {
                // The whoosh and the message play only for drops, not for a plain set-down.
                SwingSfx.Scene("whoosh", _body != null ? _body.Middle : Vector3.zero, 0.9f, 12f, 22000f);
                Say("let one fall at " + v.magnitude.ToString("0.0") + " m/s");
            }
        }

        // A dropped body is watched for ten seconds; a sudden change of velocity is its landing,
        // and a hard one hurts or kills.
        void StepFalls(float dt)
        {
            // Velocity is divided by dt, so a zero or negative step is skipped entirely.
            if (dt <= 0f) return;
            for (int i = _falls.Count - 1; i >= 0; i--)
            {
                Dropped f = _falls[i];
                // A watch ends after 10 s. It also ends when the bystander has lost his ragdoll or
                // is carried again, or when the opponent is carried again or switched off.
                if (Time.time - f.at > 10f
                    || (f.civ != null && (f.civ.rag == null || f.civ.carried))
                    || (f.opp != null && (f.opp.carried || SwingOpponentDirector.Off(f.opp))))
                {
                    _falls.RemoveAt(i);
                    continue;
                }
                Vector3 p = (f.civ != null ? f.civ.rag.N[0].pos : f.opp.N[0].pos) / U;
                // The first frame only stores a position, and the second only stores a velocity.
                // An impact can be measured from the third frame on.
                if (!f.have) { f.have = true; f.lastP = p; continue; }
                Vector3 vel = (p - f.lastP) / dt;
                f.lastP = p;
                if (!f.haveV) { f.haveV = true; f.lastV = vel; continue; }
                // The impact is the change in velocity between frames. Falling 15 m/s downward and
                // then moving 1 m/s gives an impact of about 14.
                float impact = (vel - f.lastV).magnitude;
                Vector3 before = f.lastV;
                f.lastV = vel;
                // Changes under 4, and anything in the first 0.15 s after the drop, are not
                // treated as a landing.
                if (impact < 4f || Time.time - f.at < 0.15f) continue;
                // The blow follows the motion from before the impact, not the motion after it.
                Vector3 dir = Flat(before);
                bool lethal = impact >= SwingCarry.LethalImpact;
                bool hurt = impact >= SwingCarry.HurtImpact;
                if (f.civ != null && hurt)
                    SwingBystanders.HisBlow(f.civ, dir.x, dir.z, lethal ? 260f : 70f, 4f, true, lethal ? GrabHunt : 0f);
                else if (f.opp != null && hurt)
                    SwingOpponentDamage.Hit(f.opp, dir.x, dir.z, lethal ? 60f : 20f, 3f, null,
                        BlowWeightFrom * (lethal ? 2f : SwallowFor), false);
                if (hurt)
                    Say("the one it dropped landed at " + impact.ToString("0.0") + " m/s" + (lethal ? ": killed" : ": hurt"));
                // Any landing past the 4 threshold ends the watch, even one too soft to hurt, so
                // only the first landing is judged.
                _falls.RemoveAt(i);
            }
        }

        /// <summary>
        /// Adds up to n feathers around a point and stops early when the fixed _plumes array is
        /// full. The scale is never below 2.
        /// </summary>
        void Feather(Vector3 at, int n)
        {
            float scale = Mathf.Max(2f, EagleScale);
            for (int i = 0; i < n && _plumeN < _plumes.Length; i++)
            {
                // 6.2832 is about 2π, so the angle covers the full circle around the point.
                float ang = Random.value * 6.2832f;
                float rad = Random.Range(0.2f, SwallowFor) * scale;
                _plumes[_plumeN++] = new Plume
                {
                    p = at + new Vector3(Mathf.Cos(ang) * rad, Random.Range(-0.1f, 0.15f) * scale, Mathf.Sin(ang) * rad),
                    v = (_eFly ? _eVel * 0.25f : Vector3.zero)
                        + new Vector3(Random.Range(-1f, 1f), Random.Range(-0.2f, 1f), Random.Range(-1f, 1f)) * RoomHeadroom,
                    w = new Vector3(Random.Range(-200f, 200f), Random.Range(-300f, 300f), Random.Range(-200f, 200f)),
                    r = Random.rotation,
                    t = 0f,
                    life = Random.Range(8f, 14f),
                    size = Random.Range(GrabHunt, BwFat) * scale / 8f,
                    seed = Random.value * 10f
                };
            }
        }

        // In flight the eagle sheds feathers, more in a bank, a swoop or a spin.
        void ShedFeathers(float dt)
        {
            if (!_eFly) return;
            if (_body is EagleBody eg)
            {
                // rate is feathers per second: a base rate, plus more for banking, tucking and
                // spinning.
                float rate = HeaveUp + 1.4f * Mathf.Abs(_eBank) / 80f + 2.2f * _tuck + (_spinOn ? 5f : 0f);
                // The fractional remainder carries over between frames. At 3 feathers a second and
                // 60 frames a second, one feather is shed about every 20 frames.
                _plumeOwed += rate * dt;
                while (_plumeOwed >= 1f)
                {
                    _plumeOwed--;
                    // Feathers appear 0.2 body lengths behind the eagle's middle.
                    Feather(eg.Middle - eg.Forward * (0.2f * eg.Length), 1);
                }
            }
        }

        // Feathers drift down, settle flat on the ground and go once old and out of sight.
        void Feathers(float dt)
        {
            if (_plumeN == 0) return;
            // The mesh and both materials are built on the first frame that has a feather, then
            // reused.
            if (_plumeMesh == null)
            {
                _plumeMesh = SwingPrimitives.Of(PrimitiveType.Cube);
                _plumeMatA = SwingLairKit.Std("His eagle's feathers", new Color(0.24f, 0.17f, 0.1f), 0.08f, 0f);
                _plumeMatB = SwingLairKit.Std("His eagle's white feathers", new Color(0.86f, 0.84f, SpinCatch), 0.08f, 0f);
            }
            for (int i = _plumeN - 1; i >= 0; i--)
            {
                Plume f = _plumes[i];
                f.t += dt;
                if (!f.down)
                {
                    // While airborne, a feather is pulled down at 2.2 per second squared and
                    // damped exponentially, which keeps its fall slow.
                    f.v += Vector3.down * (2.2f * dt);
                    f.v *= Mathf.Exp(-2.4f * dt);
                    Vector3 drift = new Vector3(Mathf.Sin(f.t * 2.6f + f.seed), 0f, Mathf.Cos(f.t * RefSpan + f.seed * ApeFlipFor)) * 0.9f;
                    f.p += (f.v + drift) * dt;
                    f.r = Quaternion.Normalize(f.r * Quaternion.Euler(f.w * dt));
                    float ground = SwingCityBoxes.GroundHeightAt(f.p.x * U, f.p.z * U, (f.p.y + 0.5f) * U) / U;
                    // On reaching the ground it is snapped just above it, laid flat with a yaw
                    // taken from its seed, and no longer moves.
                    if (f.p.y <= ground + CD0)
                    {
                        f.p.y = ground + CD0;
                        f.down = true;
                        f.r = Quaternion.Euler(90f, f.seed * 36f, 0f);
                    }
                }
                // A feather goes once it is past its life and off screen, or once its age exceeds
                // MegaLine whether seen or not.
                if ((f.t > f.life && !SwingJobUnseen.Seen(new Bounds(f.p, Vector3.one * Mathf.Max(0.5f, f.size)), null))
                    || f.t > MegaLine)
                    _plumes[i] = _plumes[--_plumeN];
                else
                {
                    _plumes[i] = f;
                    Matrix4x4 m = Matrix4x4.TRS(f.p, f.r, new Vector3(0.16f, 0.012f, 0.62f) * f.size);
                    // Every fourth slot is drawn with the white material and the rest with the
                    // brown one.
                    Graphics.DrawMesh(_plumeMesh, m, (i & 3) == 0 ? _plumeMatB : _plumeMatA, 0, null, 0, null,
                        ShadowCastingMode.Off, true);
                }
            }
        }

        /// <summary>
        /// Per-frame upkeep of the wild forms. It runs at most once a frame even when reached
        /// several times, for example through WildGUI.
        /// </summary>
        void WildLate()
        {
            if (_wildLateFrame == Time.frameCount) return;
            _wildLateFrame = Time.frameCount;
            float dt = Time.deltaTime;
            // Anyone still carried is let go when the form is no longer an eagle or croc, or when
            // the giant is shrinking or gone. A flying eagle drops him with its own velocity;
            // otherwise he is set down.
            if (_wHeld && (_body == null || (!IsEagle && !IsCroc) || _phase == Phase.Shrinking || _phase == Phase.None))
                Release(_eFly ? _eVel : Vector3.zero, _eFly);
            // Flight is cleared whenever the body is not an eagle.
            if (_body == null || !IsEagle) _eFly = false;
            StepFalls(dt);
            Feathers(dt);
            SnakeCrawl();
        }

        /// <summary>Room for the eagle (open air) or the croc (no low ceiling, walls not too close).
        /// False when the form needs no such check; ok is false when there is no room.</summary>
        bool WildRoom(Form f, out bool ok)
        {
            // The return value says whether the form was checked at all. For other forms it is
            // false and ok stays true.
            ok = true;
            if (f == null || (f.name != "EAGLE" && f.name != "CROCODILE")) return false;
            Vector3 at = _rig.transform.position;
            int mask = _motor.environmentMask;
            float yaw = _motor.FacingYaw;
            // Being indoors rules out both forms before any ray is cast.
            if (SwingPlayerMotor.IndoorsAt(at) || SwingCityBoxes.RoomAt(at * U, 0f) != null)
            {
                NoRoom("INDOORS");
                ok = false;
                return true;
            }
            if (f.name == "EAGLE")
            {
                // The span comes from the bald eagle rig and is scaled by EagleScale clamped to
                // 2–20.
                float span = SwingRaptorRig.Of(SwingRaptorRig.Kind.BaldEagle).span * Mathf.Clamp(EagleScale, 2f, 20f);
                // A hit above within max(2, 0.35 × span) means there is no open sky.
                if (Physics.Raycast(at + Vector3.up * BwFat, Vector3.up, Mathf.Max(2f, 0.35f * span), mask,
                    QueryTriggerInteraction.Ignore))
                {
                    NoRoom("NOT OPEN AIR");
                    ok = false;
                    return true;
                }
                Vector3 eye = at + Vector3.up * Mathf.Clamp(0.25f * span, RoomHeadroom, 8f);
                int blocked = 0;
                // Eight rays at 45° steps around the facing are cast from an eye point. Four or
                // more hits mean there is not enough open air.
                for (int i = 0; i < 8; i++)
                    if (Physics.Raycast(eye, Quaternion.Euler(0f, yaw + i * 45f, 0f) * Vector3.forward, AimHold * span, mask,
                        QueryTriggerInteraction.Ignore))
                        blocked++;
                if (blocked >= 4)
                {
                    NoRoom("NOT OPEN AIR");
                    ok = false;
                }
                return true;
            }
            // In water the croc needs no room check.
            if (Wet) return true;
            float scale = Mathf.Clamp(CrocScale, 1f, 12f);
            // The croc's size is derived from its scale, clamped to 1–12. At scale 2 it is 7.6
            // long and 1.1 high.
            float length = 3.8f * scale;
            float height = 0.55f * scale;
            if (Physics.Raycast(at + Vector3.up * SpinCatch, Vector3.up, Mathf.Max(0.5f, height), mask,
                QueryTriggerInteraction.Ignore))
            {
                NoRoom("A LOW CEILING");
                ok = false;
                return true;
            }
            Vector3 mid = at + Vector3.up * Mathf.Clamp(0.5f * height, 0.6f, 4f);
            int walls = 0;
            // Rays at i 0 and 4 (ahead and behind) reach half the length; the six others reach 0.2
            // of it. At scale 2 these are 3.8 and 1.52. Three or more hits mean the walls are too
            // close.
            for (int i = 0; i < 8; i++)
                if (Physics.Raycast(mid, Quaternion.Euler(0f, yaw + i * 45f, 0f) * Vector3.forward,
                    i % 4 == 0 ? 0.5f * length : 0.2f * length, mask, QueryTriggerInteraction.Ignore))
                    walls++;
            if (walls >= 3)
            {
                NoRoom("WALLS TOO CLOSE");
                ok = false;
            }
            return true;
        }

        // The control prompts while he is the croc or the eagle.
        bool WildRow(SwingAsk[] row, ref int n)
        {
            // Each prompt is written at row[n] and n is advanced, so the caller's array must have
            // room for every entry added here.
            if (!IsEagle && !IsCroc) return false;
            if (IsCroc)
            {
                bool swimming = SwingSwim.Holding;
                // While holding, B is labelled DEATH ROLL and Y is labelled LET GO; without a
                // hold, B is labelled SNAP.
                if (_wHeld)
                {
                    row[n++] = SwingAsk.Press(SwingBtn.B, "C", "DEATH ROLL");
                    row[n++] = SwingAsk.Press(SwingBtn.Y, "T", "LET GO");
                }
                row[n++] = SwingAsk.Press(SwingBtn.X, "X", "TAIL");
                if (!_wHeld) row[n++] = SwingAsk.Press(SwingBtn.B, "C", "SNAP");
                row[n++] = SwingAsk.Press(SwingBtn.RT, "E", swimming ? "AMBUSH" : "LUNGE");
                if (swimming)
                {
                    row[n++] = SwingAsk.Hold(SwingBtn.A, "SPACE", "RISE", -1f);
                    row[n++] = SwingAsk.Hold(SwingBtn.LT, "Q", "SINK", -1f);
                }
                else
                {
                    row[n++] = SwingAsk.Hold(SwingBtn.LT, "Q", "HIGH WALK", -1f);
                    row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "JUMP");
                }
                row[n++] = SwingAsk.Hold(SwingBtn.RB, "ALT", "FORMS", -1f);
                View crocView = ViewOf(_form.name);
                // The view label names the view that comes next: wide leads to first person, third
                // person to wide, and anything else to third person.
                row[n++] = SwingAsk.Press(SwingBtn.RS, "MIDDLE MOUSE",
                    crocView == View.Wide ? "VIEW · FIRST PERSON" : crocView == View.Third ? "VIEW · WIDE" : "VIEW · THIRD PERSON");
                return true;
            }
            row[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", _eFly ? "WINGBEAT" : "TAKE OFF");
            row[n++] = SwingAsk.Press(SwingBtn.LT, "Q", "LEFT WING · FLAP");
            row[n++] = SwingAsk.Press(SwingBtn.RT, "E", "RIGHT WING · FLAP");
            row[n++] = SwingAsk.Hold(SwingBtn.LT, "Q + E", "SWOOP", -1f);
            row[n++] = SwingAsk.Press(SwingBtn.Y, "T", _wHeld ? "DROP" : "GRAB");
            row[n++] = SwingAsk.Either(SwingBtn.DPadUp, SwingBtn.DPadDown, "UP", "DOWN", "FLIP FORWARD · BACK", SwingGesture.Press);
            row[n++] = SwingAsk.Either(SwingBtn.DPadLeft, SwingBtn.DPadRight, "LEFT", "RIGHT", "ROLL", SwingGesture.Press);
            row[n++] = SwingAsk.Hold(SwingBtn.RB, "ALT", "FORMS", -1f);
            View view = ViewOf(_form.name);
            row[n++] = SwingAsk.Press(SwingBtn.RS, "MIDDLE MOUSE",
                view == View.Wide ? "VIEW · FIRST PERSON" : view == View.Third ? "VIEW · WIDE" : "VIEW · THIRD PERSON");
            return true;
        }

        // The eagle's HUD: a gauge per wing and the name of what the wings are doing.
        void WildGUI()
        {
            // WildLate runs before any early return, so the per-frame upkeep happens even when the
            // gauges are hidden.
            WildLate();
            if (!IsEagle || _phase != Phase.Giant || !SwingHud.Play) return;
            // The gauges are hidden once _gaugeFor exceeds 120, unless the pose modifier is held.
            if (_gaugeFor > 120f && !_input.PoseModifierHeld) return;
            float k = SwingUI.K;
            Vector2 size = new Vector2(Mathf.Round(190f * k), Mathf.Round(92f * k));
            // When the dock gives no room, nothing is drawn.
            if (!SwingHud.Dock(SwingHud.Region.BottomLeft, "eagle wings", size, 40, out Rect box)) return;
            Color was = GUI.color;
            float wingL = _input.GiantWingL;
            float wingR = _input.GiantWingR;
            float barW = Mathf.Round(22f * k);
            float barH = box.height - Mathf.Round(30f * k);
            Rect left = new Rect(box.x + Mathf.Round(30f * k), box.y + Mathf.Round(6f * k), barW, barH);
            Rect right = new Rect(box.xMax - Mathf.Round(30f * k) - barW, left.y, barW, barH);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, box.height), Texture2D.whiteTexture);
            DrawGauge(left, wingL, _xL, _foldL > 0.3f || _tuck > 0.3f);
            DrawGauge(right, wingR, _xR, _foldR > 0.3f || _tuck > 0.3f);
            bool flapping = Mathf.Abs(_xvL) + Mathf.Abs(_xvR) > AimHold;
            // The label goes by priority: a spin, then a flare (LAND when close to the ground,
            // BRAKE otherwise), a tuck, a folded wing, flapping, gliding, and finally a pending
            // take-off.
            string state = _spinOn ? (_spinAxis.z > 0.5f ? "ROLL" : _spinSign > 0f ? "FRONT FLIP" : "BACK FLIP")
                : _eFly && _eFlare > AimHold ? (_clear < 3f + RoomHeadroom * Mathf.Max(2f, EagleScale) ? "LAND" : "BRAKE")
                : _tuck > 0.3f ? "SWOOP"
                : _foldL > 0.3f ? "FOLD LEFT"
                : _foldR > 0.3f ? "FOLD RIGHT"
                : flapping ? "FLAP"
                : _eFly ? "GLIDE"
                : _toAt >= 0f ? "TAKE-OFF" : "";
            SwingUI.Text(new Rect(left.xMax, box.y, right.x - left.xMax, barH), state, LeapMin, SwingUI.VillainC,
                TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(box.x, box.yMax - Mathf.Round(ApeAimPlant * k), box.width * 0.5f, Mathf.Round(22f * k)),
                "LEFT", 11f, Color.white, TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(box.x + box.width * 0.5f, box.yMax - Mathf.Round(ApeAimPlant * k), box.width * 0.5f, Mathf.Round(22f * k)),
                "RIGHT", 11f, Color.white, TextAnchor.MiddleCenter, true);
            GUI.color = was;
        }

        /// <summary>
        /// Draws a background bar, fills it from the bottom by v clamped to 0–1 (in the villain
        /// color while the wing is held), and draws a thin marker at the height of wing.
        /// </summary>
        static void DrawGauge(Rect r, float v, float wing, bool held)
        {
            GUI.color = new Color(1f, 1f, 1f, HeaveUp);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            float fill = r.height * Mathf.Clamp01(v);
            GUI.color = held ? SwingUI.VillainC : new Color(0.95f, 0.78f, 0.38f, 0.95f);
            GUI.DrawTexture(new Rect(r.x, r.yMax - fill, r.width, fill), Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, Oswald);
            GUI.DrawTexture(new Rect(r.x - 3f, r.yMax - r.height * Mathf.Clamp01(wing) - 1f, r.width + 6f, 2f), Texture2D.whiteTexture);
        }
        #endregion

        /// <summary>
        /// True only when an instance exists and has a body.
        /// </summary>
        public static bool Has => _it != null && _it._body != null;

        public static bool NoJump
        {
            get
            {
                if (!Has || _it._form == null) return false;
                // The snake can jump only while climbing a wall; the elephant never can. For the
                // other forms it depends on the giant's own flags.
                if (_it._form.name == "SNAKE" && !OnWall) return true;
                return _it._form.name == "ELEPHANT" || _it.WildNoJump || _it.CatOwnJump || _it.ApeFaceJump;
            }
        }

        /// <summary>
        /// True only for a snake whose motor reports climbing.
        /// </summary>
        public static bool OnWall =>
            _it != null && _it._body != null && _it._form != null && _it._form.name == "SNAKE"
            && _it._motor != null && _it._motor.Climbing;

        public static float CameraK { get; private set; }

        public static float CameraLift { get; private set; }

        public static float CameraFov { get; private set; }

        static Lens LensOf(string form)
        {
            // A null or unknown form falls back to the CAT lens.
            if (form == null || !Lenses.TryGetValue(form, out Lens lens)) return Lenses["CAT"];
            return lens;
        }

        /// <summary>
        /// True in the frame the wheel was turned up and in the frame after it.
        /// </summary>
        public static bool WheelUp => _it != null && _it._wheelUpFrame >= Time.frameCount - 1;
    }
}
