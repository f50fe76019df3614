/*
 * Contract for a movable part whose opening is normalised to 0–1, plus a static registry of such
 * parts. Callers add and remove parts. Lookups by id also prune entries whose Unity object has
 * been destroyed. The list is cleared at startup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Contracts
{
    /// 可动件（Room/Fixture.cs）经此暴露，其余不动。
    /// 手柄只画装饰部分；碰撞 / 后颈 IK 靶（BoxCollider）是独立子对象，由 Room 自动挂 Target 标记。
    public interface IFixture
    {
        string Id { get; }
        float Amount { get; }       // 归一化开合 0（闭）–1（开）
        Vector2 Range { get; }      // 低限 / 上限的局部转角（度）
        float Rest { get; }         // 平时停留的开合
        Transform Handle { get; }   // 空话则 null，调用方退回 Entity.Neck
        void Drive(float amount);   // 直接设值
        void MoveTo(float amount);
        void MoveTo(float amount, float speed);
        float AmountAt(Vector3 worldPoint);   // 反投：手的世界落点 → 开合值；不可动或垂直则 NaN
    }

    // 可动件注册表：Find 时顺手清掉已销毁的。
    public static class Fixtures
    {
        static readonly List<IFixture> all = new List<IFixture>();
        public static IReadOnlyList<IFixture> All => all;

        public static void Register(IFixture f)
        {
            // Null and duplicate registrations are ignored, so a part registered twice needs only
            // one Unregister.
            if (f != null && !all.Contains(f)) all.Add(f);
        }

        public static void Unregister(IFixture f) { all.Remove(f); }

        public static IFixture Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Walks backwards so RemoveAt does not skip the next entry; if two parts share an id,
            // the most recently added one is returned.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var f = all[i];
                // The UnityEngine.Object test catches destroyed components, which compare false
                // even though the C# reference is not null.
                if (f == null || (f is UnityEngine.Object o && !o))
                {
                    all.RemoveAt(i);
                    continue;
                }
                if (f.Id == id) return f;
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => all.Clear();
    }
}
