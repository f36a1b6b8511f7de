/*
 * Pairs each car-glass pane with a light and turns both off when the pane is broken or destroyed,
 * logging how many lamps are dark and asking SwingFarRepair to call Mend later. While a pane is
 * intact, its light and glow follow SwingBlackout, dark inside a live blackout and lit otherwise.
 * Bind must run first to fill the parallel lists. Update disables the component once every pane is
 * out, and Mend or MendAll turn it back on.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed class SwingRangeLamps : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists indexed by slot and filled together in Bind; _seen marks a slot already
        /// handled as broken, _dark one turned off by blackout.
        /// </summary>
        private readonly List<SwingCarGlass> _glass = new List<SwingCarGlass>(32);
        private readonly List<Light> _light = new List<Light>(32);
        private readonly List<Renderer> _glow = new List<Renderer>(32);
        private readonly List<Transform> _at = new List<Transform>(32);
        private readonly List<bool> _seen = new List<bool>(32);
        private readonly List<bool> _dark = new List<bool>(32);
        /// <summary>
        /// _out counts slots marked broken; _lamps counts slots with a non-null light.
        /// </summary>
        private int _out, _lamps;

        private void OnDestroy()
        {
            SwingFarRepair.Forget(this);
        }

        public void Bind(List<SwingCarGlass> glass, List<Light> light)
        {
            // Drops pending repairs from an earlier binding before the slots are cleared.
            SwingFarRepair.Forget(this);
            _glass.Clear(); _light.Clear(); _glow.Clear();
            _at.Clear(); _seen.Clear(); _dark.Clear();
            _out = 0; _lamps = 0;
            // Entries beyond the shorter list are ignored.
            for (int i = 0; i < glass.Count && i < light.Count; i++)
            {
                SwingCarGlass g = glass[i];
                _glass.Add(g);
                _light.Add(light[i]);
                _glow.Add(g != null ? g.GetComponent<Renderer>() : null);
                // Position used for the blackout test: the light's transform, else the pane's,
                // else this object's.
                _at.Add(light[i] != null ? light[i].transform : g != null ? g.transform : transform);
                _seen.Add(false);
                _dark.Add(false);
                if (light[i] != null) _lamps++;
            }
            enabled = _glass.Count > 0;
        }

        private void Update()
        {
            bool blackout = SwingBlackout.AnyLive();
            for (int k = 0; k < _glass.Count; k++)
            {
                Light lamp = _light[k];
                SwingCarGlass pane = _glass[k];
                if (!_seen[k])
                {
                    if (pane == null || pane.Broken)
                    {
                        _seen[k] = true;
                        _out++;
                        if (pane != null)
                        {
                            int slot = k;
                            // The for-loop variable k is shared across iterations, so the callback
                            // captures the copy in slot.
                            SwingFarRepair.Later(this, k, pane.transform.position, () => Mend(slot, pane));
                        }
                        if (lamp != null)
                        {
                            lamp.enabled = false;
                            int dark = 0;
                            // Counts broken slots that have a light, for the log.
                            for (int m = 0; m < _light.Count; m++)
                                if (_light[m] != null && _seen[m]) dark++;
                            Debug.Log(string.Format(
                                "[SWING] gun range · a lamp shot out ({0} of {1} dark)",
                                dark, _lamps));
                        }
                        continue;
                    }
                    // State changes only when the wanted darkness differs, so Glow and the light
                    // are not set every frame.
                    bool should = blackout && _at[k] != null && SwingBlackout.Inside(_at[k].position);
                    if (should != _dark[k])
                    {
                        _dark[k] = should;
                        SwingBlackout.Glow(_glow[k], !should);
                        if (lamp != null) lamp.enabled = !should;
                    }
                }
            }
            // Once every slot is broken, Update stops, so blackout changes are ignored until a
            // mend turns it back on.
            if (_out >= _glass.Count) enabled = false;
        }

        private void Mend(int i, SwingCarGlass g)
        {
            // Ignores a destroyed component, a bad index, a slot now holding a different pane, or
            // a slot not marked broken.
            if (this == null || i < 0 || i >= _glass.Count || _glass[i] != g) return;
            if (!_seen[i]) return;
            if (g != null) g.Mend();
            _seen[i] = false;
            _out--;
            _dark[i] = false;
            SwingBlackout.Glow(_glow[i], true);
            if (_light[i] != null) _light[i].enabled = true;
            enabled = true;
        }

        public static void MendAll()
        {
            // Forgets each row's pending repairs, then mends its broken slots at once.
            foreach (SwingRangeLamps row in FindObjectsByType<SwingRangeLamps>(FindObjectsSortMode.None))
            {
                SwingFarRepair.Forget(row);
                for (int i = 0; i < row._glass.Count; i++)
                    if (row._seen[i]) row.Mend(i, row._glass[i]);
            }
        }
    }
}
