// Stand-in for the Unity engine (not Unity): Unity.Profiling recorders and markers. Counters the stand-in measures read real numbers; the rest read 0.
using System;
using System.Collections.Generic;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace Unity.Profiling
{
    /// <summary>
    /// Imitates Unity's profiling recorders. Each ProfilerRecorder holds a State with a counter
    /// name and a running flag, and that State is shared by every copy of the recorder. LastValue
    /// asks ProfilerRecorderHandle.StandInValue for a number only while the recorder is running.
    /// Handles are indexes into a static list of known counter names. StandInGet adds any name it
    /// has not seen before to that list, so asking for a name always gives a usable handle.
    /// </summary>
    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4,
        FrequencyHz = 5
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame
    }

    public readonly struct ProfilerCategory
    {
        private readonly ushort _id;

        internal ProfilerCategory(ushort id)
        {
            _id = id;
        }

        public static ProfilerCategory Render
        {
            get { return new ProfilerCategory(0); }
        }

        public static ProfilerCategory Scripts
        {
            get { return new ProfilerCategory(1); }
        }

        public static ProfilerCategory Memory
        {
            get { return new ProfilerCategory(12); }
        }
    }

    public struct ProfilerRecorder : IDisposable
    {
        // Shared by every copy of one recorder, as a handle would be.
        private sealed class State
        {
            public string name;
            public bool running;
        }

        private State _state;

        /// <summary>
        /// The capacity argument is ignored here, because no samples are stored; Unity sizes the
        /// recorder's sample buffer from it.
        /// </summary>
        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            _state = new State { name = ProfilerRecorderHandle.StandInName(statHandle) };
            if ((options & ProfilerRecorderOptions.StartImmediately) != 0)
            {
                _state.running = true;
            }
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            var handle = ProfilerRecorderHandle.StandInGet(statName, ProfilerMarkerDataUnit.Undefined);
            var r = new ProfilerRecorder(handle, capacity, options);
            r._state.running = true;
            return r;
        }

        public bool Valid
        {
            get { return _state != null; }
        }

        // The last finished frame's value of the counter.
        public long LastValue
        {
            get
            {
                if (_state == null)
                {
                    throw new InvalidOperationException("ProfilerRecorder is not valid");
                }
                return _state.running ? ProfilerRecorderHandle.StandInValue(_state.name) : 0L;
            }
        }

        public void Start()
        {
            if (_state != null)
            {
                _state.running = true;
            }
        }

        public void Dispose()
        {
            if (_state != null)
            {
                _state.running = false;
            }
            _state = null;
        }
    }

    public struct ProfilerMarker
    {
        private readonly string _name;

        public ProfilerMarker(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Returns a scope that records nothing. In Unity, Auto begins a sample that the scope's
        /// Dispose then ends.
        /// </summary>
        public AutoScope Auto()
        {
            return new AutoScope();
        }

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderDescription
    {
        public string Name { get; internal set; }

        public ProfilerMarkerDataUnit UnitType { get; internal set; }
    }

    public readonly struct ProfilerRecorderHandle
    {
        // Counters the stand-in knows by name: the built-in ones it measures and any a recorder asked for.
        private static readonly List<ProfilerRecorderDescription> Known = new List<ProfilerRecorderDescription>
        {
            new ProfilerRecorderDescription { Name = GcAllocInFrame, UnitType = ProfilerMarkerDataUnit.Bytes },
            new ProfilerRecorderDescription { Name = GcUsed, UnitType = ProfilerMarkerDataUnit.Bytes },
        };

        private const string GcAllocInFrame = "GC Allocated In Frame";
        private const string GcUsed = "GC Used Memory";

        private static int _allocFrame = -1;
        private static long _allocAtFrame;
        private static long _allocLastFrame;

        private readonly int _index;

        private ProfilerRecorderHandle(int index)
        {
            _index = index + 1;
        }

        public bool Valid
        {
            get { return _index > 0; }
        }

        /// <summary>
        /// Lists only the names in Known. Unity lists every counter and marker the engine has.
        /// </summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 0; i < Known.Count; i++)
            {
                outRecorderHandleList.Add(new ProfilerRecorderHandle(i));
            }
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            int i = handle._index - 1;
            return i >= 0 && i < Known.Count ? Known[i] : default;
        }

        internal static ProfilerRecorderHandle StandInGet(string name, ProfilerMarkerDataUnit unit)
        {
            int i = Known.FindIndex(d => d.Name == name);
            if (i < 0)
            {
                Known.Add(new ProfilerRecorderDescription { Name = name, UnitType = unit });
                i = Known.Count - 1;
            }
            return new ProfilerRecorderHandle(i);
        }

        internal static string StandInName(ProfilerRecorderHandle handle)
        {
            return GetDescription(handle).Name;
        }

        // The engine's own numbers where it has them: managed allocation per frame and managed heap size.
        internal static long StandInValue(string name)
        {
            if (name == GcUsed)
            {
                return GC.GetTotalMemory(false);
            }
            if (name == GcAllocInFrame)
            {
                int frame = Time.frameCount;
                long total = GC.GetTotalAllocatedBytes(false);
                if (_allocFrame < 0)
                {
                    _allocFrame = frame;
                    _allocAtFrame = total;
                }
                else if (frame != _allocFrame)
                {
                    // Spread over the frames since the last reading, so each frame gets its share.
                    _allocLastFrame = (total - _allocAtFrame) / (frame - _allocFrame);
                    _allocFrame = frame;
                    _allocAtFrame = total;
                }
                return _allocLastFrame;
            }
            return 0L;
        }
    }
}
