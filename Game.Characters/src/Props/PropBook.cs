/*
 * A ScriptableObject that catalogs the built-in props, the spots where they rest and the reach
 * clips used to pick them up or put them down. Each Prop is drawn from primitive Parts and carries
 * Grips for holding it. Entries link to each other by plain strings: Prop.home names a Spot id,
 * Spot.reach names a Reach clip, and Reach.grip names a Grip. FindProp, FindSpot and FindReach
 * resolve those strings and return null when nothing matches, and GripFor picks a grip for a given
 * hand. FillDefaults overwrites all three lists with a fixed default set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Props
{
    /// <summary>
    /// 系统自带道具目录（资源；Editor 菜单生成）。
    ///
    /// 一条记录把一件道具的全部信息收在一起：长什么样（由自制零件拼成）、
    /// 拿在哪只手里（握法）、平时放在哪里（位置）、去哪里拿和放（站位与动作）。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Prop Book", fileName = "PropBook")]
    public sealed class PropBook : ScriptableObject
    {
        /// <summary>零件（自己拼的网格板块）。</summary>
        [Serializable] public class Part
        {
            [Tooltip("cube / cylinder / sphere / capsule")]
            public string shape = "cube";
            [Tooltip("相对道具原点（底面中心）的位置，米")]
            public Vector3 center;
            /// <summary>
            /// Size is per axis in metres around center, and defaults to a 5 cm cube. A mesh named
            /// in the mesh field is meant to be built at the shape's unit size, so this same size
            /// still scales it.
            /// </summary>
            public Vector3 size = new Vector3(0.05f, 0.05f, 0.05f);
            public Color color = Color.white;
            /// <summary>
            /// Euler angles are applied about the part's own center, not the prop origin, so a
            /// rotated part keeps its center where it is.
            /// </summary>
            public Vector3 euler;                  // 朝向（绕自己中心转，度）
            [Tooltip("贴图（Resources/PropMeshes 里的名字；空 = 纯色）")]
            public string texture;
            [Tooltip("自制网格（Resources/PropMeshes 里的名字，按上面形状的单位尺寸做；空 = 用基本形状）")]
            public string mesh;
            /// <summary>
            /// Any negative value is a sentinel, not a real smoothness. Per the tooltip it falls
            /// back to 0.35.
            /// </summary>
            [Tooltip("光滑度（-1 = 默认 0.35）")]
            public float smoothness = -1f;
            [Tooltip("金属度")]
            public float metallic;
            [Tooltip("自发光强度（0 = 不发光；有贴图时按贴图的颜色发光）")]
            public float emission;
            [Tooltip("整套材质（Resources/PropMeshes 里的材质名，例如 AI 生成模型带的法线 / 金属度贴图）；" +
                     "填了就用它，上面的颜色、光滑度、贴图都不看")]
            public string material;
        }

        /// <summary>握法：抓点在手上的相对位姿。</summary>
        [Serializable] public class Grip
        {
            /// <summary>
            /// GripFor compares names exactly. An empty name only matches grips whose name is also
            /// empty, and a null request is turned into "" first.
            /// </summary>
            [Tooltip("名字（同一个道具不同的拿法，例如 side、top、palm）；空 = 默认")]
            public string name = "";
            [Tooltip("R / L")]
            public string hand = "R";
            [Tooltip("抓点在手坐标系里的位置（米）")]
            public Vector3 pos;
            [Tooltip("道具在手坐标系里的朝向")]
            public Vector3 euler;
            [Tooltip("这种拿法下保持竖直（提着罐子走路：罐子不会跟着手腕转歪）")]
            public bool upright;

            /// <summary>
            /// Only the exact string "L" counts as left. "R", "" or a lowercase "l" all read as
            /// right.
            /// </summary>
            public bool Right => hand != "L";
            /// <summary>
            /// Builds a new Grip for the other hand by mirroring across the hand's YZ plane: x of
            /// the position is negated, and the y and z rotation angles are negated while x is
            /// kept. The source grip is not changed. Example: a right grip at pos (0.015, 0.015,
            /// 0.06) with euler (0, -45, 0) becomes a left grip at (-0.015, 0.015, 0.06) with euler
            /// (0, 45, 0).
            /// </summary>
            public Grip Mirrored() => new Grip
            {
                name = name, hand = Right ? "L" : "R",
                pos = new Vector3(-pos.x, pos.y, pos.z),
                euler = new Vector3(euler.x, -euler.y, -euler.z),
                upright = upright,
            };
        }

        [Serializable] public class Prop
        {
            /// <summary>
            /// id is the key FindProp matches. home must equal some Spot.id for the prop to have a
            /// resting place.
            /// </summary>
            public string id;
            public string label;
            [Tooltip("抓点：手抓住的那一点在道具自己坐标系里的位置（米）")]
            public Vector3 grasp = new Vector3(0, 0.03f, 0);
            public List<Part> parts = new List<Part>();
            [Tooltip("灰盒里同名的摆设（这个道具替代它，运行时把它藏起来）")]
            public string replaces = "";
            [Tooltip("平时放在哪个位置（Spot id）")]
            public string home;
            [Tooltip("两只手拿（both）时，道具原点相对两掌心中点的偏移")]
            public Vector3 bothOffset;
            /// <summary>
            /// This prop-wide flag is separate from Grip.upright, which applies only to the grip
            /// that sets it.
            /// </summary>
            [Tooltip("拿在手里时始终保持竖直（碗、锅：不会被手转歪）")]
            public bool upright;
            public List<Grip> grips = new List<Grip>();

            /// <summary>
            /// Tries four steps in order, and the first hit wins: same hand with the same name;
            /// other hand with the same name, mirrored; same hand with any name; the first grip in
            /// the list, mirrored if it is on the wrong side. Example on the default Can (grips
            /// "hand" R and "palm" R): GripFor(false, "palm") fails step one, then mirrors palm to
            /// (0, -0, 0.07)... more precisely to pos (-0, 0.07, 0). GripFor(true, "side") falls to
            /// step three and returns "hand", the first right grip. The method never returns null.
            /// </summary>
            public Grip GripFor(bool right, string name = null)
            {
                name = name ?? "";
                foreach (var g in grips) if (g.Right == right && g.name == name) return g;
                foreach (var g in grips) if (g.Right != right && g.name == name) return g.Mirrored();
                foreach (var g in grips) if (g.Right == right) return g;
                // The loop returns on its first pass, so it simply takes the first grip when the
                // list is not empty.
                foreach (var g in grips) return g.Right == right ? g : g.Mirrored();
                // Runs only when grips is empty. The result has zero position and rotation, an
                // empty name and upright false, on the requested hand.
                return new Grip { hand = right ? "R" : "L" };
            }
        }

        [Serializable] public class Spot
        {
            /// <summary>
            /// id is the key FindSpot matches, and Prop.home refers to it.
            /// </summary>
            public string id;
            public string label;
            [Tooltip("道具原点放在这里（房间坐标，米）")]
            public Vector3 position;
            /// <summary>
            /// yaw is a single rotation angle around the vertical axis for the placed prop. The
            /// defaults use 0 and 90.
            /// </summary>
            public float yaw;
            [Tooltip("站 / 坐在哪个场所点上够得着；空 = 不用走过去")]
            public string point;
            [Tooltip("在这里拿 / 放默认用的动作")]
            public string reach;
            [Tooltip("放在这里的道具看不见（口袋里、收起来）")]
            public bool hidden;
        }

        [Serializable] public class Reach
        {
            /// <summary>
            /// clip is both the animation name and the key FindReach matches, so two Reach entries
            /// sharing a clip would hide the later one.
            /// </summary>
            public string clip;
            [Tooltip("手碰到东西的时刻（秒）")]
            public float contact;
            /// <summary>
            /// Both times are measured from the start of the clip. Example: the DrinkR reach grabs
            /// at 1 s and puts the mug back at 3.7 s, so the mug is in hand for 2.7 s.
            /// </summary>
            [Tooltip("同一个动作里把东西放回原处的时刻（秒）；0 = 不放回")]
            public float release;
            [Tooltip("R / L")]
            public string hand = "R";
            [Tooltip("不用 IK 去够（口袋里掏东西）")]
            public bool noIK;
            public float lead = 0.5f;
            public float after = 0.5f;
            [Tooltip("用哪种握法")]
            public string grip = "";

            /// <summary>
            /// Same rule as Grip.Right: anything other than "L" means the right hand.
            /// </summary>
            public bool Right => hand != "L";
        }

        /// <summary>
        /// These three lists are serialized with the asset. FillDefaults replaces them wholesale,
        /// so hand edits are lost when it runs.
        /// </summary>
        public List<Prop> props = new List<Prop>();
        public List<Spot> spots = new List<Spot>();
        public List<Reach> reaches = new List<Reach>();

        /// <summary>
        /// Linear scan where the first match wins, so a later entry with a duplicate id can never
        /// be found. Null entries in the serialized list are skipped.
        /// </summary>
        public Prop FindProp(string id)
        {
            foreach (var p in props) if (p != null && p.id == id) return p;
            return null;
        }
        /// <summary>
        /// Same first-match linear scan as FindProp, keyed on Spot.id.
        /// </summary>
        public Spot FindSpot(string id)
        {
            foreach (var s in spots) if (s != null && s.id == id) return s;
            return null;
        }
        /// <summary>
        /// Same first-match linear scan, keyed on the clip name rather than an id.
        /// </summary>
        public Reach FindReach(string clip)
        {
            foreach (var r in reaches) if (r != null && r.clip == clip) return r;
            return null;
        }

        // 下面尺寸按真人量 ——————

        static readonly Color Dark = new Color(0.12f, 0.12f, 0.14f);
        /// <summary>
        /// Shared colours reused by several default props, such as the can lid, spoon, spatula
        /// handle and pan handle.
        /// </summary>
        static readonly Color Silver = new Color(0.78f, 0.78f, 0.80f);
        static readonly Color Wood = new Color(0.62f, 0.45f, 0.30f);

        /// <summary>
        /// Small factories that keep the default tables short. euler defaults to zero rotation, and
        /// Ball takes no rotation at all.
        /// </summary>
        static Part Box(Vector3 c, Vector3 s, Color col, Vector3 euler = default)
            => new Part { shape = "cube", center = c, size = s, color = col, euler = euler };
        static Part Cyl(Vector3 c, Vector3 s, Color col, Vector3 euler = default)
            => new Part { shape = "cylinder", center = c, size = s, color = col, euler = euler };
        static Part Ball(Vector3 c, Vector3 s, Color col)
            => new Part { shape = "sphere", center = c, size = s, color = col };

        /// <summary>
        /// Defaults to the right hand and no upright lock. Mirrored or GripFor supply the left hand
        /// when it is asked for.
        /// </summary>
        static Grip G(string name, Vector3 pos, Vector3 euler = default, string hand = "R",
                      bool upright = false)
            => new Grip { name = name, hand = hand, pos = pos, euler = euler, upright = upright };

        /// <summary>
        /// Positional shorthand for a Spot. hidden defaults to false, so only spots that pass true,
        /// such as the pocket, drawer, fridge, trash and bowl, hide what rests there.
        /// </summary>
        static Spot S(string id, string label, Vector3 pos, float yaw,
                      string point, string reach, bool hidden = false)
            => new Spot { id = id, label = label, position = pos, yaw = yaw,
                          point = point, reach = reach, hidden = hidden };

        /// <summary>
        /// Its defaults match the Reach field initialisers: right hand, no release, empty grip, IK
        /// on, and lead and after of 0.5.
        /// </summary>
        static Reach R(string clip, float contact, string hand = "R", float release = 0f,
                       string grip = "", bool noIK = false, float lead = 0.5f, float after = 0.5f)
            => new Reach { clip = clip, contact = contact, hand = hand, release = release,
                           grip = grip, noIK = noIK, lead = lead, after = after };

        /// <summary>
        /// Builds the linked default data. Example trace: Bowl's home Counter_Bowl names reach
        /// MX_06 with grip "side", which matches Bowl's only grip. Can's home Fridge_Shelf is
        /// hidden and uses MX_03, whose grip "hand" picks the Can's upright hand grip, with noIK
        /// set. Mug's Desk_Mug uses DrinkR with grip "palm", contact at 1 s and release at 3.7 s.
        /// Phone and Spoon rest at hidden spots placed at the origin with no point and no reach.
        /// </summary>
        public void FillDefaults()
        {
            // 道具 ——————
            props = new List<Prop>
            {
                new Prop { id = "Phone", label = "手机", home = "Pocket",
                    grasp = new Vector3(0, 0.05f, 0),
                    parts = { Box(new Vector3(0, 0.0725f, 0), new Vector3(0.07f, 0.145f, 0.009f), Dark),
                              Box(new Vector3(0, 0.0725f, 0.0047f), new Vector3(0.062f, 0.13f, 0.001f),
                                  new Color(0.3f, 0.5f, 0.7f)) },
                    grips = { G("palm", new Vector3(0, 0.02f, 0), new Vector3(-90f, 180f, 0), "R") } },

                // 马克杯：原点在底面中心；换成自制网格就按 0.08×0.095×0.08 的单位做，抓点不用改
                new Prop { id = "Mug", label = "马克杯", home = "Desk_Mug",
                    grasp = new Vector3(0, 0.045f, 0), replaces = "Mug",
                    parts = { Cyl(new Vector3(0, 0.0475f, 0), new Vector3(0.08f, 0.095f, 0.08f),
                                  new Color(0.95f, 0.86f, 0.75f)),
                              Box(new Vector3(0.048f, 0.05f, 0), new Vector3(0.02f, 0.05f, 0.012f),
                                  new Color(0.95f, 0.86f, 0.75f)) },
                    grips = { G("palm", new Vector3(0, 0.062f, 0)) } },

                // 饮料罐：握法 hand / palm 两种；提着走用 upright（罐子始终竖直，不会被手腕转歪）
                new Prop { id = "Can", label = "饮料罐", home = "Fridge_Shelf",
                    grasp = new Vector3(0, 0.06f, 0),
                    parts = { Cyl(new Vector3(0, 0.06f, 0), new Vector3(0.066f, 0.12f, 0.066f),
                                  new Color(0.85f, 0.18f, 0.22f)),
                              Cyl(new Vector3(0, 0.121f, 0), new Vector3(0.06f, 0.004f, 0.06f), Silver) },
                    grips = { G("hand", new Vector3(0, 0.045f, 0.02f), new Vector3(0, 0, 0), "R",
                                upright: true),
                              G("palm", new Vector3(0, 0.07f, 0)) } },

                // 饭碗：底面中心原点
                new Prop { id = "Bowl", label = "饭碗", home = "Counter_Bowl",
                    grasp = new Vector3(0, 0.03f, 0), upright = true, bothOffset = new Vector3(0, -0.05f, 0.02f),
                    parts = { Cyl(new Vector3(0, 0.03f, 0), new Vector3(0.14f, 0.06f, 0.14f),
                                  new Color(0.96f, 0.96f, 0.94f)),
                              Ball(new Vector3(0, 0.056f, 0), new Vector3(0.12f, 0.04f, 0.12f),
                                  new Color(0.93f, 0.8f, 0.45f)) },
                    grips = { G("side", new Vector3(0, 0.085f, 0)) } },

                // 勺子：柄 + 浅勺头
                new Prop { id = "Spoon", label = "勺子", home = "BowlSpoon",
                    grasp = new Vector3(0, 0.003f, 0.03f),
                    parts = { Box(new Vector3(0, 0.003f, 0.06f), new Vector3(0.012f, 0.005f, 0.12f), Silver),
                              Ball(new Vector3(0, 0.004f, 0.135f), new Vector3(0.035f, 0.01f, 0.045f),
                                   Silver) },
                    grips = { G("", new Vector3(0, 0.015f, 0), new Vector3(0, 90f, 0)) } },

                // 锅铲：木柄 + 薄铲片（握的是柄）
                new Prop { id = "Spatula", label = "锅铲", home = "Counter_Tools",
                    grasp = new Vector3(0, 0.006f, 0.05f),
                    parts = { Box(new Vector3(0, 0.006f, 0.08f), new Vector3(0.022f, 0.012f, 0.16f), Wood),
                              Box(new Vector3(0, 0.003f, 0.2f), new Vector3(0.07f, 0.004f, 0.08f), Dark) },
                    grips = { G("", new Vector3(0, 0.02f, 0), new Vector3(0, -90f, 0)) } },

                new Prop { id = "Pen", label = "笔", home = "Desk_Pen",
                    grasp = new Vector3(0, 0.0045f, 0.04f),
                    parts = { Cyl(new Vector3(0, 0.0045f, 0.07f), new Vector3(0.009f, 0.14f, 0.009f),
                                  new Color(0.2f, 0.35f, 0.75f), new Vector3(90f, 0, 0)) },
                    grips = { G("", new Vector3(0.015f, 0.015f, 0.06f), new Vector3(0, -45f, 0)) } },

                // 购物袋：纸袋身（底面中心原点）+ 提手；提着走
                new Prop { id = "Bag", label = "购物袋", home = "Drawer",
                    grasp = new Vector3(0, 0.41f, 0), upright = true,
                    parts = { Box(new Vector3(0, 0.17f, 0), new Vector3(0.30f, 0.34f, 0.13f),
                                  new Color(0.86f, 0.79f, 0.62f)),
                              Box(new Vector3(-0.07f, 0.375f, 0), new Vector3(0.015f, 0.07f, 0.015f),
                                  new Color(0.86f, 0.79f, 0.62f)),
                              Box(new Vector3(0.07f, 0.375f, 0), new Vector3(0.015f, 0.07f, 0.015f),
                                  new Color(0.86f, 0.79f, 0.62f)),
                              Box(new Vector3(0, 0.41f, 0), new Vector3(0.16f, 0.015f, 0.015f),
                                  new Color(0.86f, 0.79f, 0.62f)),
                              // 购物袋露着的青菜
                              Cyl(new Vector3(0.09f, 0.36f, 0.02f), new Vector3(0.03f, 0.2f, 0.03f),
                                  new Color(0.45f, 0.75f, 0.35f)) },
                    grips = { G("hang", new Vector3(0, 0.015f, 0.03f)) } },

                new Prop { id = "Controller", label = "游戏手柄", home = "Bed_Controller",
                    grasp = new Vector3(0, 0.015f, 0), bothOffset = new Vector3(0, -0.02f, 0.02f),
                    parts = { Box(new Vector3(0, 0.015f, 0), new Vector3(0.15f, 0.03f, 0.065f), Dark),
                              Box(new Vector3(-0.055f, 0.012f, -0.03f), new Vector3(0.04f, 0.025f, 0.05f), Dark),
                              Box(new Vector3(0.055f, 0.012f, -0.03f), new Vector3(0.04f, 0.025f, 0.05f), Dark) },
                    grips = { G("", new Vector3(0, 0.03f, 0), new Vector3(0, 0, 0), "R") } },

                new Prop { id = "Notebook", label = "笔记本", home = "Desk_Notebook",
                    parts = { Box(new Vector3(0, 0.006f, 0), new Vector3(0.21f, 0.012f, 0.28f),
                                  new Color(0.93f, 0.92f, 0.86f)),
                              Box(new Vector3(0, 0.0125f, 0), new Vector3(0.19f, 0.001f, 0.26f),
                                  new Color(0.98f, 0.98f, 0.97f)) } },

                new Prop { id = "Keyboard", label = "键盘", home = "Desk_Keyboard",
                    parts = { Box(new Vector3(0, 0.01f, 0), new Vector3(0.13f, 0.02f, 0.40f),
                                  new Color(0.25f, 0.25f, 0.28f)) } },

                new Prop { id = "Pan", label = "平底锅", home = "Cooktop_Pan",
                    parts = { Cyl(new Vector3(0, 0.025f, 0), new Vector3(0.26f, 0.05f, 0.26f), Dark),
                              Box(new Vector3(-0.20f, 0.04f, 0), new Vector3(0.16f, 0.02f, 0.03f), Wood) } },
            };

            // 地点 ——————
            spots = new List<Spot>
            {
                S("Pocket", "口袋", Vector3.zero, 0f, "", "", true),
                S("Desk_Mug", "书桌右手边（杯子）", new Vector3(0.88f, 0.76f, 0.44f), 0f,
                  "Desk_Sit", "MC_SitChairTable_Idle_06_DrinkR"),
                S("Desk_Can", "书桌右手边（饮料）", new Vector3(0.85f, 0.76f, 0.58f), 0f,
                  "Desk_Sit", "MC_SitChairTable_Idle_06_DrinkR"),
                S("Desk_Pen", "笔记本旁边", new Vector3(1.1f, 0.765f, 0.88f), 0f,
                  "Desk_Sit", "MC_SitChairTable_Idle_13_WriteLetter_Start"),
                S("Desk_Notebook", "键盘后面", new Vector3(1.13f, 0.76f, 0.72f), 0f, "", ""),
                S("Desk_Keyboard", "键盘", new Vector3(1f, 0.76f, 0.77f), 0f, "", ""),
                S("Counter_Tools", "灶台边（锅铲）", new Vector3(0.83f, 0.905f, -0.64f), 90f,
                  "Kitchen_Cook", "MX_06_Picking_Up_An_Object_With_One_Hand"),
                S("Cooktop_Pan", "灶上", new Vector3(1.02f, 0.911f, -0.45f), 0f, "", ""),
                S("Counter_Bowl", "操作台（碗）", new Vector3(0.95f, 0.9f, -1f), 0f,
                  "Kitchen_Prep", "MX_06_Picking_Up_An_Object_With_One_Hand"),
                S("Counter_Bag", "操作台（购物袋）", new Vector3(0.98f, 0.9f, -1.15f), 90f,
                  "Kitchen_Prep", "MX_06_Picking_Up_An_Object_With_One_Hand"),
                S("Trash", "垃圾桶", new Vector3(1f, 0.3f, -1.2f), 0f,
                  "Kitchen_Prep", "MX_06_Picking_Up_An_Object_With_One_Hand", true),
                S("Drawer", "柜子里", new Vector3(1f, 0.3f, -1f), 0f,
                  "Kitchen_Prep", "MX_03_Reaching_To_Rummage_Through_Items", true),
                S("Fridge_Shelf", "冰箱里", new Vector3(1f, 1f, -1.95f), 0f,
                  "Fridge", "MX_03_Reaching_To_Rummage_Through_Items", true),
                S("BowlSpoon", "碗里", Vector3.zero, 0f, "", "", true),
                S("Bed_Controller", "床上（手柄）", new Vector3(-0.62f, 0.65f, 0.55f), 90f,
                  "Bed_SitEdge", "MC_SitChair_Idle_05_PhoneTalk_Start"),
            };

            // 动作 ——————
            reaches = new List<Reach>
            {
                new Reach { clip = "MX_06_Picking_Up_An_Object_With_One_Hand", contact = 1.3f,
                            hand = "R", grip = "side", lead = 0.6f, after = 0.5f },
                new Reach { clip = "MX_03_Reaching_To_Rummage_Through_Items", contact = 2f,
                            hand = "R", grip = "hand", noIK = true },
                new Reach { clip = "KA_Idle31_PickUp", contact = 1.5f, hand = "R" },
                new Reach { clip = "KA_Idle82_PickUp_L", contact = 1.5f, hand = "L" },
                new Reach { clip = "MC_SitChairTable_Idle_06_DrinkR", contact = 1f,
                            hand = "R", release = 3.7f, grip = "palm" },
                new Reach { clip = "MC_SitChairTable_Idle_13_WriteLetter_Start", contact = 0.9f,
                            hand = "R" },
                new Reach { clip = "MC_SitChairTable_Idle_13_WriteLetter_Stop", contact = 0.6f,
                            hand = "R" },
                new Reach { clip = "MC_SitChairTable_Idle_20_EatSpoon_Start", contact = 1f,
                            hand = "R", noIK = true },
                new Reach { clip = "MC_SitChairTable_Idle_20_EatSpoon_Stop", contact = 0.9f,
                            hand = "R", noIK = true },
                new Reach { clip = "MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_Start", contact = 0.6f,
                            hand = "R", grip = "palm", noIK = true },
                new Reach { clip = "MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_Stop", contact = 1f,
                            hand = "R", noIK = true },
                new Reach { clip = "MX_21_Standing_Texting_On_Phone", contact = 0.8f,
                            hand = "R", grip = "palm", noIK = true },
                new Reach { clip = "MX_22_Female_Standing_Talking_On_Phone", contact = 0.9f,
                            hand = "R", grip = "palm", noIK = true },
                new Reach { clip = "MC_SitChair_Idle_05_PhoneTalk_Start", contact = 1f,
                            hand = "R" },
            };
        }
    }
}
