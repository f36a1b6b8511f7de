/*
 * Keeps story mode's side across frames and saves. A meter move into a new band is caught either
 * by ChoiceMade or by the per-frame Crossing poll, and is written as an owed crossing to
 * PlayerPrefs and the static fields. Update waits out the delay and every screen Waits reports,
 * then hands the crossing to Apply, which rewrites the story path and plays either the once scene
 * through SwingStoryOpening.Flip or a flip sting sound. Read reloads everything on each save load,
 * so an owed crossing survives a quit; FlipNow is a separate preview that keeps nothing and is
 * checked first.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // story mode's side keeping: which side he's on, a crossing owed across a quit, and the
    // once scene or flip sting that plays when nothing else holds the screen.
    [DefaultExecutionOrder(215)]
    public sealed class SwingStoryAsk : MonoBehaviour
    {
        private static SwingStoryAsk _it;

        // a flip-view request (FlipNow): shows the flip next frame, once no menu or film is up.
        private static int _flipView;

        /// <summary>
        /// the side kept, as a band: 1 hero, -1 villain, 0 neither. Owe changes it before the
        /// crossing plays, so Crossing doesn't owe the same band again every frame.
        /// </summary>
        private static int _side;
        /// <summary>
        /// the band still owed a film or sting, 0 when nothing is owed; Update clears it as it
        /// plays.
        /// </summary>
        private static int _cross;
        /// <summary>
        /// the meter value the crossing started from, handed to Flip as its start point.
        /// </summary>
        private static float _crossFrom;
        /// <summary>
        /// unscaled time before which an owed crossing may not play; Owe and Read both set it 1.5
        /// seconds ahead.
        /// </summary>
        private static float _crossAt;

        /// <summary>
        /// runs before any scene loads, so with domain reload off a new play session starts from
        /// zero: statics cleared, the sentinel reset, and Read unhooked so the event never holds
        /// two handlers.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
            _flipView = 0;
            _side = 0;
            _cross = 0;
            _prevRecord = 99f;
            SwingSpiderSense.Asked = false;
            SwingSaveGame.Loaded -= Read;
        }

        /// <summary>
        /// after the first scene, makes one persistent host unless one is already placed; Awake on
        /// that host does the hookup.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (UnityEngine.Object.FindFirstObjectByType<SwingStoryAsk>() != null)
            {
                return;
            }

            var host = new GameObject("~SwingStoryAsk");
            Object.DontDestroyOnLoad(host);
            _it = host.AddComponent<SwingStoryAsk>();
        }

        private const string PendingKey = "swing.story.ask.pending";
        private const string PaidKey = "swing.story.ask.paid";

        // WHICH SIDE he's on (0 neither · 1 hero · -1 villain).
        private const string SideKey = "swing.story.ask.side";

        // set once the once scene has been shown.
        private const string FlippedKey = "swing.story.ask.flipped";

        // OwedKey is the side crossed TO, OwedFromKey the record it came from. LedgerKey
        // latches once ever: kept records from an older save get paid once, through the meter.
        private const string OwedKey = "swing.story.ask.owed";
        private const string OwedFromKey = "swing.story.ask.owedfrom";
        private const string LedgerKey = "swing.story.ledger";

        /// <summary>
        /// seconds of unscaled time between owing a crossing and playing it, so pausing or time
        /// scaling doesn't stretch it.
        /// </summary>
        private const float Delay = 1.5f;

        // record bits.
        public const int PaidRent = 1 << 0;
        public const int PaidRoger = 1 << 1;
        public const int PaidClerk = 1 << 2;
        public const int PaidCustomer = 1 << 3;
        public const int PaidFour = 1 << 4;
        public const int PaidLeftFour = 1 << 5;
        public const int PaidHorn = 1 << 6;
        public const int PaidRedeem = 1 << 7;
        public const int PaidFireWord = 1 << 8;

        /// <summary>
        /// mirrors the PaidRedeem bit; reloaded in Read and Opening, set directly by Apply.
        /// </summary>
        public static bool HeroMissionsOpen { get; private set; }

        private string _waiting;
        private SwingInput _input;

        /// <summary>
        /// hooks Read to later loads and also reads now, since a save may already be loaded before
        /// this host exists.
        /// </summary>
        private void Awake()
        {
            _it = this;
            useGUILayout = false;
            SwingSaveGame.Loaded += Read;
            Read();
        }

        private void OnDestroy()
        {
            SwingSaveGame.Loaded -= Read;
        }

        private static void Read()
        {
            // an old save's parked question: letting go of the pending is the whole of the change.
            if (PlayerPrefs.GetInt(PendingKey, 0) != 0)
            {
                // cleared and saved at once, so the notice logs only once per old save.
                PlayerPrefs.SetInt(PendingKey, 0);
                PlayerPrefs.Save();
                Debug.Log("[SWING] story ask · an old save's question owed: let go (nothing asks now)");
            }

            // 99 is the unseeded mark Crossing looks for; resetting it makes the first frame after
            // a load start from the loaded meter, not from the previous game's.
            _prevRecord = 99f;
            HeroMissionsOpen = Paid(PaidRedeem);

            // outside a story save only the kept side is read, and nothing is owed.
            if (!SwingSaveGame.InStory)
            {
                _side = PlayerPrefs.GetInt(SideKey, 0);
                _cross = 0;
                return;
            }

            // the ledger runs once per save: an old pledge pulls the meter out to the band edge b.
            // e.g. if SideAt were 20, b = 0.25; a Shark pledge with the meter at 0.1 is set to
            // -0.25, while one already at -0.4 is left alone.
            if (PlayerPrefs.GetInt(LedgerKey, 0) == 0)
            {
                PlayerPrefs.SetInt(LedgerKey, 1);
                var pledged = SwingSides.Words(out var earned);
                var r = SwingMorality.RecordNow;
                var b = (SwingMorality.SideAt + 5f) * 0.01f;
                if (pledged == SwingSides.Side.Shark && r > -b)
                {
                    SwingMorality.SetRecord(-b);
                    Debug.Log($"[SWING] story ask · an old save's pledge ({earned}): the meter {r * 100f:0} to {-b * 100f:0}, quietly");
                }
                else if (pledged == SwingSides.Side.Military && r < b)
                {
                    SwingMorality.SetRecord(b);
                    Debug.Log($"[SWING] story ask · an old save's pledge ({earned}): the meter {r * 100f:0} to {b * 100f:0}, quietly");
                }
            }

            // a save that never stored a side takes the band its meter reads now.
            if (!PlayerPrefs.HasKey(SideKey))
            {
                PlayerPrefs.SetInt(SideKey, SwingSides.Band(SwingMorality.RecordNow));
                Debug.Log("[SWING] story ask · an old save's side, from its meter: " + PlayerPrefs.GetInt(SideKey));
            }

            _side = PlayerPrefs.GetInt(SideKey, 0);
            _cross = PlayerPrefs.GetInt(OwedKey, 0);
            _crossFrom = PlayerPrefs.GetFloat(OwedFromKey, 0f);
            // a reloaded owed crossing still waits the full delay, counted from the load.
            _crossAt = Time.unscaledTime + Delay;
            if (_cross != 0)
            {
                // the film or sting didn't PLAY before the quit: owed again, from here, same end
                Debug.Log("[SWING] story ask · a crossing the save owed, owed again: to the "
                    + (_cross > 0 ? "hero's" : "villain's") + " side");
            }
            PlayerPrefs.Save();
        }

        // the side the meter reads now is the side kept, nothing owed.
        public static void SideIsNow(string why)
        {
            // the new values are not saved here; they reach disk with the next PlayerPrefs.Save.
            var b = SwingSides.Band(SwingMorality.RecordNow);
            if (b == _side && _cross == 0)
            {
                return;
            }
            _side = b;
            _cross = 0;
            PlayerPrefs.SetInt(SideKey, b);
            PlayerPrefs.SetInt(OwedKey, 0);
            Debug.Log("[SWING] story ask · the side kept is " + (b > 0 ? "the hero's" : b < 0 ? "the villain's" : "neither")
                + " now (" + why + "): nothing owed");
        }

        /// <summary>
        /// story mode, its own save, not in a network room, and an opening path picked; owing and
        /// playing both stop otherwise.
        /// </summary>
        private static bool Live => SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Story && !SwingSaveGame.Lent
            && !SwingNet.InRoom && SwingStoryOpening.Path != 0;

        public static bool Paid(int bit) => (PlayerPrefs.GetInt(PaidKey, 0) & bit) != 0;

        /// <summary>
        /// sets the bit the first time and returns true; a later call logs and returns false. The
        /// mask isn't saved here, so callers save, as Apply does.
        /// </summary>
        public static bool Once(int bit)
        {
            var mask = PlayerPrefs.GetInt(PaidKey, 0);
            if ((mask & bit) != 0)
            {
                Debug.Log("[SWING] record · paid already in this game: " + bit);
                return false;
            }
            PlayerPrefs.SetInt(PaidKey, mask | bit);
            return true;
        }

        public static void Opening(int side)
        {
            // latching the ledger means Read never pulls this save's meter toward an old pledge.
            HeroMissionsOpen = Paid(PaidRedeem);
            PlayerPrefs.SetInt(LedgerKey, 1);
        }

        // a story choice that moves the meter across a band: the crossing is owed, to play after its film.
        public static void ChoiceMade(float before)
        {
            if (!Live)
            {
                return;
            }
            // before is the caller's reading from prior to the choice, so the crossing is owed
            // from there.
            var after = SwingMorality.Record;
            if (ChoiceCrosses(before, after))
            {
                Owe(SwingSides.Band(after), before, after);
                _prevRecord = after;   // the end stamp sees a settled meter, not a new event
                Debug.Log("[SWING] story ask · (a story choice crossed it: after its film)");
            }
        }

        private static bool ChoiceCrosses(float before, float r)
        {
            // all four must hold: a real band, not the kept side, not where the meter was, and the
            // move points toward it. e.g. before -0.3 and after 0.4 reading bands -1 and 1, kept
            // side -1: Sign(0.7) = 1 = b, so it crosses.
            var b = SwingSides.Band(r);
            return b != 0 && b != _side && b != SwingSides.Band(before) && Mathf.Sign(r - before) == b;
        }

        public static bool Crosses(float before, float r)
        {
            // the same test, but true only when the once scene would also play for that band.
            return Live && ChoiceCrosses(before, r) && OnceScene(SwingSides.Band(r));
        }

        /// <summary>
        /// true for the band already owed, or for any nonzero band other than the kept one.
        /// </summary>
        public static bool SceneFor(int band) => Live && band != 0 && (band == _cross || band != _side);

        // ONCE per save: the once scene plays only while nothing has flipped yet.
        private static bool OnceScene(int band)
        {
            // Apply writes path 1 for hero and 2 for villain, so the scene plays only when
            // crossing away from the opening's side, and only until FlippedKey is set.
            return PlayerPrefs.GetInt(FlippedKey, 0) == 0
                && (band > 0 ? SwingStoryOpening.Path == 2 : SwingStoryOpening.Path == 1);
        }

        public static int CrossingOwed => _cross;

        private static void Owe(int now, float from, float r)
        {
            // the side changes at once, before anything plays, so the per-frame poll sees no new
            // crossing; all three keys are saved immediately so a quit keeps the debt.
            _side = now;
            _cross = now;
            _crossFrom = from;
            _crossAt = Time.unscaledTime + Delay;
            PlayerPrefs.SetInt(SideKey, now);
            PlayerPrefs.SetInt(OwedKey, now);
            PlayerPrefs.SetFloat(OwedFromKey, from);
            PlayerPrefs.Save();
            Debug.Log($"[SWING] story ask · the line crossed to {(now > 0 ? "the hero's" : "the villain's")} side: the meter {from * 100f:0} to {r * 100f:0}");
        }

        private static void Apply(int side, bool once)
        {
            var now = side > 0 ? 1 : 2;
            var was = SwingStoryOpening.Path;
            PlayerPrefs.SetInt("swing.story.path", now);
            if (once)
            {
                PlayerPrefs.SetInt(FlippedKey, 1);
            }

            // the first crossing to the villain's side opens the hero missions and brings a crime
            // in 12 seconds; Once makes later crossings skip this.
            if (side < 0 && Once(PaidRedeem))
            {
                HeroMissionsOpen = true;
                SwingCrime.Soon(12f);
                Debug.Log("[SWING] story ask · a way back: the street's crimes are his");
            }

            PlayerPrefs.Save();
            Debug.Log($"[SWING] story ask · the line crossed: he's {(now == 1 ? "the hero" : "the villain")} now"
                + (now != was ? " (his word was the other)" : "") + $", the meter {SwingMorality.Record * 100f:0}" + (once ? ": the once scene" : ": the flip sting"));
            SwingSides.Latch("the line crossed");
        }

        // what holds the owed crossing back, or empty when nothing does.
        private string Waits()
        {
            // the order sets which reason is reported when several hold; the first match wins.
            if (SwingHud.Now != default)
            {
                return "the screen is " + SwingHud.Now.ToString().ToLowerInvariant() + "'s";
            }
            if (SwingTitleCard.Up || SwingSaveGame.Busy)
            {
                return "a cut";
            }
            if (SwingBulletCam.Active)
            {
                return "the kill cam";
            }
            if (SwingArmy.Active)
            {
                return "the army";
            }
            if (SwingStoryGuide.OnTheDamRun)
            {
                return "the dam";
            }
            if (SwingChoice.Showing)
            {
                return "a choice";
            }
            if (SwingSubtitle.Up)
            {
                return "somebody talking";
            }
            if (SwingStoryGuide.HoldsTheQuestion)
            {
                return "the story's scene";
            }
            if (SwingStoryDam.ArmsLesson || SwingWheelLesson.Teaching)
            {
                return "a lesson";
            }
            if (SwingPowerGrant.Surging)
            {
                return "a power's reveal";
            }
            if (SwingRingRun.Now != null)
            {
                return "a ring run";
            }
            // the input lookup is cached and searched again only while nothing has been found.
            if (_input == null)
            {
                _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();
            }
            if (_input != null && (_input.SettingsOpen || _input.MenuOpen || _input.CharacterStudioActive))
            {
                return "something holding his controls";
            }
            return "";
        }

        void Update()
        {
            // a flip-view request goes first and holds back the owed crossing this frame. e.g. s =
            // 1 plays Flip(1, -0.3, 0.6), and s = -1 plays Flip(2, 0.3, -0.6).
            if (_flipView != 0)
            {
                if (SwingSettingsMenu.IsOpen || SwingPauseMenu.Up || SwingStoryOpening.Up)
                {
                    return;
                }
                var s = _flipView;
                _flipView = 0;
                Debug.Log("[SWING] story ask · the once scene, shown by hand (nothing kept): to the " + (s > 0 ? "hero" : "villain"));
                SwingStoryOpening.Flip(s > 0 ? 1 : 2, Mathf.Clamp(-s * 0.3f, -1f, 1f), Mathf.Clamp(s * 0.6f, -1f, 1f));
                return;
            }

            if (!Live)
            {
                _waiting = null;
                return;
            }

            // the poll runs even while a crossing is owed, so a further move into another band
            // owes that one instead.
            Crossing();

            if (SwingStoryOpening.Up || _cross == 0 || Time.unscaledTime < _crossAt)
            {
                return;
            }

            var waits = Waits();
            if (waits.Length > 0)
            {
                // logs only when the reason changes, not every frame.
                if (waits != _waiting)
                {
                    _waiting = waits;
                    Debug.Log("[SWING] story ask · waiting: " + waits);
                }
                return;
            }

            _waiting = null;
            var now = _cross;
            // the debt is cleared before Apply, whose PlayerPrefs.Save writes OwedKey 0 with the
            // rest.
            _cross = 0;
            PlayerPrefs.SetInt(OwedKey, 0);
            // read before Apply, which rewrites the path and may set FlippedKey, after which
            // OnceScene would read false.
            var once = OnceScene(now);
            var from = _crossFrom;
            var r = SwingMorality.Record;

            Apply(now, once);
            if (once)
            {
                SwingStoryOpening.Flip(now > 0 ? 1 : 2, from, r);
                return;
            }

            // without the once scene, the crossing is marked only by this sound.
            SwingSfx.Ui("meter_flip");
        }

        /// <summary>
        /// any value above 9 is treated as unseeded by Crossing.
        /// </summary>
        private static float _prevRecord = 99f;

        private static void Crossing()
        {
            var r = SwingMorality.Record;
            if (_prevRecord > 9f)
            {
                _prevRecord = r;
            }
            var b = SwingSides.Band(r);
            var crossed = b != 0 && b != _side;
            // during a mission the crossing is left unowed and _prevRecord stays put, so once the
            // mission ends it is owed from the meter as it stood before.
            if (crossed && SwingSides.InMission)
            {
                return;
            }

            if (crossed)
            {
                Owe(b, _prevRecord, r);
            }
            _prevRecord = r;
        }

        public static void FlipNow(int side)
        {
            // any side not above zero asks for the villain's view; nothing here is saved.
            _flipView = side > 0 ? 1 : -1;
        }
    }
}
