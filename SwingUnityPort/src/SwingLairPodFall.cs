/*
 * Stages a drop-pod eject over the sea. Begin spawns a host object whose Run coroutine finds the
 * first city land on the line from the start point toward the world origin, moves the hidden
 * player there, then hangs a stripped copy of the pod 600 m out to sea from that landfall. A short
 * cutscene drives the beats by cue time: the hatch blows, the player is thrown clear as a physics
 * body, and his chute is pulled. Update then drops the pod until it splashes and sinks, and
 * watches for the player to stand on land so it can save a checkpoint. The host destroys itself
 * once the pod is gone and the landing is settled, or once the player is dead or missing.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort
{
internal sealed class SwingLairPodFall : MonoBehaviour
{
    /// <summary>
    /// Distances are in metres and speeds in metres per second; Blow, Throw and PullAt are seconds
    /// into the film, and Throw also serves as a small distance in the smoke, steam and camera
    /// offsets.
    /// </summary>
    private const float Offshore=600f,EjectUp=520f,Ahead=12f,
                        FallFast=54f,FallSlow=46f,Blow=1.45f,Throw=1.5f,PullAt=2f,FilmLen=2.75f,SinkFor=9f;
    private SwingPlayerMotor _m;
    private Rigidbody _rb;
    private Transform _pod,_door;
    private Vector3 _pos,_vel,_land,_side;
    /// <summary>
    /// _wetT stays below zero until the splash and then counts seconds in the water; _smokeAt and
    /// _steamAt hold the next Time.time at which a puff may spawn.
    /// </summary>
    private float _t,_wetT=-1f,_seaY=0f,_smokeAt,_steamAt;
    private bool _thrown,_pulled,_done,_saved;
    /// <summary>
    /// The player's renderers, with whether each was enabled, so that Hide(false) puts them back as
    /// they were.
    /// </summary>
    private Renderer[] _hide; private bool[] _hideWas;
    /// <summary>
    /// The pod copy's cloned materials, destroyed in OnDestroy.
    /// </summary>
    private readonly List<Material> _mats=new(32);
    private SwingCutscene _film;
    /// <summary>
    /// Seconds the player has stood on his feet without a break.
    /// </summary>
    private float _footT;

    internal static void Begin(SwingPlayerMotor m,Vector3 from,Transform podBody)
    {
        if(m==null) return;
        // The host runs the whole sequence, owns the pod copy and removes itself in Update.
        var go=new GameObject("~The drop pod, falling"); var me=go.AddComponent<SwingLairPodFall>();
        me._m=m; me._rb=m.GetComponent<Rigidbody>();
        me.StartCoroutine(me.Run(from,podBody));
    }

    IEnumerator Run(Vector3 from,Transform podBody)
    {
        var toLand=new Vector2(-from.x,-from.z); var dir=toLand.normalized;
        // From the start point, clamped to 4000 m from the origin, it steps 20 m at a time toward
        // the origin, at most 400 steps, until the shoreline reports city land; coordinates are
        // scaled by 6.76 for that test.
        var land=new Vector2(from.x,from.z); if(land.magnitude>4000f) land=land.normalized*4000f;
        bool okL=false;
        for(int i=0;i<400 && !okL;i++){ land+=dir*20f; okL=SwingShoreline.IsCityLand(land.x*6.76f,land.y*6.76f); }
        // _land is the unit heading toward the landfall and _side is at right angles to it in the
        // horizontal plane.
        _land=new Vector3(dir.x,0f,dir.y); _side=new(_land.z,0f,-_land.x);
        var e=new Vector3(land.x,0f,land.y);

        MakeHer(podBody);
        if(_pod!=null) _pod.gameObject.SetActive(false);
        // The copy stays hidden until it is posed over the sea, and the player makes the move
        // while hidden.
        Hide(true); string tw; SwingFastTravel.ToSpot(_m,new Vector3(land.x,40f,land.y),out tw);
        for(int i=0;i<4;i++) yield return null;

        float us=6.76f,fallFor=11.904348f;
        Vector3 where=e-_land*Offshore;
        // It tries the spot straight out first, then alternates to either side: offsets 0, -90,
        // +90, -180, +180, -270, +270 m. Each is tested where the pod should hit the water after
        // drifting at Ahead for fallFor seconds, about 143 m nearer shore. If none is clear, the
        // straight-out spot stays.
        for(int i=0;i<7;i++){ var s=e-_land*Offshore+_side*(90f*((i+1)/2)*(i%2==0?1:-1)); if(ClearToFall(s+_land*Ahead*fallFor,us)){ where=s;break;} }
        where.y=EjectUp;
        _pos=where+Vector3.up*78.3f-_land*17.400002f;
        _vel=Vector3.down*FallFast+_land*Ahead;
        // Sea height is sampled once, at the predicted splash point, and Fall measures the splash
        // against it.
        _seaY=SeaAt(where+_land*Ahead*fallFor);
        if(_pod!=null){ Pose(0); _pod.gameObject.SetActive(true); }
        // The player stays kinematic, out of physics, until ThrowHim.
        if(_rb!=null){ _rb.isKinematic=true; _rb.position=_pos; _m.transform.position=_pos; }
        _m.ForgetSafePosition();
        Debug.Log($"[SWING] lair · the drop pod over the sea: the eject {Offshore:0} m off the waterfront, {EjectUp:0} m up, at ({where.x:0}, {where.z:0})");
        Film();
    }

    static bool ClearToFall(Vector3 at,float us)
    {
        if(SwingShoreline.IsCityLand(at.x*us,at.z*us)||SwingOcean.IsLand(at.x*us,at.z*us)) return false;
        var ships=new List<SwingBoats.MapBoat>(16); SwingBoats.MapBoats(ships);
        // A boat blocks the spot if it is within 60 m plus its length, measured flat.
        foreach(var s in ships){if(new Vector2(s.at.x-at.x,s.at.z-at.z).magnitude<60f+s.length)return false;}
        return true;
    }

    static float SeaAt(Vector3 p)
        => -2.0710058f +SwingOcean.HeightAt(p.x,p.z);

    void MakeHer(Transform podBody)
    {
        if(podBody==null)return;
        var copy=Object.Instantiate(podBody.gameObject);
        copy.name="The drop pod (falling)"; _pod=copy.transform; _pod.SetParent(transform,true);
        _pod.localScale=podBody.lossyScale;
        // The copy loses its colliders and lights, and every material is cloned so the copy can
        // change without touching the source's shared materials.
        foreach(var c in copy.GetComponentsInChildren<Collider>(true))Destroy(c);
        foreach(var l in copy.GetComponentsInChildren<Light>(true))Destroy(l);
        foreach(var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            var mats=r.sharedMaterials;
            for(int i=0;i<mats.Length;i++) if(mats[i]!=null){mats[i]=new Material(mats[i]); _mats.Add(mats[i]);}
            r.sharedMaterials=mats;
        }
        // Without a child by this name there is no door to toss.
        _door=_pod.Find("Hatch door");
        Pose(0); SwingReplay.Keep(_pod);
    }

    /// <summary>wob 0..1 - how much the pod sways and spins.</summary>
    void Pose(float wob)
    {
        if(_pod==null)return;
        _pod.position=_pos;
        // At wob 0 the pod faces straight along _land; at 1 it pitches up to 4°, rolls up to 5°
        // and turns a further 9° per second of _t.
        _pod.rotation=Quaternion.LookRotation(_land,Vector3.up)*Quaternion.Euler(Mathf.Sin(_t*1.7f)*4f*wob,_t*9f*wob,Mathf.Sin(_t*1.3f)*5f*wob);
    }

    Vector3 Hatch=> _pod!=null? _pod.TransformPoint(new Vector3(0,1.3f,2.6f)):_pos+_land*2.6f+Vector3.up*1.3f;
    Vector3 Him=> _m!=null? _m.transform.position+Vector3.up*1f:_pos;

    // ---------------------------------------------- the eject's film
    void Film()
    {
        var shots=new List<SwingCutscene.Shot>();
        var cues=new List<SwingCutscene.Cue>();
        shots.Add(new SwingCutscene.Shot{at=0,len=1.55f,
            eyeOn=()=>_pos+_side*15f+Vector3.up*4.5f-_land*7f,
            lookOn=()=>_pos+Vector3.down*2.5f+_land*6f,
            fov=50,aperture=0,hand=.35f,note="the pod over the sea"});
        var behind2=_pos+_land*18f+Vector3.down*81f+_side*17f+Vector3.up*Throw+_land*3f;
        // The second camera is fixed from the pod's position when the film starts and slides 9 m
        // down over its 1.2 s; it looks closer to the player once he is out.
        shots.Add(new SwingCutscene.Shot{at=1.55f,len=1.2f,
            eye=behind2, eyeTo=behind2+Vector3.down*9f,
            lookOn=()=>Vector3.Lerp(_pos,Him,_thrown?.7f:.3f),
            fov=56,aperture=0,hand=.3f,note="thrown clear"});
        cues.Add(new SwingCutscene.Cue{at=.2f,act=()=>SwingSfx.Sea("swing_whoosh",_pos,1f,40),sound=true});
        // Cue order matters: the hatch blows at 1.45 s, the throw comes at 1.5 s and the chute at
        // 2 s.
        cues.Add(new SwingCutscene.Cue{at=Blow,act=BlowHatch,sound=true,note="the hatch blows"});
        cues.Add(new SwingCutscene.Cue{at=Throw,act=ThrowHim,note="thrown clear"});
        cues.Add(new SwingCutscene.Cue{at=PullAt,act=PullChute,note="the chute"});
        // The last two callbacks are the end and skip handlers, and both reach Live, so a skipped
        // film still pulls the chute.
        _film=SwingCutscene.Play("The drop pod: the eject",shots,cues,null,
            ()=>_pod!=null? _pod.position:Him,
            ()=>Live(false),()=>Live(true));
        _film.Fades(.01f,.01f);
    }

    void BlowHatch()
    {
        var h=Hatch; SwingSfx.Sea("hatch_decompress",h,1f,60f); SwingSfx.Sea("blast_door",h,.9f,60f);
        SwingRumble.Pulse(.7f,.6f,.35f,0f,0f);
        SwingFire.Sparks(h,30,7f); for(int i=0;i<6;i++) SwingAircraftFx.Smoke(h+Random.insideUnitSphere*1.2f);
        // The door leaves the pod's hierarchy before it is tossed, and the field is cleared so it
        // is tossed only once.
        if(_door!=null){_door.SetParent(null,true); SwingParachute.Toss(_door.gameObject,_vel+_land*22f+Vector3.up*6f+_side*Random.Range(-4f,4f),Random.insideUnitSphere*500f,30f); _door=null;}
        Debug.Log("[SWING] lair · the drop pod's hatch blows");
    }

    void ThrowHim()
    {
        // The guard keeps the cue and PullChute from throwing him twice.
        if(_thrown || _m==null)return; _thrown=true; Hide(false);
        var at=Hatch+_land*.8f;
        if(_rb!=null){_rb.isKinematic=false; _rb.position=at; _m.transform.position=at; _rb.linearVelocity=_vel+_land*10f+Vector3.up*3f;}
        _m.LeaveGroundForImpulse();
        _m.ForgetSafePosition(); _m.FaceYaw(Mathf.Atan2(_land.x,_land.z)*Mathf.Rad2Deg);
        Debug.Log("[SWING] lair · thrown clear of the drop pod");
    }

    void PullChute()
    {
        // The chute is never pulled before the throw, which unhides him and gives him physics.
        if(_pulled || _m==null)return; if(!_thrown)ThrowHim(); _pulled=true;
        var vel=_rb!=null? _rb.linearVelocity:_vel;
        bool had=SwingParachute.Pull(_m.transform.position,vel);
        Debug.Log("[SWING] lair · his chute "+(had?"open over the sea: he steers in to the waterfront":"would not open (the chute had him already?)"));
    }

    void Live(bool skipped)
    {
        _film=null;
        if(!_pulled)PullChute();
        Debug.Log($"[SWING] lair · the eject's film {(skipped?"skipped":"over")}: his, under the canopy");
    }

    // ------------------------------------------------- the fall
    void Update()
    {
        float dt=Time.deltaTime;
        // She falls only once Run has put her over the sea and shown her.
        if(_pod!=null&&!_done&&_pod.gameObject.activeSelf) Fall(dt);
        if(_pulled && !_saved && _m!=null) WatchLanding();
        // When the pod is gone or never existed, the host waits for the save, for death or for the
        // loss of the player.
        if(_done||_pod==null)
            if(_saved||_m==null||SwingPlayerDamage.Dead) Destroy(gameObject);
    }

    void Fall(float dt)
    {
        _t+=dt;
        if(_wetT<0)
        {
            // Over 5 s the sink speed eases from 54 to 46 m/s; at 2.5 s it is 50.
            float sink=Mathf.Lerp(FallFast,FallSlow,Mathf.Clamp01(_t/5f)); // the canopy bites: a touch slower
            _vel=Vector3.down*sink+_land*Ahead; _pos+=_vel*dt;
            Pose(1);
            if(_t<8f && Time.time>=_smokeAt){ _smokeAt=Time.time+.09f; SwingAircraftFx.Smoke(_pos+Vector3.down*.4f-_vel.normalized*Throw); }
            // Within 0.4 m of the sampled sea, Crash sets _wetT to 0, which switches the next
            // frames to the sinking branch.
            if(_pos.y<=_seaY+.4f) Crash();
            return;
        }
        _wetT+=dt; float s=Mathf.Clamp01(_wetT/SinkFor);
        // The pod sinks on a quadratic ease to 9 m below its first depth over SinkFor; at 4.5 s of
        // 9 it is 2.25 m down.
        _pos.y=_seaY-.6f-s*s*9f; _pod.position=_pos;
        _pod.rotation=Quaternion.Slerp(_pod.rotation,Quaternion.LookRotation(_land,Vector3.up)*Quaternion.Euler(-18,25,12),dt*.6f);
        if(_wetT<4.5f && Time.time>=_steamAt){ _steamAt=Time.time+.14f; SwingAircraftFx.Smoke(new Vector3(_pos.x,_seaY+.6f,_pos.z)+Random.insideUnitSphere*Throw); }
        if(_wetT>=SinkFor) Sink();
    }

    void Crash()
    {
        _wetT=0;
        var at=new Vector3(_pos.x,_seaY,_pos.z);
        SwingSfx.Sea("boom_sub",at,1f,140f);
        SwingSfx.Sea("impact_water",at,1f,140f); SwingSfx.Sea("splash",at,1f,120f); SwingSfx.Sea("fire_hiss",at+Vector3.up,1f,70f);
        SwingSfx.Sea("car_steam",at+Vector3.up,.9f,60f);
        SwingBoats.Splash(at,_vel,18f); SwingBoats.Splash(at+Vector3.up*2f,Vector3.up*30f,10f);
        SwingRumble.Pulse(.35f,.5f,.3f,0f,0f);
        Debug.Log($"[SWING] lair · the drop pod into the sea at ({at.x:0}, {at.z:0}), {Vector3.Distance(at,Him):0} m from him: she's going under");
    }

    void Sink()
    {
        _done=true;
        SwingSfx.Sea("sink_bubbles",new Vector3(_pos.x,_seaY,_pos.z),.8f,50f);
        if(_pod!=null)Destroy(_pod.gameObject); _pod=null;
        Debug.Log("[SWING] lair · the drop pod's gone under");
    }

    /// Feet down on the land for a moment: the game saves there.
    void WatchLanding()
    {
        // Death also ends the watch, so Update can destroy the host.
        if(SwingPlayerDamage.Dead){ _saved=true; return; }
        bool foot=!SwingParachute.Holding && _m.Grounded && !SwingSwim.Holding && !SwingCutscene.Playing;
        // Any frame off his feet resets the timer; 0.4 s unbroken on his feet saves the game,
        // once.
        _footT=foot? _footT+Time.deltaTime:0;
        if(_footT<.4f)return;
        _saved=true;
        SwingSaveGame.Checkpoint();
        Debug.Log($"[SWING] lair · down from the drop pod on his feet at {_m.transform.position}: the game saved there");
    }

    void Hide(bool hide)
    {
        if(_m==null)return;
        if(hide)
        {
            // A second hide would record the already-hidden state and lose the real one.
            if(_hide!=null)return;
            _hide=_m.GetComponentsInChildren<Renderer>(true); _hideWas=new bool[_hide.Length];
            for(int i=0;i<_hide.Length;i++){_hideWas[i]=_hide[i]!=null&&_hide[i].enabled; if(_hide[i]!=null)_hide[i].enabled=false;}
            SwingCutscene.HidesHim=true;
            return;
        }
        if(_hide!=null) for(int i=0;i<_hide.Length;i++) if(_hide[i]!=null)_hide[i].enabled=_hideWas[i];
        _hide=null; SwingCutscene.HidesHim=false;
    }

    void OnDestroy()
    {
        if(_hide!=null)Hide(false);
        // If the host goes before the throw, the player is given back to physics unless the chute
        // holds him.
        if(_rb!=null&&!_thrown&&!SwingParachute.Holding)_rb.isKinematic=false;
        foreach(var m in _mats)if(m!=null)Destroy(m);
        _mats.Clear();
    }
}
}
