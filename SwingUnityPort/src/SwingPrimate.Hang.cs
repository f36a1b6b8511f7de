using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPrimate
    {
    /// <summary>The body's part in a swing: what the keys can tell it to do.</summary>
    private void Hang(float dt)
    {
        Vector3 bd = BarU;
        Vector3 bn = Vector3.Cross(Up, bd);
        float u = Vector3.Dot(_G - _bar.a, bd);
        float sgn = _travel ? Mathf.Sign(_travelTo - u) : 0f;
        if (_travel && Mathf.Abs(_travelTo - u) < 0.2f) sgn = 0f;   // arrived
        // the swing in fixed substeps: pendulum force, drag and push.
        const float hz = 1f / 240f;
        float rem = dt;
        int subs = 0;
        // The loop is capped at MaxSubsteps, so a very large dt leaves part of rem unsimulated and
        // never spins without end.
        while (rem > 1e-6f && subs++ < MaxSubsteps)
        {
            float h = Mathf.Min(rem, hz);
            rem -= h;
            float push = 0f;
            if (sgn != 0f)
            {
                float amp = Amp();
                // Push only while the body is already moving toward the target, or is nearly
                // still. Pushing against the motion would take energy out.
                if (Mathf.Abs(_om) < 0.05f || Mathf.Sign(_om) == sgn)
                {
                    if (Mathf.Abs(_th) < 0.35f)            // push at the bottom of a swing
                        push = sgn * 3.2f * Mathf.Clamp(_ampWant - amp, -0.4f, 0.4f);
                }
            }
            float damp = sgn == 0f ? 0.55f : 0.04f;        // let go: the body settles
            // This is a semi-implicit Euler step: _th advances with the _om that was just updated.
            // Swapping these two lines gives explicit Euler, which gains energy on every swing.
            _om += (-(Gy / _len) * Mathf.Sin(_th) - damp * _om + push) * h;
            _th += _om * h;
            _phV += (-(Gy / _len) * Mathf.Sin(_ph) - 0.9f * _phV) * h;
            _ph += _phV * h;
            // past the peak on the side being pushed toward: hands change.
            if (sgn != 0f && _reaching && Mathf.Sign(_om) != sgn && Mathf.Sign(_th) == sgn
                && Mathf.Abs(_th) > 0.12f)
                ChangeHands();
        }
        // One reach per swing, once the body is moving the way you push and the last
        // grab has had time to settle; it aims where the body peaks on that side.
        _swingT += dt;
        // _swingT is reset in ChangeHands. This 0.12 s wait keeps a new reach from starting on the
        // same tick as a latch-on.
        if (sgn != 0f && !_reaching && Mathf.Sign(_om) == sgn && _swingT > 0.12f) _reaching = true;
        float peak = PeakAhead(sgn);
        // The aim is the bar position reached by moving 2·L·sin(peak) along the bar. It is clamped
        // to 0.2 in from either end of the bar.
        float bh = Mathf.Clamp(Vector3.Dot(_G + bd * (sgn * 2f * _len * Mathf.Sin(peak)) - _bar.a, bd),
                               0.2f, Vector3.Distance(_bar.a, _bar.b) - 0.2f);
        // When the target is within half a unit, the reach snaps onto it, so the last grab lands
        // on the target.
        if (sgn != 0f && Mathf.Abs(_travelTo - bh) < 0.5f) bh = _travelTo;
        _reachTo = _bar.a + bd * bh;
        // back / chest / arms / legs
        Vector3 sw = bd * Mathf.Sin(_th) * Mathf.Cos(_ph) + bn * Mathf.Sin(_ph)
                   - Up * Mathf.Cos(_th) * Mathf.Cos(_ph);
        Vector3 o = sw.normalized;
        Limb L = _L[_grip];
        HangGrip(L, _G);
        Vector3 want = L.at + o * ArmReach;

        // The front stands to the way the body is going: turn 180° to go back.
        if (sgn != 0f && Vector3.Dot(_hangFwd, bd * sgn) < 0f)
        {
            _hangFwd = bd * sgn;
            // Both angles shift together, so LerpAngle keeps turning from the same relative start
            // and does not jump.
            _bellyAng += 180f; _bellyFrom += 180f;         // the turn, not a flip the long way round
        }
        float faceTo = _grip == 0 ? -90f : 90f;
        if (sgn != 0f)
        {
            // read off the key you're holding and turn that way, the back to the bar:
            float led = Mathf.Clamp01(_swingT / 0.9f);     // ...with it as long as you hold
            _bellyAng = Mathf.LerpAngle(_bellyFrom, faceTo, Smooth(led));
        }
        else _bellyAng = Mathf.LerpAngle(_bellyAng, faceTo * 0.6f, 1f - Mathf.Exp(-dt * 1.5f));
        Vector3 fwd = _hangFwd;                            // held while _travel
        Vector3 ax = -o;                                   // out from under the bar
        Quaternion face = Quaternion.AngleAxis(_bellyAng, ax);
        // This projects out the hang axis. LookRotation needs outw to be non-parallel to ax.
        Vector3 lvl = fwd - ax * Vector3.Dot(fwd, ax);     // kept square to the hang
        Vector3 outw = face * lvl.normalized;
        Quaternion rot = Quaternion.LookRotation(outw, ax);
        Vector3 sOff = a.shoulder[_grip] - a.chest;
        // The body is placed so that the gripping shoulder sits at arm's reach from the hand. The
        // chest and pelvis offsets are scaled by size.
        Vector3 pos = want - rot * sOff * size - ax * (0.05f * size) - rot * (a.chest - a.pelvis) * size;
        _P = pos;
        _Pv = bd * _om * _len * Mathf.Cos(_th) + bn * (_phV * _len);
        _Q = rot;
        _flex = Mathf.SmoothDamp(_flex, -6f * Mathf.Sin(_th), ref _flexV, 0.1f, float.PositiveInfinity, dt);
        _twist = Mathf.SmoothDamp(_twist, 0f, ref _twistV, 0.2f, float.PositiveInfinity, dt);
        _yaw = Mathf.Atan2(outw.x, outw.z) * Mathf.Rad2Deg;
        // The hips lag the swing: the pendulum's pull over the hip's frequency squared.
        float gl = Gy / _len;
        float wHip = HipLagW;
        float g1 = -gl * Mathf.Sin(_th), g2 = -gl * Mathf.Sin(_ph);
        // The lag is the tangential acceleration divided by ω², giving a static displacement. It
        // is clamped to BoundStance.
        _lagWant = Vector3.ClampMagnitude((bn * g1 - bd * g2) * (1.4f / (wHip * wHip)),
                                          BoundStance);
        // the free hand
        int f = 1 - _grip;
        Limb F = _L[f];
        // Reaching: the free hand eases from above its shoulder toward where it will
        // hold next, worked out fresh each tick.
        if (_reaching)
        {
            float pile = Smooth(Mathf.Clamp01(Mathf.Abs(_th) / Mathf.Max(0.15f, Mathf.Abs(peak))
                                              * (Mathf.Sign(_th) == sgn ? 1f : 0.2f)));
            // HangGrip writes the limb's current pose. That pose is saved and restored, so only
            // the target it computes is used.
            var saved = (F.at, F.dir, F.n, F.curl);
            HangGrip(F, _reachTo);
            Vector3 young = F.at;
            (F.at, F.dir, F.n, F.curl) = saved;
            Vector3 aloft = _S[f] + Up * (BoundStance * size) - fwd * (0.25f * size);
            F.wAt = Vector3.Lerp(Vector3.Lerp(aloft, young, 0.5f) + Up * 0.15f * size, young, pile);
            F.wDir = (Up + fwd * 0.4f).normalized; F.wN = fwd;
            F.wCurl = Mathf.Lerp(0.2f, ChainTrunkZ, pile);
            FreeEase(F, dt, 0.035f);
        }
        else if (sgn == 0f && _swingT > 1.2f)
        {
            // Stopped long enough: the free hand takes hold on the bar beside the other,
            // and the body counts as two-handed once it has settled there.
            Vector3 gather = _G + bd * ((f == 1 ? 1f : -1f) * Vector3.Dot(bd, rot * Vector3.right)
                                        * 0.26f * size);
            var saved = (F.at, F.dir, F.n, F.curl);
            HangGrip(F, gather);
            F.wAt = F.at; F.wDir = F.dir; F.wN = F.n; F.wCurl = F.curl;
            (F.at, F.dir, F.n, F.curl) = saved;
            FreeEase(F, dt, 0.12f);
            // This is a 2 cm settle threshold, since 0.02² is 0.0004.
            _two = (F.at - F.wAt).sqrMagnitude < 0.0004f;   // settled
        }
        else
        {
        F.wAt = _S[f] + o * (ArmReach * 0.6f) - fwd * 0.08f * size + Up * 0.04f * size;
        F.wDir = o; F.wN = -fwd; F.wCurl = 0.45f;
        FreeEase(F, dt, 0.09f);
        }
        // the legs hang under the body, feet out; pumping against the way the body is
        // going draws them further back.
        for (int i = 2; i < 4; i++)
        {
            Limb G = _L[i];
            Vector3 hip = _Hp[G.side];
            // Legs are drawn back by up to an extra 0.12 when ω opposes the push direction.
            float back = 0.18f + 0.12f * Mathf.Clamp01(-_om * sgn);
            G.wAt = hip - ax * ((a.thigh + a.shin) * 0.78f * size)
                         + outw * (back * size) - bd * (_om * 0.035f * size);
            G.wDir = (outw * 0.6f - ax * 0.8f).normalized;
            G.wN = (outw * BoundStance + ax * BoundStance
                    - bn * (G.side == 0 ? -0.6f : 0.6f)).normalized;   // a little outward
            G.wCurl = 0.55f;
            FreeEase(G, dt, 0.11f);
        }
        // Travel got there: he stops, and what was queued after it runs.
        if (_travel && sgn == 0f && Mathf.Abs(_om) < 0.6f)
        {
            _travel = false;
            Action then = _travelThen; _travelThen = null;
            if (then != null) then(); else LegDone();     // or hands the leg back
        }
    }

    /// <summary>The swing's amplitude: the angle at which it would come to rest, from
    /// its current angle and speed.</summary>
    private float Amp()
    {
        // Energy conservation for a rigid pendulum: cos A = cos θ − L·ω²/(2g), where 19.62 is
        // 2·9.81. For example, at θ = 0 with L = 1 and ω = 2, cos A = 1 − 4/19.62 ≈ 0.80, so A ≈
        // 0.64 rad. The clamp keeps Acos defined when the speed would carry the body past
        // horizontal.
        float cosA = Mathf.Cos(_th) - _len * _om * _om / 19.62f;
        return Mathf.Acos(Mathf.Clamp(cosA, -1f, 1f));
    }

    /// <summary>Where to reach for the next grip: the angle the body peaks at ahead,
    /// or nothing when not pushing.</summary>
    private float PeakAhead(float sgn)
    {
        if (sgn == 0f) return 0f;
        return Mathf.Clamp(Amp(), 0.15f, 1.2f);       // where the body peaks "ahead"
    }

    /// <summary>Let go of the bar with one hand and take hold with the other, keeping
    /// the body where it is and carrying its speed over to the new hold.</summary>
    private void ChangeHands()
    {
        int oth = 1 - _grip;
        Vector3 bu = BarU;
        // The swing point is taken as a blend between _P and _C. It is measured before _G moves,
        // so that the re-measured angle below refers to the same body.
        Vector3 strain = Vector3.Lerp(_P, _C, 0.45f);
        // This is the tangential velocity of the old pendulum in the bar and up plane. It must be
        // computed before _th and _om are rewritten.
        Vector3 rel = bu * (_om * _len * Mathf.Cos(_th)) + Up * (_om * _len * Mathf.Sin(_th));
        _G = _reachTo;
        _grip = oth;
        _L[_grip].down = true;
        _L[_grip].freeK = 0f;                           // the new hand holds
        _L[1 - _grip].down = false;                     // the old hand lets go
        _L[1 - _grip].freeK = 0.01f;
        // the same body, hanging from the new hold
        Vector3 e = strain - _G;
        // The angle is measured again from the new hold, so the body stays where it was in world
        // space. θ is taken against straight down, with the bar direction as positive.
        _th = Mathf.Atan2(Vector3.Dot(e, bu), -Vector3.Dot(e, Up));
        // Only the part of the old velocity that lies along the new swing's tangent carries over.
        // Any speed along the new rope is dropped.
        _om = Vector3.Dot(rel, bu * Mathf.Cos(_th) + Up * Mathf.Sin(_th)) / _len;
        _bellyFrom = _bellyAng;
        _swingT = 0f;                                   // so the next reach waits out the latch-on
        _reaching = false;
        // and the grab sound, at most every quarter second
        if (!_far && _clock - _grabAt > 0.25f)
        {
            _grabAt = _clock;
            // The pitch falls with the square root of size, so larger bodies sound lower.
            Sound("monkey_grab_wood", 0.5f, 4f, 1f / Mathf.Sqrt(size));
        }
    }

    /// <summary>The body's pace while held: grows with the square root of its size,
    /// never below 1.</summary>
    private float HeldPace => Mathf.Sqrt(Mathf.Max(1f, size / 3f));
    #region Hold and let-go

    private void TakeHold()
    {
        Inertia(0.2f);
        act = Act.Hang;
        _held = true;
        _pawsOn = false;
        _walking = false;
        _speed = 0f;
        _heldFresh = true;
        _chOn = false;
        for (int i = 0; i < 4; i++) { _L[i].swing = false; _L[i].down = false; _L[i].vInit = false; }
        _wallFootOn[0] = _wallFootOn[1] = false;
        _heldFace = new Vector3(Mathf.Sin(_yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(_yaw * Mathf.Deg2Rad));
    }

    /// <summary>No hold here: the body goes back to the ground. Pinned hands let go first
    /// and ease off from where they were.</summary>
    private void LetHold(Vector3 feet)
    {
        Inertia(0.24f);
        _heldMWas = -1;
        for (int i = 0; i < 2; i++)
        {
            if (!_pinOn[i]) continue;
            _pinOn[i] = false;
            _easeAt[i] = _L[i].at; _easeDir[i] = _L[i].dir; _easeN[i] = _L[i].n;
            // The parked hand keeps its last world pose and eases out from there, rather than
            // snapping to the ground pose.
            _easeWorld[i] = true; _easeT[i] = 1f;       // parked hand easing off in world-space
        }
        _heldRoot = false;                                // let go: the root pin releases with the hold
        _gripLost[0] = _gripLost[1] = false;              // the hold is over: the grip-lost flag goes too
        _legSoft = false;
        _offHoldFor = 0.1f;
        _held = false;
        act = Act.Ground;
        _anchor = feet;
        _pawsOn = false;
        _speed = 0f;
        _yawV = 0f;
        _sitK = 0f; _sitWant = 0f; _lieK = 0f; _lieWant = 0f;
        for (int i = 0; i < 4; i++) { _L[i].swing = false; _L[i].down = false; }
        _lagWant = Vector3.zero;
    }
    #endregion
    }
}
