/*
 * Runs the tower fight's rounds and the tunnels' music. Round one ends when the gorilla's damage
 * fills on the crown. A reveal then shrinks it near the roof's nearest edge while a rival is taken
 * over as the man. The man's round follows, and once he is gone or ends, the gorilla grows back
 * for round two, with a grab-and-hold finish at the end. The music half keeps static state: which
 * owner holds the current looping cue, and which cue a one-shot sting hands back to when UnderStep
 * sees the sting played out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Swing.UnityPort.SwingLockOn;

namespace Swing.UnityPort {
public sealed partial class SwingStoryApex : MonoBehaviour, IThing {
    /// <summary>THIS RUN'S ROUND while the gorilla holds the crown (round one, or
    /// round two after the man's round) — 0 outside it.</summary>
    public static int Round => _it != null && _it._part == Part.Top ? _it._round : 0;

    /// <summary>The rounds against HIM — true from the reveal through the man's round.</summary>
    public static bool ManRound => _it != null && (_it._part == Part.Reveal || _it._part == Part.Man);

    /// <summary>Has the reveal happened in this run (the film plays only the first time).</summary>
    public static bool Revealed => _it != null && _it._revealed;

    /// <summary>
    /// True during the reveal and the man's round, the two parts where the gorilla is out of the
    /// fight.
    /// </summary>
    private bool ApeHeld => _part == Part.Reveal || _part == Part.Man;

    /// <summary>
    /// Positions here are in metres, while SwingCityBoxes works in units scaled by U, so the point
    /// and the ceiling maxY are scaled going in and the height is scaled back coming out.
    /// </summary>
    private static float DeckGround(Vector3 p, float maxY) {
        return SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, maxY * U) / U;
    }

    /// <summary>
    /// Smoothstep on a clamped t: 0.25 gives 0.0625 × 2.5 = 0.156, 0.5 gives 0.5, and anything at
    /// or past 1 gives 1.
    /// </summary>
    private static float RoundSmooth(float t) {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Full reset for a fresh run. Clearing _revealed means the reveal film plays again, and the
    /// finish hold timer starts from zero.
    /// </summary>
    private void RoundsBegin() {
        _round = 1;
        _revealed = false;
        _growing = false;
        _manShown = false;
        _finOn = false;
        _finHeld = false;
        _finHeldFor = 0f;
        LetMan();
        SwingRival.TowerDress(_hero ? 2 : 1);
    }

    /// <summary>
    /// Restart within the same run: _revealed and the finish hold state are kept, so a second
    /// reveal plays in game without the film.
    /// </summary>
    private void RoundsAgain() {
        LetMan();
        _round = 1;
        _growing = false;
        _manShown = false;
        _finOn = false;
    }

    private void RoundsLetGo() {
        ClearRevealActor();
        LetMan();
        _round = 1;
        _growing = false;
    }

    private void RoundsOver() {
        LetMan();
    }

    /// <summary>
    /// Hands the rival back only if TowerTake succeeded, so it is safe to call repeatedly; the set
    /// is dropped so StepMan and TurnSpot stop updating it.
    /// </summary>
    private void LetMan() {
        if (_manTaken) SwingRival.TowerLet();
        _manTaken = false;
        _manSet = null;
    }

    /// <summary>
    /// Falls back to a point 1.9 m above where the man was placed when the rival reports no head,
    /// so speech still has an anchor.
    /// </summary>
    private Vector3 ManHead() {
        if (!SwingRival.TowerOut(out Vector3 head)) return _revealMan + Vector3.up * 1.9f;
        return head;
    }

    /// <summary>
    /// Fires once per run of round one: only before round two, with full damage, no cutscene, the
    /// player alive and the gorilla on the crown. Returns true when it has started the reveal.
    /// </summary>
    private bool RoundOneOver() {
        if (_round >= 2 || _ape == null || _ape.Harm01 < 1f || SwingCutscene.Playing || SwingPlayerDamage.Dead) return false;
        if (!_ape.OnTheCrown) return false;
        BeginReveal();
        return true;
    }

    private void ClearRevealActor() {
        if (revealActor) Destroy(revealActor.gameObject);
        revealActor = null;
    }

    /// <summary>
    /// Order matters: the army and beasts stop and any ride lets go of the gorilla before the
    /// shrink begins, and the man's spot is found before the rival is taken, because TowerTake
    /// needs both positions.
    /// </summary>
    private void BeginReveal() {
        bool firstTime = !_revealed;
        _revealed = true;
        Log("round one's damage full: THE REVEAL" + (firstTime ? " (the film)" : " (in play: it played already in this run)"));
        ArmyHold();
        SwingApexBeasts.TowerOff(firstTime);
        Transform root = _ape.Root;
        if (root != null) SwingGiantRide.LetGoOf(root);
        Vector3 feet = _ape.RoofFeet;
        // The man stands RevealStandFor back from the nearest roof edge, toward the gorilla;
        // DeckSpot falls back to the gorilla's feet if that point is off the deck or blocked.
        _revealOut = EdgeWay(feet, out Vector3 edge);
        _revealMan = DeckSpot(edge - _revealOut * RevealStandFor, feet);
        Vector3 shrinkTo = _ape.OnCrown(edge);
        _ape.BeginShrink(shrinkTo, _revealMan);
        Vector3 me = _motor.transform.position;
        // Only the first time, which is filmed, moves the player to a chosen viewing spot; later
        // reveals use wherever the player already stands.
        _revealStand = firstTime ? RevealStand() : me;
        _manSet = MakeManSet(me);
        // If no rival can be taken, StepMan sees _manTaken false and starts the regrowth at once.
        _manTaken = SwingRival.TowerTake(_manSet, _revealMan, _revealStand);
        if (!_manTaken) Log("no rival in the scene to be the man: the gorilla grows back at once (round two)");
        _manShown = false;
        _growing = false;
        if (firstTime) {
            SwingJobCut.Put(_motor, _revealStand, _revealMan + Vector3.up * RevealStandFor);
            revealActor = SwingActor.Create(Who, SwingFinalVillain.LookOf(_hero ? SwingFinalVillain.Who.Colonel : SwingFinalVillain.Who.SharkMan),
                _revealMan, YawOf(_revealStand - _revealMan), null);
            revealActor.LookAt(_revealStand + Vector3.up * RevealStandFor, 0f, 75f);
            revealActor.Show(false);
            PlayReveal();
        }
        Go(Part.Reveal);
    }

    /// <summary>
    /// Time comes from the film while it plays, otherwise from the part timer. The shrink reports
    /// both whether it is done and whether the man should be visible yet.
    /// </summary>
    private void StepReveal(Vector3 me, float dt) {
        bool filmed = _film != null;
        float t = filmed ? FilmNow : _partT;
        bool shrunk = true;
        bool manUp = true;
        if (_ape != null) shrunk = _ape.StepShrink(t, dt, out manUp);
        if (manUp && !_manShown) {
            _manShown = true;
            if (revealActor) revealActor.Show(true);
            else if (_manTaken) SwingRival.TowerShow(1f);
        }
        const float standAt = 2.01f;
        // While filmed, the rival's stoop follows the film clock and this step never ends the
        // reveal itself.
        if (filmed) {
            if (_manTaken) SwingRival.TowerStoop(1f - RoundSmooth((t - RevealStandUp) / RevealStandFor));
            return;
        }
        // In play, the stoop eases from 1 to 0 between t = 2.41 and 3.31; at t = 2.86, (0.45 /
        // 0.9) gives 0.5, and the stoop is 0.5.
        if (_manTaken && _manShown) SwingRival.TowerStoop(1f - RoundSmooth((t - standAt - 0.4f) / 0.9f));
        if (shrunk && t > standAt + HoleBank) RevealOver();
    }

    private void RevealOver() {
        if (_part != Part.Reveal) return;
        _film = null;
        if (_ape != null) _ape.FinishShrink();
        ClearRevealActor();
        if (_manTaken) {
            SwingRival.TowerShow(0f);
            SwingRival.TowerGo();
        }
        _manShown = true;
        ManSpeaks(ManHead, null, null);
        // Zero makes StepMan pick a fresh turn spot on its first step.
        _turnAskAt = 0f;
        Go(Part.Man);
    }

    /// <summary>
    /// Three ways to end the round: a growth already under way finishes, the man was never taken or
    /// the rival is gone from the scene, or the rival reports itself gone at a point. The last two
    /// grow the gorilla back there.
    /// </summary>
    private void StepMan(Vector3 me, float dt) {
        if (_growing) {
            if (_ape == null || _ape.StepGrow(dt)) RoundTwo();
            return;
        }
        SwingJobs.Objective("FIGHT HIM");
        if (!_manTaken || SwingRival.Live == null) {
            StartGrow(_manSet != null ? _manSet.turnAt : _revealMan);
            return;
        }
        if (SwingRival.TowerGone(out Vector3 goneAt)) {
            StartGrow(goneAt);
            return;
        }
        if (SwingRival.TowerOut(out Vector3 head)) {
            SwingMarker.Post(head + Vector3.up * 0.5f, Who, SwingMarker.Kind.Target, null, true);
        }
        // The rival's turn spot is refreshed at most every 2 s as the player moves.
        if (Time.time >= _turnAskAt && _manSet != null) {
            _turnAskAt = Time.time + 2f;
            _manSet.turnAt = TurnSpot(me);
        }
        SwingJobs.Leash(Flat(me - TowerMid), 700f, 0f, 0f, "GO BACK TO THE TOWER");
    }

    /// <summary>
    /// Without a gorilla there is nothing to grow, so round two starts at once. Otherwise it faces
    /// the player, unless the player is within 0.5 m (squared 0.25) of the spot, where the
    /// direction is unreliable and it faces back from the edge instead.
    /// </summary>
    private void StartGrow(Vector3 at) {
        if (_ape == null) {
            RoundTwo();
            return;
        }
        Vector3 spot = _ape.OnCrown(at);
        Vector3 toMe = _motor.transform.position - spot;
        toMe.y = 0f;
        _ape.BeginGrow(spot, toMe.sqrMagnitude > 0.25f ? YawOf(toMe) : YawOf(-_revealOut));
        _growing = true;
        ManSpeaks(null, GiantForm, null);
        Log("the man's round over: the gorilla grows out of the light on the crown (no film the second time)");
    }

    /// <summary>
    /// Round two scales the gorilla's gaps by RoundTwoGaps, kept within 0.3 to 1. Timers are pulled
    /// in: a swat is asked for in 4 to 6 s, a jet comes within 8 s at the latest, and perching is
    /// capped at 4.
    /// </summary>
    private void RoundTwo() {
        _growing = false;
        _round = 2;
        if (_ape != null) _ape.gapK = Mathf.Clamp(RoundTwoGaps, 0.3f, 1f);
        _armyLeaving = false;
        _swatter = null;
        _swatDone = false;
        _swatAsk = Time.time + UnityEngine.Random.Range(4f, 6f);
        _jetNext = Mathf.Min(_jetNext, Time.time + 8f);
        _perched = Mathf.Min(_perched, 4);
        _perchAt = Time.time + 4f;
        Log("ROUND TWO: its gaps × " + RoundTwoGaps.ToString("0.00") + "; its bar full now is THE BIG FALL");
        Go(Part.Top);
    }

    /// <summary>
    /// A point is on the deck when the ground found under a ceiling of HoleBank above the roof lies
    /// within 1 m of roof height.
    /// </summary>
    private bool OnDeck(Vector3 p) {
        return Mathf.Abs(DeckGround(p, _roofY + HoleBank) - _roofY) < 1f;
    }

    /// <summary>
    /// Walks outward in 0.5 m steps up to 80 m and returns the last point still on the deck at roof
    /// height. If even the first step is off, it returns the start lifted to the roof.
    /// </summary>
    private Vector3 EdgeAlong(Vector3 from, Vector3 dir) {
        Vector3 last = from;
        for (float step = 0.5f; step <= 80f; step += 0.5f) {
            Vector3 p = from + dir * step;
            if (!OnDeck(p)) break;
            last = p;
        }
        last.y = _roofY;
        return last;
    }

    /// <summary>
    /// Tries the four world axes and keeps the shortest walk to an edge; ties keep the earlier
    /// axis, so forward wins when all are equal.
    /// </summary>
    private Vector3 EdgeWay(Vector3 from, out Vector3 edge) {
        Vector3[] ways = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
        Vector3 best = Vector3.forward;
        edge = from;
        float nearest = float.MaxValue;
        foreach (Vector3 way in ways) {
            Vector3 end = EdgeAlong(from, way);
            float dist = Flat(end - from);
            if (dist < nearest) {
                nearest = dist;
                best = way;
                edge = end;
            }
        }
        return best;
    }

    /// <summary>
    /// Both the point and the fallback are snapped to the ground height; only the point must also
    /// be on the deck and unblocked for a walker.
    /// </summary>
    private Vector3 DeckSpot(Vector3 p, Vector3 fallback) {
        if (OnDeck(p) && !SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, (_roofY + 1f) * U, 2f)) {
            p.y = DeckGround(p, _roofY + HoleBank);
            return p;
        }
        fallback.y = DeckGround(fallback, _roofY + HoleBank);
        return fallback;
    }

    /// <summary>
    /// Tries 15 spots in order, farthest first (12 m back from the man down to 4.5 m), each
    /// straight behind and then 2.5 m to either side. The first one on the deck and unblocked wins,
    /// otherwise the tower top.
    /// </summary>
    private Vector3 RevealStand() {
        Vector3 side = Vector3.Cross(_revealOut, Vector3.up);
        foreach (float back in new[] { 12f, 10f, 8f, 6f, 4.5f }) {
            foreach (float across in new[] { 0f, 2.5f, -2.5f }) {
                Vector3 p = _revealMan - _revealOut * back + side * across;
                if (OnDeck(p) && !SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, (_roofY + 1f) * U, 2f)) {
                    p.y = DeckGround(p, _roofY + HoleBank);
                    return p;
                }
            }
        }
        return DeckSpot(TowerTop, TowerTop);
    }

    /// <summary>
    /// Of the crown centre and four diagonal points about 85 m out, it picks the one farthest from
    /// the player where the giant form fits, or else simply the farthest. The -1 start marks that
    /// nothing fit.
    /// </summary>
    private Vector3 TurnSpot(Vector3 me) {
        if (_ape == null) return TowerTop;
        Vector3 mid = _ape.OnCrown(TowerTop);
        Vector3[] spots = {
            mid,
            _ape.OnCrown(mid + new Vector3(60f, 0f, 60f)),
            _ape.OnCrown(mid + new Vector3(-60f, 0f, 60f)),
            _ape.OnCrown(mid + new Vector3(60f, 0f, -60f)),
            _ape.OnCrown(mid + new Vector3(-60f, 0f, -60f)),
        };
        Vector3 bestFit = mid;
        Vector3 farthest = mid;
        float bestFitDist = -1f;
        float farthestDist = -1f;
        foreach (Vector3 spot in spots) {
            Vector3 p = spot;
            p.y = DeckGround(p, _roofY + HoleBank);
            float dist = Flat(p - me);
            if (dist > farthestDist) {
                farthestDist = dist;
                farthest = p;
            }
            if (dist > bestFitDist && SwingApexGiant.Fits(GiantForm, p, out string _)) {
                bestFitDist = dist;
                bestFit = p;
            }
        }
        return bestFitDist >= 0f ? bestFit : farthest;
    }

    /// <summary>
    /// Ring radius comes from the deck's widest axis reach: a reach of 12 m gives 12 × 1.414 + 10 =
    /// 26.97 m, and a reach of 25 m gives 45.4, clamped to 40.
    /// </summary>
    private SwingRival.TowerSet MakeManSet(Vector3 me) {
        var set = new SwingRival.TowerSet {
            mid = TowerTop,
            deck = _roofY,
            tower = _tower,
            man = _hero ? 2 : 1,
            sprays = Mathf.Clamp(ManSprays, 1, 8),
            hurtEnds = Mathf.Clamp(ManHurtEnds, 0.1f, 0.85f),
        };
        float reach = 0f;
        foreach (Vector3 way in new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left }) {
            reach = Mathf.Max(reach, Flat(EdgeAlong(TowerTop, way) - TowerTop));
        }
        set.ringR = Mathf.Clamp(reach * 1.414f + 10f, 14f, 40f);
        Perches(set.perches);
        set.turnAt = TurnSpot(me);
        // The lambda captures this instance, so the rival's crown snapping follows the gorilla as
        // long as it exists and falls back to the tower top once it is gone.
        set.onCrown = p => _ape != null ? _ape.OnCrown(p) : TowerTop;
        Log("the man's set: his ring " + set.ringR.ToString("0") + " m round the crown, "
            + set.perches.Count + " perches, " + set.sprays + " sprays or "
            + Mathf.RoundToInt(set.hurtEnds * 100f) + " % of him");
        return set;
    }

    /// <summary>
    /// Collects at most 30 perch points, at most 3 per box. Each candidate must have ground within
    /// 0.4 m of the box top, be clear for a walker and be 5 m or more (squared 25) from every
    /// earlier perch.
    /// </summary>
    private void Perches(List<Vector3> into) {
        into.Clear();
        Vector3 mid = TowerMid;
        IReadOnlyList<SwingCityBoxes.Box> boxes = SwingCityBoxes.Boxes;
        Vector3[] corners = new Vector3[5];
        // First pass: the tower's own roof; second pass: the roofs around it.
        for (int pass = 0; pass < 2; pass++) {
            for (int i = 0; i < boxes.Count && into.Count < 30; i++) {
                SwingCityBoxes.Box box = boxes[i];
                if (box.floorOnly) continue;
                float top = box.top / U;
                // Only roofs from 80 m below to 60 m above the tower's roof count.
                if (top < _roofY - 80f || top > _roofY + 60f) continue;
                Vector3 centre = new Vector3(box.x / U, top, box.z / U);
                float dist = Flat(centre - mid);
                // A box centred within 2 m of the tower's middle is taken only in pass 0, and any
                // other within 110 m only in pass 1.
                if (dist > 110f || (pass == 0) != (dist < 2f)) continue;
                float halfW = 0.5f * box.w / U;
                float halfD = 0.5f * box.d / U;
                // Corners are inset by 40 % of the half-size, but never more than 1.2 m, so small
                // boxes keep their points on the roof.
                float inW = Mathf.Min(1.2f, halfW * 0.4f);
                float inD = Mathf.Min(1.2f, halfD * 0.4f);
                corners[0] = centre;
                corners[1] = centre + new Vector3(halfW - inW, 0f, halfD - inD);
                corners[2] = centre + new Vector3(-halfW + inW, 0f, halfD - inD);
                corners[3] = centre + new Vector3(halfW - inW, 0f, -halfD + inD);
                corners[4] = centre + new Vector3(-halfW + inW, 0f, -halfD + inD);
                // A perch pole offers only its centre; other boxes try the centre and four inset
                // corners.
                int tries = SwingCityBoxes.IsPerchPole(box) ? 1 : 5;
                for (int added = 0, c = 0; c < tries && added < 3 && into.Count < 30; c++) {
                    Vector3 p = corners[c];
                    float ground = DeckGround(p, top + HoleBank);
                    if (Mathf.Abs(ground - top) > 0.4f) continue;
                    if (SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, (top + 1f) * U, 2f)) continue;
                    bool taken = false;
                    foreach (Vector3 other in into) {
                        if ((other - p).sqrMagnitude < 25f) {
                            taken = true;
                            break;
                        }
                    }
                    if (taken) continue;
                    p.y = ground;
                    into.Add(p);
                    added++;
                }
            }
        }
    }

    /// <summary>
    /// The damage cap where the finish starts: 1 when RoofRounds is on, otherwise 1 minus GrabAt
    /// clamped to 0.05 to 0.9, so a GrabAt of 0.3 caps at 0.7.
    /// </summary>
    private float FinishCap => RoofRounds ? 1f : 1f - Mathf.Clamp(GrabAt, 0.05f, 0.9f);

    /// <summary>
    /// Returns false until the gorilla reaches its finish. The hold timer grows only while the
    /// player rides it and grips hard. It is not reset on letting go, so grip time adds up toward
    /// FinHoldFor.
    /// </summary>
    private bool StepFinish() {
        if (_ape == null || !_ape.AtFinish) return false;
        if (!_finOn) {
            _finOn = true;
            Log("its bar down to " + Mathf.RoundToInt((1f - _ape.Harm01) * 100f) + " % of its hold from off it: THE FINISH (" + GrabLine + ")");
        }
        bool riding = SwingGiantRide.Riding == _ape.Root;
        if (riding && SwingGiantRide.GripHard) _finHeldFor += Time.deltaTime;
        if (!_finHeld && _finHeldFor >= FinHoldFor) {
            _finHeld = true;
            Log("THE FINISH: he held on (RB / ALT)");
        }
        int asks = 0;
        string picked = SwingAbilityWheel.SelectedName;
        // The prompts follow three stages: not riding (how to get on), riding but not yet held
        // long enough (hold), and held (strike with the picked power, plus keep holding). Each
        // stage fills one or two asks.
        if (!riding) {
            SwingJobs.Objective(GrabLine);
            if (SwingAbilityWheel.WebsEnabled) {
                _finAsks[asks++] = SwingAsk.Either(SwingBtn.LT, SwingBtn.RT, "RIGHT CLICK", "LEFT CLICK", "WEB HIM", SwingGesture.Hold);
            } else {
                if (SwingAbilityWheel.FlightEnabled) {
                    _finAsks[asks++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "DIVE ONTO HIS BACK");
                } else if (picked == "SPEED") {
                    _finAsks[asks++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.up, "W", "RUN UP HIS SIDE");
                }
                // The wording changes when a dive or run option already fills the first slot.
                string pickLine = asks > 0 ? "OR PICK SWING TO WEB HIM" : "PICK SWING TO WEB HIM";
                _finAsks[asks++] = SwingAsk.Hold(SwingBtn.LB, "TAB", pickLine, -1f);
            }
        } else if (!_finHeld) {
            SwingJobs.Objective(HoldLine);
            _finAsks[asks++] = SwingAsk.Hold(SwingBtn.RB, "ALT", HoldLine, -1f);
        } else {
            SwingJobs.Objective(FinishLine);
            string strike = picked == "LASERS" ? "LASER HIM"
                          : picked == "ELECTRIC" ? "SHOCK HIM"
                          : picked == "FIRE" ? "BURN HIM"
                          : null;
            _finAsks[asks++] = strike != null
                ? SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", strike, -1f)
                : SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK LASERS, ELECTRIC OR FIRE", -1f);
            _finAsks[asks++] = SwingAsk.Hold(SwingBtn.RB, "ALT", HoldLine, -1f);
        }
        // Every branch sets one or two asks, so _finAsks must hold at least two.
        if (asks == 1) SwingHud.Prompt(_finAsks[0], SwingHud.Pri.Interact);
        else SwingHud.Prompt(_finAsks[0], _finAsks[1], SwingHud.Pri.Interact);
        return true;
    }

    /// <summary>
    /// Debug shortcut that sets the cap and drops the damage straight to the finish; it refuses
    /// outside round play on the crown or with RoofRounds on.
    /// </summary>
    public static void DevToGrab() {
        if (_it == null || _it._ape == null || _it._part != Part.Top) {
            SwingCompass.Say("ONLY WITH THE GORILLA ON THE CROWN (THE TOWER)", SwingUI.Ink, 3f);
            return;
        }
        if (RoofRounds) {
            SwingCompass.Say("ONLY WITH THE REVEAL'S ROUNDS OFF", SwingUI.Ink, 3f);
            return;
        }
        _it._ape.capK = _it.FinishCap;
        _it._ape.HarmTo(_it._ape.capK);
        Log("the developer's row: its bar down to THE FINISH");
    }

    /// <summary>
    /// Filling the damage lets RoundOneOver start the reveal in round one.
    /// </summary>
    public static void DevFillHarm() {
        if (_it == null || _it._ape == null || _it._part != Part.Top) {
            SwingCompass.Say("ONLY WITH THE GORILLA ON THE CROWN (THE TOWER)", SwingUI.Ink, 3f);
            return;
        }
        _it._ape.HarmFull();
        Log("the developer's row: its damage full (round " + _it._round + ")");
    }

    /// <summary>
    /// Asks the rival to end itself; StepMan then sees it gone and starts the regrowth.
    /// </summary>
    public static void DevEndMan() {
        if (_it == null || _it._part != Part.Man || _it._growing) {
            SwingCompass.Say("ONLY IN THE MAN'S ROUND (THE TOWER)", SwingUI.Ink, 3f);
            return;
        }
        SwingRival.TowerEnd();
        Log("the developer's row: the man's round over");
    }

    // The tunnels' music: looping cues by name, and one-shot stings that hand
    // back to a cue once they have played out.
    public static string[] UnderTakes => Turn(TunnelsCue, UnderSet);

    /// <summary>
    /// Starts the tunnels' base cue, fading in over 4 s unless told otherwise.
    /// </summary>
    public static void UnderOn(string owner, float inS = 4f) {
        UnderCue(owner, "UNDER", inS);
    }

    /// <summary>
    /// Runs at Unity's subsystem registration so the static cue state starts empty on each play,
    /// even when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void UnderFresh() {
        _underStingOwner = null;
        _underThen = null;
        _underNow = null;
        _underOwner = null;
    }

    /// <summary>
    /// Case, spaces, underscores and dashes are ignored, so "croc fight" and "Croc_Fight" both
    /// become "CROCFIGHT".
    /// </summary>
    private static string UnderName(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        return s.ToUpperInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
    }

    /// <summary>
    /// Fade-in and crossfade default to 4 s and 8 s; the fast cues (SNAKE, CROCFIGHT) use 1 s and 4
    /// s, and DARK fades in over 6 s.
    /// </summary>
    private static bool UnderSpec(string name, out string[] takes, out float inS, out float cross) {
        takes = null;
        inS = 4f;
        cross = 8f;
        switch (name) {
            case "UNDER":
                takes = UnderTakes;
                return true;
            case "SNAKE":
                takes = Turn(SnakeCue, SnakeTakes);
                inS = 1f;
                cross = 4f;
                return true;
            case "DARK":
                takes = Turn(DarkCue, DarkTakes);
                inS = 6f;
                return true;
            case "CROC":
                takes = Turn(CrocCue, CrocTakes);
                return true;
            case "CROCFIGHT":
                takes = Turn(CrocFightCue, CrocFightTakes);
                inS = 1f;
                cross = 4f;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A new cue cancels any pending hand-back from a sting and records the owner and the cue. A
    /// negative inS means use the cue's own fade-in.
    /// </summary>
    public static bool UnderCue(string owner, string cue, float inS = -1f) {
        string name = UnderName(cue);
        if (!UnderSpec(name, out string[] takes, out float specIn, out float cross)) {
            Debug.Log("[SWING] music · no UNDER cue called " + cue);
            return false;
        }
        _underThen = null;
        _underOwner = owner;
        _underNow = name;
        SwingMusic.CueTakes(owner, inS >= 0f ? inS : specIn, cross, false, takes);
        return true;
    }

    /// <summary>
    /// The cue to return to after the sting is chosen in this order: the one asked for; SNAKE after
    /// STRIKE; this owner's current cue; this owner's pending one; otherwise CROC.
    /// </summary>
    public static bool UnderSting(string owner, string sting, string then = null) {
        string name = UnderName(sting);
        string take = name == "STRIKE" ? One(StrikeCue, StrikeTake)
                    : name == "EYES" ? One(EyesCue, EyesTake)
                    : null;
        if (take == null) {
            Debug.Log("[SWING] music · no UNDER sting called " + sting);
            return false;
        }
        string next = then != null ? UnderName(then)
                    : name == "STRIKE" ? "SNAKE"
                    : _underOwner == owner && !string.IsNullOrEmpty(_underNow) ? _underNow
                    : _underThen != null && _underStingOwner == owner ? _underThen
                    : "CROC";
        AudioClip clip = Resources.Load<AudioClip>("Music/" + take);
        // With no clip found, the sting is skipped and the next cue starts at once, so the music
        // does not go silent.
        if (clip == null) {
            Debug.Log("[SWING] music · no take at Resources/Music/" + take);
            if (next.Length > 0) UnderCue(owner, next, -1f);
            return false;
        }
        _underStingLen = clip.length;
        _underStingAt = Time.unscaledTime;
        _underStingHeard = false;
        _underStingOwner = owner;
        _underThen = next.Length > 0 ? next : null;
        _underOwner = owner;
        // Clearing _underNow while the sting plays means a second sting falls through to the
        // pending _underThen instead of a stale cue.
        _underNow = null;
        SwingMusic.CueTakes(owner, 0.1f, 0.1f, true, new[] { take });
        return true;
    }

    /// <summary>
    /// Clears only what this owner holds, so another owner's cue or pending hand-back stays in
    /// place.
    /// </summary>
    public static void UnderOff(string owner) {
        if (_underStingOwner == owner) _underThen = null;
        if (_underOwner == owner) {
            _underOwner = null;
            _underNow = null;
        }
        SwingMusic.CueOff(owner);
    }

    /// <summary>
    /// Hands back once the sting has been heard and either stopped reporting a time or reached 4 s
    /// before its end, which matches the 4 s fade-in. It also hands back after 15 s regardless. A
    /// 10 s sting hands over at 6 s.
    /// </summary>
    private static void UnderStep() {
        if (_underThen == null) return;
        // While audio is paused, the start time is pushed forward so the 15 s limit counts only
        // time that played.
        if (AudioListener.pause) {
            _underStingAt += Time.unscaledDeltaTime;
            return;
        }
        // If the music no longer holds the sting's cue, something else took over and the hand-back
        // is dropped.
        if (!SwingMusic.CueHolds) {
            _underThen = null;
            return;
        }
        float at = SwingMusic.CueTime;
        if (at >= 0f) _underStingHeard = true;
        bool playedOut = _underStingHeard && (at < 0f || at >= _underStingLen - 4f);
        if (!playedOut && Time.unscaledTime - _underStingAt <= 15f) return;
        string next = _underThen;
        _underThen = null;
        UnderCue(_underStingOwner, next, 4f);
    }

    /// <summary>
    /// Picks the take order for a cue: set 1 gives only _a, 2 only _b, 3 gives _b then _a, and any
    /// other value gives _a then _b.
    /// </summary>
    private static string[] Turn(string cue, int set) {
        switch (set) {
            case 1: return new[] { cue + "_a" };
            case 2: return new[] { cue + "_b" };
            case 3: return new[] { cue + "_b", cue + "_a" };
            default: return new[] { cue + "_a", cue + "_b" };
        }
    }

    /// <summary>
    /// A single sting take: set 1 gives _b, and any other value gives _a.
    /// </summary>
    private static string One(string cue, int set) {
        return cue + (set == 1 ? "_b" : "_a");
    }
}
}
