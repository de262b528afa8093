// Stand-in for the Unity engine: UnityEvent and UnityAction (runtime listeners; no persistent listeners exist without the editor).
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
        public int GetPersistentEventCount() => 0;
        public UnityEventCallState GetPersistentListenerState(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public string GetPersistentMethodName(int index) => throw new ArgumentOutOfRangeException(nameof(index));
        public void SetPersistentListenerState(int index, UnityEventCallState state) => throw new ArgumentOutOfRangeException(nameof(index));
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
            foreach (var c in calls.ToArray())
                try { run(c); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    [Serializable] public class UnityEvent : UnityEventBase<UnityAction> { public void Invoke() => Each(c => c()); }
    [Serializable] public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>> { public void Invoke(T0 a) => Each(c => c(a)); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) => Each(c => c(a, b)); }
}
