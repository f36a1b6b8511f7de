/*
 * Builds one storey of the tower into a furnished flat made of Unity primitives: a sleeping figure
 * in an armchair, breakable china and appliances, lamps, a clock and a set of cats. Build creates
 * the host object and calls Dress. Dress makes every material, then lays out the rooms from plan
 * points in feet, which SwingApartment.StoreyWorld maps to world space. It seats the figure and
 * hands the collected cat homes to SwingHerCats. Breakable marking is queued as closures that run
 * only after Physics.SyncTransforms, and the Weld coroutine assembles the solids over later
 * frames. Update hides or shows the collected renderers and lights depending on the main camera.
 * While the flat is shown, Update checks for gone lamps, screen, clock face and cat toy, and
 * animates the screen, clock, pom-pom and window curtains; LateUpdate applies the held sleeping
 * pose.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// 45C. The old lady's flat on a spare storey of the tower, built out of primitives:
    /// brass, teak, velvet, a wooden set on a stand, knitted things, gold frames round
    /// photographs, china everywhere and her cats on the furniture.
    ///
    /// She sits asleep in her chair. Her china, clock, plates, pictures, plants, cooker and
    /// fridge can be broken; a lamp whose shade is broken or moved goes out, and so does the
    /// set when its screen goes. The flat hides itself while nobody can see in, and the
    /// curtains at her window blow while the pane is open.
    /// </summary>
    [DefaultExecutionOrder(72)]
    public sealed class SwingStoryTowerHers : MonoBehaviour
    {
        // ------------------------------------------------------------------ story

        private const float U = 6.76f;
        /// <summary>
        /// Curtains multiplies plan x offsets by F to get local offsets, and Weld multiplies the
        /// storey height in feet by F to get the top of its band.
        /// </summary>
        private const float F = 0.3581361f; // a foot of the plan, in local units
        /// <summary>
        /// The storey index passed to SwingApartment.StoreyWorld for every plan point; Build sets
        /// it before Dress runs.
        /// </summary>
        private int _storey;
        /// <summary>
        /// World height of the storey's plan origin, read once at the start of Dress; Weld's
        /// vertical band and Seen's height test both depend on it.
        /// </summary>
        private float _floorY;

        /// <summary>
        /// World point where Drafty looks for the window glass, within a radius of 0.6.
        /// </summary>
        private Vector3 _paneAt;
        private Vector3 _out;

        /// <summary>
        /// The seated actor; Dress leaves her renderers out of _drawn, and SheIsDown reads her Down
        /// flag.
        /// </summary>
        private SwingActor _her;
        /// <summary>
        /// Puppet that holds the sleeping pose; LateUpdate applies it every frame.
        /// </summary>
        private SwingStoreFire.Puppet _sleep;
        /// <summary>
        /// Point light in front of the set's screen; Update eases its colour towards the current
        /// soap colour until GoneOut switches it off for good.
        /// </summary>
        private Light _tvLight;
        /// <summary>
        /// Seconds accumulated by Update; the soap timing, light flicker, pom-pom swing, curtain
        /// motion and the puppet's Apply are all driven from it.
        /// </summary>
        private float _t;
        /// <summary>
        /// Value of _t at which the screen next changes colour; because it starts at zero, the
        /// first shown frame changes it at once.
        /// </summary>
        private float _shotAt;
        /// <summary>
        /// Index into Soap of the colour now on the screen.
        /// </summary>
        private int _shot;
        /// <summary>
        /// Latched true by GoneOut once the screen renderer is gone; nothing resets it, so the set
        /// stays dark.
        /// </summary>
        private bool _tvOut;
        /// <summary>
        /// Starts true because every renderer is drawn when built; Show does its work only when the
        /// requested state differs from this flag.
        /// </summary>
        private bool _shown = true;
        /// <summary>
        /// The most recently built flat; each Build call overwrites it, so SheIsDown reports only
        /// on the last one built.
        /// </summary>
        private static SwingStoryTowerHers _now;

        /// <summary>Build her flat offset from the wreck. A null parent puts it at the world origin.</summary>
        public static void Build(Transform parent, int storey, Vector3 paneAt, Vector3 outward)
        {
            // The host is parented without keeping its world pose, but Group later places every
            // piece by world position and rotation, so the furniture lands on the storey whatever
            // the parent's transform is.
            var go = new GameObject("Her flat (45C)");
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<SwingStoryTowerHers>();
            // Set before Dress so SheIsDown can find this instance even if Dress throws partway
            // through.
            _now = h;
            h._storey = storey;
            h._paneAt = paneAt;
            h._out = outward;
            // An exception from Dress is logged and swallowed; the component keeps whatever pieces
            // and list entries were made before the throw, and Update keeps running against them.
            try { h.Dress(); }
            catch (System.Exception e)
            { UnityEngine.Debug.LogError("[SWING] escape · her flat threw: " + e); }
        }

        /// <summary>True while the old lady in her own flat is down.</summary>
        public static bool SheIsDown => _now != null && _now._her != null && _now._her.Down;

        /// <summary>A plan point in feet on her storey, in world space; the flat's own position when the storey has none.</summary>
        private Vector3 P(float x, float up, float z)
        { return SwingApartment.StoreyWorld(_storey, x, up, z, out var r) ? r : transform.position; }

        /// <summary>Metres clear of the floor at a plan point: shelf heights, sills, frames.</summary>
        private Vector3 Pm(float x, float upMetres, float z)
        { return P(x, 0f, z) + Vector3.up * upMetres; }

        /// <summary>
        /// A world rotation whose forward is the plan direction (dx, dz) as mapped by
        /// SwingApartment.PlanDir, kept upright; Group uses it to turn each piece of furniture.
        /// </summary>
        private static Quaternion Face(float dx, float dz)
        { return Quaternion.LookRotation(SwingApartment.PlanDir(dx, dz), Vector3.up); }

        /// <summary>
        /// World yaw in degrees measured from +z towards +x: for example (1, 0, 0) gives 90 and (0,
        /// 0, -1) gives 180. The cat homes use it so a cat faces along a chosen direction.
        /// </summary>
        private static float YawOf(Vector3 d)
        { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// The order of the steps matters. The materials come first because every builder reads
        /// these fields. Living and Bedroom fill _homes, _bowlsAt and _trayAt before
        /// SwingHerCats.Make uses them. Seat runs before _drawn is filled so her body can be left
        /// out. The _own closures run only after everything is placed.
        /// </summary>
        private void Dress()
        {
            // If StoreyWorld has no answer, P falls back to the flat's own position, and that
            // position's height becomes the floor.
            _floorY = P(0f, 0f, 0f).y; // the floor of her storey

            // Every call to M makes a new material instance, even where two share a name such as
            // "Her rug" or "Her photographs".
            floral = M("Her sofa_fabric", new Color(0.86f, 0.62f, 0.6f), 0f, 0.92f);
            velour = M("Her chair", new Color(0.46f, 0.36f, 0.5f), 0f, 0.2f);
            wood = M("Her wood", new Color(0.36f, 0.22f, 0.13f), 0f, 0.55f);
            darkWood = M("Her dark wood", new Color(0.2f, 0.12f, 0.07f), 0f, 0.5f);
            pine = M("Her pine", new Color(0.66f, 0.48f, 0.3f), 0f, 0.45f);
            lace = M("Her lace", new Color(0.97f, 0.95f, 0.9f), 0f, 0.25f);
            china = M("Her china", new Color(0.96f, 0.96f, 0.97f), 0f, 0.9f);
            blue = M("Her china blue", new Color(0.2f, 0.32f, 0.72f), 0f, 0.9f);
            rose = M("Her china rose", new Color(0.93f, 0.6f, 0.66f), 0f, 0.9f);
            rugA = M("Her rug", new Color(0.62f, 0.72f, 0.66f), 0f, 0.1f);
            rugB = M("Her rug", new Color(0.74f, 0.5f, 0.46f), 0f, 0.1f);
            rugC = M("Her rug", new Color(0.86f, 0.8f, 0.6f), 0f, 0.1f);
            // Both shades are made emissive so GoneOut can black out their glow when the lamp
            // under them goes out.
            shade = Glow(M("Her lampshade_fabric", new Color(1f, 0.9f, 0.72f), 0f, 0.2f), new Color(1f, 0.78f, 0.5f) * 0.9f);
            bedShade = Glow(M("Her bedside shade_fabric", new Color(1f, 0.86f, 0.8f), 0f, 0.2f), new Color(1f, 0.7f, 0.55f) * 0.8f);
            // The ceiling shade material is local and is never handed to Holds, so the two ceiling
            // lights are in _lights but not in _lamps: Show hides them, but nothing puts them out.
            var ceilingShade = Glow(M("Her ceiling shade", new Color(1f, 0.9f, 0.72f), 0f, 0.2f), new Color(1f, 0.78f, 0.5f) * 0.9f);
            brass = M("Her brass", new Color(0.76f, 0.6f, 0.3f), 0.85f, 0.6f);
            chrome = M("Her chrome", new Color(0.78f, 0.78f, 0.8f), 0.9f, 0.85f);
            black = M("Her black", new Color(0.07f, 0.07f, 0.07f), 0f, 0.4f);
            tvBox = M("Her set", new Color(0.3f, 0.21f, 0.14f), 0f, 0.5f);
            // The screen starts on the first soap colour, with emission at 1.3 times that colour;
            // Update rewrites its emission on this same instance at run time.
            _tvScreen = Glow(M("Her soap", Soap[0], 0f, 0.6f), Soap[0] * 1.3f);
            cream = M("Her cupboards", new Color(0.92f, 0.88f, 0.74f), 0f, 0.4f);
            formica = M("Her worktop", new Color(0.95f, 0.84f, 0.48f), 0f, 0.55f);
            enamel = M("Her enamel", new Color(0.94f, 0.93f, 0.86f), 0f, 0.8f);
            kettleRed = M("Her kettle", new Color(0.78f, 0.15f, 0.13f), 0.55f, 0.8f);
            red = M("Her red", new Color(0.75f, 0.14f, 0.14f), 0f, 0.6f);
            terracotta = M("Her pots", new Color(0.72f, 0.4f, 0.27f), 0f, 0.3f);
            soil = M("Her soil", new Color(0.2f, 0.14f, 0.1f), 0f, 0.05f);
            leafDark = M("Her plant", new Color(0.14f, 0.4f, 0.17f), 0f, 0.65f);
            leafLight = M("Her plant", new Color(0.28f, 0.55f, 0.24f), 0f, 0.4f);
            violet = M("Her violets", new Color(0.55f, 0.3f, 0.72f), 0f, 0.3f);
            wicker = M("Her basket", new Color(0.7f, 0.55f, 0.34f), 0f, 0.2f);
            sisal = M("Her cats' post", new Color(0.76f, 0.63f, 0.43f), 0f, 0.1f);
            carpet = M("Her cats' tree_fabric", new Color(0.8f, 0.72f, 0.62f), 0f, 0.05f);
            gilt = M("Her frames", new Color(0.8f, 0.64f, 0.32f), 0.6f, 0.65f);
            sepia = M("Her photographs", new Color(0.76f, 0.66f, 0.5f), 0f, 0.5f);
            photoBlue = M("Her photographs", new Color(0.58f, 0.68f, 0.8f), 0f, 0.5f);
            skin = M("Her photographs", new Color(0.9f, 0.74f, 0.64f), 0f, 0.5f);
            clockFace = M("Her clock", new Color(0.96f, 0.94f, 0.86f), 0f, 0.7f);
            curtain = M("Her curtains", new Color(0.78f, 0.55f, 0.62f), 0f, 0.1f);
            curtainBed = M("Her curtains", new Color(0.86f, 0.8f, 0.6f), 0f, 0.1f);
            radiatorPaint = M("Her radiator", new Color(0.9f, 0.88f, 0.82f), 0.5f, 0.5f);
            linen = M("Her linen_fabric", new Color(0.97f, 0.96f, 0.93f), 0f, 0.2f);
            spread = M("Her bedspread_fabric", new Color(0.93f, 0.7f, 0.76f), 0f, 0.15f);
            mirror = M("Her mirror", new Color(0.72f, 0.8f, 0.86f), 0f, 0.95f);
            slipper = M("Her slippers", new Color(0.98f, 0.7f, 0.8f), 0f, 0.05f);
            yarnRed = M("Her wool", new Color(0.82f, 0.2f, 0.26f), 0f, 0.1f);
            yarnBlue = M("Her wool", new Color(0.32f, 0.42f, 0.82f), 0f, 0.1f);
            paper = M("Her paper", new Color(0.93f, 0.92f, 0.88f), 0f, 0.1f);
            gingham = M("Her cushions_fabric", new Color(0.85f, 0.32f, 0.32f), 0f, 0.1f);
            plastic = M("Her cats' tray", new Color(0.32f, 0.55f, 0.8f), 0f, 0.5f);
            litter = M("Her cats' litter", new Color(0.74f, 0.72f, 0.68f), 0f, 0.05f);
            bowlPink = M("Her cats' bowls", new Color(0.95f, 0.6f, 0.7f), 0f, 0.7f);
            bowlBlue = M("Her cats' bowls", new Color(0.45f, 0.6f, 0.9f), 0f, 0.7f);
            food = M("Her cats' food", new Color(0.45f, 0.3f, 0.18f), 0f, 0.3f);
            water = M("Her cats' water", new Color(0.62f, 0.76f, 0.9f), 0f, 0.95f);
            velvetBack = M("Her curio's back", new Color(0.55f, 0.68f, 0.82f), 0f, 0.15f);
            velvetRed = M("Her jewellery box", new Color(0.6f, 0.12f, 0.16f), 0f, 0.2f);
            // Seven spine colours; the bookcase picks them in turn through bi % books.Length, so
            // adding or removing a colour changes every shelf after it.
            books = new Material[]
            {
                M("Her books", new Color(0.5f, 0.12f, 0.14f), 0f, 0.3f),
                M("Her books", new Color(0.15f, 0.2f, 0.42f), 0f, 0.3f),
                M("Her books", new Color(0.78f, 0.62f, 0.2f), 0f, 0.3f),
                M("Her books", new Color(0.7f, 0.58f, 0.42f), 0f, 0.3f),
                M("Her books", new Color(0.15f, 0.38f, 0.45f), 0f, 0.3f),
                M("Her books", new Color(0.9f, 0.86f, 0.75f), 0f, 0.3f),
                M("Her books", new Color(0.4f, 0.25f, 0.15f), 0f, 0.3f)
            };

            // ----- living room: her chair ---------------------------------------------
            // Chair: the seat rests on the floor, the back goes up and over her head.
            var chair = Group("Her chair", P(-28f, 0f, 33f), Face(0.25f, -1f));
            // K.Solid gives the seat a collider but names it by its material alone, unlike the
            // "Furn · ... ~nomerge" name that Piece gives furniture.
            Box(chair, velour, new Vector3(0f, 0.22f, 0f), new Vector3(0.8f, 0.44f, 0.78f), K.Solid);           // her seat
            // The back is tilted 10 degrees about its x axis so it leans away from the seat; the
            // antimacassar below uses the same tilt to lie flat on it.
            Box(chair, velour, new Vector3(0f, 0.72f, -0.36f), new Vector3(0.82f, 0.95f, 0.18f), K.Solid, new Vector3(-10f, 0f, 0f));
            // Side is -1 then 1, mirroring the arms, wings and arm covers across the chair's local
            // x.
            foreach (var side in new int[] { -1, 1 })
            {
                Box(chair, velour, new Vector3(side * 0.42f, 0.55f, 0f), new Vector3(0.14f, 0.24f, 0.76f), K.Solid);    // arm
                // Deco, so the wings get no collider and only the seat, back and arms stop things.
                Box(chair, velour, new Vector3(side * 0.39f, 1.05f, -0.3f), new Vector3(0.12f, 0.36f, 0.24f), K.Deco);  // wing above the seat back, in line with it
                // Lace covers on the arms, placed 0.01 above the arm's top (0.55 + 0.12 = 0.67).
                Box(chair, lace, new Vector3(side * 0.42f, 0.68f, 0.18f), new Vector3(0.16f, 0.012f, 0.3f), K.Deco);
            }
            // The antimacassar over the top of the back.
            Box(chair, lace, new Vector3(0f, 1.12f, -0.42f), new Vector3(0.4f, 0.26f, 0.02f), K.Deco, new Vector3(-10f, 0f, 0f));

            // ----- the rest of the living room -----------------------------------------
            Living(chair);

            // ----- the kitchen ---------------------------------------------------------
            Kitchen();

            // ----- walls: the sills, the curtains, the radiator, the clock, the plates,
            //       and the photographs ----------------------------------------------
            Walls();

            // ----- the bedroom ---------------------------------------------------------
            Bedroom();

            // ----- her ceiling light ---------------------------------------------------
            var cl = Group("Her ceiling light", P(-18f, 9.6f, 28f), Face(0f, 1f));
            // The shade is a flattened cylinder 0.36 wide; it is Deco, so it has no collider.
            Cyl(cl, ceilingShade, Vector3.zero, new Vector3(0.36f, 0.03f, 0.36f), K.Deco);
            // The light hangs 0.3 below the shade in the group's local space.
            var cll = new GameObject("Her ceiling light's light"); cll.transform.SetParent(cl, false);
            cll.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            var clight = cll.AddComponent<Light>();
            // Range 9, no shadows; only the floor lamp by her chair casts shadows.
            clight.type = LightType.Point; clight.range = 9f; clight.intensity = 0.9f;
            clight.color = new Color(1f, 0.86f, 0.66f); clight.shadows = LightShadows.None;
            // In _lights so Show turns it off while the flat is hidden; OutLight finds no lamp
            // entry for it and so always lets it back on.
            _lights.Add(clight);

            // A second ceiling light over the kitchen
            var kl = Group("Her kitchen light", P(-3f, 9.6f, 11f), Face(0f, 1f));
            // A smaller shade over the kitchen with a shorter range of 7.5; like the living-room
            // ceiling light it is only switched by Show.
            Cyl(kl, ceilingShade, Vector3.zero, new Vector3(0.3f, 0.03f, 0.3f), K.Deco);
            var kll = new GameObject("Her kitchen light's light"); kll.transform.SetParent(kl, false);
            kll.transform.localPosition = new Vector3(0f, -0.3f, 0f);
            var klight = kll.AddComponent<Light>();
            klight.type = LightType.Point; klight.range = 7.5f; klight.intensity = 0.85f;
            klight.color = new Color(1f, 0.93f, 0.8f); klight.shadows = LightShadows.None;
            _lights.Add(klight);

            // Seat reads the chair's transform to place her, the blanket and the slippers, so the
            // chair must already stand.
            Seat(chair);
            // Make receives the homes collected by Living and Bedroom and the bowl and tray points
            // set in Living, so it has to come after both.
            _cats = SwingHerCats.Make(transform, _storey, _homes, _bowlsAt, _trayAt);

            // ----- her own pieces are marked once everything stands where it will -----
            Physics.SyncTransforms();
            // Each closure marks one group or plant as breakable and adds to _ownCount when that
            // succeeds.
            foreach (var act in _own) act();
            // Cleared so the closures, and the part lists they capture, are not kept alive.
            _own.Clear();
            // Everything but her own body is hidden while nobody can see in.
            foreach (var rd in GetComponentsInChildren<Renderer>(true))
                if (rd != null && (_her == null || !rd.transform.IsChildOf(_her.transform)))
                    _drawn.Add(rd);
            // The weld starts here but does its work from the next frame on.
            StartCoroutine(Weld());
            // The figure count comes from _homes and the breakable count from _ownCount, both
            // final by now.
            UnityEngine.Debug.Log("[SWING] escape · her flat dressed: the chair, the plastic, the china, the kitchen, the bedroom, " +
                               _homes.Count + " cats, her set on, and her asleep; " + _drawn.Count + " renderers (" +
                               (_cats != null ? _cats.Renderers : 0) + " of them cats), " + _ownCount + " pieces of her own");
        }
        /// <summary>
        /// Takes the chair so the white cat's lap home can be placed in the chair's own space.
        /// </summary>
        private void Living(Transform chair)
        {
            // ----- her side table ---------------------------------------------------
            var st = Group("Her side table", P(-30.6f, 0f, 32.3f), Face(0f, -1f));
            // Top, stem and foot are three cylinders; cylinder y scale is half the height, so the
            // stem of half-height 0.27 centred at 0.28 reaches 0.01 to 0.55, meeting the top.
            Cyl(st, wood, new Vector3(0f, 0.555f, 0f), new Vector3(0.46f, 0.015f, 0.46f), K.Furn);
            Cyl(st, wood, new Vector3(0f, 0.28f, 0f), new Vector3(0.05f, 0.27f, 0.05f), K.Furn);
            Cyl(st, wood, new Vector3(0f, 0.015f, 0f), new Vector3(0.3f, 0.015f, 0.3f), K.Furn);
            // A sheet of paper lying flat on the table top, turned 20 degrees about y.
            Box(st, paper, new Vector3(-0.07f, 0.575f, -0.02f), new Vector3(0.15f, 0.008f, 0.21f), K.Furn, new Vector3(0, 20, 0));
            Box(st, rose, new Vector3(0.06f, 0.615f, -0.11f), new Vector3(0.12f, 0.08f, 0.1f), K.Furn);
            // A cup and saucer turned 30 degrees, marked breakable through China.
            China(st, new Vector3(0.09f, 0.57f, 0.06f), 30f, Ware.Cup, china, rose);

            // Her knitting: two balls of wool and two needles in a wicker basket by the chair,
            // and a ball of wool loose on the carpet.
            var bo = Group("Her knitting", P(-26f, 0f, 34.4f), Face(0.3f, -1f));
            Cyl(bo, wicker, new Vector3(0f, 0.13f, 0f), new Vector3(0.36f, 0.13f, 0.36f), K.Furn);
            Sph(bo, yarnRed, new Vector3(0.06f, 0.27f, 0.04f), Vector3.one * 0.11f, K.Furn);
            Sph(bo, yarnBlue, new Vector3(-0.07f, 0.265f, -0.03f), Vector3.one * 0.1f, K.Furn);
            // The two needles lean in opposite directions (25 and -20 degrees about x) so they
            // cross in the basket.
            Cyl(bo, brass, new Vector3(0.02f, 0.33f, 0f), new Vector3(0.008f, 0.16f, 0.008f), K.Furn, new Vector3(25, 0, 18));
            Cyl(bo, brass, new Vector3(-0.01f, 0.33f, 0.02f), new Vector3(0.008f, 0.16f, 0.008f), K.Furn, new Vector3(-20, 0, -12));
            // The loose ball is Deco: no collider and never marked breakable.
            var rndl = Group("Her wool (got away)", P(-24.6f, 0f, 29.4f), Face(1f, 0f));
            Sph(rndl, yarnRed, new Vector3(0f, 0.045f, 0f), Vector3.one * 0.09f, K.Deco);

            // floor lamp by her chair
            var lamp = Group("Her lamp", P(-31f, 0f, 36f), Face(0f, 1f));
            Cyl(lamp, brass, new Vector3(0f, 0.02f, 0f), new Vector3(0.3f, 0.02f, 0.3f), K.Furn);
            Cyl(lamp, brass, new Vector3(0f, 0.75f, 0f), new Vector3(0.025f, 0.75f, 0.025f), K.Furn);
            // The shade is kept so Holds can watch it.
            var lshade = Cyl(lamp, shade, new Vector3(0f, 1.52f, 0f), new Vector3(0.42f, 0.16f, 0.42f), K.Furn);
            var ll = new GameObject("Her lamp's light"); ll.transform.SetParent(lamp, false);
            // The light sits at 1.4, just under the shade centred at 1.52.
            ll.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            var lightFloor = ll.AddComponent<Light>();
            lightFloor.type = LightType.Point; lightFloor.range = 6.5f; lightFloor.intensity = 1.6f;
            // Hard shadows; of all the lights in the flat, only this one casts shadows.
            lightFloor.color = new Color(1f, 0.8f, 0.56f); lightFloor.shadows = LightShadows.Hard;
            // Registers the shade's renderer and current position; once the shade is broken,
            // hidden or moved, GoneOut puts this light out and blacks the shade's glow.
            Holds(lshade, lightFloor, shade);

            // The old-fashioned set, wooden, on a stand with two doors.
            // Its screen glows in the colours of the soaps.
            var set = Group("Her set", P(-24.5f, 0f, 17.5f), Face(-0.2f, 1f));
            Box(set, wood, new Vector3(0f, 0.28f, 0f), new Vector3(0.9f, 0.56f, 0.45f), K.Furn);             // stand
            Box(set, darkWood, new Vector3(-0.21f, 0.28f, 0.226f), new Vector3(0.38f, 0.44f, 0.006f), K.Furn); // the stand's doors
            Box(set, darkWood, new Vector3(0.21f, 0.28f, 0.226f), new Vector3(0.38f, 0.44f, 0.006f), K.Furn);
            // The wooden box of the set, with its back set 0.02 behind the stand.
            var box = Box(set, tvBox, new Vector3(0f, 0.83f, -0.02f), new Vector3(0.72f, 0.54f, 0.48f), K.Furn);        // the set
            // The screen sits 0.07 left of centre to leave room for the dial, just proud of the
            // box front.
            var glass = Box(set, _tvScreen, new Vector3(-0.07f, 0.84f, 0.222f), new Vector3(0.5f, 0.38f, 0.01f), K.Furn); // the screen, offset for the dial
            // Both the box and its screen carry the Screen kind for SwingBreakable.
            box.gameObject.AddComponent<SwingBreakableStuff>().stuff = SwingBreakable.Stuff.Screen;
            glass.gameObject.AddComponent<SwingBreakableStuff>().stuff = SwingBreakable.Stuff.Screen;
            Box(set, brass, new Vector3(0.27f, 0.9f, 0.222f), new Vector3(0.07f, 0.07f, 0.012f), K.Furn);     // dial
            // A black knob below the dial, turned 90 degrees so its flat face points out.
            Cyl(set, black, new Vector3(0.27f, 0.76f, 0.226f), new Vector3(0.04f, 0.008f, 0.04f), K.Furn, new Vector3(90, 0, 0));
            Sph(set, black, new Vector3(0f, 1.11f, -0.08f), new Vector3(0.07f, 0.04f, 0.07f), K.Furn);       // rabbit ears
            // The two aerials lean 30 degrees apart from a shared base, mirrored about the centre.
            Cyl(set, chrome, new Vector3(-0.11f, 1.3f, -0.08f), new Vector3(0.008f, 0.21f, 0.008f), K.Furn, new Vector3(0, 0, 30));
            Cyl(set, chrome, new Vector3(0.11f, 1.3f, -0.08f), new Vector3(0.008f, 0.21f, 0.008f), K.Furn, new Vector3(0, 0, -30));
            Cyl(set, lace, new Vector3(0.14f, 1.101f, 0.06f), new Vector3(0.3f, 0.002f, 0.3f), K.Furn);  // doily on its top
            // flowers is true, so China adds three flower heads above the neck.
            China(set, new Vector3(0.18f, 1.103f, 0.07f), 0f, Ware.Vase, rose, china, true);             // a vase of plastic flowers
            Box(set, gilt, new Vector3(-0.22f, 1.18f, 0.06f), new Vector3(0.14f, 0.17f, 0.02f), K.Furn, new Vector3(-12, 0, 0));
            Box(set, sepia, new Vector3(-0.22f, 1.182f, 0.072f), new Vector3(0.11f, 0.14f, 0.004f), K.Furn, new Vector3(-12, 0, 0));
            // The set's light, in front of the screen.
            var sl = new GameObject("Her set's light"); sl.transform.SetParent(set, false);
            // The set's light sits 0.9 in front of the set along its local z, level with the
            // screen.
            sl.transform.localPosition = new Vector3(0f, 0.85f, 0.9f);
            _tvLight = sl.AddComponent<Light>();
            _tvLight.type = LightType.Point; _tvLight.range = 4.2f; _tvLight.intensity = 0.9f;
            // Starts on the same soap colour as the screen's emission.
            _tvLight.color = Soap[0]; _tvLight.shadows = LightShadows.None;
            _lights.Add(_tvLight);
            // The screen renderer and its world position at build time; GoneOut compares the live
            // position against this to tell when the screen has been broken or moved.
            _screen = glass.GetComponent<Renderer>();
            _screenAt = glass.position;

            // ----- a sofa and a coffee table --------------------------------------
            var sofa = Group("Her sofa", P(-33f, 0f, 18.5f), Face(1f, 0f));
            Box(sofa, floral, new Vector3(0f, 0.21f, 0f), new Vector3(1.9f, 0.3f, 0.82f), K.Furn);
            foreach (var side in new int[] { -1, 1 })
            {
                // A seat cushion and a back cushion on each half, each centred 0.475 from the
                // middle.
                Box(sofa, floral, new Vector3(side * 0.475f, 0.42f, 0.08f), new Vector3(0.93f, 0.12f, 0.64f), K.Furn); // cushions
                Box(sofa, floral, new Vector3(side * 0.475f, 0.62f, -0.2f), new Vector3(0.92f, 0.34f, 0.12f), K.Furn, new Vector3(-12, 0, 0));
                // Arm blocks at ±1.03 with rolled arms above them, made of cylinders turned 90
                // degrees to lie along z.
                Box(sofa, floral, new Vector3(side * 1.03f, 0.51f, 0f), new Vector3(0.16f, 0.3f, 0.82f), K.Furn);
                Cyl(sofa, floral, new Vector3(side * 1.03f, 0.66f, 0f), new Vector3(0.18f, 0.41f, 0.18f), K.Furn, new Vector3(90, 0, 0));
                Box(sofa, lace, new Vector3(side * 1.03f, 0.752f, 0.15f), new Vector3(0.17f, 0.004f, 0.24f), K.Furn);
                // Two short feet on each side, front and back.
                Cyl(sofa, wood, new Vector3(side * 0.9f, 0.03f, 0.33f), new Vector3(0.06f, 0.03f, 0.06f), K.Furn);
                Cyl(sofa, wood, new Vector3(side * 0.9f, 0.03f, -0.33f), new Vector3(0.06f, 0.03f, 0.06f), K.Furn);
            }
            // A full-width back behind the cushions, leaning back 8 degrees.
            Box(sofa, floral, new Vector3(0f, 0.6f, -0.33f), new Vector3(1.9f, 0.48f, 0.16f), K.Furn, new Vector3(-8, 0, 0));

            var ct = Group("Her coffee table", P(-29.3f, 0f, 18.5f), Face(1f, 0f));
            Box(ct, wood, new Vector3(0f, 0.42f, 0f), new Vector3(0.9f, 0.04f, 0.5f), K.Furn);
            // One leg at each corner, 0.41 by 0.21 from centre, inside the 0.9 by 0.5 top.
            foreach (var q in new Vector2[] { new Vector2(-0.41f, -0.21f), new Vector2(0.41f, -0.21f), new Vector2(-0.41f, 0.21f), new Vector2(0.41f, 0.21f) })
                Box(ct, wood, new Vector3(q.x, 0.2f, q.y), new Vector3(0.04f, 0.4f, 0.04f), K.Furn);
            // A lower shelf at 0.12 holds a book and paper.
            Box(ct, wood, new Vector3(0f, 0.12f, 0f), new Vector3(0.84f, 0.02f, 0.44f), K.Furn);
            Cyl(ct, lace, new Vector3(0f, 0.441f, 0f), new Vector3(0.42f, 0.002f, 0.42f), K.Furn);  // doily
            // A shepherdess and a figurine stand on the doily; each is its own breakable group.
            China(ct, new Vector3(-0.15f, 0.443f, 0.05f), 0f, Ware.Lady, china, blue);          // shepherdess and shepherd
            China(ct, new Vector3(0.14f, 0.443f, -0.05f), 0f, Ware.Figurine, china, blue);
            China(ct, new Vector3(0f, 0.443f, 0.11f), 0f, Ware.Dish, china, blue);
            Box(ct, books[1], new Vector3(0.15f, 0.135f, 0.02f), new Vector3(0.22f, 0.01f, 0.28f), K.Furn, new Vector3(0, 8, 0));
            Box(ct, paper, new Vector3(-0.18f, 0.136f, -0.04f), new Vector3(0.15f, 0.012f, 0.21f), K.Furn, new Vector3(0, -12, 0));
            var rg = Group("Her rug", P(-28f, 0f, 21f), Face(0f, 1f));
            // Three nested ovals, each a little higher than the one below (0.004, 0.0055, 0.007),
            // so no two layers share a surface and flicker.
            Cyl(rg, rugA, new Vector3(0f, 0.004f, 0f), new Vector3(2.5f, 0.004f, 1.9f), K.Deco);
            Cyl(rg, rugB, new Vector3(0f, 0.0055f, 0f), new Vector3(1.85f, 0.0045f, 1.35f), K.Deco);
            Cyl(rg, rugC, new Vector3(0f, 0.007f, 0f), new Vector3(1.1f, 0.005f, 0.75f), K.Deco);

            // Her magazine rack
            var mg = Group("Her magazine rack", P(-33.25f, 0f, 14.6f), Face(1f, 0f));
            Box(mg, wood, new Vector3(0f, 0.02f, 0f), new Vector3(0.42f, 0.03f, 0.26f), K.Furn);
            Box(mg, wood, new Vector3(-0.2f, 0.19f, 0f), new Vector3(0.02f, 0.36f, 0.26f), K.Furn);
            Box(mg, wood, new Vector3(0.2f, 0.19f, 0f), new Vector3(0.02f, 0.36f, 0.26f), K.Furn);
            Box(mg, wood, new Vector3(0f, 0.17f, 0f), new Vector3(0.38f, 0.3f, 0.012f), K.Furn);
            // Three magazines, each leaning at a different angle.
            Box(mg, books[2], new Vector3(0f, 0.2f, 0.06f), new Vector3(0.3f, 0.24f, 0.012f), K.Furn, new Vector3(12, 0, 0));
            Box(mg, photoBlue, new Vector3(0.01f, 0.19f, -0.06f), new Vector3(0.28f, 0.22f, 0.012f), K.Furn, new Vector3(-10, 0, 0));
            Box(mg, rose, new Vector3(-0.02f, 0.21f, 0.085f), new Vector3(0.26f, 0.26f, 0.01f), K.Furn, new Vector3(18, 0, 0));

            // ----- her bookcase ----------------------------------------------------
            var bc = Group("Her bookcase", P(-35.3f, 0f, 30f), Face(1f, 0f));
            // Sides, top and plinth; the dark back panel sits at -0.144, behind the shelves.
            Box(bc, wood, new Vector3(-0.44f, 0.9f, 0f), new Vector3(0.02f, 1.8f, 0.3f), K.Furn);
            Box(bc, wood, new Vector3(0.44f, 0.9f, 0f), new Vector3(0.02f, 1.8f, 0.3f), K.Furn);
            Box(bc, wood, new Vector3(0f, 1.79f, 0f), new Vector3(0.9f, 0.025f, 0.3f), K.Furn);
            Box(bc, wood, new Vector3(0f, 0.04f, 0f), new Vector3(0.86f, 0.08f, 0.28f), K.Furn);
            Box(bc, darkWood, new Vector3(0f, 0.9f, -0.144f), new Vector3(0.86f, 1.78f, 0.012f), K.Furn);
            // Shelf boards at 0.45, 0.9 and 1.35, each 0.02 thick.
            foreach (var h in new float[] { 0.45f, 0.9f, 1.35f })
                Box(bc, wood, new Vector3(0f, h, 0f), new Vector3(0.86f, 0.02f, 0.28f), K.Furn);
            // The surface each row of spines stands on: the plinth top at 0.08, then the top of
            // each board 0.01 above its centre (0.45 → 0.46, and so on).
            var shelfH = new[] { 0.08f, 0.46f, 0.91f, 1.36f };
            // A running index over all the spines in the case, so colours and heights keep
            // changing from one shelf to the next.
            int bi = 0;
            for (int s = 0; s < shelfH.Length; s++)
            {
                float xb = -0.41f;
                // each shelf has its own run of spines; thin ones lean over
                var runs = s == 2 ? new[] { 0.18f, 0.12f } : s == 1 ? new[] { 0.14f, 0.2f, 0.1f } : s == 0 ? new[] { 0.2f, 0.16f, 0.22f } : new[] { 0.16f, 0.1f };
                foreach (var w in runs)
                {
                    // The height cycles with bi: bi 0 gives 0.19, bi 1 gives 7 % 4 = 3 and so
                    // 0.265, bi 2 gives 0.24, bi 3 gives 0.215.
                    float ht = 0.19f + 0.025f * (bi * 7 % 4);
                    var m = books[bi % books.Length];
                    // Only spines narrower than 0.12 above the bottom shelf lean: the 0.1 on shelf
                    // 1 and the 0.1 on shelf 3. The 0.12 on shelf 2 is not narrower, so it stands.
                    bool tilt = s >= 1 && w < 0.12f;
                    // Centred half a width past the running left edge; a leaning spine shifts 0.03
                    // right and 0.01 down and is rolled -14 degrees about z.
                    Box(bc, m, new Vector3(xb + w * 0.5f + (tilt ? 0.03f : 0f), shelfH[s] + ht * 0.5f - (tilt ? 0.01f : 0f), 0.02f),
                        new Vector3(w, ht, 0.2f), K.Furn, tilt ? new Vector3(0, 0, -14) : default);
                    // Each spine advances the edge by its width plus a gap of 0.015.
                    xb += w + 0.015f;
                    bi++;
                }
                // On shelf 2, a book lies flat in the space to the right of the spines.
                if (s == 2) Box(bc, books[5], new Vector3(0.24f, shelfH[s] + 0.03f, 0.02f), new Vector3(0.28f, 0.06f, 0.22f), K.Furn);
                // The top shelf also holds a small framed photograph, with its print 0.013 in
                // front of the frame.
                if (s == 3)
                {
                    Box(bc, gilt, new Vector3(0.22f, shelfH[s] + 0.1f, 0.02f), new Vector3(0.15f, 0.19f, 0.02f), K.Furn, new Vector3(-10, 0, 0));
                    Box(bc, photoBlue, new Vector3(0.22f, shelfH[s] + 0.1f, 0.033f), new Vector3(0.11f, 0.15f, 0.004f), K.Furn, new Vector3(-10, 0, 0));
                }
            }
            // The china dog sits 0.001 above the top board so it does not sink into it.
            China(bc, new Vector3(0.35f, 1.361f, 0.03f), -30f, Ware.Dog, china, black);
            China(bc, new Vector3(0.22f, 0.461f, 0.04f), 0f, Ware.Vase, blue, china);

            // The rubber plant in the corner.
            Plant(P(-34.2f, 0f, 39.6f), big: true);

            // ----- the curio cabinet: the ornaments she likes best ---------------
            var cu = Group("Her curio", P(3.2f, 0f, 30f), Face(-1f, 0f));
            Box(cu, wood, new Vector3(0f, 0.35f, 0f), new Vector3(0.9f, 0.7f, 0.38f), K.Furn);   // plinth
            // A thin dark line down the plinth's front marks its two doors, with a brass knob on
            // each side.
            Box(cu, darkWood, new Vector3(0f, 0.36f, 0.191f), new Vector3(0.006f, 0.6f, 0.004f), K.Furn);
            Sph(cu, brass, new Vector3(-0.05f, 0.42f, 0.197f), Vector3.one * 0.025f, K.Furn);
            Sph(cu, brass, new Vector3(0.05f, 0.42f, 0.197f), Vector3.one * 0.025f, K.Furn);
            Box(cu, velvetBack, new Vector3(0f, 1.27f, -0.172f), new Vector3(0.86f, 1.12f, 0.012f), K.Furn);  // velvet back
            foreach (var side in new int[] { -1, 1 })
                Box(cu, wood, new Vector3(side * 0.44f, 1.27f, 0f), new Vector3(0.025f, 1.14f, 0.36f), K.Furn);
            Box(cu, wood, new Vector3(0f, 1.85f, 0f), new Vector3(0.96f, 0.05f, 0.42f), K.Furn);
            Box(cu, wood, new Vector3(0f, 1.1f, 0f), new Vector3(0.86f, 0.02f, 0.33f), K.Furn);
            Box(cu, wood, new Vector3(0f, 1.46f, 0f), new Vector3(0.86f, 0.02f, 0.33f), K.Furn);
            // lower shelf
            China(cu, new Vector3(0f, 0.701f, -0.12f), 0f, Ware.Plate, china, blue);
            China(cu, new Vector3(-0.26f, 0.701f, 0.03f), 20f, Ware.Teapot, china, blue);
            China(cu, new Vector3(0.27f, 0.701f, 0.04f), -30f, Ware.Cup, china, blue);
            China(cu, new Vector3(0.03f, 0.701f, 0.07f), 0f, Ware.Lady, rose, china);
            // middle shelf
            China(cu, new Vector3(-0.2f, 1.111f, -0.12f), 0f, Ware.Plate, china, rose);
            China(cu, new Vector3(0.2f, 1.111f, -0.12f), 0f, Ware.Plate, china, blue);
            China(cu, new Vector3(-0.31f, 1.111f, 0.06f), 0f, Ware.Vase, blue, china);
            China(cu, new Vector3(0f, 1.111f, 0.05f), 0f, Ware.Figurine, china, rose);
            China(cu, new Vector3(0.29f, 1.111f, 0.06f), 40f, Ware.Dog, china, wood);
            // top shelf
            China(cu, new Vector3(0f, 1.471f, -0.12f), 0f, Ware.Plate, rose, china);
            China(cu, new Vector3(-0.24f, 1.471f, 0.04f), 10f, Ware.Cup, rose, china);
            China(cu, new Vector3(0.24f, 1.471f, 0.04f), -10f, Ware.Cup, china, rose);
            // Kept so a cat's perch can be placed on top of the cabinet.
            _curio = cu;
            var cl2 = new GameObject("Her curio's light"); cl2.transform.SetParent(cu, false);
            cl2.transform.localPosition = new Vector3(0f, 1.7f, 0.12f);
            var cLight = cl2.AddComponent<Light>();
            cLight.type = LightType.Point; cLight.range = 2.2f; cLight.intensity = 1.1f;
            cLight.color = new Color(1f, 0.9f, 0.75f); cLight.shadows = LightShadows.None;
            // Named finds the velvet back by the name Piece gave it, "Furn · " plus the material's
            // name. If that name stops matching, Named returns the cabinet group itself, which has
            // no renderer, so Gone would count this light as out at the first check. The null glow
            // leaves no shade to darken.
            Holds(Named(cu, "Furn · Her curio's back"), cLight, null);

            // ----- her table and two kitchen chairs -------------------------------
            var dt = Group("Her table", P(0f, 0f, 21f), Face(1f, 0f));
            Cyl(dt, wood, new Vector3(0f, 0.735f, 0f), new Vector3(0.86f, 0.015f, 0.86f), K.Furn);
            foreach (var q in new Vector2[] { new Vector2(-0.27f, -0.27f), new Vector2(0.27f, -0.27f), new Vector2(-0.27f, 0.27f), new Vector2(0.27f, 0.27f) })
                Box(dt, wood, new Vector3(q.x, 0.36f, q.y), new Vector3(0.045f, 0.72f, 0.045f), K.Furn);
            Cyl(dt, lace, new Vector3(0f, 0.752f, 0f), new Vector3(0.9f, 0.002f, 0.9f), K.Furn);
            // A teapot, two cups and a plate of biscuits, each at its own yaw so they do not line
            // up.
            China(dt, new Vector3(0.12f, 0.754f, -0.1f), 60f, Ware.Teapot, china, rose);
            China(dt, new Vector3(-0.2f, 0.754f, 0.12f), 200f, Ware.Cup, china, rose);
            China(dt, new Vector3(0.27f, 0.754f, 0.06f), -20f, Ware.Cup, china, rose);
            China(dt, new Vector3(-0.15f, 0.754f, -0.2f), 0f, Ware.Biscuits, china, pine);
            Box(dt, paper, new Vector3(0.03f, 0.758f, 0.24f), new Vector3(0.3f, 0.008f, 0.2f), K.Furn, new Vector3(0, -15, 0));
            Box(dt, rose, new Vector3(-0.31f, 0.766f, -0.02f), new Vector3(0.12f, 0.025f, 0.05f), K.Furn, new Vector3(0, 70, 0));
            // Two chairs 2.45 feet either side of the table, each facing in towards it.
            KitchenChair(Group("Her kitchen chair", P(-2.45f, 0f, 21f), Face(1f, 0f)));
            KitchenChair(Group("Her kitchen chair", P(2.45f, 0f, 21f), Face(-1f, 0f)));

            // ----- the bits the cats have made their own ------------------------
            // Their tree: a base, two sisal posts, a tunnel with a hole in its front,
            // and two carpeted ledges.
            var tree = Group("Her cats' tree", P(-5.8f, 0f, 39.5f), Face(0f, -1f));
            Box(tree, carpet, new Vector3(0f, 0.02f, 0f), new Vector3(0.55f, 0.04f, 0.55f), K.Furn);    // base
            Cyl(tree, sisal, new Vector3(0f, 0.77f, 0f), new Vector3(0.1f, 0.73f, 0.1f), K.Furn);        // post
            Cyl(tree, sisal, new Vector3(0.16f, 0.47f, -0.14f), new Vector3(0.08f, 0.43f, 0.08f), K.Furn);
            Box(tree, carpet, new Vector3(-0.12f, 0.2f, -0.1f), new Vector3(0.3f, 0.32f, 0.3f), K.Furn); // tunnel at the base
            // A black disc turned 90 degrees and set just proud of the tunnel's front face reads
            // as its hole.
            Cyl(tree, black, new Vector3(-0.12f, 0.2f, 0.051f), new Vector3(0.16f, 0.002f, 0.16f), K.Furn, new Vector3(90, 0, 0));
            // The lower ledge is kept as the pom-pom's holder.
            var le = Box(tree, carpet, new Vector3(0.08f, 0.915f, -0.05f), new Vector3(0.42f, 0.035f, 0.38f), K.Furn); // lower ledge
            Box(tree, carpet, new Vector3(0f, 1.515f, 0f), new Vector3(0.44f, 0.035f, 0.44f), K.Furn); // top ledge
            // a pom-pom on a string, hanging off the lower ledge
            _toy = new GameObject("Her cats' pom-pom").transform;
            _toy.SetParent(tree, false);
            _toy.localPosition = new Vector3(-0.08f, 0.897f, -0.2f);
            Cyl(_toy, paper, new Vector3(0f, -0.08f, 0f), new Vector3(0.004f, 0.08f, 0.004f), K.Deco);
            Sph(_toy, yarnRed, new Vector3(0f, -0.17f, 0f), Vector3.one * 0.05f, K.Deco);
            // The ledge's renderer and position; once the ledge is broken or moved, GoneOut hides
            // the pom-pom.
            _toyHolder = le.GetComponent<Renderer>(); _toyHolderAt = le.position;
            // Passed to SwingReplay.Keep, as are the window drapes and the clock hands, all of
            // which Update animates.
            SwingReplay.Keep(_toy);

            // Their bowls on a mat: water in one, food in the others
            var cb = Group("Her cats' bowls", P(-4.6f, 0f, 9.9f), Face(0f, 1f));
            Box(cb, bowlBlue, new Vector3(0f, 0.004f, 0f), new Vector3(0.6f, 0.008f, 0.32f), K.Deco); // mat
            // i runs -1, 0, 1. The middle bowl is blue and the outer two pink; the left one holds
            // water, the other two food.
            for (int i = -1; i <= 1; i++)
            {
                Cyl(cb, i == 0 ? bowlBlue : bowlPink, new Vector3(i * 0.19f, 0.03f, 0f), new Vector3(0.14f, 0.022f, 0.14f), K.Deco);
                Cyl(cb, i < 0 ? water : food, new Vector3(i * 0.19f, 0.05f, 0f), new Vector3(0.11f, 0.002f, 0.11f), K.Deco);
            }
            // The point a cat eats at, 0.24 in front of the mat's centre along plan +z.
            _bowlsAt = P(-4.6f, 0f, 9.9f) + SwingApartment.PlanDir(0f, 1f) * 0.24f;
            // The cats' tray and its scoop
            var tr = Group("Her cats' tray", P(-21.5f, 0f, 9f), Face(0f, 1f));
            Box(tr, plastic, new Vector3(0f, 0.055f, 0f), new Vector3(0.5f, 0.11f, 0.38f), K.Deco);
            Box(tr, litter, new Vector3(0f, 0.104f, 0f), new Vector3(0.46f, 0.012f, 0.34f), K.Deco);
            Box(tr, plastic, new Vector3(0.3f, 0.12f, -0.12f), new Vector3(0.03f, 0.24f, 0.02f), K.Deco, new Vector3(0, 0, -20)); // scoop handle
            // Top of the litter tray, 0.11 above the floor.
            _trayAt = P(-21.5f, 0f, 9f) + Vector3.up * 0.11f;

            // ----- where her cats are ---------------------------------------------
            var ginger = sofa.TransformPoint(new Vector3(0.45f, 0.84f, -0.363f));
            // Each Home records where a cat settles and how: a world point, a yaw in degrees, an
            // act, a string code, a ledge value, a coat and a size. The floor homes further down
            // pass 99 as the ledge, where the raised ones pass small values.
            Home(ginger, YawOf(sofa.TransformDirection(Vector3.right)), SwingCat.Act.Sleep, "L21", 0.12f, SwingCat.Coat.Ginger, 1.05f);
            Home(sofa.TransformPoint(new Vector3(-0.45f, 0.48f, 0.1f)), sofa.eulerAngles.y + 15f, SwingCat.Act.Groom, "L21", 0.4f, SwingCat.Coat.Calico, 0.95f);
            // The only home with lap set: on the chair's seat, turned 90 degrees from the chair's
            // facing.
            Home(chair.TransformPoint(new Vector3(0f, 0.67f, 0.12f)), chair.eulerAngles.y + 90f, SwingCat.Act.Sleep, "L22", 0.3f, SwingCat.Coat.White, 1.0f, lap: true);
            Home(Pm(-32.9f, 1.075f, 41.47f), YawOf(SwingApartment.PlanDir(0f, 1f)), SwingCat.Act.Sit, "L9", 0.13f, SwingCat.Coat.Siamese, 0.97f);
            Home(Pm(-14.7f, 1.075f, 41.47f), YawOf(SwingApartment.PlanDir(-1, -0.25f)), SwingCat.Act.Loaf, "L11", 0.13f, SwingCat.Coat.GreyTabby, 1.02f);
            Home(Pm(-12f, 0.65f, 41.1f), YawOf(SwingApartment.PlanDir(1, 0f)), SwingCat.Act.Sleep, "L11", 0.1f, SwingCat.Coat.Black, 1.08f);
            Home(tree.TransformPoint(new Vector3(0f, 1.5325f, 0f)), tree.eulerAngles.y, SwingCat.Act.Loaf, "L12", 0.22f, SwingCat.Coat.Tuxedo, 1.0f, collar: true);
            Home(tree.TransformPoint(new Vector3(0.06f, 0.9325f, -0.06f)), YawOf(SwingApartment.PlanDir(-1, 0f)), SwingCat.Act.Sleep, "L12", 0.2f, SwingCat.Coat.Cream, 0.98f);
            // A perch on the cabinet's top board at 1.875, facing along the cabinet's right, with
            // tailSide 1.
            Home(_curio.TransformPoint(new Vector3(0.05f, 1.875f, 0.1f)), YawOf(_curio.TransformDirection(Vector3.right)), SwingCat.Act.Perch, "L20", 0.12f, SwingCat.Coat.BrownTabby, 1.04f, tailSide: 1);
            // A floor home at the table's own plan point, so this cat lies under it.
            Home(P(0f, 0f, 21f), YawOf(SwingApartment.PlanDir(-1, -0.5f)), SwingCat.Act.Loaf, "D0", 99f, SwingCat.Coat.Ginger, 0.72f);  // under her table
            Home(P(-27.3f, 0f, 22.6f), YawOf(SwingApartment.PlanDir(-0.6f, -1)), SwingCat.Act.Sprawl, "L23", 99f, SwingCat.Coat.GreyTabby, 1.06f);
            Home(_bowlsAt, YawOf(SwingApartment.PlanDir(0f, -1f)), SwingCat.Act.Eat, "K0", 99f, SwingCat.Coat.Tuxedo, 0.96f);
            Home(P(-11f, 0f, 28f), YawOf(SwingApartment.PlanDir(-1, 0f)), SwingCat.Act.Wander, "L13", 99f, SwingCat.Coat.Black, 0.94f, collar: true);
            Home(P(-20f, 0f, 21f), YawOf(SwingApartment.PlanDir(0f, 1f)), SwingCat.Act.Wander, "L3", 99f, SwingCat.Coat.GingerWhite, 1.03f, collar: true);
        }

        /// <summary>
        /// A pine seat on four legs, two taller back posts and two rails, with a gingham cushion on
        /// top.
        /// </summary>
        private void KitchenChair(Transform g)   // a slatted kitchen chair with a gingham cushion
        {
            // The seat top at 0.47 meets the legs, which reach up to 0.43.
            Box(g, pine, new Vector3(0f, 0.45f, 0f), new Vector3(0.42f, 0.04f, 0.4f), K.Furn);
            foreach (var q in new Vector2[] { new Vector2(-0.18f, -0.17f), new Vector2(0.18f, -0.17f), new Vector2(-0.18f, 0.17f), new Vector2(0.18f, 0.17f) })
                Box(g, pine, new Vector3(q.x, 0.215f, q.y), new Vector3(0.035f, 0.43f, 0.035f), K.Furn);
            // The back posts sit above the rear legs at z -0.18 and run from 0.47 to 0.97.
            Box(g, pine, new Vector3(-0.18f, 0.72f, -0.18f), new Vector3(0.035f, 0.5f, 0.035f), K.Furn);
            Box(g, pine, new Vector3(0.18f, 0.72f, -0.18f), new Vector3(0.035f, 0.5f, 0.035f), K.Furn);
            Box(g, pine, new Vector3(0f, 0.93f, -0.18f), new Vector3(0.4f, 0.08f, 0.03f), K.Furn);
            Box(g, pine, new Vector3(0f, 0.72f, -0.18f), new Vector3(0.36f, 0.03f, 0.02f), K.Furn);
            // The cushion's underside sits at 0.47, on the seat.
            Box(g, gingham, new Vector3(0f, 0.485f, 0.01f), new Vector3(0.39f, 0.03f, 0.37f), K.Furn);
        }

        /// <summary>
        /// Two lengths of counter with a sink and draining rack, a cooker with a kettle, saucepans,
        /// a toaster and a fridge, all along the same wall facing plan +z.
        /// </summary>
        private void Kitchen()
        {
            var kt = Group("Her kitchen", P(-5.1f, 0f, 6.25f), Face(0f, 1f));
            // Width 1.72 gives Counter four doors, since 1.72 / 0.43 = 4.
            Counter(kt, 1.72f);
            // sink bowl
            float sinkX = -0.21488161f;
            // A chrome rim with a dark basin 0.0035 above it, both resting on the worktop's top at
            // 0.896.
            Box(kt, chrome, new Vector3(sinkX, 0.898f, 0.33f), new Vector3(0.52f, 0.006f, 0.42f), K.Furn);
            Box(kt, black, new Vector3(sinkX, 0.9015f, 0.33f), new Vector3(0.44f, 0.002f, 0.34f), K.Furn);
            Cyl(kt, chrome, new Vector3(sinkX, 0.98f, 0.1f), new Vector3(0.022f, 0.08f, 0.022f), K.Furn);   // tap
            Box(kt, chrome, new Vector3(sinkX, 1.05f, 0.17f), new Vector3(0.02f, 0.02f, 0.15f), K.Furn);
            // draining rack with three plates standing in it
            float rackX = 0.39394966f;
            Box(kt, chrome, new Vector3(rackX, 0.927f, 0.3f), new Vector3(0.34f, 0.06f, 0.28f), K.Furn);
            // Yaw 90 stands each plate across the rack; the middle plate is rose, the outer two
            // blue.
            for (int i = 0; i < 3; i++)
                China(kt, new Vector3(rackX - 0.08f + i * 0.08f, 0.958f, 0.3f), 90f, Ware.Plate, china, i == 1 ? rose : blue);
            // cooker
            var cp = Group("Her cooker", P(-1.85f, 0f, 6.25f), Face(0f, 1f));
            // Every piece of the cooker is Solid and goes into this list, so Own makes it one
            // breakable whose parts keep their own materials.
            var cooker = new List<Transform>
            {
                Box(cp, enamel, new Vector3(0f, 0.45f, 0.3f), new Vector3(0.54f, 0.9f, 0.58f), K.Solid),
                Box(cp, black, new Vector3(0f, 0.906f, 0.3f), new Vector3(0.54f, 0.012f, 0.58f), K.Solid),       // top
                Box(cp, enamel, new Vector3(0f, 0.99f, 0.03f), new Vector3(0.54f, 0.16f, 0.04f), K.Solid),        // back riser
                Box(cp, black, new Vector3(0f, 0.42f, 0.591f), new Vector3(0.36f, 0.22f, 0.004f), K.Solid),       // glass of the oven door
                Box(cp, chrome, new Vector3(0f, 0.62f, 0.605f), new Vector3(0.4f, 0.02f, 0.02f), K.Solid),        // handle
            };
            foreach (var q in new Vector2[] { new Vector2(-0.13f, 0.18f), new Vector2(0.13f, 0.18f), new Vector2(-0.13f, 0.42f), new Vector2(0.13f, 0.42f) })
                cooker.Add(Cyl(cp, chrome, new Vector3(q.x, 0.915f, q.y), new Vector3(0.15f, 0.003f, 0.15f), K.Solid));    // burner rings
            // The Appliance kind is given, with enamel as the material of the breakable as a
            // whole.
            Own(cp, cooker, enamel, SwingBreakable.Stuff.Appliance);
            // red kettle on the back burner
            var ke = Group("Her kettle", cp.TransformPoint(new Vector3(0.13f, 0.917f, 0.18f)), cp.rotation); // facing out over the worktop
            Sph(ke, kettleRed, new Vector3(0f, 0.085f, 0f), new Vector3(0.2f, 0.17f, 0.2f), K.Furn);
            Sph(ke, black, new Vector3(0f, 0.175f, 0f), new Vector3(0.04f, 0.025f, 0.04f), K.Furn);
            Cyl(ke, kettleRed, new Vector3(0.1f, 0.12f, 0f), new Vector3(0.025f, 0.06f, 0.025f), K.Furn, new Vector3(0, 0, -55));
            Box(ke, black, new Vector3(0f, 0.2f, 0f), new Vector3(0.14f, 0.02f, 0.025f), K.Furn);
            // four saucepans, diminishing
            var wk = Group("Her kitchen", P(0.3f, 0f, 6.25f), Face(0f, 1f));
            // Width 0.93 rounds to two doors (0.93 / 0.43 ≈ 2.16), each 0.465 wide.
            Counter(wk, 0.93f);
            // Centres of the four pans along the counter, from the largest to the smallest.
            float[] pans = { -0.32f, -0.19f, -0.075f, 0.035f };
            float[] rad = { 0.13f, 0.12f, 0.1f, 0.09f }, hei = { 0.2f, 0.17f, 0.14f, 0.12f };
            for (int i = 0; i < 4; i++)
            {
                // Each pan stands on the worktop's top at 0.896 (0.878 plus half of 0.036). Its
                // centre is half its height above that, since a cylinder's y scale is half its
                // height.
                Cyl(wk, enamel, new Vector3(pans[i], 0.896f + hei[i] * 0.5f, 0.15f), new Vector3(rad[i], hei[i] * 0.5f, rad[i]), K.Furn);
                // A red lid 0.008 wider than the pan, sitting just on its rim.
                Cyl(wk, red, new Vector3(pans[i], 0.896f + hei[i] + 0.01f, 0.15f), new Vector3(rad[i] + 0.008f, 0.01f, rad[i] + 0.008f), K.Furn);
            }
            // toaster by the wall
            Box(wk, chrome, new Vector3(0.3f, 0.986f, 0.3f), new Vector3(0.26f, 0.18f, 0.15f), K.Furn);
            Box(wk, black, new Vector3(0.3f, 1.077f, 0.3f), new Vector3(0.16f, 0.003f, 0.08f), K.Furn);
            // fridge
            var fr = Group("Her fridge", P(2.72f, 0f, 6.25f), Face(0f, 1f));
            var fridge = new List<Transform>
            {
                Box(fr, enamel, new Vector3(0f, 0.725f, 0.34f), new Vector3(0.7f, 1.45f, 0.66f), K.Solid),
                Box(fr, chrome, new Vector3(-0.29f, 1f, 0.685f), new Vector3(0.03f, 0.32f, 0.04f), K.Solid),      // door handle
                Box(fr, black, new Vector3(0f, 1.12f, 0.671f), new Vector3(0.68f, 0.006f, 0.004f), K.Solid),       // dividing line
                Box(fr, chrome, new Vector3(0f, 1.38f, 0.671f), new Vector3(0.14f, 0.03f, 0.004f), K.Solid),       // freezer catch
                Box(fr, paper, new Vector3(0.12f, 0.85f, 0.6715f), new Vector3(0.21f, 0.28f, 0.002f), K.Solid),    // a drawing stuck on the door
                Sph(fr, M("Her drawing", new Color(0.95f, 0.55f, 0.15f), 0f, 0.2f), new Vector3(0.12f, 0.84f, 0.673f), new Vector3(0.12f, 0.09f, 0.002f), K.Solid),
                Box(fr, red, new Vector3(0.05f, 0.98f, 0.674f), new Vector3(0.035f, 0.035f, 0.008f), K.Solid),
                Box(fr, bowlBlue, new Vector3(0.19f, 0.98f, 0.674f), new Vector3(0.035f, 0.035f, 0.008f), K.Solid),
                Box(fr, formica, new Vector3(-0.12f, 0.62f, 0.674f), new Vector3(0.04f, 0.04f, 0.008f), K.Solid),
            };
            // Marked as one Appliance breakable, with enamel as the whole's material.
            Own(fr, fridge, enamel, SwingBreakable.Stuff.Appliance);
        }

        /// <summary>
        /// A base cabinet, a dark plinth and a worktop 0.04 wider than the cabinet (0.02 over each
        /// side), then evenly split doors with a knob each. Its height and depth are fixed; only
        /// the width is passed in.
        /// </summary>
        private void Counter(Transform g, float w)
        {
            Box(g, cream, new Vector3(0f, 0.47f, 0.3f), new Vector3(w, 0.78f, 0.58f), K.Furn);     // base cabinet
            Box(g, darkWood, new Vector3(0f, 0.04f, 0.28f), new Vector3(w, 0.08f, 0.54f), K.Furn);
            Box(g, formica, new Vector3(0f, 0.878f, 0.31f), new Vector3(w + 0.04f, 0.036f, 0.62f), K.Furn);
            // At least one door; a width of 0.1 would round to zero and is raised to one.
            int n = Mathf.Max(1, Mathf.RoundToInt(w / 0.43f));
            float d = w / n;
            for (int i = 0; i < n; i++)
            {
                // The left edge of door i, counted from the cabinet's left side.
                float x = -w * 0.5f + d * i;
                // Dividing lines go between doors, so none is drawn at the left edge of the first.
                if (i > 0) Box(g, darkWood, new Vector3(x, 0.47f, 0.591f), new Vector3(0.005f, 0.66f, 0.004f), K.Furn);
                // Even doors take their knob at 85% of their width and odd doors at 15%, so each
                // pair's knobs meet at their shared edge: with two doors of 0.465, the knobs are
                // at -0.07 and 0.07.
                Box(g, chrome, new Vector3(x + d * (i % 2 == 0 ? 0.85f : 0.15f), 0.72f, 0.597f), new Vector3(0.012f, 0.08f, 0.012f), K.Furn); // knob
            }
        }

        /// <summary>
        /// The sills, curtains and radiator go along the back wall at plan z ≈ 41.5; the clock is
        /// on the right-hand wall, the plates on the left-hand wall, and the photographs on the
        /// front wall at z 6.28.
        /// </summary>
        private void Walls()
        {
            // Three lace sills whose tops are at 1.075 (1.06 plus half of 0.03); the first and
            // third are Furn with colliders, the middle is Deco.
            var _floor = Group("Her sill", P(-33.9f, 0f, 41.470776f), Face(0f, 1f)); Box(_floor, lace, new Vector3(0f, 1.06f, 0f), new Vector3(1.4f, 0.03f, 0.2f), K.Furn);
            var wg = Group("Her sill", P(-24f, 0f, 41.470776f), Face(0f, 1f)); Box(wg, lace, new Vector3(0f, 1.06f, 0f), new Vector3(3f, 0.03f, 0.2f), K.Deco);
            var st = Group("Her sill", P(-12f, 0f, 41.470776f), Face(0f, 1f)); Box(st, lace, new Vector3(0f, 1.06f, 0f), new Vector3(3f, 0.03f, 0.2f), K.Furn);
            // Two violets on the third sill, standing on its top at 1.075.
            Plant(Pm(-10.2f, 1.0749999f, 41.5f), big: false);
            Plant(Pm(-8.9f, 1.0749999f, 41.5f), big: false);
            // The first window has one drape only: NaN for xLeft tells Curtains to skip that side.
            Curtains(-33.4f, 1.7f, -31.36f, float.NaN, false);
            // The only call with hers true, so these two drapes go into _drapes and blow when the
            // pane is open.
            Curtains(-24f, 3.4f, -19.36f, -28.64f, true);
            Curtains(-12f, 3.4f, -7.36f, -16.64f, false);
            // The radiator faces into the room, under the third sill.
            var rd = Group("Her radiator", P(-12f, 0f, 41.1f), Face(0f, -1f)); Box(rd, radiatorPaint, new Vector3(0f, 0.37f, 0f), new Vector3(1f, 0.56f, 0.1f), K.Furn);
            // Five fins at 0.2 spacing, from -0.4 to 0.4.
            for (int i = 0; i < 5; i++) Box(rd, radiatorPaint, new Vector3(-0.4f + i * 0.2f, 0.37f, 0f), new Vector3(0.02f, 0.5f, 0.12f), K.Furn);
            Box(rd, radiatorPaint, new Vector3(-0.42f, 0.045f, 0f), new Vector3(0.05f, 0.09f, 0.08f), K.Furn);
            Box(rd, radiatorPaint, new Vector3(0.42f, 0.045f, 0f), new Vector3(0.05f, 0.09f, 0.08f), K.Furn);
            // A brass valve turned 90 degrees about z to lie sideways at the radiator's end.
            Cyl(rd, brass, new Vector3(0.53f, 0.2f, 0f), new Vector3(0.035f, 0.04f, 0.035f), K.Furn, new Vector3(0, 0, 90));
            // The clock hangs 2 above the floor on the right-hand wall, facing -x. Its face is a
            // cylinder turned 90 degrees about x, so the flat side looks out of the wall.
            var cl = Group("Her clock", Pm(3.72f, 2f, 25.6f), Face(-1f, 0f)); var cf = Cyl(cl, clockFace, new Vector3(0f, 0f, 0.032f), new Vector3(0.31f, 0.003f, 0.31f), K.Solid, new Vector3(90, 0, 0));
            // The wooden body and the face break together as one hung breakable.
            Own(cl, new List<Transform> { Cyl(cl, darkWood, new Vector3(0f, 0f, 0.015f), new Vector3(0.36f, 0.015f, 0.36f), K.Solid, new Vector3(90, 0, 0)), cf }, darkWood, SwingBreakable.Stuff.Wood, hung: true);
            // The hands' pivot is 0.036 out from the wall, just in front of the face's front at
            // 0.035.
            _hands = new GameObject("Her clock's hands").transform; _hands.SetParent(cl, false); _hands.localPosition = new Vector3(0f, 0f, 0.036f);
            // Four marks at 12, 3, 6 and 9 o'clock, each 0.125 from the centre, placed by turning
            // its own parent 90 degrees more than the last.
            for (int i = 0; i < 4; i++) { var mark = new GameObject("mark").transform; mark.SetParent(_hands, false); mark.localRotation = Quaternion.Euler(0, 0, i * 90f); Box(mark, black, new Vector3(0f, 0.125f, 0f), new Vector3(0.012f, 0.03f, 0.002f), K.Deco); }
            // Hour, minute and second hands each sit 0.001 further out than the last, so they
            // never share a surface.
            _hour = Hand(_hands, black, 0.085f, 0.014f, 0f);
            _minute = Hand(_hands, black, 0.125f, 0.01f, 0.001f);
            _second = Hand(_hands, red, 0.13f, 0.004f, 0.002f);
            SwingReplay.Keep(_hands);
            // The face's renderer and position; once they are gone, GoneOut hides the hands.
            _face = cf.GetComponent<Renderer>(); _faceAt = cf.position;
            // ppHigh is the plan z of each plate along the left-hand wall and pp its height:
            // plates at z 16.8, 18.5 and 20.2, with the middle one highest at 1.68.
            float[] ppHigh = { 16.8f, 18.5f, 20.2f }, pp = { 1.5f, 1.68f, 1.5f };
            for (int i = 0; i < 3; i++)
            {
                var pl = Group("Her wall plate", Pm(-35.72f, pp[i], ppHigh[i]), Face(1f, 0f));
                // Each plate and its coloured band (rose for the middle plate, blue otherwise) is
                // one hung breakable of the Stone kind.
                Own(pl, new List<Transform> { Cyl(pl, china, new Vector3(0f, 0f, 0.008f), new Vector3(0.22f, 0.006f, 0.22f), K.Solid, new Vector3(90, 0, 0)), Cyl(pl, i == 1 ? rose : blue, new Vector3(0f, 0f, 0.0145f), new Vector3(0.15f, 0.001f, 0.15f), K.Solid, new Vector3(90, 0, 0)) }, china, SwingBreakable.Stuff.Stone, hung: true);
            }

            // Four photographs on the front wall: ph is the plan x of each and pz its height above
            // the floor.
            float[] ph = { -33.6f, -31.6f, -29.8f, -28f }, pz = { 1.5f, 1.72f, 1.48f, 1.68f };
            // Width and height of each frame; the print inside is 0.05 smaller in both.
            var size = new Vector2[] { new Vector2(0.26f, 0.32f), new Vector2(0.32f, 0.24f), new Vector2(0.22f, 0.28f), new Vector2(0.3f, 0.36f) };
            for (int i = 0; i < 4; i++)
            {
                var fg = Group("Her photograph", Pm(ph[i], pz[i], 6.28f), Face(0f, 1f));
                var parts = new List<Transform>
                {
                    Box(fg, i % 2 == 0 ? gilt : darkWood, new Vector3(0f, 0f, 0.0125f), new Vector3(size[i].x, size[i].y, 0.025f), K.Solid),
                    Box(fg, i % 2 == 0 ? sepia : photoBlue, new Vector3(0f, 0f, 0.027f), new Vector3(size[i].x - 0.05f, size[i].y - 0.05f, 0.004f), K.Solid),
                    Sph(fg, skin, new Vector3(i == 1 ? -0.05f : 0f, 0.02f, 0.03f), new Vector3(0.06f, 0.07f, 0.01f), K.Solid),
                };
                // The second photograph moves its first face 0.05 left and adds a second face to
                // the right.
                if (i == 1) // two people in this one
                    parts.Add(Sph(fg, skin, new Vector3(0.06f, 0f, 0.03f), new Vector3(0.05f, 0.06f, 0.01f), K.Solid));
                // Each photograph is one hung Wood breakable, whatever its frame's material.
                Own(fg, parts, gilt, SwingBreakable.Stuff.Wood, hung: true);
            }
        }

        /// <summary>
        /// xRight and xLeft are the plan x of each drape, and NaN skips a side. The offset from the
        /// window's centre becomes local by multiplying by F: for xMid -24 and xRight -19.36 that
        /// is 4.64 × 0.358 ≈ 1.66, the same spread as the bedroom drapes.
        /// </summary>
        private void Curtains(float xMid, float pelmetW, float xRight, float xLeft, bool hers)
        {
            // Every window's group sits at plan z 41.75, just behind the sills at 41.47.
            var cu = Group("Her curtains", P(xMid, 0f, 41.75f), Face(0f, 1f));
            // The pelmet's width is passed in: 1.7 for the single-drape window and 3.4 for the
            // others.
            Box(cu, curtain, new Vector3(0f, 2.74f, -0.07f), new Vector3(pelmetW, 0.26f, 0.05f), K.Deco); // pelmet
            foreach (var xd in new float[] { xRight, xLeft })
            {
                if (float.IsNaN(xd)) continue;
                // Each drape hangs from its own pivot at the rail's height, 2.72. The cloth is
                // centred 1.36 below, so rotating the pivot in Update swings it from the top.
                var d = new GameObject("Her curtain").transform;
                d.SetParent(cu, false);
                d.localPosition = new Vector3((xd - xMid) * F, 2.72f, -0.08f);
                Box(d, curtain, new Vector3(0f, -1.36f, 0f), new Vector3(0.42f, 2.72f, 0.07f), K.Deco);
                Box(d, curtain, new Vector3(0f, -1.36f, -0.03f), new Vector3(0.2f, 2.7f, 0.04f), K.Deco);
                // Only this window's drapes are animated; the other curtain pieces stay still.
                if (hers)
                {
                    _drapes.Add(d);
                    SwingReplay.Keep(d);
                }
            }
        }
        /// <summary>
        /// Creates a pivot at depth z on the clock's hands object. The bar is centred 0.4 of its
        /// length out, so it reaches from 0.1 × len behind the pivot to 0.9 × len in front: a short
        /// tail past the centre.
        /// </summary>
        private Transform Hand(Transform under, Material m, float len, float w, float z)
        {
            var t = new GameObject("hand").transform; t.SetParent(under, false); t.localPosition = new Vector3(0, 0, z);
            Box(t, m, new Vector3(0, len * 0.4f, 0), new Vector3(w, len, 0.002f), K.Deco);
            return t;
        }

        /// <summary>
        /// A double bed, a bedside table with a lamp, a dressing table and two static pairs of
        /// curtains, on the far left of the plan.
        /// </summary>
        private void Bedroom()
        {
            // ----- her double bed ---------------------------------------------------
            var bd = Group("Her bed", P(-39f, 0f, 33f), Face(-1, 0f));
            // The headboard is 1.1 tall and the footboard 0.66; the long sides run between them at
            // ±0.71.
            Box(bd, wood, new Vector3(0, 0.55f, -0.955f), new Vector3(1.46f, 1.1f, 0.05f), K.Furn);   // headboard
            Box(bd, wood, new Vector3(0, 0.33f, 0.955f), new Vector3(1.46f, 0.66f, 0.05f), K.Furn);   // footboard
            Box(bd, wood, new Vector3(-0.71f, 0.32f, 0f), new Vector3(0.04f, 0.16f, 1.86f), K.Furn);  // a long side each way
            Box(bd, wood, new Vector3(0.71f, 0.32f, 0f), new Vector3(0.04f, 0.16f, 1.86f), K.Furn);
            Box(bd, linen, new Vector3(0f, 0.51f, 0f), new Vector3(1.38f, 0.22f, 1.84f), K.Furn);   // mattress
            // The spread lies 0.12 towards the foot and hangs 0.27 down each side, leaving the
            // pillows uncovered.
            Box(bd, spread, new Vector3(0f, 0.635f, 0.12f), new Vector3(1.46f, 0.03f, 1.56f), K.Furn); // spread down to the footboard
            Box(bd, spread, new Vector3(-0.735f, 0.5f, 0.12f), new Vector3(0.02f, 0.27f, 1.56f), K.Furn);
            Box(bd, spread, new Vector3(0.735f, 0.5f, 0.12f), new Vector3(0.02f, 0.27f, 1.56f), K.Furn);
            // Two pillows as flattened spheres side by side at the head.
            Sph(bd, linen, new Vector3(-0.33f, 0.7f, -0.72f), new Vector3(0.58f, 0.14f, 0.36f), K.Furn);
            Sph(bd, linen, new Vector3(0.33f, 0.7f, -0.72f), new Vector3(0.58f, 0.14f, 0.36f), K.Furn);
            // A cat asleep on the bed.
            Home(bd.TransformPoint(new Vector3(0.3f, 0.65f, 0.45f)), bd.eulerAngles.y + 30f, SwingCat.Act.Sleep, "B1", 0.5f, SwingCat.Coat.Calico, 1.01f);

            // ----- her bedside table ----------------------------------------------------
            var bt = Group("Her nightstand", P(-37.05f, 0f, 29.6f), Face(-1f, 0f));
            Box(bt, wood, new Vector3(0f, 0.28f, 0f), new Vector3(0.45f, 0.56f, 0.4f), K.Furn);
            Box(bt, darkWood, new Vector3(0f, 0.42f, 0.201f), new Vector3(0.4f, 0.005f, 0.004f), K.Furn);
            Sph(bt, brass, new Vector3(0f, 0.48f, 0.205f), Vector3.one * 0.025f, K.Furn);
            Cyl(bt, brass, new Vector3(0.1f, 0.57f, -0.05f), new Vector3(0.12f, 0.01f, 0.12f), K.Furn);  // lamp stand
            Cyl(bt, brass, new Vector3(0.1f, 0.72f, -0.05f), new Vector3(0.02f, 0.15f, 0.02f), K.Furn);
            // The lamp's shade is kept for Holds; only the shade is watched, not the stand.
            var lamp = Cyl(bt, bedShade, new Vector3(0.1f, 0.9f, -0.05f), new Vector3(0.26f, 0.09f, 0.26f), K.Furn);
            Cyl(bt, water, new Vector3(-0.12f, 0.62f, 0.06f), new Vector3(0.06f, 0.05f, 0.06f), K.Furn); // glass
            Box(bt, books[0], new Vector3(-0.1f, 0.575f, -0.08f), new Vector3(0.14f, 0.03f, 0.2f), K.Furn);
            var bll = new GameObject("Her bedside light"); bll.transform.SetParent(bt, false);
            // The light is 0.04 below the shade's centre.
            bll.transform.localPosition = new Vector3(0.1f, 0.86f, -0.05f);
            var bl = bll.AddComponent<Light>();
            bl.type = LightType.Point; bl.range = 4.5f; bl.intensity = 0.75f;
            bl.color = new Color(1f, 0.76f, 0.56f); bl.shadows = LightShadows.None;
            // Like the floor lamp, this light goes out and its shade stops glowing once the shade
            // is broken or moved.
            Holds(lamp, bl, bedShade);

            // ----- her dressing table ---------------------------------------------------
            var dg = Group("Her dresser", P(-46f, 0f, 22.93f), Face(0f, 1f));
            Box(dg, wood, new Vector3(0f, 0.41f, 0f), new Vector3(1.15f, 0.78f, 0.45f), K.Furn);      // chest
            Box(dg, wood, new Vector3(0f, 0.815f, 0f), new Vector3(1.2f, 0.03f, 0.48f), K.Furn);      // top
            Box(dg, darkWood, new Vector3(0f, 0.3f, 0.226f), new Vector3(1.1f, 0.005f, 0.004f), K.Furn);
            Box(dg, darkWood, new Vector3(0f, 0.55f, 0.226f), new Vector3(1.1f, 0.005f, 0.004f), K.Furn);
            // A mirror frame with a mirror panel 0.012 in front of it, standing at the back of the
            // top.
            Box(dg, wood, new Vector3(0f, 1.22f, -0.2f), new Vector3(0.86f, 0.78f, 0.02f), K.Furn);   // mirror frame
            Box(dg, mirror, new Vector3(0f, 1.22f, -0.188f), new Vector3(0.76f, 0.66f, 0.006f), K.Furn);
            Box(dg, velvetRed, new Vector3(-0.35f, 0.87f, 0.05f), new Vector3(0.18f, 0.08f, 0.12f), K.Furn); // jewellery box
            Box(dg, darkWood, new Vector3(0f, 0.843f, 0.12f), new Vector3(0.2f, 0.025f, 0.05f), K.Furn);
            // Two scent bottles with brass stoppers; as China pieces, each is its own Stone
            // breakable.
            China(dg, new Vector3(0.25f, 0.831f, 0.08f), 0f, Ware.Scent, rose, brass);  // old scent bottle
            China(dg, new Vector3(0.35f, 0.831f, 0.04f), 0f, Ware.Scent, velvetBack, brass);

            // the bedroom curtains
            var bc1 = Group("Her curtains", P(-48f, 0f, 41.75f), Face(0f, 1f));
            Box(bc1, curtainBed, new Vector3(0f, 2.74f, -0.07f), new Vector3(3.4f, 0.26f, 0.05f), K.Deco);
            // Drapes at ±1.66 either side of centre, matching the spread Curtains computes for the
            // living-room windows.
            foreach (var xd in new[] { -1f, 1f }) Box(bc1, curtainBed, new Vector3(xd * 1.66f, 1.36f, -0.08f), new Vector3(0.42f, 2.72f, 0.07f), K.Deco);
            // The second bedroom window is on the left-hand wall, facing plan -x.
            var bc2 = Group("Her curtains", P(-55.75f, 0f, 34f), Face(-1f, 0f));
            Box(bc2, curtainBed, new Vector3(0f, 2.74f, -0.07f), new Vector3(3.4f, 0.26f, 0.05f), K.Deco);
            foreach (var xd in new[] { -1f, 1f }) Box(bc2, curtainBed, new Vector3(xd * 1.66f, 1.36f, -0.08f), new Vector3(0.42f, 2.72f, 0.07f), K.Deco);
        }
        /// <summary>
        /// Makes a group under `on`, at a local point turned by yaw, adds the parts for the chosen
        /// kind, and queues the whole as one Stone breakable. The parts are Solid, so each has a
        /// collider. Body colours the main shape and trim the accents.
        /// </summary>
        private void China(Transform on, Vector3 at, float yaw, Ware w, Material body, Material trim, bool flowers = false)
        {
            var g = new GameObject("Her china").transform; g.SetParent(on, false); g.localPosition = at; g.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The list starts with room for four, which most kinds fill; the vase with flowers, at
            // five, makes it grow.
            var parts = new List<Transform>(4);
            switch (w)
            {
                // Base, body and head are stacked: base top 0.016, body from 0.015 to 0.105, head
                // centred 0.122.
                case Ware.Figurine:    // a figure: base, body, head
                    parts.Add(Cyl(g, trim, new Vector3(0, 0.008f, 0), new Vector3(0.06f, 0.008f, 0.06f), K.Solid));
                    parts.Add(Cyl(g, body, new Vector3(0, 0.06f, 0), new Vector3(0.045f, 0.045f, 0.045f), K.Solid));
                    parts.Add(Sph(g, body, new Vector3(0, 0.122f, 0), Vector3.one * 0.038f, K.Solid));
                    break;
                case Ware.Lady: // shepherdess: full skirt, little waist, head
                    parts.Add(Sph(g, body, new Vector3(0, 0.04f, 0), new Vector3(0.09f, 0.08f, 0.09f), K.Solid));
                    parts.Add(Cyl(g, trim, new Vector3(0, 0.095f, 0), new Vector3(0.03f, 0.03f, 0.03f), K.Solid));
                    parts.Add(Sph(g, body, new Vector3(0, 0.14f, 0), Vector3.one * 0.03f, K.Solid));
                    break;
                // The plate stands on edge: turned 90 degrees about x, with its centre 0.11 up so
                // its rim meets the shelf. Its band sits 0.0065 in front.
                case Ware.Plate: // standing plate with a band around it
                    parts.Add(Cyl(g, body, new Vector3(0, 0.11f, 0), new Vector3(0.22f, 0.006f, 0.22f), K.Solid, new Vector3(90, 0, 0)));
                    parts.Add(Cyl(g, trim, new Vector3(0, 0.11f, 0.0065f), new Vector3(0.14f, 0.001f, 0.14f), K.Solid, new Vector3(90, 0, 0)));
                    break;
                // The saucer, the cup on it, and a small box on the cup's side for the handle.
                case Ware.Cup: // cup and saucer
                    parts.Add(Cyl(g, body, new Vector3(0, 0.004f, 0), new Vector3(0.13f, 0.004f, 0.13f), K.Solid));
                    parts.Add(Cyl(g, body, new Vector3(0, 0.036f, 0), new Vector3(0.075f, 0.03f, 0.075f), K.Solid));
                    parts.Add(Box(g, trim, new Vector3(0.045f, 0.04f, 0), new Vector3(0.02f, 0.03f, 0.008f), K.Solid));
                    break;
                // A rounded body with a narrow neck.
                case Ware.Vase: // urn-shaped vase with a narrow neck, optionally with plastic flowers
                    parts.Add(Sph(g, body, new Vector3(0, 0.06f, 0), new Vector3(0.10f, 0.12f, 0.10f), K.Solid));
                    parts.Add(Cyl(g, trim, new Vector3(0, 0.13f, 0), new Vector3(0.045f, 0.025f, 0.045f), K.Solid));
                    if (flowers)
                        for (int i = 0; i < 3; i++) parts.Add(Sph(g, i == 1 ? M("Her plastic flowers", new Color(0.95f, 0.85f, 0.30f), 0f, 0.6f) : rose, new Vector3(-0.025f + i * 0.025f, 0.18f + (i % 2) * 0.02f, 0.01f * (i - 1)), Vector3.one * 0.04f, K.Solid));
                    break;
                case Ware.Teapot: // squat body, lid knob, spout and handle
                    parts.Add(Sph(g, body, new Vector3(0, 0.065f, 0), new Vector3(0.16f, 0.13f, 0.16f), K.Solid));
                    parts.Add(Sph(g, trim, new Vector3(0, 0.135f, 0), new Vector3(0.04f, 0.025f, 0.04f), K.Solid));
                    // The spout leans 50 degrees on the +x side, with the handle on the -x side.
                    parts.Add(Cyl(g, body, new Vector3(0.095f, 0.08f, 0), new Vector3(0.022f, 0.045f, 0.022f), K.Solid, new Vector3(0, 0, -50)));
                    parts.Add(Box(g, body, new Vector3(-0.09f, 0.075f, 0), new Vector3(0.02f, 0.07f, 0.012f), K.Solid));
                    break;
                case Ware.Dog: // a seated china dog with a collar
                    parts.Add(Sph(g, body, new Vector3(0, 0.04f, 0), new Vector3(0.06f, 0.07f, 0.09f), K.Solid));
                    // The head sits forward on the body; the collar is a flat trim box around the
                    // neck.
                    parts.Add(Sph(g, body, new Vector3(0, 0.09f, 0.035f), new Vector3(0.05f, 0.05f, 0.05f), K.Solid));
                    parts.Add(Box(g, trim, new Vector3(0, 0.082f, 0.035f), new Vector3(0.07f, 0.035f, 0.012f), K.Solid));
                    break;
                case Ware.Dish: // dish with a fruit on it
                    parts.Add(Cyl(g, body, new Vector3(0, 0.02f, 0), new Vector3(0.14f, 0.02f, 0.14f), K.Solid));
                    parts.Add(Sph(g, trim, new Vector3(0, 0.045f, 0), new Vector3(0.12f, 0.03f, 0.12f), K.Solid));
                    parts.Add(Sph(g, body, new Vector3(0, 0.065f, 0), Vector3.one * 0.02f, K.Solid));
                    break;
                case Ware.Biscuits: // plate with three biscuits on it
                    parts.Add(Cyl(g, body, new Vector3(0, 0.004f, 0), new Vector3(0.18f, 0.004f, 0.18f), K.Solid));
                    // Three biscuits stepped 0.004 higher each time and fanned across the plate,
                    // so each overlaps the last.
                    for (int i = 0; i < 3; i++) parts.Add(Cyl(g, trim, new Vector3(-0.04f + i * 0.04f, 0.012f + i * 0.004f, 0.01f * (i - 1)), new Vector3(0.055f, 0.004f, 0.055f), K.Solid));
                    break;
                case Ware.Scent: // scent bottle with a round stopper
                    parts.Add(Cyl(g, body, new Vector3(0, 0.035f, 0), new Vector3(0.05f, 0.035f, 0.05f), K.Solid));
                    parts.Add(Sph(g, trim, new Vector3(0, 0.085f, 0), Vector3.one * 0.025f, K.Solid));
                    break;
            }
            // The body material stands for the whole breakable, while each part keeps its own
            // material.
            Own(g, parts, body, SwingBreakable.Stuff.Stone);
        }
        /// <summary>
        /// A terracotta pot with soil and either a tall plant of seven leaves or a low violet,
        /// marked breakable once the flat is dressed. The pot breaks as Stone and takes the plant
        /// with it; each leaf with a collider can also break on its own as Foliage.
        /// </summary>
        private void Plant(Vector3 at, bool big)
        {
            // Faces plan -z, out into the room.
            var p = Group(big ? "Her rubber plant" : "Her violet", at, Face(0, -1f)); // facing out into the room
            // Pot radius and height: 0.38 by 0.34 for the big plant, 0.11 by 0.10 for the violet.
            float pr = big ? 0.38f : 0.11f, ph = big ? 0.34f : 0.10f;
            var pot = Cyl(p, terracotta, new Vector3(0f, ph * 0.5f, 0f), new Vector3(pr, ph * 0.5f, pr), K.Solid);
            // Renamed after Piece so the pot is known by a fixed name, with "~nomerge" kept.
            pot.name = "PlantPot~nomerge";
            // The growth list starts with the soil disc, which is Deco and so has no collider.
            var grows = new List<Transform> { Cyl(p, soil, new Vector3(0f, ph - 0.005f, 0f), new Vector3(pr * 0.9f, 0.005f, pr * 0.9f), K.Deco) };
            if (big)
            {
                int n = 7;
                // A stem 0.8 tall rising from the soil line; it is Solid and renamed by Leafy.
                grows.Add(Leafy(Cyl(p, M("Her plant's stem", new Color(0.32f, 0.26f, 0.16f), 0f, 0.2f), new Vector3(0f, ph + 0.4f, 0f), new Vector3(0.03f, 0.4f, 0.03f), K.Solid), "PlantStem"));
                for (int i = 0; i < n; i++)
                {
                    // Each leaf turns 137 degrees further round than the last, so neighbours never
                    // line up. Each rises 0.13 higher than the last (0.64 for the first, 1.42 for
                    // the seventh), and its distance from the stem cycles 0.13, 0.16, 0.19.
                    float a = i * 137f, lift = ph + 0.3f + i * 0.13f, tilt = 0.13f + (i % 3) * 0.03f;
                    // The outward offset is turned by the leaf's angle and then lifted, so the
                    // leaves spiral up around the stem.
                    var ln = Sph(p, i % 2 == 0 ? leafDark : leafLight, Quaternion.Euler(0, a, 0) * new Vector3(0f, 0f, tilt) + Vector3.up * lift, new Vector3(0.16f, 0.05f, 0.30f), K.Solid);
                    // The pitch alternates -20 and -5 degrees, and the yaw matches the position,
                    // so each leaf points away from the stem.
                    ln.localRotation = Quaternion.Euler(-20 + (i % 2) * 15, a, 0);
                    grows.Add(Leafy(ln, "PlantLeaf"));
                }
            }
            else
            {
                // The violet has one flattened leaf mass, which is Solid, and two Deco flowers
                // with no colliders.
                grows.Add(Leafy(Sph(p, leafDark, new Vector3(0f, ph + 0.03f, 0f), new Vector3(0.20f, 0.07f, 0.20f), K.Solid), "PlantLeaf"));
                grows.Add(Sph(p, violet, new Vector3(0.02f, ph + 0.075f, 0.01f), Vector3.one * 0.035f, K.Deco));
                grows.Add(Sph(p, violet, new Vector3(-0.03f, ph + 0.07f, -0.02f), Vector3.one * 0.03f, K.Deco));
            }
            // Deferred like Own, so the marking happens after SyncTransforms in Dress.
            _own.Add(() =>
            {
                // The pot's toughness is 1.6 for the big plant and 1.2 for the violet.
                var b = SwingBreakable.Mark(pot, terracotta, SwingBreakable.Stuff.Stone, big ? 1.6f : 1.2f);
                // The growth pieces go with the pot when it breaks, as long as Mark returned a
                // breakable.
                if (b != null) b.alsoTakes = grows.ToArray();
                // the foliage goes with the pot, and breaks on its own too
                foreach (var t in grows)
                    if (t != null && t.GetComponent<Collider>() != null)
                        SwingBreakable.Mark(t, t.GetComponent<Renderer>().sharedMaterial, SwingBreakable.Stuff.Foliage, 1.0f);
                // Counted once per plant, whether or not Mark returned a breakable.
                _ownCount++;
            });
        }

        /// <summary>
        /// Appends "~nomerge" to the given name, the same marker Piece gives furniture and Own
        /// gives breakable groups.
        /// </summary>
        private static Transform Leafy(Transform t, string name)
        {
            t.name = name + "~nomerge";
            return t;
        }

        /// <summary>China, the clock, the plates, the pictures, the cooker, the fridge: her own,
        /// each group marked as one breakable once the flat is dressed. The group adopts the
        /// pieces so each renderer keeps its own material.</summary>
        private void Own(Transform g, List<Transform> parts, Material m, SwingBreakable.Stuff stuff, bool hung = false)
        {
            // Deferred until Dress has placed everything and synced physics, because the bounds
            // below come from the live renderers.
            _own.Add(() =>
            {
                // The bounds start as a point at the group's position. The first renderer found
                // replaces them and later ones are added; if no part has a renderer, Toughness
                // gets a size of zero.
                var b = new Bounds(g.position, Vector3.zero); bool any = false;
                foreach (var pt in parts)
                {
                    var rd = pt != null ? pt.GetComponent<Renderer>() : null;
                    if (rd == null) continue;
                    if (!any) { b = rd.bounds; any = true; } else b.Encapsulate(rd.bounds);
                }
                // The suffix goes on before Mark runs.
                g.name += "~nomerge"; // the breakable breaks its parts itself, carrying their own materials
                // Toughness comes from the combined size of the parts and the kind of material.
                var br = SwingBreakable.Mark(g, m, stuff, SwingBreakable.Toughness(b.size, stuff));
                // If Mark returns nothing, the parts are not set and the count is not raised.
                if (br == null) return;
                // hung is passed through for the clock, the wall plates and the photographs; every
                // other group keeps the default of false.
                br.SetParts(parts); br.hung = hung; _ownCount++;
            });
        }
        /// <summary>
        /// Hands the flat's pieces to SwingFlatSolids.AssembleSteps between 0.05 below the floor
        /// and one storey height above it. Every 24 steps it waits a frame, so with 100 steps the
        /// work is spread over five frames. The value from the last step is kept for the log.
        /// </summary>
        private IEnumerator Weld()
        {
            yield return null; // a frame later, when the pieces sit where they stand
            // Makes sure the physics scene matches the transforms after the frame that has passed.
            Physics.SyncTransforms();
            // n ends up as the value of the last step, which the log reports as the number of
            // pieces of furniture.
            int n = 0; int steps = 0;
            foreach (int m in SwingFlatSolids.AssembleSteps(transform, _floorY - 0.05f, _floorY + SwingApartment.StoreyFt * F))
            {
                n = m;
                // Waits a frame after steps 24, 48, 72 and so on.
                if (++steps % 24 == 0) yield return null; // spread over frames
            }
            UnityEngine.Debug.Log("[SWING] escape · her flat welded: " + n + " pieces of furniture, " + _ownCount + " of her own (china, the clock, the cooker...)");
        }

        // ------------------------------------------------------------------ the old lady

        private void Seat(Transform chair)
        {
            // A default skin, changed below: no parts, the dress outfit, and her skin and clothing
            // colours.
            var s = SwingCharacterSkin.Default();
            s.outfitPreset = 0;
            s.parts.Clear();
            // The first look named "DRESS" is used; if none has that name, preset 0 stays.
            for (int i = 0; i < SwingOutfits.Looks.Length; i++) if (SwingOutfits.Looks[i].name == "DRESS") { s.outfitPreset = i; break; }
            s.skinColor = "#E8C4AE";
            s.clothingColor = "#B79BC4";
            // Created 0.02 in front of the chair's origin and facing the chair's yaw, with no
            // parent given.
            _her = SwingActor.Create("The old lady (45C)", s, chair.position + chair.forward * 0.02f, chair.eulerAngles.y, null);
            // Reparented with her world pose kept, so she stays on the chair and counts as part of
            // the flat.
            _her.transform.SetParent(transform, worldPositionStays: true);
            _her.keepHeight = true;
            // The posture lift is set only when she has a rig.
            if (_her.Rig != null) _her.Rig.postureLift = SwingSideJobs.Upright;
            // Asleep in her chair: a held pose rather than the walking solver.
            var pose = new SwingStoreFire.Pose
            {
                torso = new Vector3(0f, 0.84f, -0.12f), torsoRot = new Vector3(-16f, 0f, 0f), spine = -6f,
                footL = new Vector3(-0.12f, 0.06f, 0.50f), kneePoleL = new Vector3(-0.10f, 0.30f, 1.00f),
                footR = new Vector3(0.12f, 0.06f, 0.52f), kneePoleR = new Vector3(0.10f, 0.30f, 1.00f),
                handL = new Vector3(-0.12f, 0.64f, 0.26f), elbowPoleL = new Vector3(-0.6f, -0.5f, -0.5f),
                handR = new Vector3(0.12f, 0.64f, 0.27f), elbowPoleR = new Vector3(0.6f, -0.5f, -0.5f), headPitch = 32f,
            };
            // calm and noFloor are set before Hold; LateUpdate then applies the pose each frame.
            _sleep = new SwingStoreFire.Puppet(_her) { calm = true, noFloor = true };
            _sleep.Hold(pose);

            // her afghan, over her lap and knees
            var blanket = Group("Her afghan", chair.position, chair.rotation);
            var wool = new[]
            {
                new Color(0.85f, 0.35f, 0.3f), new Color(0.95f, 0.78f, 0.3f),
                new Color(0.4f, 0.6f, 0.4f), new Color(0.35f, 0.45f, 0.75f), new Color(0.9f, 0.88f, 0.82f)
            };
            // Five wool colours. The squares use only the first four; the fifth, a cream, makes
            // the two base panels.
            var bm = new Material[wool.Length];
            for (int i = 0; i < wool.Length; i++)
                bm[i] = M("Granny square", wool[i], 0f, 0.1f);
            // The lap panel lies over the seat, tilted 8 degrees, and the knees panel hangs at the
            // seat's front edge, tilted -6 degrees.
            var lap = Group("Lap", chair.TransformPoint(new Vector3(0f, 0.64f, 0.12f)), chair.rotation * Quaternion.Euler(8, 0, 0));
            var knees = Group("Knees", chair.TransformPoint(new Vector3(0f, 0.30f, 0.44f)), chair.rotation * Quaternion.Euler(-6, 0, 0));
            // Parented with their world pose kept, so the placement computed from the chair
            // survives.
            lap.SetParent(blanket, true);
            knees.SetParent(blanket, true);
            Box(lap, bm[4], Vector3.zero, new Vector3(0.66f, 0.025f, 0.56f), K.Deco);
            Box(knees, bm[4], Vector3.zero, new Vector3(0.66f, 0.50f, 0.025f), K.Deco); // hanging down past the seat edge
            // Twelve squares on the lap. The colour (i × 3 + j × 2) % 4 gives, for example, i 1
            // and j 2 → 7 % 4 = 3, the blue.
            for (int i = 0; i < 3; i++) for (int j = 0; j < 4; j++)
                    Box(lap, bm[(i * 3 + j * 2) % 4], new Vector3(-0.24f + j * 0.16f, 0.014f, -0.18f + i * 0.18f), new Vector3(0.13f, 0.004f, 0.14f), K.Deco);
            // Twelve squares on the hanging panel, stepping down 0.16 per row, with colour (i × 2
            // + j × 3 + 1) % 4.
            for (int i = 0; i < 3; i++) for (int j = 0; j < 4; j++)
                    Box(knees, bm[(i * 2 + j * 3 + 1) % 4], new Vector3(-0.24f + j * 0.16f, 0.16f - i * 0.16f, 0.014f), new Vector3(0.13f, 0.13f, 0.004f), K.Deco);

            // Her slippers, toe to toe on the rug in front of the chair
            var sl = Group("Her slippers", chair.position + chair.forward * 0.02f, chair.rotation);
            foreach (var s2 in new[] { -1f, 1f })
            {
                // The right slipper (s2 > 0) sits 0.02 further forward than the left.
                Box(sl, slipper, new Vector3(s2 * 0.12f, 0.035f, 0.53f + (s2 > 0 ? 0.02f : 0f)), new Vector3(0.10f, 0.07f, 0.24f), K.Deco);
                Sph(sl, lace, new Vector3(s2 * 0.12f, 0.075f, 0.62f + (s2 > 0 ? 0.02f : 0f)), Vector3.one * 0.06f, K.Deco);   // pom-pom
            }
            // Curlers are added only when her rig has a head bone.
            if (_her.Rig != null && _her.Rig.BoneHead != null) Curlers(_her.Rig.BoneHead);
        }

        /// <summary>
        /// Builds a group on her head bone holding grey hair on top, six pink curlers across it,
        /// and two dark round lenses in front.
        /// </summary>
        private void Curlers(Transform head)
        {
            var r = new GameObject("Her curlers").transform;
            r.SetParent(head, worldPositionStays: false);
            var ls = head.lossyScale;
            // Undoes the head bone's world scale so the children below are sized in world units: a
            // head scale of 0.01 gives a local scale of 100. The 1e-5 floor avoids dividing by
            // zero.
            r.localScale = new Vector3(1f / Mathf.Max(1e-5f, Mathf.Abs(ls.x)), 1f / Mathf.Max(1e-5f, Mathf.Abs(ls.y)), 1f / Mathf.Max(1e-5f, Mathf.Abs(ls.z)));
            var pink = M("Curler", new Color(0.98f, 0.55f, 0.70f), 0f, 0.6f);
            Sph(r, M("Her hair", new Color(0.82f, 0.82f, 0.84f), 0f, 0.3f), new Vector3(0f, 0.105f, -0.01f), new Vector3(0.16f, 0.09f, 0.17f), K.Deco); // hair on top
            for (int i = 0; i < 6; i++)
            {
                // x runs from -0.1125 to 0.1125 in steps of 0.045, centred on the head.
                float x = (i - 2.5f) * 0.045f;
                // Alternate curlers sit 0.04 further forward, so the row zigzags; each is turned
                // 90 degrees about z to lie across the head.
                Cyl(r, pink, new Vector3(x, 0.15f, -0.02f + (i % 2) * 0.04f), new Vector3(0.026f, 0.022f, 0.026f), K.Deco, new Vector3(0f, 0f, 90f));
            }
            var dark = M("Her glasses", new Color(0.12f, 0.1f, 0.1f), 0.3f, 0.7f);
            // One lens 0.035 to each side of centre, turned to face forward.
            foreach (var s2 in new[] { -1f, 1f })
                Cyl(r, dark, new Vector3(s2 * 0.035f, 0.03f, 0.085f), new Vector3(0.042f, 0.003f, 0.042f), K.Deco, new Vector3(90f, 0f, 0f));
        }

        // ------------------------------------------------------------------ life of the flat

        private void Update()
        {
            // Counts up even while hidden, so the animations pick up at the current time when
            // shown again.
            _t += Time.deltaTime;
            // Whether anyone can see in is asked ten times a second.
            if (Time.time >= _lookAt)
            {
                // The next visibility check is 0.1 seconds away.
                _lookAt = Time.time + 0.1f;
                // Show does nothing unless the answer differs from the current state.
                Show(Seen());
            }
            if (!_shown) return; // hidden: one flag, nothing per piece, per lamp
            if (Time.time >= _outAt)
            {
                // Breakage is checked four times a second, and only while shown.
                _outAt = Time.time + 0.25f;
                GoneOut();
            }
            // the screen cycles through its soaps, and picks up the show's light
            if (!_tvOut && _t > _shotAt)
            {
                // Moves ahead 1 to 3 colours out of 5, so the same colour never comes up twice in
                // a row: from 4, a step of 2 gives 6 % 5 = 1.
                _shot = (_shot + 1 + Random.Range(0, 3)) % Soap.Length;
                // The next change comes 2.2 to 4.5 seconds later.
                _shotAt = _t + Random.Range(2.2f, 4.5f);
                // Emission is 1.3 times the colour, as when the screen was built.
                if (_tvScreen != null) _tvScreen.SetColor("_EmissionColor", Soap[_shot] * 1.3f);
            }
            if (_tvLight != null && !_tvOut)
            {
                // Eases towards the new colour at a rate of 6 per second.
                _tvLight.color = Color.Lerp(_tvLight.color, Soap[_shot], Time.deltaTime * 6f);
                // and flickers the way a set's light does
                _tvLight.intensity = 0.8f + 0.12f * Mathf.PerlinNoise(_t * 3f, 0.3f);
            }
            // the clock keeps the real time
            if (_hands != null && _hands.gameObject.activeSelf)
            {
                // The local system time, so the hands match the wall clock wherever the flat is
                // seen.
                var n = System.DateTime.Now;
                // At 3:30:30, s is 30, mn 30.5 and hr 3.508.
                float s = n.Second, mn = n.Minute + s / 60f, hr = (n.Hour % 12) + mn / 60f;
                // Six degrees per second or minute and 30 per hour: 3:30:30 turns the hands by
                // -180, -183 and -105.25 degrees about the face's axis.
                _second.localRotation = Quaternion.Euler(0f, 0f, -s * 6f);
                _minute.localRotation = Quaternion.Euler(0f, 0f, -mn * 6f);
                _hour.localRotation = Quaternion.Euler(0f, 0f, -hr * 30f);
            }
            // the pom-pom swings on its string
            if (_toy != null && _toy.gameObject.activeSelf)
                _toy.localRotation = Quaternion.Euler(8f * Mathf.Sin(_t * 1.3f), 0f, 11f * Mathf.Sin(_t * 0.9f + 1f));
            // The curtains at her window blow while the pane is open.
            if (_drapes.Count > 0 && Drafty())
                for (int i = 0; i < _drapes.Count; i++)
                {
                    // Each drape runs at its own rate (1.1 and 1.4), so the two never move in
                    // step.
                    float ph = _t * (1.1f + 0.3f * i);
                    // The outward swing is 7 to 13 degrees from the noise, plus or minus 3 from
                    // the sine, so roughly 4 to 16 degrees.
                    float s = 7f + 6f * Mathf.PerlinNoise(ph * 0.7f, i * 3.1f) + 3f * Mathf.Sin(ph * 3.3f);
                    // The sideways roll has opposite signs for the two drapes.
                    _drapes[i].localRotation = Quaternion.Euler(s, 0f, (i == 0 ? 1f : -1f) * 3f * Mathf.Sin(ph * 2.1f));
                }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so the held pose is the last thing
            // applied to her that frame.
            _sleep?.Apply(Time.deltaTime, _t);
        }

        private bool Seen()
        {
            // With no main camera, Seen reports the flat as visible, so it is never hidden.
            var cam = Camera.main;
            if (cam == null) return true;
            var p = cam.transform.position;
            // The camera's position is scaled by U before the tower test.
            if (SwingApartment.IsInsideTower(p.x * U, p.y * U, p.z * U))
                return Mathf.Abs(p.y - (_floorY + 1.6f)) < 2.6f; // her storey, viewed flat
            // Outside, the flat shows within 110 units (110² = 12100) of a point 4 feet up near
            // the middle of the living room.
            return (p - P(-26f, 4f, 24f)).sqrMagnitude < 12100f;  // outside: near the pane
        }

        private void Show(bool show)
        {
            // Returns early so the loop over every renderer runs only when visibility actually
            // changes.
            if (show == _shown)
                return;
            _shown = show;
            for (int i = 0; i < _drawn.Count; i++)
            {
                var rd = _drawn[i];
                // forceRenderingOff hides a renderer without disabling it or its object, so
                // colliders stay and Gone's enabled and active checks are not tripped.
                if (rd != null) rd.forceRenderingOff = !show;
            }
            for (int i = 0; i < _lights.Count; i++)
            {
                var l = _lights[i];
                // A light comes back on only if it has not gone out while hidden or before.
                if (l != null) l.enabled = show && !OutLight(l);
            }
        }

        // A light that has gone out stays out when the flat is shown again.
        private bool OutLight(Light l)
        {
            // The set's light follows the screen's latch.
            if (l == _tvLight) return _tvOut;
            // Lamps registered through Holds report their own latch.
            foreach (var h in _lamps)
                if (h.light == l)
                    return h.outNow;
            // Any other light, such as the two ceiling lights, is never out.
            return false;
        }

        private void GoneOut()
        {
            // Each lamp is checked only until it latches out; once out it is skipped.
            foreach (var h in _lamps)
                if (!h.outNow && Gone(h.r, h.at))
                {
                    h.outNow = true;
                    if (h.light != null) h.light.enabled = false;
                    // The curio lamp has no glow material, so only its light goes out.
                    if (h.glow != null) h.glow.SetColor("_EmissionColor", Color.black);
                }
            // A broken or moved screen goes dark, and its light with it.
            if (!_tvOut && Gone(_screen, _screenAt))
            {
                // The latch stops the soap cycling and the flicker in Update as well.
                _tvOut = true;
                if (_tvLight != null) _tvLight.enabled = false;
                if (_tvScreen != null) _tvScreen.SetColor("_EmissionColor", Color.black);
            }
            // The hands are hidden once the clock face has gone; nothing shows them again.
            if (_hands != null && _hands.gameObject.activeSelf && Gone(_face, _faceAt))
                _hands.gameObject.SetActive(false);
            // The pom-pom is hidden once the ledge it hangs from is broken or moved.
            if (_toy != null && _toy.gameObject.activeSelf && Gone(_toyHolder, _toyHolderAt))
                _toy.gameObject.SetActive(false);
        }

        /// <summary>A child of <paramref name="under"/> whose name begins with <paramref name="prefix"/>, or <paramref name="under"/> itself.</summary>
        private static Transform Named(Transform under, string prefix)
        {
            // Searches inactive objects too, and the search starts with the parent itself, so a
            // matching parent name returns the parent.
            foreach (var t in under.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith(prefix, System.StringComparison.Ordinal)) return t;
            // With no match the parent comes back, and if it has no renderer, a later Gone check
            // counts it as gone.
            return under;
        }

        /// <summary>Destroyed, hidden, or moved away, judged from the renderer alone.</summary>
        private static bool Gone(Renderer r, Vector3 at)
        { return r == null || !r.enabled || !r.gameObject.activeInHierarchy || (r.transform.position - at).sqrMagnitude > 0.01f; }
        private void Holds(Transform shadeT, Light light, Material glow)
        {
            // The light is also added to _lights, so Show switches it along with the ceiling
            // lights.
            _lights.Add(light);
            // The shade's position is captured now, so Holds must be called after the shade is
            // placed.
            _lamps.Add(new Lit
            {
                r = shadeT.GetComponent<Renderer>(),
                at = shadeT.position,
                light = light,
                glow = glow,
            });
        }

        /// <summary>Is the pane by her window open? The pane is looked up once, triggers included.</summary>
        private bool Drafty()
        {
            // The search runs on the first call only; if no pane was found then, the curtains
            // never blow.
            if (!_paneLooked)
            {
                _paneLooked = true;
                // Every layer is searched (mask -1) and trigger colliders count, within 0.6 of the
                // pane point.
                foreach (var c in Physics.OverlapSphere(_paneAt, 0.6f, -1, QueryTriggerInteraction.Collide))
                {
                    // The glass component may be on a parent of the collider hit.
                    var g = c != null ? c.GetComponentInParent<SwingApartmentGlass>() : null;
                    if (g != null) { _pane = g; break; }
                }
            }
            // The pane counts as open while its Passable flag is set.
            return _pane != null && _pane.Passable;
        }
        /// <summary>
        /// Adds one cat home to _homes, which Dress hands to SwingHerCats.Make; homes added after
        /// Make has run are not passed on.
        /// </summary>
        private void Home(Vector3 at, float yaw, SwingCat.Act act, string down, float ledge,
            SwingCat.Coat coat, float size, bool collar = false, int tailSide = 0, bool lap = false)
        {
            _homes.Add(new SwingHerCats.Home
            {
                at = at,
                yaw = yaw,
                act = act,
                down = down,
                ledge = ledge,
                coat = coat,
                size = size,
                collar = collar,
                tailSide = tailSide,
                lap = lap,
            });
        }
        private Transform Group(string name, Vector3 at, Quaternion rot)
        {
            // Each group is a direct child of the flat's object.
            var g = new GameObject(name).transform;
            g.SetParent(transform, false);
            // Parented first without keeping the world pose, then placed by world position and
            // rotation, so `at` and `rot` are always world values.
            g.SetPositionAndRotation(at, rot);
            return g;
        }

        private static Transform Box(Transform p, Material m, Vector3 at, Vector3 size, K k, Vector3 euler = default)
        {
            // Cube primitive; `euler` is a local rotation in degrees, and size is the local scale.
            return Piece(p, PrimitiveType.Cube, m, at, size, euler, k);
        }
        private static Transform Cyl(Transform p, Material m, Vector3 at, Vector3 size, K k, Vector3 euler = default)
        {
            // Cylinder primitive: the y scale is half its height, so a y of 0.27 makes a piece
            // 0.54 tall.
            return Piece(p, PrimitiveType.Cylinder, m, at, size, euler, k);
        }
        private static Transform Sph(Transform p, Material m, Vector3 at, Vector3 size, K k)
        {
            // Sphere primitive; spheres take no rotation here.
            return Piece(p, PrimitiveType.Sphere, m, at, size, default, k);
        }
        private static Transform Piece(Transform p, PrimitiveType kind, Material m, Vector3 at, Vector3 size, Vector3 euler, K k)
        {
            // Furniture pieces are named "Furn · " plus the material name plus "~nomerge"; Solid
            // and Deco pieces are named by their material alone, and Named relies on this pattern.
            var t = SwingPrimitives.Create(p, k == K.Furn ? "Furn · " + m.name + "~nomerge" : m.name, kind, m);
            t.localPosition = at;
            // Local rotation comes from Euler angles in degrees; the default zero leaves the piece
            // unrotated.
            t.localRotation = Quaternion.Euler(euler);
            t.localScale = size;
            // Deco pieces get no collider, while Solid and Furn pieces get a box collider.
            if (k != K.Deco)
                t.gameObject.AddComponent<BoxCollider>().size = kind == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            // Nothing in this flat throws a hair-thin shadow
            if (Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < (k == K.Deco ? 0.12f : 0.09f))
                t.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The caller may keep the transform, as the lamp shades, the screen and the clock face
            // are kept.
            return t;
        }

        // ------------------------------------------------------------- materials

        // Distinct instances, not a shared cache: the lamps and the set change their
        // emission at run time.
        private static Material M(string name, Color c, float metal, float gloss)
        {
            // Built on the built-in Standard shader with GPU instancing enabled.
            var m = new Material(Shader.Find("Standard")) { name = name, color = c, enableInstancing = true };
            m.SetFloat("_Metallic", metal);
            // _Glossiness is the Standard shader's smoothness, from 0 (matte) to 1 (mirror-like).
            m.SetFloat("_Glossiness", gloss);
            return m;
        }

        private static Material Glow(Material m, Color e)
        {
            // The Standard shader shows emission only with this keyword on, so GoneOut and Update
            // can set _EmissionColor later.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", e);
            return m;
        }

        /// <summary>
        /// The five colours the screen and its light cycle through; the first is the one they start
        /// on.
        /// </summary>
        private static readonly Color[] Soap = new Color[]
        {
            new Color(0.95f, 0.72f, 0.74f), new Color(0.86f, 0.78f, 0.62f),
            new Color(0.74f, 0.70f, 0.92f), new Color(0.60f, 0.82f, 0.80f),
            new Color(0.98f, 0.86f, 0.70f),
        };
        /// <summary>
        /// Deco pieces get no collider; Solid pieces get a collider; Furn pieces get a collider
        /// plus the "Furn · ... ~nomerge" name.
        /// </summary>
        private enum K { Deco, Solid, Furn }
        /// <summary>
        /// The china shapes China can build, one case each.
        /// </summary>
        private enum Ware { Figurine, Lady, Plate, Cup, Vase, Teapot, Dog, Dish, Biscuits, Scent }
        /// <summary>
        /// The shared materials of the flat, all made in Dress before any builder uses them.
        /// </summary>
        private Material floral, velour, wood, darkWood, pine, lace, china, blue, rose, rugA, rugB, rugC, shade, bedShade, brass, chrome, black, tvBox, _tvScreen, cream, formica, enamel, kettleRed, red, terracotta, soil, leafDark, leafLight, violet, wicker, sisal, carpet, gilt, sepia, photoBlue, skin, clockFace, curtain, curtainBed, radiatorPaint, linen, spread, mirror, slipper, yarnRed, yarnBlue, paper, gingham, plastic, litter, bowlPink, bowlBlue, food, water, velvetBack, velvetRed;
        private Material[] books;
        /// <summary>
        /// The cats made from _homes, used here for the count of their renderers in the build log.
        /// </summary>
        private SwingHerCats _cats;
        /// <summary>
        /// The curio cabinet for a cat's perch, the clock's hands and their pivots, and the pom-pom
        /// pivot.
        /// </summary>
        private Transform _curio, _hands, _hour, _minute, _second, _toy;
        /// <summary>
        /// Renderers that GoneOut watches: the clock face, the screen, and the ledge that holds the
        /// pom-pom.
        /// </summary>
        private Renderer _face, _screen, _toyHolder;
        /// <summary>
        /// World positions recorded at build time for the watched renderers, plus the cats' eating
        /// and tray points.
        /// </summary>
        private Vector3 _faceAt, _screenAt, _toyHolderAt, _bowlsAt, _trayAt;
        /// <summary>
        /// The window glass found by Drafty, or null if none was found.
        /// </summary>
        private SwingApartmentGlass _pane;
        private bool _paneLooked;   // the pane is looked up once
        private float _lookAt;  // next time to ask whether anyone can see in
        private float _outAt;   // next time to ask whether anything has been smashed or carried off
        private int _ownCount;  // how much of her is her own

        /// <summary>
        /// Every renderer of the flat except her body's, filled once at the end of Dress.
        /// </summary>
        private readonly List<Renderer> _drawn = new List<Renderer>(700);
        /// <summary>
        /// Every light of the flat: the two ceiling lights, the set's light and the lamps
        /// registered through Holds.
        /// </summary>
        private readonly List<Light> _lights = new List<Light>(4);
        /// <summary>
        /// Breakable markings queued during the build and run, then cleared, at the end of Dress.
        /// </summary>
        private readonly List<System.Action> _own = new List<System.Action>(64);
        /// <summary>
        /// Cat homes gathered by Home, in the order they were added.
        /// </summary>
        private readonly List<SwingHerCats.Home> _homes = new List<SwingHerCats.Home>(16);
        private readonly List<Transform> _drapes = new List<Transform>(2); // the window's curtains
        /// <summary>
        /// The lamps that can go out: the floor lamp, the curio light and the bedside light.
        /// </summary>
        private readonly List<Lit> _lamps = new List<Lit>(2);

        /// <summary>A lamp that goes out once its shade is broken or moved.</summary>
        private sealed class Lit
        {
            /// <summary>
            /// The renderer of the lamp's shade.
            /// </summary>
            public Renderer r;
            /// <summary>
            /// The shade's world position when registered.
            /// </summary>
            public Vector3 at;
            /// <summary>
            /// The light that Show and GoneOut switch.
            /// </summary>
            public Light light;
            /// <summary>
            /// The emissive shade material, or null when there is no glow to black out.
            /// </summary>
            public Material glow;
            public Color was;
            /// <summary>
            /// Latched by GoneOut; once true, the lamp stays out through any later Show.
            /// </summary>
            public bool outNow;
        }
    }
}
