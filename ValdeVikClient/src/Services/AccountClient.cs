using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// The network side of the start: sign-in (saved through SessionStore, held in AccountSession),
    /// restoring a saved session, the forwarder's API key and the balance. No WPF here; the windows
    /// show what these return.
    /// </summary>
    internal static class AccountClient
    {
        /// <summary>
        /// POST /api/v1/auth/login. On success the session is saved and AccountSession signed in;
        /// on failure the response carries ErrorField/ErrorMessage for the sign-in window.
        /// </summary>
        public static async Task<ApiResponse> SignInAsync(string username, string password)
        {
            var payload = new Dictionary<string, object> { { "username", username }, { "password", password } };
            ApiResponse response = await ApiClient.PostAsync("/api/v1/auth/login", payload, null, null, ApiClient.DeviceFingerprint)
                .ConfigureAwait(false);
            string token = ApiResponse.Text(response.Data, "access_token");
            if (!response.Ok || string.IsNullOrEmpty(token))
            {
                return response;
            }
            var session = new StoredSession
            {
                AccessToken = token,
                AccountId = ApiResponse.Text(response.Data, "account_id"),
                Username = ApiResponse.Text(response.Data, "username"),
                Phone = ApiResponse.Text(response.Data, "phone"),
                Status = ApiResponse.Text(response.Data, "status"),
                ExpiresAtUtc = SessionStore.ParseUtc(ApiResponse.Text(response.Data, "expires_at")),
            };
            SessionStore.Save(session);
            SignIn(session);
            return response;
        }

        /// <summary>
        /// Signs in from the saved session; false when there is none or it has expired (an expired
        /// one is deleted, so the user signs in again).
        /// </summary>
        public static bool RestoreSession()
        {
            StoredSession session = SessionStore.Load();
            if (session == null)
            {
                return false;
            }
            if (session.ExpiresAtUtc <= DateTime.UtcNow)
            {
                SessionStore.Clear();
                return false;
            }
            SignIn(session);
            return true;
        }

        /// <summary>
        /// GET /api/v1/me/api-key: the upstream base URL and key for the forwarder. False when the
        /// middleware refused the session (AUTH_UNAUTHENTICATED): the saved session and AccountSession
        /// are then cleared, so the next start signs in again.
        /// </summary>
        public static async Task<bool> FetchApiKeyAsync()
        {
            ApiResponse response = await ApiClient.GetAsync("/api/v1/me/api-key", AccountSession.AccessToken).ConfigureAwait(false);
            string baseUrl = ApiResponse.Text(response.Data, "base_url");
            string apiKey = ApiResponse.Text(response.Data, "api_key");
            if (response.Ok && !string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(apiKey))
            {
                AccountSession.SetApiKey(baseUrl, apiKey);
                return true;
            }
            bool refused = response.ErrorCode == "AUTH_UNAUTHENTICATED";
            if (refused)
            {
                SessionStore.Clear();
                AccountSession.Clear();
            }
            AccountSession.SetApiKeyError(response.IsUnreachable ? "无法连接服务器，API Key 未能获取。"
                : !response.Ok ? response.ErrorMessage ?? "API Key 获取失败（HTTP " + response.StatusCode + "）。"
                : "API Key 下发内容不完整。");
            return !refused;
        }

        /// <summary>GET /api/v1/me/balance; data.points is the balance in points.</summary>
        public static Task<ApiResponse> FetchBalanceAsync()
        {
            return ApiClient.GetAsync("/api/v1/me/balance", AccountSession.AccessToken);
        }

        private static void SignIn(StoredSession session)
        {
            AccountSession.SignIn(session.AccessToken, session.AccountId, session.Username, session.Phone, session.Status);
        }
    }
}
