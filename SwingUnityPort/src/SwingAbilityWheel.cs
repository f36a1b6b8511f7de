using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The ability wheel: the power sets he can hold (NONE, GUNNER, SWING, FIRE, ...), which one is in
    /// his hands, what the story has given him, and the ring he holds open (TAB or LB) to pick one.
    /// A character's own wheel can be worn over his and taken off again.
    /// </summary>
    [DefaultExecutionOrder(-110)]
    public sealed class SwingAbilityWheel : MonoBehaviour
    {
        /// <summary>One wedge of the wheel: a power set and what it lets him do.</summary>
        [Serializable]
        public struct Slot
        {
            public string name;
            public Color tint;
            public bool ready;          // false: shown, but it can't be picked yet
            public float speed;         // run speed multiplier; above 1 is super speed
            public float jumpHeight;
            public bool gunner, webs, fire, electric, fly, lasers, carGun;
            public bool climb, wallRun, freeRun, freeRunAlways, slide, vault;
            public int animals;         // the beast kind a fire set sprays instead of flame, 0 for flame
        }

        /// <summary>The wheel's picture for one frame of a power grant (filled by SwingPowerGrant.Frame).</summary>
        public struct Reveal
        {
            public bool on, his, contain;
            public int slot, from, perk, keep;
            public float containT, shown, scale, light, iconLight, pop, flash, swing, lift, tipDeg;
            public Vector2 aim;
        }

        const string PowersKey = "swing.story.powers";

        public static SwingAbilityWheel Instance { get; private set; }

        public Slot[] slots;
        /// <summary>How fast the world runs while a wheel is held open.</summary>
        public float wheelTimeScale = 0.07f;

        /// <summary>A player pick of the slot at this index went through.</summary>
        public static event Action<int> Picked;
        /// <summary>A player pick of the slot at this index was refused.</summary>
        public static event Action<int> PickRefused;
        /// <summary>When set, slots it answers true for can't be picked.</summary>
        public static Func<int, bool> Refuse;
        /// <summary>Said when a pick is refused.</summary>
        public static string RefuseWhy;
        /// <summary>The story keeps the wheel shut.</summary>
        public static bool StoryBlock;
        /// <summary>The name of the wheel worn over his own, or null.</summary>
        public static string Worn { get; private set; }

        int _selected = -1, _prev = -1, _highlight = -1;
        bool _open;
        Vector2 _aim;
        Slot[] _own;                 // his own wheel while another is worn
        int _ownSelected = -1;
        string _pulse; float _pulseUntil;
        string _note; float _noteUntil;
        SwingInput _input;
        static readonly int[] _order = new int[16];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { Instance = null; Worn = null; Refuse = null; RefuseWhy = null; StoryBlock = false; Picked = null; PickRefused = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Instance != null) return;
            var go = new GameObject("~SwingAbilityWheel") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<SwingAbilityWheel>();
        }

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            if (slots == null || slots.Length == 0) slots = DefaultSlots();
            int swing = IndexOf("SWING");
            _selected = swing >= 0 && Allowed(swing) ? swing : IndexOf("NONE");
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        // ---------------------------------------------------------------- the sets

        /// <summary>His own wheel: no powers first, then the sets in the order they sit round the ring.</summary>
        public static Slot[] DefaultSlots()
        {
            Slot S(string n) => new Slot { name = n, tint = ColourOf(n), ready = true, speed = 1f, vault = true, freeRun = true };
            var none = S("NONE");
            var gun = S("GUNNER"); gun.gunner = true; gun.carGun = true;
            var swing = S("SWING"); swing.webs = true; swing.wallRun = true; swing.climb = true; swing.slide = true;
            var fire = S("FIRE"); fire.fire = true; fire.climb = true; fire.wallRun = true;
            var volt = S("ELECTRIC"); volt.electric = true; volt.climb = true; volt.wallRun = true;
            var speed = S("SPEED"); speed.speed = 3f; speed.slide = true; speed.wallRun = true;
            var fly = S("FLIGHT"); fly.fly = true;
            var lasers = S("LASERS"); lasers.lasers = true; lasers.climb = true;
            return new[] { none, gun, swing, fire, volt, speed, fly, lasers };
        }

        /// <summary>Each set's colour; a name without one gets a hue of its own from its letters.</summary>
        public static Color ColourOf(string name)
        {
            switch (name)
            {
                case "NONE": return new Color(0.82f, 0.82f, 0.82f);
                case "ON FOOT": return new Color(0.9f, 0.8f, 0.6f);
                case "GUNNER": return new Color(1f, 0.6f, 0.22f);
                case "SWING": return SwingUI.SwingC;
                case "FIRE": return new Color(1f, 0.36f, 0.12f);
                case "ELECTRIC": return new Color(0.98f, 0.9f, 0.3f);
                case "SPEED": return new Color(0.35f, 1f, 0.55f);
                case "FLIGHT": return new Color(0.72f, 0.55f, 1f);
                case "LASERS": return new Color(1f, 0.2f, 0.32f);
            }
            int h = 17;
            if (name != null) foreach (char c in name) h = h * 31 + c;
            return Color.HSVToRGB((h & 0x7fffffff) % 360 / 360f, 0.55f, 1f);
        }

        static Slot NoneSlot => new Slot { name = "NONE", tint = ColourOf("NONE"), ready = true, speed = 1f, vault = true, freeRun = true };

        int IndexOf(string name)
        {
            if (slots == null || name == null) return -1;
            for (int i = 0; i < slots.Length; i++) if (slots[i].name == name) return i;
            return -1;
        }

        /// <summary>Whether the story lets him hold the slot: NONE always, a set once given (or outside the story, or on a worn wheel).</summary>
        bool Allowed(int i) => i >= 0 && i < slots.Length && slots[i].ready
            && (slots[i].name == "NONE" || Worn != null || !StoryLocked || StoryHas(slots[i].name));

        // ---------------------------------------------------------------- what he holds

        public static Slot Current
        {
            get
            {
                var w = Instance;
                return w != null && w.slots != null && w._selected >= 0 && w._selected < w.slots.Length ? w.slots[w._selected] : NoneSlot;
            }
        }
        public static int Selected => Instance != null ? Instance._selected : -1;
        public static bool HasSelection => Instance != null && Instance._selected >= 0 && Instance._selected < Instance.slots.Length;
        public static string SelectedName => Current.name;
        /// <summary>His own wheel's pick, even while another wheel is worn.</summary>
        public static string OwnSelectedName
        {
            get
            {
                var w = Instance;
                if (w == null || w._own == null) return SelectedName;
                return w._ownSelected >= 0 && w._ownSelected < w._own.Length ? w._own[w._ownSelected].name : "NONE";
            }
        }
        public static bool Open => Instance != null && Instance._open;
        public static bool NoAbility => Current.name == "NONE";
        public static float SpeedMultiplier => Mathf.Max(1f, Current.speed);
        public static bool SuperSpeedActive => SpeedMultiplier > 1.01f;
        public static bool GunnerEnabled => Current.gunner;
        public static bool WebsEnabled => Current.webs;
        public static bool FireEnabled => Current.fire;
        public static bool ElectricEnabled => Current.electric;
        public static bool FlightEnabled => Current.fly;
        public static bool LaserEnabled => Current.lasers;
        public static bool CarGunEnabled => Current.carGun;
        public static bool ClimbEnabled => Current.climb;
        public static bool WallRunEnabled => Current.wallRun;
        public static bool SlideEnabled => Current.slide;
        public static bool VaultEnabled => Current.vault;
        /// <summary>Free running: always on a set that says so, otherwise once the perk is his.</summary>
        public static bool FreeRunEnabled => Current.freeRunAlways
            || Current.freeRun && SwingPowerGrant.PerkShown(SwingPowerGrant.PerkFreeRun);
        /// <summary>The beast kind a fire set sprays in hand, 0 when it's flame or not a fire set.</summary>
        public static int AnimalSpray => Current.fire ? Current.animals : 0;

        /// <summary>Super speed's run speed in source units for a throttle: the walk curve inside the walk zone,
        /// then a square rise to the set's top.</summary>
        public static float SuperSpeedForThrottleSource(float push, float walkZone)
        {
            const float Walk = 26f, Top = 104f;    // source units per second (6.76 a metre) at ×1: 3.85 and 15.4 m/s
            push = Mathf.Clamp01(push);
            if (push <= walkZone) return Mathf.Pow(push / Mathf.Max(0.01f, walkZone), 2.4f) * Walk;
            float t = (push - walkZone) / Mathf.Max(0.01f, 1f - walkZone);
            return Walk + t * t * (Top * SpeedMultiplier - Walk);
        }

        // ---------------------------------------------------------------- the story's sets

        public static bool StoryLocked => SwingSaveGame.InStory;

        static string[] Given => PlayerPrefs.GetString(PowersKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public static bool StoryHas(string set) => !string.IsNullOrEmpty(set) && Array.IndexOf(Given, set) >= 0;

        public static void StoryGive(string set)
        {
            if (string.IsNullOrEmpty(set) || StoryHas(set)) return;
            var g = Given;
            PlayerPrefs.SetString(PowersKey, string.Join(",", g) + (g.Length > 0 ? "," : "") + set);
            Debug.Log("[SWING] wheel · the story gives " + set);
        }

        public static void StoryTake(string set)
        {
            if (!StoryHas(set)) return;
            PlayerPrefs.SetString(PowersKey, string.Join(",", Array.FindAll(Given, s => s != set)));
            var w = Instance;
            // Taken out of his hands too, unless it's only lent.
            if (w != null && Worn == null && SelectedName == set) w._selected = w.IndexOf("NONE");
            Debug.Log("[SWING] wheel · the story takes " + set);
        }

        // ---------------------------------------------------------------- choosing

        /// <summary>Puts the named set in his hands if it's on the wheel and his to hold.</summary>
        public static void Reselect(string name)
        {
            var w = Instance;
            if (w == null) return;
            int i = w.IndexOf(name);
            if (i < 0 || !w.Allowed(i)) return;
            if (i != w._selected) w._prev = w._selected;
            w._selected = i;
        }

        /// <summary>Lends him a set for a scene, owned or not: true if the wheel has it; <paramref name="had"/> is what he held.</summary>
        public static bool Hand(string name, out int had)
        {
            var w = Instance;
            had = Selected;
            if (w == null) return false;
            int i = w.IndexOf(name);
            if (i < 0) return false;
            w._selected = i;
            Debug.Log("[SWING] wheel · " + name + " lent (he held " + (had >= 0 && had < w.slots.Length ? w.slots[had].name : "nothing") + ")");
            return true;
        }

        /// <summary>Gives back what he held before a lend.</summary>
        public static void Restore(int had)
        {
            var w = Instance;
            if (w == null) return;
            w._selected = had >= 0 && had < w.slots.Length ? had : w.IndexOf("NONE");
        }

        public static void ClearSelection()
        {
            var w = Instance;
            if (w == null) return;
            if (w._selected >= 0) w._prev = w._selected;
            w._selected = -1;
        }

        /// <summary>The selection goes back to what he held before his last pick.</summary>
        public static void TakeBack()
        {
            var w = Instance;
            if (w == null) return;
            w._selected = w._prev >= 0 && w._prev < w.slots.Length ? w._prev : w.IndexOf("NONE");
        }

        /// <summary>While the wheel is open, puts the highlight on the named set.</summary>
        public static void Offer(string name)
        {
            var w = Instance;
            if (w == null || !w._open) return;
            int i = w.IndexOf(name);
            if (i >= 0) w._highlight = i;
        }

        /// <summary>Calls attention to a set's wedge for some seconds; 0 stops it.</summary>
        public static void Pulse(string name, float seconds = 3f)
        {
            var w = Instance;
            if (w == null) return;
            w._pulse = seconds > 0f ? name : null;
            w._pulseUntil = Time.unscaledTime + seconds;
        }

        // ---------------------------------------------------------------- worn wheels

        public static bool WornHere => Worn != null && Instance != null && Instance._own != null;

        /// <summary>Puts a character's wheel on over his own, with <paramref name="pick"/> in hand (or its first ready set).</summary>
        public static bool Wear(string name, Slot[] wheel, int pick)
        {
            var w = Instance;
            if (w == null || wheel == null || wheel.Length == 0) return false;
            if (w._own == null) { w._own = w.slots; w._ownSelected = w._selected; }
            Worn = name;
            w.slots = wheel;
            w._prev = -1;
            w._selected = pick >= 0 && pick < wheel.Length && wheel[pick].ready ? pick : Array.FindIndex(wheel, s => s.ready);
            Debug.Log("[SWING] wheel · " + name + "'s wheel on (" + wheel.Length + " sets, " + SelectedName + " in hand)");
            return true;
        }

        /// <summary>Takes a worn wheel off: his own comes back as he left it.</summary>
        public static void TakeOff()
        {
            var w = Instance;
            if (w != null && w._own != null)
            {
                w.slots = w._own;
                w._selected = w._ownSelected;
                w._own = null;
                w._prev = -1;
            }
            if (Worn != null) Debug.Log("[SWING] wheel · " + Worn + "'s wheel off (" + SelectedName + " in hand)");
            Worn = null;
        }

        // ---------------------------------------------------------------- places round the ring

        /// <summary>Fills <paramref name="order"/> with the slots the ring shows, in place order, and returns how many;
        /// <paramref name="owned"/> leaves out story sets he hasn't been given.</summary>
        public static int Shown(int[] order, bool owned)
        {
            var w = Instance;
            if (w == null || w.slots == null || order == null) return 0;
            int n = 0;
            for (int i = 0; i < w.slots.Length && n < order.Length; i++)
            {
                var s = w.slots[i];
                if (owned && s.ready && s.name != "NONE" && Worn == null && StoryLocked && !StoryHas(s.name)) continue;
                order[n++] = i;
            }
            return n;
        }

        public static int PlaceOf(int slot, int[] order, int count)
        {
            for (int i = 0; i < count && i < order.Length; i++) if (order[i] == slot) return i;
            return -1;
        }

        // ---------------------------------------------------------------- the ring

        void Update()
        {
            if (_input == null) _input = FindAnyObjectByType<SwingInput>();
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool held = kb != null && kb.tabKey.isPressed || pad != null && pad.leftShoulder.isPressed;
            bool can = !StoryBlock && !SwingHomeScreen.Active && !SwingPlayerDamage.Dead && !SwingDriver.Active
                && !SwingPowerGrant.HoldsWheel && (_input == null || !_input.MenuOpen && !_input.SettingsOpen);
            bool was = _open;
            _open = held && can;
            if (_open)
            {
                if (!was) { _aim = Vector2.zero; _highlight = _selected; }
                Vector2 stick = pad != null ? pad.rightStick.ReadValue() : Vector2.zero;
                if (stick.sqrMagnitude > 0.04f) _aim = stick;
                else
                {
                    var m = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
                    if (m.sqrMagnitude > 0f) { _aim += m * 0.15f; if (_aim.sqrMagnitude > 1f) _aim.Normalize(); }
                }
                int count = Shown(_order, true);
                if (_aim.magnitude >= 0.35f && count > 0)
                {
                    float a = Mathf.Atan2(_aim.x, _aim.y) * Mathf.Rad2Deg;
                    if (a < 0f) a += 360f;
                    int k = Mathf.RoundToInt(a / (360f / count));
                    _highlight = _order[((k % count) + count) % count];
                }
            }
            else if (was)
            {
                // Chosen on release; a ring shut by something else while still held picks nothing.
                if (!held && _highlight >= 0 && _highlight != _selected) Pick(_highlight);
                _highlight = -1;
            }
        }

        void Pick(int i)
        {
            var s = slots[i];
            bool refused = !Allowed(i) || Refuse != null && Refuse(i);
            if (refused)
            {
                _note = !string.IsNullOrEmpty(RefuseWhy) ? RefuseWhy : !s.ready ? s.name + " · COMING SOON" : s.name + " · NOT YOURS YET";
                _noteUntil = Time.unscaledTime + 2.5f;
                Debug.Log("[SWING] wheel · " + s.name + " refused");
                PickRefused?.Invoke(i);
                return;
            }
            _prev = _selected;
            _selected = i;
            Debug.Log("[SWING] wheel · " + s.name + " in hand");
            Picked?.Invoke(i);
        }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || SwingHomeScreen.HudSuppressed) return;
            GUI.depth = -55;
            float k = SwingUI.K, now = Time.unscaledTime;
            if (SwingPowerGrant.Frame(out Reveal rv)) { if (!rv.his) Ring(rv, rv.shown, rv.scale); }
            if (_open) Ring(default, 1f, 1f);
            else if (_pulse != null && now < _pulseUntil)
            {
                float a = 0.55f + 0.45f * Mathf.Sin(now * 8f);
                var c = ColourOf(_pulse);
                SwingUI.Text(new Rect(24f * k, Screen.height - 70f * k, 260f * k, 40f * k), _pulse, 26f, new Color(c.r, c.g, c.b, a), TextAnchor.MiddleLeft);
            }
            if (_note != null && now < _noteUntil)
                SwingUI.HintLine(Screen.height * 0.7f, _note, SwingUI.DangerC, Mathf.Clamp01((_noteUntil - now) / 0.3f));
        }

        /// <summary>Draws the ring: each shown set at its place clockwise from the top, the one in hand
        /// (or under the pointer, or being revealed) lit.</summary>
        void Ring(Reveal rv, float shown, float scale)
        {
            int count = Shown(_order, true);
            if (count == 0 || shown <= 0.003f) return;
            float k = SwingUI.K * scale, r = 190f * k, box = 96f * k;
            var c = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            SwingUI.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.35f * shown));
            for (int p = 0; p < count; p++)
            {
                int i = _order[p];
                var s = slots[i];
                float ang = p * 360f / count * Mathf.Deg2Rad;
                var at = c + new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * r;
                bool lit = rv.on ? (i == rv.slot ? rv.light > 0.5f : i == (rv.swing < 0.5f ? rv.from : rv.slot))
                    : i == (_highlight >= 0 ? _highlight : _selected);
                float alpha = shown * (Allowed(i) && (Refuse == null || !Refuse(i)) ? 1f : 0.35f);
                if (rv.on && rv.contain && i != rv.keep) alpha *= SwingPowerGrant.Kept(p, PlaceOf(rv.keep, _order, count), count, rv);
                if (rv.on && !rv.contain && i == rv.slot) alpha *= Mathf.Lerp(0.35f, 1f, rv.light);
                if (_pulse != null && s.name == _pulse && Time.unscaledTime < _pulseUntil) alpha *= 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 8f);
                var rect = new Rect(at.x - box * 0.5f, at.y - box * 0.5f, box, box);
                SwingUI.Fill(rect, new Color(s.tint.r, s.tint.g, s.tint.b, (lit ? 0.85f : 0.25f) * alpha));
                var icon = SwingWheelIcons.Ability(s.name);
                if (icon != null)
                {
                    Color was = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    GUI.DrawTexture(new Rect(rect.x + box * 0.2f, rect.y + box * 0.1f, box * 0.6f, box * 0.6f), icon);
                    GUI.color = was;
                }
                SwingUI.Text(new Rect(rect.x - box * 0.5f, rect.yMax - 8f * k, box * 2f, 28f * k), s.name, 14f, new Color(1f, 1f, 1f, alpha));
            }
            Vector2 aim = rv.on ? rv.aim : _aim;
            if (aim.sqrMagnitude > 0.01f)
            {
                var tip = c + new Vector2(aim.x, -aim.y) * r * 0.55f;
                SwingUI.Fill(new Rect(tip.x - 6f * k, tip.y - 6f * k, 12f * k, 12f * k), new Color(1f, 1f, 1f, shown));
            }
            string hand = rv.on ? (rv.slot >= 0 && rv.slot < slots.Length ? slots[rv.slot].name : "") : _highlight >= 0 ? slots[_highlight].name : SelectedName;
            SwingUI.Text(new Rect(c.x - 150f * k, c.y - 20f * k, 300f * k, 40f * k), hand, 24f, new Color(1f, 1f, 1f, shown));
        }
    }
}
