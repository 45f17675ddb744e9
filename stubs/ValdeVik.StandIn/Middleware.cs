// Stand-in, not the real service: the middleware part (paths under /api/) that the client signs in to. It keeps
// accounts' tokens, orders and settings in memory and computes every answer from them, the shared StandInState
// (the one account, the upstream key, the usage ledger the upstream part fills) and models.json beside it.
// Payment is never real: an order stays pending until a test calls MarkPaid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using QRCoder;

namespace ValdeVik.StandIn
{
    internal sealed class Middleware
    {
        /// <summary>Points a new account starts with; credited orders add, the usage ledger takes away.</summary>
        public const int StartingPoints = 100;
        public const long QuotaPerPoint = 500000;
        /// <summary>Quota billed per token: cached input at half the input price, output at four times.</summary>
        private const long InputQuota = 2, CacheQuota = 1, OutputQuota = 8;
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);
        private static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(15);
        /// <summary>Plans as (amount in fen, bonus points); base points are the yuan paid (1 point = 1 yuan).</summary>
        private static readonly int[][] Plans = { new[] { 1000, 0 }, new[] { 5000, 3 }, new[] { 10000, 10 }, new[] { 20000, 30 } };
        private static readonly Regex OrderPath = new Regex("^/api/v1/recharges/([^/]+)(/check|/cancel)?$");

        private readonly StandInState _state;
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly List<Order> _orders = new List<Order>();
        private readonly Dictionary<string, Order> _byIdempotencyKey = new Dictionary<string, Order>(StringComparer.Ordinal);
        private readonly Lazy<object> _models = new Lazy<object>(LoadModels);

        public Middleware(StandInState state) { _state = state; }

        private sealed class Order
        {
            public string Id, Status, Channel, QrContent;
            public int AmountFen, TotalPoints;
            public DateTime CreatedUtc, ExpiresUtc;
        }

        private sealed class Failure : Exception
        {
            public readonly int Status;
            public readonly string Code, Field;
            public Failure(int status, string code, string field, string message) : base(message) { Status = status; Code = code; Field = field; }
        }

        /// <summary>A test's own call standing in for the payment gateway: a pending order is paid and credited.</summary>
        public bool MarkPaid(string orderId)
        {
            lock (_state.Gate)
            {
                Order order = _orders.FirstOrDefault(o => o.Id == orderId);
                if (order == null || Current(order).Status != "pending") return false;
                order.Status = "credited";
                return true;
            }
        }

