using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The members of SwingBreakable that its pieces and callers use and no piece declared: the
    /// hit kinds Hit hands off to (whole foliage, leafy parts, screens, metal, odd meshes,
    /// appliances) and the shared bookkeeping of fallen debris and blood.
    /// </summary>
    public sealed partial class SwingBreakable : MonoBehaviour
    {
        // Most blood drops kept at once; the oldest go first. Not readable off the code: chosen.
        private const int MaxBlood = 600;

        /// <summary>Marks with the toughness its world size and stuff give.</summary>
        public static SwingBreakable Mark(Transform t, Material material, Stuff stuff)
        {
            if (t == null) return null;
            return Mark(t, material, stuff, Toughness(Abs(t.lossyScale), stuff));
        }

        /// <summary>A plain green leaf material for leaves whose source has none.</summary>
        private static Material AnyLeaf()
        {
            if (_anyLeaf == null)
                _anyLeaf = new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"))
                {
                    name = "AnyLeaf",
                    color = new Color(0.22f, 0.42f, 0.16f)
                };
            return _anyLeaf;
        }

        /// <summary>
        /// A whole foliage piece struck: leaves fly, the crown thins, and once stripped bare the
        /// piece comes loose.
        /// </summary>
        private void Shed(Vector3 at, Vector3 d, float force)
        {
            Material mat = _material != null ? _material : AnyLeaf();
            ShedLeaves(at, (-d * 0.4f + Vector3.up * 0.6f).normalized,
                Mathf.Clamp(Mathf.RoundToInt(4f + force * 3f), 4, 12), mat, 0.15f);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Foliage, 0.7f);
            _stripped = Mathf.Clamp01(_stripped + force / Mathf.Max(1f, toughness * 3f));
            transform.localScale *= 1f - 0.08f * Mathf.Clamp(force, 0.5f, 2.5f);
            if (_stripped >= 1f) ComeLoose(d, Mathf.Clamp(force, 0.4f, 2.5f));
        }

        /// <summary>A leafy part of a larger piece: it sheds and shrinks, and goes when small.</summary>
        private void ShedPart(int index, Vector3 at, Vector3 d, float force)
        {
            Part part = _parts[index];
            Material mat = MaterialOf(part);
            if (mat == null) mat = AnyLeaf();
            ShedLeaves(at, (-d * 0.4f + Vector3.up * 0.6f).normalized,
                Mathf.Clamp(Mathf.RoundToInt(3f + force * 3f), 3, 12), mat, 0.12f);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Foliage, 0.7f);
            Vector3 s = Abs(part.t.lossyScale);
            if (Mathf.Max(s.x, Mathf.Max(s.y, s.z)) < 0.16f)
            {
                ShedLeaves(part.t.position, Vector3.up, 10, mat, 0.15f);
                Retire(index);
                if (_alive <= 0 && !_gone) Finish(at, d, force, 0);
                return;
            }
            part.t.localScale *= 1f - 0.12f * Mathf.Clamp(force, 0.5f, 2.5f);
        }

        /// <summary>
        /// A screen part: each blow crazes it, and a blow that wears it through knocks the panel
        /// out in small dark chips.
        /// </summary>
        private void ScreenHit(int index, Vector3 at, Vector3 d, float force)
        {
            Part part = _parts[index];
            part.wear += force / Mathf.Max(0.5f, Toughness(BoundsOf(part).size, Stuff.Screen));
            Chips(at, d, 2 + Mathf.Min(4, Mathf.RoundToInt(force * 2f)), MaterialOf(part), Stuff.Screen, 0.02f, 0.06f);
            SwingSfx.BulletImpact(at, SwingSfx.Surface.Glass, part.wear >= 1f ? 1f : 0.5f);
            if (part.wear < 1f) return;
            Chips(BoundsOf(part).center, d, 8, MaterialOf(part), Stuff.Screen, 0.03f, 0.1f);
            Retire(index);
            if (_alive <= 0 && !_gone) Finish(at, d, force, 0);
            else Settle();
        }

        /// <summary>
        /// A part of a metal piece: blows dent it, and once worn past its toughness it is torn
        /// off as a body thrown along the blow.
        /// </summary>
        private void MetalHit(int index, Vector3 at, Vector3 d, float force)
        {
            Part part = _parts[index];
            part.dented = true;
            part.wear += force / Mathf.Max(0.5f, toughness);
            Sound(at, part.wear >= 1f);
            SwingProp.Shove(at, Vector3.up * 0.02f, 0.9f, 0.04f);
            if (part.wear < 1f)
            {
                Stress(at, force * 0.5f);
                return;
            }
            var one = new List<int>(1) { index };
            WeldParts(one, d * Mathf.Clamp(force, 0.5f, 3f) + Vector3.up * 0.3f, Random.insideUnitSphere * 3f);
            if (_alive <= 0 && !_gone) Finish(at, d, force, 0);
            else Settle();
        }

        /// <summary>
        /// A part whose mesh is not a box and so cannot be bitten: it takes wear, and bursts into
        /// chips once the wear passes its toughness.
        /// </summary>
        private void Burst(int index, Vector3 at, Vector3 d, float force)
        {
            Part part = _parts[index];
            Bounds b = BoundsOf(part);
            part.wear += force / Mathf.Max(0.5f, Toughness(b.size, StuffOf(part)));
            Splinters(at, d, 2, MaterialOf(part));
            if (part.wear < 1f)
            {
                Sound(at, false);
                Stress(at, force * 0.5f);
                return;
            }
            int chips = Mathf.Clamp(Mathf.RoundToInt(b.size.magnitude * 12f), 4, 16);
            Chips(b.center, d, chips, MaterialOf(part), StuffOf(part), 0.05f, Mathf.Max(0.08f, b.size.magnitude * 0.3f));
            Sound(at, true);
            Retire(index);
            if (_alive <= 0 && !_gone)
            {
                Finish(at, d, force, 0);
                return;
            }
            Stress(at, force);
            Settle();
        }

        /// <summary>
        /// An appliance: blows dent and rock it; once its damage reaches its toughness it is torn
        /// loose whole, and a far harder beating breaks it apart.
        /// </summary>
        private void Batter(Vector3 at, Vector3 d, float force)
        {
            _damage += force;
            Sound(at, false);
            Splinters(at, d, 1, _material);
            SwingProp.Shove(at, Vector3.up * 0.02f, 0.9f, 0.04f);
            if (_damage >= toughness * 3f)
            {
                Finish(PieceBounds().center, d, force, 6);
                return;
            }
            if (_damage >= toughness && !_loose)
            {
                var flat = new Vector3(d.x, 0f, d.z);
                if (flat.sqrMagnitude < 0.0001f) flat = RandomFlat();
                Topple(flat.normalized, Mathf.Clamp(force * 0.5f, 0.4f, 2.5f));
            }
        }

        /// <summary>
        /// Retires a batch of the oldest debris that lies farthest from the camera, keeping the
        /// newest pieces, so the queue has room before the cap forces out the very oldest.
        /// </summary>
        private static void Retire()
        {
            int count = _debris.Count;
            if (count <= KeepNewest) return;
            if (_keptBuf == null || _keptBuf.Length < count)
            {
                _keptBuf = new GameObject[count];
                _keptScore = new float[count];
                _keptSort = new float[count];
            }
            _debris.CopyTo(_keptBuf, 0);
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            int old = count - KeepNewest;
            for (int i = 0; i < old; i++)
            {
                GameObject go = _keptBuf[i];
                // Gone pieces score highest, then distance, with age as a tie-break.
                _keptScore[i] = go == null ? float.MaxValue : (go.transform.position - eye).sqrMagnitude + (old - i);
                _keptSort[i] = _keptScore[i];
            }
            System.Array.Sort(_keptSort, 0, old);
            int batch = Mathf.Min(RetireBatch, old);
            float cut = _keptSort[old - batch];
            _debris.Clear();
            int removed = 0;
            for (int i = 0; i < count; i++)
            {
                GameObject go = _keptBuf[i];
                if (i < old && removed < batch && _keptScore[i] >= cut)
                {
                    removed++;
                    if (go != null)
                    {
                        SwingReplay.Ghost(go);
                        Destroy(go);
                    }
                }
                else if (go != null) _debris.Enqueue(go);
                _keptBuf[i] = null;
            }
            _retired += removed;
        }

        /// <summary>
        /// Puts a new piece of debris on the fallen ring that SweepFallen walks, and makes sure a
        /// scene object runs the sweep.
        /// </summary>
        private static void Fallen(GameObject go)
        {
            if (go == null) return;
            _fallen[_fallenHead] = go.transform;
            _fallenHead = (_fallenHead + 1) % _fallen.Length;
            if (_floor == null)
                _floor = new GameObject("SwingDebrisFloor").AddComponent<SwingDebrisFloor>();
        }

        /// <summary>
        /// Checks a few fallen pieces a frame and removes those that dropped below the floor or
        /// are lost under the ground.
        /// </summary>
        internal static void SweepFallen()
        {
            for (int n = 0; n < FloorChecks; n++)
            {
                int i = _fallenSweep;
                _fallenSweep = (_fallenSweep + 1) % _fallen.Length;
                Transform t = _fallen[i];
                if (t == null)
                {
                    _fallen[i] = null;
                    continue;
                }
                Rigidbody rb = t.GetComponent<Rigidbody>();
                bool gone = t.position.y < FloorY
                            || rb != null && rb.linearVelocity.y < -0.5f && Lost(rb);
                if (!gone) continue;
                _fallen[i] = null;
                SwingReplay.Ghost(t.gameObject);
                Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// Whether a body has fallen through the ground: solid lies above it within LostDepth and
        /// nothing lies below it to land on.
        /// </summary>
        internal static bool Lost(Rigidbody rb)
        {
            if (rb == null) return false;
            Vector3 at = rb.position;
            int n = Physics.RaycastNonAlloc(at, Vector3.up, _lostHits, LostDepth, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            bool roofed = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = _lostHits[i].collider;
                if (c == null || c.attachedRigidbody == rb || c.GetComponentInParent<SwingDebris>() != null) continue;
                roofed = true;
                break;
            }
            if (!roofed) return false;
            n = Physics.RaycastNonAlloc(at, Vector3.down, _lostHits, LostDepth, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = _lostHits[i].collider;
                if (c == null || c.attachedRigidbody == rb || c.GetComponentInParent<SwingDebris>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>Removes every piece of debris and blood kept so far; returns how many went.</summary>
        public static int ClearDebris()
        {
            int cleared = 0;
            while (_debris.Count > 0)
            {
                GameObject go = _debris.Dequeue();
                if (go != null) { Destroy(go); cleared++; }
            }
            while (_bloodKept.Count > 0)
            {
                GameObject go = _bloodKept.Dequeue();
                if (go != null) { Destroy(go); cleared++; }
            }
            System.Array.Clear(_fallen, 0, _fallen.Length);
            _fallenHead = 0;
            _fallenSweep = 0;
            return cleared;
        }

        /// <summary>Keeps a blood drop, letting the oldest go past the cap.</summary>
        private static void KeepBlood(GameObject go)
        {
            while (_bloodKept.Count >= MaxBlood)
            {
                GameObject old = _bloodKept.Dequeue();
                if (old != null) Destroy(old);
            }
            _bloodKept.Enqueue(go);
            Fallen(go);
        }

        /// <summary>Moves every standing breakable that inside says is in a moved space (a car
        /// shifted along its track) by step, in metres, so it stays where it stood in it.</summary>
        public static void Carry(System.Func<Vector3, bool> inside, Vector3 step)
        {
            for (int i = 0; i < _live.Count; i++)
            {
                SwingBreakable b = _live[i];
                if (b != null && inside(b.transform.position)) b.transform.position += step;
            }
        }
    }
}
