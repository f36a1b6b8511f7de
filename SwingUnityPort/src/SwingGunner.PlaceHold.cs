/*
 * Places the active gun prop each frame and pins the character's arms to it. PlaceHold advances a
 * set of spring-smoothed weights and builds candidate poses from the chest, eye and aim point. It
 * blends those poses in a fixed order, adds reload tilt, lean roll and recoil, writes the gun
 * transform and drives the rig's arms. It then stores body and head hints in the Hold* members.
 * Camera callbacks hide gun, arm and light-cone renderers only while aimCamera renders, through
 * the shared _lensOff list, and the remaining methods handle disable and destroy teardown.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingGunner : MonoBehaviour
    {
        /// <summary>
        /// Returns early, leaving the gun and arms untouched, when there is no active gun prop or
        /// root, no rig, or no upper-body or head bone. A true held raises the gun the same way
        /// aiming does.
        /// </summary>
        private void PlaceHold(bool held, bool adsHeld)
        {
            SwingGunProp gun = ActiveGunProp();
            if (gun == null || !gun.root || _rig == null)
            {
                return;
            }
            Transform chest = _rig.BoneUpperBody;
            if (chest == null || _rig.BoneHead == null)
            {
                return;
            }
            // Passing true to SetParent keeps the gun's world pose, so reparenting causes no jump
            // before the pose is rewritten below.
            if (gun.root.parent != transform)
            {
                gun.root.SetParent(transform, true);
            }

            // Unscaled time keeps the hold springs moving when time scale changes. The clamp stops
            // a long frame from overshooting, so a 0.2 s hitch is stepped as 0.05 s.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);
            bool rifle = IsRifle;
            bool firstPerson = FirstPersonActive && !SwingBulletCam.Riding && aimCamera != null;
            bool aiming = adsHeld || Scoped;
            Vector3 flatVelocity = _motor.Velocity;
            flatVelocity.y = 0f;
            // The sprint pose needs horizontal speed above 4, so vertical motion is ignored, and
            // it is suppressed while held, aiming, reloading or in cover.
            bool sprintPose = _motor.Sprinting && _motor.Grounded && !held && !aiming && !Reloading && !SwingCover.Active && flatVelocity.magnitude > 4f;

            // Seeds the first-person weight on the first call so the view does not blend in from
            // zero.
            if (!_hFpSet)
            {
                _hFp = firstPerson ? 1f : 0f;
                _hFpSet = true;
            }
            // Each weight springs toward 0 or 1 with its own velocity field. Some use different
            // constants per direction, such as 0.06 when raising and 0.16 when lowering.
            Spring(ref _hRaise, ref _hRaiseV, held || aiming ? 1f : 0f, held || aiming ? 0.06f : 0.16f, dt);
            Spring(ref _hAds, ref _hAdsV, aiming ? 1f : 0f, aiming ? 0.12f : 0.15f, dt);
            Spring(ref _hScope, ref _hScopeV, Scoped ? 1f : 0f, 0.08f, dt);
            Spring(ref _hSprint, ref _hSprintV, sprintPose ? 1f : 0f, sprintPose ? 0.18f : 0.06f, dt);
            Spring(ref _hFp, ref _hFpV, firstPerson ? 1f : 0f, 0.15f, dt);
            // Reload tilt follows the reload phase through ReloadPoseK, while _hRlArm only tracks
            // whether a reload is running.
            Spring(ref _hReload, ref _hReloadV, Reloading ? ReloadPoseK(ReloadProgress) : 0f, 0.05f, dt);
            Spring(ref _hRlArm, ref _hRlArmV, Reloading ? 1f : 0f, 0.05f, dt);

            // Smoothstep of SwapLowerAmount (3x² − 2x³). For example, 0.25 gives 0.15625 and 0.5
            // gives 0.5.
            float swapK = SwapLowerAmount * SwapLowerAmount * (3f - 2f * SwapLowerAmount);
            float coverK = SwingCover.HeldIn;
            StepHoldRecoil(dt);

            Vector3 up = Vector3.up;
            Vector3 bodyForward = Flat(_rig.BoneRoot != null ? _rig.BoneRoot.forward : transform.forward, transform.forward);
            Vector3 viewForward = aimCamera != null ? Flat(aimCamera.transform.forward, bodyForward) : bodyForward;
            // In first person the real camera position is the eye. Otherwise HoldEye derives one
            // from the flattened view direction.
            Vector3 eye = firstPerson ? aimCamera.transform.position : HoldEye(viewForward);
            Vector3 toAim = SwingCover.BlindAimPoint(AimPoint) - eye;
            float aimDistance = toAim.magnitude;
            // If the aim point sits on the eye (0.001 or closer), the direction falls back to the
            // camera forward, or the body forward when there is no camera.
            Vector3 lookDir = aimDistance > 0.001f ? toAim / aimDistance : aimCamera != null ? aimCamera.transform.forward : bodyForward;
            // Outside cover the look yaw is limited to 100 degrees from the body so the gun cannot
            // point behind the character.
            if (!SwingCover.Active)
            {
                lookDir = ClampYaw(lookDir, bodyForward, 100f);
            }
            // Keeps the target at least 3 m out, so an aim point 1 m away is treated as 3 m along
            // lookDir and the gun does not swing sharply at close range.
            Vector3 target = eye + lookDir * Mathf.Max(aimDistance, 3f);

            Vector3 eyeLocal = gun.Metres(HoldEyeLocal(Current, _hScope));
            Vector3 gripLocal = gun.Metres(gun.RearGripLocal);
            // Pistols have no butt point, so the rear grip serves as the pivot instead.
            Vector3 buttLocal = rifle ? gun.Metres(HoldButtLocal(Current)) : gripLocal;
            Vector3 muzzleLocal = gun.Metres(gun.MuzzleLocal);

            Vector3 pocket = chest.TransformPoint(rifle ? HoldPocket : HoldPistolOut) + SwingCover.BlindHands;
            // Raised seats the butt at the chest pocket, aimed at the target. Sighted seats the
            // gun's eye point at the eye, looking at the target.
            HoldPose raised = Seat(pocket, buttLocal, AimFrom(pocket, buttLocal, muzzleLocal, target, up, bodyForward));
            HoldPose sighted = Seat(eye, eyeLocal, SafeLook(target - eye, up, bodyForward));

            Vector3 readyPocket = chest.TransformPoint(rifle ? HoldPocketReady : HoldPistolReady);
            Vector3 readyDir = Quaternion.AngleAxis(rifle ? -10f : 0f, up) * bodyForward;
            // Cross(up, readyDir) is the horizontal right axis, and a positive turn about it tips
            // the barrel down by 30° (rifle) or 35° (pistol).
            readyDir = Quaternion.AngleAxis(rifle ? 30f : 35f, Vector3.Cross(up, readyDir).normalized) * readyDir;
            // In first person the ready orientation slerps toward aiming at the target by _hFp.
            HoldPose ready = Seat(readyPocket, buttLocal, Quaternion.Slerp(SafeLook(readyDir, up, bodyForward), AimFrom(readyPocket, buttLocal, muzzleLocal, target, up, bodyForward), _hFp));

            // Sprint, cover and lowered are fixed chest-space poses seated on the rear grip.
            HoldPose sprint = rifle
                ? Seat(chest.TransformPoint(new Vector3(0.17f, -0.12f, 0.22f)), gripLocal, SafeLook(chest.TransformDirection(new Vector3(-0.62f, 0.72f, 0.3f)), chest.TransformDirection(new Vector3(0.25f, 0.3f, 0.92f)), up))
                : Seat(chest.TransformPoint(new Vector3(0.06f, 0.02f, 0.24f)), gripLocal, SafeLook(chest.TransformDirection(new Vector3(0f, -0.8f, 0.6f)), chest.TransformDirection(new Vector3(0f, 0.6f, 0.8f)), up));
            HoldPose cover = rifle
                ? Seat(chest.TransformPoint(new Vector3(0.16f, -0.02f, 0.26f)), gripLocal, SafeLook(chest.TransformDirection(new Vector3(-0.12f, 0.93f, 0.35f)), chest.TransformDirection(new Vector3(0f, 0.35f, -0.93f)), up))
                : Seat(chest.TransformPoint(new Vector3(0.1f, 0.14f, 0.22f)), gripLocal, SafeLook(chest.TransformDirection(new Vector3(0f, 0.95f, 0.3f)), chest.TransformDirection(new Vector3(0f, 0.3f, -0.95f)), up));
            HoldPose lowered = Seat(chest.TransformPoint(new Vector3(0.2f, -0.23f, 0.17f)), gripLocal, SafeLook(chest.TransformDirection(new Vector3(-0.15f, -0.8f, 0.58f)), chest.TransformDirection(new Vector3(0f, 0.58f, 0.8f)), up));

            // Blend order sets priority: each later pose overrides earlier ones by its weight.
            HoldPose pose = HoldPose.Blend(ready, raised, _hRaise);
            pose = HoldPose.Blend(pose, sighted, _hAds);
            pose = HoldPose.Blend(pose, sprint, _hSprint);
            pose = HoldPose.Blend(pose, cover, coverK);

            // Reload rolls and pitches the gun about the grip, then pulls it back along the
            // barrel. At full weight this is 0.05 m for a rifle and 0.12 m for a pistol.
            if (_hReload > 0.0001f)
            {
                Vector3 pivot = pose.p + pose.r * gripLocal;
                Quaternion tilt = Quaternion.AngleAxis((rifle ? -28f : -20f) * _hReload, pose.r * Vector3.forward) * Quaternion.AngleAxis((rifle ? 14f : -18f) * _hReload, pose.r * Vector3.right);
                pose = pose.About(pivot, tilt);
                pose.p -= pose.r * Vector3.forward * ((rifle ? 0.05f : 0.12f) * _hReload);
            }
            // Lowering for a swap is applied after the reload tilt so it overrides it.
            pose = HoldPose.Blend(pose, lowered, swapK);

            float leanRoll = -LeanAmount * leanRollDegrees;
            if (Mathf.Abs(leanRoll) > 0.01f)
            {
                // Rolling about the gun's eye point keeps the sight on the eye while leaning.
                pose = pose.About(pose.p + pose.r * eyeLocal, Quaternion.AngleAxis(leanRoll, pose.r * Vector3.forward));
            }

            Vector3 muzzle = pose.p + pose.r * muzzleLocal;
            bool onLine = Vector3.Angle(pose.r * Vector3.forward, target - muzzle) < HoldOnLineDegrees;
            float now = Time.unscaledTime;
            // _offLineAt resets while the barrel is on line, without input, with WallRunRightHeld
            // released, or after a gap over 0.1 s between calls. For example, if the gun goes off
            // line at t=0 with the button held every frame, HoldOnLine stays false until t passes
            // 0.25.
            if (onLine || _input == null || !_input.WallRunRightHeld || now - _holdLastAt > 0.1f)
            {
                _offLineAt = now;
            }
            _holdLastAt = now;
            HoldOnLine = onLine || now - _offLineAt > 0.25f;

            // Full ADS cuts kickback by 60%, while rise pivots about the butt.
            float kickBack = _rcBack * (1f - 0.6f * _hAds);
            if (Mathf.Abs(_rcRise) > 0.001f || Mathf.Abs(kickBack) > 1e-05f)
            {
                pose = pose.About(pose.p + pose.r * buttLocal, Quaternion.AngleAxis(-_rcRise, pose.r * Vector3.right));
                pose.p -= pose.r * Vector3.forward * kickBack;
            }

            gun.root.SetPositionAndRotation(pose.p, pose.r);
            // Wall avoidance uses scaled Time.deltaTime, unlike the springs above.
            gun.KeepOutOfWalls(_motor.environmentMask, Time.deltaTime);

            Vector3 rearGrip = gun.RearGripWorld;
            Vector3 support = gun.root.TransformPoint(HoldSupportLocal(gun) / U);
            Transform shoulder = _rig.BoneShoulderR;
            if (shoulder != null)
            {
                // If the grip lies beyond 98.5% of arm reach, the whole gun is pulled toward the
                // shoulder. The same offset moves the grip and support points so the hands stay on
                // the gun. For example, with a reach of 0.6 and the grip 0.7 away, the gun moves
                // 0.1 closer.
                float reach = _rig.ArmReachWorld * 0.985f;
                Vector3 toGrip = rearGrip - shoulder.position;
                if (toGrip.magnitude > reach)
                {
                    Vector3 pull = shoulder.position + toGrip.normalized * reach - rearGrip;
                    gun.root.position += pull;
                    rearGrip += pull;
                    support += pull;
                }
            }

            // The left hand starts at the support point, is drawn toward the reload hand path,
            // then toward a chest point during swaps.
            Vector3 leftHand = support;
            if (_hRlArm > 0.0001f)
            {
                Vector3 pouch = chest.TransformPoint(rifle ? new Vector3(-0.13f, -0.24f, 0.17f) : new Vector3(-0.12f, -0.22f, 0.14f));
                Vector3 mag = gun.root.TransformPoint(HoldMagLocal(Current) / U);
                leftHand = Vector3.Lerp(support, ReloadHand(ReloadProgress, support, pouch, mag), _hRlArm);
            }
            leftHand = Vector3.Lerp(leftHand, chest.TransformPoint(new Vector3(-0.22f, -0.14f, 0.16f)), swapK);

            Vector3 gunRight = gun.root.right;
            Vector3 gunUp = gun.root.up;
            // Pole vectors aim the elbows. leftFree moves the left pole toward the chest's left
            // side while the left hand is off the gun.
            Vector3 rightPole = gunRight * 0.9f + gunUp * 0.42f;
            Vector3 leftPole = IsSidearm ? -gunRight * 0.9f - gunUp * 0.3f : -gunRight * 0.55f - gunUp * 0.83f;
            float leftFree = Mathf.Max(_hRlArm * 0.8f, swapK);
            leftPole = Vector3.Lerp(leftPole, -chest.right, leftFree);
            Vector3 rightBend = rifle ? new Vector3(0.45f, -0.85f, -0.25f) : new Vector3(0.45f, -0.88f, -0.05f);
            Vector3 leftBend = rifle ? new Vector3(-0.3f, -0.95f, 0.05f) : new Vector3(-0.45f, -0.88f, -0.05f);
            rightBend = Vector3.Lerp(rightBend, new Vector3(0.55f, -0.55f, -0.62f), _hSprint);
            leftBend = Vector3.Lerp(leftBend, new Vector3(-0.6f, -0.78f, 0.15f), _hSprint);
            leftBend = Vector3.Lerp(leftBend, new Vector3(-0.45f, -0.55f, -0.7f), leftFree);
            // Sidearms get no support twist, and the twist fades as the left hand is freed.
            float supportTwist = IsSidearm ? 0f : 0.18f * (1f - leftFree);
            _rig.HoldPinArms(rearGrip, leftHand, rightPole, leftPole, rightBend, leftBend, -gun.root.forward, supportTwist);

            // Body weight follows raise or ADS but drops to zero while sprinting or swapping.
            Spring(ref _hBody, ref _hBodyV, Mathf.Max(_hRaise, _hAds) * (1f - _hSprint) * (1f - swapK), 0.18f, dt);
            float bodyK = _hBody;
            float lookPitch = Mathf.Asin(Mathf.Clamp(lookDir.y, -1f, 1f)) * Mathf.Rad2Deg;
            HoldBladeDeg = (rifle ? 22f : 0f) * bodyK * (SwingCover.Active ? 0.5f : 1f);
            // For example, a rifle looking 20° up with bodyK 1, no first person and full ADS gives
            // -4.4 + 5 = 0.6 degrees.
            HoldPitchDeg = Mathf.Clamp(-lookPitch * 0.22f, -10f, 10f) * bodyK * (1f - 0.6f * _hFp) + (rifle ? 5f : 3f) * _hAds;
            HoldLeanDeg = LeanAmount * 14f;
            HoldHeadLocal = (rifle ? new Vector3(0.05f, -0.035f, 0.05f) : new Vector3(0f, -0.01f, 0.03f)) * _hAds;
            HoldHeadRollDeg = (rifle ? 10f : 0f) * _hAds;
            HoldEyeRight = (rifle ? 0.06f : 0.05f) * _hAds;
            HoldLookDir = lookDir;
            HoldLookK = bodyK;
        }

        /// <summary>
        /// Subscribes to global camera events, which OnDisable removes.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += LensPreCull;
            Camera.onPostRender += LensPostRender;
        }

        /// <summary>
        /// Restores anything hidden mid-frame, then switches off the gun light and reports the
        /// change to SwingReplay.
        /// </summary>
        private void OnDisable()
        {
            Camera.onPreCull -= LensPreCull;
            Camera.onPostRender -= LensPostRender;
            LensRestore();
            if (_lightGun != null)
            {
                _lightGun.SetLight(false);
            }
            _lightGun = null;
            if (_light != null && _lightOnNow)
            {
                _light.enabled = false;
                SwingReplay.NoteLight(_light);
            }
            _lightOnNow = false;
        }

        private void LensPreCull(Camera cam)
        {
            // Acts only for aimCamera, and only if nothing is already hidden, so a repeated
            // pre-cull cannot record the same renderers twice.
            if (cam == null || cam != aimCamera || _lensOff.Count > 0)
            {
                return;
            }
            if (_lensHide)
            {
                SwingGunProp gun = ActiveGunProp();
                if (gun != null && gun.root)
                {
                    int slot = (int)Current;
                    // Renderers are cached per gun slot on first use, inactive children included.
                    if (_gunRenderers[slot] == null)
                    {
                        _gunRenderers[slot] = gun.root.GetComponentsInChildren<Renderer>(true);
                    }
                    foreach (Renderer renderer in _gunRenderers[slot])
                    {
                        // Only renderers enabled at this moment are hidden and recorded, so
                        // LensRestore re-enables just those.
                        if (renderer && renderer.enabled)
                        {
                            renderer.enabled = false;
                            _lensOff.Add(renderer);
                        }
                    }
                }
                if (_armRenderers != null)
                {
                    foreach (Renderer renderer in _armRenderers)
                    {
                        if (renderer && renderer.enabled)
                        {
                            renderer.enabled = false;
                            _lensOff.Add(renderer);
                        }
                    }
                }
            }
            // The light cone is hidden in first person, or in driver camera mode 0, but not while
            // the bullet cam rides.
            if ((FirstPersonActive || (SwingDriver.Active || SwingRide.On) && SwingDriverCamera.Mode == 0) && !SwingBulletCam.Riding && _lightGun != null)
            {
                Renderer cone = _lightGun.LightCone;
                if (cone != null && cone.enabled && cone.gameObject.activeInHierarchy)
                {
                    cone.enabled = false;
                    _lensOff.Add(cone);
                }
            }
        }

        private void LensPostRender(Camera cam)
        {
            if (cam != null && cam == aimCamera)
            {
                LensRestore();
            }
        }

        private void LensRestore()
        {
            // Destroyed renderers are skipped, and the list is cleared so the next pre-cull can
            // hide again.
            for (int i = 0; i < _lensOff.Count; i++)
            {
                if (_lensOff[i])
                {
                    _lensOff[i].enabled = true;
                }
            }
            _lensOff.Clear();
        }

        private void ShowGuns(bool on)
        {
            // Only hides the props; passing true changes nothing here.
            if (!on)
            {
                if (_rifleProp != null)
                {
                    _rifleProp.SetVisible(false);
                }
                if (_shotgunProp != null)
                {
                    _shotgunProp.SetVisible(false);
                }
                if (_sniperProp != null)
                {
                    _sniperProp.SetVisible(false);
                }
                if (_pistolProp != null)
                {
                    _pistolProp.SetVisible(false);
                }
                if (_dartProp != null)
                {
                    _dartProp.SetVisible(false);
                }
            }
        }

        /// <summary>
        /// Destroys the light object, every prop root, the trails and dart objects of live
        /// projectiles, and the fading trails.
        /// </summary>
        private void OnDestroy()
        {
            if (_light != null)
            {
                Destroy(_light.gameObject);
            }
            if (_rifleProp != null && _rifleProp.root)
            {
                Destroy(_rifleProp.root.gameObject);
            }
            if (_shotgunProp != null && _shotgunProp.root)
            {
                Destroy(_shotgunProp.root.gameObject);
            }
            if (_sniperProp != null && _sniperProp.root)
            {
                Destroy(_sniperProp.root.gameObject);
            }
            if (_pistolProp != null && _pistolProp.root)
            {
                Destroy(_pistolProp.root.gameObject);
            }
            if (_dartProp != null && _dartProp.root)
            {
                Destroy(_dartProp.root.gameObject);
            }
            for (int i = 0; i < _projectiles.Count; i++)
            {
                if (_projectiles[i].trail)
                {
                    Destroy(_projectiles[i].trail.gameObject);
                }
                if (_projectiles[i].dartT != null)
                {
                    Destroy(_projectiles[i].dartT.gameObject);
                }
            }
            for (int i = 0; i < _fadingTrails.Count; i++)
            {
                if (_fadingTrails[i].lr)
                {
                    Destroy(_fadingTrails[i].lr.gameObject);
                }
            }
        }
    }
}
