/*
 * Runs one glass window pane that players can open, shoot, smash with their body or with blasts,
 * and have broken or mended over the network. Configure or ConfigureFixed must run while the pane
 * is shut, because they capture the closed bounds and face normal that every later query uses.
 * Configure also builds two hinged sashes, so the window swings open; without them it slides.
 * Update reads interact input and eases _t toward open or shut, and Swing poses the window from
 * that value. A static registry, kept in step with OnEnable and OnDisable, drives the static
 * queries, and every break goes through Shatter or BreakSash.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort
{public sealed class SwingApartmentGlass:MonoBehaviour,ISwingInteractable{const float U=6.76f,ReachFt=4.6f,BreakSpeed=5f,SlideTime=.7f;Vector3 _closedLocal,_openLocal;static readonly List<SwingApartmentGlass> _all=new List<SwingApartmentGlass>();Bounds _closedBounds;Vector3 _normal;float _t;bool _open,_broken,_shutting;Transform _player;Renderer _renderer;Collider _collider;bool _fixed,_keepsWall,_onLeaf,_inner;public bool CanInteract{get{if(_broken||_fixed||!isActiveAndEnabled||_renderer==null)return false;if(SashGone)return false;if(!_open||_player==null)return true;var sw=_player.GetComponent<SwingPlayerMotor>();var f=(sw?sw.FacingYaw:0f)*Mathf.Deg2Rad;var fwd=new Vector3(Mathf.Sin(f),0,Mathf.Cos(f));var flat=_closedBounds.center-_player.position;flat.y=0f;float d=flat.magnitude;return!(d<1.6f&&d>1e-3f&&Vector3.Dot(flat/d,fwd)>.45f);}}public string InteractVerb=>_open?"CLOSE THE WINDOW":"OPEN THE WINDOW";const float SwingAngle=80f;Transform[]_hinges;Quaternion[]_hingeBase;float[]_swingSign;Renderer[]_sashes;bool _sashesShown;public float InteractReach=>BlowAbove;public Transform InteractRoot=>transform;public Bounds InteractBounds=>_closedBounds;public void InteractRenderers(List<Renderer>into){if(_renderer!=null&&_renderer.enabled)into.Add(_renderer);if(_sashes!=null)foreach(var s in _sashes)if(s!=null&&s.enabled)into.Add(s);}const float BlowBelow=.6f,BlowAbove=1.4f,BlowFacing=.34f;public void Interact(){if(_broken||_fixed||SashGone)return;if(!_open){_open=true;_shutting=false;SwingSfx.WindowOpen(_closedBounds.center);}else{_open=false;_shutting=true;}}public bool Passable=>_broken&&!_keepsWall||(_open&&_t>.85f);public void ConfigureFixed(bool keepsWall,bool onLeaf=false,bool inner=false){_fixed=true;_keepsWall=keepsWall;_onLeaf=onLeaf;_inner=inner;if(onLeaf)oneShot=true;_closedLocal=_openLocal=transform.localPosition;_renderer=GetComponent<Renderer>();_collider=GetComponent<Collider>();_closedBounds=_renderer?_renderer.bounds:new Bounds(transform.position,Vector3.one*.5f);_normal=FaceOf(transform,_closedBounds);}static Vector3 FaceOf(Transform t,Bounds box){var e=box.extents;var axis=e.x<=e.y&&e.x<=e.z?Vector3.right:e.z<=e.x&&e.z<=e.y?Vector3.forward:Vector3.up;if(!SwingGlassShards.Frame(t,out _,out _,out _,out var outward,out _,out _))return axis;float ax=Mathf.Abs(outward.x),ay=Mathf.Abs(outward.y),az=Mathf.Abs(outward.z);if((ax>=ay&&ax>=az?outward.x:ay>=az?outward.y:outward.z)<0f)outward=-outward;return outward;}
/// <summary>
/// Sash state. _along is the span direction SashOf splits on, _sashOut shifts a pane crack onto the
/// sash face, and _sashThin is the sash's thin local axis. _sashShut holds each sash's world box at
/// the shut pose, and sash holes are kept in hinge-local space. _clip is one property block shared
/// by every pane.
/// </summary>
Vector3 _along,_sashOut,_sashThin;Bounds _sashLocal;Bounds[]_sashShut;float[]_sashDamage;bool[]_sashGone;List<Vector3>[]_sashHoles;static MaterialPropertyBlock _clip;
/// <summary>
/// _openLocal is used only by the slide fallback in Swing when BuildSashes makes no hinges.
/// </summary>
public void Configure(Vector3 slideLocal){_closedLocal=transform.localPosition;_openLocal=_closedLocal+slideLocal;_renderer=GetComponent<Renderer>();_collider=GetComponent<Collider>();_closedBounds=_renderer?_renderer.bounds:new Bounds(transform.position,Vector3.one*.5f);_normal=FaceOf(transform,_closedBounds);BuildSashes();}
/// <summary>
/// Picks the longer horizontal scale axis as the span. For lossyScale (2, 1.5, 0.1): alongX, span
/// 2, thick 0.1, g 0.05, _sashOut = outward×0.025. Outward is the side of the pane away from its
/// parent's position. With no MeshFilter or renderer it returns early and the window slides
/// instead.
/// </summary>
void BuildSashes(){var mf=GetComponent<MeshFilter>();if(mf==null||_renderer==null)return;var s=transform.lossyScale;bool alongX=s.x>=s.z;var along=(alongX?transform.right:transform.forward).normalized;var across=(alongX?transform.forward:transform.right).normalized;float span=alongX?s.x:s.z,thick=alongX?s.z:s.x;var c=transform.position;var panelCentre=transform.parent!=null?transform.parent.position:c;var outward=Vector3.Dot(c-panelCentre,across)>=0f?across:-across;float g=Mathf.Min(thick,.05f);_hinges=new Transform[2];_hingeBase=new Quaternion[2];_swingSign=new float[2];_sashes=new Renderer[2];_along=along;_sashOut=outward*(thick*.5f-g*.5f);
_sashThin=alongX?Vector3.forward:Vector3.right;_sashLocal=mf.sharedMesh.bounds;_sashShut=new Bounds[2];_sashDamage=new float[2];_sashGone=new bool[2];_sashHoles=new List<Vector3>[]{new List<Vector3>(4),new List<Vector3>(4)};
// End 0 sits on the −along side, which matches sash 0 in SashOf.
for(int end=0;end<2;end++){float dir=end==0?-1f:1f;
// The hinge sits at the span's outer edge on the outward face, parented to the pane's parent with
// its world pose kept. For span 2 that is ±1 along.
var hingeGO=new GameObject("SashHinge").transform;hingeGO.SetParent(transform.parent,true);hingeGO.SetPositionAndRotation(c+along*(dir*span*.5f)+outward*(thick*.5f),Quaternion.identity);
// Each sash is centred halfway between its hinge and the pane centre (±0.5 for span 2), so the two
// halves cover the pane.
var sash=new GameObject("Sash",typeof(MeshFilter),typeof(MeshRenderer)).transform;sash.SetParent(hingeGO,true);sash.SetPositionAndRotation(c+along*(dir*span*.25f)+outward*(thick*.5f-g*.5f),transform.rotation);
// Dividing by the hinge's x lossy scale (clamped to 1e-5 to avoid dividing by zero) gives a world
// size of half-span × height × g. The sash starts hidden until Swing moves the window off shut.
var h=alongX?new Vector3(span*.5f,s.y,g):new Vector3(g,s.y,span*.5f);float hs=Mathf.Max(1e-5f,hingeGO.lossyScale.x);sash.localScale=h/hs;sash.GetComponent<MeshFilter>().sharedMesh=mf.sharedMesh;var r=sash.GetComponent<MeshRenderer>();r.sharedMaterial=_renderer.sharedMaterial;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.enabled=false;
// The base rotation is stored so Swing rotates relative to it, not from identity.
_sashes[end]=r;_hinges[end]=hingeGO;_hingeBase[end]=hingeGO.rotation;
// The sign makes each sash swing outward: into points from the hinge toward the centre, and
// Cross(up, into) compared with outward picks the turn direction. A zero result falls back to 1.
var into=-dir*along;float sgn=Mathf.Sign(Vector3.Dot(Vector3.Cross(Vector3.up,into),outward));_swingSign[end]=sgn==0f?1f:sgn;_sashShut[end]=BoxOf(sash,_sashLocal);}}
/// <summary>
/// e is the eased 0–1 openness. Visibility swaps only once e passes 0.001.
/// </summary>
void Swing(float e){if(_hinges==null){transform.localPosition=Vector3.Lerp(_closedLocal,_openLocal,e);return;}bool off=e>.001f;
// Runs only when the state flips. While shut the whole pane and its collider show; while open only
// the sashes show. Broken panes and gone sashes stay hidden.
if(off!=_sashesShown){_sashesShown=off;if(_renderer)_renderer.enabled=!off&&!_broken;if(_collider)_collider.enabled=!off&&!_broken;for(int i=0;i<_sashes.Length;i++)if(_sashes[i])_sashes[i].enabled=off&&!_broken&&!Gone(i);}
// At e = 1 each hinge has turned 80°. Clip then refits the crack clip boxes to the moved sashes.
for(int i=0;i<_hinges.Length;i++)if(_hinges[i])_hinges[i].rotation=Quaternion.AngleAxis(_swingSign[i]*SwingAngle*e,Vector3.up)*_hingeBase[i];Clip();}
/// <summary>
/// Finds the nearest passable pane within maxDist on the flat, in front of facing (cosine above
/// 0.45, about 63°), with its sill within 1.6 of the player's height. Outward is flipped to point
/// away from the player. On false every out value is zero.
/// </summary>
public static bool TryFindOpening(Vector3 playerPos,Vector3 facing,float maxDist,out Vector3 centre,out Vector3 outward,out float sillY){centre=Vector3.zero;outward=Vector3.zero;sillY=0f;float best=float.MaxValue;SwingApartmentGlass found=null;foreach(var g in _all){if(g==null||!g.Passable)continue;var flat=g._closedBounds.center-playerPos;flat.y=0f;float d=flat.magnitude;if(d>maxDist||d<1e-3f||Vector3.Dot(flat/d,facing)<.45f||Mathf.Abs(g._closedBounds.min.y-playerPos.y)>1.6f)continue;if(d<best){best=d;found=g;}}if(found==null)return false;centre=found._closedBounds.center;outward=found._normal;if(Vector3.Dot(outward,centre-playerPos)<0f)outward=-outward;sillY=found._closedBounds.min.y;return true;}
/// <summary>
/// The player is looked up lazily, each frame until one is found.
/// </summary>
void Update(){if(_broken||_fixed)return;if(_player==null){var p=Object.FindFirstObjectByType<SwingPlayerMotor>();if(p==null)return;_player=p.transform;}
// Direct input applies within about 1.65 of the pane's pivot and is skipped while any lift button
// is in reach of the player.
if(Vector3.Distance(_player.position,transform.position)<1.6474259f&&!SwingLiftButton.AnyInReach(_player.position)){var input=_player.GetComponent<SwingInput>();if(input!=null&&input.InteractPressed){var sw=_player.GetComponent<SwingPlayerMotor>();float f=(sw?sw.FacingYaw:0f)*Mathf.Deg2Rad;
var fwd=new Vector3(Mathf.Sin(f),0,Mathf.Cos(f));
var flat=_closedBounds.center-_player.position;flat.y=0f;
// facingIt is the cosine between facing and the direction to the pane centre. It is 0 when the
// player stands on the centre.
float facingIt=flat.sqrMagnitude>1e-4f?Vector3.Dot(flat.normalized,fwd):0f;
bool toward=facingIt>.45f;
// Opening needs a cosine above 0.3. Closing also fails while the player is nearer than 1.6 and
// facing it above 0.45, the same test CanInteract uses.
if(facingIt>.3f&&!SashGone){if(!_open){_open=true;_shutting=false;SwingSfx.WindowOpen(_closedBounds.center);}else if(!toward||flat.magnitude>=1.6f){_open=false;_shutting=true;}}}}
float target=_open?1f:0f;if(Mathf.Abs(_t-target)>5e-4f){_t=Mathf.MoveTowards(_t,target,Time.deltaTime/SlideTime);var e=_t*_t*(3f-2f*_t);Swing(e);if(_shutting&&_t<=5e-4f){_shutting=false;SwingSfx.WindowClose(_closedBounds.center);}}}
/// <summary>
/// Appends closed, unbroken panes whose closed bounds come within reach of the point, with the true
/// distance. into is not cleared.
/// </summary>
public static void InReach(Vector3 at,float reach,List<(SwingApartmentGlass g,Vector3 hit,float range)>into){float max2=reach*reach;for(int i=_all.Count-1;i>=0;i--){var g=_all[i];if(g==null||g._broken||g._open)continue;var hit=g._closedBounds.ClosestPoint(at);float d=(hit-at).sqrMagnitude;if(d>max2)continue;into.Add((g,hit,Mathf.Sqrt(d)));}}
/// <summary>
/// The direction runs from the blast source to the hit, falling back to −forward when the two
/// coincide.
/// </summary>
public void Blasted(Vector3 at,Vector3 from){if(_broken||_open)return;var d=at-from;Shatter(at,d.sqrMagnitude>1e-6f?d.normalized:-transform.forward,SwingGlassShards.Style.Blast);}
/// <summary>
/// Openness is 1 for a broken pane, else _t. Strength is full within BlowBelow (0.6) and falls to 0
/// at range. For range 3, distance 1.8 and openness 1: 1 − 1.2/2.4 = 0.5. The largest value over
/// all panes wins.
/// </summary>
public static float OpeningNear(Vector3 p,float range){float best=0f;foreach(var g in _all){if(g==null||g._inner)continue;float a=g._broken?1f:g._t;if(a<=.01f)continue;var d=Mathf.Sqrt(g._closedBounds.SqrDistance(p));float far=a*Mathf.Clamp01(1f-(d-BlowBelow)/Mathf.Max(.1f,range-BlowBelow));if(far>best)best=far;}return best;}
/// <summary>
/// Only a body carrying SwingPlayerMotor can break it, at the speed BodyBreakSpeed(11) returns. The
/// pane shatters at the first contact.
/// </summary>
void OnCollisionEnter(Collision c){if(_broken||_open)return;if(c.rigidbody==null)return;var sw=c.rigidbody.GetComponent<SwingPlayerMotor>();if(sw==null)return;if(c.relativeVelocity.magnitude<sw.BodyBreakSpeed(Mathf.Max(BreakSpeed,11f)))return;var contact=c.GetContact(0);Shatter(contact.point,-contact.normal,SwingGlassShards.Style.Blow);}
/// <summary>
/// Casts from 1.2 above the feet against each non-fixed pane's closed bounds, grown by 0.15 per
/// side, open or broken alike.
/// </summary>
public static bool InTheWay(Vector3 feet,Vector3 dir,float reach){var ray=new Ray(feet+Vector3.up*1.2f,dir);foreach(var g in _all){if(g==null||g._fixed)continue;var b=g._closedBounds;b.Expand(.3f);if(b.IntersectRay(ray,out float d)&&d<=reach)return true;}return false;}
/// <summary>
/// Registry membership follows the enabled state, so disabled panes drop out of every static query.
/// </summary>
void OnEnable(){_all.Add(this);SwingInteract.Register(this);}void OnDisable(){_all.Remove(this);SwingInteract.Unregister(this);}
/// <summary>
/// Probes a point half the reach ahead and searches within reach × power of it.
/// </summary>
public static void BreakInFront(Vector3 from,float yawDeg,float reachMetres,float power=1f){float f=yawDeg*Mathf.Deg2Rad;
var dir=new Vector3(Mathf.Sin(f),0,Mathf.Cos(f));
var probe=from+dir*(reachMetres*.5f);float max=reachMetres*power;
SwingApartmentGlass best=null;Vector3 at=Vector3.zero;float bestD2=max*max;
// Panes that are open, or whose collider is missing or off (for example while the sashes show),
// are skipped.
for(int i=_all.Count-1;i>=0;i--){var g=_all[i];if(g==null||g._broken||g._open||g._collider==null||!g._collider.enabled)continue;
var p=g._collider.ClosestPoint(probe);float d2=(p-probe).sqrMagnitude;if(d2>bestD2)continue;
// The collider must overlap the band from 0.6 below to 1.4 above the origin height.
var box=g._collider.bounds;if(box.max.y<from.y-BlowBelow||box.min.y>from.y+BlowAbove)continue;
if(Vector3.Dot(p-from,dir)<=0f)continue;
// Rejects panes seen nearly edge-on: the face must meet the direction with a cosine of at least
// 0.34, about 70°.
if(Mathf.Abs(Vector3.Dot(g.Face,dir))<BlowFacing)continue;
// A pane is skipped only when both its nearest point and its centre are walled off.
if(g.Walled(from,p)&&g.Walled(from,g._closedBounds.center))continue;
// bestD2 shrinks, so the nearest remaining candidate wins.
best=g;at=p;bestD2=d2;}
if(best!=null)best.Shatter(at,dir,SwingGlassShards.Style.Blow);}
/// <summary>
/// Targets nearer than 0.3 are never walled. The ray stops 0.25 short of the target.
/// </summary>
bool Walled(Vector3 from,Vector3 to){var d=to-from;float len=d.magnitude;if(len<.3f)return false;
// The mask ~4 leaves out layer 2. At most 16 hits are read.
int n=Physics.RaycastNonAlloc(from,d/len,_blowHits,len-.25f,~4,QueryTriggerInteraction.Ignore);
// Other glass, this pane's own collider and anything on a rigidbody do not block. Any other
// collider does.
for(int j=0;j<n;j++){var c=_blowHits[j].collider;if(c==null||c==_collider||c.attachedRigidbody!=null)continue;if(c.GetComponent<SwingApartmentGlass>()==null)return true;}
return false;}
static readonly RaycastHit[] _blowHits=new RaycastHit[16];
/// <summary>
/// Uses the live frame's outward direction when SwingGlassShards.Frame finds one, else the normal
/// stored at configure time.
/// </summary>
Vector3 Face{get{if(!SwingGlassShards.Frame(transform,out _,out _,out _,out var outward,out _,out _))return _normal;return outward;}}
static readonly Collider[] _justThrown=new Collider[256];
/// <summary>
/// Runs only for panes that keep their wall collider. SyncTransforms makes fresh shard colliders
/// findable before the overlap, which tests only layer 2.
/// </summary>
void LetShardsThrough(){if(_collider==null||!_collider.enabled)return;Physics.SyncTransforms();var b=_collider.bounds;b.Expand(.1f);int n=Physics.OverlapBoxNonAlloc(b.center,b.extents,_justThrown,Quaternion.identity,4,QueryTriggerInteraction.Ignore);
// Shards inside the kept collider ignore it, and the shared buffer is cleared after each read.
for(int i=0;i<n;i++){var c=_justThrown[i];if(c!=null&&c.attachedRigidbody!=null&&c.GetComponent<SwingShard>()!=null)Physics.IgnoreCollision(c,_collider,true);_justThrown[i]=null;}}
public static void SpawnShards(Bounds bnds,Vector3 at,Vector3 dir,float scale){SwingGlassShards.Break(bnds,at,dir,scale,false);}
readonly List<Vector3>_holes=new List<Vector3>();
readonly List<GameObject>_cracks=new List<GameObject>();
/// <summary>
/// The time of the last crack sound. It starts at −1 so the first shot always plays.
/// </summary>
float _heardAt=-1f;
/// <summary>
/// When set, the first shot shatters the pane. ConfigureFixed sets it for leaf panes.
/// </summary>
public bool oneShot;
/// <summary>
/// Whole-pane damage, which sash shots also add to. At 1 or more the pane breaks.
/// </summary>
float _damage;
/// <summary>
/// A hit within 0.25 of an earlier hole bites 1.5 times as hard. The break chance is 0.4×damage²: a
/// first rifle hit gives 0.4 damage and a 0.064 chance. Holes are stored per sash when hinges
/// exist, otherwise in world space. Pellet cracks sound at most once per 0.08 s and pass SlideTime
/// rather than 1.
/// </summary>
public void Shot(Vector3 at,Vector3 dir,SwingGlassCracks.Round round){if(_broken)return;if(oneShot){Shatter(at,dir,round==SwingGlassCracks.Round.Sniper?SwingGlassShards.Style.Punch:SwingGlassShards.Style.Plain);return;}float bite=Bite(round);if(NearHole(at))bite*=1.5f;_damage+=bite;int sash=_hinges!=null?SashOf(at):-1;if(sash>=0)_sashDamage[sash]+=bite;if(_damage>=1f||UnityEngine.Random.value<.4f*_damage*_damage){Shatter(at,dir,Finish(round,_damage<1f&&_cracks.Count>0));return;}if(sash>=0)_sashHoles[sash].Add(_hinges[sash].InverseTransformPoint(at));else _holes.Add(at);var web=SwingGlassCracks.Hole(transform.parent,_closedBounds,_normal,at,round);if(web!=null){_cracks.Add(web);if(sash>=0)Ride(web,sash,true);}if(round!=SwingGlassCracks.Round.Pellet||Time.time-_heardAt>.08f)SwingSfx.GlassCrack(at,round==SwingGlassCracks.Round.Pellet?SlideTime:1f);_heardAt=Time.time;}
/// <summary>
/// Sniper → Punch and pellet → Blast. Other rounds give Collapse when the glass gave way below full
/// damage after earlier cracks, else Plain.
/// </summary>
static SwingGlassShards.Style Finish(SwingGlassCracks.Round round,bool letsGo)=>round==SwingGlassCracks.Round.Sniper?SwingGlassShards.Style.Punch:round==SwingGlassCracks.Round.Pellet?SwingGlassShards.Style.Blast:letsGo?SwingGlassShards.Style.Collapse:SwingGlassShards.Style.Plain;
/// <summary>
/// Pellet 0.34, rifle 0.4, sniper 0.5, any other 0.55. Three clean pellet hits reach 1.02 and break
/// the glass.
/// </summary>
static float Bite(SwingGlassCracks.Round round)=>round==SwingGlassCracks.Round.Pellet?BlowFacing:round==SwingGlassCracks.Round.Rifle?.4f:round==SwingGlassCracks.Round.Sniper?.5f:.55f;
/// <summary>
/// Shatters every closed, unbroken pane whose collider the segment crosses, not only the first.
/// </summary>
public static void BreakAlong(Vector3 a,Vector3 b){var line=b-a;float len=line.magnitude;if(len<1e-3f)return;var dir=line/len;for(int i=_all.Count-1;i>=0;i--){var g=_all[i];if(g==null||g._broken||g._open||g._collider==null)continue;if(g._collider.Raycast(new Ray(a,dir),out var hit,len))g.Shatter(hit.point,dir);}}
/// <summary>
/// Both checks are false when no sashes were built.
/// </summary>
bool Gone(int i)=>_sashGone!=null&&_sashGone[i];
bool SashGone=>_sashGone!=null&&(_sashGone[0]||_sashGone[1]);
/// <summary>
/// 0 for the −along half and 1 for the other, matching BuildSashes.
/// </summary>
int SashOf(Vector3 at){return Vector3.Dot(at-_closedBounds.center,_along)<0?0:1;}
Vector3 SashNormal(int i){return _sashes[i].transform.TransformDirection(_sashThin).normalized;}
/// <summary>
/// Sash holes go back to world space through their hinge, so the test follows a swung sash.
/// </summary>
bool NearHole(Vector3 at){foreach(var q in _holes)if((q-at).sqrMagnitude<.25f*.25f)return true;if(_sashHoles!=null)for(int s=0;s<2;s++)foreach(var q in _sashHoles[s])if(_hinges[s])if((_hinges[s].TransformPoint(q)-at).sqrMagnitude<.25f*.25f)return true;return false;}
/// <summary>
/// The world-aligned box around the eight transformed corners of a local box.
/// </summary>
static Bounds BoxOf(Transform t,Bounds local){var c=local.center;var e=local.extents;var b=new Bounds(t.TransformPoint(c),Vector3.zero);for(int i=0;i<8;i++)b.Encapsulate(t.TransformPoint(c+new Vector3((i&1)==0?-e.x:e.x,(i&2)==0?-e.y:e.y,(i&4)==0?-e.z:e.z)));return b;}

/// <summary>
/// Pane cracks move out by _sashOut onto the sash face, then follow the hinge with their world pose
/// kept. Listed webs are re-clipped.
/// </summary>
void Ride(GameObject web,int s,bool pane){if(web==null||_hinges==null||!_hinges[s])return;if(pane)web.transform.position+=_sashOut;web.transform.SetParent(_hinges[s],true);var r=web.GetComponent<Renderer>();if(r!=null)_webs.Add(new Web{r=r,sash=s,pane=pane});Clip();}
/// <summary>
/// Webs whose renderer was destroyed are dropped here.
/// </summary>
void Clip(){if(_webs.Count==0)return;if(_clip==null)_clip=new MaterialPropertyBlock();for(int i=_webs.Count-1;i>=0;i--){var w=_webs[i];if(w.r==null){_webs.RemoveAt(i);continue;}
// Pane cracks clip to the closed pane while shut. Otherwise each clips to its sash's current box.
bool onTheWall=!_sashesShown&&w.pane;
var box=onTheWall?_closedBounds:BoxOf(_sashes[w.sash].transform,_sashLocal);
var face=onTheWall?_normal:SashNormal(w.sash);
// Thickens the box by 0.01 per side along the face normal's axes.
box.Expand(new Vector3(Mathf.Abs(face.x),Mathf.Abs(face.y),Mathf.Abs(face.z))*.02f);
// Reading the block first keeps the renderer's other overrides. Only the two clip corners change.
w.r.GetPropertyBlock(_clip);_clip.SetVector("_PaneMin",box.min);_clip.SetVector("_PaneMax",box.max);w.r.SetPropertyBlock(_clip);}}
readonly List<Web>_webs=new List<Web>();
struct Web{public Renderer r;public int sash;public bool pane;}
/// <summary>
/// Tests only unbroken panes with built sashes currently shown, and reports whether any sash was
/// hit.
/// </summary>
public static bool ShootOpenAlong(Vector3 a,Vector3 b,SwingGlassCracks.Round round){bool any=false;for(int i=_all.Count-1;i>=0;i--){var g=_all[i];if(g==null||!g._sashesShown||g._broken||g._hinges==null)continue;if(g.ShootSashes(a,b,round))any=true;}return any;}
bool ShootSashes(Vector3 a,Vector3 b,SwingGlassCracks.Round round){
var seg=b-a;float len=seg.magnitude;if(len<1e-5f)return false;
bool any=false;for(int i=0;i<_sashes.Length;i++){var r=_sashes[i];if(r==null||!r.enabled||Gone(i))continue;
// Moves the segment into sash-local space, where _sashLocal is the mesh box.
var t=r.transform;var la=t.InverseTransformPoint(a);var lb=t.InverseTransformPoint(b);
// A segment starting inside the sash is ignored.
if(_sashLocal.Contains(la))continue;
var ld=lb-la;float ll=ld.magnitude;if(ll<1e-6f)continue;
// d is measured along the normalised local direction, so d/ll is the fraction along the segment.
// With ll 4 and d 1 the world hit lies a quarter of the way from a.
if(!_sashLocal.IntersectRay(new Ray(la,ld),out var d)||d>ll)continue;
SashShot(i,a+seg*(d/ll),seg/len,round);any=true;}
return any;}
/// <summary>
/// Like Shot, but the break is decided by this sash's own total, though whole-pane damage still
/// grows.
/// </summary>
void SashShot(int i,Vector3 at,Vector3 dir,SwingGlassCracks.Round round){
if(oneShot){BreakSash(i,at,dir,round==SwingGlassCracks.Round.Sniper?SwingGlassShards.Style.Punch:SwingGlassShards.Style.Plain);return;}
float bite=Bite(round);if(NearHole(at))bite*=1.5f;
_damage+=bite;var total=_sashDamage[i]+=bite;
// Collapse is possible only when this sash already holds holes.
if(total>=1f||Random.value<.4f*total*total){BreakSash(i,at,dir,Finish(round,total<1f&&_sashHoles[i].Count>0));return;}
_sashHoles[i].Add(_hinges[i].InverseTransformPoint(at));
var normal=SashNormal(i);
// The crack is built under the hinge from the sash's live box and normal, so Ride adds no offset.
var web=SwingGlassCracks.Hole(_hinges[i],BoxOf(_sashes[i].transform,_sashLocal),normal,at,round);
if(web!=null){_cracks.Add(web);Ride(web,i,false);}
if(round!=SwingGlassCracks.Round.Pellet||Time.time-_heardAt>.08f)SwingSfx.GlassCrack(at,round==SwingGlassCracks.Round.Pellet?SlideTime:1f);
_heardAt=Time.time;}
void BreakSash(int i,Vector3 at,Vector3 dir,SwingGlassShards.Style style){
// Runs at most once per sash.
if(Gone(i))return;_sashGone[i]=true;
SwingNet.PaneBroke(_closedBounds.center,i,at,dir,(int)style);
// Touch is called before and after hiding the sash.
var sash=_sashes[i];SwingReplay.Touch(sash.transform);sash.enabled=false;SwingReplay.Touch(sash.transform);
// This sash's cracks are ghosted for replay and destroyed. The other sash's stay.
for(int j=_webs.Count-1;j>=0;j--)if(_webs[j].sash==i){var wr=_webs[j].r;if(wr!=null){_cracks.Remove(wr.gameObject);SwingReplay.Ghost(wr.gameObject);Destroy(wr.gameObject);}_webs.RemoveAt(j);}
// Shards come from the sash's shut-pose box.
var local=_sashShut[i];var dropped=SwingGlassShards.Break(local,at,dir,1f,false,null,style,null,default,null,sash.transform);
Heard(at,style,dropped);SwingPigeons.Disturb(at,12f);
// Once both sashes are gone the pane counts as broken. A kept wall keeps its collider.
if(_sashGone[0]&&_sashGone[1]){_broken=true;if(_renderer)_renderer.enabled=false;if(_collider&&!_keepsWall)_collider.enabled=false;}
}
public void Shatter(Vector3 at,Vector3 dir){Shatter(at,dir,SwingGlassShards.Style.Plain);}
/// <summary>
/// Matches a pane whose closed centre lies within 0.3 (0.09 squared) of home, taking the nearest.
/// Null when none does.
/// </summary>
public static SwingApartmentGlass NetFind(Vector3 home)
{SwingApartmentGlass best=null;float bd=.09f;
for(int i=0;i<_all.Count;i++){var g=_all[i];if(g==null)continue;
float d=(g._closedBounds.center-home).sqrMagnitude;if(d<bd){bd=d;best=g;}}
return best;}
/// <summary>Break a pane as <see cref="SwingNet"/> reported it: the given sash, or the whole pane when
/// no sash is named. <paramref name="quiet"/> reaches the same state but plays no sound, spawns no
/// shards and records nothing for the replay.</summary>
public void NetBreak(int sash,Vector3 at,Vector3 dir,int style,bool quiet)
{if(_broken)return;
var how=(SwingGlassShards.Style)style;
// Only sash 0 or 1 on a pane with built sashes counts as a sash break. Anything else, such as the
// −1 Shatter sends, breaks the whole pane.
if(sash>=0&&sash<2&&_sashes!=null&&_sashGone!=null)
{if(!quiet){BreakSash(sash,at,dir,how);return;}
// The quiet path makes the same state changes as BreakSash, without the network report, replay,
// shards or sound.
if(Gone(sash))return;_sashGone[sash]=true;
if(_sashes[sash])_sashes[sash].enabled=false;
for(int j=_webs.Count-1;j>=0;j--)if(_webs[j].sash==sash)
{var wr=_webs[j].r;if(wr!=null){_cracks.Remove(wr.gameObject);Destroy(wr.gameObject);}_webs.RemoveAt(j);}
if(_sashGone[0]&&_sashGone[1]){_broken=true;if(_renderer)_renderer.enabled=false;if(_collider&&!_keepsWall)_collider.enabled=false;}
return;}
// Shatter also reports the break through SwingNet.PaneBroke.
if(!quiet){Shatter(at,dir,how);return;}
_broken=true;if(_renderer)_renderer.enabled=false;if(_collider&&!_keepsWall)_collider.enabled=false;
if(_sashes!=null)foreach(var r in _sashes)if(r)r.enabled=false;
foreach(var w in _cracks)if(w)Destroy(w);_cracks.Clear();_webs.Clear();}
/// <summary>Take every pane back to whole and say how many were actually damaged.</summary>
public static int MendAll(){int n=0;for(int i=0;i<_all.Count;i++)if(_all[i]!=null&&_all[i].Mend())n++;return n;}
/// <summary>Set one pane back to whole and undamaged, with its renderer and collider back. Quiet.</summary>
bool Mend()
{if(!_broken&&_cracks.Count==0&&!SashGone)return false;
foreach(var w in _cracks)if(w)Destroy(w);
_cracks.Clear();_holes.Clear();_webs.Clear();_damage=0f;
if(_sashGone!=null)for(int i=0;i<2;i++){_sashGone[i]=false;_sashDamage[i]=0f;_sashHoles[i].Clear();}
_broken=false;
// If the window is open with sashes, the sashes are shown again instead of the whole pane,
// matching Swing's last state.
bool rode=_hinges!=null&&_sashesShown;
if(_renderer)_renderer.enabled=!rode;if(_collider)_collider.enabled=!rode;
if(_sashes!=null)foreach(var r in _sashes)if(r)r.enabled=rode;
return true;}
/// <summary>Close and mend one pane at once, and say whether anything about it changed.</summary>
public bool ShutWhole()
{bool moved=_open||_t>0||_broken||_cracks.Count>0||SashGone;
_open=false;_shutting=false;Mend();
// Resetting _t stops Update from animating, and Swing(0) returns the hinges and visibility to
// shut.
_t=0f;Swing(0f);return moved;}
public void Shatter(Vector3 at,Vector3 dir,SwingGlassShards.Style style)
{if(_broken)return;_broken=true;SwingNet.PaneBroke(_closedBounds.center,-1,at,dir,(int)style);
// Leaf panes take their live renderer bounds. Others use the bounds captured when shut.
var bnds=_onLeaf&&_renderer?_renderer.bounds:_closedBounds;
SwingReplay.Touch(transform);
if(_renderer)_renderer.enabled=false;
if(_collider&&!_keepsWall)_collider.enabled=false;
if(_sashes!=null)foreach(var r in _sashes)if(r)r.enabled=false;
SwingReplay.Touch(transform);
// Cracks are ghosted for replay and then destroyed.
foreach(var w in _cracks){if(w){SwingReplay.Ghost(w);Destroy(w);}}_cracks.Clear();_webs.Clear();
// Falls back to the renderer bounds, then a 0.5 box, when the chosen bounds have zero size.
var drifted=SwingGlassShards.Break(bnds.size!=Vector3.zero?bnds:_renderer?_renderer.bounds:new Bounds(transform.position,Vector3.one*.5f),at,dir,1f,false,transform.parent,style,null,default,null,transform);
if(_keepsWall)LetShardsThrough();
Heard(at,style,drifted);
}
/// <summary>
/// Slumps decides from the value Break returned: a crack plus a collapse sound, or a single
/// shatter.
/// </summary>
static void Heard(Vector3 at,SwingGlassShards.Style style,float glance)
{if(SwingGlassShards.Slumps(style,glance)){SwingSfx.GlassCrack(at,1f);SwingSfx.WindowCollapse(at);}else SwingSfx.WindowShatter(at);}
}}
