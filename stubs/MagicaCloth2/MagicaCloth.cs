// Stand-in for MagicaCloth2 (not its code): only what the project calls. The cloth is checked
// and kept; no simulation runs (cloth only moves what is drawn).
using System.Collections.Generic;
using UnityEngine;

namespace MagicaCloth2
{
    public static class ClothProcess
    {
        public enum ClothType { MeshCloth, BoneCloth }
    }

    /// <summary>Per-vertex role of a mesh cloth.</summary>
    public struct VertexAttribute
    {
        public byte Value;
        VertexAttribute(byte v) { Value = v; }
        public static readonly VertexAttribute Invalid = new VertexAttribute(0);
        public static readonly VertexAttribute Fixed = new VertexAttribute(1);
        public static readonly VertexAttribute Move = new VertexAttribute(2);
        public bool IsMove() => Value == 2;
        public bool IsFixed() => Value == 1;
    }

    public class CurveSerializeData
    {
        public float value;
    }

    public class AngleConstraint
    {
        public bool useAngleRestoration;
        public CurveSerializeData stiffness = new CurveSerializeData();
    }

    public class AngleLimitConstraint
    {
        public bool useAngleLimit;
        public CurveSerializeData limitAngle = new CurveSerializeData();
    }

    public class MotionConstraint
    {
        public bool useMaxDistance;
        public CurveSerializeData maxDistance = new CurveSerializeData();
    }

    public class ColliderCollisionConstraint
    {
        public enum Mode { None, Point, Edge }
        public Mode mode = Mode.Point;
        public List<ColliderComponent> colliderList = new List<ColliderComponent>();
    }

    public class InertiaConstraint
    {
        public enum TeleportMode { None, Reset, Keep }
        public TeleportMode teleportMode;
    }

    public class ClothSerializeData
    {
        public ClothProcess.ClothType clothType;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public List<Transform> rootBones = new List<Transform>();
        public float gravity = 5f;
        public CurveSerializeData damping = new CurveSerializeData();
        public CurveSerializeData radius = new CurveSerializeData();
        public AngleConstraint angleRestorationConstraint = new AngleConstraint();
        public AngleLimitConstraint angleLimitConstraint = new AngleLimitConstraint();
        public MotionConstraint motionConstraint = new MotionConstraint();
        public ColliderCollisionConstraint colliderCollisionConstraint = new ColliderCollisionConstraint();
        public InertiaConstraint inertiaConstraint = new InertiaConstraint();
    }

    public class ClothSerializeData2
    {
        /// <summary>One attribute array per source renderer, one entry per vertex.</summary>
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
    }

    public class MagicaCloth : MonoBehaviour
    {
        readonly ClothSerializeData data = new ClothSerializeData();
        readonly ClothSerializeData2 data2 = new ClothSerializeData2();
        bool valid, autoBuild = true;

        public ClothSerializeData SerializeData => data;
        public ClothSerializeData2 GetSerializeData2() => data2;
        /// <summary>
        /// In this stub autoBuild is never read, so this call changes nothing. In MagicaCloth2 it
        /// keeps the component from building itself on start, so that BuildAndRun can be called
        /// after setup.
        /// </summary>
        public void DisableAutoBuild() => autoBuild = false;
        public bool IsValid() => valid;

        /// <summary>Checks the setup the way a build would: a mesh cloth needs readable source meshes with
        /// one attribute per vertex; a bone cloth needs root bones.</summary>
        public bool BuildAndRun()
        {
            // This only checks the setup and sets IsValid at once. MagicaCloth2's BuildAndRun also
            // builds the cloth and starts its simulation.
            valid = false;
            if (data.clothType == ClothProcess.ClothType.BoneCloth)
            {
                if (data.rootBones.Count == 0) return false;
                foreach (var b in data.rootBones) if (!b) return false;
            }
            else
            {
                if (data.sourceRenderers.Count == 0) return false;
                for (int i = 0; i < data.sourceRenderers.Count; i++)
                {
                    var smr = data.sourceRenderers[i] as SkinnedMeshRenderer;
                    Mesh mesh = smr ? smr.sharedMesh : null;
                    if (!mesh || !mesh.isReadable) return false;
                    if (i < data2.vertexAttributeList.Count && data2.vertexAttributeList[i].Length != mesh.vertexCount) return false;
                }
            }
            valid = true;
            return true;
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 size;
        public Vector3 center;
    }

    public class MagicaSphereCollider : ColliderComponent
    {
        public void SetSize(float radius) => size = new Vector3(radius, 0f, 0f);
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X, Y, Z }
        public Direction direction;
        public bool alignedOnCenter;
        public void SetSize(float startRadius, float endRadius, float length) => size = new Vector3(startRadius, endRadius, length);
    }

    public class MagicaPlaneCollider : ColliderComponent { }
}
