/*
 * Translates between Anthropic messages payloads and OpenAI chat-completions payloads.
 * ConvertRequest rewrites an incoming request for the upstream, ConvertNonStreamResponse rewrites
 * a complete upstream reply, and ChatSseToMessages rewrites an upstream SSE stream one read at a
 * time. Request conversion walks the messages in order and holds assistant tool_use blocks and
 * thinking text in pending lists until FlushToolCalls writes them out as one assistant message
 * with tool_calls. The stream converter is a stateful object: call PushBytes for each read and
 * Finish once at the end. It hands out content-block indexes, opens and stops thinking, text and
 * tool_use blocks in order, and turns a leading <think> tag in content into a thinking block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// Anthropic /v1/messages ↔ OpenAI /v1/chat/completions compatibility bridge:
    /// converts messages requests, non-streaming responses and SSE streaming events in
    /// both directions, so Anthropic-only clients can reach an OpenAI-compatible upstream.
    /// Pure data translation: no IO, no locks, no shared state — the streaming converter
    /// holds only per-response state.
    /// </summary>
    internal static class AnthropicMessagesBridge
    {
        /// <summary>
        /// Anthropic messages request → OpenAI chat request. System blocks become a
        /// leading system message; text blocks map to content; tool_use
        /// (assistant)/tool_result map onto tool_calls / role:"tool" messages.
        /// </summary>
        public static Dictionary<string, object> ConvertRequest(Dictionary<string, object> request, string routeModel)
        {
            // A null request yields null, not an empty chat request.
            if (request == null) return null;
            var chat = new Dictionary<string, object>();
            // The chat model is always the route's model, and the client's own "model" value is
            // never copied.
            chat["model"] = routeModel;

            var messages = new List<object>();
            // pendingCalls and pendingReasoning gather an assistant message's tool_use and
            // thinking blocks until FlushToolCalls emits them. seenCallIds spans the whole
            // conversation, so a tool_result can only match a tool_use that appeared earlier in
            // the request.
            var pendingCalls = new List<Dictionary<string, object>>();
            var pendingReasoning = new List<string>();
            var seenCallIds = new HashSet<string>(StringComparer.Ordinal);
            // "system" may be a plain string or a list of blocks, and both are flattened to text.
            // When the result is empty, no system message is added.
            string system = ResponsesChatBridge.FlattenText(ResponsesChatBridge.GetOrNull(request, "system"));
            if (!string.IsNullOrEmpty(system)) messages.Add(ChatMessage("system", system));
            // Messages are processed strictly in order, because tool_result matching depends on
            // the ids collected from earlier assistant messages.
            foreach (var item in ResponsesChatBridge.AsList(ResponsesChatBridge.GetOrNull(request, "messages")) ?? new List<object>())
                AppendMessage(item, messages, pendingCalls, pendingReasoning, seenCallIds);
            // Emits any calls still pending after the last message. When there are none, it only
            // clears leftover reasoning.
            FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
            chat["messages"] = messages;

            // These sampling and limit fields are copied unchanged when present. stop_sequences is
            // renamed to stop further down.
            ResponsesChatBridge.CopyIfPresent(request, chat, "temperature");
            ResponsesChatBridge.CopyIfPresent(request, chat, "top_p");
            ResponsesChatBridge.CopyIfPresent(request, chat, "stream");
            ResponsesChatBridge.CopyIfPresent(request, chat, "max_tokens");
            // For streaming requests the upstream is asked to include usage, so ChatSseToMessages
            // can report real token counts in message_delta.
            if (ResponsesChatBridge.AsBool(ResponsesChatBridge.GetOrNull(chat, "stream"), false))
            {
                var streamOptions = new Dictionary<string, object>();
                streamOptions["include_usage"] = true;
                chat["stream_options"] = streamOptions;
            }
            object stop;
            if (request.TryGetValue("stop_sequences", out stop) && stop != null) chat["stop"] = stop;
            object thinking;
            // Only an object whose type is exactly "enabled" turns thinking on; any other value
            // passes false. When the key is missing, ApplyThinkingDialect is not called at all.
            if (request.TryGetValue("thinking", out thinking) && thinking != null)
            {
                var thinkingMap = ResponsesChatBridge.AsDict(thinking);
                bool enabled = thinkingMap != null && string.Equals(ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(thinkingMap, "type")), "enabled", StringComparison.Ordinal);
                ResponsesChatBridge.ApplyThinkingDialect(chat, routeModel, enabled, null);
            }
            object tools;
            if (request.TryGetValue("tools", out tools) && tools != null)
            {
                var chatTools = new List<object>();
                // Each tool becomes a function tool. Entries that are not objects, or have no
                // name, are skipped, and input_schema is renamed to parameters.
                foreach (var item in ResponsesChatBridge.AsList(tools) ?? new List<object>())
                {
                    var tool = ResponsesChatBridge.AsDict(item);
                    if (tool == null) continue;
                    string name = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(tool, "name"));
                    if (string.IsNullOrEmpty(name)) continue;
                    var function = new Dictionary<string, object>();
                    function["name"] = name;
                    ResponsesChatBridge.CopyIfPresent(tool, function, "description");
                    CopyRenamed(tool, function, "input_schema", "parameters");
                    var chatTool = new Dictionary<string, object>();
                    chatTool["type"] = "function";
                    chatTool["function"] = function;
                    chatTools.Add(chatTool);
                }
                // tool_choice is only converted when at least one tool survived. Otherwise both
                // tools and tool_choice are left out.
                if (chatTools.Count > 0)
                {
                    chat["tools"] = chatTools;
                    ConvertToolChoice(request, chat);
                }
            }
            return chat;
        }

        /// <summary>
        /// Appends the chat messages for one Anthropic message. Any role other than user or
        /// assistant is treated as user. String content becomes a single message. Block content is
        /// split so that tool_results become separate messages in their original position.
        /// </summary>
        private static void AppendMessage(object item, List<object> messages, List<Dictionary<string, object>> pendingCalls, List<string> pendingReasoning, HashSet<string> seenCallIds)
        {
            var requestMessage = ResponsesChatBridge.AsDict(item);
            if (requestMessage == null) return;
            string role = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(requestMessage, "role"));
            // Examples: "system" inside the messages list becomes "user", and so does a missing
            // role.
            if (role != "user" && role != "assistant") role = "user";
            object content = ResponsesChatBridge.GetOrNull(requestMessage, "content");
            var text = new StringBuilder();
            var plainText = content as string;
            if (plainText != null)
            {
                // Plain assistant text with calls pending is sent as the content of the tool-call
                // message instead of as a separate message.
                if (role == "assistant" && pendingCalls.Count > 0)
                {
                    FlushToolCalls(messages, pendingCalls, pendingReasoning, plainText);
                    return;
                }
                FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                // Empty string content adds no message.
                if (plainText.Length > 0) messages.Add(ChatMessage(role, plainText));
                return;
            }
            // Content that is neither a string nor a list counts as an empty list, so only the
            // final flush runs.
            var list = ResponsesChatBridge.AsList(content) ?? new List<object>();
            foreach (var part in list)
            {
                var block = ResponsesChatBridge.AsDict(part);
                if (block == null) continue;
                string type = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "type"));
                // Text blocks are joined with no separator, so ["a","b"] becomes "ab".
                if (string.Equals(type, "text", StringComparison.Ordinal))
                {
                    string t = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "text"));
                    if (!string.IsNullOrEmpty(t)) text.Append(t);
                }
                else if (string.Equals(type, "thinking", StringComparison.Ordinal) && role == "assistant")
                {
                    string t = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "thinking"));
                    if (!string.IsNullOrEmpty(t)) pendingReasoning.Add(t);
                }
                else if (string.Equals(type, "tool_use", StringComparison.Ordinal) && role == "assistant")
                {
                    string id = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "id"));
                    string name = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "name"));
                    // A tool_use with no id or no name is dropped. Its input is serialised to a
                    // JSON string because chat tool_calls carry arguments as text.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                    {
                        seenCallIds.Add(id);
                        pendingCalls.Add(new Dictionary<string, object>
                        {
                            { "id", id },
                            { "type", "function" },
                            { "function", new Dictionary<string, object>
                                {
                                    { "name", name },
                                    { "arguments", ResponsesChatBridge.ArgumentsAsJsonString(ResponsesChatBridge.GetOrNull(block, "input")) }
                                } }
                        });
                    }
                }
                else if (string.Equals(type, "tool_result", StringComparison.Ordinal))
                {
                    if (text.Length > 0)
                    {
                        FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                        messages.Add(ChatMessage(role, text.ToString()));
                        text.Length = 0;
                    }
                    FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                    string callId = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(block, "tool_use_id"));
                    string output = ResponsesChatBridge.FlattenText(ResponsesChatBridge.GetOrNull(block, "content"));
                    // A role:"tool" message is only emitted for an id seen on an earlier tool_use,
                    // so it always refers to a call in the converted history. An unknown or
                    // missing id becomes a user message that names the id, or "?", followed by the
                    // output.
                    if (!string.IsNullOrEmpty(callId) && seenCallIds.Contains(callId))
                    {
                        messages.Add(new Dictionary<string, object>
                        {
                            { "role", "tool" },
                            { "tool_call_id", callId },
                            { "content", output ?? string.Empty }
                        });
                    }
                    else
                    {
                        messages.Add(ChatMessage("user", "[工具输出 tool_use_id=" + (callId ?? "?") + "]\n" + output));
                    }
                }
            }
            // Text gathered after the last tool_result, or the whole text when there was none, is
            // emitted here.
            string joined = text.ToString();
            if (role == "assistant")
            {
                // Example: assistant blocks [thinking "t", text "ok", tool_use id1] become one
                // message {role assistant, content "ok", tool_calls [id1], reasoning_content "t"}.
                if (pendingCalls.Count > 0)
                {
                    FlushToolCalls(messages, pendingCalls, pendingReasoning, joined.Length > 0 ? joined : null);
                    return;
                }
                FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                if (joined.Length > 0) messages.Add(ChatMessage("assistant", joined));
                return;
            }
            FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
            if (joined.Length > 0) messages.Add(ChatMessage(role, joined));
        }

        /// <summary>
        /// Writes the pending tool calls as one assistant message, with optional content and
        /// reasoning, and then empties both pending lists.
        /// </summary>
        private static void FlushToolCalls(List<object> messages, List<Dictionary<string, object>> pendingCalls, List<string> pendingReasoning, string assistantContent)
        {
            // With no pending calls, nothing is emitted and any collected reasoning is dropped.
            // Reasoning from an assistant message without tool calls is not sent.
            if (pendingCalls.Count == 0) { pendingReasoning.Clear(); return; }
            var message = new Dictionary<string, object>();
            message["role"] = "assistant";
            if (!string.IsNullOrEmpty(assistantContent)) message["content"] = assistantContent;
            // The calls are copied into a new list because pendingCalls is cleared just below.
            // Without the copy, the emitted message would lose its tool_calls.
            message["tool_calls"] = new List<object>(pendingCalls);
            // Multiple thinking blocks are joined with newlines, so ["a","b"] becomes "a\nb".
            if (pendingReasoning.Count > 0) message["reasoning_content"] = string.Join("\n", pendingReasoning.ToArray());
            messages.Add(message);
            pendingCalls.Clear();
            pendingReasoning.Clear();
        }

        /// <summary>
        /// Copies a value under a new key. A missing or null value leaves the target untouched.
        /// </summary>
        private static void CopyRenamed(Dictionary<string, object> from, Dictionary<string, object> to, string fromKey, string toKey)
        {
            object value;
            if (from.TryGetValue(fromKey, out value) && value != null) to[toKey] = value;
        }

        /// <summary>
        /// Maps Anthropic tool_choice onto the chat form.
        /// </summary>
        private static void ConvertToolChoice(Dictionary<string, object> request, Dictionary<string, object> chat)
        {
            object choice;
            if (!request.TryGetValue("tool_choice", out choice) || choice == null) return;
            var map = ResponsesChatBridge.AsDict(choice);
            // A value that is not an object, such as a bare string, is passed through unchanged.
            if (map == null)
            {
                chat["tool_choice"] = choice;
                return;
            }
            string type = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(map, "type"));
            // auto maps to "auto", any maps to "required", and tool names one function. Any other
            // type leaves tool_choice unset, so the upstream uses its default.
            if (string.Equals(type, "auto", StringComparison.Ordinal))
            {
                chat["tool_choice"] = "auto";
            }
            else if (string.Equals(type, "any", StringComparison.Ordinal))
            {
                chat["tool_choice"] = "required";
            }
            else if (string.Equals(type, "tool", StringComparison.Ordinal))
            {
                chat["tool_choice"] = new Dictionary<string, object>
                {
                    { "type", "function" },
                    { "function", new Dictionary<string, object> { { "name", ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(map, "name")) } } }
                };
            }
        }

        /// <summary>Non-streaming chat.completion → Anthropic message.</summary>
        public static Dictionary<string, object> ConvertNonStreamResponse(Dictionary<string, object> chatResponse, string fallbackModel)
        {
            // Returns null when there is no response, no choices or no message in the first
            // choice. Further choices are ignored.
            if (chatResponse == null) return null;
            var choices = ResponsesChatBridge.AsList(ResponsesChatBridge.GetOrNull(chatResponse, "choices"));
            if (choices == null || choices.Count == 0) return null;
            var choice = ResponsesChatBridge.AsDict(choices[0]);
            var message = choice == null ? null : ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(choice, "message"));
            if (message == null) return null;
            string messageId = ToMessageId(ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(chatResponse, "id")));

            // Blocks are emitted in a fixed order: thinking, then text, then one tool_use per
            // call. Empty reasoning or text adds no block.
            var content = new List<object>();
            string reasoning = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(message, "reasoning_content"));
            if (!string.IsNullOrEmpty(reasoning)) content.Add(new Dictionary<string, object> { { "type", "thinking" }, { "thinking", reasoning } });
            string text = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(message, "content"));
            if (!string.IsNullOrEmpty(text)) content.Add(new Dictionary<string, object> { { "type", "text" }, { "text", text } });
            foreach (var toolItem in ResponsesChatBridge.AsList(ResponsesChatBridge.GetOrNull(message, "tool_calls")) ?? new List<object>())
            {
                var toolCall = ResponsesChatBridge.AsDict(toolItem);
                var function = toolCall == null ? null : ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(toolCall, "function"));
                // A tool call without a function object is skipped.
                if (function == null) continue;
                content.Add(new Dictionary<string, object>
                {
                    { "type", "tool_use" },
                    { "id", ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(toolCall, "id")) ?? ("toolu_" + messageId) },
                    { "name", ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(function, "name")) ?? string.Empty },
                    { "input", ParseJsonObjectOrEmpty(ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(function, "arguments"))) }
                });
            }

            string finish = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(choice, "finish_reason"));
            var usage = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(chatResponse, "usage"));

            var response = new Dictionary<string, object>();
            response["id"] = messageId;
            response["type"] = "message";
            response["role"] = "assistant";
            // The upstream model wins, then the fallback, then an empty string.
            response["model"] = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(chatResponse, "model")) ?? fallbackModel ?? string.Empty;
            response["content"] = content;
            response["stop_reason"] = MapStopReason(finish);
            response["stop_sequence"] = null;
            // Missing usage reports 0 for both counts.
            response["usage"] = new Dictionary<string, object>
            {
                { "input_tokens", usage != null ? ResponsesChatBridge.AsLong(ResponsesChatBridge.GetOrNull(usage, "prompt_tokens"), 0) : 0L },
                { "output_tokens", usage != null ? ResponsesChatBridge.AsLong(ResponsesChatBridge.GetOrNull(usage, "completion_tokens"), 0) : 0L }
            };
            return response;
        }

        /// <summary>
        /// tool_calls maps to tool_use and length maps to max_tokens. Every other value, including
        /// null and unknown reasons, maps to end_turn.
        /// </summary>
        private static string MapStopReason(string finishReason)
        {
            if (string.Equals(finishReason, "tool_calls", StringComparison.Ordinal)) return "tool_use";
            if (string.Equals(finishReason, "length", StringComparison.Ordinal)) return "max_tokens";
            return "end_turn";
        }

        /// <summary>
        /// Ensures the "msg_" prefix: "abc" becomes "msg_abc", "msg_x" stays as it is, and null or
        /// empty becomes "msg_compat".
        /// </summary>
        private static string ToMessageId(string chatId)
        {
            if (string.IsNullOrEmpty(chatId)) return "msg_compat";
            return chatId.StartsWith("msg_", StringComparison.Ordinal) ? chatId : "msg_" + chatId;
        }

        /// <summary>
        /// Parses tool arguments into an object. Empty input, a JSON null or any parse failure
        /// yields an empty dictionary, so the caller always gets an object.
        /// </summary>
        private static Dictionary<string, object> ParseJsonObjectOrEmpty(string json)
        {
            if (string.IsNullOrEmpty(json)) return new Dictionary<string, object>();
            try
            {
                var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                return parsed ?? new Dictionary<string, object>();
            }
            catch (Exception) { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Builds a basic chat message holding a role and string content.
        /// </summary>
        private static Dictionary<string, object> ChatMessage(string role, string content)
        {
            var m = new Dictionary<string, object>();
            m["role"] = role;
            m["content"] = content;
            return m;
        }

        /// <summary>Chat-completions SSE bytes → Anthropic message SSE events.</summary>
        internal sealed class ChatSseToMessages
        {
            /// <summary>
            /// The decoder keeps a multi-byte UTF-8 sequence that is split across reads until its
            /// remaining bytes arrive.
            /// </summary>
            private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
            private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
            /// <summary>
            /// _pending holds decoded text after the last complete event, that is, after the last
            /// blank line.
            /// </summary>
            private string _pending = string.Empty;
            /// <summary>
            /// _started guards message_start, _completed guards the closing events, and _failed
            /// stops all output after an error event.
            /// </summary>
            private bool _started, _completed, _failed;
            private string _messageId = "msg_compat";
            private string _model = string.Empty;
            /// <summary>
            /// Token counts are taken from the latest usage chunk and reported in message_delta.
            /// </summary>
            private long _inputTokens, _outputTokens;
            /// <summary>
            /// _nextIndex is the next free content-block index. Each *Index field stays -1 until
            /// its block is opened.
            /// </summary>
            private int _nextIndex;
            private string _finishReason;
            private bool _thinkingAdded, _thinkingDone;
            private int _thinkingIndex = -1;
            private bool _textAdded, _textDone;
            private int _textIndex = -1;

            // Provider-side think-tag → thinking bridge:
            // 0 = detecting, 1 = passthrough, 2 = inside <think> block.
            private int _thinkMode;
            private readonly StringBuilder _thinkBuffer = new StringBuilder();
            /// <summary>
            /// Tool-call state keyed by the upstream tool_calls "index", since later deltas for the
            /// same call refer to it only by that index.
            /// </summary>
            private readonly Dictionary<int, ToolBlock> _tools = new Dictionary<int, ToolBlock>();

            /// <summary>
            /// Decodes one read, splits off every complete SSE event ending in a blank line, and
            /// returns the translated Anthropic events as UTF-8. An incomplete trailing event waits
            /// in _pending for the next read.
            /// </summary>
            public byte[] PushBytes(byte[] bytes, int count)
            {
                // After an error event, later reads are not translated either.
                if (_failed) return new byte[0];
                var chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
                int used, charsUsed;
                bool completed;
                // flush is false so that a partial character at the end of the buffer stays inside
                // the decoder instead of becoming a replacement character.
                _decoder.Convert(bytes, 0, count, chars, 0, chars.Length, false, out used, out charsUsed, out completed);
                _pending += new string(chars, 0, charsUsed);
                var output = new StringBuilder();
                // CRLF is normalised on the whole pending text on every call. A "\r" left at the
                // end of one read therefore still pairs with a "\n" at the start of the next.
                string normalized = _pending.Replace("\r\n", "\n");
                int boundary;
                while ((boundary = normalized.IndexOf("\n\n", StringComparison.Ordinal)) >= 0)
                {
                    // Example: "data: {a}\n\ndata: {b" handles "data: {a}" and keeps "data: {b"
                    // pending.
                    string block = normalized.Substring(0, boundary);
                    normalized = normalized.Substring(boundary + 2);
                    HandleBlock(block, output);
                    // Once an error event is written, the remaining events in this read are not
                    // translated.
                    if (_failed) break;
                }
                _pending = normalized;
                return Encoding.UTF8.GetBytes(output.ToString());
            }

            /// <summary>
            /// Called once after the upstream body ends. It closes the message when "[DONE]" never
            /// arrived, emits nothing if the message is already complete, and emits nothing after
            /// an error.
            /// </summary>
            public byte[] Finish()
            {
                var output = new StringBuilder();
                if (!_failed) FinalizeInto(output);
                return Encoding.UTF8.GetBytes(output.ToString());
            }

            /// <summary>
            /// Parses one SSE event. Only "event:" and "data:" lines count, and several data lines
            /// are joined with newlines before JSON parsing.
            /// </summary>
            private void HandleBlock(string block, StringBuilder output)
            {
                string eventName = string.Empty;
                var dataLines = new List<string>();
                foreach (string raw in block.Split('\n'))
                {
                    if (raw.StartsWith("event:", StringComparison.Ordinal)) eventName = raw.Substring(6).Trim();
                    else if (raw.StartsWith("data:", StringComparison.Ordinal)) dataLines.Add(raw.Substring(5).TrimStart(' '));
                }
                // Events with no data, such as keep-alive comments, produce no output.
                if (dataLines.Count == 0) return;
                string data = string.Join("\n", dataLines.ToArray());
                // "[DONE]" completes the message even when no finish_reason was seen. Chunks that
                // are not valid JSON are skipped without any output, except an error event, whose
                // plain text becomes the error message.
                if (data.Trim() == "[DONE]") { FinalizeInto(output); return; }

                Dictionary<string, object> chunk;
                try { chunk = _serializer.Deserialize<Dictionary<string, object>>(data); }
                catch (Exception) { if (string.Equals(eventName, "error", StringComparison.Ordinal)) FailedInto(output, data); return; }
                // A chunk is treated as an error when either the event name is "error" or the JSON
                // has an "error" member. The nested message is used when present, otherwise the
                // raw data.
                if (chunk == null) return;
                if (string.Equals(eventName, "error", StringComparison.Ordinal) || ResponsesChatBridge.GetOrNull(chunk, "error") != null)
                {
                    var err = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(chunk, "error"));
                    FailedInto(output, err != null ? ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(err, "message")) : data);
                    return;
                }
                HandleChatChunk(chunk, output);
            }

            /// <summary>
            /// Applies one chat.completion.chunk. It records the id, model, usage and
            /// finish_reason, and routes the first choice's delta to thinking, text and tool-call
            /// handling, in that order.
            /// </summary>
            private void HandleChatChunk(Dictionary<string, object> chunk, StringBuilder output)
            {
                string id = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(chunk, "id"));
                if (!string.IsNullOrEmpty(id)) _messageId = ToMessageId(id);
                string model = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(chunk, "model"));
                if (!string.IsNullOrEmpty(model)) _model = model;
                // The id and model are captured before message_start, so message_start carries the
                // first chunk's values. Later ids update _messageId but are not sent again.
                EnsureStarted(output);

                var usage = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(chunk, "usage"));
                if (usage != null)
                {
                    // Missing fields keep the previous values. Usage is read after message_start,
                    // so message_start always reports 0 input tokens and the real counts arrive in
                    // message_delta.
                    _inputTokens = ResponsesChatBridge.AsLong(ResponsesChatBridge.GetOrNull(usage, "prompt_tokens"), _inputTokens);
                    _outputTokens = ResponsesChatBridge.AsLong(ResponsesChatBridge.GetOrNull(usage, "completion_tokens"), _outputTokens);
                }
                var choices = ResponsesChatBridge.AsList(ResponsesChatBridge.GetOrNull(chunk, "choices"));
                // A usage-only chunk with empty choices stops here after its counts are recorded.
                if (choices == null || choices.Count == 0) return;
                var choice = ResponsesChatBridge.AsDict(choices[0]);
                if (choice == null) return;
                var delta = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(choice, "delta"));
                if (delta != null)
                {
                    string reasoning = ResponsesChatBridge.StringOrNull(ResponsesChatBridge.GetOrNull(delta, "reasoning_content"));
                    // Reasoning is read from reasoning_content, or from reasoning when that is
                    // empty.
                    if (string.IsNullOrEmpty(reasoning)) reasoning = ResponsesChatBridge.StringOrNull(ResponsesChatBridge.GetOrNull(delta, "reasoning"));
                    if (!string.IsNullOrEmpty(reasoning)) PushThinkingDelta(reasoning, output);
                    string content = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(delta, "content"));
                    if (!string.IsNullOrEmpty(content)) PushContentDelta(content, output);
                    var toolCalls = ResponsesChatBridge.AsList(ResponsesChatBridge.GetOrNull(delta, "tool_calls"));
                    if (toolCalls != null && toolCalls.Count > 0)
                    {
                        // Tool-call deltas close any open thinking and text blocks first, because
                        // Anthropic clients expect a block to be stopped before the next index
                        // starts. Text that arrives after a tool call opens a new text block.
                        FlushInlineThinkAtBoundary(output);
                        FinalizeThinking(output);
                        FinalizeText(output);
                        foreach (var item in toolCalls) PushToolCallDelta(ResponsesChatBridge.AsDict(item), output);
                    }
                }
                string finish = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(choice, "finish_reason"));
                // finish_reason is only remembered here. The message is closed later, by "[DONE]"
                // or Finish.
                if (!string.IsNullOrEmpty(finish)) _finishReason = finish;
            }

            /// <summary>
            /// Routes content text according to _thinkMode. In passthrough it is plain text. While
            /// detecting, it is buffered until the text is known to start with "&lt;think&gt;" or
            /// not. Inside a think block it goes to DrainCompleteThink.
            /// </summary>
            private void PushContentDelta(string delta, StringBuilder output)
            {
                // Before text starts, any thinking block opened from reasoning fields is stopped,
                // so blocks never overlap.
                if (_thinkMode == 1) { FinalizeThinking(output); PushTextDelta(delta, output); return; }
                if (_thinkMode == 0)
                {
                    _thinkBuffer.Append(delta);
                    int decision = ThinkPrefixDecision(_thinkBuffer.ToString());
                    // Example: deltas "<th" then "ink>hi" give 0 (still a prefix, so wait) and
                    // then 1 (enter the think block). A first delta "Hello" gives 2, and it is
                    // sent as text.
                    if (decision == 0) return;
                    if (decision == 1) { _thinkMode = 2; DrainCompleteThink(output); return; }
                    _thinkMode = 1;
                    string buffered = TakeThinkBuffer();
                    FinalizeThinking(output);
                    PushTextDelta(buffered, output);
                    return;
                }
                _thinkBuffer.Append(delta);
                DrainCompleteThink(output);
            }

            /// <summary>
            /// Streams the body of a think block. It strips the opening tag, sends everything
            /// before "&lt;/think&gt;" as thinking, and once the closing tag is found, stops the
            /// thinking block and sends what follows as text.
            /// </summary>
            private void DrainCompleteThink(StringBuilder output)
            {
                string buffered = _thinkBuffer.ToString();
                if (buffered.StartsWith("<think>", StringComparison.Ordinal)) buffered = buffered.Substring("<think>".Length);
                int close = buffered.IndexOf("</think>", StringComparison.Ordinal);
                // No closing tag has been seen yet, so everything buffered is streamed as thinking
                // at once, except a tail that may begin a "</think>" split across two deltas, such
                // as "</thi", which stays buffered until the next delta completes or breaks it.
                if (close < 0)
                {
                    // Example: the buffer "<think>abc</th" becomes "abc</th". The hold shrinks
                    // from 7 until the tail "</th" matches the tag start, so "abc" is sent and
                    // "</th" is kept.
                    int hold = Math.Min(buffered.Length, "</think>".Length - 1);
                    while (hold > 0 && !"</think>".StartsWith(buffered.Substring(buffered.Length - hold), StringComparison.Ordinal)) hold--;
                    // _thinkBuffer still contains the "<think>" prefix on the first pass, so
                    // removing all but the last hold characters also drops that prefix.
                    if (buffered.Length > hold) { string ready = buffered.Substring(0, buffered.Length - hold); PushThinkingDelta(ready, output); _thinkBuffer.Remove(0, _thinkBuffer.Length - hold); }
                    return;
                }
                // Example: the next delta "ink>Answer" gives the buffer "</think>Answer", with
                // close at 0. Nothing is sent as thinking, the block is stopped, and "Answer"
                // becomes text.
                string inner = buffered.Substring(0, close);
                string remainder = buffered.Substring(close + "</think>".Length);
                _thinkMode = 1;
                _thinkBuffer.Clear();
                if (inner.Length > 0) PushThinkingDelta(inner, output);
                FinalizeThinking(output);
                if (remainder.Length > 0) PushTextDelta(remainder, output);
            }

            /// <summary>
            /// Resolves any buffered think detection before a tool call or the end of the message.
            /// A short undecided buffer such as "&lt;thi" is sent as text. An open think block
            /// sends its remainder, including any held "&lt;/th" tail, as thinking and is then
            /// stopped.
            /// </summary>
            private void FlushInlineThinkAtBoundary(StringBuilder output)
            {
                if (_thinkMode == 1) return;
                if (_thinkMode == 0)
                {
                    if (_thinkBuffer.Length == 0) return;
                    _thinkMode = 1;
                    string buffered = TakeThinkBuffer();
                    FinalizeThinking(output);
                    PushTextDelta(buffered, output);
                    return;
                }
                string inner = _thinkBuffer.ToString();
                _thinkMode = 1;
                _thinkBuffer.Clear();
                if (inner.StartsWith("<think>", StringComparison.Ordinal)) inner = inner.Substring("<think>".Length);
                if (inner.Length > 0) PushThinkingDelta(inner, output);
                FinalizeThinking(output);
            }

            /// <summary>
            /// Returns 1 when the buffer starts with "&lt;think&gt;", 0 while it is still a prefix
            /// of that tag (an empty buffer counts), and 2 as soon as it differs.
            /// </summary>
            private static int ThinkPrefixDecision(string buffered)
            {
                if (buffered.StartsWith("<think>", StringComparison.Ordinal)) return 1;
                return "<think>".StartsWith(buffered, StringComparison.Ordinal) ? 0 : 2;
            }

            /// <summary>
            /// Returns the buffered text and empties the buffer.
            /// </summary>
            private string TakeThinkBuffer()
            {
                string buffered = _thinkBuffer.ToString();
                _thinkBuffer.Clear();
                return buffered;
            }

            /// <summary>
            /// Emits message_start once, with empty content, null stop fields and 0 output tokens.
            /// Every path that writes block events goes through HandleChatChunk, which calls this
            /// first.
            /// </summary>
            private void EnsureStarted(StringBuilder output)
            {
                if (_started) return;
                _started = true;
                var message = new Dictionary<string, object>();
                message["id"] = _messageId;
                message["type"] = "message";
                message["role"] = "assistant";
                message["model"] = _model;
                message["content"] = new List<object>();
                message["stop_reason"] = null;
                message["stop_sequence"] = null;
                message["usage"] = new Dictionary<string, object> { { "input_tokens", _inputTokens }, { "output_tokens", 0L } };
                PushSse(output, "message_start", Envelope("message_start", "message", message));
            }

            /// <summary>
            /// Opens the thinking block on first use and then sends the delta.
            /// </summary>
            private void PushThinkingDelta(string delta, StringBuilder output)
            {
                if (!_thinkingAdded)
                {
                    _thinkingAdded = true;
                    // Block indexes are handed out in the order the blocks first appear, starting
                    // at 0. Thinking takes one index at most, text one more each time it resumes
                    // after a tool call, and tool calls take one each.
                    _thinkingIndex = _nextIndex++;
                    var block = new Dictionary<string, object>();
                    block["type"] = "thinking";
                    block["thinking"] = string.Empty;
                    PushSse(output, "content_block_start", BlockEvent("content_block_start", _thinkingIndex, "content_block", block));
                }
                var payload = new Dictionary<string, object>();
                payload["type"] = "thinking_delta";
                payload["thinking"] = delta;
                PushSse(output, "content_block_delta", BlockEvent("content_block_delta", _thinkingIndex, "delta", payload));
            }

            /// <summary>
            /// Stops the thinking block at most once, and only if it was opened.
            /// </summary>
            private void FinalizeThinking(StringBuilder output)
            {
                if (!_thinkingAdded || _thinkingDone) return;
                _thinkingDone = true;
                PushSse(output, "content_block_stop", BlockEvent("content_block_stop", _thinkingIndex, null, null));
            }

            /// <summary>
            /// Sends a text delta, first opening a new text block when none is open or the previous
            /// one was stopped.
            /// </summary>
            private void PushTextDelta(string delta, StringBuilder output)
            {
                if (!_textAdded || _textDone)
                {
                    // Text after a tool call stops the open tool blocks and starts a new text block.
                    FinalizeTools(output);
                    _textAdded = true;
                    _textDone = false;
                    // Example: thinking, text, a tool call, then more text use indexes 0, 1, 2 and
                    // 3.
                    _textIndex = _nextIndex++;
                    var block = new Dictionary<string, object>();
                    block["type"] = "text";
                    block["text"] = string.Empty;
                    PushSse(output, "content_block_start", BlockEvent("content_block_start", _textIndex, "content_block", block));
                }
                var payload = new Dictionary<string, object>();
                payload["type"] = "text_delta";
                payload["text"] = delta;
                PushSse(output, "content_block_delta", BlockEvent("content_block_delta", _textIndex, "delta", payload));
            }

            private void FinalizeText(StringBuilder output)
            {
                if (!_textAdded || _textDone) return;
                _textDone = true;
                PushSse(output, "content_block_stop", BlockEvent("content_block_stop", _textIndex, null, null));
            }

            /// <summary>
            /// Accumulates one streamed tool-call fragment. The id, name and arguments may each
            /// arrive in separate deltas for the same index.
            /// </summary>
            private void PushToolCallDelta(Dictionary<string, object> toolCall, StringBuilder output)
            {
                if (toolCall == null) return;
                // A missing index counts as 0, so unindexed fragments all merge into one call.
                int index = (int)ResponsesChatBridge.AsLong(ResponsesChatBridge.GetOrNull(toolCall, "index"), 0);
                var function = ResponsesChatBridge.AsDict(ResponsesChatBridge.GetOrNull(toolCall, "function"));
                ToolBlock state;
                if (!_tools.TryGetValue(index, out state)) { state = new ToolBlock(); _tools[index] = state; }
                string callId = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(toolCall, "id"));
                if (!string.IsNullOrEmpty(callId)) state.CallId = callId;
                if (function != null)
                {
                    string name = ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(function, "name"));
                    if (!string.IsNullOrEmpty(name)) state.Name = name;
                    state.Arguments.Append(ResponsesChatBridge.AsStr(ResponsesChatBridge.GetOrNull(function, "arguments")) ?? string.Empty);
                }
                // The tool_use block opens as soon as an id or a name is known. Arguments that
                // arrived before then are sent right after content_block_start.
                if (!state.Added && (!string.IsNullOrEmpty(state.CallId) || !string.IsNullOrEmpty(state.Name)))
                {
                    // A tool block still open from an earlier parallel call is stopped first, so
                    // only one block is open at a time.
                    FinalizeTools(output);
                    state.Added = true;
                    state.Index = _nextIndex++;
                    // Fallbacks when only one of the two is known: "toolu_" plus the upstream
                    // index, and "unknown_tool".
                    if (string.IsNullOrEmpty(state.CallId)) state.CallId = "toolu_" + index;
                    if (string.IsNullOrEmpty(state.Name)) state.Name = "unknown_tool";
                    var block = new Dictionary<string, object>();
                    block["type"] = "tool_use";
                    block["id"] = state.CallId;
                    block["name"] = state.Name;
                    block["input"] = new Dictionary<string, object>();
                    PushSse(output, "content_block_start", BlockEvent("content_block_start", state.Index, "content_block", block));
                    if (state.Arguments.Length > 0) PushArgumentsDelta(state, output);
                    return;
                }
                // Only the part of the arguments not yet sent goes out, tracked by SentLength.
                if (state.Added && state.Arguments.Length > state.SentLength) PushArgumentsDelta(state, output);
            }

            /// <summary>
            /// Sends the unsent tail of the arguments as an input_json_delta and advances
            /// SentLength by its length.
            /// </summary>
            private void PushArgumentsDelta(ToolBlock state, StringBuilder output)
            {
                // Example: Arguments "{\"a\":1}" with SentLength 3 sends "\":1}" and sets
                // SentLength to 7.
                string delta = state.Arguments.ToString(state.SentLength, state.Arguments.Length - state.SentLength);
                if (delta.Length == 0) return;
                state.SentLength += delta.Length;
                var payload = new Dictionary<string, object>();
                payload["type"] = "input_json_delta";
                payload["partial_json"] = delta;
                PushSse(output, "content_block_delta", BlockEvent("content_block_delta", state.Index, "delta", payload));
            }

            /// <summary>
            /// Stops every opened tool block that is not yet stopped, in ascending block index
            /// order. Blocks never opened keep Index -1 and are skipped.
            /// </summary>
            private void FinalizeTools(StringBuilder output)
            {
                var states = new List<ToolBlock>(_tools.Values);
                states.Sort(delegate(ToolBlock a, ToolBlock b) { return a.Index.CompareTo(b.Index); });
                foreach (var state in states)
                {
                    if (!state.Added || state.Done) continue;
                    state.Done = true;
                    PushSse(output, "content_block_stop", BlockEvent("content_block_stop", state.Index, null, null));
                }
            }

            /// <summary>
            /// Closes the message at most once. It resolves think detection, stops the thinking,
            /// text and tool blocks, and then sends message_delta with the mapped stop reason and
            /// the token counts, followed by message_stop.
            /// </summary>
            private void FinalizeInto(StringBuilder output)
            {
                if (_completed) return;
                _completed = true;
                FlushInlineThinkAtBoundary(output);
                FinalizeThinking(output);
                FinalizeText(output);
                FinalizeTools(output);
                var delta = new Dictionary<string, object>();
                // With no finish_reason seen, as when "[DONE]" arrives first, the stop reason is
                // end_turn.
                delta["stop_reason"] = MapStopReason(_finishReason);
                delta["stop_sequence"] = null;
                var payload = new Dictionary<string, object>();
                payload["type"] = "message_delta";
                payload["delta"] = delta;
                payload["usage"] = new Dictionary<string, object> { { "input_tokens", _inputTokens }, { "output_tokens", _outputTokens } };
                PushSse(output, "message_delta", payload);
                PushSse(output, "message_stop", Envelope("message_stop", null, null));
            }

            /// <summary>
            /// Writes one Anthropic error event of type api_error. A null message gets the default
            /// text. Setting _failed makes later reads and Finish return nothing.
            /// </summary>
            private void FailedInto(StringBuilder output, string message)
            {
                var error = new Dictionary<string, object>();
                error["type"] = "api_error";
                error["message"] = message ?? "上游返回错误";
                var payload = new Dictionary<string, object>();
                payload["type"] = "error";
                payload["error"] = error;
                PushSse(output, "error", payload);
                _failed = true;
            }

            /// <summary>
            /// Builds a {type, field: payload} object. A null field gives a bare {type}, as used
            /// for message_stop.
            /// </summary>
            private static Dictionary<string, object> Envelope(string type, string field, object payload)
            {
                var e = new Dictionary<string, object>();
                e["type"] = type;
                if (field != null) e[field] = payload;
                return e;
            }

            /// <summary>
            /// Like Envelope, but adds the content-block index that every content_block_* event
            /// needs.
            /// </summary>
            private static Dictionary<string, object> BlockEvent(string type, int index, string field, object payload)
            {
                var e = new Dictionary<string, object>();
                e["type"] = type;
                e["index"] = index;
                if (field != null) e[field] = payload;
                return e;
            }

            /// <summary>
            /// Writes one SSE event as "event: name", a "data: &lt;json&gt;" line and a blank line.
            /// The blank line lets the client split events.
            /// </summary>
            private static void PushSse(StringBuilder output, string eventName, object payload)
            {
                output.Append("event: ").Append(eventName).Append('\n');
                output.Append("data: ").Append(new JavaScriptSerializer().Serialize(payload)).Append("\n\n");
            }

            /// <summary>
            /// Per-call streaming state. Added means content_block_start was sent, Done means
            /// content_block_stop was sent, and SentLength counts the argument characters already
            /// sent.
            /// </summary>
            private sealed class ToolBlock
            {
                public bool Added, Done;
                public int Index = -1;
                public readonly StringBuilder Arguments = new StringBuilder();
                public int SentLength;
                public string CallId = string.Empty;
                public string Name = string.Empty;
            }
        }
    }
}
