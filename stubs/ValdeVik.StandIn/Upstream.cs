// Stand-in, not the real service: the upstream model gateway the client's forwarder calls with the account's API key.
// It runs no model: every answer repeats the last user message back and names the model it was asked for, and each
// served call is recorded as usage with word counts standing in for tokens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ValdeVik.StandIn
{
    internal sealed class Upstream
    {
        private readonly StandInState _state;
        private int _serial;

        public Upstream(StandInState state) { _state = state; }

        public void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            // Only POST to these two paths is served; every other path the OpenAI API has, such as
            // listing models, gets a 404 from this stub.
            bool known = context.Request.HttpMethod == "POST" && (path == "/v1/chat/completions" || path == "/v1/responses");
            if (!known)
            {
                Error(context.Response, 404, "invalid_request_error", "unknown upstream path " + context.Request.HttpMethod + " " + path);
                return;
            }
            string auth = context.Request.Headers["Authorization"] ?? string.Empty;
            string key = _state.ApiKey;
            if (string.IsNullOrEmpty(key) || auth != "Bearer " + key)
            {
                Error(context.Response, 401, "invalid_api_key", "Incorrect API key provided.");
                return;
            }
            Dictionary<string, object> request = StandInServer.ReadJson(context.Request);
            string model = request.TryGetValue("model", out object m) ? m as string : null;
            // Any non-empty model name is accepted and echoed back, while the OpenAI API rejects a
            // model it does not serve.
            if (string.IsNullOrEmpty(model))
            {
                Error(context.Response, 400, "invalid_request_error", "model is required");
                return;
            }
            bool chat = path == "/v1/chat/completions";
            List<string> texts = new List<string>();
            string lastUser = chat ? ChatTexts(request, texts) : ResponsesTexts(request, texts);
            // No other request field, such as a token limit or temperature, is read, so nothing
            // shortens or changes this echo the way those fields would change a real answer.
            string answer = "You said: " + lastUser;
            int input = 0, cache = 0;
            for (int i = 0; i < texts.Count; i++)
            {
                // Everything before the last message counts as a cached prompt prefix.
                if (i < texts.Count - 1) cache += Words(texts[i]);
                input += Words(texts[i]);
            }
            int output = Words(answer);
            // The ledger keeps the non-cached input apart from the cache; the wire usage below reports
            // the whole prompt with the cached part inside it, as OpenAI-style usage does.
            _state.Record(model, input - cache, cache, output);
            string id = (chat ? "chatcmpl-" : "resp_") + System.Threading.Interlocked.Increment(ref _serial);
            bool stream = request.TryGetValue("stream", out object s) && s is bool && (bool)s;
            if (chat && stream) ChatStream(context.Response, request, id, model, answer, input, cache, output);
            else if (chat) StandInServer.WriteJson(context.Response, 200, ChatCompletion(id, model, answer, input, cache, output));
            else if (stream) ResponsesStream(context.Response, id, model, answer, input, cache, output);
            else StandInServer.WriteJson(context.Response, 200, Response(id, model, "completed", MessageItem(id, answer), input, cache, output));
        }

        // ---------- chat completions ----------

        private static string ChatTexts(Dictionary<string, object> request, List<string> texts)
        {
            string lastUser = string.Empty;
            foreach (object item in AsList(Get(request, "messages")))
            {
                var message = item as Dictionary<string, object>;
                string text = Flatten(Get(message, "content"));
                texts.Add(text);
                if (Get(message, "role") as string == "user") lastUser = text;
            }
            return lastUser;
        }

        private static Dictionary<string, object> ChatCompletion(string id, string model, string answer, int input, int cache, int output)
        {
            var message = new Dictionary<string, object> { { "role", "assistant" }, { "content", answer } };
            var choice = new Dictionary<string, object> { { "index", 0 }, { "message", message }, { "finish_reason", "stop" } };
            return new Dictionary<string, object>
            {
                { "id", id }, { "object", "chat.completion" }, { "created", Now() }, { "model", model },
                { "choices", new List<object> { choice } }, { "usage", ChatUsage(input, cache, output) }
            };
        }

        private static void ChatStream(HttpListenerResponse response, Dictionary<string, object> request, string id, string model, string answer, int input, int cache, int output)
        {
            StartSse(response);
            SendChunk(response, id, model, new Dictionary<string, object> { { "role", "assistant" }, { "content", string.Empty } }, null);
            foreach (string piece in Pieces(answer))
                SendChunk(response, id, model, new Dictionary<string, object> { { "content", piece } }, null);
            SendChunk(response, id, model, new Dictionary<string, object>(), "stop");
            var options = Get(request, "stream_options") as Dictionary<string, object>;
            // With include_usage set, the OpenAI API also puts a null usage field on every earlier
            // chunk; this stub adds a usage key only to this last chunk.
            if (options != null && Get(options, "include_usage") is bool include && include)
            {
                var usage = new Dictionary<string, object>
                {
                    { "id", id }, { "object", "chat.completion.chunk" }, { "created", Now() }, { "model", model },
                    { "choices", new List<object>() }, { "usage", ChatUsage(input, cache, output) }
                };
                Sse(response, null, usage);
            }
            Send(response, "data: [DONE]\n\n");
        }

        private static void SendChunk(HttpListenerResponse response, string id, string model, Dictionary<string, object> delta, string finish)
        {
            var choice = new Dictionary<string, object> { { "index", 0 }, { "delta", delta }, { "finish_reason", finish } };
            Sse(response, null, new Dictionary<string, object>
            {
                { "id", id }, { "object", "chat.completion.chunk" }, { "created", Now() }, { "model", model },
                { "choices", new List<object> { choice } }
            });
        }

        private static Dictionary<string, object> ChatUsage(int input, int cache, int output)
        {
            return new Dictionary<string, object>
            {
                { "prompt_tokens", input }, { "completion_tokens", output }, { "total_tokens", input + output },
                { "prompt_tokens_details", new Dictionary<string, object> { { "cached_tokens", cache } } }
            };
        }

        // ---------- responses ----------

        private static string ResponsesTexts(Dictionary<string, object> request, List<string> texts)
        {
            string instructions = Get(request, "instructions") as string;
            if (!string.IsNullOrEmpty(instructions)) texts.Add(instructions);
            object input = Get(request, "input");
            if (input is string plain)
            {
                texts.Add(plain);
                return plain;
            }
            string lastUser = string.Empty;
            foreach (object item in AsList(input))
            {
                var map = item as Dictionary<string, object>;
                string text = Flatten(Get(map, "content") ?? Get(map, "output"));
                texts.Add(text);
                if (Get(map, "role") as string == "user") lastUser = text;
            }
            return lastUser;
        }

        private static Dictionary<string, object> MessageItem(string id, string text)
        {
            var part = new Dictionary<string, object> { { "type", "output_text" }, { "text", text }, { "annotations", new List<object>() } };
            return new Dictionary<string, object>
            {
                { "id", "msg_" + id }, { "type", "message" }, { "status", "completed" }, { "role", "assistant" },
                { "content", new List<object> { part } }
            };
        }

        private static Dictionary<string, object> Response(string id, string model, string status, Dictionary<string, object> item, int input, int cache, int output)
        {
            var usage = new Dictionary<string, object>
            {
                { "input_tokens", input }, { "output_tokens", output }, { "total_tokens", input + output },
                { "input_tokens_details", new Dictionary<string, object> { { "cached_tokens", cache } } }
            };
            return new Dictionary<string, object>
            {
                { "id", id }, { "object", "response" }, { "created_at", Now() }, { "status", status }, { "model", model },
                { "output", item == null ? new List<object>() : new List<object> { item } }, { "usage", item == null ? null : usage }
            };
        }

        private static void ResponsesStream(HttpListenerResponse response, string id, string model, string answer, int input, int cache, int output)
        {
            StartSse(response);
            // The OpenAI Responses stream also sends response.in_progress, content_part added and
            // done, and output_text.done events, each with a sequence number; this stub sends only
            // created, output_item.added, the text deltas, output_item.done and completed, with no
            // sequence numbers.
            Sse(response, "response.created", new Dictionary<string, object> { { "type", "response.created" }, { "response", Response(id, model, "in_progress", null, 0, 0, 0) } });
            var item = MessageItem(id, string.Empty);
            item["status"] = "in_progress";
            item["content"] = new List<object>();
            Sse(response, "response.output_item.added", new Dictionary<string, object> { { "type", "response.output_item.added" }, { "output_index", 0 }, { "item", item } });
            foreach (string piece in Pieces(answer))
                Sse(response, "response.output_text.delta", new Dictionary<string, object>
                {
                    { "type", "response.output_text.delta" }, { "item_id", "msg_" + id }, { "output_index", 0 }, { "content_index", 0 }, { "delta", piece }
                });
            var done = MessageItem(id, answer);
            Sse(response, "response.output_item.done", new Dictionary<string, object> { { "type", "response.output_item.done" }, { "output_index", 0 }, { "item", done } });
            Sse(response, "response.completed", new Dictionary<string, object> { { "type", "response.completed" }, { "response", Response(id, model, "completed", done, input, cache, output) } });
        }

        // ---------- helpers ----------

        private static void Error(HttpListenerResponse response, int status, string code, string message)
        {
            StandInServer.WriteJson(response, status, new Dictionary<string, object>
            {
                { "error", new Dictionary<string, object> { { "message", message }, { "type", status == 401 ? "authentication_error" : "invalid_request_error" }, { "code", code } } }
            });
        }

        private static void StartSse(HttpListenerResponse response)
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
        }

        private static void Sse(HttpListenerResponse response, string eventName, object payload)
        {
            Send(response, (eventName == null ? string.Empty : "event: " + eventName + "\n") + "data: " + StandInServer.Json.Serialize(payload) + "\n\n");
        }

        private static void Send(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Flush();
        }

        /// <summary>The answer split after each space, so a stream carries it in several deltas.</summary>
        private static IEnumerable<string> Pieces(string answer)
        {
            int start = 0;
            for (int i = 0; i < answer.Length; i++)
            {
                if (answer[i] != ' ') continue;
                yield return answer.Substring(start, i + 1 - start);
                start = i + 1;
            }
            if (start < answer.Length) yield return answer.Substring(start);
        }

        private static int Words(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? 0 : text.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        private static string Flatten(object value)
        {
            if (value is string text) return text;
            if (value is Dictionary<string, object> map) return Flatten(Get(map, "text") ?? Get(map, "content"));
            var parts = new List<string>();
            foreach (object item in AsList(value))
            {
                string part = Flatten(item);
                if (!string.IsNullOrEmpty(part)) parts.Add(part);
            }
            return string.Join("\n", parts);
        }

        private static IEnumerable AsList(object value)
        {
            if (value is string || value is IDictionary) return new object[0];
            return value as IEnumerable ?? new object[0];
        }

        private static object Get(Dictionary<string, object> map, string key)
        {
            return map != null && map.TryGetValue(key, out object value) ? value : null;
        }

        private static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
