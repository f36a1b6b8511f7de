using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingGunner : MonoBehaviour
    {
        /// <summary>
        /// Presents the cap and its visor in first person and brings back the Glass (SchmasterObject "Raycast
        /// body" scripts enable a body mesh by NAME: "Raycast (Suit)" turns on any child named
        /// "armor_render_group___02_-_default_0", "Raycast (Head)" the head mesh and the Glass, "Raycast"
        /// that lens) — otherwise the mesh draws at the eye as an opaque plate and HE still aims through
        /// its own visor.
        /// </summary>
        void SetLensPartsHidden(bool firstPerson)
        {
            // Runs once. An empty result still leaves a non-null array, so the search is not
            // repeated every frame.
            if (_lensRenderers==null && _rig!=null)
            {
                var found=new List<Renderer>();
                foreach (var t in _rig.GetComponentsInChildren<Transform>(true))
                {
                    if (System.Array.IndexOf(LensParts,t.name)<0) continue;
                    foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                        if (r.transform==t || !r.name.EndsWith("Elbow")) found.Add(r);
                }
                // AFTER the search, never inside it.
                found.RemoveAll(r=> r.name.Contains("Elbow") || r.name.Contains("Forearm")
                                    || r.name.Contains("Hand") || r.name.Contains("Wrist"));
                _lensRenderers=found.ToArray();
                int n=_lensRenderers.Length;
                _lensModes=new UnityEngine.Rendering.ShadowCastingMode[n];
                _lensAlways=new bool[n];
                _lensNow=new bool[n];
                _lensBounds=new Bounds[n];
                for (int i=0;i<n;i++)
                {
                    var r=_lensRenderers[i]; _lensModes[i]=r.shadowCastingMode;
                    // The walk stops at the rig root. A part under a Neck bone is always hidden in
                    // first person, whatever its distance.
                    for (var a=r.transform;a!=null && a!=_rig.transform;a=a.parent)
                        if (a.name=="Neck"){ _lensAlways[i]=true; break; }
                    var mf=r.GetComponent<MeshFilter>();
                    // Without a MeshFilter (skinned meshes, for example) a unit box at the local
                    // origin stands in for the bounds.
                    _lensBounds[i]=mf!=null && mf.sharedMesh!=null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero,Vector3.one);
                }
            }
            if (_lensRenderers==null) return;
            // Proximity, not per-part visibility: an opaque part four metres behind a visor that does half
            // the frame is visible, but so small and so behind — exactly how the bands filled the view.
            var eye = aimCamera!=null ? aimCamera.transform.position : Vector3.zero;
            for (int i=0;i<_lensRenderers.Length;i++)
            {
                var r=_lensRenderers[i]; if(r==null) continue;
                bool hide=false;
                if (firstPerson && aimCamera!=null)
                {
                    if (_lensAlways[i]) hide=true;
                    else
                    {
                        // Closest point ON the box, exact: the centre check let a wide band that curls up
                        // behind the visor pass (measured 10 cm centre vs 64 cm surface), and a union of
                        // point samples false-hid HIS head as seen from outside.
                        var t=r.transform;
                        // Compared in the renderer's local space against the mesh's local bounds,
                        // then mapped back to world. Anything within 14 cm of the eye is hidden.
                        hide=(t.TransformPoint(_lensBounds[i].ClosestPoint(t.InverseTransformPoint(eye)))-eye).sqrMagnitude<0.14f*0.14f;
                    }
                }
                // Shadow mode is only written on a change, so the saved original mode stays the
                // one restored.
                if (hide==_lensNow[i]) continue;
                // Hidden parts still cast shadows, so his shadow stays whole in first person.
                _lensNow[i]=hide; r.shadowCastingMode=hide ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : _lensModes[i];
            }
        }

        /// <summary>The first-person eye ahead of a head node's position: the neck mesh and face it carries
        /// sit centimetres around the nominal head centre, hidden from the camera only once it is past
        /// them.</summary>
        public static Vector3 FpEye(Vector3 head, Vector3 lookForward)
        {
            var h=new Vector3(lookForward.x,0,lookForward.z);
            // A straight-up or zero look gives no flat forward, so the eye stays at the head
            // position.
            return h.sqrMagnitude>1e-6f ? head+h.normalized*FpEyeForward : head;
        }

        void SetHeadHidden(bool hidden)
        {
            if (_headRenderers==null && _rig!=null && _rig.BoneHead!=null)
            {
                _headRenderers=_rig.BoneHead.GetComponentsInChildren<Renderer>(true);
                _headRendererStates=new bool[_headRenderers.Length];
                for (int i=0;i<_headRenderers.Length;i++) _headRendererStates[i]=_headRenderers[i] &&  _headRenderers[i].enabled;
            }
            if (_headRenderers==null) return;
            // A torso driver (boat coxswain) owns the head drawing from the moment it takes him: keep off
            // his toggle and restore, or he presses Tab without ever driving and comes back headless. The
            // same claim holds for a hanging ride, which sits him on a pose bone the viewer can see.
            // Records him as the driver's, so the hand-back claims an early winch-off on the same frame.
            if (SwingDriver.Active || SwingRide.On || SwingCutscene.HidesHim) { _headOwnedByDriver=true; return; }
            if (hidden==_headHidden && !_headOwnedByDriver) return;
            _headOwnedByDriver=false;
            _headHidden=hidden;
            for (int i=0;i<_headRenderers.Length;i++)
            {
                var r=_headRenderers[i]; if(!r) continue;
                // Enabled comes from the state captured on first use, so renderers that started
                // disabled stay disabled. The head hides through ShadowsOnly, not by disabling.
                r.enabled = _headRendererStates[i];
                // Unhiding sets shadows On rather than each renderer's original mode.
                r.shadowCastingMode = hidden ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        void SetArmsHidden(bool hidden)
        {
            // The arm renderers are not cached while another owner holds him, so his state at that
            // moment is never captured as the baseline.
            if (_armRenderers==null && _rig!=null && !SwingCutscene.HidesHim && !SwingDriver.Active && !SwingRide.On
                && _rig.BoneShoulderL!=null && _rig.BoneShoulderR!=null)
            {
                var l=_rig.BoneShoulderL.GetComponentsInChildren<Renderer>(true);
                var r=_rig.BoneShoulderR.GetComponentsInChildren<Renderer>(true);
                _armRenderers=new Renderer[l.Length+r.Length];
                l.CopyTo(_armRenderers,0); r.CopyTo(_armRenderers,l.Length);
                _armRendererStates=new bool[_armRenderers.Length];
                for (int i=0;i<_armRenderers.Length;i++) _armRendererStates[i]=_armRenderers[i] && _armRenderers[i].enabled;
            }
            if (_armRenderers==null) return;
            if (SwingDriver.Active || SwingRide.On || SwingCutscene.HidesHim) { _armsOwnedByDriver=true; return; }
            if (hidden==_armsHidden && !_armsOwnedByDriver) return;
            _armsOwnedByDriver=false;
            _armsHidden=hidden;
            for (int i=0;i<_armRenderers.Length;i++)
                if (_armRenderers[i]) _armRenderers[i].enabled = !hidden && _armRendererStates[i];
        }

        void PlaceWeapons()
        {
            bool firstPerson=FirstPersonActive && !SwingBulletCam.Riding && !SwingCutscene.OutOfHisHead;
            // The head and lens calls come before the arms, matching the comment below.
            SetHeadHidden(firstPerson);
            SetLensPartsHidden(firstPerson);
            // Scoped alone — aiming does not show the arms, and the world camera is never in first person.
            // AFTER SetHeadHidden, which hands itself back while a ride is on.
            SetArmsHidden(Scoped && !HoldTwo && !SwingCutscene.OutOfHisHead);
            _lensHide = HoldTwo && Scoped && !SwingBulletCam.Riding && !SwingDirector.On && !SwingCutscene.OutOfHisHead;

            var activeProp = ActiveGunProp();
            activeProp?.SetVisible(!Scoped || HoldTwo || SwingCutscene.OutOfHisHead);

            // Undo a stowed-on-back parent the moment that weapon is back in the hand.
            if (activeProp!=null && activeProp.root && activeProp.root.parent!=transform)
                activeProp.root.SetParent(transform, true);

            // Two-hand hold places the weapon itself; the pose IP still drives the rig.
            if (!HoldTwo)
            {
            bool firstPersonActive = FirstPersonActive && activeProp!=null && activeProp.root
                && aimCamera!=null && !SwingBulletCam.Riding;
            if (!firstPersonActive && _rig!=null)
            {
                activeProp?.PlaceOnPlayer(_rig.BoneWristR, _rig.BoneWristL);
                activeProp?.AimAt(AimPoint, AimBlend);
                }
            }
            // Cut back against walls LAST, after every placement path has run.
            if (activeProp!=null && !HoldTwo) activeProp.KeepOutOfWalls(_motor!=null ? (int)_motor.environmentMask : ~(1<<2), Time.deltaTime);
            activeProp?.StepFlash(Time.deltaTime);
            PlaceStowed();
        }

        /// <summary>
        /// Back-slung weapons follow the current model too, but only a <b>slot</b> weapon is ever removed
        /// from <see cref="_rig"/> — rod, dart and pistol live on their own bones or rest against the
        /// hand, and destroying a pistol that way is what "all the weapons disappear from his back" was.
        /// </summary>
        void PlaceStowed()
        {
            if (_rig==null) return;
            var back=_rig.BoneRoot; if (back==null) return;
            if (_sniperProp!=null && _sniperProp.root && Current!=Weapon.Sniper)
            {
                // Shown explicitly: the sniper only exists as an invisible visual until SetVisible runs.
                _sniperProp.SetVisible(true);
                // Parented with worldPositionStays false, so the back offset and rotation are
                // local to the root bone.
                _sniperProp.root.SetParent(back, false);
                _sniperProp.root.localPosition=sniperBackOffset;
                _sniperProp.root.localRotation=Quaternion.Euler(sniperBackRotation);
            }
            // Sniper in hand =⇒ rifle goes on the back, using its own carry offset/rotation. Otherwise a
            // rifle that is not the weapon in hand is hidden.
            if (_rifleProp!=null && _rifleProp.root && Current==Weapon.Sniper)
            {
                _rifleProp.SetVisible(true);
                _rifleProp.root.SetParent(back, false);
                _rifleProp.root.localPosition=rifleBackOffset;
                _rifleProp.root.localRotation=Quaternion.Euler(rifleBackRotation);
            }
            else if (_rifleProp!=null && Current!=Weapon.Rifle) _rifleProp.SetVisible(false);
            if (_shotgunProp!=null && Current!=Weapon.Shotgun) _shotgunProp.SetVisible(false);
            if (_dartProp!=null && Current!=Weapon.Dart) _dartProp.SetVisible(false);
            if (_pistolProp!=null && _pistolProp.root && Current!=Weapon.Pistol) {
                _pistolProp.SetVisible(true);
                // Falls back to the root bone when the rig has no right-hip bone.
                var hip = _rig.BoneHipR!=null ? _rig.BoneHipR : back;
                _pistolProp.root.SetParent(hip, false);
                _pistolProp.root.localPosition = HolsterAt;
                _pistolProp.root.localRotation = Quaternion.Euler(90f,0,0);
            }
        }

        // The hold the arms are seated on this frame, for TpWeapon's puppeteers: they hold his body and
        // draw him FROM THESE, because he would be at the bolt.
        public bool HoldTwo { get; private set; }
        public float HoldBladeDeg { get; private set; }
        public float HoldPitchDeg { get; private set; }
        public float HoldLeanDeg { get; private set; }
        public Vector3 HoldHeadLocal { get; private set; }
        public float HoldHeadRollDeg { get; private set; }
        /// <summary>The aim eye's rightward offset in world metres, for the IK that turns his face.</summary>
        public float HoldEyeRight { get; private set; }
        /// <summary>Strength of the arm-hold ease toward this frame's pose, so a puppeteer that overrides
        /// him holds the same blend instead of snapping: the hold decays on its own with the aim, and the
        /// puppets come past points decoupled from TPS_Pose's local clock.</summary>
        public float HoldLookK { get; private set; }

        bool HoldAllowed()
        {
            if (Hold<2 || !SwingAbilityWheel.GunnerEnabled || _rig==null || !_rig.RigBuilt
                || _rig.BoneUpperBody==null || _rig.BoneHead==null || _motor==null) return false;
            if (SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting
                || SwingParachute.Holding || SwingShark.Holding || SwingCutscene.HidesHim) return false;
            // The rucksack's hands hold the strap (the pose bone swings to it), so the pump — and the
            // whole first-person visor — waits out the carry.
            if (SwingCarry.GunAway) return false;
            // He may hold while seated or lying, but not both at once.
            return !_motor.Climbing && !(_motor.Seated && _motor.Lying) && !_rig.Ragdolled;
        }

        // ---- the arms: a lerp of two seats, not one static seat ----
        // The hand follows the action (gripping the fore/pump phases, drifting to the magazine well or
        // the pouch while the other hand refills), the butt may come off the shoulder, the whole pose
        // decays out once look and movement go still, and the prop carries a slung weapon's own recoil
        // leak. Aim, scope and the IK itself stay whoever holds the hold.
        public Vector3 HoldEye(Vector3 lookForward)
        {
            var head=_rig!=null ? _rig.BoneHead : null;
            // With no head bone the eye is a point 1.6 m above his origin.
            if (head==null) return transform.position+Vector3.up*1.6f;
            var horiz=new Vector3(lookForward.x,0,lookForward.z);
            var eye=FpEye(head.position,horiz);
            // Rightwards ACROSS the forward: Cross(up, forward), forward on the left.
            if (horiz.sqrMagnitude>1e-6f) eye += Vector3.Cross(Vector3.up,horiz.normalized)*HoldEyeRight;
            return eye;
        }

        // ---- the two seats, in the prop's local units ----
        static Vector3 HoldEyeLocal(Weapon w, float scope)
        {
            switch (w)
            {
                case Weapon.Rifle: return new Vector3(0, 0.620f,-1.350f);
                case Weapon.Shotgun: return new Vector3(0, 0.360f,-1.150f);
                case Weapon.Sniper: return Vector3.Lerp(new Vector3(0,0.760f,-1.3f),new Vector3(0,0.500f,-1.3f),scope);
                case Weapon.Dart: return Vector3.Lerp(new Vector3(0, 0.530f,-2.75f),new Vector3(0,0.62288576f,-2.75f),scope);
                default: return new Vector3(0, 0.580f,-2.700f);
            }
        }
        static Vector3 HoldButtLocal(Weapon w)
        {
            switch (w)
            {
                case Weapon.Rifle: return new Vector3(0,-0.05f,-2.02f);
                case Weapon.Shotgun: return new Vector3(0,-0.05f,-1.51f);
                default: return new Vector3(0,-0.14f,-2.280f);
            }
        }
        static Vector3 HoldMagLocal(Weapon w)
        {
            switch (w)
            {
                case Weapon.Rifle: return new Vector3(0,-1.00f,0.52f);
                case Weapon.Sniper: return new Vector3(0,-0.95f,0.47f);
                case Weapon.Shotgun: return new Vector3(0,-0.38f,0.35f);
                case Weapon.Dart: return new Vector3( 0, 0.36f,0.06f);
                default: return new Vector3(0,-1.05f,-0.28f);
            }
        }
        // The support hand rests on the weapon where a hand actually goes: the fore-end as modelled, not
        // the toy's off-body "under the mag" (over half a metre from the actual rifle's fore-end).
        Vector3 HoldSupportLocal(SwingGunProp g)
        {
            switch (Current)
            {
                case Weapon.Rifle: return new Vector3(0,-0.12f, DemoFor); // just forward of the elbow
                case Weapon.Sniper: return new Vector3(0,-0.30f,1.50f);
                case Weapon.Pistol: return g.ForeGripLocal+new Vector3(-0.25f,0,0); // stance width, not the grip's
                case Weapon.Dart: return g.ForeGripLocal+new Vector3(-0.25f,0,0);
                default: return g.ForeGripLocal;
            }
        }

        /// <summary>Anchor the parent-local seat (eye, grip, mag well, support REST) to a body-local aim point.</summary>
        static HoldPose Seat(Vector3 at, Vector3 local, Quaternion r) => new HoldPose(at-r*local,r);
        static void Spring(ref float x,ref float v,float target,float time,float dt)
            => x=Mathf.SmoothDamp(x,target,ref v,Mathf.Max(0.01f,time),Mathf.Infinity,dt);
        static Vector3 Flat(Vector3 v,Vector3 fallback)
        {
            v.y=0; if (v.sqrMagnitude>1e-6f) return v.normalized;
            // Vector3.forward is the last resort when both vectors are vertical or zero, so the
            // result is always a unit flat vector.
            fallback.y=0; return fallback.sqrMagnitude>1e-6f ? fallback.normalized : Vector3.forward;
        }
        /// <summary>Degenerate upright/zero look vectors made LookRotation return a bent rotation and
        /// the prop collapsed to near-origin — a spike straight up from his shoulder in the editor.</summary>
        static Quaternion SafeLook(Vector3 dir, Vector3 up, Vector3 fallbackUp)
        {
            if (dir.sqrMagnitude<1e-8f) dir=Vector3.forward; dir.Normalize();
            // The up is swapped when it is almost parallel to the look direction (within about 5.7
            // degrees). LookRotation has no defined roll there.
            if (up.sqrMagnitude<1e-8f || Mathf.Abs(Vector3.Dot(dir,up.normalized))>0.995f) up=fallbackUp;
            // The fallback up can itself be parallel to the direction, for example looking
            // straight up with a world-up fallback. The second check catches that.
            if (Mathf.Abs(Vector3.Dot(dir,up.normalized))>0.995f) up=Vector3.forward;
            return Quaternion.LookRotation(dir,up);
        }
        // Solve the prop so its anchor-to-muzzle VECTOR points at the target: rotation alone
        // (LookRotation) swivels the muzzle on an offset pivot and slowly drags it off.
        static Quaternion AimFrom(Vector3 anchor,Vector3 anchorLocal,Vector3 lineLocal,Vector3 target,Vector3 up,Vector3 fallbackUp)
        {
            // Start from a plain LookRotation, then refine for the offset muzzle line.
            var r = SafeLook(target - anchor, up, fallbackUp);
            // Each pass re-aims from where the offset muzzle line now sits. Three passes are a
            // fixed cap, and the loop stops early once the residual is under 1 cm.
            for (int i = 0; i < 3; i++)
            {
                var want = target - (anchor + r * (lineLocal - anchorLocal));
                if (want.sqrMagnitude < 1e-4f) break;
                r = SafeLook(want, up, fallbackUp);
            }
            return r;
        }
        // The aim stays inside a cone about his facing: a gun points the way he WALKS, and drawing an armed
        // funnel spins him to whatever lies across it (a cat behind him yawed him through a third of a
        // circle).
        static Vector3 ClampYaw(Vector3 dir, Vector3 fwd, float maxDeg)
        {
            // Yaw measured FLAT: a funnel point 60 m off to one side is quite a few degrees above the
            // horizon, and measuring the angle in 3-D let it ride straight through a 45-degree cone
            // (measured 45.1 deg against the 45-deg clamp) — the gun points through the floor.
            var dh=new Vector3(dir.x,0,dir.z);
            // A straight-up direction or zero facing has no flat yaw, so it is returned unclamped.
            if (dh.sqrMagnitude<1e-6f || fwd.sqrMagnitude<1e-6f) return dir;
            float yaw=Vector3.SignedAngle(fwd,dh,Vector3.up);
            if (Mathf.Abs(yaw)<=maxDeg) return dir;
            // Rotating by sign(yaw)*max − yaw about world up moves the direction onto the cone
            // edge and keeps its pitch. For yaw 60 and max 45 this turns the direction by −15
            // degrees.
            return Quaternion.AngleAxis(Mathf.Sign(yaw)*maxDeg-yaw,Vector3.up)*dir;
        }
        /// <summary>
        /// Smoothstep of t remapped from [a,b] to [0,1]. The 1e-4 floor keeps a == b from dividing
        /// by zero.
        /// </summary>
        static float S01(float a,float b,float t){t=Mathf.Clamp01((t-a)/Mathf.Max(1e-4f,b-a));return t*t*(3-2*t);}
        /// <summary>0..1: how much the reload has pulled the hands off the weapon.</summary>
        static float ReloadPoseK(float p){return S01(0f,0.12f,p)*(1-S01(0.88f,1f,p));}
        /// <summary>Where the support hand is during a reload: gripping the fore until the hand clears
        /// it, out to the pouch, then to the magazine well, and back to the fore at the end. The shotgun
        /// shuttles between pouch and well once per shell.</summary>
        Vector3 ReloadHand(float p,Vector3 grip,Vector3 pouch,Vector3 well)
        {
            if (Current==Weapon.Shotgun)
            {
                if (p<0.08f) return grip;
                if (p<0.2f) return Vector3.Lerp(grip,pouch,S01(0.08f,0.2f,p));
                // Between 0.2 and 0.8 the hand shuttles once per 0.2 of progress, three
                // pouch-to-well trips in all. f is the phase within one trip: the first 55% goes
                // to the well, the rest comes back.
                if (p<0.8f){float t=(p-0.2f)/0.2f, f=t-Mathf.Floor(t);
                            return f<0.55f ? Vector3.Lerp(pouch,well,S01(0f,0.55f,f))
                                           : Vector3.Lerp(well,pouch,S01(0.55f,1f,f));}
                // From 0.8 the hand returns from the pouch, not the well, because each shuttle
                // cycle ends back at the pouch (f → 1).
                return Vector3.Lerp(pouch,grip,S01(0.8f,0.95f,p));
            }
            // The pouch is reached DURING the weapon's own slide travel (0.3..0.46) and the well once
            // the wheel geometry is on the shaft (0.57..0.76): the seating is the last thing the
            // weapon does, so both hand events land just ahead of it and the reload READS as the press
            // the mechanism makes instead of an arm waiting out a wheel that arrived early.
            if (p<0.1f) return grip;                          // established before the first press
            // The hand reaches the pouch at 0.3. After that it holds there until DemoMoveFor,
            // moves to the well by DemoMoveAt, and holds the well until 0.76.
            if (p<0.3f) return Vector3.Lerp(grip,pouch,S01(0.1f,0.3f,p)); // hand reaches the pouch as the slide starts
            if (p<DemoMoveFor) return pouch;                               // carries the spent mag...
            if (p<DemoMoveAt) return Vector3.Lerp(pouch,well,S01(DemoMoveFor,DemoMoveAt,p)); // ...and brings the new one to the mouth
            if (p<0.76f) return well;                  // holds the well while the wheel reaches into it (a rifle wheel
                                                       // sits 154 mm above the grip — the grip may only start closing
                                                       // once the mouth is past that height)
            return Vector3.Lerp(well,grip,S01(0.76f,0.94f,p));
        }

        // ---- barrel recoil: a real spring, not a shoulder push plus a band-aid ----
        // Critically damped (omega 26 rad/s, stepped in 1/240 s sub-steps). Each fired round adds a
        // velocity impulse of kick * omega * e, so one round's displacement peaks at about its kick.
        void StepHoldRecoil(float dt)
        {
            if (ShotCount != _rcShot)
            {
                // At most three rounds are counted per update, so a long stall or a jump in
                // ShotCount cannot fling the barrel. A count that went backwards adds no impulse
                // and just resyncs.
                int fired = Mathf.Clamp(ShotCount-_rcShot,0,3);
                _rcShot = ShotCount;

                float kick = Current==Weapon.Rifle ? 0.022f : Current==Weapon.Shotgun ? 0.055f
                    : Current==Weapon.Sniper ? 0.05f : Current==Weapon.Dart ? 0.012f : 0.035f;
                float rise = Current==Weapon.Rifle ? 1.4f : Current==Weapon.Shotgun ? 5f
                    : Current==Weapon.Sniper ? 4.5f : Current==Weapon.Dart ? 2f : 6f; // degrees

                // Critically damped spring: the impulse kick*omega*e makes one round's
                // displacement peak at about kick, reached 1/omega ≈ 38 ms after the shot. For a
                // rifle round, 0.022*26*2.718 ≈ 1.55 m/s of start velocity for a 22 mm peak.
                _rcBackV += fired*kick*26f*Mathf.Exp(1f);
                _rcRiseV += fired*rise*26f*Mathf.Exp(1f);
            }

            const float w = 26f, z = 1f;
            float left = dt;
            while (left>1e-6f)
            {
                // Explicit Euler with omega 26 is only stable for small steps. 1/240 s keeps
                // omega*h ≈ 0.11, so a long frame is split into sub-steps instead of going
                // unstable. A zero or negative dt runs no step.
                float h = Mathf.Min(left, 1f/240f);
                left -= h;
                _rcBackV += (-w*w*_rcBack   - 2f*z*w*_rcBackV)*h;
                _rcBack  += _rcBackV*h;
                _rcRiseV += (-w*w*_rcRise   - 2f*z*w*_rcRiseV)*h;
                _rcRise  += _rcRiseV*h;
            }
        }
    }
}
