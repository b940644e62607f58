// Stand-in for the Unity engine: coroutines and the yield instructions the SDK uses.
// A yielded IEnumerator runs nested, a yielded Coroutine is waited for, anything else waits one frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_routines = new Stack<IEnumerator>();
        object m_waitingFor;

        internal bool isDone { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routines.Push(routine);
        }

        internal void Stop()
        {
            isDone = true;
            m_routines.Clear();
        }

        /// <summary>
        /// Runs the coroutine until its next yield, unless it waits for another coroutine or its owner was destroyed
        /// </summary>
        internal void Step()
        {
            if (!m_owner)
            {
                Stop();
            }

            if (isDone || (m_waitingFor is Coroutine other && !other.isDone))
            {
                return;
            }

            m_waitingFor = null;
            while (!isDone)
            {
                IEnumerator routine = m_routines.Peek();
                bool hasMore;
                try
                {
                    hasMore = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }

                if (isDone)
                {
                    return;
                }

                if (!hasMore)
                {
                    m_routines.Pop();
                    isDone = m_routines.Count == 0;
                }
                else if (routine.Current is IEnumerator nested)
                {
                    m_routines.Push(nested);
                }
                else
                {
                    m_waitingFor = routine.Current;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Waits while keepWaiting is true; runs as a nested routine
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return m_predicate(); }
        }
    }

    /// <summary>
    /// Waits on the stand-in's clock, which moves one frame's time each frame
    /// </summary>
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double m_endTime;

        public WaitForSecondsRealtime(float time)
        {
            m_endTime = EngineHost.realtime + time;
        }

        public override bool keepWaiting
        {
            get { return EngineHost.realtime < m_endTime; }
        }
    }
}
