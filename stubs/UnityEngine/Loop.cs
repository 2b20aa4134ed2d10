// Stand-in for Unity's player loop, Time, coroutines and Debug: the host calls Frame.Step (or
// Frame.Run) where the engine would run a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Time.time moves only when Frame.Step adds its dt and never follows the clock. Unity's
    /// Time.time advances with real frame time.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>The host's frame loop: what the engine does once a frame.</summary>
    public static class Frame
    {
        /// <summary>Advances Time.time by dt, runs pending Start, Update, coroutines, LateUpdate,
        /// then the destroys requested during the frame.</summary>
        public static void Step(float dt = 1f / 30f)
        {
            Time.time += dt;
            foreach (MonoBehaviour mb in Loop.Running())
                if (!mb.m_started)
                {
                    mb.m_started = true;
                    Loop.Send(mb, "Start");
                }
            foreach (MonoBehaviour mb in Loop.Running()) Loop.Send(mb, "Update");
            foreach (MonoBehaviour mb in Loop.Running())
                if (mb.m_coroutines.Count > 0)
                    foreach (Coroutine co in mb.m_coroutines.ToArray())
                        if (!mb.m_destroyed) co.Advance();
            foreach (MonoBehaviour mb in Loop.Running()) Loop.Send(mb, "LateUpdate");
            Object.ProcessPendingDestroys();
        }

        /// <summary>Runs frames until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            float end = Time.time + seconds - dt * 0.01f;
            while (Time.time < end) Step(dt);
        }
    }

    internal static class Loop
    {
        // The woken behaviours (Component.Awaken adds, destroy removes); prefabs never wake.
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MonoBehaviour[] Running()
            => s_behaviours.Where(mb => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy).ToArray();

        /// <summary>Calls the named message on the most derived type that declares it, at any access level.</summary>
        internal static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                // A Start declared to return IEnumerator is invoked here, but the enumerator it
                // returns is dropped, so its body never runs. Unity runs such a Start as a
                // coroutine.
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_resumeAt;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Advance()
        {
            if (m_done || Time.time < m_resumeAt) return;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                // Any other yielded value waits one frame, including a Coroutine returned by
                // StartCoroutine. In Unity, yielding a Coroutine waits until that coroutine has
                // finished.
                if (top.Current is WaitForSeconds wait) m_resumeAt = Time.time + wait.m_seconds;
                return;
            }
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
