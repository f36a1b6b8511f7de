/*
 * Dresses the dam's three corridors for the escape, drives the door-5 glow and the hall's
 * shark-fin sound each frame, and builds the yard's placement points on demand. CorridorsEscape
 * and CorrAsBuilt reset the corridor fade values and tube flags, redressing only when something
 * actually changed. StepHallEscape runs per frame and moves those fades toward their targets.
 * Every Yard property calls YardPoints, which runs YardMake on first use and caches the result
 * against _root, _o and _rot, so moving or turning the dam rebuilds it.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.Rendering;
namespace Swing.UnityPort{
public sealed partial class SwingDam:MonoBehaviour
{
 /// <summary>
 /// Puts all three corridors back to full (1) with no fade running and clears every tube's burst
 /// and off flags; door 5's glow goes dark even when nothing else changed.
 /// </summary>
 static void CorrAsBuilt(){// the corridors dressed as built
  bool changed=false;
  for(int k=0;k<3;k++)
  {
   if(_corrK[k]!=1f||_corrKTo[k]!=1f||_corrMost[k]!=0||_corrLook[k]!=0)changed=true;
   _corrK[k]=_corrKTo[k]=1f; _corrKRate[k]=0f; _corrMost[k]=0;
  }
  for(int t=0;t<_corrTubes.Count;t++)
  {
   CorrTube u=_corrTubes[t]; if(u.burst||u.off)changed=true; u.burst=u.off=false;
  }
  // Redressing and pooling happen only if some value differed, so repeated calls cost nothing.
  if(changed){for(int k=0;k<3;k++)CorrDress(k);PoolNow();}
  Door5Glow(false,false);// the light only lives while the burst sits
 }
 public static bool CorridorsEscapeOn=>_corrEscape;
 public static void CorridorsEscape(bool on){
        if(!Built)on=false;
  // Switching off always restores the corridors, even when already off, so a half-finished fade
  // cannot outlast the escape.
  if(!on)CorrAsBuilt();
  if(_corrEscape==on)return;_corrEscape=on;PoolNow();
  Debug.Log("[SWING] dam · the corridors "+(on?"dressed for the way out: one beacon's light a room (corridor B's at the ramp's foot), one shadow in corridor A":"as built"));
 }
 static void Door5GlowPieces(Transform g,float u0,float u1,float h,float v)
 {
        // The material is made once and reused by every later build; Door5Colour rewrites its
        // colours.
        if(_d5Mat==null)_d5Mat=Glow("DamDoor5Glow",D5White*0.6f,D5White*3f,0.3f);
  _d5=Group("Door 5 glow~nomerge",g);
  Deco(_d5,"Door 5 glow jamb",_d5Mat,new Vector3(u0,G,v-0.03f),new Vector3(u0+0.03f,G+h,v-0.002f));
  Deco(_d5,"Door 5 glow jamb",_d5Mat,new Vector3(u1-0.03f,G,v-0.03f),new Vector3(u1,G+h,v-0.002f));
  Deco(_d5,"Door 5 glow head",_d5Mat,new Vector3(u0+0.03f,G+h-0.03f,v-0.03f),new Vector3(u1-0.03f,G+h,v-0.002f));
  var o=new GameObject("Door 5 glow light");o.transform.SetParent(_d5,false);
  o.transform.localPosition=new Vector3((u0+u1)*0.5f,BayTop,v-0.6f);
  _d5Light=o.AddComponent<Light>();_d5Light.type=LightType.Point;_d5Light.range=5;_d5Light.intensity=1.1f;
  _d5Light.color=D5White;_d5Light.shadows=LightShadows.None;
  // The glow starts hidden, and phase -1 matches no real phase, so the first Door5Colour call
  // always writes colours.
  _d5.gameObject.SetActive(false);_d5On=_d5Police=false;_d5Phase=-1;
 }
 public static void Door5Glow(bool on,bool police)
 {if(!Built||_d5==null)on=false;
  _d5On=on;_d5Police=on&&police;_d5Phase=-1;
  if(_d5!=null&&_d5.gameObject.activeSelf!=on)_d5.gameObject.SetActive(on);
  if(on)Door5Colour();
 }
 static void Door5Colour()
 {int ph=_d5Police?((int)(Time.unscaledTime*2f)&1):2;if(ph==_d5Phase)return;_d5Phase=ph;
  var c=ph==2?D5White:ph==0?D5Red:D5Blue;
  if(_d5Mat!=null){_d5Mat.color=c*0.6f;_d5Mat.SetColor("_EmissionColor",c*3f);}
  if(_d5Light!=null)_d5Light.color=c;
 }
 public static bool InCorridors(Vector3 world)
 {if(!Built)return false;var p=Loc(world);if(p.y<-0.8816568f||p.y>7.1183434f)return false;
  float t1Z1=33.5f;
  if(p.x>27.4f&&p.x<33.2f&&p.z>1.7f&&p.z<29.300001f)return true;
  if(p.x>-14.6f&&p.x<33.2f&&p.z>24f&&p.z<t1Z1)return true;
  return p.x>-34.4f&&p.x<-13.9f&&p.z>24f&&p.z<36.1f;
 }
 static void StepCorridors()
 {if(_d5On&&_d5Police)Door5Colour();// the burst light flashes red/blue
  float dt=Time.unscaledDeltaTime;
  for(int k=0;k<3;k++)if(_corrK[k]!=_corrKTo[k])
  {_corrK[k]=_corrKRate[k]>0f?Mathf.MoveTowards(_corrK[k],_corrKTo[k],_corrKRate[k]*dt):_corrKTo[k];
   // Three looks: 0 at 0.99 or above, 1 in between, 2 at 0.01 or below; the corridor is redressed
   // only when the look changes.
   float v=_corrK[k];int look=v<=0.01f?2:(v<0.99f?1:0);
   if(look!=_corrLook[k])CorrDress(k);PoolNow();
  }
 }
 static void StepHallEscape(Vector3 me,float dt)
 {
  // These steps run even while the hall escape is off; only the rest depends on _hallEscape.
  StepCorridors();
  StepShotFittings();StepPitShark(me);
  if(!_hallEscape)return;
  StepFins(dt);
  // The block pulses between 0.9 and 1.1 scale at 7 radians a second of game time.
  if(_hallBlockT!=null)_hallBlockT.localScale=Vector3.one*(1f+0.1f*Mathf.Sin(Time.time*7f));
  if(_hallBloods.Count>0)StepBlood();
  var p=Loc(me);
  bool inFin=_finDepth<0.2f&&Mathf.Abs(p.x)<HallU&&p.z>0&&p.z<HallN&&p.y>0f&&p.y<19.4f&&_fins[0]!=null&&_fins[1]!=null;
  if(inFin)
  {var a=_fins[0].position;var b=_fins[1].position;var src=((a-me).sqrMagnitude<(b-me).sqrMagnitude)?a:b;
   SwingSfx.LoopAt("shark_fin_loop",SchBaitLen,src,ROut,1f,3f);_finLoop=true;
  }else if(_finLoop){SwingSfx.LoopAt("shark_fin_loop",0f,null,MegY1,1f,3f);_finLoop=false;}
 }
 /// <summary>
 /// Each getter triggers a lazy (re)build; when the dam isn't built, values are whatever was last
 /// stored.
 /// </summary>
 public static bool YardReady=>YardPoints();
 public static Vector3 YardStart{get{YardPoints();return _yStart;}}
 public static float YardStartYaw{get{YardPoints();return _yStartYaw;}}
 public static Vector3 YardDoor{get{YardPoints();return _yDoor;}}
 public static Vector3 YardDoorOut{get{YardPoints();return _yDoorOut;}}
 public static float YardRevealYaw{get{YardPoints();return _yRevealYaw;}}
 /// <summary>
 /// Accepts slots 0 to 3; YardTruckStart and YardTruckPath accept only 2 and 3.
 /// </summary>
 public static bool YardTruck(int i,out Vector3 at,out float yaw){at=default;yaw=0f;if(!YardPoints()||i<0||i>3)return false;at=_yTruck[i];yaw=_yTruckYaw[i];return true;}
 public static bool YardTruckStart(int i,out Vector3 at,out float yaw){at=default;yaw=0f;if(!YardPoints()||i<2||i>3)return false;at=_yTruckStart[i];yaw=_yTruckStartYaw[i];return true;}
 /// <summary>
 /// The lists handed out are the same instances that a rebuild clears and refills.
 /// </summary>
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardRank{get{YardPoints();return _yRank;}}
 public static float YardRankYaw{get{YardPoints();return _yRankYaw;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardFar{get{YardPoints();return _yFar;}}
 public static float YardFarYaw{get{YardPoints();return _yFarYaw;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardSwat{get{YardPoints();return _ySwat;}}
 public static float YardSwatYaw{get{YardPoints();return _ySwatYaw;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardColumn{get{YardPoints();return _yCol;}}
 public static float YardColumnYaw{get{YardPoints();return _yColYaw;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardColumnPath{get{YardPoints();return _yColPath;}}
 public static float YardColumnGate{get{YardPoints();return _yColGate;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardArrivals{get{YardPoints();return _yArrive;}}
 public static System.Collections.Generic.IReadOnlyList<Vector3> YardTruckPath(int i){if(!YardPoints()||i<2||i>3)return null;return _yTruckPath[i];}

 static Vector3 YP(float u,float v){return W(u,G,v);}
 /// <summary>
 /// Feeds the bearing's sine and cosine as x and z, so 90 degrees gives (1,0) and 0 gives (0,1).
 /// </summary>
 static float YBearing(float degrees){
  return YawL(Mathf.Sin(degrees*Mathf.Deg2Rad),Mathf.Cos(degrees*Mathf.Deg2Rad));
 }
 static void YardForget()
 {
  _yardOk=false;_yardFor=null;
        _yRank.Clear();_yFar.Clear();_ySwat.Clear();_yCol.Clear();_yColPath.Clear();_yArrive.Clear();
        _yTruckPath[2].Clear();_yTruckPath[3].Clear();
 }
 /// <summary>
 /// Runs before the first scene loads, so cached points from an earlier play session are cleared.
 /// </summary>
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
 static void YardFresh(){YardForget();}
 static bool YardPoints()
 {
        if(!Built){
   if(_yardOk||_yRank.Count>0)YardForget();return false;
  }
  // The cache is valid only while root, origin and rotation all match the build.
  if(_yardOk&&_yardFor==_root&&_yardO==_o&&_yardRot==_rot)return true;
  YardForget();
  try{YardMake();_yardOk=true;_yardFor=_root;_yardO=_o;_yardRot=_rot;}
  catch(System.Exception e){YardForget();Debug.LogError("[SWING] army · the yard's points threw: "+e);}
  return _yardOk;
 }
 static bool YardPost(ref float u,ref float v)
 {
  if(OpenGround(u,v,ShaftT))return true;
   // Tries rings of radius 0.5, 1 and 1.5 at eight points 45 degrees apart, starting toward +v;
   // r=2, k=2 tries (u+1, v).
   for(int r=1;r<=3;r++)for(int k=0;k<8;k++)
   {float a=k*Mathf.PI*0.25f;float x=Mathf.Sin(a)*0.5f*r,z=Mathf.Cos(a)*0.5f*r;
    if(OpenGround(u+x,v+z,ShaftT)){u+=x;v+=z;return true;}// the first free ring around it
   }
   // On failure u and v stay as given.
   return false;}
 static void YardMake()
 {
  int moved=0,bad=0;
  void Post(List<Vector3> into,float u,float v)
  {float u0=u,v0=v;if(!YardPost(ref u,ref v))bad++;else if(u!=u0||v!=v0)moved++;into.Add(YP(u,v));}
  _yStart=YP(YDoorU,29.7f);_yStartYaw=YawL(0,1);// toward the gate
  _yDoor=YP(YDoorU,YDoorFaceV);_yDoorOut=Dir(Vector3.forward);_yDoorOut.y=0f;_yDoorOut.Normalize();
  _yRevealYaw=YBearing(SndPassNear);
  // Dividing by 11 puts the first and last of the 12 posts exactly on YRankU0 and YRankU1.
  for(int i=0;i<12;i++)Post(_yRank,Mathf.Lerp(YRankU0,YRankU1,i/11f),YRankV);
  _yRankYaw=YawL(0,-1);
  // Each YFarU entry gets two files 1.2 apart and six rows 1.2 apart centred on v=43, so v runs 40
  // to 46 and each entry adds 12 posts.
  for(int k=0;k<YFarU.Length;k++)for(int s=0;s<2;s++)for(int h=0;h<6;h++)
   Post(_yFar,YFarU[k]+(s==0?0.5f:-0.5f)*1.2f,43f+(h-2.5f)*1.2f);
  _yFarYaw=YawL(YDoorU-(YFarU[0]+YFarU[YFarU.Length-1]) * 0.5f,-7);
  // Five rows from v=37 to 43 in steps of 1.5, each with a front and a back post.
  for(int s=0;s<5;s++)for(int f=0;f<2;f++)
   Post(_ySwat,f==0?YSwatFront:YSwatBack,Mathf.Lerp(37f,43f,s/4f));
  _ySwatYaw=YawL(-1,0);
  float colV=Mathf.Max(Loc(BridgeIslandEnd).z,60.14f);
  // Four files at 1.2 spacing (offsets −1.8 to +1.8) and six ranks; these posts skip the
  // open-ground check.
  for(int i=0;i<6;i++)for(int k=0;k<4;k++)_yCol.Add(YP(-10.34f+(k-1.5f)*1.2f,colV+i*YColRank));
  _yColYaw=YawL(0,-1);
  _yColPath.Add(YP(-10.34f,colV));_yColPath.Add(YP(-10.34f,52.14f));_yColPath.Add(YP(-10.34f,44.6f));
  // The logged road length adds 52.14 − 44.6 = 7.54 to this, giving the path's total run colV −
  // 44.6.
  _yColGate=colV-52.14f;
  var bay=Loc(VanBay);float t1Deg=133f;float t1Rad=t1Deg*Mathf.Deg2Rad;
  float du=YMastU-bay.x,dv=YMastV-bay.z;
  // Rotates the mast's offset from the bay into the bay's 133-degree frame; if it falls in that
  // box, truck 0 keeps the bay's own heading.
  float across=du*Mathf.Cos(t1Rad)-dv*Mathf.Sin(t1Rad),along=du*Mathf.Sin(t1Rad)+dv*Mathf.Cos(t1Rad);
  bool mastOnBay=Mathf.Abs(across)<1.7721894f&&along>-3.9023666f&&along<3.2218933f;
  _yTruck[0]=YP(bay.x,bay.z);_yTruckYaw[0]=mastOnBay?VanBayYaw:YBearing(t1Deg);
  _yTruck[1]=YP(YT2U,YT2V);_yTruckYaw[1]=YBearing(189f);
  _yTruck[2]=YP(YT3U,YT3V);_yTruckYaw[2]=YBearing(90f);
  _yTruck[3]=YP(YT4U,YT4V);_yTruckYaw[3]=YBearing(90f);
  _yTruckStart[2]=YP(-12.190001f,YStartV);_yTruckStartYaw[2]=YawL(0,-1);
  _yTruckStart[3]=YP(-8.49f,YStartV);_yTruckStartYaw[3]=YawL(0,-1);
  YardWayIn(_yTruckPath[2],-12.190001f,72f,ShowHushCaseS,YT3U,YT3V,2f);
  YardWayIn(_yTruckPath[3],-8.49f,70f,54f,YT4U,YT4V,YT4R);
  // Arrival points are nudged like posts, but failures are not counted.
  float au=-10.04f,av=32.6f;YardPost(ref au,ref av);_yArrive.Add(YP(au,av));
  au=12.1f;av=LiftBV;YardPost(ref au,ref av);_yArrive.Add(YP(au,av));
  au=-104.41f;av=40f;YardPost(ref au,ref av);_yArrive.Add(YP(au,av));
  Debug.Log(string.Format("[SWING] army · the yard's points: rank {0}, far {1}, swat {2}, column {3} ",_yRank.Count,_yFar.Count,_ySwat.Count,_yCol.Count)
   +string.Format("(its road {0:0} m, the wall's line at {1:0.0} m), T1 at {2}, ",_yColGate+7.540001f,_yColGate,mastOnBay?"the bay's own heading (the mast)":"133")
   +string.Format("the carriers' ways {0:0} m and {1:0} m",YardLen(_yTruckPath[2]),YardLen(_yTruckPath[3]))
   +(moved>0?string.Format(", {0} posts stepped clear of something built",moved):"")
   +(bad>0?string.Format(", {0} POSTS NOT ON OPEN GROUND",bad):""));
 }
 static void YardWayIn(List<Vector3> into,float laneU,float ease0,float ease1,float slotU,float slotV,float r)
 {into.Clear();
  float endU=slotU-r,turnV=slotV+r;
  // The straight run steps down from YStartV by 2 m; u eases from laneU to endU by smoothstep
  // while v passes from ease0 to ease1.
  for(float v=YStartV;v>turnV+0.05f;v-=2f)
  {float t=Mathf.Clamp01(Mathf.InverseLerp(ease0,ease1,v));t=t*t*(3f-2f*t);into.Add(YP(Mathf.Lerp(laneU,endU,t),v));}
  // The quarter arc starts at (endU, turnV) and reaches (slotU, slotV) only when the step divides
  // 90.
  for(int d=0;d<=90;d+=PaneCracksMost)
  {float a=d*Mathf.Deg2Rad;into.Add(YP(slotU-Mathf.Cos(a)*r,turnV-Mathf.Sin(a)*r));}
 }
 /// <summary>
 /// Sums segment lengths; an empty or one-point path gives 0.
 /// </summary>
 static float YardLen(List<Vector3> path){float L=0f;for(int i=1;i<path.Count;i++)L+=Vector3.Distance(path[i-1],path[i]);return L;}
 float _lookedAt=-10f,_ae0=-1f;
}
}
