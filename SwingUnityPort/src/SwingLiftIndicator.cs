using UnityEngine;

namespace Swing.UnityPort
{
    /// The lift's floor read-out. Builder puts this on the panel TextMesh next to the
    /// panel's buttons: while the car travels it shows an arrow for the direction,
    /// and when it stops it shows the floor it stopped at. Per-stop labels match what
    /// each panel's button displays; pass null to show the arrows only.
    public sealed class SwingLiftIndicator : MonoBehaviour
    {
        SwingApartmentLift _lift;
        string[] _labels;
        string _last;
        TextMesh     _text;
        MeshRenderer _renderer;

        public void Configure(SwingApartmentLift lift, string[] labels, TextMesh text)
        {
            _lift   = lift;
            _labels = labels;
            _text   = text;
            _renderer = text != null ? text.GetComponent<MeshRenderer>() : null;
        }

        void Update()
        {
            if (_lift == null || _text == null) return;
            string t;
            // While moving, only the direction shows; the floor label appears once the car stops.
            if (_lift.IsMoving) t = _lift.IsGoingUp ? "▲" : "▼";
            else
            {
                int i = _lift.CurrentStopIndex;
                // A stop index outside the labels, or no labels, shows blank.
                t = (_labels != null && i >= 0 && i < _labels.Length) ? _labels[i] : "";
            }
            // Writes the TextMesh only on change, since setting text rebuilds its mesh.
            if (t != _last) { _last = t; _text.text = t; }
            // Runs every frame because the renderer's material can be swapped at any time, for
            // example by a lit or idle material.
            KeepOnAtlas();
        }

        // When the renderer carries a material other than the font's own, put the
        // font's glyph atlas onto it so the text still draws its glyphs.
        void KeepOnAtlas()
        {
            if (_renderer == null || _text.font == null) return;
            Material m = _renderer.sharedMaterial;
            Material f = _text.font.material;
            if (m == null || f == null || m == f) return;
            Texture atlas = f.mainTexture;
            // Copies only when different, leaving the material's other settings as they are.
            if (atlas != null && m.mainTexture != atlas) m.mainTexture = atlas;
        }
    }
}
