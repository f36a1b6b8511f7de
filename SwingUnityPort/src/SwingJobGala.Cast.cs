/*
 * Draws the gala room from a seed and turns that draw into actors, then runs the search: talking,
 * accusing and the killer's timing. Plan is deterministic for a given seed, so WantLooks and
 * CastRoom both call it and get the same guests, as long as every R call happens in the same
 * order. CastRoom builds each spec into a Folk in _folk and places the police from PolicePlan, and
 * Talker hooks every actor to Talk, Accuse or TalkToPolice. StepFind then runs the per-step
 * checks, which share _folk, _notes, _suspicion, _killer, _senator and the pending line in
 * _sayNext. W and L convert between room-local coordinates and the world using _o, _r and _n.
 */
using System.Collections.Generic;
using UnityEngine;
using Swing.Game;

namespace Swing.UnityPort
{
public sealed partial class SwingJobGala
{
    /// <summary>Draws the guests for a seed: the six, their company, the extras, the staff and who tells what.</summary>
    private List<Spec> Plan(int seed, bool hero, out int target, out int place, out int detectiveZone)
    {
        // All random choices come from this one sequence, so adding, removing or reordering an R
        // call changes every draw after it.
        var rng = new System.Random(seed);
        int R(int n) => rng.Next(n);
        // Shuffles {0,1,2} Fisher-Yates style: i runs 2 then 1, swapping p[i] with p[j] for j in
        // 0..i. For example, j=0 then j=1 turns {0,1,2} into {2,0,1} and then into {0,2,1}.
        int[] Perm()
        {
            var p = new[] { 0, 1, 2 };
            for (var i = 2; i > 0; i--)
            {
                var j = R(i + 1);
                var keep = p[i];
                p[i] = p[j];
                p[j] = keep;
            }
            return p;
        }

        // Shuffles a clone, so the shared Skins array keeps its order for WantLooks and the police
        // looks.
        var skins = (string[])Skins.Clone();
        for (var i = skins.Length - 1; i > 0; i--)
        {
            var j = R(i + 1);
            var keep = skins[i];
            skins[i] = skins[j];
            skins[j] = keep;
        }
        // VA, VB and VC give each candidate an abstract class, and these permutations map each
        // class to a drawn colour, zone and company.
        var colourOf = Perm();
        var zoneOf = Perm();
        var companyOf = Perm();
        target = R(6);

        var specs = new List<Spec>(24);
        var slots = hero ? HSlots : VSlots;
        // Each zone has two slots, and flip decides which of them the first candidate drawn into
        // that zone takes.
        var flip = new[] { R(2) == 0, R(2) == 0, R(2) == 0 };
        var used = new int[3];
        for (var cand = 0; cand < 6; cand++)
        {
            var colour = colourOf[VA[cand]];
            var zone = zoneOf[VB[cand]];
            var company = companyOf[VC[cand]];
            // The index is zone*2 plus 0 or 1. The first candidate in a zone takes 0 unless that
            // zone is flipped. For example, zone 1 without a flip gives slot 2 for its first
            // candidate and slot 3 for its second.
            var slot = slots[zone * 2 + ((used[zone]++ == 0) != flip[zone] ? 0 : 1)];
            var skin = skins[cand % skins.Length];
            var spec = new Spec
            {
                name = hero ? "Gala guest (one of the six)" : "Gala guest (one of the six women)",
                look = hero ? Look(28, skin, SuitColour[colour], false, false) : Dressed(39, skin, DressColour[colour]),
                at = slot.at,
                faces = slot.faces,
                role = Role.Candidate,
                woman = !hero,
                cand = cand,
                says = Says.Small
            };
            // Only hero-mode candidates get a gossip line here. In the other mode Talk sends a
            // candidate to PlayTalk or WrongWoman and never speaks a candidate's text.
            if (hero)
            {
                var line = GossipMen[cand % GossipMen.Length];
                spec.clip = line.clip;
                spec.who = line.who;
                spec.text = line.text;
            }
            specs.Add(spec);
            // In hero mode a companion comes with company 1 or 2, and company 1 means a woman. In
            // the other mode companions come with company 0 or 1, and both are men.
            if (hero ? company != 0 : company != 2)
            {
                var woman = hero && company == 1;
                var look = hero
                    ? (woman
                        ? Dressed(39, skins[(cand + 1) % skins.Length], cand % 2 == 0 ? "#7A2E45" : "#C9A24A")
                        : Look(11, skins[(cand + 4) % skins.Length], "#4A5233", true, true))
                    : (company == 0
                        ? Look(11, skins[(cand + 2) % skins.Length], "#4A5233", true, true)
                        : Look(28, skins[(cand + 3) % skins.Length], "#E6DFCB", false, false));
                // The companion stands at the slot's second point and faces the candidate's spot.
                specs.Add(new Spec { name = "Gala guest (with one of the six)", look = look, at = slot.with, faces = slot.at, role = Role.Companion, woman = woman, says = Says.Gossip });
            }
        }
        if (hero)
        {
            specs.Add(new Spec { name = "Gala guest (dancing)", look = Dressed(42, skins[2], "#E6E2D2"), at = DanceA, faces = DanceB, role = Role.Extra, woman = true, says = Says.Gossip });
            specs.Add(new Spec { name = "Gala guest (dancing)", look = Dressed(40, skins[3], "#3A3F66"), at = DanceB, faces = DanceA, role = Role.Extra, woman = true, says = Says.Gossip });
        }
        else
        {
            specs.Add(new Spec { name = "Gala guest (dancing)", look = Look(28, skins[1], "#202737", false, false), at = DanceA, faces = DanceB, role = Role.Extra, says = Says.Gossip });
            specs.Add(new Spec { name = "Gala guest (dancing)", look = Look(28, skins[4], "#2D3137", false, false), at = DanceB, faces = DanceA, role = Role.Extra, says = Says.Gossip });
            specs.Add(new Spec { name = "Gala guest (by the tables)", look = Look(28, skins[5], "#15171C", false, false), at = TablesMan, faces = new Vector3(8.5f, 0f, -1.2f), role = Role.Extra, says = Says.Gossip });
        }

        // The target ^ 1 step pairs the candidates 0 with 1, 2 with 3 and 4 with 5, so target 4
        // takes its decoy zone from candidate 5.
        place = zoneOf[VB[target]];
        var otherZone = zoneOf[VB[target ^ 1]];
        var men = new List<Spec>();
        var women = new List<Spec>();
        foreach (var sp in specs)
            if (sp.role == Role.Companion || sp.role == Role.Extra)
                (sp.woman ? women : men).Add(sp);
        // In the other mode only the extras can give the clue or lie.
        if (!hero) men = specs.FindAll(x => x.role == Role.Extra);

        // The liar is redrawn until it differs from the clue, unless the list has one entry. If
        // the clue and liar are then the same person, the clue branch below is skipped and that
        // person only lies.
        var clue = men.Count > 0 ? men[R(men.Count)] : null;
        Spec liar = null;
        var liars = hero ? women : men;
        if (liars.Count > 0)
        {
            do liar = liars[R(liars.Count)];
            while (liar == clue && liars.Count > 1);
        }
        if (clue != null && clue != liar)
        {
            // The clue points at the target's zone. Notes 3 to 5 are the zone notes, which is the
            // same range the host uses.
            var line = (hero ? GuestMan : GuestHale)[place];
            clue.says = Says.Clue;
            clue.clip = line.clip;
            clue.who = line.who;
            clue.text = line.text;
            clue.note = 3 + place;
        }
        if (liar != null)
        {
            // The liar points at the decoy candidate's zone, which can match the true zone when
            // both candidates share it.
            var line = (hero ? LiarMan : LiarHale)[otherZone];
            liar.says = Says.Liar;
            liar.clip = line.clip;
            liar.who = line.who;
            liar.text = line.text;
            liar.note = 3 + otherZone;
        }

        // Random starting offsets that advance with each gossiper, so neighbours rarely repeat a
        // line. The modulo wraps each offset around its table.
        var manGossip = R(3);
        var womanGossip = R(2);
        foreach (var sp in specs)
        {
            if (sp.says != Says.Gossip) continue;
            var line = sp.woman ? GossipWomen[womanGossip++ % GossipWomen.Length] : GossipMen[manGossip++ % GossipMen.Length];
            sp.clip = line.clip;
            sp.who = line.who;
            sp.text = line.text;
        }

        var targetColour = colourOf[VA[target]];
        var targetCompany = companyOf[VC[target]];
        var host = hero ? HostMan[place] : HostHale[place];
        // In hero mode the bartender tells the company (notes 6 to 8) and the coat check tells the
        // colour (notes 0 to 2). The other mode swaps these two clues.
        var bar = hero ? BarMan[targetCompany] : BarHale[targetColour];
        var coat = hero ? CoatMan[targetColour] : CoatHale[targetCompany];
        specs.Add(new Spec { name = "The host", look = StaffLook(false, skins[0]), at = HostAt, faces = new Vector3(1.75f, 0f, -4f), role = Role.Host, says = Says.Clue, clip = host.clip, who = host.who, text = host.text, note = 3 + place });
        specs.Add(new Spec { name = "The bartender", look = StaffLook(false, skins[3]), at = BarAt, faces = new Vector3(-8f, 0f, -1.9f), role = Role.Bartender, says = Says.Clue, clip = bar.clip, who = bar.who, text = bar.text, note = hero ? 6 + targetCompany : targetColour });
        specs.Add(new Spec { name = "The coat check", look = StaffLook(true, skins[4]), at = CoatAt, faces = new Vector3(-3.3f, 0f, -4f), role = Role.CoatCheck, woman = true, says = Says.Clue, clip = coat.clip, who = coat.who, text = coat.text, note = hero ? targetColour : 6 + targetCompany });
        specs.Add(new Spec { name = "A waiter", look = StaffLook(false, skins[2]), at = WaiterRound[0], faces = WaiterRound[1], role = Role.Waiter, says = Says.Gossip, clip = Waiter.clip, who = Waiter.who, text = Waiter.text });
        if (hero)
            specs.Add(new Spec { name = "The senator", look = Dressed(39, "#8A5A3C", "#14705C"), at = HeroHer, faces = HeroHerFaces, role = Role.Senator, woman = true, clip = HerOwn.clip, who = HerOwn.who, text = HerOwn.text });
        // Always one of the other two zones. For example, place 2 with R(2)=1 gives (2+1+1)%3 = 1.
        detectiveZone = (place + 1 + R(2)) % 3;
        return specs;
    }

