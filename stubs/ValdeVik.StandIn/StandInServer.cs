// Stand-in, not the real service: the HttpListener host shared by the middleware part
// (paths under /api/) and the upstream gateway part (everything else, such as /v1/...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ValdeVik.StandIn
{
    /// <summary>One model call the upstream part served, which the middleware bills and reports as usage.</summary>
    internal sealed class UsageRecord
    {
        public DateTime AtUtc;
        public string Model;
        public int InputTokens;
        public int CacheTokens;
        public int OutputTokens;
    }

    /// <summary>State both parts share: the one account and the upstream API key it was issued.</summary>
    internal sealed class StandInState
    {
        public readonly object Gate = new object();
        public readonly List<UsageRecord> Usage = new List<UsageRecord>();
        public string Username;
        public string Password;
        public string BaseUrl;
        /// <summary>The upstream key handed out by the middleware's API-key call; null until then.</summary>
        public string ApiKey;

        public void Record(string model, int input, int cache, int output)
        {
            lock (Gate)
            {
                Usage.Add(new UsageRecord { AtUtc = DateTime.UtcNow, Model = model, InputTokens = input, CacheTokens = cache, OutputTokens = output });
            }
        }
    }

    internal sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly StandInState State = new StandInState();
        public readonly Middleware Middleware;
        public readonly Upstream Upstream;

        public StandInServer(int port, string username, string password)
        {
            State.Username = username;
            State.Password = password;
            State.BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(State.BaseUrl + "/");
            Middleware = new Middleware(State);
            Upstream = new Upstream(State);
        }

        public string BaseUrl => State.BaseUrl;

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "stand-in" }.Start();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                if (context.Request.Url.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal))
                    Middleware.Handle(context);
                else
                    Upstream.Handle(context);
            }
            catch (Exception ex)
            {
                try { WriteJson(context.Response, 500, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", ex.Message } } } }); } catch { }
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal static Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(text);
            }
        }

        internal static void WriteJson(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
