/*
 * Holds the list of buyable items and the scene slots they can fill, as an asset loaded from
 * Resources. Lookups by id scan each list in order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Supply
{
    /// <summary>买东西的目录（Resources/Game/SupplyCatalog）：一行 = 一样能买的东西。
    /// prefab 就是房间里要摆的那个物件；position／yaw 是摆到哪儿、朝哪儿；
    /// line 是拆开时她说的话。
    /// 目录没有的东西买不到。</summary>
    [CreateAssetMenu(menuName = "Game/Supply Catalog", fileName = "SupplyCatalog")]
    public sealed class SupplyCatalog : ScriptableObject
    {
        public const string ResourcePath = "Game/SupplyCatalog";

        [Serializable]
        public class Item
        {
            public string id;
            public string label;
            [TextArea(1, 3)] public string blurb;
            public GameObject prefab;
            public Vector3 position;
            public float yaw;
            [Tooltip("拆开时她说的话（空 = 通用的）")]
            public string line;
            /// <summary>
            /// Defaults to 100 when not set in the asset.
            /// </summary>
            public int price = 100;
            public float scale = 1f;
            [Tooltip("属于哪一格（空 = 不进格位，到了就一直摆着）")]
            public string slot = "";
            [Tooltip("配色物品的颜色（不透明才算；配色物品没有模型）")]
            public Color tint = new Color(1f, 1f, 1f, 0f);
        }

        /// <summary>场景里一格能换的地方：
        /// 增加格 = 房间里多一件可摆放的；
        /// 替换格 = 现有摆设换样子；配色格 = 现有摆设换颜色（tintTargets 指定要换的物体）。</summary>
        [Serializable]
        public class Slot
        {
            public string id;
            public string label;
            [Tooltip("替换格：场景里 Decor 下原来那件摆设的名字（空 = 增加格 / 配色格）")]
            public string replaces = "";
            [Tooltip("「原来的」那一项显示的名字（增加格写「空着」）")]
            public string original = "原来的";
            [Tooltip("配色格：要换颜色的物体名字前缀，逗号隔开")]
            public string tintTargets = "";
            [Tooltip("配色格：只换这些材质（名字前缀，逗号隔开；空 = 整个物体都换）。例如电脑只换白色外壳，不动屏幕")]
            public string tintMaterials = "";
        }

        public List<Item> items = new List<Item>();
        public List<Slot> slots = new List<Slot>();

        /// <summary>
        /// Null entries are skipped. With duplicate ids the first one wins, and an unknown id
        /// returns null.
        /// </summary>
        public Item Find(string id)
        {
            foreach (var it in items) if (it != null && it.id == id) return it;
            return null;
        }

        public Slot FindSlot(string id)
        {
            foreach (var sl in slots) if (sl != null && sl.id == id) return sl;
            return null;
        }

        /// <summary>
        /// Returns null if no SupplyCatalog asset exists at that Resources path.
        /// </summary>
        public static SupplyCatalog Load() => Resources.Load<SupplyCatalog>(ResourcePath);
    }
}
