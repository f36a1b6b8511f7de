/*
 * Builds the sea's modules, steps them each frame, reopens them and drops them: the reef, the fish
 * schools, the cast, the show, the light and the sound, with the route's geometry helpers and the
 * sharks' lanes at the end. Most modules follow the same pattern: a Build taking the sea
 * transform, a Step taking dt, a Reset that reopens the scene, and a Forget exit hook that nulls
 * what was kept. The Steps share sea-wide state such as SeaHush, SeaZone and SeaRevealAge. Every
 * Build times itself and ends in one log line, which becomes a warning when its checks fail.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.InputSystem;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ── THE REEF, BUILT ──────────────────────────────────────

        private static void ReefBuild(Transform sea)
        {
            // Start time for the build log; the lay-out, mesh and check phases are all measured
            // from here.
            float t0 = Time.realtimeSinceStartup;
            Shader sh = SeaShader("Swing/SeaReef");
            // Without the reef shader, or without a root to hang it on, nothing is built and
            // nothing is logged.
            if (sh == null) return;
            Transform root = SeaRoot("reef");
            if (root == null) return;
            ReefPalette();
            // Whether the bed's mesh was read decides where pieces stand and whether the closing
            // line is a plain log.
            bool bed = ReefReadBed(sea);
            // The piece lists and every counter are zeroed so that a rebuild's log counts only
            // this build.
            _reefPieces.Clear(); _reefSpots.Clear();
            _reefScatterTried = _reefBudget = _reefRoom = _reefSand
                = _reefWall = _reefSteep = _reefKept = 0;
            // The thinnest width starts at 99 m so that the first measured feature replaces it.
            _reefThinBad = 0; _reefThinnest = 99f;
            _reefPore = SeaOwn(Paint(128, 128, ReefPorePixel, false, true));
            _reefPore.name = "DamReefPores";
            _reefHardMat = SeaOwn(new Material(sh) { name = "DamReefHard" });
            _reefSoftMat = SeaOwn(new Material(sh) { name = "DamReefSoft" });
            // Both materials share the pore texture and these four shader settings; only sway and
            // cull differ below.
            foreach (Material m in new[] { _reefHardMat, _reefSoftMat })
            {
                m.SetTexture("_MainTex", _reefPore);
                m.SetFloat("_Lift", 1.1f);
                m.SetFloat("_CausticK", 1f);
                m.SetFloat("_Drain", 0.6f);
                m.SetFloat("_Glow", 1f);
            }
            // Only the soft material sways; the hard one gets _Cull 2 and the soft 0, values the
            // shader reads as it defines them.
            _reefHardMat.SetFloat("_Sway", 0f);
            _reefHardMat.SetFloat("_Cull", 2f);
            _reefSoftMat.SetFloat("_Sway", 1f);
            _reefSoftMat.SetFloat("_Cull", 0f);
            ReefLayDoor();
            ReefLayRhythm();
            ReefLayCanyon(true);
            ReefLayCanyon(false);
            ReefLayFlat();
            ReefLayRampart();
            ReefLayLip();
            ReefLayGate(true);
            ReefLayGate(false);
            ReefLaySouthWall();
            ReefLayCliff();
            // Pieces laid so far are the named features; the counts below are taken as differences
            // of the list's length after each stage.
            int named = _reefPieces.Count;
            ReefLayFringe();
            ReefLayCollars();
            int fringe = named;
            int collars = _reefPieces.Count - named;
            ReefScatter();
            // Scattered is what ReefScatter added. For example, 40 named and 12 collar lobes, then
            // a list of 90 after scattering, gives 38.
            int scattered = _reefPieces.Count - fringe - collars;
            int withFar = _reefPieces.Count;
            if (ReefFarOn) ReefLayFar();
            int far = _reefPieces.Count - withFar;
            float tLay = Time.realtimeSinceStartup;
            // Pieces are emitted in ascending off order, and the budget check cuts whichever piece
            // overflows, so this order decides which pieces survive when space runs short.
            _reefPieces.Sort((a, b) => a.off.CompareTo(b.off));
            SeaMesh hardHall = new SeaMesh(), hardTube = new SeaMesh();
            SeaMesh softHall = new SeaMesh(), softTube = new SeaMesh();
            SeaMesh far2 = new SeaMesh();
            // The arch goes into the tube meshes first, so its vertices count against the tube
            // budgets before any piece does.
            int arch = ReefArch(hardTube, softTube);
            for (int i = 0; i < _reefPieces.Count; i++)
            {
                ReefPiece rp = _reefPieces[i];
                // Far pieces put their hard part in the far mesh whatever their tube flag, but
                // their soft part still goes to the tube or hall soft mesh.
                SeaMesh hard = rp.far ? far2 : rp.tube ? hardTube : hardHall;
                SeaMesh soft = rp.tube ? softTube : softHall;
                // Vertex and triangle counts are recorded before the emit so that the piece can be
                // cut back to exactly this point.
                int h0 = hard.v.Count, ht0 = hard.t.Count;
                int s0 = soft.v.Count, st0 = soft.t.Count;
                ReefEmit(rp, hard, soft);
                int hardMax = rp.far ? ReefFarMax : rp.tube ? ReefHardTubeMax : ReefHardHallMax;
                int softMax = rp.tube ? ReefSoftTubeMax : ReefSoftHallMax;
                // One mesh over its limit removes the piece from both. For example, a mesh holding
                // 79,900 vertices against a limit of 80,000, given a 300-vertex piece, is cut back
                // to 79,900.
                if (hard.v.Count > hardMax || soft.v.Count > softMax)
                {
                    // over the budget: the piece is taken back out of both meshes
                    ReefCut(hard, h0, ht0);
                    ReefCut(soft, s0, st0);
                    // The loop keeps going, so a later and smaller piece can still fit.
                    _reefBudget++;
                }
            }
            List<Mesh> all = new List<Mesh>(5);
            Mesh warm = null;
            // The local function closes over root, all and warm; each call makes one renderer
            // object from a non-empty builder.
            void Piece(SeaMesh b, string name, string mesh, Material mat, float sway)
            {
                // An empty builder makes no object and is left out of the later check.
                if (b.v.Count == 0) return;
                Mesh msh = b.Build(mesh, false, sway);
                MeshRenderer mr = MeshPiece(root, name, mat, msh, false, false)
                    .GetComponent<MeshRenderer>();
                // Probes and shadow receiving are switched off; the reef's look comes from its own
                // shader settings.
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                mr.receiveShadows = false;
                all.Add(msh);
                // Warm ends as the hard-material mesh with the fewest vertices among hall, tube
                // and far.
                if (mat == _reefHardMat
                    && (warm == null || msh.vertexCount < warm.vertexCount)) warm = msh;
            }
            Piece(hardHall, "Reef hard (hall)", "DamReefHardHall", _reefHardMat, 0f);
            Piece(softHall, "Reef soft (hall)", "DamReefSoftHall", _reefSoftMat, 0.3f);
            Piece(hardTube, "Reef hard (tube)", "DamReefHardTube", _reefHardMat, 0f);
            Piece(softTube, "Reef soft (tube)", "DamReefSoftTube", _reefSoftMat, 0.3f);
            Piece(far2, "Reef far", "DamReefFar", _reefHardMat, 0f);
            // The same smallest mesh is handed to SeaWarmAdd once for each reef material.
            SeaWarmAdd(warm, _reefHardMat, false);
            SeaWarmAdd(warm, _reefSoftMat, false);
            float t2 = Time.realtimeSinceStartup;
            int vbad = 0;
            // SeaCheckMesh returns a count per mesh, and the counts are summed into vbad for the
            // log.
            foreach (Mesh m in all) vbad += SeaCheckMesh(m.name, m);
            float t3 = Time.realtimeSinceStartup;
            // The hard vertex total covers hall and tube only; far vertices are reported apart.
            int kept = hardHall.v.Count + hardTube.v.Count;
            int softAll = softHall.v.Count + softTube.v.Count;
            float ms = (t3 - t0) * 1000f;
            string note =
                $"[SWING] dam · sea reef: {_reefPieces.Count - _reefBudget} pieces " +
                $"({named} named, {collars} fringe and collar lobes, " +
                $"{scattered} scattered of {_reefScatterTried} tried, {far} far lumps; " +
                $"the arch {arch} of 3 ribs) in five meshes — " +
                $"hard {hardHall.v.Count} hall + {hardTube.v.Count} tube = {kept} " +
                $"vertices (budget 80000), " +
                $"soft {softHall.v.Count} + {softTube.v.Count} = {softAll} (24000), " +
                $"far {far2.v.Count} (6000); " +
                $"left out: {_reefKept} by a keep-out, {_reefRoom} for room or a cast's home, " +
                $"{_reefSteep} too steep, {_reefSand} on sand, {_reefWall} at the wall, " +
                $"{_reefBudget} for the budget; " +
                $"{vbad} vertices in a dry space or a lane; " +
                $"{_reefThinBad} features under their minimum width (thinnest {_reefThinnest * 100f:0.0} cm); " +
                (bed
                    ? $"standing on the bed's own mesh ({_reefBedU.Length} x {_reefBedV.Length}); "
                    : "THE BED'S MESH WAS NOT READ: standing on the ground function " +
                      "(feet may hang up to 0.4 m over the bed on its steep parts); ") +
                $"built and checked in {(t3 - t0) * 1000f:0} ms " +
                $"(laid out in {(tLay - t0) * 1000f:0}, meshes by {(t2 - t0) * 1000f:0}, " +
                $"the check {(t3 - t2) * 1000f:0})";
            // A plain log needs no misplaced vertices, no thin features, a build within SndPassCut
            // milliseconds and a read bed; anything else logs as a warning.
            if (vbad == 0 && _reefThinBad == 0 && ms <= SndPassCut && bed)
                Debug.Log(note);
            else
                Debug.LogWarning(note);
        }

        // The exit hook: drop what the reef kept about the world it was built
        // into, so a hot reload does not stand each piece on a stale floor.
        private static void ReefForget()
        {
            _reefSoftMat = null;
            _reefHardMat = null;
            _reefPore = null;
            _reefPieces.Clear();
            _reefSpots.Clear();
            // With the bed arrays gone, the next build must read the bed again through
            // ReefReadBed.
            _reefBedY = null;
            _reefBedV = null;
            _reefBedU = null;
        }

        // ── THE SCHOOLS ──────────────────────────────────────────

        private static void SchoolsBuild(Transform sea)
        {
            // Start time for the log line below.
            float t0 = Time.realtimeSinceStartup;
            // without instancing every school is halved
            int lot = SystemInfo.supportsInstancing ? 1 : 2;
            // RiverN is divided with integer division, so an odd count rounds down when halved.
            RiverMake(RiverN / lot);
            // The reset runs after RiverMake because it walks the per-fish arrays up to _riverN.
            // It runs again after SchMake so that both systems start zeroed, whatever SchMake set.
            SchoolsReset();
            SchMake(lot);
            SchoolsReset();
            Debug.Log(
                $"[SWING] dam · sea schools built in " +
                $"{(Time.realtimeSinceStartup - t0) * 1000f:0} ms: the river " +
                $"{_riverN} fusiliers" +
                (_river != null ? "" : " (NOT made: no Swing/SeaFish)") +
                $", the shader's schools {(_school != null ? _school.count : 0)} fish in one draw" +
                (_school != null ? "" : " (NOT made)") +
                (lot > 1 ? $"; instancing off here, every school halved" : ""));
        }

        private static void SchoolsStep(float dt)
        {
            // While the schools are switched off, the step only remembers that it was off.
            if (SeaOff("schools"))
            {
                _schWasOff = true;
                return;
            }

            // On the first frame back, the river is flagged fresh, as SchoolsReset does.
            if (_schWasOff)
            {
                _schWasOff = false;
                _rvFresh = true;
            }

            // For example, a 0.2 s hitch advances the fish by only 0.05 s.
            dt = Mathf.Min(dt, 0.05f);          // a hitch lengthens no route
            bool away = SeaHush > 0.01f;
            // A latch: it sets once the hush reaches 0.3 and clears only when the hush falls to
            // 0.01 or below.
            if      (SeaHush >= 0.3f) _schHushHigh = true;
            else if (!away)           _schHushHigh = false;
            // Away needs some hush. Once latched, it also needs the hush at 0.5 after a reveal has
            // started, or 0.3 before one. For example, a hush fading from 0.6 to 0.2 with no
            // reveal brings the fish back at 0.3, well before the latch clears.
            _schAway = away && (!_schHushHigh || SeaHush >= (SeaRevealAge >= 0f ? 0.5f : 0.3f));
            // Each system steps only if its build made it.
            if (_river != null) RiverStep(dt);
            if (_school != null) SchStep(dt);
        }

        // The river and the schools open at their beginning: every clock and
        // every per-fish state is zeroed here.
        private static void SchoolsReset()
        {
            _rvPoured = false; _rvInTube = false; _rvFresh = true;
            _rvMove = 0; _rvMoveT = 0f; _rvDry = 0;
            _rvS = 10f; _rvS2 = 50f; _rvHalf = 5f; _rvTau = _rvTau2 = _rvMill = 0f;
            // The arrays must already be sized to at least _riverN and SchSlots; SchoolsForget
            // sets _riverN to 0, so this loop then does nothing.
            for (int i = 0; i < _riverN; i++)
            { _rvAt[i] = 0; _rvVia[i] = 0; _rvFlee[i] = _rvPush[i] = 0f; }
            for (int i = 0; i < SchSlots; i++)
            { _schTuck[i] = 0f; _schShrink[i] = 1f; _schTurn[i] = 0f;
              _schRepA[i] = Vector4.zero; _schRepB[i] = Vector4.zero; }
            _schJackT = 0f;
            _schHushHigh = _schAway = _schPosed = false;
            _schWasOff = false;
        }

        private static void SchoolsForget()
        {
            // Zeroing _riverN along with the nulled arrays keeps the fish loop in SchoolsReset
            // from touching them before the next build.
            _river = null; _riverN = 0; _school = null;
            _schMat = null; _rvHubD = null; _rvHubPhi = null; _rvGo = null;
            _rvPush = null; _rvFlee = null; _rvRand = null; _rvOD = null; _rvOPhi = null; _rvLag = null; _rvExitP = null;
            _rvExit = null; _rvHub = null; _rvRes = null;
            _rvFromP = null; _rvFrom = null; _rvFwd = null; _rvPos = null; _rvPark = null; _rvWait = null; _rvVia = null; _rvAt = null;
            _rvKeep = null;
            _rvPoured = _rvInTube = false; _rvMove = 0;
            _schWasOff = _schAway = _schHushHigh = _schPosed = false; _schJackT = 0f;
        }

        // ── THE CAST ────────────────────────────────────────────

        private static void CastBuild(Transform sea)
        {
            // The flag is cleared first so that CastStep and CastReset do nothing if the build
            // stops early.
            _castBuilt = false;
            if (SeaShader("Swing/SeaFish") == null)
            {
                Debug.LogWarning("[SWING] dam · sea cast: no Swing/SeaFish here" +
                    " — the mantas, the turtle, the wrasse, the groupers, the" +
                    " barracuda and the jellies are not made");
                return;
            }
            float t0 = Time.realtimeSinceStartup;
            bool inst = SystemInfo.supportsInstancing;
            // The sea transform is kept for the late read that CastStep triggers.
            _castSea = sea;
            // the colliders may not exist yet: the late read corrects what
            // this one could not see
            _castReadLate = false;
            CastReadReef(sea);
            // The counters for posts and lane points are zeroed before the builders run, so the
            // log reports this build alone.
            _castChecked = _castUnder = _castDry = 0;
            CastBuildMantas();
            CastBuildTurtle();
            CastBuildWrasse();
            CastBuildGroupers();
            // Without instancing the barracuda drop to 9, and the jellies below drop from 40 to
            // 20.
            CastBuildBarracuda(inst ? CastBarracuda : 9);
            int jellies = CastBuildJellies(inst ? 40 : 20,
                out int jSeeded, out int jTries);
            // The flag is set before CastOpening, which poses the cast at its opening.
            _castBuilt = true;
            CastOpening();
            // The 9 is the fixed actors listed in the log: 3 mantas, 1 turtle, 2 wrasse and 3
            // groupers.
            int actors = 9 + (_castCuda != null ? _castCuda.count : 0) + jellies;
            string line =
                $"[SWING] dam · sea cast: 3 mantas, 1 turtle, 2 wrasse, " +
                $"3 groupers, {(_castCuda != null ? _castCuda.count : 0)} barracuda, " +
                $"{jellies} jellies ({actors} posed; the jellies " +
                $"{jSeeded} where the seed put them in {jTries} tries, " +
                $"{jellies - jSeeded} over the crown); " +
                $"the reef read from {_castReefMeshes} meshes, {_castReefVerts} vertices" +
                (_castReefUnread > 0
                    ? $" ({_castReefUnread} reef meshes not readable: the cast " +
                      $"cannot keep clear of them)"
                    : "") +
                $"; {_castChecked} posts and lane points: " +
                $"{_castDry} in a dry space, {_castUnder} in the reef or the ground; " +
                $"the mantas' turn over the gate clear by {_castHoldClear:0.0} m, " +
                $"their refuge by {_castRefugeClear:0.0} m; " +
                $"built in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms";
            // The line is a plain log only if no point fell in a dry space or under the reef,
            // every reef mesh was readable, and both manta clearances exceed 0.3 m.
            if (_castDry + _castUnder + _castReefUnread == 0 && _castHoldClear > 0.3f
                && _castRefugeClear > 0.3f) Debug.Log(line);
            else Debug.LogWarning(line);
        }

        private static void CastStep(float dt)
        {
            if (!_castBuilt || SeaOff("cast")) return;
            // The late read repeats on each step for as long as _castReadLate stays false.
            if (!_castReadLate) CastReadLate();
            dt = Mathf.Min(dt, 0.05f);       // a hitch waits, it does not jump

            bool castAwayRaw = SeaHush > 0.01f;
            // Same latch as the schools: it sets at a hush of 0.3 and clears at 0.01 or below.
            // Here, once latched, away needs the hush at 0.3 whether or not a reveal has started.
            if      (SeaHush >= 0.3f) _castHushHigh = true;
            else if (!castAwayRaw) _castHushHigh = false;
            bool away = castAwayRaw
                && (!_castHushHigh || SeaHush >= 0.3f);
            // The timer is -1 while not away and 0 on the first away frame, then grows by dt.
            // Three frames of 0.02 s read 0, 0.02 and 0.04.
            _castAwayT = !away ? -1f
                : _castAway ? _castAwayT + dt : 0f;
            _castAway = away;
            // The first-away flag holds before any reveal, or during one once the hush reaches
            // 0.75.
            _castAwayFirst = away && (SeaRevealAge < 0f || SeaHush >= 0.75f);

            CastMantaStep(dt);
            CastTurtleStep(dt);
            CastWrasseStep(dt);
            CastGrouperStep(dt);
            CastCudaStep(dt);
            // The jelly step takes no dt, unlike the other five.
            CastJellyStep();
        }

        private static void CastReset()
        {
            // Before a build there is nothing to pose.
            if (!_castBuilt) return;
            CastOpening();
        }

        // The exit hook: drop everything the cast kept about the world it
        // was built into.
        private static void CastForget()
        {
            _castBuilt = false;
            _castJelly = null; _castCuda = null; _castGrouper = null;
            _castWrasseKind = null; _castTurtle = null; _castManta = null;
            _castLaneHold = null; _castLaneM = null;
            // The fixed slot arrays stay; only their runs are nulled and their has flags cleared
            // (3 mantas, 2 wrasse, 3 groupers).
            for (int i = 0; i < 3; i++) { _castMantaRun[i] = null; _castMantaB[i].has = false; }
            _castTurtleRun = null; _castTurtleB.has = false;
            for (int i = 0; i < 2; i++) { _castWrasseRun[i] = null; _castWrasseB[i].has = false; }
            for (int i = 0; i < 3; i++) _castGrouperB[i].has = false;
            _castCudaEase = null; _castCudaQMax = null; _castCudaQ = null;
            _castCudaDelay = null; _castCudaPh = null; _castCudaH = null;
            _castCudaR = null; _castCudaTh = null;
            _castCudaWas = null; _castCudaFwd = null;
            _castJellyIn = null; _castJellyAt = null; _castJellySize = null;
            _castJellyRate = null;
            _castTops = null; _castReefUnread = _castReefMeshes = _castReefVerts = 0;
            _castSea = null; _castReadLate = false;
            _castAwayFirst = _castHushHigh = _castAway = false;
            // -1 matches the value CastStep gives the timer when the cast is not away.
            _castAwayT = -1f;
            _castVisit = -1; _castVisitNoWayS = -99f; _castVisitTry = 0;
        }

        // ── THE SHOW ────────────────────────────────────────────

        private static void ShowBuild(Transform sea)
        {
            // The show is cleared before GiantMake, so a rebuild starts from nothing.
            ShowClear();
            _showBuilt = GiantMake();
            // Without the giant, _showBuilt stays false and only the warning is logged.
            if (!_showBuilt)
            {
                Debug.LogWarning("[SWING] dam · sea show · no giant (Swing/SeaGiant" +
                    " is missing or not supported): nothing arms the hush; first" +
                    " light and the free-play flashes stand");
                return;
            }
            Debug.Log(GiantBuildLine());
        }

        private static void ShowStep(float dt)
        {
            // Keys are read before the reveal ages, so a key pressed this frame is seen by every
            // step below.
            ShowKeys();
            // A negative SeaRevealAge means no reveal; from zero on, it grows by dt each step.
            if (SeaRevealAge >= 0f) SeaRevealAge += dt;
            ShowFirstLight();
            ShowFreePlay();
            ShowHushStep(dt);
            ShowRevealStep(dt);
            ShowHoldStep(dt);
            ShowGiantStep(dt);
            // SeaScaleGo is set once the reveal is a second old; nothing here clears it.
            if (SeaRevealAge >= 1f) SeaScaleGo = true;
        }

        private static void ShowReset()
        {
            ShowClear();
        }

        private static void ShowForget()
        {
            ShowClear();
            GiantForget();
            _showBuilt = false;
        }

        // ── THE LIGHT ───────────────────────────────────────────

        private static void LightBuild(Transform sea)
        {
            float t0 = Time.realtimeSinceStartup;
            Transform root = SeaRoot("light");
            if (root == null) return;
            // Floods from an earlier build are given back before the new root is taken.
            LightGiveBack();
            _ltRoot = root;
            // The guard component is added to the sea's own game object.
            sea.gameObject.AddComponent<SeaLightGuard>();
            string floods = LightFloods(root);
            string floor = LightFloor(root);
            string snow = LightSnow(root);
            string him = LightOnHim(root);
            // Snap makes the first step jump the spot straight to its target instead of fading.
            _ltSnap = true;
            Debug.Log(
                $"[SWING] dam · sea light: {floods}; {floor}; {snow}; {him}; " +
                $"built in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
        }

        private static void LightStep(float dt)
        {
            if (_ltRoot == null) return;
            // The hybrid pieces are updated even when the light module is switched off.
            HybridLightPieces();
            // When the light is off, the pitch and the city fog still follow the sea; the spot and
            // floor are left as they are.
            if (SeaOff("light"))
            {
                LightPitch(SeaPitch > 0f && (SeaZone == 1 || SeaZone == 2));
                LightCityFog(SeaUnder);
                return;
            }
            if (_ltSpot != null)
            {
                // The spot aims for full strength only in zones 1 or 2, and only outside hybrid
                // mode.
                float target = !SeaHybrid && (SeaZone == 1 || SeaZone == 2) ? 1f : 0f;
                // A full fade takes 0.6 s; at dt = 0.1 the level moves by about 0.167.
                _ltSpotK = _ltSnap ? target : Mathf.MoveTowards(_ltSpotK, target, dt / 0.6f);
                bool on = _ltSpotK > 0.01f;
                // The enabled flag is written only when it changes.
                if (_ltSpot.enabled != on) _ltSpot.enabled = on;
                if (on)
                {
                    Vector4 himAt = Shader.GetGlobalVector(LtSeaHim);
                    Vector3 at = new Vector3(himAt.x, himAt.y, himAt.z);
                    // The spin turns 4 degrees a second and wraps at 360.
                    _ltSpin = Mathf.Repeat(_ltSpin + 4f * dt, 360f);
                    _ltSpot.transform.SetPositionAndRotation(
                        at + Vector3.up * 5f + Dir(Vector3.back) * (SeaSurgeM * 2.5f),
                        Quaternion.Euler(90f, _ltSpin, 0f));
                    // For example, at full fade with SeaFlash at 1, the intensity is 0.9 × 2.2 =
                    // 1.98.
                    _ltSpot.intensity = 0.9f * _ltSpotK * (1f + 1.2f * SeaFlash);
                }
            }
            // Snap lasts one step only.
            _ltSnap = false;
            if (_ltFloorMat != null)
            {
                if (_mako != null)
                {
                    Vector3 hull = _mako.localPosition;
                    // The floor material gets the hull's x and z packed with LiftBU and RecvIn in
                    // one vector.
                    _ltFloorMat.SetVector(LtHull, new Vector4(hull.x, hull.z, LiftBU, RecvIn));
                }
                // The floor's glow follows half the spot's fade, and stays 0 when there is no
                // spot.
                _ltFloorMat.SetFloat(LtHim, 0.5f * (_ltSpot != null ? _ltSpotK : 0f));
            }
            LightPitch(SeaPitch > 0f && (SeaZone == 1 || SeaZone == 2));
            LightCityFog(SeaUnder);
        }

        private static void LightReset()
        {
            // The next step jumps the spot to its target and restarts its spin.
            _ltSnap = true;
            _ltSpin = 0f;
        }

        // The exit hook: the floods are given back and every rig is dropped.
        private static void LightForget()
        {
            LightGiveBack();
            _ltRoot = null;
            _ltHeadMat = _ltSnowMat = _ltBeamMat = _ltFloorMat = null;
            _ltSpot = null;
            // a fresh spot must not inherit a left one's fade level or spin
            _ltSpotK = 0f;
            _ltSpin = 0f;
            _ltSnap = false;
            _ltRig = null;
            // -99 is the starting value the rig and fog stamps return to.
            _ltRigAt = -99f;
            _ltFog = null;
            _ltFogAt = -99f;
        }

        // ── THE SOUND ───────────────────────────────────────────

        private static void SoundStep(float dt)
        {
            // Out of the sea, or not under it at all, the sound goes quiet and no clock runs.
            if (!_seaOn || SeaUnder01 <= 0f) { SoundQuiet(); return; }
            // The check runs until it sets _sndChecked; SoundForget clears that flag again.
            if (!_sndChecked) SoundCheck();
            // The sound clock counts only the time the sound actually plays.
            _sndClock += dt;

            float him = SeaHimS;                                  // Light
            float hush = Mathf.Clamp01(SeaHush);                  // Hush
            SoundBeds(dt, him, hush, SeaUnder01);
            SoundBeats(him);
            SoundNowAndThen(dt, him, hush);
            SoundCues();
            // The zone is kept so the next step can compare against it.
            _sndZoneWas = SeaZone;
        }

        private static void SoundReset()
        {
            _sndPoured = false;
            // Cues arm 0.3 s later on the sound's own clock.
            _sndArmAt = _sndClock + 0.3f;
            _sndHushT = _sndRevealT = -1f;
            _sndRevealHeard = false;
            // Clearing the names empties every queue slot.
            for (int i = 0; i < _sndQ.Length; i++) _sndQ[i].name = null;
            // The first groan and bubble wait are drawn at random each reset, while SoundForget
            // sets them to fixed values.
            _sndGroanIn = UnityEngine.Random.Range(20f, RecvV);
            _sndBubbleIn = UnityEngine.Random.Range(6f, MegY1);
        }

        // The exit hook: quiet, and every clock back to its first value.
        private static void SoundForget()
        {
            SoundQuiet();
            _sndChecked = false;
            _sndClock = 0f;
            _sndShaft = 0f;
            _sndPitch = 1f;
            _sndZoneWas = 0;
            _sndPoured = false;
            _sndFlashHeard = _sndRevealHeard = false;
            _sndArmAt = 0f;
            _sndHushT = _sndRevealT = -1f;
            // Fixed first waits after the exit hook, unlike the random draws in SoundReset.
            _sndGroanIn = 25f;
            _sndBubbleIn = 10f;
            // Stamps of -9 make every last-played time read as long past.
            for (int i = 0; i < _sndLast.Length; i++) _sndLast[i] = -9f;
            _sndLastI = 0;
        }

        // ── THE ROUTE ───────────────────────────────────────────

        private static float RouteLen { get { return 42.2f + TubeLen; } }

        /// <summary>
        /// S runs along the route, phi around its cross-section and d outward along the section's
        /// normal. Up to 42.2 m the run heads -z inside an ellipse 3.5 m wide and 4.8 m high, so
        /// phi 0 gives x = PierU - 3.5 with the normal pointing left. Beyond that, the tube's
        /// ellipse is 1.3 by 2.65, centred 0.25 m above the tube axis.
        /// </summary>
        private static Vector3 GlassAt(float s, float phi, float d,
            out Vector3 fwd, out Vector3 outw)
        {
            float cp = Mathf.Cos(phi), sp = Mathf.Sin(phi);
            if (s <= 42.2f)
            {
                fwd = Vector3.back;
                float a = 3.5f, b = 4.8f;
                // The normal comes from the ellipse's gradient (cos/a, sin/b), normalised, so on a
                // flattened side it is not simply the radial direction.
                outw = (Vector3.left * (cp / a) + Vector3.up * (sp / b)).normalized;
                return new Vector3(PierU - a * cp, -18.281656f + b * sp, SHV1 - s) + outw * d;
            }
            Vector3 axial = TubeAt(s - 42.2f, out fwd, out Vector3 side);
            float ta = 1.3f, tb = 2.65f;
            outw = (side * (cp / ta) + Vector3.up * (sp / tb)).normalized;
            return axial + Vector3.up * (0.25f + tb * sp)
                + side * (ta * cp) + outw * d;
        }

        private static Vector3 TubePolar(float th, float r, float h)
        {
            // A circle about TubeCU at z = 31 whose height climbs linearly by 2.7 m as th goes
            // from 0 to π. At th = π/2 it is 1.35 m up; outside that range the clamp holds the
            // rise at 0 or 2.7.
            return new Vector3(TubeCU + r * Mathf.Cos(th),
                SHFloor + 2.7f * Mathf.Clamp01(th / Mathf.PI) + h,
                31f - r * Mathf.Sin(th));
        }

        private static Vector3 HallPt(float x, float h, float z)
        {
            return new Vector3(x, SHFloor + h, z);
        }

        // ── SEA LIFE: the sharks' laps, the lanes and the bands ──

        private static void SeaLife()
        {
            // Twelve points 30 degrees apart, run backwards when back is set. The height waves
            // twice per lap by wave around Yw(yWorld). For example, q = 3 gives (cu, base height,
            // cv + rv).
            Lane Oval(float cu, float cv, float ru, float rv, float yWorld, float wave, bool back)
            {
                List<Vector3> p = new List<Vector3>(12);
                for (int q = 0; q < 12; q++)
                {
                    float r = (back ? -q : q) / 12f * Mathf.PI * 2f;
                    p.Add(new Vector3(cu + Mathf.Cos(r) * ru,
                        Yw(yWorld) + Mathf.Sin(r * 2f) * wave,
                        cv + Mathf.Sin(r) * rv));
                }
                return MakeLane(p, null, 8);
            }
            // Runners are cleared before any Run call, because Run appends to the list and takes
            // its count.
            _runners.Clear();
            _seaT = 0f;
            _bluffAt = MegY1;
            // Six shark instances, one for each run below.
            _shark = SeaKind("shark", SharkMesh(),
                SeaFishMat("DamFishShark", Texture2D.whiteTexture,
                    7.15f, 0.42f, 0.55f, 0.6f, 0.06f, 0f, 1f, 1.45f, 0.34f), 6);
            Lane lap0 = Oval(23.5f, 50f, 4.5f, 9.5f, -11.5f, 0.6f, false);
            Lane lap2 = Oval(ST1, 49f, 5.5f, 9f, -5f, 0.5f, false);
            Lane lap1 = Oval(9f, 33f, 5f, 10f, YT4U, 1f, false);
            Lane lap3 = Oval(9f, 28f, 5f, 11f, SeaHallW, 0f, true);
            _scaleLane = Oval(MegY1, 27f, 1.5f, 5f, -7.5f, 0f, false);
            // Two sharks share each of laps 0 and 1, started half a lap apart so they swim on
            // opposite sides.
            _sharkRun[0] = Run(_shark, 0, lap0, 2.4f, 0.9f, lap0.len * 0.25f, 9f);
            _sharkRun[1] = Run(_shark, 1, lap0, 2.4f, 0.9f, lap0.len * 0.75f, 9f);
            _sharkRun[2] = Run(_shark, 2, lap1, 2.2f, 0.9f, lap1.len * 0.1f, 9f);
            _sharkRun[3] = Run(_shark, 3, lap1, 2.2f, 0.9f, lap1.len * 0.6f, 9f);
            _sharkRun[4] = Run(_shark, 4, lap2, 2.2f, 0.85f, lap2.len * ShaftT, 9f);
            _sharkRun[5] = Run(_shark, 5, lap3, 2.6f, 1f, lap3.len * 0.3f, 9f);
            for (int i = 0; i < 6; i++)
            {
                // Each shark starts posed at its starting distance, and none is marked gone.
                _sharkAt[i] = LaneAt(_sharkRun[i].lane, _sharkRun[i].at, out _, out _);
                _sharkGone[i] = 0;
            }
            _hushHigh = _scalePicked = false;
            SeaLaneAdd("shark lap L0", lap0.p, 3f);
            SeaLaneAdd("shark lap L1", lap1.p, 3f);
            SeaLaneAdd("shark lap L2", lap2.p, 3f);
            SeaLaneAdd("shark lap L3", lap3.p, 3f);
            SeaLaneAdd("the scale loop", _scaleLane.p, 3f);
            // Each refuge ring has 13 points, the last repeating the first, so it closes on itself
            // at a 2 m radius around the refuge.
            for (int k = 0; k < SharkRefuge.Length; k++)
            {
                List<Vector3> ring = new List<Vector3>(13);
                for (int m = 0; m <= 12; m++)
                {
                    float ang = m / 12f * Mathf.PI * 2f;
                    ring.Add(SharkRefuge[k] + new Vector3(Mathf.Cos(ang) * 2f, 0f, Mathf.Sin(ang) * 2f));
                }
                SeaLaneAdd("shark refuge " + (k + 1).ToString(), ring, 3f);
            }
            float yOut = Yw(-5.5f);
            float yIn = Yw(-6f);
            float yEnd = Yw(-5.2f);
            // The manta lane goes out at one height, comes back at a lower one, and ends a little
            // higher.
            SeaLaneAdd("manta lane M", MakeLane(new Vector3[]
            {
                new Vector3(PierU, yOut, YDoorFaceV),
                new Vector3(PierU, yOut, GapCity),
                new Vector3(PierU, yOut, 60f),
                new Vector3(42f, yOut, MegU0),
                new Vector3(YDoorFaceV, yIn, MegU0),
                new Vector3(33f, yIn, 60f),
                new Vector3(33f, yIn, GapCity),
                new Vector3(33f, yIn, MakoL),
                new Vector3(37f, yEnd, 33.5f),
                new Vector3(42f, yEnd, 33f)
            }, null, PaneCracksMost).p, 3f);
            SeaLaneAdd("the third manta's oval",
                Oval(HallU, PierShaftU0, 4.5f, 5.5f, -7.4f, 0f, false).p, 3f);
            SeaLaneAdd("the turtle's oval",
                Oval(PierU, 62.5f, 1.6f, 4.5f, -7.4f, 0f, false).p, 1.2f);
            // Two spherical-ish bands are registered with their centres and half-extents.
            SeaBandAdd("the bait ball", new Vector3(27f, Yw(-11f), 56f), new Vector3(4.1f, 4.1f, 4.1f));
            SeaBandAdd("the jack wheel", new Vector3(11f, Yw(-9.5f), ST1), new Vector3(3.5f, 4f, 3.5f));
        }

        /// <summary>
        /// Run registers a runner and returns it; at0 keeps the starting distance.
        /// </summary>
        private static Runner Run(Kind kind, int index, Lane lane, float speed, float swim,
            float at, float bankK = 9f)
        {
            Runner runner = new Runner
            {
                kind = kind, index = index, lane = lane, speed = speed, swim = swim,
                at = at, at0 = at, bankK = bankK,
                vary = SchAnthiasLen + PitHeight * (_runners.Count % 3)
            };
            _runners.Add(runner);
            return runner;
        }
    }
}
