// Stand-in for the Unity engine (UnityEngine.dll): the frame loop of the player. It calls the Unity messages in
// Unity's order, runs coroutines, the main-thread SynchronizationContext and the deferred destroys and scene loads.
// The host (start/) builds the scenes and calls RunFrame; nothing here is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_Destroy = new List<Object>();
        static readonly List<(Object Target, float At)> s_DestroyLater = new List<(Object, float)>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrame;

        /// <summary>Every live GameObject, in creation order.</summary>
        public static IReadOnlyList<GameObject> Objects => s_Objects;

        /// <summary>Makes the calling thread the main thread: awaited code resumes on it between frames.</summary>
        public static void Install()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        /// <summary>
        /// Runs one frame: the frame's keyboard and mouse input, posted continuations, Start, Update, coroutines,
        /// LateUpdate, the UI panels' scheduled items (and layout events, repaints), OnGUI, destroys, scene loads. Work posted
        /// to the main thread runs once a frame, so a continuation posted during a frame (an awaited Task.Yield) runs
        /// in the next one.
        /// </summary>
        public static void RunFrame()
        {
            double now = s_Clock.Elapsed.TotalSeconds;
            Time.Advance((float)(now - s_LastFrame), (float)now);
            s_LastFrame = now;

            InputSystem.InputState.NextFrame();
            s_Context.Drain();
            foreach (Behaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Started && Live(behaviour))
                {
                    behaviour.m_Started = true;
                    behaviour.Send("Start");
                }
            }
            foreach (Behaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Started && Live(behaviour))
                {
                    behaviour.Send("Update");
                }
            }
            StepCoroutines(false);
            foreach (Behaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Started && Live(behaviour))
                {
                    behaviour.Send("LateUpdate");
                }
            }
            UIElements.Scheduler.Tick();
            bool click;
            do
            {
                click = GUI.BeginPass();
                foreach (Behaviour behaviour in s_Behaviours.ToArray())
                {
                    if (behaviour.m_Started && Live(behaviour))
                    {
                        behaviour.Send("OnGUI");
                    }
                }
                GUI.EndPass();
            }
            while (click);
            StepCoroutines(true);
            FlushDestroyed();
            SceneManager.ProcessPending();
        }

        /// <summary>Loads the scenes asked for so far, as the player does with the first scene before any frame.</summary>
        public static void LoadPendingScenes() => SceneManager.ProcessPending();

        /// <summary>What the player does when it quits: Application.quitting is raised, every object is destroyed (OnDisable, OnDestroy) and PlayerPrefs saved.</summary>
        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            FlushDestroyed();
            PlayerPrefs.Save();
        }

        static bool Live(Behaviour behaviour) => !behaviour.m_Destroyed && behaviour.isActiveAndEnabled;

        internal static void Register(GameObject go) => s_Objects.Add(go);

        internal static void Unregister(GameObject go) => s_Objects.Remove(go);

        internal static void Added(Component component)
        {
            if (component is Behaviour behaviour)
            {
                s_Behaviours.Add(behaviour);
                if (component.gameObject.activeInHierarchy)
                {
                    Wake(behaviour);
                }
            }
        }

        static void Wake(Behaviour behaviour)
        {
            if (!behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                behaviour.Send("Awake");
                if (behaviour.m_Destroyed)
                {
                    return;
                }
            }
            if (behaviour.enabled)
            {
                behaviour.Send("OnEnable");
            }
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>())
            {
                if (active)
                {
                    Wake(behaviour);
                }
                else if (behaviour.m_Awoken && behaviour.enabled)
                {
                    behaviour.Send("OnDisable");
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!s_Destroy.Contains(obj))
            {
                s_Destroy.Add(obj);
            }
        }

        internal static void QueueDestroy(Object obj, float at) => s_DestroyLater.Add((obj, at));

        static void FlushDestroyed()
        {
            for (int i = s_DestroyLater.Count - 1; i >= 0; i--)
            {
                if (s_DestroyLater[i].At <= Time.time || s_DestroyLater[i].Target.m_Destroyed)
                {
                    QueueDestroy(s_DestroyLater[i].Target);
                    s_DestroyLater.RemoveAt(i);
                }
            }
            while (s_Destroy.Count > 0)
            {
                Object[] batch = s_Destroy.ToArray();
                s_Destroy.Clear();
                foreach (Object obj in batch)
                {
                    obj.DestroyNow();
                }
            }
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done || c.m_Owner.m_Destroyed);
        }

        /// <summary>Destroys every object of the old scene, keeping DontDestroyOnLoad roots.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (!go.m_Destroyed && go.transform.parent == null && !go.m_DontDestroy)
                {
                    go.DestroyNow();
                }
            }
            FlushDestroyed();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
            {
                coroutine.m_Done = true;
            }
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in s_Coroutines)
            {
                if (coroutine.m_Owner == (object)owner)
                {
                    coroutine.m_Done = true;
                }
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                // A coroutine on an inactive GameObject is only skipped here and resumes once the
                // object is active again; Unity stops all coroutines of a GameObject when it is
                // deactivated.
                if (coroutine.m_Done || coroutine.m_Owner.m_Destroyed || !coroutine.m_Owner.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if ((coroutine.m_Waiting is WaitForEndOfFrame) != endOfFrame)
                {
                    continue;
                }
                if (Ready(coroutine.m_Waiting))
                {
                    Step(coroutine);
                }
            }
        }

        static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case WaitUntilTime until:
                    return Time.realtimeSinceStartup >= until.At;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation operation:
                    return operation.isDone;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                default:
                    return true;
            }
        }

        static void Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.m_Routine.MoveNext())
                {
                    coroutine.m_Done = true;
                    return;
                }
            }
            catch (Exception error)
            {
                coroutine.m_Done = true;
                Debug.LogException(error);
                return;
            }
            object current = coroutine.m_Routine.Current;
            switch (current)
            {
                case WaitForSeconds seconds:
                    // WaitForSeconds waits on real time here, so timeScale has no effect on it; in
                    // Unity it counts scaled game time and never ends while timeScale is 0.
                    current = new WaitUntilTime(Time.realtimeSinceStartup + seconds.m_Seconds);
                    break;
                case WaitForSecondsRealtime real:
                    current = new WaitUntilTime(Time.realtimeSinceStartup + real.m_Seconds);
                    break;
                case IEnumerator nested:
                    current = StartCoroutine(coroutine.m_Owner, nested);
                    break;
            }
            coroutine.m_Waiting = current;
        }

        sealed class WaitUntilTime
        {
            public WaitUntilTime(float at) => At = at;

            public float At { get; }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (m_Queue)
                {
                    m_Queue.Enqueue((callback, state));
                }
            }

            /// <summary>
            /// Runs the callback at once on the calling thread, even off the main thread; Unity's
            /// context queues a Send from another thread and blocks until the main thread has run
            /// it.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state) => callback(state);

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Runs the work posted before the call; work posted meanwhile waits for the next call.</summary>
            public void Drain()
            {
                (SendOrPostCallback, object)[] batch;
                lock (m_Queue)
                {
                    batch = m_Queue.ToArray();
                    m_Queue.Clear();
                }
                foreach ((SendOrPostCallback callback, object state) item in batch)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception error)
                    {
                        Debug.LogException(error);
                    }
                }
            }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset()
        {
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_Real = Stopwatch.StartNew();

        public static float timeScale { get; set; } = 1f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Unsmoothed in this stub; Unity's smoothDeltaTime is a smoothed average of recent
        /// deltaTime values.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_Real.Elapsed.TotalSeconds;
        /// <summary>
        /// Widened from the float time, so it keeps only float precision; Unity's timeAsDouble is
        /// tracked as a double.
        /// </summary>
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => s_Real.Elapsed.TotalSeconds;

        internal static void Advance(float delta, float now)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTime = now;
            // deltaTime is not capped here; Unity limits it by Time.maximumDeltaTime, a third of a
            // second by default.
            deltaTime = delta * timeScale;
            time += deltaTime;
        }
    }
}
