/*
 * Runs the street stage of the tower story and the man's voice. StepStreet is the per-frame driver
 * over `_st`. A beaten form moves Cat to Cats or Wolf to Wolves through StreetManOut. The end of
 * the cats round grows the wolf through StreetRoundOver and StreetWolfBegin. StreetLast, fired by
 * the wolves round at the elephant's mark, sets `_dropDue`, and StepStreet then plays the drop
 * once nothing blocks it. StreetOver, StreetAgain and the developer rows all stop any `_film` and
 * release the tower through StreetLetMan before changing state. The voice half builds film cues,
 * opens and hushes in-play speech, and wraps the story once all of it has been heard.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        // The street's standing spots: parked car roofs, low roofs beside the axis, and the
        // tower's own roof boxes.
        private void StreetPerches(SwingRival.TowerSet set)
        {
            // The list is reused and cleared, then filled in three passes. Cars stop at 10 found,
            // side roofs stop once the list holds 22, and roof boxes stop at 30, so the list never
            // holds more than 30.
            var ps = set.perches;
            ps.Clear();
            Vector3 mid = set.mid;
            float deck = set.deck;
            Vector3 d = set.axis;
            // This is the horizontal direction across the axis. The side rays are offset along it.
            Vector3 w = Vector3.Cross(Vector3.up, d);
            int mask = Physics.DefaultRaycastLayers;
            // 1) the roofs of parked or stopped cars nearby
            SwingTraffic ts = SwingTraffic.Instance;
            // With no traffic instance the car pass is skipped and only the roof passes run.
            var carsg = ts != null ? ts.Cars : null;
            int got = 0;
            if (carsg != null)
                for (int i = 0; i < carsg.Count && got < 10; i++)
                {
                    var c = carsg[i];
                    if (c == null || c.root == null || !c.root.gameObject.activeSelf || c.loose) continue;
                    // A car that is not parked counts only while nearly stopped, at 0.5 or less in
                    // either direction.
                    if (!c.parked && Mathf.Abs(c.speed) > 0.5f) continue;
                    var p = c.WorldPos / U;
                    if (Flat(p - mid) > 60f) continue;
                    // The ray starts 6 above the deck and is 6 long, so only hits from the deck up
                    // to deck+6 come back.
                    if (!Physics.Raycast(new Vector3(p.x, deck + 6f, p.z), Vector3.down, out var h, 6f, mask,
                            QueryTriggerInteraction.Ignore)) continue;
                    // A car roof must be 0.9 to 4 above the deck and face up with normal.y at
                    // least 0.7, which allows about 45° of slope at most.
                    if (h.point.y < deck + 0.9f || h.point.y > deck + 4f || h.normal.y < 0.7f) continue;
                    // Car perches need 4 of spacing, while roof perches below need 5. The first
                    // spot found wins.
                    if (Near(ps, h.point, 4f)) continue;
                    ps.Add(h.point); got++;
                }
            // 2) roof-down rays, OUTWARD from the middle (xz), every ~7 m up the axis, on each side
            for (float a = -56f; a <= 56f && ps.Count < 22; a += 7f)
                for (int k = -1; k <= 1; k += 2)
                {
                    // Each sample sits 1.8 beyond the set's half width on side k, which is -1 or
                    // +1.
                    var q = mid + d * a + w * (k * (set.halfW + 1.8f));
                    if (!Physics.Raycast(new Vector3(q.x, deck + 12f, q.z), Vector3.down, out var h, 12f, mask,
                            QueryTriggerInteraction.Ignore)) continue;
                    // Roofs here must be higher (2.2 to 9 above the deck) and flatter (normal.y at
                    // least 0.85) than car roofs.
                    if (h.point.y < deck + 2.2f || h.point.y > deck + 9f || h.normal.y < 0.85f) continue;
                    if (SwingCityBoxes.BlocksWalker(h.point.x * U, h.point.z * U, (h.point.y + 1f) * U, 2f))
                        continue; // under an overhang: no good for a POINT to stand
                    if (Near(ps, h.point, 5f)) continue;
                    ps.Add(h.point);
                }
            // 3) the tower's own roof boxes
            var bs = SwingCityBoxes.Boxes;
            // This three-slot buffer is reused for the candidate spots of each box: the centre,
            // plus two inset corners on the side facing the middle.
            var pts = new Vector3[3];
            for (int i = 0; i < bs.Count && ps.Count < 30; i++)
            {
                var b = bs[i];
                if (b.floorOnly) continue;
                // Box values are divided by U to match the scene positions, and multiplied by U
                // again when passed back to SwingCityBoxes.
                float topY = b.top / U;
                if (topY < deck + 2.5f || topY > deck + 30f) continue;
                var here = new Vector3(b.x / U, topY, b.z / U);
                if (Flat(here - mid) > 70f) continue;
                // Corners are pulled in by 40% of the half size, up to 1.2 at most. For a box 10
                // wide, hwb is 5 and ex is min(1.2, 2) = 1.2, so the corner sits 3.8 from the
                // centre.
                float hwb = 0.5f * b.w / U, hdb = 0.5f * b.d / U;
                float ex = Mathf.Min(1.2f, hwb * 0.4f), ez = Mathf.Min(1.2f, hdb * 0.4f);
                var tb = mid - here;
                // These are the signs of the direction from the box towards the middle, so pts[1]
                // is the corner nearest the middle. Mathf.Sign(0) is 1, so a box level with the
                // middle picks the positive side.
                float sx = Mathf.Sign(tb.x), sz = Mathf.Sign(tb.z);
                pts[0] = here;
                pts[1] = here + new Vector3(sx * (hwb - ex), 0f, sz * (hdb - ez));
                // The third spot keeps the side that faces the middle along the larger of the two
                // offsets and flips the other sign. This gives the second corner on the box edge
                // that faces the middle most.
                pts[2] = here + (Mathf.Abs(tb.x) > Mathf.Abs(tb.z)
                    ? new Vector3(sx * (hwb - ex), 0f, -sz * (hdb - ez))
                    : new Vector3(-sx * (hwb - ex), 0f, sz * (hdb - ez)));
                for (int j = 0; j < 3 && ps.Count < 30; j++)
                {
                    var p0 = pts[j];
                    // the ground here must be the roof itself, and clear above
                    float by = SwingCityBoxes.GroundHeightAt(p0.x * U, p0.z * U, (topY + HoleBank) * U) / U;
                    if (Mathf.Abs(by - topY) > 0.4f) continue;
                    if (SwingCityBoxes.BlocksWalker(p0.x * U, p0.z * U, (topY + 1f) * U, 2f)) continue;
                    if (Near(ps, p0, 5f)) continue;
                    // The perch takes the measured ground height rather than the box top.
                    p0.y = by; ps.Add(p0);
                }
            }
        }

        /// <summary>
        /// Returns true if any listed point is strictly closer than r to p. Comparing squared
        /// distances avoids a square root, and an empty list gives false.
        /// </summary>
        private static bool Near(List<Vector3> ps, Vector3 p, float r)
        {
            float r2 = r * r;
            foreach (var q in ps) if ((q - p).sqrMagnitude < r2) return true;
            return false;
        }

        // …and the tower's flat band faces (never a perch pole), as wall bounds
        private void StreetFaces(SwingRival.TowerSet set)
        {
            // Fills the set with up to 12 wall boxes. Each one tops out 6 to 35 above the deck and
            // lies within 80 of the middle. Floor-only boxes and perch poles are skipped.
            set.faces.Clear();
            Vector3 mid = set.mid;
            float deck = set.deck;
            var bs = SwingCityBoxes.Boxes;
            for (int i = 0; i < bs.Count && set.faces.Count < 12; i++)
            {
                var b = bs[i];
                if (b.floorOnly || SwingCityBoxes.IsPerchPole(b)) continue;
                float topY = b.top / U, baseY = b.baseY / U;
                if (topY < deck + 6f || topY > deck + 35f) continue;
                var here = new Vector3(b.x / U, 0.5f * (topY + baseY), b.z / U);
                if (Flat(here - mid) > 80f) continue;
                // The bounds are centred halfway between base and top. Their height is kept at 0.5
                // or more, so a flat box still yields a usable volume.
                set.faces.Add(new Bounds(here, new Vector3(b.w / U, Mathf.Max(0.5f, topY - baseY), b.d / U)));
            }
        }

        /// <summary>
        /// Called each frame while the street runs. St.None falls through the switch and does
        /// nothing, and St.Drop hands the frame to StepDrop.
        /// </summary>
        private void StepStreet(Vector3 me, float dt)
        {
            // no rival in hand any more: the street ends
            if (!SwingRival.StreetHas && _st != St.None)
            {
                StreetLog("the man's gone from the act (no rival): the street ends");
                StreetOver("HE'S GONE INTO THE STREETS", false);
                return;
            }
            switch (_st)
            {
                case St.Cat:
                case St.Wolf:
                    // one of his forms is out: the army doesn't leave yet
                    _armyLeaving = false;
                    if (SwingRival.StreetFormOut(out var foe, out var foeV))
                    {
                        _streetFoe = foe;
                        // The player counts as far when more than 220 away flat or more than 70
                        // above him. The first near moment sets `_streetMet`, which StepStreet
                        // never clears, and from then on the 700 leash applies.
                        float gd = Flat(me - foe), gY = me.y - foe.y;
                        bool far = gd > 220f || gY > 70f;
                        if (!far) _streetMet = true;
                        SwingJobs.Objective(far ? "GO AFTER HIM" : "FIGHT HIM");
                        SwingMarker.Post(foe + Vector3.up * 4f, Who, SwingMarker.Kind.Target, null, true);
                        // The hold is shown as a ceiling percentage, and it turns red below 0.34.
                        // For example, 0.335 shows as 34% in the danger colour.
                        float g01 = SwingRival.StreetFormHold01;
                        if (!SwingCutscene.Playing)
                            SwingHud.Status("apex.hold", Who, Mathf.CeilToInt(g01 * 100f) + "%", g01,
                                g01 < 0.34f ? SwingUI.DangerC : SwingUI.Ink, 6);
                        // The low bark plays at most once per form. `_vLowSaid` is set only when
                        // TryBark succeeds, so a refused bark is tried again next frame.
                        if (_vOpen && !_vLowSaid && g01 < 0.34f && TryBark(Bark.Low)) _vLowSaid = true;
                        if (_streetMet)
                            SwingJobs.Leash(gd, 700f, 0f, 0f, "GO BACK TO HIM");
                    }
                    else SwingJobs.Objective("FIGHT HIM");
                    break;
                case St.Cats:
                case St.Wolves:
                    _armyLeaving = true; // the man's round with the army: the army may leave
                    SwingJobs.Objective("FIGHT HIM");
                    // the drop is due: play it once nothing is in the way
                    if (_dropDue)
                    {
                        if (!SwingPlayerDamage.Dead && !SwingCutscene.Playing) PlayDrop();
                        break;
                    }
                    // the tower is gone: the round is over
                    if (SwingRival.TowerGone(out var tspot))
                    {
                        StreetRoundOver(tspot);
                        break;
                    }
                    if (SwingRival.TowerOut(out var tgo))
                    {
                        _streetFoe = tgo;
                        SwingMarker.Post(tgo + Vector3.up * 0.5f, Who, SwingMarker.Kind.Target, null, true);
                    }
                    if (_st == St.Wolves && !SwingCutscene.Playing)
                    {
                        float egL = Mathf.Clamp(ElephantAt, 0.05f, 0.9f);
                        // Maps health from `_wolvesH0` down to the elephant's mark onto 1 down to
                        // 0. For example, with the mark at 0.3, `_wolvesH0` at 0.8 and health at
                        // 0.55: (0.55 − 0.3) / (0.8 − 0.3) = 0.5, which shows as 50%. The Max
                        // guards against dividing by zero.
                        float neck = Mathf.Clamp01((SwingRival.Health01 - egL) / Mathf.Max(0.01f, _wolvesH0 - egL));
                        SwingHud.Status("apex.hold", Who, Mathf.CeilToInt(neck * 100f) + "%", neck,
                            neck < 0.34f ? SwingUI.DangerC : SwingUI.Ink, 6);
                    }
                    if (_streetMet)
                        SwingJobs.Leash(Flat(me - _streetFoe), 700f, 0f, 0f, "GO BACK TO HIM");
                    break;
                case St.Drop:
                    StepDrop(me, dt);
                    break;
            }
        }

        // A form of his is beaten: the cat's end turns into the man's round with the cats,
        // the wolf's into the man's round with the wolves (until he's down to the elephant's mark).
        private void StreetManOut(Vector3 feet)
        {
            // Ignored outside the street part or without a set. StreetPlace moves the set to his
            // feet before the state changes.
            if (_part != Part.Street || _streetSet == null) return;
            StreetPlace(_streetSet, feet); // the man's place now (for the next event's target pick)
            if (_st == St.Cat)
            {
                _st = St.Cats;
                _streetSet.kind = (int)SwingApexBeasts.HisCats;
                _streetSet.kind2 = -1;
                // The spray count is clamped to 1–8 and hurtEnds to 0.05–0.85, so out-of-range
                // tuning values cannot reach the set.
                _streetSet.sprays = Mathf.Clamp(StreetSprays, 1, 8);
                _streetSet.hurtEnds = Mathf.Clamp(StreetHurtEnds, 0.05f, 0.85f);
                _streetSet.endBelow = 0f;
                _streetSet.onLast = null;
                var turnAt = feet; // where the wolf will grow: his feet, or room near them
                // If the wolf does not fit at his feet, a clear spot within 40 is used. When
                // neither works, the feet are kept anyway.
                if (!SwingApexGiant.Fits("WOLF", feet, out _)
                    && SwingApexGiant.RoomNear("WOLF", feet, 40f, out var clear)) turnAt = clear;
                _streetSet.turnAt = turnAt;
                StreetLog("the cat's beaten: the man's round with the cats at " + feet.ToString("0")
                          + "; the wolf will grow at " + turnAt.ToString("0"));
            }
            else if (_st == St.Wolf)
            {
                _st = St.Wolves;
                _streetSet.kind = 6;
                _streetSet.kind2 = -1;
                _streetSet.sprays = 999;
                _streetSet.hurtEnds = 0f;
                // the man's run with the wolves ends when he's down to the elephant's mark
                _streetSet.endBelow = Mathf.Clamp(ElephantAt, 0.05f, 0.9f);
                _streetSet.onLast = new System.Action<Vector3>(StreetLast);
                // The start health is kept at least 0.05 above the end mark. This keeps the bar in
                // StepStreet well defined even when he is already near the mark. For example, with
                // the mark at 0.3 and health at 0.32, `_wolvesH0` becomes 0.35.
                _wolvesH0 = Mathf.Max(SwingRival.Health01, _streetSet.endBelow + 0.05f);
                StreetLog("the wolf's beaten: the man's round with the wolves at " + feet.ToString("0")
                          + " (on till he's down to " + Mathf.RoundToInt(_streetSet.endBelow * 100f)
                          + " % of him; he's at " + Mathf.RoundToInt(SwingRival.Health01 * 100f) + " %)");
            }
            _vLowSaid = false;
            // He switches back to his own voice, speaking from ManHead with no form.
            ManSpeaks(ManHead, null);
        }

        // The man's round with the cats is over where the tower went: the wolf grows there.
        private void StreetRoundOver(Vector3 at)
        {
            StreetLog("the man's round with the cats over at " + at.ToString("0") + ": the wolf");
            StreetWolfBegin(at, true);
        }

        // A short film of a form growing at `at`.
        private void PlayStreetForm(string name, Vector3 at, float yaw)
        {
            // The camera sits at (8, 2, 7) from the spot, turned by yaw, and aims 2 above the
            // spot. The lookOn, focusOn and eyeOn delegates return these same fixed points.
            var offset = Quaternion.Euler(0f, yaw, 0f) * new Vector3(8f, 2f, 7f);
            var shot = Shot(0f, 3.2f, at + offset, at + offset, at + Vector3.up * 2f, 50f, name, 0.05f);
            shot.lookOn = () => at + Vector3.up * 2f;
            shot.focusOn = () => at + Vector3.up * 2f;
            shot.eyeOn = () => at + offset;
            _film = SwingCutscene.Play(name,
                new List<SwingCutscene.Shot> { shot },
                new List<SwingCutscene.Cue>(),
                null,
                () => at + Vector3.up * 2f,
                () => SwingRival.StreetBeatForm(),
                null);
        }

        // The wolf's round: it grows at `at` (or comes back, on a retry), runs its route and
        // the player gets a retry mark a step back.
        private void StreetWolfBegin(Vector3 at, bool grow)
        {
            // The set is created lazily here, because StreetRoundOver can arrive without one.
            if (_streetSet == null) _streetSet = MakeStreetSet(_streetL);
            var rt = _streetSet.route;
            WolfRoute(at, rt);
            // With fewer than two route points he faces yaw 0.
            float turn = rt.Count >= 2 ? YawOf(rt[1] - at) : 0f; // his face down the route's first leg
            // If the rival cannot place the wolf, the street ends at once and none of the state
            // below is set.
            if (!SwingRival.StreetWolfAt(_streetSet, at, turn, grow))
            {
                StreetLog("no wolf could be made: the street ends here");
                StreetOver("HE'S GONE INTO THE STREETS", false);
                return;
            }
            _streetTaken = true;
            float chase = 0f;
            // Sums the flat legs from rt[0] to rt[Count−2], leaving out the last leg along the
            // other band. With four points, only legs 0→1 and 1→2 count.
            for (int i = 1; i <= rt.Count - 2; i++) chase += Flat(rt[i] - rt[i - 1]);
            SwingRival.StreetRunTo(chase);
            _wolfAt = at;
            _st = St.Wolf;
            _vLowSaid = false;
            _armyLeaving = false;
            // Health is stored only when the wolf grows. A retry restores it afterwards in
            // StreetAgainWolf.
            if (grow) _wolfHealth = SwingRival.Health01;
            // the retry mark, a step back of the spawn spot
            var mark = RetryNear(at, rt.Count >= 2 ? FlatDir(rt[0] - rt[1]) : Vector3.back);
            // No retry stage is offered while `_mapFilm` is set.
            if (!_mapFilm)
                SwingJobs.Stage("THE WOLF", mark, YawOf(at - mark), StreetAgainWolf);
            ManSpeaks(() =>
            {
                // The voice follows the form while it is out, and otherwise holds 5 above the
                // wolf's spot.
                return SwingRival.StreetFormOut(out _, out var f) ? f : _wolfAt + Vector3.up * 5f;
            }, "WOLF");
            if (grow) PlayStreetForm(WolfFilm, at, turn); // only the grow gets a film, not a retry
            StreetLog("the wolf " + (grow ? "grows out of his light" : "is his again (a retry)") + " at " + at.ToString("0")
                      + "; it runs " + chase.ToString("0") + " m to the square: " + RouteNote(rt));
        }

        // The wolf's route: to the avenue (if he's off it), down the near band to its corner,
        // to the square, then out along the other band; each stop on the street surface, moved
        // to room nearby where the wolf doesn't fit.
        private void WolfRoute(Vector3 start, List<Vector3> into)
        {
            // The list is cleared and refilled with the snapped start, optional avenue points, the
            // near band's point, the point at z = K, and the other band's point.
            into.Clear();
            var at = SnapToStreet(start);
            into.Add(at);
            float x0 = 0f;
            float K = -140.53255f;
            float t = Mathf.Tan(0.34f);
            float zl = CrossZ(K + 0.5f * CellZm), zh = CrossZ(K - 0.5f * CellZm); // the two bands
            // The nearer band is chosen by z distance, and ties go to zl.
            float over = Mathf.Abs(at.z - zl) <= Mathf.Abs(at.z - zh) ? zl : zh; // the nearer band
            // Within 3 of the band, the avenue detour is skipped. Otherwise the route first moves
            // to the avenue's x (unless already within 3 of it) and then along the avenue to the
            // band.
            if (Mathf.Abs(at.z - over) > 3f)
            {
                float ax = AvenueX(at.x);
                if (Mathf.Abs(at.x - ax) > 3f) into.Add(new Vector3(ax, 0f, at.z));
                into.Add(new Vector3(ax, 0f, over));
            }
            // Both band points lie at x = x0 + (z − K)·t on their band's z, and the middle stop
            // lies at x0, K.
            into.Add(new Vector3(x0 + (over - K) * t, 0f, over));
            into.Add(new Vector3(x0, 0f, K));
            // `over` is always exactly zl or zh, so this comparison picks the other band.
            float bank = Mathf.Approximately(over, zl) ? zh : zl;
            into.Add(new Vector3(x0 + (bank - K) * t, 0f, bank));
            for (int i = 0; i < into.Count; i++)
            {
                var q = into[i];
                q.y = SwingCityBoxes.StreetSurfaceHeightAt(q.x * U, q.z * U) / U;
                // Every point takes the street surface height. Only stops after the first are
                // moved to room within 30 when the wolf does not fit; the start keeps its place.
                if (i > 0 && !SwingApexGiant.Fits("WOLF", q, out _)
                    && SwingApexGiant.RoomNear("WOLF", q, 30f, out var room)) q = room;
                into[i] = q;
            }
        }

        /// <summary>
        /// Tries 32, 24, 40 and 16 along `back` in that order, grounding each from 3 above `at`.
        /// The first spot that does not block a walker wins. If none passes, the result is 30 along
        /// `back`, unchecked and with no ground height.
        /// </summary>
        private Vector3 RetryNear(Vector3 at, Vector3 back)
        {
            foreach (float b in new[] { 32f, 24f, 40f, 16f })
            {
                var q = at + back * b;
                q.y = SwingCityBoxes.GroundHeightAt(q.x * U, q.z * U, (at.y + 3f) * U) / U;
                if (!SwingCityBoxes.BlocksWalker(q.x * U, q.z * U, q.y * U, 2f)) return q;
            }
            return at + back * 30f;
        }

        /// <summary>
        /// A retry from the stage mark. It clears the film, the tower hold, the drop, the voice,
        /// the army and the giant tags, and builds a fresh set. It re-enters the street part before
        /// the wolf begins again without growing.
        /// </summary>
        private void StreetAgainWolf()
        {
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            StreetLetMan();
            DropStrike(true);
            VoiceAgain();
            _vLowSaid = false;
            _dropDue = false;
            ArmyAgain();
            SwingGiantTags.Reset();
            _streetSet = MakeStreetSet(_streetL);
            if (_part != Part.Street) Go(Part.Street);
            StreetWolfBegin(_wolfAt, false);
            // The check matters because StreetWolfBegin can fail and end the street, and saved
            // health is only restored on a live wolf.
            if (_st == St.Wolf) SwingRival.StreetHealth01(_wolfHealth);
        }

        // He's down to the elephant's mark: the drop is due.
        private void StreetLast(Vector3 feet)
        {
            // Fires only in the wolves round of the street. `_dropFrom` keeps where he stood for
            // the drop.
            if (_part != Part.Street || _st != St.Wolves) return;
            _dropDue = true; _dropFrom = feet;
            StreetLog("he's taken enough damage (" + Mathf.RoundToInt(SwingRival.Health01 * 100f) + " % of him left): the drop");
        }

        // The street ends: the job is done (unless a test run), the tag rule and the army go,
        // and the after part shows `line`.
        private void StreetOver(string line, bool rings)
        {
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            StreetLetMan();

            // Test runs skip the job completion and only log.
            if (!_test) SwingJobs.Done(Key, 1, FinHoldFor, false);
            else Log("a test run: nothing saved");
            // Delegate equality matches the same target and method, so the tag filter is cleared
            // only when it is still this object's AllowTag.
            if (SwingGiantTags.Allow == new System.Func<Transform, string, bool>(AllowTag))
                SwingGiantTags.Allow = null;
            ArmyOff();

            _endText = line;
            _endRings = rings;
            // The end text is held for 6 before the state resets and the after part starts.
            _endLine = 6f;
            _st = St.None;
            Go(Part.After);
        }

        private void StreetLetMan()
        {
            // The tower is released only if it was taken and the rival still exists. The flag is
            // always cleared, so a second call does nothing.
            if (_streetTaken && SwingRival.StreetHas) SwingRival.TowerLet();
            _streetTaken = false;
        }

        /// <summary>
        /// Restarts the street from scratch with the same teardown as the wolf retry, then calls
        /// StreetBegin with true.
        /// </summary>
        private void StreetAgain()
        {
            if (_film != null && SwingCutscene.Playing) _film.Stop(false);
            _film = null;
            StreetLetMan();
            DropStrike(true);
            VoiceAgain();
            _vLowSaid = false;
            _dropDue = false;
            ArmyAgain();
            StreetBegin(null, true);
        }

        private void BeginAtStreet()
        {
            // Resets the street start to zero and builds the army before StreetBegin is called
            // with false.
            _streetL = Vector3.zero;
            MakeArmy();
            StreetBegin(null, false);
        }

        /// <summary>
        /// Drops the street state without ending the job or changing the part.
        /// </summary>
        private void StreetLetGo()
        {
            StreetLetMan();
            _st = St.None;
            _streetSet = null;
            _dropDue = false;
        }

        /// <summary>
        /// A zero `_streetFoe` counts as unset, and then the target falls back to 4 above the
        /// street start.
        /// </summary>
        private Vector3 StreetFoe => _streetFoe != Vector3.zero ? _streetFoe : _streetL + Vector3.up * 4f;

        /// <summary>
        /// The army fires only while one of his forms is out, not in the man's rounds or the drop.
        /// </summary>
        private bool StreetArmyFires => _part == Part.Street && (_st == St.Cat || _st == St.Wolf);

        // --- developer rows

        public static void DevToStreet()
        {
            // Refused while idle, after the end, or without a player motor.
            if (_it == null || _it._part == Part.Idle || _it._part == Part.After || _it._motor == null)
            {
                SwingCompass.Say("ONLY WHILE THE TOWER RUNS (OR TICK: START IT AT THE STREET)", SwingUI.Ink, 3f);
                return;
            }
            var me = _it;
            // Tears down the sewer, any film, the ape, the tower beasts, the rounds and the drop
            // before the street state is rebuilt.
            me.LeaveSewer(true);
            if (me._film != null && SwingCutscene.Playing) me._film.Stop(false);
            me._film = null;
            if (me._ape != null)
            {
                me._ape.Dispose(true);
                me._ape = null;
            }
            SwingApexBeasts.TowerOff(true);
            me.RoundsLetGo();
            me.StreetLetMan();
            me.DropStrike(true);
            me._dropDue = false;
            me._perchAt = 0f;
            me._perched = 0;
            me.FindTower();
            me._streetL = me.StreetStartAt();
            var route = new List<Vector3>(8);
            me.Route(me._streetL, route);
            // The player is placed 34 back along the route's first leg, or against `_faceN` on a
            // short route, grounded from 3 above the start, and faced at the start.
            Vector3 back = route.Count >= 2 ? FlatDir(route[0] - route[1]) : -me._faceN;
            var put = me._streetL + back * 34f;
            put.y = SwingCityBoxes.GroundHeightAt(put.x * U, put.z * U, (me._streetL.y + 3f) * U) / U;
            SwingJobCut.Put(me._motor, put, me._streetL);
            me.StreetBegin(null, true);
            Log("the developer's row: THE STREET now");
        }

        public static void DevStreetBeat()
        {
            // The short circuit means StreetBeatForm is attempted only while the street is on. The
            // message shows if it is off or the beat fails.
            if (!StreetOn || !SwingRival.StreetBeatForm())
                SwingCompass.Say("ONLY WITH ONE OF HIS FORMS OUT (THE STREET)", SwingUI.Ink, 3f);
        }

        public static void DevStreetEndMan()
        {
            // `&&` binds tighter than `||`, so this refuses when the street is off or the state is
            // neither Cats nor Wolves.
            if (!StreetOn || _it._st != St.Cats && _it._st != St.Wolves)
            {
                SwingCompass.Say("ONLY IN THE MAN'S ROUND (THE STREET)", SwingUI.Ink, 3f);
                return;
            }
            if (_it._st == St.Cats) SwingRival.TowerEnd();
            else SwingRival.StreetHealth01(Mathf.Clamp(ElephantAt, 0.05f, 0.9f));
            Log("the developer's row: the man's street round over (" + _it._st + ")");
        }

        public static void DevToWolf()
        {
            // Refused during the drop as well as outside the street.
            if (!StreetOn || _it._motor == null || _it._st == St.Drop)
            {
                SwingCompass.Say("ONLY IN THE STREET (THE STREET NOW FIRST)", SwingUI.Ink, 3f);
                return;
            }
            var me = _it;
            if (me._film != null && SwingCutscene.Playing) me._film.Stop(false);
            me._film = null;
            me.StreetLetMan();
            me._dropDue = false;
            var route = new List<Vector3>(8);
            me.Route(me._streetL, route);
            // The wolf appears at the street route's second point, or at the start if the route is
            // shorter. The player is put at its retry mark, facing it.
            Vector3 at = route.Count >= 2 ? route[1] : me._streetL;
            me._streetSet = me.MakeStreetSet(me._streetL);
            var wolfRoute = new List<Vector3>(8);
            me.WolfRoute(at, wolfRoute);
            var mark = me.RetryNear(at, wolfRoute.Count >= 2 ? FlatDir(wolfRoute[0] - wolfRoute[1]) : Vector3.back);
            SwingJobCut.Put(me._motor, mark, at);
            me.StreetWolfBegin(at, false);
            // Health is set to 0.7 only if the wolf was actually placed.
            me._wolfHealth = 0.7f;
            if (me._st == St.Wolf) SwingRival.StreetHealth01(0.7f);
            Log("the developer's row: THE WOLF now");
        }

        // --- the man's voice

        public static string ManText(string line)
        {
            // Returns null for a null line or one with no text entry.
            if (line == null || !ManTexts.TryGetValue(line, out var text)) return null;
            return text;
        }

        public static string[] ManStory(bool colonel) => colonel ? StoryColonel : StoryShark;

        // A beat name ("first", "crown") to the line for the side being played; any other is the line itself.
        public static string ManLine(string beat)
        {
            bool hero = _it != null && _it._hero;
            switch (beat)
            {
                case "first":
                    return hero ? FirstColonel : FirstShark;
                case "crown":
                    return hero ? StoryColonel[0] : StoryShark[0];
                default:
                    return beat;
            }
        }

        private string[] Story => _hero ? StoryColonel : StoryShark;

        private string[] Barks => _hero ? BarksColonel : BarksShark;

        private int Side => _hero ? 1 : 0;

        /// <summary>
        /// Runs at subsystem registration so the static story progress and heard lines start empty
        /// on each play session, even without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshVoice()
        {
            _storyAt[0] = 0;
            _storyAt[1] = 0;
            _heard.Clear();
        }

        private static void ManLog(string s)
        {
            Debug.Log("[SWING] apex tower · the man: " + s);
        }

        /// <summary>
        /// True within FillSeconds of the ape's last PainAt.
        /// </summary>
        private bool RoarNow => _ape != null && Time.time - _ape.PainAt < FillSeconds;

        // Puts one of his lines into a film (a cue and a subtitle); returns the time after it.
        public static float ManSay(List<SwingCutscene.Cue> cues, List<SwingCutscene.Line> lines, float at, string beat,
            string form = null, System.Func<Vector3> from = null)
        {
            // Returns `at` unchanged when there is no instance, no lists, talking is off, or the
            // voice has no such line, so callers can chain the calls without checks.
            string line = ManLine(beat);
            if (_it == null || cues == null || lines == null || !ManTalks || !SwingGiantVoice.Exists(line))
                return at;
            var me = _it;
            SwingGiantVoice.Prepare(line, form);
            // The line's length plus 0.35 sets both the subtitle time and the returned start of
            // the next line.
            float len = SwingGiantVoice.Length(line, form) + 0.35f;
            cues.Add(new SwingCutscene.Cue
            {
                at = at,
                sound = true,
                note = "his line: " + line,
                act = () =>
                {
                    SwingGiantVoice.Film(line, form, from);
                    // A line counts as heard only when its cue plays, not when it is scheduled.
                    _heard.Add(line);
                }
            });
            // A line without text still gets an empty subtitle entry timed like the sound.
            lines.Add(new SwingCutscene.Line { at = at, len = len, who = me.Who, text = ManText(line) ?? "", colour = me.Ink });
            ManLog("a film's line: " + line + (form != null ? " (as the " + form.ToLowerInvariant() + ")" : " (his own voice)"));
            return at + len;
        }

        // He speaks in play from `from`, in his own voice or as `form`.
        public static void ManSpeaks(System.Func<Vector3> from, string form = null, System.Func<float> mouthUnder = null)
        {
            if (_it == null) return;
            var me = _it;
            // An empty form means his own voice. The giant form with no source follows the ape's
            // head while the ape exists, and otherwise the tower top.
            string f = string.IsNullOrEmpty(form) ? null : form;
            if (f == GiantForm && from == null)
                from = () => me._ape != null ? me._ape.Head : me.TowerTop;
            bool wasOpen = me._vOpen;
            me._vOpen = true;
            me._vForm = f;
            SwingGiantVoice.Speaker(from, f, mouthUnder);
            me.PrepareVoice(f);
            // The lull timer is set only when the voice opens from closed, to 12–16 from now.
            if (!wasOpen) me._vLullAt = Time.time + Random.Range(12f, 16f);
            ManLog("he speaks in play now, " + (f != null ? "as the " + f.ToLowerInvariant() : "a man, his own voice"));
        }

        public static void ManHush()
        {
            if (_it != null) _it.VoiceHush();
        }

        public static void ManBark(string kind)
        {
            if (_it == null) return;
            switch (kind)
            {
                case "on": _it.TryBark(Bark.On); break;
                case "hit": _it.TryBark(Bark.Hit); break;
                case "off": _it.TryBark(Bark.Off); break;
                case "still": _it.TryBark(Bark.Still); break;
                case "low":
                    // Like StepStreet, this allows one low bark until `_vLowSaid` is reset.
                    if (!_it._vLowSaid && _it.TryBark(Bark.Low)) _it._vLowSaid = true;
                    break;
            }
        }

        private void VoiceBegin()
        {
            VoiceHush();
            _vLowSaid = false;
            _vBarkAt = 0f;
            _vQuietUntil = 0f;
            WrapStory();
            // Removing each handler before adding it keeps a single subscription if VoiceBegin
            // runs twice.
            SwingGiantRide.Mounted -= VoiceMounted;
            SwingGiantRide.Mounted += VoiceMounted;
            SwingGiantRide.Thrown -= VoiceThrown;
            SwingGiantRide.Thrown += VoiceThrown;
            PrepareVoice(GiantForm);
        }

        private void VoiceAgain()
        {
            VoiceHush();
            _vLowSaid = false;
            _vBarkAt = 0f;
            WrapStory();
        }

        private void VoiceLetGo()
        {
            VoiceHush();
            SwingGiantRide.Mounted -= VoiceMounted;
            SwingGiantRide.Thrown -= VoiceThrown;
            if (_vApe != null)
            {
                // The hurt handler is unhooked from the ape stored in `_vApe`, and the reference
                // is dropped.
                _vApe.onHurt -= VoiceHurt;
                _vApe = null;
            }
        }

        private void VoiceHush()
        {
            if (_vOpen) ManLog("quiet");
            _vOpen = false;
            _vForm = null;
            _vRiding = false;
            SwingGiantVoice.Stop();
            // Stops the voice and clears the speaker, so nothing keeps following the old source.
            SwingGiantVoice.Speaker(null, null, null);
        }

        // Once every line of his story was heard, it starts over.
        private void WrapStory()
        {
            string[] story = Story;
            // Skips forward past heard lines from the saved index. If any later line is unheard,
            // nothing changes.
            int at = _storyAt[Side];
            while (at < story.Length && _heard.Contains(story[at])) at++;
            if (at < story.Length) return;
            _storyAt[Side] = 0;
            // Only this side's story lines are forgotten, so barks and the other side's lines stay
            // heard.
            foreach (var s in story) _heard.Remove(s);
            ManLog("every line of his story was heard: from the start next time");
        }

        private void PrepareVoice(string form)
        {
            // With no form nothing is prepared. Otherwise every story line and bark for the
            // current side is prepared in that form.
            if (form == null) return;
            foreach (var s in Story) SwingGiantVoice.Prepare(s, form);
            foreach (var s in Barks) SwingGiantVoice.Prepare(s, form);
        }
    }
}
