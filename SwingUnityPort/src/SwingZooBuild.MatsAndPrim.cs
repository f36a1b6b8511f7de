using UnityEngine;

namespace Swing.UnityPort {
    public static partial class SwingZooBuild {
        // ---- materials ----------------------------------------------------
        private sealed class Mats {
            // ground: each habitat picks its own surface, and walkways
            public Material lawn, rough, meadow, gravel, paving, asphalt;
            /// <summary>
            /// One material per surface, shared by every mesh that uses that surface.
            /// </summary>
            public Material kerb;                 // the lip between path and hardstand
            // walls and furniture
            public Material concrete, brick, stone, timber, iron, copper, slate, rock, rockDark, sand, earth, straw, trunk;
            public Material water, white, board, gilt, glass, lantern, signGlow, letters;
            // displays, terrariums, amenities
            public Material aqua, terrarium;      // tank glass, and the terrarium floors
            public Material net, mesh, rope;      // cage and nets
            public Material hay;                  // paddock hay bales
            public Material roofTile;
            public Material canopy, rockMoat, rockPool, rockLump, stoneMoat, concreteMoat;
            public Material coping, mud, mulch, render, deck, blocks, zinc, weld, floorTile, panel, panelInk, beacon;
            // foliage
            public Material[] leaf;
        }

        /// <summary>
        /// One primitive of the level builder; c is its centre and h its half extents, so a unit
        /// cube has h of 0.5 on every axis.
        /// </summary>
        private struct Prim {
            public int kind;           // which primitive this is
            public Vector3 c, h;       // solid centre, half of x/y/z
            public Quaternion q;
            /// <summary>
            /// The same bevel applies to every edge and corner of the solid.
            /// </summary>
            public float round;        // bevel on the corners and edges
            public float k;            // a roof's rise
            /// <summary>
            /// Added to both ends, so the whole length grows by twice this.
            /// </summary>
            public float reach;        // extra along its own length, each end
        }
    }
}
