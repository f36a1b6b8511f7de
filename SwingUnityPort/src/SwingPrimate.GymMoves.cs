/*
 * Drives a primate's moves between gym surfaces: climbing a pole, stepping or hopping onto a new
 * spot, leaping along a ballistic arc, landing, and hanging from a bar. Each Start method or
 * setter stores endpoints and timing in shared fields (_P0/_P1, _t, _dur, _then, _h/_h1, _G),
 * switches `act`, and leaves the per-frame work to the matching update (Climb, Shift, Leap). The
 * climb ends in Dismount, which either mounts a bar or calls ShiftTo toward the stored exit point.
 * ShiftTo and StartLeap run a callback once when their motion finishes, and LegDone is handed in
 * as that callback for climbs and steps.
 */
namespace Swing.UnityPort {
    public sealed partial class SwingPrimate{
        /// <summary>
        /// Sets up the climb from height h0 to h1 on pole p. The start and end heights are trimmed
        /// by surface kind: decks add clearance, and bars subtract the hanging reach mh so the body
        /// stops where the arms can reach the bar.
        /// </summary>
        void StartClimb(SwingMonkeyGym.Pole p,float h0,float h1,int to,UnityEngine.Vector3 offAt){_pole=p;_h0=h0;_h1=h1;_climbTo=to;_climbOff=offAt;
            if(gym.surfs[to].kind==SwingMonkeyGym.Kind.Deck&&h1>h0)_h1=UnityEngine.Mathf.Min(p.Len-0.05f,h1+0.1f*size);
            if(gym.surfs[surf].kind==SwingMonkeyGym.Kind.Deck&&h1<h0)h0+=0.22f*size;
            float mh=ArmReach+a.trunk*0.55f*size;
            // When the target is a bar, this reads the untrimmed h1, so the deck adjustment above
            // is overwritten. Results below 0.3 are raised to 0.3.
            if(gym.surfs[to].kind==SwingMonkeyGym.Kind.Bar)_h1=UnityEngine.Mathf.Max(0.3f,h1-mh);
            if(gym.surfs[surf].kind==SwingMonkeyGym.Kind.Bar)h0=UnityEngine.Mathf.Max(0.3f,h0-mh);
            _walking=false;_pawsOn=false;_speed=0;busy=SwingPrimate.Busy.None;_sitWant=0;_lieWant=0;
            // This projection of the current position onto the pole is kept only in the deck
            // branch below. Bars and other surfaces overwrite it from h0.
            _h=UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(_P-p.foot,p.Axis),0.05f,p.Len);
            if(gym.surfs[surf].kind==SwingMonkeyGym.Kind.Bar)_h=h0;else if(gym.surfs[surf].kind!=SwingMonkeyGym.Kind.Deck)_h=h0+0.1f*size;else _h=UnityEngine.Mathf.Max(_h,h0+HipH*0.7f);
            act=SwingPrimate.Act.Climb;_t=0;for(int i=0;i<4;i++){_L[i].swing=false;_L[i].on=null;}
            // Drops the whole-number part of the phase and records each limb's current cycle, so
            // Climb only sees a new step once a limb's phase passes the next integer.
            _climbPh-=UnityEngine.Mathf.Floor(_climbPh);_lastCyc=new int[4];for(int i=0;i<4;i++)_lastCyc[i]=UnityEngine.Mathf.FloorToInt(_climbPh+ClimbOff[i]);
            _firstStep=new bool[4];
            Sound(p.tree?"monkey_branch_shake":"monkey_grab_wood",0.45f,4f,1);}
        /// <summary>
        /// Per-frame climb toward _h1. Speed ramps in over about 0.45 s, pulses twice per phase
        /// unit, and eases near the goal. The factor min(1, remain/0.2+0.15) drops below 1 once
        /// remain is under 0.17; with 0.05 left it is 0.4.
        /// </summary>
        void Climb(float dt){_t+=dt;var pp=_pole;float sgn=UnityEngine.Mathf.Sign(_h1-_h);float remain=UnityEngine.Mathf.Abs(_h1-_h);
            float spd=(Gibbon?0.9f:0.75f)*_pace*UnityEngine.Mathf.Sqrt(size)*(fear>0.4f?1.6f:1);float rise=Smooth(_t/0.45f);float beat=1+0.35f*UnityEngine.Mathf.Sin(_climbPh*UnityEngine.Mathf.PI*2*2);float v=spd*rise*UnityEngine.Mathf.Min(1,remain/0.2f+0.15f)*beat;
            // The phase advances by one unit for each reachStep of height climbed, which paces the
            // limb cycles.
            _h+=sgn*v*dt;float reachStep=(Gibbon?0.34f:0.24f)*size;_climbPh+=UnityEngine.Mathf.Abs(v)*dt/reachStep;
            UnityEngine.Vector3 ax=pp.Axis,nose=pp.face,wrap=UnityEngine.Vector3.Cross(ax,nose);
            float hugWant=pp.r+a.trunkR*size*0.78f;
            // The body sits on the pole's face side at the hug radius, plus a small sideways
            // wobble in time with the phase.
            UnityEngine.Vector3 target=pp.At(_h)+nose*hugWant+wrap*(0.012f*size*UnityEngine.Mathf.Sin(_climbPh*UnityEngine.Mathf.PI*2));
            UnityEngine.Quaternion wantQ=UnityEngine.Quaternion.LookRotation(-nose,ax);
            // Position and rotation follow loosely during the first 0.6 s so the mount blends in,
            // then track tightly.
            float follow=_t<0.6f?0.18f:0.04f;
            _P=UnityEngine.Vector3.SmoothDamp(_P,target,ref _Pv,follow,float.PositiveInfinity,dt);
            _Q=QDamp(_Q,wantQ,ref _Qv,_t<0.6f?0.2f:0.08f,dt);
            _flex=UnityEngine.Mathf.SmoothDamp(_flex,10+6*UnityEngine.Mathf.Sin(_climbPh*UnityEngine.Mathf.PI*4),ref _flexV,0.1f,float.PositiveInfinity,dt);
            _twist=UnityEngine.Mathf.SmoothDamp(_twist,6f*UnityEngine.Mathf.Sin(_climbPh*UnityEngine.Mathf.PI*2),ref _twistV,0.1f,float.PositiveInfinity,dt);
            _yaw=UnityEngine.Mathf.Atan2(-nose.x,-nose.z)*UnityEngine.Mathf.Rad2Deg;
            // A limb steps when its offset phase crosses an integer. Before its first step, a
            // staggered delay of 0.05+i*0.09 s applies, so the limbs start at 0.05, 0.14, 0.23 and
            // 0.32 s.
            for(int i=0;i<4;i++){var l=_L[i];int cyc=UnityEngine.Mathf.FloorToInt(_climbPh+ClimbOff[i]);bool fwd=cyc>_lastCyc[i];_lastCyc[i]=cyc;
                float hZ=HipH*0f+(l.arm?(a.trunk+0.1f)*size+(Gibbon?0.12f*size:0):-0.05f*size);
                // Grip height leads the body by 45% of a stride in the climb direction.
                // PoleContact then adds another 0.2 s of travel.
                float y=_h+hZ+sgn*(Gibbon?0.34f:0.24f)*size*0.45f;
                if(!l.swing&&(fwd||(!_firstStep[i]&&_t>0.05f+i*0.09f))){_firstStep[i]=true;
                    PoleContact(pp,l,y+sgn*v*0.2f,out var tw,out var td,out var tn);
                    // Step time is 0.4 of a stride divided by speed, with speed no lower than 0.1,
                    // and the result is at least 0.12 s.
                    BeginStep(l,tw,td,tn,Gibbon&&l.arm?0.85f:0.8f,1,UnityEngine.Mathf.Max(0.12f,0.4f*reachStep/UnityEngine.Mathf.Max(0.1f,spd)),0.04f*size);}
                StepLimb(l,dt);}
            // The climb ends near the goal or at either pole end. It snaps _h to _h1 before
            // leaving.
            if(remain<0.04f||(sgn>0&&_h>=pp.Len-0.05f)||(sgn<0&&_h<=0.02f)){_h=_h1;Dismount();}}
        /// <summary>
        /// Computes where a limb grips the pole. It rotates the face direction around the axis by
        /// ±58° for arms or ±70° for legs, with side 0 going negative, to find the contact on the
        /// pole surface. The contact normal points back into the pole.
        /// </summary>
        void PoleContact(SwingMonkeyGym.Pole pp,SwingPrimate.Limb l,float y,out UnityEngine.Vector3 wAt,out UnityEngine.Vector3 wDir,out UnityEngine.Vector3 wN){
            UnityEngine.Vector3 ax=pp.Axis,nose=pp.face,wrap=UnityEngine.Vector3.Cross(ax,nose);float all=l.arm?58f:70f;
            UnityEngine.Vector3 outDir=UnityEngine.Quaternion.AngleAxis(all*(l.side==0?-1:1),ax)*nose;
            UnityEngine.Vector3 at=pp.At(UnityEngine.Mathf.Clamp(y,0.02f,pp.Len-0.02f))+outDir*pp.r;
            UnityEngine.Vector3 slide=UnityEngine.Vector3.Cross(ax,outDir)*(l.side==0?-1:1);
            slide=(slide-nose*0.3f).normalized;
            wN=-outDir;
            // Arms point mostly around the pole, and the contact is pulled back by the palm length
            // so the palm wraps the surface. Legs point more along the axis.
            if(l.arm){wDir=(slide+ax*0.15f).normalized;wAt=at+outDir*(0.012f*size)-wDir*(a.palm*0.85f*size);}
            else{wDir=(slide*0.7f+ax*0.55f).normalized;wAt=at+outDir*(0.03f*size)-wDir*(0.02f*size);}}
        /// <summary>
        /// Finishes a climb: bars are gripped directly, and other surfaces get a short hop to
        /// _climbOff, facing it. Decks use a quicker, flatter hop.
        /// </summary>
        void Dismount(){var down=gym.surfs[_climbTo];
            if(down.kind==SwingMonkeyGym.Kind.Bar){MountBar(down);return;}
            UnityEngine.Vector3 at=_climbOff;float yaw=UnityEngine.Mathf.Atan2(at.x-_P.x,at.z-_P.z)*UnityEngine.Mathf.Rad2Deg;
            if(down.kind==SwingMonkeyGym.Kind.Deck){surf=_climbTo;ShiftTo(at,yaw,0.55f,0.02f*size,()=>LegDone());return;}
            surf=_climbTo;ShiftTo(at,yaw,0.7f,0.18f*size,()=>LegDone());}
        /// <summary>
        /// Starts a timed move to stand at `at`. The end pose comes from Pose0. The control point
        /// is raised by arc plus a quarter of any rise, which bows the quadratic path upward.
        /// </summary>
        void ShiftTo(UnityEngine.Vector3 at,float yaw,float dur,float arc,System.Action then){
            _P0=_P;_Q0=_Q;_yaw=yaw;_anchor=at;_anchor.y=StandY(at);_sitK=0;_lieK=0;_runK=0;
            Pose0(out _P1,out _Q1);_Pmid=UnityEngine.Vector3.Lerp(_P0,_P1,0.5f)+Up*(arc+UnityEngine.Mathf.Max(0,_P1.y-_P0.y)*0.25f);
            // Duration scales inversely with pace and is at least 0.2 s.
            _dur=UnityEngine.Mathf.Max(0.2f,dur/_pace);_t=0;_then=then;act=SwingPrimate.Act.Shift;_pawsOn=false;
            UnityEngine.Vector3 fwd=new UnityEngine.Vector3(UnityEngine.Mathf.Sin(yaw*UnityEngine.Mathf.Deg2Rad),0,UnityEngine.Mathf.Cos(yaw*UnityEngine.Mathf.Deg2Rad));
            UnityEngine.Vector3 right=new UnityEngine.Vector3(fwd.z,0,-fwd.x);
            for(int i=0;i<4;i++){var l=_L[i];var sd=l.side==0?-right:right;
                UnityEngine.Vector3 d=l.arm?(Flat(_anchor)+fwd*((a.trunk+0.04f)*size)+sd*(a.shoulder[1].x*size)):(Flat(_anchor)+fwd*0.045f*size+sd*(a.hip[1].x*size));
                if(Gibbon&&l.arm)d=Flat(_anchor)+fwd*0.1f*size+sd*0.16f*size;
                d=Keep(d);d.y=StandY(d);
                // Flat writes into the limb, so the state is saved, Flat is used only to compute
                // the planted target, and the state is restored. The limb stays put until Shift
                // triggers its step.
                var saved=(l.at,l.dir,l.n,l.curl);
                Flat(l,d,fwd,gym!=null&&gym.surfs[surf].kind==SwingMonkeyGym.Kind.Rope,0f);
                var tgt=(l.at,l.dir,l.n,l.curl);(l.at,l.dir,l.n,l.curl)=saved;
                // Fraction of progress when each limb steps. Arms go first at 0.12 and 0.22, legs
                // at 0.45 and 0.57, with side 1 later.
                l.shiftAt=l.arm?0.12f+0.1f*l.side:0.45f+0.12f*l.side;
                l.shiftW=tgt.at;l.shiftD=tgt.dir;l.shiftN=tgt.n;l.shiftC=tgt.curl;l.shifted=false;}}
        /// <summary>
        /// Per-frame shift along the quadratic curve. Rotation arrives when the move is 80% done
        /// (u*1.25). Flex peaks halfway.
        /// </summary>
        void Shift(float dt){_t+=dt;float u=UnityEngine.Mathf.Clamp01(_t/_dur);float k=Smooth(u);
            _P=(1-k)*(1-k)*_P0+2*(1-k)*k*_Pmid+k*k*_P1;_Q=UnityEngine.Quaternion.Slerp(_Q0,_Q1,Smooth(UnityEngine.Mathf.Clamp01(u*1.25f)));
            _flex=UnityEngine.Mathf.SmoothDamp(_flex,14*UnityEngine.Mathf.Sin(u*UnityEngine.Mathf.PI),ref _flexV,0.08f,float.PositiveInfinity,dt);
            for(int i=0;i<4;i++){var l=_L[i];if(!l.shifted&&u>=l.shiftAt){l.shifted=true;
                    BeginStep(l,l.shiftW,l.shiftD,l.shiftN,l.shiftC,0,UnityEngine.Mathf.Max(0.1f,_dur*0.38f),0.06f*size);}
                StepLimb(l,dt);}
            // At the end, any limb that never stepped or is still mid-swing is snapped to its
            // target. The callback is cleared before it is invoked, so a callback that starts a
            // new move can set its own _then.
            if(u>=1){for(int i=0;i<4;i++){var l=_L[i];if(!l.shifted||l.swing){l.at=l.shiftW;l.dir=l.shiftD;l.n=l.shiftN;l.curl=l.shiftC;l.swing=false;}l.down=true;}
                act=SwingPrimate.Act.Ground;_pawsOn=false;_Pv=UnityEngine.Vector3.zero;_speed=0;
                var cb=_then;_then=null;cb?.Invoke();}}
        /// <summary>
        /// Short step onto another surface. On a rope, the body faces along the rope, in whichever
        /// direction the move goes.
        /// </summary>
        void StartStep(UnityEngine.Vector3 to,int toSurf){surf=toSurf;
            float yaw=UnityEngine.Mathf.Atan2(to.x-_P.x,to.z-_P.z)*UnityEngine.Mathf.Rad2Deg;
            if(gym.surfs[toSurf].kind==SwingMonkeyGym.Kind.Rope){var r=gym.surfs[toSurf];UnityEngine.Vector3 t2=(r.b-r.a).normalized;
                float s=UnityEngine.Vector3.Dot(t2,Flat(to-_P))>=0?1:-1;yaw=UnityEngine.Mathf.Atan2(t2.x*s,t2.z*s)*UnityEngine.Mathf.Rad2Deg;}
            ShiftTo(to,yaw,0.5f,0.12f*size,()=>LegDone());}
        void StartLeap(UnityEngine.Vector3 to,int toSurf,System.Action then){_leapTo=toSurf;_then=then;_walking=false;
            // Pose0 reads surf, so surf is set to the destination only long enough to compute the
            // landing pose, then restored.
            _P0=_P;_Q0=_Q;float yaw=UnityEngine.Mathf.Atan2(to.x-_P.x,to.z-_P.z)*UnityEngine.Mathf.Rad2Deg;
            int from=surf;surf=toSurf;_yaw=yaw;_anchor=to;_anchor.y=StandY(to);_sitK=0;_lieK=0;
            Pose0(out _P1,out _Q1);surf=from;
            UnityEngine.Vector3 dv=_P1-_P0;float hdist=Flat(dv).magnitude;
            // Flight time grows with horizontal and upward distance and is clamped to 0.3–1.05 s.
            // A 2 m flat jump gives 0.28+0.26 = 0.54 s.
            _leapT=UnityEngine.Mathf.Clamp(0.28f+0.13f*hdist+0.06f*UnityEngine.Mathf.Max(0,dv.y),0.3f,1.05f);
            // Drops deeper than 1.5 get at least the free-fall time for that height, scaled by
            // ChainLegK.
            if(dv.y<-1.5f)_leapT=UnityEngine.Mathf.Max(_leapT,UnityEngine.Mathf.Sqrt(2*(-dv.y)/Gy)*ChainLegK);
            // Launch velocity for ballistic flight: V = dv/T + g·T/2, so P0 + V·T − g·T²/2 lands
            // exactly on P1.
            _leapV=dv/_leapT+Up*(Gy*0.5f*_leapT);
            _crouch=0.16f/_pace;_t=0;_flying=false;_landed=false;act=SwingPrimate.Act.Leap;_pawsOn=false;}
        void Leap(float dt){_t+=dt;
            // Crouch phase: the body sinks and draws back against the jump direction before
            // takeoff.
            if(!_flying){float u=Smooth(_t/_crouch);UnityEngine.Vector3 back=-Flat(_leapV).normalized;
                _P=_P0-Up*(0.06f*size*u)+back*(0.02f*size*u);
                _flex=UnityEngine.Mathf.SmoothDamp(_flex,12f,ref _flexV,0.06f,float.PositiveInfinity,dt);
                for(int i=0;i<4;i++)StepLimb(_L[i],dt);
                // The velocity is recomputed from the crouched position, because _P0 moved during
                // the crouch.
                if(_t>=_crouch){_flying=true;_t=0;_P0=_P;_leapV=(_P1-_P0)/_leapT+Up*(Gy*0.5f*_leapT);
                    for(int i=0;i<4;i++){_L[i].down=false;_L[i].swing=false;_L[i].freeK=0;}
                    Sound("monkey_leap",0.6f,4f,1/UnityEngine.Mathf.Sqrt(size));}return;}
            float tt=UnityEngine.Mathf.Min(_t,_leapT);float k=tt/_leapT;
            _P=_P0+_leapV*tt-Up*(Gy*0.5f*tt*tt);
            UnityEngine.Vector3 velA=_leapV-Up*(Gy*tt);
            // Heading is taken from horizontal velocity, falling back to the yaw when the motion
            // is nearly vertical.
            UnityEngine.Vector3 vf=Flat(velA).sqrMagnitude>1e-4f?Flat(velA).normalized:
                new UnityEngine.Vector3(UnityEngine.Mathf.Sin(_yaw*UnityEngine.Mathf.Deg2Rad),0,UnityEngine.Mathf.Cos(_yaw*UnityEngine.Mathf.Deg2Rad));
            UnityEngine.Vector3 wantH=(vf*ChainLegK+velA.normalized*0.3f+Up*0.12f).normalized;
            UnityEngine.Vector3 lfDir=new UnityEngine.Vector3(vf.z,0,-vf.x);
            UnityEngine.Quaternion wantQ=Gibbon?UnityEngine.Quaternion.LookRotation(vf,Up):
                UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.Cross(lfDir,wantH).normalized,wantH);
            // The body turns toward the flight attitude during the first 40% of the flight, then
            // blends to the landing pose from k=0.55 to 1.
            _Q=UnityEngine.Quaternion.Slerp(
                UnityEngine.Quaternion.Slerp(_Q0,wantQ,Smooth(k*2.5f)),_Q1,Smooth((k-0.55f)/0.45f));
            _flex=UnityEngine.Mathf.SmoothDamp(_flex,UnityEngine.Mathf.Lerp(-12,10,k),ref _flexV,0.08f,float.PositiveInfinity,dt);
            UnityEngine.Vector3 planeFwd=Flat(velA).sqrMagnitude>1e-4f?Flat(velA).normalized:
                new UnityEngine.Vector3(UnityEngine.Mathf.Sin(_yaw*UnityEngine.Mathf.Deg2Rad),0,UnityEngine.Mathf.Cos(_yaw*UnityEngine.Mathf.Deg2Rad));
            UnityEngine.Vector3 plR=new UnityEngine.Vector3(planeFwd.z,0,-planeFwd.x);
            for(int i=0;i<4;i++){var l=_L[i];
                UnityEngine.Vector3 sd=l.side==0?-plR:plR;
                // Free-limb targets in flight: arms reach ahead of the shoulders (_S), and legs
                // tuck under the hips (_Hp) and drop as k grows.
                UnityEngine.Vector3 w=l.arm?
                    (_S[l.side]+planeFwd*((a.upper+a.fore)*0.8f*size)-Up*(0.12f*size*k)+sd*0.03f*size):
                    (_Hp[l.side]+planeFwd*(0.12f-0.1f*k)*size-Up*(0.1f+0.14f*k)*size);
                l.wAt=w;
                l.wDir=(planeFwd-Up*0.3f).normalized;
                l.wN=(-Up+planeFwd*0.3f).normalized;
                l.wCurl=0.25f;
                FreeEase(l,dt,0.05f);}
            if(_t>=_leapT){surf=_leapTo;
                Sound("monkey_land",UnityEngine.Mathf.Clamp(0.4f+_leapV.magnitude*0.08f,0.4f,1f)*UnityEngine.Mathf.Sqrt(size),5f,1/UnityEngine.Mathf.Sqrt(size));
                UnityEngine.Vector3 vAtLand=_leapV-Up*(Gy*_leapT);
                Inertia(0.12f);
                // Squash depth grows with landing fall speed and is clamped to 0.02–0.08. A
                // descent of 3 gives 0.06.
                LandOn(_anchor,_yaw,UnityEngine.Mathf.Clamp(-vAtLand.y*0.02f,0.02f,0.08f));
                // Landing keeps 15% of horizontal speed and 35% of vertical speed, with the
                // vertical part no lower than -2.5, as residual settle velocity.
                _Pv=new UnityEngine.Vector3(vAtLand.x*0.15f,UnityEngine.Mathf.Max(-2.5f,vAtLand.y*0.35f),vAtLand.z*0.15f);
                _landB=UnityEngine.Mathf.Clamp(-vAtLand.y*0.005f,0.004f,0.016f);
                var cb=_then;_then=null;cb?.Invoke();}}
        /// <summary>
        /// Puts the body into the ground state at `at` and plants the limbs around the anchor.
        /// Gibbons leave their arms free.
        /// </summary>
        void LandOn(UnityEngine.Vector3 at,float yaw,float squash){
            act=SwingPrimate.Act.Ground;_anchor=at;_anchor.y=StandY(at);_yaw=yaw;_yawV=0;
            _speed=0;_held=false;_sitK=0;_sitWant=0;_lieK=0;_lieWant=0;
            UnityEngine.Vector3 fwd=new UnityEngine.Vector3(UnityEngine.Mathf.Sin(yaw*UnityEngine.Mathf.Deg2Rad),0,UnityEngine.Mathf.Cos(yaw*UnityEngine.Mathf.Deg2Rad));
            UnityEngine.Vector3 right=new UnityEngine.Vector3(fwd.z,0,-fwd.x);
            UnityEngine.Vector3 d0;UnityEngine.Quaternion q0;Pose0(out d0,out q0);
            for(int i=0;i<4;i++){var l=_L[i];var sd=l.side==0?-right:right;
                UnityEngine.Vector3 d=l.arm?(Flat(_anchor)+fwd*((a.trunk+0.03f)*size)+sd*(a.shoulder[1].x*size)):(Flat(_anchor)+fwd*0.04f*size+sd*(a.hip[1].x*size));
                if(!Gibbon||!l.arm){d=Keep(d);d.y=StandY(d);Flat(l,d,fwd,gym!=null&&gym.surfs[surf].kind==SwingMonkeyGym.Kind.Rope,0f);}
                l.down=!Gibbon||!l.arm;l.swing=false;l.freeK=0;l.on=null;}
            _P-=Up*squash;_pawsOn=false;}
        float ArmReach=>(a.upper+a.fore)*0.97f*size;
        UnityEngine.Vector3 BarU=>(_bar.b-_bar.a).normalized;
        void MountBar(SwingMonkeyGym.Surf bar){
            Inertia(0.32f);
            _bar=bar;surf=bar.id;UnityEngine.Vector3 u=BarU;
            // Grip point along the bar: the body's projection, shifted 0.45 toward the _C side,
            // and kept at least 0.3 from each end.
            float along=UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(_P-bar.a,u)+(UnityEngine.Vector3.Dot(_C-_P,u)>=0?0.45f:-0.45f),0.3f,UnityEngine.Vector3.Distance(bar.a,bar.b)-0.3f);
            // The facing here comes from _pole, so it relies on the pole stored by StartClimb.
            _G=bar.a+u*along;UnityEngine.Vector3 nose=-_pole.face;UnityEngine.Vector3 up90R=UnityEngine.Quaternion.LookRotation(nose,Up)*UnityEngine.Vector3.right;
            // Picks limb index 1 or 0 to hold the bar, depending on which side of the body the
            // grip point lies.
            _grip=UnityEngine.Vector3.Dot(_G-_P,up90R)>=0?1:0;
            BeginHang(true);
            _travelTo=along;_travel=false;Sound("monkey_grab_wood",0.55f,4f,1);LegDone();}
        /// <summary>
        /// Sets up pendulum hanging from _G. Swing length is arm reach plus 0.45 of the trunk.
        /// </summary>
        void BeginHang(bool fromHere){
            UnityEngine.Vector3 u=BarU;UnityEngine.Vector3 w=UnityEngine.Vector3.Cross(Up,u);
            _hangSide=UnityEngine.Vector3.Dot(UnityEngine.Vector3.Lerp(_P,_C,0.45f)-_G,w)>=0?1:-1;
            act=SwingPrimate.Act.Hang;_pawsOn=false;_travel=false;_two=false;_reaching=false;
            _len=ArmReach+a.trunk*0.45f*size;
            UnityEngine.Vector3 fwd=BarU;UnityEngine.Vector3 sway=UnityEngine.Vector3.Cross(Up,fwd);
            // Starts the swing from the current offset of the body point (45% from _P toward _C).
            // If that offset is under 0.1 or fromHere is false, it hangs straight down.
            UnityEngine.Vector3 sp=fromHere&&(UnityEngine.Vector3.Lerp(_P,_C,0.45f)-_G).sqrMagnitude>=0.01f
                ?UnityEngine.Vector3.Lerp(_P,_C,0.45f)-_G:-Up*_len;
            // _th is the swing angle along the bar. _ph is the sideways tilt, clamped to ±0.6 rad.
            // _om carries bar-wise velocity over as angular speed, clamped to ±3.
            _th=UnityEngine.Mathf.Atan2(UnityEngine.Vector3.Dot(sp,fwd),-UnityEngine.Vector3.Dot(sp,Up));
            _ph=UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Atan2(UnityEngine.Vector3.Dot(sp,sway),-UnityEngine.Vector3.Dot(sp,Up)),-0.6f,0.6f);
            _om=UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(_Pv,fwd)/_len,-3,3);_phV=0;
            // If the hang direction is more than 60° off the bar, it is reset to point along the
            // bar toward _C.
            if(UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(_hangFwd,BarU))<0.5f)_hangFwd=UnityEngine.Vector3.Dot(_C-_G,BarU)>=0?BarU:-BarU;
            _bellyAng=_grip==0?-90:90;_bellyFrom=_bellyTo=_bellyAng;
            var lg=_L[_grip];HangGrip(lg,_G);lg.down=true;lg.swing=false;lg.freeK=0;
            // All other limbs lift, and freeK gets a floor of 0.01.
            for(int i=0;i<4;i++)if(i!=_grip){_L[i].down=false;_L[i].freeK=UnityEngine.Mathf.Max(_L[i].freeK,0.01f);}
            _swingT=0;}
        /// <summary>
        /// Places the gripping hand on the bar, offset to _hangSide by the bar radius and hanging
        /// below it by most of the palm length. It points mostly upward, with a strong curl.
        /// </summary>
        void HangGrip(SwingPrimate.Limb l,UnityEngine.Vector3 g){
            UnityEngine.Vector3 fwd=BarU;UnityEngine.Vector3 sway=UnityEngine.Vector3.Cross(Up,fwd);
            float off=_hangSide;
            UnityEngine.Vector3 side=-sway*off;
            l.at=g+sway*off*(_bar.r+0.004f*size)-Up*(a.palm*0.78f*size);
            l.dir=(Up*0.95f-sway*off*0.25f).normalized;
            l.n=side;l.curl=0.95f;}
        /// <summary>
        /// Queues hand-over-hand travel along the bar. When not hanging, it runs the callback
        /// immediately instead.
        /// </summary>
        void Travel(UnityEngine.Vector3 to,System.Action then=null){if(act!=SwingPrimate.Act.Hang){then?.Invoke();return;}
            _travelTo=UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Dot(to-_bar.a,BarU),0.25f,UnityEngine.Vector3.Distance(_bar.a,_bar.b)-0.25f);
            // Target clamped 0.25 from each end. Swing amplitude rises from 0.55 to 0.8 as
            // _goalPace goes from 0.8 to 1.8: at 1.3 it is 0.675. Fear above 0.4 multiplies it by
            // 1.2.
            _travel=true;_travelThen=then;_ampWant=UnityEngine.Mathf.Lerp(0.55f,0.8f,UnityEngine.Mathf.Clamp01(_goalPace-0.8f))*(fear>0.4f?1.2f:1);
        }
    }
}
