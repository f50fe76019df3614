// Stand-in for UnityEngine animation (not Unity's code): only what the project calls.
// The Animator's update: after Update and the coroutines, before any other LateUpdate, it advances the
// graphs that play into it (clip time x speed unless paused), then calls OnAnimatorMove and, when a clip asks
// for it, OnAnimatorIK(0) on the scripts of its object. IK goals and look-at are stored, bones don't move.
using System.Collections.Generic;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AvatarIKGoal { LeftFoot = 0, RightFoot = 1, LeftHand = 2, RightHand = 3 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum AvatarMaskBodyPart
    {
        Body = 1, Head = 2, LeftArm = 5, RightArm = 6, LeftFingers = 7, RightFingers = 8
    }

    public partial class RuntimeAnimatorController : Object { }

    public partial class AvatarMask : Object
    {
        readonly bool[] parts = { true, true, true, true, true, true, true, true, true, true, true, true, true };
        /// <summary>
        /// The flag is only stored and nothing reads it; in Unity a disabled part is left out of
        /// the layer that the mask is set on.
        /// </summary>
        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => parts[(int)index] = value;
    }

    [DefaultExecutionOrder(int.MinValue)]
    public partial class Animator
    {
        [SerializeField] bool m_ApplyRootMotion;
        [SerializeField] AnimatorCullingMode m_CullingMode;
        [SerializeField] RuntimeAnimatorController m_Controller;
        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }
        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }
        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }

        // ---- IK pass: goals set during OnAnimatorIK; unset goals read the animated bone ----
        readonly Vector3[] ikPos = new Vector3[4];
        readonly Quaternion[] ikRot = new Quaternion[4];
        readonly float[] ikPosWeight = new float[4], ikRotWeight = new float[4];
        readonly bool[] ikPosSet = new bool[4], ikRotSet = new bool[4];
        Vector3 lookPosition;
        float lookWeight, lookBody, lookHead = 1f, lookEyes, lookClamp = 0.5f;

        static readonly HumanBodyBones[] goalBones = { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot, HumanBodyBones.LeftHand, HumanBodyBones.RightHand };

        Transform GoalBone(AvatarIKGoal goal) => GetBoneTransform(goalBones[(int)goal]) ?? transform;

        public Vector3 bodyPosition => (GetBoneTransform(HumanBodyBones.Hips) ?? transform).position;

        public Vector3 GetIKPosition(AvatarIKGoal goal) => ikPosSet[(int)goal] ? ikPos[(int)goal] : GoalBone(goal).position;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { ikPos[(int)goal] = goalPosition; ikPosSet[(int)goal] = true; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { ikRot[(int)goal] = goalRotation; ikRotSet[(int)goal] = true; }
        public float GetIKPositionWeight(AvatarIKGoal goal) => ikPosWeight[(int)goal];
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => ikPosWeight[(int)goal] = Mathf.Clamp01(value);
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => ikRotWeight[(int)goal] = Mathf.Clamp01(value);
        public void SetLookAtPosition(Vector3 lookAtPosition) => lookPosition = lookAtPosition;
        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f, float clampWeight = 0.5f)
        {
            lookWeight = Mathf.Clamp01(weight); lookBody = bodyWeight; lookHead = headWeight; lookEyes = eyesWeight; lookClamp = clampWeight;
        }

        /// <summary>The animation update of this Animator (runs first among the LateUpdates).</summary>
        void LateUpdate()
        {
            bool any = false, ik = false;
            foreach (var o in PlayableGraph.OutputsFor(this))
            {
                var g = o.graph;
                if (!g.playing || g.destroyed || g.mode == DirectorUpdateMode.Manual) continue;
                g.Advance(g.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledDeltaTime : Time.deltaTime);
                any = true;
                foreach (var n in g.nodes) ik |= n.applyPlayableIK && n.Valid;
            }
            // Unity calls OnAnimatorMove each frame on an Animator that runs its controller, but
            // this stub never runs the controller. Only an Animator fed by a graph that advanced
            // this frame gets the call, so a stopped, manual or destroyed graph leaves it silent.
            if (!any) return;
            foreach (var mb in GetComponents<MonoBehaviour>())
                if (mb && mb.isActiveAndEnabled) EngineHost.Send(mb, "OnAnimatorMove");
            if (!ik) return;
            for (int i = 0; i < 4; i++) ikPosSet[i] = ikRotSet[i] = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
                if (mb && mb.isActiveAndEnabled) EngineHost.Send(mb, "OnAnimatorIK", 0);
        }
    }
}

