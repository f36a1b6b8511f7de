/*
 * Drives the sound of the sea walk and the test countdown boards. Looping beds are ramped every
 * frame by SoundBeds, while SoundBeats and SoundNowAndThen queue one-off cues through SoundCue
 * into the fixed _sndQ slot array, which SoundCues drains on _sndClock, and SoundQuiet mutes the
 * beds and empties that queue. The countdown is a small shared state (_count, _countText,
 * _countRunning, _countShown, _countBlink). SetCountdown writes that state and StepCountdown ticks
 * it, and both push it through DrawCountdown to every board that CountdownBoard registered in
 * _countBoards. Story builds those boards, and ForgetStory drops the references again.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Mutes both loops and zeroes their smoothed levels, so the next SoundBeds ramps them up
        /// from silence; nulling each name frees every queue slot, which drops any pending cue.
        /// </summary>
        static void SoundQuiet()
        {
            SwingSfx.LoopAt("sea_room", 0, null, MegY1);
            SwingSfx.LoopAt("reef_crackle", 0, _sndReefAt);
            _sndBedK = _sndReefK = 0;
            for (int i = 0; i < _sndQ.Length; i++) _sndQ[i].name = null;
        }

        static void SoundCheck()
        {
            _sndChecked = true;
            int have = 0;
            string miss = null;
            // Counts the clips of SndNew that load and gathers the missing ones into a
            // comma-separated list; miss stays null only when every clip is there.
            for (int i = 0; i < SndNew.Length; i++) if (SwingSfx.Clip(SndNew[i]) != null) have++; else miss = miss == null ? SndNew[i] : miss + ", " + SndNew[i];
            // The test is a substring check on the missing list, so the roll keeps its own
            // recording whenever that one clip loaded, whatever else is absent.
            bool full = miss == null || !miss.Contains("sea_thunder_under"); //without its own recording the giant's roll is the strike, cut at 400 Hz
            _sndRollName = full ? "sea_thunder_under" : "lightning_strike";
            _sndRollCut = full ? 22000f : 400f;
            if (miss == null) UnityEngine.Debug.Log("[SWING] dam · sea sound: the five sounds of the sea walk are loaded (sea_room, reef_crackle, sea_thunder_under, sea_giant_pass, fish_rush)");
            else UnityEngine.Debug.LogWarning("[SWING] dam · sea sound: " + have + " of the five sounds of the sea walk are loaded; not there: " + miss + " (TOOLS/SoundFX/generate.py makes them; a new file is heard from the next play start)" + (full ? "" : ". The giant's roll is the strike's recording at 400 Hz until then"));
        }

        static void SoundBeds(float dt, float s, float hush, float under)
        {
            float hm = hush;
            // Worked example: at a reveal age of 9 s, Clamp01((9 - 6) / 6) is 0.5, so the hush
            // counts half; from 12 s it counts nothing.
            if (SeaRevealAge >= 0f) hm *= 1f - Mathf.Clamp01((SeaRevealAge - 6f) / 6f); //after the reveal the hush lets go between 6 s and 12 s
            // With full hush the target falls to 10% of 0.5 * under; moving at 0.45 per second, a
            // full swing from 0 to 0.5 takes about 1.1 s, so level changes never jump.
            _sndBedK = Mathf.MoveTowards(_sndBedK, 0.5f * under * (1f - 0.9f * hm), 0.45f * dt);
            // The pitch creeps at 0.04 per second, so rising from 1 to 1.06 takes 1.5 s.
            _sndPitch = Mathf.MoveTowards(_sndPitch, s > 42.199997f ? 1.06f : 1f, 0.04f * dt); //stood in the tube
            SwingSfx.LoopAt("sea_room", _sndBedK, null, MegY1, _sndPitch);
            // A 0-to-1 weight that takes 0.8 s to cross and is 1 only in zone 0; it halves the
            // reef below.
            _sndShaft = Mathf.MoveTowards(_sndShaft, SeaZone == 0 ? 1f : 0f, dt / 0.8f);
            _sndReefAt = W(GlassAt(Mathf.Clamp(s, 0, 62f), Mathf.PI, 3f, out _, out _) + Vector3.up);
            // The reef fades out between s = 62 and 64: at s = 63, InverseLerp gives 0.5 and the
            // target halves, and from 64 on it is zero, matching the clamp of its position at 62.
            float rk = 0.45f * (1f - hush) * under * Mathf.Lerp(1f, 0.5f, _sndShaft) * (1f - Mathf.InverseLerp(62f, 64f, s));
            _sndReefK = Mathf.MoveTowards(_sndReefK, rk, 0.45f * dt);
            SwingSfx.LoopAt("reef_crackle", _sndReefK, _sndReefAt);
        }

        static void SoundBeats(float s)
        {
            // A one-shot that waits for the arm time and s >= 3; the flag is set before the zone
            // and schools checks, so the chance is spent even when nothing plays.
            if (!_sndPoured && _sndClock >= _sndArmAt && s >= 3f)
            {
                _sndPoured = true;
                if (SeaZone == 1 && s < 12f && !SeaOff("schools"))
                {
                    Vector3 og = W(GlassAt(s + 8f, Mathf.PI / 2f, 1.5f, out _, out _));
                    SoundCue("fish_rush", og, 0.5f, 8f, 22000, 0f, "the river pours over the vault");
                }
            }
            float hsh = SeaHushT;
            // Edge trigger: fires only on the frame SeaHushT first reaches 1 from below, and only
            // while it is still under 2.
            if (_sndHushT < 1f && hsh >= 1f && hsh < 2f && SeaHush > 0.01f && !SeaOff("schools"))
                SoundCue("fish_rush", W(GlassAt(s, 0.83f * Mathf.PI, 0.5f, out _, out _)), 0.8f, 8f, 22000, 0f, "the sleeve breaks past him");
            _sndHushT = hsh;
            // A latch: while SeaFlashAge is above zero the latch re-arms, and the first frame it
            // is not, one strike is considered.
            if (SeaFlashAge > 0) _sndFlashHeard = false;
            else if (!_sndFlashHeard)
            {
                _sndFlashHeard = true;
                // Skipped in the first second after a reveal, whose own roll and cues follow
                // below.
                if (SeaUnder && !(SeaRevealAge >= 0f && SeaRevealAge < 1f))
                {
                    Vector3 flp = RouteAt(s, out _, out _);
                    flp.y = SeaL;
                    // The loudness scales with the flash but is floored: SeaFlash 0.11 gives 0.2,
                    // clamped to 0.4, so the scale is 0.22; any flash of 0.55 or more gives 0.55.
                    SoundCue("lightning_strike", W(flp), 0.55f * Mathf.Clamp(SeaFlash / 0.55f, 0.4f, 1f), 60f, 450f, 0.35f, SaidThunder);
                }
            }
            float rev = SeaRevealAge;
            // Re-arms when no reveal is running or when its age drops, which means a new reveal
            // started.
            if (rev < 0f || rev < _sndRevealT) _sndRevealHeard = false;
            if (!_sndRevealHeard && rev >= 0f && SeaFlashAge < 1f)
            {
                _sndRevealHeard = true;
                float y0 = SeaFlashAge;
                // Drops strikes still queued under SaidThunder so they do not land on top of the
                // roll.
                for (int k = 0; k < _sndQ.Length; k++) if (_sndQ[k].say == SaidThunder) _sndQ[k].name = null;
                // Delays are counted from the flash: with y0 = 0.2 the roll comes at 0.15 s, the
                // groan at 1.1 s and the giant's pass at 1.3 s, keeping their order.
                SoundCue(_sndRollName, W(new Vector3(10f, Yw(-6f), 28f)), 0.9f, 40f, _sndRollCut, Mathf.Max(0f, 0.35f - y0), "the giant's thunder rolls in from the west water");
                SoundCue("hull_groan", W(GlassAt(Mathf.Min(s + 5f, RouteLen - 1f), 3f * Mathf.PI / 4f, 0, out _, out _)), 0.5f, 10f, 22000, Mathf.Max(0f, 1.3f - y0), "the pane ahead groans");
                SoundCue("sea_giant_pass", W(SeaGiantAt), 0.8f, 30f, 400f, Mathf.Max(0f, 1.5f - y0), "the giant's water pushes past the glass");
            }
            _sndRevealT = rev;
        }

        static void SoundNowAndThen(float dt, float s, float hush)
        {
            if (SeaZone == 0) return;
            // Entering zone 2 from zone 1 can only bring the next groan forward, to within 3 to 8
            // s, never push it later.
            if (SeaZone == 2 && _sndZoneWas == 1) _sndGroanIn = Mathf.Min(_sndGroanIn, Random.Range(3f, 8f));
            // && binds tighter than ||, so the reveal term is one alternative: busy during its
            // first 8 s.
            bool busy = hush > 0.01f || SeaThudAge < 6f || SeaLineBusy || SeaRevealAge >= 0f && SeaRevealAge < 8f;
            _sndGroanIn -= dt;
            if (_sndGroanIn <= 0f)
            {
                // When busy or within 9 of the route's end, the groan is put off by 2 to 5 s
                // instead of played.
                if (busy || s > RouteLen - 9f) _sndGroanIn = Random.Range(2f, 5f);
                else
                {
                    // The angle, in units of pi, lies in 0.12–0.42 or 0.58–0.88, never in the band
                    // around 0.5.
                    float side = (Random.value < 0.5f ? Random.Range(0.12f, 0.42f) : Random.Range(0.58f, 0.88f)) * Mathf.PI;
                    SoundCue("hull_groan", W(GlassAt(Mathf.Min(s + Random.Range(8f, 15f), RouteLen - 1f), side, 0f, out _, out _)), 0.25f, 10f, 22000, 0f, null);
                    _sndGroanIn = SeaZone == 2 ? Random.Range(14f, 22f) : Random.Range(20f, 35f);
                }
            }
            _sndBubbleIn -= dt;
            if (_sndBubbleIn <= 0f)
            {
                // The timer resets on every expiry; when busy it only retries sooner and plays
                // nothing.
                _sndBubbleIn = busy ? Random.Range(2f, 5f) : Random.Range(12f, 20f);
                Vector3 him = RouteAt(s, out _, out _);
                Vector3 b0 = SeaBubbleAt[0], b1 = SeaBubbleAt[1];
                // Squared horizontal distances; the 625 limit below means within 25 units in x and
                // z.
                float d0 = (b0.x - him.x) * (b0.x - him.x) + (b0.z - him.z) * (b0.z - him.z);
                float d1 = (b1.x - him.x) * (b1.x - him.x) + (b1.z - him.z) * (b1.z - him.z);
                Vector3 near = d0 <= d1 ? b0 : b1;
                // A zero vector counts as no bubble point.
                if (!busy && near != Vector3.zero && Mathf.Min(d0, d1) < 625f)
                    SoundCue("sink_bubbles", W(near + Vector3.up * 2f), 0.25f, 6f, 22000, 0f, null);
            }
        }

        /// <summary>Queues a one-off sound in the first free slot; a full queue drops it.</summary>
        static void SoundCue(string name, Vector3 at, float scale, float near, float cutoff, float delay, string say)
        {
            // due is measured on _sndClock, so a zero delay leaves the cue ready for the next
            // SoundCues pass.
            for (int i = 0; i < _sndQ.Length; i++)
            {
                if (_sndQ[i].name == null)
                {
                    _sndQ[i] = new SndShot { name = name, say = say, at = at, scale = scale, near = near, cutoff = cutoff, due = _sndClock + delay };
                    return;
                }
            }
        }

        /// <summary>Plays the queued sounds that are due, held back just after a thud and at most one a second.</summary>
        static void SoundCues()
        {
            for (int i = 0; i < _sndQ.Length; i++)
            {
                if (_sndQ[i].name == null || _sndClock < _sndQ[i].due) continue;
                // These returns end the whole pass and leave cues queued, so they play late rather
                // than being lost; slots are served in index order, not by due time.
                if (SeaThudAge < 2f) return;
                // _sndLastI points at the next entry to overwrite, which holds the oldest recorded
                // play, so a new play waits until that one is 1 s old: at most _sndLast.Length
                // plays in any second.
                if (_sndClock - _sndLast[_sndLastI] < 1f) return;
                SndShot q = _sndQ[i];
                // The slot is freed before playing, so SoundCue can reuse it at once.
                _sndQ[i].name = null;
                SwingSfx.Scene(q.name, q.at, q.scale, q.near, q.cutoff);
                _sndLast[_sndLastI] = _sndClock;
                _sndLastI = (_sndLastI + 1) % _sndLast.Length;
                if (q.say != null) Debug.Log("[SWING] dam · sea sound · " + q.say + " (his s " + SeaHimS.ToString("0.0") + ")");
            }
        }

        /// <summary>The countdown's seconds left, or -1 when the boards show a word or stand by.</summary>
        public static float Countdown => _countText != null || !(_count >= 0f) ? -1f : _count;
        public static bool CountdownRunning => _countText == null && _countRunning && _count > 0f;
        /// <summary>
        /// A negative time means STANDBY (-1), and a zero time never runs; int.MinValue can match
        /// no shown value, which makes StepCountdown redraw on its next change check.
        /// </summary>
        public static void SetCountdown(float seconds, bool running = true) { _countText = null; _count = seconds < 0 ? -1f : seconds; _countRunning = running && seconds > 0f; _countShown = int.MinValue; DrawCountdown(); }
        /// <summary>
        /// Null or blank text returns the boards to STANDBY rather than showing an empty word.
        /// </summary>
        public static void SetCountdown(string text) { _countText = string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToUpperInvariant(); _count = -1f; _countRunning = false; _countShown = int.MinValue; DrawCountdown(); }
        private static void StepCountdown(float dt)
        {
            // With no boards the count does not tick either; time passed meanwhile is not made up
            // later.
            if (_countBoards.Count == 0) return;
            if (_countText == null && _count >= 0f)
            {
                if (_countRunning && _count > 0f) _count = Mathf.Max(0f, _count - dt);
                // At zero it flashes on Time.time at 1 Hz; below 10 s it dims for the first half
                // of each second, e.g. 7.7 has fraction 0.7 > 0.5 and is dimmed, 7.3 is not.
                bool b = _count <= 0f ? Mathf.Repeat(Time.time, 1f) < 0.5f : _count < 10f && Mathf.Repeat(_count, 1f) > 0.5f;
                // Redraws only when the shown whole second or the blink changes, not every frame.
                if (Mathf.CeilToInt(_count) != _countShown || b != _countBlink) { _countBlink = b; DrawCountdown(); }
            }
        }

        /// <summary>Draws the count, the word or STANDBY on every board, with its colour and lamp.</summary>
        static void DrawCountdown()
        {
            string head, digits;
            Color col;
            Material lamp;
            // A word's hash serves as its shown marker.
            if (_countText != null) { head = "TEST"; digits = _countText; col = CountRed; _countShown = _countText.GetHashCode(); }
            else if (_count < 0) { head = "TEST"; digits = "STANDBY"; col = CountGreen; _countShown = -1; }
            else
            {
                int cs = Mathf.CeilToInt(_count);
                _countShown = cs;
                // Seconds round up: 124.2 s shows 02:05; from 6000 s the display holds at 99:59.
                int mn = Mathf.Min(99, cs / 60), sc = cs >= 6000 ? 59 : cs % 60; //capped at 99:59
                head = "TEST IN";
                digits = (mn < 10 ? "0" : "") + mn + ":" + (sc < 10 ? "0" : "") + sc;
                col = cs <= 60 ? CountRed : CountAmber;
                // A blink dims the colour to 60%, or to 25% once the count is at zero.
                if (_countBlink) col *= cs <= 0 ? 0.25f : 0.6f;
            }
            // The lamp is red for a word or a count from 0 to 60, green for STANDBY and amber
            // otherwise.
            lamp = _countText != null || _count >= 0f && _count <= 60f ? _redOn : (_count < 0f ? _greenOn : _amberOn);
            for (int k = 0; k < _countBoards.Count; k++)
            {
                var c = _countBoards[k];
                // Boards without a main text are skipped, so one broken board does not stop the
                // others.
                if (c.main == null) continue;
                // Fits the main line to its width: "05:00" gives 2.1 / 3.7 = 0.57, capped to 0.5;
                // "STANDBY" gives 2.1 / 5.18, about 0.405; both are then multiplied by the board's
                // scale.
                float cs = Mathf.Min(0.5f, 2.1000001f / (Mathf.Max(1, digits.Length) * 0.74f)) * c.scale;
                TextMesh m = c.main;
                m.characterSize = cs * 0.1f;
                m.text = digits;
                m.color = col;
                c.head.text = head;
                c.head.color = col;
                var rr = c.bar;
                if (rr != null && rr.sharedMaterial != lamp) rr.sharedMaterial = lamp;
            }
        }

        /// <summary>One test board: case, dark face, lamp bar, the TEST line and the main line, hung on two rods when hang is set.</summary>
        static void CountdownBoard(Transform g, Vector3 at, Vector3 facing, float scale, float hang = 0f)
        {
            // The facing is flattened to horizontal so the board always hangs upright.
            facing.y = 0f;
            facing.Normalize();
            var p = new GameObject("Test board~nomerge").transform;
            p.SetParent(g, false);
            p.localPosition = at;
            // Looking along -facing turns the board's local -z toward facing, which is why the
            // face and texts sit at negative z and the case behind at positive z.
            p.localRotation = Quaternion.LookRotation(-facing, Vector3.up);
            // Depth grows with the square root of scale, so a large board stays comparatively
            // thin.
            float w = 2.4f * scale, h = 1.3f * scale, d = 0.08f * Mathf.Sqrt(scale);
            Box(p, "Board case", _steelDark, new Vector3(0f, 0f, d * 0.5f + 0.01f), new Vector3(w + 0.12f * scale, h + 0.12f * scale, d));
            Box(p, "Board face", _screenDark, new Vector3(0f, 0f, 0.008f), new Vector3(w, h, 0.016f));
            Transform bar = Box(p, "Board light~nomerge", _greenOn, new Vector3(0f, -h * 0.5f + 0.07f * scale, -0.004f), new Vector3(w * 0.86f, 0.035f * scale, 0.012f));
            Transform head = Text(p, "TEST", new Vector3(0f, h * 0.29f, -0.012f), Vector3.back, 0.2f * scale, CountGreen, TextAnchor.MiddleCenter);
            Transform main = Text(p, "STANDBY", new Vector3(0f, -h * 0.1f, -0.012f), Vector3.back, 0.4f * scale, CountGreen, TextAnchor.MiddleCenter);
            if (hang > 0f)
                foreach (float side in new[] { -1f, 1f })
                    Box(p, "Board rod", _steelDark, new Vector3(side * w * 0.36f, h * 0.5f + 0.06f * scale + hang * 0.5f, d * 0.5f), new Vector3(0.05f, hang, 0.05f));
            // A board whose texts were not made stays in the scene but is never registered, so no
            // countdown reaches it.
            if (head == null || main == null) return;
            _countBoards.Add(new CountBoard { head = head.GetComponent<TextMesh>(), main = main.GetComponent<TextMesh>(), scale = scale, bar = bar.GetComponent<Renderer>() });
        }

        /// <summary>The three test boards, then the dressing.</summary>
        static void Story()
        {
            _story = Group("Story", null);
            _countBoards.Clear();
            var boards = Group("The test's boards", _story);
            float cx = -10.34f;
            CountdownBoard(boards, new Vector3(cx - 5.9f, 3.5683436f, RecvOffV), Vector3.forward, 1f, 0.2f); //the checkpoint
            CountdownBoard(boards, new Vector3(-27.34f, 10.2f, DishR), Vector3.right, 3.2f); //the turbine hall
            CountdownBoard(boards, new Vector3(-44.2f, 4.8083434f, 10f), Vector3.right, 1f, 0.2f); //the chamber door
            // Draws the current state at once, so boards built after a SetCountdown call do not
            // show their built-in STANDBY.
            DrawCountdown();
            // A failure in Dressing is logged and does not stop the boards' summary line below.
            try { Dressing(); } catch (System.Exception e) { Debug.LogException(e); }
            Debug.Log("[SWING] dam · the test's boards: " + _countBoards.Count + " (the checkpoint, the turbine hall, the chamber door), showing " + (_countText ?? (_count < 0 ? "STANDBY" : "a time")) + "; SetCountdown(seconds) or SetCountdown(word) sets them all");
        }
        /// <summary>
        /// Clears the board and track references together; the count itself and its running flag
        /// are kept.
        /// </summary>
        private static void ForgetStory() { _countBoards.Clear(); _story = null; _countShown = int.MinValue; _trackCount = null; _trackBars.Clear(); }

        /// <summary>The story's materials, made once.</summary>
        static void StoryMaterials()
        {
            // Only _stoneGlow is checked, so all eight materials are made together or not at all.
            if (_stoneGlow != null) return;
            _stoneGlow = Emissive("DamStone", new Color(0.35f, 0.9f, 1f) * 2.4f);
            _velvet = Std("DamVelvet", 0x15171C, 0.96f);
            _hollisGreen = Std("DamHollisGreen", 0x1D3B2C, 0.5f, 0.05f);
            _caseGlass = Fade("DamCaseGlass", new Color(0.72f, 0.86f, 0.9f, 0.12f), 0.95f, null);
            _bone = Std("DamBone", 0xE9E3D0, 0.55f);
            _cloth = Std("DamJacket", 0x0C0C0E, 0.92f);
            _silk = Std("DamJacketLining", 0x1F58C8, 0.35f, 0.1f);
            _brass = Std("DamBrass", 0xB8923A, 0.4f, 0.8f);
        }

        static void Stone(Transform p, Vector3 at, float size, int turn)
        {
            // Each step of turn adds 37 degrees of yaw; the x and z angles come from PierU and
            // RecvV.
            Box(p, "Stone", _stoneGlow, at, new Vector3(size, size * 0.8f, size), new Vector3(PierU, turn * 37f, RecvV));
        }

        /// <summary>Hollis's box: the green case, its band, the white tag and, when named, "HOLLIS" across its front.</summary>
        static void HollisBox(Transform g, Vector3 foot, float w, float h, float d, float yaw, Vector3 facing, bool name)
        {
            var p = new GameObject("Hollis box").transform;
            p.SetParent(g, false);
            p.localPosition = foot;
            p.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Box(p, "Box", _hollisGreen, new Vector3(0f, h * 0.5f, 0f), new Vector3(w, h, d), solid: true);
            Box(p, "Box band", _brass, new Vector3(0f, h * 0.78f, 0f), new Vector3(w + 0.006f, h * 0.07f, d + 0.006f));
            Box(p, "Box tag", _signWhite, new Vector3(w * 0.32f, h * 0.38f, -d * 0.5f - 0.004f), new Vector3(0.09f, 0.055f, 0.004f), new Vector3(0f, 0f, -14f));
            // The name's size follows the box width: w = 0.5 gives 0.4 / 4.44, about 0.09, and it
            // never exceeds 0.13.
            if (name) Text(p, "HOLLIS", new Vector3(0f, h * 0.44f, -d * 0.5f - 0.006f), Vector3.back, Mathf.Min(0.13f, (w - 0.1f) / 4.44f), HollisGold);
        }
    }
}
