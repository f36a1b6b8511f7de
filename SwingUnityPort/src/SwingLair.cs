using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The lair after the trap. <see cref="enter"/> takes the trap's held black over: the trap's
    /// result picks the lair (the colonel's station when the military took him, else the Shark
    /// Man's base), the set is stood from its dressing, the lair's card is shown, the man puts his
    /// case and asks, and his answer is kept. He leaves by the lair's own ways (the sub from the
    /// pen; the drop pod, the Starfighter or the dive hatch from the station) and the set stays
    /// standing, for as long as a story game holds the card, for what reads it (SwingStoryLair).
    /// </summary>
    public sealed class SwingLair : MonoBehaviour
    {
        const string LairKey = "swing.story.lair", AnswerKey = "swing.story.lair.answer";
        // The site the morality books the lair's answer under (swing.story.paid.lair).
        const string Site = "lair";
        // The value the card writes for the Shark Man's base; the colonel's is 3 (SwingStoryLair.Who).
        const int Colonels = 3, Sharks = 1;

        // Where the sets stand (chosen): the station in space (over 3050 m) and out of the
        // warship's zone (1700 m round it); the base on a levelled bed seaward of the old pier,
        // its floor 10 m under the sea and its way out no deeper than the sub takes him (18 m),
        // both above the water's reset for anything under the lowest floor (-22.07 m).
        static readonly Vector3 StationOff = new Vector3(0f, -600f, 1900f);
        const float BaseOut = 900f, BaseDepth = 10.9f, PitDeeper = 9f;
        // The set's hooks are stepped while the camera is this near its middle (chosen).
        const float StepReach = 150f;
        // The pod's and the posts' reach, across the floor (the closet spot's own).
        const float Reach = 2.2f;
        // He has left when he stands this far past the set's sphere (chosen).
        const float Away = 60f;

        enum Phase { Off, Card, Case, Ask, After, Free }

        static SwingLair _it;
        static SwingLairSet _set;
        static Phase _phase;
        static bool _over;

        readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingChoice.Neutral, RightColour = SwingChoice.Neutral };
        readonly Dictionary<SwingLairSet.Post, int> _said = new Dictionary<SwingLairSet.Post, int>();
        SwingCutscene _film, _podFilm;
        SwingLairPod _pod;
        SwingActor _man;
        SwingPlayerMotor _motor;
        SwingInput _input;
        float _clock;
        bool _penned, _wasIn;

        /// <summary>The set standing, or null.</summary>
        internal static SwingLairSet Set => _set;
        /// <summary>The chapter is played out: he answered and left by the lair's way, back in the world.</summary>
        public static bool Over => _over;
        /// <summary>He stands at the station's drop pod: Y is the lair's.</summary>
        internal static bool AtPod => _it != null && _it._pod != null && _it._pod.Ready && _it.Near(_set.W(SwingLairPod.Foot));

        /// <summary>What the lair wants of him now, for the story's line.</summary>
        public static string Objective
        {
            get
            {
                if (_set == null || _phase != Phase.Free) return null;
                return _set.dress.exitVerb;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _set = null; _phase = Phase.Off; _over = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingLair") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingLair>();
            // On a load the set is stood before he is put back, so a save inside it comes home to it.
            SwingSaveGame.Loaded -= Keep;
            SwingSaveGame.Loaded += Keep;
        }

        void Awake() { useGUILayout = false; }

        static void Log(string s) { Debug.Log("[SWING] lair · " + s); }

        // ---------------------------------------------------------------- the entry

        /// <summary>
        /// The lair's chapter: the trap's held black is taken over by the lair's card, under which
        /// the trap is struck and the set stood, and then the man's case plays. A slot that already
        /// holds the answer goes straight to the way out.
        /// </summary>
        public static void enter()
        {
            if (_it == null) Boot();
            _over = false;
            bool colonel = SwingStoryTrap.Military;
            if (PlayerPrefs.GetInt(LairKey, 0) != 0 && PlayerPrefs.GetInt(AnswerKey, 0) != 0)
            {
                Stand(SwingStoryLair.Who == Colonels);
                _phase = Phase.Free;
                if (SwingStoryLair.ComeHome(_it.Motor())) _it.Look(_set.homeYaw);
                Log("his answer's kept: " + _set.dress.exitVerb.ToLowerInvariant());
                return;
            }
            var d = Dress(colonel);
            _phase = Phase.Card;
            Log("the trap's black handed over: " + (colonel ? "the military took him to the colonel's station" : "his men took him to the Shark Man's base"));
            SwingTitleCard.Cut(d.man, colonel ? "THE STATION" : "THE BASE", d.name.ToUpperInvariant(), () =>
            {
                SwingStoryTrap.Strike();
                Stand(colonel, d);
                PlayerPrefs.SetInt(LairKey, colonel ? Colonels : Sharks);
                PlayerPrefs.Save();
                var m = _it.Motor();
                if (m != null) SwingStoryLair.Put(m, _set.W(_set.meeting), _set.meetingYaw);
                _it.Look(_set.meetingYaw);
                Log("the card: " + d.man + " · " + (colonel ? "THE STATION" : "THE BASE") + " (" + LairKey + " " + (colonel ? Colonels : Sharks) + ")");
            });
        }

        static SwingLairDress Dress(bool colonel) =>
            colonel ? SwingStoryLairStation.Dress() : SwingStoryLairSea.Dress(SwingStoryTrap.PartnerWay());

        /// <summary>Stands the set a story game's card names, or strikes it when none does.</summary>
        static void Keep()
        {
            bool want = SwingSaveGame.InStory && SwingStoryLair.CardSeen;
            if (want && _set == null) Stand(SwingStoryLair.Who == Colonels);
            else if (!want && _set != null) Strike();
        }

        // ---------------------------------------------------------------- the set

        static void Stand(bool colonel, SwingLairDress d = null)
        {
            if (_set != null && _set.sea == !colonel) return;
            if (_set != null) Strike();
            d = d ?? Dress(colonel);
            Vector3 c = colonel ? SwingSpace.Ship + StationOff : BaseAt();
            var root = new GameObject("~Story · the lair (" + d.name + ")").transform;
            root.position = c;
            var s = new SwingLairSet { root = root, centre = c, dress = d, sea = d.sea, floorY = c.y };
            float half = SwingStoryLairHouse.Y1 * 0.5f;
            s.middle = s.W(SwingStoryLairHouse.Middle + Vector3.up * half);
            s.radius = new Vector3((SwingStoryLairHouse.X1 - SwingStoryLairHouse.X0) * 0.5f, half,
                (SwingStoryLairHouse.Z1 - SwingStoryLairHouse.Z0) * 0.5f).magnitude;
            Marks(s);
            House(s);
            Posts(s);
            if (s.sea)
            {
                // The bed levelled round the pad and dug out under the pen's way to the sea.
                var mid = s.W(SwingStoryLairHouse.Middle);
                var rooms = new Bounds();
                rooms.SetMinMax(s.W(new Vector3(SwingStoryLairHouse.X0, SwingStoryLairHouse.Y0, SwingStoryLairHouse.Z0)),
                    s.W(new Vector3(SwingStoryLairHouse.X1, SwingStoryLairHouse.Y1, SwingStoryLairHouse.Z1)));
                SwingOpenSea.Base(new Vector2(mid.x, mid.z), BaseDepth, 56f, 30f, rooms);
                var p0 = s.W(new Vector3(-8.6f, 0f, -22.5f)); var p1 = s.W(new Vector3(43.5f, 0f, -11.5f));
                SwingOpenSea.BasePit(new Vector2(p0.x, p0.z), new Vector2(p1.x, p1.z), BaseDepth + PitDeeper, 3f);
            }
            d.outside?.Invoke(s, root);
            root.gameObject.AddComponent<SwingStoryLairAir>();
            _set = s;
            _it._clock = 0f;
            _it._penned = false;
            _it._pod = root.GetComponentInChildren<SwingLairPod>();
            if (!s.sea)
            {
                // The hangar's bay, on the deck south of the house: the Starfighter's berth, her
                // nose out to space and her pilot (off her left wing) on the line from the door.
                var bay = new GameObject("The hangar's bay").AddComponent<SwingSpaceplaneBay>();
                bay.transform.SetParent(root, false);
                bay.transform.localPosition = new Vector3(-19.5f, 0f, -62f);
                bay.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                SwingSpaceplane.Berth(root, bay.transform.position, bay.transform.rotation, bay);
            }
            Log("the set stood: " + (colonel ? "the colonel's station" : "the Shark Man's base") + " at " + c.ToString("0")
                + ", " + s.posts.Count + " posts, its way out " + d.exitVerb.ToLowerInvariant());
        }

        static void Strike()
        {
            var it = _it;
            if (it._film != null) { var f = it._film; it._film = null; f.Stop(false); }
            if (it._podFilm != null) { var f = it._podFilm; it._podFilm = null; f.Stop(false); }
            if (_set.sea) { SwingOpenSea.NoBase(); SwingSub.Pen(null, 0f); }
            else SwingSpaceplane.Berth(null, Vector3.zero, Quaternion.identity);
            if (_set.root != null) Destroy(_set.root.gameObject);
            _set = null;
            it._pod = null;
            it._man = null;
            it._said.Clear();
            _phase = Phase.Off;
            Log("the set struck");
        }

        // Seaward of the old pier, the way the pier runs out from the city's middle.
        static Vector3 BaseAt()
        {
            Vector3 pier = SwingSub.OldPierFeet(out var feet) ? feet : new Vector3(0f, 0f, -1500f);   // chosen, with no pier
            var outward = new Vector3(pier.x, 0f, pier.z);
            outward = outward.sqrMagnitude > 1f ? outward.normalized : Vector3.back;
            var site = new Vector3(pier.x, 0f, pier.z) + outward * BaseOut;
            // The sand stands 0.9 m under the floor (the sea dressing's SandY).
            var c = site - SwingStoryLairHouse.Middle;
            c.y = SwingOpenSea.SeaLevel - BaseDepth + 0.9f;
            return c;
        }

        static void Marks(SwingLairSet s)
        {
            var d = s.dress;
            s.manMark = new Vector3(-10f, 0f, 6.5f); s.manYaw = 180f;
            s.meeting = new Vector3(-10f, 0f, 3.5f); s.meetingYaw = 0f;
            s.twoEye = s.W(new Vector3(-6.2f, 1.7f, 5.2f)); s.twoLook = s.W(new Vector3(-10f, 1.5f, 5f));
            s.wideEye = s.W(new Vector3(-10.6f, 1.8f, 1.6f)); s.wideLook = s.W(s.manMark + Vector3.up * 1.6f);
            s.stand = new Vector3(-10f, 0f, -5f); s.standYaw = 0f;
            // Home: his mark by the pool, facing it: at the pen's edge, the sub's hatch in his reach;
            // in the station the pod ahead of him and the dive hatch at his back.
            s.home = s.sea ? new Vector3(2f, 0f, -13.6f) : new Vector3(1f, 0f, -11f); s.homeYaw = 180f;
            s.exit = s.sea ? new Vector3(-1f, 0f, -13.3f) : new Vector3(-10f, 0f, -60f);
            s.exitVerb = d.exitVerb; s.exitTitle = d.exitTitle;
        }

        // The house: its floor round the pool, the roof, glass at both ends, the walls, lamps and
        // the dressing's pictures and plants; under the sea a basement over the pen's way out and
        // the pen's water, in space the hangar deck and the dive hatch.
        static void House(SwingLairSet s)
        {
            var d = s.dress; var r = s.root;
            float x0 = SwingStoryLairHouse.X0, x1 = SwingStoryLairHouse.X1, z0 = SwingStoryLairHouse.Z0, z1 = SwingStoryLairHouse.Z1;
            float top = SwingStoryLairHouse.Y1;
            // The pool's hole: the pod's (x -3..5), or the pen's, long enough for the sub along x.
            float hx0 = s.sea ? -5f : -3f, hx1 = s.sea ? 7f : 5f, hz0 = -19.5f, hz1 = -14.5f;
            var floor = SwingLairKit.Tile(d.floor, (x1 - x0) / 4f, (z1 - z0) / 4f);
            SwingLairKit.Span(r, x0, x1, -0.3f, 0f, hz1, z1, floor, true, "Floor");
            SwingLairKit.Span(r, x0, x1, -0.3f, 0f, z0, hz0, floor, true, "Floor");
            SwingLairKit.Span(r, x0, hx0, -0.3f, 0f, hz0, hz1, floor, true, "Floor");
            SwingLairKit.Span(r, hx1, x1, -0.3f, 0f, hz0, hz1, floor, true, "Floor");
            SwingLairKit.Span(r, x0 - 0.3f, x1 + 0.3f, top, top + 0.3f, z0 - 0.3f, z1 + 0.3f, d.shell, true, "Roof");
            var glass = SwingLairKit.Glass("Glass", d.glassTint);
            SwingLairKit.Wall(r, true, x0, x1, z1, z1 + 0.3f, 0f, top, glass, "Glass");
            // In space the south end has the hangar's door in it.
            if (s.sea) SwingLairKit.Wall(r, true, x0, x1, z0 - 0.3f, z0, 0f, top, glass, "Glass");
            else SwingLairKit.Wall(r, true, x0, x1, z0 - 0.3f, z0, 0f, top, d.wall, "Wall", new Vector4(-12f, -8f, 0f, 2.6f));
            SwingLairKit.Wall(r, false, z0, z1, x0 - 0.3f, x0, 0f, top, d.wall, "Wall");
            SwingLairKit.Wall(r, false, z0, z1, x1, x1 + 0.3f, 0f, top, d.wall, "Wall");
            foreach (float z in new[] { 5f, -10f, -25f, -40f })
                SwingLairKit.Point(r, new Vector3(-10f, top - 1.5f, z), d.warm, 1.2f * d.gain, 16f, "Hall");
            SwingLairKit.Quiet(SwingLairKit.Span(r, x0, x1, top - 0.08f, top, z1 - 0.4f, z1 - 0.3f, d.strip, false, "Cove"));
            if (d.art != null)
                for (int i = 0; i < d.art.Length && i < 3; i++)
                    SwingLairKit.Canvas(r, new Vector3(x1 - 0.05f, 2.2f, -4f - i * 12f), Vector3.left, 2.4f, 1.6f, d.art[i], d.frame);
            SwingLairKit.Plant(r, new Vector3(x0 + 1.2f, 0f, z1 - 1.2f), 1.8f, d.leaf, d.pot, 3);
            SwingLairKit.Plant(r, new Vector3(x1 - 1.2f, 0f, z1 - 1.2f), 1.6f, d.leaf, d.pot, 7);
            if (s.sea)
            {
                float y0 = SwingStoryLairHouse.Y0;
                SwingLairKit.Span(r, x0, x1, y0, -0.3f, hz1, z1, d.keel, true, "Basement");
                SwingLairKit.Span(r, x0, x1, y0, -0.3f, z0, hz0, d.keel, true, "Basement");
                SwingLairKit.Span(r, x0, hx0, y0, -0.3f, hz0, hz1, d.keel, true, "Basement");
                SwingLairKit.Span(r, hx1, x1, y0, -0.3f, hz0, hz1, d.keel, true, "Basement");
                SwingLairKit.Quiet(SwingLairKit.Box(r, new Vector3((hx0 + hx1) * 0.5f, PenFace, (hz0 + hz1) * 0.5f),
                    new Vector3(hx1 - hx0, 0.02f, hz1 - hz0), d.poolTop, false, 0f, "The pen's water"));
            }
            else
            {
                SwingLairKit.Span(r, -26f, 6f, -0.3f, 0f, -95f, z0 - 0.3f, d.keel, true, "Hangar deck");
                // The dive hatch in the floor, at his back on his home mark: a hole with a lit rim.
                var hatch = new Vector3(1f, 0f, -9.2f);
                SwingLairKit.Quiet(SwingLairKit.Box(r, hatch + Vector3.up * 0.01f, new Vector3(1.5f, 0.02f, 1.5f), d.lamp, false, 0f, "Dive hatch rim"));
                SwingLairKit.Quiet(SwingLairKit.Box(r, hatch + Vector3.up * 0.02f, new Vector3(1.2f, 0.02f, 1.2f), d.shellDark, false, 0f, "Dive hatch"));
                SwingSpaceHatch.Build(r, hatch, Vector3.down);
            }
        }

        // The pen's water face, under the floor (chosen).
        const float PenFace = -0.5f;

        // The dressing's people along the two side walls, facing in, and the man at his mark.
        static void Posts(SwingLairSet s)
        {
            var d = s.dress;
            for (int i = 0; d.people != null && i < d.people.Length; i++)
            {
                var p = d.people[i];
                bool west = i % 2 == 0;
                var at = new Vector3(west ? SwingStoryLairHouse.X0 + 2.5f : SwingStoryLairHouse.X1 - 2.5f, 0f, 4f - (i / 2) * 8.5f);
                s.posts.Add(new SwingLairSet.Post { who = p.who, look = p.look, headgear = p.headgear, at = s.W(at),
                    yaw = west ? 90f : -90f, lines = p.lines, rifle = p.rifle, voice = p.voice, skin = p.skin, colour = p.colour });
            }
            s.posts.Add(new SwingLairSet.Post { who = d.man, look = d.manLook, headgear = d.manHeadgear, facialHair = d.manFacialHair,
                medals = d.manMedals, at = s.W(s.manMark), yaw = s.manYaw, lines = d.after, voice = d.manVoice,
                skin = d.manSkin, colour = d.manColour, colonel = !d.sea });
            var him = _it.Motor();
            foreach (var post in s.posts)
            {
                var look = SwingCharacterSkin.Default();
                look.outfitPreset = post.look; look.headgear = post.headgear; look.facialHair = post.facialHair;
                look.medals = post.medals; look.skinColor = post.skin; look.clothingColor = post.colour;
                look.parts.Clear();
                SwingActor a;
                try { a = SwingActor.Create("Lair · " + post.who, look, post.at, post.yaw); }
                catch (Exception e) { Debug.LogException(e); continue; }
                a.transform.SetParent(s.root, true);
                a.keepHeight = true;
                if (post.rifle)
                {
                    var gun = SwingLairKit.Rifle(a.transform, d.trim, d.leather);
                    gun.localPosition = new Vector3(0.12f, 1.25f, -0.16f);
                    gun.localRotation = Quaternion.Euler(-60f, 0f, 0f);
                }
                if (post.greets && him != null) a.LookAt(him.transform, 0.4f, 75f);
                if (post.who == d.man) _it._man = a;
            }
        }

        // The sub in the pen, once she is built: her berth, down the shaft under the basement,
        // east along the pit and up out of it to the open sea.
        void Pen()
        {
            var s = _set;
            var b = SwingStoryLairHouse.PenBerth;
            var pen = new SwingSub.PenBerth
            {
                wayOut = new[] { s.W(b), s.W(new Vector3(b.x, -7.5f, b.z)), s.W(new Vector3(20f, -7.5f, -17f)),
                    s.W(new Vector3(43f, -7.5f, -17f)), s.W(new Vector3(60f, -3f, -17f)) },
                faceY = s.W(Vector3.up * PenFace).y,
                outAt = s.W(new Vector3(-1f, 0f, -13.3f)),
                keelMin = s.W(new Vector3(-8.6f, SwingStoryLairHouse.Y0, -22.5f)),
                keelMax = s.W(new Vector3(SwingStoryLairHouse.X1, 0f, -11.5f)),
                shaftMin = s.W(new Vector3(-5f, SwingStoryLairHouse.Y0, -19.5f)),
                shaftMax = s.W(new Vector3(7f, 0f, -14.5f)),
                edgeEye = s.W(new Vector3(-3.5f, 1.7f, -12.8f)),
                pitEye = s.W(new Vector3(16f, -2f, -25f)),
                pitLook = s.W(new Vector3(12f, -7f, -17f)),
            };
            SwingSub.Pen(pen, 90f);
            _penned = true;
            Log("the sub in the pen at " + pen.wayOut[0].ToString("0"));
        }

        // ---------------------------------------------------------------- the case and the answer

        Func<Vector3> OnMan => () => _man != null ? _man.Head : _set.wideLook;

        void PlayCase()
        {
            var s = _set; var d = s.dress;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            cues.Add(new SwingCutscene.Cue { at = 0f, note = "he wakes", act = () => { s.wake?.Invoke(); s.overhead?.Invoke(6f); } });
            float t = 0.6f;
            for (int i = 0; d.lines != null && i < d.lines.Length; i++)
            {
                string clip = d.clips != null && i < d.clips.Length ? d.clips[i] : SwingLairKit.Take(d.manVoice, d.lines[i]);
                SwingJobs.FilmSay(cues, lines, t, clip, d.man, d.lines[i], d.ink, out float len);
                float from = i == 0 ? 0f : t;
                shots.Add(SwingJobs.FilmShot(from, t + len + 0.4f - from, i % 2 == 0 ? s.wideEye : s.twoEye, s.wideLook, i % 2 == 0 ? 38f : 44f,
                    "HIS CASE " + (i + 1), OnMan));
                if (i == 1) cues.Add(new SwingCutscene.Cue { at = t, note = "past the glass", act = () => s.windowPass?.Invoke(s.wideEye, s.W(new Vector3(-10f, 2f, 12f)), 4f) });
                t += len + 0.4f;
            }
            _phase = Phase.Case;
            _film = SwingCutscene.Play(d.film + ": his case", shots, cues, lines, OnMan, PlayAsk).Fades(0.6f, 0.01f);
            Log("the case: " + d.man + ", " + (d.lines != null ? d.lines.Length : 0) + " speeches");
        }

        string Yes => _set.dress.sea ? "YES, BOSS." : "YES, SIR.";
        const string No = "NOT FOR YOU.";

        void PlayAsk()
        {
            _film = null;
            if (_set == null) return;
            var s = _set;
            var shots = new List<SwingCutscene.Shot> { SwingJobs.FilmShot(0f, 2f, s.twoEye, s.twoLook, 44f, "YES OR NO", OnMan) };
            var cues = new List<SwingCutscene.Cue> { new SwingCutscene.Cue { at = 0.2f, act = () => _choice.Begin() } };
            _phase = Phase.Ask;
            _film = SwingCutscene.Play(s.dress.film + ": his answer", shots, cues, null, OnMan, Answered)
                .Fades(0.01f, 0.01f).WaitAt(0.5f, () => _choice.Picked != 0);
            _film.noSkip = true;
        }

        void Answered()
        {
            _film = null;
            // With no pick, it counts as no.
            bool yes = _choice.Picked == 1;
            _choice.Close();
            if (_set == null) return;
            bool colonel = !_set.sea;
            PlayerPrefs.SetInt(AnswerKey, yes ? 1 : 2);
            string reply = yes ? (colonel ? "\"Yes, sir.\"" : "\"Yes, boss.\"") : "\"Not for you.\"";
            string to = colonel ? " to the colonel" : " to the Shark Man";
            if (yes) SwingMorality.Pledge(!colonel, reply + to, Site);
            else SwingMorality.Choice(!colonel, SwingMorality.Weight.Step, reply + to, Site);
            PlayerPrefs.Save();
            Log("his answer: " + reply + to + " (" + AnswerKey + " " + (yes ? 1 : 2) + ")");
            PlayAfter(yes ? Yes : No);
        }

        void PlayAfter(string reply)
        {
            var s = _set; var d = s.dress;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            lines.Add(new SwingCutscene.Line { at = 0.15f, len = 1.6f, who = "YOU", text = reply, colour = SwingUI.Ink });
            shots.Add(SwingJobs.FilmShot(0f, 1.9f, s.twoEye, s.twoLook, 44f, "HE SAYS", OnMan));
            float t = 1.9f;
            for (int i = 0; d.after != null && i < d.after.Length; i++)
            {
                SwingJobs.FilmSay(cues, lines, t, SwingLairKit.Take(d.manVoice, d.after[i]), d.man, d.after[i], d.ink, out float len);
                shots.Add(SwingJobs.FilmShot(t, len + 0.4f, s.wideEye, s.wideLook, 38f, "AFTER " + (i + 1), OnMan));
                t += len + 0.4f;
            }
            _phase = Phase.After;
            _film = SwingCutscene.Play(d.film + ": after", shots, cues, lines, OnMan, Freed).Fades(0.01f, 0.4f);
        }

        void Freed()
        {
            _film = null;
            if (_set == null) return;
            _phase = Phase.Free;
            SwingSaveGame.Checkpoint();
            Log("free in the lair: " + _set.dress.exitVerb.ToLowerInvariant() + " (" + _set.dress.exitTitle.ToLowerInvariant() + ")");
        }

        // ---------------------------------------------------------------- while it stands

        SwingPlayerMotor Motor()
        {
            if (_motor == null)
            {
                _motor = FindAnyObjectByType<SwingPlayerMotor>();
                _input = _motor != null ? _motor.GetComponent<SwingInput>() : null;
            }
            return _motor;
        }

        void Look(float yaw)
        {
            var rig = FindFirstObjectByType<SwingCameraRig>();
            if (rig != null) rig.SnapLook(yaw, 0f);
        }

        bool Near(Vector3 at)
        {
            var m = Motor();
            if (m == null) return false;
            Vector3 d = at - m.transform.position;
            float up = d.y;
            d.y = 0f;
            return d.magnitude < Reach && Mathf.Abs(up) < 1.5f;
        }

        void Update()
        {
            if (SwingHomeScreen.Active) return;
            Keep();
            var s = _set;
            if (s == null) return;
            float dt = Time.deltaTime;
            _clock += dt;
            var cam = Camera.main;
            Vector3 lens = cam != null ? cam.transform.position : s.middle;
            if ((lens - s.middle).sqrMagnitude < StepReach * StepReach) s.step?.Invoke(dt, _clock);
            bool awake = _phase != Phase.Card && SwingStoryLair.Holds(lens);
            s.speech = Mathf.MoveTowards(s.speech, SwingSubtitle.Up ? 1f : 0f, dt * 2f);
            s.sound?.Invoke(lens, awake);
            if (awake && !_wasIn) s.wake?.Invoke();
            _wasIn = awake;
            if (s.sea && !_penned && SwingSub.Built) Pen();
            if (_phase == Phase.Card && !SwingTitleCard.Up) PlayCase();
            if (_phase == Phase.Ask && _choice.Open) _choice.Step();
            if (_podFilm != null && _pod != null) _pod.Play(_podFilm.Now);
            if (_phase == Phase.Off || _phase == Phase.Free)
            {
                Talk();
                Pod();
            }
            if (_phase == Phase.Free && Gone())
            {
                _phase = Phase.Off;
                _over = true;
                Log("back in the world at " + Motor().transform.position.ToString("0") + ": the lair's chapter is over");
            }
        }

        void OnGUI()
        {
            if (_phase == Phase.Ask && _choice.Open && _set != null)
            {
                GUI.depth = -62;
                _choice.Draw(Screen.height * 0.62f, Yes, No, 1f);
            }
        }

        // A post he stands by says its next line when Y is pressed.
        void Talk()
        {
            if (SwingCutscene.Playing || !SwingStoryLair.OwnsY || _input == null) return;
            var m = Motor();
            SwingLairSet.Post near = null;
            foreach (var p in _set.posts)
                if ((p.at - m.transform.position).sqrMagnitude < Reach * Reach) { near = p; break; }
            if (near == null || near.lines == null || near.lines.Length == 0) return;
            SwingHud.Prompt(SwingAsk.Interact("TALK"), SwingHud.Pri.Interact);
            if (!_input.InteractPressed) return;
            _input.ConsumeInteract();
            _said.TryGetValue(near, out int k);
            string line = near.lines[k % near.lines.Length];
            _said[near] = k + 1;
            SwingJobs.Speak(SwingLairKit.Take(near.voice, line), near.who, line);
        }

        // The station's drop pod: Y at its foot walks him in, its film drops it, and the fall
        // takes him down over the sea to the waterfront.
        void Pod()
        {
            if (!AtPod || SwingCutscene.Playing || _input == null) return;
            SwingHud.Prompt(SwingAsk.Interact("TAKE THE POD DOWN"), SwingHud.Pri.Interact);
            if (!_input.InteractPressed) return;
            _input.ConsumeInteract();
            SwingLairPod.Walk(_set.W, out _, out _, out Vector3 into);
            SwingStoryLair.Put(Motor(), into, 180f);
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            _pod.Shots(_set.W, shots, cues);
            _pod.Play(0f);
            _podFilm = SwingCutscene.Play("the drop pod", shots, cues, null, () => _pod.Middle, PodDropped).Fades(0.3f, 0.01f);
            Log("into the drop pod");
        }

        void PodDropped()
        {
            _podFilm = null;
            if (_pod == null) return;
            SwingLairPodFall.Begin(Motor(), _pod.Middle, _pod.Body);
            _pod.Play(-1f);
        }

        // He is back in the world: well away from the set, on his feet, and nothing carrying him.
        bool Gone()
        {
            var m = Motor();
            if (m == null || !m.Grounded || SwingCutscene.Playing || SwingSpaceplane.Riding || SwingSpaceDive.On) return false;
            if (SwingSub.AtHelm || SwingSub.Built && !SwingSub.FreeForJob) return false;
            if (FindAnyObjectByType<SwingLairPodFall>() != null) return false;
            return (m.transform.position - _set.middle).magnitude > _set.radius + Away;
        }
    }
}
