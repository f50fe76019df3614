// Stand-in for UnityEngine animation (not Unity's code): only what the project calls.
// Animation output is plain: clips keep their length, playables keep time and weights, and bones move
// only where the project's code moves them. The humanoid map (Avatar) is real: bone names per human bone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Head = 10, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20,
        LeftThumbIntermediate = 25, LeftThumbDistal = 26, LeftIndexProximal = 27,
        LeftIndexIntermediate = 28, LeftIndexDistal = 29, LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32,
        LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35, LeftLittleProximal = 36, LeftLittleIntermediate = 37,
        LeftLittleDistal = 38, RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41, RightIndexProximal = 42,
        RightIndexIntermediate = 43, RightIndexDistal = 44, RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50, RightLittleProximal = 51, RightLittleIntermediate = 52,
        RightLittleDistal = 53, UpperChest = 54
    }

    [Serializable] public partial struct HumanBone { public string boneName; public string humanName; }
    [Serializable] public partial struct SkeletonBone { public string name; public Quaternion rotation; }
    [Serializable] public partial struct HumanDescription { public HumanBone[] human; public SkeletonBone[] skeleton; }

    /// <summary>An avatar asset (.json): which transform name plays which human bone ("Hips", "LeftFoot"...).</summary>
    public partial class Avatar : Object
    {
        [SerializeField] HumanDescription m_HumanDescription;
        public HumanDescription humanDescription => m_HumanDescription;
        public bool isHuman => m_HumanDescription.human != null && m_HumanDescription.human.Length > 0;
        /// <summary>
        /// Here a generic avatar with no human bones counts as invalid. In Unity isValid and
        /// isHuman are separate, and a well-formed generic avatar is valid without being human.
        /// </summary>
        public bool isValid => isHuman;
    }

    public partial class AnimationClip : Object
    {
        /// <summary>
        /// Every clip reports this serialized length, which is 1 second unless the asset sets it;
        /// Unity measures a clip's length from its keys.
        /// </summary>
        [SerializeField] float m_Length = 1f;
        public float length => m_Length;
    }

    public partial class Animator : Behaviour
    {
        [SerializeField] Avatar m_Avatar;
        readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public Avatar avatar { get => m_Avatar; set { m_Avatar = value; bones.Clear(); } }
        public bool isHuman => m_Avatar && m_Avatar.isHuman;
        public float speed { get; set; } = 1f;
        /// <summary>The stand-in has no controller to run a state.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) { }

        /// <summary>The transform under this animator named for that human bone in the avatar, or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            if (bones.TryGetValue(humanBoneId, out var t) && t) return t;
            var entry = m_Avatar.humanDescription.human.FirstOrDefault(h => h.humanName == humanBoneId.ToString());
            t = entry.boneName == null ? null : gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == entry.boneName);
            if (t) bones[humanBoneId] = t;
            return t;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    /// <summary>A node of a graph: its time, its input weights and what feeds it.</summary>
    internal sealed partial class PlayableNode
    {
        public PlayableGraph.Graph graph;
        public double time;
        public float[] weights = new float[0];
        public PlayableNode[] inputs = new PlayableNode[0];
        public AnimationClip clip;
        public bool footIK, destroyed;
        public bool Valid => !destroyed && graph != null && !graph.destroyed;
    }

    public partial struct PlayableGraph
    {
        internal sealed partial class Graph { public string name; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public bool playing, destroyed; public readonly List<PlayableNode> nodes = new List<PlayableNode>(); }
        internal Graph g;

        public static PlayableGraph Create(string name) => new PlayableGraph { g = new Graph { name = name } };
        public bool IsValid() => g != null && !g.destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => g.mode = value;
        public void Play() => g.playing = true;
        public void Stop() => g.playing = false;
        public void Destroy() { g.destroyed = true; foreach (var n in g.nodes) n.destroyed = true; }
        /// <summary>Advances every node's time; the pose output is plain.</summary>
        public void Evaluate(float deltaTime = 0f) { foreach (var n in g.nodes) n.time += deltaTime; }
        /// <summary>
        /// sourceOutputPort is ignored, and the input's weight is left as it was, which is 0 on a
        /// newly grown port; in Unity the port picks which output of the source is used.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var d = ((INode)destination).Node;
            if (destinationInputPort >= d.inputs.Length) { Array.Resize(ref d.inputs, destinationInputPort + 1); Array.Resize(ref d.weights, destinationInputPort + 1); }
            d.inputs[destinationInputPort] = ((INode)source).Node;
            return true;
        }
        internal PlayableNode Add(int inputs, AnimationClip clip)
        {
            var n = new PlayableNode { graph = g, clip = clip, inputs = new PlayableNode[inputs], weights = new float[inputs] };
            g.nodes.Add(n);
            return n;
        }
    }

    public partial interface IPlayable { }
    internal interface INode { PlayableNode Node { get; } }

    public static partial class PlayableExtensions
    {
        static PlayableNode NodeOf<U>(U playable) where U : struct, IPlayable => ((INode)playable).Node;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => NodeOf(playable).time;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => NodeOf(playable).time = value;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => NodeOf(playable)?.Valid ?? false;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => NodeOf(playable).weights[inputIndex] = weight;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationMixerPlayable : IPlayable, INode
    {
        PlayableNode node;
        PlayableNode INode.Node => node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { node = graph.Add(inputCount, null) };
    }

    public partial struct AnimationClipPlayable : IPlayable, INode
    {
        PlayableNode node;
        PlayableNode INode.Node => node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { node = graph.Add(0, clip) };
        public void SetApplyFootIK(bool value) => node.footIK = value;
    }

    public partial struct AnimationPlayableOutput
    {
        public Animator target { get; private set; }
        // The graph keeps this record, so the Animator it targets can evaluate it (Animator.LateUpdate).
        internal PlayableGraph.Output output;
        /// <summary>
        /// The name argument is ignored; Unity gives the output that name.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target, output = graph.AddOutput(target) };
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => output.source = ((INode)value).Node;
    }
}
