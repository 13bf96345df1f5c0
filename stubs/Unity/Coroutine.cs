// Stand-in for UnityEngine's Coroutine and yield instructions (Unity engine, not available here), written for
// this project: a coroutine is stepped once per frame by Engine and waits on what it yields.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the values a coroutine may yield to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal IEnumerator Root { get; }

        internal bool IsDone { get; private set; }

        internal int LastFrame { get; private set; } = -1;

        internal void Stop() => IsDone = true;

        /// <summary>Runs the routine up to its next wait, unless what it waits on is not over yet.</summary>
        internal void Step()
        {
            if (IsDone)
            {
                return;
            }
            LastFrame = Time.frameCount;
            if (!Ready())
            {
                return;
            }
            waitingOn = null;
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    object current = top.Current;
                    if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                    {
                        stack.Push(nested);
                        continue;
                    }
                    waitingOn = current;
                    if (current is WaitForSeconds w)
                    {
                        resumeAt = Time.time + w.seconds;
                    }
                    else if (current is WaitForSecondsRealtime r)
                    {
                        resumeAt = Time.unscaledTime + r.waitTime;
                    }
                    return;
                }
                IsDone = true;
            }
            catch (Exception e)
            {
                IsDone = true;
                Debug.LogException(e);
            }
        }

        private bool Ready()
        {
            switch (waitingOn)
            {
                case WaitForSeconds _:
                    return Time.time >= resumeAt - 1e-5f;
                case WaitForSecondsRealtime _:
                    return Time.unscaledTime >= resumeAt - 1e-5f;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                case Coroutine other:
                    return other.IsDone || other.owner.isDestroyed;
                default:
                    return true;
            }
        }
    }

    /// <summary>Waits the given game seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>A wait that lasts while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    /// <summary>Waits the given unscaled seconds.</summary>
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting => false;
    }

    /// <summary>Waits until the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => !predicate();
    }

}