    /// <summary>Where the uniformed officers and the two detectives stand.</summary>
    private List<(Vector3 p, bool det)> PolicePlan(bool hero, int place, int otherZone)
    {
        // Every uniformed post, plus two detectives. In the other mode one detective waits in the
        // true zone and one in the zone passed as otherZone. In hero mode one detective has a
        // fixed spot.
        var plan = new List<(Vector3 p, bool det)>(5);
        foreach (var p in Uniformed) plan.Add((p, false));
        if (hero)
        {
            plan.Add((HeroDetective, true));
            plan.Add((HDetective[otherZone], true));
        }
        else
        {
            plan.Add((VDetective[place], true));
            plan.Add((VDetective[otherZone], true));
        }
        return plan;
    }

    /// <summary>
    /// Requests every look before anything is built, which is why it runs Plan with the same seed
    /// and hero flag. Police and detective looks are requested for every skin.
    /// </summary>
    private void WantLooks(int seed, bool hero)
    {
        var plan = Plan(seed, hero, out _, out _, out _);
        foreach (var s in plan) _dress.Want(s.look);
        for (var sk = 0; sk < Skins.Length; sk++)
        {
            _dress.Want(PoliceLook(Skins[sk]));
            _dress.Want(DetectiveLook(Skins[sk]));
        }
        _dress.Want(SwingStoryLanding.SoldierLook());
        if (hero) _dress.Want(RaiderLook());
    }

