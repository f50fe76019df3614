// Stand-in for UnityEngine (not Unity's code): only what the project calls.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Created();
            return so;
        }

        /// <summary>Registers the object and sends Awake and OnEnable (after its fields are set, for loaded assets).</summary>
        internal void Created()
        {
            EngineHost.scriptableObjects.Add(this);
            EngineHost.Send(this, "Awake");
            EngineHost.Send(this, "OnEnable");
        }
    }
}
