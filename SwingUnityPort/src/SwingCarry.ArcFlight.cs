/*
 * Predicts and draws the path of a throw, and watches bodies in flight to judge how they land. Fly
 * samples the trajectory into point and time lists. It tests each new segment with Sweep and ends
 * the path on the first hit or on the ground, handing surfaces too steep to rest on to Drop.
 * DrawLook renders those points with five LineRenderers that EnsureArc creates once, plus landing
 * and fuse rings traced by Circle. Each tick, StepFlights walks _flights, derives speed and fall
 * from the body's centre, and passes hits to Impact. Impact scores them, logs through SayLanding
 * and applies harm through Landing; Done or an invalid body ends a flight, and Calm clears the
 * brain's reach and head-cover state.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
public sealed partial class SwingCarry:MonoBehaviour {
 /// <summary>
 /// Fills pts and times with matching entries, starting at from at time 0, and stops at the first
 /// sweep hit or ground crossing within 4 s. kind 2 uses a 0.045 radius and GrenadeMask; other
 /// kinds use ThingRadius and ThingMask.
 /// </summary>
 void Fly(Vector3 from,Vector3 v,int kind,Transform thing,List<Vector3> pts,List<float> times,out Vector3 rest,out Vector3 normal){
  pts.Clear();times.Clear();pts.Add(from);times.Add(0);
  float r=kind==2?.045f:ThingRadius;int mask=kind==2?GrenadeMask:ThingMask;Vector3 g=Physics.gravity;
  // For kind 2 the step follows the physics step, floored at 0.002 s, and chunk keeps recorded
  // points near 1/60 s apart. A 0.005 s step gives 3.33, rounded to a chunk of 3; a 0.02 s step
  // rounds to 1. Other kinds always step 1/60 s with chunk 1.
  float dt=kind==2?Mathf.Max(.002f,Time.fixedDeltaTime):1/60f;
  int chunk=Mathf.Max(1,Mathf.RoundToInt(1/60f/dt));
  // Enough steps for 4 s, capped at 2400: 240 at 1/60 s, 2000 at 0.002 s.
  int steps=Mathf.Min(Mathf.CeilToInt(4f/dt),2400);
  Vector3 p=from,vel=v,last=from;
  rest=from;normal=Vector3.up;
  bool rested=false;
  for(int i=1;i<=steps&&!rested;i++){
   float t=i*dt;
   // The grenade path is integrated step by step (velocity first, then position); other kinds use
   // the closed form from the start point, so error never builds up.
   if(kind==2){vel+=g*dt;p+=vel*dt;}else p=from+v*t+.5f*g*t*t;
   // Only every chunk-th step, and the final one, is swept and recorded; the steps between only
   // advance the motion.
   if(i%chunk!=0&&i!=steps)continue;
   Vector3 seg=p-last;float len=seg.magnitude;float tl=times[times.Count-1];
   if(len>1e-5f&&Sweep(last,seg/len,len,r,mask,kind,thing,out var h)){
    // The hit time is interpolated by how far along the segment the sphere stopped.
    Vector3 q=last+seg/len*h.distance;float tq=Mathf.Lerp(tl,t,h.distance/len);
    pts.Add(q);times.Add(tq);normal=h.normal.sqrMagnitude>1e-4f?h.normal.normalized:Vector3.up;
    rest=q;rested=true;
    // A surface too steep to stand on drops the thing straight down to what is below instead.
    if(normal.y<0.64f){Drop(q,tq,r,mask,kind,thing,pts,times,ref rest,ref normal);break;}}
   else{
    // Below the ground or roof under it: it lands there.
    float bottom=SwingCityBoxes.GroundHeightAt(p.x*U,p.z*U,(last.y+.5f)*U)/U+r;
    // frac is where the segment crosses the ground line. With last.y 2, p.y 0 and bottom 1.5 it is
    // 0.25. If the segment did not descend, frac is 1.
    if(p.y<bottom){
     float frac=last.y-p.y>1e-5f?Mathf.Clamp01((last.y-bottom)/(last.y-p.y)):1;
     Vector3 q=Vector3.Lerp(last,p,frac);q.y=bottom;
     pts.Add(q);times.Add(Mathf.Lerp(tl,t,frac));
     rest=q;normal=Vector3.up;rested=true;break;
    }
    // last moves only on recorded points, so the next sweep starts where this one ended.
    pts.Add(p);times.Add(t);last=p;
   }
  }
  // No landing within the time limit: the final sampled point stands as the rest point, and the
  // normal stays up.
  if(!rested)rest=p;
 }
 // How it ends when it hits a surface too steep to rest on: strung down to the ground below.
 void Drop(Vector3 c,float tc,float r,int mask,int kind,Transform thing,List<Vector3> pts,List<float> times,ref Vector3 rest,ref Vector3 normal){
  // The start is pushed 0.04 away from the wall along the horizontal part of its normal so that
  // the downward sweep does not begin inside it. The sweep searches at most 40 units down.
  Vector3 s=c+new Vector3(normal.x,0,normal.z).normalized*.04f;float fall=40;
  if(Sweep(s,Vector3.down,fall,r,mask,kind,thing,out var h))fall=h.distance;
  else{
   float g=SwingCityBoxes.GroundHeightAt(s.x*U,s.z*U,(s.y+.5f)*U)/U+r;
   fall=Mathf.Max(0,s.y-g);
  }
  // T is the time to fall that distance from a standstill. With fall 4.9 and gravity 9.81 it is
  // about 1 s. Eight points follow at equal time fractions.
  float gr=Mathf.Max(.1f,-Physics.gravity.y);float T=Mathf.Sqrt(2*fall/gr);
  for(int i=1;i<=8;i++){float fr=i/8f,tl=T*fr;pts.Add(s+Vector3.down*(.5f*gr*tl*tl));times.Add(tc+tl);}
  rest=s+Vector3.down*fall;
  // h is default when the sweep missed, so its null collider falls back to an up normal.
  normal=h.collider!=null&&h.normal.sqrMagnitude>1e-4f?h.normal.normalized:Vector3.up;
 }
 bool Sweep(Vector3 from,Vector3 dir,float len,float r,int mask,int kind,Transform thing,out RaycastHit hit){
  hit=default;
  // Results land in the shared _arcHits buffer, so n is at most its length.
  int n=Physics.SphereCastNonAlloc(from,r,dir,_arcHits,len,mask,QueryTriggerInteraction.Ignore);
  float best=float.MaxValue;bool hitAny=false;
  for(int i=0;i<n;i++){
   var h=_arcHits[i];
   if(Skip(h.collider,kind,thing))continue;
   // Already overlapping at the start: not a hit.
   if(h.distance<=0&&h.point==Vector3.zero)continue;
   // Keeps the nearest accepted hit.
   if(h.distance>=best)continue;best=h.distance;hit=h;hitAny=true;
  }
  return hitAny;
 }
 /// <summary>
 /// When it is off, or there are fewer than two points, all five lines are hidden, and nothing is
 /// built.
 /// </summary>
 void DrawLook(bool on,Vector3 from,bool hit,Vector3 at,Vector3 normal,float radius,int colour,float fuse01,int burst){
  if(!on||_arcPts.Count<2){if(_arc!=null&&_arc.enabled){_arc.enabled=false;_arcEdge.enabled=false;_ring.enabled=false;_ringEdge.enabled=false;_fuseRing.enabled=false;}return;}
  if(!EnsureArc())return;
  Camera cam=Camera.main;Vector3 eye=cam!=null?cam.transform.position:_arcPts[0];
  int n=_arcPts.Count;_arc.positionCount=n;_arcEdge.positionCount=n;
  for(int i=0;i<n;i++){_arc.SetPosition(i,_arcPts[i]);_arcEdge.SetPosition(i,_arcPts[i]);}
  // The width grows with the distance from the eye, so on screen the stroke keeps the same thickness along the whole arc.
  float d0=Vector3.Distance(eye,_arcPts[0]),d1=Vector3.Distance(eye,_arcPts[n-1]);
  _arc.startWidth=Mathf.Max(.006f,d0*ArcK);_arc.endWidth=Mathf.Max(.006f,d1*ArcK);
  _arcEdge.startWidth=_arc.startWidth*2.3f;_arcEdge.endWidth=_arc.endWidth*2.3f;
  // burst is an index into _arcPts, turned into a fraction of the arc. Burst 30 of 61 points gives
  // 0.5; a negative burst gives -1.
  float burstAt=burst>=0?(float)burst/Mathf.Max(1,n-1):-1;
  // _arcCounts holds the colour last painted; EnsureArc sets it to -1 on creation, so the first
  // call always paints.
  if(colour!=_arcCounts){_arcCounts=colour;PaintArc(colour,burstAt);}
  else if(colour==2)PaintArc(2,burstAt);
  _arc.enabled=true;_arcEdge.enabled=true;
  _ring.enabled=hit;_ringEdge.enabled=hit;
  if(hit){
   Vector3 nrm=normal.sqrMagnitude>1e-4f?normal.normalized:Vector3.up;
   float w=Mathf.Max(.008f,Vector3.Distance(eye,at)*ArcK*1.15f);
   Circle(_ring,at,nrm,radius,1,w);
   Circle(_ringEdge,at,nrm,radius,1,w*2.3f);
  }
  // The fuse ring: a partial ring at the landing for the fuse still left, or a whole red ring facing the eye where it bursts in the air.
  bool flaming=fuse01>=0||burst>=0;
  // The fuse ring shows only where a landing was hit and there is either a fuse or a burst.
  _fuseRing.enabled=hit&&flaming;
  if(_fuseRing.enabled){
   Vector3 fp=at,fn=normal.sqrMagnitude>1e-4f?normal.normalized:Vector3.up;
   float frad=radius*.62f,part=Mathf.Clamp01(fuse01);
   // A burst index outside the arc leaves the ring at the landing.
   if(burst>=0&&burst<n){
    fp=_arcPts[burst];fn=eye-fp;fn=fn.sqrMagnitude>1e-4f?fn.normalized:Vector3.up;
    frad=radius*.8f;part=1;
   }
   float w=Mathf.Max(.008f,Vector3.Distance(eye,fp)*ArcK*1.6f);
   // part is floored at 0.02 so an almost spent fuse still draws a sliver.
   Circle(_fuseRing,fp,fn,frad,Mathf.Max(.02f,part),w);
   // The fuse colour goes from red toward pale yellow as fuse01 rises and reaches pale yellow at
   // about 0.45.
   Color col=burst>=0?new Color(1,.22f,.12f,.95f):Color.Lerp(new Color(1,.25f,.12f,.95f),new Color(1,.93f,.6f,.95f),Mathf.Clamp01(fuse01*2.2f));
   _fuseRing.startColor=col;_fuseRing.endColor=col;
  }
 }
 static void Circle(LineRenderer lr,Vector3 c,Vector3 nrm,float rad,float part,float width){
  // u and v span the plane of the ring. Near-vertical normals cross with forward instead of up,
  // because a cross product with a nearly parallel vector would collapse.
  Vector3 u=Vector3.Cross(nrm,Mathf.Abs(nrm.y)<.9f?Vector3.up:Vector3.forward).normalized,v=Vector3.Cross(nrm,u);
  // A partial ring gets RingPts·part rounded up, plus one point, so both ends are drawn; at least
  // 2.
  bool whole=part>=.999f;int n=whole?RingPts:Mathf.Max(2,Mathf.CeilToInt(RingPts*part)+1);
  // A looped line closes itself, so its points span one step less than the full turn.
  lr.loop=whole;lr.positionCount=n;
  float sweep=whole?2*Mathf.PI*(n-1)/n:2*Mathf.PI*part;
  // Angles start at π/2, which lies along v, and decrease, so a partial ring runs clockwise from
  // the top.
  for(int i=0;i<n;i++){float a=Mathf.PI/2-(whole?i*2*Mathf.PI/n:sweep*i/(n-1));
   // Each point is lifted 0.03 along the normal so the ring sits just off the surface.
   lr.SetPosition(i,c+nrm*.03f+(u*Mathf.Cos(a)+v*Mathf.Sin(a))*rad);}
  lr.startWidth=width;lr.endWidth=width;
 }
 // Applied on a colour change only, and every frame for a grenade.
 // burst01 >= 0 turns a grenade's arc red from its burst point on.
 void PaintArc(int colour,float burst01){
  // Green when it lands on a body, amber otherwise.
  Color bc=colour==1?new Color(.45f,1f,.55f,.96f):new Color(1f,.84f,.38f,.96f);Color wc=new Color(1f,.24f,.12f,.96f);
  var grad=new Gradient();
  // The burst fraction is clamped to 0.02–0.98 so the red key at f+0.01 stays after the last base
  // key and within 0–1. The alpha fades in from 0.35 over the first 6% of the arc.
  if(colour==2&&burst01>=0){
   float f=Mathf.Clamp(burst01,.02f,.98f);
   grad.SetKeys(new[]{new GradientColorKey(bc,0),new GradientColorKey(bc,f),
    new GradientColorKey(wc,Mathf.Min(1,f+.01f)),new GradientColorKey(wc,1)},
    new[]{new GradientAlphaKey(.35f,0),new GradientAlphaKey(.96f,.06f),new GradientAlphaKey(.96f,1)});
  }else{
   grad.SetKeys(new[]{new GradientColorKey(bc,0),new GradientColorKey(bc,1)},
    new[]{new GradientAlphaKey(.35f,0),new GradientAlphaKey(.96f,.06f),new GradientAlphaKey(.96f,1)});
  }
  _arc.colorGradient=grad;
  // The landing ring is red for a grenade and takes the arc colour otherwise.
  var ringc=colour==2?wc:bc;
  _ring.startColor=ringc;_ring.endColor=ringc;
 }
 /// <summary>
 /// Returns false without a main camera. Otherwise it builds all five lines once, sharing one
 /// material, with the edges at sort order 0, the arc and ring at 2 and the fuse at 3.
 /// </summary>
 bool EnsureArc(){
  Camera cam=Camera.main;if(cam==null)return false;
  if(_arc==null){
   if(_arcMat==null)_arcMat=SwingLairKit.Fade("Throw arc",null,3100);
   Color edge=new Color(0,0,0,.42f);
   _arcEdge=MakeArcLine("Throw arc edge",_arcMat,false,0,edge);// under the trajectory: its black outset
   _arc=MakeArcLine("Throw arc",_arcMat,false,2,new Color(1f,.84f,.38f,.96f));
   _ringEdge=MakeArcLine("Throw lands edge",_arcMat,true,0,edge);
   _ring=MakeArcLine("Throw lands",_arcMat,true,2,new Color(1f,.84f,.38f,.96f));
   _fuseRing=MakeArcLine("Throw fuse",_arcMat,false,3,new Color(1f,.93f,.6f,.95f));// drawn over the rest
   _arcCounts=-1;
  }
  // Kept under the live camera, checked every frame in case the main camera changes.
  if(_arc.transform.parent!=cam.transform)foreach(var l in new[]{_arc,_arcEdge,_ring,_ringEdge,_fuseRing})
   l.transform.SetParent(cam.transform,false);
  return true;
 }
 /// <summary>
 /// Lines draw in world space, so parenting them to the camera does not move their points. They
 /// start disabled.
 /// </summary>
 static LineRenderer MakeArcLine(string name,Material m,bool loop,int order,Color c){
  var go=new GameObject(name);var lr=go.AddComponent<LineRenderer>();
  lr.useWorldSpace=true;lr.loop=loop;lr.sharedMaterial=m;
  lr.widthMultiplier=1;lr.numCapVertices=3;lr.numCornerVertices=2;lr.alignment=LineAlignment.View;
  lr.sortingOrder=order;
  // A flat line: no shadows, no probes.
  lr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;lr.receiveShadows=false;
  lr.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;lr.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
  lr.startColor=c;lr.endColor=c;lr.enabled=false;return lr;
 }
 /// <summary>
 /// Matches Key by reference and returns null when no flight holds it.
 /// </summary>
 Flight FlightOf(object key){
  for(int i=0;i<_flights.Count;i++)if(_flights[i].who.Key==key)return _flights[i];
  return null;
 }
 bool Flies(SwingActor a){
  for(int i=0;i<_flights.Count;i++)if(_flights[i].who.actor==a)return true;
  return false;
 }
 /// <summary>
 /// True only for a flight he threw that has not yet touched the floor or killed its body.
 /// </summary>
 internal static bool AwaitingThrowLanding(SwingBystanders.Civ civ){
  Flight f=_it!=null?_it.FlightOf(civ):null;
  return f!=null&&f.his&&!f.onFloor&&!f.killed;
 }
 /// <summary>
 /// Each kind of person stays valid only while it is uncarried and limp: a civilian in the
 /// "ragdoll" state, an opponent ragdolled or dead and not removed, an actor heaved or down.
 /// </summary>
 bool FlightValid(Flight f){
  Person w=f.who;
  if(w.civ!=null){var c=w.civ;return c.root!=null&&c.root.gameObject.activeInHierarchy&&c.rag!=null&&!c.carried&&c.state=="ragdoll";}
  if(w.opp!=null){var o=w.opp;return !SwingOpponentDirector.Off(o)&&!o.corpseRemoved&&!o.carried&&(o.state=="ragdoll"||o.state=="dead");}
  if(w.actor!=null&&(w.actor.Heaved||w.actor.Down))return !w.actor.Carried;
  return false;
 }
 void StepFlights(float dt){
  // The walk goes backwards so RemoveAt does not skip the next flight.
  for(int i=_flights.Count-1;i>=0;i--){
   Flight f=_flights[i];
   if(!FlightValid(f)){Calm(f);_flights.RemoveAt(i);continue;}
   f.t+=dt;
   Vector3 c=(f.who.PelvisM+f.who.ChestM)*.5f;float over=OverGround(c);
   if(!f.high&&over>=GrabHeight)f.high=true;
   f.peakY=Mathf.Max(f.peakY,c.y);f.topY=Mathf.Max(f.topY,c.y);
   // Velocity is the change of the pelvis–chest midpoint over dt; it is zero on the first tick.
   Vector3 v=f.haveLast?(c-f.last)/dt:Vector3.zero;
   bool his=f.his&&f.who.civ!=null;
   // His thrown civilians use the ragdoll's grounded flag; other bodies count as down below 0.7
   // over the ground.
   bool down=his?f.who.civ.rag.Grounded:over<.7f;
   if(his&&down&&!f.onFloor&&f.haveLast)Impact(f,c,v,f.haveV?f.lastV:v,over,true);
   else if(f.haveV&&f.t>.05f){
    // The change of speed beyond what gravity did: a hit.
    Vector3 jolt=v-f.lastV;jolt.y+=G*dt;
    // A body falling at 5 and then stopped has a jolt above 5 once the gravity term is added, over
    // the 4 threshold.
    if(jolt.magnitude>4)Impact(f,c,v,f.lastV,over,down);
   }
   if(f.haveLast&&f.t>.05f){
    float fall=-v.y;
    // fallMax holds the fastest fall so far. When falling slows below GaspAfter, the fall ends,
    // and a grounded body whose fall reached 4 or more is judged at that speed.
    if(fall>f.fallMax)f.fallMax=fall;
    else if(fall<GaspAfter&&f.fallMax>0&&(!his||down||f.who.Brain.Gripping)){
     if(down&&f.fallMax>=4)Impact(f,c,v,new Vector3(v.x,-f.fallMax,v.z),over,true);
     // Gripping restarts the drop height from the current point.
     if(his&&f.who.Brain.Gripping)f.peakY=c.y;
     f.fallMax=0;
    }
   }
   f.onFloor=down;
   if(f.his&&f.haveLast)Sweep(f,f.last,c,v);
   Reach(f,c,v,over);
   if(v.magnitude<GaspAfter&&over<1.2f)f.still+=dt;else f.still=0;
   // The flight ends when it has been still for 0.5 s, or is low and not falling fast after 8 s,
   // or exceeds AirMax. A civilian he threw must also be down or killed first.
   if((!his||down||f.killed)&&(f.still>.5f||f.t>8&&over<GrabHeight&&-v.y<4||f.t>AirMax)){
    Done(f,c,v);_flights.RemoveAt(i);continue;
   }
   if(f.haveLast){f.lastV=v;f.haveV=true;}
   f.last=c;f.haveLast=true;
  }
 }
 void Impact(Flight f,Vector3 p,Vector3 v,Vector3 was,float over,bool ground){
  // Severity combines the upward jolt, or on the ground at least the free-fall speed of the drop,
  // with the sideways change, scaled by 0.6 on the ground. With up 6 and across 8 it is 10; water
  // halves it.
  float jolt=Mathf.Max(0,v.y-was.y),drop=Mathf.Max(0,f.peakY-p.y),fell=f.fallMax;
  float up=jolt;
  if(ground)up=Mathf.Max(up,Mathf.Sqrt(2*G*drop));
  Vector3 side=new Vector3(v.x-was.x,0,v.z-was.z);
  float across=side.magnitude*(ground?.6f:1);
  float sevWas=Mathf.Sqrt(up*up+across*across);
  // sevWas is kept from before the fall speed is counted, so the log can show whether counting it
  // crossed a threshold.
  if(ground){up=Mathf.Max(up,fell);f.fallMax=0;}
  float sev=Mathf.Sqrt(up*up+across*across);
  bool wet=OverWater(p);
  if(wet){sev*=.5f;sevWas*=.5f;}
  if(ground||!f.his||f.who.civ==null)f.peakY=p.y;
  bool lethal=sev>=LethalImpact;
  // Only his throws count. A body already hurt by this fall counts again only when the new hit is
  // lethal.
  bool counts=f.his&&sev>=HurtImpact&&!f.killed&&(!f.hurt||lethal);
  if(counts||ground&&!f.said)SayLanding(f,p,over,ground,wet,sev,sevWas,fell,drop,jolt,counts,lethal);
  if(!counts)return;
  Vector3 dir=new Vector3(was.x,0,was.z);dir=dir.sqrMagnitude>1e-4f?dir.normalized:Vector3.forward;
  // The counter is lowered in finally, so an exception in Landing cannot leave it raised.
  SwingSfx.QuietPeople++;
  try{Landing(f,sev,lethal,p,dir);}
  finally{SwingSfx.QuietPeople--;}
  SwingBodyImpacts.Verdict(f.who.Brain,f.who.Key,lethal,sev,p);
  f.hurt=true;
  if(lethal)f.killed=true;
 }
 void Landing(Flight f,float sev,bool lethal,Vector3 at,Vector3 dir){
  Person w=f.who;
  if(w.civ!=null){
   var c=w.civ;if(c.isDead)return;
   if(lethal){
    c.isDead=true;c.downT=30;
    if(c.rag!=null)c.rag.Brain.alive=false;
    SwingCarGore.Blow(c,dir,Mathf.Max(1,sev/Mathf.Max(.1f,LethalImpact)));
    SwingSfx.PersonHit(c,at,true,false,true,c.woman,false);
    SwingBystanders.ByHim(c,true,1,"innocent killed",at);
   }else{
    c.downT=Mathf.Max(c.downT,2.4f);
    SwingSfx.PersonHit(c,at,false,false,true,c.woman,false);
    SwingBystanders.ByHim(c,false,.3f,"innocent hurt",at);
   }
   SwingBystanders.TriggerAlert(c.pos.x,c.pos.z,1.7f,.8f);
   return;
  }
  if(w.opp!=null){
   var o=w.opp;if(o.Dead)return;
   o.cd=0;
   // Non-lethal damage scales between the thresholds. If they were 6 and 12, severity 9 would give
   // 0.5.
   float share=lethal?99:Mathf.Clamp01((sev-HurtImpact)/Mathf.Max(.1f,LethalImpact-HurtImpact));
   SwingOpponentDamage.Hit(o,dir.x,dir.z,4,0,null,share*100*SwingOpponentDamage.Toughness,false,-1,false,false);
   return;
  }
  SwingActor a=w.actor;
  if(a==null)return;
  // The lethal scale is severity over LethalImpact, clamped to 1–2.5.
  if(lethal){a.Landed(true,at,dir,Mathf.Clamp(sev/Mathf.Max(.1f,LethalImpact),1,2.5f));return;}
  if(!a.Down&&!SwingJobs.Excused(a))SwingMorality.Harm(SwingMorality.Who.Defenceless,.3f,"innocent hurt",at,false,false,false);
 }
 void SayLanding(Flight f,Vector3 p,float over,bool ground,bool wet,float sev,float sevWas,float fell,float drop,float jolt,bool counts,bool lethal){
  // Marking it said keeps Done from logging this flight again.
  f.said=true;
  string what,why;
  if(counts){
   bool splat=lethal&&SwingBreakable.GoreOn&&f.who.civ!=null;
   what=lethal?(splat?string.Format("dead, splat x{0:0.0}",Mathf.Max(1,sev/Mathf.Max(.1f,LethalImpact))):"dead"):"hurt";
   why=lethal?string.Format("{0:0.0} is lethal {1:0.#} or over",sev,LethalImpact)
    :string.Format("{0:0.0} is hurt {1:0.#} or over, under lethal {2:0.#}",sev,HurtImpact,LethalImpact);
  }else{
   what="nothing";
   why=!f.his?string.Format("not thrown by his hand: only a body he threw is hurt by its landing ({0:0.0} would have {1})",sev,sev>=LethalImpact?"killed":sev>=HurtImpact?"hurt":"done nothing")
    :f.killed?"already dead of this fall"
    :f.hurt?string.Format("already hurt by this fall, and {0:0.0} is under lethal {1:0.#}",sev,LethalImpact)
    :string.Format("{0:0.0} is under hurt {1:0.#}",sev,HurtImpact);
  }
  float freeFall=Mathf.Sqrt(2*G*drop);
  // Names the largest cause: the fall speed, the jolt, or the free-fall speed of the drop.
  string by=ground?(fell>=freeFall&&fell>=jolt?"the speed of the fall":jolt>=freeFall?"the hit itself":string.Format("the {0:0.0} m drop",drop)):"the hit itself, in the air";
  // Set when counting fallMax moved severity across either threshold.
  bool ruleChanged=(sevWas>=LethalImpact)!=(sev>=LethalImpact)||(sevWas>=HurtImpact)!=(sev>=HurtImpact);
  Debug.Log(string.Format("[SWING] landing · {0} {1}, {2:0.0} m, ",Name(f.who),f.how??"fell (nobody's throw)",Mathf.Max(0,f.topY-p.y))
   +string.Format("{0:0.0} m/s{1}{2}: {3} ({4}; by {5}",Mathf.Max(fell,jolt),ground?"":string.Format(" into something {0:0.0} m up",over),wet?" into water (halved)":"",what,why,by)
   +(ruleChanged?string.Format("; the rule before 11-25 read {0:0.0}: {1}",sevWas,sevWas>=LethalImpact?"dead":sevWas>=HurtImpact?"hurt":"nothing"):"")
   +")");
 }
 void Done(Flight f,Vector3 p,Vector3 v){
  // Logs only flights that were never judged and dropped more than GaspAfter from their top.
  if(!f.said&&f.topY-p.y>GaspAfter){
   f.said=true;
   Debug.Log(string.Format("[SWING] landing · {0} {1}, {2:0.0} m, {3:0.0} m/s: nothing ",Name(f.who),f.how??"fell (nobody's throw)",Mathf.Max(0,f.topY-p.y),f.fallMax)
    +"(no landing was judged: "+(f.t>8?string.Format("the watch ended after {0:0} s, {1:0.0} m over the ground",f.t,OverGround(p)):"he came to rest with no hit over 4 m/s")+")");
  }
  Calm(f);
  SwingActor a=f.who.actor;
  // A heaved actor that survived gets a non-lethal landing at its final point.
  if(a!=null&&a.Heaved&&!f.killed)a.Landed(false,p,Vector3.forward,0);
 }
 static void Calm(Flight f){
  var b=f.who.Brain;if(b==null)return;
  b.reachAt=null;b.coverHead=false;
 }
 /// <summary>
 /// Water means inside the pond or not on land, tested in scaled coordinates.
 /// </summary>
 static bool OverWater(Vector3 m){
  float x=m.x*U,z=m.z*U;
  return SwingCentralPark.IsInPond(x,z)||!SwingOcean.IsLand(x,z);
 }
}
}
