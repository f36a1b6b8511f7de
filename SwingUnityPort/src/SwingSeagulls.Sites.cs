/*
 * Chooses where a gull flock settles (promenade, open water, pier rails or bollards, roof edges,
 * registered perches) and runs the per-frame flock bookkeeping that retires, sends off and spawns
 * flocks. Each site method picks an anchor, fills the shared scratch lists _s (seat positions) and
 * _y (yaws) with up to n seats, and only calls Commit once enough seats were found; returning
 * false leaves the flock uncommitted. Manage ends by spawning through NewSitting, NewWanderers and
 * NewKiter. NewSitting takes a pooled flock, places it with fallbacks, then fills it with birds
 * through Sit or Arrive, which read the committed f.slots and f.slotYaws. Retire hands birds and
 * the flock back to their pools.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSeagulls : MonoBehaviour, SwingAnimals.IFlock,
        SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart
    {
        /// <summary>
        /// Promenade patch: the anchor is 1.8–9 m back from the rail point at t on coast segment i,
        /// against the outward direction o, dropped onto the ground from _promTop. Up to 4n random
        /// points inside the spread circle are tried. A point is kept only if it lies 0.7–13 m
        /// behind the rail, has ground, is not crowded and is clear of the player. Half the birds
        /// face into the wind ±40°, the rest face any way.
        /// </summary>
        private bool PromSite(Flock f, int i, float t, int want, Vector3 around,
            Vector3 player, float minD, float maxD, float clear)
        {
            // An existing flock is being moved, so the seat count must match its birds; a new
            // flock uses want.
            int n = f.birds.Count > 0 ? f.birds.Count : want;
            Vector2 line = RailAt(i, t), o = OutAt(i, t);
            Vector2 at = line - o * Random.Range(1.8f, 9f);
            Vector3 p;
            if (!Ground(V3(at, _promTop), out p)) return false;
            if (!SiteOk(f, p, around, player, minD, maxD, clear + 2f, 12f)) return false;
            // Spread grows with the square root of the count, so area per bird stays about
            // constant: n = 9 gives 3 × 0.7 = 2.1 m.
            float spread = Mathf.Sqrt(n) * Random.Range(0.6f, 0.8f);
            float wind = WindYaw();
            _s.Clear(); _y.Clear();
            for (int k = 0; k < n * 4 && _s.Count < n; k++)
            {
                Vector2 c = at + Random.insideUnitCircle * spread;
                float along = Vector2.Dot(line - c, o);
                if (along < 0.7f || along > 13f) continue;
                Vector3 w;
                if (!Ground(V3(c, _promTop), out w)) continue;
                if (Crowded(w, GapGround)) continue;
                if (Flat(w - player).magnitude < clear) continue;
                _s.Add(w);
                _y.Add(Random.value < 0.5f ? wind + Random.Range(-40f, 40f) : Random.Range(0f, 360f));
            }
            // At least min(3, n) seats must be found: a 2-bird flock needs 2, anything larger
            // needs 3, even if fewer than n.
            if (_s.Count < Mathf.Min(3, n)) return false;
            Commit(f, Site.Promenade, i, p, spread, V3(o, 0f));
            return true;
        }

        // Open sea: not land, nothing solid at the waterline, and not close to a pier deck
        private bool OpenWater(Vector2 p)
        {
            // The land test works in coordinates scaled by U, unlike the raycast below.
            if (SwingOcean.IsLand(p.x * U, p.y * U)) return false;
            float sy = SeaY;
            RaycastHit h;
            // The ray starts 30 m above sea level and runs 30.6 m, so it reaches 0.6 m below the
            // surface; a collider hit in that span is treated as solid at the waterline.
            if (Physics.Raycast(new Vector3(p.x, sy + 30f, p.y), Vector3.down, out h, 30.6f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && h.point.y > sy - 0.6f) return false;
            List<SwingWaterfront.PierDeck> ps = SwingWaterfront.Piers;
            // Each pier deck is grown by 6 m so gulls do not float right against it.
            for (int i = 0; i < ps.Count; i++)
                if (OnDeck(ps[i], V3(p, 0f), 6f)) return false;
            return true;
        }

        /// <summary>
        /// Projects the flat offset from the deck centre onto the deck's along and across axes and
        /// tests each against half the size plus grow: a 40 m long deck with grow 6 accepts |along|
        /// up to 26.
        /// </summary>
        private static bool OnDeck(SwingWaterfront.PierDeck p, Vector3 q, float grow)
        {
            Vector3 d = q - p.centre; d.y = 0f;
            return Mathf.Abs(Vector3.Dot(d, p.along)) <= p.length * 0.5f + grow
                && Mathf.Abs(Vector3.Dot(d, p.across)) <= p.width * 0.5f + grow;
        }

        /// <summary>
        /// Open-water raft. With fixedAt the anchor is at's x and z; otherwise it is 12 to RaftMax
        /// out from the coast point and shifted sideways along the coast by -15 to MaxSpeed. The
        /// spread is wider than on the promenade, and 80% of the birds face the wind ±25°.
        /// </summary>
        private bool WaterSite(Flock f, int i, float t, int want, Vector3 around,
            Vector3 player, float minD, float maxD, float clear, bool fixedAt, Vector3 at)
        {
            int n = f.birds.Count > 0 ? f.birds.Count : want;
            Vector2 c = CoastAt(i, t), o = OutAt(i, t);
            // o turned a quarter turn, i.e. the direction along the coast.
            Vector2 t2d = new Vector2(-o.y, o.x);
            Vector2 site = fixedAt
                ? new Vector2(at.x, at.z)
                : c + o * Random.Range(12f, RaftMax) + t2d * Random.Range(-15f, MaxSpeed);
            Vector3 p = V3(site, SeaY);
            if (!OpenWater(site) || !SiteOk(f, p, around, player, minD, maxD, clear + 3f, 18f))
                return false;
            float spread = Mathf.Sqrt(n) * Random.Range(0.95f, 1.35f);
            float wind = WindYaw();
            _s.Clear(); _y.Clear();
            for (int k = 0; k < n * 4 && _s.Count < n; k++)
            {
                Vector2 h = site + Random.insideUnitCircle * spread;
                // Every seat must lie at least 7 m seaward of the coast point, measured along o.
                if (Vector2.Dot(h - c, o) < 7f) continue;
                if (!OpenWater(h)) continue;
                Vector3 w = V3(h, SeaY);
                if (Crowded(w, GapWater)) continue;
                _s.Add(w);
                _y.Add(Random.value < 0.8f ? wind + Random.Range(-25f, 25f) : Random.Range(0f, 360f));
            }
            if (_s.Count < Mathf.Min(3, n)) return false;
            Commit(f, Site.Water, i, p, spread, V3(o, 0f));
            return true;
        }

        /// <summary>
        /// Pier patch: any pier whose centre lies within minD..maxD of around, loosened by half its
        /// length, and inside the view cone when one is set, may be chosen at random. Birds then go
        /// on bollard tops on that deck, or in a row along a side rail or the far end. An existing
        /// flock is refused unless every bird gets a seat.
        /// </summary>
        private bool PierSite(Flock f, bool bollards, Vector3 around, Vector3 player,
            float minD, float maxD, float cone, float clear, int want)
        {
            List<SwingWaterfront.PierDeck> ps = SwingWaterfront.Piers;
            if (ps.Count == 0) return false;
            _pick.Clear();
            for (int i = 0; i < ps.Count; i++)
            {
                SwingWaterfront.PierDeck p = ps[i];
                Vector3 to = Flat(p.centre - around);
                float d = to.magnitude;
                if (d < minD - p.length * 0.5f || d > maxD + p.length * 0.5f) continue;
                // A cone of -2 (anything below -1.5) switches the view test off.
                if (cone > -1.5f && !InCone(p.centre, cone)) continue;
                _pick.Add(i);
            }
            if (_pick.Count == 0) return false;
            int pick = _pick[Random.Range(0, _pick.Count)];
            SwingWaterfront.PierDeck pd = ps[pick];
            int n = f.birds.Count > 0 ? f.birds.Count : want;
            float wind = WindYaw();
            _s.Clear(); _y.Clear();
            if (bollards)
            {
                List<Vector3> tops = SwingWaterfront.BollardTops;
                for (int i = 0; i < tops.Count && _s.Count < n; i++)
                {
                    // Bollards are matched to the chosen deck with a 0.5 m margin, in deck order,
                    // until n are taken.
                    if (!OnDeck(pd, tops[i], 0.5f)) continue;
                    if (Flat(tops[i] - player).magnitude < clear) continue;
                    _s.Add(tops[i]);
                    _y.Add(Random.value < 0.6f ? wind + Random.Range(-25f, 25f) : Random.Range(0f, 360f));
                }
                if (_s.Count == 0) return false;
                if (f.birds.Count > 0 && _s.Count < n) return false;
            }
            else
            {
                // one side rail or the far end of the deck
                bool end = Random.value < 0.25f;
                float side = Random.value < 0.5f ? -1f : 1f;
                Vector3 a0, a1, outDir;
                if (!end)
                {
                    // The row sits 0.3 m inside the chosen edge and covers 90% of it (0.45 each
                    // side of the middle).
                    Vector3 edge = pd.centre + pd.across * (side * (pd.width * 0.5f - 0.3f));
                    a0 = edge - pd.along * (pd.length * 0.45f);
                    a1 = edge + pd.along * (pd.length * 0.45f);
                    outDir = pd.across * side;
                }
                else
                {
                    Vector3 edge = pd.centre + pd.along * (pd.length * 0.5f - 0.3f);
                    a0 = edge - pd.across * (pd.width * 0.45f);
                    a1 = edge + pd.across * (pd.width * 0.45f);
                    outDir = pd.along;
                }
                float len = (a1 - a0).magnitude;
                if (len < 2f) return false;
                float spacing = GapRail * Random.Range(1f, GapWater);
                // The row is only as long as n birds need, with 10% slack, and starts at a random
                // point that keeps it on the edge: len 36, n 5, spacing 1 gives span 5.5 and a
                // start in 0–30.5.
                float span = Mathf.Min(len, n * spacing * 1.1f);
                float at0 = Random.Range(0f, len - span);
                Vector3 dir = (a1 - a0) / len;
                float faceOut = Mathf.Atan2(outDir.x, outDir.z) * Mathf.Rad2Deg;
                for (float s = at0; s <= at0 + span && _s.Count < n; s += spacing * Random.Range(GapGround, 1.3f))
                {
                    Vector3 q = a0 + dir * s;
                    if (Flat(q - player).magnitude < clear) continue;
                    // only a level surface found from 3m above the deck
                    if (!Physics.Raycast(new Vector3(q.x, pd.centre.y + 3f, q.z), Vector3.down,
                            out RaycastHit rh, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    // Rejects slopes: normal.y of 0.85 allows roughly 32° of tilt at most.
                    if (rh.normal.y < 0.85f) continue;
                    // and at deck height, within a small tolerance
                    if (Mathf.Abs(rh.point.y - pd.centre.y) > 0.12f) continue;
                    _s.Add(rh.point);
                    // 55% of birds face out over the rail ±35°, the rest face the wind ±25°.
                    _y.Add(Random.value < 0.55f ? faceOut + Random.Range(-35f, 35f)
                        : wind + Random.Range(-25f, 25f));
                }
                if (_s.Count < Mathf.Min(3, n)) return false;
                if (f.birds.Count > 0 && _s.Count < n) return false;
            }
            // The site check runs on the centroid of the seats actually found, so it happens after
            // seating rather than before.
            Vector3 c = Centroid(_s);
            if (!SiteOk(f, c, around, player, minD, maxD, clear, 12f)) return false;
            int co = CoastNear(c.x, c.z, out _);
            // The radius is half the deck length, and the outward direction comes from the coast
            // segment nearest the centroid, not from the pier.
            Commit(f, bollards ? Site.Rail : Site.Pier, co, c, pd.length * 0.5f, V3(_out[co], 0f));
            // Stores the index into SwingWaterfront.Piers, which is only valid while that list
            // keeps its order.
            f.pier = pick;
            return true;
        }
        // world-space outward normal of a box's edge, by edge index
        private static Vector3 EdgeOut(int e)
        {
            return e == 0 ? Vector3.forward : e == 1 ? Vector3.back : e == 2
                ? Vector3.right : Vector3.left;
        }

        /// <summary>
        /// Roof patch on a city box listed in _front (filled by Front). A box qualifies when its
        /// top is within minD..maxD of around, inside the cone if one is set, and not Hosted. The
        /// birds sit along the roof edge that faces the nearest coast point. Box values are in
        /// scaled units and divided by U into world metres.
        /// </summary>
        private bool RoofSite(Flock f, Vector3 around, Vector3 player, float minD, float maxD, float cone, float clear, int want)
        {
            Front();
            IReadOnlyList<SwingCityBoxes.Box> bx = SwingCityBoxes.Boxes;
            _pick.Clear();
            for (int i = 0; i < _front.Count; i++)
            {
                int j = _front[i];
                // An index in _front may exceed the current box list; such entries are skipped.
                if (j >= bx.Count) continue;
                SwingCityBoxes.Box b = bx[j];
                Vector3 top = new Vector3(b.x / U, b.top / U, b.z / U);
                Vector3 to = Flat(top - around);
                float d = to.magnitude;
                if (d < minD || d > maxD) continue;
                if (cone > -1.5f && !InCone(top, cone)) continue;
                if (Hosted(j, f)) continue;
                _pick.Add(j);
            }
            if (_pick.Count == 0) return false;
            int pick = _pick[Random.Range(0, _pick.Count)];
            SwingCityBoxes.Box box = bx[pick];
            float x0 = box.MinX / U, x1 = box.MaxX / U, z0 = box.MinZ / U, z1 = box.MaxZ / U;
            float topL = box.top / U;
            Vector3 centre = new Vector3((x0 + x1) * 0.5f, 0f, (z0 + z1) * 0.5f);
            int co = CoastNear(centre.x, centre.z, out _);
            Vector3 seaDir = new Vector3(_coast[co].x - centre.x, 0f, _coast[co].y - centre.z);
            // Picks the edge whose outward normal has the largest dot with the sea direction:
            // seaDir (10, 0, -3) gives dots -3, 3, 10, -10, so edge 2 (+x) wins.
            int edge = 0;
            float bestDot = float.MinValue;
            for (int e = 0; e < 4; e++)
            {
                float d = Vector3.Dot(EdgeOut(e), seaDir);
                if (d > bestDot) { bestDot = d; edge = e; }
            }
            // an inset lip to stand on just inside the edge facing the coast: 0.2m
            Vector3 a0, a1;
            if (edge == 0)       { a0 = new Vector3(x0, topL, z1 - 0.2f); a1 = new Vector3(x1, topL, z1 - 0.2f); }
            else if (edge == 1)  { a0 = new Vector3(x0, topL, z0 + 0.2f); a1 = new Vector3(x1, topL, z0 + 0.2f); }
            else if (edge == 2)  { a0 = new Vector3(x1 - 0.2f, topL, z0); a1 = new Vector3(x1 - 0.2f, topL, z1); }
            else                 { a0 = new Vector3(x0 + 0.2f, topL, z0); a1 = new Vector3(x0 + 0.2f, topL, z1); }
            Vector3 roofLine = a1 - a0;
            float len = roofLine.magnitude;
            int n = f.birds.Count > 0 ? f.birds.Count : want;
            // The row keeps 0.5 m clear of each corner and needs at least 2 m, so edges shorter
            // than 3 m are refused.
            float span = Mathf.Min(len - 1f, n * GapGround);
            if (span < 2f) return false;
            float start = Random.Range(0.5f, len - 0.5f - span);
            Vector3 dir = (a1 - a0) / len;
            Vector3 out2 = EdgeOut(edge);
            float faceOut = Mathf.Atan2(out2.x, out2.z) * Mathf.Rad2Deg;
            _s.Clear(); _y.Clear();
            // cast from a fixed headroom above the roof top and accept any level surface
            // from a little below the top up to that headroom
            for (float s = start; s <= start + span && _s.Count < n; s += GapRail * Random.Range(1.1f, GapWater))
            {
                Vector3 q = a0 + dir * s;
                // The ray starts 60 m above the box top and runs 64 m, so it reaches 4 m below the
                // top; hits from 1.2 m below up to 55 m above the top count.
                if (!Physics.Raycast(new Vector3(q.x, topL + 60f, q.z), Vector3.down,
                        out RaycastHit rh, 60f + 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                if (rh.normal.y < 0.8f) continue;
                if (rh.point.y < topL - 1.2f || rh.point.y > topL + 55f) continue;
                _s.Add(rh.point);
                // About 12% of birds are turned round to face the roof instead of the sea.
                _y.Add(faceOut + Random.Range(-30f, 30f) + (Random.value < 0.12f ? 180f : 0f));
            }
            if (_s.Count < Mathf.Min(3, n)) return false;
            if (f.birds.Count > 0 && _s.Count < n) return false;
            Vector3 c = Centroid(_s);
            if (!SiteOk(f, c, around, player, minD, maxD, clear, 12f)) return false;
            // The radius is half the seated span, and the edge normal serves as the outward
            // direction.
            Commit(f, Site.Roof, co, c, span * 0.5f, out2);
            f.box = pick;
            return true;
        }

        // a spot for gulls to sit on. anchor follows a moving deck; faceYaw is the yaw
        // a bird at that spot faces (relative to the anchor when there is one); left
        // out, the wind decides. Returns the id for RemovePerch
        public static int AddPerch(Vector3 point, Transform anchor = null, int room = 1, float faceYaw = float.NaN)
        {
            // Ids come from a running counter and are never reused, so a stale id held by a flock
            // cannot match a later perch. Room is raised to at least 1.
            int id = ++_perchIds;
            _perches.Add(new PerchPoint { id = id, point = point, anchor = anchor,
                anchored = anchor != null, room = Mathf.Max(1, room), yaw = faceYaw });
            return id;
        }

        public static void RemovePerch(int id)
        {
            // Walks backwards so RemoveAt does not skip an entry; every entry with that id is
            // removed.
            for (int i = _perches.Count - 1; i >= 0; i--) if (_perches[i].id == id) _perches.RemoveAt(i);
        }
        /// <summary>
        /// Returns -1 when the perch has been removed.
        /// </summary>
        private static int PerchIndex(int id)
        {
            for (int i = 0; i < _perches.Count; i++) if (_perches[i].id == id) return i;
            return -1;
        }
        private static Vector3 PerchWorld(PerchPoint p, Vector3 off)
        {
            // With a live anchor, point plus offset is taken in the anchor's local space and
            // turned to world; otherwise it is already in world space.
            return p.anchored && p.anchor != null ? p.anchor.TransformPoint(p.point + off) : p.point + off;
        }
        private static float PerchYaw(PerchPoint p)
        {
            // the world yaw a bird on the perch faces; the wind's where none was given
            return float.IsNaN(p.yaw) ? WindYaw()
                : p.anchored && p.anchor != null ? p.anchor.eulerAngles.y + p.yaw : p.yaw;
        }

        /// <summary>
        /// A perch is held by at most one flock at a time.
        /// </summary>
        private bool PerchTaken(int id)
        {
            for (int i = 0; i < _flocks.Count; i++) if (_flocks[i].perch == id) return true;
            return false;
        }

        /// <summary>
        /// Perch patch: among free perches that are large enough for an existing flock, within
        /// minD..maxD of around and between clear and Range from the player, picks the lowest
        /// distance plus up to 30 m of random jitter. Nearer perches are favoured but not always
        /// chosen. The birds are lined up along the perch's local x axis.
        /// </summary>
        private bool PerchSite(Flock f, Vector3 around, Vector3 player, float minD, float maxD,
            float clear, int want)
        {
            int pick = -1;
            float best = float.MaxValue;
            for (int i = 0; i < _perches.Count; i++)
            {
                PerchPoint p = _perches[i];
                // A perch whose anchor was destroyed still counts as anchored and is skipped until
                // removed.
                if (p.anchored && p.anchor == null) continue;
                if (PerchTaken(p.id) || f.birds.Count > p.room) continue;
                Vector3 pw = PerchWorld(p, Vector3.zero);
                Vector3 to = Flat(pw - around);
                float d = to.magnitude;
                if (d < minD || d > maxD) continue;
                if (Flat(pw - player).magnitude < clear) continue;
                if (Flat(pw - player).magnitude > Range) continue;
                float scored = d + Random.value * 30f;
                if (scored < best) { best = scored; pick = i; }
            }
            if (pick < 0) return false;
            PerchPoint pt = _perches[pick];
            // A new flock is cut down to the perch's room; an existing one already fits because of
            // the check above.
            int n = Mathf.Min(pt.room, f.birds.Count > 0 ? f.birds.Count : want);
            _s.Clear(); _y.Clear();
            for (int i = 0; i < n; i++)
            {
                // Offsets are centred on the perch point: n = 3 gives -1, 0, +1 times GapRail.
                Vector3 off = new Vector3((i - (n - 1) * 0.5f) * GapRail, 0f, 0f);
                _s.Add(PerchWorld(pt, off));
                _y.Add(PerchYaw(pt));
            }
            int co = CoastNear(_s[0].x, _s[0].z, out _);
            Commit(f, Site.Perch, co, _s[0], 1f, V3(_out[co], 0f));
            // The same offsets are kept in f.local so FollowPerch can rebuild the seats when the
            // anchor moves.
            for (int i = 0; i < n; i++)
                f.local.Add(new Vector3((i - (n - 1) * 0.5f) * GapRail, 0f, 0f));
            f.perch = pt.id;
            f.anchor = pt.anchor;
            return true;
        }

        // slots on an anchored perch follow it; a removed perch or a destroyed anchor loses the flock
        private void FollowPerch(Flock f)
        {
            // A flock whose perch was removed or whose anchor was destroyed is marked lost.
            int pi = PerchIndex(f.perch);
            if (pi < 0) { f.lost = true; return; }
            PerchPoint p = _perches[pi];
            if (p.anchored && p.anchor == null) { f.lost = true; return; }
            // Unanchored perches never move, so their seats stay as placed.
            if (!p.anchored || f.local.Count == 0) return;
            for (int s = 0; s < f.slots.Count && s < f.local.Count; s++)
            {
                f.slots[s] = PerchWorld(p, f.local[s]);
                f.slotYaws[s] = PerchYaw(p);
            }
            f.patch = f.slots[0];
            for (int i = 0; i < f.birds.Count; i++)
            {
                Bird b = f.birds[i];
                // When there are more birds than seats, birds share seats round-robin by index.
                int s = i % f.slots.Count;
                b.slot = f.slots[s];
                b.slotYaw = f.slotYaws[s];
                // Only birds sitting down are moved with the perch; birds in flight keep flying to
                // the updated seat.
                if (b.landed && !b.airborne) { b.pos = Seat(b); b.yaw = b.slotYaw; }
            }
        }

        /// <summary>
        /// Runs once per update with the player position. It refreshes the front list and the
        /// nearest coast point (_pi, distance _pd), toggles shadows by distance from _eye, and
        /// retires or sends off distant flocks. It then spawns new flocks against caps that depend
        /// on how close the water is.
        /// </summary>
        private void Manage(Vector3 player)
        {
            Front();
            _pi = CoastNear(player.x, player.z, out _pd);
            for (int i = 0; i < _flocks.Count; i++)
            {
                Flock f = _flocks[i];
                // shadows only for flocks near the eye
                bool now = (f.c - _eye).sqrMagnitude < 45f * 45f;
                if (now != f.shadows)
                {
                    f.shadows = now;
                    for (int b = 0; b < f.birds.Count; b++) SetShadows(f.birds[b], now);
                }
            }
            // Iterates backwards because Retire removes from _flocks.
            for (int i = _flocks.Count - 1; i >= 0; i--)
            {
                Flock f = _flocks[i];
                if (f.gone) { Retire(i); continue; }
                float away = Flat(f.c - player).magnitude;
                if (f.wander && f.state == State.Circle && away > 190f && !f.climbing)
                {
                    // a far circling wanderer drifts along the coast towards his side of it
                    float enter = Vector2.Dot(_coast[(f.driftI + 1) % _n] - _coast[f.driftI],
                        new Vector2(player.x - f.rally.x, player.z - f.rally.z));
                    f.drift = Mathf.Abs(f.drift) * (enter >= 0f ? 1f : -1f);
                }
                if (away > RetireAt)
                {
                    bool seen = Seen(f.c);
                    // Sitting flocks out of view are dropped at once. In view, they try to Depart
                    // if the player is within 490 m and the water within Range, and otherwise
                    // Leave.
                    if (Sits(f))
                    {
                        if (!seen) Retire(i);
                        else if (away < 490f && _pd < Range)
                        {
                            if (!Depart(f, player, true)) Leave(f);
                        }
                        else Leave(f);
                    }
                    else if (away > 460f && f.state != State.Leave)
                    {
                        if (!seen) Retire(i);
                        else Leave(f);
                    }
                }
            }
            Show();
            // Nothing spawns when the nearest water is over 280 m away.
            if (_pd > 280f) return;
            // Above 700 m every flock out of view is dropped and nothing spawns.
            if (player.y > 700f) { for (int i = _flocks.Count - 1; i >= 0; i--) if (!Seen(_flocks[i].c)) Retire(i); return; }
            // a flock counts against the caps until it leaves
            int sitting = 0, wandering = 0, kites = 0;
            for (int i = 0; i < _flocks.Count; i++)
            {
                Flock f = _flocks[i];
                if (f.state == State.Leave) continue;
                if (f.wander) wandering++;
                else if (f.state == State.Kite || f.toKite) kites++;
                else sitting++;
            }
            float coast = CoastWithin(player, SpawnMax);
            // The cap on sitting flocks scales with the value from CoastWithin, one flock per 55
            // units, clamped to 1–9: 300 gives round(5.45) = 5, and under 1 gives 0.
            int reach = coast < 1f ? 0 : Mathf.Clamp(Mathf.RoundToInt(coast / 55f), 1, 9);
            int born = 0;
            // A flock made by Crosshair counts both as a birth and as a sitting flock.
            if (Crosshair(player)) { born++; sitting++; }
            // At most two new flocks per call across all kinds. Once 3 are sitting, 40% of new
            // ones fly in; 65% must be placed in view.
            for (int t = 0; t < 2 && born < 2 && sitting < reach; t++)
                if (NewSitting(player, sitting >= 3 && Random.value < 0.4f, Random.value < 0.65f))
                { born++; sitting++; }
            if (born < 2)
            {
                // Up to 2 wanderers within 180 m of water, otherwise 1.
                if (wandering < (_pd < 180f ? 2 : 1) && NewWanderers(player)) born++;
            }
            // Kiters only appear within 170 m of water: up to 4 when the storm value is over 0.3,
            // otherwise 2.
            int kiteMax = _pd < 170f ? (SwingWeather.Storm > 0.3f ? 4 : 2) : 0;
            if (born < 2 && kites < kiteMax) NewKiter(player);
        }

        private Flock TakeFlock()
        {
            // Reuses a pooled flock when there is one; Reset clears it either way, and shadows
            // start on.
            Flock f = _spareFlocks.Count > 0 ? _spareFlocks.Pop() : new Flock();
            f.Reset(); f.shadows = true; return f;
        }

        private void Retire(int i)
        {
            Flock f = _flocks[i];
            // Birds go back through Release before the flock object is pooled, so a pooled flock
            // never holds birds.
            for (int b = 0; b < f.birds.Count; b++) Release(f.birds[b]);
            f.birds.Clear(); _flocks.RemoveAt(i);
            _spareFlocks.Push(f);
        }

        // a flock's leaders: up to 3 birds picked at random
        private void PickLeaders(Flock f)
        {
            // At most 16 random draws, so a flock can end with fewer than 3 leaders when draws
            // repeat.
            for (int i = 0; i < f.birds.Count; i++) f.birds[i].leader = false;
            int got = 0;
            for (int n = 0; got < Mathf.Min(3, f.birds.Count) && n < 16; n++)
            {
                Bird b = f.birds[Random.Range(0, f.birds.Count)];
                if (!b.leader) { b.leader = true; got++; }
            }
        }

        private void Said(Flock f, Vector3 player, string how)
        {
            _spawned++;
            // Logs the first 10 spawns and then every 20th, to keep the log short.
            if (_spawned <= 10 || _spawned % 20 == 0)
                Debug.Log("[SWING] gulls · " + f.birds.Count + " " + how
                    + (f.wander || f.toKite ? "" : " " + SiteNames[(int)f.site])
                    + ", " + Flat(f.patch - player).magnitude.ToString("0")
                    + " m from him (" + _flocks.Count + " flocks about him, the water " + _pd.ToString("0")
                    + " m from him).");
        }

        // one new flock, sitting or on its way to a nearby patch, in his view when asked
        private bool NewSitting(Vector3 player, bool arrive, bool view)
        {
            // When perches exist, a quarter of new flocks try one first; otherwise PickKind
            // chooses from a random value. Failing that, water and then rail are tried with the
            // cone off. An unplaced flock goes straight back to the pool, and every 40th failure
            // is logged.
            Flock f = TakeFlock();
            Site kind = _perches.Count > 0 && Random.value < 0.25f ? Site.Perch : PickKind(Random.value);
            float cone = view ? _cosHalf : -2f; // -2 turns the cone test off
            bool placed = PlaceAt(f, kind, player, player, SpawnMin, SpawnMax, cone, 12f, -1)
                || PlaceAt(f, Site.Water, player, player, SpawnMin, SpawnMax, -2f, 12f, -1)
                || PlaceAt(f, Site.Rail, player, player, SpawnMin, SpawnMax, -2f, 12f, -1);
            // Bird count is capped by the seats Commit produced.
            int want = Mathf.Min(f.slots.Count, f.want);
            if (!placed || want < 1)
            {
                _spareFlocks.Push(f);
                if (++_failed % 40 == 0) Debug.Log("[SWING] gulls · " + _failed + " tries found nowhere to sit ("
                    + _flocks.Count + " flocks out).");
                return false;
            }
            // Perch flocks always start seated, never flying in.
            if (arrive && f.site != Site.Perch) Arrive(f, want);
            else Sit(f, want);
            f.c = Centre(f);
            _flocks.Add(f);
            Said(f, player, arrive ? "flying in to sit" : "sitting");
            return true;
        }

        // already sat at its patch, wings folded
        private void Sit(Flock f, int count)
        {
            // Bird i takes seat i, which requires count to be at most the number of slots, as
            // NewSitting ensures.
            for (int i = 0; i < count; i++)
            {
                Bird b = MakeBird(PickSpecies(), f.shadows);
                b.slot = f.slots[i]; b.slotYaw = f.slotYaws[i]; b.wet = f.site == Site.Water;
                b.floating = b.wet;
                b.pos = Seat(b); b.yaw = b.slotYaw; b.landed = true; b.airborne = false;
                b.fold = 1f; b.actLen = Random.Range(0.3f, 4f);
                f.birds.Add(b);
            }
            f.state = f.site == Site.Water ? State.Float : State.Perched;
            // Each flock starts part-way through its dwell, 30–100% of the full time.
            f.dwellUntil = Time.time + Dwell(f) * Random.Range(0.3f, 1f);
            // the first call a while after
            f.callAt = Time.time + Random.Range(1f, 8f);
        }

        // a sit flock flying in along the coast to its patch
        private void Arrive(Flock f, int count)
        {
            // The flock starts 170 m to Range to one side along the coast and 30–90 m along the
            // coast's outward direction. It starts 18–35 m above the patch or promenade top,
            // heading flat towards the patch at Cruise.
            Vector2 o = _out[f.coast];
            Vector3 land = V3(o, 0f);
            Vector3 side = new Vector3(-o.y, 0f, o.x) * (Random.value < 0.5f ? -1f : 1f);
            Vector3 patch = f.patch;
            Vector3 start = patch + side * Random.Range(170f, Range)
                + land * Random.Range(30f, 90f);
            // start above the patch or the promenade top, whichever is higher
            start.y = Mathf.Max(patch.y, _promTop) + Random.Range(18f, 35f);
            Vector3 centre = patch;
            Vector3 seaDir = Flat(centre - start).normalized;
            // Cluster radius grows with the square root of the count, 4 birds giving 3 + 2 × 1.4 =
            // 5.8 m, squashed to 35% vertically.
            float seed = 3f + Mathf.Sqrt(count) * 1.4f;
            for (int i = 0; i < count; i++)
            {
                Bird b = MakeBird(PickSpecies(), f.shadows);
                Vector3 j = Random.insideUnitSphere * seed;
                j.y *= 0.35f;
                b.pos = start + j;
                b.vel = seaDir * Cruise + Random.insideUnitSphere * 0.6f;
                b.airborne = true; b.landed = false; b.fold = 0f;
                b.wb.phase = Random.value;
                b.sitW = 0f; b.legW = 0f;
                b.slot = f.slots[i]; b.slotYaw = f.slotYaws[i]; b.wet = f.site == Site.Water;
                b.nextFlap = Time.time + Random.Range(1f, 6f);
                f.birds.Add(b);
            }
            PickLeaders(f);
            // threat is set 10 m behind the start, on the far side from the patch.
            f.threat = start - seaDir * 10f;
            f.hasDest = true;
            f.dest = centre;
            // The rally point is 10–16 m above the patch but never more than 12 m below the start
            // height.
            f.rally = new Vector3(centre.x, Mathf.Max(centre.y + Random.Range(10f, 16f), start.y - 12f), centre.z);
            f.radius = Random.Range(16f, 26f);
            f.circleDir = Random.value < 0.5f ? -1f : 1f;
            // a glide already under way
            f.lift = 0.3f;
            Roofs(f, start, patch);
            f.state = State.Travel;
            f.t = 2f;
        }
    }
}
