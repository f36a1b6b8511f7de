using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingZooPlan
    {
        /// The sunken floors cut into the ground: the bear grotto up to its gallery glazing, the
        /// elephant yard with its trench from the moat's west side, and the wolf woods.
        /// Coordinates in metres from the habitat origin; y is the floor's height below grade.
        public static bool PitFloorAt(float u, float v, out float y)
        {
            var p = new Vector2(u, v);
            var yard = ElephantYard;
            if (Rect.MinMaxRect(Bears.xMin, Bears.yMin, Bears.xMax, BearWindowV).Contains(p)) { y = BearFloor; return true; }
            if (Rect.MinMaxRect(MoatU0, yard.yMin, yard.xMax, yard.yMax).Contains(p)) { y = ElephantFloor; return true; }
            if (Wolves.Contains(p)) { y = WolfFloor; return true; }
            y = 0f;
            return false;
        }

        /// Whether a lamp column can stand at this plan point: not inside a building, an
        /// enclosure or within a metre of the lake.
        static bool Clear(Vector2 c)
        {
            Rect[] unlit =
            {
                TicketHall, Shop, Aquarium, Reptiles, Keepers, Bears, ElephantYard, Barn, MonkeyHouse,
                Cafe, Deck, CatGallery, BearGallery, Wolves, WolfBunker,
            };
            for (int i = 0; i < unlit.Length; i++) if (unlit[i].Contains(c)) return false;
            return !InLake(c, 1f);
        }
    }
}
