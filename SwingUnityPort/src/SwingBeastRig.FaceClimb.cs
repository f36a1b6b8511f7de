using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A wolf or bear rig: move poses, a response layer (lean, turn, flinch, stalk) riding as an
    /// eased offset over the gait, and the bear's face-climbing pose.
    /// </summary>
    public sealed partial class SwingBeastRig
    {
        // ---------- poses: LUNGE (the wind a step before the bite) ----------

        private void LungePose(ref Off o, float u, float c)
        {
            Spec L = Specs[ScapL];
            // Rises over 0..wind and falls over the next .05 of the move, so the crouch peaks
            // right at the wind. With wind = .3 it is full at u = .3 and gone by u = .35.
            float wind = Sm(0, L.wind, u) * (1f - Sm(L.wind, L.wind + .05f, u)) * c;
            float stretch = _stretch * c;
            o.neckP += -10f * wind - 6f * stretch;
            o.headP += 4f * stretch;
            o.jaw = Mathf.Max(o.jaw, .10f * wind + MaulShake1 * stretch);
            o.ears = Mathf.Max(o.ears, Mathf.Max(wind, stretch));
            o.quick = Mathf.Max(o.quick, .8f * Mathf.Max(wind, stretch));    // a breath, not the maul's blur
            o.chest += new Vector3(0f, 0f, -.02f) * wind + new Vector3(0f, .01f, .04f) * stretch;
            o.arch += .02f * wind - .025f * stretch;
        }

        // ---------- poses: ROLL ----------
        // The body pose while the rig turns over on its side axis, fading out after the hold.
        private void RollPose(ref Off o, float u, float c)
        {
            Spec R = Specs[HumL];
            // Fades from the hold to the end. Once it is near zero, the early return skips every
            // additive term, because all of them are scaled by go.
            float go = c * (1f - Sm(R.hold, R.end, u));
            if (go <= 1e-4f) return;
            // vis and dive are separate envelopes. vis shapes the drop and settle, and dive times
            // the sideways roll and bend.
            float vis = Sm(0f, 0.06f, u) * (1f - Sm(BearLipIn, FaceSwing, u));
            float dive = Sm(.04f, .16f, u) * (1f - Sm(.22f, .5f, u));
            // The same sign drives roll, bend and neck yaw, so the chest and neck turn opposite
            // ways.
            float sd = _rollSide;                               // + when it rolls to its right
            o.chest  += go * new Vector3(0f, -.07f, .04f) * vis;
            o.hipY   += go * .06f * vis;
            o.hipZ   += go * .04f * vis;
            o.roll   += go * sd * 28f * dive;                   // the ribs roll INTO the fall
            o.bend   += go * sd * 14f * dive;
            o.neckY  -= go * sd * 20f * dive;
            o.neckP  -= go * 12f * vis;
            // The jaw starts at MaulShake1 and settles to .05 within the first .03 of the move.
            o.jaw    = Mathf.Max(o.jaw,   go * Mathf.Lerp(MaulShake1, .05f, Sm(0f, .03f, u)));
            o.quick  = Mathf.Max(o.quick,   go);
            o.ears   = Mathf.Max(o.ears,    .8f * go);
            o.arch  += go * .02f * vis;
        }

        // ---------- body group: rear ----------
        private float RearOverride()
        {
            float t = Tk; float best = 0f;
            // While a Drop or Slam is playing, Rear adds nothing, so those moves alone shape the
            // rear value.
            bool suppressRear = Playing(Move.Drop) || Playing(Move.Slam);
            // There are two move slots, and the strongest contribution from either wins.
            for (int k = 0; k < 2; k++)
            {
                if (!suppressRear && On(Move.Rear, k, t, out float u, out float w))
                    best = Mathf.Max(best, Mathf.Lerp(_rearFrom, 1f, Sm(.08f, .46f, u)) * w);
                if (On(Move.Drop, k, t, out u, out w))
                {
                    // The rear falls away quadratically up to the hit. Halfway there, prep = .5,
                    // which leaves .75 of _rearFrom.
                    float prep = Mathf.Clamp01(u / Specs[5].hit);
                    best = Mathf.Max(best, _rearFrom * (1f - prep * prep) * w);
                }
                if (On(Move.Slam, k, t, out u, out w))
                {
                    Spec s = Specs[6];
                    // The rear rises during the wind and collapses from wind to hit. The 2.2 power
                    // holds it up longer than a square would.
                    float prep = Mathf.Clamp01((u - s.wind) / (s.hit - s.wind));
                    best = Mathf.Max(best, Mathf.Lerp(_rearFrom, 1f, Sm(0f, s.wind, u)) * (1f - Mathf.Pow(prep, 2.2f)) * w);
                }
                if (On(Move.Rake, k, t, out u, out w))
                {
                    Spec s = Specs[2];
                    // Rise onto the hind legs during the wind, then come down by the first contact.
                    float prep = Mathf.Clamp01((u - s.wind) / (s.contacts[0] - s.wind));
                    best = Mathf.Max(best, BearFaceHipTucked * Sm(0f, s.wind, u) * (1f - prep * prep) * w);
                }
                if (On(Move.Maul, k, t, out u, out w))
                {
                    Spec s = Specs[3];
                    float prep = Mathf.Clamp01((u - s.wind) / (s.contacts[0] - s.wind));
                    best = Mathf.Max(best, .5f * Sm(0f, .2f, u) * (1f - prep * prep) * w);
                }
            }
            // The caller gets a value in 0..1 whatever _rearFrom holds.
            return Mathf.Clamp01(best);
        }

        // ---------- body group: howl ----------
        private float HowlOverride()
        {
            float best = 0f; float t = Tk; Spec h = Specs[12];
            for (int k = 0; k < 2; k++)
                if (On(Move.Howl, k, t, out float u, out float c))
                    best = Mathf.Max(best, Mathf.Lerp(_howlFrom, 1f, Sm(0f, h.wind, u)) * (1f - Sm(h.hold, h.end, u)) * c);
            return Mathf.Clamp01(best);
        }

        // ---------- move crouch ----------
        private float MoveCrouch()
        {
            float t = Tk; float best = 0f;
            Spec L = Specs[ScapL], hold = Specs[9];
            for (int k = 0; k < 2; k++)
            {
                if (On(Move.Lunge, k, t, out float u, out float c))
                    best = Mathf.Max(best, Sm(0, L.wind, u) * (1f - Sm(L.wind, L.wind + .05f, u)) * c);          // it tucks to spring
                if (On(Move.Hold, k, t, out u, out c))
                    best = Mathf.Max(best, .5f * Sm(0, hold.wind, u) * (1f - Sm(hold.wind, hold.hit, u)) * c);    // and gathers to hold
            }
            return best;
        }

        private void Contact(Move mv)
        {
            // Impact scales with the square root of size. Size 4 gives twice the give of size 1.
            float s = Mathf.Sqrt(size);
            switch (mv)
            {
                case Move.Rake: _give.Land(2.0f * s, size); break;
                case Move.Maul: _give.Land(1.4f * s, size); break;
                // This is clamped to 0..1, so a Drop never lands harder than 2.4 * s.
                case Move.Drop: _give.Land(2.4f * s * Mathf.Clamp01(_rearFrom), size); break;    // rises off the dirt: the hit is softer
                case Move.Slam: _give.Land(6.0f * s, size); break;
            }
        }

        // Own velocity/turn response as an offset to the final pose: lean on acceleration and braking,
        // lean and bend into turns and a sharp lead, plus air posture, impact, stalk and flinch.
        private void Way(float dt, bool first, float yawRate, float tw2, float gw, float gait, ref Off o)
        {
            bool brace = a.kind == Kind.Bear;
            float siz = size, S = Mathf.Sqrt(siz), inv = Mathf.Max(1e-4f, dt);
            // Gait and grounded weight together gate every lean term. The lean fades in the air
            // and at zero gait.
            float prop = (1f - _wAir) * gait;
            // On the first frame or at a near-zero dt, the acceleration is zero, so a stale
            // _speedWas cannot spike it. _speedWas is updated on every call.
            float kOut = first || dt <= 1e-5f ? 0f : (speed - _speedWas) / dt; _speedWas = speed;
            // inv floors the SmoothDamp step at 1e-4, so a zero dt never reaches it. The target is
            // clamped to ±40.
            _acc = Mathf.SmoothDamp(_acc, Mathf.Clamp(kOut, -40f, 40f), ref _accV, .1f, float.PositiveInfinity, inv);
            // With acc / 6 clamped to -1.4..1, braking can lean further back than surging leans
            // forward. The spring rate falls with the square root of size, so bigger beasts lean
            // slower.
            SwingSpine.Spring(ref _lean, ref _leanV, Mathf.Clamp(_acc / 6f, -1.4f, 1f) * prop, 9f / S, .5f, dt);
            // Splitting the lean into positive and negative parts lets the surge pose and the
            // brace pose use different weights.
            float acL = Mathf.Max(0f, _lean), brL = Mathf.Max(0f, -_lean);             // surge forward / brace back
            o.chest += new Vector3(0f, -.025f * acL + .020f * brL, .020f * acL - .015f * brL);
            o.hipY += -.020f * acL - .035f * brL;
            o.hipZ += -.020f * brL;
            o.neckP += -7f * acL + 9f * brL;
            o.braceZ += .04f * brL;
            o.arch += -.008f * acL + .010f * brL;
            _yawRateS = Mathf.SmoothDamp(_yawRateS, yawRate, ref _yawRateV, .08f, float.PositiveInfinity, inv);
            yawRate = _yawRateS;
            // This is the lateral acceleration in g: speed times yaw rate in rad/s over 9.81. For
            // example, 6 at 90 deg/s gives 6 * 1.571 / 9.81 ≈ .96, clamped to the range.
            float turn = Mathf.Clamp(speed * yawRate * Mathf.Deg2Rad / 9.81f, -.9f, MaulShake1) * prop;
            o.roll += turn * (brace ? 9f : 13f);
            // Lead is clamped to ±150 degrees and drops to zero in the air before smoothing.
            _lead  = Mathf.SmoothDamp(_lead, Mathf.Clamp(lead, -150f, 150f) * (1f - _wAir), ref _leadV, BearLipIn, float.PositiveInfinity, inv);
            o.neckY += Mathf.Clamp(_lead * BladeSwing, -38f, 38f);
            o.headY += Mathf.Clamp(_lead * .18f, -18f, 18f);
            o.bend += Mathf.Clamp(yawRate * .07f, -15f, 15f) * (1f - _going) * (1f - _wAir);

            // Sharp lead at speed: the body dips and leans and bends hard toward the lead side.
            float near = Sm(70f, 140f, Mathf.Abs(_lead)) * _going * prop * Sm(.5f, 1.5f, speed / (1.5f * siz));
            // A lead of exactly zero counts as the positive side. Harmless, since near is zero
            // there.
            float fl = _lead >= 0f ? 1f : -1f;
            o.chest.y -= .030f * near;
            o.hipY -= .045f * near;
            o.roll += fl * (brace ? 6f : 12f) * near;
            o.bend += fl * (brace ? 8f : 16f) * near;
            o.braceZ += .03f * near;

            // Arc commitment: a key change opens a short elastic pulse, then the spring settles back.
            if (!first)
            {
                // Only threshold crossings fire, so holding gw above .35 does not pulse again. The
                // first frame is skipped because the stored values are stale.
                if (_gwWas < .35f && gw >= .35f) Break(1f);          // lean INTO the arc
                else if (_gwWas >= .35f && gw < .35f) Break(-.6f);   // release through the exit
                if (_twWas < .5f && tw2 >= .5f) Break(.35f);
            }
            // These are stored on every call, including the first, so the next frame compares
            // against fresh values.
            _gwWas = gw; _twWas = tw2;
            // The spring always pulls _brk back to zero. Break only kicks it.
            SwingSpine.Spring(ref _brk, ref _brkV, 0f, 10f / S, .5f, dt);
            float be = Mathf.Max(0f, _brk), cs = Mathf.Max(0f, -_brk);
            o.hipY += -.030f * be;                              // hips dip into the bend...
            o.chest.y += .020f * be + .015f * cs;               // ...and the chest rises
            o.neckP += -8f * be + 7f * cs;
            o.arch += .020f * be;

            // Airborne body posture: a rise just after launch, then a sink later in the air.
            float rise = (1f - Smooth(_airT / (.14f * Tk))) * _wAir;
            // The sink holds until airT reaches .45 and is gone by .8. Bears arch the other way
            // from wolves during it.
            float sink = _wAir * (1f - rise) * (1f - Smooth((airT - .45f) / .35f));
            o.arch += -.020f * rise + (brace ? .015f : -.015f) * sink;

            // Impact brace: the landing give lifts the head and arches the back.
            float sigYY = Mathf.Min(1.5f, (_give.fore + _give.hind) / Mathf.Max(0.001f, .18f * a.HipH * siz));
            o.neckP += -12f * sigYY; o.arch += .012f * sigYY;
            o.bend += Mathf.Clamp(yawRate * .06f, -20f, 20f) * _wAir;           // the fore corrects toward the yaw rate
            o.roll += Mathf.Clamp(yawRate * .04f, -14f, 14f) * _wAir;

            // Stalk: low and head out front, postural only while grounded.
            _stalkW = Mathf.Clamp01(Mathf.SmoothDamp(_stalkW, Mathf.Clamp01(stalk) * (1f - _wAir), ref _stalkV, .25f, float.PositiveInfinity, inv));
            if (_stalkW > 1e-4f)
            {
                o.chest.y -= .14f * _stalkW; o.hipY -= .10f * _stalkW; o.chest.z += .02f * _stalkW;
                o.neckP -= 28f * _stalkW; o.headP += 20f * _stalkW; o.ears -= .6f * _stalkW;
                o.tailUp -= 28f * _stalkW;  o.arch += .008f * _stalkW;
            }

            // Flinch: damage twitch. Body and head lean, jaw opens, ears are pressed.
            SwingSpine.Spring(ref _fl, ref _flV, 0f, 20f / S, .45f, dt);
            // The flinch is clamped to -.6..1.6. Only its positive part opens the jaw and presses
            // the ears.
            float flc = Mathf.Clamp(_fl, -.6f, 1.6f), f = Mathf.Max(0f, flc), fs = _flSide;
            o.chest += new Vector3(-fs * .035f, .015f, -.06f) * flc;   // cower while the head breaks the other way
            o.hipZ  += -.02f * flc;
            o.roll  += -fs * 13f * flc; o.bend -= fs * 8f * flc;
            o.neckP += 16f * flc; o.neckY -= fs * 22f * flc; o.headP += 10f * flc; o.headR -= fs * 14f * flc;
            o.jaw = Mathf.Max(o.jaw, .45f * f);
            o.ears = Mathf.Max(o.ears, Mathf.Min(1f, 1.5f * f));
            o.quick = Mathf.Max(o.quick, .7f * Mathf.Min(1f, f));
        }

        // ---------- biped face posture ----------
        private void FaceGirdles(out Vector3 hip, out Vector3 chest)
        {
            bool brace = a.kind == Kind.Bear; float siz = size; float gir = a.Girdle * siz;
            // The flat face normal falls back to forward when faceN is near vertical.
            Vector3 h = faceN; h.y = 0f; h = h.sqrMagnitude > 1e-4f ? h.normalized : Vector3.forward;
            float g = Mathf.Clamp01(faceGather), g1 = Mathf.Clamp01(faceSlide), hh = Mathf.Clamp01(faceHaul);
            // For a bear with no gather, slide or haul, the tilt is 74°. Full haul lays it down to
            // 12°.
            float tilt = Mathf.Lerp((brace ? 74f : 62f) - 8f * g - 15f * g1, 12f, hh) * Mathf.Deg2Rad;
            Vector3 axis = Vector3.up * Mathf.Sin(tilt) - h * Mathf.Cos(tilt);   // tail girdle -> chest
            float off = ((brace ? FaceSwing : 0.17f) - (brace ? 0f : .04f) * g) * siz;
            // Lift is zero while hitched, and otherwise bobs once per face cycle.
            float lift = faceHitch ? 0f : (brace ? .06f : .02f) * siz * Mathf.Clamp01(faceGo) * Mathf.Sin(2f * Mathf.PI * (faceCyc - .45f));
            Vector3 mid = faceAt + h * (off + .5f * gir * Mathf.Cos(tilt) + Mathf.Max(0f, faceOut))
                + Vector3.up * (lift - .08f * siz * g);
            mid -= h * (.5f * gir * hh);
            hip = mid - axis * (.5f * gir);
            chest = mid + axis * (.5f * gir);
        }

        private Vector3 FacePaw(int i, Vector3 joint, out bool planting)
        {
            bool brace = a.kind == Kind.Bear, fore = i < 2; float siz = size;
            float reach = (fore ? a.Hum + a.Rad : a.Fem + a.Tib) * siz;
            Vector3 h = faceN; h.y = 0f; h = h.sqrMagnitude > 1e-4f ? h.normalized : Vector3.forward;
            Vector3 lat = Vector3.Cross(Vector3.up, -h);
            // Even indices are the left side and odd ones the right.
            int side = (i & 1) == 0 ? -1 : 1;                                    // left/right in FACED space
            float amp = faceReach > 0.01f ? faceReach : .35f * FaceStride;
            float th = Mathf.Clamp01(faceGather), hh = Mathf.Clamp01(faceHaul);
            float ph = Frac(faceCyc + (brace ? FaceOffBear : FaceOffWolf)[i]);
            float pPrev = _facePh[i]; _facePh[i] = ph;
            // Planting fires when the phase crosses FaceSwing forward, with the jump under .5 so a
            // wrap is not counted, or when it steps backward across the 0/1 wrap.
            planting = (pPrev < FaceSwing && ph >= FaceSwing && ph - pPrev < .5f)
                       || (pPrev < .05f && ph > .95f);
            bool air = ph < FaceSwing, wasAir = pPrev < FaceSwing;
            float along; float arc = 0f, height;
            Vector3 w;
            if (ph < FaceSwing)
            {
                float u = ph / FaceSwing;
                along = Mathf.Lerp(-amp, amp, Smooth(u));
                arc = Mathf.Sin(Mathf.PI * u) * (brace ? .06f : .05f) * siz * Mathf.Clamp01(faceGo * 3f);   // commanded travel lifts it clear
            }
            else
            {
                // Stance maps the phase span of .7 after FaceSwing onto the full backward sweep.
                along = Mathf.Lerp(amp, -amp, (ph - FaceSwing) / .7f);
            }
            height = (fore ? BearLipIn : -.18f + .15f * th) * reach + along;
            w = joint - h * Vector3.Dot(joint - faceAt, h)
                + Vector3.up * height + lat * (side * (fore ? .04f : .06f) * siz) + h * (.01f * siz + arc);
            if (fore && hh > 0f) w += (-h * (.35f * reach) + Vector3.up * (.25f * reach)) * hh;
            if (fore && faceHug > .01f && hh < .5f)
            {
                float s = faceHugSide;
                if (s == 0f || Mathf.Sign(s) == side) w += (lat * (side * .09f * siz) - h * (.14f * reach)) * faceHug;
                else                                                            // the off shoulder yields
                    w -= lat * (side * .05f * siz * faceHug);
            }
            // Clearing _faceHas makes the next stance frame re-pin the foot at the fresh target.
            if (_faceW < .02f || hh > FaceSwing) _faceHas[i] = false;          // re-seed on re-engage / during the haul
            if (!air)
            {
                // A pinned foot stays put while it is within 97% of the limb's full reach, foot
                // included.
                if (planting || !_faceHas[i]) { _faceHeld[i] = w; _faceHas[i] = true; }        // set foot: pin it
                else if ((_faceHeld[i] - joint).magnitude < .97f * (reach + (fore ? a.Mc : a.Mt) * siz)) w = _faceHeld[i];
                else
                {        // out of reach: pull the plant toward the new target
                    // Beyond that reach, the plant slides toward the target at 3 * size per
                    // second.
                    _faceHeld[i] = Vector3.MoveTowards(_faceHeld[i], w, 3f * siz * Time.deltaTime);
                    w = _faceHeld[i];
                }
            }
            else
            {
                // The swing starts from the last output position, so lift-off does not jump.
                if (!wasAir) _faceFrom[i] = _faceLast[i];                           // remember where the foot left the ground
                float u = ph / FaceSwing;
                if (_faceHas[i])
                    w = Vector3.Lerp(_faceFrom[i], w, Smooth(u)) + h * (Mathf.Sin(Mathf.PI * u) * (brace ? .06f : .05f) * siz * Mathf.Clamp01(faceGo * 3f));
            }
            _faceLast[i] = w; return w;
        }

        // ---------- bear face look ----------
        // The head turns toward the fore paw that is swinging, lifts with the reach and dips with the tuck.
        private void BearFaceLook(out float yawTo, out float pitchTo)
        {
            float swL = _bfSw[0] ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(_bfU[0])) : 0f;
            float swR = _bfSw[1] ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(_bfU[1])) : 0f;
            // A right paw swinging turns the head positive and a left paw negative. Equal swings
            // cancel.
            yawTo = 26f * (swR - swL);
            pitchTo = 14f * Mathf.Max(swL, swR) - 12f * _bfTuck;
        }
        public bool FaceHeld(int i) => _bfOn && !_bfSw[i];
        public Vector3 FacePad(int i) => _bfAt[i];
        public Vector3 FaceNormal(int i) => _bfNn[i];

        // TRUE only once the climb over the top is finished: no paw swinging, every hold on the top
        // and facing up, and the body above the lip.
        public bool FaceOverDone
        {
            get
            {
                if (!_bfOn || !faceOver) return false;
                for (int i = 0; i < 4; i++)
                    if (_bfSw[i] || _bfHN[i].y < MaulShake1 || _bfHY[i] < faceTop) return false;
                // The body must clear the top minus the lip, plus the quarter-arc length FaceBody
                // walks round the lip, plus a .05 * size margin.
                return _bfYP > faceTop - BearLipIn * size + (float)(Math.PI / 2) * (BearFaceChest + BearLipIn) * size + .05f * size;
            }
        }

        // Base attitude along dir, blended by k from the given right toward the limb's own side.
        private static Quaternion LimbRot(Vector3 dir, Vector3 right, Vector3 own, float k)
        {
            // At the ends the slerp is skipped and the exact attitude is returned.
            if (k <= 1e-4f) return LegRot(dir, right);
            if (k >= .999f) return LegRot(dir, own);
            return Quaternion.Slerp(LegRot(dir, right), LegRot(dir, own), k);
        }
        // Integrated form: carry last frame's up vector and turn it toward the target at a capped
        // rate of 900 deg/sec, so small direction changes keep the same twist.
        private Quaternion LimbRotC(int b, Vector3 dir, Vector3 right, Vector3 own, float k, float dt)
        {
            Quaternion q = LimbRot(dir, right, own, k);
            if (b < 0 || b >= Count) return q;
            // Resets the carried up vector when the face pose is off, the rig is unset, dt is zero
            // or the slot has no history. History counts only while _bfK is above zero.
            if (_bfK <= 1e-4f || !_set || dt <= 0f || !_lrHas[b]) { _lrUp[b] = q * Vector3.up; _lrHas[b] = _bfK > 1e-4f; return q; }
            Vector3 u = _lrUp[b] - dir * Vector3.Dot(_lrUp[b], dir);
            // When the carried up vector lies along dir, the twist is undefined, so it reseeds
            // from the target.
            if (u.sqrMagnitude < 1e-6f) { _lrUp[b] = q * Vector3.up; return q; }
            // PI * 5 rad per second is the 900 deg/sec cap.
            Vector3 n = Vector3.RotateTowards(u.normalized, q * Vector3.up, Mathf.PI * 5f * dt, 0f);
            Quaternion q2 = Quaternion.LookRotation(dir, n); _lrUp[b] = q2 * Vector3.up; return q2;
        }
        // rightC is the caller's flank; blend toward it by k, slerping so the side never steps.
        private static Vector3 NeckSide(Vector3 d, Vector3 rightC, float k)
        {
            Vector3 a = NeckRight(d, rightC);
            if (k <= 1e-4f) return a;
            Vector3 s = Vector3.Slerp(a, rightC, k);
            // Slerping between opposite vectors can collapse to zero, so rightC is returned
            // instead.
            return s.sqrMagnitude > 1e-6f ? s.normalized : rightC;
        }
        // Maps a face-planar (x, y) onto the face: past the top it wraps onto the top surface, below
        // the base onto the ground, and past the sides the normal turns sideways.
        private void FaceMap(float x, float y, out Vector3 p, out Vector3 nrm, out Vector3 fwd)
        {
            Vector3 f = _bfN, s = _bfR;
            // Sideways travel is clamped to the face width. The overshoot is handled below as
            // wrap.
            p = faceAt + s * Mathf.Clamp(x, faceLeft, faceRight);
            if (y > faceTop) { p -= f * (y - faceTop); p.y = faceTop; nrm = Vector3.up; fwd = -f; }        // over the top
            else if (y < faceBase) { p += f * (faceBase - y); p.y = faceBase; nrm = Vector3.up; fwd = -f; }   // into the ground
            else
            {
                p.y = y; nrm = f; fwd = Vector3.up;
                if (x > faceRight) { p -= f * (x - faceRight); nrm = s; }
                else if (x < faceLeft) { p -= f * (faceLeft - x); nrm = -s; }
            }
        }
        // Path of a body point up the face: along the face at depth d, round the lip on a quarter
        // arc, then back over the top while the height eases from d to dTop.
        private Vector3 FaceBody(float s, float d, float dTop)
        {
            Vector3 n = _bfN;
            Vector3 tc = new Vector3(faceAt.x, faceTop, faceAt.z);
            // g is the height where the lip arc begins. arc is the length of a quarter circle of
            // radius r, so s stays continuous across the three parts.
            float lip = BearLipIn * size, r = d + lip, g = faceTop - lip, arc = (float)(Math.PI / 2) * r;
            if (s <= g) return new Vector3(faceAt.x, s, faceAt.z) + n * d;
            // u is the angle round the lip, in radians.
            if (s <= g + arc) { float u = (s - g) / r; return tc - (n + Vector3.up) * lip + (n * Mathf.Cos(u) + Vector3.up * Mathf.Sin(u)) * r; }
            float e = s - g - arc;
            // Past the arc, the height eases from d to dTop over .6 * size of travel.
            return tc - n * (lip + e) + Vector3.up * Mathf.Lerp(d, dTop, Smooth(e / (.6f * size)));
        }

        private void BearFace(float dt, bool first)
        {
            float siz = size, sizS = Mathf.Sqrt(Mathf.Max(1f, siz));
            float inv = Mathf.Max(1e-4f, dt);
            // While off, the weight decays smoothly, snapping to zero on the first frame or once
            // it is below .002.
            if (!face) { _bfOn = false; _bfSquash = 0f; _bfK = _bfK > .002f && !first ? Mathf.SmoothDamp(_bfK, 0f, ref _bfKV, .05f * sizS, float.PositiveInfinity, inv) : 0f; return; }
            Vector3 fl = faceN; fl.y = 0; fl = fl.sqrMagnitude > 1e-4f ? fl.normalized : Vector3.forward;
            _bfN = fl; _bfR = Vector3.Cross(Vector3.up, -fl);
            // The floor of 1.6 * size keeps climbed from jumping on short faces.
            float range = Mathf.Max(faceTop - faceBase - MaulShake1, 1.6f * siz);
            float climbed = faceOver ? 1f : Mathf.Clamp01((faceY - faceBase) / range);
            float ytTarget = Mathf.Max(faceY + Mathf.Lerp(.5f * siz, a.H0.z * siz, climbed), faceBase + .5f * siz);
            if (faceOver)                                            // going over: the top height only ever rises, at a capped rate
            {
                float lip = BearLipIn * siz, cap = (float)(Math.PI / 2) * (BearFaceChest * siz + lip);
                float tt = faceY + cap - 2 * lip + a.H0.z * siz;
                    // _bfYTop never falls. It rises at .75 * size per second, plus twice any gap
                    // beyond one size, and stops at tt.
                    if (_bfOn) _bfYTop = Mathf.Max(_bfYTop, Mathf.Min(tt, _bfYTop + (.75f * siz + 2f * Mathf.Max(0f, tt - _bfYTop - siz)) * Mathf.Max(0f, dt)));
                ytTarget = _bfYTop;
            }
            else _bfYTop = ytTarget;                                 // track freely when not going over
            if (!_bfOn)                                  // ENTERING the pose
            {
                // Entering resets every smoothed state, so nothing carries over from an earlier
                // climb.
                _bfOn = true; _bfKV = 0f; _bfYP = ytTarget; _bfYPV = 0f; _bfDc = 0f; _bfRate = 0f;
                _bfTuck = _bfTuckV = 0f; _bfRollC = _bfRollCV = _bfRollH = _bfRollHV = 0f; _bfPitchC = _bfPitchCV = 0f; _bfRollHWas = 0f;
                for (int k = 0; k < 4; k++)
                {
                    _bfSw[k] = false; _bfU[k] = 0f; _bfGo[k] = 0;
                    bool fr = k < 2; int s = (k & 1) == 0 ? -1 : 1;
                    if (first || !_set)
                    {                                                                           // first frame: holds placed straight on the face
                        // On a first frame the holds are placed straight on the face: the fore
                        // holds a girdle plus half an arm above the body, the hind holds below it.
                        FaceMap(s * FaceSwing * siz, _bfYP + (fr ? a.Girdle * siz + .5f * (a.Hum + a.Rad) * siz : -.3f * (a.Fem + a.Tib) * siz), out _bfHold[k], out _bfHN[k], out _bfHF[k]);
                        _bfHX[k] = s * FaceSwing * siz; _bfHY[k] = _bfHold[k].y;
                    }
                    else
                    {                                                                           // otherwise: start from where the paws actually stand
                        Vector3 g0 = pawAt[k];
                        Vector3 fg = Vector3.ProjectOnPlane(Quaternion.Euler(0f, _pawYaw[k], 0f) * Vector3.forward, Vector3.up);
                        _bfHold[k] = g0; _bfHN[k] = Vector3.up; _bfHF[k] = fg.sqrMagnitude > 1e-6f ? fg.normalized : -fl;
                        _bfHX[k] = Vector3.Dot(g0 - faceAt, _bfR);
                        // A paw standing out from the face maps below faceBase by its horizontal
                        // distance, which FaceMap turns into ground.
                        _bfHY[k] = faceBase - Mathf.Max(0f, Vector3.Dot(g0 - faceAt, fl));
                    }
                    _bfAt[k] = _bfHold[k]; _bfNn[k] = _bfHN[k]; _bfFf[k] = _bfHF[k]; _bfCY[k] = _bfHY[k];
                    _bfPhi0[k] = first || !_set ? (fr ? a.PhiF : a.PhiH) : _phiS[k];
                    _bfCurl0[k] = first || !_set ? 0f : _curlS[k];
                    _bfEase[k] = 0;                                                             // fresh sequence = fresh initial state
                    _bfPhi[k] = _bfPhi0[k]; _bfCurl[k] = _bfCurl0[k];
                }
                // Seeding _bfCyc makes the first _bfDc zero.
                _bfCyc = faceCyc;                                                               // no jump on the first frame
            }
            _bfK = 1f; _bfDc = faceCyc - _bfCyc; _bfCyc = faceCyc;
            // This is exponential smoothing of the cycle rate with a 1/14 s time constant.
            if (dt > 1e-5f) _bfRate = Mathf.Lerp(_bfRate, _bfDc / dt, 1f - Mathf.Exp(-dt * 14f));
            _bfYP = Mathf.SmoothDamp(_bfYP, ytTarget, ref _bfYPV, .09f, float.PositiveInfinity, inv);
            // HOLD TUCK: high at the start and end of the cycle, none through the middle.
            float ph = Frac(faceCyc);
            // Full until .05, easing out over .37 of the cycle, zero until .66, then easing back
            // to full by .95.
            float th = ph < .05f ? 1f : ph < BearFaceHipTucked ? 1f - Smooth((ph - .05f) / .37f)
                     : ph < .66f ? 0f : Smooth((ph - .66f) / .29f);
            // There is no tuck while going over, and it needs faceGo ≥ .5 to reach full strength.
            th *= faceOver ? 0f : Mathf.Clamp01(2f * faceGo);
            _bfTuck = Mathf.SmoothDamp(_bfTuck, th, ref _bfTuckV, .05f * sizS, float.PositiveInfinity, inv);
            _bfSquash = .085f * _bfTuck;
            // A hold-height difference of .275 * size across the pair cants the line 7°. The cant
            // is capped at 14°.
            float k2 = Mathf.Clamp((_bfCY[0] - _bfCY[1]) / (.55f * siz), -1f, 1f) * 14f;         // a height change across the face CANTS the shoulder line
            float l2 = Mathf.Clamp((_bfCY[2] - _bfCY[3]) / (.55f * siz), -1f, 1f) * 14f;
            float sw = Mathf.Max(_bfSw[0] ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(_bfU[0])) : 0f, _bfSw[1] ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(_bfU[1])) : 0f);
            // While going over, pitch relaxes to zero. Otherwise the tuck pitches the body one way
            // and a fore swing the other.
            _bfPitchC = Mathf.SmoothDamp(_bfPitchC, faceOver ? 0f : 9f * _bfTuck - 7f * sw, ref _bfPitchCV, .07f * sizS, float.PositiveInfinity, inv);
            _bfRollC = Mathf.SmoothDamp(_bfRollC, k2, ref _bfRollCV, .07f * sizS, float.PositiveInfinity, inv);
            _bfRollH = Mathf.SmoothDamp(_bfRollH, l2, ref _bfRollHV, .07f * sizS, float.PositiveInfinity, inv);
        }

        private void BearGirdles(out Vector3 hip, out Vector3 chest)
        {
            float siz = size, gir = a.Girdle * siz; float t = _bfTuck;               // hold tuck: the hindquarters come up under the mass
            // The tuck raises the hips by up to .085 of a girdle.
            float yt = _bfYP + .085f * gir * t;
            float yq = _bfYP + gir;                                                  // shoulders one girdle above the hips
            float tuckH = Mathf.Lerp(BearFaceHip, BearFaceHipTucked, t) * siz;
            // Near the base, the hips sit at .56 * size depth. They blend to the tuck depth over
            // .6 * size of climb.
            tuckH = Mathf.Lerp(.56f * siz, tuckH, Smooth((yt - (faceBase + .5f * siz)) / (.6f * siz)));   // tail girdle settles onto the face near the base
            tuckH = Mathf.Lerp(tuckH, BearFaceChest * siz, Smooth((yt - (faceTop - .52f * siz)) / (BladeSwing * siz)));  // and takes the chest's depth before the top
            hip = FaceBody(yt, tuckH, a.H0.y * siz); chest = FaceBody(yq, BearFaceChest * siz, a.S0.y * siz);
            // The tangent is a central difference over ±.05 * size along the path. The fallback is
            // up when the two points coincide.
            Vector3 ht = FaceBody(yt + .05f * siz, tuckH, a.H0.y * siz) - FaceBody(yt - .05f * siz, tuckH, a.H0.y * siz);
            Vector3 ct = FaceBody(yq + .05f * siz, BearFaceChest * siz, a.S0.y * siz) - FaceBody(yq - .05f * siz, BearFaceChest * siz, a.S0.y * siz);
            _bfTanH = ht.sqrMagnitude > 1e-8f ? ht.normalized : Vector3.up;           // path tangents at the girdles
            _bfTanC = ct.sqrMagnitude > 1e-8f ? ct.normalized : Vector3.up;
        }
    }
}
