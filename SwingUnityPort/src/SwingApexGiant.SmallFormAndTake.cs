/*
 * Drives a small giant form through the world and hands the giant's live state to a take and
 * replay path. BwSmallFixed bounds the pushing capsules in the travel frame and lets
 * SwingLampImpacts resolve posts. It then knocks light street props, breaks colliders queued in
 * _smSeen, and slows horizontal velocity by the mass it spent, while BwKerb lifts the body onto
 * low ledges. The static take methods work through the single instance _it: they report form, grow
 * factor and phase, build a frozen copy of a form by swapping its static slider for one call, hide
 * renderers while held, and pack the shark pose into floats. Ape climbing effects and per-form
 * turn rate and turn permission checks follow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        void BwSmallFixed(ref Vector3 v, float dt)
        {
            // Every early exit clears _smSeen, so colliders queued for this step never carry over
            // into a later one.
            if (BwSmallS <= 0f || _bwCaps.Count == 0 || dt <= 0f)
            {
                _smSeen.Clear();
                return;
            }
            Vector3 h = new Vector3(v.x, 0f, v.z);
            float spd = h.magnitude;
            // The floor is 0.02 times 30, that is 0.6; slower horizontal motion pushes nothing.
            if (spd < (float)(0.02 * 30.0))
            {
                _smSeen.Clear();
                return;
            }
            // lat is up crossed with dir, a horizontal unit vector to the right of travel (up ×
            // forward gives +x).
            Vector3 dir = h / spd, lat = Vector3.Cross(Vector3.up, dir);
            // j is how far the rig has moved from its anchor; adding it moves cap ends stored in
            // the anchor frame into world space.
            Vector3 j = _rb.position + _bwRigOff - _bwAnchor0;
            float now = Time.time, kg = BwKg;
            float spent = 0f;
            // These accumulate a box around all pushing caps: edge and end are the min and max
            // along dir, wide the max sideways half-width, low and high the world heights.
            float edge = float.MaxValue, end = float.MinValue, wide = 0f;
            float low = float.MaxValue, high = float.MinValue;
            Vector3 off = _bwN0Mid + j;
            // Each pushing cap adds its two end spheres of radius c.r, so an end at along 2 with r
            // 0.5 pulls edge to at most 1.5 and end to at least 2.5.
            for (int t = 0; t < _bwCaps.Count; t++)
            {
                SwingBodyWorld.Cap c = _bwCaps[t];
                if (!BwPushes(c)) continue;
                for (int end0 = 0; end0 < 2; end0++)
                {
                    Vector3 r = (end0 == 0 ? c.a : c.b) + j - off;
                    float along = Vector3.Dot(r, dir), cross = Mathf.Abs(Vector3.Dot(r, lat));
                    edge = Mathf.Min(edge, along - c.r);
                    end = Mathf.Max(end, along + c.r);
                    wide = Mathf.Max(wide, cross + c.r);
                    low = Mathf.Min(low, r.y + off.y - c.r);
                    high = Mathf.Max(high, r.y + off.y + c.r);
                }
            }
            // With no pushing caps, edge stays at MaxValue and end at MinValue, so this test stops
            // the step.
            if (end <= edge) { _smSeen.Clear(); return; }
            // The box centre sits halfway between edge and end; for edge -1 and end 3, mid is off
            // plus dir times 1 and half is 2.
            Vector3 mid = off + dir * (0.5f * (edge + end));
            float half = 0.5f * (end - edge), wid = wide;
            // o is the bottom centre of the box, scaled by U along with every length handed to
            // ResolveBody; tip is where o moves this step.
            Vector3 o = new Vector3(mid.x, low, mid.z) * U;
            // The speed used for del never falls below 21.301775, however slowly the form is
            // moving.
            Vector3 tip = o + dir * (spd * dt * U), del = dir * ((spd > 21.301775f ? spd : 21.301775f) * U);
            // The height passed is at least 1 before scaling.
            if (SwingLampImpacts.ResolveBody(o, ref tip, ref del, dir.x, dir.z, wid * U, half * U, (high - low > 1f ? high - low : 1f) * U))
            {
                _smPosts += 1;
                // A resolved post charges a fixed 380 to spent, and the sound and shake fire at
                // most once every 0.25 s.
                spent += 380f;
                if (now - _smPostAt > 0.25f) { _smPostAt = now; SwingSfx.Scene("metal_tear", mid + dir * half + Vector3.up * (AimHold * (high - low)), ApeSpinFor, 28f, 22000f); Shake(0.2f); }
            }
            List<SwingStreetProp> props = SwingStreetProp.All;
            // Props are first culled by a horizontal circle around mid whose radius is the box's
            // half diagonal plus 2.
            float reach = Mathf.Sqrt(half * half + wid * wid) + 2f;
            // The list is walked from the end backwards.
            for (int k = props.Count - 1; k >= 0; k--)
            {
                SwingStreetProp sp = props[k];
                if (sp == null || sp.body == null) continue;
                Vector3 pp = sp.transform.position;
                float ox = pp.x - mid.x, oz = pp.z - mid.z;
                // A prop is skipped when it is outside that circle, above the box, more than 3
                // below its bottom, hit within the last 0.3 s, or heavier than CD0 times kg.
                if (ox * ox + oz * oz > reach * reach || pp.y > high || pp.y < low - 3f || now - sp._carHitAt < 0.3f || sp.body.mass > CD0 * kg) continue;
                int id = sp.GetInstanceID();
                // _smKnockAt holds, per instance id, when this code last knocked that prop; a
                // repeat within PlungePullG seconds is ignored.
                float last; if (_smKnockAt.TryGetValue(id, out last) && now - last < PlungePullG) continue;
                // The prop is treated as an upright segment from its base up to the larger of
                // AimHold and three radii; it is met when any pushing cap comes within the sum of
                // both radii.
                Vector3 cp = pp + Vector3.up * Mathf.Max(AimHold, 3f * sp.radius);
                bool meets = false;
                for (int c0 = 0; c0 < _bwCaps.Count && !meets; c0++)
                {
                    SwingBodyWorld.Cap c = _bwCaps[c0];
                    if (!BwPushes(c)) continue;
                    meets = SmallSegSeg(c.a + j, c.b + j, pp, cp) < c.r + sp.radius;
                }
                if (!meets) continue;
                sp._carHitAt = now;
                // Past 256 entries the whole map is dropped, which also drops every pending
                // cooldown.
                if (_smKnockAt.Count > 256) _smKnockAt.Clear();
                _smKnockAt[id] = now;
                // side is +1 when the prop lies right of the travel line through mid, so the knock
                // goes forward, up by 0.35 and sideways away from that line.
                float side = Vector3.Dot(pp - mid, lat) >= 0f ? 1f : -1f;
                Vector3 dirK = (dir + Vector3.up * 0.35f + lat * (SpinCatch * side)).normalized;
                // Mass is capped at 150 and speed at 30 for the force, but spent below takes the
                // full mass.
                float m = sp.body.mass < 150f ? sp.body.mass : 150f, ms = spd < 30f ? spd : 30f;
                sp.Knock(dirK * (m * ms * SpinCatch * SwingPropForce.Car), pp + Vector3.up * 0.3f, true);
                _smProps += 1;
                spent += sp.body.mass;
            }
            // Each queued collider is treated as an upright segment through its bounds centre,
            // bottom to top, with radius half its smaller horizontal size: bounds 2 by 4 give r0
            // 1.
            for (int q = 0; q < _smSeen.Count; q++)
            {
                Collider col = _smSeen[q];
                if (col == null || !col.enabled) continue;
                int bid = col.GetInstanceID();
                // A collider broken within the last 0.5 s is skipped.
                float lastb; if (_smBrokeAt.TryGetValue(bid, out lastb) && now - lastb < 0.5f) continue;
                Bounds bd = col.bounds;
                Vector3 base0 = new Vector3(bd.center.x, bd.min.y, bd.center.z), topP = new Vector3(bd.center.x, bd.max.y, bd.center.z);
                float r0 = 0.5f * (bd.size.x < bd.size.z ? bd.size.x : bd.size.z);
                bool meets = false;
                for (int s0 = 0; s0 < _bwCaps.Count && !meets; s0++)
                {
                    SwingBodyWorld.Cap c = _bwCaps[s0];
                    if (!BwPushes(c)) continue;
                    meets = SmallSegSeg(c.a + j, c.b + j, base0, topP) < c.r + r0;
                }
                if (!meets) continue;
                // The break-time map is emptied past 64 entries.
                if (_smBrokeAt.Count > 64) _smBrokeAt.Clear();
                _smBrokeAt[bid] = now;
                // Hit strength is speed times AimHold, kept between 2 and 6; only a reported break
                // raises _smBroke.
                if (SwingBreakable.HitCollider(col, bd.center, dir, Mathf.Clamp(spd * AimHold, 2f, 6f))) _smBroke += 1;
            }
            _smSeen.Clear();
            // Horizontal speed is scaled by kg over kg plus spent: kg 1000 and one post (380) give
            // 1000/1380, about 0.725.
            if (spent > 0f) { float k0 = kg / (kg + spent); v.x *= k0; v.z *= k0; }
            // Counts pile up across steps and are reported and reset at most once a second.
            if ((_smPosts > 0 || _smProps > 0 || _smBroke > 0) && now - _smSaidAt > 1f)
            {
                _smSaidAt = now;
                Say(string.Format("small · the {0} goes through {1} post(s), {2} prop(s), {3} breakable(s) at {4:0.0} m/s", _form.name.ToLowerInvariant(), _smPosts, _smProps, _smBroke, spd));
                _smPosts = _smProps = _smBroke = 0;
            }
        }
        /// <summary>
        /// Sphere-casts down and keeps the nearest hit, skipping hits that start inside a collider
        /// (Unity reports distance 0 and a zero point for these) and colliders _it lets through. It
        /// returns false with a default hit when nothing is left, and it can see no more hits than
        /// _smHits holds.
        /// </summary>
        public static bool GroundPastSmall(Vector3 origin, float radius, float dist, int mask, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            int n = Physics.SphereCastNonAlloc(origin, radius, Vector3.down, _smHits, dist, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit q = _smHits[i];
                if (q.distance >= nearest) continue;
                if (q.distance <= 0f && q.point == Vector3.zero) continue;
                if (_it != null && _it.PassesSmall(q.collider)) continue;
                nearest = q.distance; hit = q;
            }
            return nearest < float.MaxValue;
        }
        /// <summary>
        /// Lifts the body onto a kerb in its way when the form is moving fast enough and the step
        /// is low enough for its scale.
        /// </summary>
        void BwKerb(ref Vector3 v, float dt)
        {
            float s = BwSmallS;
            if (s <= 0f || _bwHisCap == null || dt <= 0f) return;
            Vector3 h = new Vector3(v.x, 0f, v.z);
            float spd = h.magnitude;
            if (spd < RoomHeadroom) return;
            Vector3 dir = h / spd;
            Vector3 pos = _rb.position;
            CapsuleCollider cap = _bwHisCap;
            float r = cap.radius;
            // The highest step allowed is 0.2 times the small scale.
            float kerbM = 0.2f * s;
            // halfH is the distance from the capsule centre to each end sphere's centre, never
            // negative.
            float halfH = cap.height * 0.5f - r; if (halfH < 0f) halfH = 0f;
            Vector3 bot = pos + cap.center + Vector3.up * CD0;
            int mask = (int)_motor.environmentMask;
            // The cast uses 0.98 of the radius and reaches this step's travel plus 0.08.
            int n = Physics.CapsuleCastNonAlloc(bot + Vector3.up * halfH, bot - Vector3.up * halfH, r * 0.98f, dir, _smHits, spd * dt + 0.08f, mask, QueryTriggerInteraction.Ignore);
            RaycastHit wall = default(RaycastHit);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hh = _smHits[i];
                // Hits already overlapping at the start, farther than the best so far, or rejected
                // by SwingBodyWorld.Stops are ignored.
                if (hh.distance <= 0f || hh.distance >= best || !SwingBodyWorld.Stops(hh.collider, _root, ((Component)_motor).transform)) continue;
                best = hh.distance; wall = hh;
            }
            if (best == float.MaxValue) return;
            float wallUp = wall.point.y - pos.y;
            // The wall contact must be between 0.01 and kerbM plus CD0 above the body's position
            // and must not be nearly flat floor.
            if (wallUp < 0.01f || wallUp > kerbM + CD0 || wall.normal.y > 0.97f) return;
            float topY = pos.y + kerbM + 0.1f, reach = kerbM + AimHold;
            Vector3 face = new Vector3(wall.point.x, topY, wall.point.z);
            RaycastHit top0;
            // A probe dropped 0.12 past the face from just above kerb height must find a
            // near-level top (normal y at least 0.94).
            if (!Physics.Raycast(face + dir * 0.12f, Vector3.down, out top0, reach, mask, QueryTriggerInteraction.Ignore) || top0.normal.y < 0.94f) return;
            float ledgeY = top0.point.y, lowY = pos.y, backY = ledgeY;
            RaycastHit low0, back;
            // The probe 0.12 before the face gives the ground level, and the one at the face
            // itself gives backY; each keeps its default on a miss.
            if (Physics.Raycast(face - dir * 0.12f, Vector3.down, out low0, reach, mask, QueryTriggerInteraction.Ignore))
                lowY = low0.point.y;
            if (Physics.Raycast(face, Vector3.down, out back, reach, mask, QueryTriggerInteraction.Ignore))
                backY = back.point.y;
            float step = ledgeY - lowY;
            // The ledge must rise at least 0.03 above the low ground and lie between 0.01 and
            // kerbM above the body.
            if (step < 0.03f || ledgeY - pos.y > kerbM || ledgeY - pos.y < 0.01f) return;
            // When the face probe lands near the middle of the rise, the change is a slope, not a
            // sharp step, and nothing is done: low 0 and ledge 0.2 reject any backY between 0.05
            // and 0.15.
            if (Mathf.Abs(backY - 0.5f * (lowY + ledgeY)) < 0.25f * step) return;
            // The body is placed 0.012 above the ledge, and any upward velocity is dropped.
            pos.y = ledgeY + 0.012f;
            _rb.position = pos;
            if (v.y > 0f) v.y = 0f;
            if (Time.time - _smKerbSaid > 2f) { _smKerbSaid = Time.time; Say(string.Format("small · the {0} over a kerb of {1:0.00} m at {2:0.0} m/s", _form.name.ToLowerInvariant(), ledgeY - lowY, spd)); }
        }
        #region Taking it next door
        /// <summary>
        /// Returns the shortest distance between segments p1–q1 and p2–q2 by finding clamped
        /// parameters s and t. Example: (0,0,0)–(0,2,0) against (1,1,0)–(1,3,0) are parallel, so s
        /// is 0 and t is -0.5. t is then clamped to 0 and s recomputed to 0.5, which gives points
        /// (0,1,0) and (1,1,0) and a distance of 1.
        /// </summary>
        static float SmallSegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 a = q1 - p1, b = q2 - p2, rr = p1 - p2;
            float da = Vector3.Dot(a, a), db = Vector3.Dot(b, b), f = Vector3.Dot(b, rr);
            // Both segments are points, so the result is the distance between their starts.
            if (da <= 1e-9f && db <= 1e-9f) return rr.magnitude;
            float s, t;
            if (da <= 1e-9f) { s = 0f; t = Mathf.Clamp01(f / db); }
            else
            {
                float c = Vector3.Dot(a, rr);
                if (db <= 1e-9f) { t = 0f; s = Mathf.Clamp01(-c / da); }
                else
                {
                    float ab = Vector3.Dot(a, b), d = da * db - ab * ab;
                    // d near zero means the segments are parallel; s starts at 0 and is corrected
                    // below once t is clamped.
                    s = d > 1e-9f ? Mathf.Clamp01((ab * f - c * db) / d) : 0f;
                    t = (ab * s + f) / db;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / da); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((ab - c) / da); }
                }
            }
            return (p1 + a * s - (p2 + b * t)).magnitude;
        }
        /// <summary>
        /// Reports the live giant for a take. The first call ever made on an instance also hands
        /// its transform to SwingReplay.TakeDraws once. It returns false with no body or form, or
        /// while held. Phase is 1 while growing, 3 while shrinking and 2 otherwise.
        /// </summary>
        public static bool TakeNow(out string form, out Transform top, out float grow, out int phase)
        {
            form = null; top = null; grow = 1f; phase = 0;
            SwingApexGiant b = _it;
            if (b == null) return false;
            if (!b._takeOwned) { b._takeOwned = true; SwingReplay.TakeDraws(b.transform, false); }
            if (b._body == null || b._form == null || b._takeHeld) return false;
            form = b._form.name;
            top = b._bodyTop;
            phase = b._phase == Phase.Growing ? 1 : b._phase == Phase.Shrinking ? 3 : 2;
            grow = b.TakeGrow();
            return true;
        }
        public static bool HidesHim { get { return _it != null && _it._hidden.Count > 0; } }
        public static bool TakeHeld { get { return _it != null && _it._takeHeld; } }
        /// <summary>
        /// While growing, nothing shows until _t reaches 0.192 (returning CD0), then the size eases
        /// from 0.3 to 1 over 0.34 s. Shrinking eases from 1 back to 0.3 over ShrinkFor, and any
        /// other phase gives 1.
        /// </summary>
        float TakeGrow()
        {
            if (_phase == Phase.Growing) { float t = Mathf.Clamp01((_t - 0.192f) / 0.34f); return t <= 0f ? CD0 : Mathf.Lerp(0.3f, 1f, Smooth(t)); }
            return _phase == Phase.Shrinking ? Mathf.Lerp(1f, 0.3f, Smooth(Mathf.Clamp01(_t / ShrinkFor))) : 1f;
        }
        /// <summary>
        /// Unknown form names give 1.
        /// </summary>
        public static float TakeSlider(string form)
        {
            if (form == "CAT") return CatScale;
            if (form == "SNAKE") return SnakeLength;
            if (form == "MEGALODON") return SharkScale;
            if (form == "BEAR") return BearScale;
            if (form == "WOLF") return WolfScale;
            if (form == "ELEPHANT") return ElephantScale;
            if (form == "APE") return ApeScale;
            if (form == "EAGLE") return EagleScale;
            if (form == "CROCODILE") return CrocScale;
            return 1f;
        }
        /// <summary>
        /// Only the cat has a kind; every other form gives 0.
        /// </summary>
        public static int TakeKind(string form) { return form == "CAT" ? CatKind : 0; }
        /// <summary>
        /// Unknown form names change nothing.
        /// </summary>
        static void SetSlider(string form, float v)
        {
            switch (form)
            {
                case "CAT": CatScale = v; break;
                case "SNAKE": SnakeLength = v; break;
                case "MEGALODON": SharkScale = v; break;
                case "BEAR": BearScale = v; break;
                case "WOLF": WolfScale = v; break;
                case "ELEPHANT": ElephantScale = v; break;
                case "APE": ApeScale = v; break;
                case "EAGLE": EagleScale = v; break;
                case "CROCODILE": CrocScale = v; break;
            }
        }
        /// <summary>
        /// Builds a frozen copy of a form for a take. The megalodon is refused here, and its pose
        /// goes through TakeShark instead.
        /// </summary>
        public static Body MakeForTake(string form, float slider, int kind, Vector3 at, float yaw, Transform parent, out Transform top)
        {
            top = null;
            if (_it == null || Root == null || string.IsNullOrEmpty(form) || form == "MEGALODON") return null;
            BuiltIn();
            Form f = null;
            // If two forms share a name, the last one wins.
            for (int i = 0; i < _forms.Count; i++) if (_forms[i].name == form) f = _forms[i];
            if (f == null || f.make == null) return null;
            float oldSlider = TakeSlider(form);
            int oldKind = CatKind;
            Transform root = Root;
            int firstChild = root.childCount;
            Body body = null;
            // The slider and cat kind are swapped only for the make call and restored in finally,
            // even when make throws.
            SetSlider(form, slider);
            if (form == "CAT") CatKind = kind;
            try { body = f.make(at, yaw); }
            catch (Exception e) { Debug.LogException(e); body = null; }
            finally { SetSlider(form, oldSlider); CatKind = oldKind; }
            if (body == null) return null;
            // The copy's top is taken as the last child of Root, and only if make added children
            // there; otherwise the body is discarded with Gone.
            top = root.childCount > firstChild ? root.GetChild(root.childCount - 1) : null;
            if (top == null) { try { body.Gone(true); } catch (Exception e) { Debug.LogException(e); } return null; }
            // Reparenting keeps the world pose; the copy then has its scripts, colliders and
            // physics turned off so it only draws.
            top.SetParent(parent, true);
            foreach (MonoBehaviour b in top.GetComponentsInChildren<MonoBehaviour>(true)) if (b != null) b.enabled = false;
            foreach (Collider c in top.GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = false;
            foreach (Rigidbody r in top.GetComponentsInChildren<Rigidbody>(true)) if (r != null) { r.isKinematic = true; r.detectCollisions = false; }
            SwingReplay.TakeDraws(top, true);
            Say("a take's " + form + " made (×" + slider.ToString("0.0") + ")");
            return body;
        }
        /// <summary>
        /// Does nothing when the hold state does not change.
        /// </summary>
        public static void TakeHold(bool hold)
        {
            SwingApexGiant b = _it;
            if (b == null || hold == b._takeHeld) return;
            b._takeHeld = hold;
            if (hold)
            {
                b._takeHide.Clear();
                // Only renderers not already forced off are recorded, so releasing restores just
                // those and leaves the rest hidden.
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; b._takeHide.Add(r); }
                b.HideMan(false);
                if (b._body != null) Say("held for a take on the CAMERA screen");
            }
            else
            {
                foreach (Renderer r in b._takeHide) if (r != null) r.forceRenderingOff = false;
                b._takeHide.Clear();
            }
        }
        /// <summary>
        /// Fills into with the megalodon pose: position 3, rotation 4, scale 1, then 10 motion
        /// values, 5 gills and 3 pairs of fins, 29 floats in all. It needs into to hold at least
        /// SharkNums.
        /// </summary>
        public static bool TakeShark(float[] into)
        {
            SwingApexGiant b = _it;
            if (b == null || into == null || into.Length < SharkNums || b._body == null || b._form == null
                || b._form.name != "MEGALODON" || !(b._body is SwingApexGiant.SharkBody)) return false;
            float s = MegaScale;
            // The reported position is pushed along the body's forward axis by a small swimming
            // sway that follows the cosine of twice the phase offset.
            Vector3 bodyAt = b._mPos + b._mRot * Vector3.forward * (0.08f * b._mgWet * b._mgPush * s * b._mgThrust * Mathf.Cos(2f * (b._dPh - 3.456f)));
            Quaternion q = b._mRot;
            int n = 0;
            into[n++] = bodyAt.x; into[n++] = bodyAt.y; into[n++] = bodyAt.z;
            into[n++] = q.x; into[n++] = q.y; into[n++] = q.z; into[n++] = q.w;
            into[n++] = s * b.TakeGrow();
            into[n++] = b._dPh; into[n++] = b._dSwim; into[n++] = b._dBend + b._mgBend; into[n++] = b._mgArch;
            into[n++] = b._mgWave; into[n++] = b._mgJaw; into[n++] = b._mgOut; into[n++] = b._mgHead; into[n++] = b._mgUpper; into[n++] = b._mgEye;
            for (int i = 0; i < 5; i++) into[n++] = b._mgGill[i];
            for (int i = 0; i < 2; i++) into[n++] = b._mgPecD[i];
            for (int i = 0; i < 2; i++) into[n++] = b._mgPecA[i];
            for (int i = 0; i < 2; i++) into[n++] = b._mgPecS[i];
            return true;
        }
        #endregion
        #region The ape can climb
        /// <summary>
        /// The ape's scale is used clamped to 4 to 30.
        /// </summary>
        static float TwrS { get { return Mathf.Clamp(ApeScale, 4f, 30f); } }
        /// <summary>
        /// The time factor grows with the root of scale: 9 gives 1, 16 gives about 1.33.
        /// </summary>
        static float TwrT { get { return Mathf.Sqrt(TwrS / 9f); } }
        static float TwrQuick { get { return Mathf.Clamp(ApeClimbK, 0.3f, 3f); } }
        /// <summary>
        /// Weight grows with the cube of scale, so scale 4 is 64 times the gorilla's kg.
        /// </summary>
        static float TwrKg { get { return SwingPrimateBody.Of(SwingPrimateBody.Kind.Gorilla).kg * TwrS * TwrS * TwrS; } }
        /// <summary>
        /// Without a motor, every layer except layer 2 is used.
        /// </summary>
        static int TwrMask { get { return _it != null && _it._motor != null ? (int)_it._motor.environmentMask : ~(1 << 2); } }
        static void TwrSay(string s) { Debug.Log("[SWING] giant · the man's ape: " + s); }
        /// <summary>
        /// At a planted hand or foot, the yaw faces into the surface (along -n), and glass and
        /// breakables just in front of it are broken before dust and a landing impact weighted by
        /// TwrKg times JumpCoilRun.
        /// </summary>
        static void TwrPlanted(Vector3 at, Vector3 n)
        {
            float yaw = SwingApexGiant.YawOf(-n);
            SwingWindowBreak.BreakInFront(at + n * BwFat, yaw, 2.2f, TwrMask);
            SwingApartmentGlass.BreakInFront(at + n * BwFat, yaw, 2.2f, RoomHeadroom);
            SwingBreakable.BreakInFront(at + n * BwFat, yaw, 2.2f, RoomHeadroom);
            SwingElephantFx.Dust(at, n, 160f, 0.1f, false);
            SwingBodyImpacts.Landing(at, TwrKg * JumpCoilRun, 3f, false);
        }
        /// <summary>
        /// Probes back into the surface from RoomHeadroom out along n, over 3 units, and picks a
        /// dust colour by surface. Water, metal, car, glass, foliage and fabric give no chips, and
        /// a miss keeps the default grey with chips.
        /// </summary>
        static Color TwrGrit(Vector3 at, Vector3 n, out bool chips)
        {
            Color g = new Color(0.56f, 0.55f, 0.52f);
            chips = true;
            RaycastHit hit;
            if (Physics.Raycast(at + n * RoomHeadroom, -n, out hit, 3f, TwrMask, QueryTriggerInteraction.Ignore))
                switch (SwingSurfaces.Of(hit))
                {
                    case SwingSfx.Surface.Brick: g = new Color(0.52f, 0.25f, HeaveUp); break;
                    case SwingSfx.Surface.Asphalt: g = new Color(0.17f, 0.17f, HeaveUp); break;
                    case SwingSfx.Surface.Drywall: g = new Color(0.86f, Oswald, 0.82f); break;
                    case SwingSfx.Surface.Wood: case SwingSfx.Surface.Cardboard: g = new Color(0.42f, 0.29f, 0.17f); break;
                    case SwingSfx.Surface.Water:
                    case SwingSfx.Surface.SheetMetal:
                    case SwingSfx.Surface.Steel:
                    case SwingSfx.Surface.Car:
                    case SwingSfx.Surface.Glass:
                    case SwingSfx.Surface.GlassSmall:
                    case SwingSfx.Surface.Foliage:
                    case SwingSfx.Surface.Fabric:
                        chips = false; break;
                    default: break;
                }
            return g;
        }
        static void TwrCrumble(Vector3 at, Vector3 n)
        {
            Color g; bool chips;
            g = TwrGrit(at, n, out chips);
            // Effect size grows with the root of scale over 17.5, and flakes (4 of them) appear
            // only on surfaces that chip.
            float m = Mathf.Sqrt(TwrS / 17.5f);
            SwingElephantFx.Dust(at + n * (0.3f * m), (n - Vector3.up * 0.3f).normalized, 240f, 0.1f, false);
            if (chips) SwingBreakable.Flakes(at + n * (0.25f * m), (n - Vector3.up * AimHold).normalized, 4, g, 0.16f * m);
        }
        #endregion
        #region The turn rate body by body
        /// <summary>
        /// Yaw in degrees measured from +z toward +x; TnDir inverts it, so 90 gives (1,0,0).
        /// </summary>
        static float TnYawOf(Vector3 f) { return Mathf.Atan2(f.x, f.z) * 180f / Mathf.PI; }
        static Vector3 TnDir(float yaw) { float r = yaw * Mathf.PI / 180f; return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)); }
        /// <summary>A form's own swivel rate: the Pace spin scaled by the body's own measure, so the small form turns faster and the big one slower.</summary>
        float TurnRateOf(Pace p)
        {
            if (p == null || _form == null) return 90f;
            // detail is the root of the pace's size over the form's size, each at least 0.2: pace
            // 2 on a form of size 8 gives 0.5, halving the spin.
            float detail = Mathf.Sqrt(Mathf.Max(0.2f, p.at) / Mathf.Max(0.2f, Size(_form)));
            return Mathf.Clamp(p.spin * detail * Mathf.Clamp(TurnK, 0.2f, 4f), 10f, 600f);
        }
        /// <summary>The leg reach one gait's turning spends, read from the form's own measure.</summary>
        float TurnUpOf(Pace p)
        {
            if (p == null || _form == null) return 0.15f;
            // With size 8 and pace 2 the ratio is 4 and the result 0.28; clamping the ratio to
            // 0.25–9 keeps it between 0.07 and 0.42.
            return 0.14f * Mathf.Sqrt(Mathf.Clamp(Size(_form) / Mathf.Max(0.2f, p.at), 0.25f, 9f));
        }
        /// <summary>
        /// Turning is allowed only for a grounded, unoccupied giant in the Giant phase with no move
        /// underway, and forms not listed below never turn.
        /// </summary>
        bool TurnCan()
        {
            if (_motor == null || _rb == null || _body == null || _form == null || _phase != Phase.Giant) return false;
            if (_motor.OffTheGround || Wet || SwingSwim.Holding || SwingPlayerDamage.Dead || AirRagHolds || Tumbling) return false;
            if (_motor.Climbing || _motor.WebWallRunning || _motor.RunningUpWall || _motor.WallGathering || _motor.Vaulting || _motor.Flying) return false;
            if (_leaping || _cling || _wallLunge || _pouncing || _apeHanging || _apeTopAt >= 0f || _bwJam) return false;
            if (_aimKind != Mark.None && Time.time < _aimUntil) return false;
            float now = Time.time;
            // Turning stays blocked during a stumble and for 0.9 s after a charge.
            if (now < _stumbleUntil || now - _charging < 0.9f) return false;
            switch (_form.name)
            {
                case "CAT": return _cmv == CatMv.None;
                case "BEAR": case "WOLF": return _bm == SwingBeastRig.Move.None;
                case "APE":
                    ApeBody a = _body as ApeBody;
                    return _apeKind < 0 && _apeSmashT < 0f && _apeGrabKind < 0 && !_apeCoiling && !ApeChargingNow && (a == null || !a.Beating);
                case "ELEPHANT": return _elDo == ElDo.Free;
                // A crocodile waits out its tail swipe chain window after _tailAt.
                case "CROCODILE": return _cDo == CrocDo.None && (!(_body is CrocBody k) || now >= _tailAt + k.SwipeChainIn);
                case "SNAKE":
                    SnakeBody s = _body as SnakeBody;
                    // A snake needs no strike or wrap and must not be on a wall, and it waits out
                    // the _rmAt window while _rmFor is positive.
                    return s != null && s.Snake != null && s.Snake.StrikeStage == 0 && !s.Snake.Wrapping && !OnWall && (!(_rmFor > 0f) || !(now < _rmAt + _rmFor));
                case "EAGLE": return !_eFly && _toAt < 0f;
            }
            return false;
        }
        #endregion
    }
}
