using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobZoo
    {
        private bool Chasing { get { return _phase == Phase.Chase; } }

        // Starts the chase with the cats that got out: for the hero, the zoo's own cats and
        // the middle rig's cat if it was let go; otherwise every opened rig's cat.
        // False when nothing got out.
        private bool BeginChase()
        {
            // Clears any earlier chase at once before a new one starts.
            EndNight(true);
            if (_nightRoot == null) { _nightRoot = new GameObject("The zoo's cats, loose").transform; _nightRoot.SetParent(transform, false); }
            List<SwingBigCat> cats = new List<SwingBigCat>(3);
            if (Hero)
            {
                // The zoo's own cats get out too; they are spawned afresh, the residents put away.
                for (int i = 2; i >= 0; i -= 2)
                    if (i < _residents.Count && _residents[i] != null && !_residents[i].Down)
                    {
                        SwingBigCat resident = _residents[i];
                        _night.Add(new Prowler { kind = resident.kind });
                        // A null entry keeps the cats list lined up with _night, so the new
                        // prowler gets a fresh cat instead of being adopted.
                        cats.Add(null); _letOut.Add(resident);
                        _residents.RemoveAt(i);
                        SwingUnseen.PutAway(resident.gameObject);
                    }
                Rig m = _rigs[1];
                // Clearing the rig's cat hands the animal over to the chase, so the rig no longer
                // owns it.
                if (_picked == 2) { _night.Add(new Prowler { kind = Cargo[1] }); cats.Add(m != null ? m.cat : null); if (m != null) m.cat = null; }
            }
            else
                for (int i = 0; i < _rigs.Length; i++)
                    if (_rigs[i] != null && _rigs[i].cage != null && _rigs[i].cage.Opened)
                    { _night.Add(new Prowler { kind = Cargo[i] }); cats.Add(_rigs[i].cat); _rigs[i].cat = null; }
            // No chase is started when nothing got out.
            if (_night.Count == 0) { Note("the chase: nothing got out"); return false; }
            Go(Phase.Chase);
            _nightOn = true; _nightDone = true; _nightT = 0f; _nextOut = 4f; _alive = _shot = 0;
            SwingLooseAnimals.Hunt(NightHunt, true);
            _edges.Clear();  // nothing from before the chase counts
            SyncPowers();
            // cats[i] lines up with _night[i] because each add above pushed to both lists
            // together.
            for (int i = 0; i < _night.Count; i++)
                if (cats[i] != null && !cats[i].Down) Adopt(_night[i], cats[i]);
            // Put the job's set away once, then stage the chase.
            if (!_putAway) { _putAway = true; PutAway(); }
            SwingJobs.Stage(ChaseStage, Vector3.zero, null, AgainChase);
            StartMusic("job_zoo_hunt");
            // The dart gun is offered afresh for this chase.
            _handed = _handTried = false; _taught = SwingJobs.Passed(_job);
            _teachUntil = -1f;
            _sayFree = Time.unscaledTime + WebOnce;
            if (Hero)
                Say("job_zoo_colonel_darts", "THE COLONEL", "The Shark Man's men cut the lions' fence on their way out. There are cats in the streets. Dart them. We'll lift the cages out.");
            else
                Say("job_zoo_shark_darts", "THE SHARK MAN", "They've run for the streets, and the police will shoot them on sight. Dart them first. My pilots will lift the cages out.");
            Say("job_zoo_news_loose", "NEWS 6", "This just in. Big cats from the zoo are loose on the city's streets tonight. Police are asking everyone to stay indoors.");
            List<string> kinds = new List<string>(3);
            foreach (Prowler p in _night) kinds.Add(p.kind.ToString() + (p.cat != null ? " (its own, from the zoo)" : ""));
            Note(string.Format("the chase: {0} to dart ({1})", _night.Count, string.Join(", ", kinds.ToArray())));
            return true;
        }

        private void Adopt(Prowler p, SwingBigCat c)
        {
            // The chase's handler replaces the job's usual one; capturing the prowler lets the
            // handler know which cat went down.
            c.onDown -= CatDown;
            Prowler mine = p;
            c.onDown += delegate(SwingBigCat x) { CatDownNight(mine); };
            p.cat = c;
            SwingLooseAnimals.Loose(c.transform, SwingLooseAnimals.Of(p.kind), MiddleOf(c));
            p.holds = c.holds; p.webs = c.Webs;
            p.mode = Mode.Roam; p.run = true; p.exiting = true;
            p.cool = 4f;  // it walks a beat before it looks around properly
            p.growlAt = _nightT + Random.Range(3f, 6f);
            c.Walk(ExitPath(c.Feet, SideOf(p)), true);
            Grab(p);
        }

        // Watches one cat with a net that cages it once it is down, and reports back
        // when it is caged, wakes in the cage, or gets loose again.
        private void Grab(Prowler p)
        {
            SwingBigCat c = p.cat;
            if (c == null || c.Gore == null) return;
            Prowler me = p;
            SwingAnimalCatch g = SwingAnimalCatch.Watch(c.Gore, CatCage, _nightRoot,
                "the " + p.kind.ToString());
            // The cat counts as held down while it is bound and awake.
            g.heldDown = delegate { return me.mode == Mode.Bound && me.cat != null && !me.cat.Down; };
            g.facing = delegate { return me.cat != null ? me.cat.Yaw : 0f; };
            g.onCaged = delegate { Caged(me); };
            g.onWoke = delegate { InCage(me); };
            g.onLoose = delegate { Note(string.Format("the chase: the {0} was up before its cage: loose again", me.kind)); };
            p.grab = g;
        }

        // Ends the chase. At once, everything is removed straight away; otherwise the cats
        // still out are settled and removed once they're out of sight.
        private void EndNight(bool atOnce)
        {
            // At once, the queued lines, the let-out residents, the lifts and the rest are also
            // removed.
            if (atOnce)
            {
                _says.Clear();
                foreach (SwingBigCat c in _letOut) if (c != null) Gone(c.gameObject);
                _letOut.Clear();
                foreach (Lifted l in _lifts)
                {
                    Gone(l.cat);
                    if (l.grab != null) l.grab.Strike();
                    if (l.ship != null && !l.ship.Gone) l.ship.Release();
                }
                _lifts.Clear();
                StrikeRest();
            }
            foreach (Prowler p in _night)
            {
                if (p.cat != null) SwingLooseAnimals.Caught(p.cat.transform);
                // A prowler with no cat is struck at once, whatever the mode.
                if (atOnce || p.cat == null)
                {
                    Gone(p.wrap);
                    if (p.grab != null) p.grab.Strike();
                    Gone(p.cat);
                }
                else
                {
                    // Marks it resolved without overwriting a Dead mode.
                    if (!p.resolved) { p.resolved = true; if (p.mode != Mode.Dead) p.mode = Mode.Gone; }
                    LeaveUnseen(p.cat, p.grab);
                }
            }
            if (_night.Count > 0 || _nightOn) Note("the chase ends" + (atOnce ? ", at once" : ""));
            _night.Clear(); _nightOn = false;
            SwingLooseAnimals.Hunt(NightHunt, false);
        }

        // Removes the cat and its net once both are out of sight.
        private void LeaveUnseen(SwingBigCat cat, SwingAnimalCatch grab)
        {
            if (cat == null) { if (grab != null) grab.Strike(); return; }
            SwingUnseen.When(delegate
            {
                if (cat == null) return new Bounds();
                Bounds b = SwingUnseen.Of(cat.transform);
                if (grab != null && grab.Cage != null) b.Encapsulate(SwingUnseen.Of(grab.Cage));
                return b;
            }, delegate
            {
                Gone(cat);
                if (grab != null) grab.Strike();
            }, cat.transform);
        }

        private void ForgetLetOut()
        {
            foreach (SwingBigCat c in _letOut) if (c != null) Gone(c.gameObject);
            _letOut.Clear();
        }

        private static void Gone(Component c) { if (c != null) Gone(c.gameObject); }

        private static void Gone(GameObject go)
        {
            if (go == null) return;
            SwingReplay.Ghost(go);
            Object.Destroy(go);
        }

        // Runs the chase each frame: ends it if the job moved on, pauses it during cutscenes,
        // death, title cards and retries, and passes it once no cat is left unresolved.
        private void StepNight(Vector3 me)
        {
            StepSays();
            // Counting down so removals do not skip the next entry.
            for (int i = _lifts.Count - 1; i >= 0; i--) if (_lifts[i].grab == null) _lifts.RemoveAt(i);
            StepRest();
            // Runs nothing further during a replay.
            if (!_nightOn || SwingReplay.Replaying) return;
            if (!Chasing) { Note("the chase: the job is over or another's: the cats off the streets"); EndNight(false); return; }
            if (SwingCutscene.Playing || SwingPlayerDamage.Dead || SwingTitleCard.Up || SwingJobs.Retrying) return;
            float dt = Time.deltaTime;
            // A paused frame does not advance the chase clock.
            if (dt <= 0f) return;
            _nightT += dt;
            StepHits(me);
            int live = 0;
            for (int i = 0; i < _night.Count; i++) { Prowler p = _night[i]; StepProwler(p, me, dt); if (!p.resolved) live++; }
            // Passes only when every prowler is resolved.
            if (live == 0) ChasePassed();
        }

        private void StepChase(Vector3 me)
        {
            SwingGunner.LendDartGun();
            HandDarts();
            if (SwingJobs.Leash(ChaseAway(me), ChaseLeft, LeftFor, SpawnNear, "GET BACK TO THE CATS")) { Fail("YOU LEFT THE CATS", false); return; }
            PostChase(me);
        }

        // Flat distance to the nearest cat still out; 0 when there is none.
        private float ChaseAway(Vector3 me)
        {
            float d = float.MaxValue;
            foreach (Prowler p in _night)
                if (p.cat != null && p.mode != Mode.None && p.mode != Mode.Dead && p.mode != Mode.Gone)
                    d = Mathf.Min(d, Flat(me - p.cat.Feet));
            // Returns 0 with no cat out, so the leash is not tripped.
            return d == float.MaxValue ? 0f : d;
        }

        // Hands over the dart gun once per chase, when the player is free to take it:
        // the current weapon and wheel set are remembered.
        private void HandDarts()
        {
            if (_gun == null) _gun = _motor.GetComponent<SwingGunner>();
            // Tried only once per chase, even if GUNNER is not on the wheel.
            if (_handTried || _gun == null) return;
            // Waits until the player is on the ground or driving, and not in a cutscene or ride.
            if (SwingCutscene.Playing || SwingRide.On || SwingDriver.Transitioning || (!_motor.Grounded && !SwingDriver.Active)) return;
            _handTried = true;
            // Remembers the current weapon so it can be shown as put by, or given back.
            _hadGun = (int)_gun.Current;
            // The dart gun is one of GUNNER's wheel weapons.
            _handed = SwingAbilityWheel.Hand("GUNNER", out _hadSet);
            if (_handed) _gun.TakeUp(SwingGunner.Weapon.Dart);
            Note(_handed ? "the dart gun handed over (GUNNER, his " + ((SwingGunner.Weapon)_hadGun).ToString() + " put by)" : "GUNNER isn't on his wheel: no dart gun handed over");
        }
    }
}
