using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
public sealed partial class SwingAircraft : MonoBehaviour
{
    static void FitPilot(PilotSeat s)
    {
        s.limbs.Clear();
        var parts = s.civ.mesh.Rig.GetComponentsInChildren<SwingCharacterPart>(true);
        for (int j = 0; j < parts.Length; j++)
        {
            var part = parts[j];
            var mf = part.GetComponent<MeshFilter>();
            var rnd = part.GetComponent<Renderer>();
            if (mf == null || mf.sharedMesh == null || rnd == null || !rnd.enabled) continue;
            var mb = mf.sharedMesh.bounds;
            var ls = part.transform.lossyScale;
            var sz = Vector3.Scale(mb.size, new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            float longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)), thinnest = Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z));
            // Parts longer than 0.7 or shorter than 0.03 after scale are kept out of the hit
            // shapes. Scale uses Abs because a mirrored transform gives a negative lossyScale.
            if (longest > 0.7f || longest < 0.03f) continue;
            // axis -1 marks a near-cubic part (longest under 1.4× thinnest), tested as a ball;
            // otherwise 0/1/2 is the local long axis, ties going to x and then y.
            int axis = longest < thinnest * 1.4f ? -1 : (sz.x >= sz.y && sz.x >= sz.z ? 0 : (sz.y >= sz.z ? 1 : 2));
            s.limbs.Add(new Limb { t = part.transform, r = rnd, mb = mb, region = part.region, axis = axis });
        }
    }

    static void PilotLod(PilotSeat s)
    {
        var lodHost = s.civ.root.gameObject;
        var lod = lodHost.GetComponent<LODGroup>(); if (lod == null) lod = lodHost.AddComponent<LODGroup>();
        if (lod == null) return;
        s.drawn.RemoveAll(r => r == null);
        lod.SetLODs(new[] { new LOD(PilotScreen, s.drawn.ToArray()) });
        lod.RecalculateBounds();
    }

    // The nearest pilot, seated or laid out, that the segment a→b passes through; false if none.
    // The jet `not` is skipped, and with `his` the flown jet too.
    public static bool PilotAlong(Vector3 a, Vector3 b, SwingAircraft not, bool his, out PilotHit hit)
    {
        hit = new PilotHit { limb = -1 };
        var off = b - a; float len = off.magnitude;
        if (len < 1e-5f || (All.Count == 0 && _laid.Count == 0)) return false;
        var dir = off / len;
        var mid = (a + b) * .5f;
        // Any hit must be nearer than the segment's own length. A pilot counts only if her seat
        // lies within half the segment plus 1.8 of its midpoint, which covers a seated body around
        // that point.
        float best = len, cull = len * .5f + 1.8f;
        PilotLook();
        for (int i = 0; i < _seated.Count; i++)
        {
            if ((_seatAt[i] - mid).sqrMagnitude > cull * cull) continue;
            var j = _seated[i];
            if (j == not || (his && j == Flown)) continue;
            var s = j._seat;
            if (s == null || s.civ == null) continue;
            float d = First(s.limbs, a, dir, best, out int w);
            // best is passed into First, so each later candidate must beat the nearest hit so far.
            if (d >= 0f) { best = d; hit.jet = j; hit.laid = null; hit.limb = w; }
        }
        // Pilots left lying on the deck beside their jets, under the same cull.
        for (int i = 0; i < _laid.Count; i++)
        {
            var L = _laid[i];
            if (L.body == null || L.body.Over || L.body.Gone || L.limbs == null) continue;
            if ((L.body.PelvisWorld - mid).sqrMagnitude > cull * cull) continue;
            float d = First(L.limbs, a, dir, best, out var w);
            if (d >= 0f) { best = d; hit.jet = null; hit.laid = L; hit.limb = w; }
        }
        if (hit.limb < 0) return false;
        hit.dist = best; hit.at = a + dir * best; hit.his = his;
        return true;
    }

    // The seated pilots and where they sit, gathered once per frame.
    static void PilotLook()
    {
        // Runs once per frame however many shots ask, so seat positions are those from the first
        // call in the frame.
        if (_seatsFrame == Time.frameCount) return;
        _seatsFrame = Time.frameCount;
        _seated.Clear(); _seatAt.Clear();
        for (int i = 0; i < All.Count; i++)
        {
            var j = All[i];
            if (j == null) continue;
            var s = j._seat;
            if (s == null || s.civ == null || s.limbs.Count == 0) continue;
            if (!s.civ.root || !s.civ.root.gameObject.activeInHierarchy) continue;
            _seated.Add(j); _seatAt.Add(s.frame.position);
        }
    }

    // A bullet that met a pilot: it breaks the canopy glass on its way, then hurts the body laid
    // out on the deck or the pilot in her seat.
    public static void PilotShot(in PilotHit hit, Vector3 from, Vector3 dir, float force)
    {
        // A zero dir falls back to down.
        Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
        SwingCarGlass.BreakAlong(from, hit.at);
        if (hit.laid != null)
        {
            var B = hit.laid.body;
            if (B != null && !B.Over) B.Shot(hit.at, d, force, false, null);
        }
        else if (hit.jet != null) hit.jet.PilotStruck(hit.limb, hit.at, d, force, hit.his);
    }

    void PilotStruck(int limb, Vector3 at, Vector3 d, float force, bool his = false)
    {
        var s = _seat;
        if (s == null || s.civ == null || limb < 0 || limb >= s.limbs.Count) return;
        s.wounded = true;
        bool body = false, live = !s.dead;
        if (!s.dead)
        {
            s.hurt += force * SwingHeliCrew.Weight(s.limbs[limb].region);
            // Assigns body as well as testing it: body is true only when this hit killed her.
            if (body = s.hurt >= 1f) PilotDies(at, d);
        }
        // live is taken before the hit, so a shot on an already dead pilot is not counted as
        // harming an innocent.
        if (his && live) SwingBystanders.ByHim(SwingBystanders.Side.Officer, false, body,
            body ? 1f : 0.3f, body ? "innocent killed" : "innocent hurt", at);
        if (s.civ == null || s.civ.mesh == null || s.civ.mesh.root == null) return;
        if (s.slump != null && !s.slump.Over) s.slump.Shot(at, d, force, body, _vel);
        else SwingFleshDummy.Shot(s.civ.mesh, at, d, force, s.civ.shirt != null ? s.civ.shirt.color : new Color(.33f, .36f, .28f), null, null, _vel);
    }

    // A blast or other harm reaching the seated pilots of jets nobody flies; with b.only set, only
    // that one. Returns how many were hit.
    public static int StruckPilots(in SwingBystanders.SeatBlow b)
    {
        if (b.only == null && !b.Reaches(true)) return 0;
        int n = 0;
        // Walks backwards and rechecks the count on each pass, because killing or hurting a pilot
        // can call outside code that may shrink All.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            if (i >= All.Count) continue;
            var j = All[i];
            if (j == null || j == Flown || j._seatTaken) continue;
            var s = j._seat; if (s == null || s.dead || s.civ == null || s.frame == null) continue;
            if (!s.civ.root || !s.civ.root.gameObject.activeInHierarchy) continue;
            // With b.only set, distance is not checked: the named civilian is hit at distance 0
            // through every mark.
            if (b.only != null ? s.civ != b.only : (s.frame.position - b.at).sqrMagnitude > (b.reach + 3f) * (b.reach + 3f)) continue;
            float dist = -1f; Vector3 at = s.frame.position;
            for (int k = 0; k < Marks3.Length; k++)
            {
                var p = s.frame.TransformPoint(s.pose[Marks3[k]]);
                float d = b.only == null ? b.Near(p, Marks3R[k], true) : 0f;
                if (d >= 0f && (dist < 0f || d < dist)) { dist = d; at = p; }
            }
            if (dist < 0f || !SwingBystanders.SeatReady(s, b)) continue;
            n++;
            // A lethal distance kills outright; otherwise harm adds up in hurt, and death comes at
            // 1.
            s.wounded = true; bool dead = b.LethalAt(dist); if (!dead) { s.hurt += b.ManAt(dist); dead = s.hurt >= 1f; }
            if (dead) j.PilotDies(at, b.Way(at));
            // Blast flesh marks are drawn only while she has no slump ragdoll; force runs from 10
            // at dist 0 down to 3 at dist 1.
            if (b.harm == SwingBystanders.Harm.Blast && s.civ != null && s.civ.mesh != null && s.slump == null)
                SwingFleshDummy.Shot(s.civ.mesh, at, b.Way(at), 3f + 7f * (1f - dist), s.civ.shirt != null ? s.civ.shirt.color : new Color(.33f, .36f, .28f), null, null, j._vel);
            Debug.Log("[SWING] aircraft · the " + j.label + "'s pilot: " + b.harm + " on him in her seat — " + (dead ? "dead" : "hurt"));
            SwingBystanders.SeatHurt(s, b, SwingBystanders.Side.Officer, false, dead, at, true);
        }
        return n;
    }

    // Living seated pilots within r of me, counted among the civilians.
    public static void PilotCivs(Vector3 me, float r, System.Collections.Generic.List<SwingBystanders.Civ> into)
    {
        for (int i = 0; i < All.Count; i++)
        {
            var j = All[i];
            if (j == null || j == Flown || j._seatTaken) continue;
            var s = j._seat;
            if (s == null || s.dead) continue;
            if (SwingBystanders.SeatedNear(s.civ, me, r)) into.Add(s.civ);
        }
    }

    // The nearest limb the ray from a along d meets within len: compact parts as balls, long ones
    // as capsules along their long axis. Limbs whose objects are gone are dropped. -1 if none.
    static float First(System.Collections.Generic.List<Limb> limbs, Vector3 a, Vector3 d, float len, out int which)
    {
        which = -1;
        float best = len;
        for (int i = 0; i < limbs.Count; i++)
        {
            var L = limbs[i];
            // Removing shifts the later limbs down, so i steps back to revisit this slot; indices
            // already returned through `which` can go stale once the list shrinks.
            if (L.t == null || L.r == null) { limbs.RemoveAt(i); i--; continue; }
            if (!L.r.enabled || !L.t.gameObject.activeInHierarchy) continue;
            var ls = L.t.lossyScale;
            var sz = Vector3.Scale(L.mb.size, new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            Vector3 c = L.t.TransformPoint(L.mb.center); float t;
            // Compact parts use a sphere whose radius is the mean half-extent, sum/6.
            if (L.axis < 0) t = Ball(a, d, c, (sz.x + sz.y + sz.z) / 6f);
            else { int lo = L.axis, p1 = (lo + 1) % 3, p2 = (lo + 2) % 3; float r = (sz[p1] + sz[p2]) * .25f, sp = Mathf.Max(0f, sz[lo] * .5f - r); var ax = L.t.TransformDirection(lo == 0 ? Vector3.right : lo == 1 ? Vector3.up : Vector3.forward); t = Capsule(a, d, c - ax * sp, c + ax * sp, r); }
            if (t >= 0f && t < best) { best = t; which = i; }
        }
        return which < 0 ? -1f : best;
    }

    // First distance along the ray into a sphere of r: 0 if it starts inside, -1 on a miss.
    static float Ball(Vector3 o, Vector3 d, Vector3 c, float r)
    {
        // Ray–sphere with d taken as unit length: cc ≤ 0 means o is inside or on the sphere.
        var v = o - c; float cc = Vector3.Dot(v, v) - r * r;
        if (cc <= 0f) return 0f;
        float b = Vector3.Dot(v, d), disc = b * b - cc;
        if (disc < 0f) return -1f;
        // Nearer root only; a negative value here means the sphere is behind the ray, since the
        // inside case was settled above.
        float w = -b - Mathf.Sqrt(disc);
        return w >= 0f ? w : -1f;
    }

    // First distance along the ray into a capsule from pa to pb of radius r: 0 if it starts inside,
    // -1 on a miss. Rays near parallel to the axis, or meeting it past its ends, are settled by the
    // end caps.
    static float Capsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r)
    {
        // Standard ray–capsule test: the quadratic is for the infinite cylinder scaled by |ba|²,
        // and y is the hit's projection on the axis times |ba|². A cylinder hit with 0 < y < baba
        // lies on the straight side; any other case falls through to the end balls.
        var ba = pb - pa; var oa = o - pa;
        float baba = Vector3.Dot(ba, ba);
        if (baba < 1e-10f) return Ball(o, d, pa, r);
        float k = Mathf.Clamp01(Vector3.Dot(oa, ba) / baba);
        // Inside test against the nearest point on the clamped segment, so a start inside either
        // end ball also counts as inside and returns 0.
        if ((oa - ba * k).sqrMagnitude <= r * r) return 0f;
        float da = Vector3.Dot(ba, d), ma = Vector3.Dot(ba, oa), nd = Vector3.Dot(d, oa), nn = Vector3.Dot(oa, oa);
        float aa = baba - da * da, kq = baba * nd - ma * da, cq = baba * nn - ma * ma - r * r * baba;
        // aa is baba·(1 − cos²) between the axis and the ray; near zero the ray runs along the
        // axis and the cylinder quadratic degenerates, so only the caps are tried.
        if (aa > 1e-8f)
        {
            float disc = kq * kq - aa * cq;
            if (disc < 0f) return -1f;
            float t = (-kq - Mathf.Sqrt(disc)) / aa; float y = ma + t * da;
            // A side hit behind the origin (t < 0) is a miss, not a fallback to the caps.
            if (y > 0f && y < baba) return t >= 0f ? t : -1f;
        }
        float cap = Ball(o, d, pa, r), capB = Ball(o, d, pb, r);
        // Nearest cap that was hit, or -1 when both miss.
        return cap < 0f ? capB : capB < 0f ? cap : Mathf.Min(cap, capB);
    }

    void PilotDies(Vector3 at, Vector3 dir)
    {
        var s = _seat;
        if (s == null || s.dead) return;
        s.dead = true; s.wounded = true;
        if (s.civ != null) s.civ.isDead = true;
        SlumpPilot(s, at, dir);
        // Only a jet nobody flies, that is moving and on the ground, is left adrift with throttle
        // and afterburner cut.
        bool brakes = Flown != this && _mode == Mode.Flying && _onGround;
        if (brakes) { _adrift = true; _throttle = 0f; _abK = 0f; }
        Debug.Log("[SWING] aircraft · the " + label + "'s pilot is shot dead in her seat" + (brakes ? ": her brakes are on" : ""));
    }

    // The pilot dies with her wreck and slumps in her seat.
    void PilotInWreck(Vector3 at)
    {
        var s = _seat;
        if (s == null || s.dead || s.civ == null) return;
        s.dead = true; s.wounded = true; s.civ.isDead = true;
        SlumpPilot(s, at, Vector3.down);
        Debug.Log("[SWING] aircraft · the " + label + "'s pilot is dead in her wreck");
    }

    // Turns the seated pilot into a ragdoll slumped in the cockpit, built from her current joints.
    void SlumpPilot(PilotSeat s, Vector3 at, Vector3 dir)
    {
        if (s.slump != null || s.civ == null || !s.civ.root || s.civ.mesh == null || s.civ.mesh.Rig == null) return;
        if (!s.civ.root.gameObject.activeInHierarchy) return;
        var joints = s.civ.mesh.Rig.ReadRagdollJointsSource();
        // Joints are read in scaled world units and divided by U to get the jet's units; LayOut
        // does the same.
        for (int i = 0; i < joints.Length; i++) joints[i] /= U;
        s.slump = SwingSeatBody.Begin(transform, s.civ, joints, Cockpit(s), dir, at, false);
    }

    (Vector3 pos, Vector3 size, Quaternion rot)[] Cockpit(PilotSeat s)
    {
        // Boxes the slumped pilot rests against, in the jet's frame: seat, back, headrest, dash,
        // both sides, floor, and the canopy over her while its glass holds.
        Vector3 chest = rig.head, hips = rig.head + s.hips;
        // Side boxes sit at least 0.36 out, keeping her shoulders inside the side glass.
        float shoulders = Mathf.Max(.36f, rig.canopyW * .96f);   // within the side glass
        var L = new System.Collections.Generic.List<(Vector3, Vector3, Quaternion)>();
        L.Add((new Vector3(0f, hips.y - .11f, hips.z - .02f), new Vector3(.46f, .12f, .5f), Quaternion.Euler(-6f, 0f, 0f)));
        L.Add((new Vector3(0f, hips.y + .34f, hips.z - .25f), new Vector3(.46f, .8f, .1f), Quaternion.Euler(-14f, 0f, 0f)));
        L.Add((chest + new Vector3(0f, .02f, -.28f), new Vector3(.36f, .5f, .14f), Quaternion.identity));
        L.Add((chest + new Vector3(0f, -.27f, .55f), new Vector3(.64f, .4f, .1f), Quaternion.Euler(-25f, 0f, 0f)));
        L.Add((new Vector3(shoulders, hips.y + .15f, hips.z + .15f), new Vector3(.12f, 1f, 1.7f), Quaternion.identity));
        L.Add((new Vector3(-shoulders, hips.y + .15f, hips.z + .15f), new Vector3(.12f, 1f, 1.7f), Quaternion.identity));
        L.Add((new Vector3(0f, hips.y - .45f, hips.z + .4f), new Vector3(1f, .1f, 1.4f), Quaternion.identity));
        if (_canopyGlass != null && _canopyGlass.Intact)
        {
            L.Add((new Vector3(0f, rig.canopyMid.y + rig.canopyH + .04f, chest.z + .1f), new Vector3(1f, .1f, 1.8f), Quaternion.identity));
        }
        return L.ToArray();
    }

    // The seat is given up: a hurt or dead pilot is laid out beside the jet, a sound one is put
    // away, and the jet's own figure shows again.
    void PilotGivesUpSeat()
    {
        var s = _seat;
        if (s == null) return;
        _seatTaken = true;
        if (s.civ != null)
        {
            if (s.wounded || s.dead) LayOut(s);
            else PutPilotAway(s);
        }
        if (rig.figure != null) rig.figure.enabled = true;
    }

    void PilotPutRight()
    {
        _seatTaken = false;
        var s = _seat;
        if (s == null) return;
        PutPilotAway(s);
        // The seat is reset as sound and empty; a new pilot has to be seated again elsewhere.
        s.dead = s.wounded = false;
        s.hurt = 0f;
        s.retryAt = 0f;
    }

    // Lays a hurt or dead pilot on the ground beside the jet as a ragdoll, kept among the laid
    // bodies so bullets still meet her; without a place to put her she is put away.
    void LayOut(PilotSeat s)
    {
        var civ = s.civ;
        var home = transform.parent;
        if (home == null || civ.mesh == null || civ.mesh.Rig == null || !civ.root || !civ.root.gameObject.activeInHierarchy) { PutPilotAway(s); return; }
        var joints = civ.mesh.Rig.ReadRagdollJointsSource();   // world joints of his standing body
        if (s.slump != null) { s.slump.Release(); s.slump = null; }
        // Centre the body on the jet sideways, slide it out to the side and set its feet on the
        // ground under the wheels.
        float sum = 0f; for (int i = 0; i < joints.Length; i++) { joints[i] /= U; sum += transform.InverseTransformPoint(joints[i]).x; }
        sum /= joints.Length;
        // Joints 11 and 14 are taken as the feet, and the lowest of them is set 0.08 above the
        // wheel bottom.
        float lowest = Mathf.Min(transform.InverseTransformPoint(joints[11]).y, transform.InverseTransformPoint(joints[14]).y);   // his feet are what end up on the deck
        // Laid to the jet's left: 0.2 of the span plus 0.6 out from the centre line.
        float slide = -(rig.span * .2f + .6f);
        Vector3 move = transform.TransformVector(new Vector3(slide - sum, -rig.wheelDrop + .08f - lowest, 0f));
        for (int i = 0; i < joints.Length; i++) joints[i] += move;
        civ.root.SetParent(home, true);
        var inv = Quaternion.Inverse(home.rotation);
        // The ground beside the jet, as a slab for him to lie on.
        Vector3 sit = transform.TransformPoint(new Vector3(slide, -rig.wheelDrop - .3f, rig.head.z));
        var L = new[] { (pos: inv * (sit - home.position), size: new Vector3(5f, .6f, 5f), rot: inv * transform.rotation) };
        var body = SwingSeatBody.Begin(home, civ, joints, L, -transform.right, joints[0], true);
        if (body != null) body.open = true;
        if (body == null) SwingBystanders.DiscardSeated(civ);
        else _laid.Add(new Laid { body = body, limbs = new System.Collections.Generic.List<Limb>(s.limbs), at = Time.time });
        s.civ = null; s.limbs.Clear(); s.drawn.Clear();
        Debug.Log("[SWING] aircraft · he takes the " + label + ": her " + (s.dead ? "dead" : "hurt") + " pilot is pulled out onto the deck beside her");
    }

    // A pilot laid on the deck is cleared away once 45s have passed and he's out of sight; while
    // he's seen, he's tried again a second later.
    static void StepLaid()
    {
        for (int i = _laid.Count - 1; i >= 0; i--)
        {
            var L = _laid[i];
            if (L.body == null || L.body.Over) { _laid.RemoveAt(i); continue; }
            if (Time.time - L.at < 45f) continue;
            if (SwingBystanders.OutOfSight(L.body.PelvisWorld * U, .6f)) { L.body.Discard(); _laid.RemoveAt(i); }
            else L.at = Time.time - 45f + 1f;
        }
    }

    static void PutPilotAway(PilotSeat s)
    {
        if (s.civ == null) return;
        if (s.slump != null) { if (!s.slump.Over) s.slump.Discard(); s.slump = null; }
        else SwingBystanders.DiscardSeated(s.civ);
        s.civ = null; s.limbs.Clear(); s.drawn.Clear();
    }

    static void PilotLost(PilotSeat s)
    {
        s.civ = null; s.slump = null; s.limbs.Clear(); s.drawn.Clear();
    }

    void PilotDestroyed()
    {
        if (_seat != null) PutPilotAway(_seat);
    }

    // ---- lock on: where the locked target is now; a target that is gone drops the lock.
    static Vector3 LockPos(ref Lock L)
    {
        switch (L.kind)
        {
            case 1:
                if (L.t != null) L.pos = L.t.position; else L.kind = 0;
                break;
            case 2:
                SwingBoats.MapBoats(_boatsNow);
                // A boat lock follows the boat nearest the last known point, within 60; further
                // than that drops the lock.
                float best = 60f * 60f; Vector3 bestAt = L.pos; bool any = false;
                foreach (var b in _boatsNow) { float d = (b.at - L.pos).sqrMagnitude; if (d < best) { best = d; bestAt = b.at; any = true; } }
                if (any) L.pos = bestAt + Vector3.up * 1.5f; else L.kind = 0;
                break;
            case 3:
                var dir = Director();
                var all = dir != null ? dir.Opponents : null;
                if (all == null || L.idx < 0 || L.idx >= all.Count || all[L.idx] == null || all[L.idx].Dead) L.kind = 0;
                else L.pos = all[L.idx].N[1].pos / U;
                break;
        }
        return L.pos;
    }

    static SwingOpponentDirector Director()
    {
        if (_director == null) _director = FindFirstObjectByType<SwingOpponentDirector>();
        return _director;
    }

    // Picks the target nearest and most ahead of the nose: other jets, traffic, boats not his own
    // and live opponents. A mark ahead overrides them all.
    void FindLock()
    {
        var best = float.MaxValue; var L = default(Lock);
        var fwd = _rot * Vector3.forward;
        void Try(Vector3 p, int kind, Transform t, int idx)
        {
            var o = p - _pos; float dist = o.magnitude;
            if (dist < AssistBrake || dist > 2500f) return;   // too close or too far
            float cos = Vector3.Dot(o / dist, fwd);
            // 0.927 is about cos 22°.
            if (cos < .927f) return;        // ~22° off where the nose is pointing
            // The score grows with distance and with how far off the nose the target is: dead
            // ahead scores dist, at 22° about 1.07·dist.
            float score = dist * (2f - cos);
            if (score < best) { best = score; L = new Lock { kind = kind, t = t, idx = idx, pos = p }; }
        }
        foreach (var j in All) if (j != null && j != this && j._mode != Mode.Wreck) Try(j.transform.position, 1, j.transform, -1);
        var traffic = SwingTraffic.Instance;
        if (traffic != null) { var ps = traffic.Cars; for (int i = 0; i < ps.Count; i++) if (ps[i] != null && ps[i].root != null && ps[i].root.gameObject.activeInHierarchy) Try(ps[i].root.position, 1, ps[i].root, -1); }
        SwingBoats.MapBoats(_boatsNow);
        foreach (var b in _boatsNow) if (!b.mine) Try(b.at + Vector3.up * 1.5f, 2, null, -1);
        var dir = Director();
        if (dir != null) { var all = dir.Opponents; for (int i = 0; i < all.Count; i++) if (all[i] != null && !all[i].Dead && !SwingOpponentDirector.Off(all[i]) && !all[i].corpseRemoved) Try(all[i].N[1].pos / U, 3, null, i); }
        // A mark ahead replaces any target found above, even a nearer one.
        if (MarkAhead(fwd, out var mark)) L = mark;
        _lock = L;
    }

    void TrackLock(float dt)
    {
        if (_lock.kind == 0) { _lockWas = default; _lockVel = Vector3.zero; return; }
        var L = _lock; var p = LockPos(ref L);
        bool same = _lockWas.kind == _lock.kind && _lockWas.t == _lock.t && _lockWas.idx == _lock.idx;
        // Velocity is smoothed with 0.3 of the new sample each frame, and reset whenever the
        // target changes so a jump between targets doesn't show up as speed.
        _lockVel = same && dt > .0001f ? Vector3.Lerp(_lockVel, (p - _lockWasAt) / dt, .3f) : Vector3.zero;
        _lockWas = _lock; _lockWasAt = p;
    }
}
}
