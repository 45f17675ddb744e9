/*
 * Runs a loopback HTTP endpoint that takes requests from local tools, swaps the model name through
 * a route map, and forwards them with the account's key to an upstream gateway. A background
 * thread accepts connections and hands each one to ServeAsync on the thread pool. RouteAsync then
 * picks a handler by method and path, once Allowed has checked the route flag and the key.
 * Messages requests, and Responses requests on the chat wire, are converted to chat completions by
 * the bridge classes, and their replies are converted back, either streamed through a converter or
 * converted in one shot. Pass-through requests are relayed byte for byte, and the listener and
 * HttpClient belong to the instance until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// 本机转发端点：在 http://127.0.0.1:9317/ 接收各软件的请求，把模型名按路由表换成真实模型，
    /// 带上账号的 API Key 转给上游网关；Anthropic messages 与 Responses 请求经桥接层转成 Chat Completions。
    /// 路由表与凭据在每个请求上现取，开关、换 Key 都不需要重启。
    /// </summary>
    internal sealed class LocalForwardServer : IDisposable
    {
        /// <summary>Every tool class writes this address, so the port is fixed.</summary>
        private const string Prefix = "http://127.0.0.1:9317/";

        /// <summary>
        /// The two wire names a route can use. SpeaksResponses matches "responses" as a
        /// case-insensitive substring, and ResponsesAsync flips between these two strings and
        /// stores one per route through RememberWireDecision.
        /// </summary>
        private const string WireResponses = "responses";
        private const string WireChat = "chat";

        /// <summary>
        /// May return null. MapModel then skips every lookup and sends the bare model name.
        /// </summary>
        private readonly Func<IReadOnlyDictionary<string, string>> _routeMap;
        /// <summary>
        /// May return null. RouteAsync substitutes a default-constructed ForwardCredentials, so the
        /// flag and key checks still have an object to read.
        /// </summary>
        private readonly Func<ForwardCredentials> _credentials;
        /// <summary>
        /// Never null after construction, so every log call can skip a null check.
        /// </summary>
        private readonly Action<string> _log;
        private readonly HttpListener _listener = new HttpListener();
        // No proxy (a system proxy would swallow the connection) and no overall timeout: streamed
        // answers can run for many minutes.
        private readonly HttpClient _http = new HttpClient(new HttpClientHandler
        {
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ServerCertificateCustomValidationCallback = TlsTrustPolicy.Validate,
        })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        /// <summary>
        /// Written by the accept thread and by Dispose, and read from other threads through
        /// IsRunning, hence volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Set only by Dispose. The accept loop reads it to stop, and to tell an exception caused
        /// by closing the listener apart from a real failure.
        /// </summary>
        private volatile bool _disposed;

        public LocalForwardServer(
            Func<IReadOnlyDictionary<string, string>> routeMap,
            Func<ForwardCredentials> credentials,
            Action<string> log)
        {
            _routeMap = routeMap;
            _credentials = credentials;
            // A null log becomes a no-op delegate.
            _log = log ?? delegate { };
        }

        /// <summary>True from a successful Start until the accept loop ends or the server is disposed.</summary>
        public bool IsRunning => _running;

        /// <summary>Starts listening; returns false with the reason (for example the port is taken) instead of throwing.</summary>
        public bool Start(out string error)
        {
            error = null;
            try
            {
                // If the prefix is already taken, Start fails here or on the next line, and the
                // exception becomes the returned error text.
                _listener.Prefixes.Add(Prefix);
                _listener.Start();
            }
            catch (Exception ex)
            {
                error = "无法监听 " + Prefix + "（端口 9317 可能已被占用）：" + ex.Message;
                return false;
            }
            // Set before the thread starts, so IsRunning is already true when Start returns true.
            _running = true;
            // A background thread, so the blocking GetContext loop does not keep the process alive
            // on exit.
            new Thread(AcceptLoop) { IsBackground = true, Name = "local-forward" }.Start();
            return true;
        }

        public void Dispose()
        {
            // Set before the listener is closed, so the exception that close raises in GetContext
            // is not logged as an interruption.
            _disposed = true;
            _running = false;
            try { _listener.Close(); } catch (Exception) { }
            // Any request still in flight on this client fails, and the catch in ServeAsync
            // handles it.
            _http.Dispose();
        }

        private void AcceptLoop()
        {
            try
            {
                while (!_disposed)
                {
                    // Blocks until a request arrives, or throws once the listener is closed.
                    HttpListenerContext context = _listener.GetContext();
                    // Not awaited, so the loop can accept the next request while this one streams.
                    // ServeAsync catches its own errors and closes its own response.
                    Task.Run(() => ServeAsync(context));
                }
            }
            catch (Exception ex)
            {
                if (!_disposed) _log("转发端点监听中断：" + ex.Message);
            }
            finally
            {
                _running = false;
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            // Trimming makes "/v1/models/" match "/v1/models". A bare "/" becomes an empty path
            // and ends in the 404 branch.
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            // Anthropic clients get errors in their own shape; every other caller speaks OpenAI.
            bool anthropic = path.StartsWith("/claude/", StringComparison.Ordinal) || path == "/v1/messages";
            try
            {
                // Errors go to the catch below with the same anthropic flag, so even a failure
                // answers in the caller's error shape.
                await RouteAsync(context, context.Request.HttpMethod, path, anthropic).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log(context.Request.HttpMethod + " " + path + " 转发失败：" + ex.Message);
                // Fails silently when a stream has already started and the headers are gone.
                try { WriteError(context.Response, 502, anthropic, "转发到上游失败：" + ex.Message); } catch (Exception) { }
            }
            finally
            {
                // Always runs, ending either the fixed-length body or the chunked stream.
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        private Task RouteAsync(HttpListenerContext context, string method, string path, bool anthropic)
        {
            HttpListenerResponse response = context.Response;
            // Each branch below either returns the handler's task, or returns Done after Allowed
            // or List has already written the whole answer.
            ForwardCredentials credentials = _credentials() ?? new ForwardCredentials();
            bool post = method == "POST", get = method == "GET";
            if (post && (path == "/claude/v1/messages" || path == "/v1/messages"))
                return Allowed(response, credentials, credentials.ClaudeRouteEnabled, true, anthropic, "Claude Code")
                    ? MessagesAsync(context, credentials) : Done;
            // Model lists go through List, which checks only the route flag and not the key, so
            // they answer before login.
            if (get && path == "/claude/v1/models")
                return List(response, credentials, credentials.ClaudeRouteEnabled, anthropic, "Claude Code", () => ClaudeModelList(credentials.DiscoveryModels));
            if (post && path == "/v1/responses")
                return Allowed(response, credentials, credentials.CodexRouteEnabled, true, anthropic, "Codex")
                    ? ResponsesAsync(context, credentials) : Done;
            // Codex asks its model_catalog_url with ?client_version=...; other tools ask plain /v1/models.
            if (get && path == "/v1/models" && context.Request.QueryString["client_version"] != null)
                return List(response, credentials, credentials.CodexRouteEnabled, anthropic, "Codex", () => CodexModelList(credentials.CodexCatalog));
            // Must stay below the client_version test, because that request also matches this
            // path. This list is always enabled (routeEnabled is true) and has no tool name.
            if (get && path == "/v1/models")
                return List(response, credentials, true, anthropic, null, () => OpenAiModelList(credentials.OpenAiCatalog));
            // WorkBuddy and CodeBuddy post to their "url" as is, and the client writes .../v1 there.
            if (post && (path == "/v1/chat/completions" || path == "/v1"))
                return Allowed(response, credentials, true, true, anthropic, null) ? PassThroughAsync(context, credentials) : Done;
            if (post && path == "/v1/tss/chat/completions")
                return Allowed(response, credentials, credentials.ClineRouteEnabled, true, anthropic, "Cline")
                    ? PassThroughAsync(context, credentials) : Done;
            if (get && path == "/v1/tss/models")
                return List(response, credentials, credentials.ClineRouteEnabled, anthropic, "Cline", () => OpenAiModelList(credentials.ClineCatalog));
            // Any method and path not matched above gets a 404 in the caller's shape.
            WriteError(response, 404, anthropic, "本机转发端点没有这个接口：" + method + " " + path);
            return Done;
        }

        /// <summary>
        /// An already-completed task, returned by branches that answered synchronously.
        /// </summary>
        private static readonly Task Done = Task.FromResult(0);

        private static Task List(HttpListenerResponse response, ForwardCredentials credentials, bool routeEnabled, bool anthropic, string tool, Func<object> list)
        {
            // The list delegate runs only after the check passes, so a disabled route never builds
            // its catalog.
            if (Allowed(response, credentials, routeEnabled, false, anthropic, tool)) WriteJson(response, 200, list());
            return Done;
        }

        private static bool Allowed(HttpListenerResponse response, ForwardCredentials credentials, bool routeEnabled, bool needsKey, bool anthropic, string tool)
        {
            // The route flag is checked first, so a disabled route answers 403 even when no key is
            // set.
            if (!routeEnabled)
            {
                WriteError(response, 403, anthropic, tool + " 的接入已在 Token超充站 客户端里关闭，请打开后重试。");
                return false;
            }
            // Needs a key only for forwarding. With needsKey false, as in List, an unusable key is
            // not checked.
            if (needsKey && !credentials.IsUsable)
            {
                WriteError(response, 503, anthropic, "Token超充站 客户端还没有可用的 API Key，请登录后稍候重试。");
                return false;
            }
            return true;
        }

        // ---------- the three forwarding paths ----------

        private async Task MessagesAsync(HttpListenerContext context, ForwardCredentials credentials)
        {
            // Passes true so that a malformed body gets an error in the Anthropic shape.
            Dictionary<string, object> request = ReadBody(context, true);
            // ReadBody has already written the 400.
            if (request == null) return;
            string route = MapModel(_routeMap(), ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(request, "model")));
            // Gets the mapped route, so the converted chat request is built for the upstream model
            // rather than the client's name.
            Dictionary<string, object> chat = AnthropicMessagesBridge.ConvertRequest(request, route);
            using (HttpResponseMessage upstream = await PostAsync(credentials, "/v1/chat/completions", chat).ConfigureAwait(false))
            {
                if (!upstream.IsSuccessStatusCode)
                {
                    // The error body is read in full and rewrapped in the Anthropic shape.
                    RelayError(context.Response, upstream, await upstream.Content.ReadAsStringAsync().ConfigureAwait(false), true);
                }
                else
                {
                    // A fresh converter for each request. Its PushBytes and Finish are used only
                    // when the chat request asks for streaming; otherwise the one-shot lambda
                    // converts the reply.
                    var converter = new AnthropicMessagesBridge.ChatSseToMessages();
                    await ConvertReplyAsync(context.Response, upstream, chat, converter.PushBytes, converter.Finish,
                        reply => AnthropicMessagesBridge.ConvertNonStreamResponse(reply, route), true).ConfigureAwait(false);
                }
            }
        }

        private async Task ResponsesAsync(HttpListenerContext context, ForwardCredentials credentials)
        {
            // Passes false, so a malformed body gets the OpenAI error shape.
            Dictionary<string, object> request = ReadBody(context, false);
            if (request == null) return;
            string route = MapModel(_routeMap(), ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(request, "model")));
            // Rewritten before the wire is chosen, so a request forwarded unchanged on the
            // Responses wire also carries the route.
            request["model"] = route;
            // A remembered decision wins; otherwise the route's wire protocols say whether upstream speaks Responses.
            string wire = ResponsesChatBridge.WireDecisionOf(route) ?? (SpeaksResponses(credentials.RouteWires, route) ? WireResponses : WireChat);
            // At most two passes. For example, a route listing only "chat" with nothing remembered
            // goes to /v1/chat/completions first. If that returns an error that
            // LooksLikeWireMismatch accepts, the second pass posts the original request to
            // /v1/responses. A second failure is relayed.
            for (int attempt = 0; ; attempt++)
            {
                // A null chat means the Responses wire: the request goes upstream as it is and the
                // reply needs no conversion.
                Dictionary<string, object> chat = wire == WireChat ? ResponsesChatBridge.ConvertRequest(request, route) : null;
                using (HttpResponseMessage upstream = await PostAsync(credentials, chat == null ? "/v1/responses" : "/v1/chat/completions", chat ?? request).ConfigureAwait(false))
                {
                    if (!upstream.IsSuccessStatusCode)
                    {
                        string body = await upstream.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // One retry on the other wire when upstream says this endpoint is the wrong one.
                        if (attempt == 0 && ResponsesChatBridge.LooksLikeWireMismatch((int)upstream.StatusCode, body))
                        {
                            wire = wire == WireChat ? WireResponses : WireChat;
                            _log("上游不接受该线路格式，改用 " + wire + "：" + route);
                            continue;
                        }
                        RelayError(context.Response, upstream, body, false);
                        return;
                    }
                    // Remembered only when the switched wire succeeded, so later requests for this
                    // route start on the working wire.
                    if (attempt > 0) ResponsesChatBridge.RememberWireDecision(route, wire);
                    if (chat == null)
                    {
                        // Upstream already answers in the Responses shape, so its status, content
                        // type and body are copied unconverted.
                        await StreamAsync(context.Response, upstream, null, null).ConfigureAwait(false);
                    }
                    else
                    {
                        var converter = new ResponsesChatBridge.ChatSseToResponses();
                        await ConvertReplyAsync(context.Response, upstream, chat, converter.PushBytes, converter.Finish,
                            reply => ResponsesChatBridge.ConvertNonStreamResponse(reply, route), false).ConfigureAwait(false);
                    }
                    // Leaves the loop after the first successful reply.
                    return;
                }
            }
        }

        private async Task PassThroughAsync(HttpListenerContext context, ForwardCredentials credentials)
        {
            Dictionary<string, object> request = ReadBody(context, false);
            if (request == null) return;
            string model = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(request, "model"));
            // A request without a model goes upstream unchanged.
            if (model != null) request["model"] = MapModel(_routeMap(), model);
            // The reply (stream, JSON or upstream error, already in OpenAI shape) goes back byte for byte.
            using (HttpResponseMessage upstream = await PostAsync(credentials, "/v1/chat/completions", request).ConfigureAwait(false))
                await StreamAsync(context.Response, upstream, null, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Client model name to upstream route: the exact id, then the id without a trailing "[...]" (Claude Code
        /// writes "Id[1m]"), then the "claude-*" entry for claude-* names. An unknown name goes up without the suffix.
        /// </summary>
        private static string MapModel(IReadOnlyDictionary<string, string> map, string model)
        {
            // A null or empty name is returned as is, with no lookup.
            if (string.IsNullOrEmpty(model)) return model;
            string bare = model;
            int bracket = model.LastIndexOf('[');
            // The condition bracket > 0 keeps a name that starts with '[' whole. For example,
            // "claude-x[beta]" has the bare name "claude-x". If the map has neither
            // "claude-x[beta]" nor "claude-x" but has "claude-*" mapped to "r1", the result is
            // "r1".
            if (bracket > 0 && model.EndsWith("]", StringComparison.Ordinal)) bare = model.Substring(0, bracket);
            string route;
            if (map != null)
            {
                // An entry with an empty value counts as absent, and the lookup falls through to
                // the next rule.
                if (map.TryGetValue(model, out route) && !string.IsNullOrEmpty(route)) return route;
                if (map.TryGetValue(bare, out route) && !string.IsNullOrEmpty(route)) return route;
                if (bare.StartsWith("claude-", StringComparison.OrdinalIgnoreCase)
                    && map.TryGetValue("claude-*", out route) && !string.IsNullOrEmpty(route)) return route;
            }
            // No match: the name goes upstream with any bracket suffix removed.
            return bare;
        }

        private static bool SpeaksResponses(IReadOnlyDictionary<string, string[]> wires, string route)
        {
            string[] list;
            // Any missing map, route or list answers false, which makes the chat wire the default.
            if (wires == null || string.IsNullOrEmpty(route) || !wires.TryGetValue(route, out list) || list == null) return false;
            foreach (string w in list)
                if (w != null && w.IndexOf(WireResponses, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // ---------- upstream ----------

        private async Task<HttpResponseMessage> PostAsync(ForwardCredentials credentials, string path, Dictionary<string, object> body)
        {
            // Trimming the base URL avoids a double slash when it ends with one.
            var message = new HttpRequestMessage(HttpMethod.Post, credentials.BaseUrl.TrimEnd('/') + path);
            // Only the account's key goes upstream; the local tools' "tss-local" token stays here.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.ApiKey);
            // The body is UTF-8 with no BOM.
            message.Content = new StringContent(ForwardJson.Create().Serialize(body), new UTF8Encoding(false), "application/json");
            // Returns as soon as the headers arrive, so the body can be streamed. Every caller
            // disposes the response with using.
            HttpResponseMessage response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            _log("POST " + path + " model=" + ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(body, "model")) + " → HTTP " + (int)response.StatusCode);
            return response;
        }

        /// <summary>A chat-completions reply in the caller's protocol: SSE through the stream converter, JSON through the one-shot one.</summary>
        private static async Task ConvertReplyAsync(HttpListenerResponse response, HttpResponseMessage upstream, Dictionary<string, object> chat,
            Func<byte[], int, byte[]> push, Func<byte[]> finish, Func<Dictionary<string, object>, Dictionary<string, object>> convert, bool anthropic)
        {
            // The choice follows the stream flag of the converted chat request, not the upstream
            // headers. A missing flag counts as false.
            if (ResponsesChatBridge.AsBool(ResponsesChatBridge.GetOrNull(chat, "stream"), false))
            {
                await StreamAsync(response, upstream, push, finish).ConfigureAwait(false);
                return;
            }
            Dictionary<string, object> converted = null;
            // Any parse or conversion exception leaves converted null and ends in the 502 below.
            try { converted = convert(ForwardJson.Create().Deserialize<Dictionary<string, object>>(await upstream.Content.ReadAsStringAsync().ConfigureAwait(false))); }
            catch (Exception) { }
            if (converted == null) WriteError(response, 502, anthropic, "上游回复里没有可用的答复。");
            else WriteJson(response, 200, converted);
        }

        /// <summary>Copies the upstream body to the caller as it arrives, through the converter when one is given.</summary>
        private static async Task StreamAsync(HttpListenerResponse response, HttpResponseMessage upstream, Func<byte[], int, byte[]> convert, Func<byte[]> finish)
        {
            // The upstream status is copied as it is, so on the pass-through paths an upstream
            // error keeps its code.
            response.StatusCode = (int)upstream.StatusCode;
            MediaTypeHeaderValue type = upstream.Content.Headers.ContentType;
            // Converted output is always SSE. Unconverted output keeps the upstream type, or is
            // labelled JSON when upstream sends none.
            response.ContentType = convert != null ? "text/event-stream; charset=utf-8" : (type != null ? type.ToString() : "application/json");
            // The length is unknown in advance. Headers go out with the first write, after which
            // the status can no longer change.
            response.SendChunked = true;
            Stream output = response.OutputStream;
            using (Stream input = await upstream.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    if (convert == null) output.Write(buffer, 0, read);
                    else Write(output, convert(buffer, read));
                    // Flushed after every read, so the caller sees streamed tokens as they arrive.
                    output.Flush();
                }
            }
            // Runs after upstream ends, letting the converter emit whatever closing output it
            // still holds.
            if (finish != null) Write(output, finish());
            output.Flush();
        }

        private static void Write(Stream output, byte[] bytes)
        {
            // Expects a non-null array, since the length is read before the check.
            if (bytes.Length > 0) output.Write(bytes, 0, bytes.Length);
        }

        // ---------- replies ----------

        private static Dictionary<string, object> ReadBody(HttpListenerContext context, bool anthropic)
        {
            try
            {
                // Reads the whole body. A parse exception or a null result (for example the
                // literal null) both fall through to the 400.
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    var body = ForwardJson.Create().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (body != null) return body;
                }
            }
            catch (Exception) { }
            WriteError(context.Response, 400, anthropic, "请求体不是 JSON 对象。");
            return null;
        }

        /// <summary>An upstream error in the caller's shape: OpenAI errors pass as they are, anything else is wrapped.</summary>
        private static void RelayError(HttpListenerResponse response, HttpResponseMessage upstream, string body, bool anthropic)
        {
            // The upstream status code is kept in either shape.
            int status = (int)upstream.StatusCode;
            string message = body;
            try
            {
                var error = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(ForwardJson.Create().Deserialize<Dictionary<string, object>>(body), "error"));
                // An OpenAI caller gets upstream's own error body unchanged whenever it has an
                // "error" object.
                if (error != null && !anthropic)
                {
                    WriteBytes(response, status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(body));
                    return;
                }
                // An Anthropic caller gets only error.message, rewrapped. For example, a 429 with
                // {"error":{"message":"quota"}} becomes type "rate_limit_error" with "quota" at
                // the end of the message. A body that is not JSON becomes the whole message.
                if (error != null) message = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(error, "message")) ?? body;
            }
            catch (Exception) { }
            WriteError(response, status, anthropic, "上游返回 HTTP " + status + "：" + message);
        }

        private static void WriteError(HttpListenerResponse response, int status, bool anthropic, string message)
        {
            var error = new Dictionary<string, object> { { "type", ErrorType(status) }, { "message", message } };
            // Only the OpenAI shape carries "code", set to null. The Anthropic shape instead wraps
            // the error under a top-level "type":"error".
            if (!anthropic) error["code"] = null;
            WriteJson(response, status, anthropic
                ? new Dictionary<string, object> { { "type", "error" }, { "error", error } }
                : new Dictionary<string, object> { { "error", error } });
        }

        private static string ErrorType(int status)
        {
            switch (status)
            {
                case 400: case 422: return "invalid_request_error";
                case 404: return "not_found_error";
                case 401: return "authentication_error";
                case 403: return "permission_error";
                case 429: return "rate_limit_error";
                // Every status not listed, including 502 and 503, maps to api_error.
                default: return "api_error";
            }
        }

        private static void WriteJson(HttpListenerResponse response, int status, object body)
        {
            // Serialized as UTF-8 with no BOM.
            WriteBytes(response, status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(ForwardJson.Create().Serialize(body)));
        }

        private static void WriteBytes(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            // Sets a fixed length, so this only works while nothing has been streamed yet.
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // ---------- model lists ----------

        private static object ClaudeModelList(IReadOnlyList<DiscoveryModel> models)
        {
            var data = new List<object>();
            // A null catalog gives an empty list with null first_id and last_id.
            foreach (DiscoveryModel m in models ?? new DiscoveryModel[0])
                data.Add(new Dictionary<string, object>
                {
                    { "type", "model" }, { "id", m.Id }, { "display_name", m.Id },
                    { "created_at", "1970-01-01T00:00:00Z" }, { "supports1m", m.Supports1m }
                });
            // Data holds one entry per model in the same order, so data.Count - 1 indexes the last
            // model.
            return new Dictionary<string, object>
            {
                { "data", data }, { "has_more", false },
                { "first_id", data.Count > 0 ? models[0].Id : null }, { "last_id", data.Count > 0 ? models[data.Count - 1].Id : null }
            };
        }

        private static object OpenAiModelList(IReadOnlyList<DiscoveryModel> models)
        {
            var data = new List<object>();
            // Each entry carries a fixed created value of 0 and the fixed owner "tss".
            foreach (DiscoveryModel m in models ?? new DiscoveryModel[0])
                data.Add(new Dictionary<string, object> { { "id", m.Id }, { "object", "model" }, { "created", 0 }, { "owned_by", "tss" } });
            return new Dictionary<string, object> { { "object", "list" }, { "data", data } };
        }

        /// <summary>The shape Codex reads from model_catalog_url: {"models":[ModelInfo...]}.</summary>
        private static object CodexModelList(IReadOnlyList<CodexCatalogModel> models)
        {
            var list = new List<object>();
            foreach (CodexCatalogModel m in models ?? new CodexCatalogModel[0])
            {
                var levels = new List<object>();
                // The three standard efforts, plus the model's own level when it is not one of
                // them. For example, "xhigh" gives four levels, and "high" keeps three.
                var efforts = new List<string> { "low", "medium", "high" };
                if (!string.IsNullOrEmpty(m.ReasoningLevel) && !efforts.Contains(m.ReasoningLevel)) efforts.Add(m.ReasoningLevel);
                foreach (string effort in efforts)
                    levels.Add(new Dictionary<string, object> { { "effort", effort }, { "description", effort } });
                var info = new Dictionary<string, object>
                {
                    { "slug", m.Slug }, { "display_name", m.DisplayName ?? m.Slug }, { "description", m.Description },
                    { "supported_reasoning_levels", levels }, { "shell_type", "shell_command" }, { "visibility", "list" },
                    { "supported_in_api", true }, { "priority", list.Count }, { "upgrade", null }, { "base_instructions", string.Empty },
                    { "supports_reasoning_summaries", false }, { "support_verbosity", false }, { "default_verbosity", null },
                    { "apply_patch_tool_type", null },
                    { "truncation_policy", new Dictionary<string, object> { { "mode", "bytes" }, { "limit", 10000 } } },
                    { "supports_parallel_tool_calls", true }, { "experimental_supported_tools", new List<object>() }
                };
                // Added only when the catalog names a level.
                if (!string.IsNullOrEmpty(m.ReasoningLevel)) info["default_reasoning_level"] = m.ReasoningLevel;
                // A zero or negative window is left out instead of being sent.
                if (m.ContextWindow > 0) info["context_window"] = m.ContextWindow;
                list.Add(info);
            }
            return new Dictionary<string, object> { { "models", list } };
        }
    }
}
