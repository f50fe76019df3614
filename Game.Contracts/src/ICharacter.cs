using UnityEngine;

namespace Game.Contracts
{
    /// 人物从 System 得到的只读接口。
    /// 位置变化只从 Frame 下结算；我们要做的只是读，不写。
    public interface ICharacter
    {
        string Id { get; }              // 渲染层稳定 id，例如 Player/Agent01/Agent02
        /// <summary>
        /// These Transforms are live scene objects; writing through them would bypass the
        /// Frame-driven movement this interface is read-only for.
        /// </summary>
        Transform Body { get; }
        Transform Head { get; }
        UnityEngine.Animator Animator { get; }   // 经典 Animator；动作状态由 Anim system 写入
        string Place { get; }           // 当前处所 id（PointLibrary / places.json），只读
    }
}
