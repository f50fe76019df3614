// Stand-in for UnityEngine (not Unity's code): only what the project calls.
namespace UnityEngine.Networking
{
    /// <summary>
    /// One section of a multipart form body. The project only names the type (payment client's
    /// multipart overload), so it has no members here.
    /// </summary>
    public partial interface IMultipartFormSection
    {
    }
}
