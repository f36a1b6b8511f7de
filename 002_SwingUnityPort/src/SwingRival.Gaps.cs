// Missing members of SwingRival, written from their callers.
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingRival : MonoBehaviour
    {
        /// <summary>Takes a cat already standing in the street as his giant form: it is out at
        /// once (no grow), shootable, and hunts him like a cat he grew himself.</summary>
        void AdoptCat(SwingBigCat cat)
        {
            if (cat == null) return;
            _cat = cat;
            _cat.shootable = true;
            _cat.holds = 100000;
            _catHolds = _cat.holds;
            _cat.LookAt(() => Him + Vector3.up);
            _giantLen = SwingBigCat.LengthOf(cat.kind) * Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f);
            _catSmr = _cat.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _cat.Show(true);
            _giant = Giant.Out;
            _gT = 0f;
            _between = false;
        }

        /// <summary>The giant wolf hunting him: close in, then snap when his head is near
        /// (at most one snap per 2.2 s, sooner on harder settings).</summary>
        private void HuntAsWolf(float dt, string aside)
        {
            if (FormWounds()) return;
            if (_wolf == null) return;
            if (RiddenWolf(dt)) return;
            float now = Time.time;
            pos = _wolf.Feet * U;
            Vector3 him = Him;
            Vector3 own = _wolf.Feet;
            float d = Flat(him - own);
            bool reach = Mathf.Abs(him.y - own.y) < 0.5f * _giantLen && !SwingSwim.Wet;
            if (!_wolf.Leaping && FormOver(aside, reach, d, dt)) return;
            if (_wolf.Leaping) return;
            if (reach && Vector3.Distance(_wolf.HeadAt, him) < 0.75f * _giantLen && now >= _pounceAt)
            {
                _wolf.StrikeAt(true, him);
                _wolf.Bite();
                _wolf.Say("snap");
                _pounceAt = now + 2.2f / Hard;
                return;
            }
            // Within 1.5 m the wolf stays where it is rather than walking into him.
            if (d > 1.5f)
                _wolf.Walk(new Vector3(him.x, Ground(him, own.y + 2f), him.z), 9f);
        }
    }
}
