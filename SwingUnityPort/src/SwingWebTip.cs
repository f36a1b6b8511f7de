using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The splayed head of a web line in flight: a few short strands fanned around the line's
    /// head, turned by a spin so every shot's head sits differently.
    /// </summary>
    public static class SwingWebTip
    {
        private const int Strands = 4;
        private const float Splay = 0.35f;

        /// <summary>Builds the strands under parent, hidden until posed.</summary>
        public static LineRenderer[] Make(Transform parent, Material mat, Color color)
        {
            var tip = new LineRenderer[Strands];
            for (int i = 0; i < Strands; i++)
            {
                var go = new GameObject("WebTip" + i);
                go.transform.SetParent(parent, false);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.material = mat;
                line.startColor = color;
                line.endColor = color;
                line.enabled = false;
                tip[i] = line;
            }
            return tip;
        }

        public static void Hide(LineRenderer[] tip)
        {
            if (tip == null) return;
            for (int i = 0; i < tip.Length; i++) if (tip[i]) tip[i].enabled = false;
        }

        /// <summary>Poses the strands at head, opening back along dir; open widens the splay (0 is
        /// the flying head), spin turns the fan about the line in degrees.</summary>
        public static void Pose(LineRenderer[] tip, Vector3 head, Vector3 dir, float width, float open, float spin)
        {
            if (tip == null) return;
            if (dir.sqrMagnitude < 1e-8f) { Hide(tip); return; }
            dir.Normalize();
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
            float len = Mathf.Max(0.05f, width * 6f);
            for (int i = 0; i < tip.Length; i++)
            {
                var line = tip[i];
                if (!line) continue;
                Vector3 around = Quaternion.AngleAxis(spin + i * 360f / tip.Length, dir) * side;
                Vector3 back = (-dir + around * (Splay + open)).normalized;
                line.widthMultiplier = width * 0.6f;
                line.SetPosition(0, head);
                line.SetPosition(1, head + back * len);
                line.enabled = true;
            }
        }
    }
}
