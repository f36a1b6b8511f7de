using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingAnimalLab : MonoBehaviour {

        // --- every number, driven by PATH ---

        // — ONE sheet for the form's BLOW —
        // every move the form can THROW, each one by itself: how long it
        // WINDS UP, where the STRIKE lands, how long to the end of the FOLLOW-THROUGH,
        // when it is SETTLED, and from when another move may cut in.
        // Seconds throughout, at 1×. Five numbers a move, and every form has every move by the same table.
        static void Beats(List<Tpl> t, string form, string move, int i) {
            // Every dial of move i binds into the same spec; i = 2 gives
            // "SwingBeastRig.Specs[2].wind".
            string b = "SwingBeastRig.Specs[" + i + "].";
            string say = " The zoo's " + form.ToLowerInvariant() + "s move by the same table.";
            t.Add(L(form, Blows, move + ": wind-up", b + "wind", 0f, 1.5f, 0.01f, "s",
                "Seconds to the end of its wind-up, at 1×." + say));
            t.Add(L(form, Blows, move + ": strike", b + "hit", 0f, 1.5f, 0.01f, "s",
                "Seconds to the strike, at 1×." + say));
            t.Add(L(form, Blows, move + ": follow-through", b + "hold", 0f, 2.5f, 0.01f, "s",
                "Seconds to the end of its follow-through, at 1×." + say));
            t.Add(L(form, Blows, move + ": settled", b + "end", 0f, 3f, 0.01f, "s",
                "Seconds to settled, at 1×." + say));
            t.Add(L(form, Blows, move + ": next move from", b + "cancel", 0f, 3f, 0.01f, "s",
                "From here another move may cut in." + say));
        }

        // The sheet, in read order — the tab strip reads it in the same order.
        public static IReadOnlyList<Dial> Dials { get { MakeDials(); return _dials; } }

        // _dials and the told set are static, so they would otherwise survive out
        // of one Play session into the next; start them fresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshDials() {
            _dials.Clear();
            _toldMissing.Clear();
            _dialsMade = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void DialsAtStart() {
            // Outside the editor the sheet is built the first time Dials or DialsOf is read.
            if (!Application.isEditor) return;
            // Build the sheet at startup, not when Settings is first opened.
            try {
                MakeDials();
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }

        static void MakeDials() {
            if (_dialsMade) return;
            // Set before building, so a throw partway or a second caller never appends the same
            // dials twice; the sheet then stays as far as it got.
            _dialsMade = true;

            // every form this world spawns, in the sheet's own order
            List<string> forms = new List<string>(12);
            for (int i = 0; i < SwingApexBeasts.Animals.Length; i++) {
                string f = SwingApexBeasts.Animals[i].form;
                // Null and empty forms are skipped; each form appears once, in first-seen order.
                if (!string.IsNullOrEmpty(f) && !forms.Contains(f)) forms.Add(f);
            }
            for (int i = 0; i < Table.Length; i++) {
                Tpl tp = Table[i];
                // A "*" template becomes one dial per form: three forms, three dials. Any other
                // tab names its one form.
                if (tp.tab == "*") {
                    for (int f = 0; f < forms.Count; f++) _dials.Add(Make(tp, forms[f]));
                } else
                    _dials.Add(Make(tp, tp.tab));
            }

            // the line to read from a cold start: how much of the sheet is reachable
            // yet, and how many of his saved numbers were laid over the code's
            int his = 0;
            for (int i = 0; i < _dials.Count; i++) {
                Dial d = _dials[i];
                // Reach has effects: a dial that passes is marked ok and, without a cfg, gets its
                // saved number applied now. It is called before the cfg and saved checks, so those
                // checks read the state it just set.
                if (Reach(d) && d.cfg == null && d.hasSaved) his++;
            }
            Debug.Log("[SWING] lab · " + _dials.Count + " dials in the table, "
                + Reachable + " reachable now, " + his + " of his laid over the code's");
        }

        static Dial Make(Tpl tp, string form) {
            // {F} is the form as the tables spell it, {f} the same one lower-cased
            string up = form, low = form.ToLowerInvariant();
            string path = tp.path.Replace("{F}", up).Replace("{f}", low);
            // cfg may list several keys split by '|'; ResolveCfg picks one.
            string cfg = tp.cfg != null ? tp.cfg.Replace("{F}", up).Replace("{f}", low) : null;
            return new Dial {
                tab = form, section = tp.section, label = tp.label,
                path = path, cfg = cfg, unit = tp.unit, about = tp.about,
                min = tp.min, max = tp.max, step = tp.step,
                remake = tp.remake, names = tp.names,
                bind = Binding.Parse(path)
            };
        }

        static int Reachable {
            get { int n = 0; for (int i = 0; i < _dials.Count; i++) if (_dials[i].ok) n++; return n; }
        }

        static bool Reach(Dial d) {
            // Once ok, a dial stays ok and skips the checks below.
            if (d.ok) return true;
            if (d.bind == null || !d.bind.Ok) return false;
            // The code's number is read once, before any saved value is laid over it, and kept as
            // the reset target.
            if (!d.hasDef) { d.bind.Get(out d.def); d.hasDef = true; }
            // a number outside its dial's range must not show a lying dial — leave it out
            if (d.def < d.min - 0.0001f || d.def > d.max + 0.0001f) {
                // HashSet.Add is false on a repeat, so each path is logged once. DialsOf shares
                // the set, so a path told here is not told again as unreachable.
                if (_toldMissing.Add(d.path))
                    Debug.Log("[SWING] lab · left off: " + d.path + " is " + d.def
                        + " in the code, outside " + d.min + ".." + d.max);
                // def is never read again, so a dial left off here stays off for as long as this
                // sheet lives.
                return false;
            }
            d.ok = true;
            if (d.cfg == null) LoadSaved(d, true);
            else d.cfgPending = true;                 // the menu's row may not exist yet
            return true;
        }

        static void LoadSaved(Dial d, bool apply) {
            string k = d.Key;
            // Nothing saved: the live value is left untouched.
            if (!PlayerPrefs.HasKey(k)) { d.hasSaved = false; return; }
            d.saved = PlayerPrefs.GetFloat(k);
            d.hasSaved = true;
            if (apply) d.Set(d.saved);
        }

        // Settings builds its rows only when somebody opens it. Until the menu has
        // been built once this dial's config key cannot be resolved.
        static void ResolveCfg(Dial d) {
            // Stays pending until the menu has built its rows.
            if (!d.cfgPending || !SwingSettingsMenu.LabRowsBuilt) return;
            d.cfgPending = false;
            // The first alternative the menu has a row for owns this dial; with
            // none, the dial applies its own saved value.
            string hit = null;
            // "a|b" gives the candidates "a" then "b".
            string[] alternatives = d.cfg.Split('|');
            for (int i = 0; i < alternatives.Length; i++) {
                if (SwingSettingsMenu.LabHasRow(alternatives[i])) { hit = alternatives[i]; break; }
            }
            // With a row found, the menu owns the value and the saved number is only read. With
            // none, cfg becomes null and the dial applies its own saved number.
            d.cfg = hit;
            LoadSaved(d, hit == null);
        }

        // Every reachable dial under the tab, in TABLE order. The caller's list
        // is cleared and filled.
        public static void DialsOf(string tab, List<Dial> into) {
            into.Clear();
            MakeDials();
            for (int i = 0; i < _dials.Count; i++) {
                Dial d = _dials[i];
                if (d.tab != tab) continue;
                if (Reach(d)) {
                    ResolveCfg(d);
                    into.Add(d);
                    continue;
                }
                // says WHERE the sheet lost its hand, once
                if (_toldMissing.Add(d.path))
                    Debug.Log("[SWING] lab · not reachable (yet): " + d.path);
            }
        }

        // Remember one dial NOW, under its own key. Whole sheet: SaveTab.
        public static void Keep(Dial d) {
            if (d == null || !d.ok) return;
            ResolveCfg(d);
            // While no owner is known, nothing is written, so a menu row and this dial never both
            // keep the same number.
            if (d.cfgPending) return;
            float v = d.Value;
            // At the code's number the key is deleted rather than stored, so the code's number
            // rules again.
            if (d.OffDefault) {
                // No PlayerPrefs.Save here; the write reaches disk at Unity's own prefs flush or
                // the next SaveTab.
                PlayerPrefs.SetFloat(d.Key, v);
                d.saved = v; d.hasSaved = true;
            } else {
                PlayerPrefs.DeleteKey(d.Key);                        // at the code's value: forget it
                d.hasSaved = false;
            }
        }

        // ONE tab, at once — Save is per tab, so a saved form keeps its numbers
        // while another form is still being tuned. One Save for the batch.
        static int SaveTab(string tab) {
            int n = 0;
            for (int i = 0; i < _dials.Count; i++) {
                Dial d = _dials[i];
                if (d.tab != tab || !d.ok || d.cfgPending) continue;
                float v = d.Value;
                if (d.OffDefault) {
                    PlayerPrefs.SetFloat(d.Key, v);      // freezes this number
                    d.saved = v; d.hasSaved = true;
                    n++;
                } else {
                    PlayerPrefs.DeleteKey(d.Key);        // at the code's value: forget it
                    d.hasSaved = false;
                }
            }
            PlayerPrefs.Save();
            // Any time is later than -9, so the next UnsavedIn recounts at once instead of showing
            // pre-save counts.
            _unsavedAt = -9f;
            Debug.Log("[SWING] lab · saved " + tab + ": " + n
                + " numbers his, the rest at the code's");
            return n;
        }

        static void ResetDial(Dial d) {
            if (d == null || !d.ok || !d.hasDef) return;
            // Only the live value goes back. The saved key stays as it is until the tab is saved.
            d.Set(d.def);
        }

        // ONE tab, back to the code's numbers
        static int ResetTab(string tab) {
            int n = 0;
            for (int i = 0; i < _dials.Count; i++)
                if (_dials[i].tab == tab && _dials[i].ok && _dials[i].OffDefault) { ResetDial(_dials[i]); n++; }
            return n;
        }

        static int UnsavedIn(string tab) {
            // The counts cover every tab of _dials and are taken at most four
            // times a second; a null tab asks for the total.
            if (Time.unscaledTime > _unsavedAt) {
                _unsavedAt = Time.unscaledTime + 0.25f;
                _unsaved.Clear(); _unsavedAll = 0;
                for (int i = 0; i < _dials.Count; i++) {
                    Dial d = _dials[i];
                    if (!d.ok || !d.Changed) continue;
                    _unsavedAll++;
                    // A tab not yet counted leaves c at 0.
                    int c; _unsaved.TryGetValue(d.tab, out c);
                    _unsaved[d.tab] = c + 1;
                }
            }
            if (tab == null) return _unsavedAll;
            int u; return _unsaved.TryGetValue(tab, out u) ? u : 0;
        }

        void StepSubject() {
            // A dead animal stays watched only while its corpse stays.
            if (_watch != null && (_watch.Gone || (_watch.Dead && !_watch.corpseStays)))
                _watch = null;
            // WHOSE feet. One animal and only one at a time — the watched one first, else his.
            object key = null;
            SwingGoreBody gore = null;
            Transform root = null;
            bool his = false;
            string name = "";

            if (_watch != null) {
                key = _watch; gore = _watch; root = _watch.root;
                name = WatchName(_watch);
            } else {
                var body = SwingApexGiant.LabBody;
                if (body != null) {
                    key = body; his = true;
                    root = SwingApexGiant.LabRoot;
                    name = "HIS " + (SwingApexGiant.LabFormOrNext ?? "GIANT");
                    // The body is reused while the subject is unchanged; a fresh search runs at
                    // most twice a second.
                    gore = _subjKey == key ? _subjGore : null;
                    if (gore == null && Time.unscaledTime > _goreLookAt) {
                        _goreLookAt = Time.unscaledTime + 0.5f;
                        gore = HisGore(root, body.Middle);
                    }
                }
            }

            // A new subject, or its body found after a late lookup, restarts the gauge and looks
            // for feet again.
            if (key != _subjKey || gore != _subjGore) {
                _subjKey = key; _subjGore = gore; _subjRoot = root;
                _subjHis = his; _subjName = name;
                _g.Reset(); _partsAt = -9f; _partsFor = null;
                FindFootBones();
            }
            if (key == null) return;                 // nobody to read — the gauge says so
            _g.Step(this);
        }

        // His GoreBody, found by where he STANDS: of the living bodies under his
        // root, the one closest to his middle.
        static SwingGoreBody HisGore(Transform root, Vector3 middle) {
            if (root == null) return null;
            SwingGoreBody pick = null;
            // Distances are compared squared, so nothing farther than about 31.6 km (√1e9) from
            // his middle is ever picked.
            float reach = 1e9f;
            var pool = SwingAnimals.Bodies;
            for (int i = 0; i < pool.Count; i++) {
                var g = pool[i];
                if (g == null || g.Gone || g.Dead || g.root == null) continue;
                // IsChildOf is also true for the root itself.
                if (!g.root.IsChildOf(root)) continue;
                float d = (g.root.position - middle).sqrMagnitude;
                if (d < reach) { reach = d; pick = g; }
            }
            return pick;
        }

        // The feet, from the giant's own body when the plan has none of its own.
        void FindFootBones() {
            _footBoneN = 0;
            if (_subjGore != null && _subjGore.plan != null && _subjGore.plan.feet != null
                && _subjGore.plan.feet.Length > 0) return;          // nodes come from the plan
            if (_subjRoot == null) return;
            var body = SwingApexGiant.LabBody;
            Vector3 middle = body != null ? body.Middle : _subjRoot.position;
            // For a body 5 long the feet must lie within 6 m of his middle; a short one gets at
            // least 3 m, and no body gets 20 m.
            float reach = body != null ? Mathf.Max(3f, body.Length * 1.2f) : 20f;
            var all = _subjRoot.GetComponentsInChildren<Transform>(false);
            for (int i = 0; i < all.Length && _footBoneN < 8; i++) {
                var t = all[i];
                if (Array.IndexOf(FootNames, t.name) < 0) continue;
                if ((t.position - middle).sqrMagnitude > reach * reach) continue;
                bool dup = false;
                // Names repeat across the rig; the first in hierarchy order wins.
                for (int k = 0; k < _footBoneN; k++) if (_footBoneNames[k] == t.name) dup = true;
                if (dup) continue;
                _footBones[_footBoneN] = t;
                _footBoneNames[_footBoneN] = t.name;
                _footBoneN++;
            }
        }

        static string WatchName(SwingGoreBody g) {
            return ((!string.IsNullOrEmpty(g.what) ? g.what : (g.plan != null ? g.plan.name : "animal"))).ToUpperInvariant();
        }

        // the middle of him, the way he looks, how long he is — measured, not assumed
        bool SubjectWhere(out Vector3 mid, out Vector3 fwd, out float len) {
            mid = Vector3.zero; fwd = Vector3.forward; len = 2f;
            if (_subjKey == null) {
                // no animal: read from the player
                if (_motor == null) return false;
                // One metre above the player's feet.
                mid = _motor.transform.position + Vector3.up;
                fwd = Quaternion.Euler(0, _motor.FacingYaw, 0) * Vector3.forward;
                len = 2f;
                return true;
            }
            if (_g.hasCom) mid = _g.com;
            if (_subjHis) {
                var body = SwingApexGiant.LabBody;
                if (body == null) return false;
                if (!_g.hasCom) mid = body.Middle;
                fwd = body.Forward;
                len = Mathf.Max(1f, body.Length);
                return true;
            }
            var gore = _subjGore;
            if (gore == null || gore.root == null) return false;
            var nodes = gore.Nodes;
            if (!_g.hasCom) mid = gore.root.position;
            if (gore.plan != null && nodes != null && gore.plan.front >= 0 && gore.plan.back >= 0
                && gore.plan.front < nodes.Length && gore.plan.back < nodes.Length) {
                // Flattened to the ground plane. Front and back 2 m apart give a length of 3.6 m;
                // the floor is 0.5 m.
                var ax = nodes[gore.plan.front] - nodes[gore.plan.back]; ax.y = 0;
                // A near-zero axis would not normalize; the defaults stand.
                if (ax.sqrMagnitude > 0.0001f) { len = Mathf.Max(0.5f, ax.magnitude * 1.8f); fwd = ax.normalized; }
            }
            return true;
        }

        void RefreshWatch() {
            _watchList.Clear();
            Vector3 me = _motor != null ? _motor.transform.position : Vector3.zero;
            Transform skip = SwingApexGiant.LabRoot;
            var bodies = SwingAnimals.Bodies;
            for (int i = 0; i < bodies.Count; i++) {
                var g = bodies[i];
                if (g == null || g.Gone || g.Dead || !g.There || g.root == null || g.plan == null) continue;
                if (skip != null && g.root.IsChildOf(skip)) continue;        // his own bodies are not listed
                // Squared, as 450² = 202 500, to skip a square root.
                if ((g.root.position - me).sqrMagnitude > 450f * 450f) continue;   // within 450 m
                _watchList.Add(g);
            }
            _watchList.Sort((a, b) => {
                Vector3 pa = a.root.position - me, pb = b.root.position - me;
                return pa.sqrMagnitude.CompareTo(pb.sqrMagnitude);
            });
            // Only the 14 nearest stay after the sort.
            if (_watchList.Count > 14) _watchList.RemoveRange(14, _watchList.Count - 14);
        }

        // —— the readout ————————————————————————————————————————————————————————

        static Color SlideColour(int grade) {
            // 1 is the hero colour, 0 good, every other grade the villain colour.
            return grade == 1 ? SwingUI.HeroC : (grade == 0 ? SwingUI.GoodC : SwingUI.VillainC);
        }

        // the keeper's rig, read in place. Reflection, once per body, not per frame.
        string RigLine() {
            var gore = _subjGore;
            var rig = gore != null ? gore.keeper : null;
            // Reflection is redone only when the keeper object changes.
            if (rig != _rigOf) {
                _rigOf = rig; _rig = null; _rigProps.Clear();
                if (rig != null) {
                    const BindingFlags bf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                    // "_rig" is looked for among non-public fields only, "rig" among public ones
                    // only.
                    var fi = rig.GetType().GetField("_rig", bf & ~BindingFlags.Public) ?? rig.GetType().GetField("rig", bf & ~BindingFlags.NonPublic);
                    _rig = fi != null ? fi.GetValue(rig) : null;
                    if (_rig != null)
                        for (int i = 0; i < RigWords.Length; i++) {
                            var p = _rig.GetType().GetProperty(RigWords[i],
                                BindingFlags.Public | BindingFlags.Instance);
                            // Only plain float or int properties, never indexers.
                            if (p != null && (p.PropertyType == typeof(float) || p.PropertyType == typeof(int))
                                && p.GetIndexParameters().Length == 0) _rigProps.Add(p);
                        }
                }
            }
            if (_rig == null || _rigProps.Count == 0) return null;
            _sb.Clear(); _sb.Append("ITS RIG");
            for (int i = 0; i < _rigProps.Count; i++) {
                // A getter that throws loses only its own value.
                object v; try { v = _rigProps[i].GetValue(_rig); } catch (Exception) { continue; }
                _sb.Append("  ·  ").Append(_rigProps[i].Name.ToUpperInvariant()).Append(' ');
                if (v is float) _sb.Append(((float)v).ToString("0.00", CultureInfo.InvariantCulture));
                else _sb.Append(v);
            }
            return _sb.ToString();
        }

        float GaugeHeight(float k) {
            float line = Mathf.Round(34 * k);
            // Must add up the same as DrawGauge: three lines, plus 1–4 stance rows with 4 above
            // and 4 below, plus rig and rag lines when present. At k = 1 with two feet: 3·34 +
            // (2·26 + 8) = 162.
            float cons = Mathf.Max(1, Mathf.Min(_g.n, 4)) * Mathf.Round(26 * k) + Mathf.Round(8 * k);
            return line * 3 + cons + (RigLine() != null ? line : 0) + (RagLine() != null ? line : 0);
        }

        // what he reads while he is in a rag doll, when that part is drawn
        string RagLine() {
            if (_subjKey == null || !Drawn(5)) return null;
            return Peek.Ragdoll(_subjGore, _subjHis);
        }

        void DrawGauge(Rect r, float k) {
            float line = Mathf.Round(34 * k);
            float x = r.x, y = r.y, w = r.width;
            Color quiet = new Color(1, 1, 1, 0.62f);

            string head = _subjKey == null ? "NO ANIMAL  ·  PICK A FORM'S TAB"
                : _subjName + "  ·  " + _g.speed.ToString("0.0", CultureInfo.InvariantCulture) + " M/S";
            if (_subjKey != null && _g.n > 0)
                head += "  ·  FR " + _g.fr.ToString("0.00", CultureInfo.InvariantCulture) + "  ·  " + _g.band;
            SwingType.Caps(new Rect(x, y, w, line), Fit(head, w), 27f, SwingUI.Paper, TextAnchor.MiddleLeft);
            y += line;

            // stance bars, one row a foot, the first foot in the hero colour
            int cons = Mathf.Min(_g.n, 4);
            float rowH = Mathf.Round(26 * k), nameW = Mathf.Round(44 * k);
            float per = 2.5f;                       // seconds shown
            Rect cell = new Rect(x + nameW, y + Mathf.Round(4 * k), w - nameW, Mathf.Max(1, cons) * rowH);
            SwingInk.Fill(cell, new Color(1, 1, 1, 0.06f));
            if (_subjKey != null && Drawn(1)) for (int i = 0; i < cons; i++) {
                float ry = cell.y + i * rowH;
                SwingType.Caps(new Rect(x, ry, nameW, rowH), _g.names[i], 27f, quiet, TextAnchor.MiddleLeft);
                List<Vector2> st = _g.stances[i];
                for (int s = 0; s < st.Count; s++) {
                    float a = Mathf.InverseLerp(_g.now - per, _g.now, st[s].x);
                    float b = Mathf.InverseLerp(_g.now - per, _g.now,
                        st[s].y < 0 ? _g.now : st[s].y);
                    // This stance ended before the 2.5 s window and draws nothing.
                    if (b <= 0f) continue;
                    SwingInk.Fill(new Rect(cell.x + a * cell.width, ry + 1,
                        Mathf.Max(1f, (b - a) * cell.width), rowH - 2),
                        i == 0 ? SwingUI.HeroC : SwingUI.GoodC);
                }
            }
            y = cell.yMax + Mathf.Round(4 * k);

            string links = _subjKey == null ? ""
                : _g.n == 0 ? "NO FEET ON THE GROUND TO READ"
                : ("CYCLE " + (_g.cycle > 0 ? _g.cycle.ToString("0.00", CultureInfo.InvariantCulture) + " S" : "—")
                    + "  ·  PHASE " + _g.Phase.ToString("0.00", CultureInfo.InvariantCulture)
                    + "  ·  DUTY " + _g.duty[0].ToString("0.00", CultureInfo.InvariantCulture));
            SwingType.Caps(new Rect(x, y, w, line), Fit(links, w), 27f, quiet, TextAnchor.MiddleLeft);
            y += line;

            if (_subjKey != null && _g.n > 0) {
                int grade = _g.SlideGrade(_g.worst);
                string sl = "SLIDE " + (_g.worst * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " CM"
                    + "  ·  COM " + _g.comH.ToString("0.00", CultureInfo.InvariantCulture) + " M UP";
                // -1 hides the solid depth; it is only read for his body.
                float deep = _subjHis ? Peek.Deepest : -1f;
                if (deep >= 0) sl += "  ·  IN A SOLID " + (deep * 100f).ToString("0", CultureInfo.InvariantCulture) + " CM";
                SwingType.Caps(new Rect(x, y, w, line), Fit(sl, w), 27f, SlideColour(grade), TextAnchor.MiddleLeft);
            }
            // Advances even when the slide line is not drawn, to match the three lines GaugeHeight
            // counts.
            y += line;

            string rigL = RigLine();
            if (rigL != null) {
                SwingType.Caps(new Rect(x, y, w, line), Fit(rigL, w), 27f, quiet, TextAnchor.MiddleLeft);
                y += line;
            }
            // the rag doll line, in the villain colour
            string ragL = RagLine();
            if (ragL != null)
                SwingType.Caps(new Rect(x, y, w, line), Fit(ragL, w), 27f, SwingUI.VillainC, TextAnchor.MiddleLeft);
        }

        static string Fit(string s, float w) {
            if (string.IsNullOrEmpty(s) || SwingType.CapsWidth(s, 27f) <= w) return s;
            int n = s.Length;
            while (n > 4 && SwingType.CapsWidth(s.Substring(0, n) + "…", 27f) > w) n--;
            return s.Substring(0, n) + "…";
        }
    }
}
