/*
 * Registers player-versus-player hits and relays fires, wounds and shared helicopter state between
 * screens in a networked session. Outgoing hits come from testing a round's or a swing's span
 * against each remote puppet's bone capsules (RoundAlong and Blow, through BodyAlong and SegSeg),
 * with a vehicle box as a fallback, and go out as hand-built JSON text through SendHit. Incoming
 * hits are queued by OnHit, released by ReleaseHits once the sender's timeline catches up or a
 * second passes, and applied through ApplyHit and TakeHit to the local combat state. Car and
 * pedestrian fires flow only from the authority to guests, and StepFires retries car verdicts that
 * cannot be placed yet. The host packs helicopter snapshots, ReadHelis keeps them in a ring of
 * sixteen frames, and HeliAt samples that ring at the shared play time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingNet : MonoBehaviour
    {
        /// <summary>
        /// Destroys each round's trail and slug objects before emptying the list, resets the live
        /// count along with it, and drops both tracer objects, so nothing from earlier rounds stays
        /// in the scene.
        /// </summary>
        private void ClearRounds()
        {
            for (int i = 0; i < _rounds.Count; i++)
            {
                NetRound r = _rounds[i];
                if (r.trail) Destroy(r.trail.gameObject);
                if (r.slug != null) Destroy(r.slug.gameObject);
            }

            _rounds.Clear();
            _roundsLive = 0;

            if (_tracer)
            {
                Destroy(_tracer);
                _tracer = null;
            }

            if (_tracerSniper)
            {
                Destroy(_tracerSniper);
                _tracerSniper = null;
            }
        }

        // ── hit registration ───────────────────────────────────────────────────────────────────────

        private static bool Hittable(Peer p)
        {
            // A peer counts only when its puppet is drawn, it has not left, it can be hurt, and
            // its mesh root exists and is active in the hierarchy. An undrawn puppet fails here,
            // so RoundAlong falls back to the hull test for it.
            return p.drawn && !p.left && p.mesh != null && p.hurts && p.mesh.root && p.mesh.root.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Where along one span <paramref name="a"/>→<paramref name="b"/> a puppet's body is first touched,
        /// or nowhere. The head is a sphere; the trunk, arms and legs are capsules running bone to bone,
        /// each widened by <paramref name="pad"/>. <paramref name="along"/> is the span's fraction at the hit.
        /// </summary>
        private static bool BodyAlong(Peer p, Vector3 a, Vector3 b, float pad, out float along, out Vector3 at, out bool head)
        {
            // Every part is tested and only the smallest span fraction is kept, so the part the
            // span reaches first wins even when a later test also touches. found stays false when
            // no part is within its padded radius.
            SwingProceduralRig rig = p.mesh.Rig;
            bool found = false;
            bool inHead = false;
            float best = float.MaxValue;

            // A part touches when the squared closest distance between the span and the bone
            // segment is within the squared padded radius, which avoids a square root. A missing
            // bone skips that part.
            void Test(Transform u, Transform v, float r, bool isHead)
            {
                if (!u || !v)
                {
                    return;
                }

                float rr = r + pad;
                float s;
                // Example: the head radius 0.17011833 plus a round's pad of 0.1 gives rr of about
                // 0.270 (0.0729 squared). A span passing 0.25 from the head bone (0.0625) hits,
                // while one passing at 0.3 (0.09) misses.
                if (SegSeg(a, b, u.position, v.position, out s) <= rr * rr && s < best)
                {
                    best = s;
                    found = true;
                    inHead = isHead;
                }
            }

            // Head stays a sphere (head-to-head); torso runs root-to-chest, arms shoulder->elbow /
            // elbow->wrist, legs hip->knee / knee->ankle.
            Test(rig.BoneHead, rig.BoneHead, 0.17011833f, true);
            Test(rig.BoneRoot, rig.BoneUpperBody, 0.31065086f, false);
            Test(rig.BoneShoulderL, rig.BoneElbowL, 0.110946745f, false);
            Test(rig.BoneElbowL, rig.BoneWristL, 0.10355029f, false);
            Test(rig.BoneShoulderR, rig.BoneElbowR, 0.110946745f, false);
            Test(rig.BoneElbowR, rig.BoneWristR, 0.10355029f, false);
            Test(rig.BoneHipL, rig.BoneKneeL, 0.14053254f, false);
            Test(rig.BoneKneeL, rig.BoneAnkleL, 0.11834319f, false);
            Test(rig.BoneHipR, rig.BoneKneeR, 0.14053254f, false);
            Test(rig.BoneKneeR, rig.BoneAnkleR, 0.11834319f, false);

            // along is still float.MaxValue when nothing was found; both callers skip the peer on
            // a false return before reading it.
            along = best;
            head = inHead;
            // The hit point is the span point at the best fraction. For example, a=(0,0,0),
            // b=(10,0,0) and best 0.3 give (3,0,0). With no hit, the span end b is returned.
            at = found ? a + (b - a) * best : b;
            return found;
        }

        /// <summary>
        /// Squared distance between the closest points of segments <paramref name="p1"/>→<paramref name="q1"/>
        /// and <paramref name="p2"/>→<paramref name="q2"/>; <paramref name="s"/> is the fraction along the first.
        /// </summary>
        private static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s)
        {
            // Closest points between two segments: solve for the unconstrained parameter s on the
            // first segment and t on the second, clamp s to 0..1, recompute t from s, and if t
            // leaves 0..1, clamp it and recompute s for that end.
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float len1 = Vector3.Dot(d1, d1);
            float len2 = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            // Both segments shrink to points (squared length at most 1e-8), so the result is
            // simply the squared distance from p1 to p2.
            if (len1 <= 1e-8f && len2 <= 1e-8f)
            {
                s = 0f;
                return r.sqrMagnitude;
            }

            float t;
            // The first segment is a point, so s stays 0 and t is the clamped projection of p1
            // onto the second segment.
            if (len1 <= 1e-8f)
            {
                s = 0f;
                t = Mathf.Clamp01(f / len2);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                // The second segment is a point, which is how BodyAlong's head sphere arrives
                // (same bone twice). Example: p1=(0,0,0), q1=(10,0,0), p2=(4,1,0) give
                // r=(-4,-1,0), c=-40 and len1=100, so s=0.4. The closest point is (4,0,0), at
                // squared distance 1.
                if (len2 <= 1e-8f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / len1);
                }
                else
                {
                    float cross = Vector3.Dot(d1, d2);
                    // denom is zero for parallel segments. s is then pinned to 0 and t follows
                    // from it, and the clamping below still settles on a closest pair.
                    float denom = len1 * len2 - cross * cross;
                    s = denom != 0f ? Mathf.Clamp01((cross * f - c * len2) / denom) : 0f;
                    t = (cross * s + f) / len2;
                    // t outside 0..1 means the nearest point lies past an end of the second
                    // segment. t is clamped to that end, and s becomes the clamped projection of
                    // that end onto the first segment.
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / len1);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((cross - c) / len1);
                    }
                }
            }

            // The result is squared; callers compare it against a squared radius.
            return (p1 + d1 * s - (p2 + d2 * t)).sqrMagnitude;
        }

        /// <summary>
        /// Someone's round struck another player. ``a``→``b`` is the tracer's blocked span,
        /// ``dir`` its travel. Picks the nearest body touched — capsule tests only — and asks their
        /// client for a mark. Returns whether someone was close enough to count it.
        /// </summary>
        public static bool RoundAlong(Vector3 a, Vector3 b, Vector3 dir, float holeScale, SwingGunner.Weapon w,
                                      out Vector3 at, out bool head)
        {
            // at and head start as the span end and a body hit, so any false return leaves at
            // equal to b.
            at = b;
            head = false;
            SwingNet net = Instance;
            if (net == null || !On || !HurtEachOther)
            {
                return false;
            }

            Peer best = null;
            float bestAlong = float.MaxValue;
            // The nearest body along the span wins, judged by the smallest fraction. A peer
            // touched no earlier than the current best is skipped, so a tie keeps the peer visited
            // first.
            foreach (var kv in net._peers)
            {
                Peer p = kv.Value;
                float along;
                Vector3 spot;
                bool inHead;
                if (!Hittable(p) || !BodyAlong(p, a, b, 0.1f, out along, out spot, out inHead) || along >= bestAlong)
                {
                    continue;
                }

                best = p;
                bestAlong = along;
                at = spot;
                head = inHead;
            }

            if (best == null)
            {
                // In a vehicle the puppet is hidden, so there is no body to test — but there's still an
                // occupant, so the vehicle's box stands in for him.
                foreach (var kv in net._peers)
                {
                    Peer p = kv.Value;
                    float along;
                    Vector3 spot;
                    // Only peers are tried whose vehicle is shown, whose puppet is not drawn, who
                    // have not left, who can be hurt and who have a vehicle transform. bestAlong
                    // is still float.MaxValue here, so the first hull hit is taken and later ones
                    // replace it only when nearer.
                    if (!p.vehShown || p.drawn || p.left || !p.hurts || p.vehT == null ||
                        !HullAlong(p, a, b, out along, out spot))
                    {
                        continue;
                    }

                    if (along >= bestAlong)
                    {
                        continue;
                    }

                    best = p;
                    bestAlong = along;
                    at = spot;
                }

                if (best == null)
                {
                    return false;
                }

                // A dead occupant still stops the round (true is returned) but is sent nothing.
                // Hull hits never carry the head flag.
                if (!best.dead)
                {
                    net.SendHit(best, 1, w, dir, at, dir, holeScale);
                }

                return true;
            }

            // Kind 1 is a round. The head flag rides along so the target's TakeHit can add its
            // extra head damage.
            if (!best.dead)
            {
                net.SendHit(best, 1, w, dir, at, dir, holeScale, head);
            }

            return true;
        }

        /// <summary>
        /// Where along one round's span a remote rider's vehicle box (<see cref="Peer.vehBounds"/>, in the
        /// vehicle's own space) is first crossed, or nowhere.
        /// </summary>
        private static bool HullAlong(Peer p, Vector3 a, Vector3 b, out float along, out Vector3 at)
        {
            along = 0f;
            at = b;
            // The span is carried into the vehicle's own space so that vehBounds, held in that
            // space, can be tested with Bounds.IntersectRay. lo is the start there and d the span
            // there.
            Vector3 lo = p.vehT.InverseTransformPoint(a);
            Vector3 d = p.vehT.InverseTransformPoint(b) - lo;
            float len = d.magnitude;
            // A span or box too small to measure counts as no hit, which also keeps the division
            // by len away from zero.
            if (len < 1e-4f || p.vehBounds.size.sqrMagnitude < 1e-4f)
            {
                return false;
            }

            // IntersectRay gives a distance along the unit-length ray. A distance past len means
            // the box lies beyond where the round stopped.
            if (!p.vehBounds.IntersectRay(new Ray(lo, d / len), out float lam) || lam > len)
            {
                return false;
            }

            // lam is a distance along the span's own direction, so lam / len is the span's fraction.
            along = lam / len;
            // Example: a span 20 long in the vehicle's space with lam 5 gives along 0.25, and at
            // is that point carried back into world space.
            at = p.vehT.TransformPoint(lo + d / len * lam);
            return true;
        }

        /// <summary>
        /// A round wounded a puppet on this screen. If the suit comes away and the round was ours, the
        /// owner is told with kind 5; if it stuck without coming away, with kind 4.
        /// </summary>
        private void Wound(Peer p, Vector3 at, Vector3 dir, float holeScale, bool mine)
        {
            // goreAt is stamped even when there is no mesh to mark.
            p.goreAt = Now;
            if (p.mesh == null)
            {
                return;
            }

            Peer who = p;
            // who is the peer the two callbacks act on: the first marks it gone and the second
            // does not. mine gates both sends, so a wound relayed from another shooter changes
            // only this screen's picture and never reports back.
            SwingFleshDummy.Shot(p.mesh, at, dir, holeScale, p.cloth,
                                 () =>
                                 {
                                     who.gone = true;
                                     who.goneAt = Now;
                                     if (mine)
                                     {
                                         SendHit(who, 5, SwingGunner.Weapon.Rifle, dir, at, dir, holeScale);
                                     }
                                 },
                                 () =>
                                 {
                                     if (mine)
                                     {
                                         // kind 4: the round hit and stuck but the suit is intact.
                                         SendHit(who, 4, SwingGunner.Weapon.Rifle, dir, at, dir, holeScale);
                                     }
                                 },
                                 null);
        }

        /// <summary>Drops any flesh state a puppet is showing, for respawn and roster reset.</summary>
        private static void ClearGore(Peer p)
        {
            // Resets every gore field to its starting value so that a respawned or reset puppet
            // shows no old wounds. The fields are reset even when there is no mesh to clear.
            if (p.mesh != null)
            {
                SwingFleshDummy.Clear(p.mesh.root);
            }
            p.gone = false;
            p.prefit = false;
            p.goreAt = 0d;
            p.goneAt = 0d;
        }


        /// <summary>
        /// Someone's swing passed other players: every body it crossed is told once per
        /// <paramref name="swing"/> that it was struck, shoved away from <paramref name="me"/>.
        /// Returns whether anyone was touched on <b>this</b> screen.
        /// </summary>
        public static bool Blow(Vector3 a, Vector3 b, bool kick, bool finishing, Vector3 me, int swing, out Vector3 at)
        {
            // at starts as b and, when several bodies are struck, ends at the last one visited.
            at = b;
            SwingNet net = Instance;
            if (net == null || !On || !HurtEachOther)
            {
                return false;
            }

            // Wider than the round test: a swing is a volume, not a line.
            float pad = finishing ? 1.4792899f : kick ? 0.71005917f : 0.510355f;

            // The pad chosen above puts the finishing check first, so a finishing kick uses the
            // widest pad, 1.4792899; a plain kick uses 0.71005917 and any other swing 0.510355.
            bool any = false;
            foreach (var kv in net._peers)
            {
                Peer p = kv.Value;
                float along;
                Vector3 spot;
                bool inHead;
                // struckSwing keeps the last swing number that touched this peer, so repeated
                // calls for one swing send it a single hit.
                if (!Hittable(p) || p.struckSwing == swing || !BodyAlong(p, a, b, pad, out along, out spot, out inHead))
                {
                    continue;
                }

                p.struckSwing = swing;
                // The blow leaves from the body's own middle, not the struck limb, so the knockback
                // reads as the person it left rather than a snap at the shaft.
                Vector3 to = p.mesh.Rig.BoneUpperBody ? p.mesh.Rig.BoneUpperBody.position : p.cur;
                // The shove is flattened onto the ground plane and normalised, with world forward
                // when it has no length. Example: to=(3,1,4) and me=(0,0,0) give (3,0,4), which
                // normalises to (0.6,0,0.8).
                Vector3 dir = to - me;
                dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                if (!p.dead)
                {
                    // Kind 3 goes for a finishing blow and 2 otherwise; TakeHit gives 3 the
                    // heavier result. The weapon and hole scale fields are filled with fixed
                    // values.
                    net.SendHit(p, finishing ? 3 : 2, SwingGunner.Weapon.Rifle, dir, to, dir, 1f);
                }

                at = to;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Builds the hit message by hand: type e, key hit, target to, a timestamp ts, an optional
        /// hd, kind h, weapon w, then vectors o, a and d through Arr with a factor of 1000, and
        /// hole scale in hundredths (1.25 goes out as 125). hitByMe is stamped with the current
        /// time.
        /// </summary>
        private void SendHit(Peer p, int kind, SwingGunner.Weapon w, Vector3 way, Vector3 at, Vector3 dir, float holeScale, bool head = false)
        {
            p.hitByMe = Now;
            StringBuilder b = new StringBuilder(128);
            b.Append("{\"t\":\"e\",\"k\":\"hit\",\"to\":");
            Int(b, p.id);
            b.Append(",\"ts\":");
            // The receiver multiplies ts by 0.001 and holds the hit until its view of the sender
            // reaches that moment.
            Int(b, ClockMs());
            if (head)
            {
                b.Append(",\"hd\":1");
            }

            b.Append(",\"h\":");
            Int(b, kind);
            b.Append(",\"w\":");
            Int(b, (int)w);
            Arr(b, "o", way, 1000f);
            Arr(b, "a", at, 1000f);
            Arr(b, "d", dir, 1000f);
            b.Append(",\"s\":");
            Int(b, Mathf.RoundToInt(holeScale * 100f));
            b.Append('}');
            Send(b.ToString());
        }

        /// <summary>
        /// A hit addressed to someone arrived. Stamped hits wait until the sender's picture has caught up
        /// with them (see <see cref="ReleaseHits"/>); unstamped ones, or too many waiting, land at once.
        /// </summary>
        private void OnHit(string m, int from)
        {
            // A missing ts reads as -1, which comes out negative and skips the queue. The queue is
            // capped at 64; past that, hits apply at once rather than being dropped.
            double ts = NumD(m, "ts", -1d) * 0.001;
            if (ts > 0d && _pendingHits.Count < 64)
            {
                _pendingHits.Add(new PendingHit { from = from, kind = (int)Num(m, "h", 0f), ts = ts, heard = Now, m = m });
                return;
            }

            ApplyHit(m, from);
        }

        private void ReleaseHits()
        {
            // Entries are removed in place while walking forward, so i is stepped back after
            // RemoveAt to revisit the shifted slot.
            for (int i = 0; i < _pendingHits.Count; i++)
            {
                PendingHit h = _pendingHits[i];
                double due;
                Peer p;
                // Kinds 6 and 7 come from the host's enemies and are timed against the shared
                // world play time while following a host. Other kinds use the sender's clock
                // mapped into ours (Now + offset - delay). When the sender is unknown or has sent
                // nothing, due is infinite and only the one-second limit releases the hit.
                if (h.kind == 6 || h.kind == 7)
                {
                    due = Following ? _worldPlay : double.MaxValue;
                }
                else
                {
                    due = _peers.TryGetValue(h.from, out p) && p.count > 0 ? Now + p.offset - p.delay : double.MaxValue;
                }

                // Held at most a second, however far behind the sender's picture is.
                if (h.ts <= due || Now - h.heard >= 1d)
                {
                    // Example: a hit stamped 10.2 with due at 10.0 keeps waiting. It is applied
                    // and removed once due reaches 10.2, or one second after it was heard.
                    _pendingHits.RemoveAt(i--);
                    ApplyHit(h.m, h.from);
                }
            }

            StepFx();
        }

        private void ApplyHit(string m, int from)
        {
            // Missing fields read as zero. A message without a three-number o vector is dropped
            // outright. The direction keeps only x and z, normalised, with world forward when they
            // are near zero.
            int to = (int)Num(m, "to", 0f);
            int kind = (int)Num(m, "h", 0f);
            if (ReadNums(m, "o", _f) != 3)
            {
                return;
            }

            Vector3 way = new Vector3(_f[0], 0f, _f[2]);
            way = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.forward;
            if (kind == 6 || kind == 7)
            {
                // An enemy's blow, relayed by the host only.
                if (to == Id && from == Host)
                {
                    TakeEnemyHit(m, kind, way);
                }

                return;
            }

            // Hits addressed to other ids are ignored. ByPlayer names the shooter only while
            // TakeHit runs, with a fixed label for an unknown sender. The finally block clears it
            // even if TakeHit throws, so the name does not linger into later damage.
            if (to == Id)
            {
                Peer p;
                SwingPlayerDamage.ByPlayer = _peers.TryGetValue(from, out p) ? p.name : "ANOTHER PLAYER";
                try
                {
                    TakeHit(kind, (int)Num(m, "w", 0f), way, m, from);
                }
                finally
                {
                    SwingPlayerDamage.ByPlayer = null;
                }
            }
        }

        private void SendWound(Vector3 at, Vector3 dir, float hole, int by)
        {
            // Sent only in a room with at least one peer. by names the shooter, and MyWound passes
            // 0 for none. hole is clamped to 0.1..2 and sent in hundredths, so 3.0 goes out as
            // 200.
            if (!On || !InRoom || _peers.Count == 0)
            {
                return;
            }

            StringBuilder b = new StringBuilder(96);
            b.Append("\"by\":");
            Int(b, by);
            Arr(b, "a", at, 1000f);
            Arr(b, "d", dir, 1000f);
            b.Append(",\"s\":");
            Int(b, Mathf.RoundToInt(Mathf.Clamp(hole, 0.1f, 2f) * 100f));
            Event("wd", b.ToString());
        }

        /// <summary>A wound on my own body, told to everyone else with no shooter attached.</summary>
        public static void MyWound(Vector3 at, Vector3 dir, float hole)
        {
            SwingNet net = Instance;
            if (net == null)
            {
                return;
            }

            net.SendWound(at, dir, hole, 0);
        }

        private void OnWound(string m, int from)
        {
            Peer p;
            // The wound is about the sender's own body, so only that sender's puppet is marked,
            // and only when it is drawn and has a mesh.
            if (!_peers.TryGetValue(from, out p) || !p.drawn || p.mesh == null)
            {
                return;
            }

            if (ReadNums(m, "a", _f) != 3)
            {
                return;
            }

            // a was sent with a factor of 1000, so 0.001 restores it. d is normalised later, so
            // its scale does not matter.
            Vector3 at = new Vector3(_f[0], _f[1], _f[2]) * 0.001f;
            if (ReadNums(m, "d", _f) != 3)
            {
                return;
            }

            Vector3 dir = new Vector3(_f[0], _f[1], _f[2]);
            // A mark far from where the puppet stands is not taken.
            if (dir.sqrMagnitude < 0.001f || (at - p.cur).sqrMagnitude > 400f)
            {
                return;
            }

            // Marks more than 20 from the puppet's current spot (400 squared), or with an almost
            // zero direction, were refused above. mine is true only when a nonzero by equals our
            // own Id, letting our round on their body report back through Wound. A missing s
            // defaults to a hole scale of 1.
            int by = (int)Num(m, "by", 0f);
            Wound(p, at, dir.normalized, Mathf.Clamp(Num(m, "s", 100f) * 0.01f, 0.1f, 2f), by != 0 && by == Id);
        }

        private void TakeHit(int kind, int weapon, Vector3 way, string m, int from)
        {
            // Nothing lands while players cannot hurt each other, on the home screen, when Resolve
            // returns false, or without a combat component.
            if (!HurtEachOther || SwingHomeScreen.Active || !Resolve() || !_combat)
            {
                return;
            }

            // driving covers both SwingDriver.Active and SwingDriver.Transitioning. While it is
            // set, shoves and knockdowns become plain damage with shake.
            bool driving = SwingDriver.Active || SwingDriver.Transitioning;
            switch (kind)
            {
                case 1:
                {
                    // The last argument is false only for weapon 3. When TakeBullet reports a
                    // fatal hit, the extra head damage, the knockdown and the wound relay are all
                    // skipped.
                    bool fatal = _combat.TakeBullet(way.x, way.z, weapon != 3);
                    if (fatal)
                    {
                        break;
                    }

                    if (Num(m, "hd", 0f) != 0f)
                    {
                        SwingPlayerDamage.Hurt(_combat, 1.5f, "a round to the head");
                    }

                    // Weapon 2 also knocks the player down, unless driving or RagActive is already
                    // set.
                    if (weapon == 2 && !driving && !_combat.RagActive)
                    {
                        _combat.Knockdown(way.x, way.z, 2.2f, 28f, 54f);
                    }

                    if (ReadNums(m, "a", _f) != 3)
                    {
                        break;
                    }

                    Vector3 at = new Vector3(_f[0], _f[1], _f[2]) * 0.001f;
                    if (ReadNums(m, "d", _f) != 3)
                    {
                        break;
                    }

                    // The impact is relayed to every other screen as a wound on this body, naming
                    // the shooter so their screen can report back with kind 4 or 5.
                    SendWound(at, new Vector3(_f[0], _f[1], _f[2]) * 0.001f, Num(m, "s", 100f) * 0.01f, from);
                    break;
                }

                // Kinds 2 and 3 come from Blow, with 3 being the finishing blow: heavier damage
                // while driving, and a finishing flag for TakeRivalBlow otherwise.
                case 2:
                case 3:
                {
                    if (driving)
                    {
                        SwingPlayerDamage.Hurt(_combat, kind == 3 ? 1.5f : 1f, "another player's fist");
                        _combat.AddShake(0.55f); // sting, not a wake-up slam — they don't leave their seat
                    }

                    else
                    {
                        _combat.TakeRivalBlow(way.x, way.z, kind == 3);
                    }

                    break;
                }

                // Kind 4 comes from the shooter's Wound callback when the round stuck. Kind 5,
                // below, comes when the suit came away and deals 99.
                case 4:
                {
                    SwingPlayerDamage.Hurt(_combat, 1f, "another player's rounds");
                    break;
                }

                case 8:
                {
                    if (driving)
                    {
                        SwingPlayerDamage.Hurt(_combat, 1f, "another player's slam");
                        _combat.AddShake(0.6f);
                    }
                    else
                    {
                        // Kind 8 reads its s and u values in hundredths, and both default to zero
                        // when absent.
                        _combat.TakeMeleeBlow(way.x, way.z, Num(m, "s", 0f) * 0.01f, Num(m, "u", 0f) * 0.01f, true);
                    }

                    break;
                }

                // Kinds 9 and 10 deal the same small damage and differ only in shake and the
                // message.
                case 9:
                {
                    SwingPlayerDamage.Hurt(_combat, 0.35f, "another player's lightning");
                    _combat.AddShake(0.4f);
                    break;
                }

                case 10:
                {
                    SwingPlayerDamage.Hurt(_combat, 0.35f, "another player's fire");
                    _combat.AddShake(0.25f);
                    break;
                }

                case 5:
                {
                    SwingPlayerDamage.Hurt(_combat, 99f, "another player's rounds");
                    break;
                }
            }
        }

        /// <summary>
        /// Pedestrian fire is the host's to tell whenever this screen follows a host.
        /// </summary>
        public static bool PeopleFireIsHosts { get { return Following; } }

        /// <summary>
        /// Whether a traffic car's fire is the host's to tell: a puppet car or a cruiser, while following a host.
        /// </summary>
        public static bool CarFireIsHosts(SwingTraffic.Car c)
        {
            return Following && c != null && (IsPuppet(c) || c.cruiser != null);
        }

        public static void CarFireLit(SwingTraffic.Car c, float fuse, float age, bool quiet = false)
        {
            // State codes shared with MakeCarFire: 1 is lit, 2 is blown and 0 is out.
            TellCarFire(c, 1, fuse, age, quiet);
        }

        /// <summary>A fire that was burning has blown.</summary>
        public static void CarFireBlown(SwingTraffic.Car c, float since, bool quiet = false)
        {
            TellCarFire(c, 2, 0f, since, quiet);
        }

        public static void CarFireOut(SwingTraffic.Car c)
        {
            TellCarFire(c, 0, 0f, 0f, false);
        }

        private static void TellCarFire(SwingTraffic.Car c, int s, float fuse, float age, bool quiet)
        {
            // Only the authority sends, and only with at least one peer present. A car that
            // CarFireId cannot name is not told.
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || !Authority || net._peers.Count == 0 || c == null)
            {
                return;
            }

            int kind;
            int id;
            int gen;
            if (!CarFireId(c, out kind, out id, out gen))
            {
                return;
            }

            // The c array holds kind, id, gen, state, fuse and age. Fuse and age are clamped to
            // 0..999 and 0..9999 and sent in hundredths, so fuse 4.5 and age 12.34 go out as 450
            // and 1234. q marks a quiet update.
            StringBuilder b = new StringBuilder(80);
            b.Append("\"c\":[");
            Int(b, kind);
            b.Append(',');
            Int(b, id);
            b.Append(',');
            Int(b, gen);
            b.Append(',');
            Int(b, s);
            b.Append(',');
            Int(b, Mathf.RoundToInt(Mathf.Clamp(fuse, 0f, 999f) * 100f));
            b.Append(',');
            Int(b, Mathf.RoundToInt(Mathf.Clamp(age, 0f, 9999f) * 100f));
            b.Append(']');
            if (quiet)
            {
                b.Append(",\"q\":1");
            }

            SwingNet.Event("cf", b.ToString());
        }

        private static bool CarFireId(SwingTraffic.Car c, out int kind, out int id, out int gen)
        {
            // A cruiser is named by its index in the shared cruiser list, with generation 0. Other
            // cars are named by net slot and netGen. A cruiser missing from the list, or a slot
            // outside 0..CarSlots-1, yields false.
            kind = id = gen = -1;
            if (c.cruiser != null)
            {
                var list = Swing.UnityPort.SwingCopCars.AllCruisers;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    if (ReferenceEquals(list[i], c.cruiser))
                    {
                        kind = 1;
                        id = i;
                        gen = 0;
                        return true;
                    }
                }

                return false;
            }

            if (c.net < 0 || c.net >= CarSlots)
            {
                return false;
            }

            kind = 0;
            id = c.net;
            gen = c.netGen;
            return true;
        }

        private SwingTraffic.Car CarFireCar(int kind, int id, int gen)
        {
            // Reverses CarFireId on the receiving side. A cruiser index gives that cruiser's
            // shell. A traffic slot gives its puppet only if netGen still matches gen (compared as
            // a byte), so a verdict never lands on a different car that now holds the slot.
            if (kind == 1)
            {
                var list = Swing.UnityPort.SwingCopCars.AllCruisers;
                if (list == null || id < 0 || id >= list.Count || list[id] == null)
                {
                    return null;
                }

                return list[id].shell;
            }

            if (kind != 0 || id < 0 || id >= CarSlots)
            {
                return null;
            }

            SwingTraffic.Car c = _puppets[id];
            return c != null && c.netGen == (byte)gen ? c : null;
        }

        private void OnCarFire(string m, int from)
        {
            // Guests accept car fires only from the host, and only with exactly six numbers.
            if (!InRoom || Authority || from != Host || ReadNums(m, "c", _cff) != 6)
            {
                return;
            }

            CarFireTold t = new CarFireTold
            {
                kind = (int)_cff[0],
                id = (int)_cff[1],
                gen = (int)_cff[2],
                s = (int)_cff[3],
                fuse = _cff[4] * 0.01f,
                age = _cff[5] * 0.01f,
                quiet = Num(m, "q", 0f) != 0f,
                heard = Now,
            };
            if (!MakeCarFire(t))
            {
                _carFires.Add(t); // a puppet about to spawn is not a reason to miss the verdict
            }
        }

        private bool MakeCarFire(CarFireTold t)
        {
            SwingTraffic.Car c = CarFireCar(t.kind, t.id, t.gen);
            if (c == null || c.root == null)
            {
                return false;
            }

            // Age is advanced by the time the verdict waited, so a fire placed late by StepFires
            // plays as far along as it is on the host. Example: age 3 heard 2 seconds ago plays as
            // 5. Any unknown state code is treated as out.
            float dt = (float)(Now - t.heard);
            switch (t.s)
            {
                case 1:
                    SwingCarFire.NetLit(c, t.fuse, t.age + dt);
                    break;
                case 2:
                    SwingCarFire.NetBlown(c, t.age + dt, t.quiet);
                    break;
                default:
                    SwingCarFire.NetOut(c);
                    break;
            }

            return true;
        }

        /// <summary>
        /// A pedestrian ignited on the host, told once to the guests.
        /// </summary>
        public static void PersonAlight(int kind, int id)
        {
            SwingNet net = Instance;
            // Only the authority sends, once per call, and only with peers present and a
            // non-negative id.
            if (net == null || !On || !InRoom || !Authority || net._peers.Count == 0 || id < 0)
            {
                return;
            }

            StringBuilder b = new StringBuilder(24);
            b.Append("\"b\":[");
            Int(b, kind);
            b.Append(',');
            Int(b, id);
            b.Append(']');
            SwingNet.Event("fb", b.ToString());
        }

        /// <summary>
        /// The index of an opponent in the live director, or -1 when there is no director or no opponent.
        /// </summary>
        public static int ManIndex(SwingOpponent o)
        {
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir == null || o == null)
            {
                return -1;
            }
            // IndexOf's result is passed through as it is.
            return dir.IndexOf(o);
        }

        private void OnPersonAlight(string m, int from)
        {
            // Guests accept these only from the host, with exactly two numbers, kind and id.
            if (!InRoom || Authority || from != Host || ReadNums(m, "b", _cff) != 2)
            {
                return;
            }

            SwingFire.NetBurn((int)_cff[0], (int)_cff[1]);
        }

        /// <summary>
        /// A blow lit something, told once: every screen plays the flash and sparks at the same point.
        /// </summary>
        public static void FireStrike(Vector3 at, bool kick)
        {
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || net._peers.Count == 0)
            {
                return;
            }

            // The position goes out with a factor of 100 rather than 1000, and OnFireStrike scales
            // by 0.01 to match.
            StringBuilder b = new StringBuilder(48);
            b.Append("\"k\":");
            Int(b, kick ? 1 : 0);
            Arr(b, "a", at, 100f);
            SwingNet.Event("fs", b.ToString());
        }

        private void OnFireStrike(string m, int from)
        {
            if (!InRoom || ReadNums(m, "a", _cff) != 3)
            {
                return;
            }

            Vector3 at = new Vector3(_cff[0], _cff[1], _cff[2]) * 0.01f;
            bool kick = Num(m, "k", 0f) != 0f;
            // A kick ignites slightly larger than any other blow.
            SwingFire.Ignite(at, kick ? 0.8f : 0.6f, 1.3f, false);

            // A kick throws 16 sparks and anything else 10, each placed within 0.25 of the point
            // and flung randomly with an upward bias.
            int n = kick ? 16 : 10;
            for (int i = 0; i < n; i++)
            {
                SwingFire.Lick(at + UnityEngine.Random.insideUnitSphere * 0.25f,
                               UnityEngine.Random.insideUnitSphere * 2.5f + Vector3.up, UnityEngine.Random.Range(0.2f, 0.4f));
            }
        }

        private void StepFires()
        {
            if (_carFires.Count == 0)
            {
                return;
            }

            // Walks backwards so that RemoveAt cannot shift entries not yet visited.
            for (int i = _carFires.Count - 1; i >= 0; i--)
            {
                CarFireTold t = _carFires[i];
                // Leaving the room clears the queue on the next pass whether or not a verdict
                // fits.
                if (MakeCarFire(t) || Now - t.heard > 6d || !InRoom)
                {
                    // Applied, or it simply never came to matter: a verdict that has not fit in six
                    // seconds is about a car that is either never coming or no longer there.
                    _carFires.RemoveAt(i);
                }
            }
        }

        private void TellFires()
        {
            if (!Authority || !InRoom)
            {
                return;
            }

            // Resends every burning or blown car as a quiet update. blown is checked first, so a
            // car reported as both goes out as blown. The count returned by TellAll is only
            // logged.
            int told = SwingCarFire.TellAll(delegate(SwingTraffic.Car c, bool lit, bool blown, float fuse, float age)
            {
                if (blown)
                {
                    CarFireBlown(c, age, true);
                }
                else if (lit)
                {
                    CarFireLit(c, fuse, age, true);
                }
            });
            if (told > 0)
            {
                Debug.Log(string.Format("[SWING] net · told the newcomer of {0} cars alight or burnt out", told));
            }
        }

        // ── shared helicopters ─────────────────────────────────────────────────────────────────────
        // Each ship is matched by its own NetIndex; only the first two slots are shared.

        private void PackHelis(WorldPack w)
        {
            // The count is written before the entries, so the ships are counted first with the
            // same filter used when writing them. For each ship: index, flags, then, when bit 1 is
            // set, position, rotation and rotor (clamped to 0..1, scaled by 255), plus aim when
            // bit 64 is set. ReadHelis reads in this same order.
            var ships = SwingHeli.Ships;
            int n = 0;
            for (int i = 0; i < ships.Count; i++)
            {
                if (ships[i] != null && ships[i].NetIndex < 2)
                {
                    n++;
                }
            }

            w.U8(n);
            for (int i = 0; i < ships.Count; i++)
            {
                SwingHeli h = ships[i];
                if (h == null || h.NetIndex >= 2)
                {
                    continue;
                }

                HeliSnap s = h.NetSnap();
                w.U8(h.NetIndex);
                w.U8(s.flags);
                if ((s.flags & 1) != 0)
                {
                    w.V3(s.pos);
                    w.Q4(s.rot);
                    w.U8f(Mathf.Clamp01(s.rotor), 255f);
                    if ((s.flags & 64) != 0)
                    {
                        w.V3(s.aim);
                    }
                }
            }
        }

        private void ReadHelis(WorldRead r, double ts)
        {
            // Frames sit in a ring of sixteen. _heliNewest is the latest slot and _heliCount how
            // many are filled. A packet within half a millisecond of an existing frame's timestamp
            // rewrites that frame in place.
            HeliFrame slot = null;
            for (int i = 0; i < _heliCount; i++)
            {
                HeliFrame f = _heliFrames[(_heliNewest - i + 16) % 16];
                if (Math.Abs(f.ts - ts) < 5e-4)
                {
                    slot = f;
                    break;
                }
            }

            if (slot == null)
            {
                // Out of order (a packet reordered behind a newer one) is ignored rather than inserted.
                if (_heliCount > 0 && ts < _heliFrames[_heliNewest].ts)
                {
                    return;
                }

                // The ring advances one slot and reuses the oldest frame once all sixteen exist;
                // for example, newest 15 moves to 0.
                _heliNewest = (_heliNewest + 1) % 16;
                slot = _heliFrames[_heliNewest] ?? (_heliFrames[_heliNewest] = new HeliFrame());
                if (_heliCount < 16)
                {
                    _heliCount++;
                }
            }

            slot.ts = ts;
            // has is cleared so that ships absent from this packet are not taken from stale data.
            for (int i = 0; i < slot.has.Length; i++)
            {
                slot.has[i] = false;
            }

            int count = r.U8();
            for (int i = 0; i < count; i++)
            {
                int slotIndex = r.U8();
                HeliSnap s = new HeliSnap();
                s.flags = r.U8();
                if ((s.flags & 1) != 0)
                {
                    s.pos = r.V3();
                    s.rot = r.Q4();
                    s.rotor = r.U8f(255f);
                    if ((s.flags & 64) != 0)
                    {
                        s.aim = r.V3();
                    }
                }

                // Entries for indices past the two shared slots are still read, which keeps the
                // reader in step, and are then discarded.
                if (slotIndex < 2)
                {
                    slot.s[slotIndex] = s;
                    slot.has[slotIndex] = true;
                }
            }
        }

        /// <summary>
        /// Where to draw one shared aircraft, and what it is doing. False when there is nothing to
        /// override — when not following a host, or when nothing has arrived for that ship.
        /// </summary>
        public static bool HeliAt(int index, out HeliSnap snap)
        {
            snap = default(HeliSnap);
            SwingNet net = Instance;
            if (net == null || !Following || index < 0 || index >= 2 || net._heliCount == 0)
            {
                return false;
            }

            // The walk goes from newest to oldest for this ship. future ends as the oldest frame
            // newer than play, and past as the newest frame at or before play.
            double play = net._worldPlay;
            HeliFrame past = null;
            HeliFrame future = null;
            for (int i = 0; i < net._heliCount; i++)
            {
                HeliFrame f = net._heliFrames[(net._heliNewest - i + 16) % 16];
                if (!f.has[index])
                {
                    continue;
                }

                if (f.ts <= play)
                {
                    past = f;
                    break;
                }

                future = f;
            }

            if (past == null && future == null)
            {
                return false;
            }

            // With only one side present, its snapshot is used as it is, with no extrapolation.
            if (past == null)
            {
                snap = future.s[index];
                return true;
            }

            if (future == null)
            {
                snap = past.s[index];
                return true;
            }

            HeliSnap a = past.s[index];
            HeliSnap b = future.s[index];
            // Example: past at 10.0, future at 10.2 and play 10.05 give t 0.25. Flags and
            // unblended fields then come from past, while position, rotation and rotor move a
            // quarter of the way.
            float t = future.ts > past.ts ? Mathf.Clamp01((float)((play - past.ts) / (future.ts - past.ts))) : 0f;
            snap = t < 0.5f ? a : b;
            if ((a.flags & 1) != 0 && (b.flags & 1) != 0)
            {
                // Blending happens only when both frames carry a pose and the positions are less
                // than 40 apart (1600 squared). A larger jump switches at the midpoint instead of
                // sweeping through the space between.
                bool across = (a.pos - b.pos).sqrMagnitude >= 1600f;
                if (!across)
                {
                    snap.pos = Vector3.Lerp(a.pos, b.pos, t);
                    snap.rot = Quaternion.Slerp(a.rot, b.rot, t);
                    snap.rotor = Mathf.Lerp(a.rotor, b.rotor, t);
                    if ((a.flags & 64) != 0 && (b.flags & 64) != 0)
                    {
                        snap.aim = Vector3.Lerp(a.aim, b.aim, t);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// My own round struck a shared aircraft: ask the host, whose aircraft it is, to take the damage.
        /// </summary>
        public static void HeliHitAsk(int index, float damage, Vector3 fromDir)
        {
            // Not sent when Echo is set or the index is negative. Damage is clamped to 0..99 and
            // sent in thousandths, so 2.5 goes out as 2500.
            if (Instance == null || !On || !InRoom || Echo || index < 0)
            {
                return;
            }

            StringBuilder b = new StringBuilder(64);
            b.Append("\"i\":");
            Int(b, index);
            b.Append(",\"h\":");
            Int(b, Mathf.RoundToInt(Mathf.Clamp(damage, 0f, 99f) * 1000f));
            Arr(b, "d", fromDir, 1000f);
            Event("hh", b.ToString());
        }

        private void OnHeliHit(string m, int from)
        {
            if (!InRoom || !Authority)
            {
                return;
            }

            // Only the authority applies the hit. A missing slot or zero damage is dropped, and a
            // missing direction defaults to straight down.
            int slot = (int)Num(m, "i", -1f);
            float damage = Num(m, "h", 0f) * 0.001f;
            if (slot < 0 || damage <= 0f)
            {
                return;
            }

            Vector3 dir = ReadNums(m, "d", _cff) == 3
                ? new Vector3(_cff[0], _cff[1], _cff[2]) * 0.001f 
                : Vector3.down;
            // The host's copy of the ship takes the hit.
            List<SwingHeli> ships = SwingHeli.Ships;
            // The first ship with a matching NetIndex takes the hit; if none matches, nothing
            // happens.
            for (int i = 0; i < ships.Count; i++)
            {
                if (ships[i] != null && ships[i].NetIndex == slot)
                {
                    ships[i].Hit(damage, dir);
                    return;
                }
            }
        }

        public static int Players
        {
            get
            {
                SwingNet net = Instance;
                if (net == null || !InRoom)
                {
                    return 1;
                }

                // Counts this player plus every peer that has sent something and has neither left
                // nor gone away. Outside a room the count is 1.
                int n = 1;
                foreach (var kv in net._peers)
                {
                    Peer p = kv.Value;
                    if (p.count > 0 && !p.left && !p.away)
                    {
                        n++;
                    }
                }

                return n;
            }
        }
        /// <summary>
        /// True when some other player is within <paramref name="metres"/> of <paramref name="sourcePos"/>
        /// (e.g. a gunshot), measured flat. <paramref name="sourcePos"/> is divided by <see cref="U"/> to
        /// match the peers' positions.
        /// </summary>
        public static bool NearPeer(Vector3 sourcePos, float metres)
        {
            SwingNet net = Instance;
            if (net == null || !InRoom || net._peers.Count == 0)
            {
                return false;
            }

            // Dividing by U puts the source in the same units as each peer's cur. The test is flat
            // and squared: metres 10 gives r2 of 100, so a peer 6 away in x and 7 in z (85) counts
            // as near.
            Vector3 cur = sourcePos / U;
            float r2 = metres * metres;
            foreach (var kv in net._peers)
            {
                Peer p = kv.Value;
                if (p.count == 0 || p.left || p.away)
                {
                    continue;
                }

                Vector3 d = p.cur - cur;
                d.y = 0f;
                if (d.sqrMagnitude < r2)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
