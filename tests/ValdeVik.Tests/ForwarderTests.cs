using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;
using ValdeVik.Client.Services.Forwarding;
using Xunit;

namespace ValdeVik.Tests
{
    /// <summary>The local forwarder on 127.0.0.1:9317 as the client starts it, against the stand-in gateway.</summary>
    [Collection("Home")]
    public class ForwarderTests : IDisposable
    {
        /// <summary>
        /// The key StandIn.Server accepts and AccountSession sends; the Gates test changes the
        /// server's copy so that the two differ.
        /// </summary>
        private const string Key = "sk-forward-test";
        private const string Local = "http://127.0.0.1:9317";
        /// <summary>
        /// Shared by all tests; UseProxy is off so requests to loopback go straight to the
        /// forwarder.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });
        /// <summary>
        /// Used both to write request bodies and to read replies; nested arrays are read with At
        /// through IList, whatever list type the serializer returns.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public ForwarderTests()
        {
            HomeCollection.Reset();
            StandIn.Server.State.ApiKey = Key;
            AccountSession.SetApiKey(StandIn.Server.BaseUrl, Key);
            // Exact names and one "claude-*" pattern: "claude-haiku-4-5-20251001" goes to
            // kimi-route, and "GLM-4.6[1m]" still goes to glm-route because of its prefix.
            LocalForwardService.SetRouteMap(new Dictionary<string, string>
            {
                { "GLM-4.6", "glm-route" }, { "opus", "glm-route" }, { "claude-*", "kimi-route" }
            });
            // With no wire protocols every route is converted to chat; the Codex test later
            // switches one route to Responses.
            LocalForwardService.SetWireProtocols(null);
            // Clears decisions the bridge remembered in earlier tests, which would otherwise
            // affect how this test's requests are routed.
            ResponsesChatBridge.ResetWireDecisions();
        }

        public void Dispose()
        {
            LocalForwardService.Stop();
            AccountSession.Clear();
        }

