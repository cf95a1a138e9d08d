namespace TelleVex
{
    /// <summary>
    /// Unknown is 0, so a new or default value reads as not yet checked.
    /// </summary>
    public enum AuthStatus
    {
        /// <summary>
        /// 未初期化
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// パスワードなし
        /// </summary>
        NoPassword = 1,
        /// <summary>
        /// パスワード一致
        /// </summary>
        Successed = 2,
        /// <summary>
        /// パスワード不一致
        /// </summary>
        WrongPassword = 3,
        /// <summary>
        /// 上流ノードのパスワードを参照する
        /// </summary>
        UseParentAuth = 4,
    }
}
