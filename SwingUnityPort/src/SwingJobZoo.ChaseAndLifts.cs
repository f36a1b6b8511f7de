using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The zoo job: the loose big cats darted and caged, and the rest of APEX's animals
    /// lifted off toward the dam.</summary>
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        /// <summary>The dart gun goes back into the wheel when the beat ends.</summary>
        private void TakeDartsBack()
        {
            if (!_handTried) return;
            _handTried = false;
            // The tried flag is cleared first, so a failed hand-over isn't undone twice.
            if (!_handed) return;   // nothing was handed: nothing to give back
            _handed = false;
            if (SwingAbilityWheel.SelectedName != "GUNNER")
            {
                // He switched off GUNNER after being handed it: his pick stands
                SwingAbilityWheel.Restore(SwingAbilityWheel.Selected);
                return;
            }
            // The earlier gun is taken up only when the dart gun is in hand and a different gun
            // was recorded.
            if (_gun != null && _gun.Current == SwingGunner.Weapon.Dart && _hadGun >= 0 && _hadGun != (int)SwingGunner.Weapon.Dart)
                _gun.TakeUp((SwingGunner.Weapon)_hadGun);
            SwingAbilityWheel.Restore(_hadSet);
            Note("the dart gun given back");
        }

        // --- The chase ---------------------------------------------------------

        /// <summary>The chase's objective line and prompts: the count of cats left, teaching the darts
        /// once, then marking the nearest cat on screen a shot could take.</summary>
        private void PostChase(Vector3 me)
        {
            if (!SwingHud.Play) return;
            // Counted: cats still loose, and cats already held in a cage
            int alive = 0, bound = 0;
            Prowler mark = null;
            // Only a cat nearer than HowNear and on screen can be marked. The nearest such cat
            // wins.
            float markAt = HowNear;
            foreach (Prowler p in _night)
            {
                if (p.resolved) continue;
                bool grabbed = p.grab != null && p.grab.DownNow;
                if (grabbed) bound++; else alive++;
                if (p.cat == null || p.mode == Mode.Gone || p.mode == Mode.Dead) continue;
                // A bound cat shows how far along its hold is
                bool isBound = p.mode == Mode.Bound;
                // Hold progress runs 0 to 1 against WebHold when webbed, else against 16. For
                // example, a hold of 8 unwebbed shows 0.5.
                if (isBound) { p.noted = true; SwingLooseAnimals.Note(p.cat.transform, "DOWN", Mathf.Clamp01(p.hold / (p.webbed ? WebHold : 16f))); }
                else if (p.noted) { p.noted = false; SwingLooseAnimals.Note(p.cat.transform, null); }
                // Cats already held, bound or limp are never marked as a target.
                if (grabbed || isBound || p.limp) continue;
                float d = Flat(me - p.cat.Feet);
                if (d < markAt && SwingMarker.Screen(p.cat.Middle, out _)) { markAt = d; mark = p; }
            }
            // The count line is rebuilt only when the count changes
            if (alive != _leftSayN)
            {
                _leftSayN = alive;
                _leftSay = "DART THE CATS  ·  " + alive + " LEFT";
            }
            // When none are loose, the line speaks of the cages, plural only when more than one is
            // held.
            SwingJobs.Objective(alive > 0 ? _leftSay : bound > 1 ? "THE CAGES ARE COMING UP" : "THE CAGE IS COMING UP");
            // No gun prompt is shown while he is leashed, driving or riding.
            if (SwingJobs.Leashed || _gun == null || SwingDriver.Active || SwingDriver.Transitioning || SwingRide.On) return;
            if (!(SwingAbilityWheel.GunnerEnabled && _gun.Current == SwingGunner.Weapon.Dart))
            {
                // A cat in range, and no dart gun in his hand: the same answer for a gun off the wheel and another gun chosen
                if (mark == null || !_handed || _gun.IsSwapping) return;
                if (!SwingAbilityWheel.GunnerEnabled) SwingHud.Prompt(SwingAsk.Hold(SwingBtn.LB, "TAB", "THE WHEEL  ·  PICK GUNNER FOR THE DART GUN"), SwingHud.Pri.Mission);
                else SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "THE GUN WHEEL  ·  PICK THE DART GUN"), SwingHud.Pri.Mission);
                return;
            }
            if (!_taught)
            {
                // The darts taught once: the button, and how many darts a big cat takes
                _taught = true;
                _teachUntil = Time.unscaledTime + 8f;
                // The dart count comes from the first cat that has a plan. With none, or a count
                // of 1 or less, the words fall back to "more than one".
                int need = 0;
                foreach (Prowler p in _night) if (p.cat != null && p.cat.Gore != null && p.cat.Gore.plan != null) { need = SwingSedation.AnimalDarts(p.cat.Gore.plan.kg); break; }
                _teach[0] = SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "DART");
                _teach[1] = SwingAsk.Words((need > 1 ? need + " DARTS PUT A BIG CAT TO SLEEP" : "A BIG CAT TAKES MORE THAN ONE") + "  ·  A CAGE COMES UP ROUND IT");
                Note("the chase: taught (once)");
            }
            // For 8 unscaled seconds the lesson replaces every other prompt.
            if (Time.unscaledTime < _teachUntil) { SwingHud.Prompt(_teach, 2, SwingHud.Pri.Mission, false); return; }
            // A cat marked in range: "dart it"
            if (mark != null) SwingHud.Prompt(SwingAsk.Press(SwingBtn.RT, "LEFT CLICK", "DART IT"), SwingHud.Pri.Mission);
        }

        private static string KindName(SwingBigCat.Kind k)
        {
            switch (k)
            {
                case SwingBigCat.Kind.Tiger: return "TIGER";
                case SwingBigCat.Kind.Lion: return "LION";
                default: return "LIONESS";
            }
        }

        /// <summary>One cat's arc ends: caged, put down, or away. The count is kept, and the news
        /// says it when one is taken alive.</summary>
        private void Resolve(Prowler p, Mode m)
        {
            // Resolving twice is ignored, so counts and news happen once per cat.
            if (p.resolved) return;
            p.resolved = true;
            p.mode = m;
            if (p.cat != null) SwingLooseAnimals.Caught(p.cat.transform);
            // This cat is already marked resolved, so it is not in the left count.
            int left = 0; foreach (Prowler q in _night) if (!q.resolved) left++;
            if (m == Mode.Crated) { _alive++; SwingMorality.Help(1f, "brought a big cat in alive", false); }
            else if (m == Mode.Dead) _shot++; // Gone: neither
            Note("the chase: the " + p.kind + " " + (m == Mode.Dead ? "put down" : m == Mode.Crated ? "caged" : "got away") + ", " + left + " left");
            // The news is queued only while cats remain, and only for a cat taken alive.
            if (left > 0 && m == Mode.Crated) Say("job_zoo_news_alive", "NEWS 6", "One of the zoo's cats has been taken alive.");
        }

        /// <summary>Taken alive in its cage: a bound cat is let go of its bind, and the cat is
        /// resolved as caged.</summary>
        private void Caged(Prowler p)
        {
            if (p.resolved) return;
            SwingBigCat c = p.cat;
            if (c != null)
            {
                if (p.mode == Mode.Bound)
                {
                    // A bound cat has Wrap run on it before it is let go of its bind.
                    Wrap(p);
                    c.Free();
                }
                if (p.noted) { p.noted = false; SwingLooseAnimals.Note(c.transform, null); }
            }
            // Chase state is cleared before resolving, so nothing holds a caged cat in the bind or
            // on a prey.
            p.bind = 0; p.webbed = false; p.prey = null; p.leaving = false; p.exiting = false;
            Resolve(p, Mode.Crated);
        }

        /// <summary>A caged cat lies in its cage: kept inside the walls and turned to lie along it.</summary>
        private void InCage(Prowler p)
        {
            SwingBigCat c = p.cat;
            SwingAnimalCatch gr = p.grab;
            if (c == null || c.Down || gr == null || gr.Cage == null) return;
            Vector3 lead = gr.Cage.InverseTransformPoint(c.Feet);
            // The half-widths are kept to 0 or more so the clamps stay valid in a small cage. For
            // example, Size.x 3 gives 1.5 - 0.85 = 0.65.
            float halfX = Mathf.Max(0, gr.Size.x * 0.5f - 0.85f); // a cat is long: it lies nose-to-tail along the cage
            float halfZ = Mathf.Max(0, gr.Size.z * 0.5f - 1.75f);
            lead.x = Mathf.Clamp(lead.x, -halfX, halfX); lead.z = Mathf.Clamp(lead.z, -halfZ, halfZ); lead.y = gr.Floor + 0.012f;
            // The cat keeps its heading when it is within LeftAt of the cage's yaw, else it lies
            // the other way along the cage.
            c.Ride(gr.Cage, lead, Mathf.Abs(Mathf.DeltaAngle(gr.Yaw, c.Yaw)) <= LeftAt ? 0f : 180f);
            c.Do(SwingBigCat.Doing.Lie); c.Growl();
        }

        /// <summary>A cat is killed: in its cage, asleep or bound, or loose among people. The
        /// morality is weighed, and a kill fails the chase.</summary>
        private void CatDownNight(Prowler p)
        {
            SwingBigCat c = p.cat;
            Vector3 at = c != null ? c.Middle : Vector3.zero;
            // A caged cat is already resolved, so this case is handled first. It never fails the
            // chase, and only a kill by him is harm.
            if (p.mode == Mode.Crated)
            {
                if (c != null && c.KilledByHim) SwingMorality.Harm(SwingMorality.Who.Animal, 0.5f, "killed a big cat in its cage", at, true, false, false);
                Note("the chase: the " + p.kind + " killed in its cage");
                return;
            }
            if (p.resolved || p.mode == Mode.Dead) return;
            // A cat that was asleep or bound couldn't fight back: killing it is harm
            bool helpless = p.mode == Mode.Bound || (c != null && c.Gore != null && SwingSedation.Asleep(c.Gore));
            Wrap(p);
            bool byMe = c != null && c.KilledByHim;
            if (byMe && helpless) SwingMorality.Harm(SwingMorality.Who.Animal, 0.5f, "killed a big cat that couldn't fight back", at, true, false, false);
            else if (byMe)
            {
                // A cat put down near people or stalking them counts as help
                if (p.near < LeftFor || p.mode == Mode.Stalk) SwingMorality.Help(AmongPeople, "put down a big cat among people", false);
            }
            if (c != null) SwingLooseAnimals.Caught(c.transform);
            p.mode = Mode.Dead;
            _shot++;
            Note("the chase: the " + p.kind + " killed" + (byMe ? ", by him" : ""));
            // The chase fails on any kill while chasing, whoever did it.
            if (Chasing) Fail("A CAT WAS KILLED", true);
        }

        /// <summary>The chase is over: the cats caged and held are lifted off, and the rest of the
        /// animals are asked for.</summary>
        private void ChasePassed()
        {
            _nightOn = false;
            SwingLooseAnimals.Hunt(NightHunt, false);
            Note("the chase is over: " + _alive + " caged");
            // The caged cats are taken before the list is cleared, and only those whose cage has
            // them caught.
            var keep = new List<Prowler>(_night.Count);
            foreach (Prowler p in _night)
                if (p.mode == Mode.Crated && p.cat != null && p.grab != null && p.grab.Caught) keep.Add(p);
            _night.Clear();
            Pass(true);
            SendLifts(keep);
            AskTheRest();
        }

        /// <summary>The caged cats go on helicopters toward the dam. A cage no helicopter comes for
        /// is left to go when he can't see it.</summary>
        private void SendLifts(List<Prowler> caged)
        {
            var grabs = new List<SwingAnimalCatch>(caged.Count);
            for (int i = 0; i < caged.Count; i++)
            {
                Prowler p = caged[i]; SwingBigCat c = p.cat; SwingAnimalCatch g = p.grab;
                g.onAway = x => Gone(c);
                g.onLift = x => SettleForLift(c, x);
                _lifts.Add(new Lifted { grab = g, cat = c });
                grabs.Add(g);
            }
            if (grabs.Count == 0) return;
            // All lifts head for the dam from the first cage's position.
            SwingAnimalCatch.SendFor(grabs, SwingAnimalCatch.ToDam(grabs[0].Cage != null ? grabs[0].Cage.position : Vector3.zero),
                transform, MakeShip, g =>
                {
                    // No helicopter for this cage: it goes when he can't see it
                    foreach (Lifted l in _lifts)
                        if (l.grab == g) { LeaveUnseen(l.cat, g); Note("the lift: no helicopter for " + g.what + ": gone when he can't see it"); }
                });
            // Ship is read only after SendFor, which is where a cage gets its helicopter.
            foreach (Lifted l in _lifts) if (l.grab != null) l.ship = l.grab.Ship;
        }

        private SwingStoryDamChopper MakeShip(Transform parent, Vector3 at, float yaw)
            => Hero ? SwingStoryDamChopper.MakeMilitary(parent, at, yaw) : SwingStoryDamChopper.Make(parent, at, yaw, false);

        /// <summary>A cat hanging under the helicopter lies down in its cage.</summary>
        private static void SettleForLift(SwingBigCat c, SwingAnimalCatch g)
        {
            if (c == null || c.Down || g == null || g.Cage == null) return;
            c.Do(SwingBigCat.Doing.Lie);
        }

        // --- The rest ----------------------------------------------------------

        /// <summary>The rest of APEX's animals, besides the big cats: caged in the yard the first
        /// moment he can't see the yard, then lifted off toward the dam.</summary>
        private void AskTheRest()
        {
            if (_restAsked || !_placed) return;
            _restAsked = true;
            // The yard bounds are wide enough for both offsets whichever way _r and _n point. Each
            // axis is twice the sum of their absolute parts.
            Vector3 a = _r * 11.5f, b = _n * 13f;
            Bounds yard = new Bounds(W(0, 2f, 5f), new Vector3((Mathf.Abs(a.x) + Mathf.Abs(b.x)) * 2f, 6f, (Mathf.Abs(a.z) + Mathf.Abs(b.z)) * 2f));
            // Only the first unseen moment starts the steps; _restAt below 0 means not yet
            // started.
            SwingUnseen.When(() => yard, () => { if (_restAsked && _restAt < 0) _restAt = 0; });
            Note("the rest of APEX's animals: caged in the yard the first moment he can't see it");
        }

        /// <summary>One cage of the rest per step; after the last, they are sent for.</summary>
        private void StepRest()
        {
            if (_restAt >= 0 && _restAt < Rest.Length)
            {
                // A cage that throws is logged and skipped. The index still moves on, so the later
                // cages and the send still happen.
                try { MakeRest(_restAt); } catch (Exception e) { Debug.LogException(e); }
                _restAt++;
                if (_restAt >= Rest.Length) SendRest();
            }
        }

        private void MakeRest(int i)
        {
            if (_nightRoot == null) { _nightRoot = new GameObject("The zoo's cats, loose").transform; _nightRoot.SetParent(transform, false); }
            var (what, size, rx, rz, rb) = Rest[i];
            Vector3 pos = Ground(W(rx, 0f, rz));
            float yaw = SetYaw + rb;
            SwingAnimalCatch g = SwingAnimalCatch.Holding(_nightRoot, pos, yaw, size, what);
            RestCage h = new RestCage { what = what, grab = g, ph = i * 1.7f };
            Transform cage = g.Cage; float fl = g.Floor;
            // Standing on the cage floor where there is one, else on the ground
            Func<Vector3, float> floor = q => g != null && g.FloorUnder(q, out float fy2) ? fy2 : Ground(q).y;
            switch (i)
            {
                case 0: // The wolf pack
                    for (int k = 0; k < 3; k++)
                    {
                        // Each beast gets a fixed seed, so the same animals come up every time.
                        SwingBeast w = SwingBeast.Make(SwingBeast.Kind.Wolf, _nightRoot, cage.TransformPoint((k - 1) * 1f, fl, k == 1 ? -0.15f : 0.15f), yaw + (k == 1 ? 180f : 0f), 5101 + k);
                        if (w == null) continue;
                        w.GroundAt = floor; w.Doing = SwingBeastRig.Do.Lie; g.Carry(w.transform); h.animals.Add(w);
                    }
                    break;
                case 1: // The two bears
                    for (int k = 0; k < 2; k++)
                    {
                        SwingBeast w = SwingBeast.Make(SwingBeast.Kind.Bear, _nightRoot, cage.TransformPoint(k == 0 ? -0.85f : 0.85f, fl, 0f), yaw + (k == 1 ? 180f : 0f), 5201 + k);
                        if (w == null) continue;
                        w.GroundAt = floor; w.Doing = SwingBeastRig.Do.Lie; g.Carry(w.transform); h.animals.Add(w);
                    }
                    break;
                case 2: // An elephant cow
                    {
                        SwingElephant cow = SwingElephant.Make(SwingElephant.Kind.Cow, _nightRoot, cage.TransformPoint(0, fl, 0), yaw, 5301);
                        if (cow != null) { cow.doze = WebOnce; g.Carry(cow.transform); h.animals.Add(cow); }
                        break;
                    }
                case 3: // The white tiger, lying in its cage
                    {
                        SwingBigCat t = SwingBigCat.Make(SwingBigCat.Kind.Tiger, _nightRoot, cage.TransformPoint(0, fl + 0.012f, 0), yaw, 5401);
                        if (t != null) { t.Ride(cage, new Vector3(0, fl + 0.012f, 0), 0); t.Do(SwingBigCat.Doing.Lie); h.animals.Add(t); }
                        break;
                    }
                case 4: // The python, laid along the cage
                    {
                        float len = HouseTop;
                        SwingSnake pyth = SwingSnake.Make(_nightRoot, SwingSnake.Look.Python, len, cage.TransformPoint(0, fl, len * 0.5f - 0.1f), yaw, 5501);
                        if (pyth != null) { pyth.Stop(); g.Carry(pyth.transform); h.snake = pyth; }
                        break;
                    }
                default: // A perch in the cage, with two eagles on it
                    {
                        Transform perch = SwingPrimitives.Create(null, "Perch", PrimitiveType.Cylinder, SwingLairKit.Std("Cage perch", new Color(0.36f, 0.29f, 0.2f), 0.2f, 0f));
                        float top = fl + 1.05f; float half = size.x * 0.5f;
                        perch.localPosition = new Vector3(0, top, 0); perch.localRotation = Quaternion.Euler(0, 0, LeftAt);
                        perch.localScale = new Vector3(0.1f, half, 0.1f);
                        g.Dress(perch);
                        for (int e = 0; e < 2; e++)
                        {
                            SwingRaptorRig ea = SwingRaptorRig.Make(_nightRoot, SwingRaptorRig.Kind.BaldEagle, 1f, "Caged eagle " + e);
                            if (ea == null) continue;
                            h.eagles.Add(ea); h.perch.Add(new Vector3(e == 0 ? -0.42f : 0.42f, top + 0.055f, 0)); h.perchYaw.Add(e == 0 ? 0 : 180f);
                        }
                        PoseEagles(h, 0);
                        break;
                    }
            }
            g.onAway = x => StrikeHeld(h);
            _rest.Add(h); _lifts.Add(new Lifted { grab = g });
            Note("the rest: " + what + " caged in the yard at (" + pos.x.ToString("0") + ", " + pos.z.ToString("0") + ")");
        }

        /// <summary>All the rest, one string, toward the dam. A cage no helicopter comes for goes,
        /// with its animals, when he can't see it.</summary>
        private void SendRest()
        {
            var gs = new List<SwingAnimalCatch>(_rest.Count);
            // Cages already sent or waiting are not asked for again.
            foreach (RestCage h in _rest) if (h.grab != null && !h.grab.Sent && !h.grab.Waiting) gs.Add(h.grab);
            if (gs.Count == 0) return;
            int n = SwingAnimalCatch.SendFor(gs, SwingAnimalCatch.ToDam(gs[0].Cage.position), transform, null, g =>
            {
                foreach (RestCage h in _rest)
                    if (h.grab == g) { RestCage held = h; Transform ca = g.Cage; SwingUnseen.When(() => ca != null ? SwingUnseen.Of(ca) : default, () => { StrikeHeld(held); if (held.grab != null) held.grab.Strike(); }, g.transform); }
            });
            Note("the rest: " + n + " of " + gs.Count + " cages sent for, toward the dam");
        }

        /// <summary>Removes a cage's animals, its snake and its eagles, and drops the cage from the rest.</summary>
        private void StrikeHeld(RestCage h)
        {
            foreach (Component c in h.animals) if (c != null) Gone(c.gameObject);
            h.animals.Clear();
            if (h.snake != null) { h.snake.Gone(); h.snake = null; }
            foreach (SwingRaptorRig r in h.eagles) r?.Destroy();
            h.eagles.Clear();
            _rest.Remove(h);
        }

        /// <summary>Run out: every cage of the rest is struck.</summary>
        private void StrikeRest()
        {
            // The loop runs backward because StrikeHeld removes the cage from _rest.
            for (int i = _rest.Count - 1; i >= 0; i--) { RestCage h = _rest[i]; StrikeHeld(h); if (h.grab != null) h.grab.Strike(); }
            // This resets to not-asked, so AskTheRest can place the yard again.
            _rest.Clear(); _restAt = -1; _restAsked = false;
        }

        /// <summary>Sets the two eagles on their perch, turned with the cage, with an occasional
        /// look to the side.</summary>
        private void PoseEagles(RestCage h, float dt)
        {
            SwingAnimalCatch g = h.grab;
            if (g == null || g.Cage == null) return;
            Transform cage = g.Cage;
            float now = Time.time;
            for (int i = 0; i < h.eagles.Count; i++)
            {
                SwingRaptorRig r = h.eagles[i];
                if (r == null) continue;
                Vector3 o = cage.TransformPoint(h.perch[i]);
                Vector3 ax = cage.right;
                float yaw = g.Yaw + h.perchYaw[i] + Mathf.DeltaAngle(g.Yaw, cage.eulerAngles.y);
                // The side look is two sines multiplied, so it comes and goes irregularly. Each
                // eagle is offset by its cage's phase and its index.
                float d = FireFar * Mathf.Sin(now * 0.7f + h.ph + i * LookReach) * Mathf.Sin(now * 0.23f + i);
                var pose = new SwingRaptorRig.Pose
                {
                    pos = o + Vector3.up * r.LegStand, yaw = yaw, pitch = 6f, breath = 0.5f + 0.5f * Mathf.Sin(now * 1.9f + h.ph + i), fluff = 0.35f,
                    foldL = 1f, foldR = 1f, stand = 1f, curl = 1f, tailPitch = -6f,
                    headAt = new Vector3(0, 0.085f, 0.045f), headYaw = yaw + d, headPitch = 5f, dt = dt,
                };
                pose.footAtR = o + ax * (0.055f * r.k); pose.footAtL = o - ax * (0.055f * r.k);
                r.Apply(in pose, 0);
            }
        }

        /// <summary>Late in the frame, the eagles follow their cages. Skipped during a replay.</summary>
        private void LateRest()
        {
            if (_rest.Count == 0 || SwingReplay.Replaying) return;
            float dt = Time.deltaTime;
            foreach (RestCage h in _rest) if (h.eagles.Count > 0) PoseEagles(h, dt);
        }

        // --- Again ---

        /// <summary>Again after the chase: every cat not caged is cleared and comes out again. The
        /// dart gun goes back in his hand if he had it.</summary>
        private void AgainChase()
        {
            foreach (Prowler p in _night)
            {
                if (p.mode == Mode.Crated) continue; // already caged: nothing to reset
                if (p.cat != null) SwingLooseAnimals.Caught(p.cat.transform);
                Gone(p.wrap); p.wrap = null;
                if (p.grab != null) p.grab.Strike(); p.grab = null;
                Gone(p.cat); p.cat = null;
                p.mode = Mode.Coming; p.resolved = p.leaving = p.webbed = p.run = p.exiting = p.limp = p.noted = false;
                p.bind = p.hold = p.cool = p.farT = 0; p.prey = null; p.near = 999f;
            }
            // The next cat comes out 3 seconds after the reset.
            _nextOut = _nightT + 3f;
            _says.Clear(); SyncPowers();
            if (_handed) // the dart gun goes back out: he's still on the job
            {
                SwingAbilityWheel.Hand("GUNNER", out _);
                _gun?.TakeUp(SwingGunner.Weapon.Dart);
            }
            else _handTried = false; // not handed: try again
            _leftSayN = -1;
            StartMusic("job_zoo_hunt");
            Note("again, from the chase");
        }

        /// <summary>The chase is called off: the dart gun is given back and the night ends.</summary>
        private void ChaseOff(bool atOnce)
        {
            TakeDartsBack();
            if (_nightOn || _night.Count > 0) EndNight(atOnce);
        }

        // --- Voicing ---

        private void Say(string clip, string who, string text) { _says.Enqueue((clip, who, text)); }
        private void StepSays()
        {
            // Lines stay queued, not dropped, through cutscenes and his death.
            if (_says.Count == 0 || Time.unscaledTime < _sayFree || SwingCutscene.Playing || SwingPlayerDamage.Dead) return;
            var l = _says.Dequeue();
            float h = SwingJobs.Speak(l.Item1, l.Item2, l.Item3);
            // The next line waits for this clip's length plus WebOnce, in unscaled time, so
            // pausing doesn't shorten the gap.
            _sayFree = Time.unscaledTime + h + WebOnce;
        }

        // --- The city: where the cats come out ---

        private static float CellX => SwingCityBoxes.CellX;
        private static float CellZ => SwingCityBoxes.CellZ;

        /// <summary>
        /// A grid cell's centre lies at (g + 0.5) cells. With CellX / U of 100, gx 2 sits at x 250.
        /// </summary>
        private static Vector3 NodeAt(int gx, int gz)
            => Ground(new Vector3((gx + 0.5f) * CellX / U, 0, (gz + 0.5f) * CellZ / U));

        /// <summary>
        /// This is the inverse of NodeAt, rounded to the nearest centre. With CellX / U of 100, x
        /// 250 gives 2.5 - 0.5 = 2, and x 299 still gives 2.
        /// </summary>
        private static void NodeOf(Vector3 p, out int gx, out int gz)
        {
            gx = Mathf.RoundToInt(p.x * U / CellX - 0.5f);
            gz = Mathf.RoundToInt(p.z * U / CellZ - 0.5f);
        }

        private static bool NodeOk(int gx, int gz)
            => SwingRoads.RoadAllowed((gx + 0.5f) * CellX, (gz + 0.5f) * CellZ, 0f);

        /// <summary>Whether a road runs between two street corners, sampled along the way and
        /// remembered per edge.</summary>
        private bool EdgeOk(int ax, int az, int bx, int bz)
        {
            // Put the lower corner first so that (a, b) and (b, a) share one cache key and one
            // road test.
            if (ax > bx || (ax == bx && az > bz)) { int qx = ax; ax = bx; bx = qx; int qz = az; az = bz; bz = qz; }
            // Each coordinate keeps only its low 16 bits, so corners more than 65536 apart on one
            // axis share a key.
            long key = ((long)(ax & 0xFFFF) << 48) | ((long)(az & 0xFFFF) << 32)
                     | ((long)(bx & 0xFFFF) << 16) | (long)(bz & 0xFFFF);
            if (_edges.TryGetValue(key, out bool ok)) return ok;
            float x0 = (ax + 0.5f) * CellX, z0 = (az + 0.5f) * CellZ;
            float x1 = (bx + 0.5f) * CellX, z1 = (bz + 0.5f) * CellZ;
            // There is one sample every FirstLeaves along the longer axis, and at least one step.
            // The loop runs to s == steps, so both end corners are tested too.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(z1 - z0)) / FirstLeaves));
            ok = true;
            // The edge counts as road only if every sample is allowed. The first one that fails
            // stops the loop.
            for (int s = 0; s <= steps && ok; s++)
                ok = SwingRoads.RoadAllowed(Mathf.Lerp(x0, x1, s / (float)steps), Mathf.Lerp(z0, z1, s / (float)steps), 0f);
            // The cache is dropped all at once past 4096 entries. Later edges are then tested
            // again from scratch.
            if (_edges.Count > 4096) _edges.Clear(); // too many edges: relearn rather than grow
            _edges[key] = ok;
            return ok;
        }

        /// <summary>A cat comes out near a street corner within reach of him but out of his sight,
        /// heading down a road it can walk.</summary>
        private bool ComeOut(Prowler p, Vector3 me)
        {
            NodeOf(me, out int hx, out int hz);
            // This is the reach in whole cells, rounded up so the full 2230.8 is covered on each
            // axis.
            int reachX = Mathf.CeilToInt(2230.8f / CellX), reachZ = Mathf.CeilToInt(2230.8f / CellZ);
            // There are at most 8 random corners. If none fits, the cat stays in for now and false
            // is returned.
            for (int tries = 0; tries < 8; tries++)
            {
                int gx = hx + UnityEngine.Random.Range(-reachX, reachX + 1), gz = hz + UnityEngine.Random.Range(-reachZ, reachZ + 1);
                Vector3 corner = NodeAt(gx, gz);
                float far = Flat(corner - me);
                // The corner must lie between SpawnNear and SpawnFar from him, on ground where a
                // road is allowed.
                if (far < SpawnNear || far > SpawnFar || !NodeOk(gx, gz)) continue;
                // A random first direction, wrapped with & 3, spreads the cats over all four roads
                // out of a corner rather than favouring one.
                int first = UnityEngine.Random.Range(0, 4);
                for (int k = 0; k < 4; k++)
                {
                    int dir = (first + k) & 3;
                    int nx = gx + StepX[dir], nz = gz + StepZ[dir];
                    if (!EdgeOk(gx, gz, nx, nz)) continue;
                    Vector3 along = NodeAt(nx, nz) - corner; along.y = 0;
                    float len = along.magnitude;
                    // Shorter edges are skipped, and this also keeps the divide below off zero
                    // length.
                    if (len < 1f) continue;
                    along /= len;
                    // The cat is set 40% of the way down the road, but never more than 22 out. It
                    // then walks back toward the corner, so it comes round it.
                    Vector3 at = Ground(corner + along * Mathf.Min(22f, len * 0.4f));
                    // The spot is tested again, because it can be nearer him or in his view even
                    // when the corner isn't.
                    if (Flat(at - me) < SpawnNear || SwingArmy.InHisView(at)
                        || SwingJobUnseen.Seen(new Bounds(at + Vector3.up * SlamBind, new Vector3(3f, TrailerZ, 3f)), null)) continue;
                    // The seed is offset by the cat's index in the night, so each prowler gets its
                    // own.
                    SwingBigCat t = SwingBigCat.Make(p.kind, _nightRoot, at, Yaw(-along), 90 + _night.IndexOf(p));
                    t.onDown += x => CatDownNight(p);
                    p.cat = t;
                    SwingLooseAnimals.Loose(t.transform, SwingLooseAnimals.Of(p.kind), MiddleOf(t));
                    p.holds = t.holds; p.webs = t.Webs;
                    p.gx = gx; p.gz = gz; p.px = nx; p.pz = nz;
                    p.mode = Mode.Roam; p.run = true; p.exiting = false; p.cool = 4f;
                    p.growlAt = _nightT + UnityEngine.Random.Range(3f, 6f);
                    t.Walk(new[] { corner }, true);
                    Grab(p);
                    Note("the chase: the " + p.kind + " out at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "), " + Flat(at - me).ToString("0")
                        + " m from him, round the corner from (" + corner.x.ToString("0") + ", " + corner.z.ToString("0") + ")");
                    return true;
                }
            }
            return false;
        }
    }
}