    private void CastRoom()
    {
        // The zone out value is Plan's detectiveZone, and it becomes PolicePlan's otherZone.
        var plan = Plan(_seed, Hero, out _target, out var place, out var zone);
        _killer = null;
        var number = 0;
        foreach (var sv in plan)
        {
            var yaw = SetYaw + Yaw(sv.faces - sv.at);
            // The running number keeps actor names unique. It still advances when Make fails, and
            // a failed spec never joins _folk.
            var actor = _dress.Make(sv.look, sv.name + " " + number++, W(sv.at), yaw);
            if (actor == null) continue;
            Ready(actor);
            actor.civilian = true;
            var f = new Folk { a = actor, s = sv };
            _folk.Add(f);
            Talker(actor, f, null);
            // In hero mode the target candidate is the killer. In the other mode the target
            // candidate is the senator herself, and _herMark keeps her starting spot.
            if (sv.role == Role.Candidate && sv.cand == _target)
            {
                if (Hero) _killer = f;
                else { _senator = actor; _herMark = sv.at; }
            }
            if (sv.role == Role.Senator) _senator = actor;
            if (actor == _senator)
                actor.onDown = x => { SwingJobs.Fell(x, "killed the senator", "hurt the senator"); if (Live) Fail("THE SENATOR IS DOWN", true); };
            else
                actor.onDown = x =>
                {
                    SwingJobs.Fell(x, "innocent killed", "innocent hurt");
                    if (Live) Disturbed("a guest down");
                };
            // The actor looks at a point 8 units past its facing point along the facing direction,
            // raised by CarefulGapMin.
            actor.LookAt(W(sv.faces + (sv.faces - sv.at).normalized * 8f + Vector3.up * CarefulGapMin), 0f, 75f);
        }
        // In hero mode the senator is placed by Plan, so she counts as found at once.
        if (Hero && _senator != null) _found = true;

        var detPlan = PolicePlan(Hero, place, zone);
        for (var k = 0; k < detPlan.Count; k++)
        {
            var p = detPlan[k].p;
            var amp = NewMan(p, SetYaw + Yaw(RoomMid - p), detPlan[k].det ? Kind.Detective : Kind.Police);
            amp.post = p;
            Talker(amp.a, null, amp);
        }
        Note($"the room, drawn ({_seed}): {(Hero ? "the Shark Man's man" : "Senator Hale")} is the six's #{_target}, {_folk.Count} people and {detPlan.Count} police");
    }

    /// <summary>Everyone in the room can be spoken to: each guest once, each officer too.</summary>
    private void Talker(SwingActor a, Folk f, Man g)
    {
        if (a == null) return;
        // Exactly one of f and g is passed: f for a guest, g for an officer. Both delegates
        // re-read state on every call.
        var t = a.gameObject.AddComponent<SwingJobGalaTalker>();
        t.actor = a;
        t.can = () => CanTalk(f, g);
        t.verb = () => f != null && Naming(f) ? "IT'S YOU" : "TALK";
        t.act = () =>
        {
            // Checks again at act time, because conditions can change after the prompt was shown.
            if (!CanTalk(f, g) || _motor == null) return;
            var me = _motor.transform.position;
            if (g != null) { TalkToPolice(g, me); return; }
            if (Naming(f)) Accuse(f, "to his face");
            else Talk(f, me);
        };
    }

    /// <summary>One of the six who has already been spoken to can be named to his face, once.</summary>
    private bool Naming(Folk f) => Hero && f.s.role == Role.Candidate && f.talked > 0 && !f.accused;

    /// <summary>Whether this guest or officer can be spoken to right now.</summary>
    private bool CanTalk(Folk f, Man g)
    {
        if (!Live || _phase != Phase.Find || SwingCutscene.Playing || _motor == null || _motor.Seated || SwingDriver.Active) return false;
        var a = f != null ? f.a : g != null ? g.a : null;
        if (a == null || a.Down || a.Carried || a.Heaved || !a.isActiveAndEnabled) return false;
        // A guest must not be switched off, which TurnKiller does to the killer. An officer must
        // be on detail and not hot.
        return f != null ? !f.off : (g.detail && !g.hot);
    }

    private void StepFind(Vector3 me, float dt)
    {
        StepHands(me);
        // Each step can end the job or leave the Find phase, for example through Fail or
        // KillerMoves, so the phase is checked again before the next step.
        if (!Live || _phase != Phase.Find) return;
        StepSuspicion(me, dt);
        if (!Live || _phase != Phase.Find) return;
        if (Hero) StepKiller(dt);
        if (!Live || _phase != Phase.Find) return;
        StepSaid();
        StepWaiter();
    }

    private void Talk(Folk f, Vector3 me)
    {
        f.talked++;
        var s = f.s;
        Asked();
        // In the other mode, speaking to one of the six either reaches the senator or counts as
        // the wrong woman. Candidates there have no line of their own.
        if (!Hero && s.role == Role.Candidate)
        {
            if (f.a == _senator) PlayTalk(); else WrongWoman(f, me);
            return;
        }
        Say(f.a, s.clip, s.who, s.text, me);
        // Only non-negative notes are recorded. Heard ignores a note already held.
        if (s.note >= 0) Heard(s.note);
        Note($"talked to {f.a.name} ({s.role}, {s.says}{(s.note >= 0 ? ": " + NoteText(s.note) : "")})");
    }

    private void TalkToPolice(Man g, Vector3 me)
    {
        Asked();
        // Index 2 is for detectives. Uniformed officers use index 1 once suspicion reaches 1, and
        // index 0 below that.
        var line = PoliceSay[g.kind == Kind.Detective ? 2 : _suspicion >= 1f ? 1 : 0];
        Say(g.a, line.clip, line.who, line.text, me);
        AskedPolice();
    }

    /// <summary>Says a line and turns the speaker to look at you for as long as it plays. Returns the line's length.</summary>
    private float Say(SwingActor a, string clip, string who, string text, Vector3 me)
    {
        var seconds = SwingJobs.Speak(clip, who, text);
        if (a == null) return seconds;
        var d = me - a.Feet;
        d.y = 0;
        // The direction is flattened, and the turn is skipped when the player is almost on the
        // speaker, where the direction has no usable length.
        if (d.sqrMagnitude > 0.0001f) a.TurnTo(Yaw(d), 0.5f);
        // The speaker follows the player's head height, 1.55 above the motor, and falls back to
        // its own head when there is no motor.
        a.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.55f : a.Head, 0f, 60f);
        a.LookAway(seconds + 0.8f);
        return seconds;
    }

