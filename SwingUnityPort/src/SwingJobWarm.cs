/*
 * Spreads preloading over frames, doing at most one unit of work every Every seconds of unscaled
 * time. Each call of Step first warms the next registered character look. When the looks are done,
 * Step requests one sound resource asynchronously and polls it until it arrives. After both lists
 * are finished, the looks are warmed again once AgainAfter seconds have passed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingJobWarm
    {
        private const float Every = 0.25f;
        private const float AgainAfter = 20f;

        private readonly List<Func<SwingCharacterSkinData>> _looks = new List<Func<SwingCharacterSkinData>>(16);
        private readonly List<string> _paths = new List<string>(20);
        private readonly List<AudioClip> _clips = new List<AudioClip>(20);
        private ResourceRequest _reading;
        /// <summary>
        /// _look and _path are cursors into the lists; _path is never reset, so each sound is
        /// requested once, while _look goes back to 0.
        /// </summary>
        private int _look, _path;
        private float _at;

        public void Look(Func<SwingCharacterSkinData> look) { if (look != null) _looks.Add(look); }
        public void Sound(string resource) { if (!string.IsNullOrEmpty(resource)) _paths.Add(resource); }

        public void Step()
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the pacing running while the game is paused or slowed.
            if (now < _at) return;
            _at = now + Every;

            if (_look < _looks.Count)
            {
                // A failing look is logged and skipped, so the remaining looks are still warmed.
                try { SwingCharacterSkin.Warm(_looks[_look]()); }
                catch (Exception e) { Debug.LogException(e); }
                _look++;
                return;
            }

            if (_reading != null)
            {
                if (!_reading.isDone) return;
                var handed = _reading.asset as AudioClip;
                _reading = null;
                // Each loaded clip is kept in _clips, so its audio data stays referenced.
                if (handed != null) { handed.LoadAudioData(); _clips.Add(handed); }
                return;
            }

            if (_path < _paths.Count)
            {
                _reading = Resources.LoadAsync<AudioClip>(_paths[_path++]);
                return;
            }

            // Sounds registered later are picked up after this wait, once the looks have been
            // warmed again.
            _look = 0;
            _at = now + AgainAfter;
        }
    }
}
