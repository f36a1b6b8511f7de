/*
 * Builds a moon pool, a lined steel well under a hull opening, and answers where-is-the-player
 * questions about every live pool. Build clamps the requested size, stores the settings, then
 * calls Make, which lays out the walls, lamps, striped coaming, ladder, rails and optional water
 * quad, and calls Room when a dry room was asked for. OnEnable and OnDisable keep each pool in a
 * static list that Wet, Face, ClimbOutAt and Dry scan in order, and in the interaction registry.
 * Interact puts the player motor on the rim, launches her over it, and plays a splash after a
 * delay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The dive-hatch moon pool: a steel well that runs from an opening in the hull down into the water.
    ///
    /// What it is, visibly:
    /// <list type="bullet">
    ///   <item>Four lined walls and a steel foot, lit in blue by lamp strips along both long walls.</item>
    ///   <item><b>A hazard rim</b> (coaming) around the opening, striped yellow and black.</item>
    ///   <item>A ladder down the near wall, and guard rails on three sides of the opening.</item>
    ///   <item>Optionally a water surface in the well, and a dry room of its own around it.</item>
    /// </list>
    /// </summary>
    public sealed class SwingSubMoonPool : MonoBehaviour, ISwingInteractable
    {
        /// <summary>How far below the opening the water surface in the well sits.</summary>
        internal const float WaterBelow = 0.55f;

        /// <summary>
        /// Runs before any scene loads. It empties the static pool list and the cached motor, so
        /// nothing held from a previous play session survives when Unity keeps statics between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _all.Clear();
            _motor = null;
        }

        public static SwingSubMoonPool Build(Transform parent, Vector3 at, Vector3 size, bool room = false, bool rails = true, float beside = 0f)
        {
            // beside: the pool stands against one hull wall rather than under the centreline, and is entered from
            // the deck beside it.
            var go = new GameObject("Moon pool (SwingSubMoonPool)");
            // Local placement keeps the pool fixed to the hull it is parented to; the world
            // position logged below is read back only after this is set.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;

            // AddComponent runs OnEnable at once, so the pool is already in the static list and
            // the interaction registry before its size and settings are filled in below.
            var pool = go.AddComponent<SwingSubMoonPool>();
            // Each side has a floor value: a request of (1, 1, 1) becomes 1.6 wide, 2 deep and 1.6
            // long.
            pool._size = new Vector3(Mathf.Max(1.6f, size.x), Mathf.Max(2f, size.y), Mathf.Max(1.6f, size.z));
            pool._room = room;
            pool._rails = rails;
            // A pool at the wall still has to leave something to climb out onto.
            pool._beside = Mathf.Clamp(beside, 0f, pool._size.z * 0.5f - 0.5f);
            // If building throws, the fault is logged and the half-built pool is still returned
            // and registered, so callers never receive null from Build.
            try { pool.Make(); }
            catch (System.Exception fault) { Debug.LogException(fault); }

            var world = go.transform.position;
            Debug.Log(string.Format("[SWING] moon pool · at ({0:0.0}, {1:0.0}, {2:0.0}), {3:0.0} x {4:0.0} m, {5:0.0} m down{6}",
                world.x, world.y, world.z, pool._size.x, pool._size.z, pool._size.y, room ? ", in a room of its own" : ""));
            return pool;
        }

        // -- What reads it ---------------------------------------------------

        static readonly List<SwingSubMoonPool> _all = new List<SwingSubMoonPool>(2);

        /// <summary>Is this point inside one, below the water line of its well?</summary>
        public static bool Wet(Vector3 p)
        {
            // The first pool in list order that contains the point decides. Destroyed entries
            // compare equal to null and are skipped.
            for (int i = 0; i < _all.Count; i++)
            {
                var pool = _all[i];
                if (pool == null) continue;
                var local = pool.transform.InverseTransformPoint(p);
                // The footprint test is strict, so a point exactly on a wall plane counts as
                // outside.
                if (Mathf.Abs(local.x) >= pool._size.x * 0.5f || Mathf.Abs(local.z) >= pool._size.z * 0.5f) continue;
                // Wet means below 0.5 m under the opening and no more than 0.6 m past the foot.
                // For a 4 m deep well with a point at local (0.5, -1, 0.2) and a 2.4 by 3 m
                // opening, the result is inside and true.
                if (local.y >= -0.5f || local.y <= -pool._size.y - 0.6f) continue;
                return true;
            }
            return false;
        }

        /// <summary>The water surface of the well this point is in, if any.</summary>
        public static bool Face(Vector3 p, out float y)
        {
            y = 0f;
            for (int i = 0; i < _all.Count; i++)
            {
                var pool = _all[i];
                if (pool == null) continue;
                var local = pool.transform.InverseTransformPoint(p);
                if (Mathf.Abs(local.x) >= pool._size.x * 0.5f || Mathf.Abs(local.z) >= pool._size.z * 0.5f) continue;
                // The vertical band here reaches up to 0.05 m above the opening, so a player
                // standing on the rim still reports the water surface of the well below her.
                if (local.y >= WaterBelow - 0.5f || local.y <= -pool._size.y - 0.6f) continue;
                y = pool.WaterY;
                return true;
            }
            return false;
        }

        /// <summary>The shaft's rim, for getting out: a spot on the deck past the coaming at the ladder's side.</summary>
        public static bool ClimbOutAt(Vector3 p, out Vector3 at, out Vector3 facing)
        {
            at = facing = Vector3.zero;
            for (int i = 0; i < _all.Count; i++)
            {
                var pool = _all[i];
                if (pool == null) continue;
                var local = pool.transform.InverseTransformPoint(p);
                // The footprint is widened by 0.3 m on every side, so a player against the coaming
                // or on the ladder still counts as being in this well.
                if (Mathf.Abs(local.x) > pool._size.x * 0.5f + 0.3f || Mathf.Abs(local.z) > pool._size.z * 0.5f + 0.3f) continue;
                if (local.y < -pool._size.y || local.y > 1f) continue;
                // The exit spot is always 0.9 m beyond the near wall, the ladder's side, and 2 cm
                // above the deck. The facing points back along -Z, away from the opening.
                at = pool.transform.TransformPoint(new Vector3(0f, 0.02f, -(pool._size.z * 0.5f) - 0.9f));
                facing = pool.transform.TransformDirection(Vector3.back);
                return true;
            }
            return false;
        }

        /// <summary>Is this point in a pool's dry room and out of its water?</summary>
        public static bool Dry(Vector3 p)
        {
            for (int i = 0; i < _all.Count; i++)
            {
                var pool = _all[i];
                // Only pools built with a room have a meaningful room half-size; for other pools
                // it stays zero, and they are skipped here.
                if (pool == null || !pool._room) continue;
                var local = pool.transform.InverseTransformPoint(p);
                if (Mathf.Abs(local.x) >= pool._roomHalf.x || Mathf.Abs(local.z) >= pool._roomHalf.z) continue;
                // The room half-size keeps full room height in y, so this band runs from just
                // under the deck up to the roof.
                if (local.y <= -0.55f || local.y >= pool._roomHalf.y) continue;
                // The first pool whose room holds the point decides the answer. Wet checks every
                // pool, so being in any well's water counts as not dry.
                return !Wet(p);
            }
            return false;
        }

        #region ISwingInteractable

        /// <summary>The bottom of the well.</summary>
        public Vector3 Foot => transform.TransformPoint(new Vector3(0f, -_size.y, 0f));
        /// <summary>
        /// Foot and WaterY are computed in world space on every read, so they follow the pool if
        /// its parent moves.
        /// </summary>
        public float WaterY => transform.TransformPoint(new Vector3(0f, -WaterBelow, 0f)).y;

        void OnEnable() { if (!_all.Contains(this)) _all.Add(this); SwingInteract.Register(this); }
        void OnDisable() { _all.Remove(this); SwingInteract.Unregister(this); }

        static SwingPlayerMotor _motor;
        /// <summary>
        /// The motor is looked up once and cached. Unity's null comparison makes a destroyed motor
        /// trigger a fresh search.
        /// </summary>
        static SwingPlayerMotor Motor => _motor != null ? _motor : _motor = FindFirstObjectByType<SwingPlayerMotor>();

        /// <summary>
        /// Dropping in needs the suit on and a motor that is grounded, not seated, not at the helm
        /// and not holding anything.
        /// </summary>
        public bool CanInteract => isActiveAndEnabled && SwingSwim.Suit && Motor != null && Motor.Grounded && !Motor.Seated && !SwingSub.AtHelm && !SwingSwim.Holding;
        public string InteractVerb => "DROP IN";
        public float InteractReach => 2.4f;
        public Transform InteractRoot => transform;

        public Bounds InteractBounds
        {
            get
            {
                // The box is centred halfway between the opening and the water line, 0.275 m down.
                var mid = transform.TransformPoint(new Vector3(0f, -WaterBelow * 0.5f, 0f));
                var a = transform.TransformVector(new Vector3(_size.x, 0f, _size.z));
                // TransformVector can flip signs under rotation, hence the absolute values. The
                // 0.2 m pad and 0.85 m height make the rim easy to target from the deck.
                return new Bounds(mid, new Vector3(Mathf.Abs(a.x) + 0.2f, 0.85f, Mathf.Abs(a.z) + 0.2f));
            }
        }

        /// <summary>
        /// Only the coaming stripes collected in Make are handed over, so only the rim highlights.
        /// </summary>
        public void InteractRenderers(List<Renderer> into) => into.AddRange(_rimR);

        /// <summary>
        /// Puts her on the rim facing the opening and sends her over it into the water, with a splash when she lands.
        /// </summary>
        public void Interact()
        {
            var motor = Motor;
            if (motor == null) return;
            var body = motor.GetComponent<Rigidbody>();
            if (body == null) return;

            // Stand on whichever part of the rim she is nearest, facing the opening; they are all the same lip.
            var local = transform.InverseTransformPoint(body.position);
            // The rim spot is the player's local position clamped to 30% of each dimension. With a
            // 2.4 m wide pool and the player at local x 3, z 0, this gives x 0.72 and z 0.
            var rim = new Vector3(Mathf.Clamp(local.x, -_size.x * 0.3f, _size.x * 0.3f), 0.35f,
                                  Mathf.Clamp(local.z, -_size.z * 0.3f, _size.z * 0.3f));
            // The direction is horizontal, from the rim spot toward the centre. In the example
            // above it is (-1, 0, 0).
            var toward = (-new Vector3(rim.x, 0f, rim.z)).normalized;
            // A player standing over the exact centre has no direction, so forward is used
            // instead.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;

            // The standing spot is pulled 40% further in and 0.4 m up. In the example it is local
            // (0.432, 0.61, 0).
            var stand = transform.TransformPoint(rim * 0.6f + Vector3.up * 0.4f);
            float drop = 1.4f;                                          // a reluctant step off, not a dive
            // And where she lands: the middle of the well, or for the pool at the wall, just inside its near edge.
            var splash = new Vector3(0f, -WaterBelow, 0f);
            // A pool set beside a wall is entered from whichever end the player is nearer, along
            // its length rather than from the nearest rim.
            if (_beside > 0f)
            {
                float sign = local.z < 0f ? -1f : 1f;
                float work = _size.z * 0.5f;
                float through = work - _beside;
                // The landing x stays 0.8 m inside each side wall.
                float x = Mathf.Clamp(local.x, -_size.x * 0.5f + 0.8f, _size.x * 0.5f - 0.8f);
                // For a 6 m long pool with an offset of 1 m: work is 3 and through is 2, so the
                // lip is min(0.45, 0.9) = 0.45. She stands at z = ±2.55 and lands at ±2.25.
                float lip = Mathf.Min(0.45f, through * 0.45f);
                stand = transform.TransformPoint(new Vector3(x, 0.6f, sign * (work - lip)));
                toward = new Vector3(0f, 0f, -sign);
                drop = 0.35f;
                splash = new Vector3(x, -WaterBelow, sign * (work - lip - 0.3f));
            }
            body.position = stand;
            // The rigidbody and the transform are both moved, so the teleport shows this frame
            // whatever the physics interpolation.
            motor.transform.position = stand;
            // The launch velocity is built in pool space and then turned to world space: the
            // horizontal push plus an upward 2.6 m/s, so she clears the 0.14 m coaming.
            body.linearVelocity = transform.TransformDirection(toward * drop + Vector3.up * 2.6f);
            motor.ForgetSafePosition();

            // She faces the way she goes in.
            var forward = transform.TransformDirection(toward);
            // Yaw is measured from +Z toward +X. A world direction of (1, 0, 0) gives 90 degrees.
            motor.FaceYaw(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);

            var at = transform.TransformPoint(splash);
            // The drop height, 0.55, is reused as the delay in seconds. The coroutine runs on this
            // pool, so disabling the pool cancels a pending splash.
            StartCoroutine(SplashSoon(at, WaterBelow));

            Debug.Log("[SWING] moon pool · in he goes");
        }

        /// <summary>Plays the splash once she has had time to reach the water.</summary>
        System.Collections.IEnumerator SplashSoon(Vector3 at, float after)
        {
            yield return new WaitForSeconds(after);
            SwingSfx.Sea("splash", at, 1f, 10f);
            SwingBoats.Splash(at, Vector3.down * 3f, 1.6f);
        }

        #endregion

        // -- Building --------------------------------------------------------

        Vector3 _size;
        bool _room;
        bool _rails = true;
        bool _drawWater;
        float _beside;
        Vector3 _roomHalf;
        readonly List<Renderer> _rimR = new List<Renderer>(8);

        static Material Std(string name, Color c, float gloss, float metal = 0f)
        {
            // These are the Built-in pipeline Standard shader's property names for smoothness and
            // metallic.
            var mat = new Material(Shader.Find("Standard")) { name = name + " (moon pool)", color = c };
            mat.SetFloat("_Glossiness", gloss);
            mat.SetFloat("_Metallic", metal);
            return mat;
        }

        static Material Lit(string name, Color c, Color emission, float gloss)
        {
            var mat = Std(name, c, gloss);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", emission);
            // Turning off global illumination keeps the emission a surface glow only, with no
            // light added to the surroundings.
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return mat;
        }

        static Material Face(string name, Color c, Color emission, float gloss)
        {
            var shader = Shader.Find("Swing/PoolFace");
            // Without the custom pool-surface shader, the water falls back to an emissive Standard
            // material with the same colours.
            if (shader == null) return Lit(name, c, emission, gloss);
            var mat = new Material(shader) { name = name + " (moon pool)" };
            mat.SetColor("_Color", c);
            mat.SetColor("_EmissionColor", emission);
            mat.SetFloat("_Glossiness", gloss);
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return mat;
        }

        static Material Glow(string name, Color hdr)
        {
            var shader = Shader.Find("Swing/Emissive");
            // The fallback is an unlit colour shader, so the HDR colour shows as a flat bright
            // fill.
            var mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color")) { name = name + " (moon pool)" };
            mat.SetColor("_Color", hdr);
            return mat;
        }

        Transform Box(string name, Material m, Vector3 centre, Vector3 size, bool solid)
        {
            // Every part is a child of the pool, so centre and size are in pool space, with the
            // opening at y 0 and the well going down in -y.
            var box = SwingPrimitives.Create(transform, name, PrimitiveType.Cube, m);
            box.localPosition = centre;
            box.localScale = size;
            if (solid) box.gameObject.AddComponent<BoxCollider>();
            return box;
        }

        Transform Rod(string name, Material m, Vector3 from, Vector3 to, float thick)
        {
            var rod = SwingPrimitives.Create(transform, name, PrimitiveType.Cylinder, m);
            var span = to - from;
            // The minimum length prevents division by zero when both ends coincide.
            float length = Mathf.Max(0.001f, span.magnitude);
            rod.localPosition = (from + to) * 0.5f;
            rod.localRotation = Quaternion.FromToRotation(Vector3.up, span / length);
            // Unity's cylinder primitive is 2 units tall, hence half the length on y. For ends (0,
            // 0, 0) and (0, -3, 0), the scale y is 1.5 and the rod is rotated to point down.
            rod.localScale = new Vector3(thick, length * 0.5f, thick);
            return rod;
        }

        void Make()
        {
            float hw = _size.x * 0.5f, hd = _size.z * 0.5f, h = _size.y;
            float level = -2.0710058f;
            // The water quad is drawn only when the well's water line sits more than 1.5 below
            // this fixed level. Otherwise, no surface is made for the well.
            _drawWater = transform.position.y - WaterBelow < level - 1.5f;

            var steel = Std("Steel", new Color(0.30f, 0.32f, 0.34f), 0.55f, 0.8f);
            var liner = Std("Well lining", new Color(0.16f, 0.18f, 0.19f), 0.35f, 0.4f);
            var rimYellow = Std("Hazard yellow", new Color(0.95f, 0.72f, 0.08f), 0.4f);
            var rimBlack = Std("Hazard black", new Color(0.03f, 0.03f, 0.035f), 0.35f);
            var lamp = Glow("Well lamp", new Color(1.6f, 2.6f, 3.2f));

            // The well: four lined walls from the opening down, and a steel foot at the bottom of the two ends.
            Box("Well wall", liner, new Vector3(-hw - 0.11f, -h * 0.5f, 0f), new Vector3(0.22f, h, _size.z + 0.44f), true);
            // The side walls are 0.44 longer than the opening, so they close the corners behind
            // the 0.22 m end walls.
            Box("Well wall", liner, new Vector3(hw + 0.11f, -h * 0.5f, 0f), new Vector3(0.22f, h, _size.z + 0.44f), true);
            Box("Well wall", liner, new Vector3(0f, -h * 0.5f, -hd - 0.11f), new Vector3(_size.x, h, 0.22f), true);
            Box("Well wall", liner, new Vector3(0f, -h * 0.5f, hd + 0.11f), new Vector3(_size.x, h, 0.22f), true);
            Box("Well foot", steel, new Vector3(0f, -h + 0.1f, -hd - 0.04f), new Vector3(_size.x, 0.2f, 0.08f), false);
            Box("Well foot", steel, new Vector3(0f, -h + 0.1f, hd + 0.04f), new Vector3(_size.x, 0.2f, 0.08f), false);

            // Lamp strips along both long walls, each with a blue point light of its own.
            int lamps = Mathf.Max(1, Mathf.RoundToInt(_size.z / 2.2f));
            for (int side = -1; side <= 1; side += 2)
            {
                for (int n = 0; n < lamps; n++)
                {
                    // Lamps are spread from 1 m inside one end to 1 m inside the other; a single
                    // lamp sits at the middle.
                    float z = Mathf.Lerp(-hd + 1f, hd - 1f, lamps == 1 ? 0.5f : (float)n / (lamps - 1));
                    // The strips sit 1.65 m down, under the water line, flush on the wall's inner
                    // face.
                    var strip = Box("Well lamp", lamp, new Vector3(side * (hw - 0.02f), -WaterBelow - 1.1f, z),
                                    new Vector3(0.04f, 0.1f, 0.6f), false).GetComponent<Renderer>();
                    strip.shadowCastingMode = ShadowCastingMode.Off;
                    strip.receiveShadows = false;
                    var light = new GameObject("Moon pool light").AddComponent<Light>();
                    light.transform.SetParent(transform, false);
                    light.transform.localPosition = new Vector3(side * (hw - 0.4f), -1.55f, z);
                    light.type = LightType.Point;
                    light.color = new Color(0.55f, 0.85f, 1f);
                    light.intensity = 1.6f;
                    light.range = 4.5f;
                    light.shadows = LightShadows.None;
                }
            }

            // The hazard coaming around the opening, striped yellow and black, with one collider per side.
            float rimH = 0.14f, rimW = 0.16f, stripe = 0.42f;
            for (int s = 0; s < 4; s++)
            {
                bool alongX = s < 2;
                // The two end sides run the full width plus both rim widths, so they cover the
                // corners; the long sides fit between them.
                float length = alongX ? _size.x + 2f * rimW : _size.z;
                float offset = alongX ? hd + rimW * 0.5f : hw + rimW * 0.5f;
                float sign = s % 2 == 0 ? -1f : 1f;
                // For a 2.4 m wide pool the end length is 2.72 m, which gives round(6.48) = 6
                // alternating stripes of about 0.45 m each.
                int count = Mathf.Max(2, Mathf.RoundToInt(length / stripe));
                for (int k = 0; k < count; k++)
                {
                    float along = -length * 0.5f + (k + 0.5f) * length / count;
                    var centre = alongX ? new Vector3(along, rimH * 0.5f, sign * offset) : new Vector3(sign * offset, rimH * 0.5f, along);
                    var extent = alongX ? new Vector3(length / count, rimH, rimW) : new Vector3(rimW, rimH, length / count);
                    var piece = Box("Coaming", k % 2 == 0 ? rimYellow : rimBlack, centre, extent, false);
                    _rimR.Add(piece.GetComponent<Renderer>());
                }
                // One collider spans each whole side, instead of one per stripe, and it is not
                // added to the highlight list.
                var collider = new GameObject("Coaming collider").AddComponent<BoxCollider>();
                collider.transform.SetParent(transform, false);
                collider.center = alongX ? new Vector3(0f, rimH * 0.5f, sign * offset) : new Vector3(sign * offset, rimH * 0.5f, 0f);
                collider.size = alongX ? new Vector3(length, rimH, rimW) : new Vector3(rimW, rimH, length);
            }

            // The ladder down the near wall.
            for (int side = -1; side <= 1; side += 2)
                Rod("Ladder rail", steel, new Vector3(side * 0.24f, 0.9f, -hd + 0.1f), new Vector3(side * 0.24f, -2.75f, -hd + 0.1f), 0.045f);
            // Rungs start 0.1 m below the deck and step down 0.3 m while above -2.65, which makes
            // about ten rungs. The rails run from 0.9 m above the deck down to -2.75.
            for (float y = 0.1f; y > -2.65f; y -= 0.3f)
                Rod("Ladder rung", steel, new Vector3(-0.24f, y, -hd + 0.1f), new Vector3(0.24f, y, -hd + 0.1f), 0.035f);

            // Guard rails on three sides, open at the ladder.
            float railH = 1.05f, railOut = rimW + 0.15f;
            if (_rails)
            {
                // The corners trace a U. The left side starts 0.6 m from the near end, runs round
                // the far end, and comes back to the right side, leaving the ladder end open.
                var corners = new[]
                {
                    new Vector3(-hw - railOut, 0f, -hd + 0.6f),
                    new Vector3(-hw - railOut, 0f, hd + railOut),
                    new Vector3(hw + railOut, 0f, hd + railOut),
                    new Vector3(hw + railOut, 0f, -hd + 0.6f),
                };
                for (int c = 0; c < 3; c++)
                {
                    var from = corners[c];
                    var to = corners[c + 1];
                    // Each run is split into steps of at most 1.6 m, with posts at both ends. A
                    // 4.25 m run gives 3 steps and 4 posts. Shared corners get a post from each
                    // run.
                    int posts = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / 1.6f));
                    for (int k = 0; k <= posts; k++)
                    {
                        var post = Vector3.Lerp(from, to, (float)k / posts);
                        Rod("Rail post", steel, post, post + Vector3.up * railH, 0.05f);
                    }
                    Rod("Rail", steel, from + Vector3.up * railH, to + Vector3.up * railH, 0.045f);
                    Rod("Rail", steel, from + Vector3.up * railH * 0.5f, to + Vector3.up * railH * 0.5f, 0.035f);
                }
            }

            if (_drawWater)
            {
                var water = Face("Water", new Color(0.02f, 0.09f, 0.11f), new Color(0.02f, 0.16f, 0.2f), 0.96f);
                var surface = SwingPrimitives.Create(transform, "Moon pool water", PrimitiveType.Quad, water);
                surface.localPosition = new Vector3(0f, -WaterBelow, 0f);
                // The quad is turned flat to face up. Its local y then runs along the pool's z,
                // which is why the scale takes size.x and size.z.
                surface.localRotation = Quaternion.Euler(90f, 0f, 0f);
                surface.localScale = new Vector3(_size.x, _size.z, 1f);
                surface.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }

            if (_room) Room(steel);
        }

        // -- The dry room ------------------------------------------------------

        void Room(Material steel)
        {
            float hw = _size.x * 0.5f, hd = _size.z * 0.5f;
            float margin = 2.6f, height = 3.4f;
            float rx = hw + margin, rz = hd + margin;
            // The x and z values are half-sizes, 2.6 m of deck beyond the opening, but y holds the
            // full room height, because Dry measures up from the deck at 0.
            _roomHalf = new Vector3(rx, height, rz);

            var floor = Std("Floor", new Color(0.22f, 0.23f, 0.24f), 0.2f, 0.3f);
            var wall = Std("Wall", new Color(0.55f, 0.56f, 0.55f), 0.25f);
            var roof = Std("Roof", new Color(0.3f, 0.31f, 0.32f), 0.2f);
            var ceiling = Glow("Ceiling light", new Color(2.4f, 2.3f, 2.1f));

            // Deck all round the well.
            Box("Floor", floor, new Vector3(0f, -0.125f, -(hd + rz) * 0.5f - 0.11f), new Vector3(rx * 2f, 0.25f, rz - hd - 0.22f), true);
            Box("Floor", floor, new Vector3(0f, -0.125f, (hd + rz) * 0.5f + 0.11f), new Vector3(rx * 2f, 0.25f, rz - hd - 0.22f), true);
            Box("Floor", floor, new Vector3(-(hw + rx) * 0.5f - 0.11f, -0.125f, 0f), new Vector3(rx - hw - 0.22f, 0.25f, hd * 2f + 0.44f), true);
            Box("Floor", floor, new Vector3((hw + rx) * 0.5f + 0.11f, -0.125f, 0f), new Vector3(rx - hw - 0.22f, 0.25f, hd * 2f + 0.44f), true);

            for (int side = -1; side <= 1; side += 2)
                Box("Pontoon", steel, new Vector3(side * (rx - 0.6f), -0.75f, 0f), new Vector3(1f, 0.9f, rz * 2f), false);

            // Walls, with a doorway in the near one, and a roof.
            Box("Wall", wall, new Vector3(-rx, height * 0.5f, 0f), new Vector3(0.2f, height, rz * 2f), true);
            Box("Wall", wall, new Vector3(rx, height * 0.5f, 0f), new Vector3(0.2f, height, rz * 2f), true);
            Box("Wall", wall, new Vector3(0f, height * 0.5f, rz), new Vector3(rx * 2f, height, 0.2f), true);
            float door = 1f;
            // With door at 1, the near wall is split into two pieces from ±1 to ±rx, plus a 0.7 m
            // lintel, which leaves a doorway 2 m wide and 2.7 m high.
            Box("Wall", wall, new Vector3(-(rx + door) * 0.5f, height * 0.5f, -rz), new Vector3(rx - door, height, 0.2f), true);
            Box("Wall", wall, new Vector3((rx + door) * 0.5f, height * 0.5f, -rz), new Vector3(rx - door, height, 0.2f), true);
            Box("Wall", wall, new Vector3(0f, height - 0.35f, -rz), new Vector3(door * 2f, 0.7f, 0.2f), true);
            Box("Roof", roof, new Vector3(0f, height + 0.1f, 0f), new Vector3(rx * 2f + 0.3f, 0.2f, rz * 2f + 0.3f), true);

            for (int side = -1; side <= 1; side += 2)
            {
                // The ceiling strips and their lights sit over the middle of each half of the
                // well, 80% of its length.
                Box("Ceiling light", ceiling, new Vector3(side * hw * 0.5f, height - 0.03f, 0f), new Vector3(0.5f, 0.04f, _size.z * 0.8f), false)
                    .GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                var light = new GameObject("Moon pool room light").AddComponent<Light>();
                light.transform.SetParent(transform, false);
                light.transform.localPosition = new Vector3(side * hw * 0.5f, height - 0.4f, 0f);
                light.type = LightType.Point;
                light.color = new Color(1f, 0.95f, 0.88f);
                light.intensity = 1.4f;
                light.range = 8f;
                light.shadows = LightShadows.None;
            }
        }
    }
}
