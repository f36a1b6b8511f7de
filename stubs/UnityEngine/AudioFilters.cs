// Stand-in for the Unity engine (not Unity): the audio filter components the game adds; they hold their settings and change no sound.
namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        Off,
        Generic,
        PaddedCell,
        Room,
        Bathroom,
        Livingroom,
        Stoneroom,
        Auditorium,
        Concerthall,
        Cave,
        Arena,
        Hangar,
        CarpetedHallway,
        Hallway,
        StoneCorridor,
        Alley,
        Forest,
        City,
        Mountains,
        Quarry,
        Plain,
        ParkingLot,
        SewerPipe,
        Underwater,
        Drugged,
        Dizzy,
        Psychotic,
        User
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public sealed class AudioChorusFilter : Behaviour
    {
        public float dryMix = 0.5f;
        public float wetMix1 = 0.5f;
        public float wetMix2 = 0.5f;
        public float wetMix3 = 0.5f;
        public float delay = 40f;
        public float rate = 0.8f;
        public float depth = 0.03f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        /// <summary>
        /// Setting reverbPreset here changes only this field, whereas in Unity choosing a preset
        /// also sets the level, delay and decay fields below to that preset's values.
        /// </summary>
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
        public float dryLevel;
        public float room;
        public float roomHF;
        public float roomLF;
        public float decayTime = 1f;
        public float decayHFRatio = 0.5f;
        public float reflectionsLevel = -10000f;
        public float reflectionsDelay;
        public float reverbLevel;
        public float reverbDelay = 0.04f;
        public float hfReference = 5000f;
        public float lfReference = 250f;
        public float diffusion = 100f;
        public float density = 100f;
    }
}
