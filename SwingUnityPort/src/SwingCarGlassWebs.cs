using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The crack webs of one car pane. Each web is laid just in front of the pane under the
    /// pane's parent; this keeps every web on its pane as the pane moves (a door swinging, a
    /// window winding down) and shows it only while the pane itself shows.
    /// </summary>
    public sealed class SwingCarGlassWebs : MonoBehaviour
    {
        private sealed class Web
        {
            public Renderer r;
            public Vector3 normal;   // the pane's outward normal, in the pane's frame
            public float offset;     // how far in front of the pane's centre plane the web sits
            public Vector3 at;       // the web's position in the pane's frame
            public Quaternion turn;  // the web's rotation in the pane's frame
        }

        private readonly List<Web> _webs = new List<Web>(8);
        private Renderer _pane;

        /// <summary>Takes a web the pane has just laid, with the pane-frame normal and offset it was laid at.</summary>
        public void Add(Renderer web, Vector3 localNormal, float offset)
        {
            if (web == null) return;
            Transform w = web.transform;
            _webs.Add(new Web
            {
                r = web,
                normal = localNormal,
                offset = offset,
                at = transform.InverseTransformPoint(w.position),
                turn = Quaternion.Inverse(transform.rotation) * w.rotation
            });
        }

        private void LateUpdate()
        {
            if (_pane == null) _pane = GetComponent<Renderer>();
            bool shown = _pane != null && _pane.enabled && gameObject.activeInHierarchy;
            for (int i = _webs.Count - 1; i >= 0; i--)
            {
                Web w = _webs[i];
                // A web the pane has cleared away is dropped.
                if (w.r == null) { _webs.RemoveAt(i); continue; }
                w.r.enabled = shown;
                if (!shown) continue;
                Transform t = w.r.transform;
                t.SetPositionAndRotation(transform.TransformPoint(w.at), transform.rotation * w.turn);
            }
        }

        private void OnDisable()
        {
            for (int i = 0; i < _webs.Count; i++)
                if (_webs[i].r != null) _webs[i].r.enabled = false;
        }
    }
}
