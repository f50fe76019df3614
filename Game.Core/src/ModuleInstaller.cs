/*
 * Abstract ScriptableObject for startup modules: phase sets installation order, smaller first, and
 * subclasses put their setup in Install.
 */
using UnityEngine;

namespace Game.Core
{
    public abstract class ModuleInstaller : ScriptableObject
    {
        public enum Phase
        {
            Settings = 0,
            World = 10,
            Characters = 20,
            Presentation = 30,
            DevTools = 40,
            /// <summary>界面：在所有同场景模块之后上手，叠在最上面。</summary>
            Late = 50,
        }

        [Tooltip("启动顺序（小的先装）")]
        public Phase phase;

        public abstract void Install();
    }
}
