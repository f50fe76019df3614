namespace Game.Contracts
{
    // Google / Firebase 帐号与昵称（Auth 层实现，UI 只经此读取）。
    // 未接入时 Available == false；取消或未登录时 SignedIn == false，设备会话照常继续。
    public interface IAccount
    {
        bool Available { get; }             // Firebase 或 Web IdP 是否已配置
        bool SignedIn { get; }
        string Name { get; }                // 昵称（优先）或 Google 显示名
        string Email { get; }
        string UserId { get; }
        /// <summary>
        /// Nick has no setter here; changing it goes through SetNick.
        /// </summary>
        string Nick { get; }
        string FriendCode { get; }          // ABC-DE7（注册时发放，后续可重置）
        string Token { get; }               // Firebase ID token
        bool Busy { get; }                  // 登录 / 刷新进行中
        string Status { get; }              // 最近一次操作的简短结果（UI 显示）

        /// <summary>
        /// None of the sign-in calls return a result or take a callback; callers watch Busy,
        /// SignedIn and Status for the outcome.
        /// </summary>
        void SignInWithGoogle();            // 需在 Inspector 绑定 OAuth client_id
        void SignInWithEmail(string email, string password);
        void Register(string email, string password);
        void SetNick(string nick);          // 登录后设昵称；写入失败不影响本机名字
        void Cancel();                      // 取消进行中的登录
        void SignOut();
        void DeleteAccount();               // 两步变更；确认后本地账号/令牌/订阅记录立清，服务端清理另有时限
    }
}
