/*
 * Draws the lab's overlay in the world and builds the rows of its side panel. DrawMarks draws its
 * shapes between GL3.Begin and GL3.End, with each group gated by Drawn and an index, and writes
 * its text labels after End. The tab half keeps _tabs as LAB, ALL and then each form from
 * SwingApexGiant.LabForms, with _tab indexing into it. BuildItems refills _items for the current
 * tab and selects the first row that is not a heading. Save, ResetAll and ResetRow act on the
 * current tab's dials and report through Flash. Inside and Support share the static _poly list,
 * and both sort the planted points by angle round their mean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        // ---- GIZMO DRAW ----

        /// <summary>
        /// The gizmos, then their labels, for the watched body and for him.
        /// </summary>
        internal void DrawMarks()
        {
            // Returns early when there is no main camera, before the Ready stage, or while _move
            // is not None, so neither shapes nor labels are drawn then.
            Camera cam = Camera.main;
            if (cam == null || _stage != Stage.Ready || _move != Move.None) return;
            // The two line widths scale with SwingUI.K, are rounded, and are floored at 1.5 and 2;
            // for example, a K of 1.3 gives w = round(2.6) = 3 and wb = round(3.9) = 4.
            float k = SwingUI.K, w = Mathf.Max(1.5f, Mathf.Round(2f * k)), wb = Mathf.Max(2f, Mathf.Round(3f * k));
            // A failed Begin returns before the try block, so End in the finally only ever follows
            // a Begin that succeeded.
            if (!GL3.Begin()) return;
            string legendV;
            Vector2 vp;
            // _g is read once into g, and both the shape pass and the label pass use it.
            Gauge g = _g;
            try
            {
                // His body's own capsule.
                if (Drawn(3) && _motor != null && _hisCap == null) _hisCap = _motor.GetComponent<CapsuleCollider>();
                if (Drawn(3) && _hisCap != null && _hisCap.enabled) HisCapsule(cam, _hisCap, w);
                // The watched body's own capsules: the derived part capsules (or, only while no body
                // colliders exist, the plan's spheres and tapers).
                if (Drawn(3) && _subjKey != null)
                {
                    // hisCaps records whether a capsule source drew anything; each fallback below
                    // runs only while it is still false.
                    bool hisCaps = false;
                    if (_subjGore != null && Peek.HasBodyWorld)
                    {
                        // Fills _worldCaps from the body's nodes; an empty result leaves hisCaps
                        // false, so the next source gets its turn.
                        Peek.WorldCaps(_subjGore, _subjGore.Nodes, _worldCaps);
                        foreach ((Vector3 p0, Vector3 p1, float r) in _worldCaps)
                            GL3.Capsule(cam, p0, p1, r, w, new Color(1f, 1f, 1f, 0.42f));
                        hisCaps = _worldCaps.Count > 0;
                    }
                    if (!hisCaps && Peek.HasContact)
                    {
                        // The parts list is fetched again at most once per second of unscaled
                        // time, so a stopped game clock does not freeze it; a null result is
                        // retried on the next frame, because _partsFor stays null.
                        if (_partsFor == null || Time.unscaledTime - _partsAt > 1f)
                        {
                            _partsAt = Time.unscaledTime;
                            _partsFor = Peek.PartsOf(_subjGore, _subjHis);
                        }
                        if (_partsFor != null)
                            foreach (object cs in _partsFor)
                                if (Peek.Where(cs, out Vector3 p0, out Vector3 p1, out float r, out _))
                                { GL3.Capsule(cam, p0, p1, r, w, new Color(1f, 1f, 1f, 0.42f)); hisCaps = true; }
                    }
                    // The last resort: capsules derived from the plan, drawn only when neither
                    // source above drew any.
                    if (!hisCaps && _subjGore != null) PlanCapsules(cam, _subjGore, w);
                    if (Peek.HasContact)
                    {
                        // The root passed is the lab root when the giant is the subject, otherwise
                        // the subject's own root, or null when there is none.
                        Peek.Windows(_windows, _subjHis ? SwingApexGiant.LabRoot : _subjGore != null ? _subjGore.root : null);
                        // Each window is drawn 4% wider than its radius with the thicker width;
                        // windows whose flag is false get 0.35 alpha.
                        foreach ((Vector3 p0, Vector3 p1, float r, bool on, _) in _windows)
                            GL3.Capsule(cam, p0, p1, r * 1.04f, wb, on
                                ? SwingUI.VillainC : new Color(SwingUI.VillainC.r, SwingUI.VillainC.g, SwingUI.VillainC.b, 0.35f));
                    }
                }
                // Returning here still runs End in the finally, but it also skips the whole label
                // pass below.
                if (_subjKey == null) return;
                // The centre of mass, its vertical, and the ground under it.
                if (Drawn(2) && g.hasCom)
                {
                    // cr is floored at 0.25; a height of 3 gives 0.36. gy sits comH below the
                    // centre, and the vertical line drops to that level.
                    Vector3 c = g.com; float cr = Mathf.Max(0.25f, 0.12f * g.height);
                    float gy = c.y - g.comH; Color bl = SwingUI.SwingC;
                    GL3.Seg(cam, c - Vector3.right * cr, c + Vector3.right * cr, wb, bl);
                    GL3.Seg(cam, c - Vector3.forward * cr, c + Vector3.forward * cr, wb, bl);
                    GL3.Seg(cam, c - Vector3.up * cr, c + Vector3.up * cr, wb, bl);
                    Vector3 gr = new Vector3(c.x, gy, c.z);
                    GL3.Seg(cam, c, gr, w, new Color(bl.r, bl.g, bl.b, 0.5f));
                    // planted counts the indices whose down flag is set; the ring colour and the
                    // support outline below depend on that count.
                    int planted = 0; Vector3 sum = Vector3.zero;
                    for (int i = 0; i < g.n; i++) if (g.down[i]) { planted++; sum += g.at[i]; }
                    // With fewer than three planted, the ring is white; with three or more, it is
                    // GoodC when gr falls inside their polygon and DangerC otherwise.
                    bool inside = planted >= 3 && Inside(g, gr);
                    GL3.Ring(cam, gr, Vector3.up, Mathf.Max(0.12f, 0.05f * g.height), 16, wb,
                        planted < 3 ? new Color(1f, 1f, 1f, 0.6f) : inside ? SwingUI.GoodC : SwingUI.DangerC);
                    // total support: the planted feet, joined round their middle.
                    if (planted >= 2) Support(cam, g, w);
                    // its recent arc.
                    Vector3 pv = default; bool pf = true;
                    for (int t = 0; t < g.pathN; t++)
                    {
                        // Walks the ring buffer from oldest to newest. With Length 64, pathHead 10
                        // and pathN 20, t = 0 maps to (10 - 20 + 0 + 64) % 64 = 54. Adding Length
                        // keeps the index non-negative when pathN exceeds pathHead.
                        int q = (g.pathHead - g.pathN + t + g.path.Length) % g.path.Length;
                        Vector3 v = g.path[q];
                        // The first point only seeds pv; each later segment's alpha rises from
                        // 0.25 toward 0.85 as it nears the newest point.
                        if (!pf) GL3.Seg(cam, pv, v, w, new Color(bl.r, bl.g, bl.b, 0.25f + 0.6f * t / Mathf.Max(1, g.pathN)));
                        pv = v; pf = false;
                    }
                }
                // Every planted foot as it is, every stance's prints, and the phase dial.
                if (Drawn(0))
                {
                for (int i = 0; i < g.prints.Count; i++)
                {
                    Vector4 p = g.prints[i];                      // xz of this foot's own spot, xz where it landed
                    float y = g.printY[i];
                    Vector3 a = new Vector3(p.x, y, p.y), b2 = new Vector3(p.z, y, p.w);
                    // Prints are coloured by their slide grade, and their alpha climbs with the
                    // index, from 0.35 for the first toward 0.85 for the last.
                    Color c = SlideColour(g.SlideGrade(g.printSlide[i]));
                    c.a = 0.35f + 0.5f * i / Mathf.Max(1, g.prints.Count);
                    GL3.Ring(cam, a, Vector3.up, Mathf.Max(0.06f, 0.025f * g.height), 8, w, c);
                    // The landing line is skipped when the two spots lie within 0.001 of each
                    // other, where sqrMagnitude falls under 1e-6.
                    if ((b2 - a).sqrMagnitude > 1e-6f)
                        GL3.Seg(cam, a, b2, wb, c);
                }
                for (int i = 0; i < g.n; i++)
                {
                    Vector3 at = g.at[i];
                    float rr = Mathf.Max(0.12f, 0.06f * g.height);
                    // A down entry gets its slide colour, a thick ring and an inner ring at 0.55
                    // of the radius; any other gets a single thin white ring.
                    Color c = g.down[i] ? SlideColour(g.SlideGrade(g.slide[i])) : new Color(1f, 1f, 1f, 0.7f);
                    GL3.Ring(cam, at, Vector3.up, rr, 16, g.down[i] ? wb : w, c);
                    if (g.down[i]) GL3.Ring(cam, at, Vector3.up, rr * 0.55f, 12, wb, c);
                }
                }
                // The dial needs at least one entry and a cycle over 0.05.
                if (Drawn(1) && g.n > 0 && g.cycle > 0.05f)
                {
                    // The dial is centred 0.03 above the ground level under the centre of mass.
                    Vector3 hip = new Vector3(g.com.x, g.com.y - g.comH + 0.03f, g.com.z);
                    float rr = Mathf.Max(0.3f, 0.22f * g.height);
                    GL3.Ring(cam, hip, Vector3.up, rr, 32, w, new Color(1f, 1f, 1f, 0.35f));
                    // Phase is turned into radians on the assumption that it runs from 0 to 1; sin
                    // goes on x and cos on z, so phase 0 points along +z and 0.25 along +x.
                    float ph = g.Phase * Mathf.PI * 2f;
                    Vector3 hand = hip + new Vector3(Mathf.Sin(ph), 0f, Mathf.Cos(ph)) * rr;
                    GL3.Seg(cam, hip, hand, wb, SwingUI.HeroC);
                }
                // Every contact as it lands: where it last landed, for about a second.
                if (Drawn(4) && Peek.HasContact)
                {
                    // _touches is filled once here, and the label pass reads the same list, so the
                    // texts line up with the crosses.
                    Peek.Touches(_touches);
                    foreach ((Vector3 at, float age, _) in _touches)
                    {
                        // age is a time stamp compared with the scaled Time.time, so a stopped
                        // clock holds the crosses in place. Stamps in the future, or more than 1.6
                        // old, are skipped.
                        float a = Time.time - age;
                        if (a < 0f || a > 1.6f) continue;
                        float al = 1f - a / 1.6f;
                        // A cross grows as it fades: at a = 0.8 its alpha is 0.5 and its size is
                        // 1.8 times the base.
                        float rr = Mathf.Max(0.3f, 0.08f * g.height) * (1f + a);
                        Color c = new Color(SwingUI.VillainC.r, SwingUI.VillainC.g, SwingUI.VillainC.b, al);
                        GL3.Seg(cam, at - Vector3.right * rr, at + Vector3.right * rr, wb, c);
                        GL3.Seg(cam, at - Vector3.up * rr, at + Vector3.up * rr, wb, c);
                        GL3.Seg(cam, at - Vector3.forward * rr, at + Vector3.forward * rr, wb, c);
                    }
                }
            }
            finally { GL3.End(); }
            // ---- LABELS ----
            if (Drawn(0))
            {
                // Labels only planted entries with a nonzero slide grade for which GL3.P returns
                // true. The slide is multiplied by 100 and shown with one decimal, so 0.034 gives
                // "3.4 CM"; the invariant culture keeps the decimal point the same in every
                // locale.
                for (int i = 0; i < g.n; i++)
                    if (g.down[i] && g.SlideGrade(g.slide[i]) != 0 && GL3.P(cam, g.at[i] + Vector3.up * Mathf.Max(0.2f, 0.1f * g.height), out Vector2 sp))
                        SwingType.Caps(new Rect(sp.x - 80f * k, sp.y - 40f * k, 160f * k, 34f * k),
                            (g.slide[i] * 100f).ToString("0.0", CultureInfo.InvariantCulture) + " CM", 27f, SlideColour(g.SlideGrade(g.slide[i])), TextAnchor.MiddleCenter);
            }
            // Reuses the _touches filled in the shape pass, with the same 1.6 window and fade, and
            // skips entries with empty text.
            if (Drawn(4) && Peek.HasContact)
                foreach ((Vector3 at, float age, string txt) in _touches)
                {
                    float a = Time.time - age;
                    if (a < 0f || a > 1.6f || string.IsNullOrEmpty(txt) || !GL3.P(cam, at, out Vector2 sp)) continue;
                    SwingType.Caps(new Rect(sp.x + 10f * k, sp.y - 44f * k, 420f * k, 34f * k), txt, 27f, new Color(1f, 0.85f, 0.8f, 1f - a / 1.6f), TextAnchor.MiddleLeft);
                }
            // The RagLine text is centred at least 1 above the centre of mass, and only when
            // RagLine returns something other than null.
            legendV = RagLine();
            if (legendV != null && g.hasCom && GL3.P(cam, g.com + Vector3.up * Mathf.Max(1f, 0.7f * g.height), out vp))
                SwingType.Caps(new Rect(vp.x - 320f * k, vp.y - 17f * k, 640f * k, 34f * k), legendV, 27f, SwingUI.VillainC, TextAnchor.MiddleCenter);
        }

        /// <summary>Whether a gauge point is over the polygon the planted feet make.</summary>
        private static bool Inside(Gauge g, Vector3 p)
        {
            // mid is the mean of the planted xz points; it is the pivot for ordering them by
            // angle.
            int m = 0; Vector2 mid = Vector2.zero;
            for (int i = 0; i < g.n; i++) if (g.down[i]) { mid += new Vector2(g.at[i].x, g.at[i].z); m++; }
            // Fewer than three planted points enclose no area, so the point is never inside.
            if (m < 3) return false;
            mid /= m;
            // The static _poly list is reused instead of allocated on every call; Support clears
            // it too, so neither method can keep its contents across a call to the other.
            List<Vector2> pts = _poly;
            pts.Clear();
            for (int i = 0; i < g.n; i++)
                if (g.down[i]) pts.Add(new Vector2(g.at[i].x, g.at[i].z));
            // Ordering the corners by angle round their mean makes the edges go round it in turn
            // instead of crossing each other.
            pts.Sort((a, b) => Mathf.Atan2(a.y - mid.y, a.x - mid.x).CompareTo(Mathf.Atan2(b.y - mid.y, b.x - mid.x)));
            // even-odd crossing count around the polygon, the feet its corners.
            bool inside = false;
            Vector2 q = new Vector2(p.x, p.z);
            // k trails j by one, so the pairs run (last, 0), (0, 1) and so on, which covers every
            // edge, including the closing one.
            for (int j = 0, k = pts.Count - 1; j < pts.Count; k = j++)
            {
                Vector2 a = pts[j], b = pts[k];
                // An edge counts when it straddles the point's z, held in y, and the point lies
                // left of the crossing. For example, the edge (0,0) to (0,2) against q = (-1,1)
                // straddles, crosses at x = 0, and -1 < 0 flips the flag. The 1e-6 keeps the
                // division finite.
                if ((a.y > q.y) != (b.y > q.y) && q.x < (b.x - a.x) * (q.y - a.y) / (b.y - a.y + 1e-6f) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>The planted feet's support polygon, slightly above the floor, in the good colour.</summary>
        private static void Support(Camera cam, Gauge g, float w)
        {
            int m = 0; Vector2 mid = Vector2.zero; float gy = 0f;
            for (int i = 0; i < g.n; i++)
                if (g.down[i]) { mid += new Vector2(g.at[i].x, g.at[i].z); gy += g.at[i].y; m++; }
            // DrawMarks only calls this with two or more planted, so m is never zero here.
            mid /= m; gy /= m;
            List<Vector2> pts = _poly;
            pts.Clear();
            for (int i = 0; i < g.n; i++)
                if (g.down[i]) pts.Add(new Vector2(g.at[i].x, g.at[i].z));
            pts.Sort((a, b) => Mathf.Atan2(a.y - mid.y, a.x - mid.x).CompareTo(Mathf.Atan2(b.y - mid.y, b.x - mid.x)));
            // The outline sits 0.02 above the ground level under the centre of mass, just over the
            // CoM ground ring.
            float y = g.com.y - g.comH + 0.02f;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Count];
                // With two corners, i = 1 would draw b to a again over a to b.
                if (pts.Count == 2 && i == 1) break;   // two feet are one segment
                GL3.Seg(cam, new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y), w, new Color(SwingUI.GoodC.r, SwingUI.GoodC.g, SwingUI.GoodC.b, 0.55f));
            }
        }

        /// <summary>One capsule per plan part, from its parent node to its own, radius in U units each:
        /// a part whose parent is gone joins to the abdomen. Drawn only while no body colliders exist to count.</summary>
        private static void PlanCapsules(Camera cam, SwingGoreBody g, float w)
        {
            SwingBodyPlan plan = g.plan;
            Vector3[] n = g.Nodes;
            // Any missing array leaves the whole figure undrawn.
            if (plan == null || n == null || plan.Parent == null || plan.R == null) return;
            Color c = new Color(1f, 1f, 1f, 0.38f);
            // count is the shortest of the three arrays, so every index below stays in range for
            // all of them.
            int count = Mathf.Min(n.Length, Mathf.Min(plan.Parent.Length, plan.R.Length));
            // Starts at 1; node 0 is drawn after the loop as a sphere.
            for (int i = 1; i < count; i++)
            {
                if (g.PartGone(i)) continue;
                int pa = plan.Parent[i];
                // A parent that is negative, out of range or gone is replaced by node 0.
                if (pa < 0 || pa >= count || g.PartGone(pa)) pa = 0;
                // Uses the larger of the part's own R and 0.85 of its parent's, divided by U and
                // floored at 0.02; own 10 with a parent of 20 gives max(10, 17) = 17 before the
                // division.
                GL3.Capsule(cam, n[pa], n[i], Mathf.Max(0.02f, Mathf.Max(plan.R[i], 0.85f * plan.R[pa]) / U), w, c);
            }
            // The abdomen, node 0, as a sphere.
            if (count > 0) GL3.Capsule(cam, n[0], n[0], Mathf.Max(0.02f, plan.R[0] / U), w, c);
        }

        /// <summary>His body's collider in world scale, drawn in the swing colour.</summary>
        private static void HisCapsule(Camera cam, CapsuleCollider cc, float w)
        {
            Transform tr = cc.transform;
            // CapsuleCollider.direction 0, 1 and 2 mean the local X, Y and Z axes; any other value
            // falls through to up.
            Vector3 ax = cc.direction == 0 ? tr.right : cc.direction == 2 ? tr.forward : tr.up;
            Vector3 s = tr.lossyScale;
            // The radius scales by the larger absolute scale of the two axes across the capsule.
            float sa = cc.direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                     : cc.direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)) : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            // The height scales by the absolute scale along the capsule's own axis.
            float sx = cc.direction == 0 ? Mathf.Abs(s.x) : cc.direction == 2 ? Mathf.Abs(s.z) : Mathf.Abs(s.y);
            float r = cc.radius * sa;
            // hh is half the distance between the end-sphere centres: a height of 2 with radius
            // 0.5 at scale 1 gives 0.5, and a height under twice the radius clamps to 0, which
            // draws a sphere.
            float hh = Mathf.Max(0f, cc.height * sx * 0.5f - r);
            Vector3 c = tr.TransformPoint(cc.center);
            GL3.Capsule(cam, c - ax * hh, c + ax * hh, r, w, new Color(SwingUI.SwingC.r, SwingUI.SwingC.g, SwingUI.SwingC.b, 0.75f));
        }
        // ---- LAYOUT ----
        private static float PanelW
        {
            get
            {
                float k = SwingUI.K;
                // 42% of the screen width, raised to at least min(55% of width, 520K) and capped
                // at 780K. At 1920 with K = 1: max(806.4, 520) = 806.4, capped to 780. At 1000:
                // max(420, 520) = 520.
                return Mathf.Round(Mathf.Min(Mathf.Max(Screen.width * 0.42f, Mathf.Min(Screen.width * 0.55f, 520f * k)), 780f * k));
            }
        }

        /// <summary>
        /// An out-of-range _tab reads as "LAB", which also covers the time before RefreshTab has
        /// filled _tabs.
        /// </summary>
        private string Tab => _tab >= 0 && _tab < _tabs.Count ? _tabs[_tab] : "LAB";

        /// <summary>
        /// Stores the message together with the unscaled time it was set.
        /// </summary>
        private void Flash(string s) { _flash = s; _flashAt = Time.unscaledTime; }

        // ---- TABS (LAB, ALL, every form) ----
        private void RefreshTab()
        {
            SwingApexGiant.LabForms(_forms);
            // Keeps the current tab's name so the same tab survives a changed form list; it is
            // null only on the first fill.
            string was = _tabs.Count > 0 ? Tab : null;
            _tabs.Clear();
            _tabs.Add("LAB"); _tabs.Add("ALL");
            foreach (string f in _forms) _tabs.Add(f);
            if (was == null)
            {
                // On the first fill, the open form wins if it has a tab, then the name saved in
                // PlayerPrefs, then LAB.
                string open = SwingApexGiant.LabFormOrNext;
                string saved = PlayerPrefs.GetString("swingLab.ui.tab", "LAB");
                was = open != null && _tabs.Contains(open) ? open : _tabs.Contains(saved) ? saved : "LAB";
                if (open == null && _forms.Contains(was)) Want(was);       // a saved form's tab shows that form, the way a tab pick does
            }
            // IndexOf gives -1 when the name is gone, and that is clamped to 0, which is LAB.
            _tab = Mathf.Max(0, _tabs.IndexOf(was));
            BuildItems();
        }

        private void SetTab(int i)
        {
            if (_tabs.Count == 0) return;
            // The index wraps both ways; with 5 tabs, -1 becomes 4 and 5 becomes 0.
            i = ((i % _tabs.Count) + _tabs.Count) % _tabs.Count;
            // An empty row list still rebuilds, even when the tab is the same.
            if (i == _tab && _items.Count > 0) return;                     // the same tab changes nothing
            _tab = i;
            _scroll = _scrollTo = 0f;
            _sel = -1;
            // This key is what RefreshTab reads back on its first fill.
            PlayerPrefs.SetString("swingLab.ui.tab", Tab);
            BuildItems();
            // Only a form's tab calls Want; LAB and ALL do not.
            if (_forms.Contains(Tab)) Want(Tab);
        }

        private void BuildItems()
        {
            _items.Clear();
            // _sel stays -1 when every row is a heading; otherwise the loop at the end picks the
            // first row that is not one.
            _sel = -1;
            string tab = Tab;
            if (tab == "LAB") { LabItems(); }
            else
            {
                // DialsOf refills _tabDials, which ResetAll and MoreDials also read.
                DialsOf(tab, _tabDials);
                string sect = null;
                foreach (Dial d in _tabDials)
                {
                    // A heading is added whenever the section changes, so the dials of one section
                    // must come together or their heading repeats.
                    if (d.section != sect) { sect = d.section; _items.Add(new Item { kind = Kind.Head, label = sect }); }
                    _items.Add(new Item { kind = Kind.Dial, label = d.label, about = d.about, dial = d });
                }
                if (_tabDials.Count == 0) _items.Add(new Item { kind = Kind.Head, label = "NOTHING TO DIAL HERE YET" });
                // "ALL" gives "EVERY FORM'S" and a form X gives "THE X'S"; the labels below use it
                // in lower case.
                string whose = tab == "ALL" ? "EVERY FORM'S" : "THE " + tab + "'S";
                _items.Add(new Item { kind = Kind.Head, label = "KEEP THEM" });
                _items.Add(new Item { kind = Kind.Act, label = "save " + whose.ToLowerInvariant() + " numbers", actText = "SAVE",
                    act = Save, about = "Makes them his: they load every time from now on. A number at the code's own is saved as nothing." });
                _items.Add(new Item { kind = Kind.Act, label = "reset " + whose.ToLowerInvariant() + " numbers", actText = "RESET",
                    act = ResetAll, about = "Every number on this tab back to the code's, now. Save to keep it that way." });
            }
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].kind != Kind.Head) { _sel = i; break; }
        }

        private void LabItems()
        {
            FindSpots();
            // The picks lambda captures this array, so the ground names stay fixed until the items
            // are rebuilt.
            string[] spotNames = new string[_spots.Count];
            for (int i = 0; i < _spots.Count; i++) spotNames[i] = _spots[i].name;

            _items.Add(new Item { kind = Kind.Head, label = "WHERE" });
            _items.Add(new Item { kind = Kind.Pick, label = "the ground",
                about = "Real places round the zoo. Pick one, then {A|ENTER} to go: under a black, the people back on their marks.",
                picks = () => spotNames, pick = () => _spotPick, setPick = i => _spotPick = i, go = Go });
            _items.Add(new Item { kind = Kind.Num, label = "people to strike",
                about = "The street's own, standing on their marks in front of him. One down a while out of his sight is back on his mark.",
                num = () => _peopleN, setNum = v => { _peopleN = (int)v; SwingLab.People = _peopleN; }, min = 0, max = 8, step = 1, show = v => ((int)v).ToString(CultureInfo.InvariantCulture) });
            _items.Add(new Item { kind = Kind.Act, label = "everyone back on their marks", actText = "RESET THE GROUND",
                act = ResetGround, about = "Under a black: him where the ground puts him, the people stood up again." });

            _items.Add(new Item { kind = Kind.Head, label = "WATCH" });
            _items.Add(new Item { kind = Kind.Pick, label = "watch",
                about = "Whose body is read and drawn, and the orbit follows: his giant, or any animal near him (the zoo's, the city's).",
                picks = WatchNames, pick = () => _watchList.IndexOf(_watch) + 1, setPick = i => SetWatch(i) });

            _items.Add(new Item { kind = Kind.Head, label = "TIME" });
            _items.Add(new Item { kind = Kind.Pick, label = "speed",
                about = "The game's own clock, the whole world with him. {LT|[} slower, {RT|]} faster, here or in play.",
                picks = () => SpeedNames, pick = () => _speed, setPick = i => SetSpeed(i) });
            _items.Add(new Item { kind = Kind.Act, label = "a frame on", actText = "ONE FRAME",
                act = FrameOn, about = "Stopped: a sixtieth of a second on, then stopped again." });

            _items.Add(new Item { kind = Kind.Head, label = "THE ORBIT" });
            _items.Add(new Item { kind = Kind.Toggle, label = "orbit camera",
                about = "A camera of its own round the body, besides the play camera. {RS} turns it in the panel. Play goes on steering by the play camera.",
                on = () => _orbit, setOn = v => SetOrbit(v) });
            _items.Add(new Item { kind = Kind.Num, label = "angle round it",
                about = "0 behind it, 90 its right side, 180 head on. It turns with it.",
                num = () => _orbitAngle, setNum = v => _orbitAngle = v, min = -180, max = 180, step = 5, show = v => Mathf.RoundToInt(v) + "°" });
            _items.Add(new Item { kind = Kind.Num, label = "height", about = "Degrees over level, looking down at it.",
                num = () => _orbitHeight, setNum = v => _orbitHeight = v, min = -15, max = 85, step = 1, show = v => Mathf.RoundToInt(v) + "°" });
            _items.Add(new Item { kind = Kind.Num, label = "distance", about = "In its own lengths.",
                num = () => _orbitDist, setNum = v => _orbitDist = v, min = 0.4f, max = 6f, step = 0.05f, show = v => v.ToString("0.00", CultureInfo.InvariantCulture) });

            _items.Add(new Item { kind = Kind.Head, label = "WHAT'S DRAWN" });
            string[] aboutD = {
                "Each foot: planted (green, amber, red by how far it slid while down), swinging (white), and the last stances' prints.",
                "The footfall diagram, its cycle, phase and duty, and its phase as a dial on the ground under it.",
                "The centre of mass, its line down, its path, and the planted feet round it (green: it stands inside them).",
                "The body's capsules (the shape the world and the blows read), his own capsule in blue, a striking part in red while it's live.",
                "Each contact as it lands, where and what.",
                "The active ragdoll's state over it while forces have it." };
            for (int i = 0; i < Draws.Length; i++)
            {
                // i is copied into k so each lambda captures its own index instead of the shared
                // loop variable. aboutD has six entries, so Draws must have no more than six.
                int k = i;
                _items.Add(new Item { kind = Kind.Toggle, label = Draws[i].ToLowerInvariant(), about = aboutD[i],
                    on = () => _g.draw[k], setOn = v => _g.draw[k] = v });
            }

            _items.Add(new Item { kind = Kind.Head, label = "THE LAB" });
            _items.Add(new Item { kind = Kind.Act, label = "leave the lab", actText = "LEAVE",
                act = Close, about = "Back to himself, his own wheel and set, the street as it was. Unsaved numbers stay till the game stops." });
        }

        /// <summary>The watch picker's names: his giant first, then every watched body with its distance from him.</summary>
        private string[] WatchNames()
        {
            // The array is only reallocated when the list size changes; otherwise it is
            // overwritten in place, and the same array is returned.
            if (_watchNames.Length != _watchList.Count + 1)
                _watchNames = new string[_watchList.Count + 1];
            _watchNames[0] = "HIS GIANT";
            Vector3 pos = _motor != null ? _motor.transform.position : Vector3.zero;
            for (int i = 0; i < _watchList.Count; i++)
            {
                SwingGoreBody g = _watchList[i];
                // The distance is measured from _motor, or from the origin when there is no motor,
                // and rounded; it is empty when the body or its root is null.
                string d = g != null && g.root != null ? Mathf.RoundToInt((g.root.position - pos).magnitude) + " M" : "";
                _watchNames[i + 1] = (g != null ? WatchName(g) : "?") + "  ·  " + d;
            }
            return _watchNames;
        }

        // ---- SAVE / RESET, over the tabs ----
        /// <summary>{A|ENTER} on a tab writes that tab's numbers. ALL writes every form's dials.</summary>
        private void Save()
        {
            string t = Tab;
            // LAB has no dials of its own, so there is nothing to save.
            if (t == "LAB") return;
            int out0 = SaveTab(t);
            // A count of zero means nothing on the tab differs from the code's values.
            Flash(out0 == 0 ? "SAVED  ·  " + t + " IS THE CODE'S OWN"
                : "SAVED  ·  " + out0 + " OF " + (t == "ALL" ? "EVERY FORM'S" : "THE " + t + "'S") + " NUMBERS ARE HIS");
        }

        /// <summary>Every dial on the tab back to the code's. A body whose changed dials need it is remade soon.</summary>
        private void ResetAll()
        {
            string t = Tab;
            if (t == "LAB") return;
            bool remake = false;
            // Checked before ResetTab, because once the dials are reset OffDefault reads false and
            // the remake would be missed.
            foreach (Dial d in _tabDials) if (d.remake && d.OffDefault) { remake = true; break; }
            int out0 = ResetTab(t);
            if (remake) RemakeSoon();
            Flash(out0 == 0 ? "ALREADY THE CODE'S" : "RESET  ·  " + out0 + " NUMBERS BACK TO THE CODE'S  ·  SAVE TO KEEP IT");
        }

        private void ResetRow()
        {
            Item it = Sel;
            if (it == null || it.kind != Kind.Dial) return;
            // Read before ResetDial for the same reason: afterwards the dial always sits at its
            // default.
            bool was = it.dial.OffDefault;
            ResetDial(it.dial);
            if (was && it.dial.remake) RemakeSoon();
            Flash(was ? "RESET  ·  " + it.dial.label.ToUpperInvariant() + " " + it.dial.Show(it.dial.def) : "ALREADY THE CODE'S");
        }

        private Item Sel => _sel >= 0 && _sel < _items.Count ? _items[_sel] : null;

        /// <summary>When the tab has grown dials, rebuilds its rows and keeps the selected one.</summary>
        private void MoreDials()
        {
            string tab = Tab;
            if (tab == "LAB") return;
            int was = _tabDials.Count;
            // Probes into _probeDials so _tabDials is left untouched unless the count has changed.
            DialsOf(tab, _probeDials);
            if (_probeDials.Count == was) return;
            string keep = Sel != null ? Sel.label : null;
            BuildItems();
            // Reselects the first row that is not a heading and has the kept label; if none
            // matches, BuildItems' default selection stands.
            for (int i = 0; i < _items.Count; i++) if (_items[i].label == keep && _items[i].kind != Kind.Head) { _sel = i; break; }
        }
    }
}
