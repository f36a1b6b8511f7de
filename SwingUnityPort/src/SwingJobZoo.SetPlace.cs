using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        // ---- the set's frame and its place ----

        /// <summary>How far in from the zoo's street the set's origin stands, in metres (chosen:
        /// the set then runs from the street's edge to just short of the aquarium's plot).</summary>
        const float PlaceIn = 31f;

        /// <summary>How far south of the zoo's north edge the set's middle stands (chosen: clear
        /// of the shop and the aquarium, short of the north road).</summary>
        const float PlaceSouth = 40f;

        /// <summary>The set's facing (its +z, the way out to the street) as a yaw in degrees.</summary>
        float SetYaw { get { return Mathf.Atan2(_n.x, _n.z) * Mathf.Rad2Deg; } }

        /// <summary>World to the set's own frame; the inverse of W for the unit, orthogonal _r and _n.</summary>
        Vector3 L(Vector3 world)
        {
            Vector3 d = world - _o;
            return new Vector3(Vector3.Dot(d, _r), d.y, Vector3.Dot(d, _n));
        }

        /// <summary>The point dropped onto whatever stands under it, probed from 2 above the point.</summary>
        static Vector3 Ground(Vector3 p)
        {
            p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 2f) * U) / U;
            return p;
        }

        /// <summary>Waits for the zoo's ground, then stands the set inside its street, facing out.</summary>
        void StepPlace()
        {
            if (Time.unscaledTime < _placeRetry || _job == null) return;
            if (!SwingZooLand.Ready)
            {
                _placeRetry = Time.unscaledTime + 3f;
                return;
            }
            // The zoo's grid runs east from its street, so the way out (+z) is west.
            _n = Vector3.left;
            _r = Vector3.Cross(Vector3.up, _n);
            _o = SwingZooLand.W(PlaceIn, 0f, SwingZooLand.NorthV - PlaceSouth);
            _o = Ground(new Vector3(_o.x, 30f, _o.z));

            if (_set != null) Destroy(_set.gameObject);
            _set = new GameObject("The loading yard (the zoo)").transform;
            _set.SetParent(transform, false);
            _set.SetPositionAndRotation(_o, Quaternion.Euler(0f, SetYaw, 0f));
            if (_cloth == null) _cloth = SwingLairKit.Std("Zoo yard cloth", Color.grey, 0.15f);
            if (_clothTrim == null) _clothTrim = SwingLairKit.Std("Zoo yard cloth trim", Color.white, 0.15f);
            var wall = SwingLairKit.Std("Zoo yard house", new Color(0.55f, 0.52f, 0.46f), 0.1f);
            SwingLairKit.Span(_set, -HouseX, HouseX, 0f, HouseTop, HouseBack, HouseFront, wall, true, "The keepers' house");

            // The trucks leave through the gate and out along the street; a loose cat runs the
            // same way, then on past the street (both chosen from the set's corners).
            _wayOut.Clear();
            _wayOut.Add(W(0f, 0f, 20.5f));
            _wayOut.Add(W(0f, 0f, PlaceIn + 6f));
            _wayOut.Add(W(-40f, 0f, PlaceIn + 6f));
            _wayOut.Add(W(-120f, 0f, PlaceIn + 6f));
            _flee.Clear();
            _flee.Add(W(0f, 0f, HalfX + 4f));
            _flee.Add(W(0f, 0f, PlaceIn + 12f));
            _flee.Add(W(30f, 0f, PlaceIn + 40f));

            _job.ringAt = Ground(W(RingMarks[2]));
            _placed = true;
            _builtFor = SwingSignage.Built;
            Note($"placed at {_o:F1}, facing {SetYaw:0}");
        }

        /// <summary>Takes the set down so that StepPlace stands it again.</summary>
        void ForgetPlace()
        {
            _placed = false;
            _placeRetry = 0f;
            if (_set != null) Destroy(_set.gameObject);
            _set = null;
            _wayOut.Clear();
            _flee.Clear();
            if (_job != null) _job.ringAt = Vector3.zero;
        }

        /// <summary>Text in the built-in font, standing at local under `under`, tall metres high.</summary>
        void Label(Transform under, string text, Vector3 local, float yaw, float tall, Color ink)
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return;
            if (_textMat == null) _textMat = _font.material;
            var go = new GameObject(text + "~nomerge");
            go.transform.SetParent(under, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            tm.fontSize = 96;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // At font size 96 a character size of a tenth of tall gives letters tall high.
            tm.characterSize = tall * 0.1f;
            tm.color = ink;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _textMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
