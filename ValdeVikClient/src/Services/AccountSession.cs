/*
 * Holds the signed-in account's fields and its API key as static in-memory state shared by the
 * whole process. SignIn fills the account fields. SetApiKey or SetApiKeyError later records the
 * outcome of getting the key, and Clear empties everything at sign-out.
 */
namespace ValdeVik.Client.Services
{
    /// <summary>
    /// 客户端内存态账号会话：本类只在当前进程内存里持有会话。
    ///
    /// AccessToken 不进日志、不进诊断包；登录成功时由 SessionStore 以当前 Windows 用户加密落盘，
    /// 下次启动据此恢复会话（过期或被中间件拒绝则重新登录）。
    /// </summary>
    internal static class AccountSession
    {
        /// <summary>登录获得的中间件 access token；未登录时为 null</summary>
        public static string AccessToken { get; private set; }

        public static string AccountId { get; private set; }

        public static string Username { get; private set; }

        public static string Phone { get; private set; }

        public static string Status { get; private set; }

        public static string NewApiBaseUrl { get; private set; }

        /// <summary>API Key 原文，绝不落盘、绝不进日志、绝不进诊断包，退出客户端即清空</summary>
        public static string ApiKey { get; private set; }

        /// <summary>
        /// API Key 获取/下发失败原因。
        /// 与尚未 ready（仍在重试）区分：有值表示「有问题」，否则只是「还没准备好」。
        /// </summary>
        public static string ApiKeyError { get; private set; }

        /// <summary>
        /// Authentication depends on the token alone, and an empty string counts the same as null.
        /// </summary>
        public static bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

        /// <summary>
        /// Both parts are required: a key without a base URL, or a base URL without a key, still
        /// reports false.
        /// </summary>
        public static bool HasApiKey => !string.IsNullOrEmpty(ApiKey) && !string.IsNullOrEmpty(NewApiBaseUrl);

        /// <summary>
        /// Clears any earlier key error but leaves NewApiBaseUrl and ApiKey as they were; Clear is
        /// the only member that empties those two.
        /// </summary>
        public static void SignIn(string accessToken, string accountId, string username, string phone, string status)
        {
            AccessToken = accessToken;
            AccountId = accountId;
            Username = username;
            Phone = phone;
            Status = status;
            ApiKeyError = null;
        }

        public static void SetApiKey(string baseUrl, string apiKey)
        {
            NewApiBaseUrl = baseUrl;
            ApiKey = apiKey;
            ApiKeyError = null;
        }

        /// <summary>
        /// Only records the message and leaves any stored key in place, so HasApiKey can be true
        /// while ApiKeyError is set.
        /// </summary>
        public static void SetApiKeyError(string message)
        {
            ApiKeyError = message;
        }

        public static void Clear()
        {
            AccessToken = null;
            AccountId = null;
            Username = null;
            Phone = null;
            Status = null;
            NewApiBaseUrl = null;
            ApiKey = null;
            ApiKeyError = null;
        }
    }
}