    /// <summary>A line that follows another, once that one has been spoken.</summary>
    private void SayAfter(float seconds, Line l)
    {
        // Holds one pending line only, so a later call replaces an earlier one. A negative _sayAt
        // means nothing is pending.
        _sayAt = _t + seconds;
        _sayNext = l;
    }

    private void StepSaid()
    {
        if (_sayAt < 0 || _t < _sayAt) return;
        _sayAt = -1f;
        SwingJobs.Speak(_sayNext.clip, _sayNext.who, _sayNext.text);
    }

    private void Heard(int note)
    {
        if (_notes.Contains(note)) return;
        _notes.Add(note);
    }

    /// <summary>
    /// A negative note gives empty text. Other values are clamped into the nine entries 0 to 8 of
    /// the note table.
    /// </summary>
    private string NoteText(int note) =>
        note < 0 ? "" : (Hero ? HNotes : VNotes)[Mathf.Clamp(note, 0, 8)];

    private string FindObjective()
    {
        var sb = new System.Text.StringBuilder(Hero ? "FIND THE SHARK MAN'S MAN" : "FIND SENATOR HALE");
        if (_notes.Count == 0) sb.Append("  ·  ASK AROUND");
        // Shows only the four newest notes. With 6 notes, indices 2 to 5 are shown.
        for (var i = Mathf.Max(0, _notes.Count - 4); i < _notes.Count; i++)
            sb.Append("  ·  ").Append(NoteText(_notes[i]));
        if (_suspicion >= 2f) sb.Append("  ·  FOLLOWED");
        else if (_suspicion >= 1f) sb.Append("  ·  WATCHED");
        return sb.ToString();
    }

