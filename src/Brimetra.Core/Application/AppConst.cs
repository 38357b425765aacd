namespace Brimetra.Core
{
    /// <summary>七家坡工作台 Windows 端常量。</summary>
    public static class AppConst
    {
        /// <summary>Windows 端 app 身份。</summary>
        public const string AppId = "galrador_win";
        /// <summary>
        /// Display name only; the app identity is AppId above.
        /// </summary>
        public const string AppName = "七家坡工作台";

        /// <summary>会话分页大小。</summary>
        public const int PerPageSessions = 50;
        /// <summary>本地消息/会话保留上限。</summary>
        public const int MaxMsgKeep = 300;
    }
}
