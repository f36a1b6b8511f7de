/*
 * Plays a scripted drop sequence from a film clock, then breaks a crater into the road where the
 * elephant lands. On each frame, StepDrop reads the film time and compares it with stored timeline
 * marks. In order, these marks swell and remove a street figure, grow a wolf that leaps along an
 * arc, shrink the wolf back, swell the figure a second time, and grow a falling elephant until
 * landing. One-shot flags let each sound, alert and handoff fire once, even if the clock jumps
 * past several marks in one frame. DropChange and DropChangeTail share a single form-change effect
 * (_dfc), and DropLight places the one light that goes with it. DropLanded calls OpenHole, which
 * switches HoleGround to the crater profile used by the elephant, rest points and flung chunks;
 * DropOver forces any unfinished steps and saves story progress.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        /// <summary>
        /// Each phase below is gated only on t against its own marks, so any branch whose threshold
        /// has passed runs in the same frame.
        /// </summary>
        private void StepDrop(Vector3 me, float dt)
        {
            // With no film there is no clock; DropOver clears _film, so steps stop after the drop
            // ends.
            if (_film == null) return;
            float t = FilmNow;
            Vector3 fell = Vector3.up;
            // flung is the arc's rate of change at t; below it serves as the drive velocity and,
            // in DropLanded, as the landing speed.
            Vector3 mid = ArcMid(t, out Vector3 flung);
            // The tail runs before any new change begins, so a grow that has reached its mark is
            // released before DropChange could reuse _dfc.
            DropChangeTail(t, mid, dt);
            // meta is the point just above the leap spot, where the first change and its light
            // sit.
            Vector3 meta = _dLeapL + fell * 1.1f;
            if (!_dropManGone)
            {
                // Swell fraction: with _dSwell1 = 2, _dGone1 = 3 and t = 2.5, it gives 0.5; the
                // 0.05 floor keeps the divide finite if the two marks coincide.
                if (t >= _dSwell1) SwingRival.StreetSwell(Mathf.Clamp01((t - _dSwell1) / Mathf.Max(0.05f, _dGone1 - _dSwell1)));
                if (t >= _dGone1) { _dropManGone = true; SwingRival.StreetGone(); SwingSfx.Scene("whoosh", meta, 1.1f, 40f, 22000f); }
            }
            // One strength per change; the strongest decides where the single light goes.
            float k1 = Bump(t, _dSwell1 + 0.15f, _dGone1, _dWolf);
            float k2 = Bump(t, _dShrink, _dMan, _dMan + 0.25f);
            float k3 = Bump(t, _dSwell2, _dGone2, _dEle);
            // The first change lights meta; otherwise the light follows the arc point with the
            // larger of the other two strengths.
            if (k1 >= k2 && k1 >= k3) DropLight(meta, k1);
            else DropLight(mid, Mathf.Max(k2, k3));
            if (_wolf != null && !_dWolfGone)
            {
                // The renderer may be null; DropChange and the rendering restores below accept
                // that.
                SkinnedMeshRenderer wolfSmr = _wolf.Body != null ? _wolf.Body.Renderer : null;
                // Before take-off the wolf holds at the leap spot; afterwards it rides the arc,
                // hung _wolfHm below the arc point, with the arc's velocity.
                if (t < _dTake) _wolf.Drive(_dLeapL, Vector3.zero, false);
                else _wolf.Drive(mid - fell * _wolfHm, flung, true);
                if (t >= _dGone1 && t < _dWolf)
                {
                    _wolf.Show(true);
                    // Grow fraction from the first vanish to _dWolf, clamped to 0..1.
                    DropChange(wolfSmr, meta, Mathf.Clamp01((t - _dGone1) / (_dWolf - _dGone1)), true);
                }
                else if (t >= _dWolf && !_dWolfGrown)
                {
                    // Growth is complete: rendering is switched back on, because hiding the
                    // skinned renderer (as DrawGrow does) leaves forceRenderingOff set.
                    _dWolfGrown = true;
                    _wolf.Show(true);
                    if (wolfSmr != null) wolfSmr.forceRenderingOff = false;
                    SwingSfx.Scene("big_cat_growl", _dLeapL + fell * 2f, 0.9f, 30f, 22000f);
                }
                // Once, in the 0.22 s before take-off, the rig gets a landing crouch scaled by the
                // square root of _wolfS; _wolfS = 4 gives 5.
                if (!_dGathered && t >= _dTake - 0.22f && t < _dTake)
                {
                    _dGathered = true;
                    if (_wolf.Rig != null) _wolf.Rig.Land(2.5f * Mathf.Sqrt(_wolfS));
                }
                // Shrink fraction from _dShrink to _dMan drives a change out of the wolf (grow
                // false).
                if (t >= _dShrink && t < _dMan) DropChange(wolfSmr, mid, Mathf.Clamp01((t - _dShrink) / (_dMan - _dShrink)), false);
                else if (t >= _dMan)
                {
                    // At _dMan the wolf is hidden for good, and _dWolfGone keeps this whole block
                    // from running again.
                    _dWolfGone = true;
                    if (wolfSmr != null) wolfSmr.forceRenderingOff = false;
                    _wolf.Show(false);
                }
            }
            // Take-off fires once: a sound and a bystander alert around the leap spot.
            if (!_dLeapt && t >= _dTake)
            {
                _dLeapt = true;
                SwingSfx.Scene("whoosh", _dLeapL + fell * 2f, 1.3f, 40f, 22000f);
                SwingBystanders.TriggerAlert(_dLeapL.x * U, _dLeapL.z * U, 12f, 5f);
            }
            // After the man returns he follows one unit below the arc point until he swells and
            // vanishes a second time.
            if (t >= _dMan && !_dManGone2)
            {
                // Only on the first frame of the return, bystanders near the drop point are
                // alerted.
                if (!_dManBack) { _dManBack = true; SwingBystanders.TriggerAlert(_dropD.x * U, _dropD.z * U, 12f, 4f); }
                SwingRival.StreetPut(mid - fell * 1f);
                if (t >= _dSwell2) SwingRival.StreetSwell(Mathf.Clamp01((t - _dSwell2) / Mathf.Max(0.05f, _dGone2 - _dSwell2)));
                if (t >= _dGone2) { _dManGone2 = true; SwingRival.StreetGone(); SwingSfx.Scene("whoosh", mid, 1.2f, 60f, 22000f); }
            }
            // The elephant section needs an elephant and a time past the second vanish; until then
            // only the chunks advance.
            if (_ele == null || t < _dGone2) { StepChunks(dt); return; }
            // Flight phase: the elephant rides the arc until the landing mark _dTL.
            if (!_dropLanded)
            {
                // Landing is forced once t reaches _dTL; DropLanded also guards itself against a
                // second call.
                if (t >= _dTL) { DropLanded(true); StepChunks(dt); return; }
                _ele.alarm = 1f;
                // The elephant hangs half its height below the arc point, with alarm held at full.
                _ele.Drive(mid - fell * (0.5f * _eleH), flung, _dropYaw, true);
                SwingElephantRig r = _ele.Rig;
                if (r != null)
                {
                    // inward runs 0..1 from _dEle to _dTL and is squared so the legs gather late:
                    // inward 0.5 gives sprawl 1 − 0.45·0.25 ≈ 0.89.
                    float inward = Mathf.Clamp01((t - _dEle) / Mathf.Max(0.1f, _dTL - _dEle));
                    r.sprawl = Mathf.Lerp(1f, 0.55f, inward * inward);
                    // rest is the descent angle in degrees, with the horizontal speed floored at
                    // 0.1 near vertical; flung (10, −10, 0) gives 45°, so airPitch becomes 22.5
                    // once it has faded in over 0.5 s.
                    float rest = Mathf.Atan2(-flung.y, Mathf.Max(0.1f, new Vector2(flung.x, flung.z).magnitude)) * Mathf.Rad2Deg;
                    r.airPitch = Mathf.Clamp(0.5f * rest, -12f, 30f) * Mathf.Clamp01((t - _dGone2) / 0.5f);
                }
                // cap is the elephant's grow progress from the second vanish to _dEle.
                float cap = Mathf.Clamp01((t - _dGone2) / Mathf.Max(0.05f, _dEle - _dGone2));
                SkinnedMeshRenderer eleSmr = _ele.SkinRenderer;
                // While growing, the change is drawn; when cap reaches 1, a single restore,
                // trumpet and roar follow.
                if (cap < 1f) { _ele.Show(true); DropChange(eleSmr, mid, cap, true); }
                else if (!_dEleGrown)
                {
                    _dEleGrown = true;
                    if (eleSmr != null) eleSmr.forceRenderingOff = false;
                    _ele.Trumpet(true);
                    SwingSfx.Scene("big_cat_roar", mid, 0.5f, 60f, 22000f);
                }
                StepChunks(dt);
                return;
            }
            // After landing, the elephant is either a limp ragdoll still settling, or up and held
            // at its rest point.
            SwingGoreBody b = _ele.Gore;
            if (b != null && b.Limp)
            {
                // Life is kept at its maximum so the limp body cannot die from the fall.
                b.life = b.lifeMax;
                Vector3 fallen = b.RootNow;
                // The root speed is taken from how far the root moved since the last frame; the
                // first limp frame, or a tiny dt, gives 99 so recovery cannot start early.
                float speed = _dRootSet && dt > 1e-5f ? (fallen - _dRootWas).magnitude / dt : 99f;
                _dRootWas = fallen; _dRootSet = true;
                // The animated body is driven to the crater-clamped point under the ragdoll root,
                // facing the way the ragdoll faces.
                _ele.Drive(RestFor(fallen), Vector3.zero, b.FacingNow, false);
                // Recovery starts once, either 1.15 s after landing, or after 0.7 s if the root is
                // moving slower than 0.8 m/s.
                if (!_dEleUp && (t >= _dTL + 1.15f || (t >= _dTL + 0.7f && speed < 0.8f)))
                {
                    _dEleUp = true;
                    SwingRigRagdoll rag = b.Ragdoll;
                    if (rag != null) rag.Brain.Recovered = true;
                }
            }
            else if (_dEleUp)
            {
                // Standing phase: hold the rest pose, and trumpet once, on the first frame the rig
                // is no longer Down.
                _ele.Drive(_eleRest, Vector3.zero, _eleRestYaw, false);
                SwingElephantRig rg = _ele.Rig;
                if (!_dEleStood && rg != null && !rg.Down) { _dEleStood = true; _ele.Trumpet(true); }
            }
            StepChunks(dt);
        }
        /// <summary>
        /// Clamps a point horizontally into the crater so the body fits, then takes its height from
        /// HoleGround. The room is _holeR − 0.42·_eleLen: with _holeR 8 and _eleLen 10 the room is
        /// 3.8, so a root 6 m out is pulled back to 3.8 m. If the hole is smaller than that margin,
        /// the room is 0 and the point is pinned to the centre.
        /// </summary>
        private Vector3 RestFor(Vector3 rootNow)
        {
            Vector3 o = rootNow - _dropD;
            o.y = 0f;
            float room = Mathf.Max(0f, _holeR - 0.42f * _eleLen);
            if (o.magnitude > room) o = o.normalized * room;
            Vector3 ok = _dropD + o;
            ok.y = HoleGround(ok);
            return ok;
        }
        private void EleUpFromCrash(SwingGoreBody b)
        {
            if (_ele == null || b == null) return;
            Vector3[] nd = b.Nodes;
            // The lying side comes from comparing node 9 with node 5 heights; +1 is logged as
            // right, −1 as left. With ten or fewer nodes it falls back to −1.
            float side = nd != null && nd.Length > 9 && nd[9].y < nd[5].y ? 1f : -1f;
            _eleRest = RestFor(b.RootNow);
            _eleRestYaw = b.FacingNow;
            _dEleUp = true;
            // Sprawl and pitch are zeroed before putting the rig down on that side, then the body
            // is driven to the rest point.
            if (_ele.Rig != null) { _ele.Rig.sprawl = 0f; _ele.Rig.airPitch = 0f; _ele.Rig.DownNow(side, 0.35f); }
            _ele.Drive(_eleRest, Vector3.zero, _eleRestYaw, false);
            DropLog("up off its crash in the hole at " + _eleRest.ToString("0") +
                ", lying on its " + (side > 0f ? "right" : "left") + ": its heave");
        }
        /// <summary>
        /// Runs once. With film true the elephant arrives by the flight and goes limp in the
        /// crater; with film false (from DropOver) it is placed standing at its rest point.
        /// </summary>
        private void DropLanded(bool film)
        {
            if (_dropLanded) return;
            _dropLanded = true;
            Vector3 spot = _dropD;
            Vector3 fell = Vector3.up;
            // The velocity is sampled just before the landing mark; the landing speed is floored
            // at 5.
            ArcMid(_dTL - 0.01f, out Vector3 flung);
            float speed = Mathf.Max(5f, flung.magnitude);
            OpenHole(spot, film);
            if (_ele != null)
            {
                SkinnedMeshRenderer smr = _ele.SkinRenderer;
                if (smr != null) smr.forceRenderingOff = false;
                _dEleGrown = true;
                _ele.Show(true);
                if (_ele.Rig != null) { _ele.Rig.sprawl = 0f; _ele.Rig.airPitch = 0f; }
                // The elephant's ground now follows the crater profile instead of the flat street.
                _ele.groundHook = HoleGround;
                SwingGoreBody g = _ele.Gore;
                if (film && g != null && !g.Limp)
                {
                    // pop is the downward kick: sqrt(0.64·a² − 19.62·depth), capped at 7. For a =
                    // 10 and depth 2, this is sqrt(64 − 39.24) ≈ 4.98.
                    float a = Mathf.Max(4f, SwingCarry.LethalImpact);
                    float down = 19.62f * _holeDeep;
                    float pop = Mathf.Min(7f, Mathf.Sqrt(Mathf.Max(0f, 0.64f * a * a - down)));
                    Vector3 kickv = _dLeapDir * (0.3f * _dVx) + Vector3.down * pop;
                    g.life = g.lifeMax;
                    g.GoLimp(false, kickv, 420f, 8f, spot + fell);
                    // Clearing _dRootSet makes the first limp frame in StepDrop report speed 99.
                    _dRootSet = false;
                }
                else
                {
                    _eleRest = RestFor(spot);
                    _eleRestYaw = _dropYaw;
                    // Up and stood are set together, so StepDrop's one-time trumpet on standing
                    // never fires on this path.
                    _dEleUp = _dEleStood = true;
                    _ele.Drive(_eleRest, Vector3.zero, _eleRestYaw, false);
                }
            }
            SwingBodyImpacts.Landing(spot, _eleKg, speed, true);
            SwingSfx.Scene("body_land_huge", spot, RevealStandFor, 90f, 22000f);
            SwingSfx.Scene("impact_concrete", spot, HoleBank, 60f, 22000f);
            SwingSfx.Scene("debris_rain", spot, 1.3f, 50f, 22000f);
            // Ten dust puffs at 36° steps, 0.4 body lengths out; sixteen more at 22.5° steps,
            // offset 11°, on the crater's outer rim.
            for (int i = 0; i < 10; i++)
            {
                Vector3 a = Quaternion.Euler(0f, i * 36f, 0f) * Vector3.forward;
                SwingElephantFx.Dust(spot + a * (0.4f * _eleLen), (a + fell * FinHoldFor).normalized,
                    900f, 0.1f, false);
            }
            for (int i = 0; i < 16; i++)
            {
                Vector3 a = Quaternion.Euler(0f, i * 22.5f + 11f, 0f) * Vector3.forward;
                SwingElephantFx.Dust(spot + a * (_holeR + HoleBank), (a + fell * 0.12f).normalized,
                    1100f, 0.1f, false);
            }
            SwingFx.Blast(spot, 14f, false);
            SwingApexGiant.Blow(spot, Vector3.zero,
                Mathf.Max(28f, 3f * _eleLen),
                -1f, 700f,
                340f, 220f, true,
                "the elephant's landing", false);
            // Six breaks around the landing point, at 60° steps.
            for (int i = 0; i < 6; i++)
                SwingBreakable.BreakInFront(spot + fell, i * 60f, 9f,
                    2.5f);
            SwingBystanders.TriggerAlert(spot.x * U, spot.z * U, 14f, 5f);
            SwingRumble.Pulse(1f, 0.8f, 0.9f, 0f, 0f);
            SwingPlayerCombatState pc = FindFirstObjectByType<SwingPlayerCombatState>();
            if (pc != null) pc.AddShake(1.1f);
            DropLog("down on the avenue at " + speed.ToString("0") + " m/s, " + Mathf.RoundToInt(_eleKg / 1000f) +
                " t: through the road " + (film ? "as a ragdoll" : "(skipped: stood in the hole)"));
        }
        /// <summary>
        /// Acts only in the Drop state. It stops the film, finishes any form change, removes any
        /// street figure still standing, hides the wolf, and lands the elephant standing if it
        /// never landed. A limp elephant is set to recover.
        /// </summary>
        private void DropOver()
        {
            if (_st != St.Drop) return;
            _film = null;
            if (_dfc != null) { _dfc.Finish(); _dfc = null; }
            if (!_dropManGone) { _dropManGone = true; SwingRival.StreetGone(); }
            if (_dManBack && !_dManGone2) { _dManGone2 = true; SwingRival.StreetGone(); }
            if (_wolf != null && !_dWolfGone)
            {
                _dWolfGone = true;
                SkinnedMeshRenderer wolfSmr = _wolf.Body != null ? _wolf.Body.Renderer : null;
                if (wolfSmr != null) wolfSmr.forceRenderingOff = false;
                _wolf.Show(false);
            }
            if (!_dropLanded) DropLanded(false);
            if (_ele != null)
            {
                SwingGoreBody g = _ele.Gore;
                if (g != null && g.Limp) { g.life = g.lifeMax; SwingRigRagdoll rag = g.Ragdoll; if (rag != null) rag.Brain.Recovered = true; }
                else if (_dEleUp) _ele.Drive(_eleRest, Vector3.zero, _eleRestYaw, false);
            }
            // A strength of 0 disables the light.
            DropLight(Vector3.zero, 0f);
            // Street progress is stored as 2 only in story play, outside test runs and when not
            // Lent.
            if (!_test && SwingSaveGame.InStory && !SwingSaveGame.Lent)
            {
                PlayerPrefs.SetInt(StreetKey, 2);
                PlayerPrefs.Save();
            }
            if (LineReady) ReachCrater();
            else StreetOver("HE'S COME DOWN ON THE AVENUE", true);
        }
        /// <summary>
        /// The light is created lazily, the first time the strength exceeds 0.02 and a drop root
        /// exists. While a form change is active, the strength is scaled by 0.45, so k = 1 gives an
        /// intensity of 2.7. Below 0.02 the light is simply disabled.
        /// </summary>
        private void DropLight(Vector3 at, float k)
        {
            if (_dropLight == null && k > 0.02f && _dropRoot != null)
            {
                GameObject go = new GameObject("The change's light (THE DROP)");
                go.transform.SetParent(_dropRoot, false);
                _dropLight = go.AddComponent<Light>();
                _dropLight.type = LightType.Point;
                _dropLight.color = new Color(1f, 0.78f, 0.36f);
                _dropLight.shadows = LightShadows.None;
            }
            if (_dropLight == null) return;
            if (_dfc != null) k *= 0.45f;
            _dropLight.enabled = k > 0.02f;
            if (!_dropLight.enabled) return;
            _dropLight.transform.position = at;
            _dropLight.range = 3f * _eleH;
            _dropLight.intensity = 6f * k;
            SwingReplay.NoteLight(_dropLight);
        }
        /// <summary>
        /// Keeps one change effect at a time; a different renderer or direction finishes the old
        /// effect and starts a new one. Grows start after Gather and map k across OutFor; shrinks
        /// map k across InFor. Only forward steps are taken, so a smaller k never rewinds the
        /// effect.
        /// </summary>
        private void DropChange(SkinnedMeshRenderer smr, Vector3 about, float k, bool grow)
        {
            if (_dfc == null || _dfcSmr != smr || _dfcGrow != grow)
            {
                if (_dfc != null) _dfc.Finish();
                // The label is the elephant's if the renderer is the elephant skin; any other
                // renderer is treated as the wolf.
                string which = _ele != null && smr == _ele.SkinRenderer ? "ELEPHANT" : "WOLF";
                _dfc = SwingFormChange.Begin(grow ? null : which, grow ? which : null, about, true);
                if (grow) _dfc.To = smr; else _dfc.From = smr;
                _dfcSmr = smr; _dfcGrow = grow;
                if (grow) _dfc.Step(SwingFormChange.Gather);
            }
            _dfc.Core = about;
            float wantT = grow ? SwingFormChange.Gather + Mathf.Clamp01(k) * SwingFormChange.OutFor : Mathf.Clamp01(k) * SwingFormChange.InFor;
            if (wantT > _dfc.T) _dfc.Step(wantT - _dfc.T);
        }
        /// <summary>
        /// Once t passes the mark where the current change should be settled (_dEle or _dWolf for a
        /// grow, _dMan for a shrink), a grow is finished at once. A shrink keeps stepping in real
        /// time at the arc point until it reports Done.
        /// </summary>
        private void DropChangeTail(float t, Vector3 mid, float dt)
        {
            if (_dfc == null) return;
            float settles = _dfcGrow ? (_ele != null && _dfcSmr == _ele.SkinRenderer ? _dEle : _dWolf) : _dMan;
            if (t < settles) return;
            if (_dfcGrow) { _dfc.Finish(); _dfc = null; return; }
            _dfc.Core = mid;
            _dfc.Step(dt);
            if (_dfc.Done) _dfc = null;
        }
        /// <summary>
        /// Bakes the current skinned pose into one reused dynamic mesh and draws it scaled about
        /// the given point: translate to the origin, scale by size (floored at 0.02), translate
        /// back. The skinned renderer itself is hidden. Materials beyond the submesh count reuse
        /// the last submesh.
        /// </summary>
        private void DrawGrow(SkinnedMeshRenderer smr, Vector3 about, float size)
        {
            if (smr == null) return;
            smr.forceRenderingOff = true;
            if (_growMesh == null)
            {
                _growMesh = new Mesh { name = "The change's body (THE DROP)" };
                _growMesh.MarkDynamic();
                _growMpb = new MaterialPropertyBlock();
            }
            smr.BakeMesh(_growMesh);
            smr.GetPropertyBlock(_growMpb);
            Material[] mats = smr.sharedMaterials;
            Matrix4x4 m = Matrix4x4.TRS(about, Quaternion.identity, Vector3.one * Mathf.Max(0.02f, size))
                * Matrix4x4.Translate(-about) * smr.transform.localToWorldMatrix;
            int parts = Mathf.Max(1, _growMesh.subMeshCount);
            for (int j = 0; j < mats.Length; j++)
                Graphics.DrawMesh(_growMesh, m, mats[j], smr.gameObject.layer, null, Mathf.Min(j, parts - 1),
                    _growMpb, ShadowCastingMode.On, true);
        }

        /// <summary>
        /// Inside _holeR the ground is the crater floor; beyond _holeR + HoleBank it is the street.
        /// Across the bank it blends linearly: with R 6 and bank 2, a point 7 m out sits halfway.
        /// The Max keeps the bank from dropping below the floor.
        /// </summary>
        private float HoleGround(Vector3 w)
        {
            if (!_holeOn) return SwingElephantHerd.GroundAt(w);
            float d = Flat(w - _holeAt);
            float outside = SwingElephantHerd.GroundAt(new Vector3(w.x, Mathf.Max(w.y, _holeAt.y + 0.5f), w.z));
            if (d >= _holeR + HoleBank) return outside;
            float floor = _holeAt.y - _holeDeep;
            if (d <= _holeR) return floor;
            return Mathf.Lerp(floor, Mathf.Max(floor, outside), (d - _holeR) / HoleBank);
        }
        /// <summary>
        /// Simple ballistic step under 9.81 m/s² gravity against HoleGround, offset by 0.3 of the
        /// chunk's height. A chunk hitting the ground faster than 4 m/s bounces: vertical speed
        /// reverses at 0.22, so −10 becomes 2.2, horizontal speed keeps 0.45, and spin keeps 0.4. A
        /// slower chunk comes to rest and is skipped from then on.
        /// </summary>
        private void StepChunks(float dt)
        {
            if (dt <= 0f) return;
            for (int i = 0; i < _chunks.Count; i++)
            {
                Chunk c = _chunks[i];
                if (c.rest || c.t == null) continue;
                c.v.y -= 9.81f * dt;
                Vector3 p = c.t.position + c.v * dt;
                float ground = HoleGround(p) + 0.3f * c.t.localScale.y;
                if (p.y <= ground && c.v.y < 0f)
                {
                    p.y = ground;
                    if (c.v.y < -4f)
                    {
                        c.v.y *= -0.22f;
                        c.v.x *= 0.45f;
                        c.v.z *= 0.45f;
                        c.w *= 0.4f;
                    }
                    else c.rest = true;
                }
                c.t.position = p;
                if (!c.rest) c.t.rotation = Quaternion.Euler(c.w * dt) * c.t.rotation;
                _chunks[i] = c;
            }
        }
        /// <summary>
        /// The fixed seed 1127 makes the crater layout the same on every opening. _holeOn is set
        /// first so HoleGround, used for grounded chunks, already sees the hole.
        /// </summary>
        private void OpenHole(Vector3 at, bool flung)
        {
            _holeAt = at;
            _holeOn = true;
            ShowCutRoad();
            if (_dropRoot == null) _dropRoot = new GameObject("~THE STREET · the drop~nomerge").transform;
            if (_crDark == null) _crDark = SwingLairKit.Std("The broken street, its hollow", new Color(0.05f, 0.045f, 0.04f), 0.05f, 0f);
            if (_crDeep == null) _crDeep = SwingLairKit.Std("The broken street, the way down", new Color(0.012f, 0.012f, 0.014f), 0.02f, 0f);
            if (_crAsph == null) _crAsph = SwingLairKit.Std("The broken street, a slab", new Color(0.15f, 0.15f, 0.16f), 0.15f, 0f);
            if (_crCrack == null) _crCrack = SwingLairKit.Std("The broken street, a crack", new Color(0.03f, 0.03f, 0.03f), 0.02f, 0f);
            if (_crEarth == null) _crEarth = SwingLairKit.Std("The broken street, the earth under it", new Color(0.24f, 0.18f, 0.12f), 0.05f, 0f);
            if (_crRebar == null) _crRebar = SwingLairKit.Std("The broken street, its rebar", new Color(0.22f, 0.12f, 0.07f), 0.30f, 0f);
            Transform rt = new GameObject("The street broken open (THE DROP)~nomerge").transform;
            rt.SetParent(_dropRoot, false);
            System.Random rnd = new System.Random(1127);
            float Rn(float a, float b) => a + (b - a) * (float)rnd.NextDouble();
            float R = _holeR, deep = _holeDeep;
            Vector3 up = Vector3.up;
            int segs = 20;
            // segW is the chord of one of the 20 segments and reach is its apothem; for R = 10
            // they are about 3.13 and 9.88.
            float segW = 2f * R * Mathf.Sin(Mathf.PI / segs);
            for (int i = 0; i < segs; i++)
            {
                float a = (i + 0.5f) / segs * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Quaternion faceOut = Quaternion.LookRotation(-dir, up);
                float reach = R * Mathf.Cos(Mathf.PI / segs);
                Transform e = SwingPrimitives.Create(rt, $"Edge {i}", PrimitiveType.Cube, _crAsph);
                e.SetPositionAndRotation(at + dir * (reach + 0.3f) - up * 0.255f, faceOut);
                e.localScale = new Vector3(segW * 1.08f, 0.5f, FinHoldFor);
                if (deep > FinHoldFor)
                {
                    Transform w = SwingPrimitives.Create(rt, $"Wall {i}", PrimitiveType.Cube, _crEarth);
                    float wd = deep - 0.45f;
                    w.SetPositionAndRotation(at + dir * (reach + 0.35f + Rn(-0.15f, 0.1f))
                        - up * (0.45f + 0.5f * wd), faceOut * Quaternion.Euler(Rn(-6f, 6f), 0f, 0f));
                    w.localScale = new Vector3(segW * 1.1f, wd, 0.7f);
                }
            }
            Transform floor = SwingPrimitives.Create(rt, "Floor", PrimitiveType.Cylinder, _crDark);
            floor.position = at - up * (deep - 0.01f);
            floor.localScale = new Vector3(2f * R + 1.2f, 0.01f, 2f * R + 1.2f);
            NoShadow(floor);
            if (deep > FinHoldFor)
            {
                Transform way = SwingPrimitives.Create(rt, "The way down", PrimitiveType.Cylinder, _crDeep);
                way.position = at - up * (deep - 0.03f);
                way.localScale = new Vector3(0.75f * R, 0.01f, FinHoldFor * R);
                way.rotation = Quaternion.Euler(0f, Rn(0f, 180f), 0f);
                NoShadow(way);
            }
            for (int i = 0; i < 16; i++)
            {
                // Taking the square root of the radius fraction spreads the pieces evenly over the
                // disc's area rather than bunching them at the centre.
                float a = Rn(0f, Mathf.PI * 2f), rr = R * Mathf.Sqrt(Rn(0.15f, 0.9f));
                Transform r = SwingPrimitives.Create(rt, $"Rubble {i}", PrimitiveType.Cube, i % 3 == 0 ? _crEarth : _crAsph);
                float size = Rn(0.5f, FillSeconds);
                r.SetPositionAndRotation(at + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rr - up * (deep - 0.2f * size),
                    Quaternion.Euler(Rn(0f, 360f), Rn(0f, 360f), Rn(0f, 360f)));
                r.localScale = new Vector3(size, size * Rn(0.3f, FinHoldFor), size * Rn(FinHoldFor, 1.1f));
            }
            int slabs = 15;
            for (int i = 0; i < slabs; i++)
            {
                float a = (i + Rn(-0.3f, 0.3f)) / slabs * (Mathf.PI * 2f);
                Vector3 horiz = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Slabs within 30° of _dHeldDir are sized and tilted less than the rest.
                bool held = Vector3.Angle(horiz, _dHeldDir) < 30f;
                Vector3 sz = new Vector3(
                    Rn(2.2f, 3.8f),
                    Rn(0.3f, 0.45f),
                    held ? Rn(1f, RevealStandFor) : Rn(FillSeconds, 2.6f));
                float up_tilt = held ? Rn(6f, 14f)
                    : Rn(14f, 42f);
                Quaternion tilt = Quaternion.AngleAxis(-up_tilt, Vector3.Cross(up, horiz))
                    * Quaternion.LookRotation(horiz, up) * Quaternion.Euler(0f, Rn(-12f, 12f), Rn(-6f, 6f));
                Transform s = SwingPrimitives.Create(rt, $"Slab {i}", PrimitiveType.Cube, _crAsph);
                s.SetPositionAndRotation(at + horiz * (R + 0.2f + 0.5f * sz.z * Rn(FinHoldFor, 1f))
                    + up * (Mathf.Sin(up_tilt * Mathf.Deg2Rad) * sz.z * 0.3f), tilt);
                s.localScale = sz;
                if (i % 2 == 0)
                    for (int j = 0; j < 2; j++)
                    {
                        Transform bar = SwingPrimitives.Create(rt, $"Rebar {i}.{j}", PrimitiveType.Cylinder, _crRebar);
                        float len = Rn(0.9f, 2.2f);
                        Vector3 from = at + horiz * (R + 0.05f) + Quaternion.Euler(0f, 90f, 0f) * horiz * Rn(-1f, 1f) - up * 0.15f;
                        Vector3 dir = (-horiz + up * Rn(-0.5f, FinHoldFor)
                            + Quaternion.Euler(0f, 90f, 0f) * horiz * Rn(-0.3f, 0.3f)).normalized;
                        bar.SetPositionAndRotation(from + dir * (len * 0.5f), Quaternion.FromToRotation(Vector3.up, dir));
                        bar.localScale = new Vector3(0.05f, len * 0.5f, 0.05f);
                        NoShadow(bar);
                    }
            }
            int cracks = 13;
            for (int i = 0; i < cracks; i++)
            {
                float a = (i + Rn(-0.35f, 0.35f)) / cracks * (Mathf.PI * 2f);
                Vector3 horiz = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float len = Rn(5f, 17f), w = Rn(0.08f, 0.2f);
                Crack(rt, at + horiz * (R * 1.02f), horiz, len, w, $"Crack {i}");
                Vector3 fork = Quaternion.Euler(0f, Rn(25f, 45f)
                    * (rnd.NextDouble() < 0.5 ? -1f : 1f), 0f) * horiz;
                Crack(rt, at + horiz * (R * 1.02f + len * Rn(0.35f, 0.65f)),
                    fork, len * Rn(0.3f, 0.55f), w * 0.7f, $"Crack {i} branch");
            }
            // Clearing first ensures a second opening never keeps the earlier chunks.
            _chunks.Clear();
            for (int i = 0; i < 18; i++)
            {
                float a = Rn(0f, Mathf.PI * 2f), rr = R * Mathf.Sqrt(Rn(0.1f, 0.85f));
                Vector3 horiz = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                Transform ch = SwingPrimitives.Create(rt, $"Flung {i}", PrimitiveType.Cube, i % 4 == 0 ? _crEarth : _crAsph);
                ch.localScale = new Vector3(Rn(1f, 2.4f), Rn(0.28f, 0.45f), Rn(0.8f, 1.8f));
                if (flung)
                {
                    ch.SetPositionAndRotation(at + horiz * rr + up * 0.2f, Quaternion.Euler(Rn(-20f, 20f), Rn(0f, 360f), Rn(-20f, 20f)));
                    _chunks.Add(new Chunk { t = ch, v = horiz * Rn(3f, 11f) + up * Rn(5f, 13f),
                        w = new Vector3(Rn(-240f, FilmAt), Rn(-120f, BreakGuard), Rn(-240f, FilmAt)) });
                }
                else
                {
                    // Unflung chunks lie on the street 1–9 m beyond the rim, 0.15 above the ground
                    // height.
                    Vector3 gp = at + horiz * (R + Rn(1f, 9f));
                    gp.y = HoleGround(gp) + 0.15f;
                    ch.SetPositionAndRotation(gp, Quaternion.Euler(Rn(-25f, 25f), Rn(0f, 360f), Rn(-25f, 25f)));
                }
            }
            DropLog("the street broken open: a hole " + (2f * R).ToString("0") + " m across and " + deep.ToString("0.0") +
                " m down, " + slabs + " slabs up round it, " + cracks + " cracks out across the road, " + _chunks.Count +
                " slabs flung" + (_roadCut != null ? "; the road's surface cut over it" : ""));
        }
    }
}
