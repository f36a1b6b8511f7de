using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Gulls along the promenade: where flocks come from, where they settle, where they go next,
    /// and what sends them off.
    /// </summary>
    public sealed partial class SwingSeagulls : MonoBehaviour,
        SwingAnimals.IFlock, SwingAnimals.IFlockDrawn, SwingAnimals.IFlockApart
    {
        // a new flock, and it arrives already doing what it's there for — not flying in and descending
        bool NewWanderers(Vector3 player)
        {
            // Six times in ten the coast point must be in view; if that finds none, any direction
            // is tried once more before giving up.
            int cp = CoastPick(player, 30f, 200f, UnityEngine.Random.value < 0.6f ? _cosHalf : -2f, 0f);
            if (cp < 0) cp = CoastPick(player, 30f, 200f, -2f, 0f);
            if (cp < 0) return false;
            var f = TakeFlock(); f.wander = true; f.coast = cp;
            f.driftI = cp; f.driftT = UnityEngine.Random.value;
            f.offshore = UnityEngine.Random.Range(ScareFast, 80f);
            // drift has a random sign and a size between GapGround and 2; its sign also picks
            // which side the flock flies in from.
            f.drift = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(GapGround, 2f);
            Vector2 end = CoastAt(cp, f.driftT) + OutAt(cp, f.driftT) * f.offshore;
            f.rallyY = _promTop + UnityEngine.Random.Range(MaxSpeed, 40f);
            f.rally = V3(end, f.rallyY);      // back by the front, at a height of its own
            f.radius = UnityEngine.Random.Range(22f, 40f);
            f.lift = UnityEngine.Random.Range(0.6f, 1f);

            f.outward = V3(_out[cp], 0f); f.site = Site.Water; f.patch = f.rally;
            int n = UnityEngine.Random.Range(3, 13);          // can be just a handful
            Vector3 perp = new Vector3(-_out[cp].y, 0f, _out[cp].x) * Mathf.Sign(f.drift);
            // The flock starts well off to one side of its rally point and somewhat out to sea, so
            // it is seen flying in.
            Vector3 pos = f.rally - perp * UnityEngine.Random.Range(170f, Range) + f.outward * UnityEngine.Random.Range(10f, 50f);
            pos.y = f.rally.y + UnityEngine.Random.Range(-4f, 10f);
            Vector3 dir = Flat(f.rally - pos).normalized;
            // The cluster widens slowly with size: 3 birds spread about 7.5, 12 birds about 10.9.
            float spread = 4f + Mathf.Sqrt(n) * 2f;
            for (int i = 0; i < n; i++)
            {
                var b = MakeBird(PickSpecies(), f.shadows);
                // clustered behind the flock's lead while it's still inbound, not fanning across the whole sky
                Vector3 off2 = UnityEngine.Random.insideUnitSphere * spread; off2.y *= 0.4f;
                b.pos = pos + off2;
                b.vel = dir * Cruise + UnityEngine.Random.insideUnitSphere * 0.6f;
                b.airborne = true; b.landed = false; b.fold = 0; b.wb.phase = UnityEngine.Random.value;
                b.sitW = b.legW = 0; b.wet = true;
                b.slot = f.rally;
                b.nextFlap = Time.time + UnityEngine.Random.Range(1f, 8f);
                f.birds.Add(b);
            }
            PickLeaders(f);
            f.threat = pos - dir * 10f; f.hasDest = false; f.dest = f.rally;
            f.circleDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            f.state = State.Travel; f.t = 2f;
            Roofs(f, pos, f.rally);
            f.c = Centre(f); _flocks.Add(f);
            Said(f, player, "wandering the front, over the water");
            return true;
        }

        // same idea at the railing: a flock coming to hang over the seawall
        bool NewKiter(Vector3 player)
        {
            Vector2 wind = WindFrom();
            for (int k = 0; k < 6; k++)
            {
                // The first four tries demand a coast point in view and a face turned into the
                // wind; the last two accept any.
                int cp = CoastPick(player, 25f, 160f, k < 4 ? _cosHalf : -2f, 0f);
                // CoastPick finding nothing is not retried with looser terms; the whole attempt
                // ends.
                if (cp < 0) return false;
                if (k < 4 && Vector2.Dot(_out[cp], wind) < 0.15f) continue;
                float ri = UnityEngine.Random.value;
                Vector2 e = RailAt(cp, ri), oRail = OutAt(cp, ri);
                var spot = V3(e + oRail * UnityEngine.Random.Range(2f, 7f), _railTop + UnityEngine.Random.Range(4f, SpawnMin));
                bool busy = false;                          // nobody else's there now or already heading there
                for (int i = 0; i < _flocks.Count; i++)
                    if ((_flocks[i].toKite || _flocks[i].state == State.Kite) && FlatSq(_flocks[i].hover - spot) < 225f) { busy = true; break; }
                if (busy) continue;

                var f = TakeFlock();
                f.coast = cp; f.site = Site.Rail; f.outward = V3(oRail, 0f);
                f.hover = spot; f.patch = spot; f.toKite = true;
                // Four in five kiter flocks are a single bird; the rest have 2 or 3.
                int n = UnityEngine.Random.value < 0.8f ? 1 : UnityEngine.Random.Range(2, 4);
                Vector3 perp = new Vector3(-oRail.y, 0f, oRail.x) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                Vector3 sky = spot + perp * UnityEngine.Random.Range(80f, 140f) + f.outward * UnityEngine.Random.Range(10f, 30f);
                sky.y = spot.y + UnityEngine.Random.Range(0f, 8f);
                for (int i = 0; i < n; i++)
                {
                    var b = MakeBird(PickSpecies(), f.shadows);
                    b.pos = sky + UnityEngine.Random.insideUnitSphere * 3f;
                    b.vel = (spot - sky).normalized * Cruise; b.airborne = true; b.landed = false; b.fold = 0;
                    b.wb.phase = UnityEngine.Random.value;  // flock members mustn't bob in step
                    b.sitW = b.legW = 0;
                    // The first bird holds the spot itself; the others line up beside it, each
                    // further out along the railing.
                    b.kiteOff = i == 0 ? Vector3.zero : perp * (i * UnityEngine.Random.Range(5f, 9f)) + Vector3.up * UnityEngine.Random.Range(-1.5f, GapWater);
                    b.nextFlap = Time.time + UnityEngine.Random.Range(2f, 6f);
                    f.birds.Add(b);
                }
                PickLeaders(f);
                f.rally = spot; f.dest = spot; f.hasDest = false; f.lift = 0.6f;
                f.threat = sky - perp * 10f;
                f.state = State.Travel; f.t = 2f;
                Roofs(f, sky, spot);
                f.c = Centre(f);
                _flocks.Add(f);
                Said(f, player, "coming to hang over the seawall");
                return true;
            }
            return false;
        }

        // gulls belong where you're looking: a fresh flock is seated where the camera's aim lands,
        // on the water, a pier deck, a front roof, the beach or the rail.
        bool Crosshair(Vector3 player)
        {
            if (!Aim(ViewMax, out Vector3 p, out bool water)) return false;
            // Too far or too close to the player both refuse, so a flock never appears underfoot
            // or past view range.
            if (Flat(p - player).magnitude is > ViewMax or < SpawnMin) return false;
            if (Taken(null, p, 30f)) return false;     // another flock already has that site

            int cp = CoastNear(p.x, p.z, out float d);
            Site site;
            if (water)
            {
                // Water sites must be between 8 and 140 from the nearest coast point; land sites
                // within 70.
                if (d is < 8f or > 140f) return false;
                site = Site.Water;
            }
            else
            {
                if (d > 70f) return false;
                int box2 = SwingPigeons.BoxAt(p);
                int pier = -1;
                var piers2 = SwingWaterfront.Piers;
                for (int i = 0; i < piers2.Count; i++)
                    if (OnDeck(piers2[i], p, 0.5f) && Mathf.Abs(p.y - piers2[i].centre.y) < 1f) { pier = i; break; }
                // A point on a pier deck within 1 of the deck height counts as pier; four in five
                // sit on it, the rest hang.
                if (pier >= 0) site = UnityEngine.Random.value < 0.8f ? Site.Pier : Site.PierHang;
                else if (box2 >= 0 && _front.Contains(box2)) site = Site.Roof;
                else if (d < 18f) site = UnityEngine.Random.value < 0.6f ? Site.Beach : Site.Rail;
                else return false;
            }
            if (!MakeRoom(11)) return false;
            var f = TakeFlock();
            bool placed = water ? WaterSite(f, cp, 0f, WantFor(Site.Water), p, player, 0f, 40f, 12f, true, p)
                                : PlaceAt(f, site, p, player, 0f, 35f, -2f, 12f, -1);
            // A water site sizes the flock from the slots it found, so the want set by WantFor is
            // replaced before n is taken.
            if (water) f.want = f.slots.Count;   // a sea flock is as many as there's room for, not a random count
            int n = Mathf.Min(f.slots.Count, f.want);
            // A flock taken but not used goes back on the spare stack, so nothing is added to
            // _flocks on failure.
            if (!placed || n < 1) { _spareFlocks.Push(f); return false; }
            Sit(f, n);
            f.c = Centre(f);
            _flocks.Add(f);
            Said(f, player, "where he looks,");
            return true;
        }

        // what the cast hits: the sea plane or a collider, whichever is nearer along the view.
        bool Aim(float range, out Vector3 p, out bool water)
        {
            p = Vector3.zero; water = false;
            float sea = SeaY;
            float tSea = float.MaxValue;
            // The sea plane counts only when looking down by more than a sliver and the eye is
            // above it; tSea is the distance along the view, e.g. eye 10 above the sea with _fwd.y
            // -0.5 gives 20.
            if (_fwd.y < -0.02f && _eye.y > sea) tSea = (_eye.y - sea) / -_fwd.y;
            bool h = SwingPigeons.AimHit(_eye, _fwd, range, out Vector3 hit);
            float tH = h ? (hit - _eye).magnitude : float.MaxValue;
            // The sea wins only when it is nearer than any collider and inside range; a sea point
            // that falls over land is refused rather than falling back to the collider hit.
            if (tSea < tH && tSea < range) { p = _eye + _fwd * tSea; if (SwingOcean.IsLand(p.x * U, p.z * U)) return false; water = true; return true; }
            if (!h) return false;
            p = hit; return true;
        }

        // a shot out over the sea startles whatever sits where it lands — same cast as Crosshair.
        void ShotAtSea()
        {
            if (Aim(420f, out Vector3 p, out bool water) && water) Startle(p, 14f);
        }

        // room for another sitting flock: under max sitting flocks there always is; otherwise the sitting
        // flock furthest behind the camera is retired, unless it can be seen.
        bool MakeRoom(int max)
        {
            int sat = 0;
            for (int i = 0; i < _flocks.Count; i++) if (Sits(_flocks[i])) sat++;
            if (sat < max) return true;

            int old = -1; float score = float.MinValue;
            for (int i = 0; i < _flocks.Count; i++)
            {
                var f = _flocks[i];
                if (!Sits(f)) continue;

                Vector3 v = f.c - _eye; float d = v.magnitude;
                // behind runs from -1 straight ahead to 1 straight behind; within 1 unit of the
                // eye it is left at 0 so the divide stays sane.
                float behind = d > 1f ? -Vector3.Dot(v / d, _fwd) : 0f;
                // Being behind weighs double against distance: a flock straight behind at half
                // ViewMax scores 2.5, one straight ahead at ViewMax scores 0.
                float s = behind * 2f + (d / ViewMax);
                if (s > score) { score = s; old = i; }
            }
            // Only the worst-placed flock is tried; if that one is seen, no room is made this
            // time, even when another could go.
            if (old < 0 || Seen(_flocks[old].c)) return false;   // every flock's out in the open and being watched: skip this one
            Retire(old);
            return true;
        }

        // now and then a sitting flock in front of the camera takes off on its own.
        void Show()
        {
            if (Time.time < _showAt || !_viewOk) return;
            _showAt = Time.time + UnityEngine.Random.Range(25f, 50f);
            Flock best = null;
            float bestS = float.MaxValue;
            for (int i = 0; i < _flocks.Count; i++)
            {
                var f = _flocks[i];
                if (!Sits(f)) continue;
                Vector3 v = f.c - _eye; float d = v.magnitude;
                // Only flocks between 30 and 160 away and well inside the view cone qualify; the
                // random 40 keeps the nearest from always being chosen.
                if (d < 30f || d > 160f || Vector3.Dot(v / d, _fwd) < _cosHalf + 0.1f) continue;
                float s = d + UnityEngine.Random.value * 40f;
                if (s < bestS) { bestS = s; best = f; }
            }
            // The scare comes from just seaward of the flock, so it lifts away from the water side
            // toward its rally.
            if (best != null) Scatter(best, best.c - best.outward * 6f);
        }

        // a sitting flock moves on: to a new site near the player (toHim) or near where it is.
        // False when nowhere was found; the flock then stays a while longer.
        bool Depart(Flock f, Vector3 player, bool toHim)
        {
            Vector3 c = toHim ? player : f.c;
            float floor = toHim ? ScareFast : 30f;
            float ce = toHim ? 176f : 180f;
            // A flock tends to change element: from water it goes to land 65% of the time, from
            // land to water 55%.
            Site go = f.site == Site.Water ? (UnityEngine.Random.value < 0.65f ? PickLand() : Site.Water)
                                           : (UnityEngine.Random.value < 0.55f ? Site.Water : PickLand());
            // first the chosen kind of site, often in view
            bool flew = PlaceAt(f, go, c, player, floor, ce, UnityEngine.Random.value < 0.6f ? _cosHalf : -2f, MaxSpeed, f.birds.Count);
            // then anywhere on the water
            if (!flew && !PlaceAt(f, Site.Water, c, player, floor, ce, -2f, MaxSpeed, f.birds.Count))
            { f.dwellUntil = Time.time + 30f; return false; }
            SendTo(f);
            return true;
        }

        // every way out of a site goes through here — the patch is the destination.
        void SendTo(Flock f)
        {
            Vector3 cur = f.c, fin = f.patch;

            Vector3 bump = Flat(fin - cur);
            bump = bump.sqrMagnitude > 0.01f ? bump.normalized : Vector3.forward;
            f.hasDest = true; f.dest = fin;
            f.wander = false; f.toKite = false;
            // The circling point sits 10 to 16 above the highest of the target, the flock and the
            // promenade top, so the path clears the front.
            f.rally = new Vector3(fin.x, Mathf.Max(new[] { fin.y, cur.y, _promTop }) + UnityEngine.Random.Range(10f, 16f), fin.z);
            f.radius = UnityEngine.Random.Range(16f, 26f);
            f.threat = cur - bump * 10f;
            f.lift = 0.3f;
            Roofs(f, cur, fin);
            bool air = false;
            for (int i = 0; i < f.birds.Count; i++) if (f.birds[i].airborne && !f.birds[i].landed) { air = true; break; }
            // If any bird is already in the air, takeoff is not restarted; only the flight timer
            // is set.
            if (!air) TakeOff(f); else f.t = 2f;
            f.state = State.Travel;
        }

        // the flock heads straight out to sea and is gone.
        void Leave(Flock f)
        {
            Vector3 c = f.c, o = V3(_out[f.coast], 0f);
            f.rally = c + o * UnityEngine.Random.Range(350f, 450f) + Vector3.up * UnityEngine.Random.Range(25f, 45f);
            f.hasDest = false; f.wander = false; f.toKite = false; f.climbing = false;
            f.lift = 0.4f; f.threat = c - o * 10f;
            bool air = false;
            for (int i = 0; i < f.birds.Count; i++)
            { var b = f.birds[i]; b.kite = false; if (b.airborne && !b.landed) air = true; }
            // Kites are cleared first so no bird keeps hovering while the flock leaves.
            if (!air) TakeOff(f); else f.t = 0f;
            f.state = State.Leave;
            Roofs(f, c, f.rally);  // a scared flock otherwise lifts straight through its roof
        }

        public static void Disturb(Vector3 at, float radius) { if (_instance != null) _instance.Startle(at, radius); }
        void Startle(Vector3 at, float radius)
        {
            // The scare reaches 30% beyond the given radius, and only seated, floating or kiting
            // flocks react.
            float r2 = radius * 1.3f;
            for (int i = 0; i < _flocks.Count; i++)
            {
                var f = _flocks[i];
                if ((f.state is State.Perched or State.Float or State.Kite) && NearestSq(f, at) < r2 * r2)
                {
                    // a kite flock you scare peels off (PeelOff) rather than scattering
                    if (f.state == State.Kite) PeelOff(f, at, scared: true);
                    else Scatter(f, at);
                }
            }

            // and from much further out, a simpler disturbance
            FarDisturb(at, radius * 2f);
        }

        void Step(Flock f, Vector3 player, Vector3 pv, bool shot, float dt)
        {
            f.t += dt; f.c = Centre(f);
            Vector3 v0 = f.c - _eye;
            float looks = SwingCritterView.Looks(v0.magnitude);

            if ((f.state == State.Perched || f.state == State.Land) && f.perch >= 0) FollowPerch(f);
            switch (f.state)
            {
                case State.Perched:
                case State.Float:
                case State.Wait:
                    float dist = Mathf.Sqrt(NearestSq(f, player));
                    // only a sprint scares from further off; anyone this close always does
                    bool galloping = new Vector2(pv.x, pv.z).magnitude > 9f || pv.magnitude > 12f;
                    // A shot scares any resting flock whose centre is within 70; a lost flock
                    // scatters from just seaward of itself.
                    if (dist < 8f || (galloping && dist < ScareFast) || (shot && (f.c - player).sqrMagnitude < 70f * 70f) || f.lost)
                        Scatter(f, f.lost ? f.c - f.outward * 5f : player);
                    else if (Time.time > f.dwellUntil && Depart(f, player, false)) { }
                    else
                    {
                        // 17.6 is a warning ring outside the 8 that scatters: close enough to call
                        // out, not to flee.
                        if (dist < 17.6f && Time.time >= f.alarmAt && f.birds.Count > 0)
                        {
                            f.alarmAt = Time.time + UnityEngine.Random.Range(6f, 11f);
                            var ab = f.birds[UnityEngine.Random.Range(0, f.birds.Count)];
                            if (Heard(ab.pos, 40f, 12f)) SwingSfx.Animal("gull_alarm", ab.pos, GapGround, 12f, Mathf.Clamp(1f / Mathf.Max(0.5f, ab.size), 0.92f, 1.1f), -1f);
                        }
                        // idling and calls only where they can be seen
                        if (looks < 150f)
                        {
                            for (int i = 0; i < f.birds.Count; i++)
                                Idle(f.birds[i], f, dt);
                            if (Time.time >= f.callAt && f.birds.Count > 0)
                            {
                                // Floating flocks call at intervals scaled by GapWater.
                                f.callAt = Time.time + UnityEngine.Random.Range(4f, 12f) * (f.state == State.Float ? GapWater : 1f);
                                var cb = f.birds[UnityEngine.Random.Range(0, f.birds.Count)];
                                if (cb.floating) { if (Heard(cb.pos, 60f, 18f)) SwingSfx.GullCall(cb.pos); }
                                else if (cb.act != 5) { cb.act = 5; cb.actT = 0f; cb.actLen = UnityEngine.Random.Range(1.6f, 2.3f); cb.called = false; }
                            }
                        }
                    }
                    break;
                case State.Kite: Kite(f, player, pv, shot, dt); break;
                default: Fly(f, player, dt); break;
            }

            // a seated flock poses for a short while after it settles, and after that only while it can be seen
            bool posed = f.state is State.Perched or State.Float;
            // float.MaxValue marks that the pose window has not started, so it is set on the first
            // seated frame.
            if (!posed) f.poseUntil = float.MaxValue;                       // next time it holds, hold from then
            else if (f.poseUntil == float.MaxValue) f.poseUntil = Time.time + GapWater;   // first frame seated
            bool seen = looks < 150f;
            bool floaters = f.state == State.Float && looks < 300f && Seen(f.c);
            if (!posed || Time.time < f.poseUntil || seen || floaters)
                for (int i = 0; i < f.birds.Count; i++)
                    Pose(f.birds[i], f, dt, looks < 70f);
        }

        // a scare: the flock lifts and circles off the coast, to the side away from the threat.
        void Scatter(Flock f, Vector3 from)
        {
            f.state = State.Scatter; f.t = 0f; f.threat = from;
            f.hasDest = false; f.wander = false; f.toKite = false; f.lost = false; f.climbing = false;
            Vector3 c = f.c;
            // A threat on the flock's own centre gives no direction, so the flock uses its outward
            // direction instead.
            Vector3 dir = Flat(c - from); if (dir.sqrMagnitude < 0.01f) dir = f.outward; dir.Normalize();
            Vector2 o = _out[f.coast]; var outv = V3(o, 0f);
            // perp is flipped to the side the flock is fleeing toward, so the rally lies away from
            // the threat along the coast.
            Vector3 perp = new Vector3(-o.y, 0f, o.x); if (Vector3.Dot(perp, dir) < 0) perp = -perp;
            f.rally = V3(_coast[f.coast], 0f) + outv * UnityEngine.Random.Range(22f, 45f) + perp * UnityEngine.Random.Range(10f, 35f);
            f.rally.y = Mathf.Max(c.y, _promTop) + UnityEngine.Random.Range(12f, 22f);
            f.radius = UnityEngine.Random.Range(18f, 30f);
            f.circleFor = UnityEngine.Random.Range(6f, 12f);
            f.lift = 0.3f;
            Roofs(f, c, f.rally);
            // The rally is raised to at least 10 above any roof under it.
            f.rally.y = Mathf.Max(f.rally.y, RoofUnder(f, f.rally.x, f.rally.z) + 10f); // above everything on the way if there's anything up there
            TakeOff(f);
        }

        // Anyone still on the ground lifts, each at its own moment — nobody teleports, and
        // nobody stays.
        void TakeOff(Flock f)
        {
            // Only a flock without a destination counts as alarmed.
            f.t = 0; f.alarm = !f.hasDest;
            f.flaps = 0; f.lands = 0;        // a new flight's budget, not one carried over
            f.circleDir = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector2 wind = WindFrom(); var w3 = new Vector3(wind.x, 0, wind.y);
            for (int i = 0; i < f.birds.Count; i++)
            {
                var b = f.birds[i];
                float d = (b.pos - f.threat).magnitude;
                // a scared flock lifts quickly, the birds nearest the threat first
                b.launchAt = f.hasDest ? UnityEngine.Random.Range(0f, 1.6f)
                                       : UnityEngine.Random.Range(0f, 0.45f)
                                         + Mathf.Clamp01((d - 6f) / 30f) * 0.6f;
                b.landed = false; b.bank = 0; b.flare = 0; b.kite = false;
                b.flapFor = UnityEngine.Random.Range(1.4f, 2.4f); b.nextFlap = Time.time + UnityEngine.Random.Range(3f, 7f);
                b.act = 0; b.headYawTo = 0; b.headPitchTo = 0;
                if (b.floating)
                {
                    Vector3 away = Flat(b.pos - f.threat); away = away.sqrMagnitude > 0.01f ? away.normalized : f.outward;
                    // Floating birds run across the water before lifting, away from the threat and
                    // partly into the wind; with no clear direction they run straight away.
                    Vector3 d2 = away + w3 * 0.8f;     // quartering into the wind
                    b.runDir = d2.sqrMagnitude > 0.01f ? d2.normalized : away;
                    b.run = b.runLen = UnityEngine.Random.Range(0.55f, 1.05f);
                }
                else b.run = 0f;
            }
            PickLeaders(f);
            // a big flock lifting is a noticeable scuffle
            if (Heard(f.c, 70f, 18f))
            {
                SwingSfx.GullsTakeOff(f.c);
                // Over 16 birds, a second takeoff sound is played slightly offset.
                if (f.birds.Count > 16) SwingSfx.GullsTakeOff(f.c + UnityEngine.Random.insideUnitSphere * 3f);
                f.callAt = Time.time + UnityEngine.Random.Range(0.3f, 1f);
            }
        }
    }
}
