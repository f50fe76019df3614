using UnityEngine;

namespace Game.Contracts
{
    // The emote-song dancer in the cover scene. Face and capture stay so the finished card can be
    // shared without all the bleachers, signs and standby pose around her.
    public interface ICoverDancer
    {
        Transform Spawn(int layer);   // show on a capture layer (value 21 + photo id); null = unavailable
        void Despawn();               // leave the cover: it's heavy, so it is only shown while the cover is open
        Transform Root { get; }
        Transform Head { get; }       // null when the avatar has no head bone
        /// <summary>
        /// This has a setter, so switching the dance off returns her to the still pose without
        /// calling Despawn.
        /// </summary>
        bool Dancing { get; set; }    // stage light up, dance clip playing; off = still pose
    }
}
