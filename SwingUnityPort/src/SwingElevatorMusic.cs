using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    ///     Elevator cue for the lift shafts (Music/elevator_music). It swells up while the player is
    ///     inside an apartment-building lift and fades once they step back out. While the custom
    ///     character editor is open, the rest of the audio is paused and this cue plays quietly.
    ///     It is spawned at boot, menu-style.
    /// </summary>
    public sealed class SwingElevatorMusic : MonoBehaviour
    {
        private const float LiftLevel = 0.50f;       // shaft cue — clearly audible
        private const float EditorLevel = 0.30f;     // custom-character level while the editor is open
        private const float FadeIn = 0.4f;           // ~0.4s in
        private const float FadeOut = 1.2f;          // the world's back — mustn't cut

        private AudioSource _src;
        private SwingPlayerMotor _motor;
        private bool _hushed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Avoids a second instance if one is already in the scene.
            if (FindFirstObjectByType<SwingElevatorMusic>() != null) return;
            var host = new GameObject("~SwingElevatorMusic");
            host.AddComponent<SwingElevatorMusic>();
        }

        private void Start()
        {
            var clip = Resources.Load<AudioClip>("Music/elevator_music");
            if (clip == null) { Debug.Log("[SWING] elevator music · no clip at Resources/Music/elevator_music"); enabled = false; return; }

            _src = gameObject.AddComponent<AudioSource>();
            _src.priority = 16;
            _src.clip = clip;
            _src.loop = true;
            _src.playOnAwake = false;
            _src.spatialBlend = 0f;
            _src.volume = 0f;
            // Lets the cue keep playing while AudioListener.pause silences everything else for the
            // editor.
            _src.ignoreListenerPause = true;
        }

        private void Update()
        {
            if (_src == null) return;
            // The motor may not exist yet, so the lookup is retried each frame.
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();

            bool inLift = false;
            if (_motor != null && !SwingHomeScreen.HudSuppressed)
            {
                var p = _motor.transform.position;
                foreach (var lift in SwingApartmentLift.All)
                    if (lift != null && lift.Holds(p)) { inLift = true; break; }
            }

            bool editor = SwingCharacterEditor.Active;
            // Toggles only on change, so the pause flag is written once per open or close, not
            // every frame.
            if (editor != _hushed) { _hushed = editor; AudioListener.pause = editor; }  // everything else pauses while the editor is open

            // The lift level wins over the editor level.
            float target = inLift ? LiftLevel : (editor ? EditorLevel : 0f);
            float rate = target > _src.volume ? FadeIn : FadeOut;
            // Speed is 0.5 / rate volume per second, so a full 0 to 0.5 swing takes exactly FadeIn
            // (0.4s) or FadeOut (1.2s). Unscaled time keeps fades running while the game is
            // time-paused.
            _src.volume = Mathf.MoveTowards(_src.volume, target, Time.unscaledDeltaTime / rate * Mathf.Max(0.5f, 0.01f));

            // Resumes from the paused position instead of restarting. Pauses only once the fade
            // has reached near silence.
            if (target > 0f && !_src.isPlaying) { if (_src.time > 0f) _src.UnPause(); else _src.Play(); }
            else if (target <= 0f && _src.isPlaying && _src.volume <= 0.001f) _src.Pause();
        }
    }
}