    private void WrongWoman(Folk f, Vector3 me)
    {
        // Cycles through the brush-off lines. The first wrong woman adds 0.5 suspicion, and from
        // the second on DoorHalf is added with the flag set.
        var i = _brushOff++ % NoIds.Length;
        Say(f.a, NoIds[i], AGuest, NoLines[i], me);
        f.a.LookAway(3.5f);
        _wrongWomen++;
        Suspect(_wrongWomen >= 2 ? DoorHalf : 0.5f, "spoke to the wrong woman", _wrongWomen >= 2);
        Note($"spoke to the wrong woman ({f.a.name})");
    }

    private void StepKiller(float dt)
    {
        if (_killerOut || _killer == null || _killer.a == null) return;
        _findT += dt;
        // Thirty seconds before _killerAt, the killer walks to a point TalkLens from the senator
        // on his own side of her, with z capped at SoldierPace. When he stands on her spot, the
        // point falls back to behind her.
        if (!_killerTold && _findT > _killerAt - 30f && _senator != null)
        {
            _killerTold = true;
            var her = L(_senator.Feet);
            var stand = L(_killer.a.Feet) - her;
            stand.y = 0;
            var to = her + (stand.sqrMagnitude > 0.01f ? stand.normalized : Vector3.back) * TalkLens;
            to.z = Mathf.Min(to.z, SoldierPace);
            _killer.a.Walk(new[] { W(to) }, GrabReach);
            _killer.a.LookAt(() => _senator != null ? _senator.Head : _killer.a.Head, 1f, 60f);
            SwingJobs.Speak("job_gala_colonel_watch", "THE COLONEL", "Somebody's moving toward her. Watch the room.");
            Note("the tell: the Shark Man's man goes to stand near her");
        }
        if (_findT >= _killerAt) KillerMoves("he moved by himself");
        // Aim has to stay on the same candidate for 0.6 s to count. Changing targets or losing aim
        // resets the timer.
        if (AimedAt(out var aimed) && aimed == _aimAtF)
        {
            _aimAtT += dt;
            if (_aimAtT >= 0.6f) { _aimAtT = 0f; Accuse(aimed, "drew on him"); }
        }
        else { _aimAtF = aimed; _aimAtT = 0f; }
    }

