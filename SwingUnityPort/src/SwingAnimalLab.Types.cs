/*
 * Holds the lab panel's row, spot, move, stage and layout types, a GL helper that draws
 * world-space outlines as pixel-space triangle quads, and two OnGUI components that draw the marks
 * and the play corner on repaint only. GL3.Begin must return true before Line, Seg, Ring or
 * Capsule is called, and End closes that batch and restores the global z-test value that Begin
 * saved. The marks component stays hidden while the pause, settings, map or cutscene screens are
 * up; the hud stays hidden while the panel is up.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        // ------------------------------------------------------------------ the rows

        enum Kind { Head, Dial, Toggle, Pick, Num, Act }
        enum Focus { Tune, Play }

        /// <summary>
        /// One panel row; most field lines pair a getter with its matching setter, so the row reads
        /// and writes its value through these delegates.
        /// </summary>
        sealed class Item
        {
            public Kind kind;
            public string label;
            public string about;
            public Dial dial;

            public Func<bool> on; public Action<bool> setOn;
            public Func<int> pick; public Action<int> setPick; public Func<string[]> picks;
            public Action go;
            public Func<float> num; public Action<float> setNum;
            public float min, max, step; public Func<float, string> show;

            public Action act; public string actText;
        }

        sealed class Spot
        {
            public string name, about;
            public Vector3 feet;
            public float yaw;
            public bool water;
        }

        enum Move { None, Out, Man, Put, In }

        enum Stage { Off, Arming, Villain, Ready, Leaving }

        static partial class GL3
        {
            /// <summary>
            /// Cached ID of the shader global that UI shaders read for their depth test.
            /// </summary>
            static readonly int IdZTest = Shader.PropertyToID("unity_GUIZTestMode");

            public static bool Begin()
            {
                // The material is built once; _missing makes a failed shader lookup final, so it
                // is neither retried nor reported again each frame.
                if (_mat == null)
                {
                    if (_missing) return false;
                    var sh = Shader.Find("UI/Default");
                    if (sh == null) { _missing = true; SwingAnimalLab.Say("no UI/Default shader: no marks"); return false; }
                    _mat = new Material(sh) { name = "SwingAnimalLabLines", hideFlags = HideFlags.HideAndDontSave };
                }
                _mat.mainTexture = Texture2D.whiteTexture;           // UI/Default multiplies the texture in: white times c.rgb is c.rgb
                // Saved here and restored in End or on the failure path; 8 is
                // CompareFunction.Always, so marks draw over scene geometry.
                _zWas = Shader.GetGlobalInt(IdZTest);
                Shader.SetGlobalInt(IdZTest, 8);

                GL.PushMatrix();
                // Bottom and top are swapped so y grows downward, matching the flipped y that P
                // returns.
                GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f);   // top-left origin, pixels
                // On a refused pass, the matrix push and the global change are undone before
                // returning, and the message is logged only once.
                if (!_mat.SetPass(0))
                {
                    GL.PopMatrix();
                    Shader.SetGlobalInt(IdZTest, _zWas);
                    if (!_refusedSaid) { _refusedSaid = true; SwingAnimalLab.Say("marks: the GL pass was refused"); }
                    return false;
                }

                GL.Begin(GL.TRIANGLES);
                _open = true;
                // Counts the quads in this batch; End reports the first batch that drew any.
                Lines = 0;
                return true;
            }

            public static void End()
            {
                // A failed Begin leaves _open false, so End can be called either way.
                if (!_open) return;
                GL.End();
                GL.PopMatrix();
                _open = false;
                Shader.SetGlobalInt(IdZTest, _zWas);

                if (!_drewSaid && Lines > 0)
                {
                    _drewSaid = true;
                    SwingAnimalLab.Say("marks: " + Lines + " lines drawn (" + Screen.width + "x" + Screen.height + ")");
                }
            }

            static Color Lin(Color c)
            {
                // In linear space the colour is converted from sRGB so it shows as picked; alpha
                // is copied back from the input.
                if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
                Color l = c.linear;
                l.a = c.a;
                return l;
            }

            public static bool P(Camera cam, Vector3 w, out Vector2 s)
            {
                Vector3 p = cam.WorldToScreenPoint(w);
                // s is filled even when false is returned, but callers should not use it then.
                s = new Vector2(p.x, Screen.height - p.y);
                return p.z > 0.05f;                   // behind the eye: no finite answer
            }

            public static void Line(Vector2 a, Vector2 b, float w, Color c)
            {
                Vector2 d = b - a;
                float len = d.magnitude;
                // Skipping near-zero lengths avoids dividing by a tiny len.
                if (len < 0.5f) return;
                // Unit perpendicular scaled to half the width: a=(0,0), b=(10,0), w=2 gives
                // d=(10,0), n=(0,1), so the quad spans y from -1 to 1.
                Vector2 n = new Vector2(-d.y, d.x) / len * (w * 0.5f);

                GL.Color(Lin(c));
                GL.TexCoord2(0.5f, 0.5f);
                var p0 = new Vector3(a.x - n.x, a.y - n.y, 0f);
                var p1 = new Vector3(a.x + n.x, a.y + n.y, 0f);
                var p2 = new Vector3(b.x + n.x, b.y + n.y, 0f);
                var p3 = new Vector3(b.x - n.x, b.y - n.y, 0f);
                // Two triangles, p0-p1-p2 and p0-p2-p3, fill the quad.
                GL.Vertex(p0); GL.Vertex(p1); GL.Vertex(p2); GL.Vertex(p0);
                GL.Vertex(p2); GL.Vertex(p3);
                Lines++;
            }

            public static void Seg(Camera cam, Vector3 a, Vector3 b, float w, Color c)
            {
                // The segment is dropped if either end is behind the camera, not clipped.
                if (!P(cam, a, out var A) | !P(cam, b, out var B)) return;    // both ends, no short-circuit
                Line(A, B, w, c);
            }

            public static void Ring(Camera cam, Vector3 o, Vector3 normal, float r, int segs, float w, Color c)
            {
                // The helper axis is chosen so it is not near-parallel to normal, which keeps the
                // cross product from collapsing; u and v span the ring's plane.
                Vector3 u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 v = Vector3.Cross(normal, u).normalized;
                Vector3 prev = o + u * r;
                // The point at i == segs lands back on the start, closing the ring; segs below 1
                // draws nothing.
                for (int i = 1; i <= segs; i++)
                {
                    float a = i * Mathf.PI * 2f / segs;
                    Vector3 p = o + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * r;
                    Seg(cam, prev, p, w, c);
                    prev = p;
                }
            }

            public static void Capsule(Camera cam, Vector3 a, Vector3 b, float r, float w, Color c)
            {
                Vector3 d = b - a;
                // A zero-length axis is drawn as a 12-segment circle facing the camera.
                if (d.sqrMagnitude < 1e-8f) { Ring(cam, a, cam.transform.forward, r, 12, w, c); return; }
                Vector3 n = d.normalized;
                Ring(cam, a, n, r, 10, w, c);
                Ring(cam, b, n, r, 10, w, c);
                Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 v = Vector3.Cross(n, u);
                Seg(cam, a + u * r, b + u * r, w, c); Seg(cam, a - u * r, b - u * r, w, c);
                Seg(cam, a + v * r, b + v * r, w, c); Seg(cam, a - v * r, b - v * r, w, c);
                // Cap tips sit r beyond each end along the axis, drawn as two lines to each tip.
                Vector3 ca = a - n * r, cb = b + n * r;
                Seg(cam, a + u * r, ca, w, c); Seg(cam, a - u * r, ca, w, c);
                Seg(cam, b + u * r, cb, w, c); Seg(cam, b - u * r, cb, w, c);
            }
        }

        // ------------------------------------------------------------------ the panel's own tuple

        struct Layout
        {
            public float k, rowH, m;
            public Rect panel, title, kicker, tabs, list, about, gauge, foot;
        }
    }

    // ------------------------------------------------------------------ marks

    [DefaultExecutionOrder(31010)]
    public sealed class SwingAnimalLabMarks : MonoBehaviour
    {
        /// <summary>
        /// Layout events are skipped; only Repaint does any work.
        /// </summary>
        void Awake() { useGUILayout = false; }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint)
                return;
            if (!SwingAnimalLab.On || SwingPauseMenu.Up || SwingSettingsMenu.IsOpen
                || SwingSettingsMenu.MapShowing || SwingCutscene.Playing)
                return;

            // Lower GUI depth draws on top, so the hud at 40 sits over these marks.
            GUI.depth = 60;
            var host = GetComponent<SwingAnimalLab>();
            if (host != null) host.DrawMarks();
        }
    }

    // ------------------------------------------------------------------ hud

    [DefaultExecutionOrder(31020)]
    public sealed class SwingAnimalLabHud : MonoBehaviour
    {
        void Awake() { useGUILayout = false; }

        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint)
                return;
            if (!SwingAnimalLab.On || SwingAnimalLab.PanelUp)
                return;

            GUI.depth = 40;
            var host = GetComponent<SwingAnimalLab>();
            if (host != null) host.DrawPlayCorner();
        }
    }
}
