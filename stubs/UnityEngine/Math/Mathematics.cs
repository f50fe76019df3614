// Stand-in for Unity.Mathematics (not Unity's code): only what the project calls.
// The project only names the namespace in a using; nothing in it is called.
#pragma warning disable CS8981 // lower-case name as in the real package
namespace Unity.Mathematics
{
    public static partial class math { }
}
