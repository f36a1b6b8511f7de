using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>Plays the picture of a newly given power, perk or gun: the wheel opens, walks over to it and lights it up.</summary>
    [DefaultExecutionOrder(-120)]
    public sealed class SwingPowerGrant : MonoBehaviour
    {
        /// <summary>
        /// The default headline for Grant, written into the queued picture when no line is passed.
        /// </summary>
        public const string Dna = "YOUR DNA IS CHANGING";

        // The wheel comes up at WheelAt, closes from CloseAt, and the beat is over at End; the screen flash fades over FlashLen.
        const float WheelAt = 0.3f, CloseAt = 2.35f, End = 2.6f, FlashLen = 0.9f, Flash = 0.35f;
        // The wedge lights up at UnlockAt; the pointer swings over to it from SwingAt.
        const float UnlockAt = 0.8f, SwingAt = 1.2f;
        // A perk's wheel swings and unlocks on its own timing.
        const float PerkSwingAt = 0.7f, PerkUnlockAt = 1.15f;
        // A power shown on a wheel he already has open: only its icon lights up, and the beat is shorter.
        const float HisUnlockAt = 0.15f, HisEnd = 1.5f;
        // How long the switch-powers hint stays, and how long a hidden HUD is waited out.
        const float WheelLen = 4f, HudWait = 8f;

        /// <summary>
        /// The single live instance. Every static entry point goes through it, and a missing one is
        /// created on demand by Boot.
        /// </summary>
        static SwingPowerGrant _it;

        // Cleared when play starts, so no instance from a previous run is kept.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        /// <summary>
        /// Runs after the first scene loads. DontDestroyOnLoad keeps the queue and any held clock
        /// alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Skipped when an instance already exists, so a Grant that called Boot earlier does
            // not create a second object.
            if (_it != null) return;
            var go = new GameObject("~SwingPowerGrant");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingPowerGrant>();
        }

        void Awake()
        {
            // The instance taking over the static slot, whether Boot created it or it was placed
            // by hand.
            _it = this;
            // This class draws with GUI calls only and no GUILayout, so Unity's layout pass is
            // turned off.
            useGUILayout = false;
        }

        void OnEnable()
        {
            // Loading a save clears the queue through Drop, so pictures owed to the old game never
            // play in the new one.
            SwingSaveGame.Loaded += Drop;
        }

        void OnDisable()
        {
            SwingSaveGame.Loaded -= Drop;
            // A disabled instance stops running Update, so any time slowdown it still holds is
            // handed back here.
            GiveClock();
        }

        /// <summary>Whether a picture is playing or waiting to play.</summary>
        public static bool Surging => _it != null && (_it._now != null || _it._q.Count > 0);

        /// <summary>Whether the picture has the ability wheel to itself, rather than playing over the one he holds open.</summary>
        public static bool HoldsWheel
        {
            // With nothing playing, the head of the queue owns the wheel only if the player's
            // wheel is closed, because Begin marks it "his" when the wheel is open.
            get
            {
                if (_it != null)
                {
                    // With nothing playing, the head of the queue owns the wheel only if the
                    // player's wheel is closed, because Begin marks it "his" when the wheel is
                    // open.
                    if (_it._now == null) return _it._q.Count > 0 && !SwingAbilityWheel.Open;
                    return !_it._now.his;
                }
                return false;
            }
        }

        /// <summary>Whether the picture's own wheel is on screen right now.</summary>
        public static bool WheelUp => _it != null && _it._show && _it._now != null && !_it._now.his && _it._now.t >= WheelAt;

        /// <summary>Gives a power in the story, puts it in his hands and queues its picture, with the line shown over it.</summary>
        public static void Grant(string power, string line1 = Dna, Action after = null, string had = null)
        {
            // An empty name has no wedge to show, so nothing is given or queued.
            if (string.IsNullOrEmpty(power)) return;
            if (_it == null) Boot();
            // The set he held before, which the picture swings away from.
            string had2 = !string.IsNullOrEmpty(had) ? had : SwingAbilityWheel.SelectedName;
            // Giving, selecting and offering are guarded together. A failure there is logged, and
            // the picture is still queued so the after callback still runs.
            try
            {
                // Read before StoryGive so that the open state from before the give decides
                // whether the new power is offered under his hand.
                bool open = SwingAbilityWheel.Open;
                SwingAbilityWheel.StoryGive(power);
                // Saved right away so the grant survives a quit before the picture plays.
                PlayerPrefs.Save();
                SwingAbilityWheel.Reselect(power);
                if (open) SwingAbilityWheel.Offer(power);
                SwingWheelLesson.Stop();
            }
            catch (Exception e) { Debug.LogWarning("[SWING] power · " + power + " · " + e); }

            // Counted after the give, so it includes the new set. Two or more means the
            // switch-powers hint is worth showing afterwards.
            int have = 0;
            foreach (string set in Sets)
                if (SwingAbilityWheel.StoryHas(set)) have++;
            Debug.Log("[SWING] power · " + power + " · given, "
                + (SwingAbilityWheel.SelectedName == power ? "in his hands" : "NOT in his hands (no such set ready)")
                + (have > 1 ? ", the wheel said after" : ""));
            // Enqueue may run the after callback at once and skip the picture when there is no
            // wedge or no story.
            _it.Enqueue(new One { power = power, line1 = line1, after = after, wheelLine = have > 1, colour = SwingAbilityWheel.ColourOf(power) }, had2);
        }

        /// <summary>Puts an already owned set in his hands and plays the picture of the other wedges going out,
        /// leaving only the kept one.</summary>
        public static void Contain(string keep, string line1, Action after = null)
        {
            if (string.IsNullOrEmpty(keep)) return;
            if (_it == null) Boot();
            string had = SwingAbilityWheel.SelectedName;
            try
            {
                SwingAbilityWheel.Reselect(keep);
                SwingWheelLesson.Stop();
            }
            catch (Exception e) { Debug.LogWarning("[SWING] power · contained to " + keep + " · " + e); }
            Debug.Log("[SWING] power · contained: " + keep + " "
                + (SwingAbilityWheel.SelectedName == keep ? "in his hands" : "NOT in his hands"));
            // The fixed green overrides the power's own colour for every Contain picture.
            _it.Enqueue(new One { power = keep, line1 = line1, after = after, contain = true, colour = new Color(0.45f, 0.85f, 0.4f) }, had);
        }

        // Contain's wedges go out one by one, ContainEach apart, each flickering for ContainFlick; then the pointer swings to the kept one.
        const float ContainOutAt = 0.6f, ContainEach = 0.24f, ContainFlick = 0.34f;
        /// <summary>
        /// ContainEnd is longer than End so that all the wedges have time to go out before the
        /// swing and the close.
        /// </summary>
        const float ContainSwingAt = 2.25f, ContainCloseAt = 3.05f, ContainEnd = 3.3f;

        /// <summary>How visible the wedge at place <paramref name="at"/> still is during Contain's beat: the wedges
        /// go out in turn, counted round from the kept one at <paramref name="keepAt"/> (or from place 1 with no
        /// kept one), flickering down before they are gone.</summary>
        public static float Kept(int at, int keepAt, int count, in SwingAbilityWheel.Reveal rv)
        {
            // Clamped to at least 1 so the modulo below never divides by zero.
            int n = Mathf.Max(1, count);
            // The modulo is doubled up so the result is never negative. Example: with count 5 and
            // keepAt 2, place 4 gives ((4-2)%5+5)%5-1 = 1, so it is the second to go out.
            int which = keepAt < 0 ? at - 1 : ((at - keepAt) % n + n) % n - 1;
            // Example: which 1 starts at 0.6 + 1×0.24 = 0.84. At containT 1.0 that gives f =
            // (1.0-0.84)/0.34 ≈ 0.47.
            float s = ContainOutAt + Mathf.Max(0, which) * ContainEach;
            float f = (rv.containT - s) / ContainFlick;
            if (f <= 0f) return 1f;          // not going out yet
            if (f >= 1f) return 0f;          // gone
            // Flickering on and off while it fades.
            return Mathf.Repeat(rv.containT * 23f + at * 0.37f, 1f) < 0.55f - 0.45f * f ? 1f - 0.4f * f : 0.05f;
        }

        /// <summary>
        /// Indexed by the Perk constants below, and must stay the same length and order as
        /// TellKeys.
        /// </summary>
        static readonly string[] PerkIcon = { "FREERUN", "CHUTE", "CAR" };
        public const int PerkFreeRun = 0, PerkChute = 1, PerkCar = 2, PerkCount = 3;
        public static void GrantPerk(int perk, string line1, Action after = null)
        {
            // Out-of-range perks would index past PerkIcon and TellKeys.
            if (perk < 0 || perk >= PerkCount) return;
            if (_it == null) Boot();
            string had = SwingAbilityWheel.SelectedName;
            int have = 0;
            try
            {
                bool open = SwingAbilityWheel.Open;
                // Writing the told key before the picture plays makes PerkShown true at once.
                // PerkLight keeps the wedge dark anyway while the picture is queued.
                PlayerPrefs.SetInt(TellKeys[perk], 1);
                PlayerPrefs.Save();
                // A perk leaves no power set in his hands.
                SwingAbilityWheel.Reselect("NONE");
                if (open) SwingAbilityWheel.Offer("NONE");
                SwingWheelLesson.Stop();
                foreach (string set in Sets)
                    if (SwingAbilityWheel.StoryHas(set)) have++;
            }
            catch (Exception e) { Debug.LogWarning("[SWING] power · " + PerkIcon[perk] + " · " + e); }
            Debug.Log("[SWING] power · " + PerkIcon[perk] + " · told, NONE in his hands");
            // The threshold here is one set rather than Grant's two, because the new item is a
            // perk and not one of the counted sets.
            _it.Enqueue(new One { power = "NONE", perk = perk, line1 = line1, after = after,
                wheelLine = have > 0, colour = SwingAbilityWheel.ColourOf("NONE") }, had);
        }

        /// <summary>Gives a gun its picture on the gun wheel, swinging from the gun he holds to the new one.</summary>
        public static void GrantGun(SwingGunner.Weapon gun, string line1 = null, Action after = null)
        {
            // Guns are queued straight into the list without Enqueue's wedge lookup, since their
            // slots come from the gun wheel.
            if (_it == null) Boot();
            var gunner = FindAnyObjectByType<SwingGunner>();
            var n = new One { power = SwingGunner.WheelName(gun), gun = (int)gun, line1 = line1, after = after, colour = new Color(1f, 0.9f, 0.7f) };
            n.slot = SwingGunner.WheelSlotOf(gun);
            // With no gunner found the picture starts on the gun's own slot. This case never plays
            // a picture anyway, because of the check below.
            n.from = gunner != null ? SwingGunner.WheelSlotOf(gunner.Current) : n.slot;
            Debug.Log("[SWING] power · " + n.power + " · a gun given, its picture on the gun wheel");
            // Outside the story, in a network room or with no gunner, only the after callback
            // runs.
            if (!SwingSaveGame.InStory || SwingNet.InRoom || gunner == null)
            {
                Debug.Log("[SWING] power · no picture for " + n.power);
                Run(n);
                return;
            }
            _it._q.Add(n);
        }

        void Enqueue(One n, string held)
        {
            // Places are resolved when the picture is queued, not when it plays.
            n.slot = SlotOf(n.power);
            n.from = SlotOf(held);
            // An unknown held set falls back to wedge 0, so the swing still has somewhere to
            // start.
            if (n.from < 0) n.from = 0;
            // When no picture can play, the after callback still runs at once, so story steps that
            // wait on it never stall.
            if (n.slot < 0 || !SwingSaveGame.InStory || SwingNet.InRoom || SwingAbilityWheel.Instance == null)
            {
                Debug.Log("[SWING] power · no picture for " + n.power + " (" + (n.slot < 0 ? "no such wedge" : "not in a story") + ")");
                Run(n);
                return;
            }
            _q.Add(n);
        }

        static int SlotOf(string name)
        {
            var wheel = SwingAbilityWheel.Instance;
            if (wheel == null || wheel.slots == null || string.IsNullOrEmpty(name)) return -1;
            // Only the first eight wedges are searched, so a set further along counts as having no
            // wedge.
            for (int i = 0; i < wheel.slots.Length && i < 8; i++)
                if (wheel.slots[i].name == name) return i;
            return -1;
        }

        static readonly string[] TellKeys = { "swing.story.told.freerun", "swing.story.told.chute", "swing.story.told.car" };

        /// <summary>Whether the perk's picture has already been shown, read off the key the grant writes.</summary>
        public static bool PerkTold(int perk) => PlayerPrefs.GetInt(TellKeys[perk], 0) == 1;
        public static string TellKey(int perk) => TellKeys[perk];
        /// <summary>Whether a perk wedge is shown on the wheel: always outside the story, otherwise once told or earned.</summary>
        public static bool PerkShown(int perk)
        {
            // The car is checked before the story test, so even outside the story it shows only
            // once it is his.
            if (perk == PerkCar) return SwingCarDelivery.His;   // the car shows only once it's his
            if (!SwingSaveGame.InStory) return true;
            if (PerkTold(perk)) return true;

            if (perk == PerkChute) return SwingSkydive.Learned && SwingSkydive.StoryJumpDone && !SwingSkydive.TellPending;

            return SwingCourseMission.StoryRunDone && SwingStoryGuide.PastCourse;
        }
        /// <summary>How lit a perk wedge is this frame: the reveal's own ramp while it plays, dark while its
        /// picture is still waiting, otherwise lit if it is shown.</summary>
        public static float PerkLight(int perk, in SwingAbilityWheel.Reveal rv)
        {
            // While the perk's own reveal plays, its icon follows the reveal's ramp.
            if (rv.on && rv.perk == perk) return rv.iconLight;
            if (_it != null)
            {
                // A perk that is playing without its reveal being on is held dark, so its icon
                // does not appear before its moment.
                if (_it._now != null && _it._now.perk == perk) return 0f;
                // Dark while queued, even though GrantPerk has already written the told key that
                // PerkShown reads.
                for (int i = 0; i < _it._q.Count; i++) if (_it._q[i].perk == perk) return 0f;
            }
            return PerkShown(perk) ? 1f : 0f;
        }
        /// <summary>The perk's icon picture.</summary>
        public static Texture2D PerkPicture(int perk) => SwingWheelIcons.Ability(PerkIcon[perk]);

        /// <summary>A new game or a loaded one: nothing already granted is still owed.</summary>
        public static void Drop()
        {
            if (_it == null) return;
            // The clock is handed back before the playing picture is forgotten. Queued after
            // callbacks are dropped without running.
            _it.GiveClock();
            _it._q.Clear();
            _it._now = null;
            _it._show = false;
            _it._say = false;
        }

        /// <summary>Whether a power's picture is still waiting in the queue.</summary>
        public static bool StillLocked(string power)
        {
            if (_it == null || string.IsNullOrEmpty(power)) return false;
            var q = _it._q;
            for (int i = 0; i < q.Count; i++)
            {
                var n = q[i];
                // Only plain power grants count. Perk, gun and Contain pictures reuse power names
                // that are not newly locked.
                if (n.perk < 0 && n.gun < 0 && !n.contain && n.power == power) return true;
            }
            return false;
        }

        public static bool GunFrame(out GunReveal r)
        {
            r = default;
            if (_it == null || !_it._show || _it._now == null || _it._now.gun < 0) return false;
            var n = _it._now;
            float t = n.t;
            r.on = true;
            r.slot = n.slot;
            r.from = n.from;
            // The gun wheel fades in over 0.16 s from WheelAt and fades out over 0.25 s from
            // CloseAt.
            r.shown = Smooth((t - WheelAt) / 0.16f) * (1f - Smooth((t - CloseAt) / 0.25f));
            r.lit = t >= UnlockAt;
            bool holding = n.from == n.slot;
            float swing = holding ? 1f : Smooth((t - SwingAt) / 0.32f);
            // The highlight jumps from the old slot to the new one halfway through the swing.
            r.highlight = swing < 0.5f ? n.from : n.slot;
            // Clamped to at least 1 so the angle step below never divides by zero.
            int shown = Mathf.Max(1, SwingGunner.WheelShown);
            int at = SwingGunner.WheelPlace(n.slot), fromAt = SwingGunner.WheelPlace(n.from);
            if (at < 0) at = 0;
            // An unknown old place starts the swing on the gun's own place, so there is no turn.
            if (fromAt < 0) fromAt = at;
            float step = 360f / shown;
            // DeltaAngle takes the short way round. Example: with 6 places (60° step), going from
            // 300° to 0° turns +60° rather than -300°.
            float from = fromAt * step, delta = Mathf.DeltaAngle(from, at * step);
            float world = Mathf.Lerp(from, from + delta, swing) * Mathf.Deg2Rad;
            r.aim = new Vector2(Mathf.Sin(world), Mathf.Cos(world)) * (holding ? ContainOutAt : Smooth((t - SwingAt + 0.12f) / 0.12f));
            return true;
        }

        /// <summary>Scratch buffer for the wheel's place order.</summary>
        static readonly int[] _order = new int[16];

        /// <summary>The power sets counted to tell whether he has more than one.</summary>
        static readonly string[] Sets = { "GUNNER", "SWING", "FIRE", "ELECTRIC", "SPEED", "FLIGHT", "LASERS" };

        /// <summary>The ability wheel's reveal for this frame, if a power or perk picture is playing.</summary>
        public static bool Frame(out SwingAbilityWheel.Reveal r)
        {
            r = default;
            // Gun pictures are drawn by GunFrame instead. The two never report the same picture.
            if (_it == null || !_it._show || _it._now == null || _it._now.gun >= 0) return false;
            var n = _it._now;
            float t = n.t;
            bool perk = n.perk >= 0;
            float unlockAt = n.his ? HisUnlockAt : perk ? PerkUnlockAt : UnlockAt;
            float swingAt = perk ? PerkSwingAt : SwingAt;
            float f = t - unlockAt;
            // Rises from 0 to 1 over the 0.2 s after the unlock, and stays 0 before it.
            float lit = Smooth(f / 0.2f);
            r.on = true;
            r.his = n.his;
            r.slot = n.slot;
            r.from = n.from;
            r.perk = n.perk;

            if (n.contain)
            {
                r.contain = true;
                r.keep = n.slot;
                r.containT = t;
                r.shown = Smooth((t - WheelAt) / 0.16f) * (1f - Smooth((t - ContainCloseAt) / 0.25f));
                r.scale = Mathf.Lerp(0.86f, 1f, Back((t - WheelAt) / 0.24f))
                        * Mathf.Lerp(1f, 0.93f, Smooth((t - ContainCloseAt) / 0.25f));
                r.light = 1f;
                r.iconLight = 1f;
                r.pop = 1f;
                r.flash = 0f;
                // When the kept set is already in his hands, the pointer stays put with zero
                // length.
                bool kept = n.from == n.slot;
                r.swing = kept ? 1f : Smooth((t - ContainSwingAt) / 0.32f);
                r.lift = kept ? 1f : Back((t - ContainSwingAt - 0.18f) / 0.26f);
                Places(n.from, n.slot, out int fromAt, out int slotAt, out int count);
                float each = 360f / count;
                float start = fromAt * each;
                r.tipDeg = Mathf.Lerp(start, start + Mathf.DeltaAngle(start, slotAt * each), r.swing);
                float angle = r.tipDeg * Mathf.Deg2Rad;
                r.aim = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * (kept ? 0f : Smooth((t - ContainSwingAt + 0.12f) / 0.12f));
                return true;
            }

            r.shown = Smooth((t - WheelAt) / 0.16f) * (1f - Smooth((t - CloseAt) / 0.25f));
            // The wheel opens slightly small with an overshoot, and shrinks a little as it closes.
            r.scale = Mathf.Lerp(0.86f, 1f, Back((t - WheelAt) / 0.24f))
                    * Mathf.Lerp(1f, 0.93f, Smooth((t - CloseAt) / 0.25f));
            // A perk's wedge is lit throughout and its icon comes up at the unlock; a power's wedge lights up then.
            r.light = perk ? 1f : lit;
            r.iconLight = perk ? lit : 1f;
            // Example: Back(0.8) = 0.04 × (-0.64 + 2.2) + 1 ≈ 1.06, so the pop overshoots slightly
            // before settling at 1.
            r.pop = Back(f / WheelAt);
            // The flash starts at 1 on the unlock and falls off squared to 0 over 0.5 s. Example:
            // f = 0.25 gives 0.25.
            r.flash = f < 0 ? 0f : Mathf.Pow(Mathf.Clamp01(1f - f / 0.5f), 2f);

            bool holding = n.from == n.slot;
            float swing = holding ? 1f : Smooth((t - swingAt) / 0.32f);
            r.swing = swing;
            r.lift = holding ? 1f : Back((t - swingAt - 0.18f) / 0.26f);
            // The outputs come back as (held place, new place). So a is the held angle and b is
            // the new one, and the tip swings from the held wedge to the new one.
            Places(n.from, n.slot, out int heldAt, out int newAt, out int shown);
            float step = 360f / shown;
            float a = heldAt * step, b = newAt * step;
            r.tipDeg = Mathf.Lerp(a, a + Mathf.DeltaAngle(a, b), swing);
            float world = r.tipDeg * Mathf.Deg2Rad;
            r.aim = new Vector2(Mathf.Sin(world), Mathf.Cos(world)) * (holding ? 0f : Smooth((t - swingAt + 0.12f) / 0.12f));
            return true;
        }
        /// <summary>Where the held and the new set sit among the wedges the wheel shows, and how many it shows.</summary>
        static void Places(int from, int slot, out int fromAt, out int slotAt, out int count)
        {
            // Shared by every call through the static _order buffer. It is only safe because
            // everything here runs on the main thread.
            count = SwingAbilityWheel.Shown(_order, true);
            slotAt = SwingAbilityWheel.PlaceOf(slot, _order, count);
            fromAt = SwingAbilityWheel.PlaceOf(from, _order, count);
            if (slotAt < 0) slotAt = 0;
            if (fromAt < 0) fromAt = 0;
            // Applied after the lookups, so an empty wheel still gives a 360° step instead of a
            // division by zero.
            count = Mathf.Max(1, count);
        }

        /// <summary>Space, Enter or the gamepad's south button skips the picture, except where those keys
        /// belong to driving, a boat or flying.</summary>
        static bool SkipPressed()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            // Space is left alone while driving, at a helm or flying.
            bool raced = SwingDriver.Active || SwingDriver.Transitioning || SwingBoats.AtHelm || SwingAircraft.Piloting;
            // Space is checked before the flying test, but raced already covers flying, so Space
            // never skips while piloting.
            if (kb != null && !raced && kb.spaceKey.wasPressedThisFrame) return true;
            // While flying no key skips.
            if (SwingAircraft.Piloting) return false;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)) return true;
            return pad != null && pad.buttonSouth.wasPressedThisFrame;
        }

        void OnGUI()
        {
            // Drawing happens only on Repaint. _show is reset at the start of every Update, so a
            // frame in which Update did not set it draws nothing.
            if (!_show || Event.current.type != EventType.Repaint) return;
            // These hide only the drawing. Update has its own holds that stop the clock.
            if (SwingHomeScreen.HudSuppressed || SwingCutscene.Playing || SwingDirector.On) return;
            GUI.depth = -60;
            float w = Screen.width, h = Screen.height;

            if (_show && _now != null)
            {
                float t = _now.t;
                float end = _now.his ? HisEnd : End;
                if (t < FlashLen && _now.gun < 0)
                {
                    float a = 1f - t / FlashLen;
                    var c = _now.colour;
                    SwingUI.Fill(new Rect(0, 0, w, h), new Color(c.r, c.g, c.b, Flash * a * a));
                }
                float k = Smooth(t / 0.2f) * Smooth((end - t) / 0.25f);
                if (!string.IsNullOrEmpty(_now.line1))
                    SwingUI.HintLine(h * 0.022f, _now.line1, SwingUI.Ink, k, 28f);
            }
        }

        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        static float Back(float x) { x = Mathf.Clamp01(x) - 1f; return x * x * (3.2f * x + 2.2f) + 1f; }

        // One picture at a time: the rest wait in the queue.
        readonly List<One> _q = new List<One>(4);
        One _now;
        bool _show;
        float _sayAt = -99f;

        sealed class One
        {
            public string power;
            public int slot, from;
            public string line1;
            public Action after;
            public bool started, his;      // the picture has begun / it plays on the wheel he holds open
            public bool cut;               // he died while it played
            public bool sung;              // the unlock sound has played
            public bool unlocked, landed;  // the wedge has lit up / the pointer has landed on it
            public bool wheelLine;         // he has more than one power: the switch hint follows
            public bool contain;           // a Contain picture
            public int outsSaid;           // the wedges already gone out
            public float t;
            public float waited;           // seconds spent behind a hidden HUD: abandoned at 8
            public Color colour = Color.white;
            public int perk = -1, gun = -1;
        }
        public struct GunReveal
        {
            public bool on;
            public bool lit;       // the gun's wedge has lit up
            public int slot, from; // the gun's place and where it was before
            public int highlight;  // the place lit right now: the old one while it turns, the gun's at the end
            public float shown;    // how much of the wheel is up right now
            public Vector2 aim;    // the pointer, swung from the old place to the gun's
        }

        // What keeps the picture waiting: nothing, a menu, a scene or card on screen, or a hidden HUD.
        // The first of these that holds is the one reported.
        enum Hold { None, Menu, Scene, Hud }
        Hold WhatHolds()
        {
            if (_input == null) _input = FindAnyObjectByType<SwingInput>();
            // Holds are checked in order: menu, then scene, then hidden HUD. The first that
            // applies is returned, and only Hud counts toward giving up.
            if (SwingPauseMenu.Up || SwingSettingsMenu.IsOpen || SwingSettingsMenu.MapShowing || SwingCharacterEditor.Active ||
                (_input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)))
                return Hold.Menu;
            if (SwingCutscene.Playing || SwingIntroCutscene.Playing || SwingStoryOpening.Up || SwingStudioIdent.Up || SwingTitleCard.Up ||
                SwingChoice.Showing || SwingCard.Up || SwingCourseMission.ResultsUp || SwingRangeMission.ResultsUp ||
                SwingGunner.WheelUp || SwingAbilityWheel.Open || SwingFade.Alpha > 0.5f)
                return Hold.Scene;
            if (SwingHomeScreen.HudSuppressed) return Hold.Hud;
            return Hold.None;
        }
        SwingInput _input; bool _say;

        void Update()
        {
            // Cleared first, so every early return below leaves the picture undrawn for this
            // frame.
            _show = false;
            StepSay();

            if (_now == null)
            {
                if (_q.Count == 0) return;
                // The next picture is taken off the queue only when nothing is playing, so
                // pictures play one at a time in the order they were given.
                _now = _q[0];
                _q.RemoveAt(0);
            }
            var n = _now;

            // Leaving the story or reaching the home screen throws away the whole queue, including
            // callbacks that have not run.
            if (!SwingSaveGame.InStory || SwingHomeScreen.Active) { Drop(); return; }
            if (n.gun < 0 && n.perk < 0 && !SwingAbilityWheel.StoryHas(n.power))
            {
                // The power was taken away again before its picture played: skip it.
                Debug.Log("[SWING] power · " + n.power + " · taken back before its picture was over");
                // The after callback is not run for a power that was taken back.
                GiveClock();
                _now = null;
                return;
            }
            // Spidey dying under it is the death card, let it have the screen.
            if (SwingPlayerDamage.Dead)
            {
                GiveClock();
                // Marked cut only once started. A picture that has not begun just waits for the
                // death card to clear, then plays.
                if (n.started) n.cut = true;
                return;
            }
            // He died while it played: it ends at once rather than starting over.
            if (n.cut) { Debug.Log("[SWING] power · " + n.power + " · no more picture: he died under it"); Finish(n); return; }
            // The director has the screen: no picture.
            if (SwingDirector.On) { Debug.Log("[SWING] power · " + n.power + " · no picture: the director is on"); GiveClock(); Finish(n); return; }
            var why = WhatHolds();
            if (why != Hold.None)
            {
                // While held, the clock is handed back and t does not advance, so the picture
                // resumes where it paused.
                GiveClock();
                // A HUD hidden for too long: the picture is given up.
                if (why == Hold.Hud && (n.waited += Time.unscaledDeltaTime) > 8f) { Debug.Log("[SWING] power · " + n.power + " · no picture: the HUD stayed off"); Finish(n); }
                return;
            }
            if (!n.started) Begin(n);

            // Unscaled time drives the beat because world time is being slowed. Each step is
            // capped at 0.1 s, so a long frame cannot jump a whole phase.
            float dt = Mathf.Min(Time.unscaledDeltaTime, WorldScale);
            n.t += dt;
            bool perk = n.perk >= 0;
            float end = n.his ? HisEnd : n.contain ? ContainEnd : End;

            if (n.contain)
            {
                // Each wedge but the kept one goes out in turn, with a sound and every other one a rumble.
                int total = Mathf.Max(0, SwingAbilityWheel.Shown(_order, true) - 1);
                while (n.outsSaid < total && n.t >= ContainOutAt + n.outsSaid * ContainEach)
                {
                    SwingSfx.Ui(n.outsSaid == total - 1 ? "power_down" : "arc_crack");
                    if (n.outsSaid % 2 == 0) SwingRumble.Pulse(WheelAt, 0.2f, 0.08f, 0f, 0f);
                    n.outsSaid++;
                }
                if (!n.landed && n.t >= ContainSwingAt + 0.32f)
                {
                    n.landed = true;
                    SwingSfx.Ui("lamp_click");
                    SwingRumble.Catch();
                }
                // Eases into the slowdown over the first 0.18 s and back to full speed over 0.25 s
                // after the close starts.
                HoldClock(n.t < 0.18f ? Mathf.Lerp(1f, WorldScale, n.t / 0.18f)
                    : n.t > ContainCloseAt ? Mathf.Lerp(WorldScale, 1f, (n.t - ContainCloseAt) / 0.25f)
                    : WorldScale);
                if (SkipPressed())
                {
                    // Eats the jump, so the press that skips does not also make him jump.
                    if (_input != null) _input.EatJump();
                    // Max keeps t from ever moving backwards. Jumping to 0.08 s before the end
                    // lets one more frame draw before Finish.
                    n.t = Mathf.Max(n.t, end - 0.08f);
                }
                if (n.t >= end) { Finish(n); return; }
                _show = true;
                return;
            }
            float unlockAt = n.his ? HisUnlockAt : perk ? PerkUnlockAt : UnlockAt;
            // Leads the unlock by 0.8 s. With UnlockAt 0.8 it plays on the first frame, and with
            // the shorter unlock times it also fires at once.
            if (!n.sung && n.t >= unlockAt - 0.8f) { n.sung = true; SwingSfx.Ui("ability_unlock"); }
            if (!n.unlocked && n.t >= unlockAt)
            {
                n.unlocked = true;
                // On the wheel he holds open, the new power is offered under his hand.
                if (n.his) SwingAbilityWheel.Offer(n.power);
                SwingRumble.Pulse(0.55f, 0.35f, 0.14f, 0, 0);
            }
            // The pointer lands on the new wedge; on his own open wheel there is no swing.
            float swingAt = n.his ? HisUnlockAt : perk ? PerkSwingAt : SwingAt;
            // No landing when the power was already in his hands, because the pointer does not
            // move.
            if (!n.landed && !n.his && n.from != n.slot && n.t >= swingAt + 0.32f)
            {
                n.landed = true;
                SwingSfx.Ui("lamp_click");
                SwingRumble.Catch();
            }
            // His own open wheel leaves the clock and skipping alone, since the wheel is in his
            // hands.
            if (!n.his) HoldClock(n.t < 0.18f ? Mathf.Lerp(1f, WorldScale, n.t / 0.18f)
                : n.t > CloseAt ? Mathf.Lerp(WorldScale, 1f, (n.t - CloseAt) / 0.25f) : WorldScale);
            if (!n.his && SkipPressed())
            {
                if (_input != null) _input.EatJump();
                n.t = Mathf.Max(n.t, end - 0.08f);
                Debug.Log("[SWING] power · " + n.power + " · skipped");
            }
            if (n.t >= end) { Finish(n); return; }
            _show = true;
        }

        void Begin(One n)
        {
            n.started = true;
            n.t = 0f;
            // A power given while he holds the wheel open plays on that wheel.
            n.his = n.gun < 0 && SwingAbilityWheel.Open;
            if (n.perk >= 0) SwingRumble.Strike(false); else SwingRumble.Slam();
            Debug.Log("[SWING] power · " + n.power + (n.perk >= 0 ? " + " + PerkIcon[n.perk] : "") + " · the picture" + (n.his ? ", on his own wheel" : "") + " · the line: " + n.line1);
        }

        void Finish(One n)
        {
            // The clock is handed back and _now is cleared before the callback runs. That lets the
            // callback queue another grant that starts next frame.
            GiveClock();
            _show = false;
            _now = null;
            // With more than one power and nothing else queued, the switch-powers hint follows.
            if (n.started && !n.cut && n.wheelLine && _q.Count == 0) { _say = true; _sayAt = Time.unscaledTime; }
            Run(n);
        }
        static void Run(One n)
        {
            if (n.after == null) return;
            // A throwing callback is logged so that it cannot stop later pictures.
            try { n.after(); } catch (Exception e) { Debug.LogWarning("[SWING] power · " + n.power + " · what comes after · " + e); }
        }

        // The picture slows the world through the spider-sense's time override, and gives it back only if
        // it still holds the value this wrote.
        const float WorldScale = 0.1f, EaseIn = 0.18f;
        bool _clockHeld; float _clockVal;   // the value this beat wrote last frame: anyone else changing it hands it back
        void HoldClock(float want)
        {
            float o = SwingSpiderSense.Override;
            // A different non-negative value means another system has written the override since,
            // so this one lets go of it.
            if (_clockHeld && o >= 0f && !Mathf.Approximately(o, _clockVal)) _clockHeld = false;   // someone else's now
            // Never takes an override that someone else holds. It only writes when the override is
            // free (negative) or still its own.
            if (!_clockHeld && o >= 0f) return;
            SwingSpiderSense.Override = _clockVal = want;
            _clockHeld = true;
        }
        void GiveClock()
        {
            // Cleared to -1 only if the override still holds this one's value.
            if (_clockHeld && Mathf.Approximately(SwingSpiderSense.Override, _clockVal)) SwingSpiderSense.Override = -1f;   // only what this did, never what someone else now owns
            _clockHeld = false;
        }

        /// <summary>The switch-powers hint after a grant: shown for a few seconds, dropped when he opens the
        /// wheel or the HUD is hidden, and held back while driving, at a helm or flying.</summary>
        void StepSay()
        {
            if (!_say) return;
            // Dropped after 4 unscaled seconds, or once he opens the wheel, which shows he already
            // knows it.
            if ((Time.unscaledTime - _sayAt) > 4 || SwingAbilityWheel.Open || SwingHomeScreen.HudSuppressed) { _say = false; return; }
            // Held back but not cancelled, so the hint can still appear if he leaves the vehicle
            // within the 4 s.
            if (SwingDriver.Active || SwingDriver.Transitioning || SwingBoats.AtHelm || SwingAircraft.Piloting) return;
            SwingHud.Prompt(SwingAsk.Named(SwingPrompt.Key("LB", "TAB"), "HOLD  ·  SWITCH POWERS"), SwingHud.Pri.Teach);
        }
    }
}
