/*
 * Manages the bystander crowd: choosing each walker's route, deciding when to hold it at a kerb,
 * retiring and recycling walkers and corpses, and advancing the whole cast every frame. Update
 * merges posted walkers into _civs, counts the walkers already routed, then walks each slot in
 * turn. Each slot goes through a budget test, a spawn attempt (park, then crossing, then ordinary
 * route), a rig build capped at four per frame, an AI step and presentation. Walker positions are
 * kept in the U-scaled space, so transform positions are multiplied by U and divided back. A
 * following client skips all of that and mirrors the host in FollowTheHost, and posted walkers
 * follow their own show/hide rules in TickPosted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{

public sealed partial class SwingBystanders : MonoBehaviour
{
    /// <summary>
    /// Tests whether the player is inside an axis-aligned box centred on x 0, z −950 in U-scaled
    /// space, with half-extents 1070 and 1175. Example: a scaled position (500, y, 100) gives |500|
    /// &lt; 1070 and |100 + 950| = 1050 &lt; 1175, so it returns true.
    /// </summary>
    public static bool NearTimesSquare()
    {
        if (Instance == null || !Instance._playerT) return false;
        Vector3 p = Instance._playerT.position * U;
        return Mathf.Abs(p.x - 0f) < 1070f && Mathf.Abs(p.z + 950f) < 1175f;
    }
    /// <summary>
    /// Rejects a polyline if any sampled XZ point fails SpotOk or the blocker test, with each
    /// sample's height taken from the street surface. A single point or an empty array never enters
    /// the loop and passes. Shared segment endpoints are sampled twice.
    /// </summary>
    static bool RouteClear(Vector3[] pts)
    {
        for (int s = 0; s + 1 < pts.Length; s++)
        {
            Vector3 a = pts[s], b = pts[s + 1];
            float len = Mathf.Sqrt((b.x - a.x) * (b.x - a.x)
                                 + (b.z - a.z) * (b.z - a.z));
            // Samples are at most 5 units apart, and Max(1, …) keeps a zero-length segment from
            // dividing by zero in t. Example: a 12-unit segment gives ceil(2.4) = 3 steps, so
            // samples fall at t = 0, 1/3, 2/3 and 1, about 4 units apart.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 5f));
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                float x = Mathf.Lerp(a.x, b.x, t), z = Mathf.Lerp(a.z, b.z, t);
                float y = SwingCityBoxes.StreetSurfaceHeightAt(x, z);
                /* Radius 3 is the walker's planning radius. */
                if (!SpotOk(x, z, y)
                    || SwingWalkBlockers.Blocked(x, z, y, 3f, true)) return false;
            }
        }
        return true;
    }

    /* ------------- frontage routes ------------- */
    static Vector3[] FrontageRoute(float x0, float z0, float dir,
                                   float side, bool shortFrontage,
                                   float hx, float hz)
    {
        // Builds a four-point U: the route steps out from an inset point to the block edge, walks
        // the whole frontage, then steps back in. With shortFrontage the walk runs along x at z0 +
        // side·hz. Otherwise it runs along z at x0 + side·hx, with dir choosing the walking
        // direction.
        Vector3[] pts;
        if (shortFrontage)
        {
            // Example: hz = 200 gives away = min(86, 60) = 60, so both ends sit at z0 + side·140.
            float away = Mathf.Min(86f, hz * 0.3f);
            pts = new Vector3[] {
                Pt(x0 - dir * hx, z0 + side * (hz - away)),
                Pt(x0 - dir * hx, z0 + side * hz),
                Pt(x0 + dir * hx, z0 + side * hz),
                Pt(x0 + dir * hx, z0 + side * (hz - away)),
            };
        }
        else
        {
            // Example: hx = 100 gives away = min(74, 42) = 42.
            float away = Mathf.Min(74f, hx * 0.42f);
            pts = new Vector3[] {
                Pt(x0 + side * (hx - away), z0 - dir * hz),
                Pt(x0 + side * hx, z0 - dir * hz),
                Pt(x0 + side * hx, z0 + dir * hz),
                Pt(x0 + side * (hx - away), z0 + dir * hz),
            };
        }
        return pts;
    }
    static Vector3 Pt(float x, float z)
    {
        // Every route point is snapped onto the street surface height at its XZ.
        return new Vector3(x, SwingCityBoxes.StreetSurfaceHeightAt(x, z), z);
    }

    /* ------------- crossing routes ------------- */
    /* A route that CROSSES a road at an intersection. */
    bool MakeCrossingRoute(Civ c)
    {
        // Without a player or a traffic system there is no cell to anchor on and no lights to
        // obey, so it fails at once.
        if (!_playerT || SwingTraffic.Instance == null) return false;
        Vector3 s = _playerT.position * U;
        int R = SwingCityBoxes.CityRadius;
        // These are the grid indices of the intersection nearest the player.
        int nx0 = Mathf.RoundToInt(s.x / SwingCityBoxes.CellX);
        int nz0 = Mathf.RoundToInt(s.z / SwingCityBoxes.CellZ);
        // These are half-widths of the sidewalk block, inset by 18 so points stay off its very
        // edge.
        float hw = SwingCityBoxes.SidewalkX * 0.5f - 18f;
        float hz = SwingCityBoxes.SidewalkZ * 0.5f - 18f;
        // It makes up to 20 random attempts and returns false if every one is rejected.
        for (int tries = 0; tries < 20; tries++)
        {
            int gx = NearCell(nx0, -R, R, 2);
            int gz = NearCell(nz0, SwingCityBoxes.GridZMin,
                              SwingCityBoxes.GridZMax, 2);
            float ix = gx * SwingCityBoxes.CellX, iz = gz * SwingCityBoxes.CellZ;
            /* The axis and sign are ROLLED before the geometry. */
            bool overX = Random.value < 0.5f;
            int sgn = Random.value < 0.5f ? -1 : 1;
            int ngx, ngz;
            if (overX) { ngx = gx + sgn; ngz = gz; }
            else { ngx = gx; ngz = gz + sgn; }
            // A neighbour outside the city grid costs the attempt.
            if (ngx < -R || ngx > R || ngz < SwingCityBoxes.GridZMin
                || ngz > SwingCityBoxes.GridZMax) continue;
            float dx = ngx * SwingCityBoxes.CellX, dz = ngz * SwingCityBoxes.CellZ;
            Vector3 a, b, e, f;
            // Across x, all four points share one z line: a sits awayZ (30 to 90) back from the
            // kerb, b sits 0 to 12 from it, e is on the neighbour cell's facing kerb and f is 72
            // past that. Example: with hw 100 and sgn +1, a lies between ix+10 and ix+70 and b
            // between ix+88 and ix+100.
            if (overX)
            {
                // The line is pushed to one side of the intersection centre by hz − 34, plus ±18
                // of jitter.
                float z0 = iz + (Random.value < 0.5f ? -1f : 1f)
                         * (hz - 34f) + Random.Range(-18f, 18f);
                float awayZ = Random.Range(30f, 90f), fromX = Random.Range(0f, 12f);
                a = Pt(ix + sgn * (hw - awayZ), z0);
                b = Pt(ix + sgn * (hw - fromX), z0);
                e = Pt(dx - sgn * hw, z0);
                f = Pt(dx - sgn * (hw - 72f), z0);
            }
            else
            {
                float x0 = ix + (Random.value < 0.5f ? -1f : 1f)
                         * (hw - 26f) + Random.Range(-18f, 18f);
                float awayZ = Random.Range(30f, 90f), fromX = Random.Range(0f, 12f);
                a = Pt(x0, iz + sgn * (hz - awayZ));
                b = Pt(x0, iz + sgn * (hz - fromX));
                e = Pt(x0, dz - sgn * hz);
                f = Pt(x0, dz - sgn * (hz - 72f));
            }
            // The start must be free of vans and subway blockers, the end must be land, and
            // neither kerb point may be inside the park.
            if (SwingVan.PointBlocked(a.x, a.z, 4f)) continue;
            if (SwingSubway.BlocksWalker(a.x, a.z)) continue;
            if (!SwingOcean.IsLand(f.x, f.z)) continue;
            if (SwingCentralPark.IsParkWorld(b.x, b.z)
                || SwingCentralPark.IsParkWorld(e.x, e.z)) continue;
            if (!RouteClear(new Vector3[] { a, b, e, f })) continue;
            /* New walkers appear only out of sight. */
            if (!OutOfSight(a, 1.8f)) continue;
            // crossIndex 1 marks b as the point where HeldAtKerb may hold the walker. The grid
            // cell and overX are recorded so the light lookup uses them rather than re-deriving
            // them from geometry.
            c.route = new Vector3[] { a, b, e, f };
            c.routeIndex = 0; c.routeActive = true; c.routeAge = 0f;
            c.crossIndex = 1; c.crossGx = gx; c.crossGz = gz;
            c.crossAxisZ = overX; c.kerbT = 0f;
            c.pos = a; c.pos.y = SwingCityBoxes.StreetSurfaceHeightAt(c.pos.x, c.pos.z);
            c.hasExit = false;
            c.idleT = 0.1f + Random.value * 0.35f;
            // Atan2(dx, dz) makes facing 0 point along +z.
            c.facing = Mathf.Atan2(b.x - c.pos.x, b.z - c.pos.z);
            return true;
        }
        return false;
    }

    /* The walker is holding at the kerb with the curb point ahead.
     * Compared against the recorded axis, never one reconstructed
     * from the point. */
    bool HeldAtKerb(Civ c)
    {
        // Holding applies only while the walker is heading to its kerb point and a next point
        // exists to cross to.
        if (c.crossIndex < 0 || c.route == null) return false;
        if (c.routeIndex != c.crossIndex) return false;
        if (c.crossIndex + 1 >= c.route.Length) return false;
        SwingTraffic t = SwingTraffic.Instance;
        if (t == null) return false;
        /* A walker that waited too long at the kerb stops waiting. */
        if (c.kerbT > 18f) return false;
        // Any light state other than "red" for the recorded axis holds the walker. On "red" it
        // still holds if a crowd car sits on the first part of the crossing.
        if (t.TlState(c.crossGx, c.crossGz, c.crossAxisZ) != "red") return true;
        // The loop samples t = 0.12, 0.27 and 0.42 along kerb-to-kerb and stops at 0.57.
        Vector3 from = c.route[c.crossIndex], to = c.route[c.crossIndex + 1];
        /* Only the partial legs this crossing actually steps. */
        for (float t01 = 0.12f; t01 <= 0.45f; t01 += 0.15f)
        {
            float x = Mathf.Lerp(from.x, to.x, t01), z = Mathf.Lerp(from.z, to.z, t01);
            if (CrowdCarAt(x, z)) return true;
        }
        return false;
    }

    /* Park bias, returning the SHARE — the caller rolls
     * `rnd() < share && MakeParkRoute(c)`, so the 88% is fixed and
     * only the 0..1 falloff and castDivisor are applied here. */
    float ParkRouteChance()
    {
        // Without a player or any park paths the share is zero.
        if (!_playerT || SwingCentralPark.ParkPaths.Count == 0) return 0f;
        Vector3 s = _playerT.position * U;
        float pw0, pw1, pz0, pz1;
        SwingCentralPark.Bounds(out pw0, out pw1, out pz0, out pz1);
        // Each axis gap is zero when the player is within the park's span on that axis, so d is
        // zero anywhere inside the bounds.
        float gx = Mathf.Max(pw0 - s.x, 0f, s.x - pw1);
        float gz = Mathf.Max(pz0 - s.z, 0f, s.z - pz1);
        float d = Mathf.Sqrt(gx * gx + gz * gz);
        float share = SwingParkPeople.Share;   /* castDivisor branch */
        if (d <= 0f) return 0.88f * share;
        if (d > 620f) return 0f;
        // The chance falls off linearly to zero at 620. Example: a player 310 units east of the
        // park and within its z span gets 0.88 · 0.5 · share = 0.44 · share.
        return 0.88f * (1f - d / 620f) * share;
    }
    /* A 3–5 point stretch walked ALONG one park path in a coherent
     * direction. */
    bool MakeParkRoute(Civ c)
    {
        List<List<Vector2>> paths = SwingCentralPark.ParkPaths;
        if (paths == null || paths.Count == 0) return false;
        // It makes up to 14 attempts on random paths.
        for (int tries = 0; tries < 14; tries++)
        {
            List<Vector2> path = paths[Random.Range(0, paths.Count)];
            if (path == null || path.Count < 6) continue;
            int sgn = Random.value < 0.5f ? -1 : 1;
            int stretch = 3 + Random.Range(0, 3);   /* 3..5 points */
            int step = 2 + Random.Range(0, 3);      /* 2..4 indices apart */
            // Example: stretch 4 and step 3 give span 12, so the path needs at least 14 points or
            // the attempt is skipped.
            int span = stretch * step;
            if (path.Count - span - 1 <= 0) continue;
            // Random.Range on ints excludes its upper bound, so the far end stays on the path.
            // Example: with 20 points and span 12, a forward start lies in 0..6 and ends at most
            // at index 18, and a backward start lies in 12..18 and ends at least at index 0.
            int i0 = sgn > 0
                ? Random.Range(0, path.Count - span - 1)
                : span + Random.Range(0, path.Count - span - 1);
            List<Vector3> pts = new List<Vector3>(stretch + 1);
            bool leftPath = false;
            for (int s = 0; s <= stretch; s++)
            {
                int idx = i0 + sgn * s * step;
                if (idx < 0 || idx >= path.Count) { leftPath = true; break; }
                Vector2 a = path[idx];
                /* Normal from the local segment direction. */
                Vector2 seg = path[Mathf.Min(path.Count - 1, idx + 1)]
                            - path[Mathf.Max(0, idx - 1)];
                float m2 = seg.magnitude;
                // A degenerate segment falls back to +x to avoid dividing by zero.
                if (m2 < 1e-5f) seg = Vector2.right;
                else seg /= m2;
                float off = (Random.value * 2f - 1f) * 5.5f;
                // The point is shifted up to ±5.5 along the perpendicular (seg.y, −seg.x), so
                // walkers do not all tread the centre line.
                pts.Add(Pt(a.x + seg.y * off, a.y - seg.x * off));
            }
            if (leftPath || pts.Count < 2) continue;
            Vector3 start = pts[0];
            // The start is checked for land and vans first, then every point for land and
            // AnchorBlocked, then the whole route with RouteClear.
            if (!SwingOcean.IsLand(start.x, start.z)) continue;
            if (SwingVan.PointBlocked(start.x, start.z, 4f)) continue;
            bool bodyClear = true;
            foreach (Vector3 q in pts)
                if (!SwingOcean.IsLand(q.x, q.z)
                    || SwingOpponentAI.AnchorBlocked(q.x, q.z, 6f))
                { bodyClear = false; break; }
            if (!bodyClear) continue;
            if (!RouteClear(pts.ToArray())) continue;
            /* No start point next to another walking walker. */
            {
                bool ok = true;
                foreach (Civ o in _civs)
                {
                    if (o == c || !o.routeActive) continue;
                    // 324 is 18², so the start is rejected within 18 units of another routed
                    // walker.
                    if ((o.pos - start).sqrMagnitude < 324f) { ok = false; break; }
                }
                if (!ok) continue;
                if (!OutOfSight(start, 1.8f)) continue;
            }
            c.route = pts.ToArray();
            c.routeIndex = 0; c.routeActive = true; c.routeAge = 0f;
            c.pos = start; c.hasExit = false;
            c.idleT = 0.12f + Random.value * 0.45f;
            if (c.route.Length > 1)
                c.facing = Mathf.Atan2(c.route[1].x - c.pos.x,
                                       c.route[1].z - c.pos.z);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A ragdolling or held walker is refused and the method reports false. Otherwise every
    /// routing, crossing and reaction state is reset, the walker gets a fresh spawn delay and its
    /// rig is hidden.
    /// </summary>
    bool Retire(Civ c, bool quick = false)
    {
        if (c.state == "ragdoll") return false;
        if (SwingCombatWeb.HeldCountFor(c) > 0) return false;
        EndDoing(c);
        c.routeActive = false; c.routePanic = false; c.hasFlee = false;
        ClearReactions(c);
        c.state = "stand"; c.moveSpeed = 0f; c.crossIndex = -1; c.kerbT = 0f;
        // A quick retire waits 0.8 to 3.6 seconds and a normal one waits 2.5 to 10.
        c.spawnDelay = (quick ? 0.8f : 2.5f) + Random.value * (quick ? 2.8f : 7.5f);
        if (c.mesh != null && c.mesh.root != null)
            SwingFleshDummy.Clear(c.mesh.root);
        if (c.root) c.root.gameObject.SetActive(false);
        return true;
    }

    /* A hunter has obliterated this walker. */
    public static void Obliterated(Civ c, Vector3 at)
    {
        // The kill is credited only if the walker was not already dead, but the alert and removal
        // happen in either case.
        if (Instance == null || c == null) return;
        if (!c.isDead) ByHim(c, true, 1f, "innocent killed", at);
        TriggerAlert(c.pos.x, c.pos.z, 1.7f, 0.8f);
        Devoured(c);
    }

    public static void Devoured(Civ c)
    {
        // When RetireCorpse succeeds it resets isDead to false for reuse. When it refuses a held
        // or carried body, the walker stays marked dead and only its root is deactivated.
        if (Instance == null || c == null) return;
        SwingCombatWeb.ClearTarget(c);
        c.isDead = true;
        /* Through the pool return when there is one. */
        if (!Instance.RetireCorpse(c) && c.root)
            c.root.gameObject.SetActive(false);
    }

    bool CanGo(Civ c)
    {
        // A walker still in a car uses HiddenFromView. One on foot must also be out of sight and
        // more than 45 units from the player horizontally, measured in transform space after
        // dividing by U.
        if (!c.outOfCar) return HiddenFromView(c.pos);
        if (!OutOfSight(c.pos, 1.8f)) return false;
        if (!_playerT) return true;
        Vector3 dv = c.pos / U - _playerT.position;
        dv.y = 0f;
        return dv.sqrMagnitude > 45f * 45f;
    }

    bool CorpseUnseen(Civ c)
    {
        // A visible corpse gets downT set to 0.5 and is not retired this time.
        if (OutOfSight(c.pos, ShutArc)) return true;
        c.downT = 0.5f;
        return false;
    }

    bool RetireCorpse(Civ c)
    {
        /* A carried body is not retired. */
        if (SwingCombatWeb.HeldCountFor(c) > 0 || c.carried) return false;
        EndDoing(c);
        c.routeActive = false; c.routePanic = false; c.hasFlee = false;
        ClearReactions(c);
        c.state = "stand"; c.isDead = false; c.moveSpeed = 0f; c.crossIndex = -1; c.kerbT = 0f;
        c.spawnDelay = 2.5f + Random.value * 7.5f;
        /* A posted walker comes back after 60s. */
        if (c.posted) c.postBackAt = Time.time + 60f;
        if (c.mesh != null && c.mesh.root != null)
            SwingFleshDummy.Clear(c.mesh.root);
        if (c.root) c.root.gameObject.SetActive(false);
        return true;
    }

    private void Update()
    {
        /* The replaying branch returns FIRST. */
        if (SwingReplay.Replaying) return;
        Camera eyeCam = Camera.main;
        _hasEye = eyeCam;
        if (_hasEye) _eye = eyeCam.transform.position * U;
        /* Follower: the local crowd creates nothing and advances
         * nothing; the host's walkers are interpolated onto the rigs. */
        if (SwingNet.Following) { FollowTheHost(); return; }
        UpdateCrowdAlert(Time.deltaTime);
        PrepareFame(Time.deltaTime);
        PrepareGun(Time.deltaTime);
        RefreshCrowdCars();
        RefreshProps();
        // The step is clamped so a long frame advances the crowd by at most 0.033 seconds.
        float dt = Mathf.Min(Time.deltaTime, 0.033f);
        int budget = 4;     /* body constructions per frame */
        _duckBudget = 4;    /* the separate eyeing budget   */
        int limit = VisibleCastLimit;
        /* The authority's street answers every member, capped at Max. */
        if (SwingNet.InRoom && SwingNet.Authority)
            limit = Mathf.Min(Max, limit * SwingNet.Players);
        bool tsq = NearTimesSquare();
        // Near that box every slot below Max may be routed, and the cast limit gains 110.
        int actBudget = tsq ? Max : activeCount;
        if (tsq) limit += 110;
        int wanted = 0;
        // Posted walkers are re-added if missing and are ticked separately below.
        for (int k = 0; k < _posts.Count; k++)
            if (!_civs.Contains(_posts[k])) _civs.Add(_posts[k]);
        // wanted starts as the number of routed, non-posted walkers. It also grows for each idle
        // slot waiting to spawn, so the number of pending spawns plus routed walkers never passes
        // the limit within a frame.
        for (int w = 0; w < _civs.Count; w++)
            if (_civs[w].routeActive && !_civs[w].posted) wanted++;
       // The scope from HoldStill spans the whole walker loop and is disposed when the loop ends,
       // even on an exception.
       using (var hold = SwingTraffic.HoldStill())
       {
        for (int i = 0; i < _civs.Count; i++)
        {
            Civ c = _civs[i];
            if (c.posted) { TickPosted(c, dt, ref budget); continue; }
            // A slot keeps its route if it has one. An idle slot may start one only while it is
            // inside actBudget and under the limit.
            bool wantRoute = i < actBudget && (c.routeActive || wanted < limit);
            if (!wantRoute)
            {
                /* Shut away when a walker leaves the budget. */
                if (c.routeActive && c.state == "stand" && CanGo(c)) Retire(c);
                /* Slots past Max are deleted once they leave the set. */
                if (!c.routeActive && i >= Max
                    && SwingCombatWeb.HeldCountFor(c) == 0)
                {
                    SwingCombatWeb.ClearTarget(c);
                    if (c.root) SwingReplay.Ghost(c.root.gameObject);
                    DiscardSeated(c);
                    --i;
                    continue;
                }
                if (!c.routeActive) { if (c.root) c.root.gameObject.SetActive(false); continue; }
            }
            if (wantRoute && !c.routeActive)
            {
                ++wanted;
                c.spawnDelay = Mathf.Max(0f, c.spawnDelay - dt);
                if (c.spawnDelay <= 0f)
                {
                    // && binds tighter than ||, so the order is: a park roll that tries
                    // SwingParkPeople.Give and then MakeParkRoute, then a crossing roll, then
                    // MakeRoute. If all fail, the slot retries in 0.8 to 2.6 seconds.
                    if (Random.value < ParkRouteChance() && (SwingParkPeople.Give(c) || MakeParkRoute(c)) || (Random.value < crossRouteChance && MakeCrossingRoute(c)) || MakeRoute(c))
                    { if (c.root) c.root.gameObject.SetActive(true); }
                    else c.spawnDelay = 0.8f + Random.value * 1.8f;
                }
            }
            if (!c.routeActive) { if (c.root) c.root.gameObject.SetActive(false); continue; }
            // At most four rigs are built per frame. A walker left without one skips AI and
            // presentation this frame.
            if (c.root == null || RigLost(c))
            {
                if (budget <= 0) continue;
                budget--;
                Build(c);
            }
            if (!c.root.gameObject.activeSelf) c.root.gameObject.SetActive(true);
            /* While this clone holds a body the own-clip stream owns it;
             * the AI step must not run underneath it. */
            if (c.netOwnT > 0f) c.netOwnT -= dt;
            else StepAI(c, dt);
            Present(c, dt);
        }
       }
    }

    /* The following half of the crowd. The host's walkers are
     * interpolated onto the local rigs. */
    void FollowTheHost()
    {
        float dt = Mathf.Min(Time.deltaTime, 0.033f);
        int budget = 4;
        // Host state is applied to all slots before the loop reads them.
        SwingNet.FollowCivs(_civs, dt);
        for (int i = 0; i < _civs.Count; i++)
        {
            Civ c = _civs[i];
            // A routed, on-foot slot past Max with a live rig is stepped and retired locally, not
            // taken from the host.
            if (i >= Max && c.outOfCar && c.routeActive && c.root)
            {
                StepAI(c, dt);
                if (c.state == "stand" && CanGo(c)) Retire(c);
                if (c.routeActive) Present(c, dt);
                continue;
            }
            if (i >= Max || !c.routeActive)
            {
                if (c.root && c.root.gameObject.activeSelf)
                {
                    c.root.gameObject.SetActive(false);
                    /* A retired body's own-clip clones go with it. */
                    if (c.mesh != null && c.mesh.root != null)
                        SwingFleshDummy.Clear(c.mesh.root);
                    c.netOwnT = 0f;
                }
                continue;
            }
            if (c.root == null || RigLost(c))
            {
                if (budget <= 0) continue;
                budget--;
                Build(c);
            }
            if (!c.root.gameObject.activeSelf) c.root.gameObject.SetActive(true);
            // While a local hunter holds the body, the slot stays locally owned for at least 0.25
            // seconds and the claim is renewed every frame.
            if (SwingCombatWeb.HeldCountFor(c) > 0)
            {
                c.netOwnT = Mathf.Max(c.netOwnT, 0.25f);
                SwingNet.CivHeld(c);   /* keep the host's claim alive */
            }
            // While locally owned, the slot runs its own AI and is kept routed regardless of host
            // state.
            if (c.netOwnT > 0f)
            {
                c.netOwnT -= dt;
                StepAI(c, dt);   /* local AI steps locally */
                c.routeActive = true;
            }
            Present(c, dt);
        }
    }

    /* A remote hunter's hit, only for a walker THIS client knows is
     * alive. */
    public static void HitById(int id, float nx, float nz, float force,
                               float up, bool lethal, bool head,
                               int hurtJoint, bool floored)
    {
        SwingBystanders s = Instance;
        // A slot whose stored id differs from the index, or that is not routed, ignores the hit.
        if (s == null || id < 0 || id >= s._civs.Count) return;
        Civ c = s._civs[id];
        if (c == null || c.id != id || !c.routeActive) return;
        Hit(c, nx, nz, force, up, lethal, head,
            hurtJoint, floored, null);
    }

    private void TickPosted(Civ c, float dt, ref int budget)
    {
        bool return_ = false;
        if (_playerT)
        {
            Vector3 pw = SwingDetailFocus.Near(_playerT.position) * U;
            float dx = c.postPos.x - pw.x, dz = c.postPos.z - pw.z;
            float d2 = dx * dx + dz * dz;
            // The conditional binds looser than &&. An active walker stays within 1700 units or
            // while seen. An inactive one returns within 1500, and only out of sight if it was
            // retired far away. The gap between 1500 and 1700 stops flicker at the border.
            return_ = c.routeActive
                ? (d2 < 1700f * 1700f || !OutOfSight(c.pos, 1.8f))
                : (d2 < 1500f * 1500f)
                && (!c.farOff || OutOfSight(c.postPos, 1.8f));
        }
        if (c.mark) return_ = true;
        // The walker stays hidden until postBackAt, or while it should not return and is standing.
        if (Time.time < c.postBackAt
            || (!return_ && c.state == "stand"))
        {
            // farOff makes a later return wait until the post is out of sight, so the walker does
            // not pop in view.
            if (!return_ && Time.time >= c.postBackAt)
                c.farOff = true;   /* retired while far away */
            c.routeActive = false;
            if (c.root && c.root.gameObject.activeSelf) c.root.gameObject.SetActive(false);
            return;
        }
        if (!c.routeActive)
        {
            /* A returning walker reappears at its authored marker. */
            c.routeActive = true; c.farOff = false;
            c.pos = c.postPos; c.facing = c.postFacing;
            c.state = "stand"; c.isDead = false; c.moveSpeed = 0f; c.panicT = 0f;
            c.routePanic = false; c.hasFlee = false;
        }
        if (c.root == null || RigLost(c))
        {
            if (budget <= 0) return;
            budget--;
            Build(c);
        }
        if (!c.root.gameObject.activeSelf) c.root.gameObject.SetActive(true);
        if (c.floors)
        {
            // The finally block resets WalkFloors even if StepAI throws, so the flag never stays
            // on for other walkers.
            SwingCityBoxes.WalkFloors = true;
            try { StepAI(c, dt); }
            finally { SwingCityBoxes.WalkFloors = false; }
            /* A standing walker on a floor is re-grounded every frame. */
            if (c.state == "stand")
                c.pos.y = SwingCityBoxes.StandHeightAt(c.pos.x, c.pos.z, c.pos.y);
        }
        else StepAI(c, dt);
        Present(c, dt);
    }
}

}
