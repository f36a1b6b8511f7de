/*
 * Declares the nested state records, enums and fixed data the gala job works from: actor and
 * opponent wrappers, guest specs, dialogue lines, glass panes and staging slots. Most clue data
 * comes in groups of three, and each line bank lists its three variants in the same order as one
 * group of VNotes or HNotes, so one index picks both a note and the line that backs it. A few
 * static helpers build geometry through SwingLairKit. Two MonoBehaviours sit outside the partial
 * class. SwingJobGalaPilot forwards frame and physics ticks to the gala, and SwingJobGalaTalker
 * exposes a person to the interaction system through delegates the gala fills in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingJobGala : MonoBehaviour {
        /// <summary>
        /// Off is the default value, so a fresh field of this type starts at Off; Passed and Failed
        /// are the two ending values.
        /// </summary>
        private enum Phase { Off, Film, Find, Talk, Guard, Walk, Glass, Ship, Board, Away, Run, Lair, Passed, Failed }

        private static readonly Vector3 BoardFrom = new Vector3(0, 0, 6.5999994f);

        private static readonly Vector3 BoardRail = new Vector3(0, 0, 9.98f);

        /// <summary>
        /// Bounds takes a centre and a full size, so the cabin spans x -0.8 to 0.8, y -0.955 to
        /// 0.695 and z -1.48 to 1.72; DoorIn falls inside this box.
        /// </summary>
        private static readonly Bounds Cabin = new Bounds(new Vector3(0, -0.13f, 0.12f), new Vector3(1.6f, 1.65f, 3.2f));

        /// <summary>
        /// Mutable state kept for one SwingActor: behaviour flags, two time fields, two progress
        /// values, a post position and the endpoints of a step; ManLook reads this actor's Head
        /// when there is no player motor.
        /// </summary>
        private sealed class Man {
            public SwingActor a;
            public bool hot;
            public bool grabs;
            public bool holds;
            public bool aimed;
            public bool detail;
            public Kind kind;
            public bool viaShip;
            public bool stepping;
            public bool watching;
            public float fireAt;
            public float retargetAt;
            public float liftT;
            public float stepT;
            public Vector3 post;
            public Vector3 stepFrom, stepTo;
        }

        /// <summary>
        /// Pairs a SwingOpponent with its Kind; down is a plain flag on the record.
        /// </summary>
        private sealed class Gunman {
            public SwingOpponent o;
            public Kind kind;
            public bool down;
        }

        /// <summary>
        /// Describes one guest before it is spawned: look, placement and facing, role, gender flag,
        /// what kind of thing they say, and an optional fixed line split into clip, speaker and
        /// text.
        /// </summary>
        private sealed class Spec {
            public string name;
            public SwingCharacterSkinData look;
            public Vector3 at, faces;
            public Role role;
            public bool woman;
            /// <summary>
            /// Both start at -1, which is no valid array index, so any code using them as an index
            /// has to assign or check them first.
            /// </summary>
            public int cand = -1, note = -1;
            public Says says;
            public string clip, who, text;
        }

        /// <summary>
        /// Links a spawned actor to the Spec it was built from; talked is a count, while accused
        /// and off are separate flags.
        /// </summary>
        private sealed class Folk {
            public SwingActor a;
            public Spec s;
            public int talked; public bool accused, off;
        }

        /// <summary>
        /// One spoken line: a clip id, the speaker label shown with it, and the subtitle text, set
        /// in that order by the constructor.
        /// </summary>
        private struct Line { public string clip, who, text; public Line(string c, string w, string t) { clip = c; who = w; text = t; } }

        /// <summary>
        /// A glass pane's transform with the normal it was given; door panes are flagged so they
        /// can be told apart from fixed ones.
        /// </summary>
        private sealed class Pane {
            public Transform t;
            public Vector3 n;
            public bool doors;
        }

        /// <summary>
        /// A staging point: where to stand, a second position to go with it, and a point to face.
        /// </summary>
        private struct Slot {
            public Vector3 at;
            public Vector3 with;
            public Vector3 faces;
        }

        private enum LairStage { Off, Deck, Pen, Handover, Done }

        /// <summary>
        /// Three ids and three lines, the same count, listed in matching order.
        /// </summary>
        private static readonly string[] NoIds = { "job_gala_guest_no_1", "job_gala_guest_no_2", "job_gala_guest_no_3" };

        private static readonly string[] NoLines = {
            "I'm sorry. Have we met?",
            "I'm waiting for someone.",
            "You must have me confused with somebody.",
        };

        private static readonly Vector3 LairDeckLocal = new Vector3(0, 1.20f, -1.9f);

        private static readonly Vector3 LairSailFoot = new Vector3(0, 1.2f, -0.85f);

        private static readonly Vector3 LairHatch = new Vector3(0, 2.55f, 0.55f);

        /// <summary>
        /// These ground positions all have y 0 and z between -13.85 and -12.3.
        /// </summary>
        private static readonly Vector3 LairManAt = new Vector3(-4.4f, 0, -13.3f);

        private static readonly Vector3 LairBrowHead = new Vector3(-1f, 0, -13.85f);

        private static readonly Vector3 LairHimAt = new Vector3(-2.25f, 0, -13.45f);

        private static readonly Vector3 LairHerAt = new Vector3(-3.05f, 0, -13.4f);

        private static readonly Vector3 LairEscortAt = new Vector3(-6.4f, 0, -12.3f);

        private static readonly Vector3 LairGuardAt = new Vector3(2.9f, 0, -12.3f);

        /// <summary>
        /// The three-argument Color constructor sets alpha to 1, so all three tints are opaque.
        /// </summary>
        private static readonly Color LairShark = new Color(0.62f, 0.78f, 1.0f);

        private static readonly Color LairHer = new Color(0.86f, 0.93f, 0.88f);

        private static readonly Color LairMen = new Color(0.82f, 0.82f, 0.80f);

        private enum Role { Candidate, Companion, Extra, Host, Bartender, CoatCheck, Waiter, Senator }

        private enum Says { Small, Clue, Liar, Gossip }

        private enum Kind { Police, Detective, Raider, Killer, Soldier }

        /// <summary>
        /// Six slots built through S. The first entry's first and last coordinate pairs equal the x
        /// and z of HeroHer and HeroHerFaces, and entries 2 and 3 repeat HSlots entries 0 and 1.
        /// </summary>
        private static readonly Slot[] VSlots = {
            S(-4.6f, 2.55f, -3.8f, 2.25f, -4.6f, 3.6f),
            S(4.4f, 2.55f, 5.2f, 2.25f, 4.4f, 3.6f),
            S(-7.3f, -3.4f, -7.0f, -2.6f, -8.6f, -3.4f),
            S(-7.3f, -0.4f, -7.0f, 0.4f, -8.6f, -0.4f),
            S(-4.4f, 7.4f, -3.6f, 7.15f, -4.4f, 9.4f),
            S(3.8f, 7.8f, 4.6f, 7.55f, 3.8f, 9.8f),
        };

        private static readonly Slot[] HSlots = {
            S(-7.3f, -3.4f, -7.0f, -2.6f, -8.6f, -3.4f),
            S(-7.3f, -0.4f, -7.0f, 0.4f, -8.6f, -0.4f),
            S(5.0f, -5.6f, 5.6f, -4.9f, 3.4f, -6.6f),
            S(1.9f, -5.2f, 1.6f, -4.4f, 3.0f, -6.4f),
            S(7.2f, -4.0f, 7.1f, -3.2f, 8.5f, -4.8f),
            S(7.2f, 0.6f, 7.1f, 1.4f, 8.5f, 1.6f),
        };

        private static readonly Vector3 HeroHer = new Vector3(-4.6f, 0, 2.55f);

        private static readonly Vector3 HeroHerFaces = new Vector3(-4.6f, 0, 3.6f);

        private static readonly Vector3 HostAt = new Vector3(1.75f, 0, -6.55f);

        private static readonly Vector3 CoatAt = new Vector3(-3.3f, 0, -6.95f);

        private static readonly Vector3 BarAt = new Vector3(-9.72f, 0, -1.9f);

        private static readonly Vector3[] WaiterRound = {
            new Vector3(-1, 0, 1.2f), new Vector3(3, 0, -1f), new Vector3(5.5f, 0, -3f),
            new Vector3(0.5f, 0, -4.6f), new Vector3(-4, 0, -1.5f),
        };

        private static readonly Vector3 DanceA = new Vector3(-1.2f, 0, -2.6f);

        private static readonly Vector3 DanceB = new Vector3(-0.3f, 0, -1.8f);

        private static readonly Vector3 TablesMan = new Vector3(7.0f, 0, -1.6f);

        private static readonly Vector3[] Uniformed = {
            new Vector3(-1.75f, 0, -6.2f),
            new Vector3(6.4f, 0, -6.3f),
            new Vector3(2.0f, 0, 2.9f),
        };

        private static readonly Vector3[] VDetective = {
            new Vector3(0.6f, 0, 1.6f),
            new Vector3(-5.6f, 0, -1.9f),
            new Vector3(0.9f, 0, 6.2f),
        };

        private static readonly Vector3[] HDetective = {
            new Vector3(-5.6f, 0, -1.9f),
            new Vector3(0.4f, 0, -5.0f),
            new Vector3(5.8f, 0, -1.0f),
        };

        private static readonly Vector3 HeroDetective = new Vector3(-2.6f, 0, 1.7f);

        /// <summary>
        /// VA, VB and VC each hold six values from 0 to 2, one per VSlots entry; read down the
        /// columns, the six triples (0,0,0), (0,1,1), (1,0,2), (1,2,0), (2,1,2) and (2,2,1) are all
        /// different.
        /// </summary>
        private static readonly int[] VA = { 0, 0, 1, 1, 2, 2 };

        private static readonly int[] VB = { 0, 1, 0, 2, 1, 2 };

        private static readonly int[] VC = { 0, 1, 2, 0, 2, 1 };

        /// <summary>
        /// Nine labels in three groups of three: dress colour at 0 to 2, place at 3 to 5, company
        /// at 6 to 8; an index of 0 to 2 plus 3 times the group number picks one label.
        /// </summary>
        private static readonly string[] VNotes = {
            "RED DRESS", "BLACK DRESS", "GREEN DRESS",
            "BY THE GLASS", "AT THE BAR", "ON THE TERRACE",
            "WITH A MAN IN UNIFORM", "WITH A MAN IN A WHITE JACKET", "ON HER OWN",
        };

        /// <summary>
        /// Laid out the same way as VNotes: suit at 0 to 2, place at 3 to 5, company at 6 to 8.
        /// </summary>
        private static readonly string[] HNotes = {
            "BLACK SUIT", "GREY SUIT", "WHITE JACKET",
            "AT THE BAR", "BY THE PIANO", "AT THE TABLES",
            "ON HIS OWN", "WITH A WOMAN", "WITH A MAN IN UNIFORM",
        };

        /// <summary>
        /// Three entries, as many as each notes group; SuitColour below also has three.
        /// </summary>
        private static readonly string[] DressColour = { "#8E1F2A", "#141418", "#1F6A52" };

        private static readonly string[] SuitColour = { "#16171B", "#5C6068", "#E6DFCB" };

        /// <summary>
        /// Six entries, as many as VSlots and HSlots each hold.
        /// </summary>
        private static readonly string[] Skins = { "#E8C4A0", "#8A5A3C", "#E0B898", "#3E2A1E", "#C98E66", "#B97854" };

        /// <summary>
        /// Ordered glass, bar, terrace, the same order as VNotes entries 3 to 5; GuestHale and
        /// LiarHale follow that order too.
        /// </summary>
        private static readonly Line[] HostHale = {
            new Line("job_gala_host_hale_glass", "THE HOST", "Hale. Yes, she's on my list. They put her by the windows. She asked for the view."),
            new Line("job_gala_host_hale_bar", "THE HOST", "Senator Hale? The table nearest the bar. I'd have put her somewhere quieter. She asked."),
            new Line("job_gala_host_hale_terrace", "THE HOST", "She went straight out to the terrace when she came up. Said she wanted air before the speeches."),
        };

        /// <summary>
        /// Ordered red, black, green, the same order as VNotes entries 0 to 2.
        /// </summary>
        private static readonly Line[] BarHale = {
            new Line("job_gala_bar_hale_red", "THE BARTENDER", "The senator? Gin and tonic. The lady in red. That's her second."),
            new Line("job_gala_bar_hale_black", "THE BARTENDER", "Soda water with lime, for the lady in black. She says she has to keep her head tonight."),
            new Line("job_gala_bar_hale_green", "THE BARTENDER", "She's the one in green. Red wine. Sent the first one back. I didn't take it personally."),
        };

        /// <summary>
        /// Ordered uniform, white jacket, alone, the same order as VNotes entries 6 to 8.
        /// </summary>
        private static readonly Line[] CoatHale = {
            new Line("job_gala_coat_hale_uniform", "THE COAT CHECK", "Two coats on her ticket. Hers, and an army greatcoat. The gentleman with the medals."),
            new Line("job_gala_coat_hale_jacket", "THE COAT CHECK", "The man in the white dinner jacket handed me both their coats. She didn't look at me."),
            new Line("job_gala_coat_hale_alone", "THE COAT CHECK", "One coat, one ticket. She came up on her own and didn't wait for anybody."),
        };

        private static readonly Line[] GuestHale = {
            new Line("job_gala_guest_hale_glass", "A GUEST", "Hale? She's been at the windows all night. Looking at the city like she's counting it."),
            new Line("job_gala_guest_hale_bar", "A GUEST", "She's at the bar. I've been waiting twenty minutes to get a word in."),
            new Line("job_gala_guest_hale_terrace", "A GUEST", "Out on the terrace. I'd let her be. She gets like that before she speaks."),
        };

        private static readonly Line[] LiarHale = {
            new Line("job_gala_liar_hale_glass", "A GUEST", "By the windows. Go on. I'm sure she'll be glad of the company."),
            new Line("job_gala_liar_hale_bar", "A GUEST", "At the bar. Tell her Daniel's still waiting on her answer. She'll know."),
            new Line("job_gala_liar_hale_terrace", "A GUEST", "Out on the terrace. Take your time. She's in no hurry to see anyone tonight."),
        };

        /// <summary>
        /// Ordered bar, piano, tables, the same order as HNotes entries 3 to 5; GuestMan and
        /// LiarMan follow that order too.
        /// </summary>
        private static readonly Line[] HostMan = {
            new Line("job_gala_host_man_bar", "THE HOST", "There's a name on my list I can't put a face to. Seated at the bar end. Nobody's claimed him."),
            new Line("job_gala_host_man_piano", "THE HOST", "One name I don't know. They put him near the piano. He hasn't sat down once."),
            new Line("job_gala_host_man_tables", "THE HOST", "One guest nobody vouched for. His card says the tables by the east wall. That's all I have."),
        };

        /// <summary>
        /// Ordered alone, with a woman, with a man in uniform, the same order as HNotes entries 6
        /// to 8.
        /// </summary>
        private static readonly Line[] BarMan = {
            new Line("job_gala_bar_man_alone", "THE BARTENDER", "One of them hasn't had a drop all night. Orders water. Stands on his own. You notice that, at one of these."),
            new Line("job_gala_bar_man_woman", "THE BARTENDER", "There's a man who keeps ordering for the lady he's with and never touches his own."),
            new Line("job_gala_bar_man_man", "THE BARTENDER", "The one who came up with the officer in uniform. He's been holding the same glass for an hour."),
        };

        /// <summary>
        /// Ordered black, grey, white, the same order as the suit labels at HNotes entries 0 to 2.
        /// </summary>
        private static readonly Line[] CoatMan = {
            new Line("job_gala_coat_man_black", "THE COAT CHECK", "One coat was heavy. Too heavy. A black suit, the gentleman. He didn't want a ticket."),
            new Line("job_gala_coat_man_grey", "THE COAT CHECK", "A man in a grey suit handed me a coat that weighed a ton. He watched me hang it up."),
            new Line("job_gala_coat_man_white", "THE COAT CHECK", "The man in the white jacket. There was something heavy in the lining of his coat. I didn't ask."),
        };

        private static readonly Line[] GuestMan = {
            new Line("job_gala_guest_man_bar", "A GUEST", "There's a man at the bar asking which table the senator's at. Not drinking. Just asking."),
            new Line("job_gala_guest_man_piano", "A GUEST", "Fellow by the piano asked me what time she speaks. Then he asked again."),
            new Line("job_gala_guest_man_tables", "A GUEST", "Someone by the tables asked me where the kitchen door goes. Strange thing to want to know."),
        };

        private static readonly Line[] LiarMan = {
            new Line("job_gala_liar_man_bar", "A GUEST", "You want the one at the bar. My husband did business with that sort. Once."),
            new Line("job_gala_liar_man_piano", "A GUEST", "That one, by the piano. I've never trusted him. He cost my brother everything."),
            new Line("job_gala_liar_man_tables", "A GUEST", "Over by the tables. That man's been nothing but trouble. Ask anyone at the club."),
        };

        /// <summary>
        /// Small talk kept apart by speaker gender: three lines for men here and two for women
        /// below.
        /// </summary>
        private static readonly Line[] GossipMen = {
            new Line("job_gala_gossip_2", "A GUEST", "I gave to her last campaign. I'm not sure she remembers. I'm not sure I do."),
            new Line("job_gala_gossip_4", "A GUEST", "They searched my wife's bag at the lift. Twice. Is something going on?"),
            new Line("job_gala_gossip_5", "A GUEST", "I'm only here because my firm bought a table. Don't ask me who anyone is."),
        };

        private static readonly Line[] GossipWomen = {
            new Line("job_gala_gossip_1", "A GUEST", "Four hundred a plate, and they've run out of the good champagne. I told Peter we should have stayed home."),
            new Line("job_gala_gossip_3", "A GUEST", "Have you looked over the edge? I keep thinking about how far down it is."),
        };

        private static readonly Line Waiter = new Line("job_gala_waiter", "A WAITER", "Can I get you anything, sir? No? Excuse me.");

        private static readonly Line HerOwn = new Line("job_gala_senator_colonel_3", "THE SENATOR", "I'm not running from my own party. Stay close, then.");

        /// <summary>
        /// The first two lines are spoken as an officer and the third as a detective.
        /// </summary>
        private static readonly Line[] PoliceSay = {
            new Line("job_gala_police_1", "AN OFFICER", "Evening. Enjoy the party, sir."),
            new Line("job_gala_police_2", "AN OFFICER", "You've been asking a lot of questions tonight."),
            new Line("job_gala_police_3", "A DETECTIVE", "Sir. I'd like you to stay where I can see you."),
        };

        private static readonly Line[] WrongMan = {
            new Line("job_gala_wrong_1", "A GUEST", "Excuse me? Who are you? Take your hands off me."),
            new Line("job_gala_wrong_2", "A GUEST", "Is this some kind of joke? I've given this party two hundred thousand dollars."),
            new Line("job_gala_wrong_3", "A GUEST", "I don't know what you think you saw. Officer. Officer, this man."),
        };

        private static readonly Line[] NotHer = {
            new Line("job_gala_nother_1", "A GUEST", "I'm not who you think I am."),
            new Line("job_gala_nother_2", "A GUEST", "Put me down. I'm not her."),
        };

        private static readonly Vector3 RingMark = new Vector3(7.0f, 0, 7.6f);

        /// <summary>
        /// The lift and kitchen pairs share their z values, -8.9 on the inner point and -6.5 on the
        /// outer, and differ only in x.
        /// </summary>
        private static readonly Vector3 LiftIn = new Vector3(0, 0, -8.9f);

        private static readonly Vector3 LiftOut = new Vector3(0, 0, -6.5f);

        private static readonly Vector3 KitchenIn = new Vector3(7.9f, 0, -8.9f);

        private static readonly Vector3 KitchenOut = new Vector3(7.9f, 0, -6.5f);

        /// <summary>
        /// Six posts laid out as three mirrored left and right pairs, at z -5.2, about 0, and 2.3.
        /// </summary>
        private static readonly Vector3[] Posts = {
            new Vector3(-4.5f, 0, -5.2f), new Vector3(4.5f, 0, -5.2f),
            new Vector3(-5.5f, 0, 0), new Vector3(5.5f, 0, 0.2f),
            new Vector3(-2.8f, 0, 2.3f), new Vector3(2.8f, 0, 2.3f),
        };

        private static readonly Vector3 LiftCar = new Vector3(0, 0, -9.1f);

        private static readonly Vector3 RoomMid = new Vector3(0, 0, -1.5f);

        private static readonly Vector3 ShipStation = new Vector3(0.78f, 2.08f, 11.83f);

        private static readonly Vector3 RailOut = new Vector3(0, 0, 9.599999f);

        private static readonly Vector3 DoorIn = new Vector3(-0.45f, -0.95f, 0.78f);

        private static readonly Vector3 SeatAt = new Vector3(-0.98f, -0.96f, 0.45f);

        private static readonly Vector3[] TerracePosts = {
            new Vector3(-3.2f, 0, 6.4f), new Vector3(3.4f, 0, 6.2f), new Vector3(-0.9f, 0, 5.4f),
        };

        private static readonly Vector3 CradleTop = new Vector3(-6.8f, 0, 9.1f);

        private static readonly Vector3 BesideHer = new Vector3(1.3f, 0, -1.3f);

        /// <summary>
        /// Scores a city box: four times the gap between its top over U and 88, plus the flat
        /// distance of its x and z over U from (170, 40); lower is closer. For example, a top of 90
        /// and a centre of (173, 44) give 2 × 4 = 8 plus √(9 + 16) = 5, a score of 13.
        /// </summary>
        internal static float Height(SwingCityBoxes.Box b)
        {
            return Mathf.Abs(b.top / U - 88f) * 4f
                + new Vector2(b.x / U - 170f, b.z / U - 40f).magnitude;
        }

        /// <summary>
        /// Hands every argument straight to SwingLairKit.Span and returns the transform it creates.
        /// </summary>
        internal static Transform Bx(Transform to, float x0, float x1, float y0, float y1,
            float z0, float z1, Material m, bool solid = true, string name = "Part")
        {
            return SwingLairKit.Span(to, x0, x1, y0, y1, z0, z1, m, solid, name);
        }

        /// <summary>
        /// Puts the centre half the height above y and scales y by half the height. Unity's
        /// cylinder primitive is two units tall, so if Shape applies this vector as the scale, the
        /// cylinder is exactly tall high with its base at y.
        /// </summary>
        internal static void Cyl(Transform to, float x, float y, float z, float dia, float tall,
            Material m, string name = "Round")
        {
            SwingLairKit.Shape(to, PrimitiveType.Cylinder,
                new Vector3(x, y + tall * 0.5f, z), new Vector3(dia, tall * 0.5f, dia), m, default, name);
        }

        private void AddPane(float x0, float x1, float y1, float z0, float z1, Vector3 n, bool doors = false)
        {
            // The pane runs from y 0.02 up to y1 under _glassRoot and is made solid.
            Transform t = SwingLairKit.Span(_glassRoot, x0, x1, 0.02f, y1, z0, z1, _glass, true, "Pane");
            // Panes are recorded before any deactivation, so the list holds door panes even while
            // they are hidden.
            _panes.Add(new SwingJobGala.Pane { t = t, n = n, doors = doors });
            // Door panes start inactive and stay hidden until something turns them back on.
            if (doors) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Supplies a look target for a Man: a point 1.5 above the player motor when there is one,
        /// and otherwise that man's own head.
        /// </summary>
        private sealed class ManLook {
            public Man g;
            public SwingJobGala gala;
            internal Vector3 Target() => gala._motor != null ? gala._motor.transform.position + Vector3.up * 1.5f : g.a.Head;
        }

        /// <summary>
        /// Holds the two speakers' positions, a room test and eye points for staging a two-person
        /// conversation; each head helper falls back to a point 1.6 above herAt when its live
        /// source is missing.
        /// </summary>
        private sealed class TalkFrame {
            public SwingJobGala gala;
            public Vector3 herAt, himAt;
            public System.Func<Vector3, bool> inRoom;
            public Vector3 eyesOfHer, eyesOfHim, hisHead;
            internal Vector3 PlayerHead() => gala._motor != null ? gala._motor.transform.position + Vector3.up * 1.55f : herAt + Vector3.up * 1.6f;
            /// <summary>
            /// True when the z of gala.L(e) is at most 3.1.
            /// </summary>
            internal bool Indoors(Vector3 e) => gala.L(e).z <= 3.1f;
            /// <summary>
            /// Scores a shot pair for side offset sd. One camera is placed on each speaker, with
            /// the sign of sd flipped for the second so the two sit on mirrored sides. Each camera
            /// outside inRoom adds 50, and the Blocked results for each camera's view of its
            /// speaker's eyes are added on top. For example, both cameras inside with nothing
            /// blocking score 0, and one camera outside scores 50 before blocking. A lower score is
            /// the better frame.
            /// </summary>
            internal int FrameCost(float sd)
            {
                Vector3 herCam = SwingJobFrame.BestSingle(herAt, himAt, 32f, TalkLens, sd, 28f, inRoom, TakeReach);
                Vector3 hisCam = SwingJobFrame.BestSingle(himAt, herAt, 32f, TalkLens, -sd, 28f, inRoom, TakeReach);
                return (inRoom(herCam) ? 0 : 50) + (inRoom(hisCam) ? 0 : 50)
                    + SwingJobFrame.Blocked(herCam, eyesOfHer, 0.9f, 28f)
                    + SwingJobFrame.Blocked(hisCam, eyesOfHim, 0.9f, 28f);
            }
            internal Vector3 SenatorHead() => gala._senator != null ? gala._senator.Head : herAt + Vector3.up * 1.6f;
            internal Vector3 HisHead() => hisHead;
            internal Vector3 HerHead() => herAt + Vector3.up * 1.6f;
        }

        /// <summary>
        /// Builds the cradle geometry in root-relative coordinates and rebuilds it through the gala
        /// when the set still matches.
        /// </summary>
        private sealed class CradleBuild {
            public Material steel, warn, bulb;
            public Bounds at;
            public Transform set;
            public SwingJobGala gala;
            internal void BuildCradle(Transform root)
            {
                // The floor runs in x from -1.3 to AtTheRail, is 0.08 thick, and is 1.1 wide in z.
                SwingLairKit.Span(root, -1.3f, AtTheRail, 0.02f, 0.10f, -0.55f, 0.55f, steel, false, "Cradle's floor");
                // Each side, at z ±0.55, gets a top rail at 1 to 1.07 and a middle rail at 0.5 to
                // 0.55.
                foreach (float x in new float[] { -0.55f, 0.55f })
                {
                    SwingLairKit.Span(root, -1.3f, AtTheRail, 1f, 1.07f, x - 0.03f, x + 0.03f, warn, false, "Cradle's rail");
                    SwingLairKit.Span(root, -1.3f, AtTheRail, 0.5f, 0.55f, x - 0.02f, x + 0.02f, warn, false, "Cradle's rail");
                }
                // Each x end of the floor gets an upright hanger and a lamp sphere at height 2.15.
                foreach (float x in new float[] { -1.3f, AtTheRail })
                {
                    SwingLairKit.Span(root, x - 0.06f, x + 0.06f, 0.10f, TalkApartMax, -0.06f, 0.06f, steel, false, "Cradle's hanger");
                    SwingLairKit.Shape(root, PrimitiveType.Sphere, new Vector3(x, 2.15f, 0), Vector3.one * 0.16f, bulb, default, "Cradle's lamp");
                }
            }
            internal Bounds Area() => at;
            internal void Rebuild()
            {
                // Rebuilds only while the stored set is still the gala's current set, so a
                // CradleBuild kept from an earlier set does nothing; BuildCradle is passed in as
                // the builder callback.
                if (set != null && set == gala._set)
                    gala.BuildFootEnd(steel, warn, bulb, BuildCradle);
            }
        }

        private enum ShipStep { None, Coming, Station, Leaving }
    }

    /// <summary>
    /// The execution order of 260 makes its Update and FixedUpdate run after scripts with a lower
    /// order value in the same frame. Both calls forward to the gala and do nothing while gala is
    /// null.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class SwingJobGalaPilot : MonoBehaviour {
        internal SwingJobGala gala;

        private void Update() { if (gala != null) gala.PilotUpdate(Time.deltaTime); }

        private void FixedUpdate() { if (gala != null) gala.PilotFixed(); }
    }

    /// <summary>
    /// Exposes an actor to the interaction system through delegates the gala supplies. It can be
    /// used only while the component is active and enabled, has an actor, and has a can delegate
    /// that returns true. The verb falls back to TALK when no verb delegate is set.
    /// </summary>
    public sealed class SwingJobGalaTalker : MonoBehaviour, ISwingInteractable, ISwingPersonHold {
        internal System.Func<bool> can;
        internal System.Func<string> verb;
        internal System.Action act;
        internal SwingActor actor;
        public bool CanInteract => isActiveAndEnabled && actor != null && can != null && can();
        public string InteractVerb => verb != null ? verb() : "TALK";
        public float InteractReach => 2.2f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds
        {
            get
            {
                // The box is 1.8 tall and centred 0.95 above the feet, so it covers 0.05 to 1.85
                // above the feet; it falls back to the transform position when there is no actor.
                Vector3 o = (actor != null ? actor.Feet : transform.position) + Vector3.up * 0.95f;
                return new Bounds(o, new Vector3(0.6f, 1.8f, 0.6f));
            }
        }
        public void InteractRenderers(List<Renderer> into) { SwingInteract.RenderersUnder(transform, into); }
        public void Interact() { act?.Invoke(); }
        public string TapVerb => actor != null ? SwingCarry.TapVerb(actor) : null;
        public string Tap() => actor != null ? SwingCarry.TapOn(actor) : null;
        public string HoldVerb
        {
            get
            {
                string v = InteractVerb;
                // Verbs starting with IT'S get a "HOLD · " prefix and all others get "HOLD TO ",
                // so the default TALK becomes "HOLD TO TALK".
                return v.StartsWith("IT'S") ? "HOLD · " + v : "HOLD TO " + v;
            }
        }
        public Transform PersonRoot => transform;
        /// <summary>
        /// Registration follows the enabled state, so a disabled talker is removed from
        /// SwingInteract and added again when it is re-enabled.
        /// </summary>
        private void OnEnable() { SwingInteract.Register(this); }
        private void OnDisable() { SwingInteract.Unregister(this); }
    }
}