    private bool AimedAt(out Folk f)
    {
        f = null;
        if (_gun == null || !SwingAbilityWheel.GunnerEnabled || (_gun.AimBlend <= 0.5f && !_gun.Scoped)) return false;
        var cam = Camera.main;
        if (cam == null) return false;
        // A dot product above 0.996 means the candidate is within about 5 degrees of the camera's
        // forward direction. The most centred candidate between 0.5 and AccuseAimFar is chosen.
        var best = 0.996f;
        foreach (var c in _folk)
        {
            if (c.s.role != Role.Candidate || c.accused || c.a == null || c.a.Down) continue;
            var to = c.a.Chest - cam.transform.position;
            var dist = to.magnitude;
            if (dist > AccuseAimFar || dist < 0.5f) continue;
            var dot = Vector3.Dot(cam.transform.forward, to / dist);
            if (dot <= best) continue;
            best = dot;
            f = c;
        }
        return f != null;
    }

    private void Accuse(Folk f, string how)
    {
        // Each candidate can be accused once. Nothing happens after the killer is out.
        if (_killerOut || f == null || f.accused || f.a == null) return;
        f.accused = true;
        var me = _motor.transform.position;
        if (f == _killer)
        {
            Note($"accused the right man ({how})");
            var e = Say(f.a, "job_gala_killer_break", AGuest, "You don't know what you're doing.", me);
            // The colonel's line is queued to follow 0.2 s after the killer's reply ends.
            SayAfter(e + 0.2f, new Line("job_gala_colonel_right", "THE COLONEL", "That's him. Don't let him reach her."));
            KillerMoves("he was named");
            return;
        }
        Note($"accused the wrong man ({how})");
        var i = _wrongMen++ % WrongMan.Length;
        var d = Say(f.a, WrongMan[i].clip, WrongMan[i].who, WrongMan[i].text, me);
        f.a.HandsUp(true, 0.3f);
        SayAfter(d + 0.3f, new Line("job_gala_colonel_wrong", "THE COLONEL", "Wrong man. And now the whole room's watching you."));
        Suspect(AtTheRail, "accused a guest", true);
        // A wrong accusation moves the killer 75 s earlier, but never to less than 35 s from now.
        // For example, _findT 100 with _killerAt 300 gives 225, and with _killerAt 150 gives 135.
        _killerAt = Mathf.Max(_findT + 30f + 5f, _killerAt - 75f);
        foreach (var g in _folk)
        {
            if (g == f || g.a == null) continue;
            // ShipCruise is compared with a squared distance. Guests inside it turn to stare at
            // the accused man.
            if ((g.a.Feet - f.a.Feet).sqrMagnitude >= ShipCruise) continue;
            g.a.LookAt(f.a, Random.Range(0.1f, 0.6f), 80f);
        }
    }

