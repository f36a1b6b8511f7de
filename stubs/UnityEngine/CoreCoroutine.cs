// Stand-in for the Unity engine (not Unity): coroutines and the things a coroutine can wait for.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            None,
            NextFrame,
            Seconds,
            Realtime,
            EndOfFrame,
            Other,
            Async
        }

        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        internal int waitFrame;
        internal float resumeAt;
        internal Coroutine other;
        internal AsyncOperation async;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            if (!ReferenceEquals(owner, null))
            {
                owner.standInCoroutines.Remove(this);
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime derives from CustomYieldInstruction and exposes a public
    /// waitTime. This stub is a plain YieldInstruction that keeps the time in an internal field.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSecondsRealtime(float time)
        {
            m_Seconds = time;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
