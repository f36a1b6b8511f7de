/*
 * Puts a desk NPC at this object's position and lets the player talk to him, tap him, and have him
 * shot once the rent is paid. At Start, Post tries to add him to the running bystander crowd as a
 * posted civilian; if no active crowd exists, Staff builds a standalone flesh dummy two seconds
 * later. Most properties branch on whether _civ or _man exists, so either form answers position,
 * visibility and duty questions. PayRent sets the static Paid flag, and Update keeps retrying the
 * kill until the civilian is drawn, then keeps him down.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The man at the desk who doesn't let you leave (chapter 2).
    /// </summary>
    public sealed class SwingConcierge : MonoBehaviour, ISwingInteractable, ISwingPersonHold
    {
        /// <summary>
        /// Talking needs all three: standing at his post alive, visibly present, and the story
        /// guide waiting on him.
        /// </summary>
        public bool CanInteract => OnDuty && Drawn && SwingStoryGuide.ConciergeWaiting;

        public string InteractVerb => "TALK";
        public float InteractReach => 2.4f;
        /// <summary>
        /// Picks the civilian's root, then the dummy's transform, and falls back to this
        /// component's own transform when neither exists.
        /// </summary>
        public Transform InteractRoot => _civ != null ? (_civ.root != null ? _civ.root : transform) : (_man ? _man.transform : transform);
        public Bounds InteractBounds => Drawn
            ? new Bounds(Feet + Vector3.up * 0.95f, new Vector3(0.75f, 1.9f, 0.75f))
            : new Bounds(transform.position, Vector3.zero);

        /// <summary>
        /// Collects renderers from only one source: the civilian's mesh when posted, otherwise the
        /// dummy.
        /// </summary>
        public void InteractRenderers(List<Renderer> into)
        {
            if (_civ != null)
            {
                if (_civ.mesh != null && _civ.mesh.root != null) SwingInteract.RenderersUnder(_civ.mesh.root, into);
                return;
            }
            if (_man) SwingInteract.RenderersUnder(_man.transform, into);
        }

        public void Interact() => SwingStoryGuide.TalkToConcierge();

        /// <summary>
        /// Tapping is offered only to the crowd civilian; the dummy gets a null verb and null
        /// result.
        /// </summary>
        public string TapVerb => _civ != null ? SwingCarry.TapVerb(_civ) : null;
        public string Tap() => _civ != null ? SwingCarry.TapOn(_civ) : null;

        public string HoldVerb => "HOLD TO TALK";
        public Transform PersonRoot => InteractRoot;

        /// <summary>
        /// Registration follows enable state, so a disabled concierge drops out of interaction
        /// lookups.
        /// </summary>
        private void OnEnable() => SwingInteract.Register(this);
        private void OnDisable() => SwingInteract.Unregister(this);

        private AudioSource _voice;
        public void Speak(string clip)
        {
            // Missing clips only log a warning and return, so a bad name never creates the voice
            // source.
            AudioClip a = Resources.Load<AudioClip>("VO/" + clip);
            if (a == null)
            {
                Debug.LogWarning($"[SWING] concierge · no line VO/{clip}");
                return;
            }
            if (_voice == null)
            {
                // Created once on first speech and reused; 3D sound with linear falloff from 3 to
                // 30 units, no doppler.
                _voice = new GameObject("ConciergeVoice").AddComponent<AudioSource>();
                _voice.priority = 0;
                _voice.spatialBlend = 1f;
                _voice.spread = 110f;
                _voice.dopplerLevel = 0f;
                _voice.rolloffMode = AudioRolloffMode.Linear;
                _voice.minDistance = 3f;
                _voice.maxDistance = 30f;
                _voice.playOnAwake = false;
            }
            // Moved to head height on every call so the voice follows wherever his feet are now.
            _voice.transform.position = Feet + Vector3.up * 1.6f;
            // Cuts off any line still playing on this source before the new one starts, so lines
            // never overlap.
            _voice.Stop();
            _voice.PlayOneShot(a);
        }
        private SwingFleshDummy _man;
        private SwingPlayerMotor _motor;
        private float _home;

        public static SwingConcierge Instance { get; private set; }

        private SwingBystanders.Civ _civ;

        /// <summary>
        /// The last concierge to wake becomes the static target PayRent uses.
        /// </summary>
        private void Awake() => Instance = this;

        /// <summary>
        /// A posted civilian counts only while his root is active in the hierarchy; the dummy
        /// counts whenever it exists.
        /// </summary>
        private bool Drawn => _civ != null ? (_civ.root != null && _civ.root.gameObject.activeInHierarchy) : _man != null;

        /// <summary>The feet — so the rent knows where to arrive.</summary>
        public Vector3 Feet => _civ != null ? (Drawn ? _civ.pos / 6.76f : transform.position) : (_man ? _man.Feet : transform.position);

        /// <summary>True while he's working — standing at the desk and not yet shot.</summary>
        public bool OnDuty => _civ != null ? (!_civ.isDead && _civ.state == "stand" && Time.time >= _civ.postBackAt) : (_man != null && !_man.Down);

        /// <summary>
        /// Which way is in front of the desk — out through the doors, where you come in.
        /// </summary>
        public Vector3 Doors
        {
            get
            {
                Vector3 f = transform.forward;
                f.y = 0f;
                // Falls back to world forward when the transform points straight up or down and
                // the flattened vector is near zero.
                return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
            }
        }

        private void Start()
        {
            // Staff runs only when Post found no active crowd.
            if (!Post()) Invoke(nameof(Staff), 2f);
        }

        /// <summary>Tonight's rent, paid. He doesn't like the question.</summary>
        public static bool Paid { get; private set; }

        /// <summary>
        /// Pay the rent.
        /// </summary>
        public static void PayRent()
        {
            Paid = true;
            if (Instance != null) Instance.KillForTheRent();
        }

        /// <summary>
        /// Shot dead for the rent — through the head, at his desk (chapter 2). Once dead he stays down.
        /// </summary>
        public void KillForTheRent()
        {
            // Set again here so a direct call also marks the rent paid.
            Paid = true;
            if (_civ != null)
            {
                // Already dead: just pin the down timer so he never gets up, and skip a second
                // hit.
                if (_civ.isDead) { _civ.downT = 1e9f; return; }
                // Not drawn yet: nothing is shot, but Paid stays true, so Update calls this again
                // once he appears.
                if (!Drawn || _civ.mesh == null) return;
                Vector3 away = -transform.forward;
                away.y = 0f;
                // Knockback points out the back of the desk, flattened; Vector3.back is the
                // fallback for a vertical forward.
                away = away.sqrMagnitude > 1e-4f ? away.normalized : Vector3.back;
                SwingBystanders.Hit(_civ, away.x, away.z, 8f, 0f, true, true);
                _civ.downT = 1e9f;
                SwingProceduralRig rig = _civ.mesh != null ? _civ.mesh.Rig : null;
                // Uses the rig's head bone when present, else a fixed 1.62 above the feet.
                Vector3 head = rig != null && rig.BoneHead != null ? rig.BoneHead.position : Feet + Vector3.up * 1.62f;
                var blood = new Color(0.9f, 0.92f, 0.95f);
                SwingFleshDummy.Shot(_civ.mesh, head + transform.forward * 0.08f, away, 1.8f, blood);
                Vector3 chest = rig != null && rig.BoneUpperBody != null ? rig.BoneUpperBody.position : Feet + Vector3.up * 1.3f;
                SwingFleshDummy.Shot(_civ.mesh, chest + transform.forward * 0.1f + transform.right * 0.06f, away, 1.2f, blood);
                SwingFleshDummy.Shot(_civ.mesh, chest + transform.forward * 0.1f - transform.right * 0.05f - Vector3.up * 0.1f, away, 1.2f, blood);
                Debug.Log("[SWING] concierge · paid: shot through the head at his desk (chapter 2)");
                return;
            }
            Debug.Log("[SWING] concierge · paid, but no crowd is running: the dummy stays on his desk (chapter 2)");
        }

        private bool Post()
        {
            SwingBystanders crowd = SwingBystanders.Instance;
            if (crowd == null || !crowd.isActiveAndEnabled) return false;
            Vector3 one = transform.forward; one.y = 0f;
            // Yaw in radians from +Z; forward (1,0,0) gives π/2, posted as 90 degrees.
            _home = Mathf.Atan2(one.x, one.z);
            SwingBystanders.Outfit look = SwingBystanders.BystanderOutfit(OfficeLook());
            look.woman = false;
            int chest = look.head;
            int drawn = 1000;
            // Unpacks a 0xRRGGBB int into a colour; 0x336699 becomes (0.2, 0.4, 0.6).
            var skin = new Color((chest >> 16 & 255) / 255f, (chest >> 8 & 255) / 255f, (chest & 255) / 255f);
            _civ = SwingBystanders.Post(transform.position, _home * Mathf.Rad2Deg, look,
                m => SwingNpcWardrobe.WearNow(m, drawn, skin, SwingNpcWardrobe.GearFor(drawn)));
            _civ.scale = 1f;
            _civ.floors = true;
            Floor(transform.position);
            Debug.Log($"[SWING] concierge · posted on the desk at {transform.position} (one of the street)");
            return true;
        }

        /// <summary>The deck slab, under a concierge on his feet.</summary>
        private static void Floor(Vector3 feet)
        {
            // The 0.3-tall slab is centred 0.15 below the feet, so its top sits exactly at foot
            // level.
            var floor = new GameObject("ConciergeFloor").AddComponent<BoxCollider>();
            floor.transform.position = feet + Vector3.down * 0.15f;
            floor.size = new Vector3(3.2f, 0.3f, 3.2f);
        }

        /// <summary>
        /// Fallback when no crowd runs: a dummy under a new "Concierge" object, with a floor slab
        /// under it.
        /// </summary>
        private void Staff()
        {
            int look = OfficeLook();

            Vector3 one = transform.forward; one.y = 0f;
            _home = Mathf.Atan2(one.x, one.z);
            Vector3 feet = transform.position;
            Floor(feet);
            var parent = new GameObject("Concierge").transform;
            _man = SwingFleshDummy.Build(parent, feet, _home * Mathf.Rad2Deg, quiet: true, look: look, wardrobeSet: 1000);
            if (_man != null) Debug.Log($"[SWING] concierge · on the desk at {feet} (the dummy: no crowd)");
        }

        private static int OfficeLook()
        {
            // Returns the first of the first 400 outfit indices whose chest colour matches; 7 if
            // none does.
            for (int i = 0; i < 400; i++)
                if (SwingBystanders.BystanderOutfit(i).chest == 0xE7EDF4) return i;
            return 7;
        }

        /// <summary>Keeps the shot man down; the dummy turns toward the player when he's near.</summary>
        private void Update()
        {
            if (_civ != null)
            {
                if (_civ.farOff && SwingStoryGuide.ConciergeWaiting) _civ.farOff = false;   // waiting at his desk
                if (Paid && !_civ.isDead && Drawn && _civ.mesh != null) KillForTheRent();    // he is shot when YOU get there
                if (Paid && _civ.isDead) _civ.downT = 1e9f;                                  // stays down
                return;
            }
            if (_man == null || _man.Down) return;
            // The player motor is searched for each frame until found, then cached.
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (_motor == null) return;
            Vector3 to = _motor.transform.position - _man.Feet;
            to.y = 0;
            // Within 7 units he turns toward the player, otherwise back to his home heading.
            float warm = to.magnitude < 7f ? Mathf.Atan2(to.x, to.z) : _home;
            // Eases in degrees with t = deltaTime × 3; at 60 fps that closes about 5% of the
            // remaining angle per frame.
            _man.FacingRadians = Mathf.LerpAngle(_man.FacingRadians * Mathf.Rad2Deg, warm * Mathf.Rad2Deg, Time.deltaTime * 3f) * Mathf.Deg2Rad;
        }
    }
}
