// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Component, Behaviour and MonoBehaviour (coroutines, Invoke); the lifecycle runs in EngineHost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enableCalled, started;

        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public bool CompareTag(string tag) => go.CompareTag(tag);
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (value) EngineHost.Enable(this); else EngineHost.Disable(this);
            }
        }
        public bool isActiveAndEnabled => enableCalled && !destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        // ---- coroutines ----------------------------------------------------------------------

        public Coroutine StartCoroutine(IEnumerator routine) => Start(routine, null);

        Coroutine Start(IEnumerator routine, string methodName)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine, methodName);
            EngineHost.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines()
        {
            foreach (var c in EngineHost.coroutines) if (c.owner == this) c.Stop();
        }

        // ---- Invoke --------------------------------------------------------------------------

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        /// <summary>
        /// A repeatRate of 0 or less makes this a single call, which Invoke relies on; Unity's
        /// InvokeRepeating throws for a rate that small instead of running once.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => EngineHost.invokes.Add(new EngineHost.Invocation { owner = this, method = methodName, at = Time.timeAsDouble + Math.Max(0f, time), repeat = repeatRate });
        public void CancelInvoke(string methodName) => EngineHost.invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    }
}
