/*
 * Module installer that builds the character at startup. It hides the greybox preview figure,
 * instantiates the prefab under a new "[Characters]" root at the chosen scale and adds the look
 * and face components. It then puts the motion, IK, prop, walking, action, actor and cover-dancer
 * components on the humanoid Animator's object. The configured actor is placed at the spawn point
 * and the idle plays with no fade. Install stops with a warning if there is no prefab or no
 * humanoid Animator.
 */
using UnityEngine;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Characters.Props;
using Game.Characters.Walk;
using Game.Contracts;
using Game.Core;

namespace Game.Characters
{
    /// <summary>
    /// 实例化角色，接好组件（动画 / IK / 道具 / 行走 / 运动能力）。
    /// 换卡通角色：换 prefab 即可，组件与逻辑都不依赖具体角色。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Modules/Characters", fileName = "Characters")]
    public sealed class CharacterInstaller : ModuleInstaller
    {
        public GameObject prefab;
        public string characterId = "Rusk";

        [Tooltip("角色缩放（Rusk 1.26 ≈ 含猫耳 1.66 m）")]
        public float scale = 1.26f;
        [Tooltip("出生的场所点 id")] public string spawnPoint = "Center_Idle";
        [Tooltip("出生后播放的待机动作")] public string idle = "KA_Idle01_breathing";
        [Tooltip("运行时藏起来的灰盒参考人偶（名字包含这段文字）")] public string hidePreview = "Preview";
        [Tooltip("角色受光上限（lilToon _LightMaxLimit，原来 1）：调低一点，强光下不会亮得发白")]
        [Range(0.5f, 1f)] public float lightMax = 0.85f;
        public MotionLibrary library;
        [Tooltip("各场所点的进入 / 停留 / 离开动作")]
        public PlaceMotions places;

        /// <summary>
        /// Sets the inherited phase to Characters each time the asset is enabled.
        /// </summary>
        private void OnEnable() => phase = Phase.Characters;

        public override void Install()
        {
            // Runs before the prefab check, so the preview figure is hidden even when no character
            // is built.
            HidePreview();
            if (!prefab) { Debug.LogWarning("[Characters] no prefab"); return; }
            var root = new GameObject("[Characters]");
            var model = Object.Instantiate(prefab, root.transform);
            model.name = characterId;
            // Scale is set on the model root; CharacterActor later reads lossyScale.y, so 1.26
            // here reaches the enter-pose math.
            model.transform.localScale = Vector3.one * scale;

            if (!model.TryGetComponent(out CharacterLook p)) p = model.AddComponent<CharacterLook>();
            p.lightMax = lightMax;
            if (!model.GetComponent<CharacterFace>()) model.AddComponent<CharacterFace>();
            var animator = model.GetComponentInChildren<Animator>();
            if (!animator || !animator.isHuman) { Debug.LogWarning("[Characters] prefab has no humanoid Animator"); return; }
            // The Animator can sit on a child of the model root, and every gameplay component goes
            // on that object, next to the Animator that CharacterActor fetches with GetComponent.
            var body = animator.gameObject;
            if (!body.TryGetComponent(out MotionPlayer motion)) motion = body.AddComponent<MotionPlayer>();
            // The library is assigned before the actor is added, so it is already set when the
            // actor's Awake collects its components.
            motion.library = library;
            if (!body.GetComponent<BodyIK>()) body.AddComponent<BodyIK>();
            if (!body.GetComponent<PropSocket>()) body.AddComponent<PropSocket>();
            if (!body.GetComponent<Locomotion>()) body.AddComponent<Locomotion>();
            if (!body.GetComponent<ActionRunner>()) body.AddComponent<ActionRunner>();
            if (!body.TryGetComponent(out CharacterActor actor)) actor = body.AddComponent<CharacterActor>();
            // The id and Places are set after AddComponent, so the actor's Awake has already run
            // without them.
            actor.Setup(characterId);
            actor.Places = places;
            // 替身舞者（镜头转场时用）。
            if (!body.GetComponent<CoverDancer>()) body.AddComponent<CoverDancer>();

            InteractionPoint spawn = InteractionPoint.Find(spawnPoint);
            // Spawn height is forced to 0 and Place becomes the point's id; a missing spawn point
            // leaves the model where the prefab put it.
            if (spawn) actor.PlaceAt(new Vector3(spawn.Position.x, 0, spawn.Position.z), spawn.Yaw, spawn.id);
            if (!string.IsNullOrEmpty(idle)) motion.Play(idle, 0f);
        }

        /// <summary>隐藏灰盒参考人偶。</summary>
        private void HidePreview()
        {
            if (string.IsNullOrEmpty(hidePreview)) return;
            // Looked up by exact name in the scene; without it nothing is hidden.
            var greybox = GameObject.Find("Room_Greybox");
            if (!greybox) return;
            foreach (var t in greybox.GetComponentsInChildren<Transform>(true))
            {
                if (t == greybox.transform) continue;
                // The greybox root itself is skipped, and only the first matching node with an
                // Animator at or below it is deactivated.
                if (t.name.Contains(hidePreview) && t.GetComponentInChildren<Animator>(true))
                {
                    t.gameObject.SetActive(false);
                    break;
                }
            }
        }
    }
}
