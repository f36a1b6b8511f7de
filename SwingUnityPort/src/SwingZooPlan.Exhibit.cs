using System.Collections.Generic;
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
        /// The fenced exhibit of a kind, resolved into world space: its plan rect run at its floor
        /// height, its border, keeper door, house, stance and spawn points and its water. False
        /// before the zoo's land is ready.
        public static bool Exhibit(Kind kind, out Enclosure e)
        {
            e = default(Enclosure);
            if (!Ready) return false;
            Rect r;
            float floor = 0f, waterR = 0f;
            Vector2 water = Vector2.zero, house;
            string name;
            switch (kind)
            {
                case Kind.BigCats:
                    // the yard between the two gallery signs, south of the gallery (chosen extent)
                    r = Rect.MinMaxRect(CatGallery.xMin, Corridor.yMin, CatGallery.xMax, CatGallery.yMin);
                    house = new Vector2(CatsO.x, CatsO.y + 12f); name = "The big cats"; break;
                case Kind.Elephants:
                    r = ElephantYard; floor = ElephantFloor; water = ElephantPool; waterR = 6f; // chosen
                    house = Barn.center; name = "The elephants"; break;
                case Kind.Monkeys:
                    r = new Rect(Lake.x - IslandR, Lake.y - IslandR, IslandR * 2f, IslandR * 2f);
                    house = MonkeyHouse.center; name = "The monkey island"; break;
                case Kind.Bears:
                    r = Rect.MinMaxRect(Bears.xMin, Bears.yMin, Bears.xMax, BearWindowV); floor = BearFloor;
                    water = BearPool; waterR = BearPoolR.x; house = new Vector2(215f, Bears.yMin); name = "The bear grotto"; break;
                case Kind.Wolves:
                    r = Wolves; floor = WolfFloor; house = WolfBunker.center; name = "The wolf woods"; break;
                case Kind.Raptors:
                    r = new Rect(Aviary.x - AviaryR, Aviary.y - AviaryR, AviaryR * 2f, AviaryR * 2f);
                    house = Aviary; name = "The raptor aviary"; break;
                case Kind.Reptiles:
                    r = Reptiles; house = Reptiles.center; name = "The reptile house"; break;
                case Kind.Aquarium:
                    r = Aquarium; house = Aquarium.center; name = "The aquarium"; break;
                default:
                    return false;
            }
            Vector2 c = r.center;
            Vector3 At(Vector2 p) { return W(p.x, floor, p.y); }
            float iu = r.width * 0.25f, iv = r.height * 0.25f;
            e.kind = kind;
            e.name = name;
            e.floor = floor;
            e.habitat = B(r, floor, floor);
            if (kind == Kind.Raptors)
            {
                // the aviary's border is its ring, clockwise
                e.edge = new Vector2[16];
                for (int i = 0; i < 16; i++)
                {
                    float a = -i * Mathf.PI * 2f / 16f;
                    e.edge[i] = W2(c.x + Mathf.Cos(a) * AviaryR, c.y + Mathf.Sin(a) * AviaryR);
                }
            }
            else e.edge = Box(r);
            e.keeperDoor = At(new Vector2(c.x, r.yMin));
            e.house = At(house);
            // where visitors stand to watch: the middle of each side at grade, and the pits'
            // own galleries
            var views = new List<Vector3>
            {
                W(c.x, 0f, r.yMin), W(c.x, 0f, r.yMax), W(r.xMin, 0f, c.y), W(r.xMax, 0f, c.y),
            };
            if (kind == Kind.Bears) views.Add(W(BearGallery.center.x, BearGalleryY, BearGallery.center.y));
            if (kind == Kind.Wolves) views.Add(W(WolfHide.center.x, WolfHideY, WolfHide.center.y));
            e.views = views.ToArray();
            e.spawns = new[] { At(c + new Vector2(-iu, 0f)), At(c + new Vector2(iu, 0f)), At(c + new Vector2(0f, iv)) };
            e.water = waterR > 0f ? At(water) : Vector3.zero;
            e.waterR = waterR;
            return true;
        }
    }
}
