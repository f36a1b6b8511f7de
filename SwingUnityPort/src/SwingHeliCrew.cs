using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// THE PEOPLE IN THE COCKPIT — and the gunner in the doorway.
    ///
    /// The same street body the bystanders use: bones, the ragdoll that answers a hit,
    /// and the drawing of their clothes, so the round that finds a man finds his body.
    /// What is different is only the chair: a fixed frame the body is posed in and
    /// parented to, so it yaws and banks with the fuselage.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SwingHeliCrew : MonoBehaviour
    {
        /// <summary>
        /// Picks which seat a body belongs to, and with it the posing marks, the cabin solids and
        /// the death path.
        /// </summary>
        public enum Role { Pilot, Gunner }

        /// <summary>
        /// Factor between the flight transform's space and the rig's joint space: joints read with
        /// ReadRagdollJointsSource are divided by it, and seat-space points are multiplied by it
        /// before they are written into ragdoll nodes.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Compared with Seat.hurt. In Struck, force times region Weight adds up, so two chest
        /// rounds of force 0.5 reach 1 and kill, while two hand rounds of 0.5 add only 0.5.
        /// </summary>
        const float GunnerHolds = 1f;  // one full round through him ends the gunner
        const float ArmsFollow = 160f; // rate the gunner's arms move to a gun he is shot off
        const float StandInScreen = 0.002f;
        /// <summary>
        /// Minimum frame gap between body builds. It is shared by every crew through the static
        /// _madeFrame.
        /// </summary>
        const int MakeEvery = 3;

        /// <summary>
        /// Static counter across all crews. It picks skin tones in turn and seeds body ids; masking
        /// with int.MaxValue keeps the modulo non-negative after the counter wraps.
        /// </summary>
        static int _serial;

        /// <summary>The machine this crew sits in.</summary>
        public SwingHeliRig rig;

        Seat _pilot;
        Seat _gunner;
        bool _relod;
        /// <summary>
        /// Records that Wrecked itself set rig.Manned, so Restore clears only a flag this crew
        /// raised.
        /// </summary>
        bool _manned;
        /// <summary>
        /// Camera.main cached once per frame and shared by every crew through Seen.
        /// </summary>
        static Camera _cam;
        static int _camFrame = -1;
        /// <summary>
        /// Starts far in the past so the first Make is not throttled by MakeEvery.
        /// </summary>
        static int _madeFrame = -100;

        /// <summary>
        /// Both seats in the order they were created; every per-seat loop walks this list.
        /// </summary>
        readonly List<Seat> _seats = new List<Seat>(2);
        /// <summary>
        /// -1 means not yet asked, 0 means no and 1 means yes.
        /// </summary>
        int _army = -1;

        /// <summary>
        /// Scratch lists reused by Relod. They are static because Relod fills and empties them
        /// within one call.
        /// </summary>
        static readonly List<Renderer> _near = new List<Renderer>(96);
        static readonly List<Renderer> _beyond = new List<Renderer>(16);
        /// <summary>
        /// Packed integer colours used as the head colour of each new outfit, chosen by _serial.
        /// </summary>
        internal static readonly int[] Skins = { 15253666, 14131839, 13010527, 9394746, 16046273, 6240804 };
        /// <summary>
        /// Pose indices tested by StruckSeat. Trunk places index 2 above the chest, 1 at the chest
        /// and 0 at the pelvis, and each index is paired with the radius at the same position in
        /// Marks3R.
        /// </summary>
        static readonly int[] Marks3 = { 2, 1, 0 };
        static readonly float[] Marks3R = { 0.13f, 0.2f, 0.18f };

        /// <summary>
        /// False when no gunner seat exists, as well as when he is dead or has left.
        /// </summary>
        public bool GunnerAlive => _gunner != null && !_gunner.dead && !_gunner.gone;
        public bool HasGunner => _gunner != null;

        // A lookup per seat per frame for the news of a war — cached.
        public bool Army
        {
            get
            {
                // Looked up once: a SwingStoryDamChopper or SwingDam anywhere above in the
                // hierarchy makes it 1. The answer is never recomputed, so later reparenting does
                // not change it.
                if (_army < 0)
                    _army = GetComponentInParent<SwingStoryDamChopper>() != null || GetComponentInParent<SwingDam>() != null
                        ? 1 : 0;
                return _army == 1;
            }
        }

        /// <summary>
        /// A kill is reported with weight 1 as "innocent killed", a wound with 0.3 as "innocent
        /// hurt", along with this crew's Side and Army.
        /// </summary>
        void Record(bool killed, Vector3 at) =>
            SwingBystanders.ByHim(Side, Army, killed, killed ? 1f : 0.3f,
                killed ? "innocent killed" : "innocent hurt", at);

        /// <summary>Whether the collider is one of THIS crew's bodies, and whose.</summary>
        internal bool Owns(Collider col, out Role role)
        {
            // Role defaults to Pilot, so the out value is set even when the method returns false.
            role = Role.Pilot;
            if (col == null) return false;
            var f = col.GetComponent<Flesh>();
            if (f != null && f.crew == this)
            {
                role = f.role;
                return true;
            }
            // Only SeatPilot gives a seat a capsule, so a capsule hit returns true with role left
            // at Pilot.
            if (_pilot != null && col == _pilot.capsule) return true;
            return false;
        }

        /// <summary>How much of a man is in the cut.</summary>
        internal static float Weight(Collider col)
        {
            // A collider with no Flesh, such as the pilot's capsule, weighs as a trunk hit.
            var f = col != null ? col.GetComponent<Flesh>() : null;
            return f != null ? Weight(f.region) : 1f;
        }

        /// <summary>
        /// Head and neck count double, trunk parts once and limbs half. A gunner hit with force 0.5
        /// dies from one head round (0.5 × 2 = 1) but needs four hand rounds.
        /// </summary>
        internal static float Weight(SwingCharacterRegion region)
        {
            switch (region)
            {
                case SwingCharacterRegion.Head:
                case SwingCharacterRegion.Neck:
                    return 2f;
                case SwingCharacterRegion.Chest:
                case SwingCharacterRegion.Waist:
                case SwingCharacterRegion.Pelvis:
                case SwingCharacterRegion.Shoulder:
                case SwingCharacterRegion.Hip:
                    return 1f;
                default: // arms, hands, legs, feet
                    return 0.5f;
            }
        }

        public static bool IsBody(Collider col) =>
            col != null && col.GetComponent<Flesh>() != null;

        /// <summary>
        /// The ray's question, one seat at a time: the nearest hit on any seat's body
        /// within the distance, or on her capsule while no body is made for her.
        /// </summary>
        internal bool Raycast(Ray ray, float dist, out RaycastHit hit)
        {
            // Best starts at the allowed distance and shrinks with each hit, so later colliders
            // are queried only up to the nearest hit so far; the result is the closest hit across
            // every seat.
            hit = default;
            float best = dist;
            bool found = false;
            for (int s = 0; s < _seats.Count; s++)
            {
                var seat = _seats[s];
                if (seat.civ == null)
                {
                    // No body on her yet: her capsule holds the ray.
                    if (seat.capsule != null && seat.capsule.enabled && seat.capsule.gameObject.activeInHierarchy
                        && seat.capsule.Raycast(ray, out RaycastHit capH, best))
                    { best = capH.distance; hit = capH; found = true; }
                    continue;
                }
                var parts = seat.parts;
                for (int p = 0; p < parts.Count; p++)
                {
                    var c = parts[p];
                    // Parts turned off by Wound, or lying inside a body whose root is inactive,
                    // are skipped.
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (!c.Raycast(ray, out RaycastHit h, best)) continue;
                    best = h.distance;
                    hit = h;
                    found = true;
                }
            }
            return found;
        }


        /// <summary>
        /// A shot on one of her bodies: who it is, whether it counts, and what it does.
        /// </summary>
        internal void Struck(Collider col, Vector3 at, Vector3 dir, float force, bool killing, bool his = false)
        {
            // Owns also rejects colliders that belong to another crew's bodies.
            if (!Owns(col, out Role role)) return;
            Seat s = role == Role.Pilot ? _pilot : _gunner;
            // Gone is a body that has left the seat.
            if (s == null || s.gone) return;
            // Her seat closed on her: a round into it is over nobody.
            if (role == Role.Pilot && rig != null && rig.Flight != null && rig.Flight.Taken) return;
            // ONE hit per body per blast.
            if (SwingCabCrew.InBlast)
            {
                // The blast number is stored per seat, so a second collider of the same body in
                // the same blast returns here.
                if (s.blastedIn == SwingCabCrew.BlastNumber) return;
                s.blastedIn = SwingCabCrew.BlastNumber;
            }

            // A zero direction falls back to straight down, so Wound and the death paths always
            // get a unit vector.
            Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;

            // Set before any branch, so Restore rebuilds this body later even if it survives.
            s.wounded = true;
            if (role == Role.Gunner && !s.dead)
            {
                // Rounds accumulate, weighted by where they land.
                s.hurt += force * Weight(col);
                // The caller's killing flag is ignored for the gunner; only the running total
                // decides. For example, force 0.6 to the chest and then 0.6 to a hand gives 0.6 +
                // 0.3 = 0.9, which is below 1, so he lives.
                killing = s.hurt >= GunnerHolds;
                Wound(s, at, d, force, killing);
                // Wound runs first, so the round marks the body before GunnerDies hands it to a
                // slump or a ragdoll.
                if (killing) GunnerDies(s, at, d);
                if (his) Record(killing, at);
                return;
            }
            // Reached by the pilot and by a gunner who is already dead. A live pilot is recorded
            // as hurt only, and the killing flag here only shapes the wound; this method never
            // sets her dead, which PilotDies does.
            if (his && !s.dead) Record(false, at);
            Wound(s, at, d, force, killing);
        }

        /// <summary>
        /// The side the record reads him as, from the livery of the machine.
        /// </summary>
        public SwingBystanders.Side Side =>
            rig == null || rig.Livery == SwingHeli.Livery.Police ? SwingBystanders.Side.Officer
            : rig.Livery == SwingHeli.Livery.Villain ? SwingBystanders.Side.Crook : SwingBystanders.Side.Innocent;


        void Wound(Seat s, Vector3 at, Vector3 d, float force, bool killing)
        {
            // A seat that is only a capsule has no body to mark.
            if (s.civ == null || s.civ.mesh == null || s.civ.mesh.root == null) return;
            // Shock carries the flight's velocity.
            Vector3? shock = rig != null && rig.Flight != null ? rig.Flight.Velocity : (Vector3?)null;
            // A body already down settles to the round.
            if (s.slump != null && !s.slump.Over) s.slump.Shot(at, d, force, killing, shock);
            else SwingFleshDummy.Shot(s.civ.mesh, at, d, force, s.civ.shirt != null ? s.civ.shirt.color : new Color(0.1f, 0.11f, 0.1f),
                null, null, shock);

            // Whatever part the shot took off stops catching rounds.
            for (int i = 0; i < s.parts.Count; i++)
            {
                var c = s.parts[i];
                if (c == null || !c.enabled) continue;
                // Colliders are children of the drawn parts (Fit parents them), so a parent
                // renderer that the shot turned off means the part is gone and its collider must
                // stop catching rays.
                var mr = c.transform.parent != null ? c.transform.parent.GetComponent<Renderer>() : null;
                if (mr != null && !mr.enabled) c.enabled = false;
            }
        }

        internal void PilotDies(Vector3 at, Vector3 dir, bool his = false)
        {
            var s = _pilot;
            // Guarded so a second call does nothing. Dead and wounded are set before Slump, so
            // Restore later rebuilds her.
            if (s == null || s.dead) return;
            s.dead = true;
            s.wounded = true;
            if (s.civ != null) s.civ.isDead = true;
            if (his) Record(true, at);
            Slump(s, at, dir);
        }

        /// <summary>A blast near the gunner finds the closest part of his body within reach.</summary>
        internal void Blast(Vector3 at, float reach, Vector3 dir, float force, bool his = false)
        {
            // Only the gunner is reached this way; the pilot's blows come through StruckAny.
            var s = _gunner;
            if (s == null || s.dead || s.gone || s.civ == null || s.parts.Count == 0) return;
            Collider nearest = null;
            Vector3 point = at;
            // Squared distances save the square root: a reach of 2 starts the search at 4.
            float best = reach * reach;
            for (int i = 0; i < s.parts.Count; i++)
            {
                var c = s.parts[i];
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Vector3 p = c.ClosestPoint(at);
                float d2 = (p - at).sqrMagnitude;
                if (d2 < best)
                {
                    best = d2;
                    nearest = c;
                    point = p;
                }
            }
            // Killing is passed as false, so only accumulated hurt can kill. The direction runs
            // from the blast centre to the hit point, and Struck's blast guard keeps this to one
            // hit per body per blast.
            if (nearest != null) Struck(nearest, point, point - at, force, false, his);
        }

        /// <summary>The machine is a wreck: everyone still aboard dies in the seat.</summary>
        internal void Wrecked(Vector3 at)
        {
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                if (s.dead || s.gone) continue;
                if (s.role == Role.Pilot)
                {
                    // A pilot in a closed cabin survives the wreck untouched.
                    if (rig != null && rig.Flight != null && rig.Flight.Taken) continue;
                    // When the rig's pilot figure is showing but the rig is not marked manned, it
                    // is marked here, and _manned remembers this so Restore can undo it.
                    if (rig != null && rig.Pilot != null && rig.Pilot.gameObject.activeSelf && !rig.Manned)
                    {
                        rig.Manned = true;
                        _manned = true;
                    }
                }
                s.dead = true;
                if (s.civ != null) s.civ.isDead = true;
                foreach (var r in s.standIns)
                    if (r != null && s.role == Role.Gunner) r.enabled = false;
                // Slump does nothing for a seat with no built body, so such a seat is only flagged
                // dead.
                Slump(s, at, Vector3.down);
            }
            _relod = true;
        }

        /// <summary>The cabin is cut open: everyone still aboard is thrown out, away from the cut.</summary>
        internal void LaserThrownOut(Vector3 at, Vector3 dir)
        {
            // The flight velocity is read once and passed to every ejected body.
            Vector3 v = rig != null && rig.Flight != null ? rig.Flight.Velocity : Vector3.zero;
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                if (s.dead || s.gone) continue;
                if (s.role == Role.Pilot && rig != null && rig.Flight != null && rig.Flight.Taken) continue;
                s.dead = true;
                s.wounded = true;
                foreach (var r in s.standIns)
                    if (r != null) r.enabled = false;
                _relod = true;

                SwingBystanders.Civ c = s.civ;
                // Without a body, or without the street system, the seat stays dead and nothing is
                // thrown.
                if (c == null || !c.root || c.mesh == null || c.mesh.Rig == null || !c.root.gameObject.activeInHierarchy
                    || SwingBystanders.Instance == null)
                    continue;
                c.isDead = true;
                c.side = Side;
                // The seated joints are read before the ragdoll is fetched, then copied into each
                // node's pos, prev and lastGood, so the ragdoll starts from where the body sits.
                var start = c.mesh.Rig.ReadRagdollJointsSource();
                var rag = SwingBystanders.EnsureRagdoll(c, false);
                for (int j = 0; j < 15; j++) { rag.N[j].pos = start[j]; rag.N[j].prev = start[j]; rag.N[j].lastGood = start[j]; }
                // Drop removes this seat's colliders from the rig's solids before the body leaves.
                Drop(s);
                // Returns the body to the parent the street gave it (saved in Make), keeping its
                // world position.
                c.root.SetParent(s.home, true);
                s.civ = null;
                // Gone means the seat no longer owns a body; LateUpdate will not build another
                // until Restore.
                s.gone = true;

                // Horizontal direction from the cut to the body. If the body is right above the
                // cut this is near zero, so the cut's own direction is flattened instead, and then
                // -transform.right is used.
                Vector3 away = c.root.position - at;
                away.y = 0f;
                if (away.sqrMagnitude > 1e-4f) away = away.normalized;
                else
                {
                    Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                    away = flat.sqrMagnitude > 1e-4f ? flat.normalized : -transform.right;
                }
                // Multiplying by U brings the flight velocity into the rig's space.
                SwingBystanders.Unseat(c, away * 0.3f, v * U, away, 14f, 4f);
                Debug.Log(string.Format("[SWING] heli · her {0} out of her cut cabin at {1}, the street's from here",
                    s.role, c.root.position.ToString("0")));
            }
        }

        /// <summary>The pilot is thrown out of her door. False when there is no pilot to throw.</summary>
        internal bool ThrowPilotOut(Vector3 outward)
        {
            var s = _pilot;
            if (s == null || s.gone || s.dead) return false;
            // A closed cabin keeps her in; false tells the caller that nothing was thrown.
            if (rig != null && rig.Flight != null && rig.Flight.Taken) return false;
            SwingBystanders.Civ c = s.civ;
            Vector3 v = rig != null && rig.Flight != null ? rig.Flight.Velocity : Vector3.zero;
            s.dead = true;
            s.wounded = true;
            foreach (var r in s.standIns)
                if (r != null) r.enabled = false;
            _relod = true;
            // With no body built she is still marked dead, and true is returned because the throw
            // counts.
            if (c == null || !c.root || c.mesh == null || c.mesh.Rig == null || !c.root.gameObject.activeInHierarchy
                || SwingBystanders.Instance == null)
            {
                Debug.Log("[SWING] heli · her pilot thrown out of her door (no body made for him yet)");
                return true;
            }
            c.isDead = true;
            c.side = Side;
            var start = c.mesh.Rig.ReadRagdollJointsSource();
            var rag = SwingBystanders.EnsureRagdoll(c, false);
            for (int j = 0; j < 15; j++) { rag.N[j].pos = start[j]; rag.N[j].prev = start[j]; rag.N[j].lastGood = start[j]; }
            Drop(s);
            c.root.SetParent(s.home, true);
            s.civ = null;
            s.gone = true;

            Vector3 way = outward;
            way.y = 0f;
            // A throw with no horizontal part falls back to transform.right.
            way = way.sqrMagnitude > 1e-4f ? way.normalized : transform.right;
            SwingBystanders.Unseat(c, way * 0.6f, v * U, way, 18f, 3f);
            // Recorded as a kill whatever the caller's cause, since this method has no his flag.
            Record(true, c.root.position);
            Debug.Log("[SWING] heli · her pilot thrown out of her door at " + c.root.position.ToString("0") + ", the street's from here");
            return true;
        }

        /// <summary>A dead body settles in her seat, inside the cabin's solids.</summary>
        void Slump(Seat s, Vector3 at, Vector3 dir)
        {
            // A seat slumps only once, and only with a built, active body.
            if (s.slump != null || s.civ == null || !s.civ.root || s.civ.mesh == null || s.civ.mesh.Rig == null) return;
            if (!s.civ.root.gameObject.activeInHierarchy) return;
            Vector3[] joints = s.civ.mesh.Rig.ReadRagdollJointsSource();
            // Joints are brought from rig space into the flight transform's space for
            // SwingSeatBody.
            for (int i = 0; i < joints.Length; i++) joints[i] /= U;
            // The cabin solids depend on role, and the seat frame's local x picks the side they
            // sit on.
            s.slump = SwingSeatBody.Begin(transform, s.civ, joints,
                s.role == Role.Pilot ? PilotCabin(s.frame.localPosition.x) : DoorCabin(s.frame.localPosition.x),
                dir, at, false);
            if (s.slump != null)
            {
                s.slump.solid = true;
                s.slump.open = s.role == Role.Gunner;
            }
        }

        /// <summary>The pilot's seat frame: where a man's hip bone is, looking out the canopy.
        /// The capsule is her aim point until a body is made for her.</summary>
        internal void SeatPilot(Renderer figure, Collider capsule)
        {
            // The frame is created under this transform at PilotHip; Sit poses the body relative
            // to it.
            var frame = new GameObject("PilotSeat").transform;
            frame.SetParent(transform, false);
            frame.localPosition = SwingHeliShape.PilotHip;

            // Each seat takes the next skin in turn, so successive crews vary.
            int skin = Skins[(_serial++ & int.MaxValue) % Skins.Length];
            _pilot = new Seat
            {
                role = Role.Pilot,
                frame = frame,
                standIns = figure != null ? new[] { figure } : new Renderer[0],
                capsule = capsule,
                // A dark flight suit and her helmet on the body when it takes her place.
                outfit = new SwingBystanders.Outfit
                {
                    head = skin, chest = 0x171C1A, pelvis = 0x171C1A, arms = 0x171C1A,
                    hands = 0x101012, legs = 0x171C1A, feet = 0x0E0F11, hair = 0x2D1A10,
                },
                helmet = SwingHeliBuild.CrewHelmet,
                visor = SwingHeliBuild.CrewVisor,
                shadows = false,
            };
            _seats.Add(_pilot);
        }

        /// <summary>
        /// The gunner's seat, in the flight transform's frame, with the gun his hands follow.
        /// </summary>
        public void SeatGunner(Transform frame, Transform gun, Vector3 gripR, Vector3 gripL,
            Renderer[] standIns, int cloth, int vest, Material helmet)
        {
            // Ignored without a frame or when a gunner is already seated, so only the first call
            // counts.
            if (frame == null || _gunner != null) return;
            int skin = Skins[(_serial++ & int.MaxValue) % Skins.Length];
            _gunner = new Seat
            {
                role = Role.Gunner,
                frame = frame,
                gun = gun,
                gripR = gripR,
                gripL = gripL,
                standIns = standIns != null ? standIns : new Renderer[0],
                // His own clothes and kit: the cloth jacket with the vest over it and the helmet.
                outfit = new SwingBystanders.Outfit
                {
                    head = skin, chest = vest, pelvis = cloth, arms = cloth,
                    hands = 0x141416, legs = cloth, feet = 0x121214, hair = 0x0F1014,
                },
                helmet = helmet,
                shadows = true,
            };
            _seats.Add(_gunner);
        }

        void GunnerDies(Seat s, Vector3 at, Vector3 dir)
        {
            s.dead = true;
            if (s.civ != null)
            {
                s.civ.isDead = true;
                s.civ.side = Side;
            }

            foreach (var r in s.standIns)
                if (r != null) r.enabled = false;
            _relod = true;

            // Read before the hand-off, because it picks between slumping and falling out.
            bool wreck = rig != null && rig.Damage != null && rig.Damage.IsWreck;
            SwingBystanders.Civ c = s.civ;
            if (c == null || !c.root || c.mesh == null || c.mesh.Rig == null || !c.root.gameObject.activeInHierarchy)
                return;
            // On a wreck he stays and slumps on the sill; otherwise he falls out of the door.
            if (wreck || SwingBystanders.Instance == null)
            {
                Slump(s, at, dir);
                Debug.Log("[SWING] heli · her door gunner is dead on her sill");
                return;
            }
            // Same hand-off as the other ejections: the ragdoll is seeded with the seated pose,
            // then colliders are dropped and the body is reparented.
            var start = c.mesh.Rig.ReadRagdollJointsSource();
            var rag = SwingBystanders.EnsureRagdoll(c, false);
            for (int j = 0; j < 15; j++) { rag.N[j].pos = start[j]; rag.N[j].prev = start[j]; rag.N[j].lastGood = start[j]; }
            Drop(s);

            c.root.SetParent(s.home, true);
            s.civ = null;
            s.gone = true;  // retired: the slump is for a body she KEEPS

            // The seat frame's flattened forward, with 0.4 of the shot's horizontal direction
            // added. For example, forward (1,0,0) and shot (0,0,1) give (1,0,0.4), which
            // normalises to about (0.93,0,0.37).
            Vector3 behind = s.frame.forward;
            behind.y = 0f;
            behind = behind.sqrMagnitude > 1e-4f ? behind.normalized : -transform.right;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            Vector3 outward = (behind + flat * 0.4f).normalized;
            var v = rig != null && rig.Flight != null ? rig.Flight.Velocity : Vector3.zero;
            SwingBystanders.Unseat(c, behind * 0.3f, v * U, outward, 22f, 5f);
            Debug.Log("[SWING] heli · her door gunner is shot dead: out of her door at " + c.root.position.ToString("0") + ", the street's from here");
        }

        void Drop(Seat s)
        {
            for (int i = 0; i < s.parts.Count; i++)
                if (s.parts[i] != null)
                {
                    s.parts[i].enabled = false;
                    // Removed from the rig's solids before the destroy, so the rig stops counting
                    // the collider at once.
                    if (rig != null) rig.Solids.Remove(s.parts[i]);
                    Destroy(s.parts[i].gameObject);
                }
            s.parts.Clear();
            s.drawn.Clear();
            // Sweeps entries whose colliders were destroyed earlier, which Unity reports as null.
            if (rig != null) rig.Solids.RemoveAll(c => c == null);
        }

        // The cabins' solids, in the flight transform's local frame
        // (x right, y up, z nose, meters), axis-aligned to the seat.
        static (Vector3 c, Vector3 s, Quaternion r)[] PilotCabin(float x)
        {
            // Seats are mirrored on both sides at the seat's |x|, with 0.42 used when the frame is
            // near the centre. For example, x = -0.4 puts seat pans at +0.4 and -0.4.
            float side = Mathf.Abs(x) > 0.01f ? Mathf.Abs(x) : 0.42f;
            var v = new List<(Vector3, Vector3, Quaternion)>(14);
            foreach (float sgn in new[] { side, -side })
            {
                v.Add((new Vector3(sgn, -0.66f, 2.10f), new Vector3(0.46f, 0.10f, 0.46f), Quaternion.Euler(-4f, 0f, 0f)));   // seat pan
                v.Add((new Vector3(sgn, -0.31f, 1.84f), new Vector3(0.44f, 0.66f, 0.09f), Quaternion.Euler(-10f, 0f, 0f)));   // seat back
                v.Add((new Vector3(sgn, 0.09f, 1.77f), new Vector3(0.22f, 0.16f, 0.08f), Quaternion.Euler(-10f, 0f, 0f)));    // headrest
            }
            v.Add((new Vector3(0f, -0.74f, 2.80f), new Vector3(0.26f, 0.44f, 0.86f), Quaternion.identity));   // console
            v.Add((new Vector3(0, -0.27f, 3.22f), new Vector3(1.50f, 0.42f, 0.10f), Quaternion.Euler(-14f, 0f, 0f)));  // dash under the glass
            v.Add((new Vector3(0, -0.05f, 3.14f), new Vector3(1.60f, 0.03f, 0.34f), Quaternion.Euler(4f, 0f, 0f)));    // dash top
            v.Add((new Vector3(0, -1.055f, 2.40f), new Vector3(1.80f, 0.20f, 3.40f), Quaternion.identity));   // floor
            v.Add((new Vector3(0.93f, -0.20f, 2.30f), new Vector3(0.20f, 1.80f, 3.00f), Quaternion.identity));   // right wall
            v.Add((new Vector3(-0.93f, -0.20f, 2.30f), new Vector3(0.20f, 1.80f, 3.00f), Quaternion.identity));   // left wall
            v.Add((new Vector3(0, 0.78f, 2.30f), new Vector3(1.80f, 0.20f, 3.00f), Quaternion.identity));   // roof
            v.Add((new Vector3(0, -0.60f, 3.95f), new Vector3(1.60f, 1.00f, 0.20f), Quaternion.identity));   // nose panel
            return v.ToArray();
        }

        static (Vector3 c, Vector3 s, Quaternion r)[] DoorCabin(float x)
        {
            // Floor and roof of the cabin, and the two jambs of the door on the seat's side,
            // so his body settles in it instead of tumbling out.
            float side = x < 0f ? -1f : 1f;
            // Floor and roof share this z centre; the jambs stand at z 1.6 and -0.05.
            float cut = 0.775f;
            return new[]
            {
                (new Vector3(0f, -1.055f, cut), new Vector3(1.66f, 0.20f, 2.20f), Quaternion.identity),   // floor
                (new Vector3(0f, 0.76f, cut), new Vector3(1.80f, 0.20f, 2.20f), Quaternion.identity),   // roof
                (new Vector3(side * 0.83f, -0.15f, 1.6f), new Vector3(0.14f, 1.70f, 0.20f), Quaternion.identity),   // near jamb
                (new Vector3(side * 0.83f, -0.15f, -0.05f), new Vector3(0.14f, 1.70f, 0.20f), Quaternion.identity),   // far jamb
            };
        }


        /// <summary>A restart must not keep her dead or retired.</summary>
        public void Restore()
        {
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                // A slumped body is thrown away together with its colliders.
                if (s.slump != null)
                {
                    if (!s.slump.Over) s.slump.Discard();
                    s.slump = null;
                    Drop(s);
                    s.civ = null;
                }
                else if (s.civ != null)
                {
                    // A wounded or dead body is discarded so the next LateUpdate builds a fresh
                    // one.
                    if (s.wounded || s.dead)
                    {
                        Drop(s);
                        SwingBystanders.DiscardSeated(s.civ);
                        s.civ = null;
                    }
                    // Unwounded and alive she keeps her body.
                }
                // Flags are cleared before Bare, so Bare sees a living seat and shows its figures
                // again.
                s.dead = s.gone = s.wounded = false;
                s.hurt = 0f;
                s.retryAt = 0f;
                Bare(s);
            }
            // Only clears Manned if this crew set it in Wrecked.
            if (_manned && rig != null) rig.Manned = false;
            _manned = false;
            // Run at once, rather than waiting for LateUpdate.
            Relod();
        }

        /// <summary>A seat with no body: back to the figure and its capsule.</summary>
        void Bare(Seat s)
        {
            if (s.civ != null) return;
            bool keep = !s.dead && !s.gone;
            // The pilot's figure always comes back; the gunner's only while he is alive and
            // aboard.
            foreach (var r in s.standIns) if (r != null) r.enabled = s.role == Role.Pilot || keep;
            if (s.capsule != null) s.capsule.enabled = true;
        }


        // ── THE COMMAND SLOT ────────────────────────────────────────────────────
        static readonly List<SwingHeliCrew> _crews = new List<SwingHeliCrew>(8);

        /// <summary>
        /// Clears the static list when Unity registers subsystems, so crews from an earlier play
        /// session do not carry over when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshCrews() => _crews.Clear();
        /// <summary>
        /// The Contains check keeps a crew from being listed twice.
        /// </summary>
        void OnEnable() { if (!_crews.Contains(this)) _crews.Add(this); }
        void OnDisable() => _crews.Remove(this);

        void OnDestroy()
        {
            // Bodies go back to the street or their slump is discarded; the collider lists are
            // only cleared.
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                if (s.slump != null)
                {
                    if (!s.slump.Over) s.slump.Discard();
                    s.slump = null;
                    s.civ = null;
                }
                else if (s.civ != null)
                {
                    SwingBystanders.DiscardSeated(s.civ);
                    s.civ = null;
                }
                s.parts.Clear();
                s.drawn.Clear();
            }
        }

        /// <summary>One blow into every crew the dispatcher can speak to. Returns how
        /// many seats it struck.</summary>
        public static int StruckAny(in SwingBystanders.SeatBlow b)
        {
            // Blasts reach the crew through Blast, not through here.
            if (b.harm == SwingBystanders.Harm.Blast || _crews.Count == 0) return 0;
            int hit = 0;
            // Walks backwards, so a crew leaving the list during the loop does not shift the ones
            // still to come.
            for (int c = _crews.Count - 1; c >= 0; c--)
            {
                if (c >= _crews.Count) continue;  // a destroy ran between iterations — reentrancy guard
                var crew = _crews[c];
                if (crew == null || crew.rig == null) continue;
                // The reach ball only prunes crews too far away to be hit.
                if (b.only == null && (crew.transform.position - b.at).sqrMagnitude > (b.reach + 6f) * (b.reach + 6f)) continue;
                // Every seat of a crew in range is tried; StruckSeat decides reach for each.
                for (int i = 0; i < crew._seats.Count; i++)
                    hit += crew.StruckSeat(crew._seats[i], in b);
            }
            return hit;
        }

        /// <summary>One seat, one blow. Returns 1 when it struck her body, else 0.</summary>
        int StruckSeat(Seat s, in SwingBystanders.SeatBlow b)
        {
            // Her body needs to be there to be struck.
            if (s == null || s.dead || s.gone || s.civ == null || s.frame == null
                || !s.civ.root || !s.civ.root.gameObject.activeInHierarchy)
                return 0;
            bool pilot = s.role == Role.Pilot;
            // A targeted blow (only set) strikes only the seat holding that exact body; an
            // untargeted one asks the blow whether it reaches a pilot or a gunner.
            if (b.only == null ? !b.Reaches(pilot) : !ReferenceEquals(s.civ, b.only)) return 0;
            // Her seat has a closed cabin.
            if (s.role == Role.Pilot && rig != null && rig.Flight != null && rig.Flight.Taken) return 0;
            // The nearest of her marks — head, chest, hips — that the blow reaches.
            float reach = -1f;
            // The frame position stands in until a mark is found in reach.
            Vector3 where = s.frame.position;
            for (int i = 0; i < Marks3.Length; i++)
            {
                // Marks are stored in seat space, so they follow the fuselage.
                Vector3 p = s.frame.TransformPoint(s.pose[Marks3[i]]);
                // A targeted blow treats every mark as distance 0; a negative result means the
                // mark is out of reach.
                float m = b.only == null ? b.Near(p, Marks3R[i], pilot) : 0f;
                // Keeps the nearest mark in reach and its world position as the hit point.
                if (m >= 0f && (reach < 0f || m < reach))
                {
                    reach = m;
                    where = p;
                }
            }
            if (reach < 0f || !SwingBystanders.SeatReady(s, in b)) return 0;

            Vector3 way = b.Way(where);   // the blow across him

            // A lethal blow gives 9, far above GunnerHolds. Otherwise a crew whose Side is not
            // Innocent takes ManAt, and an innocent crew takes 0 force, so its members are logged
            // as struck but not damaged.
            float force = b.LethalAt(reach) ? 9f
                : Side != SwingBystanders.Side.Innocent ? b.ManAt(reach) : 0f;
            // Only untargeted blows are credited to him.
            bool his = b.his && b.only == null;
            bool down = false;
            s.wounded = true;
            if (s.role == Role.Gunner)
            {
                // Unlike Struck, no region Weight is applied here.
                s.hurt += force;
                down = s.hurt >= GunnerHolds;
                if (down) GunnerDies(s, where, way);
                if (his && (down || Side != SwingBystanders.Side.Innocent)) Record(down, where);
            }
            else if (force > 0f)
            {
                // The pilot goes through the machine's own damage, on the part nearest the blow.
                Collider nearest = null;
                float best = float.MaxValue;
                for (int i = 0; i < s.parts.Count; i++)
                {
                    var c = s.parts[i];
                    if (c == null || !c.enabled) continue;
                    float d2 = (c.bounds.center - where).sqrMagnitude;
                    if (d2 < best)
                    {
                        best = d2;
                        nearest = c;
                    }
                }
                if (rig.Damage != null && nearest != null)
                    rig.Damage.Take(nearest, where, way, force, SwingHeliDamage.Cause.Power, his);
                // Down reflects whatever s.dead holds after the damage call.
                down = s.dead;
            }
            Debug.Log("[SWING] heli · her " + (pilot ? "pilot" : "door gunner") + ": " + b.harm + " on him — " + (down ? "dead" : "hurt"));
            // The last argument is true when a pilot took no force.
            SwingBystanders.SeatHurt(s, in b, Side, Army, down, where, pilot && force <= 0f);
            return 1;
        }

        /// <summary>
        /// Her seat-bound men: the searches ask after them only through here.
        /// </summary>
        public static void Civs(Vector3 me, float r, List<SwingBystanders.Civ> into)
        {
            // Crews are visited in enable order; only living, seated bodies near the point are
            // added.
            for (int c = 0; c < _crews.Count; c++)
            {
                var crew = _crews[c];
                if (crew == null) continue;
                for (int i = 0; i < crew._seats.Count; i++)
                {
                    var s = crew._seats[i];
                    if (s != null && !s.dead && !s.gone && SwingBystanders.SeatedNear(s.civ, me, r))
                        into.Add(s.civ);
                }
            }
        }

        void LateUpdate()
        {
            // During replay the crew neither builds nor poses.
            if (rig == null || SwingReplay.Replaying) return;
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                // A finished slump is released; its body stays with the seat.
                if (s.slump != null && s.slump.Over) s.slump = null;
                // A root destroyed from outside returns the seat to its figure.
                if (s.civ != null && !s.civ.root) Lost(s);
                bool aboard = Aboard(s);
                // Builds only for a seat that is aboard, bodiless, alive and not gone; Make
                // throttles itself.
                if (aboard && s.civ == null && !s.dead && !s.gone) Make(s);
                if (s.civ != null && s.civ.root)
                {
                    var go = s.civ.root.gameObject;
                    // The body is shown only while the seat is aboard.
                    if (go.activeSelf != aboard) go.SetActive(aboard);
                    // The gunner's hands follow the gun each frame when a camera is near; the
                    // pilot's pose is set once in Sit.
                    if (aboard && s.role == Role.Gunner && !s.dead && s.slump == null && Seen()) Place(s);
                }
            }
            if (_relod) Relod();
        }

        bool Aboard(Seat s)
        {
            if (s.frame == null || s.gone) return false;
            // The pilot is aboard while the rig's pilot figure is active; the gunner while his
            // frame is active in the hierarchy.
            if (s.role == Role.Pilot) return rig.Pilot != null && rig.Pilot.gameObject.activeSelf;
            return s.frame.gameObject.activeInHierarchy;
        }

        /// <summary>Whether the main camera is close enough for the gunner's arms to matter.</summary>
        bool Seen()
        {
            // The first crew to ask in a frame refreshes the cached camera for all crews.
            if (_camFrame != Time.frameCount)
            {
                _camFrame = Time.frameCount;
                _cam = Camera.main;
            }
            // Squared distance: within 160 units of the crew.
            return _cam != null && (_cam.transform.position - transform.position).sqrMagnitude < 160f * 160f;
        }

        /// <summary>Her body was destroyed from outside: back to the figure.</summary>
        void Lost(Seat s)
        {
            s.civ = null;
            s.slump = null;
            Drop(s);
            Bare(s);
            _relod = true;
        }

        /// <summary>Builds a street body for the seat — at most one every few frames.</summary>
        void Make(Seat s)
        {
            // Throttled for all crews together by MakeEvery, for each seat by retryAt, and held
            // off until the street system exists.
            if (Time.frameCount - _madeFrame < MakeEvery || Time.time < s.retryAt || SwingBystanders.Instance == null) return;
            _madeFrame = Time.frameCount;
            Material helmet = s.helmet;
            Material visor = s.visor;
            bool pilot = s.role == Role.Pilot;
            // The id is 33000 plus the counter's low 10 bits, so it ranges from 33000 to 34023;
            // the callback puts the helmet on the new body.
            SwingBystanders.Civ civ = SwingBystanders.SeatBody(33000 + (_serial++ & 1023), s.frame.position, s.outfit,
                m => Helmet(m, helmet, visor, pilot));
            // On failure the body is discarded and the seat waits 10 seconds before trying again,
            // with its figure standing in.
            if (civ == null || civ.mesh == null || civ.mesh.Rig == null || !civ.root)
            {
                if (civ != null) SwingBystanders.DiscardSeated(civ);
                s.retryAt = Time.time + 10f;
                Debug.LogWarning("[SWING] heli · her " + (pilot ? "pilot" : "door gunner") + ": the street could not make a body — her figure stands for him");
                return;
            }
            s.civ = civ;
            // Saved so the ejection paths can hand the body back to this parent.
            s.home = civ.root.parent;
            civ.isDead = false;
            civ.side = Side;
            // The body is parented to the seat frame with its world position kept, so it yaws and
            // banks with the fuselage.
            civ.root.SetParent(s.frame, true);
            // Sit poses the body first; Fit then adds colliders to each visible part.
            Sit(s);
            Fit(s);
            if (!s.shadows) civ.mesh.CastShadows(false);
            civ.root.GetComponentsInChildren(true, s.drawn);
            if (pilot)
                foreach (var r in s.standIns)
                    if (r != null) r.enabled = false;
            // With the capsule off, Raycast finds the body's parts instead.
            if (s.capsule != null) s.capsule.enabled = false;
            _relod = true;
            Debug.Log(string.Format("[SWING] heli · her {0} is the street's body now: {1} parts a round can find, {2} drawn",
                pilot ? "pilot" : "door gunner", s.parts.Count, s.drawn.Count));
        }

        /// <summary>A flight helmet, and a visor when one is given, on the body's head.</summary>
        internal static void Helmet(SwingEnemyMesh m, Material shell, Material visor, bool pilot)
        {
            Transform head = m != null ? m.HeadBone : null;
            if (head == null || shell == null) return;
            // Dividing by the head's world scale makes the sizes below world sizes; a zero axis is
            // left unscaled. For example, a head scale of 2 gives a helmet local width of 0.155.
            Vector3 ls = head.lossyScale;
            Vector3 inv = new Vector3(ls.x != 0f ? 1f / ls.x : 1f, ls.y != 0f ? 1f / ls.y : 1f, ls.z != 0f ? 1f / ls.z : 1f);

            void Put(string name, Material mat, Vector3 at, Vector3 size)
            {
                Transform t = SwingPrimitives.Create(head, name, PrimitiveType.Sphere, mat);
                t.localPosition = Vector3.Scale(at, inv);
                t.localScale = Vector3.Scale(size, inv);
                var r = t.GetComponent<Renderer>();
                // Only the pilot's helmet and visor cast no shadow.
                if (r != null && pilot) r.shadowCastingMode = ShadowCastingMode.Off;
            }

            Put("Flight helmet", shell, new Vector3(0f, 0.035f, -0.03f), new Vector3(0.31f, 0.33f, 0.33f));
            if (visor != null)
                Put("Visor", visor, new Vector3(0f, 0.012f, 0.085f), new Vector3(0.25f, 0.12f, 0.16f));
            m.RenderersChanged();
        }

        /// <summary>Where each seat puts the hips, hands and feet, in the seat frame.</summary>
        static Marks MarksOf(Role role)
        {
            // The pilot's trunk leans back 8 degrees and the gunner's forward 12; hands and feet
            // are seat-frame points.
            if (role == Role.Pilot)
                return new Marks
                {
                    hips = new Vector3(-0.05f, 0.06f, 0.04f),
                    up = Quaternion.Euler(-8f, 0f, 0f) * Vector3.up,
                    fwd = Quaternion.Euler(-8f, 0f, 0f) * Vector3.forward,
                    handR = new Vector3(0f, 0.16f, 0.42f),
                    handL = new Vector3(-0.25f, 0.06f, 0.3f),
                    footL = new Vector3(-0.1f, -0.3f, 0.86f),
                    footR = new Vector3(0.16f, -0.3f, 0.86f),
                };
            return new Marks
            {
                hips = new Vector3(0f, 0.08f, -0.06f),
                up = Quaternion.Euler(12f, 0f, 0f) * Vector3.up,
                fwd = Quaternion.Euler(12f, 0f, 0f) * Vector3.forward,
                handR = new Vector3(0.06f, 0.43f, 0.44f),
                handL = new Vector3(-0.05f, 0.44f, 0.74f),
                footL = new Vector3(-0.13f, -0.38f, 0.53f),
                footR = new Vector3(0.13f, -0.38f, 0.53f),
            };
        }

        /// <summary>Poses the body seated in her frame and keeps the pose in seat space.</summary>
        void Sit(Seat s)
        {
            SwingProceduralRig body = s.civ.mesh.Rig;
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(s.civ, false);
            Vector3[] joints = body.ReadRagdollJointsSource();
            // Bone lengths come from the rig itself, with left and right averaged: joints 3 to 5
            // and 6 to 8 are the arms, 9 to 11 and 12 to 14 the legs.
            float spine = (joints[1] - joints[0]).magnitude;
            s.upper = ((joints[4] - joints[3]).magnitude + (joints[7] - joints[6]).magnitude) * 0.5f;
            s.fore = ((joints[5] - joints[4]).magnitude + (joints[8] - joints[7]).magnitude) * 0.5f;
            float thigh = ((joints[10] - joints[9]).magnitude + (joints[13] - joints[12]).magnitude) * 0.5f;
            float shin = ((joints[11] - joints[10]).magnitude + (joints[14] - joints[13]).magnitude) * 0.5f;

            Transform frame = s.frame;
            Marks marks = MarksOf(s.role);
            Vector3 up = frame.TransformDirection(marks.up).normalized;
            Vector3 fwd = frame.TransformDirection(marks.fwd).normalized;
            Vector3 right = Vector3.Cross(up, fwd).normalized;
            // The hip mark is taken into world space and then into rig space with U.
            Vector3 hips = frame.TransformPoint(marks.hips) * U;
            float width = 2.028f;
            Vector3 pelvis = hips;
            Vector3 chest = hips + up * spine;

            // Twice: pose the trunk, then move it so the hip joints land on the mark.
            for (int t = 0; t < 2; t++)
            {
                Trunk(rag, pelvis, chest, right, up, width, s.upper + s.fore, thigh + shin);
                body.PoseFromRagdoll(rag);
                Vector3[] posed = body.ReadRagdollJointsSource();
                Vector3 off = hips - (posed[9] + posed[12]) * 0.5f;
                pelvis += off;
                chest += off;
            }
            Trunk(rag, pelvis, chest, right, up, width, s.upper + s.fore, thigh + shin);
            body.PoseFromRagdoll(rag);
            Vector3[] sat = body.ReadRagdollJointsSource();

            // The knee pole points forward and up, so the knees bend toward the front.
            Vector3 knees = fwd + up * 0.5f;
            rag.N[10].pos = Reach(sat[9], frame.TransformPoint(marks.footL) * U, thigh, shin, knees);
            rag.N[11].pos = frame.TransformPoint(marks.footL) * U;
            rag.N[13].pos = Reach(sat[12], frame.TransformPoint(marks.footR) * U, thigh, shin, knees);
            rag.N[14].pos = frame.TransformPoint(marks.footR) * U;

            // The pose is stored in seat-frame space, so Place can rebuild it however the fuselage
            // moves.
            for (int i = 0; i < 15; i++)
                s.pose[i] = frame.InverseTransformPoint(rag.N[i].pos / U);
            // The head, shoulders and arm lengths come from the posed rig rather than the Trunk
            // guesses.
            s.pose[2] = frame.InverseTransformPoint(sat[2] / U);
            s.shL = frame.InverseTransformPoint(sat[3] / U);
            s.shR = frame.InverseTransformPoint(sat[6] / U);
            // The hands are set to the seat's marks; Place moves them onto the gun's grips when a
            // gun is given.
            s.pose[5] = marks.handL;
            s.pose[8] = marks.handR;
            Place(s);
        }

        /// <summary>An upright trunk with hanging arms and legs, from pelvis and chest.</summary>
        internal static void Trunk(SwingRigRagdoll rag, Vector3 P, Vector3 C, Vector3 right, Vector3 up, float w, float arm, float leg)
        {
            // Shoulders sit w each side of the chest, hips w/2 each side of the pelvis and the
            // head 1.2w above the chest. Arms and legs hang straight down with the elbow or knee
            // halfway along.
            SwingRigRagdoll.Node[] n = rag.N;
            n[0].pos = P;
            n[1].pos = C;
            n[2].pos = C + up * (w * 1.2f);
            Vector3 shL = C - right * w;
            Vector3 shR = C + right * w;
            Vector3 hipL = P - right * (w * 0.5f);
            Vector3 hipR = P + right * (w * 0.5f);
            n[3].pos = shL;
            n[6].pos = shR;
            n[4].pos = shL - up * (arm * 0.5f);
            n[5].pos = shL - up * arm;
            n[7].pos = shR - up * (arm * 0.5f);
            n[8].pos = shR - up * arm;
            n[9].pos = hipL;
            n[12].pos = hipR;
            n[10].pos = hipL - up * (leg * 0.5f);
            n[11].pos = hipL - up * leg;
            n[13].pos = hipR - up * (leg * 0.5f);
            n[14].pos = hipR - up * leg;
        }

        /// <summary>Puts the body on its seat pose, with the hands on the gun's grips if there is one.</summary>
        void Place(Seat s)
        {
            if (s.civ == null || s.civ.mesh == null || s.civ.mesh.Rig == null) return;
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(s.civ, false);
            Transform frame = s.frame;
            // The stored seat-space pose is taken back into rig space.
            for (int i = 0; i < 15; i++)
                rag.N[i].pos = frame.TransformPoint(s.pose[i]) * U;

            Vector3 handL, handR;
            if (s.gun != null)
            {
                // The grips are given in the gun's local space, so the hands track the gun
                // wherever it turns.
                handL = s.gun.TransformPoint(s.gripL) * U;
                handR = s.gun.TransformPoint(s.gripR) * U;
            }
            else
            {
                handL = rag.N[5].pos;
                handR = rag.N[8].pos;
            }
            Vector3 shL = frame.TransformPoint(s.shL) * U;
            Vector3 shR = frame.TransformPoint(s.shR) * U;
            Vector3 up = frame.up;
            Vector3 across = (shR - shL).normalized;
            rag.N[5].pos = handL;
            rag.N[8].pos = handR;
            // The elbow poles point down, outward from the body and a little back, so the elbows
            // bend out and down.
            rag.N[4].pos = Reach(shL, handL, s.upper, s.fore, -up * 0.7f - across * 0.6f - frame.forward * 0.2f);
            rag.N[7].pos = Reach(shR, handR, s.upper, s.fore, -up * 0.7f + across * 0.6f - frame.forward * 0.2f);
            s.civ.mesh.Rig.PoseFromRagdoll(rag);
        }

        /// <summary>Two-bone reach: the middle joint from root to target, bent toward the pole.</summary>
        internal static Vector3 Reach(Vector3 a, Vector3 t, float l1, float l2, Vector3 pole)
        {
            // Finds the middle joint with the law of cosines. For l1 = l2 = 1 and a target 1 away,
            // along = (1 + 1 - 1) / 2 = 0.5 and outward = √(1 - 0.25) ≈ 0.87.
            Vector3 to = t - a;
            float dist = to.magnitude;
            // With the target on the root, the limb points along the pole, or down if there is
            // none.
            if (dist < 1e-4f)
                return a + (pole.sqrMagnitude > 1e-8f ? pole.normalized : Vector3.down) * l1;
            Vector3 dir = to / dist;
            // Clamped so an out-of-reach target gives a nearly straight limb and a target too
            // close gives the tightest fold, never NaN.
            dist = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
            float along = (l1 * l1 + dist * dist - l2 * l2) / (2f * dist);
            float outward = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
            // The pole is projected off the limb's line, with fixed axes as fallbacks when it lies
            // along that line.
            Vector3 bend = pole - dir * Vector3.Dot(pole, dir);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(dir, Vector3.right);
            if (bend.sqrMagnitude < 1e-8f) bend = Vector3.Cross(dir, Vector3.forward);
            return a + dir * along + bend.normalized * outward;
        }

        /// <summary>Gives each drawn body part a collider a round can find.</summary>
        void Fit(Seat s)
        {
            // Colliders take the crew's layer, so rays that hit the machine hit the crew too.
            int layer = gameObject.layer;
            foreach (var part in s.civ.mesh.Rig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                var mf = part.GetComponent<MeshFilter>();
                var mr = part.GetComponent<Renderer>();
                // Only parts with a mesh and a visible renderer get a collider.
                if (mf == null || mf.sharedMesh == null || mr == null || !mr.enabled) continue;
                Bounds bounds = mf.sharedMesh.bounds;
                Vector3 scale = part.transform.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                Vector3 size = Vector3.Scale(bounds.size, scale);
                float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                float shortest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                // World sizes above 0.7 or below 0.03 get no collider.
                if (longest > 0.7f || longest < 0.03f) continue;

                // A child of the part, so it follows the part's bone and Wound can check the
                // part's renderer.
                var go = new GameObject("Crew body") { layer = layer };
                go.transform.SetParent(part.transform, false);
                var flesh = go.AddComponent<Flesh>();
                flesh.crew = this;
                flesh.role = s.role;
                flesh.region = part.region;

                Collider col;
                // A near-round part becomes a sphere. For example, a size of (0.2, 0.18, 0.16) has
                // its longest side 0.2 below 0.16 × 1.4 = 0.224, giving a world radius of 0.54 / 6
                // = 0.09, divided by the scale into local units.
                if (longest < shortest * 1.4f)
                {
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = bounds.center;
                    float maxScale = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
                    sphere.radius = (size.x + size.y + size.z) / 6f / Mathf.Max(1e-5f, maxScale);
                    col = sphere;
                }
                else
                {
                    // Otherwise a capsule along the longest world axis. Its height uses the
                    // unscaled mesh bounds because the collider scales with the part; its radius
                    // is a quarter of the other two world sizes, turned back into local units.
                    int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    int p = (axis + 1) % 3;
                    int q = (axis + 2) % 3;
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.center = bounds.center;
                    capsule.direction = axis;
                    capsule.height = bounds.size[axis];
                    capsule.radius = (size[p] + size[q]) * 0.25f / Mathf.Max(1e-5f, Mathf.Max(scale[p], scale[q]));
                    col = capsule;
                }
                // Each collider goes both to the seat, for Raycast and Drop, and to the rig's
                // solids.
                s.parts.Add(col);
                if (rig != null) rig.Solids.Add(col);
            }
        }

        /// <summary>Rebuilds the machine's LOD: bodies drawn near, the gunner's stand-ins beyond.</summary>
        void Relod()
        {
            // Cleared first, so an early return still ends the rebuild request.
            _relod = false;
            var lod = GetComponent<LODGroup>();
            if (lod == null || rig == null) return;
            _near.Clear();
            _beyond.Clear();
            // The rig's far renderers join the seated bodies in the near LOD.
            for (int i = 0; i < rig.far.Count; i++)
                if (rig.far[i] != null) _near.Add(rig.far[i]);
            for (int i = 0; i < _seats.Count; i++)
            {
                var s = _seats[i];
                if (s.civ == null || !s.civ.root) continue;
                for (int j = 0; j < s.drawn.Count; j++)
                    if (s.drawn[j] != null) _near.Add(s.drawn[j]);
                if (s.role == Role.Gunner && !s.dead)
                    foreach (var r in s.standIns)
                        if (r != null) _beyond.Add(r);
            }
            // With nothing to show beyond, a single LOD is used, and the bodies vanish below
            // 0.035.
            lod.SetLODs(_beyond.Count > 0
                ? new[] { new LOD(0.035f, _near.ToArray()), new LOD(StandInScreen, _beyond.ToArray()) }
                : new[] { new LOD(0.035f, _near.ToArray()) });
        }

        /// <summary>Marks a collider as part of a crew body.</summary>
        public sealed class Flesh : MonoBehaviour
        {
            /// <summary>
            /// Lets Owns, Weight and IsBody map a collider back to its crew, seat and body region.
            /// </summary>
            public SwingHeliCrew crew;
            public Role role;
            public SwingCharacterRegion region;
        }

        sealed class Seat
        {
            public Role role;
            public Transform frame;
            public Renderer[] standIns;
            public Collider capsule;
            public Transform gun;
            public Vector3 gripR;
            public Vector3 gripL;
            public SwingBystanders.Outfit outfit;
            public Material helmet;
            public Material visor;
            public bool shadows;
            /// <summary>
            /// The street body, or null while the seat shows only its figure.
            /// </summary>
            public SwingBystanders.Civ civ;
            /// <summary>
            /// The parent the street gave the body, restored when the body leaves the seat.
            /// </summary>
            public Transform home;
            /// <summary>
            /// Shoulder points in seat space, taken from the posed rig in Sit; upper and fore are
            /// the averaged arm bone lengths.
            /// </summary>
            public Vector3 shL;
            public Vector3 shR;
            public float upper;
            public float fore;
            /// <summary>
            /// A dead body settling in the cabin; cleared once Over.
            /// </summary>
            public SwingSeatBody slump;
            /// <summary>
            /// The gunner's accumulated harm, checked against GunnerHolds.
            /// </summary>
            public float hurt;
            /// <summary>
            /// Time before which Make does not try again after a failed build.
            /// </summary>
            public float retryAt;
            public bool dead;
            /// <summary>
            /// The body has left the seat; unlike dead, it also stops Aboard and any rebuild.
            /// </summary>
            public bool gone;
            public bool wounded;
            /// <summary>
            /// The last blast number that struck this body.
            /// </summary>
            public int blastedIn;
            /// <summary>
            /// Colliders Fit built on this body, shared with the rig's solids until Drop.
            /// </summary>
            public readonly List<Collider> parts = new List<Collider>(32);
            /// <summary>
            /// The body's renderers, handed to the near LOD by Relod.
            /// </summary>
            public readonly List<Renderer> drawn = new List<Renderer>(48);
            /// <summary>
            /// Fifteen ragdoll joints in seat-frame space, written by Sit and read by Place and
            /// StruckSeat.
            /// </summary>
            public readonly Vector3[] pose = new Vector3[15];
        }

        /// <summary>
        /// One role's seated posture: the hip point and trunk axes, plus hand and foot targets, all
        /// in the seat frame.
        /// </summary>
        struct Marks
        {
            public Vector3 hips;
            public Vector3 up;
            public Vector3 fwd;
            public Vector3 handL;
            public Vector3 handR;
            public Vector3 footL;
            public Vector3 footR;
        }
    }
}