    private void KillerMoves(string why)
    {
        // Runs once, guarded by _killerOut. It switches to the Guard phase and schedules the first
        // wave 3 s later.
        if (_killerOut || !Live) return;
        _killerOut = true;
        Note($"the Shark Man's man moves: {why}");
        Reached(1);
        Go(Phase.Guard);
        _wave = 0;
        _waveT = 3f;
    }

    private void TurnKiller()
    {
        var g = _killer;
        if (g == null || g.a == null || g.a.Down) return;
        // Removing him from _folk stops all talk and aim checks on him. He becomes a hot, grabbing
        // Man posted where he stands.
        g.off = true;
        g.a.civilian = false;
        _folk.Remove(g);
        var x = ManOf(g.a, Kind.Killer);
        x.post = L(g.a.Feet);
        x.hot = true;
        x.grabs = true;
        x.retargetAt = 0f;
        g.a.HandsUp(false, 0.45f);
        g.a.LookAway(0f);
    }

    private void StepHands(Vector3 me)
    {
        StepSaid();
        // Applies only in the other mode, while he is not carried and both the senator and his rig
        // exist.
        if (Hero || _carried || _senator == null || HisRig() == null)
        {
            _wrongOn = null;
            return;
        }
        if (OnHisShoulder)
        {
            // Once the senator is on his shoulder, every officer lets go. Detail officers cool
            // down unless the alarm is raised.
            foreach (var m in _men)
                if (m.holds || m.grabs)
                {
                    m.holds = false;
                    m.grabs = false;
                    if (m.detail && !_alarm) m.hot = false;
                    m.liftT = 0f;
                }
            _herWay = false;
            _wrongOn = null;
            Note("the senator on his shoulder by his own hands: his take");
            TakeHer(me, false);
            return;
        }
        SwingActor wrong = null;
        foreach (var g in _folk)
            if (g.a != null && g.a != _senator && g.s.woman && g.a.Carried && g.a.CarriedBy == HisRig()) { wrong = g.a; break; }
        // Reacts only when the carried woman changes, so each new wrong woman speaks once.
        if (wrong == _wrongOn) return;
        _wrongOn = wrong;
        if (wrong == null) return;
        var l = NotHer[_notHerN++ % NotHer.Length];
        var d = Say(wrong, l.clip, l.who, l.text, me);
        SayAfter(d + 0.3f, new Line("job_gala_shark_nother", "THE SHARK MAN", "That isn't her."));
        Note($"a woman on his shoulder who isn't the senator: {wrong.name}");
    }