namespace UnityEngine.Playables
{
    internal sealed partial class PlayableNode
    {
        public double speed = 1;
        public bool paused, applyPlayableIK, removeStartOffset;
    }

    public partial struct PlayableGraph
    {
        /// <summary>An output: the graph plays its source into the target Animator.</summary>
        internal sealed class Output { public Graph graph; public Animator target; public PlayableNode source; }
        static readonly List<Output> outputs = new List<Output>();

        internal sealed partial class Graph
        {
            int advancedFrame = -1;
            /// <summary>Once a frame: every playing node's time moves on by dt x its speed.</summary>
            public void Advance(float dt)
            {
                if (advancedFrame == Time.frameCount) return;
                advancedFrame = Time.frameCount;
                foreach (var n in nodes) if (!n.paused && !n.destroyed) n.time += dt * n.speed;
            }
        }

        internal Output AddOutput(Animator target)
        {
            outputs.RemoveAll(o => o.graph.destroyed || !o.target);
            var o = new Output { graph = g, target = target };
            outputs.Add(o);
            return o;
        }

        internal static List<Output> OutputsFor(Animator a)
        {
            outputs.RemoveAll(o => o.graph.destroyed || !o.target);
            return outputs.FindAll(o => o.target == a);
        }

        public bool Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var n = ((INode)input).Node;
            if (n == null || inputPort < 0 || inputPort >= n.inputs.Length) return false;
            n.inputs[inputPort] = null;
            n.weights[inputPort] = 0f;
            return true;
        }
    }

    /// <summary>An untyped playable (what GetInput returns); a disconnected input is a null one.</summary>
    public partial struct Playable : IPlayable, INode
    {
        internal PlayableNode node;
        PlayableNode INode.Node => node;
        public bool IsNull() => node == null || !node.Valid;
    }

    public static partial class PlayableExtensions
    {
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var n = NodeOf(playable);
            if (n == null || n.destroyed) return;
            n.destroyed = true;
            if (n.graph == null) return;
            n.graph.nodes.Remove(n);
            foreach (var p in n.graph.nodes)
                for (int i = 0; i < p.inputs.Length; i++) if (p.inputs[i] == n) { p.inputs[i] = null; p.weights[i] = 0f; }
        }
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => NodeOf(playable).speed = value;
        public static void Pause<U>(this U playable) where U : struct, IPlayable => NodeOf(playable).paused = true;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => NodeOf(playable).inputs.Length;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = NodeOf(playable);
            System.Array.Resize(ref n.inputs, value);
            System.Array.Resize(ref n.weights, value);
        }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = NodeOf(playable);
            return new Playable { node = inputPort >= 0 && inputPort < n.inputs.Length ? n.inputs[inputPort] : null };
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public partial struct AnimationClipPlayable
    {
        public void SetApplyPlayableIK(bool value) => ((INode)this).Node.applyPlayableIK = value;
        // Unity keeps this one internal; the project finds it by reflection.
        internal void SetRemoveStartOffset(bool value) => ((INode)this).Node.removeStartOffset = value;
    }

    public partial struct AnimationLayerMixerPlayable : IPlayable, INode
    {
        PlayableNode node;
        readonly Dictionary<uint, AvatarMask> masks;
        PlayableNode INode.Node => node;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
            => new AnimationLayerMixerPlayable(graph.Add(inputCount, null));
        AnimationLayerMixerPlayable(PlayableNode n) { node = n; masks = new Dictionary<uint, AvatarMask>(); }
        /// <summary>
        /// The mask is only stored. In Unity it limits which bones the layer drives, but here it
        /// changes nothing, as this stub builds no pose.
        /// </summary>
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => masks[layerIndex] = mask;
    }
}
