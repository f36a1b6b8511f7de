/*
 * Stages and plays the tower's two cutscenes, and maps story progress to the indices used by a map
 * row. The tower film first places the player with StageHim, either hovering him at a spot from
 * AirMark or standing him on a scored ground spot. PlayTowerFilm then builds six timed shots
 * around that spot and the gorilla's aim point, with cues that share jet state through closures.
 * The fall film builds two shots whose look and focus delegates share one FallKeep, so FallBody
 * smooths a moving body point once per frame. TakeRowPart consumes the static RowPart and RowTest
 * request into _from, which FromRowPart later acts on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        /// <summary>
        /// Returns where he will watch from. If he is airborne and FilmHoldBegin holds, he is held
        /// at AirMark's point. Otherwise ground spots are scored: 100 if the sightline to g is
        /// blocked, 30 times Clutter, 0.5 per degree of elevation outside 18 to 42, plus flat
        /// distance divided by BreakGuard. The lowest score wins. If every spot is skipped,
        /// RetrySpot is used.
        /// </summary>
        private Vector3 StageHim(Vector3 g, float span)
        {
            Vector3 me = _motor.transform.position;
            if (_motor.FilmAirborne() && _motor.FilmHoldBegin())
            {
                Vector3 mark = AirMark(me, g, span);
                Vector3 d = mark - me;
                // 0.25 is a squared length, so only a move of more than 0.5 units repositions him
                // and snaps the camera.
                bool moved = d.sqrMagnitude > 0.25f;
                if (moved)
                {
                    _motor.FilmMove(mark, g - mark);
                    // a runs from a point 1.65 above the mark to g. Yaw comes from Atan2(x, z).
                    // Pitch is clamped to -10 to 15 degrees, with the flat length floored at 0.1.
                    Vector3 a = g - (mark + Vector3.up * 1.65f);
                    SwingCameraRig rig = FindFirstObjectByType<SwingCameraRig>();
                    if (rig != null)
                        rig.SnapLook(Mathf.Atan2(a.x, a.z) * Mathf.Rad2Deg,
                            Mathf.Clamp(Mathf.Atan2(a.y, Mathf.Max(0.1f, Flat(a))) * Mathf.Rad2Deg, -10f, 15f));
                }
                _motor.FilmFace(g);
                Log("film 1: he's held in the air " + (moved ? Flat(mark - me).ToString("0") + " m from where he was" : "where he is") + ", " + (mark - g).magnitude.ToString("0") + " m from it");
                return mark;
            }
            // Only when he is standing, not seated and no SwingDriver is active is his own
            // position kept as candidate 0, at its real height.
            bool grounded = _motor.Grounded && !_motor.Seated && !SwingDriver.Active;
            // Holds up to 25 candidates: his own spot, 12 near spots wide of the face and 12
            // farther out near the face's centre line.
            List<Vector3> spots = new List<Vector3>(26);
            if (grounded)
                spots.Add(me);
            // Near ring: 24 or 32 out along the face normal and 60 to 110 to either side.
            foreach (float outD in new[] { 24f, 32f })
                foreach (float side in new[] { 60f, -60f, 85f, -85f, 110f, -110f })
                    spots.Add(_faceFoot + _faceN * outD + _faceSide * side);
            // Far spots: 80 to 155 out, at most 25 to either side.
            foreach (float outD in new[] { 80f, 105f, 130f, 155f })
                foreach (float side in new[] { 0f, 25f, -25f })
                    spots.Add(_faceFoot + _faceN * outD + _faceSide * side);
            Vector3 better = RetrySpot;
            float score = float.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 p = spots[i];
                // His current spot skips the ground snap and the walker-block test, because he
                // already stands there.
                bool iAmAlreadyThere = grounded && i == 0;
                if (!iAmAlreadyThere)
                {
                    // Positions are scaled by U into SwingCityBoxes' scale and the height is
                    // divided back. A spot that blocks a walker is dropped.
                    p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, 20.28f) / U;
                    if (SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, p.y * U, 2f))
                        continue;
                }
                Vector3 hisHead = p + Vector3.up * 1.72f;
                Vector3 dir = g - hisHead;
                float dist = dir.magnitude;
                // An eye closer than 70 or farther than 270 from g is not a candidate.
                if (dist < 70f || dist > 270f)
                    continue;
                // Elevation from his eye to g. For example, dir.y 50 over dist 100 gives asin(0.5)
                // = 30 degrees, with no penalty. 60 degrees would add 0.5 × 18 = 9.
                float angle = Mathf.Asin(Mathf.Clamp(dir.y / dist, -1f, 1f)) * Mathf.Rad2Deg;
                float s = 0f;
                // The segment starts 1 unit off his head and stops FinHoldFor × span short of g,
                // so hits inside that end zone are not counted.
                if (Physics.Linecast(hisHead + dir / dist, g - dir / dist * (FinHoldFor * span), SetMask, QueryTriggerInteraction.Ignore))
                    s += 100f;
                s += 30f * Clutter(hisHead, g, FovFor(span, dist, 0.42f, 3f, 30f), dist, 0.85f);
                s += 0.5f * (Mathf.Max(0f, angle - 42f) + Mathf.Max(0f, 18f - angle));
                s += Flat(p - me) / BreakGuard;
                // A small tie-break in favour of not moving him.
                if (iAmAlreadyThere) s -= 1f;
                if (s < score)
                {
                    score = s;
                    better = p;
                }
            }
            // Moves him to the winning spot, facing g.
            SwingJobCut.Put(_motor, better, g);
            Log("film 1: he's stood " + ((grounded && Flat(better - me) < 0.5f) ? "where he is" : Flat(better - me).ToString("0") + " m from where he was") + ", " + (better - g).magnitude.ToString("0") + " m from it");
            return better;
        }
        /// <summary>
        /// Keeps him in place while the parachute holds or when he already sees g. Otherwise it
        /// tries 42 points in front of the face, each at least 4 above the ground and never below
        /// his current height. Only points that pass AirSees are scored, by distance moved plus 80
        /// times Clutter. If none pass, his own position is returned.
        /// </summary>
        private Vector3 AirMark(Vector3 me, Vector3 g, float span)
        {
            if (SwingParachute.Holding || AirSees(me, g, span, true))
                return me;
            Vector3 best = me;
            float score = float.MaxValue;
            foreach (float outD in new[] { 60f, 80f, 105f, 130f, 155f, 180f })
                foreach (float side in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f })
                {
                    Vector3 p = _faceFoot + _faceN * outD + _faceSide * side;
                    p.y = Mathf.Max(me.y, SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, 20.28f) / U + 4f);
                    if (!AirSees(p, g, span, false))
                        continue;
                    Vector3 hisHead = p + Vector3.up * 1.72f;
                    float dist = (g - hisHead).magnitude;
                    float s = (p - me).magnitude + 80f * Clutter(hisHead, g, FovFor(span, dist, 0.42f, 3f, 30f), dist, 0.85f);
                    if (s < score) { score = s; best = p; }
                }
            return best;
        }
        /// <summary>
        /// With his true, the range is 30 to 360 and there is no clearance test. For a candidate
        /// the range is 70 to 300, and a radius-2 sphere 1 unit above p must hit nothing. Both
        /// cases use the same shortened linecast as StageHim.
        /// </summary>
        private static bool AirSees(Vector3 p, Vector3 g, float span, bool his)
        {
            Vector3 hisHead = p + Vector3.up * 1.72f, d = g - hisHead;
            float dist = d.magnitude;
            if (dist < (his ? 30f : 70f) || dist > (his ? 360f : 300f)) return false;
            if (!his && Physics.CheckSphere(p + Vector3.up, 2f, SetMask, QueryTriggerInteraction.Ignore)) return false;
            return !Physics.Linecast(hisHead + d / dist, g - d / dist * (FinHoldFor * span), SetMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Timeline: him 0–3 s, eyeline 3–6 s, gorilla 6–9.4 s, jet 9.4–12 s, eagles 12–14.4 s,
        /// held 14.4–17.4 s. Without an ape, the target is a fixed point 4 out from the face at
        /// StartY + 6, with span 12.
        /// </summary>
        private void PlayTowerFilm()
        {
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(6);
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>(10);
            Vector3 n = _faceN, side = _faceSide, up = Vector3.up;
            Vector3 g0;
            float span;
            if (_ape != null)
                span = ApeSpan(out g0, false);
            else
            {
                g0 = _faceFoot + up * (StartY + 6f) + n * 4f;
                span = 12f;
            }
            // midOff keeps the aim point's offset from the chest. ape() calls ApeSpan and then
            // re-reads the chest on each call, so the aim follows the moving gorilla.
            Vector3 midOff = _ape != null ? g0 - _ape.Chest : Vector3.zero;
            Func<Vector3> ape = () => { ApeSpan(out Vector3 _, false); return _ape != null ? _ape.Chest + midOff : g0; };

            // Eye height defaults to 1.72. A measured head height between 1.2 and 2.8 replaces it,
            // plus 0.05.
            float ht = 1.72f;
            {
                float my = _motor.transform.position.y;
                float headY = HisHeadNow(_motor.transform.position + up * 1.72f).y;
                float eye = headY - my;
                if (eye > 1.2f && eye < 2.8f)
                    ht = eye + 0.05f;
            }
            // StageHim must run first, because me, head and f all derive from where he ends up.
            Vector3 me = StageHim(g0, span);
            Vector3 head = me + up * ht;
            Vector3 f = FlatDir(g0 - me);
            Vector3 r = Vector3.Cross(up, f);
            // keepRSign picks which side of his line to g the cameras keep. It follows the face
            // normal unless that is nearly square to r (|dot| ≤ 0.2), and then defaults to +1.
            // whichSHead maps that side onto the face's side axis.
            float rAway = Vector3.Dot(_faceN, r);
            float keepRSign = Mathf.Abs(rAway) > 0.2f ? Mathf.Sign(rAway) : 1f;
            Vector3 keepRight = r * keepRSign;
            float whichSHead = Vector3.Dot(side, keepRight) >= 0f ? 1f : -1f;
            Vector3 bestS = SwingJobFrame.BestSingle(me, g0, 24f, RocksT1, keepRSign, 28f, null, ht);
            SwingCutscene.Shot s1 = Shot(0f, 3f, bestS, bestS + (head - bestS) * 0.07f, me + up * (ht - 0.27f), 28f, "HIM, AS HE COMES UP", 0.04f);
            s1.focusOn = () => HisHeadNow(_motor.transform.position + up * 1.72f);
            shots.Add(s1);
            Vector3 eyeL0 = head + f * 0.45f;
            // The eyeline aims below the target by half the height gap, clamped to 0 to 2.2 ×
            // span. For example, g0 20 above the eye with span 12 gives drop 10.
            float drop = Mathf.Clamp(0.5f * (g0.y - eyeL0.y), 0f, 2.2f * span);
            SwingCutscene.Shot s2 = Shot(3f, 3f, eyeL0, eyeL0, g0 - up * drop, FovFor(span, (g0 - eyeL0).magnitude, 0.42f, 3f, 24f), "HIS EYELINE", 0.02f);
            s2.lookOn = () => ape() - up * drop;
            s2.focusOn = ape;
            s2.room = 0.5f * span;
            shots.Add(s2);
            // At 3 s, s2's cached spot is set to 0.45 ahead of the head position found at staging.
            cues.Add(new SwingCutscene.Cue { at = 3f, note = "his eye, where his head is", act = () => s2.spotCached = head + f * 0.45f });

            // The first FOV assumes a 74-unit distance, for ranking only. It is recomputed from
            // the chosen spot's real distance.
            float baseFov = FovFor(span, 74f, 0.36f, 18f, 40f);
            List<Vector3> spots = new List<Vector3>(10);
            // Ten candidates: five angles off the face normal (LeapUp first) at radii 76 and 62, 2
            // below g0, each pushed clear by Clear toward a point 20 out. A spot more than 4 units
            // on the wrong side of keepRight is dropped.
            foreach (float th in new[] { LeapUp, 34f, 46f, 12f, 58f })
                foreach (float az in new[] { 76f, 62f })
                {
                    float t = th * Mathf.Deg2Rad;
                    Vector3 cand = Clear(g0 + (n * Mathf.Cos(t) + side * (whichSHead * Mathf.Sin(t))) * az - up * 2f, g0 + n * 20f);
                    if (Vector3.Dot(cand - g0, keepRight) > -4f) spots.Add(cand);
                }
            // If every candidate was dropped, one fallback spot on the whichSHead side keeps Pick
            // supplied.
            if (spots.Count == 0) spots.Add(Clear(g0 + n * 72f + side * (24f * whichSHead) - up * 2f, g0 + n * 20f));
            Vector3 e3 = Pick(spots, g0, baseFov, FinHoldFor * span);
            baseFov = FovFor(span, (e3 - g0).magnitude, 0.36f, 18f, 40f);
            SwingCutscene.Shot s3 = Shot(6f, 9.4f - 6f, e3, Vector3.Lerp(e3, g0, 0.1f), g0, baseFov, "THE GORILLA", 0.04f);
            s3.lookOn = ape;
            s3.focusOn = ape;
            s3.room = 0.5f * span;
            shots.Add(s3);
            // The sound's vector runs from him to a point 10 above g0, divided by
            // SwingAudio.RoarTall.
            cues.Add(new SwingCutscene.Cue { at = 7.7f, note = "its roar", act = () =>
            {
                if (_ape != null)
                    _ape.Roar();
                SwingAudio.HostRoar((g0 + Vector3.up * 10f - _motor.transform.position) / SwingAudio.RoarTall);
            } });

            float fovJet = FovFor(span, 38f, 0.42f, 26f, 50f);
            spots.Clear();
            // Four jet-shot spots 30 to 52 to the whichSHead side, 7 to 15 out and 1 up.
            foreach (Vector2 q in new[] { new Vector2(36f, 9f), new Vector2(44f, 12f), new Vector2(30f, 7f), new Vector2(52f, 15f) })
                spots.Add(g0 + side * (whichSHead * q.x) + n * q.y + up);
            Vector3 e4 = Pick(spots, g0, fovJet, FinHoldFor * span);
            fovJet = FovFor(span, (e4 - g0).magnitude, 0.42f, 26f, 50f);
            SwingCutscene.Shot s4 = Shot(9.4f, 12f - 9.4f, e4, Vector3.Lerp(e4, g0, 0.05f), g0, fovJet, "THE JET", 0.05f);
            s4.lookOn = ape;
            s4.focusOn = ape;
            s4.room = 0.5f * span;
            shots.Add(s4);
            Vector3 jetSide = side * whichSHead;
            Vector3 jetOff = n * 18f + up * 6f;
            // The cues share one Jet through jet[0]. The first cue creates the gun, and the later
            // cues return early if it is still null.
            Jet[] jet = { new Jet() };
            cues.Add(new SwingCutscene.Cue { at = 9.4f, note = "the jet, out of the distance", act = () =>
            {
                // _model is generated only on first use and reused afterwards.
                _model = _model != null ? _model : SwingModelLibrary.Generated(SwingModelLibrary.FighterJet);
                if (jet[0].gun == null) jet[0].gun = SwingModelLibrary.MakeGunMount(null, _model, SwingModelLibrary.ClampAreaDimension(FighterJetDim, MaxJetDim), "jet");
                if (jet[0].gun == null) return;
                // The jet starts 9 units toward the opposite side, 18 out and 6 up, yawed to face
                // along -jetSide. Its heading is set to that same 9-unit vector.
                jet[0].gun.transform.SetPositionAndRotation(g0 - jetSide * 9f + jetOff, Quaternion.Euler(0f, Mathf.Atan2(-jetSide.x, -jetSide.z) * Mathf.Rad2Deg, 0f));
                jet[0].began = Time.time;
                jet[0].heading = -jetSide * 9f;
                SwingModelLibrary.PlayFlySound(jet[0].gun.gameObject);
            } });
            // At 10.6 s, point is placed 1 unit behind the gun along its heading and JetPass
            // starts. A subtitle shows if that point is within 150 of his head.
            cues.Add(new SwingCutscene.Cue { at = 9.4f + 1.2f, note = "the jet's scream", sound = true, act = () =>
            {
                if (jet[0].gun == null) return;
                jet[0].point.position = jet[0].gun.transform.position - jet[0].heading.normalized;
                StartCoroutine(JetPass(jet[0]));
                if (Vector3.Distance(jet[0].point.position, _motor.transform.position + up * 1.7f) < 150f)
                    SwingSubtitle.Say("", "IIIIIIIIIIII", 1.2f);
            } });
            // At 10.95 s, both the point and the gun are hidden.
            cues.Add(new SwingCutscene.Cue { at = 10.95f, note = "the glass", sound = true, act = () =>
            {
                if (jet[0].gun == null) return;
                jet[0].point.gameObject.SetActive(false);
                jet[0].gun.gameObject.SetActive(false);
            } });
            // While the jet exists, ape.him returns its position. The cue at 12 s clears ape.him
            // again.
            if (_ape != null)
                _ape.him = () => jet[0].gun != null ? jet[0].gun.transform.position : (Vector3?)null;
            cues.Add(new SwingCutscene.Cue { at = 12f, note = "its look its own again", act = () =>
            {
                if (_ape != null)
                    _ape.him = null;
            } });
            Interlace(s3);
            Interlace(s4);
            // Fallback eye for the eagles shot, used when no roof qualifies.
            Vector3 e5 = g0 + n * 58f + side * (whichSHead * LeapUp) - up * 14f;
            Vector3 perch = Vector3.zero;
            Vector3 perchAlong = side;
            float best = float.MaxValue;
            // For each roof, lip is the point on its top nearest g0, inset HoleBank from the edges
            // and 0.25 above. Only roofs 45 to 200 from g0 are scored. Cost adds height gap/8 and
            // distance/60, so d = 120 with a 16 gap adds 2 + 2, plus 40 if the eye cannot see the
            // lip.
            foreach (Bounds roof in _roofs)
            {
                Vector3 lip = new Vector3(Mathf.Clamp(g0.x, roof.min.x + HoleBank, roof.max.x - HoleBank), roof.max.y + 0.25f, Mathf.Clamp(g0.z, roof.min.z + HoleBank, roof.max.z - HoleBank));
                float d = (g0 - lip).magnitude;
                if (d < 45f || d > 200f) continue;
                Vector3 inward = FlatDir(roof.center - lip);
                // The roof's width along whichever horizontal axis inward mostly points. This sets
                // the eye's inset (FinHoldFor × width, clamped 7 to 13).
                float across = Mathf.Abs(inward.x) > Mathf.Abs(inward.z) ? roof.size.x : roof.size.z;
                Vector3 roofEye = lip + inward * Mathf.Clamp(FinHoldFor * across, 7f, 13f) + up * 2.2f;
                // FOV is the angle between the lip and g0 seen from the eye, divided by FinHoldFor
                // and clamped to 34 to 62.
                float th = Mathf.Clamp(Vector3.Angle(lip + up * HoleBank - roofEye, g0 - roofEye) / FinHoldFor, 34f, 62f);
                float cost = LensCost(roofEye, g0, th, FinHoldFor * span, 0.5f) + Mathf.Abs(g0.y - lip.y) / 8f + d / 60f;
                if (Physics.Linecast(roofEye, lip + up * HoleBank, SetMask, QueryTriggerInteraction.Ignore))
                    cost += 40f;
                if (cost < best)
                {
                    best = cost;
                    e5 = roofEye;
                    perch = lip;
                    perchAlong = Vector3.Cross(up, inward);
                }
            }
            // A perch still at zero means no roof won. The shot then looks 12 above g0 at 46
            // degrees, from the fallback eye pushed clear.
            bool onRoof = perch != Vector3.zero;
            Func<Vector3> lk = onRoof ? () => perch + up * HoleBank : (Func<Vector3>)(() => g0 + up * 12f);
            float f5 = onRoof ? Mathf.Clamp(Vector3.Angle(perch + up * HoleBank - e5, g0 - e5) / FinHoldFor, 34f, 62f) : 46f;
            if (!onRoof)
                e5 = Clear(e5, g0 + n * 20f);
            SwingCutscene.Shot s5 = Shot(12f, 14.4f - 12f, e5, e5, lk(), f5, "THE EAGLES", 0.05f);
            s5.lookOn = lk;
            s5.focusOn = onRoof ? () => perch + up * HoleBank : ape;
            shots.Add(s5);
            // The eagles are sent to the perch only when a roof was chosen.
            if (onRoof) cues.Add(new SwingCutscene.Cue { at = 12f, note = "two eagles on the roof's edge", act = () => { if (_ape != null) _ape.HostToRoof(perch, perchAlong); } });
            // Aim point 0.75 below his eye.
            Vector3 him = head - up * 0.75f;
            // TwoShot outputs the eye, FOV and seeMost. seeMost is floored at 0.3 after taking 2
            // off.
            TwoShot(head, g0, span, keepRight, out Vector3 e6, out float f6, out float w6, out float seeMost);
            Func<Vector3> look6 = () => him;
            SwingCutscene.Shot s6 = Shot(14.4f, 3f, e6, e6 + (him - e6) * 0.04f, look6(), f6, "HELD", 0.03f);
            s6.lookOn = look6;
            s6.focusOn = ape;
            // The shot's end FOV is 95% of its start FOV.
            s6.fovTo = f6 * 0.95f;
            s6.room = 0.5f * span;
            s6.seeMost = Mathf.Max(0.3f, seeMost - 2f);
            shots.Add(s6);
            cues.Add(new SwingCutscene.Cue { at = 14.4f, note = "held: where he and it are now", act = () => s6.spotCached = e6 });
            Func<Vector3> look = () => HisHeadNow(_motor.transform.position + up * 1.72f);
            // The film plays with fades of 0.35 and FinHoldFor, and is kept in _film.
            _film = SwingCutscene.Play("THE TOWER · THE TOWER", shots, cues, null, look, FilmOver, null)
                .Fades(0.35f, FinHoldFor).Exposed();
        }
        /// <summary>
        /// Returns a body point that follows the falling feet at time tb. The body is the cat's
        /// middle in stage 2 (when a cat exists), ManCore in stage 1, and ApeSpan otherwise. The
        /// feet-to-body offset is eased with a 0.25 s time constant: at dt = 1/60 it moves 1 −
        /// e^(−0.067) ≈ 6.4% per frame. It is set outright on the first call (frame &lt; 0).
        /// </summary>
        private Vector3 FallBody(float tb, FallKeep k, bool upper, float changeAt)
        {
            // With no ape, the last returned point is reused.
            if (_ape == null) return k.last;
            Vector3 f = _ape.FallFeetAt(tb);
            Vector3 body;
            {
                SwingBigCat cat = _ape.Cat;
                int stage = _ape.FallStage(tb);
                if (stage == 2 && cat != null) body = cat.Middle;
                else if (stage == 1) body = _ape.ManCore;
                else ApeSpan(out body, upper);
            }
            Vector3 target = body - f;
            // The offset is updated at most once per frame, so delegates sharing one FallKeep in
            // the same frame all get the same point.
            if (k.frame < 0) k.off = target;
            else if (k.frame != Time.frameCount)
                k.off = Vector3.Lerp(k.off, target, 1f - Mathf.Exp(-Time.deltaTime / 0.25f));
            k.frame = Time.frameCount;
            return k.last = f + k.off;
        }
        private void PlayFall()
        {
            if (_ape == null) return;
            float upright = ApeUpright();
            ApeSpan(out _, false);
            SwingPrimate prim = _ape.Primate;
            // Hip height above the feet, floored at 0.15 × size. The fallback is 4 when there is
            // no primate.
            float feet = prim != null ? Mathf.Max(0.15f * prim.size, 0.5f * (prim.HipPos(0).y + prim.HipPos(1).y) - _ape.Feet.y) : 4f;
            _ape.BeginFall(ChangeIn, out Vector3 lip, out eagleOut, out Vector3 land, out float holdFor);
            float reel = _ape.ReelFor;
            // Overwritten below with _ape.ChangeAt once the fall has begun.
            float changeAt = reel + ChangeIn;
            Vector3 up = Vector3.up;
            Vector3 side = (Vector3.Cross(eagleOut, up)).normalized;
            Vector3 g0 = lip + up * (feet + 0.5f * upright);
            float whichS = 1f;
            Vector3 e1 = lip - eagleOut * 3f + side * 20f + up * 15f;
            float score1 = float.MaxValue;
            // Each entry gives r.x as the side sign, r.y as extra distance out and r.z as sideways
            // distance, with 0.75 × r.z of height. (1,3,20) gives 15 out, 20 to the side and 15
            // up. A later entry must beat the best by 0.5, and the search stops once a cost is
            // under 3.
            foreach (Vector3 r in new[] { new Vector3(1f, 3f, 20f), new Vector3(-1f, 3f, 20f), new Vector3(1f, 6f, 25f), new Vector3(-1f, 6f, 25f) })
            {
                Vector3 p = lip + eagleOut * (12f + r.y) + side * (r.x * r.z) + up * (0.75f * r.z);
                float c = LensCost(p, g0, 46f, 0.5f * upright, 0.7f);
                if (c < score1 - 0.5f) { score1 = c; e1 = p; whichS = r.x; }
                if (score1 < 3f) break;
            }
            float f1 = FovFor(upright, (g0 - e1).magnitude, 0.6f, 34f, 62f);
            // If FligFollow lands within 9 flat of the target point, it retries 8 units farther
            // back.
            Vector3 up1 = FligFollow(lip - eagleOut * 6f - side * (12f * whichS));
            if (Flat(up1 - (lip - eagleOut * 6f)) < 9f) up1 = FligFollow(lip - eagleOut * 14f - side * (12f * whichS));
            if (_motor != null) SwingJobCut.Put(_motor, up1, land);
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(3);
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>(8);
            changeAt = _ape.ChangeAt;
            // The first shot ends 0.08 before the change, but lasts at least 0.15.
            float m1a = Mathf.Max(0.15f, changeAt - 0.08f);
            FallKeep k1 = new FallKeep();
            SwingCutscene.Shot m1 = Shot(0f, m1a, e1, e1, g0, f1, "OFF THE CROWN", 0.04f);
            // The look and focus delegates share k1, so the smoothed point advances once per
            // frame.
            m1.lookOn = () => FallBody(1f, k1, false, changeAt);
            m1.follow = 0f;
            m1.focusOn = () => FallBody(1f, k1, false, changeAt);
            m1.room = 0.5f * upright;
            shots.Add(m1);
            cues.Add(new SwingCutscene.Cue { at = m1a, note = "the falling ape becomes the eagle", act = BeginEagleChange });
            // The second shot lasts the whole change into EAGLE plus 1.1 seconds.
            float m2a = SwingFormChange.Total(GiantForm, "EAGLE") + 1.1f;
            SwingCutscene.Shot m2 = Shot(m1a, m2a, e1, e1, lip, 57f, "OVER THE CROWN", 0.05f);
            // eagleBornAt is read on every call, so the tracked time follows it as it is set.
            Func<Vector3> overCrown = () => FallBody(_ape.eagleBornAt - 1f, k1, false, changeAt);
            m2.eyeOn = () => e1;
            m2.lookOn = overCrown;
            m2.focusOn = overCrown;
            shots.Add(m2);
            _film = SwingCutscene.Play("THE TOWER · OFF THE CROWN", shots, cues, null, () => FallBody(changeAt, k1, false, changeAt), FallOver, null).Exposed();
        }
        /// <summary>
        /// Runs at SubsystemRegistration, before scenes load, so a row request from a previous play
        /// session cannot carry over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshParts()
        {
            RowPart = -1;
            RowTest = false;
        }
        /// <summary>
        /// Returns -1 when the story is not running. Film, ToTower and Climb map to 0 and Fall to
        /// 2. Street maps to 3, or 4 in the Wolf, Wolves and Drop states. Crater and SewerLine map
        /// to 5, Sewer to 6, Sea to 7 and DamEnd to 8. Any other part maps to 1.
        /// </summary>
        public static int PartNow
        {
            get
            {
                if (!Running)
                    return -1;
                switch (_it._part)
                {
                    case Part.Film:
                    case Part.ToTower:
                    case Part.Climb:
                        return 0;
                    case Part.Fall:
                        return 2;
                    case Part.Street:
                        if (_it._st != St.Wolf && _it._st != St.Wolves && _it._st != St.Drop)
                            return 3;
                        return 4;
                    case Part.DamEnd:
                        return 8;
                    case Part.Crater:
                    case Part.SewerLine:
                        return 5;
                    case Part.Sewer:
                        return 6;
                    case Part.Sea:
                        return 7;
                    default:
                        return 1;
                }
            }
        }
        /// <summary>
        /// Derived only from saved prefs, checked from furthest to nearest. Sea progress 3 or more
        /// gives PartNames.Length, 2 gives 8 and 1 gives 7. Street 3 or more gives 6, 2 gives 5,
        /// and 1 or a finished ending gives 3. Otherwise 0.
        /// </summary>
        public static int PartReached
        {
            get
            {
                if (PlayerPrefs.GetInt(SeaKey, 0) >= 3)
                    return PartNames.Length;
                if (PlayerPrefs.GetInt(SeaKey, 0) == 2)
                    return 8;
                if (PlayerPrefs.GetInt(SeaKey, 0) >= 1)
                    return 7;
                int street = PlayerPrefs.GetInt(StreetKey, 0);
                if (street >= 3)
                    return 6;
                if (street >= 2)
                    return 5;
                if (street >= 1 || SwingJobs.Ending(Key) > 0)
                    return 3;
                return 0;
            }
        }
        private void TakeRowPart()
        {
            // The request is honoured only for an index in range whose part is built, and only
            // when _seaNext is 0. Otherwise _from is -1.
            _from = RowPart >= 0 && RowPart < PartNames.Length && PartBuilt[RowPart] && _seaNext == 0 ? RowPart : -1;
            if (_from >= 0 && RowTest && SwingSaveGame.InStory)
                _test = true;
            if (_from >= 0)
                Log("from the map's row: " + PartNames[_from] + (_test ? ", a test" : ""));
            // The statics are cleared so the request is consumed once.
            RowPart = -1;
            RowTest = false;
        }
        /// <summary>
        /// Acts on the _from that TakeRowPart set. Parts 5 and 6 start their sections directly.
        /// Parts 1 and 2 send the gorilla to the top and stand him via CrownStand; part 1 also
        /// needs an ape in ToTower or Climb. Parts 3 and 4 need the street to be on. Any other
        /// value does nothing.
        /// </summary>
        private void FromRowPart()
        {
            if (_motor == null)
                return;
            switch (_from)
            {
                case 5:
                    StartSewerLine();
                    return;
                case 6:
                    StartGate();
                    return;
                case 2:
                {
                    DevToTop();
                    Vector3 stand = CrownStand(out Vector3 look);
                    SwingJobCut.Put(_motor, stand, look);
                    return;
                }
                case 1:
                {
                    if (_ape == null || _part != Part.ToTower && _part != Part.Climb)
                    {
                        Log("from the map's row: no gorilla to send to the top");
                        return;
                    }
                    DevToTop();
                    Vector3 stand = CrownStand(out Vector3 look);
                    SwingJobCut.Put(_motor, stand, look);
                    // A stand within HoleBank of the roof height counts as on the crown. Otherwise
                    // CrownStand has returned RetrySpot.
                    Log("from the map's row: the gorilla to the top, him " + (Mathf.Abs(stand.y - _roofY) < HoleBank ? "on the crown" : "in the street under the face"));
                    return;
                }
                case 3:
                    if (!StreetOn)
                        return;
                    SwingJobCut.Put(_motor, StreetRetrySpot, _streetL);
                    Log("from the map's row: him at the street's checkpoint");
                    return;
                case 4:
                    if (!StreetOn)
                        return;
                    DevToWolf();
                    return;
                default:
                    return;
            }
        }
        /// <summary>
        /// Projects the tower's extents onto the flattened face normal and its cross axis; an
        /// extent-x of 10 along outward (1,0,0) gives reachOut 10. It tries 20 spots measured back
        /// from the top centre and accepts the first whose ground is within 1 of _roofY and is not
        /// blocked. The look point sits on the outward edge.
        /// </summary>
        private Vector3 CrownStand(out Vector3 look)
        {
            Vector3 outward = _faceN;
            outward.y = 0f;
            // A normal with no horizontal part falls back to world forward.
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(outward, Vector3.up);
            float reachOut = Mathf.Abs(outward.x) * _tower.extents.x + Mathf.Abs(outward.z) * _tower.extents.z;
            float reachAcross = Mathf.Abs(across.x) * _tower.extents.x + Mathf.Abs(across.z) * _tower.extents.z;
            look = TowerTop + outward * reachOut + Vector3.up * HoleBank;
            foreach (float back in new[] { 0.5f, 0.35f, 0.65f, 0.2f })
                foreach (float along in new[] { 0.3f, -0.3f, 0f, 0.55f, -0.55f })
                {
                    Vector3 p = TowerTop - outward * (back * reachOut) + across * (along * reachAcross);
                    float y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (_roofY + HoleBank) * U) / U;
                    if (Mathf.Abs(y - _roofY) >= 1f || SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, (_roofY + 1f) * U, 2f))
                        continue;
                    p.y = y;
                    return p;
                }
            // When no spot qualifies, he is sent to RetrySpot looking at the tower top.
            look = TowerTop;
            return RetrySpot;
        }
    }
}
