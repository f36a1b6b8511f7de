using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>Holds the city quiet during story chapters. While the story guide marks a chapter quiet,
    /// the rival stays off. The opponent director's enemies also stay off, unless the army is active.
    /// Outside quiet chapters a story game turns enemies on. Ending the story puts the player's own
    /// enemy setting back, and so does the end of an army outside a story.</summary>
    public sealed class SwingStoryQuiet : MonoBehaviour
    {
        const string EnemiesPref = "swingCfg.world.enemies";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Returns early so that loading another scene never adds a second keeper; the one from
            // DontDestroyOnLoad survives.
            if (FindFirstObjectByType<SwingStoryQuiet>() != null) return;
            var go = new GameObject("SwingStoryQuiet");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingStoryQuiet>();
        }

        SwingOpponentDirector _dir;
        SwingRival _rival;
        bool _enemiesWas = true;                 // the director's own switch, while the story holds it
        bool _rivalWas = true;
        bool _applied;
        bool _story;                             // the switch belongs to a story game while this holds
        bool _armyWas;                           // last frame's army state
        bool _saidOn;                            // said once this game: enemies are on for the story's fights
        float _lookedAt = -10f;

        bool HisEnemies
        {
            get
            {
                if (!PlayerPrefs.HasKey(EnemiesPref)) return _enemiesWas;
                return PlayerPrefs.GetFloat(EnemiesPref) > 0.5f;
            }
        }

        void Update()
        {
            if (_dir == null || _rival == null)
            {
                // Searches at most once a second while either object is missing, because finding
                // objects by type scans the scene.
                if (Time.unscaledTime - _lookedAt > 1f)
                {
                    _lookedAt = Time.unscaledTime;
                    if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
                    if (_rival == null) _rival = FindFirstObjectByType<SwingRival>();
                }
            }

            bool story = SwingSaveGame.InStory;
            bool quiet = SwingStoryGuide.CityQuiet;
            bool army = SwingArmy.Active;

            // _applied makes entering and leaving a quiet chapter act once per edge, not every
            // frame.
            if (quiet && !_applied)
            {
                _applied = true;
                // The rival's state is saved only on entering a quiet stretch, so the restore
                // below puts back what the player had before it.
                if (_rival != null) _rivalWas = _rival.rivalEnabled;
                SwingWanted.Forget();                // sins from a sandbox pass don't chase a quiet story
                Debug.Log("[SWING] story · the city is quiet: no crooks, crews, rival or stars until the fighting starts");
            }
            else if (!quiet && _applied)
            {
                _applied = false;
                if (_rival != null) _rival.rivalEnabled = _rivalWas;
                Debug.Log("[SWING] story · the city's trouble is back" + (story ? " · enemies ON for the story's fighting" : ""));
            }
            // Every applied frame holds the rival off.
            if (_applied && _rival != null && _rival.rivalEnabled) _rival.rivalEnabled = false;

            if (_dir != null)
            {
                // The switch belongs to a story game while a story plays, and is his again when it ends.
                if (story && !_story)
                {
                    _story = true;
                    _saidOn = false;
                    // Captured once per story start, so HisEnemies still has a fallback when the
                    // player never saved an enemy setting.
                    _enemiesWas = _dir.enemiesEnabled;
                }
                else if (!story && _story)
                {
                    _story = false;
                    // HisEnemies reads the saved setting; with no saved key it falls back to the
                    // value captured when the story began.
                    _dir.enemiesEnabled = HisEnemies;      // ending the story: his choice, put back
                    Debug.Log("[SWING] story · no longer a story game: enemies " + (_dir.enemiesEnabled ? "ON" : "OFF") + " again, as he set them");
                }
                else if (!story && _armyWas && !army)
                {
                    // The army just ended, and the switch went off with it: his choice, put back.
                    _dir.enemiesEnabled = HisEnemies;
                }

                if (_story)
                {
                    if (quiet)
                    {
                        // An active army keeps the director's enemies on even in a quiet chapter;
                        // they are switched off again once it ends.
                        if (!army && _dir.enemiesEnabled) _dir.enemiesEnabled = false;
                    }
                    else
                    {
                        if (!_dir.enemiesEnabled)          // the city-side fights are the whole point of it
                        {
                            _dir.enemiesEnabled = true;
                            // Logged at most once per story game, and only when the saved setting
                            // is off, so the player learns why enemies appear.
                            if (!_saidOn && !HisEnemies)
                            {
                                _saidOn = true;
                                Debug.Log("[SWING] story · enemies are OFF in his settings: on while the story's fighting is on (sandbox keeps his OFF)");
                            }
                        }
                    }
                }
            }

            // Updated last so the army-end check above compares against the previous frame.
            _armyWas = army;
        }
    }
}
