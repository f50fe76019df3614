/*
 * Stores a Unity asset listing the things a character can do, each as an Activity that pairs an id
 * and label with the needs it meets, its usual length in game minutes, a start condition and a
 * multi-line script text. Find looks an entry up by id, while FillDefaults overwrites the list
 * with built-in entries and then appends the groups returned by ItemUse and Selfie. Every built-in
 * entry goes through the A helper, so its stored script has no leading or trailing blank lines.
 * The two string constants repeat, untrimmed, the script texts of the StudyStuck and ComputerStuck
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Life
{
    /// <summary>
    /// 活动表：AI 可选的全部「事情」——每件事一段「演出脚本」。
    /// 选中某件事就逐行执行对应的脚本（look at / play），
    /// 所以这张表里写的脚本就是可靠性的保证：写什么、做什么。
    /// 每件事平时做多久（minutes 游戏分钟）用于排一天的安排。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Activity Book", fileName = "ActivityBook")]
    public sealed class ActivityBook : ScriptableObject
    {
        /// <summary>
        /// Same command text as the StudyStuck default entry, but not trimmed: the verbatim literal
        /// starts with the newline after @" and ends with the newline before the closing quote, so
        /// compare it to a stored script only after calling Trim.
        /// </summary>
        public const string StudyStuckScript = @"
goto Desk_Sit
play MC_SitChairTable_Trans_SitChairTablePC
table 0 0 top=0.80 flat=8
loop MC_SitChairTablePC_05_LookAtThink 15
loop MC_SitChairTablePC_07_AngryType|MX_15_Sitting_At_A_Computer_And_Typing 20
loop MC_SitChairTablePC_03_LookAtScreen 10
loop MC_SitChairTablePC_05_LookAtThink 12
loop MX_15_Sitting_At_A_Computer_And_Typing 20
table off
play MC_SitChairTablePC_Trans_SitChairTable
";
        /// <summary>
        /// Character for character the same as StudyStuckScript; the ComputerStuck and StudyStuck
        /// entries in FillDefaults carry their own copies of this text, so editing either constant
        /// leaves the default entries unchanged.
        /// </summary>
        public const string ComputerStuckScript = @"
goto Desk_Sit
play MC_SitChairTable_Trans_SitChairTablePC
table 0 0 top=0.80 flat=8
loop MC_SitChairTablePC_05_LookAtThink 15
loop MC_SitChairTablePC_07_AngryType|MX_15_Sitting_At_A_Computer_And_Typing 20
loop MC_SitChairTablePC_03_LookAtScreen 10
loop MC_SitChairTablePC_05_LookAtThink 12
loop MX_15_Sitting_At_A_Computer_And_Typing 20
table off
play MC_SitChairTablePC_Trans_SitChairTable
";

        /// <summary>
        /// Marked serializable and made of public fields so Unity saves each entry inside the asset
        /// and shows it in the inspector.
        /// </summary>
        [System.Serializable]
        public class Activity
        {
            /// <summary>
            /// Key that Find matches with string ==, which is ordinal and case-sensitive; nothing
            /// here stops two entries from sharing an id.
            /// </summary>
            public string id;
            /// <summary>
            /// Display text only; the built-in entries put short Chinese phrases here.
            /// </summary>
            public string label;
            /// <summary>
            /// The inspector box grows from 6 to 30 visible lines; the defaults keep one command
            /// per line, some starting with ~ and some followed by a # remark, and A strips only
            /// the ends of the text, so remarks and inner padding stay.
            /// </summary>
            [TextArea(6, 30)]
            public string script;

            /// <summary>
            /// Starts as an empty array rather than null, so entries added in the inspector can be
            /// iterated without a null check; the defaults also pass empty arrays for Tidy and
            /// WaterPlant.
            /// </summary>
            [Tooltip("满足哪些需求：hunger 饿、energy 精力、fun 无聊、focus 专注、hygiene 清爽、social 想说话")]
            public string[] needs = new string[0];

            /// <summary>
            /// Built-in values range from 1 for Cheer up to 420 for Sleep; an entry created in the
            /// inspector starts at 20.
            /// </summary>
            [Tooltip("平时做多久（游戏分钟），一天的安排用")]
            public float minutes = 20f;

            /// <summary>
            /// Besides the words named in the tooltip, the defaults use a Name@Place form here,
            /// such as Bowl@Counter_Bowl for Eat and Can@Desk_Can for Tidy, while most entries
            /// leave it empty.
            /// </summary>
            [Tooltip("开始前要满足的条件，例如 standing（不在床上）、lying（在床上）；空 = 随时")]
            public string requires = "";
        }

        /// <summary>
        /// Serialized with the asset; FillDefaults replaces this list object outright instead of
        /// adding to it.
        /// </summary>
        public List<Activity> activities = new();

        /// <summary>
        /// Scans in list order and returns the first entry whose id is equal, so with duplicate ids
        /// the earlier one wins; null entries are skipped, a missing id returns null, and the list
        /// itself must not be null or the foreach throws.
        /// </summary>
        public Activity Find(string id)
        {
            foreach (var a in activities) if (a != null && a.id == id) return a;
            return null;
        }
        /// <summary>
        /// Shared factory for the built-in entries; Trim removes the newline after @" and the one
        /// before the closing quote, so "\ngoto Bed_Lie\nloop KA_Sleep_TurnToTheSide_Loop 600\n" is
        /// stored as those two lines only. The needs array is stored as the same reference that was
        /// passed in.
        /// </summary>
        private static Activity A(string id, string label, float minutes, string[] needs, string requires, string script)
        {
            return new Activity
            {
                id = id, label = label, minutes = minutes, needs = needs, requires = requires,
                script = script.Trim(),   // 去掉首尾多余换行
            };
        }

        /// <summary>
        /// 写入一张默认活动表。
        /// </summary>
        public void FillDefaults()
        {
            // Assigning a new list discards whatever the asset held, including inspector edits,
            // which also means calling FillDefaults twice gives the same contents rather than
            // doubling them.
            activities = new List<Activity>
            {
                // ---- 恢复类 ----
                A("WakeUp", "起床", 3, new[]{"energy"}, "lying", @"
leave                                   # 翻回平躺、下床
~play MX_32_Big_Yawn_While_Standing
goto Center_Idle
play KA_Idle05_Stretch|MX_33_Stretching_Arms_By_Pushing_The_Elbows
"),
                A("Sleep", "睡觉", 420, new[]{"energy"}, "", @"
goto Bed_Lie
loop KA_Sleep_TurnToTheSide_Loop 600
"),
                A("DeskNap", "趴桌上打个盹", 20, new[]{"energy"}, "", @"
goto Desk_Sit
table 0 0 top=0.76
play MC_SitChairTable_Idle_11_Lean_Start
~loop MC_SitChairTable_Idle_11_Lean_01 6
play MC_SitChairTable_Idle_11_Lean_Sleep_Start
loop MC_SitChairTable_Idle_11_Lean_Sleep_01 120
play MC_SitChairTable_Idle_11_Lean_Sleep_Stop
~loop MC_SitChairTable_Idle_11_Lean_02 5
play MC_SitChairTable_Idle_11_Lean_Stop
table off
"),
                A("Study", "写作业", 45, new[]{"focus"}, "", @"
goto Desk_Sit
play MX_16_Sitting_To_Typing
table 0 0 top=0.80 flat=8
loop MX_15_Sitting_At_A_Computer_And_Typing 60
~loop MC_SitChairTablePC_03_LookAtScreen|MC_SitChairTablePC_05_LookAtThink 12
loop MX_15_Sitting_At_A_Computer_And_Typing 60
table off
play MX_17_Typing_To_Sitting_Idle
~use Mug MC_SitChairTable_Idle_06_DrinkR
"),
                A("StudyStuck", "写作业（卡住了）", 45, new[]{"focus"}, "", @"
goto Desk_Sit
play MC_SitChairTable_Trans_SitChairTablePC
table 0 0 top=0.80 flat=8
loop MC_SitChairTablePC_05_LookAtThink 15
loop MC_SitChairTablePC_07_AngryType|MX_15_Sitting_At_A_Computer_And_Typing 20
loop MC_SitChairTablePC_03_LookAtScreen 10
loop MC_SitChairTablePC_05_LookAtThink 12
loop MX_15_Sitting_At_A_Computer_And_Typing 20
table off
play MC_SitChairTablePC_Trans_SitChairTable
"),
                A("ComputerStuck", "用电脑（卡住了）", 40, new[]{"focus"}, "", @"
goto Desk_Sit
play MC_SitChairTable_Trans_SitChairTablePC
table 0 0 top=0.80 flat=8
loop MC_SitChairTablePC_05_LookAtThink 15
loop MC_SitChairTablePC_07_AngryType|MX_15_Sitting_At_A_Computer_And_Typing 20
loop MC_SitChairTablePC_03_LookAtScreen 10
loop MC_SitChairTablePC_05_LookAtThink 12
loop MX_15_Sitting_At_A_Computer_And_Typing 20
table off
play MC_SitChairTablePC_Trans_SitChairTable
"),
                A("Computer", "用电脑", 40, new[]{"focus", "fun"}, "", @"
goto Desk_Sit
play MX_16_Sitting_To_Typing
table 0 0 top=0.80 flat=8
loop MX_15_Sitting_At_A_Computer_And_Typing 60
~loop MC_SitChairTablePC_03_LookAtScreen|MC_SitChairTablePC_05_LookAtThink 15
loop MX_15_Sitting_At_A_Computer_And_Typing 60
table off
play MX_17_Typing_To_Sitting_Idle
"),
                A("Cook", "做饭", 25, new[]{"hunger"}, "", @"
goto Kitchen_Cook
pick Spatula
look Pan
table 0.07 0 rest=0.83
play MX_08_Female_Standing_While_Using_A_Fax_Machine_On_A_Table   # 往前一步，在灶上翻炒，再退回来
~play MX_08_Female_Standing_While_Using_A_Fax_Machine_On_A_Table
table off
put Spatula Counter_Tools
look off
"),
                A("Eat", "吃饭", 20, new[]{"hunger"}, "Bowl@Counter_Bowl", @"
pick Bowl                               # 走到操作台，单手拿起碗
hold Bowl both                          # 两只手端着
upper MX_20_Female_Using_Touchscreen_Tablet
goto Bed_SitEdge                        # 端着碗坐到床边
hold Bowl L                             # 碗放到左手（搁在腿上）
upperstop
pick Spoon MC_SitChairTable_Idle_20_EatSpoon_Start
loop MC_SitChairTable_Idle_20_EatSpoon_Eat|MC_SitChairTable_Idle_20_EatSpoon_Stir 90
put Spoon BowlSpoon MC_SitChairTable_Idle_20_EatSpoon_Stop
~loop MC_SitChair_Idle_01 4
hold Bowl both
upper MX_20_Female_Using_Touchscreen_Tablet
goto Kitchen_Prep                       # 端回厨房
upperstop
put Bowl Counter_Bowl
"),
                A("Drink", "喝饮料", 10, new[]{"hunger", "fun"}, "", @"
goto Fridge
do OpenFridge
pick Can MX_03_Reaching_To_Rummage_Through_Items
do CloseFridgeHolding                   # 手里拿着罐子，用手推上门
goto Desk_Sit
hold Can R grip=palm                    # 坐下以后换成托在掌心
put Can Desk_Can MC_SitChairTable_Idle_06_DrinkR at=3.7   # 先喝一口再放下
~loop MC_SitChairTable_Idle_01|MC_SitChairTable_Idle_02 6
~use Can MC_SitChairTable_Idle_06_DrinkR
~loop MC_SitChairTable_Idle_12_LookAt 6
use Can MC_SitChairTable_Idle_06_DrinkR
"),
                A("Tidy", "收拾桌子", 3, new string[0], "Can@Desk_Can", @"
goto Desk_Sit
pick Can MC_SitChairTable_Idle_06_DrinkR
leave
put Can Trash
stow Can Fridge_Shelf                   # 冰箱里还有
"),

                // ---- 玩类 ----
                A("PhoneBed", "坐在床边玩手机", 20, new[]{"fun", "social"}, "", @"
goto Bed_SitEdge
play MC_SitChair_Trans_SitChairLegsCrossA
pick Phone MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_Start
loop MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_01|MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_02 90
put Phone Pocket MC_SitChairLegsCrossA_Idle_06_PhoneLookAt_Stop
~loop MC_SitChairLegsCrossA_Idle_01|MC_SitChairLegsCrossA_Idle_07_FootWiggle 10
play MC_SitChairLegsCrossA_Trans_SitChair
"),
                A("PhoneCall", "在窗边打电话", 10, new[]{"social"}, "", @"
goto Window_Look
pick Phone MX_22_Female_Standing_Talking_On_Phone|MX_21_Standing_Texting_On_Phone
stow Phone
~loop KA_Idle09_Waiting 8
"),
                A("Window", "看窗外", 10, new[]{"fun"}, "", @"
goto Window_Look
loop KA_Idle09_Waiting 30
~play KA_Idle12_LeaningForward|KA_Idle02_LookLeftAndRight|KA_Idle08_ComeUpWithAnIdea
loop KA_Idle09_Waiting 30
~play KA_Idle32_LeanAgainst|KA_Idle11_LookingBack
"),
                A("ChangeClothes", "换衣服", 5, new[]{"hygiene"}, "", @"
goto Wardrobe
do OpenWardrobe
~play MX_03_Reaching_To_Rummage_Through_Items
play KA_Idle70_ChangeClothes|KA_Idle77_ChangeClothes2
~play KA_Idle04_LookAtFeet|KA_Idle18_Shy
do CloseWardrobe
"),
                A("Shopping", "出门买东西", 60, new[]{"hunger", "fun"}, "", @"
away 900 bring=Bag:R                    # 出门，回来时右手提着购物袋
goto Kitchen_Prep
put Bag Counter_Bag
goto Fridge
do OpenFridge
play MX_03_Reaching_To_Rummage_Through_Items n=2   # 把买的东西放进冰箱
do CloseFridge
pick Bag
put Bag Drawer                          # 叠好收进柜子
"),
                A("Sing", "唱歌", 5, new[]{"fun"}, "", @"
goto Center_Idle
play KA_Idle81_Sing_NoMicrophone_Start
loop KA_Idle81_Sing_NoMicrophone_Loop1 26
play KA_Idle81_Sing_NoMicrophone_End
~play KA_Idle36_Yay|KA_Idle66_JumpForJoy|KA_Idle65_ThumbsUp
"),
                A("Stretch", "伸展一下", 5, new[]{"energy"}, "", @"
goto Center_Idle
play KA_Idle30_Stretch2
play MX_33_Stretching_Arms_By_Pushing_The_Elbows
~play MX_34_Stretching_Neck_Rolling_Side_To_Side n=2
play KA_Idle05_Stretch
"),
                A("Game", "打游戏", 40, new[]{"fun"}, "", @"
goto Bed_SitEdge
look Desk_Sit
pick Controller
hold Controller both
loop MX_39_Playing_Console_Video_Games 120
put Controller Bed_Controller MC_SitChair_Idle_05_PhoneTalk_Start at=1.0
look off
"),
                A("Cheer", "为你鼓掌", 1, new[]{"fun", "social"}, "", @"
leave                                   # 坐着就先站起来
play KA_Idle36_Yay|KA_Idle65_ThumbsUp|KA_Idle66_JumpForJoy|KA_Idle16_WaveHands
"),
                A("FloorRelax", "坐在地毯上发呆", 15, new[]{"fun", "energy"}, "", @"
goto Center_Idle
play KA_Idle46_SitFloor_Start
loop KA_Idle46_SitFloor_Loop 60
play KA_Idle46_SitFloor_End
"),
            };
            // The item-use and selfie groups are appended after the core entries, so if an id ever
            // repeated one above, Find would return the core entry; AddRange copies the entries
            // into this list, leaving the returned list unused.
            activities.AddRange(ItemUse());
            activities.AddRange(Selfie());
        }

        /// <summary>默认活动组：拿道具做事。</summary>
        public static List<Activity> ItemUse()
        {
            // Built fresh on every call, so each caller gets its own Activity objects and can
            // change them without touching another list.
            var list = new List<Activity>
            {
                A("LightLantern", "点亮小提灯", 2, new[] { "fun" }, "", @"
goto Window_Look
play MX_06_Picking_Up_An_Object_With_One_Hand     # 伸手去开灯
~loop KA_Idle09_Waiting 6
"),
                A("WaterPlant", "给盆栽浇水", 3, new string[0], "", @"
goto Window_Look
play MX_07_Pouring_And_Serving_Drinks              # 端着水慢慢倒
~play KA_Idle12_LeaningForward
"),
                A("ListenMusic", "听小音箱放歌", 15, new[] { "fun" }, "", @"
goto Bed_SitEdge
play MC_SitChair_Trans_SitChairLegsCrossA
loop MC_SitChairLegsCrossA_Idle_07_FootWiggle|MC_SitChairLegsCrossA_Idle_01 60   # 跟着节奏晃脚
~loop MC_SitChairLegsCrossA_Idle_03_LookAround 8
play MC_SitChairLegsCrossA_Trans_SitChair
"),
                A("HugPlush", "抱着小猴坐一会儿", 10, new[] { "fun", "social" }, "", @"
goto Bed_SitEdge
play MC_SitChair_Trans_SitChairLeanFwd
loop MC_SitChairLeanFwd_Idle_01|MC_SitChairLeanFwd_Idle_02|MC_SitChairLeanFwd_Idle_03 40
~loop MC_SitChairLeanFwd_Idle_04_LookAround 6
play MC_SitChairLeanFwd_Trans_SitChair
"),
                A("LookFrame", "看相框里的照片", 3, new[] { "social" }, "", @"
goto Desk_Sit
loop MC_SitChairTable_Idle_12_LookAt 10
~loop MC_SitChairTable_Idle_01 4
"),
            };
            // The caller owns this new list; FillDefaults copies its entries into the asset.
            return list;
        }

        /// <summary>默认活动组：自拍。<c>send=1</c> 的那一张会发出去。</summary>
        public static List<Activity> Selfie()
        {
            // Each of these scripts has exactly one photo line marked send=1, placed after its
            // other photo lines; most photo lines name several choices joined by |.
            var list = new List<Activity>
            {
                A("SelfieStand", "站在房间中间自拍（背后是窗）", 4, new[] { "fun", "social" }, "", @"
goto Center_Idle
photo cute
photo pick
photo pick send=1
play KA_Idle45_WaveHandSlightly
"),
                A("SelfieBed", "坐在床边自拍", 4, new[] { "fun", "social" }, "", @"
goto Bed_SitEdge
photo sit_peace|sit_chin
play MC_SitChair_Trans_SitChairLeanFwd
photo bed_lean
play MC_SitChairLeanFwd_Trans_SitChair
photo bed_arms
play MC_SitChair_Trans_SitChairLegsCrossA
photo sit_cross_peace|sit_cross|sit_cross_shh|sit_cross_hair
photo sit_cross_peace|sit_cross|sit_cross_shh|sit_cross_hair|bed_cross_kiss send=1
play MC_SitChairLegsCrossA_Trans_SitChair
"),
                A("SelfieChair", "坐在书桌椅子上自拍", 5, new[] { "fun", "social" }, "", @"
goto Desk_Sit
photo chair_peace|chair_selfie|chair_turn
play MC_SitChairTable_Trans_SitChairTableFeetUp
photo chair_feetup|chair_feetup_kiss
play MC_SitChairTableFeetUp_Trans_SitChairTable
photo chair_s_peace|chair_s_lean|chair_s_arms
photo chair_s_cross|chair_s_cross_hair|chair_s_kiss|chair_s_lean send=1
photo chair_return
"),
                A("SelfieLie", "躺在床上自拍", 5, new[] { "fun", "social" }, "", @"
goto Bed_Lie
photo lie_back|lie_knee_peace
photo lie_back_hair|lie_knee_shh
photo lie_back_kiss|lie_back_hair send=1
loop KA_Sleep_TurnToTheSide_Loop 3
leave
"),
            };
            // A new list on every call, like ItemUse, so changes to it do not reach activities
            // already copied into the asset.
            return list;
        }
    }
}
