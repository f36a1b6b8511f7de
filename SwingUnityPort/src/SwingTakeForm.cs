using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// His forms in a take: which giant form he wore at each sample, where its middle stood and
    /// how big it was, written beside the path recorder's frames and played back by the director.
    /// </summary>
    public static class SwingTakeForm
    {
        /// <summary>A form a take wore, named once in the take's header; samples point at it by index.</summary>
        public sealed class Layout
        {
            public string form;
        }

        /// <summary>One sample's form. A sample with no form (the man, or an old take) has layout -1.</summary>
        public struct Sample
        {
            public int layout;
            public Vector3 middle;
            public float yaw;
            public float size;
            /// <summary>0 the man, 1 changing into a form, 2 in it, 3 changing back, 4 straight into another form.</summary>
            public int phase;
            public bool Has => layout >= 0 && size > 0f;
        }

        /// <summary>Reads his form off the giant each sample and keeps the layouts it met.</summary>
        public sealed class Recorder
        {
            public readonly List<Layout> layouts = new List<Layout>();
            private string _was;
            private bool _changing;

            public int Phase { get; private set; }

            public Sample Now(Vector3 him)
            {
                string form = SwingApexGiant.LabForm;
                bool changing = SwingApexGiant.LabChanging;
                if (changing && !_changing) Phase = string.IsNullOrEmpty(_was) ? 1 : 3;
                else if (!changing && !string.IsNullOrEmpty(form)) Phase = !string.IsNullOrEmpty(_was) && _was != form ? 4 : 2;
                else if (!changing) Phase = 0;
                _changing = changing;
                if (!changing) _was = form;
                var s = new Sample { layout = -1, phase = Phase };
                var body = SwingApexGiant.LabBody;
                if (string.IsNullOrEmpty(form) || body == null) return s;
                s.layout = LayoutOf(form);
                Transform root = SwingApexGiant.LabRoot;
                s.size = Mathf.Max(0.01f, body.Height);
                Vector3 foot = root != null ? root.position : him;
                s.middle = foot + Vector3.up * s.size * 0.5f;
                s.yaw = root != null ? root.eulerAngles.y : 0f;
                return s;
            }

            private int LayoutOf(string form)
            {
                for (int i = 0; i < layouts.Count; i++) if (layouts[i].form == form) return i;
                layouts.Add(new Layout { form = form });
                return layouts.Count - 1;
            }
        }

        /// <summary>Shows the take's form on playback: a plain body of the sample's size where it stood.</summary>
        public sealed class Player
        {
            private readonly List<Layout> _layouts = new List<Layout>();
            private GameObject _body;
            private Vector3 _p0;
            private float _yaw0;

            public bool Any => _layouts.Count > 0;

            public void Load(List<Layout> layouts, Vector3 p0, float yaw)
            {
                Clear();
                if (layouts != null) _layouts.AddRange(layouts);
                _p0 = p0;
                _yaw0 = yaw;
            }

            public void Clear()
            {
                _layouts.Clear();
                if (_body != null) Object.Destroy(_body);
                _body = null;
            }

            /// <summary>Poses the form between two samples; with a form on one side only, the nearer sample decides.</summary>
            public void Pose(Sample a, Sample b, float k)
            {
                Sample near = k < 0.5f ? a : b;
                if (!near.Has || near.layout >= _layouts.Count) { if (_body != null) _body.SetActive(false); return; }
                bool both = a.Has && b.Has && a.layout == b.layout;
                Vector3 mid = both ? Vector3.Lerp(a.middle, b.middle, k) : near.middle;
                float size = both ? Mathf.Lerp(a.size, b.size, k) : near.size;
                float yaw = both ? Mathf.LerpAngle(a.yaw, b.yaw, k) : near.yaw;
                if (_body == null)
                {
                    _body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    _body.transform.SetPositionAndRotation(_p0, Quaternion.Euler(0f, _yaw0, 0f));
                    var col = _body.GetComponent<Collider>();
                    if (col != null) Object.Destroy(col);
                }
                _body.name = "Taken form · " + _layouts[near.layout].form;
                _body.SetActive(true);
                _body.transform.SetPositionAndRotation(mid, Quaternion.Euler(0f, yaw, 0f));
                // The capsule is 2 tall and 1 wide; the form is size tall and half as wide.
                _body.transform.localScale = new Vector3(size * 0.5f, size * 0.5f, size * 0.5f);
            }

            /// <summary>The form's middle and height in a sample; false when the sample wore none.</summary>
            public static bool Middle(in Sample s, out Vector3 middle, out float size)
            {
                middle = s.middle;
                size = s.size;
                return s.Has;
            }
        }

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public static void WriteLayouts(StringBuilder b, List<Layout> layouts)
        {
            b.Append("  \"forms\": [");
            for (int i = 0; i < layouts.Count; i++) { if (i > 0) b.Append(','); b.Append('"').Append(layouts[i].form).Append('"'); }
            b.Append("],\n");
        }

        public static void WriteSample(StringBuilder b, in Sample s)
        {
            if (!s.Has) return;
            b.Append(",\"fm\":[").Append(s.layout).Append(',').Append(F(s.middle.x)).Append(',').Append(F(s.middle.y)).Append(',').Append(F(s.middle.z)).Append(']');
            b.Append(",\"fa\":[").Append(F(s.yaw)).Append(',').Append(s.phase).Append(']');
            b.Append(",\"fs\":[").Append(F(s.size)).Append(']');
        }

        public static List<Layout> ReadLayouts(string json)
        {
            var list = new List<Layout>();
            var m = Regex.Match(json ?? "", @"""forms"":\s*\[(.*?)\]");
            if (!m.Success) return list;
            foreach (Match f in Regex.Matches(m.Groups[1].Value, @"""([^""]*)"""))
                list.Add(new Layout { form = f.Groups[1].Value });
            return list;
        }

        /// <summary>A sample from a frame's fm, fa and fs arrays; one pointing past the layouts
        /// read has no form. The frame's text is taken for takes that kept no fa or fs, whose
        /// form then has height 1.</summary>
        public static Sample ReadSample(float[] fm, float[] fa, float[] fs, string frame, int layouts)
        {
            var s = new Sample { layout = -1 };
            if (fm == null || fm.Length < 4) return s;
            int at = (int)fm[0];
            if (at < 0 || at >= layouts) return s;
            s.layout = at;
            s.middle = new Vector3(fm[1], fm[2], fm[3]);
            if (fa != null && fa.Length > 0) s.yaw = fa[0];
            if (fa != null && fa.Length > 1) s.phase = (int)fa[1];
            s.size = fs != null && fs.Length > 0 ? fs[0] : frame != null && frame.Contains("\"fs\"") ? 0f : 1f;
            return s;
        }
    }
}
