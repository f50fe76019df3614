// Stand-in for Unity Services Authentication (not Unity's code): only what the project calls.
namespace Unity.Services.Authentication.Internal
{
    /// <summary>
    /// The signed-in player's access token. The payment client sends it as "Authorization: Bearer".
    /// Null or empty when no player is signed in.
    /// </summary>
    public interface IAccessToken
    {
        string AccessToken { get; }
    }
}
