// Stand-in for UnityEngine.Events (not Unity's code): only what the project calls.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