        public void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/api/v1/stand-in/", StringComparison.Ordinal))
                {
                    ServeStatic(context.Response, path.Substring("/api/v1/stand-in/".Length));
                    return;
                }
                object data = Route(request.HttpMethod + " " + path, request);
                StandInServer.WriteJson(context.Response, 200, new Dictionary<string, object> { { "ok", true }, { "data", data } });
            }
            catch (Failure failure)
            {
                var error = new Dictionary<string, object> { { "code", failure.Code }, { "message", failure.Message }, { "field", failure.Field }, { "fields", new Dictionary<string, object>() } };
                StandInServer.WriteJson(context.Response, failure.Status, new Dictionary<string, object> { { "ok", false }, { "error", error } });
            }
        }

        private object Route(string call, HttpListenerRequest request)
        {
            switch (call)
            {
                case "POST /api/v1/auth/login": return Login(StandInServer.ReadJson(request));
                case "GET /api/v1/client/updates": return UpdateManifest(request.QueryString);
            }
            string token = Authenticate(request);
            Match order = OrderPath.Match(request.Url.AbsolutePath);
            switch (call)
            {
                case "GET /api/v1/me/api-key": return ApiKey();
                case "GET /api/v1/me/balance": return new Dictionary<string, object> { { "points", Balance() } };
                case "GET /api/v1/me/usage": return Usage(request.QueryString);
                case "GET /api/v1/models": return new Dictionary<string, object> { { "complete", true }, { "models", _models.Value } };
                case "GET /api/v1/recharge-plans": return RechargePlans();
                case "POST /api/v1/recharges": return CreateOrder(StandInServer.ReadJson(request), request.Headers["Idempotency-Key"]);
                case "GET /api/v1/recharges": return Records(request.QueryString);
                case "POST /api/v1/auth/password/change": return ChangePassword(StandInServer.ReadJson(request), token);
                case "GET /api/v1/welcome-ad":
                    return new Dictionary<string, object> { { "enabled", true }, { "text", "欢迎，" + _state.Username + "：查看使用帮助" }, { "url", Link("page/welcome") } };
                case "GET /api/v1/app-ad":
                    return new Dictionary<string, object> { { "enabled", true }, { "image_url", Link("images/app-ad.png") }, { "link_url", Link("page/app-ad") } };
                case "GET /api/v1/help-qr":
                    return new Dictionary<string, object> { { "has_image", true }, { "image_url", Link("images/help-qr.png") } };
            }
            if (order.Success && (request.HttpMethod == "GET") == (order.Groups[2].Value == ""))
                return OrderAction(order.Groups[1].Value, order.Groups[2].Value);
            throw new Failure(404, "NOT_FOUND", null, "stand-in has no " + call);
        }

        private Dictionary<string, object> Login(Dictionary<string, object> body)
        {
            string username = Text(body, "username"), password = Text(body, "password");
            lock (_state.Gate)
            {
                if (username != _state.Username) throw new Failure(401, "AUTH_INVALID_CREDENTIALS", "username", "账号不存在。");
                if (password != _state.Password) throw new Failure(401, "AUTH_INVALID_CREDENTIALS", "password", "密码不正确。");
                string token = "tok-" + Guid.NewGuid().ToString("N");
                DateTime expires = DateTime.UtcNow.Add(TokenLifetime);
                _tokens[token] = expires;
                return new Dictionary<string, object>
                {
                    { "access_token", token }, { "account_id", "acct-" + _state.Username }, { "username", _state.Username },
                    { "phone", string.Empty }, { "status", "active" }, { "expires_at", Iso(expires) },
                };
            }
        }

        private string Authenticate(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
            DateTime expires;
            lock (_state.Gate)
            {
                if (token != null && _tokens.TryGetValue(token, out expires) && expires > DateTime.UtcNow) return token;
            }
            throw new Failure(401, "AUTH_UNAUTHENTICATED", null, "登录状态已失效。");
        }

        /// <summary>base_url is the stand-in's root: the forwarder appends /v1/chat/completions.</summary>
        private Dictionary<string, object> ApiKey()
        {
            lock (_state.Gate)
            {
                if (_state.ApiKey == null) _state.ApiKey = "sk-standin-" + Guid.NewGuid().ToString("N");
                return new Dictionary<string, object> { { "base_url", _state.BaseUrl }, { "api_key", _state.ApiKey } };
            }
        }

        private static long Quota(UsageRecord r)
        {
            return r.InputTokens * InputQuota + r.CacheTokens * CacheQuota + r.OutputTokens * OutputQuota;
        }

        private int Balance()
        {
            lock (_state.Gate)
            {
                long quota = _state.Usage.Sum(Quota);
                int credited = _orders.Where(o => o.Status == "credited").Sum(o => o.TotalPoints);
                return StartingPoints + credited - (int)((quota + QuotaPerPoint - 1) / QuotaPerPoint);
            }
        }

        /// <summary>
        /// Rows per (bucket, model) for the buckets that overlap [from, to]: China-time days as "yyyy-MM-dd",
        /// or hours as unix seconds.
        /// </summary>
        private Dictionary<string, object> Usage(System.Collections.Specialized.NameValueCollection query)
        {
            long from, to;
            bool hourly = query["granularity"] == "hour";
            if (!long.TryParse(query["from"], out from) || !long.TryParse(query["to"], out to) || (!hourly && query["granularity"] != "day"))
                throw new Failure(400, "VALIDATION_FAILED", "from", "from, to 与 granularity 必填。");
            long size = hourly ? 3600 : 86400;
            var rows = new List<Dictionary<string, object>>();
            lock (_state.Gate)
            {
                // China time is UTC+8 all year, so a China-time bucket starts 8 hours before the UTC one.
                foreach (var group in _state.Usage.GroupBy(r => Tuple.Create(BucketStart(r.AtUtc, size), r.Model)).OrderBy(g => g.Key.Item1))
                {
                    long start = group.Key.Item1;
                    if (start > to || start + size <= from) continue;
                    rows.Add(new Dictionary<string, object>
                    {
                        { "bucket_start", hourly ? (object)start : DateTimeOffset.FromUnixTimeSeconds(start + 8 * 3600).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                        { "model_name", group.Key.Item2 },
                        { "input_tokens", group.Sum(r => (long)r.InputTokens) },
                        { "cache_tokens", group.Sum(r => (long)r.CacheTokens) },
                        { "output_tokens", group.Sum(r => (long)r.OutputTokens) },
                        { "quota_consumed", group.Sum(Quota) },
                        { "request_count", group.Count() },
                        { "estimated", false },
                        { "settled", true },
                    });
                }
            }
            return new Dictionary<string, object>
            {
                { "rows", rows }, { "quota_per_point", QuotaPerPoint },
                { "cache_tokens_note", "缓存Token 按输入价格的一半计费" },
            };
        }

        private static long BucketStart(DateTime utc, long size)
        {
            long seconds = new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds() + 8 * 3600;
            return seconds - seconds % size - 8 * 3600;
        }

        private static Dictionary<string, object> RechargePlans()
        {
            var plans = Plans.Select(p => new Dictionary<string, object>
            {
                { "amount_cny_fen", p[0] }, { "amount_cny", Yuan(p[0]) }, { "base_points", p[0] / 100 },
                { "bonus_points", p[1] }, { "total_points", p[0] / 100 + p[1] },
            }).ToList();
            return new Dictionary<string, object> { { "plans", plans }, { "payment_ready", true } };
        }

        private Dictionary<string, object> CreateOrder(Dictionary<string, object> body, string idempotencyKey)
        {
            string channel = Text(body, "channel");
            if (channel != "alipay" && channel != "wechat") throw new Failure(400, "VALIDATION_FAILED", "channel", "支付方式无效。");
            int[] plan = Plans.FirstOrDefault(p => p[0].ToString(CultureInfo.InvariantCulture) == Text(body, "amount_cny_fen"));
            if (plan == null) throw new Failure(400, "VALIDATION_FAILED", "amount_cny_fen", "没有这个充值档位。");
            lock (_state.Gate)
            {
                Order order;
                if (string.IsNullOrEmpty(idempotencyKey) || !_byIdempotencyKey.TryGetValue(idempotencyKey, out order))
                {
                    DateTime now = DateTime.UtcNow;
                    string id = "rc-" + (_orders.Count + 1).ToString(CultureInfo.InvariantCulture);
                    order = new Order
                    {
                        Id = id, Status = "pending", Channel = channel, AmountFen = plan[0], TotalPoints = plan[0] / 100 + plan[1],
                        QrContent = "standin-pay:" + channel + ":" + id, CreatedUtc = now, ExpiresUtc = now.Add(OrderLifetime),
                    };
                    _orders.Add(order);
                    if (!string.IsNullOrEmpty(idempotencyKey)) _byIdempotencyKey[idempotencyKey] = order;
                }
                return Wrap(order);
            }
        }

        /// <summary>GET reads an order, /check asks the (absent) gateway again, /cancel cancels a pending one.</summary>
        private Dictionary<string, object> OrderAction(string id, string action)
        {
            lock (_state.Gate)
            {
                Order order = _orders.FirstOrDefault(o => o.Id == id);
                if (order == null) throw new Failure(404, "RECHARGE_ORDER_NOT_FOUND", null, "订单不存在。");
                if (action == "/cancel" && Current(order).Status == "pending") order.Status = "canceled";
                return Wrap(Current(order));
            }
        }

        private Dictionary<string, object> Records(System.Collections.Specialized.NameValueCollection query)
        {
            int limit, offset;
            if (!int.TryParse(query["limit"], out limit) || limit < 1) limit = 20;
            int.TryParse(query["cursor"], out offset);
            var statuses = new HashSet<string>((query["status"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            lock (_state.Gate)
            {
                List<Order> matching = _orders.Select(Current).Where(o => statuses.Count == 0 || statuses.Contains(o.Status))
                    .OrderByDescending(o => o.CreatedUtc).ToList();
                List<Order> page = matching.Skip(offset).Take(limit).ToList();
                bool more = offset + page.Count < matching.Count;
                return new Dictionary<string, object>
                {
                    { "orders", page.Select(ToJson).ToList() },
                    { "next_cursor", more ? (offset + page.Count).ToString(CultureInfo.InvariantCulture) : null },
                };
            }
        }

        /// <summary>A success signs every other token out, as the client tells the user.</summary>
        private Dictionary<string, object> ChangePassword(Dictionary<string, object> body, string token)
        {
            string current = Text(body, "current_password") ?? string.Empty, next = Text(body, "new_password") ?? string.Empty;
            lock (_state.Gate)
            {
                if (current != _state.Password) throw new Failure(400, "AUTH_INVALID_CREDENTIALS", "current_password", "当前密码不正确。");
                if (next.Length < 8) throw new Failure(400, "VALIDATION_FAILED", "new_password", "新密码至少 8 位。");
                if (next == current) throw new Failure(400, "VALIDATION_FAILED", "new_password", "新密码不能与当前密码相同。");
                _state.Password = next;
                foreach (string other in _tokens.Keys.Where(t => t != token).ToList()) _tokens.Remove(other);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>The stand-in answers "no update": it cannot sign for the certificate the client embeds.</summary>
        private static Dictionary<string, object> UpdateManifest(System.Collections.Specialized.NameValueCollection query)
        {
            string current = query["current_version"];
            if (string.IsNullOrEmpty(current)) throw new Failure(400, "VALIDATION_FAILED", "current_version", "current_version 必填。");
            var manifest = new Dictionary<string, object>
            {
                { "current_version", current }, { "latest_version", current }, { "min_supported_version", current },
                { "mandatory", false }, { "has_update", false }, { "channel", query["channel"] ?? "stable" },
            };
            foreach (string blank in new[] { "release_id", "download_url", "sha256", "signature", "signature_algorithm", "release_notes", "rollback_version", "published_at" })
                manifest[blank] = string.Empty;
            return manifest;
        }

        /// <summary>Anonymous: images/NAME.png (a QR code of NAME's page, in PNG) and page/NAME (a tiny HTML page).</summary>
        private void ServeStatic(HttpListenerResponse response, string rest)
        {
            byte[] bytes;
            if (rest.StartsWith("images/", StringComparison.Ordinal) && rest.EndsWith(".png", StringComparison.Ordinal))
            {
                string name = rest.Substring(7, rest.Length - 11);
                bytes = PngByteQRCodeHelper.GetQRCode(Link("page/" + name), QRCodeGenerator.ECCLevel.M, 6);
                response.ContentType = "image/png";
            }
            else if (rest.StartsWith("page/", StringComparison.Ordinal))
            {
                bytes = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>stand-in</title><p>Stand-in page: " + WebUtility.HtmlEncode(rest.Substring(5)) + "</p>");
                response.ContentType = "text/html; charset=utf-8";
            }
            else
            {
                throw new Failure(404, "NOT_FOUND", null, "stand-in has no " + rest);
            }
            response.StatusCode = 200;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private string Link(string rest)
        {
            return _state.BaseUrl + "/api/v1/stand-in/" + rest;
        }

        /// <summary>A pending order past its expiry reads as expired from then on.</summary>
        private static Order Current(Order order)
        {
            if (order.Status == "pending" && DateTime.UtcNow > order.ExpiresUtc) order.Status = "expired";
            return order;
        }

        private static Dictionary<string, object> Wrap(Order order)
        {
            return new Dictionary<string, object> { { "order", ToJson(order) } };
        }

        private static Dictionary<string, object> ToJson(Order o)
        {
            return new Dictionary<string, object>
            {
                { "id", o.Id }, { "status", o.Status }, { "channel", o.Channel }, { "amount_cny_fen", o.AmountFen },
                { "amount_cny", Yuan(o.AmountFen) }, { "total_points", o.TotalPoints }, { "qr_content", o.QrContent },
                { "expires_at", Iso(o.ExpiresUtc) }, { "created_at", Iso(o.CreatedUtc) },
            };
        }

        /// <summary>The catalog is the "models" array of models.json beside the stand-in's assembly, served as it is.</summary>
        private static object LoadModels()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Middleware).Assembly.Location), "models.json");
            return StandInServer.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8))["models"];
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        private static string Yuan(int fen)
        {
            return (fen / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Iso(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}
