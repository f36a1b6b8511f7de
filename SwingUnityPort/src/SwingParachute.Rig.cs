/*
 * Each frame this code places and shapes the parachute rig. Place3 sets the canopy's pose from the
 * opening or canopy phase and the crash state. It bends a private copy of the canopy mesh through
 * DeformPoint, and at style 4 and above through Brake4 as well. It then draws the pilot chute,
 * bridle and lines with Curve, unless Cloth5 takes over. Start4, Prev4, Attitude4 and Interp4 keep
 * damped body yaw, canopy pitch and roll, and blend them for rendering. Clip4 and OffEdge4 turn a
 * raycast hit into a fold, collapse, snag or turn. Keep3 moves the live rig into a Left3 entry
 * that With4 can animate afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// <summary>
        /// The rig on the player's back in third person — risers at the harness,
        /// key line at the toggle, brake lines to the backs of the wings.
        /// </summary>
        private void Place3()
        {
            // Style3Entries is counted only when the chute, canopy and motor all exist.
            if (_chute == null || _canopy == null || _motor == null) { return; }
            Style3Entries++;

            // Ensure3 runs before the phase check, so the mesh clone exists even on frames that
            // place nothing. It can also null _pc and _bridle, which makes the pilot-chute block
            // below rebuild them.
            Ensure3();

            // Only the opening and canopy phases move the rig. In any other phase the transforms
            // keep their last pose.
            if (_phase != Phase.Opening && _phase != Phase.Canopy)
            {
                return;
            }

            Quaternion q = Quaternion.Euler(0f, _yawR, 0f);
            Vector3 u = Frame() * Vector3.up;
            Vector3 o = _motor.transform.position;
            // Without rig bones, both shoulders fall back to one point 1.45 units along the
            // frame's up from the motor, so the harness lands there too.
            Vector3 sL = _rig != null && _rig.BoneShoulderL != null
                ? _rig.BoneShoulderL.position : o + u * 1.45f;
            Vector3 sR = _rig != null && _rig.BoneShoulderR != null
                ? _rig.BoneShoulderR.position : o + u * 1.45f;
            Vector3 harness = (sL + sR) * 0.5f;
            // fold applies only in a Fold crash. coll takes the larger of the crash collapse and
            // 0.45 × Smooth01(_swStallK), so a stall alone can crumple the canopy.
            float fold = _cr == Crash.Fold ? _crFold : 0f;
            float coll = Mathf.Max(_crColl, 0.45f * Smooth01(_swStallK));
            float flat = 0f;
            float slack = _s3Slack;
            int side = (int)_crSide;

            // The canopy and pilot chute trail along the direction opposite the velocity. When
            // speed is 1 or less, they trail straight up.
            Vector3 wind = _vel.sqrMagnitude > 1f ? -_vel.normalized : Vector3.up;
            bool pilot = false;
            Vector3 pcAt = harness;
            Vector3 drogue = Vector3.zero;
            bool drogued = false;

            bool whole;
            int cur;

            // ---- phase 1: the canopy pulls clear ----
            if (_phase == Phase.Opening)
            {
                Vector3 pk = _pack != null ? _pack.position : harness;
                if (!_o3Snatch)
                {
                    // f stays 0 until _o3T passes _o3Pc, then rises to 1 over the next 0.45.
                    // Example: _o3Pc = 0.3 and _o3T = 0.525 give f = 0.5, which puts the canopy
                    // half a line length downwind of the pack.
                    float f = Mathf.Clamp01((_o3T - _o3Pc) / 0.45f);
                    float infl = Mathf.Clamp01(_o3T / Mathf.Max(FabFs, _o3Pc));
                    Vector3 at = pk + wind * (LineLen * f);
                    _canopy.position = at;
                    Vector3 cf = Vector3.ProjectOnPlane(q * Vector3.forward, wind).normalized;
                    _canopy.rotation = Quaternion.LookRotation(cf, wind);
                    // While f is 0, the canopy shrinks to 0.001 instead of being disabled, so it
                    // stays a usable transform for the lines.
                    _canopy.localScale = f > 0f
                        ? new Vector3(FpChin, FpTilt, SixMouth) : Vector3.one * 0.001f;
                    pilot = true;
                    // The pilot chute rides 1 to 4 units past the canopy as infl grows from 0 to
                    // 1.
                    pcAt = at + wind * (1f + 3f * infl);
                    // Until the snatch, coll is forced to 1 so the mesh is drawn fully crumpled.
                    coll = 1f;
                }
                else
                {
                    // After the snatch, coll stays at least 1 − Smooth01(_o3S × 1.25), so the
                    // collapse eases off as _o3S grows.
                    coll = Mathf.Max(coll, 1f - Smooth01(_o3S * 1.25f));
                    pilot = true;
                    pcAt = _canopy.position + wind * 2.5f;
                }
            }
            // ---- lying where it was snagged: it sits ON the pin, folded open ----
            else if (_cr == Crash.Snag || _cr == Crash.Wrap)
            {
                coll = 1f;
                // This is the direction from anchor to harness, flattened onto the surface plane.
                // If the harness lies along the normal, the result is zero and the check below
                // falls back to down.
                Vector3 along = Vector3.ProjectOnPlane(_s3H - _s3A, _s3AN).normalized;
                if (along.sqrMagnitude < 0.5f) { along = Vector3.down; }
                _canopy.position = _s3A + along * FabCpRam + _s3AN * 0.4f;
                _canopy.rotation = Quaternion.LookRotation(-along, _s3AN);
                _canopy.localScale = _cr == Crash.Wrap
                    ? new Vector3(0.3f, FabCpRam, 0.5f) * 1f
                    : new Vector3(SixPcCdA, 1f, 0.7f);
                // A Wrap keeps spinning about world up, with its angle growing as Time.time ×
                // RidgeMinH degrees.
                if (_cr == Crash.Wrap) { _canopy.rotation = Quaternion.AngleAxis(Time.time * RidgeMinH, Vector3.up) * _canopy.rotation; }
            }
            // ---- lying over cover: a fallen tarp, pegged where it touched ----
            else if (_cr == Crash.Drape)
            {
                flat = 1f;
                coll = 0.6f;
                _canopy.position = _s3Lie + Vector3.up * FpTilt;
                _canopy.rotation = Quaternion.LookRotation(_s3AN, Vector3.up);
                _canopy.localScale = Vector3.one;
                // In a drape, every line bends through a point 0.15 above the anchor instead of
                // sagging.
                drogue = _s3A + Vector3.up * 0.15f;
                drogued = true;
            }
            else if (coll > 0.01f)
            {
                // In flight with a collapse, only the position is pulled in along the
                // top-minus-harness direction. Rotation and scale stay as they were.
                _canopy.position = harness + (_s3Top - _s3H).normalized * LineLen * (1f - FpTilt * coll);
            }

            // ---- the deformable parachute: its real curve, soft, bending with the wind ----
            if (_style >= 4)
            {
                // PlaceCanopy4 runs only in flight with a crash at or before Collapse in enum
                // order. Otherwise brakes and bow are zeroed, so Brake4 and Curve add nothing.
                if (_phase == Phase.Canopy && (int)_cr <= (int)Crash.Collapse)
                {
                    PlaceCanopy4(harness, coll);
                }
                else
                {
                    _bL4 = _bR4 = 0f;
                    _bow4 = Vector3.zero;
                }

                // Below style 5 the mesh is deformed here every frame. At style 5 and above it is
                // deformed here only before the snatch.
                if (_style < 5 || (_phase == Phase.Opening && !_o3Snatch))
                {
                    Deform4(fold, side, coll, flat);
                }
            }
            else
            {
                Deform3(fold, side, coll, flat);
            }

            // ---- the pilot chute, and its bridle ----
            if (pilot && _pc == null)
            {
                // The material is created once and kept, because Ensure3 clears _pc but not
                // _pcMat.
                if (_pcMat == null)
                {
                    _pcMat = new Material(Shader.Find("Standard"))
                    {
                        name = "Pilot chute",
                        color = new Color(0.95f, 0.4f, 0.08f)
                    };
                }
                _pc = SwingPrimitives.Create(_chute, "PilotChute", PrimitiveType.Sphere, _pcMat);
                var bridleGo = new GameObject("Bridle");
                bridleGo.transform.SetParent(_chute, false);
                _bridle = bridleGo.AddComponent<LineRenderer>();
                _bridle.useWorldSpace = true;
                _bridle.positionCount = 2;
                _bridle.widthMultiplier = 0.025f;
                _bridle.sharedMaterial = Cord();
                _bridle.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The pilot chute and bridle are shown or hidden every frame to match pilot.
            if (_pc != null)
            {
                _pc.gameObject.SetActive(pilot);
                _bridle.enabled = pilot;
                if (pilot)
                {
                    _pc.position = pcAt;
                    Vector3 pf = Vector3.ProjectOnPlane(Vector3.forward, wind).normalized;
                    _pc.rotation = Quaternion.LookRotation(pf, wind);
                    _pc.localScale = new Vector3(0.95f, 0.4f, 0.95f);
                    _bridle.SetPosition(0, _canopy.position);
                    _bridle.SetPosition(1, pcAt);
                }
            }

            // A snag or wrap clamps negative slack to zero. A collapse makes sure the lines sag by
            // at least 0.45.
            if (_cr == Crash.Snag || _cr == Crash.Wrap) { slack = Mathf.Max(slack, 0f); }
            else if (_cr == Crash.Collapse) { slack = Mathf.Max(slack, 0.45f); }

            // Before the snatch, every line end meets at the canopy centre.
            whole =
                _phase == Phase.Opening && !_o3Snatch;

            // When Cloth5 returns true, it has handled the rig, and the line renderers are not
            // drawn here.
            if (Cloth5(sL, sR, harness, Time.deltaTime))
            {
                return;
            }
            // cur walks _lines in a fixed order, left side then right. Each side has one riser,
            // then one line per AttachS × AttachX pair, then one brake line. Curve skips any index
            // beyond _lines.Count.
            cur = 0;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 shoulder = sign < 0 ? sL : sR;
                // — the lower and the upper riser join at the canopy mouth
                Vector3 mouth = shoulder
                    + (_s3Top - _s3H).normalized * (SixPcCdA);
                Curve(cur++, shoulder, mouth, 0f, false, Vector3.zero);

                foreach (float s in AttachS)
                {
                    foreach (float x in AttachX)
                    {
                        // Snagged lines spread around the anchor. Before the snatch they meet at
                        // the canopy centre. Otherwise the point goes through DP, the same
                        // deformation as the mesh, so lines stay on the bent cloth. The seed is s
                        // × 7 + x.
                        Vector3 at = _cr == Crash.Snag || _cr == Crash.Wrap
                            ? _s3A + _canopy.rotation * new Vector3(sign * s * 0.6f, 0f, (x - 0.5f) * 0.4f)
                            : whole
                            ? _canopy.position
                            : _canopy.TransformPoint(DP(Lower(sign * s, x), fold, side, coll, flat, s * 7f + x));
                        Curve(cur++, mouth, at, slack, drogued, drogue);
                    }
                }

                // With no wrist bone, the brake line ends 0.5 above the shoulder.
                Transform hand = _rig == null ? null : (sign < 0 ? _rig.BoneWristL : _rig.BoneWristR);
                Vector3 stray = _cr == Crash.Snag || _cr == Crash.Wrap
                    ? _s3A
                    : whole
                    ? _canopy.position
                    : _canopy.TransformPoint(DP(Lower(sign * 0.46f, 0.97f), fold, side, coll, flat, Chord));
                Curve(cur++, stray, hand != null ? hand.position : shoulder + u * 0.5f, slack, drogued, drogue);
            }
        }

        /// <summary>
        /// Curve draws line i as 7 points from a to b. With bend set, it draws two straight
        /// segments through corner; point 3 has f = 0.5 and lands exactly on corner. Otherwise the
        /// line sags by a parabola 4f(1−f), which is 0 at the ends and 1 at the middle.
        /// </summary>
        private void Curve(int i, Vector3 a, Vector3 b, float slack, bool bend, Vector3 corner)
        {
            if (i >= _lines.Count || _lines[i] == null) { return; }
            LineRenderer line = _lines[i];
            const int n = 7;
            if (line.positionCount != n) { line.positionCount = n; }
            // Width grows from 1× to 1.5× as _s3Load goes from 1 to 2, and stays there beyond.
            line.widthMultiplier = 0.02f * (1f + 0.5f * Mathf.Clamp01(_s3Load - 1f));
            float dist = (b - a).magnitude;
            float t = Time.time;
            for (int k = 0; k < n; k++)
            {
                float f = (float)k / (n - 1);
                Vector3 p;
                if (bend)
                {
                    p = f < 0.5f
                        ? Vector3.Lerp(a, corner, f * 2f)
                        : Vector3.Lerp(corner, b, f * 2f - 1f);
                }
                else
                {
                    // Example: dist 10 and slack 0.5 give a midpoint drop of 0.5 × SwCDive × 10,
                    // with nothing at the ends.
                    p = Vector3.Lerp(a, b, f)
                        + Vector3.down * (slack * SwCDive) * dist * 4f * f * (1f - f);
                    if (_style >= 4)
                    {
                        p += _bow4 * (dist * 4f * f * (1f - f));
                    }
                    // a lower riser closing around a slack canopy, ripples in the wind
                    if (slack > 0.01f)
                    {
                        // The ripple uses the same parabola, so both ends stay pinned. Adding i to
                        // the phase keeps neighbouring lines out of step.
                        p += new Vector3(
                            Mathf.Sin(t * 7f + i + f * 5f),
                            0f,
                            Mathf.Cos(t * 6f + i * 1.3f + f * 4f)) * SixMouth * slack * 4f * f * (1f - f);
                    }
                }
                line.SetPosition(k, p);
            }
        }

        // ---------------------------------------------------------------------
        // The parachute's own mesh — clone of the canopy, deformable
        // ---------------------------------------------------------------------
        private void Ensure3()
        {
            // The mesh is re-cloned only when the canopy transform changed or the clone is gone.
            // _c3Meshes loses any entries Unity has destroyed.
            if (_c3For == _canopy && _c3Mesh != null) { return; }

            for (int i = _c3Meshes.Count - 1; i >= 0; i--)
            {
                if (_c3Meshes[i] == null) { _c3Meshes.RemoveAt(i); }
            }

            // _c3For is set before the MeshFilter check, so a canopy without one is not retried
            // every frame.
            _c3For = _canopy;
            var mf = _canopy.GetComponent<MeshFilter>();
            if (mf == null)
            {
                return;
            }

            // Instantiate gives a private copy, so deformation never touches the shared
            // CanopyMesh. MarkDynamic hints that vertices change often.
            _c3Mesh = Instantiate(CanopyMesh());
            _c3Mesh.name = "ChuteCanopy3";
            _c3Mesh.MarkDynamic();
            mf.sharedMesh = _c3Mesh;

            // _c3Base keeps the rest vertices. _c3V is a same-length scratch buffer reused every
            // frame.
            _c3Base = _c3Mesh.vertices;
            _c3V = new Vector3[_c3Base.Length];

            // lost with the old canopy along with its material
            _pc = null;
            _bridle = null;
        }

        private void Deform3(float fold, int side, float coll, float flat)
        {
            if (_c3Mesh == null) { return; }

            // With nothing to deform, the rest shape is restored once. _c3Deformed skips the
            // upload on later frames.
            if (fold < 0.001f && coll < 0.001f && flat < 0.001f)
            {
                if (_c3Deformed)
                {
                    _c3Mesh.vertices = _c3Base;
                    _c3Mesh.RecalculateNormals();
                    _c3Mesh.RecalculateBounds();
                    _c3Deformed = false;
                }
                return;
            }

            for (int i = 0; i < _c3Base.Length; i++)
            {
                // The seed i × 0.37 puts each vertex's ripple out of step with its neighbours.
                Vector3 p = DeformPoint(_c3Base[i], fold, side, coll, flat, (float)i * 0.37f);
                _c3V[i] = p;
            }
            _c3Mesh.vertices = _c3V;
            _c3Mesh.RecalculateNormals();
            _c3Mesh.RecalculateBounds();
            _c3Deformed = true;
        }

        private static Vector3 DeformPoint(Vector3 p, float fold, int side, float coll, float flat, float seed)
        {
            // The steps run in order: fold, then collapse, then flatten. With side 0, hinge is 0
            // and side × p.x > side × hinge is never true, so nothing folds.
            if (fold > 0.001f)
            {
                float hinge = (float)side * (9f * 0.5f) * (1f - SixE * fold);
                const float hingeY = -0.6f;
                // Vertices past the hinge on the folding side turn in the XY plane about the point
                // (hinge, −0.6), by fold × ThermalCell degrees. The hinge moves inward as fold
                // grows.
                if ((float)side * p.x > (float)side * hinge)
                {
                    float roll = fold * ThermalCell * Mathf.Deg2Rad;
                    float c = Mathf.Cos(roll);
                    float s = Mathf.Sin(roll);
                    float dx = p.x - hinge;
                    float dy = p.y - hingeY;
                    p.x = hinge + dx * c + (float)side * dy * s;
                    p.y = hingeY - (float)side * dx * s + dy * c;
                }
            }

            // At coll = 1, x shrinks 45%, z shrinks 30%, and y moves to 0.25y − 0.12|x|. Example:
            // x 2 and y 1 become x 0.9 and y 0.142, plus the ripple.
            if (coll > 0.001f)
            {
                float t = Time.time;
                float ripple = Mathf.Sin(t * 9f + p.x * 1.7f + p.z * 2.3f) * 0.3f
                    + Mathf.Sin(t * 13f + p.x * 3.1f + seed) * 0.12f;
                p.x *= 1f - 0.55f * coll;
                p.z *= 1f - 0.3f * coll;
                p.y = Mathf.Lerp(p.y, p.y * 0.25f - 0.12f * Mathf.Abs(p.x), coll) + ripple * coll;
            }

            if (flat > 0.001f)
            {
                p.y *= 1f - FabCpRam * flat;
                p.x *= 1f + FpChin * flat;
            }

            return p;
        }

        // ---------------------------------------------------------------------
        // Live: the whole rig, with a body
        // ---------------------------------------------------------------------
        private void Start4()
        {
            // Current and previous values start equal with zero rates, so the first Interp4 has
            // nothing to jump between.
            _byaw = _byawPrev = _yaw;
            _byawV = 0f;
            _cRoll = _cRollPrev = _swPhi;
            _cPitch = _cPitchPrev = PitchWant4();
            _cPitchV = 0f;
        }

        private void Prev4()
        {
            _byawPrev = _byaw;
            _cRollPrev = _cRoll;
            _cPitchPrev = _cPitch;
        }

        /// <summary>
        /// The pitch the wing is flying: its glide angle, a dive that grows
        /// with the control input, and its nose dropping as it stalls.
        /// </summary>
        private float PitchWant4()
        {
            // The glide angle is atan2(_swW, _swU) in degrees, with _swU floored at 1 to avoid a
            // near-zero divisor. The dive adds 3 to 20 degrees as _swC climbs from SwCDive to
            // SwCDive + 2.18, and a full stall adds 22.
            float glide = Mathf.Atan2(_swW, Mathf.Max(_swU, 1f)) * 57.29578f;
            float dive = 3f + 17f * Mathf.Clamp01((_swC - SwCDive) / 2.18f);
            return glide + dive + 22f * _swStall;
        }

        private void Attitude4(float dt)
        {
            _cRoll = _swPhi;
            // Pitch follows a spring with stiffness 30 and damping 7. The rate updates first and
            // the angle uses the new rate. Roll copies _swPhi directly.
            _cPitchV += ((PitchWant4() - _cPitch) * 30f - _cPitchV * 7f) * dt;
            _cPitch += _cPitchV * dt;
            // DeltaAngle takes the short way across 360°. Without it, body yaw would spin the long
            // way at the wrap.
            float d = Mathf.DeltaAngle(_byaw, _yaw);
            _byawV += (d * BodyYawK - _byawV * 4.5f) * dt;
            _byaw += _byawV * dt;
        }

        /// <summary>
        /// This runs only in the canopy phase. The canopy's drawn yaw comes from _yawPrev/_yaw,
        /// while _yawR gets the lagging body yaw from Prev4/Attitude4.
        /// </summary>
        private void Interp4(float a)
        {
            if (_phase != Phase.Canopy) { return; }
            _cYawR = Mathf.LerpAngle(_yawPrev, _yaw, a);
            _cRollR = Mathf.Lerp(_cRollPrev, _cRoll, a);
            _cPitchR = Mathf.Lerp(_cPitchPrev, _cPitch, a);
            _yawR = Mathf.LerpAngle(_byawPrev, _byaw, a);
        }

        private void PlaceCanopy4(Vector3 harness, float coll)
        {
            // If top and harness nearly coincide, the canopy stands straight above the harness.
            Vector3 d = (_s3Top - _s3H).sqrMagnitude > 1e-4f ? (_s3Top - _s3H).normalized : Vector3.up;
            _canopy.position = harness + d * LineLen * (1f - FpTilt * coll);
            _canopy.rotation = Quaternion.Euler(0f, _cYawR, 0f)
                * Quaternion.Euler(-_cPitchR, 0f, -_cRollR);
            // Each side takes the larger of symmetric brakes and its half of the toggle; negative
            // toggle pulls left. Example: _brakes 0.2 and _toggle 0.5 give left 0.2 and right 0.5.
            _bL4 = Mathf.Clamp01(Mathf.Max(_brakes, -_toggle));
            _bR4 = Mathf.Clamp01(Mathf.Max(_brakes, _toggle));
            // The bow is a small push against the velocity that fades as slack reaches 1. Curve
            // spreads it along the same mid-line parabola.
            _bow4 = _vel.sqrMagnitude > 1f
                ? -_vel.normalized * (0.025f * (1f - _s3Slack))
                : Vector3.zero;
        }

        private void Clip4(RaycastHit hit, int side, Vector3 at, ref Vector3 to, Vector3 sysV, float into, float speed)
        {
            Vector3 up = hit.normal;
            Vector3 level = new Vector3(up.x, 0f, up.z);
            // A floor-like hit comes first. If the harness is more than 1 below the hit and an
            // edge is found, the wing goes off the edge. Otherwise the target is lifted 1 above
            // the hit and one side folds.
            if (up.y > 0.55f)
            {
                if (_s3H.y < hit.point.y - 1f && FindEdge(hit.point, out Vector3 pt, out Vector3 edgeOut))
                {
                    OffEdge4(pt, edgeOut, into);
                    to = _s3C;
                    return;
                }
                to.y = Mathf.Max(to.y, hit.point.y + 1f);
                Fold3(side != 0 ? side : 1, 0.3f, into, hit.point);
                return;
            }
            bool thin = level.sqrMagnitude > 0.01f && Thin(hit, level.normalized);
            // A ceiling, a thin object or an overhang catches the canopy. Thin gives a Wrap,
            // anything else a Snag, and the anchor becomes at with a full line length.
            if (up.y < -0.5f || thin || Overhang(hit, level))
            {
                Catch3(hit, thin ? Crash.Wrap : Crash.Snag, into);
                _s3A = at;
                _s3C = at;
                _s3L = LineLen;
                if (level.sqrMagnitude > 1e-4f)
                {
                    Vector3 lv = level.normalized;
                    // Only the part of harness velocity heading into the wall is removed, which
                    // leaves the sliding part.
                    float inW = Vector3.Dot(_s3HV, -lv);
                    if (inW > 0f) { _s3HV += lv * inW; }
                }
                return;
            }
            Vector3 n = level.normalized;
            Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            // The fold side is side if given. Otherwise it follows whether the wall is toward the
            // heading's right.
            int folds = side != 0 ? side
                : Vector3.Dot(-n, right) >= 0f ? 1 : -1;
            // shock compares impact to speed. Example: into 4 and speed 5 give 0.8, so with side 0
            // it collapses. Otherwise it folds by 0.15 + into / 12; into 3 gives 0.4.
            float shock = into / Mathf.Max(speed, 0.5f);
            if ((side == 0 && shock > 0.6f) || into > CollapseInto)
            {
                Collapse3(into, hit.point);
            }
            else
            {
                Fold3(folds, Mathf.Clamp01(0.15f + into / 12f), into, hit.point);
            }
            // Forward speed drops by into × SixE but never below 2.
            _swU = Mathf.Max(2f, _swU - into * SixE);
            Vector3 f = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float toward = Vector3.Dot(f, n);
            // When heading into the wall, the new heading is the sliding direction turned 15°
            // outward. In a head-on hit, where sliding vanishes, it points straight out along the
            // normal.
            if (toward < 0f)
            {
                Vector3 off = f - n * toward;
                Vector3 g = off.sqrMagnitude > 1e-4f ? off.normalized * Mathf.Cos(0.2617994f) + n * Mathf.Sin(0.2617994f) : n;
                _yaw = Mathf.Atan2(g.x, g.z) * 57.29578f;
            }
        }

        // ---------------------------------------------------------------------
        // Turning at an edge, and off it
        // ---------------------------------------------------------------------
        private void OffEdge4(Vector3 edge, Vector3 edgeOut, float into)
        {
            Collapse3(into, edge);
            // The swing centre moves to the edge, at least 0.6 above it, and out by Swing4Damp.
            // _s3S hangs 7.85 below it, the yaw faces outward, and speed is capped at 2.
            _s3C = new Vector3(edge.x, Mathf.Max(_s3C.y, edge.y + 0.6f), edge.z) + edgeOut * Swing4Damp;
            _s3S = _s3C - Vector3.up * 7.85f;
            _yaw = Mathf.Atan2(edgeOut.x, edgeOut.z) * 57.29578f;
            _swU = Mathf.Min(_swU, 2f);
        }

        // ---------------------------------------------------------------------
        // The shrouds, as they really are: along the canopy, curving as the wind
        // bows it
        // ---------------------------------------------------------------------
        private void With4(Left3 l, float dt, Transform s1, Transform s2)
        {
            // The tether is the bone midpoint, or the one bone present, or with no bones the last
            // known point.
            Vector3 o = s1 != null
                ? (s2 != null ? (s1.position + s2.position) * 0.5f : s1.position)
                : l.lastB;

            if (!l.free)
            {
                // A tether jump of more than 15 in one step frees the canopy. Nothing here ties it
                // back afterwards.
                if ((o - l.lastB).magnitude > 15f)
                {
                    l.free = true;
                }
            }
            l.lastB = o;

            if (!l.down)
            {
                l.vel += Vector3.down * 5.886f * dt;
                // 1 − exp(−dt × Swing4Damp) scales the damping with the step length, not the frame
                // count.
                l.vel -= l.vel * (1f - Mathf.Exp(-dt * Swing4Damp));
                l.p += l.vel * dt;
                float g = Ground(l.p + Vector3.up * SixAvoidT);
                // On landing the canopy rests 0.35 above the ground and stops.
                if (l.p.y < g + 0.35f)
                {
                    l.p.y = g + 0.35f;
                    l.vel = Vector3.zero;
                    l.down = true;
                }
            }

            if (!l.free)
            {
                Vector3 seg = l.p - o;
                float d = seg.magnitude;
                // Past LineLen, the canopy is pulled back onto that sphere. Half the pull's
                // implied speed goes into its velocity, and a pull more than 0.6 off the ground
                // lifts it again.
                if (d > LineLen)
                {
                    Vector3 n = o + seg / d * LineLen;
                    if (l.down)
                    {
                        float g = Ground(n + Vector3.up * SixAvoidT);
                        n.y = Mathf.Max(n.y, g + 0.35f);
                    }
                    l.vel += (n - l.p) / Mathf.Max(dt, 1e-3f) * 0.5f;
                    l.p = n;
                    if (l.down && l.p.y > Ground(l.p + Vector3.up * SixAvoidT) + 0.6f)
                    {
                        l.down = false;
                    }
                }
            }

            l.crump = Mathf.MoveTowards(l.crump, 1f, dt * 2.5f);

            l.c.position = l.p;
            Vector3 hv = l.vel;
            hv.y = 0f;
            // On the ground it faces its horizontal velocity. If that is tiny, it keeps its
            // flattened forward, plus a small bias so the vector is never zero. In the air it
            // turns smoothly toward facing down.
            l.c.rotation = l.down
                ? Quaternion.LookRotation(hv.sqrMagnitude > 0.01f ? hv.normalized : l.c.forward - Vector3.up * Vector3.Dot(l.c.forward, Vector3.up) + Vector3.forward * 1e-3f, Vector3.up)
                : Quaternion.Slerp(l.c.rotation, Quaternion.LookRotation(Vector3.down, Vector3.forward), 1f - Mathf.Exp(-dt * 2f));
            Shape(l, l.crump, l.down ? 0.85f : 0f, l.age);

            // ---- the shrouds — they run back along the canopy, as they really do ----
            for (int i = 0; i < l.lines.Count; i++)
            {
                LineRenderer line = l.lines[i];
                if (line == null) { continue; }
                if (l.free)
                {
                    line.enabled = false;
                    continue;
                }
                if (line.positionCount != 7) { line.positionCount = 7; }
                Vector3 at = l.c.position + l.c.rotation
                    * new Vector3(Mathf.Sin(i * 2.1f) * 1.4f, 0f, Mathf.Cos(i * 1.3f) * 0.7f);
                float over = (o - at).magnitude;
                // Sag grows as the canopy nears the tether: 0.35 × LineLen at distance 0, none at
                // LineLen or beyond.
                float bow = Mathf.Clamp01((LineLen - over) / LineLen) * 0.35f * LineLen;
                for (int k = 0; k < 7; k++)
                {
                    float f = k / 6f;
                    Vector3 p = Vector3.Lerp(at, o, f) + Vector3.down * (bow * 4f * f * (1f - f));
                    // Line points are kept FabFs above the ground sampled below them.
                    float g = Ground(p + Vector3.up * 0.5f) + FabFs;
                    if (p.y < g) { p.y = g; }
                    line.SetPosition(k, p);
                }
            }
        }

        /// <summary>
        /// DP applies the same deformation chosen for the mesh, so line attachment points follow
        /// the drawn cloth.
        /// </summary>
        private Vector3 DP(Vector3 p, float fold, int side, float coll, float flat, float seed)
        {
            if (_style < 4)
            {
                return DeformPoint(p, fold, side, coll, flat, seed);
            }
            return DeformPoint(Brake4(p, _bL4, _bR4), fold, side, coll, flat, seed);
        }

        private static Vector3 Brake4(Vector3 p, float bL, float bR)
        {
            // Positive x takes the right brake, and other x the left. f grows toward the rear
            // (negative z), and the outer span weighs more. Example: b 1 at |x| 4.5 gives e = f;
            // at x 0 it gives 0.35f.
            float b = p.x >= 0f ? bR : bL;
            if (b <= 0.001f) { return p; }
            float f = Smooth01(-p.z / 1.65f);
            float side = Mathf.Pow(Mathf.Clamp01(Mathf.Abs(p.x) / 4.5f), 0.6f);
            float e = b * f * (0.35f + 0.65f * side);
            p.y -= e;
            p.z += FpTilt * e;
            return p;
        }

        private void Deform4(float fold, int side, float coll, float flat)
        {
            if (_c3Mesh == null) { return; }

            // Like Deform3, but a nonzero brake on either side also keeps the mesh deformed.
            if (fold < 0.001f && coll < 0.001f && flat < 0.001f && _bL4 < 0.001f && _bR4 < 0.001f)
            {
                if (_c3Deformed)
                {
                    _c3Mesh.vertices = _c3Base;
                    _c3Mesh.RecalculateNormals();
                    _c3Mesh.RecalculateBounds();
                    _c3Deformed = false;
                }
                return;
            }

            for (int i = 0; i < _c3Base.Length; i++)
            {
                Vector3 p = DeformPoint(Brake4(_c3Base[i], _bL4, _bR4), fold, side, coll, flat, (float)i * 0.37f);
                _c3V[i] = p;
            }
            _c3Mesh.vertices = _c3V;
            _c3Mesh.RecalculateNormals();
            _c3Mesh.RecalculateBounds();
            _c3Deformed = true;
        }

        private bool Keep3()
        {
            // A cloth rig is handed off by KeepCloth5 before any of the checks below.
            if (KeepCloth5()) { return true; }
            if (_style < 3 || _chute == null || _canopy == null) { return false; }
            // The canopy is left behind for any crash ordinal from Snag on, except Drape.
            // Otherwise it is left only while _wrecking3 is set.
            bool left = _cr >= Crash.Snag && _cr != Crash.Drape;
            if (!left)
            {
                if (!_wrecking3) { return false; }
                Style3Entries++;
                // The line list is copied, so clearing _lines below doesn't empty the Left3 entry.
                // Each entry gets its own vertex buffer.
                var t = new Left3
                {
                    t = _chute, c = _canopy,
                    lines = new List<LineRenderer>(_lines),
                    mesh = _c3Mesh, b = _c3Base, v = _c3Base != null ? new Vector3[_c3Base.Length] : null,
                    life = 45f
                };
                if (_style >= 4)
                {
                    // A style-4 wreck starts at 0.3 of the flight velocity and remembers the
                    // harness as lastB, the tether With4 measures from.
                    t.kind = 2;
                    t.p = _canopy.position;
                    t.crump = _crColl;
                    t.vel = new Vector3(_swU * Mathf.Sin(_yaw * Mathf.Deg2Rad), _swW, _swU * Mathf.Cos(_yaw * Mathf.Deg2Rad)) * 0.3f;
                    t.lastB = _s3H;
                    t.life = 30f;
                    Debug.Log("[SWING] parachute · style 4: wrecked on a face — the canopy comes down with him on its lines");
                }
                else
                {
                    t.kind = 1;
                    t.p = _canopy.position;
                    t.vel = new Vector3(_swU * Mathf.Sin(_yaw * Mathf.Deg2Rad), _swW, _swU * Mathf.Cos(_yaw * Mathf.Deg2Rad));
                    t.wallP = _wreck3P;
                    t.wallN = _wreck3N;
                    t.crump = _crColl;
                    Debug.Log("[SWING] parachute · style 3: wrecked on a face — the canopy comes on over him at " + t.vel.magnitude.ToString("0.0") + " m/s");
                }
                // The pilot chute and bridle are hidden, not destroyed, and their references are
                // dropped below.
                if (_pc != null)
                {
                    _pc.gameObject.SetActive(false);
                }
                if (_bridle != null)
                {
                    _bridle.enabled = false;
                }
                // After the hand-off, every live reference is cleared, so the next deployment and
                // Ensure3 build fresh objects.
                _left3.Add(t);
                _chute = null;
                _canopy = null;
                _lines.Clear();
                _c3Mesh = null;
                _c3For = null;
                _pc = null;
                _bridle = null;
                _wrecking3 = false;
                return true;
            }
            {
                Style3Entries++;
                // A snagged or wrapped canopy stays as kind 0, pinned at the anchor and its
                // normal.
                var t = new Left3
                {
                    t = _chute, c = _canopy,
                    lines = new List<LineRenderer>(_lines),
                    mesh = _c3Mesh, b = _c3Base, v = _c3Base != null ? new Vector3[_c3Base.Length] : null,
                    life = 45f,
                    kind = 0, anchor = _s3A, an = _s3AN
                };
                if (_pc != null)
                {
                    _pc.gameObject.SetActive(false);
                }
                if (_bridle != null)
                {
                    _bridle.enabled = false;
                }
                _left3.Add(t);
                _chute = null;
                _canopy = null;
                _lines.Clear();
                _c3Mesh = null;
                _c3For = null;
                _pc = null;
                _bridle = null;
                _wrecking3 = false;
                return true;
            }
        }
    }
}
