/*
 * Holds the data for scene points. FixtureLink says which fixture a clip moves, from which source,
 * in which clip-time window and with what gain. PlaceAction pairs a clip with its links.
 * PlaceMotions is an asset holding one Place per point, with enter, idle and exit clips, their
 * links, the settle fixture's values and the actions available there. Lookups by point or action
 * id scan in order and return the first match or null. FillDefaults replaces the whole list with a
 * built-in set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Walk
{
    /// <summary>
    /// 一段动作带动一件家具：带动谁、用什么推、从第几秒到第几秒。
    /// </summary>
    [Serializable]
    public class FixtureLink
    {
        /// <summary>家具 id（灰盒里的枢轴名：Chair、FridgeDoor、RoomDoor）</summary>
        [Tooltip("家具 id（灰盒里的枢轴名：Chair、FridgeDoor、RoomDoor）")]
        public string fixture;
        /// <summary>
        /// Body reads the body position instead of a hand, and never uses hand IK.
        /// </summary>
        public Source source;
        /// <summary>从动作的第几秒开始带动</summary>
        [Tooltip("从动作的第几秒开始带动")] public float start;
        /// <summary>到第几秒结束</summary>
        [Tooltip("到第几秒结束")] public float end;
        /// <summary>这段时间里手用 IK 抓住家具的把手</summary>
        [Tooltip("这段时间里手用 IK 抓住家具的把手")] public bool handIK;
        /// <summary>
        /// 家具动的量 = 手动的量 × 这个倍数（动作里的柜门比冰箱门小，开的角度要放大）。
        /// </summary>
        [Tooltip("家具动的量 = 手动的量 × 这个倍数（动作里的柜门比冰箱门小，开的角度要放大）")]
        public float gain = 1f;

        public enum Source { LeftHand, RightHand, Body }
    }

    /// <summary>
    /// 一个场景点上可以做的一件动作：一段动画，加上它带动了什么。
    /// </summary>
    [Serializable]
    public class PlaceAction
    {
        /// <summary>
        /// Matched by Place.Action with an exact string comparison.
        /// </summary>
        public string id;
        public string clip;
        /// <summary>
        /// The links ActionRunner resolves and drives while this clip plays.
        /// </summary>
        public List<FixtureLink> links = new List<FixtureLink>();
        /// <summary>
        /// 做完以后，带动过的家具自己回到平时的状态（例如门关严）。
        /// </summary>
        [Tooltip("做完以后，带动过的家具自己回到平时的状态（例如门关严）")]
        public bool settle;
    }

    /// <summary>
    /// 按"场景里的点"找骨骼片段，
    /// 而不是把骨骼动画名写进导演（那些名字是这份数据自己的）。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Place Motions", fileName = "PlaceMotions")]
    public sealed class PlaceMotions : ScriptableObject
    {
        [Serializable]
        public class Place
        {
            /// <summary>场景点 id</summary>
            [Tooltip("场所点 id")]
            public string point;
            /// <summary>
            /// 进入这个点的动作（站 → 坐 / 躺）。可以是几段用逗号隔开的。
            /// 留空 = 站着的点，直接从入口走到点。
            /// </summary>
            [Tooltip("进入动作（站 → 坐 / 躺），可以几段用逗号隔开；空 = 站着的点")]
            public string enter;
            /// <summary>停留时的循环动作</summary>
            [Tooltip("停留时的循环动作")]
            public string idle;
            /// <summary>离开动作（坐 / 躺 → 站），可以几段用逗号隔开</summary>
            [Tooltip("离开动作（坐 / 躺 → 站），可以几段用逗号隔开")]
            public string exit;
            /// <summary>离开以后，这个家具自己回到平时的状态（例如椅子推回桌下）</summary>
            [Tooltip("离开以后，这个家具自己回到平时的状态（例如椅子推回桌下）")]
            public string settleFixture;
            /// <summary>
            /// 坐好以后这个家具（<b>settleFixture</b>）再慢慢挪一点（滑轨是米），
            /// 例如书桌椅子往后退 8 cm，头枕离猫耳远一点、不穿模。0 = 不挪。
            /// </summary>
            [Tooltip("坐好以后这个家具（settleFixture）再慢慢挪一点（滑轨是米），例如书桌椅子往后退 8 cm，头枕离猫耳远一点、不穿模。0 = 不挪")]
            public float fixtureSeatedOffset;

            /// <summary>
            /// Splits on commas and spaces and drops empty entries. Null or empty gives no clips,
            /// and "KA_Sleep_Start,KA_Sleep_TurnToTheSide_Start" gives two.
            /// </summary>
            public string[] EnterClips => Split(enter);
            public string[] ExitClips => Split(exit);
            /// <summary>
            /// Returns the first non-null action with a matching id, or null if there is none.
            /// </summary>
            public PlaceAction Action(string id)
            {
                foreach (var a in actions) if (a != null && a.id == id) return a;
                return null;
            }
            private static string[] Split(string s) =>
                string.IsNullOrEmpty(s) ? Array.Empty<string>()
                                        : s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            /// <summary>
            /// 进入 / 离开动作的逐时刻带动。
            /// </summary>
            public List<FixtureLink> enterLinks = new List<FixtureLink>();
            public List<FixtureLink> exitLinks = new List<FixtureLink>();
            /// <summary>
            /// 走过来的时候先把这个家具（settleFixture）挪到这个状态，再开始坐（例如椅子从桌下拉出来一点）。NaN = 不挪。
            /// </summary>
            [Tooltip("走过来的时候先把这个家具（settleFixture）挪到这个状态，再开始坐（例如椅子从桌下拉出来一点）。NaN = 不挪")]
            public float fixtureReady = float.NaN;
            /// <summary>在这个点上能做的动作</summary>
            [Tooltip("在这个点上能做的动作")]
            public List<PlaceAction> actions = new List<PlaceAction>();
        }
        /// <summary>没有登记的点用这个站立待机</summary>
        [Tooltip("没有登记的点用这个站立待机")]
        public string defaultIdle = "KA_Idle01_breathing";

        public List<Place> places = new List<Place>();
        /// <summary>
        /// Returns the first non-null place with this point. Any later duplicate is never returned.
        /// </summary>
        public Place Find(string point)
        {
            foreach (var p in places) if (p != null && p.point == point) return p;
            return null;
        }

        // ---------- 默认值：重填会覆盖在 Inspector 里调过的数 ----------
        private static FixtureLink L(string fixture, FixtureLink.Source src, float start, float end,
                                     float gain = 1f, bool ik = false)
        {
            // Gain defaults to 1 and hand IK to off, so the links built here without those
            // arguments leave the hand unheld.
            return new FixtureLink { fixture = fixture, source = src, start = start, end = end, gain = gain, handIK = ik };
        }

        public void FillDefaults()
        {
            // Replaces the list object itself, so every existing place and every value edited in
            // the Inspector is dropped.
            List<Place> list = this.places = new List<Place>();
            Place p;

            // 站 → 坐，坐 → 站。
            p = new Place { point = "Desk_Sit",
                enter = "MC_Stand_Trans_SitChairTable_R01",
                idle = "MC_SitChairTable_Idle_01",
                exit = "MC_SitChairTable_Trans_Stand_R01" };
            // 左手把椅子拉出来。
            p.enterLinks.Add(L("Chair", FixtureLink.Source.LeftHand, 1.2f, 2.7f));
            // 入座时身体带着椅子。
            p.enterLinks.Add(L("Chair", FixtureLink.Source.Body, 3.3f, 6.5f));
            // The chair is linked three times across enter and exit. It also has a ready state of
            // 0.27 and a seated offset of -0.08 m.
            p.exitLinks.Add(L("Chair", FixtureLink.Source.Body, 0f, 2.4f));
            // 坐好以后椅子再往后挪 8 cm。
            p.settleFixture = "Chair"; p.fixtureReady = .27f; p.fixtureSeatedOffset = -.08f;
            list.Add(p);

            // No links, so the enter and exit clips move no fixture at this point.
            p = new Place { point = "Bed_SitEdge",
                enter = "MC_Stand_Trans_SitChair_F01b",
                idle = "MC_SitChair_Idle_01",
                exit = "MC_SitChair_Trans_Stand_F01" };
            list.Add(p);

            // Two enter clips and two exit clips, split from these comma-separated strings.
            p = new Place { point = "Bed_Lie",
                enter = "KA_Sleep_Start,KA_Sleep_TurnToTheSide_Start",
                idle = "KA_Sleep_TurnToTheSide_Loop",
                exit = "KA_Sleep_TurnToTheSide_End,KA_Sleep_End" };
            list.Add(p);

            // No enter clip, so this is a standing point that only idles.
            p = new Place { point = "Window_Look", idle = "KA_Idle09_Waiting" };
            list.Add(p);
            p = new Place { point = "Kitchen_Cook", idle = "KA_Idle01_breathing" };
            list.Add(p);
            p = new Place { point = "Fridge", idle = "KA_Idle01_breathing" };
            // The right hand drives the door from 1.1 s to 3.6 s at gain 2.1 with IK, so the door
            // turns 2.1 times the amount change measured at the hand.
            p.actions.Add(new PlaceAction { id = "OpenFridge", clip = "MX_00_Opening_Cabinet_Door",
                links = { L("FridgeDoor", FixtureLink.Source.RightHand, 1.1f, 3.6f, 2.1f, true) } });
            // settle returns the door to Rest after the clip.
            p.actions.Add(new PlaceAction { id = "CloseFridge", clip = "MX_01_Closing_Cabinet_Door", settle = true,
                links = { L("FridgeDoor", FixtureLink.Source.RightHand, .9f, 3.4f, 2.1f, true) } });
            // The same window and gain as CloseFridge, but without IK, so the right hand is never
            // pulled to the handle.
            p.actions.Add(new PlaceAction { id = "CloseFridgeHolding", clip = "MX_01_Closing_Cabinet_Door", settle = true,
                links = { L("FridgeDoor", FixtureLink.Source.RightHand, .9f, 3.4f, 2.1f, false) } });
            list.Add(p);
            p = new Place { point = "Wardrobe", idle = "KA_Idle01_breathing" };
            // Uses the same clips, timings and gain as the fridge, applied to WardrobeDoor.
            p.actions.Add(new PlaceAction { id = "OpenWardrobe", clip = "MX_00_Opening_Cabinet_Door",
                links = { L("WardrobeDoor", FixtureLink.Source.RightHand, 1.1f, 3.6f, 2.1f, true) } });
            p.actions.Add(new PlaceAction { id = "CloseWardrobe", clip = "MX_01_Closing_Cabinet_Door", settle = true,
                links = { L("WardrobeDoor", FixtureLink.Source.RightHand, .9f, 3.4f, 2.1f, true) } });
            list.Add(p);
            // Plain standing points with only an idle clip.
            list.Add(new Place { point = "Door", idle = "KA_Idle01_breathing" });
            list.Add(new Place { point = "Center_Idle", idle = "KA_Idle01_breathing" });
        }
    }
}
