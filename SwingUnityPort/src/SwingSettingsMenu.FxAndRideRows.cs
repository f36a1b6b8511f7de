/*
 * Builds the settings menu's rows for effects, people's cloth, riding and voicing the giants, and
 * the gun light, and adds the map's extra places; it also holds the unscaled text and box drawing
 * helpers. Each row call takes a group, a label and a getter and setter pair on a static settings
 * class, so the menu reads and writes those classes directly. A slider row also takes a range, a
 * step and a formatter that turns the raw value into its shown text. Each row is followed by a Def
 * value inside that row's range, and in some sections by Move with a section name. HomePlaces
 * inserts into `_places` after its HOME entry. The N helpers share one cached GUIStyle, so each
 * draw takes its settings from the call just before it.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        void FxRows()
        {
            // SwingFx's whole set: every effect's amounts, the particle budget,
            // and the old effects beside the new.
            G("fx", "version", new[] { "1", "2", "3" },
                () => SwingFx.Version, v => SwingFx.Version = (SwingFx.Look)v);
            Def(0);
            T("fx", "effects layer", () => SwingFx.Layer, v => SwingFx.Layer = v);
            Def(1);
            // Budget runs from 1000 to 12000 in steps of 500, shown as a whole number; the Def of
            // 4000 is the eighth step up from the bottom.
            V("fx", "most particles at once", 1000, 12000, 500,
                () => SwingFx.ParticleBudget, v => SwingFx.ParticleBudget = v,
                v => Mathf.RoundToInt(v).ToString());
            Def(4000);
            // A hand-built action row with a formatter but no setter: it shows the live particle
            // count each time it is drawn. Unsaved keeps this readout out of the stored settings.
            _rows.Add(new Row { Type = RowType.Act, Group = "fx",
                Label = "particles alive now", Key = "fx.alive", Unsaved = true,
                ActFn = () => Mathf.RoundToInt(SwingFx.AliveParticles).ToString() });
            V("fx", "reach from the camera", 40f, 300f, 10f,
                () => SwingFx.Reach, v => SwingFx.Reach = v,
                v => Mathf.RoundToInt(v) + " m");
            Def(140f);
            G("fx", "flames", new[] { "OLD", "NEW" },
                () => SwingFx.FlameStyle, v => SwingFx.FlameStyle = v);
            Def(0);
            G("fx", "fire smoke", new[] { "OLD", "NEW" },
                () => SwingFx.SmokeStyle, v => SwingFx.SmokeStyle = v);
            Def(1);
            G("fx", "blast fireball", new[] { "OLD", "NEW" },
                () => SwingFx.BlastFireball, v => SwingFx.BlastFireball = v);
            Def(0);
            G("fx", "blast particles", new[] { "OLD", "NEW" },
                () => SwingFx.BlastSparks, v => SwingFx.BlastSparks = v);
            Def(1);
            // Shown to one decimal place, so a value of 1.2 reads "1.2" and 0 turns exposure off
            // in the label's terms.
            V("fx", "fire exposure", 0f, 3f, 0.1f,
                () => SwingFx.FireExposure, v => SwingFx.FireExposure = v,
                v => v.ToString("0.0"));
            Def(1.2f);

            // Each Pair adds two rows for one SwingFx group: an on/off toggle and its amount
            // slider.
            Pair("fx", SwingFx.Group.Gore, "gore", "the wet layer: goop for the confetti, splats " +
                 "and marks, drips and strands, mist");
            // The stored mist value is already a percentage (0 to 300), so it is only rounded for
            // display, unlike Pair's amounts, which are stored as fractions.
            V("fx", "gore mist", 0f, 300f, 10f,
                () => SwingFx.MistDensity, v => SwingFx.MistDensity = v,
                v => Mathf.RoundToInt(v) + "%");
            Def(100);

            Pair("fx", SwingFx.Group.Fire, "fire", "fire and powers: the fire's taller, thicker " +
                 "column and bouncing embers (SwingFire.Look's extras), the laser's " +
                 "molten drops, steam and shimmer, ELECTRIC's sparks, SPEED's spray");
            Pair("fx", SwingFx.Group.Vehicles, "vehicles", "a burning car's taller column " +
                 "(SwingFire.Look's extras), tyre smoke, radiator steam, fuel streams, rotor wash, " +
                 "contrails, afterburner shimmer, glass shards");
            Pair("fx", SwingFx.Group.World, "world", "giants' dust, grit and spray, feathers, " +
                 "blast plumes, collapse dust, litter, the APEX wing's bubbles, " +
                 "condensation and motes");

            // The pieces rows for the same group come after the four effect groups.
            PiecesRows("fx");
        }

        /// <summary>
        /// The amount is stored as a fraction and shown as a percentage. The getter multiplies by
        /// 100 and rounds, so 0.73 shows as 73. The setter divides by 100, so a slider at 150
        /// stores 1.5. The slider tops out at 200, which is twice the default.
        /// </summary>
        void Pair(string g, SwingFx.Group grp, string name, string what)
        {
            T(g, name + " effects", () => SwingFx.GroupOn(grp),
              v => SwingFx.SetGroupOn(grp, v));
            Def(1);
            V(g, name + " amount", 0f, 200f, 10f,
              () => Mathf.Round(SwingFx.Amount(grp) * 100f),
              v => SwingFx.SetAmount(grp, v / 100f),
              v => Mathf.RoundToInt(v) + "%");
            Def(100);
        }
        void GarmentRows(string g)
        {
            // The flapping clothes on the people: whole people and fine
            // details, each by how many at once and from what size.
            G(g, "people's cloth", new[] { "LIVE", "STILL" },
                () => SwingGarments.FineState == SwingGarments.Fine.Live ? 0 : 1,
                v => SwingGarments.FineState = v == 0 ? SwingGarments.Fine.Live
                    : SwingGarments.Fine.Still);
            Def(0);
            Move("chute");
            // The (int) cast truncates, but the step of 1 keeps the slider on whole numbers, so
            // nothing is lost; 0 allows no cloth at all.
            V(g, "people's cloth · at once", 0f, 16f, 1f,
              () => SwingGarments.FullCount, v => SwingGarments.FullCount = (int)v,
              v => Mathf.RoundToInt(v).ToString());
            Def(6);
            Move("chute");
            // Sizes are fractions of a walker's height, shown as whole percentages: 0.13 shows as
            // "13% of a walker's height".
            V(g, "people's cloth · from size", 0.03f, 0.5f, 0.01f,
              () => SwingGarments.FullSize, v => SwingGarments.FullSize = v,
              v => Mathf.RoundToInt(v * 100) + "% of a walker's height");
            Def(0.13f);
            Move("chute");
            V(g, "cloth details · at once", 0f, 80f, 1f,
              () => SwingGarments.DetailCount, v => SwingGarments.DetailCount = (int)v,
              v => Mathf.RoundToInt(v).ToString());
            Def(30);
            Move("chute");
            V(g, "cloth details · from size", 0.01f, 0.3f, 0.005f,
              () => SwingGarments.DetailSize, v => SwingGarments.DetailSize = v,
              v => Mathf.RoundToInt(v * 100) + "% of a walker's height");
            Def(0.045f);
            Move("chute");
        }
        void GiantRideRows()
        {
            // Climbing the giants: the gorilla to spawn and put away, then the
            // grip's arithmetic and the camera's, kept in SwingGiantRide.
            A("character", "giant ride: a giant gorilla to climb", "SPAWN", () =>
            {
                // SpawnGorilla returns null when it succeeds; otherwise the returned text is shown
                // as a toast for 3 seconds and the menu stays open.
                var why = SwingGiantRide.SpawnGorilla();
                if (why != null) { SwingToast.Say(why, SwingUI.VillainC, 3f); return; }
                // On success the menu closes first and then the pause ends, so play resumes with
                // the gorilla already in place.
                SetOpen(false); SwingPauseMenu.Resume();
            });
            Move("giant ride");
            A("character", "giant ride: put the gorilla away", "REMOVE",
              () => SwingGiantRide.RemoveGorilla());
            Move("giant ride");
            T("character", "giant ride: the gorilla walks about",
              () => SwingGiantRide.GorillaWalks, v => SwingGiantRide.GorillaWalks = v);
            Def(1);
            Move("giant ride");
            T("character", "giant ride: the gorilla shakes and swats at him",
              () => SwingGiantRide.GorillaFights, v => SwingGiantRide.GorillaFights = v);
            Def(1);
            Move("giant ride");
            T("character", "giant ride: getting on giants",
              () => SwingGiantRide.Enabled, v => SwingGiantRide.Enabled = v);
            Def(1);
            Move("giant ride");
            // Multipliers show as "×" with two decimals, so the default 1 reads "×1.00" and the
            // floor 0.2 reads "×0.20".
            V("character", "giant ride: its thrashing spends his grip", 0.2f, 3f, 0.05f,
              () => SwingGiantRide.SpendK, v => SwingGiantRide.SpendK = v,
              v => "×" + v.ToString("0.00"));
            Def(1f);
            Move("giant ride");
            V("character", "giant ride: grip back while it's still", 0.5f, 8f, 0.1f,
              () => SwingGiantRide.RecoverSecs, v => SwingGiantRide.RecoverSecs = v,
              v => v.ToString("0.0") + " s  ·  none to full");
            Def(2.5f);
            Move("giant ride");
            V("character", "giant ride: RB / ALT grip hard", 0.1f, 1f, 0.05f,
              () => SwingGiantRide.HardK, v => SwingGiantRide.HardK = v,
              v => "its thrashing spends ×" + v.ToString("0.00"));
            Def(0.35f);
            Move("giant ride");
            V("character", "giant ride: his crawl on a giant", 0.4f, 2f, 0.05f,
              () => SwingGiantRide.CrawlK, v => SwingGiantRide.CrawlK = v,
              v => "×" + v.ToString("0.00") + " the wall crawl's");
            Def(1f);
            Move("giant ride");
            V("character", "giant ride: the lens on one", 0.35f, 1f, 0.05f,
              () => SwingGiantRide.TightK, v => SwingGiantRide.TightK = v,
              v => "×" + v.ToString("0.00") + " his distance, at the nearest");
            Def(0.6f);
            Move("giant ride");
            // The label works out the distance for the megalodon as 23 times the factor, so the
            // default 0.6 reads "(the megalodon 13.8 m)".
            V("character", "giant ride: the lens on one, by its length", 0.3f, 1.2f, 0.05f,
              () => SwingGiantRide.LensSizeK, v => SwingGiantRide.LensSizeK = v,
              v => "×" + v.ToString("0.00") + " its length back from him (the megalodon "
                   + (23f * v).ToString("0.0") + " m)");
            Def(0.6f);
            Move("giant ride");
            V("character", "giant ride: the lens on one, under the sea", 0.15f, 1.2f, 0.05f,
              () => SwingGiantRide.LensUnderK, v => SwingGiantRide.LensUnderK = v,
              v => "×" + v.ToString("0.00") + " its length, his chest under the water");
            Def(0.4f);
            Move("giant ride");
            V("character", "giant ride: the lens lifted over him", 0f, 0.4f, 0.01f,
              () => SwingGiantRide.LensRiseK, v => SwingGiantRide.LensRiseK = v,
              v => "×" + v.ToString("0.00") + " its length");
            Def(0.15f);
            Move("giant ride");
            V("character", "giant ride: the lens looks toward its head", 0f, 0.8f, 0.05f,
              () => SwingGiantRide.LensAimK, v => SwingGiantRide.LensAimK = v,
              v => v.ToString("0.00") + " of the way from him");
            Def(0.3f);
            Move("giant ride");
            V("character", "giant ride: the view comes round with its heading", 0.3f, 5f, 0.1f,
              () => SwingGiantRide.LensTurnRate, v => SwingGiantRide.LensTurnRate = v,
              v => v.ToString("0.0") + " /s  ·  smoothed, never its roll");
            Def(1.5f);
            Move("giant ride");
            // The top of the range (10) is shown as "never". The 9.99 test still catches a value
            // that lands a hair under 10 after slider arithmetic.
            V("character", "giant ride: the lens back behind it after his look rests", 0.5f, 10f, 0.5f,
              () => SwingGiantRide.LensSettleSecs, v => SwingGiantRide.LensSettleSecs = v,
              v => v >= 9.99f ? "never" : v.ToString("0.0") + " s");
            Def(1.5f);
            Move("giant ride");
            V("character", "giant ride: the lens near one", 1f, 2.5f, 0.05f,
              () => SwingGiantRide.WideK, v => SwingGiantRide.WideK = v,
              v => "×" + v.ToString("0.00") + " his distance");
            Def(1.55f);
            Move("giant ride");
            // Seconds of one of the three named powers at point blank; range 1 to 12 in
            // half-second steps, default 4.
            V("character", "giant ride: a power poured in from on it beats a form in", 1f, 12f, 0.5f,
              () => SwingGiantRide.PourSecs, v => SwingGiantRide.PourSecs = v,
              v => v.ToString("0.0") + " s of the laser, ELECTRIC or FIRE at point blank");
            Def(4f);
            Move("giant ride");
        }
        void GiantVoiceRows()
        {
            // The man's voice in a giant's body: the gorilla's depth and size,
            // the snake's S's and hiss, the shark's under the water.
            T("world", "the man's voice: a giant's voice in a giant form",
              () => SwingGiantVoice.On, v => SwingGiantVoice.On = v);
            Def(1);
            Move("enemies");
            V("world", "the man's voice: the gorilla, deeper", 0f, 9f, 0.5f,
              () => SwingGiantVoice.ApeDeeper, v => SwingGiantVoice.ApeDeeper = v,
              v => "×" + v.ToString("0.0"));
            Def(4);
            Move("enemies");
            V("world", "the man's voice: the gorilla, size", 0f, 1f, 0.05f,
              () => SwingGiantVoice.ApeSize, v => SwingGiantVoice.ApeSize = v,
              v => v.ToString("0.0"));
            Def(0.7f);
            Move("enemies");
            V("world", "the man's voice: the snake, its S's", 1f, 3f, 0.1f,
              () => SwingGiantVoice.SnakeS, v => SwingGiantVoice.SnakeS = v,
              v => "×" + v.ToString("0.0"));
            Def(1.7f);
            Move("enemies");
            V("world", "the man's voice: the snake, its hiss", 0f, 1f, 0.05f,
              () => SwingGiantVoice.SnakeHiss, v => SwingGiantVoice.SnakeHiss = v,
              v => v.ToString("0.0"));
            Def(0.5f);
            Move("enemies");
            V("world", "the man's voice: the shark, both under the water", 0f, 1f, 0.05f,
              () => SwingGiantVoice.SharkClearer, v => SwingGiantVoice.SharkClearer = v,
              v => v.ToString("0.0"));
            Def(0.45f);
            Move("enemies");
            // The slider runs from 0 to the number of forms. 0 means off, and value i picks
            // Forms[i - 1]: with three forms, a 2 shows Forms[1].
            var forms = SwingGiantVoice.Forms.Length;
            V("world", "the man's voice: hear it as", 0f, forms, 1f,
              () => SwingGiantVoice.HearAs,
              v => SwingGiantVoice.HearAs = Mathf.Clamp(Mathf.RoundToInt(v), 0, forms),
              v =>
              {
                  var i = Mathf.Clamp(Mathf.RoundToInt(v), 0, forms);
                  return i == 0 ? "off" : SwingGiantVoice.Forms[i - 1].ToString();
              });
            Def(0);
            Move("enemies");
            // These buttons write HearAs directly; 1 and 2 map to Forms[0] and Forms[1] under the
            // slider's rule above.
            A("world", "the man's voice: hear the shark man", "HEAR HIM",
              () => SwingGiantVoice.HearAs = 1);
            Move("enemies");
            A("world", "the man's voice: hear the colonel", "HEAR HIM",
              () => SwingGiantVoice.HearAs = 2);
            Move("enemies");
        }
        void GunLightRows()
        {
            // A gun-mounted torch where there's no torch to name.
            T("game", "gun light · on by itself in the dark",
              () => SwingGunLight.Auto, v => SwingGunLight.Auto = v);
            Def(1);
            // Distance in metres from a street lamp, from 4 to 30, shown with no decimals; the
            // label says within it the torch isn't needed at night.
            V("game", "gun light · a lamp lights him within", 4f, 30f, 1f,
              () => SwingGunLight.LampNear, v => SwingGunLight.LampNear = v,
              v => v.ToString("0") + " m of a street lamp at night: light enough, no torch");
            Def(14f);
            V("game", "gun light · reach", 10f, 60f, 1f,
              () => SwingGunLight.Reach, v => SwingGunLight.Reach = v,
              v => v.ToString("0") + " m");
            Def(24f);
            V("game", "gun light · cone", 20f, 70f, 1f,
              () => SwingGunLight.Cone, v => SwingGunLight.Cone = v,
              v => v.ToString("0") + "° across");
            Def(40f);
            V("game", "gun light · brightness", 0.5f, 6f, 0.1f,
              () => SwingGunLight.Brightness, v => SwingGunLight.Brightness = v,
              v => v.ToString("0.0"));
            Def(2.4f);
            T("game", "gun light · hot centre, soft edge",
              () => SwingGunLight.HotCentre, v => SwingGunLight.HotCentre = v);
            Def(1);
            // Glare is stored as a factor (0 to 2) and shown as a percentage, so the default 1
            // reads "100%".
            V("game", "gun light · glare on a near wall", 0f, 2f, 0.05f,
              () => SwingGunLight.Glare, v => SwingGunLight.Glare = v,
              v => Mathf.RoundToInt(v * 100f) + "%");
            Def(1f);
            T("game", "gun light · motes in the beam",
              () => SwingGunLight.Motes, v => SwingGunLight.Motes = v);
            Def(1);
            // Off by default; the label itself notes the frame cost.
            T("game", "gun light · shadows (costs frames)",
              () => SwingGunLight.Shadows, v => SwingGunLight.Shadows = v);
            Def(0);
        }

        /// The map's extra places, put in among LOCATIONS just after HOME:
        /// the lairs, the Starfighter beside the carriers and the sub at the
        /// old pier.
        void HomePlaces()
        {
            // If no HOME entry is found, `at` stays 0 and the new places go to the front of the
            // list.
            var at = 0;
            // Each Put inserts at `at` and then moves it on one, so the new places keep the order
            // they are put in, one after another.
            void Put(string name, string note, Vector3 p, Color tint) =>
                _places.Insert(at++, new Place { group = "LOCATIONS", name = name,
                    note = note, at = p, exact = true, tint = tint,
                    label = name.ToLowerInvariant() });
            // Looks by group and name for HOME; the new places follow it.
            for (var i = 0; i < _places.Count; i++)
                if (_places[i].group == "LOCATIONS" && _places[i].name == "HOME")
                {
                    // The first match wins; inserting starts just after HOME.
                    at = i + 1;
                    break;
                }
            // Two lair slots, 0 and 1. A slot for which LairPlace returns false adds nothing.
            for (var k = 0; k < 2; k++)
                if (SwingStoryLair.LairPlace(k, out var kn, out var kd, out var kp, out _))
                {
                    Put(kn, kd, kp, CHome);
                    // Only the first lair also rewrites the note on every LOCATIONS entry named
                    // CARRIER. Assigning pl.note inside foreach compiles only because Place is a
                    // reference type.
                    if (k == 0)
                        foreach (var pl in _places)
                            if (pl.group == "LOCATIONS" && pl.name == "CARRIER")
                                pl.note = "the way up · her Starfighter";
                }
            // The Starfighter is added only when BesideTheCarriers gives a position.
            if (SwingSpaceplane.BesideTheCarriers(out var craft))
                Put("THE STARFIGHTER", "on the carrier · ride up", craft, CRide);
            // The sub waits at the old pier once it's built.
            if (SwingSub.Built && SwingSub.OldPierFeet(out var under))
                Put("THE SUB", "the old pier · take her", under, CRide);
        }
        // How far the Starfighter's mark drops; every other place none.
        static float PlateDrop(string name) =>
            name == "THE STARFIGHTER" ? 30f : 0f;
        /// <summary>True for a place the arrows reach along the map's own cut.</summary>
        static bool EdgePlace(string name) =>
            name != null && _edgePlaces.Contains(name);
        /// <summary>
        /// The place's way of taking her: the edge places by the lair's own
        /// ride, everything else by the city map's fast travel.
        /// </summary>
        bool ToPlace(Place pl, out string why) =>
            EdgePlace(pl.name) ? SwingStoryLair.TravelIn(motor, pl.name, out why)
                               : SwingFastTravel.ToSpot(motor, pl.at, out why);

        /// <summary>
        /// Where a held stick would carry the cursor to, as the border of the
        /// screen it sits in: along the stick's line from the centre, stopping
        /// at whichever edge that line meets first. The panel's right side is
        /// held out of the frame.
        /// </summary>
        static Vector2 ToEdge(Vector2 p, Rect screen, float inset = 34f)
        {
            // The frame is the screen inset on every side, with a further 32 + 88 = 120 px taken
            // off the right. With a 1920×1080 screen and inset 34, that gives x 34, y 34, width
            // 1732, height 1012, centred at (900, 540).
            var r = new Rect(screen.x + inset, screen.y + inset,
                             screen.width - 2f * inset - 32f - 88f,
                             screen.height - 2f * inset);
            var c = r.center;
            var d = p - c;
            var t = 1f;
            // The 0.001 guard skips an axis the stick barely moves along, so the division never
            // blows up.
            if (Mathf.Abs(d.x) > 0.001f)
                t = Mathf.Min(t, (d.x > 0 ? r.xMax - c.x : c.x - r.xMin) / Mathf.Abs(d.x));
            if (Mathf.Abs(d.y) > 0.001f)
                t = Mathf.Min(t, (d.y > 0 ? r.yMax - c.y : c.y - r.yMin) / Mathf.Abs(d.y));
            // t is the smallest fraction of d that reaches an edge, capped at 1. A point already
            // inside the frame is returned as it is. With the frame above, p = (1900, 540) gives d
            // = (1000, 0) and t = 866 / 1000, so the result is (1766, 540) on the right edge.
            return c + d * Mathf.Clamp01(t);
        }
        // The unscaled draw's own pieces, apart from the panel's in SwingType.
        static void NFill(Rect r, Color c)
        {
            // GUI.color is restored afterwards so the tint doesn't carry over to later draws.
            var was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }
        static void NFrame(Rect r, Color c, float t = 1f)
        {
            // Four strips of thickness t, each inside the rect, one per side; the corners are
            // drawn twice.
            NFill(new Rect(r.x, r.y, r.width, t), c);
            NFill(new Rect(r.x, r.yMax - t, r.width, t), c);
            NFill(new Rect(r.x, r.y, t, r.height), c);
            NFill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }
        /// <summary>The unscaled draw's label, kept across calls (one style, set afresh each call).</summary>
        GUIStyle NStyle(float size, TextAnchor a, bool reading)
        {
            // One style is made once and reused. Each call overwrites its font, size, alignment
            // and wrap, so a returned style holds only until the next NStyle call.
            _nStyle = _nStyle ?? new GUIStyle { clipping = TextClipping.Overflow, richText = false };
            _nStyle.font = reading ? SwingType.Reading : SwingType.Lettering;
            // The size is rounded and held at 1 or more, since a font size of zero or less is not
            // valid.
            _nStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
            _nStyle.alignment = a;
            _nStyle.wordWrap = reading;
            return _nStyle;
        }
        /// <summary>Text on the unscaled draw — the keyboard prompt's rows.</summary>
        void NText(Rect r, string s, float size, Color c,
                   TextAnchor a = TextAnchor.MiddleLeft, bool reading = false)
        {
            if (string.IsNullOrEmpty(s)) return;
            var st = NStyle(size, a, reading);
            // The colour is set after NStyle, because NStyle leaves it as the previous caller set
            // it.
            st.normal.textColor = c;
            GUI.Label(r, s, st);
        }
        /// <summary>A string's width at a size — the keyboard prompt's fitting.</summary>
        float NWidth(string s, float size)
            => string.IsNullOrEmpty(s) ? 0f
               : NStyle(size, TextAnchor.MiddleLeft, false)
                     .CalcSize(new GUIContent(s)).x;
        /// <summary>As much of s as width allows, trailing "...".</summary>
        string NFit(string s, float size, float max)
        {
            // Null, empty and already-fitting strings come back unchanged. Otherwise the whole
            // string is known not to fit, so the search runs over prefix lengths 0 to Length - 1.
            if (string.IsNullOrEmpty(s) || NWidth(s, size) <= max) return s;
            int lo = 0, hi = s.Length - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when hi = lo + 1: lo = mid then strictly
                // grows, and hi = mid - 1 strictly shrinks. lo ends on the longest prefix that
                // still fits with "..." added.
                var mid = (lo + hi + 1) / 2;
                if (NWidth(s.Substring(0, mid).TrimEnd() + "...", size) <= max) lo = mid;
                else hi = mid - 1;
            }
            // If not even one character plus "..." fits, the result is empty rather than a bare
            // "...".
            return lo <= 0 ? "" : s.Substring(0, lo).TrimEnd() + "...";
        }
        /// <summary>A row whose tag is noted in small print at the right edge.</summary>
        void NRowLine(Rect r, string name, float size, Color nameC, string note, Color noteC)
        {
            var noteW = 0f;
            if (!string.IsNullOrEmpty(note))
            {
                // The note gets at most half the row's width, cut with "..." when longer.
                note = NFit(note, TagText, r.width * 0.5f);
                noteW = NWidth(note, TagText);
            }
            // TagText also serves as the gap in pixels between name and note. With a 400 px row, a
            // 120 px note and TagText 18, the name gets 262 px.
            var nameW = Mathf.Max(0f, r.width - (noteW > 0f ? noteW + TagText : 0f));
            // The name too: a label with no room clips its letters rather than
            // running past the margin, so one too wide shrinks to fit, then is cut.
            var sz = size;
            while (sz > 15f && NWidth(name, sz) > nameW) sz -= 1f;
            name = NFit(name, sz, nameW);
            NText(new Rect(r.x, r.y, nameW, r.height), name, sz, nameC,
                  TextAnchor.MiddleLeft);
            if (noteW > 0f)
                NText(new Rect(r.xMax - noteW, r.y, noteW, r.height), note,
                      TagText, noteC, TextAnchor.MiddleRight);
        }
    }
}
