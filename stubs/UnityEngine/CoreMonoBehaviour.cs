// Stand-in for the Unity engine (not Unity): MonoBehaviour with coroutines, Invoke and messages sent by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool standInAwoken;
        internal bool standInStarted;
        internal bool standInRunning;
        internal long standInSerial;
        internal int standInOrder;
        internal readonly List<Coroutine> standInCoroutines = new List<Coroutine>();
        internal readonly List<StandIn.InvokeEntry> standInInvokes = new List<StandIn.InvokeEntry>();

        public bool useGUILayout { get; set; } = true;

        public static void print(object message)
        {
            Debug.Log(message);
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (standInDestroyed || standInGameObject == null || !standInGameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            standInCoroutines.Add(co);
            StandIn.Player.StartCoroutineNow(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        internal void StandInStopAllCoroutines()
        {
            foreach (Coroutine co in standInCoroutines.ToArray())
            {
                co.Stop();
            }
            standInCoroutines.Clear();
        }

        // ---- invoke ----

        public void Invoke(string methodName, float time)
        {
            standInInvokes.Add(new StandIn.InvokeEntry(this, methodName, Time.time + time));
            StandIn.Player.NoteInvoker(this);
        }

        public void CancelInvoke()
        {
            standInInvokes.Clear();
        }

        // ---- messages by name ----

        // Calls the named method on every enabled MonoBehaviour of go (with arg when the method takes one parameter).
        internal static void StandInSend(GameObject go, string method, object arg)
        {
            if (!IsAlive(go))
            {
                return;
            }
            foreach (Component c in go.standInComponents.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !IsAlive(mb) || !mb.standInEnabled)
                {
                    continue;
                }
                MethodInfo m = StandIn.Messages.Find(mb.GetType(), method, 1);
                object[] args;
                if (m != null && (arg == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)))
                {
                    args = new[] { arg };
                }
                else
                {
                    m = StandIn.Messages.Find(mb.GetType(), method, 0);
                    args = null;
                }
                if (m == null)
                {
                    continue;
                }
                StandIn.Player.CallMethod(mb, m, args);
            }
        }
    }
}
