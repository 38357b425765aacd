namespace Brimetra.Core
{
    /// <summary>一个会话（站在当前用户这一侧看）。Id 为 0 表示本地新建、服务端会话尚未建立。</summary>
    public class ChatSession
    {
        public int Id;
        /// <summary>cs 平台客服 / seller 卖家 / user 个人 / notice 公告 / admin 管理员。</summary>
        public string ChannelType = "";
        public int ChannelId;
        /// <summary>频道所属用户（卖家本人、客服账号）；等于自己时说明我是被咨询的一方。</summary>
        public int UserId;
        public int CounterpartUid;
        public string CounterpartName = "";
        public string CounterpartAvatar = "";
        public string SessionTag = "";
        public int Unread;
        public long LastMsgTime;
        public string LastMsgContent = "";
        public bool Pinned;
        /// <summary>
        /// null means online status has not been checked yet.
        /// </summary>
        public bool? Online;

        /// <summary>
        /// A server id gives e.g. "s12". Before one exists the key is e.g. "seller:7", so the key
        /// changes once Id is assigned.
        /// </summary>
        public string Key => Id > 0 ? "s" + Id : ChannelType + ":" + ChannelId;

        /// <summary>与具体某个人的单聊（卖家、个人），才有在线状态。</summary>
        public bool IsPersonal => ChannelType == "seller" || ChannelType == "user";

        public string Icon
        {
            get
            {
                switch (ChannelType)
                {
                    case "cs": return "💬 平台客服";
                    case "seller": return "🏠 卖家";
                    case "user": return "👤 个人";
                    case "notice": return "📢 公告";
                    case "admin": return "🛡 管理员";
                    default: return "";
                }
            }
        }
    }

    public class ChatMessage
    {
        public int Id;
        public int SessionId;
        public bool Mine;
        public string SenderType = "";
        public string SenderName = "";
        public string SenderAvatar = "";
        /// <summary>text / image / file / notice。</summary>
        public string ContentType = "text";
        public string Content = "";
        public long CreatedAt;

        /// <summary>
        /// The key depends only on Id, so every message with Id 0 shares "m0".
        /// </summary>
        public string DedupeKey => "m" + Id;
    }
}
