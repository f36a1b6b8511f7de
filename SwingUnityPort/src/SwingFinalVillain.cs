using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// a character taste in the classic stories: the player wears a finished character whole - THEIR SIZE (a hair larger than MINE, so the switch reads), THEIR ABILITIES (the wheel built just for them) and THEIR LOOK over that - and gets his own look, size and wheel back when it's over.
    ///
    /// finish a story as one, and that character's animal powers can be flipped onto your own wheel.
    /// </summary>
    [DefaultExecutionOrder(30650)]
    public sealed class SwingFinalVillain : MonoBehaviour
    {
        public static readonly string[] Names = { "MY GUY", "THE SHARK MAN", "THE COLONEL" };

        public static int Wanted;
        /// <summary>the earned-character records, one per story.</summary>
        public const string SharkReward = "swing.story.earnedCharacter.1";
        public const string ColonelReward = "swing.story.earnedCharacter.2";
        /// <summary>the wheel of earned animal powers worn over your own.</summary>
        public const string EarnedWheel = "ANIMAL POWERS";
        private static int animalPick;

        private const float FadeOut = 0.3f;
        private const float Hold = 0.12f;
        private const float FadeIn = 0.4f;

        private static SwingFinalVillain _it;

        public enum Who { MyGuy = 0, SharkMan = 1, Colonel = 2 }
        private enum Phase { Still = 0, Out = 1, In = 2 }

        public static bool Earned(Who who)
        {
            if (who == Who.MyGuy) return false;
            // A character counts as earned only when its record holds exactly 1. MY GUY is never
            // an earned character.
            return PlayerPrefs.GetInt(who == Who.SharkMan ? SharkReward : ColonelReward, 0) == 1;
        }

        public static bool AnyEarned => Earned(Who.SharkMan) || Earned(Who.Colonel);

        public static void Award(Who who)
        {
            if (who == Who.MyGuy) return;
            PlayerPrefs.SetInt(who == Who.SharkMan ? SharkReward : ColonelReward, 1);
            // The award is saved at once so it survives a crash.
            PlayerPrefs.Save();
        }

        public static bool UsingEarnedWheel => SwingAbilityWheel.WornHere && SwingAbilityWheel.Worn == EarnedWheel;

        /// <summary>puts the earned animal powers on over your own wheel, or takes them off again.</summary>
        public static void FlipPowers()
        {
            // Flipping is refused while a character is worn, when none is earned, or when some
            // other borrowed wheel is on. Only the earned wheel or your own is swapped.
            if (On || !AnyEarned || (SwingAbilityWheel.WornHere && !UsingEarnedWheel)) return;
            if (UsingEarnedWheel)
            {
                // The pick is remembered so putting the earned wheel back on opens where it was
                // left.
                animalPick = SwingAbilityWheel.Selected;
                SwingAbilityWheel.TakeOff();
                return;
            }
            // The earned wheel keeps only the animal slots plus CHANGE FORM and MEGAS, not
            // movement.
            var powers = Array.FindAll(Table(), slot => slot.animals != 0 || slot.name == "CHANGE FORM" || slot.name == "MEGAS");
            SwingAbilityWheel.Wear(EarnedWheel, powers, animalPick);
        }

        public static float Size = 1.12f; // a hair larger than MINE, so the switch reads
        public static float JumpHeight = 2.5f;

        public static Who Worn { get; private set; } = Who.MyGuy;
        public static bool On => Worn != Who.MyGuy;
        public static string Name => Names[(int)Worn];

        public static SwingProceduralRig Rig => _it ? _it._rig : null;

        /// <summary>whether the worn character can start his RT burst right now.</summary>
        public static bool RtSprints { get; private set; }

        public static bool Bursting => _it && _it._burstLeft > 0f;

        /// <summary>how far he's down on all fours (0..1).</summary>
        public static float AllFours { get; private set; }
        public static bool AllFoursBursts = true;

        /// <summary>his burst speed, as a multiplier on the same animation clock.</summary>
        public static float BurstSpeed = 1.45f;
        /// <summary>how long a burst lasts (seconds).</summary>
        public static float BurstFor = 2.5f;
        /// <summary>a rest after his burst ends before the next one can start (seconds).</summary>
        public static float BurstRest = 2f;
        /// <summary>the burst's current speed factor, smoothed.</summary>
        public static float BurstK { get; private set; } = 1f;
        public static readonly string[] Soon = new string[0];
        private float _burstLeft, _burstKV, _foursV;
        private float _restUntil = -9f;
        private float _burstEnded = -9f;
        private int _stepWas = -1;
        /// <summary>the first stretch of sprinting teaches the burst (unscaled seconds) until he's done it once.</summary>
        private float _taughtSprint;
        private bool _sprinted;
        private bool _breathing;
        private float _taught;
        private bool _slammed;
        private string _taughtSet;
        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private SwingFirePower _fire;
        private SwingCharacterSkinData _his;
        private Vector3 _hisScale = Vector3.one;
        private int _pick, _lookVersion = -1;
        private Phase _phase;
        private float _phaseT;
        private int _to;

        /// <summary>
        /// Static state is reset at startup so a play session never starts with a character still
        /// worn.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            Worn = Who.MyGuy;
            _it = null;
            BurstK = 1f;
            AllFours = 0f;
            RtSprints = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one instance ever exists. It is hidden and survives scene loads.
            if (FindAnyObjectByType<SwingFinalVillain>()) return;
            var go = new GameObject("~SwingFinalVillain") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingFinalVillain>();
        }

        private void Awake()
        {
            _it = this;
            useGUILayout = false;
            SwingAbilityWheel.Picked += OnPicked;
        }

        private void OnDestroy()
        {
            SwingAbilityWheel.Picked -= OnPicked;
        }

        /// <summary>MEGAS is a toggle, not a verb: picking it sends them circling or off, and the wheel goes back to what was in hand.</summary>
        private static void OnPicked(int slot)
        {
            // MEGAS reacts only on a worn or earned wheel. TakeBack returns the selection to the
            // slot held before.
            if ((!On && !UsingEarnedWheel) || !SwingAbilityWheel.WornHere || SwingAbilityWheel.SelectedName != "MEGAS") return;
            SwingApexMegalodons.On = !SwingApexMegalodons.On;
            SwingToast.Big("MEGAS", SwingApexMegalodons.On ? "CIRCLING" : "SENT OFF", SwingUI.VillainC, 2.5f, "megas");
            SwingAbilityWheel.TakeBack();
        }

        private bool Resolve()
        {
            if (!_motor)
            {
                _motor = FindAnyObjectByType<SwingPlayerMotor>();
                _rig = null;
                _fire = null;
            }
            if (!_motor) return false;
            if (!_rig) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (!_fire) _fire = _motor.GetComponent<SwingFirePower>();
            // When the motor is found again, rig and fire are looked up afresh. Without a rig
            // nothing in Update runs.
            return _rig;
        }

        private static bool Filming => SwingCutscene.Playing || SwingIntroCutscene.Playing || SwingTitleCard.Up || SwingDirector.On;

        private bool CanSwitch()
        {
            return !Filming && !SwingDriver.Active && !SwingDriver.Transitioning && !SwingRide.On && !SwingBoats.AtHelm
                && !SwingAircraft.Piloting && !SwingPlayerDamage.Dead && !SwingHomeScreen.Active && !SwingCharacterEditor.Active;
        }

        // his wheel: on foot, flight, swing, the cats and the other animals, CHANGE FORM and MEGAS.
        private static SwingAbilityWheel.Slot[] Table()
        {
            SwingAbilityWheel.Slot S(string name) => new SwingAbilityWheel.Slot { name = name, ready = true, speed = 1, tint = SwingAbilityWheel.ColourOf(name) };
            var onFoot = S("ON FOOT"); onFoot.freeRun = true; onFoot.freeRunAlways = true; onFoot.jumpHeight = JumpHeight;
            var fly = S("FLIGHT"); fly.fly = true;
            var swing = Array.Find(SwingAbilityWheel.DefaultSlots(), x => x.name == "SWING");
            swing.name = "SWING"; swing.tint = SwingAbilityWheel.ColourOf("SWING"); swing.ready = true; swing.freeRun = true; swing.freeRunAlways = true; swing.jumpHeight = JumpHeight;
            var bigCats = S(CatsSet); bigCats.fire = true; bigCats.animals = (int)SwingApexBeasts.HisCats;
            // Animal kind numbers here select the beast type each set releases.
            var snakes = S("SNAKES"); snakes.fire = true; snakes.animals = 3;
            var bears = S("BEARS"); bears.fire = true; bears.animals = 5;
            var wolves = S("WOLVES"); wolves.fire = true; wolves.animals = 6;
            var animals = S("ANIMALS"); animals.fire = true; animals.animals = 4;
            var changeForm = S("CHANGE FORM");
            var megas = S("MEGAS");
            var open = new System.Collections.Generic.List<SwingAbilityWheel.Slot> { onFoot, fly, changeForm, swing, bigCats, snakes, bears, wolves, animals, megas };
            // Sets in Soon show on the wheel but can't be picked.
            foreach (var name in Soon) { var s = S(name); s.ready = false; open.Add(s); } // nothing else speaks yet
            return open.ToArray();
        }

        /// <summary>the cat set's name follows the giant's cat kind (1 tigers, otherwise lions).</summary>
        private static string CatsSet => SwingApexGiant.CatKind == 1 ? "TIGERS" : "LIONS";

        /// <summary>HIS pounce landed (SwingPlayerMotor's slam): a burst of beasts where it struck, and the lesson is learnt.</summary>
        public static void Slammed(Vector3 at, Vector3 normal)
        {
            if (!On) return;
            SwingApexBeasts.Burst(at, normal, false, -1);
            if (_it) _it._slammed = true;
        }

        private void Teach()
        {
            if (!SwingHud.Tips || !SwingHud.Play || !_motor) return;
            string active = SwingAbilityWheel.SelectedName;
            // Changing the selected set restarts its hint timer. Each hint shows for a limited
            // number of unscaled seconds.
            if (active != _taughtSet) { _taughtSet = active; _taught = 0; }
            _taught += Time.unscaledDeltaTime;
            if (active == "CHANGE FORM" && !SwingApexGiant.Has && _taught < 9)
            { SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "FORMS"), SwingHud.Pri.Teach); return; }
            if (SwingAbilityWheel.AnimalSpray > 0 && _taught < 7 && !(_fire && _fire.Holding))
            { SwingHud.Prompt(SwingAsk.Either(SwingBtn.LT, SwingBtn.RT, "RIGHT CLICK", "LEFT CLICK", active, SwingGesture.Hold), SwingHud.Pri.Teach); return; }
            if (!_slammed && !_motor.Grounded && !_motor.Climbing && !SwingAbilityWheel.FlightEnabled && !SwingApexGiant.Has)
            { SwingHud.Prompt(SwingAsk.DoubleTap(SwingBtn.B, "C", "SLAM · SNAKES"), SwingHud.Pri.Teach); return; } // taught until he's used it once
        }

        private void LateUpdate()
        {
            // the palm glow on both hands while he's worn - not in water, cutscenes, replays or giant form.
            if (!On || !_rig || SwingSwim.Wet || Filming || SwingReplay.Replaying || SwingApexGiant.Has) return;
            var cam = Camera.main; if (!cam) return;
            if (!_glow) Glow();
            // The two hands breathe out of phase (offset 1.9 rad) so the glows don't pulse
            // together.
            float t = Time.time, breath = 0.78f + 0.22f * Mathf.Sin(t * 1.85f);
            Palm(cam, _rig.BoneElbowL, _rig.BoneWristL, breath, _fire && SwingAbilityWheel.AnimalSpray > 0 ? _fire.FireAnim(true) : 0);
            Palm(cam, _rig.BoneElbowR, _rig.BoneWristR, 0.78f + 0.22f * Mathf.Sin(t * 1.85f + 1.9f),
                _fire && SwingAbilityWheel.AnimalSpray > 0 ? _fire.FireAnim(false) : 0);
        }

        /// <summary>the palm glow on a story rig's right hand, at the given intensity (nothing at 0 or below).</summary>
        internal static void StoryPalm(SwingProceduralRig rig, float intensity)
        {
            // Zero or negative intensity draws nothing.
            if (!rig || intensity <= 0) return;
            var cam = Camera.main; if (!cam) return;
            if (!_glow) Glow();
            Palm(cam, rig.BoneElbowR, rig.BoneWristR, intensity, 1);
        }

        // ONE palm: a soft orange spark just past the wrist, facing the camera, brighter and larger while the animals pour.
        private static void Palm(Camera cam, Transform elbow, Transform wrist, float breath, float pour)
        {
            if (!elbow || !wrist) return;
            var d = wrist.position - elbow.position;
            float s = Mathf.Clamp(Size, 0.8f, 1.5f); // the palm rides their hand at their size
            // Forearm direction sets where the palm sits. A zero-length forearm falls back to
            // straight down.
            var at = wrist.position + (d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.down) * (0.075f * s); // elbow->wrist = forearm = palm direction
            // With breath 1, idle glow is 0.55 and glow while fully pouring is 1.65.
            float glow = breath * (0.55f + 1.1f * pour);
            var block = _mpb ?? (_mpb = new MaterialPropertyBlock());
            block.SetColor("_Color", new Color(Apex.r * glow, Apex.g * glow, Apex.b * glow, 1f));
            // The quad is 0.12 × size. At Size 1.12 that is about 0.134, and it grows to 1.5×
            // while pouring.
            var trs = Matrix4x4.TRS(at, cam.transform.rotation, Vector3.one * (Hold * s * (1f + 0.5f * pour)));
            Graphics.DrawMesh(_quad, trs, _glow, 0, cam, 0, block, UnityEngine.Rendering.ShadowCastingMode.Off, false);
        }

        private static UnityEngine.Mesh _quad;
        private static Material _glow;
        private static Texture2D _soft;
        private static MaterialPropertyBlock _mpb;
        private static readonly Color Apex = new Color(0.95f, 0.78f, 0.38f);
        /// <summary>the painted glow: a soft quad with a round falloff texture.</summary>
        private static void Glow()
        {
            _quad = SwingPrimitives.Of(PrimitiveType.Quad);
            // a round falloff rendered once: alpha = brightness (r=g=b=a).
            _soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + .5f) / 64 * 2 - 1, ny = (y + .5f) / 64 * 2 - 1;
                    // Brightness falls off with radius, cubed-ish. The centre is about 1, and at
                    // half radius f is 0.5 × 0.5 × 0.675 ≈ 0.169, about 43 of 255.
                    float rd = Mathf.Sqrt(nx * nx + ny * ny), f = Mathf.Clamp01(1 - rd); f = f * f * (0.35f + 0.65f * f);
                    byte b = (byte)(f * 255);
                    // r, g, b and a are all the same value, so the texture serves as both colour
                    // and alpha.
                    px[y * 64 + x] = new Color32(b, b, b, b);
                }
            _soft.SetPixels32(px); _soft.Apply(false, true);
            _glow = SwingLairKit.Add("APEX palm", Apex, _soft);
        }

        private void Update()
        {
            if (!Resolve()) return;

            // Any stored index is pulled into the range of Names, so a stray Wanted value can't
            // index past the table.
            int want = Mathf.Clamp(Wanted, 0, Names.Length - 1);
            // a character not yet earned can't be worn in a story or outside the editor.
            if (SwingSaveGame.InStory || !Application.isEditor)
            {
                // Outside the editor, or in any story, an unearned character falls back to MY GUY.
                // In the editor outside a story any character can be worn for testing.
                if (want != (int)Who.MyGuy && !Earned((Who)want)) want = (int)Who.MyGuy;
            }
            if (UsingEarnedWheel && !AnyEarned) SwingAbilityWheel.TakeOff();

            float dt = Time.unscaledDeltaTime;
            switch (_phase)
            {
                case Phase.Still:
                    // A change only starts from rest and only when nothing else owns the player.
                    // Until CanSwitch allows it, the wanted character waits here frame after
                    // frame.
                    if (want != (int)Worn && CanSwitch())
                    {
                        _to = want; _phase = Phase.Out; _phaseT = 0;
                        if (want != 0) // warm his look while the screen dips out
                        {
                            // The look is warmed during the dip out so the swap doesn't stall on
                            // screen. A failure is logged and never stops the switch.
                            try { SwingCharacterSkin.Warm(LookOf((Who)want)); }
                            catch (Exception e) { Debug.LogException(e); }
                        }
                    }
                    break;

                case Phase.Out:
                    _phaseT += dt;
                    SwingFade.Set("character", Mathf.Clamp01(_phaseT / FadeOut), false);
                    // The swap happens only after the screen is fully out and held there: 0.3 s
                    // fade plus 0.12 s hold, 0.42 s in all.
                    if (_phaseT >= FadeOut + Hold) { Swap(_to); _phase = Phase.In; _phaseT = 0; }
                    break;

                case Phase.In:
                    _phaseT += dt;
                    // The fade back in runs over 0.4 s. The phase returns to Still only once the
                    // fade factor reaches 0, so the last Set call leaves the screen clear.
                    float f = 1 - Mathf.Clamp01(_phaseT / FadeIn);
                    if (f > 0f) SwingFade.Set("character", f, false);
                    else _phase = Phase.Still;
                    break;
            }

            if (On) Keep();
            Burst(dt);
        }

        /// <summary>HIS RT BURST: while on foot or swinging and on the ground, holding the animal sprint runs him faster on all fours for a while, then rests him.</summary>
        private void Burst(float unscaled)
        {
            string who = On ? SwingAbilityWheel.SelectedName : "";
            bool feet = _motor.Grounded && !_motor.Climbing && !_motor.Flying && !_motor.Vaulting;
            // The burst is allowed only on foot or swinging, grounded, not climbing, flying or
            // vaulting, and not in giant form.
            RtSprints = On && !SwingApexGiant.Has && (who == "SWING" || who == "ON FOOT") && feet;
            float dtRaw = Time.deltaTime; float now = Time.time;
            var input = _motor.input;
            bool held = RtSprints && input != null && input.AnimalSprintHeld;
            var v = _motor.Velocity; v.y = 0;
            if (_burstLeft > 0f)
            {
                _burstLeft -= dtRaw;
                // A burst ends on timeout, on losing the character, on leaving SWING or ON FOOT,
                // or on slowing below 1.2 m/s while grounded. Every ending starts the same rest of
                // BurstRest seconds.
                if (_burstLeft <= 0f || !On || (who != "SWING" && who != "ON FOOT") || (feet && v.magnitude < 1.2f))
                {
                    _burstLeft = 0f; _restUntil = now + Mathf.Max(0f, BurstRest); // timed out or left: he rests either way
                }
            }
            else if (held && now >= _restUntil && v.magnitude >= 1.2f)
            {
                // A burst always lasts at least FadeOut (0.3 s), so the speed ramp has time to
                // rise.
                _burstLeft = Mathf.Max(FadeOut, BurstFor); _sprinted = true;
                SwingSfx.Scene("big_cat_growl", _motor.transform.position + Vector3.up, 0.5f, 6f, 22000f);
            }
            float want = _burstLeft > 0f ? Mathf.Max(1f, BurstSpeed) : 1f;
            // SmoothDamp is skipped at zero delta time, for example while paused, so BurstK and
            // AllFours hold still. Easing takes 0.3 s when entering a burst and 0.6 s when leaving
            // it.
            BurstK = dtRaw > 0 ? Mathf.SmoothDamp(BurstK, want, ref _burstKV, _burstLeft > 0f ? FadeOut : 0.6f, float.PositiveInfinity, dtRaw) : BurstK;
            float des = (_burstLeft > 0f && AllFoursBursts && feet) ? 1f : 0f;
            AllFours = dtRaw > 0 ? Mathf.Clamp01(Mathf.SmoothDamp(AllFours, des, ref _foursV, 0.22f, float.PositiveInfinity, dtRaw)) : AllFours;
            BurstHeard(feet, now);

            if (RtSprints && !_sprinted && SwingHud.Tips && SwingHud.Play)
            {
                _taughtSprint += unscaled;
                if (_taughtSprint < 9f) SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RT, "LEFT CLICK", "ANIMAL SPRINT"), SwingHud.Pri.Teach);
            }
        }

        /// <summary>the burst's sounds: a paw step on each footfall while he's on all fours, and his breath rising with the burst and easing out after it.</summary>
        private void BurstHeard(bool feet, float now)
        {
            int n = Mathf.FloorToInt(SwingSfx.StepPhase);
            if (n != _stepWas)
            {
                // The first footfall after a reset is never voiced, because _stepWas is still -1.
                // Paw steps sound only when he is more than 55% down on all fours.
                bool beat = _stepWas >= 0 && On && feet && AllFours > .55f && _motor; _stepWas = n;
                if (beat)
                {
                    var fwd = _motor.transform.forward; fwd.y = 0;
                    var at = _motor.transform.position + (fwd.sqrMagnitude > .0001f ? fwd.normalized : Vector3.forward) * .45f;
                    // Volume follows burst speed. BurstK 1 gives 0.6 and BurstK 1.45 gives 1.
                    // Pitch varies by ±6% so the steps don't repeat exactly.
                    SwingSfx.Animal("fours_hand", at, Mathf.Lerp(.6f, 1f, Mathf.InverseLerp(1f, BurstSpeed, BurstK)), 4f, UnityEngine.Random.Range(.94f, 1.06f), .04f);
                }
            }
            if (_burstLeft > 0f) _burstEnded = now;
            // Breath holds at 0.85 during a burst, then fades linearly from 0.55 over 2.5 s. At
            // 1.25 s after the end it is 0.275.
            float want = !On ? 0f : _burstLeft > 0f ? .85f : Mathf.Clamp01(1 - (now - _burstEnded) / 2.5f) * .55f;
            // Below 0.01 the loop is faded out once over 0.8 s, and _breathing stops further
            // calls.
            if (want > .01f) { SwingSfx.LoopAt("fours_breath", want, null, 14f, 1f, FadeIn); _breathing = true; }
            else if (_breathing) { SwingSfx.LoopAt("fours_breath", 0f, null, 14f, 1f, .8f); _breathing = false; }
        }

        private void Swap(int to)
        {
            SwingFade.Set("character", 1f, false);
            Who was = Worn;
            if (to == 0) { BackToHim(); return; }

            // Your own look and scale are captured only when leaving MY GUY. Going from one
            // villain straight to another keeps the original, so BackToHim restores you and not
            // the last villain.
            if (was == Who.MyGuy) { _his = SwingCharacterSkin.PlayerLook != null ? SwingCharacterSkin.PlayerLook.Clone() : SwingCharacterSkin.Load(); _hisScale = _rig.transform.localScale; }
            Worn = (Who)to;
            Dress();
            // The worn size is relative to your own scale. With Size 1.12 and scale 1 the rig
            // becomes 1.12, and Size is clamped to 0.8..1.5.
            _rig.transform.localScale = _hisScale * Mathf.Clamp(Size, 0.8f, 1.5f);
            if (!SwingAbilityWheel.Wear(Name, Table(), _pick))
                Debug.LogWarning("[SWING] character · no ability wheel to put his on");
            Debug.Log($"[SWING] character · {Name}: his look, ×{Size:0.00} his size, his wheel ({SwingAbilityWheel.SelectedName} in hand)");
            SwingToast.Big("FINAL VILLAIN", Name, SwingUI.VillainC, 3.5f, "character");
            _taught = 0;
        }

        /// <summary>the walk back: his SIZE back, his LOOK back, and the worn wheel taken off so yours comes back as it was.</summary>
        private void BackToHim()
        {
            // Which slot was in hand is kept in _pick, so the next time a character is worn the
            // wheel opens on the same slot.
            if (SwingAbilityWheel.Worn != null) { if (SwingAbilityWheel.WornHere) _pick = SwingAbilityWheel.Selected; SwingAbilityWheel.TakeOff(); }
            if (_rig) { _rig.transform.localScale = _hisScale; try { SwingCharacterSkin.Apply(_rig, _his ?? SwingCharacterSkin.Load()); } catch (Exception e) { Debug.LogException(e); } }
            Worn = Who.MyGuy; _his = null;
            SwingApexBeasts.Clear();
            Debug.Log("[SWING] character · MY GUY: his own look, size and wheel back (" + SwingAbilityWheel.SelectedName + " in hand)");
            SwingToast.Big("CHARACTER", "MY GUY", SwingUI.Ink, 2.5f, "character");
        }

        private void Dress()
        {
            try { SwingCharacterSkin.Apply(_rig, LookOf(Worn)); }
            catch (Exception e) { Debug.LogException(e); }
            // This records the version after this class's own Apply. Keep then reacts only to a
            // look change made by something else.
            _lookVersion = SwingCharacterSkin.PlayerLookVersion; // their own change isn't another's
        }

        /// <summary>keeps him worn: his wheel on (jumps and the cat set kept right), his size, and his look over anything else that dressed him.</summary>
        private void Keep()
        {
            // If another wheel replaced his, his is put back on with the last pick.
            if (SwingAbilityWheel.Instance && !SwingAbilityWheel.WornHere) SwingAbilityWheel.Wear(Name, Table(), _pick);
            if (SwingAbilityWheel.WornHere)
            {
                _pick = SwingAbilityWheel.Selected;
                var slots = SwingAbilityWheel.Instance.slots;
                // Every always-free-run slot is held to JumpHeight, even if something else edited
                // the wheel.
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i].freeRunAlways && !Mathf.Approximately(slots[i].jumpHeight, JumpHeight))
                        slots[i].jumpHeight = JumpHeight;
                string cats = CatsSet;
                for (int i = 0; i < slots.Length; i++)
                {
                    // Cat slots, with animal kinds 1 or 2, are renamed and recoloured whenever the
                    // giant's cat kind changes. This keeps the wheel's cat set matching CatsSet.
                    if (slots[i].fire && (slots[i].animals == 1 || slots[i].animals == 2) && slots[i].name != cats)
                    {
                        slots[i].name = cats;
                        slots[i].tint = SwingAbilityWheel.ColourOf(cats);
                        slots[i].animals = (int)SwingApexBeasts.HisCats;
                    }
                }
            }
            // While driving or changing vehicles the rig scale is left alone. The scale is only
            // written when it actually differs.
            if (!SwingDriver.Active && !SwingDriver.Transitioning)
            {
                var scale = _hisScale * Mathf.Clamp(Size, 0.8f, 1.5f);
                if ((_rig.transform.localScale - scale).sqrMagnitude > 1e-8f) _rig.transform.localScale = scale;
            }
            // Something else dressed the player while a character is worn. That look becomes what
            // he returns to, and the character's look goes back on top. This waits while the
            // editor is open or during filming.
            if (SwingCharacterSkin.PlayerLookVersion != _lookVersion && !SwingCharacterEditor.Active && !Filming)
            {
                var look = SwingCharacterSkin.PlayerLook;
                if (look != null) _his = look.Clone();
                Debug.Log("[SWING] character · something else dressed him: that's what he goes back to; " + Name + "'s look back on");
                Dress();
            }
            Teach();
        }

        /// <summary>the look that's theirs: the colonel's uniform and colours, or the shark man's outfit and skin.</summary>
        public static SwingCharacterSkinData LookOf(Who who)
        {
            var s = SwingCharacterSkin.Default();
            // Parts are cleared so none of the default's pieces show through the character's look.
            s.parts.Clear();
            if (who == Who.Colonel)
            { s.outfitPreset = 1; s.clothingColor = "#4C5A3B"; s.skinColor = "#C49A7A"; s.headgear = 12; s.facialHair = 1; s.medals = 1; }
            else { s.outfitPreset = 48; s.skinColor = "#B07A55"; s.clothingColor = ""; }
            return s;
        }
    }
}
