/*
 * Sends every request from the client to the middleware through one shared HttpClient and turns
 * each outcome into an ApiResponse. The PostAsync and GetAsync overloads only fill in defaults and
 * all funnel into SendAsync. SendAsync builds the URL from BaseAddress plus the path, adds the
 * optional headers and maps any thrown exception to an unreachable result. The two download
 * helpers use the same client for absolute URLs outside BaseAddress, and ApiResponse reads the
 * parsed JSON body through small null-tolerant helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// 桌面客户端 → Token超充站中间件线上 HTTPS 调用封装。
    ///
    /// Base URL 唯一来源：线上正式 Base URL；环境变量 TSS_MIDDLEWARE_BASE_URL 仅测试期间作为覆盖入口。
    /// 传输层 = HttpClient，服务端证书校验交给 TlsTrustPolicy。
    /// </summary>
    internal static class ApiClient
    {
        /// <summary>正式环境中间件 Base URL；测试期经环境变量覆盖</summary>
        public const string DefaultBaseAddress = "https://middleware.example";

        /// <summary>
        /// Applies to every request made through the shared client; when a call also passes its own
        /// timeout, whichever of the two expires first ends the request.
        /// </summary>
        private const int TimeoutSeconds = 15;

        /// <summary>
        /// 当前生效的中间件 Base URL：环境变量 TSS_MIDDLEWARE_BASE_URL 非空时取它（去掉首尾空白与末尾斜杠），
        /// 否则为正式地址。
        /// </summary>
        public static string BaseAddress { get; private set; }

        /// <summary>
        /// 复用单例 HttpClient（禁代理），首次请求时创建：
        /// 挂端口转发/代理软件时 Windows 默认代理会把连接吃掉（监听端口在但连接静默断开），
        /// HttpClient 默认也会读 IE 代理设置——关掉后直连。
        /// </summary>
        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(CreateClient);

        /// <summary>
        /// A single serializer instance is shared by every request and by Deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Runs once before the first use of ApiClient, so BaseAddress stays fixed for the life of
        /// the process and a later change to the environment variable has no effect. Surrounding
        /// spaces and every trailing slash are removed from an override, so paths that begin with a
        /// slash join cleanly.
        /// </summary>
        static ApiClient()
        {
            string overrideAddress = Environment.GetEnvironmentVariable("TSS_MIDDLEWARE_BASE_URL");
            BaseAddress = string.IsNullOrWhiteSpace(overrideAddress)
                ? DefaultBaseAddress
                : overrideAddress.Trim().TrimEnd('/');
        }

        /// <summary>创建 HttpClient（禁代理、开启 GZip/Deflate 解压）并设置 15s 超时</summary>
        private static HttpClient CreateClient()
        {
            // The callback hands each server certificate decision to TlsTrustPolicy.Validate, and
            // that also covers the download helpers because they share this client.
            return new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = TlsTrustPolicy.Validate,
            })
            {
                Timeout = TimeSpan.FromSeconds(TimeoutSeconds),
            };
        }

        /// <summary>POST JSON 到契约接口，匿名、不带设备指纹</summary>
        public static Task<ApiResponse> PostAsync(string path, IDictionary<string, object> payload)
        {
            // The shorter overloads pass null for the arguments they omit, and SendAsync skips
            // each header whose value is null or empty.
            return PostAsync(path, payload, null, null, null);
        }

        /// <summary>带 Idempotency-Key 的 POST，匿名</summary>
        public static Task<ApiResponse> PostAsync(string path, IDictionary<string, object> payload, string idempotencyKey)
        {
            return PostAsync(path, payload, idempotencyKey, null, null);
        }

        /// <summary>
        /// 带 Idempotency-Key 与 access token 的 POST。
        ///
        /// idempotencyKey 允许为 null；非空时原样放进请求头，服务端用它做幂等。
        /// accessToken 为空时照旧匿名发送（兼容尚未接入登录态的接口），非空时追加 Authorization: Bearer。
        /// </summary>
        public static Task<ApiResponse> PostAsync(string path, IDictionary<string, object> payload, string idempotencyKey, string accessToken)
        {
            return PostAsync(path, payload, idempotencyKey, accessToken, null);
        }

        /// <summary>
        /// 完整重载：Idempotency-Key + access token + 设备指纹（X-Device-Fingerprint）。
        /// fingerprint 为空时不带 X-Device-Fingerprint；非空时随请求发送。
        /// </summary>
        public static Task<ApiResponse> PostAsync(
            string path,
            IDictionary<string, object> payload,
            string idempotencyKey,
            string accessToken,
            string deviceFingerprint)
        {
            return SendAsync(HttpMethod.Post, path, payload, idempotencyKey, accessToken, deviceFingerprint, null);
        }

        /// <summary>GET 请求，匿名</summary>
        public static Task<ApiResponse> GetAsync(string path)
        {
            return GetAsync(path, null);
        }

        /// <summary>
        /// 匿名 GET，带 5s 硬上限；普通 GET 仍交给 HttpClient 默认超时。
        /// </summary>
        internal static Task<ApiResponse> GetAnonymousJsonAsync(string path)
        {
            // The 5 second token is shorter than the client's 15 second Timeout, so it is the
            // limit that actually applies to these calls.
            return GetAsync(path, null, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// GET 请求，带 access token（余额查询等需要登录态的接口）。
        /// accessToken 为空时照旧匿名发送（兼容尚未接入登录态的接口），非空时追加 Authorization: Bearer。
        /// </summary>
        public static Task<ApiResponse> GetAsync(string path, string accessToken)
        {
            // Passes no timeout, so the call is bounded only by the client's 15 second Timeout.
            return SendAsync(HttpMethod.Get, path, null, null, accessToken, null);
        }

        /// <summary>
        /// GET 请求，带 access token + 硬超时上限。
        /// timeout 在 HttpClient 默认超时之外再卡一层：一次失败的硬上限 = timeout；
        /// 普通 GET 仍交给 HttpClient 默认超时。
        /// </summary>
        public static Task<ApiResponse> GetAsync(string path, string accessToken, TimeSpan timeout)
        {
            return SendAsync(HttpMethod.Get, path, null, null, accessToken, null, timeout);
        }

        private static async Task<ApiResponse> SendAsync(
            HttpMethod method,
            string path,
            IDictionary<string, object> payload,
            string idempotencyKey,
            string accessToken,
            string deviceFingerprint,
            TimeSpan? timeout = null)
        {
            try
            {
                // The path is appended to BaseAddress as given, so callers start it with a slash;
                // the static constructor has already removed any trailing slash from the base.
                using (HttpRequestMessage request = new HttpRequestMessage(method, BaseAddress + path))
                {
                    // The GET overloads pass a null payload, so their requests carry no body.
                    if (payload != null)
                    {
                        request.Content = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json");
                    }
                    if (!string.IsNullOrEmpty(idempotencyKey))
                    {
                        // TryAddWithoutValidation adds the value without header format checks and
                        // returns false instead of throwing if the value is rejected.
                        request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
                    }
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                    }
                    if (!string.IsNullOrEmpty(deviceFingerprint))
                    {
                        request.Headers.TryAddWithoutValidation("X-Device-Fingerprint", deviceFingerprint);
                    }

                    // 传了 timeout 时另建 CancellationTokenSource：超时照常表现为「无响应」= 不可用。
                    using (CancellationTokenSource cts = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : null)
                    using (HttpResponseMessage response = await Http.Value.SendAsync(request,
                        cts == null ? CancellationToken.None : cts.Token).ConfigureAwait(false))
                    {
                        // Without a completion option, SendAsync buffers the whole body before it
                        // returns, so the optional timeout covers reading the body too.
                        // Non-success status codes don't throw; they become an ApiResponse that
                        // carries that code.
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return ApiResponse.From((int)response.StatusCode, text);
                    }
                }
            }
            catch (Exception)
            {
                // Timeouts, cancellations, DNS and TLS failures, and any other thrown exception
                // all end up here and become status 0 with IsUnreachable set.
                return ApiResponse.UnreachableResult();
            }
        }

        /// <summary>
        /// 软件更新依赖的下载：只接受 HTTPS 绝对地址，完整写入目标文件；
        /// 失败时删掉写了一半的文件。
        /// </summary>
        internal static async Task<bool> DownloadFileAsync(Uri uri, string destinationPath, TimeSpan timeout)
        {
            // Only absolute HTTPS URLs with a host are accepted; an HTTP link is rejected before
            // any request is sent.
            if (uri == null || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(uri.Host))
            {
                return false;
            }
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed straight into the file instead of being held in memory.
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                using (CancellationTokenSource timeoutSource = new CancellationTokenSource(timeout))
                using (HttpResponseMessage response = await Http.Value.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutSource.Token).ConfigureAwait(false))
                {
                    // A non-success status returns false before the destination file is opened, so
                    // nothing on disk changes.
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }
                    // FileMode.Create replaces any existing file at destinationPath, and
                    // FileShare.None keeps other openers out until the copy finishes.
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(
                        destinationPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        await source.CopyToAsync(target).ConfigureAwait(false);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception, including a timeout, deletes whatever file is at destinationPath;
                // an error during that cleanup is swallowed, so false is still returned.
                try { if (File.Exists(destinationPath)) File.Delete(destinationPath); }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// 图片字节下载（顶部 ⋯ 广告等运行时补图）。
        ///
        /// 契约与 <see cref="DownloadFileAsync"/> 不同：接受 HTTP 或 HTTPS（广告图是运行时资源，
        /// 可能走 http 源站），但依然只接受绝对地址、没有文件落盘，并受 <paramref name="maxBytes"/> 硬顶。
        /// 失败返回 null，调用方必须静默、不显异常界面。
        /// </summary>
        internal static async Task<byte[]> DownloadBytesAsync(Uri uri, int maxBytes, TimeSpan timeout)
        {
            // A missing URI or a zero or negative byte limit returns null without sending a
            // request.
            if (uri == null || maxBytes <= 0) return null;
            if (!(uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            if (string.IsNullOrEmpty(uri.Host)) return null;
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                using (CancellationTokenSource timeoutSource = new CancellationTokenSource(timeout))
                using (HttpResponseMessage response = await Http.Value.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutSource.Token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    long? declared = response.Content.Headers.ContentLength;
                    // A declared Content-Length above the limit stops here, before any of the body
                    // is read.
                    if (declared.HasValue && declared.Value > maxBytes) return null;
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream buffered = new MemoryStream())
                    {
                        // 流式读取才能在中途触顶：不只信 ContentLength（可能缺失/撒谎）
                        byte[] chunk = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(chunk, 0, chunk.Length, timeoutSource.Token)
                            .ConfigureAwait(false)) > 0)
                        {
                            // Worked example: with maxBytes at 1,000,000 and full 81,920-byte
                            // reads, twelve chunks make 983,040 bytes. A thirteenth chunk would
                            // bring the total to 1,064,960, so the method returns null and the
                            // buffer never exceeds the limit.
                            if (buffered.Length + read > maxBytes) return null;
                            buffered.Write(chunk, 0, read);
                        }
                        // An empty body is reported as null, the same as a failure.
                        return buffered.Length > 0 ? buffered.ToArray() : null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>设备指纹：持久化到本机 ~/.Token超充站/device-fingerprint.txt，首次生成。</summary>
        internal static string DeviceFingerprint
        {
            get
            {
                string path = AppPaths.DeviceFingerprint;
                try
                {
                    // Every read of this property touches the disk. An existing value is reused
                    // only if it is 32 to 128 characters long after trimming; otherwise a new one
                    // replaces it.
                    if (File.Exists(path))
                    {
                        string existing = File.ReadAllText(path, Encoding.ASCII).Trim();
                        if (existing.Length >= 32 && existing.Length <= 128)
                        {
                            return existing;
                        }
                    }
                    // The result of EnsureRoot isn't checked; if the folder can't be made,
                    // WriteAllText throws and the catch supplies the process-wide fallback.
                    AppPaths.EnsureRoot();
                    // Two GUIDs in N format give 64 hex characters, which is inside the accepted
                    // 32 to 128 range, so a value written here is reused on the next start.
                    string fp = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                    File.WriteAllText(path, fp, Encoding.ASCII);
                    return fp;
#pragma warning disable CA1031 // 读写失败退化为进程级临时指纹，绝不假装持久化成功
                }
                catch (Exception)
#pragma warning restore CA1031
                {
                    // The fallback is created once per process, so repeated failures return the
                    // same value until the client restarts.
                    return EphemeralDeviceFingerprint;
                }
            }
        }

        /// <summary>
        /// ApiResponse.From calls this for every received body; a parse error yields null, and all
        /// body accessors then return null or their fallback.
        /// </summary>
        internal static Dictionary<string, object> Deserialize(string text)
        {
            try
            {
                return Json.Deserialize<Dictionary<string, object>>(text);
            }
#pragma warning disable CA1031 // 上游返回非 JSON 时按不可用处理，不冒泡到界面
            catch (Exception)
#pragma warning restore CA1031
            {
                return null;
            }
        }

        /// <summary>设备指纹 · 进程级兜底（本机不可写时使用）</summary>
        private static readonly string EphemeralDeviceFingerprint =
            Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// 契约响应信封 {"ok": bool, "data"?: object, "error"?: {...}}
    /// </summary>
    internal sealed class ApiResponse
    {
        /// <summary>
        /// 真实 HTTP 状态码。0 = 客户端根本没到服务端（超时/DNS/TLS/断网/请求取消），
        /// 不等于 500——两者处置相反：500 是业务层问题（要诊断），0 是网络层（要静音重试）。
        /// </summary>
        public int StatusCode;

        public ApiResponse() { }

        /// <summary>
        /// Parsed JSON envelope; it is null when the body wasn't JSON or when no response arrived.
        /// </summary>
        private Dictionary<string, object> _body;

        /// <summary>
        /// true = 客户端没送到服务端（没有任何响应体，含超时/DNS/TLS/断网/请求取消）。
        /// 必须先看它，再看 Ok/Error：它表示「客户端配置/网络问题」，不是「中间件/线上异常」。
        /// </summary>
        public bool IsUnreachable { get; private set; }

        public bool Ok
        {
            // Success comes from the HTTP status alone, 200 to 299, and the envelope's ok field is
            // never read. For example, status 204 with an empty body counts as Ok, while status 0
            // never does.
            get { return !IsUnreachable && StatusCode >= 200 && StatusCode < 300; }
        }

        /// <summary>契约冻结错误枚举，不存在时为 null</summary>
        public string ErrorCode
        {
            // Each error accessor walks from the body to error to one key, and it returns null if
            // any level is missing or is not an object. For instance, a body whose error object
            // holds only a code gives that code as ErrorCode and null for ErrorField.
            get { return Text(Object(Error), "code"); }
        }

        /// <summary>错误说明（仅内部排查，不得直出界面）</summary>
        public string ErrorMessage
        {
            get { return Text(Object(Error), "message"); }
        }

        /// <summary>校验错误时的出错字段名，其余错误类型为 null</summary>
        public string ErrorField
        {
            get { return Text(Object(Error), "field"); }
        }

        public Dictionary<string, object> Data
        {
            // Returns null when data is missing or is not a JSON object, such as an array or a
            // plain value.
            get { return Object(Value(_body, "data")); }
        }

        private object Error
        {
            get { return Value(_body, "error"); }
        }

        internal static ApiResponse From(int statusCode, string text)
        {
            // statusCode is the real HTTP code, 4xx and 5xx included, and IsUnreachable stays
            // false for every response that arrived.
            return new ApiResponse { StatusCode = statusCode, _body = ApiClient.Deserialize(text) };
        }

        internal static ApiResponse UnreachableResult()
        {
            return new ApiResponse { IsUnreachable = true, StatusCode = 0 };
        }

        /// <summary>error.fields 下的数值字段（如 daily_limit / used_today），缺失返回 fallback</summary>
        public int ErrorFieldInt(string name, int fallback)
        {
            // Worked example: if error.fields holds daily_limit 5, then
            // ErrorFieldInt("daily_limit", 0) returns 5; with no fields object it returns 0.
            return Int(Object(Value(Object(Error), "fields")), name, fallback);
        }

        /// <summary>data 下的数值字段（如 codes_total / codes_unconsumed），缺失返回 fallback</summary>
        public int DataInt(string name, int fallback)
        {
            return Int(Data, name, fallback);
        }

        internal static object Value(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        internal static Dictionary<string, object> Object(object value)
        {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// An object[] is returned as is, any other IList is copied into a new array, and anything
        /// else, including null, gives null.
        /// </summary>
        internal static object[] Array(object value)
        {
            if (value == null) return null;
            object[] direct = value as object[];
            if (direct != null) return direct;
            IList list = value as IList;
            if (list == null) return null;
            object[] copy = new object[list.Count];
            list.CopyTo(copy, 0);
            return copy;
        }

        internal static string Text(Dictionary<string, object> source, string key)
        {
            object value = Value(source, key);
            // Any non-null value is turned into text with ToString, so numbers and booleans also
            // come back as strings.
            return value == null ? null : value.ToString();
        }

        internal static int Int(Dictionary<string, object> source, string key, int fallback)
        {
            object value = Value(source, key);
            if (value == null) return fallback;
            int number;
            // Parses the text form of the value: 42, or the string 42, gives 42, while 3.5, a
            // number beyond the int range or non-numeric text gives the fallback.
            return int.TryParse(value.ToString(), out number) ? number : fallback;
        }
    }
}