    /// <summary>The objective shown instead while a woman who is not the senator is on his shoulder.</summary>
    private string ObjectiveOver() =>
        Hero || _wrongOn == null || !_wrongOn.Carried || _wrongOn.CarriedBy != HisRig() ? null :
        (Holder == null ? "THAT'S NOT THE SENATOR" : "THAT'S NOT THE SENATOR  ·  THE POLICE ARE TAKING THE SENATOR OUT");

    private void StepWaiter()
    {
        // If no waiter is ready, _waiterNext is left as it is and the check repeats on the next
        // step. Each move schedules the next one 4 to 7 s later.
        if (_t < _waiterNext) return;
        foreach (var f in _folk)
        {
            if (f.s.role != Role.Waiter || f.a == null || f.a.Down || f.a.Carried || !f.a.Arrived) continue;
            _waiterLeg = (_waiterLeg + 1) % WaiterRound.Length;
            f.a.Walk(new[] { W(WaiterRound[_waiterLeg]) }, 0.9f);
            _waiterNext = _t + 4f + Random.Range(0f, 3f);
            return;
        }
    }

    private Vector3 HideOf(Folk f)
    {
        var at = L(f.a.Feet);
        // The side is taken from the sign of x, with 0 counted as positive. Guests past z 3.5 go
        // to a back corner, and the rest go to a side wall with z clamped to -6.8..2.8.
        return at.z > 3.5f
            ? new Vector3(Mathf.Sign(at.x == 0 ? 1 : at.x) * 8.4f, 0f, 8.8f)
            : new Vector3(Mathf.Sign(at.x == 0 ? 1 : at.x) * 7.7f, 0f, Mathf.Clamp(at.z, -6.8f, 2.8f));
    }

    /// <summary>
    /// Local x runs along _r and z along _n, and y is world up. L undoes this mapping when _r and
    /// _n are orthogonal unit vectors.
    /// </summary>
    private Vector3 W(Vector3 l) => _o + _r * l.x + Vector3.up * l.y + _n * l.z;
    private Vector3 W(float x, float y, float z) => W(new Vector3(x, y, z));
    private Vector3 L(Vector3 w)
    {
        var v = w - _o;
        return new Vector3(Vector3.Dot(v, _r), v.y, Vector3.Dot(v, _n));
    }

    /// <summary>
    /// The yaw of _n around world up, in degrees measured from +z.
    /// </summary>
    private float SetYaw => Mathf.Atan2(_n.x, _n.z) * Mathf.Rad2Deg;

    /// <summary>Throws the room away so that it is placed and built again.</summary>
    private void ForgetPlace()
    {
        // Clears the placement state and destroys the built set, so the room is placed and built
        // again.
        _placed = false;
        _raising = false;
        _raise++;
        _cands = null;
        _candI = 0;
        _placeRetry = 0f;
        _panes.Clear();
        if (_set != null) Object.Destroy(_set.gameObject);
        _set = null;
        if (_job != null) _job.ringAt = Vector3.zero;
    }
}
}
