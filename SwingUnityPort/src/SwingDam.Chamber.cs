/*
 * Builds the dam's round chamber at load time: a floor disc, painted rings, the core stack with
 * its crystal cradle and receiver socket, cable trunking, wall ribs and band, coil hangers,
 * lights, vents, loose props, signs and a two-leaf door. Positions are worked out in the chamber
 * group's local space, and W turns the ones other code needs into world points. These go into
 * shared statics such as ChamberFloorY, JewelCentre, JewelPath, SocketStands, ArcPoints,
 * FireVents, LooseProps and _propHome. Each shared list is cleared before it is filled, so it
 * holds only this build's entries. Loose wraps each prop builder with a fitted box collider and a
 * kinematic rigidbody, and records the prop's starting pose.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort {
  public sealed partial class SwingDam : MonoBehaviour {
    private static void Chamber() {
      var chamT = Group("Chamber", _in);
      // Every height below is an offset from cFl, the chamber floor, which sits 0.012 above G.
      var cFl=G+0.012f;
      ChamberFloorY=W(0f,cFl,0f).y;
      ChamberCentre=W(Tc.x,cFl,Tc.y);
      var flB=new MeshB{uvScale=0.5f};
      // The floor is a fan of 64 triangles about the centre, each spanning 5.625 degrees (s=0
      // covers 0 to 5.625), out to radius 14.48, which reaches under the wall band at 14.32 to
      // 14.5.
      for(int s=0;s<64;s++){float a0=s*360f/64f,a1=(s+1)*360f/64f;
        flB.Tri(new Vector3(Tc.x,cFl,Tc.y),OnRing(a0,14.48f,cFl),OnRing(a1,14.48f,cFl),Vector3.up);}
      MeshPiece(chamT,"Chamber floor",_floorChamber,flB.Build("DamChamberFloor"),false,true);
      // Both rings are raised 0.006 above the floor so they draw over it rather than in it.
      MeshPiece(chamT,"Core hazard ring",_hazard,Annulus(Tc.x,Tc.y,2.85f,3.15f,cFl+0.006f,0.004f,null,7.5f,"DamCoreRing"),false,false);
      MeshPiece(chamT,"Red ring",_paintRed,Annulus(Tc.x,Tc.y,6.5f,6.62f,cFl+0.006f,0.004f,null,7.5f,"DamRedRing"),false,false);
      // Euler(90,-90,0) lays the text flat on the floor, 4.4 out along +x from the centre.
      TextTurned(chamT,"NO STANDING INSIDE THE RING",new Vector3(Tc.x+4.4f,cFl+0.008f,Tc.y),Quaternion.Euler(90,-90,0),0.22f,new Color(.85f,.12f,.1f),TextAnchor.MiddleCenter);
      // The core plinth, its body ringed with copper coils.
      var coreT=Group("The core",chamT);
      // Each piece starts where the one below ends: the plinth runs 0 to 0.3, the body 0.3 to 2.6,
      // the collar sits at 2.6 and the seat at 2.8.
      Cyl(coreT,"Core plinth",_concDark,new Vector3(Tc.x,cFl,Tc.y),4.6f,0.3f,default,true);
      Cyl(coreT,"Core body",_steelDark,new Vector3(Tc.x,cFl+0.3f,Tc.y),3.2f,2.3f,default,true);
      // Four coil rings on the body, at heights 0.55, 1.05, 1.55 and 2.05.
      for(int i=0;i<4;i++) Cyl(coreT,"Core coil ring",_copper,new Vector3(Tc.x,cFl+0.55f+i*0.5f,Tc.y),3.5f,0.14f);
      Cyl(coreT,"Core collar",_steel,new Vector3(Tc.x,cFl+2.6f,Tc.y),3.6f,0.2f);
      Cyl(coreT,"Core seat",_steelDark,new Vector3(Tc.x,cFl+2.8f,Tc.y),1.4f,0.25f);
      // Four cradle prongs hold the crystal.
      for(int i=0;i<4;i++){float a=PierU+i*90f;
        var d=OnRing(a,0.95f,cFl+3.15f);
        Box(coreT,"Cradle prong",_steel,d,new Vector3(0.14f,0.85f,0.2f),
          new Vector3(0,-a,-18f*(i%2==0?1:-1)));}
      // The crystal's resting point, 0.1 above the prong mounts, is also where LightBottom starts.
      JewelCentre=W(Tc.x,cFl+3.25f,Tc.y);
      LightBottom=JewelCentre;
      var lampY=cFl+1.35f;
      // The socket is mounted on the core's +x face, 1.62 from the axis, and each part steps a
      // little further out in x so none is hidden inside another.
      var lampC=new Vector3(Tc.x+1.62f,lampY,Tc.y);
      Box(coreT,"Socket frame",_hazard,lampC+new Vector3(0.02f,0,0),new Vector3(0.06f,0.7f,1f));
      Box(coreT,"Socket",_blackPaint,lampC+new Vector3(0.05f,0,0),new Vector3(0.04f,0.42f,0.62f));
      Box(coreT,"Socket lamp",_amberOn,lampC+new Vector3(0.06f,0.42f,0),new Vector3(0.02f,0.05f,0.5f));
      foreach(var z in new[]{-1f,1f})
        Box(coreT,"Socket handle",_steel,lampC+new Vector3(0.1f,0,z*0.62f),new Vector3(0.06f,0.45f,0.06f));
      ReceiverSocket=W(lampC);
      // Two standing points a little distance off the socket.
      SocketStands.Clear();
      // Two stands 2.45 out in +x, 0.6 either side of the axis, face the same way as
      // CorePlatformYaw.
      foreach(float side in new[]{-0.6f,0.6f})
        SocketStands.Add(new Spot(W(Tc.x+2.45f,cFl,Tc.y+side),YawL(-1,0),"at the socket"));
      CorePlatform=W(Tc.x+2.45f,cFl,Tc.y);
      CorePlatformYaw=YawL(-1,0);
      // Cable trunking runs from the core across the floor.
      foreach(float a in new[]{45f,135f,225f,315f}){
        var p0=OnRing(a,2.4f,cFl+0.15f);
        var p1=OnRing(a,14.2f,cFl+0.15f);
        Box(coreT,"Cable trunking",_steelDark,(p0+p1)*0.5f,
          new Vector3(0.5f,0.3f,(p1-p0).magnitude),new Vector3(0,90f-a,0),true);
      }
      FileWall(new Vector3(Tc.x-1.7f,0f,Tc.y-1.7f),new Vector3(Tc.x+1.7f,cFl+2.9f,Tc.y+1.7f));
      // ---- The case, stuck beside the core.
      float crateA=40f;
      // The case sits at 40 degrees, 2.12 from the axis and 0.85 above the floor.
      var crateP=OnRing(crateA,2.12f,cFl+0.3f+0.55f);
      // The inward-facing yaw is applied after a 90 degree turn and a 6 degree tilt, so the case
      // leans relative to its own facing.
      var crateR=Quaternion.Euler(0,YawL(Inward(crateA)),0)*Quaternion.Euler(0,90f,6f);
      CaseStuck=new Pose(W(crateP),crateR);
      // The path the crystal takes from the case up and over to its seat.
      JewelPath.Clear();{
      var bp=crateP+Vector3.up*0.6f;
      JewelPath.Add(W(bp));
      JewelPath.Add(W(bp+Vector3.up*1.4f+Inward(crateA)*0.3f));
      JewelPath.Add(W(OnRing(crateA,1.1f,cFl+4.4f)));
      JewelPath.Add(W(new Vector3(Tc.x,cFl+3.9f,Tc.y)));
      JewelPath.Add(JewelCentre);
      }
      // ---- Wall ribs, broken at the openings.
      var ribs=new MeshB();
      // There are 24 rib slots 15 degrees apart, offset by 7.5; slots that fall in the three
      // openings are skipped, so the first slot (7.5, inside -10..10) is skipped.
      for(int i=0;i<24;i++){float ax=i*15f+7.5f;if(AngleIn(ax,-10,10)||AngleIn(ax,170,190)||AngleIn(ax,258,282))continue;
        // Ribs within a degree of the control opening are split into 0 to 9 and 13.8 to 44.6,
        // leaving a gap for the opening.
        bool trunk=AngleIn(ax,ControlOpening.a0-1,ControlOpening.a1+1);
        var d=OnRing(ax,14.38f,0f);
        if(trunk){Prism(ribs,d,d+Vector3.up*9f,0.12f);Prism(ribs,d+Vector3.up*13.8f,d+Vector3.up*44.6f,0.12f);}
        else Prism(ribs,d,d+Vector3.up*44.6f,0.12f);}
      MeshPiece(chamT,"Wall ribs",_steelDark,ribs.Build("DamChamberRibs"),false,true);
      // The band is cut at the door and escape openings and at 258 to 282, where the -1 to 99
      // height range takes out the whole band.
      var holes=new List<Opening>{DoorOpening,EscapeOpening,new Opening(258,282,-1,99)};
      MeshPiece(chamT,"Wall band",_steelDark,RingWall(Tc.x,Tc.y,14.32f,14.5f,4.9f,5.2f,
        holes,7.5f,"DamChamberBand",true,false),false,true);
      // The eight coil hangers: a wall plate, a bracket, the coil with its
      // insulator and torus, and the warning sign below.
      ArcPoints.Clear();
      // Eight hangers stand at the listed angles; each coil centre is 0.25 in from radius 14.15,
      // along the inward direction.
      foreach(float ax in new[]{35f,70f,110f,145f,215f,245f,295f,325f}){
        var inD=Inward(ax);
        var gd=OnRing(ax,14.15f,cFl);
        Box(chamT,"Coil wall plate",_steelDark,OnRing(ax,14.44f,cFl+2.2f),
          new Vector3(1.2f,4.4f,0.1f),new Vector3(0,YawOfLocal(inD),0),false);
        Box(chamT,"Coil bracket",_steelDark,gd+Vector3.up*1.5f+inD*0.2f,new Vector3(0.9f,0.2f,0.9f),
          new Vector3(0,YawOfLocal(inD),0),true);
        Cyl(chamT,"Coil",_copper,gd+Vector3.up*1.6f+inD*0.25f,0.55f,1.7f,default,true);
        Cyl(chamT,"Coil insulator",_insulator,gd+Vector3.up*1.6f+inD*0.25f,0.3f,1.9f);
        Cyl(chamT,"Coil torus",_galv,gd+Vector3.up*3.3f+inD*0.25f,1.15f,0.2f);
        // One arc point per hanger is taken just above the torus, so ArcPoints follows the same
        // order as the angle list.
        ArcPoints.Add(W(gd+Vector3.up*3.45f+inD*0.25f));
        Sign(chamT,OnRing(ax,14.38f,cFl+0.9f)+inD*0.02f,inD,0.1f,Look.Danger,"HIGH VOLTAGE");}
      foreach(float ax in new[]{50f,130f,230f,310f}) Strobe(chamT,"chamber",OnRing(ax,14.32f,cFl+6f),Inward(ax));
      Strobe(chamT,"chamber",OnRing(0,14.32f,cFl+5.2f)+new Vector3(0,0,2.6f),Inward(0));
      Strobe(chamT,"chamber",OnRing(180,14.32f,cFl+5)+new Vector3(0,0,-2.6f),Inward(180));
      AlarmBeacon(chamT,"chamber",OnRing(20f,14.32f+0.03f,cFl+CorrHB),Inward(20),true);
      AlarmBeacon(chamT,"chamber",OnRing(200f,14.32f+0.03f,cFl+CorrHB),Inward(200),true);
      // Floodlights high on the wall, aimed at the chamber's centre.
      foreach(float ax in new[]{30f,90f,150f,210f,250f,330f}){
        // Each flood is aimed from its grip, 7.6 up the wall, down at the floor centre.
        var grip=OnRing(ax,14.15f,cFl+7.6f);
        Box(chamT,"Chamber flood",_steelDark,grip,new Vector3(0.6f,0.4f,0.4f),new Vector3(30,YawOfLocal(Inward(ax)),0));
        Box(chamT,"Chamber flood glass",_lampHead,grip+Inward(ax)*0.22f+Vector3.down*0.1f,new Vector3(0.5f,0.3f,0.04f),new Vector3(30,YawOfLocal(Inward(ax)),0));
        var chamC=new Vector3(Tc.x,cFl,Tc.y);
        var toChamC=chamC-grip;
        Fitting("chamber",grip+Inward(ax)*0.4f,26f,1.5f,new Color(.88f,.94f,1f),true,toChamC.normalized);}
      // Three red point lights at 90, 210 and 330 degrees, radius 6 and height 9, are built
      // switched off and kept in _wash.
      _wash.Clear();
      for(int i=0;i<3;i++){
        var li=new GameObject("Chamber red wash").transform;li.SetParent(chamT,false);
        li.localPosition=OnRing(90f+i*120f,6.0f,cFl+9);
        var l=li.gameObject.AddComponent<Light>();
        l.type=LightType.Point;l.range=26;l.intensity=2.0f;
        l.color=new Color(1,0.05f,0.03f);l.shadows=LightShadows.None;l.enabled=false;
        _wash.Add(l);}
      // ---- Fire vents: three in the floor, two in the wall.
      FireVents.Clear();
      // Floor vent layers are stacked by height, black base at 0.004, frame at 0.006 and grate at
      // 0.012, and the vent point is placed just above them at 0.02.
      foreach(var v in new[]{(X:Tc.x-4.8f,Y:Tc.y-2.3f),(X:Tc.x-CableLat,Y:Tc.y+2.4f),(X:Tc.x-11.9f,Y:Tc.y-2.1f)}){
        Box(chamT,"Floor vent",_blackPaint,new Vector3(v.X,cFl+0.004f,v.Y),new Vector3(1.0f,0.008f,1.0f));
        Box(chamT,"Floor vent grate",_grating,new Vector3(v.X,cFl+0.012f,v.Y),new Vector3(0.9f,0.01f,0.9f));
        Box(chamT,"Floor vent frame",_hazard,new Vector3(v.X,cFl+0.006f,v.Y),new Vector3(1.3f,0.004f,1.3f));
        FireVents.Add(new Vent{at=W(v.X,cFl+0.02f,v.Y),facing=Dir(Vector3.up),floor=true});}
      // The two wall vents sit at 163 and 197 degrees, either side of 180, and their vent points
      // are 0.1 inward from the wall.
      foreach(float ax in new[]{163f,197f}){
        var vp=OnRing(ax,14.32f+0.12f,cFl+1f);
        Box(chamT,"Wall vent",_steelDark,vp,new Vector3(1f,0.7f,0.12f),new Vector3(0,YawOfLocal(Inward(ax)),0));
        Box(chamT,"Wall vent grille",_grating,vp+Inward(ax)*0.07f,new Vector3(0.85f,0.55f,0.02f),new Vector3(0,YawOfLocal(Inward(ax)),0));
        FireVents.Add(new Vent{at=W(vp+Inward(ax)*0.1f),facing=Dir(Inward(ax)),floor=false});}
      // ---- The scatter of things that have been in the way for a long time.
      LooseProps.Clear();
      _propHome.Clear();
      Loose(chamT,"Tool cart",new Vector3(-56f,cFl,16.8f),20f,t=>ToolCart(t));
      Loose(chamT,"Tool cart",new Vector3(-67.5f,cFl,3.2f),-35f,t=>ToolCart(t));
      Loose(chamT,"Gas cylinder",new Vector3(-57.2f,cFl,2.6f),0,t=>Cylinder(t,false));
      Loose(chamT,"Gas cylinder",new Vector3(-56.5f,cFl,3.0f),0,t=>Cylinder(t,false));
      Loose(chamT,"Gas cylinder",new Vector3(-70.5f,cFl,17.8f),60f,t=>Cylinder(t,true));
      Loose(chamT,"Gas cylinder",new Vector3(-69.6f,cFl,18.6f),0,t=>Cylinder(t,false));
      Loose(chamT,"Crate",new Vector3(-55.5f,cFl,0.4f),12f,t=>Crate(t,1,0.8f,0.8f));
      Loose(chamT,"Crate",new Vector3(-71f,cFl,2.2f),-20f,t=>Crate(t,1.2f,0.9f,0.9f));
      Loose(chamT,"Crate",new Vector3(-58.6f,cFl,21.6f),35f,t=>Crate(t,0.8f,0.6f,0.7f));
      Loose(chamT,"Cable reel",new Vector3(-68.6f,cFl,6f),75f,Reel);
      Loose(chamT,"Cable reel",new Vector3(-55.4f,cFl,13.6f),-15f,Reel);
      Loose(chamT,"Toolbox",new Vector3(-66.4f,cFl,15.6f),25f,t=>{
        Box(t,"Toolbox",_signRed,new Vector3(0,0.13f,0),new Vector3(0.55f,0.26f,0.25f),default,false,true);
        Box(t,"Toolbox handle",_steelDark,new Vector3(0,0.3f,0),new Vector3(0.3f,0.04f,0.04f));});
      // This clipboard shares the first crate's x and z and is raised 0.82 to rest on it; the
      // third is likewise raised 0.95 onto the first tool cart.
      Loose(chamT,"Clipboard",new Vector3(-55.5f,cFl+0.82f,0.4f),40f,Clipboard);
      Loose(chamT,"Clipboard",new Vector3(-60.2f,cFl,13.9f),-70f,Clipboard);
      Loose(chamT,"Clipboard",new Vector3(-56f,cFl+0.95f,16.8f),5f,Clipboard);
      // Signs at the scene: a sign for everything.
      Stencil(chamT,OnRing(16,14.32f+0.08f,cFl+3.4f),Inward(16),0.2f,_paintYellow,Ink,"CORE ACCESS · AREA 7");
      Sign(chamT,OnRing(-14,14.32f+0.1f,cFl+2.6f),Inward(-14),0.14f,Look.Restricted,"LEVEL 5","CLEARANCE REQUIRED");
      Sign(chamT,OnRing(172,14.32f+0.1f,cFl+4.9f)+new Vector3(0,0,2),Inward(180),0.18f,Look.Warning,"BLAST DOOR · KEEP CLEAR");
      // Above the emergency door: the way out.
      ExitSign(chamT,OnRing(180,14.32f+0.08f,cFl+5.3f)+new Vector3(0,0,-0.9f),Inward(180));
      Archway(chamT,OnRing(180,14.32f+0.06f,cFl),Vector3.forward,4.0f,4.4f,"EMERGENCY EXIT",true);
      AddZone("chamber",new Vector3(Tc.x-RIn,G-0.5f,Tc.y-RIn),new Vector3(Tc.x-RIn+0.01f,G,Tc.y-RIn+0.01f));
      // The chamber's door.
      float dHalf=1.025f,dTop=G+4.5f;
      float dZ=Tc.y,dX=Tc.x+15.25f-0.05f;
      // The first leaf is centred dHalf below dZ and leaf B dHalf above it, so the two leaves meet
      // at dZ; the -2.1 offset is the first leaf's opening slide.
      var dd=Door(chamT,3,"Chamber door",new Vector3(dX,dTop*0.5f,dZ-dHalf),
        new Vector3(0.55f,dTop,dHalf*2),new Vector3(0,0,-2.1f),_doorDark,true,true,false,
        new Vector3(dX,G,dZ),1.5f,dHalf*4-0.2f,null,null,true,false);
      dd.reach=15f;
      dd.openS=5; dd.shutS=6;
      DoorLight(chamT,3,new Vector3(Tc.x+RIn-0.005f,G+4.7f,Tc.y),Vector3.left,1.2f);
      DoorLight(chamT,3,new Vector3(Tc.x+ROut+0.005f,G+4.7f,Tc.y),Vector3.right,1.2f);
      // The second leaf, with its own collider and rigidbody.
      var l2=new GameObject("Chamber door leaf B~nomerge").transform;l2.SetParent(chamT,false);
      l2.localPosition=new Vector3(dX,dTop*0.5f,dZ+dHalf);
      Box(l2,"Door slab",_doorDark,Vector3.zero,new Vector3(0.55f,dTop,dHalf*2),default,false,true);
      foreach(var s in new[]{-1f,1f})
        Box(l2,"Door hazard band",_hazard,new Vector3(s*0.282f,dTop*0.5f-0.35f,0),new Vector3(0.01f,0.42f,dHalf*2));
      Box(l2,"Door seam",_steelYellow,new Vector3(0,0,-1),new Vector3(0.58f,dTop,0.06f));
      l2.gameObject.AddComponent<BoxCollider>().size=new Vector3(0.55f,dTop,dHalf*2);
      // The leaf is kinematic and ignores gravity, so only code moves it.
      var rb2=l2.gameObject.AddComponent<Rigidbody>();rb2.isKinematic=true;rb2.useGravity=false;
      // Leaf B opens by sliding +2.1 in z, the mirror of the first leaf's -2.1, and Snap is called
      // only after these fields are set.
      dd.leaf2=l2;dd.shut2=l2.localPosition;dd.open2=l2.localPosition+new Vector3(0,0,2.1f);
      dd.Snap(false);ChamberDoorAt=W(dX,G,Tc.y);
      Reader(chamT,3,new Vector3(CEnd+1.4f,G+1.25f,11.98f),Vector3.back);
      Reader(chamT,3,OnRing(-10f,14.32f+0.16f,G+1.25f),Inward(-10f));
      AlarmBeacon(chamT,"corridorC",new Vector3(CEnd+0.2f,G+5f,Tc.y),Vector3.right,true);
    }
    /// <summary>
    /// Yaw in degrees from a direction's x and z: (0,0,1) gives 0, (1,0,0) gives 90 and (-1,0,0)
    /// gives -90.
    /// </summary>
    private static float YawOfLocal(Vector3 d)=>Mathf.Atan2(d.x,d.z)*Mathf.Rad2Deg;
    // The exit sign: a white body with a lit green face.
    private static void ExitSign(Transform g,Vector3 at,Vector3 facing){
      // The absolute cross product with up gives the horizontal axis across the sign: facing
      // (1,0,0) gives (0,0,1), so the sign is 0.7 wide in z, 0.3 high and 0.08 deep in x.
      Box(g,"Exit sign",_signWhite,at,Abs(Vector3.Cross(Vector3.up,facing))*0.7f+Vector3.up*0.3f+Abs(facing)*0.08f);
      var glowM=Glow("DamExit",new Color(.05f,.3f,.12f),new Color(.15f,.9f,.35f)*1.4f,0.4f);
      // The lit face stands 0.045 out from the body's centre and the text 0.055 out, so each draws
      // in front of the one behind.
      Box(g,"Exit sign face",glowM,at+facing*0.045f,Abs(Vector3.Cross(Vector3.up,facing))*0.62f+Vector3.up*0.24f+Abs(facing)*0.01f);
      Text(g,"EXIT",at+facing*0.055f,facing,0.16f,Color.white,TextAnchor.MiddleCenter);}
    /// <summary>
    /// Builds a prop under its own parent at the given spot and yaw, then gives it physics and
    /// records its home pose.
    /// </summary>
    private static void Loose(Transform g,string name,Vector3 at,float yaw,System.Action<Transform> build){
      var p=new GameObject("Loose "+name+"~nomerge").transform;
      p.SetParent(g,false);p.localPosition=at;p.localRotation=Quaternion.Euler(0,yaw,0);
      build(p);
      // Collider over its own geometry, in its own space, so it can be shoved
      // and sits on the floor where the art is.
      Bounds b=default;bool any=false;
      // The world-space bounds of all renderers are merged; if the builder made no renderers, the
      // collider is skipped but the rigidbody is still added.
      foreach(var r in p.GetComponentsInChildren<Renderer>()){
        if(!any){b=r.bounds;any=true;} else b.Encapsulate(r.bounds);
      }
      if(any){
        var col=p.gameObject.AddComponent<BoxCollider>();
        col.center=p.InverseTransformPoint(b.center);
        // The size is turned back into the prop's local space; with a yaw the components can come
        // out negative, hence the Abs, and the box is shrunk to 92 percent.
        var sz=p.InverseTransformVector(b.size);
        col.size=new Vector3(Mathf.Abs(sz.x),Mathf.Abs(sz.y),Mathf.Abs(sz.z))*0.92f;
      }
      // The rigidbody is kinematic and ignores gravity; its mass is 40.
      var rb=p.gameObject.AddComponent<Rigidbody>();
      rb.isKinematic=true;rb.useGravity=false;rb.mass=40f;
      // The home pose is taken in world space after the collider is added.
      LooseProps.Add(p);_propHome.Add(new Pose(p.position,p.rotation));
    }
  }
}
