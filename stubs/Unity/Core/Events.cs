// Stand-in for the Unity engine: UnityEvent and UnityAction (runtime listeners, and the persistent calls a scene holds: a method by name on a target).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<(Object target, string method, UnityEventCallState state)> persistent = new List<(Object, string, UnityEventCallState)>();
        public int GetPersistentEventCount() => persistent.Count;
        public UnityEventCallState GetPersistentListenerState(int index) => persistent[index].state;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index] = (persistent[index].target, persistent[index].method, state);
        // What a scene file sets in the inspector: a parameterless method of the target, called before the runtime listeners.
        public void AddPersistentListener(Object target, string method) => persistent.Add((target, method, UnityEventCallState.RuntimeOnly));
        protected void InvokePersistent()
        {
            foreach (var p in persistent.ToArray())
                if (p.state != UnityEventCallState.Off && p.target != null)
                    try { p.target.GetType().GetMethod(p.method, Type.EmptyTypes).Invoke(p.target, null); }
                    catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        public abstract void RemoveAllListeners();
    }

    [Serializable]
    public class UnityEventBase<TD> : UnityEventBase where TD : Delegate
    {
        [NonSerialized] protected readonly List<TD> calls = new List<TD>();
        public void AddListener(TD call) => calls.Add(call);
        public void RemoveListener(TD call) => calls.Remove(call);
        public override void RemoveAllListeners() => calls.Clear();
        // Listeners run in order; one that throws is logged and the rest still run.
        protected void Each(Action<TD> run)
        {
            InvokePersistent();
            foreach (var c in calls.ToArray())
                try { run(c); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    [Serializable] public class UnityEvent : UnityEventBase<UnityAction> { public void Invoke() => Each(c => c()); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>> { public void Invoke(T0 a) => Each(c => c(a)); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) => Each(c => c(a, b)); }
}