        /// <summary>
        /// Always sends "Bearer tss-local", the key written into tool configs, and blocks on the
        /// result so tests stay synchronous.
        /// </summary>
        private static HttpResponseMessage Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Local + path);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer tss-local");
            if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            return Http.SendAsync(request).Result;
        }

        private static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static Dictionary<string, object> Read(HttpResponseMessage response)
        {
            return Json.Deserialize<Dictionary<string, object>>(Text(response));
        }

        /// <summary>The SSE data payloads of one event type.</summary>
        private static List<Dictionary<string, object>> Events(string sse, string type)
        {
            // Only "data: {" lines count, so event lines and "data: [DONE]" are skipped, and
            // Substring(6) drops the "data: " prefix; a null type keeps every event in stream
            // order, for the ordering checks.
            var found = new List<Dictionary<string, object>>();
            foreach (string line in sse.Split('\n'))
            {
                if (!line.StartsWith("data: {", StringComparison.Ordinal)) continue;
                var payload = Json.Deserialize<Dictionary<string, object>>(line.Substring(6));
                if (type == null || Equals(payload["type"], type)) found.Add(payload);
            }
            return found;
        }

        private static object At(object value, params object[] path)
        {
            // An int step indexes a list and a string step a dictionary, e.g. At(message,
            // "content", 0, "text") reads message["content"][0]["text"].
            foreach (object step in path)
                value = step is int i ? ((IList)value)[i] : ((IDictionary<string, object>)value)[(string)step];
            return value;
        }

        private static object[] User(string text)
        {
            return new object[] { new Dictionary<string, object> { { "role", "user" }, { "content", text } } };
        }

        /// <summary>Chat deltas as a thinking model streams them: a split close tag, then two parallel tool calls.</summary>
        private static readonly string[] ChatDeltas =
        {
            @"{""content"":""<think>hmm</thi""}", @"{""content"":""nk>Hi""}",
            @"{""tool_calls"":[{""index"":0,""id"":""a"",""function"":{""name"":""ls"",""arguments"":""{}""}}]}",
            @"{""tool_calls"":[{""index"":1,""id"":""b"",""function"":{""name"":""pwd"",""arguments"":""{}""}}]}"
        };

        /// <summary>What a stream converter writes for ChatDeltas, each sent in its own read.</summary>
        private static string Convert(Func<byte[], int, byte[]> push, Func<byte[]> finish)
        {
            // Each delta is pushed in its own call, so the converter has to keep state across
            // pushes to rejoin "</thi" + "nk>"; Finish adds whatever it still holds back.
            var sse = new StringBuilder();
            foreach (string delta in ChatDeltas)
            {
                byte[] chunk = Encoding.UTF8.GetBytes("data: {\"choices\":[{\"delta\":" + delta + "}]}\n\n");
                sse.Append(Encoding.UTF8.GetString(push(chunk, chunk.Length)));
            }
            return sse.Append(Encoding.UTF8.GetString(finish())).ToString();
        }

        private static string Joined(IEnumerable<Dictionary<string, object>> events, Func<Dictionary<string, object>, object> part)
        {
            // StringBuilder.Append of a null part appends nothing, so events the selector maps to
            // null leave no trace in the joined string.
            var text = new StringBuilder();
            foreach (var e in events) text.Append(part(e));
            return text.ToString();
        }

        [Fact]
        public void ClaudeCode_Messages_ReachUpstreamAsChatWithRouteModel()
        {
            // With claude-cli recorded as on, the "/claude" route is open; the Gates test shows it
            // answers 403 otherwise.
            IntegrationStateStore.Save("claude-cli", true, new List<string>());
            Assert.True(LocalForwardService.Start());

            var plain = Send(HttpMethod.Post, "/claude/v1/messages", new { model = "GLM-4.6[1m]", max_tokens = 100, messages = User("hello there") });
            Assert.Equal(HttpStatusCode.OK, plain.StatusCode);
            var message = Read(plain);
            Assert.Equal("message", message["type"]);
            // The reply carries the route name, not the requested "GLM-4.6[1m]", so the "[1m]"
            // suffix does not stop the mapping.
            Assert.Equal("glm-route", message["model"]);
            Assert.Equal("You said: hello there", At(message, "content", 0, "text"));

            var streamed = Send(HttpMethod.Post, "/claude/v1/messages", new { model = "claude-haiku-4-5-20251001", stream = true, messages = User("fix the bug") });
            Assert.StartsWith("text/event-stream", streamed.Content.Headers.ContentType.ToString());
            string sse = Text(streamed);
            Assert.Equal("kimi-route", At(Events(sse, "message_start")[0], "message", "model"));
            var text = new StringBuilder();
            foreach (var e in Events(sse, "content_block_delta")) text.Append(At(e, "delta", "text"));
            Assert.Equal("You said: fix the bug", text.ToString());
            // Usage arrives in the first message_delta event, and exactly one message_stop ends
            // the stream.
            Assert.Equal(5, At(Events(sse, "message_delta")[0], "usage", "output_tokens"));
            Assert.Single(Events(sse, "message_stop"));
        }

        [Fact]
        public void Codex_Responses_ComeBackAsResponsesSse_AndCatalogIsServed()
        {
            IntegrationStateStore.Save("codex", true, new List<string>());
            // The catalog is set before Start; the test later expects it back from "/v1/models" in
            // Codex's shape.
            LocalForwardService.SetCodexCatalog(new List<CodexCatalogModel>
            {
                new CodexCatalogModel { Slug = "GLM-4.6", DisplayName = "GLM-4.6", ContextWindow = 200000, ReasoningLevel = "xhigh" }
            });
            Assert.True(LocalForwardService.Start());
            var input = new object[]
            {
                new Dictionary<string, object> { { "type", "message" }, { "role", "user" }, { "content", new object[] { new { type = "input_text", text = "list files" } } } }
            };

            string sse = Text(Send(HttpMethod.Post, "/v1/responses", new { model = "GLM-4.6", input, stream = true }));
            var text = new StringBuilder();
            foreach (var e in Events(sse, "response.output_text.delta")) text.Append(e["delta"]);
            Assert.Equal("You said: list files", text.ToString());
            Assert.Equal("glm-route", At(Events(sse, "response.completed")[0], "response", "model"));

            // A route whose wire protocols name Responses goes to upstream /v1/responses as it is.
            LocalForwardService.SetWireProtocols(new Dictionary<string, string[]> { { "glm-route", new[] { "responses" } } });
            var passed = Read(Send(HttpMethod.Post, "/v1/responses", new { model = "GLM-4.6", input = "hi" }));
            // An id without "chatcmpl" shows this reply was passed through from upstream
            // "/v1/responses" and not converted from a chat completion.
            Assert.DoesNotContain("chatcmpl", (string)passed["id"]);
            Assert.Equal("You said: hi", At(passed, "output", 0, "content", 0, "text"));

            // The query string must not stop the catalog being served; ContextWindow and
            // ReasoningLevel come back as context_window and default_reasoning_level.
            var catalog = Read(Send(HttpMethod.Get, "/v1/models?client_version=0.60.0"));
            Assert.Equal("GLM-4.6", At(catalog, "models", 0, "slug"));
            Assert.Equal(200000, At(catalog, "models", 0, "context_window"));
            Assert.Equal("xhigh", At(catalog, "models", 0, "default_reasoning_level"));
        }

        [Fact]
        public void OpenAiTools_ChatCompletionsAndClineTss_PassThroughWithMappedModel()
        {
            IntegrationStateStore.Save("cline", true, new List<string>());
            LocalForwardService.SetOpenAiCatalog(new List<DiscoveryModel> { new DiscoveryModel { Id = "GLM-4.6" } });
            Assert.True(LocalForwardService.Start());

            var reply = Read(Send(HttpMethod.Post, "/v1/chat/completions", new { model = "GLM-4.6", messages = User("hi") }));
            Assert.Equal("glm-route", reply["model"]);
            Assert.Equal("You said: hi", At(reply, "choices", 0, "message", "content"));
            // CodeBuddy and WorkBuddy post to the .../v1 url itself.
            Assert.Equal("glm-route", Read(Send(HttpMethod.Post, "/v1", new { model = "GLM-4.6", messages = User("hi") }))["model"]);

            // The Cline "/v1/tss" path streams chat SSE as is, ending with "[DONE]", with the
            // model already replaced by the route.
            string sse = Text(Send(HttpMethod.Post, "/v1/tss/chat/completions", new { model = "GLM-4.6", stream = true, messages = User("go") }));
            Assert.Contains("data: [DONE]", sse);
            Assert.Equal("glm-route", Events(sse, null)[0]["model"]);

            // The OpenAI catalog comes back as a "data" list of ids.
            Assert.Equal("GLM-4.6", At(Read(Send(HttpMethod.Get, "/v1/models")), "data", 0, "id"));
        }

        [Fact]
        public void Gates_AnswerInTheCallersOwnFormat()
        {
            Assert.True(LocalForwardService.Start());

            // No integration is on: Claude and Codex routes are closed.
            var claude = Send(HttpMethod.Post, "/claude/v1/messages", new { model = "opus", messages = User("x") });
            // A closed Claude route answers in Anthropic's error shape, with type "error" at the
            // top.
            Assert.Equal(HttpStatusCode.Forbidden, claude.StatusCode);
            Assert.Equal("error", Read(claude)["type"]);
            var codex = Send(HttpMethod.Post, "/v1/responses", new { model = "GLM-4.6", input = "x" });
            Assert.Equal(HttpStatusCode.Forbidden, codex.StatusCode);
            // The closed Codex route answers in OpenAI's shape, with error.message as a string.
            Assert.IsType<string>(At(Read(codex), "error", "message"));

            IntegrationStateStore.Save("claude-cli", true, new List<string>());
            // The integration is on now, but the server no longer accepts the session's key, so
            // upstream rejects it and the forwarder reports 401 in Anthropic's error shape.
            StandIn.Server.State.ApiKey = "sk-another-key";
            var rejected = Send(HttpMethod.Post, "/claude/v1/messages", new { model = "opus", messages = User("x") });
            Assert.Equal(HttpStatusCode.Unauthorized, rejected.StatusCode);
            Assert.Equal("authentication_error", At(Read(rejected), "error", "type"));

            // Without any key in the session the forwarder answers 503 with an OpenAI-style error.
            AccountSession.Clear();
            var noKey = Send(HttpMethod.Post, "/v1/chat/completions", new { model = "GLM-4.6", messages = User("x") });
            Assert.Equal(HttpStatusCode.ServiceUnavailable, noKey.StatusCode);
            Assert.IsType<string>(At(Read(noKey), "error", "message"));
        }

        [Fact]
        public void Start_PortTaken_ReportsReasonInsteadOfThrowing()
        {
            // Holding the port on loopback first makes the forwarder's own bind fail.
            var holder = new TcpListener(IPAddress.Loopback, 9317);
            holder.Start();
            try
            {
                Assert.False(LocalForwardService.Start());
                Assert.False(LocalForwardService.IsRunning);
                // Start reports the failure as a line in the forward log.
                Assert.Contains("转发端点启动失败", File.ReadAllText(AppPaths.ForwardLog));
            }
            finally
            {
                // Frees the port so later tests can start the forwarder.
                holder.Stop();
            }
        }

        [Fact]
        public void Start_ReplacesAServerWhoseLoopDied()
        {
            Assert.True(LocalForwardService.Start());
            // The accept loop ends while the listener still holds the port.
            object server = typeof(LocalForwardService).GetField("_server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            server.GetType().GetField("_running", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, false);
            // IsRunning now reports false even though the old listener still holds the port.
            Assert.False(LocalForwardService.IsRunning);

            // Start must replace the dead server instead of taking it for a running one, and the
            // new one must answer.
            Assert.True(LocalForwardService.Start());
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "/v1/models").StatusCode);
        }

        [Fact]
        public void AnthropicBridge_ReasoningOfATurnWithoutToolCall_IsNotSentLater()
        {
            var request = Json.Deserialize<Dictionary<string, object>>(@"{""messages"":[
                {""role"":""user"",""content"":""q1""},
                {""role"":""assistant"",""content"":[{""type"":""thinking"",""thinking"":""old""},{""type"":""text"",""text"":""a1""}]},
                {""role"":""user"",""content"":""q2""},
                {""role"":""assistant"",""content"":[{""type"":""tool_use"",""id"":""t1"",""name"":""ls"",""input"":{}}]},
                {""role"":""user"",""content"":[{""type"":""tool_result"",""tool_use_id"":""t1"",""content"":""ok""}]}]}");

            // The input is user, assistant with thinking and no tool call, user, assistant with
            // tool_use, tool_result; the converted list keeps that order, so index 3 is the
            // tool-call message.
            var messages = (List<object>)AnthropicMessagesBridge.ConvertRequest(request, "m")["messages"];

            var call = (Dictionary<string, object>)messages[3];
            Assert.True(call.ContainsKey("tool_calls"));
            // The "old" thinking belonged to a turn without a tool call, so it must not become
            // this message's reasoning_content.
            Assert.False(call.ContainsKey("reasoning_content"));
        }

        [Fact]
        public void ResponsesBridge_ReasoningOfATurnWithoutToolCall_IsNotSentLater()
        {
            var request = Json.Deserialize<Dictionary<string, object>>(@"{""input"":[
                {""type"":""reasoning"",""summary"":[{""type"":""summary_text"",""text"":""old""}]},
                {""type"":""message"",""role"":""assistant"",""content"":""a1""},
                {""type"":""message"",""role"":""user"",""content"":""q2""},
                {""type"":""reasoning"",""summary"":[{""type"":""summary_text"",""text"":""new""}]},
                {""type"":""message"",""role"":""assistant"",""content"":""looking""},
                {""type"":""function_call"",""call_id"":""c1"",""name"":""ls"",""arguments"":""{}""},
                {""type"":""function_call_output"",""call_id"":""c1"",""output"":""ok""}]}");

            // The earlier "old" reasoning had no tool call in its turn; the test expects
            // messages[3] to carry only "new".
            var messages = (List<object>)ResponsesChatBridge.ConvertRequest(request, "m")["messages"];

            // Reasoning stays with the tool call of its own turn, even past that turn's text.
            Assert.Equal("new", ((Dictionary<string, object>)messages[3])["reasoning_content"]);
        }

        [Fact]
        public void AnthropicBridge_Stream_SplitCloseTagAndParallelToolCalls()
        {
            var converter = new AnthropicMessagesBridge.ChatSseToMessages();
            // The ChatDeltas stream: "<think>hmm</thi", then "nk>Hi", then two tool calls sent as
            // separate chunks.
            string sse = Convert(converter.PushBytes, converter.Finish);

            var deltas = Events(sse, "content_block_delta");
            // Collects one field across all deltas; deltas without that field add nothing.
            string Part(string field) => Joined(deltas, e => ((Dictionary<string, object>)e["delta"]).TryGetValue(field, out object part) ? part : null);
            Assert.Equal("hmm", Part("thinking"));
            Assert.Equal("Hi", Part("text"));
            // Thinking, text and each tool call: every block stops ("]") before the next starts ("[").
            Assert.Equal("[0]0[1]1[2]2[3]3", Joined(Events(sse, null), e => Equals(e["type"], "content_block_start") ? "[" + e["index"]
                : Equals(e["type"], "content_block_stop") ? "]" + e["index"] : null));
        }

        [Fact]
        public void ResponsesBridge_Stream_SplitCloseTagAndParallelToolCalls()
        {
            var converter = new ResponsesChatBridge.ChatSseToResponses();
            string sse = Convert(converter.PushBytes, converter.Finish);

            // The reasoning inside the split think tags comes out as summary deltas, and "Hi" as
            // output text.
            Assert.Equal("hmm", Joined(Events(sse, "response.reasoning_summary_text.delta"), e => e["delta"]));
            Assert.Equal("Hi", Joined(Events(sse, "response.output_text.delta"), e => e["delta"]));
            // Reasoning, message and each call: every item is done ("-") before the next is added ("+").
            Assert.Equal("+0-0+1-1+2-2+3-3", Joined(Events(sse, null), e => Equals(e["type"], "response.output_item.added") ? "+" + e["output_index"]
                : Equals(e["type"], "response.output_item.done") ? "-" + e["output_index"] : null));
        }
    }
}
