using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Touch a lamp in your room to switch it off - or on again. The apartment's lights switch its fixture,
    /// and the bulb and shade change to their lit or dim look.
    ///
    /// It belongs to one apartment, so it lives with that apartment's build, which hands it its lights,
    /// its fixture and its parts (the bulb, the shade, the stand).
    public sealed class SwingLamp : MonoBehaviour, ISwingInteractable
    {
        private const float ReachMetres = 1.3f;

        private SwingApartmentLights _lights;
        private Renderer _bulb, _shade, _base;     // the shade's the lit bit; the bulb shows the lamp is live at all
        /// The lit bulb goes on again when you switch it back on: the dim one stays for "off".
    private Material _bulbOn;
    private static Material _bulbOff, _shadeLit, _shadeDark;

        public static System.Collections.Generic.IReadOnlyList<SwingLamp> All => _all;

        public void Configure(SwingApartmentLights lights,int fixture,Renderer bulb,
            Renderer shade=null,Renderer stand=null)
        {
            _lights=lights; _fixture=fixture; _bulb=bulb; _shade=shade; _base=stand;
            // The bulb's own material is kept as its "on" look; Rewire does not refresh it.
            if(_bulb!=null)_bulbOn=_bulb.sharedMaterial;
            // The bulb and the shade cast no shadows of their own.
            if(_bulb!=null)_bulb.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            if(_shade!=null)_shade.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// Which of the apartment's fixtures this lamp switches.
        public int Fixture => _fixture;

        /// Swap in a new bulb and shade, then set them to match whether the lamp's on.
        public void Rewire(Renderer bulb,Renderer shade)
        {
            if(bulb!=null){_bulb=bulb;_bulb.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
            if(shade!=null){_shade=shade;_shade.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;}
            // This reapplies the current state to the new parts without flipping it.
            Set(On);
        }

        public bool CanInteract=>isActiveAndEnabled &&(_bulb!=null||_shade!=null)&&!SwingStoryGuide.Talking;
        public string InteractVerb=>On?"TURN OFF THE LAMP":"TURN ON THE LAMP";
        public float InteractReach=>ReachMetres;
        public Transform InteractRoot=>transform;
        public Bounds InteractBounds
        {
            get { var r=GetComponent<Renderer>();
                var b=r!=null?r.bounds:new Bounds(transform.position,Vector3.one*0.2f);
                if(_shade!=null)b.Encapsulate(_shade.bounds);
                if(_bulb!=null)b.Encapsulate(_bulb.bounds);
                if(_base!=null)b.Encapsulate(_base.bounds);
                return b; }
        }
        public void InteractRenderers(List<Renderer> into)
        { var r=GetComponent<Renderer>(); if(r!=null)into.Add(r); if(_shade!=null)into.Add(_shade);
          if(_bulb!=null)into.Add(_bulb); if(_base!=null)into.Add(_base); }
        public void Interact()
        {
            Set(!On);
            SwingSfx.LampClick(Top);
        }
        void Start() { Set(On); }       // make sure the room matches how it is when you arrive
        void OnEnable() { _all.Add(this); SwingInteract.Register(this); }
        void OnDisable(){ _all.Remove(this); SwingInteract.Unregister(this); }

        /// Where a sound made at this lamp sits: the bulb, high up.
        public Vector3 Top => _bulb!=null?_bulb.bounds.center:transform.position+Vector3.up*1.5f;

        /// Whether the lamp is on.
        public bool On { get; private set; } = true;
        private int _fixture=-1;

        /// Turn the lamp on or off: the fixture's light and the bulb and shade change with it.
        public void Set(bool on)
        {
            On=on;
            if(_lights!=null)_lights.SetFixtureOn(_fixture,on);
            // These materials are static and never destroyed; they are shared by every lamp for
            // the whole session.
            if(_bulbOff==null)                  // the shared materials, made once for every lamp
            {
                var stdSh=Shader.Find("Standard");
                _bulbOff=new Material(stdSh){name="LampBulbOff",color=new Color(0.78f,0.76f,0.72f)};
                _bulbOff.SetFloat("_Glossiness",0.4f);
                _shadeDark=new Material(stdSh){name="LampShadeOff",color=new Color(0.9f,0.87f,0.8f)};
                _shadeDark.SetFloat("_Glossiness",0.12f);
                _shadeLit=new Material(stdSh){name="LampShadeOn",color=new Color(1f,0.95f,0.86f)};
                _shadeLit.SetFloat("_Glossiness",0.12f);
                _shadeLit.EnableKeyword("_EMISSION");
                _shadeLit.SetColor("_EmissionColor",new Color(1f,0.74f,0.45f)*1.25f);
                _shadeLit.globalIlluminationFlags=MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            // If Configure got no bulb, _bulbOn is null and later bulbs get no "on" material here.
            if(_bulb!=null)_bulb.sharedMaterial= on ? _bulbOn : _bulbOff;
            if(_shade!=null)_shade.sharedMaterial= on ? _shadeLit : _shadeDark;
        }

        /// Is there a lamp within reach of this spot.
        public static bool AnyInReach(Vector3 p)
        { return Nearest(p,ReachMetres)!=null; }

        public static SwingLamp Nearest(Vector3 p,float metres)
        {
            // It starts at the reach limit, so a lamp only counts when it is strictly closer than
            // metres horizontally.
            SwingLamp best=null; var bd=metres;
            foreach(var l in _all)
            {
                if(l==null)continue;
                // It accepts lamps from half a metre below to 2.6 m above the point; only the
                // horizontal distance is compared.
                var d=l.Top-p; if(d.y<-0.5f||d.y>2.6f)continue;     // a lamp upstairs isn't for you
                d.y=0; if(d.magnitude<bd)
                { bd=d.magnitude; best=l; }
            }
            return best;
        }

        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private void Update()
        {
            // Find the player once; the lamp nearest him answers his interact press.
            if(_motor==null)
            {
                _motor=UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                if(_motor==null)return;
                _input=_motor.GetComponent<SwingInput>();
            }
            if(_input==null||!_input.InteractPressed)return;
            // Not while the character editor is open or the guide is talking.
            if(SwingCharacterEditor.Active||SwingStoryGuide.Talking)return;
            // Every lamp runs this Update, but only the nearest one within reach acts, so a single
            // press toggles one lamp.
            if(Nearest(_motor.transform.position,ReachMetres)!=this)return;
            Interact();
        }

        /// Every enabled lamp.
        private static readonly List<SwingLamp> _all=new List<SwingLamp>();
    }
}
