/*
 * Two plain data holders for staging one scene. SwingLairSet keeps world positions, cast marks,
 * lighting values and callback hooks, and holds its furnishing through its dress field.
 * SwingLairDress keeps the materials, colours, cast and dialogue for that furnishing. Beyond a few
 * default values, the only logic is the W helper.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // ═════════════════════════════════ shared stage ═════════════════════════════════

    /// <summary>
    /// Everything `SwingLair.enter` sets up once, whichever set it is dressing.
    /// Per-set costume and casting lives in <see cref="SwingLairDress"/>.
    /// </summary>
    internal sealed class SwingLairSet
    {
        // ── geometry: every node the interpreter points at ──
        public Transform root;
        public Vector3 centre, middle;
        /// <summary>
        /// Adds the local offset to centre with no rotation or scale, so offsets are read along
        /// world axes; for example, centre (10,0,5) with local (1,2,0) gives (11,2,5).
        /// </summary>
        public Vector3 W(Vector3 local) { return centre + local; }
        public float radius, floorY;
        public bool sea;
        /// <summary>
        /// The 12 is only a starting capacity, so the list grows past it if more posts are added.
        /// </summary>
        public readonly List<Post> posts = new List<Post>(12);
        public float speech;

        // ── cast marks ──
        public Vector3 pillowEye, lookUp, lookOut;
        public Vector3 sitFeet;
        public float sitYaw;
        public float bedTop;
        public Vector3 stand, home;
        public float standYaw, homeYaw;
        public Vector3 closet; public string closetVerb; public Vector3 closetFace;
        public Vector3 exit; public string exitVerb, exitTitle;
        public Vector3 wideEye, wideLook;
        public Vector3 twoEye, twoLook;
        public Vector3 manMark; public float manYaw;
        public Vector3 meeting; public float meetingYaw;
        /// <summary>
        /// Links this set to its furnishing; it is a plain reference left null until assigned.
        /// </summary>
        public SwingLairDress dress;

        // ── set decoration hooks ──
        public Color fog; public float fogDensity;
        public Color ambSky, ambEquator, ambGround;
        /// <summary>
        /// These delegate hooks start null, so calling one that was never assigned throws a
        /// NullReferenceException unless the caller uses a null-conditional invoke.
        /// </summary>
        public Func<Vector3, float> fogAt;
        public Action<float, float> step;
        public Action<Vector3, bool> sound;
        public Action<float> overhead;
        public Action<Vector3, Vector3, float> windowPass;
        public Action wake;

        internal sealed class Post
        {
            public string who;
            public int look, headgear, facialHair, medals;
            public Vector3 at;
            public float yaw;
            public string[] lines;
            public bool rifle;
            public bool mannequin;
            public bool colonel;
            public Vector3[] patrol;
            public string voice;
            /// <summary>
            /// Post and SwingLairDress.Person share this default skin string, while the dress's man
            /// defaults to a different one.
            /// </summary>
            public string skin = "#8D5B3E";
            public string colour = "";
            /// <summary>
            /// A new Post starts with route 99 and greets true unless the code that builds it
            /// overrides them.
            /// </summary>
            public int route = 99;
            public bool greets = true;
        }
    }

    /// <summary>
    /// The furnishing of one set — everything `SwingLair.enter` put in, pulled out so a
    /// new set is a matter of filling these slots.
    /// </summary>
    internal sealed class SwingLairDress
    {
        public bool sea;
        public string name;

        // ── materials ──
        public Material floor, floorHard, wall, panel, frame, trim, shell, keel, shellDark, fabric, leather;
        public Material rug, rugHall, sheets, blanket, top, screen, shade, strip, shelfGlow, lamp, fire, leaf, pot;
        public Material poolTop;
        public Texture2D[] art;
        /// <summary>
        /// The alpha of 0.14 leaves this tint mostly transparent when used as a glass colour.
        /// </summary>
        public Color glassTint = new Color(0.30f, 0.50f, 0.56f, 0.14f);
        public Color warm = new Color(1f,0.76f,0.50f), cool = new Color(0.75f,0.88f,1f), spill = new Color(0.45f,0.70f,0.86f);
        public Color face = new Color(1f,0.82f,0.64f), key = new Color(1f,0.80f,0.60f);
        public Color fireLight = new Color(1f,0.55f,0.25f);
        public float gain = 1f;

        // ── cast ──
        public Person[] people;
        public int[] suits;
        public string man;
        public int manLook, manHeadgear, manFacialHair, manMedals;
        public string manVoice;
        public string manSkin = "#C49A7A";
        public string manColour = "";

        /// <summary>The case speeches, in order, and the cue each one's line falls on.</summary>
        public string[] lines;
        public string[] clips;
        public string[] after;

        // ── verbs and the one title ──
        public string closetVerb, closetLabel;
        public string exitVerb, exitTitle, exitLabel;

        public bool poolGlass;
        public Color ink = new Color(0.8f,0.86f,0.66f);

        public string film = null;

        /// <summary>
        /// The hook is handed the set and a Transform; it stays null unless assigned.
        /// </summary>
        public System.Action<SwingLairSet, Transform> outside;

        /// <summary>
        /// Holds a subset of Post's fields, with no position, yaw, patrol or rank flags.
        /// </summary>
        public sealed class Person
        {
            public string who;
            public int look, headgear;
            public bool rifle;
            public string[] lines;
            public string voice;
            public string skin = "#8D5B3E";
            public string colour = "";
        }
    }
}
