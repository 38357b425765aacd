using System.Collections.Generic;
using System.Threading.Tasks;
using Brimetra.Core;

namespace Brimetra.App
{
    /// <summary>登录状态：登录/注册/验证码请求，当前用户资料与卖家身份。</summary>
    public static class AuthStore
    {
        public static Dictionary<string, object> User { get; private set; }
        private static List<object> _sellerIdentities = new List<object>();

        public static int Uid => Jx.Int(User, "id");
        public static string NickName => Jx.Str(User, "nickName");
        public static string Phone => Jx.Str(User, "phone");
        public static string Avatar => Jx.Str(User, "avatar");
        public static bool IsRealName => Jx.Str(User, "realName") != "";

        public static Task<object> LoginSystem(string account, string password) =>
            Login("/user/login/system", new Dictionary<string, object> { { "account", account }, { "password", password } });

        public static Task<object> LoginEmail(string email, string code) =>
            Login("/user/login/email", new Dictionary<string, object> { { "email", email }, { "code", code } });

        public static Task<object> LoginMobile(string mobile, string code) =>
            Login("/user/login/mobile", new Dictionary<string, object> { { "mobile", mobile }, { "code", code } });

        private static async Task<object> Login(string path, Dictionary<string, object> body)
        {
            var r = await ApiClient.PostAsync(path, body);
            if (Jx.Int(r, "code", -1) == 0)
            {
                ApiClient.SetBizToken(Jx.Str(Jx.Get(r, "data"), "token"));
                User = Jx.GetMap(Jx.Get(r, "data"), "user");
            }
            return r;
        }

        /// <summary>退出登录：清掉业务 token 与用户资料。</summary>
        public static void Clear()
        {
            ApiClient.SetBizToken("");
            User = null;
            _sellerIdentities = new List<object>();
        }

        public static Task<object> SendEmailCode(string email) =>
            ApiClient.PostAsync("/user/code/email", new Dictionary<string, object> { { "email", email } });

        public static Task<object> SendMobileCode(string mobile) =>
            ApiClient.PostAsync("/user/code/mobile", new Dictionary<string, object> { { "mobile", mobile } });

        public static async Task MyInfoAsync()
        {
            var r = await ApiClient.GetAsync("/user/my/info", null);
            if (Jx.Int(r, "code", -1) == 0 && Jx.GetMap(r, "data") != null) User = Jx.GetMap(r, "data");
        }

        public static async Task LoadSellerIdentitiesAsync()
        {
            var r = await ApiClient.GetAsync("/villa/seller/identities", null);
            if (Jx.Int(r, "code", -1) == 0) _sellerIdentities = Jx.GetList(r, "data");
        }

        /// <summary>注册请求体；sex 0 保密 / 1 男 / 2 女。</summary>
        public static Dictionary<string, object> BuildRegisterData(string mode, string account, string password, string nickname, int sex, string birthday, string code) =>
            new Dictionary<string, object>
            {
                { "mode", mode }, { "account", account }, { "password", password }, { "nickname", nickname },
                { "sex", sex }, { "birthday", birthday }, { "code", code }
            };

        public static Task<object> CreateUser(Dictionary<string, object> data) => ApiClient.PostAsync("/user/create", data);
    }
}
