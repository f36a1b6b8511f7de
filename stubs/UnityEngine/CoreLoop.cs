// Stand-in for the Unity engine (not Unity): the player loop that runs the game's MonoBehaviour messages frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    // The message methods of one MonoBehaviour type, found once by reflection.
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> byName = new Dictionary<(Type, string, int), MethodInfo>();

        internal MethodInfo Awake;
        internal MethodInfo OnEnable;
        internal MethodInfo Start;
        internal MethodInfo FixedUpdate;
        internal MethodInfo Update;
        internal MethodInfo LateUpdate;
        internal MethodInfo OnGUI;
        internal MethodInfo OnDisable;
        internal MethodInfo OnDestroy;
        internal MethodInfo OnApplicationQuit;
        internal int Order;

        internal static Messages For(Type type)
        {
            if (!cache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = Find(type, "Awake", 0),
                    OnEnable = Find(type, "OnEnable", 0),
                    Start = Find(type, "Start", 0),
                    FixedUpdate = Find(type, "FixedUpdate", 0),
                    Update = Find(type, "Update", 0),
                    LateUpdate = Find(type, "LateUpdate", 0),
                    OnGUI = Find(type, "OnGUI", 0),
                    OnDisable = Find(type, "OnDisable", 0),
                    OnDestroy = Find(type, "OnDestroy", 0),
                    OnApplicationQuit = Find(type, "OnApplicationQuit", 0)
                };
                DefaultExecutionOrder order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                m.Order = order != null ? order.order : 0;
                cache[type] = m;
            }
            return m;
        }

        // Calls a parameterless message on a plain engine object (a ScriptableObject's Awake), logging what it throws.
        internal static void CallPlain(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name, 0);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        // The most derived instance method of that name with that many parameters, public or not, below MonoBehaviour.
        internal static MethodInfo Find(Type type, string name, int parameterCount)
        {
            (Type, string, int) key = (type, name, parameterCount);
            if (byName.TryGetValue(key, out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length == parameterCount)
                    {
                        found = mi;
                        break;
                    }
                }
                if (found != null)
                {
                    break;
                }
            }
            byName[key] = found;
            return found;
        }
    }

    internal sealed class InvokeEntry
    {
        internal readonly MonoBehaviour owner;
        internal readonly string method;
        internal readonly float due;

        internal InvokeEntry(MonoBehaviour owner, string method, float due)
        {
            this.owner = owner;
            this.method = method;
            this.due = due;
        }
    }

    internal sealed class OrderComparer : IComparer<MonoBehaviour>
    {
        internal static readonly OrderComparer Instance = new OrderComparer();

        public int Compare(MonoBehaviour a, MonoBehaviour b)
        {
            // Ties in execution order fall back to creation order here, whereas Unity sets no
            // order between scripts that share the same execution order.
            int c = a.standInOrder.CompareTo(b.standInOrder);
            return c != 0 ? c : a.standInSerial.CompareTo(b.standInSerial);
        }
    }

    public static class Player
    {
        /// <summary>
        /// Every frame moves game time on by this fixed sixtieth of a second, unlike Unity, where
        /// deltaTime follows the real time that passed between frames.
        /// </summary>
        internal const float FrameStep = 1f / 60f;

        private static long serial;
        private static readonly List<MonoBehaviour> allBehaviours = new List<MonoBehaviour>();
        private static readonly SortedSet<MonoBehaviour> running = new SortedSet<MonoBehaviour>(OrderComparer.Instance);
        private static readonly SortedSet<MonoBehaviour> pendingStart = new SortedSet<MonoBehaviour>(OrderComparer.Instance);
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<MonoBehaviour> invokers = new HashSet<MonoBehaviour>();
        private static readonly List<(Object obj, int frame, float time)> destroyQueue = new List<(Object, int, float)>();
        private static bool quitting;

        public static bool QuitRequested { get; internal set; }

        // Calls every [RuntimeInitializeOnLoadMethod] static method of the game's assemblies, in load-type order.
        public static void Load(params Assembly[] game)
        {
            // A new play starts clean, as when play starts again in the editor: what an earlier
            // play in this process left is destroyed and the quit is taken back.
            foreach (GameObject go in GameObject.StandInAll.ToArray())
            {
                if (go != null && !go.standInDestroyed && go.transform.parent == null) Object.DestroyImmediate(go);
            }
            RunDestroys();
            coroutines.Clear();
            QuitRequested = false;
            quitting = false;
            Time.timeScale = 1f;
            Application.StandInNewPlay();
            PlayerPrefs.StandInNewPlay();
            RuntimeInitializeLoadType[] phases =
            {
                RuntimeInitializeLoadType.SubsystemRegistration,
                RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen,
                RuntimeInitializeLoadType.BeforeSceneLoad,
                RuntimeInitializeLoadType.AfterSceneLoad
            };
            List<(MethodInfo m, RuntimeInitializeLoadType when)> found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly asm in game)
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type t in types)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                        {
                            found.Add((m, a.loadType));
                        }
                    }
                }
            }
            foreach (RuntimeInitializeLoadType phase in phases)
            {
                foreach ((MethodInfo m, RuntimeInitializeLoadType when) in found)
                {
                    if (when == phase)
                    {
                        try
                        {
                            m.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                }
                if (phase == RuntimeInitializeLoadType.BeforeSceneLoad)
                {
                    Time.StandInLevelLoaded();
                }
            }
        }

        // Runs one frame of the game.
        public static void Frame()
        {
            Guarded(Keys.BeginFrame);
            Time.StandInBeginFrame(FrameStep);

            RunStarts();
            float fixedStep = Time.fixedDeltaTime;
            int rounds = 0;
            // At most 64 fixed steps run in one frame here, and the rest of the backlog is then
            // dropped; Unity instead limits catch-up through Time.maximumDeltaTime.
            while (Time.StandInFixedDue() && rounds < 64)
            {
                rounds++;
                Time.StandInEnterFixed();
                foreach (MonoBehaviour mb in Snapshot())
                {
                    Messages m = Messages.For(mb.GetType());
                    if (m.FixedUpdate != null && mb.standInRunning && mb.standInStarted)
                    {
                        CallMethod(mb, m.FixedUpdate, null);
                    }
                }
                Guarded(() => PhysicsPass.Step(fixedStep));
                Time.StandInLeaveFixed();
                RunStarts();
            }
            Time.StandInDropFixedBacklog();

            foreach (MonoBehaviour mb in Snapshot())
            {
                Messages m = Messages.For(mb.GetType());
                if (m.Update != null && mb.standInRunning && mb.standInStarted)
                {
                    CallMethod(mb, m.Update, null);
                }
            }
            RunInvokes();
            ResumeCoroutines(Coroutine.Wait.NextFrame);
            RunStarts();

            foreach (MonoBehaviour mb in Snapshot())
            {
                Messages m = Messages.For(mb.GetType());
                if (m.LateUpdate != null && mb.standInRunning && mb.standInStarted)
                {
                    CallMethod(mb, m.LateUpdate, null);
                }
            }

            Guarded(Camera.StandInRenderAll);
            Guarded(() => GuiPass.Run(CallAllOnGUI));
            ResumeCoroutines(Coroutine.Wait.EndOfFrame);
            // Destroyed objects are removed only here, after rendering, OnGUI and end-of-frame
            // coroutines have run, whereas Unity removes them after the current Update loop and
            // always before rendering.
            RunDestroys();
            if (Time.frameCount % 600 == 0)
            {
                Object.StandInPruneAssets();
            }
            if (QuitRequested && !quitting)
            {
                quitting = true;
                foreach (MonoBehaviour mb in Snapshot())
                {
                    Messages m = Messages.For(mb.GetType());
                    if (m.OnApplicationQuit != null)
                    {
                        CallMethod(mb, m.OnApplicationQuit, null);
                    }
                }
                // The engine writes the prefs as the game closes.
                PlayerPrefs.Save();
            }
        }

        // Runs another area's pass; what it throws is logged and the frame goes on.
        private static void Guarded(Action pass)
        {
            try
            {
                pass();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void CallAllOnGUI()
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                Messages m = Messages.For(mb.GetType());
                if (m.OnGUI != null && mb.standInRunning && mb.standInStarted)
                {
                    CallMethod(mb, m.OnGUI, null);
                }
            }
        }

        private static MonoBehaviour[] Snapshot()
        {
            MonoBehaviour[] all = new MonoBehaviour[running.Count];
            running.CopyTo(all);
            return all;
        }

        // Calls a game method, logging (not throwing) what it throws; starts a coroutine when it returns one.
        internal static object CallMethod(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                object result = m.Invoke(mb, args);
                // Any message that returns an IEnumerator is started as a coroutine here,
                // including Awake and Update, while Unity allows this only for some messages such
                // as Start and does not run Awake or Update as coroutines.
                if (result is IEnumerator routine && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy)
                {
                    mb.StartCoroutine(routine);
                }
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, mb);
            }
            catch (Exception e)
            {
                Debug.LogException(e, mb);
            }
            return null;
        }

        // ---- lifecycle ----

        internal static void Track(MonoBehaviour mb)
        {
            mb.standInSerial = ++serial;
            mb.standInOrder = Messages.For(mb.GetType()).Order;
            allBehaviours.Add(mb);
        }

        // Brings Awake / OnEnable / OnDisable up to date with the object's active and enabled state.
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.standInDestroyed || mb.standInGameObject == null)
            {
                return;
            }
            GameObject go = mb.standInGameObject;
            bool active = go.activeInHierarchy;
            Messages m = Messages.For(mb.GetType());
            if (active && !mb.standInAwoken)
            {
                mb.standInAwoken = true;
                if (m.Awake != null)
                {
                    CallMethod(mb, m.Awake, null);
                }
                if (mb.standInDestroyed)
                {
                    return;
                }
                active = go.activeInHierarchy;
            }
            bool run = active && mb.standInEnabled && mb.standInAwoken;
            if (run && !mb.standInRunning)
            {
                mb.standInRunning = true;
                running.Add(mb);
                if (!mb.standInStarted)
                {
                    pendingStart.Add(mb);
                }
                if (m.OnEnable != null)
                {
                    CallMethod(mb, m.OnEnable, null);
                }
            }
            else if (!run && mb.standInRunning)
            {
                mb.standInRunning = false;
                running.Remove(mb);
                pendingStart.Remove(mb);
                if (m.OnDisable != null)
                {
                    CallMethod(mb, m.OnDisable, null);
                }
            }
            if (!active && mb.standInCoroutines.Count > 0)
            {
                mb.StandInStopAllCoroutines();
            }
        }

        // Refresh for every MonoBehaviour of go and its children.
        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.standInComponents.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Refresh(mb);
                }
            }
            foreach (Transform child in go.transform.standInChildren.ToArray())
            {
                if (Object.IsAlive(child))
                {
                    RefreshTree(child.standInGameObject);
                }
            }
        }

        private static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                MonoBehaviour mb = pendingStart.Min;
                pendingStart.Remove(mb);
                if (mb.standInStarted || !mb.standInRunning || mb.standInDestroyed)
                {
                    continue;
                }
                mb.standInStarted = true;
                Messages m = Messages.For(mb.GetType());
                if (m.Start != null)
                {
                    CallMethod(mb, m.Start, null);
                }
            }
        }

        internal static void TearDownComponent(Component c)
        {
            if (c.standInDestroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                Messages m = Messages.For(mb.GetType());
                if (mb.standInRunning)
                {
                    mb.standInRunning = false;
                    running.Remove(mb);
                    pendingStart.Remove(mb);
                    if (m.OnDisable != null)
                    {
                        CallMethod(mb, m.OnDisable, null);
                    }
                }
                if (mb.standInAwoken && m.OnDestroy != null)
                {
                    CallMethod(mb, m.OnDestroy, null);
                }
                mb.StandInStopAllCoroutines();
                mb.standInInvokes.Clear();
                invokers.Remove(mb);
            }
            try
            {
                c.OnStandInRemoved();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            c.standInDestroyed = true;
        }

        internal static void TearDownGameObject(GameObject go)
        {
            if (go.standInDestroyed || go.standInTearingDown)
            {
                return;
            }
            go.standInTearingDown = true;
            for (int i = go.standInComponents.Count - 1; i >= 1; i--)
            {
                if (i < go.standInComponents.Count)
                {
                    TearDownComponent(go.standInComponents[i]);
                }
            }
            Transform tr = go.transform;
            foreach (Transform child in tr.standInChildren.ToArray())
            {
                if (!child.standInDestroyed)
                {
                    TearDownGameObject(child.standInGameObject);
                }
            }
            if (tr.standInParent != null)
            {
                tr.standInParent.standInChildren.Remove(tr);
            }
            TearDownComponent(tr);
            go.standInDestroyed = true;
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            destroyQueue.Add((obj, Time.frameCount, Time.time + Math.Max(0f, delay)));
        }

        private static void RunDestroys()
        {
            if (destroyQueue.Count > 0)
            {
                var due = new List<(Object obj, int frame, float time)>();
                for (int i = destroyQueue.Count - 1; i >= 0; i--)
                {
                    if (destroyQueue[i].time <= Time.time)
                    {
                        due.Add(destroyQueue[i]);
                        destroyQueue.RemoveAt(i);
                    }
                }
                due.Reverse();
                foreach (var d in due)
                {
                    if (Object.IsAlive(d.obj))
                    {
                        d.obj.StandInDestroyNow();
                    }
                }
            }
            GameObject.StandInAll.RemoveAll(g => g.standInDestroyed);
            allBehaviours.RemoveAll(m => m.standInDestroyed);
        }

        // Every MonoBehaviour made and not yet pruned, in creation order.
        internal static List<MonoBehaviour> AllBehaviours()
        {
            return allBehaviours;
        }

        // ---- invoke ----

        internal static void NoteInvoker(MonoBehaviour mb)
        {
            invokers.Add(mb);
        }

        private static void RunInvokes()
        {
            if (invokers.Count == 0)
            {
                return;
            }
            MonoBehaviour[] all = new MonoBehaviour[invokers.Count];
            invokers.CopyTo(all);
            Array.Sort(all, OrderComparer.Instance);
            foreach (MonoBehaviour mb in all)
            {
                if (!Object.IsAlive(mb))
                {
                    invokers.Remove(mb);
                    continue;
                }
                foreach (InvokeEntry e in mb.standInInvokes.ToArray())
                {
                    if (e.due > Time.time || !mb.standInInvokes.Contains(e))
                    {
                        continue;
                    }
                    mb.standInInvokes.Remove(e);
                    MethodInfo m = Messages.Find(mb.GetType(), e.method, 0);
                    if (m == null)
                    {
                        Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + e.method + " couldn't be called.");
                        continue;
                    }
                    if (mb.standInGameObject.activeInHierarchy)
                    {
                        CallMethod(mb, m, null);
                    }
                    if (!Object.IsAlive(mb))
                    {
                        break;
                    }
                }
                if (mb.standInInvokes.Count == 0)
                {
                    invokers.Remove(mb);
                }
            }
        }

        // ---- coroutines ----

        internal static void StartCoroutineNow(Coroutine co)
        {
            coroutines.Add(co);
            Advance(co);
        }

        // Runs the coroutine until its next wait (nested routines run inside it).
        private static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (!Object.IsAlive(co.owner))
                {
                    co.Stop();
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    co.Stop();
                    return;
                }
                if (co.done)
                {
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.Stop();
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                co.waitFrame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.wait = Coroutine.Wait.Seconds;
                        co.resumeAt = Time.time + w.m_Seconds;
                        return;
                    case WaitForSecondsRealtime r:
                        co.wait = Coroutine.Wait.Realtime;
                        co.resumeAt = Time.unscaledTime + r.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        co.wait = Coroutine.Wait.Other;
                        co.other = other;
                        return;
                    case AsyncOperation op:
                        co.wait = Coroutine.Wait.Async;
                        co.async = op;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    // Every other yielded value waits one frame. If a WaitForFixedUpdate is
                    // yielded, it lands here and resumes after Update, while Unity resumes it
                    // after the next physics step.
                    default:
                        co.wait = Coroutine.Wait.NextFrame;
                        return;
                }
            }
        }

        // Resumes the coroutines whose wait ends at this point of the frame.
        private static void ResumeCoroutines(Coroutine.Wait phase)
        {
            if (coroutines.Count == 0)
            {
                return;
            }
            Coroutine[] all = coroutines.ToArray();
            foreach (Coroutine co in all)
            {
                if (co.done)
                {
                    continue;
                }
                if (!Object.IsAlive(co.owner))
                {
                    co.Stop();
                    continue;
                }
                bool resume = false;
                if (phase == Coroutine.Wait.EndOfFrame)
                {
                    resume = co.wait == phase;
                }
                else if (co.waitFrame < Time.frameCount)
                {
                    switch (co.wait)
                    {
                        case Coroutine.Wait.NextFrame:
                            resume = true;
                            break;
                        case Coroutine.Wait.Seconds:
                            resume = Time.time >= co.resumeAt;
                            break;
                        case Coroutine.Wait.Other:
                            resume = co.other == null || co.other.done;
                            break;
                        case Coroutine.Wait.Async:
                            resume = co.async == null || co.async.isDone;
                            break;
                        case Coroutine.Wait.Realtime:
                            resume = Time.unscaledTime >= co.resumeAt;
                            break;
                    }
                }
                if (resume && !co.done)
                {
                    co.wait = Coroutine.Wait.None;
                    co.other = null;
                    co.async = null;
                    Advance(co);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }
    }
}
