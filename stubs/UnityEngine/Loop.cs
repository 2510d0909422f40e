// Stand-in for UnityEngine (Unity engine): MonoBehaviour (coroutines, Invoke), yield
// instructions, Time, Debug, Application and the frame loop that a host steps
// (StandInLoop.Step / StandInLoop.Run, stand-in only).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_OnEnableCalled;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal List<Coroutine> m_Coroutines;

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + m_GameObject?.m_Name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            StandInLoop.s_coroutines.Add(co);
            co.Advance();
            return co;
        }
        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
        }

        // ---- invoke ----
        public void Invoke(string methodName, float time) => StandInLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 1E-05f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
            StandInLoop.AddInvoke(this, methodName, time, repeatRate <= 0f ? -1f : repeatRate);
        }
        public void CancelInvoke() => StandInLoop.s_invokes.RemoveAll(i => i.Owner == this);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal object m_Wait;
        internal int m_WaitFrame;
        internal int m_WaitFixedStep;
        internal float m_ResumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner; m_Routine = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines?.Remove(this);
        }

        // Runs the routine until its next yield.
        internal void Advance()
        {
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { m_Stack.Push(nested); continue; }
                m_Wait = cur;
                m_WaitFrame = Time.frameCount;
                m_WaitFixedStep = StandInLoop.s_fixedSteps;
                if (cur is WaitForSeconds w) m_ResumeAt = Time.time + w.m_Seconds;
                return;
            }
        }

        internal bool ReadyAfterUpdate()
        {
            if (m_Done || Time.frameCount <= m_WaitFrame) return false;
            switch (m_Wait)
            {
                case WaitForFixedUpdate _: return false;
                case WaitForEndOfFrame _: return false;
                case WaitForSeconds _: return Time.time >= m_ResumeAt;
                case CustomYieldInstruction c:
                    try { return !c.keepWaiting; }
                    catch (Exception ex) { Debug.LogException(ex); Stop(); return false; }
                case Coroutine other: return other.m_Done;
                default: return true;
            }
        }
    }

    public static class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_fixedTime, s_realtime;
        internal static int s_frameCount;
        internal static bool s_inFixed;
        static float s_fixedDeltaTime = 0.02f;

        public static float time => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? s_fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = Mathf.Max(0.0001f, value); }
        public static int frameCount => s_frameCount;
        /// <summary>
        /// realtimeSinceStartup in this stub grows only by the deltaTime passed to each stepped
        /// frame, so it ignores wall-clock time, unlike Unity, where it counts real seconds since
        /// startup whatever frames run.
        /// </summary>
        public static float realtimeSinceStartup => s_realtime;
        public static float timeScale { get; set; } = 1f;
    }

    // The frame loop (stand-in only): the host or a test steps it.
    public static class StandInLoop
    {
        internal struct PendingInvoke
        {
            public MonoBehaviour Owner; public string Method; public float Due; public float Repeat;
        }
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();
        internal static int s_fixedSteps;
        static bool s_inStep;

        /// <summary>Raised at the end of each stepped frame (after destroys), for hosts.</summary>
        public static event Action StandInFrameEnded;

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            if (Lifecycle.Find(owner.GetType(), method) == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + method + " couldn't be called.");
                return;
            }
            s_invokes.Add(new PendingInvoke { Owner = owner, Method = method, Due = Time.time + Mathf.Max(0f, time), Repeat = repeat });
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_destroys.Add(new KeyValuePair<Object, float>(obj, t > 0f ? Time.time + t : float.NegativeInfinity));
        }

        /// <summary>Steps repeatedly until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds, float step = 1f / 30f)
        {
            if (step <= 0f) step = 1f / 30f;
            float left = seconds;
            while (left > 1e-6f)
            {
                float dt = Mathf.Min(step, left);
                Step(dt);
                left -= dt;
            }
        }

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime)
        {
            if (s_inStep) throw new InvalidOperationException("StandInLoop.Step called from inside a frame");
            s_inStep = true;
            try { StepCore(deltaTime); }
            finally { s_inStep = false; Time.s_inFixed = false; }
        }

        static void StepCore(float deltaTime)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            Time.s_frameCount++;
            Time.s_realtime += deltaTime;
            Time.s_unscaledDeltaTime = deltaTime;
            Time.s_unscaledTime += deltaTime;
            Time.s_deltaTime = deltaTime * Time.timeScale;
            Time.s_time += Time.s_deltaTime;

            RunStarts();

            // fixed steps
            float fdt = Time.fixedDeltaTime;
            // This loop runs as many fixed steps as it takes to catch up with Time.time, with no
            // cap. A single Step(2f) with fixedDeltaTime 0.02 therefore gives about 100
            // FixedUpdate calls. Unity first clamps a frame's delta to Time.maximumDeltaTime, so a
            // long frame gives far fewer fixed steps there.
            while (Time.s_fixedTime + fdt <= Time.s_time + 1e-5f)
            {
                Time.s_fixedTime += fdt;
                Time.s_inFixed = true;
                try
                {
                    foreach (MonoBehaviour mb in Registry.Behaviours.ToArray())
                        if (Live(mb) && mb.m_Started) Lifecycle.Call(mb, "FixedUpdate");
                    PhysicsStep.Step(fdt);
                    s_fixedSteps++;
                    foreach (Coroutine co in s_coroutines.ToArray())
                        if (!co.m_Done && co.m_Wait is WaitForFixedUpdate && s_fixedSteps > co.m_WaitFixedStep) co.Advance();
                }
                finally { Time.s_inFixed = false; }
            }

            RunStarts();
            foreach (MonoBehaviour mb in Registry.Behaviours.ToArray())
                if (Live(mb) && mb.m_Started) Lifecycle.Call(mb, "Update");

            // coroutines
            foreach (Coroutine co in s_coroutines.ToArray())
                if (co.ReadyAfterUpdate()) co.Advance();

            // invokes
            float now = Time.time;
            foreach (PendingInvoke inv in s_invokes.ToArray())
            {
                if (inv.Due > now) continue;
                int idx = s_invokes.IndexOf(inv);
                if (idx < 0) continue;
                if (inv.Owner.m_Destroyed) { s_invokes.RemoveAt(idx); continue; }
                if (inv.Repeat > 0f) { var n = inv; n.Due = inv.Due + inv.Repeat; if (n.Due <= now) n.Due = now + inv.Repeat; s_invokes[idx] = n; }
                else s_invokes.RemoveAt(idx);
                Lifecycle.Call(inv.Owner, inv.Method);
            }

            foreach (MonoBehaviour mb in Registry.Behaviours.ToArray())
                if (Live(mb) && mb.m_Started) Lifecycle.Call(mb, "LateUpdate");

            foreach (Coroutine co in s_coroutines.ToArray())
                if (!co.m_Done && co.m_Wait is WaitForEndOfFrame) co.Advance();
            s_coroutines.RemoveAll(c => c.m_Done);

            // pending destroys
            for (int guard = 0; guard < 8; guard++)
            {
                var due = s_destroys.FindAll(d => d.Value <= Time.time);
                if (due.Count == 0) break;
                s_destroys.RemoveAll(d => d.Value <= Time.time);
                foreach (var d in due) if (!d.Key.m_Destroyed) Lifecycle.DestroyNow(d.Key);
            }
            s_destroys.RemoveAll(d => d.Key.m_Destroyed);

            try { StandInFrameEnded?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        static bool Live(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_OnEnableCalled;

        static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Registry.Behaviours.ToArray())
                {
                    if (mb.m_Started || !Live(mb)) continue;
                    mb.m_Started = true;
                    any = true;
                    Lifecycle.Call(mb, "Start");
                }
                if (!any) return;
            }
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>Every line logged through Debug, with its type (stand-in only, for hosts and tests).</summary>
        public static event Action<string, LogType> StandInLogged;

        static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine(text);
            StandInLogged?.Invoke(text, type);
            Application.StandInRaiseLog(text, type == LogType.Exception && message is Exception ex ? ex.StackTrace ?? "" : "", type);
        }
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
    }

    public static class Application
    {
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void StandInRaiseLog(string a, string b, LogType t) => logMessageReceived?.Invoke(a, b, t);
    }
}
