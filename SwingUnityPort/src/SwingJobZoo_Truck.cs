/*
 * Handles the men's last fight, the middle truck's dressing and doors, and the look at its back
 * that ends in a LOAD IT or LET IT GO choice. StepLook either rolls the trucks out or lets
 * AtTheBack offer the look, and an interact press there starts PlayLook. PlayLook's cutscene opens
 * the choice when its line ends and waits until something is picked; its end calls LookEnd, which
 * acts on the pick and stores it in _picked. A later StepLook then rolls out, and BeginChase reads
 * _picked == 2 to add the middle rig's cat to the chase. _lookDoor and _lookDoorTo hold the door
 * state that StepDoors animates, and _lookFilm marks a look in progress.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobZoo
    {
        // ---------------- The men's end, and the third truck ----------------

        private void Fight(Man g, Vector3 me, int index)
        {
            // && binds tighter than ||, so a man retargets when _t passes retargetAt or when his
            // current foe is no longer up. Either way the next retarget waits another 1.1 s.
            if (_t >= g.retargetAt || g.foe != null && !Up(g.foe))
            {
                g.retargetAt = _t + 1.1f;
                g.foe = Foe(g);
            }
            // Men on the player's side fire only at a foe and go calm at their watch without one.
            // The others fire at their foe only while the player is at least 18 m from them, and
            // only every third man by index (0, 3, 6...). The rest get a null target.
            if (g.military == Hero)
            {
                if (g.foe == null) { Calm(g, g.watch); return; }
                Loose(g, Chest(g.foe) * U);
            }
            else Loose(g, g.foe != null && (me - Feet(g)).magnitude >= 18f && index % 3 == 0 ? Chest(g.foe) * U : (Vector3?)null);
        }

        private void MenOver()
        {
            // Does nothing before the hands are on. After that every man still up goes calm at his
            // watch before _hands is told it is over.
            if (!_handsOn) return;
            foreach (Man g in _men) if (Up(g)) Calm(g, g.watch);
            _hands.Over();
        }

        private bool MenLeft { get { return _handsOn && !_hands.Empty; } }

        private void StrikeMen()
        {
            // Unlike MenOver this is immediate. It also clears the men list and resets the three
            // counts to -1.
            _hands.Now(); _handsOn = false;
            _uLoaders = _uGuards = _uCrew = -1; _men.Clear(); _partyDue = false;
        }

        private bool Stands(Rig r)
        {
            // Every condition must hold: the truck is built, not wrecked, loose or driven, and the
            // rig is not leaving. The cage must be shut, the rig loaded, and the cat up and still
            // the cage's own cat. If any fails, for instance the cage is opened, StepLook rolls
            // out and PlayLook refuses to start.
            return r != null && r.truck != null && r.truck.root != null && r.truck.initialized
                && !r.truck.wrecked && !r.truck.loose && !r.truck.driven && !r.leaving
                && r.cage != null && !r.cage.Opened && r.loaded && r.cat != null && !r.cat.Down
                && r.cage.Cat == r.cat;
        }

        private Vector3 TailOf(Rig r)
        {
            // A ground point 4.30 m behind the truck root along its local -z. AtTheBack measures
            // the player's reach from here.
            return Ground(r.truck.root.TransformPoint(0f, 0f, -4.3023667f));
        }

        // Dresses the middle truck, swings its doors open and lights its lamp.
        private void OpenTheMiddleTruck()
        {
            // Only the middle rig (index 1) gets this treatment. It returns quietly when that
            // truck isn't built.
            Rig r = _rigs[1];
            if (r == null || r.truck == null || r.truck.root == null) return;
            DressApex(r.truck.root);
            // Current and target are both set to 1, so StepDoors has nothing to animate and the
            // doors snap fully open to 1.32.
            _lookDoor = 1f; _lookDoorTo = 1f;
            r.truck.SetDoors(1.32f, 1.32f);
            Lamp(true);
        }

        private void ShutTheMiddleTruck(bool now)
        {
            // With now false only the target drops, and StepDoors swings the doors shut over
            // DoorSwing seconds. With now true the doors and the lamp change at once.
            _lookDoorTo = 0f;
            if (!now) return;
            _lookDoor = 0f;
            Rig r = _rigs[1];
            if (r != null && r.truck != null && r.truck.root != null) r.truck.SetDoors(0f, 0f);
            Lamp(false);
        }

        private void StepDoors(float dt)
        {
            // MoveTowards with dt / DoorSwing means a full swing between 0 and 1 takes DoorSwing
            // seconds. If the truck is gone, the value jumps to the target so the animation stops.
            if (Mathf.Approximately(_lookDoor, _lookDoorTo)) return;
            Rig r = _rigs[1];
            if (r == null || r.truck == null || r.truck.root == null) { _lookDoor = _lookDoorTo; return; }
            _lookDoor = Mathf.MoveTowards(_lookDoor, _lookDoorTo, dt / DoorSwing);
            r.truck.SetDoors(_lookDoor * 1.32f, _lookDoor * 1.32f);
            // The lamp is only ever switched off here, once less than a fifth of the swing is left
            // while closing. Opening lights it through OpenTheMiddleTruck.
            if (_lookDoor < 0.2f) Lamp(false);
        }

        private void Lamp(bool on)
        {
            // Returns early when there is no lamp or it is already in the asked state, so the
            // replay notes only real changes.
            if (_apexLamp == null || _apexLamp.enabled == on) return;
            _apexLamp.enabled = on;
            SwingReplay.NoteLight(_apexLamp);
        }

        // Build the middle truck's dressing: crates of vaccine, one syringe case on top and
        // a work lamp. Built on the truck itself, so they open with its doors and leave with it.
        private void DressApex(Transform root)
        {
            if (root == null) return;
            // A truck is dressed once: if its ApexName child already exists, only the lamp
            // reference is picked up again. The materials are shared and built the first time
            // only.
            Transform old = root.Find(ApexName);
            if (old != null) { _apexLamp = old.GetComponentInChildren<Light>(true); return; }
            if (_apexWood == null)
            {
                _apexWood = SwingLairKit.Std("APEX crate", new Color(0.22f, 0.25f, 0.17f), 0.15f, 0f);
                _apexDark = SwingLairKit.Std("APEX batten", new Color(0.10f, 0.11f, 0.08f), 0.2f, AmongPeople);
                _apexFoam = SwingLairKit.Std("APEX case foam", new Color(0.05f, 0.05f, 0.055f), 0.05f, 0f);
                _apexGlass = SwingLairKit.Std("APEX syringe", new Color(0.82f, 0.86f, 0.88f), 0.85f, 0f);
                _apexSteel = SwingLairKit.Std("APEX needle", new Color(0.70f, 0.72f, 0.75f), SlamBind, 0.9f);
                _apexDose = SwingLairKit.Lit("APEX dose", new Color(0.62f, 0.38f, 0.08f), new Color(0.22f, 0.12f, 0.02f), 0.7f);
            }
            // It is parented with worldPositionStays false, so every position below is local to
            // the truck.
            Transform pile = new GameObject(ApexName).transform;
            pile.SetParent(root, false);
            // The middle rig's floor and deck height.
            float floor = 1.1242603f;
            float deck = 1.5902367f;
            Color ink = new Color(0.86f, 0.85f, 0.76f);
            // A crate with its dark bands and print.
            Transform Crate(Vector3 at, Vector3 size, float yaw)
            {
                Transform c = new GameObject("APEX crate").transform;
                c.SetParent(pile, false);
                c.localPosition = at;
                c.localRotation = Quaternion.Euler(0f, yaw, 0f);
                SwingLairKit.Box(c, new Vector3(0f, size.y * 0.5f, 0f), size, _apexWood, false, 0f, "Crate");
                // The front face is at -z half depth. Bands and labels sit a few millimetres in
                // front of it so they show on the face.
                float face = -size.z * 0.5f;
                SwingLairKit.Box(c, new Vector3(0f, size.y * 0.06f, face - 0.006f), new Vector3(size.x + 0.01f, size.y * 0.08f, 0.012f), _apexDark, false, 0f, "Batten");
                SwingLairKit.Box(c, new Vector3(0f, size.y * 0.94f, face - 0.006f), new Vector3(size.x + 0.01f, size.y * 0.08f, 0.012f), _apexDark, false, 0f, "Batten");
                Label(c, "APEX", new Vector3(0f, size.y * 0.58f, face - 0.016f), 0f, size.y * 0.34f, ink);
                Label(c, "U.S. GOVERNMENT  ·  DO NOT OPEN", new Vector3(0f, size.y * BoltBind, face - 0.016f), 0f, size.y * 0.075f, ink);
                return c;
            }
            // The second crate sits at floor + 0.52, the first crate's height, so it stacks on it.
            // The third carries the needle case and the fourth stands on the deck.
            Crate(new Vector3(-0.22f, floor, -1.05f), new Vector3(0.78f, 0.52f, 0.56f), 0f);
            Crate(new Vector3(-0.20f, floor + 0.52f, -1.12f), new Vector3(0.66f, 0.42f, 0.50f), 7f);
            Transform top = Crate(new Vector3(AmongPeople, floor, -1.62f), new Vector3(0.50f, 0.44f, 0.50f), -4f);
            Crate(new Vector3(-0.74f, deck, -2.20f), new Vector3(0.40f, 0.36f, 0.40f), 3f);
            // On its top, the syringe case: open, with the syringe rows showing.
            Transform kit = new GameObject("Needle case").transform;
            kit.SetParent(top, false);
            // A local y of 0.44 equals the top crate's height, so the case rests on its lid.
            kit.localPosition = new Vector3(0f, 0.44f, BindDecay);
            SwingLairKit.Box(kit, new Vector3(0f, 0.17f, 0.035f), new Vector3(0.48f, 0.34f, 0.030f), _apexDark, false, 0f, "Case");
            SwingLairKit.Box(kit, new Vector3(0f, 0.135f, 0.012f), new Vector3(0.44f, 0.240f, 0.020f), _apexFoam, false, 0f, "Foam");
            Label(kit, "APEX", new Vector3(0f, AmongPeople, 0.016f), 0f, 0.05f, ink);
            for (int i = 0; i < 6; i++)
            {
                // Six syringes 0.052 apart starting at -0.17 put x at -0.17 through 0.09. Each one
                // has a barrel, a dose inside it, a plunger above and a needle running from 0.08
                // down to 0.035.
                float x = -0.17f + i * 0.052f;
                float z = -0.006f;
                SwingLairKit.Rod(kit, new Vector3(x, 0.08f, z), new Vector3(x, 0.20f, z), 0.020f, _apexGlass, "Syringe");
                SwingLairKit.Rod(kit, new Vector3(x, 0.088f, z - 0.002f), new Vector3(x, 0.17f, z - 0.002f), 0.014f, _apexDose, "Dose");
                SwingLairKit.Rod(kit, new Vector3(x, 0.20f, z), new Vector3(x, 0.245f, z), 0.008f, _apexDark, "Plunger");
                SwingLairKit.Rod(kit, new Vector3(x, 0.08f, z), new Vector3(x, 0.035f, z), 0.004f, _apexSteel, "Needle");
            }
            // Three vials in the case, with their caps.
            for (int v = 0; v < 3; v++)
            {
                // v % 2 picks the column and the integer v / 2 picks the row. Vials 0 and 1 sit at
                // y 0.07 and vial 2 at 0.17, each with its cap 0.038 higher.
                float x = 0.15f + (v % 2) * BindDecay;
                float y = 0.07f + (v / 2) * 0.10f;
                SwingLairKit.Shape(kit, PrimitiveType.Cylinder, new Vector3(x, y, -0.008f),
                    new Vector3(0.026f, 0.032f, 0.026f), _apexDose, default, "Vial");
                SwingLairKit.Shape(kit, PrimitiveType.Cylinder, new Vector3(x, y + 0.038f, -0.008f),
                    new Vector3(0.028f, 0.006f, 0.028f), _apexSteel, default, "Vial's cap");
            }
            // Dressing, not props: nothing here throws a shadow into the cage.
            foreach (Renderer rd in pile.GetComponentsInChildren<Renderer>())
                rd.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // A cold work lamp over the crates.
            _apexLamp = SwingLairKit.Point(pile, new Vector3(0f, 2.55f, -1.55f), new Color(0.84f, 0.92f, 1f), 1.4f, LockPace, "APEX");
            SwingReplay.Touch(pile);
        }

        // Once a choice is made or the middle truck no longer stands, the trucks roll;
        // until then the back of the middle truck offers the look.
        private void StepLook(Vector3 me)
        {
            Rig now = _rigs[1];
            // The colonel's line is spoken on this path whatever the pick was.
            if (_picked != 0 || !Stands(now)) { SwingJobs.Speak("job_zoo_colonel_go", "THE COLONEL", "That's all three loaded. Roll out."); RollOut(); return; }
            AtTheBack(now, me, "SHUT THE DOOR");
        }

        private void RollOut()
        {
            // (i + 2) % 3 gives rig 1 a 0 s stagger, rig 2 7 s and rig 0 14 s, so the middle truck
            // leaves first at _t + CutReach. Its doors close animated.
            for (int i = 0; i < _rigs.Length; i++) _rigs[i].leaveAt = _t + CutReach + 7f * ((i + 2) % 3);
            ShutTheMiddleTruck(false);
            Go(Phase.Out);
        }

        private bool AtTheBack(Rig r, Vector3 me, string verb)
        {
            // No prompt while a look is running, during any cutscene, while driving or seated. In
            // range means within LookReach flat and between 1 m below and 2.6 m above the tail
            // point.
            if (_lookFilm != null || SwingCutscene.Playing || SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated) return false;
            Vector3 back = TailOf(r);
            Vector3 from = me - back;
            if (Flat(from) > LookReach || from.y < -1f || from.y > 2.6f) return false;
            // _atTruck is set whenever the player is in range, even if interact isn't pressed.
            _atTruck = true;
            SwingHud.Prompt(SwingAsk.Interact(verb), SwingHud.Pri.Interact);
            if (_input == null) _input = _motor.GetComponent<SwingInput>();
            if (_input == null || !_input.InteractPressed) return false;
            // The press is consumed so the same input isn't acted on again.
            _input.ConsumeInteract();
            PlayLook();
            return true;
        }

        // ---------------- The cutscene ----------------

        private static SwingCutscene.Shot Held(float at, float len, Vector3 eye, Vector3 look, float fov, string note, System.Func<Vector3> on)
        {
            SwingCutscene.Shot s = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            s.hand = BindDecay;  // handheld: this look is the player's
            return s;
        }

        // Moves the eye toward what it looks at by the given metres.
        private static void PushIn(SwingCutscene.Shot s, float metres)
        {
            // The distance is absolute because the direction is normalized. An eye 3 m from its
            // target pushed in by 0.75 ends 2.25 m away.
            s.eyeTo = s.eye + (s.look - s.eye).normalized * metres;
        }

        private void PlayLook()
        {
            Rig r = _rigs[1];
            // Stands is checked again because the rig can change between the prompt and the press.
            if (!Stands(r)) return;
            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> says = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> lines = new List<SwingCutscene.Line>();
            Transform root = r.truck.root;
            float back = -3.4023666f;
            float sill = 1.1242603f;
            Color ink = Hero ? new Color(SlamBind, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f);
            // The top crate: the syringe case.
            Vector3 needles = root.TransformPoint(AmongPeople, sill + 0.44f + 0.15f, -1.58f);
            // 1. In through the doors: the case.
            Vector3 eye = root.TransformPoint(0.22f, 0f, back - 1.05f);
            // The eye is placed 1.05 m behind the doors at 1.62 m above the ground there.
            eye.y = Ground(eye).y + 1.62f;
            SwingCutscene.Shot a = Held(0f, 4.4f, eye, needles, FirstLeaves, "THE BACK OF THE TRUCK", () => needles);
            PushIn(a, 0.75f);
            a.aperture = 2.8f;
            shots.Add(a);
            SwingBigCatCage cage = r.cage;
            SwingBigCat cat = r.cat;
            Vector3 mid = cage.transform.TransformPoint(0f, cage.Floor + 0.70f, 0.15f);
            Vector3 eye2 = cage.transform.TransformPoint(1.85f, 0f, 1.05f);
            eye2.y = Ground(eye2).y + 1.55f;
            float lineLen = 0f;
            if (Hero) SwingJobs.FilmSay(says, lines, 4.9f, "job_zoo_colonel_look", "THE COLONEL",
                    "That's for the vets, son. Load it.", ink, out lineLen);
            else SwingJobs.FilmSay(says, lines, 4.9f, "job_zoo_shark_look", "THE SHARK MAN",
                    "APEX. They've started on them already.", ink, out lineLen);
            // The line starts at 4.9 s, and the hold ends 0.35 s after it finishes. A 3 s line
            // gives a hold of 8.25 s.
            float hold = 4.9f + lineLen + 0.35f;
            // 2. On the cat, held for the rest of the scene while the line is spoken.
            SwingCutscene.Shot face = Held(4.4f, hold + TrailerZ - 4.4f, eye2, mid, 34f, "THE CAT", () => cat != null ? cat.Middle : mid);
            PushIn(face, AmongPeople);
            face.aperture = 2.4f;
            shots.Add(face);
            // At 4.35 s, just before the cut at 4.4 s, the cat stands and turns toward the second
            // eye so it faces the camera.
            says.Add(new SwingCutscene.Cue { at = 4.35f, act = () => { if (cat != null) { cat.Do(SwingBigCat.Doing.Stand); cat.LookAt(() => eye2); } } });
            says.Add(new SwingCutscene.Cue { at = HouseTop, sound = true, act = () => { if (cat != null) cat.Growl(); } });
            // The choice opens when the hold ends. The film then waits until Picked is non-zero,
            // and noSkip keeps it from being skipped past the choice.
            says.Add(new SwingCutscene.Cue { at = hold, act = () => _choice.Begin() });
            Note("the middle truck: the look");
            // The look is the player's call: held until LOAD IT or LET IT GO is picked.
            _lookFilm = SwingCutscene.Play("THE ZOO AT NIGHT: the middle truck", shots, says, lines,
                () => mid, LookEnd, null).Fades(0.35f, 0.01f).WaitAt(hold + SlamBind, () => _choice.Picked != 0).Exposed();
            _lookFilm.noSkip = true;
        }

        // The look is over: the choice is read, the cat paces again, and the pick is acted on.
        private void LookEnd()
        {
            // This guard makes a second call a no-op once the film has ended and the choice is
            // closed.
            if (_lookFilm == null && !_choice.Open) return;
            _lookFilm = null;
            int pick = _choice.Picked;
            _choice.Close();
            Rig r = _rigs[1];
            // If the cat is still in its own cage, it paces again along a 0.76 m line just above
            // the cage floor.
            if (r != null && r.cat != null && r.cage != null && r.cage.Cat == r.cat)
            {
                float fl = r.cage.Floor + 0.012f;
                r.cat.LookAt(null);
                r.cat.Pace(new Vector3(0f, fl, -0.38f), new Vector3(0f, fl, 0.38f));
            }
            // Nothing chosen, or the job is no longer live.
            if (pick == 0 || r == null || !Live) { Note("the middle truck: no answer"); return; }
            // _picked is set only past the guard, so a look with no answer leaves StepLook
            // offering it again.
            _picked = pick;
            Note("the middle truck: " + (pick == 1 ? "LOAD IT" : "LET IT GO"));
            if (Hero)
            {
                // Letting it go as the hero marks the rig and opens the cage, and BeginChase later
                // takes this rig's cat.
                if (pick == 2)
                {
                    r.let = true;
                    r.cage.Open(false);
                    SwingJobs.Speak("job_zoo_colonel_letgo", "THE COLONEL", "Son. That one's on you. Roll out.");
                }
                else SwingJobs.Speak("job_zoo_colonel_go", "THE COLONEL", "That's all three loaded. Roll out.");
                RollOut();
            }
            else
            {
                // For the other side, keeping the cat marks the rig and closes the doors animated.
                // Letting it go opens the cage.
                if (pick == 1)
                {
                    r.kept = true;
                    ShutTheMiddleTruck(false);
                    SwingJobs.Speak("job_zoo_shark_kept", "THE SHARK MAN", "Then the needle's in it by morning. Open the others.");
                }
                else
                {
                    // The alarm is read before Open is called, so whether the line is spoken
                    // depends on the alarm state beforehand.
                    bool alarmWas = _alarm;
                    r.cage.Open(false);
                    if (alarmWas) SwingJobs.Speak("job_zoo_shark_letgo", "THE SHARK MAN", "Good. Now the others.");
                }
            }
        }

        private void OnGUI()
        {
            // Draws only on Repaint events while the choice is open. Depth -62 puts it in front of
            // GUI drawn at higher depths, at 62% of the screen height.
            if (Event.current.type != EventType.Repaint || !_choice.Open) return;
            GUI.depth = -62;
            _choice.Draw(Screen.height * 0.62f, "LOAD IT", "LET IT GO", 1f);
        }
    }
}
