/*
 * Emits a short burst of world-space smoke from the set's vents and draws one of two full-screen
 * IMGUI overlays, a CCTV frame with a smoothed tracking box or a fading map card with timed pins,
 * scaled to a 16:9 rectangle. SmokeOn sets _smokeT to zero, and StepSmoke then advances it each
 * frame until it resets to -1. _overlay picks what DrawOverlay draws. CctvOn clears _boxed so the
 * tracking box snaps to its first position, and MapOn stamps _mapAt, which times the map's fade
 * and pins. A small arm IK blend, the job list and the state checks the scene reads are also here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        /// <summary>
        /// Solves a two-bone reach in the upper body's local space, with positions scaled by U, and
        /// blends shoulder and elbow from their current local rotations toward the solution by w.
        /// </summary>
        private static void ArmTo(Transform ub, Transform sh, Transform el, Vector3 hand, Vector3 pole,
            SwingProceduralRig.PoleMemory mem, float w)
        {
            // A missing bone, or a weight of .001 or less, leaves both joints untouched and skips
            // the solve.
            if (ub == null || sh == null || el == null || w <= .001f) return;
            // The rotations are captured before the solve so the slerp starts from the pose the
            // bones had; with w = .5 each joint lands halfway to the solved rotation.
            var a = sh.localRotation;
            var b = el.localRotation;
            SwingProceduralRig.SolveIK(sh.localPosition * U, ub.InverseTransformPoint(hand) * U,
                                        3.04f, 2.64f,
                                        ub.InverseTransformDirection(pole), mem, out var q1, out var q2);
            sh.localRotation = Quaternion.Slerp(a, q1, w);
            el.localRotation = Quaternion.Slerp(b, q2, w);
        }

        private void SmokeOn()
        {
            // Setting the timer to zero reopens the 3.6 s emission window even if an earlier burst
            // is still running; the particle system is built once and reused.
            _smokeT = 0f;
            if (_smoke == null) _smoke = MakeSmoke();
            SwingSfx.Scene("fire_hiss", W(-4, Yf + .3f, 23.3f), 1.1f, 10f, 22000);
            SwingSfx.Scene("car_steam", W(-3, Yf + .3f, 32.6f), 1f, 10f, 22000);
            Log("the smoke: his side fills");
        }

        private void StepSmoke(float dt)
        {
            // A negative _smokeT means idle, so nothing is emitted until SmokeOn runs.
            if (_smokeT < 0f || _smoke == null) return;
            _smokeT += dt;
            if (_smokeT < 3.6f)
            {
                // A fractional accumulator holds 22 rounds per second whatever the frame rate: at
                // dt = .016 each frame adds .352, so a round fires about every third frame and the
                // remainder carries over. Each round emits one particle per vent.
                _smokeOwed += dt * 22f;
                int want = Mathf.FloorToInt(_smokeOwed);
                _smokeOwed -= want;
                for (int n = 0; n < want; n++)
                {
                    foreach (var (at, o) in VentsLocal())
                    {
                        // A vent whose offset has near-zero x blows along x, leftward when at.x >
                        // -1; any other vent blows along z, forward when at.z < 28. For example,
                        // at = (2, 0, 30) with o.x = 0 gives Vector3.left.
                        Vector3 w = Mathf.Abs(o.x) < .1f
                            ? (at.x > -1f ? Vector3.left : Vector3.right)
                            : (at.z < 28f ? Vector3.forward : Vector3.back);
                        // Horizontal axis perpendicular to the blow direction, used for sideways
                        // spread of ±1.6.
                        Vector3 fw = Vector3.Cross(Vector3.up, w);
                        Vector3 lp = W(at + w * FuelHeat) + Random.insideUnitSphere * GStep;
                        // The velocity is built in set-local axes and turned by _face, then
                        // world-space jitter is added after the turn.
                        Vector3 lv = _face * (w * Random.Range(DoorH, 4.4f) + fw * Random.Range(-1.6f, 1.6f)
                            + Vector3.up * Random.Range(.1f, .7f)) + Random.insideUnitSphere * .4f;
                        _smoke.Emit(new ParticleSystem.EmitParams
                        {
                            position = lp, velocity = lv,
                            startSize = Random.Range(.7f, OffR),
                            startLifetime = Random.Range(7f, 10f),
                            rotation = Random.Range(0f, 360f), angularVelocity = Random.Range(-14f, 14f),
                            startColor = new Color(.36f, .66f, .4f, Random.Range(.06f, .1f))
                        }, 1);
                    }
                }
            }
            // Emission stops at 3.6 s but particles live 7–10 s, so the timer only returns to idle
            // at 16 s, after the last ones have faded.
            if (_smokeT > 16f) _smokeT = -1f;
        }

        private ParticleSystem MakeSmoke()
        {
            // The system is stopped and cleared, with emission and shape disabled, so particles
            // appear only through Emit calls. It simulates in world space, so emitted smoke stays
            // put if the set moves.
            var go = new GameObject("The green smoke"); go.transform.SetParent(_set, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false; main.maxParticles = 1400;
            main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSpeed = 0f;
            // A small negative gravity modifier makes the smoke rise slowly.
            main.gravityModifier = -.004f;
            var emit = ps.emission; emit.enabled = false; var shape = ps.shape; shape.enabled = false;
            var col0 = ps.colorOverLifetime; col0.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 8% of life, eases to .7 by 60% and reaches 0 at death.
            // This is multiplied by each particle's start alpha of .06–.1.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(.8f, 1f, .85f), 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .08f),
                              new GradientAlphaKey(.7f, .6f), new GradientAlphaKey(0f, 1f) });
            col0.color = new ParticleSystem.MinMaxGradient(g);
            var size = ps.sizeOverLifetime; size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, StairHalfW, 1, 5));
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
            // A velocity limit with dampening bleeds off the initial push from the vent, so the
            // smoke slows and spreads instead of flying.
            lim.limit = FireAfter; lim.dampen = .035f;
            var n = ps.noise; n.enabled = true; n.strength = .22f; n.frequency = .3f; n.scrollSpeed = GInset;
            n.quality = ParticleSystemNoiseQuality.Low;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = SwingSmokeSprite.Material;
            pr.sortMode = ParticleSystemSortMode.Distance;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false;
            ps.Play();
            return ps;
        }
        private void CctvOn()
        {
            // Clearing _boxed makes the next CCTV draw snap the tracking box instead of easing in
            // from an old rectangle.
            _overlay = Overlay.Cctv; _boxed = false;
            var cam = Camera.main; if (cam == null) return;
            _look = cam.GetComponent<SwingCctvLook>();
            // The look component is added to the main camera on first use and afterwards only
            // enabled or disabled.
            if (_look == null) _look = cam.gameObject.AddComponent<SwingCctvLook>();
            _look.enabled = true;
        }
        private void CctvOff()
        {
            // Each Off clears _overlay only when its own overlay is showing, so it cannot cancel
            // the other one.
            if (_overlay == Overlay.Cctv) _overlay = Overlay.None;
            if (_look != null) _look.enabled = false;
        }
        private void MapOn()
        {
            // _mapAt uses unscaled time, so the card's fade and pin timing run even when time
            // scale is changed.
            _overlay = Overlay.Map; _mapAt = Time.unscaledTime;
            SwingSfx.Scene("pa_crackle", SharkHead(), .3f, 6f, 22000);
        }
        private void MapOff()
        {
            if (_overlay == Overlay.Map) _overlay = Overlay.None;
        }

        // Broadcast graphics authored for a 1920×1080 frame, so everything is drawn
        // in the largest 16:9 rectangle that fits the window and scaled by it —
        // without this the 16:9 CCTV frame is cut off by the window on any other
        // aspect, and aligned elements slide relative to each other.
        private static Rect Frame16x9()
        {
            // Max(1, sh) guards against a zero-height window. For example, at 2560×1080 the ratio
            // is about 2.37, above 16:9, so the frame is 1920 wide and offset 320. The ±.01
            // tolerance treats near-16:9 windows as exact.
            float sw = Screen.width, sh = Screen.height, sa = sw / Mathf.Max(1, sh);
            const float a = 16f / 9f;
            if (sa > a + .01f) { float w = sh * a; return new Rect((sw - w) * .5f, 0, w, sh); }
            if (sa < a - .01f) { float h = sw / a; return new Rect(0, (sh - h) * .5f, sw, h); }
            return new Rect(0, 0, sw, sh);
        }

        private GUIStyle OStyle(float size, TextAnchor a)
        {
            // One cached style is shared by every overlay text and changed on each call. Its size,
            // anchor and colour are only valid until the next call, which is why OText sets the
            // colour after fetching it.
            if (_oStyle == null) _oStyle = new GUIStyle { clipping = TextClipping.Overflow, richText = false };
            _oStyle.font = SwingType.Lettering;
            // The font size is rounded and kept at least 1, so a very small scale never asks for
            // size 0.
            _oStyle.fontSize = Mathf.Max(1, Mathf.RoundToInt(size));
            _oStyle.alignment = a;
            _oStyle.wordWrap = false;
            return _oStyle;
        }

        private void OText(Rect r, string s, float size, Color c, TextAnchor a = TextAnchor.MiddleLeft)
        {
            var st = OStyle(size, a);
            st.normal.textColor = c;
            GUI.Label(r, s, st);
        }

        private static void OFill(Rect r, Color c)
        {
            // Solid rectangles are drawn by tinting the white texture with GUI.color, and the
            // previous colour is restored afterwards.
            var old = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private static void OFrame(Rect r, Color c, float t)
        {
            // The four strips of thickness t lie inside r and overlap at the corners.
            OFill(new Rect(r.x, r.y, r.width, t), c);
            OFill(new Rect(r.x, r.yMax - t, r.width, t), c);
            OFill(new Rect(r.x, r.y, t, r.height), c);
            OFill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private void DrawOverlay()
        {
            // Neither overlay draws unless a cutscene is playing.
            if (_overlay == Overlay.None || !SwingCutscene.Playing) return;
            if (_overlay == Overlay.Cctv) { DrawCctv(); return; }
            if (_overlay == Overlay.Map) { DrawMap(); return; }
        }

        private void DrawCctv()
        {
            var f = Frame16x9();
            // Layout is written in 1080-high reference units, and k converts them; on a 720-high
            // frame k = .667, so the 46-unit margin becomes about 30.7 px.
            float k = f.height / 1080f;
            var grn = new Color(.86f, 1f, .88f, .92f);
            // The green wash and scanlines, one line every 4 reference units, appear only when the
            // camera look is missing or not Graded.
            if (_look == null || !_look.Graded)
            {
                OFill(f, new Color(.15f, .55f, .2f, .28f));
                for (float y = f.y; y < f.yMax; y += 4f * k)
                    OFill(new Rect(f.x, y, f.width, Mathf.Max(1, 1.4f * k)), new Color(0, 0, 0, .16f));
            }
            float m = 46f * k;
            OText(new Rect(f.x + m, f.y + m * .7f, f.width * .5f, 40f * k), _camName, 30f * k, grn);
            OText(new Rect(f.x + m, f.yMax - m * .7f - 40f * k, f.width * .6f, 40f * k),
                  System.DateTime.Now.ToString("MM/dd/yyyy   HH:mm:ss"), 30f * k, grn);
            // The red dot shows for the first 60% of each unscaled second, giving a steady blink.
            if ((Time.unscaledTime % 1f) < .6f)
            {
                float d = 20f * k;
                OFill(new Rect(f.xMax - m - 120f * k, f.y + m * .7f + 10f * k, d, d),
                      new Color(1f, .12f, .1f, .95f));
            }
            OText(new Rect(f.xMax - m - 90f * k, f.y + m * .7f, 120f * k, 40f * k),
                  "REC", 30f * k, grn);
            OText(new Rect(f.xMax - m - 400f * k, f.yMax - m * .7f - 40f * k, 400f * k, 40f * k),
                  _subjCar ? "MOTION · VEHICLE" : "MOTION · PERSON", 26f * k, grn, TextAnchor.MiddleRight);
            Camera cam = Camera.main;
            if (cam == null || !SubjectBounds(out var b)) return;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            bool any = true;
            // The box encloses the screen projections of the subject bounds' eight corners; bits
            // 0, 1 and 2 of i pick the sign on x, y and z.
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var s = cam.WorldToScreenPoint(corner);
                // If any corner is at or behind depth .05, its projection is unusable and no box
                // is drawn this frame.
                if (s.z <= .05f) { any = false; break; }
                // Screen points have their origin at the bottom left and GUI space at the top
                // left, so y is flipped.
                float sy = Screen.height - s.y;
                x0 = Mathf.Min(x0, s.x); x1 = Mathf.Max(x1, s.x);
                y0 = Mathf.Min(y0, sy); y1 = Mathf.Max(y1, sy);
            }
            if (!any) return;
            var raw = Rect.MinMaxRect(x0 - 6f * k, y0 - 6f * k, x1 + 6f * k, y1 + 6f * k);
            if (!_boxed) { _box = raw; _boxed = true; }
            // Exponential smoothing that does not depend on frame rate. At 60 fps, a = 1 -
            // e^(-9·.0167) ≈ .14, so the box closes about 14% of the gap each frame.
            float a = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 9f);
            _box = Rect.MinMaxRect(Mathf.Lerp(_box.xMin, raw.xMin, a), Mathf.Lerp(_box.yMin, raw.yMin, a),
                                   Mathf.Lerp(_box.xMax, raw.xMax, a), Mathf.Lerp(_box.yMax, raw.yMax, a));
            var tag = new Color(1f, .86f, .1f, .95f);
            OFrame(_box, tag, Mathf.Max(2f, 3f * k));
            float cr = 14f * k;
            OFill(new Rect(_box.center.x - 1f * k, _box.center.y - cr * .5f, 2f * k, cr), tag);
            OFill(new Rect(_box.center.x - cr * .5f, _box.center.y - 1f * k, cr, 2f * k), tag);
            string label = _subjCar ? "VEHICLE 01" : "PERSON 01";
            var lr = new Rect(_box.x, _box.y - 34f * k, Mathf.Max(170f * k, 12f), 30f * k);
            OFill(lr, new Color(0, 0, 0, .6f));
            OText(new Rect(lr.x + 8f * k, lr.y, lr.width, lr.height), label, 22f * k, tag);
        }

        // The card is black; the sheet is cropped to take in the warehouse and every
        // pin, scaled to fit the panel, and turned when it is taller than wide.
        private void DrawMap()
        {
            var f = Frame16x9();
            float k = f.height / 1080f;
            float age = Time.unscaledTime - _mapAt;
            // The card fades in over FireAfter seconds from _mapAt by scaling GUI.color alpha; the
            // original colour is put back at the end.
            float fade = Mathf.Clamp01(age / FireAfter);
            var keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, fade);
            OFill(f, NInk);
            float band = 92f * k;
            OFill(new Rect(f.x, f.y + band - 1f, f.width, 1f), new Color(1, 1, 1, .4f));
            OText(new Rect(f.x + 30f * k, f.y, 600f * k, band),
                "THE EMPIRE", 44f * k, Color.white);
            float stw = 210f * k;
            var stampr = new Rect(f.x + 30f * k + 330f * k, f.y + band * .5f - 15f * k, stw, 30f * k);
            OFill(stampr, NPaper);
            OText(stampr, "A FEW THINGS", 19f * k, NInk, TextAnchor.MiddleCenter);
            float pad = 40f * k;
            var area = new Rect(f.x + pad, f.y + band + 24f * k, f.width - 80f * k, f.height - band - 64f * k);
            OFill(area, NWater);
            var jobs = Jobs();
            Texture img = SwingMap.StreetNoir ? (Texture)SwingMap.StreetNoir : SwingMap.Texture;
            // With a texture, the crop starts from the city rectangle; without one, it starts from
            // the whole unit square.
            Rect crop = img ? SwingMap.CityRect01 : new Rect(0, 0, 1, 1);
            Vector2 subj = SwingMap.WorldToMap01(SwingWarehouseDistrict.Location.x, SwingWarehouseDistrict.Location.z);
            float cx0 = crop.xMin, cy0 = crop.yMin, cx1 = crop.xMax, cy1 = crop.yMax;
            // Each point widens the crop to include itself with a .04 margin. A pin at x = .95
            // with crop xMax = .9 pushes xMax to .99, and the clamp keeps it within 0–1.
            void Grow(Vector2 z) { cx0 = Mathf.Min(cx0, z.x - .04f); cx1 = Mathf.Max(cx1, z.x + .04f);
                cy0 = Mathf.Min(cy0, z.y - .04f); cy1 = Mathf.Max(cy1, z.y + .04f); }
            Grow(subj);
            foreach (var jb in jobs) Grow(SwingMap.WorldToMap01(jb.at.x * U, jb.at.z * U));
            cx0 = Mathf.Clamp01(cx0); cy0 = Mathf.Clamp01(cy0);
            cx1 = Mathf.Clamp01(cx1); cy1 = Mathf.Clamp01(cy1);
            crop = Rect.MinMaxRect(cx0, cy0, cx1, cy1);
            float cw = img ? img.width * crop.width : 1f, ch = img ? img.height * crop.height : 1f;
            // The sheet is turned only when the cropped texels are taller than wide while the area
            // is wider than tall. The panel then swaps width and height about the same centre.
            bool turn = (bool)img && cw < ch && area.width > area.height;
            Vector2 pivot = area.center;
            var panel = turn ? new Rect(pivot.x - area.height * .5f, pivot.y - area.width * .5f,
                                        area.height, area.width) : area;
            var img2 = panel;
            if (img)
            {
                // The fit scale takes the tighter of the two axes, so the whole crop shows,
                // letterboxed inside the panel.
                float s = Mathf.Min(panel.width / Mathf.Max(1, cw), panel.height / Mathf.Max(1, ch));
                img2 = new Rect(panel.center.x - cw * s * .5f, panel.center.y - ch * s * .5f, cw * s, ch * s);
                var mx = GUI.matrix;
                if (turn) GUIUtility.RotateAroundPivot(90f, pivot);
                GUI.DrawTextureWithTexCoords(img2, img,
                    new Rect(crop.x, 1f - crop.yMax, crop.width, crop.height), false);
                GUI.matrix = mx;
            }
            // Plate overlap is checked only against plates drawn earlier in this frame.
            _plates.Clear();
            Vector2 ToScreen(Vector2 m)
            {
                Vector2 p = new Vector2(img2.x + (m.x - crop.x) / Mathf.Max(1e-4f, crop.width) * img2.width,
                                        img2.y + (m.y - crop.y) / Mathf.Max(1e-4f, crop.height) * img2.height);
                if (!turn) return p;
                // Maps (x, y) to (px - (y - py), py + (x - px)), the same 90° turn about the pivot
                // applied to the image, so pins stay on their spots.
                return new Vector2(pivot.x - (p.y - pivot.y), pivot.y + (p.x - pivot.x));
            }
            var home = ToScreen(subj);
            MapMark(home, false, NDim, 9f * k, 1f);
            Plate(new Vector2(home.x + 16f * k, home.y), "THE WAREHOUSE", false, k);
            for (int i = 0; i < jobs.Count; i++)
            {
                // Pin i appears .7 + 1.05·i s after MapOn; for example the third pin (i = 2)
                // appears at 2.8 s.
                float born = .7f + i * 1.05f;
                float e = age - born;
                if (e < 0f) continue;
                // The beep plays only while the pin is at most about 1.5 frames old, so usually on
                // a single frame.
                if (e < Time.unscaledDeltaTime * 1.5f) SwingSfx.Scene("keycard_beep", SharkHead(), .5f, 6f, 22000);
                // For .18 s the pin grows from DeniedFor times its size to full size. It fades in
                // over .12 s, and its plate stays lit for .6 s.
                float dent = e < .18f ? Mathf.Lerp(DeniedFor, 1f, e / .18f) : 1f;
                var m = ToScreen(SwingMap.WorldToMap01(jobs[i].at.x * U, jobs[i].at.z * U));
                MapMark(m, true, NOrange, 13f * k * dent, Mathf.Clamp01(e / .12f));
                Plate(new Vector2(m.x + 20f * k, m.y), jobs[i].num, e < .6f, k);
            }
            GUI.color = keep;
        }

        // The broadcast's pin: a square or diamond in ink, ringed in paper, with a
        // coloured middle.
        private static void MapMark(Vector2 p, bool diamond, Color middle, float half, float alpha)
        {
            var mx = GUI.matrix;
            var gc = GUI.color;
            GUI.color = new Color(gc.r, gc.g, gc.b, gc.a * alpha);
            // A diamond is the square turned 45° and shrunk to .82, so its corner reach is about
            // 1.16 times the square's half-size. The matrix and colour are restored afterwards.
            if (diamond) { GUIUtility.RotateAroundPivot(45f, p); half *= .82f; }
            // Three nested squares, each inset by two units, make an ink edge, a paper ring and an
            // ink core, with the coloured middle at 40% of the half-size.
            OFill(new Rect(p.x - half - 1f, p.y - half - 1f, half * 2f + 2f, half * 2f + 2f), NInk);
            OFill(new Rect(p.x - half + 1f, p.y - half + 1f, half * 2f - 2f, half * 2f - 2f), NPaper);
            OFill(new Rect(p.x - half + 3f, p.y - half + 3f, half * 2f - 6f, half * 2f - 6f), NInk);
            float m = half * .4f;
            OFill(new Rect(p.x - m, p.y - m, m * 2f, m * 2f), middle);
            GUI.matrix = mx; GUI.color = gc;
        }

        // A name plate: white, black ground, a white rule round it. Two plates never
        // share the same height — where one would land on top of another (two jobs in
        // the same yard) it steps down instead, so the pair are always two answers.
        private void Plate(Vector2 at, string name, bool lit, float k)
        {
            float size = 22f * k, h = 34f * k;
            // Width comes from the same shared style and size used to draw the text, plus 18
            // reference units of padding.
            float w = OStyle(size, TextAnchor.MiddleLeft).CalcSize(new GUIContent(name)).x + 18f * k;
            var r = new Rect(at.x, at.y - h * .5f, w, h);
            // At most six steps down are tried, each one plate height plus 3 units. After the
            // sixth step the plate is placed without a further check.
            for (int s = 0; s < 6; s++)
            {
                bool hit = false;
                foreach (var p in _plates) if (p.Overlaps(r)) { hit = true; break; }
                if (!hit) break;
                r.y += h + 3f * k;
            }
            _plates.Add(r);
            OFill(r, lit ? NPaper : NInk);
            OFrame(r, NPaper, 1f);
            OText(new Rect(r.x + 9f * k, r.y, w, h), name, size, lit ? NInk : Color.white);
        }

        public static List<(string num, Vector3 at)> Jobs()
        {
            // The list holds four jobs: the news spot, the power station, the bridge and the jail.
            // Callers multiply each at by U.
            var o = new List<(string, Vector3)>(4);
            o.Add(("NEWS 6", new Vector3(0, 0, -950f) / U));
            var wh = SwingWarehouseDistrict.Location / U;
            // A built dam supplies real power-station and bridge points. Otherwise they are placed
            // as fractions of the warehouse position; with wh = (10, 0, 20) the power station sits
            // at (-5.5, 0, 7).
            if (SwingDam.Built)
            {
                o.Add(("THE POWER STATION", SwingDam.Location));
                o.Add(("THE BRIDGE", SwingDam.BridgeCityEnd));
            }
            else
            {
                o.Add(("THE POWER STATION", new Vector3(-wh.x * .55f, 0, wh.z * .35f)));
                o.Add(("THE BRIDGE", new Vector3(+wh.x * .4f, 0, -wh.z * .7f)));
            }
            o.Add(("THE JAIL", new Vector3(-wh.x * .6f, 0, -wh.z * .6f)));
            return o;
        }

        private float HeatMax => _heatMax;
        /// <summary>
        /// Damage is judged on peak heat above .3 or peak strain above FuelHeat.
        /// </summary>
        private bool Damaged => _heatMax > .3f || _strainMax > FuelHeat;

        /// <summary>
        /// Viewing through the glass requires not watching and one of five phases.
        /// </summary>
        private bool GlassOpen => !_watching &&
            (_phase == Phase.Talk || _phase == Phase.Refused || _phase == Phase.Leaving || _phase == Phase.Melt || _phase == Phase.Over);
        private static bool Defied => Answer == 2;

        private bool MeltedThrough
        {
            get
            {
                if (_cellGone == null) return false;
                // The grid is flattened as i·_cz + j, with i as height and j along z. Only the
                // bottom rows are checked, up to four or _cy if fewer.
                int top = Mathf.Min(_cy, Mathf.CeilToInt(4f));
                int run = 0;
                for (int j = 0; j < _cz; j++)
                {
                    bool all = true;
                    for (int i = 0; i < top && all; i++) all = _cellGone[i * _cz + j];
                    // A run counts adjacent z columns whose checked cells are all gone, and two in
                    // a row means melted through. With _cy = 6, columns 5 and 6 gone in rows 0–3
                    // return true. When top is zero every column counts as gone.
                    run = all ? run + 1 : 0;
                    if (run >= 2) return true;
                }
                return false;
            }
        }

        private string ThroughBy
        {
            get
            {
                // An unset way is read as Melted, and any way not listed also gives "melted
                // through".
                return (_gaveWay != default(Way) ? _gaveWay : Way.Melted) switch
                {
                    Way.Shot => "shot through",
                    Way.Fists => "smashed through",
                    Way.Charge => "overloaded and blown through",
                    Way.Rammed => "rammed through",
                    _ => "melted through"
                };
            }
        }
    }
}
