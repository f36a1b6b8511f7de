using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>The words the player reads follow the controller in their hand. One string, many spellings: text
    /// names buttons as {TOKEN} or {TOKEN|keyboard words}, and a "pad||keyboard" split picks a whole line. This
    /// renders it to the key or button for the device in use. Unknown tokens stay as written.</summary>
    [DefaultExecutionOrder(-200)]
    public sealed class SwingPrompt : MonoBehaviour
    {
        /// <summary>Whether the player is currently using a gamepad rather than keyboard and mouse.</summary>
        public static bool Pad { get; set; }

        /// <summary>Which face the controller hints wear: 1 pins Xbox, 2 pins PlayStation, anything else follows
        /// the connected pad.</summary>
        public static int ButtonsRow { get; set; }

        /// <summary>Whether PlayStation button words are used: pinned by ButtonsRow, otherwise true when the current
        /// pad is a DualShock-family gamepad.</summary>
        public static bool PlayStation
        {
            // Pinning with ButtonsRow wins over the connected pad; with no pad connected and no
            // pin, this is false.
            get { return ButtonsRow == 2 ||
                         (ButtonsRow != 1 && Gamepad.current is UnityEngine.InputSystem.DualShock.DualShockGamepad); }
        }

        /// <summary>A PlayStation pad whose layout is a specific DualShock variant rather than the generic one.</summary>
        public static bool ShareButton
        {
            get
            {
                // Only a PlayStation face can carry the variant words, so a pin to Xbox always
                // gives false here.
                if (!PlayStation) return false;
                var ds = Gamepad.current as UnityEngine.InputSystem.DualShock.DualShockGamepad;
                // The generic "DualShockGamepad" layout is excluded, so only named variants whose
                // layout contains "DualShock" count.
                return ds != null && ds.layout != null && ds.layout.IndexOf("DualShock", StringComparison.Ordinal) >= 0
                    && ds.layout != "DualShockGamepad";
            }
        }

        /// <summary>The one spelling for a button a key and a pad share: the pad words when a pad is in use,
        /// otherwise the keyboard words.</summary>
        public static string Key(string pad, string pc)
        {
            return Pad ? PadWords(pad) : pc;
        }

        private static string PadWords(string pad)
        {
            // Null or empty pad words pass through unchanged even while a pad is in use.
            if (string.IsNullOrEmpty(pad)) return pad;
            // Words that carry tokens or a split go through the full renderer instead of being
            // looked up as one button name.
            if (pad.IndexOf('{') >= 0 || pad.IndexOf('|') >= 0) return Say(pad);
            SwingBtn b;
            // Xbox words are the bare token itself, so only PlayStation needs a lookup; a name
            // SwingGlyph doesn't know is printed as given.
            return PlayStation && SwingGlyph.Named(pad, out b) ? SwingGlyph.Word(b, true, ShareButton) : pad;
        }

        // The few words the game hard-codes in its logic rather than asking for text.
        public static string Interact { get { return Key("Y", "T"); } }

        public static string Jump { get { return Key("A", "SPACE"); } }

        public static string Accept { get { return Key("A", "ENTER"); } }

        public static string Back { get { return Key("B", "ESC"); } }

        public static string RT { get { return Key("RT", "LEFT CLICK"); } }

        public static string LT { get { return Key("LT", "RIGHT CLICK"); } }

        public static string RB { get { return Key("RB", "ALT"); } }

        /// <summary>0 keyboard · 1 Xbox · 2 PlayStation · 3 DualShock.</summary>
        private static int PadSet
        {
            // Index into _said, so it must stay 0 to 3; 0 is never returned here and is reached
            // only through Say with no pad.
            get { return !PlayStation ? 1 : ShareButton ? 3 : 2; }
        }

        /// <summary>Renders the line in the words of the device in use.</summary>
        public static string Say(string text)
        {
            // Plain lines skip the cache entirely, so only lines with a brace or a pipe take up
            // cache slots.
            return string.IsNullOrEmpty(text) || (text.IndexOf('{') < 0 && text.IndexOf('|') < 0)
                ? text : Resolve(text, Pad ? PadSet : 0);
        }

        /// <summary>Renders the line in the pad's words whatever device is in use.</summary>
        public static string SayPad(string text)
        {
            return string.IsNullOrEmpty(text) || (text.IndexOf('{') < 0 && text.IndexOf('|') < 0)
                ? text : Resolve(text, PadSet);
        }

        // Lines are asked for every frame but rarely change, so each spelling is cached once per face.
        // Four dictionaries, one per face, so flicking between them pays nothing.
        private static readonly Dictionary<string, string>[] _said = new[]
        {
            new Dictionary<string, string>(128), new Dictionary<string, string>(128),
            new Dictionary<string, string>(128), new Dictionary<string, string>(128),
        };

        /// <summary>
        /// The same text is cached separately per face, since set picks the dictionary; set must be
        /// 0 to 3.
        /// </summary>
        private static string Resolve(string text, int set)
        {
            var cache = _said[set];
            string cached;
            if (cache.TryGetValue(text, out cached)) return cached;
            // Clearing everything at 512 entries bounds memory; the next frames simply rebuild
            // what is still shown.
            if (cache.Count >= 512) cache.Clear();     // a level's lines come and go; any cap does
            string r = text;
            int br = r.IndexOf("||", StringComparison.Ordinal);
            // "pad||keyboard": keyboard (set 0) takes what follows the split, every pad face takes
            // what precedes it. With no split, the whole line serves all faces.
            if (br >= 0) r = set == 0 ? r.Substring(br + 2) : r.Substring(0, br);
            if (r.IndexOf('{') >= 0)
            {
                var csb = new StringBuilder(r.Length + 16);
                int from = 0;
                while (from < r.Length)
                {
                    // A "{" with no later "}" ends token scanning; the rest is copied as written.
                    // A "}" with no "{" is plain text.
                    int a = r.IndexOf('{', from); int b = a < 0 ? -1 : r.IndexOf('}', a);
                    if (b < 0) { csb.Append(r, from, r.Length - from); break; }
                    csb.Append(r, from, a - from);
                    // "{A|SPACE}" gives tok "A" and pieces "SPACE"; only the first pipe splits, so
                    // later pipes stay in the keyboard words.
                    string tok = r.Substring(a + 1, b - a - 1); string pieces = null;
                    int pipe = tok.IndexOf('|'); if (pipe >= 0) { pieces = tok.Substring(pipe + 1); tok = tok.Substring(0, pipe); }
                    SwingBtn bt;
                    if (!SwingGlyph.Named(tok, out bt))
                        csb.Append(r, a, b - a + 1);   // unknown token literal
                    else if (set == 0)
                        csb.Append(pieces ?? SwingGlyph.KeyFor(bt) ?? tok);   // a token with no keyboard spelling keeps its own word
                    else if (set == 1)
                        csb.Append(tok == "LSC" ? "LS" : tok == "RSC" ? "RS" : tok); // Xbox stick clicks print as "LS/RS"
                    else
                        csb.Append(SwingGlyph.Word(bt, true, set == 3));
                    // Scanning resumes after the closing brace, so a token is never read twice and
                    // the loop always advances.
                    from = b + 1;
                }
                r = csb.ToString();
            }
            // Keyed by the raw input text, so each distinct line is split and scanned once per
            // face until the cache clears.
            cache[text] = r;
            return r;
        }

        // Statics go stale across Play sessions: every session starts keyboard until the player's hand says otherwise.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // SubsystemRegistration runs before any scene loads, so stale pad state and cached
            // spellings from the last Play session are wiped first.
            Pad = false;
            for (int i = 0; i < _said.Length; i++) _said[i].Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one instance is created; one already placed in the scene is kept and no second
            // is added.
            if (FindFirstObjectByType<SwingPrompt>() != null) return;
            var go = new GameObject("SwingPrompt");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingPrompt>();
        }

        private float _chordUntil;

        /// <summary>The switch. Any pad input → pad words; any keyboard or mouse input → keyboard words. While a
        /// command key is held, and for 8 seconds after, the pad words hold so a chord doesn't flip the labels.</summary>
        private void Update()
        {
            // Each direction watches only the other device, so the words flip only on real use of
            // the device not currently shown.
            if (!Pad)
            {
                var gp = Gamepad.current;
                if (gp != null && Used(gp)) Pad = true;
            }
            else
            {
                var kb = Keyboard.current;
                var mouse = Mouse.current;
                // Holding a command key keeps pushing the deadline forward; the 8 seconds count
                // from its release.
                if (kb != null && (kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed))
                    _chordUntil = Time.unscaledTime + 8f;
                // Unscaled time, so pausing or slowing the game doesn't stretch or shrink the
                // hold.
                if (Time.unscaledTime < _chordUntil) return;
                // 144 is a 12-pixel squared mouse movement in one frame, so small jitter doesn't
                // switch back to keyboard words.
                if ((kb != null && kb.anyKey.wasPressedThisFrame) ||
                    (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                        || mouse.middleButton.wasPressedThisFrame || mouse.delta.ReadValue().sqrMagnitude > 144f
                        || Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f))) Pad = false;
            }
        }

        private static bool Used(Gamepad gp)
        {
            if (gp.buttonSouth.wasPressedThisFrame || gp.buttonEast.wasPressedThisFrame || gp.buttonWest.wasPressedThisFrame
                || gp.buttonNorth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame
                || gp.selectButton.wasPressedThisFrame || gp.leftShoulder.wasPressedThisFrame
                || gp.rightShoulder.wasPressedThisFrame || gp.leftStickButton.wasPressedThisFrame
                || gp.rightStickButton.wasPressedThisFrame
                || gp.dpad.up.wasPressedThisFrame || gp.dpad.down.wasPressedThisFrame
                || gp.dpad.left.wasPressedThisFrame || gp.dpad.right.wasPressedThisFrame)
                return true;
            // A held trigger or a stick past a deadzone is pad use even with no button touched.
            if (gp.leftTrigger.ReadValue() > 0.4f || gp.rightTrigger.ReadValue() > 0.4f) return true;
            // 0.25 on the squared magnitude means the stick is past half deflection.
            return gp.leftStick.ReadValue().sqrMagnitude > 0.25f || gp.rightStick.ReadValue().sqrMagnitude > 0.25f;
        }
    }
}
