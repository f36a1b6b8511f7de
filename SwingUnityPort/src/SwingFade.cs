/*
 * Combines fade requests from several owners into one black overlay. Each owner calls Set on every
 * frame it wants a fade. A request counts while its stamp is from this frame or the previous one,
 * and the highest alpha among live requests wins. Paint draws the overlay for one of two layers,
 * chosen by the total flag. On the total layer it also shows a LOADING caption once a loading
 * request has held the screen fully black for 0.6 seconds.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    // SwingFade — one fade every display honours. Owners ask for an alpha each
    // frame; the strongest live ask wins.
    public static class SwingFade
    {
        // A owner is forgotten the frame it stops asking.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Resets every slot and the black timer at subsystem registration, so requests do not
            // carry over when play mode starts without a domain reload.
            for (int i = 0; i < _asks.Length; i++) _asks[i] = new Ask();
            _blackSince = -1f;
        }

        /// <summary>
        /// Counts live asks from both the total and the non-total layer, unlike Paint.
        /// </summary>
        public static float Alpha
        {
            get
            {
                float max = 0f;
                int now = Time.frameCount;
                for (int i = 0; i < _asks.Length; i++)
                    if (_asks[i].stamp >= now - 1 && _asks[i].owner != null) max = Mathf.Max(max, _asks[i].alpha);
                return max;
            }
        }

        public static void Set(string owner, float alpha, bool total = false, bool loading = false)
        {
            if (owner == null) return;
            int now = Time.frameCount;
            int slot = -1;
            // Prefers the owner's own slot even when a stale or empty slot comes earlier; owners
            // are matched by string value.
            for (int i = 0; i < _asks.Length; i++)
            {
                if (_asks[i].owner == owner) { slot = i; break; }
                if (slot < 0 && (_asks[i].owner == null || _asks[i].stamp < now - 1)) slot = i;
            }
            // When all eight slots are held by other live owners, slot 0 is overwritten and its
            // owner's ask is gone until that owner calls again.
            if (slot < 0) slot = 0;
            _asks[slot] = new Ask {
                owner = owner, alpha = Mathf.Clamp01(alpha), total = total, loading = loading, stamp = now };
        }

        internal static void Paint(bool total)
        {
            float max = 0f;
            bool loadingBlack = false;
            int now = Time.frameCount;
            for (int i = 0; i < _asks.Length; i++)
            {
                if (_asks[i].owner == null || _asks[i].stamp < now - 1 || _asks[i].total != total) continue;
                max = Mathf.Max(max, _asks[i].alpha);
                // Only a loading ask at full black (alpha 0.999 or more) can start the caption.
                if (_asks[i].loading && _asks[i].alpha >= 0.999f)
                    loadingBlack = true;
            }
            if (max > 0.003f) {
                SwingInk.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, max));
            }
            if (total)
            {
                bool isLoading = loadingBlack;
                if (!isLoading) {
                    // This second scan ignores the total flag, so a full-black loading ask on the
                    // other layer also brings up the caption on this pass.
                    for (int i = 0; i < _asks.Length; i++) {
                        if (_asks[i].owner != null && _asks[i].stamp >= now - 1 &&
                            _asks[i].loading && _asks[i].alpha >= 0.999f)
                            isLoading = true;
                    }
                }
                // Any frame without a full-black loading ask resets the timer, so the 0.6 s hold
                // restarts from zero.
                if (!isLoading) { _blackSince = -1f; return; }
                float tNow = Time.unscaledTime;
                if (_blackSince < 0f) _blackSince = tNow;
                // Hold the total black 0.6s before the caption fades in.
                const float hold = 0.6f;
                const float fadeIn = 0.12f;
                // For example, black since 10.0 s with now at 10.66 s gives (0.66 - 0.6) / 0.12 =
                // 0.5, a half-faded caption; full opacity comes at 10.72 s.
                float wrapT = Mathf.Clamp01((tNow - _blackSince - hold) / fadeIn);
                if (wrapT <= 0f) return;
                SwingBox.Caption(
                    new Vector2(Screen.width - SwingHud.Margin, Screen.height - SwingHud.Margin),
                    TextAnchor.LowerRight,
                    "LOADING",
                    27f, SwingUI.White, wrapT, false);
            }
        }

        /// <summary>
        /// Eight slots cap how many owners can hold a fade at once.
        /// </summary>
        private static readonly Ask[] _asks = new Ask[8];
        private static float _blackSince = -1f;
        private struct Ask { public string owner; public float alpha; public bool total, loading; public int stamp; }
    }
}
