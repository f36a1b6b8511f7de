using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    // Animal Lab: a test bench for an animal's animation, with spots to stand
    // him on, bystanders to scale him by, and panels of dials bound to the
    // tuning values by path.
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        private readonly List<SwingGoreBody> _watchList = new List<SwingGoreBody>(16);
        private string _subjName = "";
        private readonly Transform[] _footBones = new Transform[8];
        private readonly string[] _footBoneNames = new string[8];
        private readonly Gauge _g = new Gauge();
        private readonly List<PropertyInfo> _rigProps = new List<PropertyInfo>(6);
        private readonly StringBuilder _sb = new StringBuilder(128);
        private readonly List<(Vector3, Vector3, float, bool, string)> _windows = new List<(Vector3, Vector3, float, bool, string)>(32);
        private readonly List<(Vector3, float, string)> _touches = new List<(Vector3, float, string)>(32);
        private float _partsAt = -9f;
        private readonly List<(Vector3, Vector3, float)> _worldCaps = new List<(Vector3, Vector3, float)>(48);
        private readonly List<string> _tabs = new List<string>(14);
        private readonly List<string> _forms = new List<string>(12);
        private readonly List<Item> _items = new List<Item>(256);
        private readonly List<Dial> _tabDials = new List<Dial>(160);
        private int _sel = -1;
        private float _flashAt = -9f;
        private string[] _watchNames = { "HIS GIANT" };
        private readonly List<Dial> _probeDials = new List<Dial>(160);
        private float _resetHeld = -1f;
        private readonly List<Rect> _tabRects = new List<Rect>(16);
        private readonly List<SwingAsk> _playAsks = new List<SwingAsk>(3);
        private int _wasWanted = -1;
        private int _wasStars = 4;
        private int _hadSet = -1;
        private float _overrideMine = -2f;
        private float _stepTo = -1f;
        private float _orbitAngle = 90f;
        private float _orbitHeight = 12f;
        private float _orbitDist = 1.6f;

        // The spots the Lab can stand him on.
        private readonly List<Spot> _spots = new List<Spot>(10);
        private int _spot = -1;            // where GO put them; -1 none
        private float _remakeAt = -1f;
        private int _peopleN = 5;          // figures posted ahead of the spot, off PEOPLE
        private readonly List<SwingBystanders.Civ> _people = new List<SwingBystanders.Civ>(8);
        private readonly List<Vector3> _peopleAt = new List<Vector3>(8);
        private readonly List<float> _peopleDown = new List<float>(8);
        // What each togglable drawing is, in the order of Draws: FEET, GAIT,
        // CENTRE OF MASS, CAPSULES, HITS, RAGDOLL.
        private readonly bool[] _draw = { true, true, true, true, true, true };

        private static readonly Tpl[] Table = BuildTable();
        private static readonly List<Dial> _dials = new List<Dial>(400);
        private static readonly HashSet<string> _toldMissing = new HashSet<string>();
        private static readonly Dictionary<string, int> _unsaved = new Dictionary<string, int>(16);
        private static float _unsavedAt = -9f;
        private static readonly string[] FootNames =
        {
            "forepaw L", "forepaw R", "hind paw L", "hind paw R",
            "forefoot L", "forefoot R", "hind foot L", "hind foot R",
            "Foot FL", "Foot FR", "Foot HL", "Foot HR",
            "hand L", "hand R", "foot L", "foot R", "Foot L", "Foot R"
        };
        private static readonly string[] RigWords =
        {
            "Going", "Walk", "Trot", "Amble", "Canter", "Gallop", "Phase", "Cycle",
            "Stride", "Cadence", "Duty", "Band", "Froude", "Overrun", "PlantedNow"
        };
        private static readonly List<Vector2> _poly = new List<Vector2>(8);
        private static readonly float[] Speeds = { 1f, 0.5f, 0.25f, 0.1f, 0.05f, 0f };
        private static readonly string[] SpeedNames = { "REAL TIME", "½ SPEED", "¼ SPEED", "⅒ SPEED", "1/20 SPEED", "STOPPED" };
        private static readonly string[] Draws = { "FEET", "GAIT", "CENTRE OF MASS", "CAPSULES", "HITS", "RAGDOLL" };

        // Whether one of the togglables is on, for the drawings to ask.
        internal static bool Drawn(int i)
            => _it != null && i >= 0 && i < _it._draw.Length && _it._draw[i];


        /// <summary>
        /// The spots are found once a layout is ready. Without one, the single fallback spot is
        /// made but the found flag stays unset, so the next call looks again.
        /// </summary>
        private void FindSpots()
        {
            // This returns early only when the spots were found and at least one exists. Otherwise
            // the list is rebuilt from scratch.
            if (_spotsFound && _spots.Count > 0) return;
            _spots.Clear();
            if (!SwingZooPlan.Ready)
            {
                // Not laid out: leave the animal where he stands.
                Vector3 here = _motor != null ? _motor.transform.position : Vector3.zero;
                _spots.Add(new Spot { name = "WHERE HE STOOD",
                    about = "The zoo isn't laid out in this city: the Lab stays where he is.",
                    feet = here, yaw = _motor != null ? _motor.FacingYaw : 0f });
                return;
            }
            // This is set before any spot is added. A layout that yields only the plaza still
            // counts as found.
            _spotsFound = true;

            // Boxes are in file units and the world is in metres. For example, a box top of 67.6
            // units is 10 m.
            const float U = 6.76f; // units to metres, at the file's own scale

            // The zoo's plaza, at the arch: the common case, open street.
            Vector3 plaza = SwingZooPlan.W(8f, 0f, 0f);
            float bankY = Surface(plaza.x, plaza.z);
            plaza.y = bankY;
            _spots.Add(new Spot { name = "THE ZOO PLAZA",
                about = "Open paving, the zoo's arch ahead. Room for any of them.",
                feet = plaza, yaw = 90f });

            // The kerb: the first point down the arch's line where the ground
            // drops below the plaza; the kerb spot stands a little beyond it,
            // and the avenue is looked for further down the same line.
            float kerbTo = float.NaN;
            // This walks from 6 down to -160 in 0.5 steps, about 330 samples. A drop of more than
            // 5 cm below the plaza counts as the kerb. If there is no drop, no kerb spot is made
            // and the avenue search starts at -20.
            for (float x = 6f; x > -160f; x -= 0.5f)
            {
                Vector3 p = SwingZooPlan.W(x, 0f, 0f);
                if (Surface(p.x, p.z) < bankY - 0.05f) { kerbTo = x; break; }
            }
            Vector3 avenue = plaza;
            if (!float.IsNaN(kerbTo))
            {
                // The kerb spot stands 9 past the drop, so the plaza kerb lies a few strides ahead
                // of him.
                Vector3 kerb = SwingZooPlan.W(kerbTo - 9f, 0f, 0f);
                kerb.y = Surface(kerb.x, kerb.z);
                _spots.Add(new Spot { name = "THE KERB",
                    about = "On the avenue, the plaza's kerb a few strides ahead: a step up, and back down.",
                    feet = kerb, yaw = 90f });
                // This seeds the roof and wall search with a point down the line. If no spot is
                // found below, it is still used as the avenue.
                avenue = SwingZooPlan.W(kerbTo - 40f, 0f, 0f);
                avenue.y = Surface(avenue.x, avenue.z);
            }

            // The avenue: down the line, the first point with buildings on
            // both sides.
            var boxes = SwingCityBoxes.Boxes;
            // This is the z of the zoo's line in metres. Box z is compared against it to tell one
            // side of the street from the other.
            float shoreX = SwingZooPlan.W(0f, 0f, 0f).z; // the zoo's line, in metres
            for (float x = float.IsNaN(kerbTo) ? -20f : kerbTo - 20f; x > -400f; x -= 8f)
            {
                Vector3 p = SwingZooPlan.W(x, 0f, 0f);
                bool onL = false, onR = false;
                for (int i = 0; i < boxes.Count; i++)
                {
                    var b = boxes[i];
                    // A box counts as a side only if it is solid, at least 9 m tall, and spans the
                    // sample's x.
                    if (b.floorOnly || b.top / U < 9f || p.x * U < b.MinX || p.x * U > b.MaxX) continue;
                    float fz = b.z / U - shoreX; // metres from the seawall inland
                    // A box counts when its near face is within 45 m of the line on that side.
                    if (fz > 0f && b.MinZ / U - shoreX < 45f) onL = true;
                    if (fz < 0f && shoreX - b.MaxZ / U < 45f) onR = true;
                }
                // Both sides are needed. Otherwise the search steps 8 further down, until -400.
                if (!onL || !onR) continue;
                avenue = p; avenue.y = Surface(p.x, p.z);
                _spots.Add(new Spot { name = "THE AVENUE",
                    about = "The avenue between its buildings: kerbs both sides, walls of several heights.",
                    feet = avenue, yaw = 270f });
                break;
            }

            // A roof: the nearest box to the avenue between 12 and 70 m high
            // with a roof at least 12 m across, and a spot at its edge facing
            // the street; a wall: the nearest box at least 30 m high.
            int roofAt = -1, wallAt = -1;
            float roofD = 1e9f, wallD = 1e9f;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                if (b.floorOnly) continue;
                float top = b.top / U;
                float bw = b.w / U, bd = b.d / U;
                float dist = Vector2.Distance(new Vector2(b.x / U, b.z / U), new Vector2(avenue.x, avenue.z));
                // Only boxes within 260 m of the avenue are candidates for either spot.
                if (dist > 260f) continue;
                // The roof must be 12 to 70 m high and at least 12 m across both ways. The nearest
                // such box wins.
                if (top >= 12f && top <= 70f && bw >= 12f && bd >= 12f && dist < roofD) { roofD = dist; roofAt = i; }
                if (top >= 30f && bw >= 10f && bd >= 10f && dist < wallD) { wallD = dist; wallAt = i; }
            }
            if (roofAt >= 0)
            {
                var b = boxes[roofAt];
                bool toSouth = b.z / U > shoreX;
                float edge = (toSouth ? b.MinZ : b.MaxZ) / U;   // roof edge along the street
                // The sign follows the side, so the pull is always inward from the street-facing
                // edge.
                float pull = toSouth ? +5f : -5f;               // 5 m in, off the edge
                Vector3 r = new Vector3(b.x / U, b.top / U + 2f, edge + pull);
                // The drop to the roof starts 2 m above its top, so the roof itself is found and
                // not the street.
                r.y = Stand(r, r.y);
                _spots.Add(new Spot { name = "A ROOF'S EDGE",
                    about = "On a roof, its edge and the street below ahead.",
                    feet = r, yaw = toSouth ? 180f : 0f });
            }
            if (wallAt >= 0)
            {
                var b = boxes[wallAt];
                bool toSouth = b.z / U > shoreX;
                float wEdge = (toSouth ? b.MinZ : b.MaxZ) / U;
                Vector3 w = new Vector3(b.x / U, 0f, wEdge + (toSouth ? -9f : 9f));
                w.y = Surface(w.x, w.z);
                // The wall spot is 9 m off the face on the street side. It is only added when a
                // walker fits there.
                if (!SwingCityBoxes.BlocksWalker(w.x * U, w.z * U, w.y * U, 2f))
                    _spots.Add(new Spot { name = "A TALL WALL",
                        about = "A face " + Mathf.RoundToInt(b.top / U)
                                + " m high, ahead: climbing, clinging, leaping off it.",
                        feet = w, yaw = toSouth ? 0f : 180f });
            }

            // An alley: two tall faces a street apart.
            if (FindAlley(boxes, avenue, out Vector3 altAt, out float altYaw, out float altGap))
                _spots.Add(new Spot { name = "AN ALLEY",
                    about = "Between two tall faces " + altGap.ToString("0")
                            + " m apart: a narrow street, walls both sides.",
                    feet = altAt, yaw = altYaw });

            // The shore: a spot on the zoo's seawall facing the sea, and one
            // out in the water beyond it if that is open sea.
            Vector2[] shore = SwingZooLand.Shore;
            // A shore of fewer than three points, or no zoo circle, gives neither shore spot.
            if (shore != null && shore.Length > 2 && SwingZooLand.Circle(out Vector2 cen, out float rZooMax))
            {
                // The seawall point nearest to a point off the plaza.
                Vector2 at = shore[0];
                float best = 1e9f;
                // The target is 60 m along +x from the plaza. The seawall point chosen is the one
                // nearest it.
                Vector2 want = new Vector2(plaza.x, plaza.z) + new Vector2(60f, 0f);
                foreach (var s in shore)
                {
                    float d = (s - want).sqrMagnitude;
                    if (d < best) { best = d; at = s; }
                }
                // A shore point at the centre has no direction, so +x is used.
                Vector2 outward = (at - cen).sqrMagnitude > 0.001f ? (at - cen).normalized : Vector2.right;
                Vector2 wall = at - outward * 4f;           // four metres on to the seawall top
                Vector2 outAt = at + outward * 32f;        // the sea past its fall
                // Atan2(x, y) gives 0 for facing +z and 90 for facing +x, which matches the other
                // spots' yaws.
                float yaw = Mathf.Atan2(outward.x, outward.y) * Mathf.Rad2Deg;
                Vector3 wp = new Vector3(wall.x, 0, wall.y);
                wp.y = Surface(wp.x, wp.z);
                _spots.Add(new Spot { name = "THE SEAWALL",
                    about = "On the zoo's seawall, the sea ahead: into the water and out.",
                    feet = wp, yaw = yaw });
                // The sea spot is only made when the point is open water for both the ocean and
                // the islands.
                if (!SwingOcean.IsLand(outAt.x * U, outAt.y * U)
                    && !SwingIslands.IsLand(outAt.x * U, outAt.y * U))
                    _spots.Add(new Spot { name = "THE SEA",
                        about = "Out in the sea off the zoo: the megalodon's and the crocodile's.",
                        feet = new Vector3(outAt.x, -2.6710057f, outAt.y), // the sea's surface
                        yaw = yaw, water = true });
            }

            // The log lists every spot found, in order, with a trailing comma.
            var sb = new StringBuilder();
            foreach (var s in _spots) sb.Append(s.name).Append(", ");
            Say("the ground: " + sb);
        }

        // Two tall boxes facing each other across a street 4 to 14 metres
        // wide, overlapping at least 16 metres along it, with room to stand
        // in the middle: the one nearest to near, facing down the street.
        private static bool FindAlley(IReadOnlyList<SwingCityBoxes.Box> boxes, Vector3 near,
                                      out Vector3 at, out float yaw, out float gap)
        {
            const float U = 6.76f;
            at = default; yaw = 0f; gap = 0f;
            float best = 1e9f;
            // Every ordered pair is tried, so each box is taken once as A on the low side and once
            // as B on the high side.
            for (int a = 0; a < boxes.Count; a++)
            {
                var A = boxes[a];
                // Both faces must be at least 15 m tall. Only A is held to the 300 m range.
                if (A.floorOnly || A.top / U < 15f) continue;
                if (Vector2.Distance(new Vector2(A.x / U, A.z / U), new Vector2(near.x, near.z)) > 300f) continue;
                for (int b = 0; b < boxes.Count; b++)
                {
                    if (b == a) continue;
                    var B = boxes[b];
                    if (B.floorOnly || B.top / U < 15f) continue;
                    // This is the gap from A's east face to B's west face. For example, 100 and
                    // 154 units give 8 m.
                    float gx = (B.MinX - A.MaxX) / U;
                    // This is how far the two boxes run side by side along z. It must be at least
                    // 16 m.
                    float oz = (Mathf.Min(A.MaxZ, B.MaxZ) - Mathf.Max(A.MinZ, B.MinZ)) / U;
                    if (gx >= 4f && gx <= 14f && oz >= 16f)     // a street east-west between them
                    {
                        Vector3 mid = new Vector3((A.MaxX + B.MinX) * .5f / U, 0,
                            (Mathf.Max(A.MinZ, B.MinZ) + Mathf.Min(A.MaxZ, B.MaxZ)) * .5f / U);
                        float dd = Vector2.Distance(new Vector2(mid.x, mid.z), new Vector2(near.x, near.z));
                        // The middle of the street must fit a walker, or the pair is passed over.
                        if (dd < best && !SwingCityBoxes.BlocksWalker(mid.x * U, mid.z * U, 0f, 3f))
                        { best = dd; at = mid; yaw = 0f; gap = gx; }
                    }
                    float gz = (B.MinZ - A.MaxZ) / U;
                    float ox = (Mathf.Min(A.MaxX, B.MaxX) - Mathf.Max(A.MinX, B.MinX)) / U;
                    if (gz >= 4f && gz <= 14f && ox >= 16f)     // another between them
                    {
                        Vector3 mid = new Vector3((Mathf.Max(A.MinX, B.MinX) + Mathf.Min(A.MaxX, B.MaxX)) * .5f / U,
                            0, (A.MaxZ + B.MinZ) * .5f / U);
                        float dd = Vector2.Distance(new Vector2(mid.x, mid.z), new Vector2(near.x, near.z));
                        if (dd < best && !SwingCityBoxes.BlocksWalker(mid.x * U, mid.z * U, 0f, 3f))
                        { best = dd; at = mid; yaw = 90f; gap = gz; }
                    }
                }
            }
            // The best distance only falls below its start when a pair was accepted.
            if (best > 1e8f) return false;
            at.y = Surface(at.x, at.z);
            return true;
        }

        // Asking a new form backs off a beat before it is taken, so the forms
        // panel can be navigated without a rebuild on every step.
        private void Want(string form)
        {
            if (form == _want) return;
            _want = form;
            _pickedFor = null;
            _pickAt = Time.unscaledTime + 0.6f;
        }

        private void StepPick()
        {
            // Nothing is picked while he is moving between spots.
            if (_move != Move.None) return;
            // A remake asked for by RemakeSoon, once its moment has come.
            if (_remakeAt > 0f && Time.unscaledTime > _remakeAt) { _remakeAt = -1f; SwingApexGiant.LabRemake(); }
            if (_want == null || _pickedFor == _want || Time.unscaledTime < _pickAt) return;
            // Mid-rebuild: wait for it to finish before asking again.
            if (SwingApexGiant.LabChanging) return;
            // A form already in place is marked as taken without a rebuild.
            if (SwingApexGiant.LabForm == _want) { _pickedFor = _want; return; }

            bool toWater = SwingApexGiant.LabWater(_want, out bool amb);
            bool hereWater = _spot >= 0 && _spot < _spots.Count && _spots[_spot].water;
            // An ambiguous form is taken wherever he stands.
            if (!amb && toWater != hereWater)
            {
                // A form that swims goes to the sea spot first, one that walks
                // back to dry land; with no such spot it is taken where he stands.
                int it = -1;
                for (int i = 0; i < _spots.Count; i++) if (_spots[i].water == toWater) { it = i; break; }
                // This returns without taking the form. The next step, once settled on the new
                // spot, takes it there.
                if (it >= 0) { GoTo(it); return; }              // the taking follows on the new spot
            }
            // A swimming form waits up to four seconds for him to be in the water.
            if (toWater && !amb && !SwingApexGiant.LabInWater(_want) && Time.unscaledTime < _pickAt + 4f)
                return;

            // With the villain's wheel worn, hand it back before changing form.
            if (!SwingApexGiant.LabInHand && SwingFinalVillain.On && SwingAbilityWheel.WornHere)
                SwingAbilityWheel.Hand("CHANGE FORM", out _);
            // This is marked before LabPick, so a failed pick is said once and not retried every
            // step.
            _pickedFor = _want;
            if (!SwingApexGiant.LabPick(_want)) Say("couldn't pick the " + _want);
        }

        // Asks for the form to be remade a moment from now.
        private void RemakeSoon() { _remakeAt = Time.unscaledTime + 0.80f; }


        // The people off PEOPLE: figures in a row ahead of the spot, facing
        // it, each on level open ground near the spot's own height; none at a
        // water spot. They are dropped when the spot changes.
        private void PostPeople()
        {
            ClearPeople();
            // Old figures are cleared first. No spot, or zero figures asked for, leaves none.
            if (_spot < 0 || _spot >= _spots.Count || _peopleN <= 0) return;
            Spot s = _spots[_spot];
            if (s.water) return;
            Vector3 fwd = Quaternion.Euler(0f, s.yaw, 0f) * Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float reach = 16f;
            // There are at most 12 tries, so fewer than asked may be posted when the ground is
            // poor.
            for (int i = 0, made = 0; made < _peopleN && i < 12; i++)
            {
                // The row is centred on the spot. For example, five figures stand at -6.4, -3.2,
                // 0, 3.2 and 6.4 m.
                float along = (made - (_peopleN - 1) * 0.5f) * 3.2f; // about three metres apart
                // Every other figure stands 2.5 m further out, so the row is staggered.
                Vector3 p = s.feet + fwd * (reach + (made % 2) * 2.5f) + side * along;
                p.y = Stand(p, s.feet.y + 1.5f);
                // A place is refused if its floor is more than 1.5 m off the spot's height, or if
                // a walker is blocked there.
                if (Mathf.Abs(p.y - s.feet.y) > 1.5f
                    || SwingCityBoxes.BlocksWalker(p.x * U, p.z * U, p.y * U, 2f))
                { reach += 1.5f; continue; }    // no floor there: a metre and a half further
                float at = s.yaw + 180f; // facing the animal
                // The outfit seed comes from the figure's position in the row. The same spot gives
                // the same outfits each time.
                var civ = SwingBystanders.Post(p, at, SwingBystanders.BystanderOutfit(31 + made * 7));
                if (civ != null)
                {
                    civ.mark = true;
                    // The three lists stay index-aligned. A figure that fails to post takes no
                    // slot.
                    _people.Add(civ); _peopleAt.Add(p); _peopleDown.Add(-1f); made++;
                }
            }
        }

        private void ClearPeople()
        {
            foreach (var c in _people) if (c != null) SwingBystanders.Unpost(c);
            _people.Clear(); _peopleAt.Clear(); _peopleDown.Clear();
        }

        // A figure not standing for four seconds is put back on its place
        // once neither where it is nor its place is seen, so the spot keeps
        // its crowd.
        private void StepPeople()
        {
            // This checks every half second of real time.
            if (_people.Count == 0 || Time.unscaledTime < _peopleCheck) return;
            _peopleCheck = Time.unscaledTime + 0.5f;
            for (int i = 0; i < _people.Count; i++)
            {
                var c = _people[i];
                bool up = c != null && !c.isDead && c.state == "stand";
                if (up) { _peopleDown[i] = -1f; continue; }
                // The down time is counted in game time. At the Lab's slower speeds a figure gets
                // longer to rise.
                if (_peopleDown[i] < 0f) _peopleDown[i] = Time.time;
                if (Time.time - _peopleDown[i] < 4f) continue; // rising its own way first
                // The figure's pos is in file units and is brought to metres here. A null figure
                // is judged by its place alone.
                if (SwingJobUnseen.Seen(c != null ? c.pos / U : _peopleAt[i])
                    || SwingJobUnseen.Seen(_peopleAt[i])) continue;
                Repost(i);
            }
        }

        private void Repost(int i)
        {
            var old = _people[i];
            if (old != null) SwingBystanders.Unpost(old);
            // With no current spot the figure faces yaw 0.
            Spot s = _spot >= 0 && _spot < _spots.Count ? _spots[_spot] : null;
            float at = s != null ? s.yaw + 180f : 0f;
            var civ = SwingBystanders.Post(_peopleAt[i], at,
                SwingBystanders.BystanderOutfit(31 + i * 7 + UnityEngine.Random.Range(0, 5)));
            if (civ != null) civ.mark = true;
            // The slot may become null if posting fails. StepPeople then treats it as down.
            _people[i] = civ; _peopleDown[i] = -1f;
        }

        // Puts him back on the spot he is on.
        private void ResetGround() { if (_spot >= 0) GoTo(_spot); }


        // The panel's own choices, kept between runs.
        private void LoadPrefs()
        {
            const string P = "swingLab.ui.";
            // The defaults here match the fields' initial values. A first run without saved prefs
            // looks as if nothing was loaded.
            _peopleN = PlayerPrefs.GetInt(P + "people", 5);
            _orbitAngle = PlayerPrefs.GetFloat(P + "orbit angle", 90f);
            _orbitHeight = PlayerPrefs.GetFloat(P + "orbit height", 12f);
            _orbitDist = PlayerPrefs.GetFloat(P + "orbit distance", 1.6f);
            for (int i = 0; i < Draws.Length; i++)
                _draw[i] = PlayerPrefs.GetInt(P + "draw " + Draws[i], 1) != 0;
        }

        private void SavePrefs()
        {
            const string P = "swingLab.ui.";
            PlayerPrefs.SetInt(P + "people", _peopleN);
            PlayerPrefs.SetFloat(P + "orbit angle", _orbitAngle);
            PlayerPrefs.SetFloat(P + "orbit height", _orbitHeight);
            PlayerPrefs.SetFloat(P + "orbit distance", _orbitDist);
            for (int i = 0; i < Draws.Length; i++)
                PlayerPrefs.SetInt(P + "draw " + Draws[i], _draw[i] ? 1 : 0);
            PlayerPrefs.Save();
        }

        // A dial's binding to a value by path: a type in this namespace, a
        // static member of it, then members, [keys] and [indices] down to a
        // number.
        public sealed partial class Binding
        {
            private readonly Type _type;
            private readonly string _first;
            private readonly Seg[] _segs;
            public readonly string path;

            private Binding(string path, Type type, string first, Seg[] segs)
            {
                this.path = path;
                _type = type;
                _first = first;
                _segs = segs;
            }

            public static Binding Parse(string path)
            {
                if (string.IsNullOrEmpty(path)) return null;
                int dot = path.IndexOf('.');
                if (dot <= 0) return null;
                // Only types in this namespace resolve. A path with no dot, or with an unknown
                // type, gives null.
                Type type = typeof(SwingAnimalLab).Assembly.GetType("Swing.UnityPort." + path.Substring(0, dot), false);
                if (type == null) return null;

                var segs = new List<Seg>(4);
                string first = null;
                int at = dot + 1, end = path.Length;
                while (at < end)
                {
                    char ch = path[at];
                    if (ch == '.') { at++; continue; }
                    if (ch == '[')
                    {
                        int close = path.IndexOf(']', at);
                        if (close < 0) return null;
                        string inside = path.Substring(at + 1, close - at - 1);
                        // Bracketed contents that parse as an integer are always an index, never a
                        // key.
                        if (int.TryParse(inside, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
                            segs.Add(new Seg { kind = 2, index = index });   // an index
                        else
                            segs.Add(new Seg { kind = 1, name = inside });   // a key
                        at = close + 1;
                    }
                    else
                    {
                        int stop = at;
                        while (stop < end && path[stop] != '.' && path[stop] != '[') stop++;
                        string word = path.Substring(at, stop - at);
                        // The first word after the type is the static member. Later words, [keys]
                        // and [indices] follow as segments. For example, "Foo.Bar.baz[2]" gives
                        // type Foo, first Bar, then baz and index 2.
                        if (first == null) first = word;
                        else segs.Add(new Seg { kind = 0, name = word });    // a member
                        at = stop;
                    }
                }
                // A path with nothing after the type's dot gives null.
                return first != null ? new Binding(path, type, first, segs.ToArray()) : null;
            }

            private static MemberInfo Member(Type t, string name, bool stat)
            {
                // The key separates static from instance lookups of the same name.
                string key = t.FullName + (stat ? "::" : ".") + name;
                if (_members.TryGetValue(key, out MemberInfo found)) return found;
                BindingFlags flags = BindingFlags.Public | (stat ? BindingFlags.Static : BindingFlags.Instance);
                MemberInfo member = t.GetField(name, flags);
                if (member == null) member = t.GetProperty(name, flags);
                // A missing member is cached too, as null, so it is not searched for again.
                _members[key] = member;
                return member;
            }

            private static bool Read(MemberInfo m, object on, out object v)
            {
                v = null;
                try
                {
                    if (m is FieldInfo f) { v = f.GetValue(on); return true; }
                    // Write-only and indexed properties cannot be read.
                    if (m is PropertyInfo p && p.GetGetMethod() != null && p.GetIndexParameters().Length == 0)
                    {
                        v = p.GetValue(on);
                        return true;
                    }
                }
                catch (Exception) { }
                return false;
            }

            private static bool Write(MemberInfo m, object on, float v)
            {
                try
                {
                    if (m is FieldInfo f)
                    {
                        // Readonly fields and constants are refused.
                        if (f.IsInitOnly || f.IsLiteral) return false;
                        f.SetValue(on, To(v, f.FieldType));
                        return true;
                    }
                    if (m is PropertyInfo p && p.GetSetMethod() != null)
                    {
                        p.SetValue(on, To(v, p.PropertyType));
                        return true;
                    }
                }
                catch (Exception) { }
                return false;
            }

            private static bool Writable(MemberInfo m)
            {
                if (m is FieldInfo f) return !f.IsInitOnly && !f.IsLiteral && Numeric(f.FieldType);
                return m is PropertyInfo p && p.GetSetMethod() != null && Numeric(p.PropertyType);
            }

            private static bool Numeric(Type t)
                => t == typeof(float) || t == typeof(int) || t == typeof(bool) || t == typeof(double);

            private static object To(float v, Type t)
            {
                if (t == typeof(float)) return v;
                // An int rounds to the nearest value, and a bool is true from 0.5 up. For example,
                // 2.5 becomes 2 and 0.4 becomes false.
                if (t == typeof(int)) return Mathf.RoundToInt(v);
                if (t == typeof(bool)) return v >= 0.5f;
                if (t == typeof(double)) return (double)v;
                return null;
            }

            private static bool From(object o, out float v)
            {
                switch (o)
                {
                    case float f: v = f; return true;
                    case int i: v = i; return true;
                    case bool b: v = b ? 1f : 0f; return true;
                    case double d: v = (float)d; return true;
                    default: v = 0f; return false;
                }
            }

            // Down to the object holding the last segment; stat when the
            // path is the static member alone.
            private bool Walk(out object holder, out bool stat)
            {
                holder = null;
                stat = true;
                MemberInfo root = Member(_type, _first, true);
                if (root == null) return false;
                // For a static member alone the holder stays null. Get reads the root directly in
                // that case.
                if (_segs.Length == 0) return true;
                if (!Read(root, null, out object cur) || cur == null) return false;
                stat = false;
                for (int i = 0; i < _segs.Length - 1; i++)
                    if (!Step(cur, _segs[i], out cur) || cur == null) return false;
                holder = cur;
                return true;
            }

            private static bool Step(object cur, Seg s, out object next)
            {
                next = null;
                switch (s.kind)
                {
                    case 0: // a member
                        MemberInfo m = Member(cur.GetType(), s.name, false);
                        return m != null && Read(m, cur, out next);
                    case 1: // a key
                        // A key only matches a non-generic IDictionary holding it as a string.
                        if (cur is IDictionary map && map.Contains(s.name))
                        {
                            next = map[s.name];
                            return true;
                        }
                        return false;
                    default: // an index
                        if (cur is IList list && s.index >= 0 && s.index < list.Count)
                        {
                            next = list[s.index];
                            return true;
                        }
                        return false;
                }
            }

            public bool Get(out float v)
            {
                v = 0f;
                if (!Walk(out object holder, out _)) return false;
                if (_segs.Length == 0)
                    return Read(Member(_type, _first, true), null, out object value) && From(value, out v);
                return Step(holder, _segs[_segs.Length - 1], out object last) && From(last, out v);
            }
        }
    }
}
