// Stand-in for UnityEngine (not Unity's code): only what the project calls.
using System;

namespace UnityEngine.Scripting
{
    /// <summary>
    /// Marks code that IL2CPP stripping must keep. Nothing is stripped on .NET, so it only marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public partial class PreserveAttribute : Attribute
    {
    }
}
