/*
 * Converts requests and replies between the Responses format and the Chat Completions format,
 * working only on loosely typed dictionaries and lists. ConvertRequest builds a request. It passes
 * each input item to AppendInputItem, which buffers function calls and reasoning until
 * FlushToolCalls turns them into one assistant message. ApplyReasoningOptions then adds reasoning
 * fields chosen by the model name. A whole chat reply goes back through ConvertNonStreamResponse,
 * while a ChatSseToResponses instance holds the state for one streamed reply: PushBytes is called
 * for each received chunk and Finish once at the end. A lock-guarded static map shared by all
 * callers remembers a wire string per route name, and LooksLikeWireMismatch reads an error status
 * and body for hints.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.Forwarding
{
    // Responses <-> OpenAI Chat Completions 的**纯转换层**(无 IO)。
    // 请求转换按目标模型的方言把 `reasoning.effort` 译成顶层字段(GLM/Kimi/MiMo
    // `thinking`、DashScope Qwen `enable_thinking`、MiniMax `reasoning_split`,
    // 其余模型用 `reasoning_effort`);响应侧把 `reasoning_content` 转成 Responses
    // `reasoning` 输出项,把 `finish_reason="length"` 映射为 `status: "incomplete"`。
    internal static class ResponsesChatBridge
    {
        // 按路由缓存的线格式决策。
        private static readonly object WireLock = new object();
        /// <summary>
        /// Route name to remembered wire string, compared ordinally. Every read and write goes
        /// through WireLock, because callers on different threads share this one static map.
        /// </summary>
        private static readonly Dictionary<string, string> WireDecisions =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null both for an empty route name and for a route with no entry, so a caller
        /// cannot tell those two cases apart.
        /// </summary>
        public static string WireDecisionOf(string routeName)
        {
            if (string.IsNullOrEmpty(routeName)) return null;
            lock (WireLock)
            {
                string wire;
                return WireDecisions.TryGetValue(routeName, out wire) ? wire : null;
            }
        }

        /// <summary>
        /// Overwrites any earlier entry for the route, and a null wire is stored as given. Empty
        /// route names are ignored, so they never get an entry.
        /// </summary>
        public static void RememberWireDecision(string routeName, string wire)
        {
            if (string.IsNullOrEmpty(routeName)) return;
            lock (WireLock) WireDecisions[routeName] = wire;
        }

        /// <summary>
        /// Clears the decisions of every route at once, under the same lock as the reads.
        /// </summary>
        public static void ResetWireDecisions()
        {
            lock (WireLock) WireDecisions.Clear();
        }

        /// <summary>
        /// Heuristic check that only looks at statuses 400, 404, 415 and 422. For example, 404 with
        /// body "Responses API not supported" returns true because the body is lowercased first,
        /// while status 500 with the same body returns false.
        /// </summary>
        public static bool LooksLikeWireMismatch(int statusCode, string body)
        {
            switch (statusCode)
            {
                case 400: case 404: case 415: case 422:
                    // Any of these statuses with no body gives no text to inspect, so the status
                    // alone never counts as a mismatch.
                    if (string.IsNullOrEmpty(body)) return false;
                    string lowerBody = body.ToLowerInvariant();
                    return lowerBody.Contains("chat/completions") || lowerBody.Contains("not available on this endpoint")
                        || lowerBody.Contains("responses api not supported") || (lowerBody.Contains("responses") && lowerBody.Contains("not support"));
            }
            return false;
        }

        /// <summary>
        /// Builds a new chat request dictionary and never changes the input. The model is always
        /// routeModel, so any model in the request is ignored, and only the fields copied below
        /// reach the chat request. A null request gives null.
        /// </summary>
        public static Dictionary<string, object> ConvertRequest(Dictionary<string, object> request, string routeModel)
        {
            if (request == null) return null;
            Dictionary<string, object> chat = new Dictionary<string, object>();
            chat["model"] = routeModel;
            List<object> messages = new List<object>();
            // These three collections are shared by every AppendInputItem call. Function calls and
            // reasoning wait here until something ends the assistant turn, and seenCallIds lets
            // later outputs be linked to calls that were actually emitted.
            List<Dictionary<string, object>> pendingCalls = new List<Dictionary<string, object>>();
            List<string> pendingReasoning = new List<string>();
            HashSet<string> seenCallIds = new HashSet<string>(StringComparer.Ordinal);
            object instructions;
            // Instructions become the first, system, message. If they flatten to an empty string,
            // no system message is added.
            if (request.TryGetValue("instructions", out instructions) && instructions != null)
            {
                string text = FlattenText(instructions);
                if (!string.IsNullOrEmpty(text)) messages.Add(ChatMessage("system", text));
            }
            object input;
            request.TryGetValue("input", out input);
            // A plain string input is a single user turn, so no call buffering or final flush is
            // needed on this path.
            if (input is string) messages.Add(ChatMessage("user", (string)input));
            else
            {
                List<object> inputItems = AsList(input);
                // A single item given as a dictionary rather than a list is wrapped in a
                // one-element list and handled like any item.
                if (inputItems == null && AsDict(input) != null) inputItems = new List<object> { input };
                if (inputItems != null)
                    foreach (object item in inputItems)
                        AppendInputItem(item, messages, pendingCalls, pendingReasoning, seenCallIds);
                // The final flush turns function_call items at the very end of the input into an
                // assistant message; without it they would be lost.
                FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
            }
            chat["messages"] = messages;
            CopyIfPresent(request, chat, "temperature");
            CopyIfPresent(request, chat, "top_p");
            CopyIfPresent(request, chat, "stream");
            // stream_options is added only when stream is true. include_usage asks the upstream
            // for a usage chunk, which the streaming translator stores for response.completed.
            if (AsBool(GetOrNull(chat, "stream"), false))
            {
                Dictionary<string, object> streamOptions = new Dictionary<string, object>();
                streamOptions["include_usage"] = true;
                chat["stream_options"] = streamOptions;
            }
            object maxOutput;
            // max_output_tokens is sent as max_tokens with its value unchanged.
            if (request.TryGetValue("max_output_tokens", out maxOutput) && maxOutput != null) chat["max_tokens"] = maxOutput;
            // The dialect is chosen from routeModel, the upstream model name, and not from the
            // model the client asked for.
            ApplyReasoningOptions(chat, request, routeModel);
            object tools;
            if (request.TryGetValue("tools", out tools) && tools != null)
            {
                List<object> converted = new List<object>();
                // A tools value that is not a list gives an empty loop, so no tools are sent.
                foreach (object item in AsList(tools) ?? new List<object>())
                {
                    Dictionary<string, object> tool = AsDict(item);
                    // Only entries whose type is exactly "function" are kept. All other tool types
                    // are skipped without notice.
                    if (tool == null || !string.Equals(AsStr(GetOrNull(tool, "type")), "function", StringComparison.Ordinal)) continue;
                    Dictionary<string, object> fn = new Dictionary<string, object>();
                    CopyIfPresent(tool, fn, "name");
                    CopyIfPresent(tool, fn, "description");
                    CopyIfPresent(tool, fn, "parameters");
                    Dictionary<string, object> chatTool = new Dictionary<string, object>();
                    chatTool["type"] = "function";
                    chatTool["function"] = fn;
                    converted.Add(chatTool);
                }
                // tools, tool_choice and parallel_tool_calls are sent only when at least one
                // function tool survived. A request with only non-function tools sends none of the
                // three.
                if (converted.Count > 0)
                {
                    chat["tools"] = converted;
                    object toolChoice;
                    if (request.TryGetValue("tool_choice", out toolChoice) && toolChoice != null)
                    {
                        // A dictionary choice such as {type:"function", name:"x"} is rewritten to
                        // the nested chat form {type:"function", function:{name:"x"}}.
                        Dictionary<string, object> choice = AsDict(toolChoice);
                        if (choice == null) chat["tool_choice"] = toolChoice; // "auto" / "none" / "required"
                        else
                        {
                            Dictionary<string, object> chatChoice = new Dictionary<string, object>();
                            chatChoice["type"] = "function";
                            chatChoice["function"] = new Dictionary<string, object> { { "name", AsStr(GetOrNull(choice, "name")) } };
                            chat["tool_choice"] = chatChoice;
                        }
                    }
                    CopyIfPresent(request, chat, "parallel_tool_calls");
                }
            }
            return chat;
        }

        /// <summary>
        /// Translates one input item. It may add messages right away, or only update the pending
        /// buffers that a later item or the final flush emits.
        /// </summary>
        private static void AppendInputItem(
            object item,
            List<object> messages,
            List<Dictionary<string, object>> pendingCalls,
            List<string> pendingReasoning,
            HashSet<string> seenCallIds)
        {
            Dictionary<string, object> map = AsDict(item);
            if (map == null) return;
            string type = AsStr(GetOrNull(map, "type"));
            if (string.Equals(type, "function_call", StringComparison.Ordinal))
            {
                string callId = AsStr(GetOrNull(map, "call_id"));
                // Falls back to the item id when call_id is missing or empty.
                if (string.IsNullOrEmpty(callId)) callId = AsStr(GetOrNull(map, "id"));
                // A call with no id or no name is dropped and not recorded, so its later output
                // falls into the labelled user-message branch.
                if (string.IsNullOrEmpty(callId) || string.IsNullOrEmpty(AsStr(GetOrNull(map, "name")))) return;
                // Recorded so that a later function_call_output with the same id becomes a proper
                // tool message.
                seenCallIds.Add(callId);
                pendingCalls.Add(new Dictionary<string, object> {
                    { "id", callId }, { "type", "function" },
                    { "function", new Dictionary<string, object> {
                        { "name", AsStr(GetOrNull(map, "name")) },
                        { "arguments", ArgumentsAsJsonString(GetOrNull(map, "arguments")) }
                    } }
                });
            }
            else if (string.Equals(type, "function_call_output", StringComparison.Ordinal))
            {
                string callId = AsStr(GetOrNull(map, "call_id"));
                string output = FlattenText(GetOrNull(map, "output"));
                // Flushing first puts the assistant message with tool_calls ahead of its results.
                // For calls A and B followed by the outputs of A and B: the first output emits one
                // assistant message with both calls, then tool A; the second flush does nothing,
                // then tool B follows.
                FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                // Output for an unknown or empty call id is kept as user text instead. For example
                // call_id "c9" with no earlier call gives "[工具输出 call_id=c9]" plus the output, and
                // a null id shows "?".
                if (!string.IsNullOrEmpty(callId) && seenCallIds.Contains(callId))
                {
                    Dictionary<string, object> toolMessage = new Dictionary<string, object>();
                    toolMessage["role"] = "tool";
                    toolMessage["tool_call_id"] = callId;
                    toolMessage["content"] = output ?? "";
                    messages.Add(toolMessage);
                }
                else messages.Add(ChatMessage("user", "[工具输出 call_id=" + (callId ?? "?") + "]\n" + output));
            }
            else if (string.Equals(type, "reasoning", StringComparison.Ordinal))
            {
                // 推理内容暂存,随下一条带 tool_calls 的 assistant 消息作为 reasoning_content 发出。
                string text = FlattenText(GetOrNull(map, "summary"));
                // The summary is preferred, and the content is used only when the summary flattens
                // to nothing.
                if (string.IsNullOrEmpty(text)) text = FlattenText(GetOrNull(map, "content"));
                if (!string.IsNullOrEmpty(text)) pendingReasoning.Add(text);
            }
            else if (string.Equals(type, "message", StringComparison.Ordinal))
            {
                string role = AsStr(GetOrNull(map, "role"));
                // A "developer" role, in any letter case, maps to "system", and a missing role
                // defaults to "user".
                if (string.Equals(role, "developer", StringComparison.OrdinalIgnoreCase)) role = "system";
                if (string.IsNullOrEmpty(role)) role = "user";
                string content = FlattenText(GetOrNull(map, "content"));
                // Assistant text that follows pending function calls is merged into the same
                // assistant message as its content, rather than becoming a separate message.
                if (string.Equals(role, "assistant", StringComparison.Ordinal) && pendingCalls.Count > 0)
                    FlushToolCalls(messages, pendingCalls, pendingReasoning, content);
                else
                {
                    FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
                    // A new user/system message ends the turn: reasoning no tool call took is dropped.
                    if (!string.Equals(role, "assistant", StringComparison.Ordinal)) pendingReasoning.Clear();
                    // Null content is sent as an empty string, so the message keeps its content
                    // key.
                    messages.Add(ChatMessage(role, content ?? ""));
                }
            }
            else
            {
                // Item types not handled above add nothing, but they still close any pending
                // tool-call group.
                FlushToolCalls(messages, pendingCalls, pendingReasoning, null);
            }
        }

        /// <summary>
        /// Does nothing without pending calls, so buffered reasoning alone stays pending. Reasoning
        /// pieces are joined with newlines: "a" and "b" give reasoning_content "a\nb".
        /// </summary>
        private static void FlushToolCalls(List<object> messages, List<Dictionary<string, object>> pendingCalls, List<string> pendingReasoning, string assistantContent)
        {
            if (pendingCalls.Count == 0) return;
            Dictionary<string, object> message = new Dictionary<string, object>();
            message["role"] = "assistant";
            if (!string.IsNullOrEmpty(assistantContent)) message["content"] = assistantContent;
            // A copy is stored because pendingCalls is cleared just below and then reused for the
            // next group.
            message["tool_calls"] = new List<object>(pendingCalls);
            if (pendingReasoning.Count > 0) message["reasoning_content"] = string.Join("\n", pendingReasoning.ToArray());
            messages.Add(message);
            pendingCalls.Clear();
            pendingReasoning.Clear();
        }

        // 把 Responses.reasoning.effort 译成目标模型的方言字段。
        // 缺省或 "none"/"off"/"disabled" → 关闭,其余取值 → 开启。
        private static void ApplyReasoningOptions(Dictionary<string, object> chat, Dictionary<string, object> request, string model)
        {
            object reasoning;
            // With no reasoning key at all, no dialect field is sent. This differs from a
            // reasoning value with no effort: {"reasoning":{}} or {"reasoning":"high"} yields
            // effort null, so a GLM model gets thinking disabled.
            if (!request.TryGetValue("reasoning", out reasoning) || reasoning == null) return;
            string effort = null;
            Dictionary<string, object> reasoningMap = AsDict(reasoning);
            if (reasoningMap != null) effort = AsStr(GetOrNull(reasoningMap, "effort"));
            // The match is exact and case-sensitive, so "None" or "OFF" count as enabled.
            bool off = effort == null || effort == "none" || effort == "off" || effort == "disabled";
            ApplyThinkingDialect(chat, model, !off, effort);
        }

        // 目标模型方言:按模型名关键字选择顶层字段;其余模型仅在开启时发
        // reasoning_effort(low/medium/high,其他取值按 high)。
        internal static void ApplyThinkingDialect(Dictionary<string, object> chat, string model, bool enabled, string effort)
        {
            // A null model is treated as empty, matches no keyword and falls to the generic
            // branch.
            string lowerModel = (model ?? string.Empty).ToLowerInvariant();
            // The first matching branch wins. "GLM-4.6" lowercases to "glm-4.6" and gets
            // {thinking:{type:"enabled"}} or "disabled".
            if (lowerModel.Contains("glm") || lowerModel.Contains("zhipu") || lowerModel.Contains("z.ai") || lowerModel.Contains("kimi") || lowerModel.Contains("moonshot") || lowerModel.Contains("mimo"))
            {
                Dictionary<string, object> thinking = new Dictionary<string, object>();
                thinking["type"] = enabled ? "enabled" : "disabled";
                chat["thinking"] = thinking;
            }
            else if (lowerModel.Contains("qwen") || lowerModel.Contains("dashscope") || lowerModel.Contains("bailian"))
            {
                // These boolean dialects are sent for both states, so off is stated explicitly
                // rather than left out.
                chat["enable_thinking"] = enabled;
            }
            else if (lowerModel.Contains("minimax"))
            {
                chat["reasoning_split"] = enabled;
            }
            else if (enabled)
            {
                string level = (effort ?? string.Empty).Trim().ToLowerInvariant();
                // Trimmed and lowercased first: " Medium " gives "medium", while "minimal" or
                // "xhigh" fall back to "high".
                chat["reasoning_effort"] = (level == "low" || level == "medium" || level == "high") ? level : "high";
            }
        }

        // Chat completion -> Responses 响应(非流式)转换。
        public static Dictionary<string, object> ConvertNonStreamResponse(Dictionary<string, object> chatResponse, string fallbackModel)
        {
            // Returns null when there are no choices, when the first choice or its message is not
            // a dictionary, or when the input is null. Only choices[0] is read.
            if (chatResponse == null) return null;
            List<object> choices = AsList(GetOrNull(chatResponse, "choices"));
            if (choices == null || choices.Count == 0) return null;
            Dictionary<string, object> choice = AsDict(choices[0]);
            Dictionary<string, object> msg = choice == null ? null : AsDict(GetOrNull(choice, "message"));
            if (msg == null) return null;
            // The reply id gets a resp_ prefix and is shared by the item ids built below.
            string responseId = ChatIdToResponseId(AsStr(GetOrNull(chatResponse, "id")));
            List<object> output = new List<object>();
            string reasoning = AsStr(GetOrNull(msg, "reasoning_content"));
            // Output order is fixed: the reasoning item, then the message item, then one
            // function_call item per tool call. Empty reasoning or content adds no item.
            if (!string.IsNullOrEmpty(reasoning)) output.Add(ReasoningItem(responseId, reasoning));
            string content = AsStr(GetOrNull(msg, "content"));
            if (!string.IsNullOrEmpty(content)) output.Add(MessageItem(responseId, content));
            foreach (object callObj in AsList(GetOrNull(msg, "tool_calls")) ?? new List<object>())
            {
                Dictionary<string, object> call = AsDict(callObj);
                Dictionary<string, object> function = call == null ? null : AsDict(GetOrNull(call, "function"));
                // Tool-call entries without a function dictionary are skipped.
                if (function == null) continue;
                Dictionary<string, object> item = new Dictionary<string, object>();
                // A call id "call_1" gives the item id "fc_resp_call_1", while call_id below keeps
                // the raw "call_1".
                item["id"] = "fc_" + ChatIdToResponseId(AsStr(GetOrNull(call, "id")));
                item["type"] = "function_call";
                item["status"] = "completed";
                item["call_id"] = AsStr(GetOrNull(call, "id"));
                item["name"] = AsStr(GetOrNull(function, "name"));
                item["arguments"] = AsStr(GetOrNull(function, "arguments")) ?? "";
                output.Add(item);
            }
            // Only finish_reason "length" marks the reply incomplete. Every other value, or none,
            // gives "completed".
            bool incomplete = string.Equals(AsStr(GetOrNull(choice, "finish_reason")), "length", StringComparison.Ordinal);
            Dictionary<string, object> response = new Dictionary<string, object>();
            response["id"] = responseId;
            response["object"] = "response";
            // A missing created value becomes 0.
            response["created_at"] = GetOrNull(chatResponse, "created") ?? 0;
            response["status"] = incomplete ? "incomplete" : "completed";
            if (incomplete)
            {
                Dictionary<string, object> details = new Dictionary<string, object>();
                details["reason"] = "max_output_tokens";
                response["incomplete_details"] = details;
            }
            // The model comes from the chat reply, then fallbackModel, then an empty string.
            response["model"] = AsStr(GetOrNull(chatResponse, "model")) ?? fallbackModel ?? "";
            response["output"] = output;
            response["usage"] = ConvertUsage(GetOrNull(chatResponse, "usage"));
            response["error"] = null;
            return response;
        }

        /// <summary>
        /// Renames prompt, completion and total token counts. Missing or unreadable counts become
        /// 0, and a null or non-dictionary usage gives all zeros.
        /// </summary>
        internal static Dictionary<string, object> ConvertUsage(object usage)
        {
            Dictionary<string, object> usageMap = AsDict(usage);
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["input_tokens"] = usageMap != null ? AsLong(GetOrNull(usageMap, "prompt_tokens"), 0L) : 0L;
            result["output_tokens"] = usageMap != null ? AsLong(GetOrNull(usageMap, "completion_tokens"), 0L) : 0L;
            // When total_tokens is absent, it is the sum of the other two: prompt 10 and
            // completion 5 give 15.
            result["total_tokens"] = usageMap != null
                ? AsLong(GetOrNull(usageMap, "total_tokens"), AsLong(GetOrNull(usageMap, "prompt_tokens"), 0L) + AsLong(GetOrNull(usageMap, "completion_tokens"), 0L))
                : 0L;
            return result;
        }

        // Responses.response.id 须以 resp_ 开头:缺省为 resp_compat,其余补 resp_ 前缀。
        private static string ChatIdToResponseId(string chatId)
        {
            // "chatcmpl-1" becomes "resp_chatcmpl-1", "resp_x" stays unchanged, and null or empty
            // gives "resp_compat".
            if (string.IsNullOrEmpty(chatId)) return "resp_compat";
            if (!chatId.StartsWith("resp_", StringComparison.Ordinal)) return "resp_" + chatId;
            return chatId;
        }

        private static Dictionary<string, object> ReasoningItem(string responseId, string text)
        {
            // responseId already starts with resp_, so the call adds no second prefix: "resp_abc"
            // gives "rs_resp_abc".
            string itemId = "rs_" + ChatIdToResponseId(responseId);
            Dictionary<string, object> item = new Dictionary<string, object>();
            item["id"] = itemId;
            item["type"] = "reasoning";
            item["status"] = "completed";
            // The same text is stored both as reasoning_content and as the single summary_text
            // entry.
            item["reasoning_content"] = text;
            List<object> summary = new List<object>();
            Dictionary<string, object> summaryText = new Dictionary<string, object>();
            summaryText["type"] = "summary_text";
            summaryText["text"] = text;
            summary.Add(summaryText);
            item["summary"] = summary;
            return item;
        }

        private static Dictionary<string, object> MessageItem(string responseId, string text)
        {
            // Same scheme as the reasoning item, so "resp_abc" gives "msg_resp_abc".
            string itemId = "msg_" + ChatIdToResponseId(responseId);
            List<object> content = new List<object>();
            Dictionary<string, object> part = new Dictionary<string, object>();
            part["type"] = "output_text";
            part["text"] = text;
            // An empty annotations list is always present on the output_text part.
            part["annotations"] = new List<object>();
            content.Add(part);
            Dictionary<string, object> item = new Dictionary<string, object>();
            item["id"] = itemId;
            item["type"] = "message";
            item["status"] = "completed";
            item["role"] = "assistant";
            item["content"] = content;
            return item;
        }

        private static Dictionary<string, object> ChatMessage(string role, string content)
        {
            Dictionary<string, object> m = new Dictionary<string, object>();
            m["role"] = role;
            m["content"] = content;
            return m;
        }

        /// <summary>
        /// Reduces a content value to plain text by recursion: strings as they are, lists joined,
        /// dictionaries by their text or content, anything else by ToString. Null gives null.
        /// </summary>
        internal static string FlattenText(object value)
        {
            if (value == null) return null;
            if (value is string) return (string)value;
            List<object> list = AsList(value);
            if (list != null)
            {
                List<string> parts = new List<string>();
                foreach (object item in list)
                {
                    string part = FlattenText(item);
                    if (!string.IsNullOrEmpty(part)) parts.Add(part);
                }
                // Empty pieces are skipped before joining: [{text:"a"},{text:""},{text:"b"}] gives
                // "a\nb".
                return string.Join("\n", parts.ToArray());
            }
            Dictionary<string, object> map = AsDict(value);
            if (map != null)
            {
                string text = AsStr(GetOrNull(map, "text"));
                // A text key wins whenever it is present, even as an empty string; content is then
                // not consulted.
                if (text != null) return text;
                object content = GetOrNull(map, "content");
                if (content != null) return FlattenText(content);
                // A dictionary with neither key is kept as its JSON serialization rather than
                // dropped.
                return new JavaScriptSerializer().Serialize(map);
            }
            return value.ToString();
        }

        internal static string ArgumentsAsJsonString(object arguments)
        {
            // Null becomes an empty string, a string is taken as already being JSON, and anything
            // else is serialized, so {"a":1} becomes the text {"a":1}.
            if (arguments == null) return "";
            if (arguments is string) return (string)arguments;
            return new JavaScriptSerializer().Serialize(arguments);
        }

        internal static void CopyIfPresent(Dictionary<string, object> from, Dictionary<string, object> to, string key)
        {
            object v;
            // A key whose value is null counts as absent, so the target never gets an explicit
            // null.
            if (from.TryGetValue(key, out v) && v != null) to[key] = v;
        }

        internal static object GetOrNull(Dictionary<string, object> dict, string key)
        {
            // Tolerates a null dictionary, so chained lookups on missing objects yield null
            // instead of throwing.
            if (dict == null) return null;
            object v;
            return dict.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Only the exact Dictionary&lt;string, object&gt; type is recognised; any other dictionary
        /// type gives null.
        /// </summary>
        internal static Dictionary<string, object> AsDict(object value) { return value as Dictionary<string, object>; }

        /// <summary>
        /// Accepts a List&lt;object&gt;, an object array or an ArrayList. A List&lt;object&gt; is
        /// returned as the same instance, while the other two are copied into a new list.
        /// </summary>
        internal static List<object> AsList(object value)
        {
            if (value == null) return null;
            List<object> list = value as List<object>;
            if (list != null) return list;
            object[] arr = value as object[];
            if (arr != null) return new List<object>(arr);
            ArrayList arrayList = value as ArrayList;
            if (arrayList != null) return new List<object>(arrayList.ToArray());
            return null;
        }

        /// <summary>
        /// AsStr turns any non-null value into text, so the number 5 becomes "5". StringOrNull
        /// accepts only real strings and gives null for anything else.
        /// </summary>
        internal static string AsStr(object value) { return value == null ? null : (value is string ? (string)value : value.ToString()); }
        internal static string StringOrNull(object value) { return value is string ? (string)value : null; }

        internal static bool AsBool(object value, bool defaultValue)
        {
            if (value is bool) return (bool)value;
            if (value == null) return defaultValue;
            // Convert.ToBoolean reads "true" and "false" strings and non-zero numbers. Any value
            // it cannot convert yields the default.
            try { return Convert.ToBoolean(value); } catch (Exception) { return defaultValue; }
        }

        internal static long AsLong(object value, long defaultValue)
        {
            if (value == null) return defaultValue;
            // Format or overflow failures yield the default instead of throwing.
            try { return Convert.ToInt64(value); } catch (Exception) { return defaultValue; }
        }

        // 逐块把上游 Chat SSE 的 choices[].delta 转译成 Responses SSE(response.created →
        // response.in_progress → output_item.added → content_part.added →
        // output_text.delta* → output_item.done → response.completed);
        // reasoning_content 进入独立的 reasoning 项,不进正文;上游错误时输出
        // response.failed。PushBytes 按增量解码 UTF-8,半个多字节字符留待下一块。
        internal sealed class ChatSseToResponses
        {
            /// <summary>
            /// Set by EnsureStarted so that response.created and response.in_progress are emitted
            /// once per stream.
            /// </summary>
            private bool _responseStarted;
            private long _createdAt;
            /// <summary>
            /// The next output_index to hand out. Reasoning, text and each tool call take one on
            /// their first delta, so reasoning then text then one tool gives 0, 1 and 2.
            /// </summary>
            private int _nextOutputIndex;
            /// <summary>
            /// Added and Done flags make each item open once and close once, whatever order the
            /// deltas arrive in.
            /// </summary>
            private bool _reasoningAdded;
            private bool _reasoningDone;
            private int _reasoningIndex;
            private string _reasoningItemId;
            private bool _textAdded;
            private bool _textDone;
            private int _textIndex;
            private string _textItemId;
            /// <summary>
            /// Converted usage from the last chunk that carried usage, used in response.completed.
            /// </summary>
            private object _latestUsage;
            /// <summary>
            /// The last non-empty finish_reason seen. It is only read when the stream is finalized.
            /// </summary>
            private string _finishReason;
            /// <summary>
            /// Once set by FailedInto, PushBytes and Finish produce no further output.
            /// </summary>
            private bool _failed;
            /// <summary>
            /// Makes FinalizeInto run once, whether triggered by [DONE] or by Finish.
            /// </summary>
            private bool _completed;

            /// <summary>
            /// Decodes the chunk, appends it to the text left from earlier calls and translates
            /// every complete SSE block. It returns the translated events as UTF-8 bytes, which may
            /// be an empty array.
            /// </summary>
            public byte[] PushBytes(byte[] bytes, int count)
            {
                // After response.failed, later chunks are not translated either.
                if (_failed) return new byte[0];
                // 用 Decoder 而非 Encoding.UTF8.GetString:被切开的多字节字符不会变成 U+FFFD。
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(count)];
                int bytesUsed, charsUsed;
                bool completed;
                // flush is false, so a trailing partial UTF-8 sequence stays inside _decoder and
                // is finished by the next chunk's bytes.
                _decoder.Convert(bytes, 0, count, chars, 0, chars.Length,
                    false, out bytesUsed, out charsUsed, out completed);
                _pending += new string(chars, 0, charsUsed);
                StringBuilder output = new StringBuilder();
                // CRLF line ends are normalised so that "\r\n\r\n" is also seen as a block
                // separator.
                string buffer = _pending.Replace("\r\n", "\n");
                int separator;
                // Each SSE block ends with a blank line. Text after the last separator is
                // incomplete and is kept in _pending for the next call.
                while ((separator = buffer.IndexOf("\n\n", StringComparison.Ordinal)) >= 0)
                {
                    string block = buffer.Substring(0, separator);
                    buffer = buffer.Substring(separator + 2);
                    HandleBlock(block, output);
                    // Stops at the first failure; any blocks left in the buffer are never
                    // translated, since later calls return early.
                    if (_failed) break;
                }
                _pending = buffer;
                return Encoding.UTF8.GetBytes(output.ToString());
            }

            // 流结束:对未关闭的推理/文本/工具项补 *.done,最后 response.completed
            // (状态由 finish_reason 决定)。failed 之后不再补发。
            public byte[] Finish()
            {
                StringBuilder output = new StringBuilder();
                // When [DONE] already finalized the stream, FinalizeInto returns at once and the
                // result is empty.
                if (!_failed) FinalizeInto(output);
                return Encoding.UTF8.GetBytes(output.ToString());
            }

            /// <summary>
            /// Parses one SSE block into an event name and its data lines, then routes it to
            /// finalization, failure or chunk translation.
            /// </summary>
            private void HandleBlock(string block, StringBuilder output)
            {
                string eventName = string.Empty;
                List<string> dataLines = new List<string>();
                foreach (string rawLine in block.Split('\n'))
                {
                    // The event name is only used to recognise "error"; lines of other kinds, such
                    // as comments, are ignored.
                    if (rawLine.StartsWith("event:", StringComparison.Ordinal)) eventName = rawLine.Substring(6).Trim();
                    else if (rawLine.StartsWith("data:", StringComparison.Ordinal)) dataLines.Add(rawLine.Substring(5).TrimStart(' '));
                }
                if (dataLines.Count == 0) return;
                string data = string.Join("\n", dataLines.ToArray());
                // The [DONE] marker finalizes the stream right away, closing open items and
                // emitting response.completed.
                if (data.Trim() == "[DONE]") { FinalizeInto(output); return; }
                Dictionary<string, object> chunk;
                try { chunk = _serializer.Deserialize<Dictionary<string, object>>(data); }
                catch (Exception) { if (eventName == "error") FailedInto(output, data, null); return; } // 非 JSON 上游片段:丢弃,而非崩掉;error 事件以原文报错
                if (chunk == null) return;
                // An error is seen either from the event name or from an "error" field inside an
                // otherwise normal JSON chunk.
                if (eventName == "error" || GetOrNull(chunk, "error") != null)
                {
                    Dictionary<string, object> err = AsDict(GetOrNull(chunk, "error"));
                    // The message comes from error.message when error is a dictionary, otherwise
                    // from the raw data text, and the code from error.code.
                    FailedInto(output, err != null ? AsStr(GetOrNull(err, "message")) : data,
                        err != null ? AsStr(GetOrNull(err, "code")) : null);
                    return;
                }
                HandleChatChunk(chunk, output);
            }

            /// <summary>
            /// Translates one parsed chat chunk. The id, model and created values are updated
            /// before EnsureStarted, so the first chunk's values already appear in
            /// response.created.
            /// </summary>
            private void HandleChatChunk(Dictionary<string, object> chunk, StringBuilder output)
            {
                string chunkId = AsStr(GetOrNull(chunk, "id"));
                if (!string.IsNullOrEmpty(chunkId)) _responseId = ChatIdToResponseId(chunkId);
                string chunkModel = AsStr(GetOrNull(chunk, "model"));
                if (!string.IsNullOrEmpty(chunkModel)) _model = chunkModel;
                long created = AsLong(GetOrNull(chunk, "created"), 0);
                if (created > 0) _createdAt = created;
                EnsureStarted(output);
                object usage = GetOrNull(chunk, "usage");
                // Usage is read before the choices check, because usage-only chunks with an empty
                // choices list return right after it.
                if (usage != null) _latestUsage = ConvertUsage(usage);
                List<object> choices = AsList(GetOrNull(chunk, "choices"));
                if (choices == null || choices.Count == 0) return;
                Dictionary<string, object> choice = AsDict(choices[0]);
                if (choice == null) return;
                Dictionary<string, object> delta = AsDict(GetOrNull(choice, "delta"));
                if (delta != null)
                {
                    string reasoning = StringOrNull(GetOrNull(delta, "reasoning_content"));
                    // "reasoning" is the fallback key, and only string values are used for either
                    // key.
                    if (string.IsNullOrEmpty(reasoning)) reasoning = StringOrNull(GetOrNull(delta, "reasoning"));
                    if (!string.IsNullOrEmpty(reasoning)) PushReasoningDelta(reasoning, output);
                    // Content goes through the inline-think state machine rather than straight to
                    // text.
                    string content = AsStr(GetOrNull(delta, "content"));
                    if (!string.IsNullOrEmpty(content)) PushContentDelta(content, output);
                    List<object> toolCalls = AsList(GetOrNull(delta, "tool_calls"));
                    if (toolCalls != null && toolCalls.Count > 0)
                    {
                        // 进入 tool_calls 前先 flush 行内 think 缓冲,再收口推理项与文本项。
                        FlushInlineThinkAtBoundary(output);
                        FinalizeReasoning(output);
                        FinalizeText(output);
                        foreach (object call in toolCalls) PushToolCallDelta(AsDict(call), output);
                    }
                }
                string finish = AsStr(GetOrNull(choice, "finish_reason"));
                // Only remembered here; its effect on the final status is applied in FinalizeInto.
                if (!string.IsNullOrEmpty(finish)) _finishReason = finish;
            }

            // ---- inline-think 状态机 ----
            // 部分后端把行内 think 块放进 delta.content(`<think>...</think>正文`),
            // 而非 reasoning_content 字段;此处把它拆成推理与正文。
            //
            // mode: 0 = BUFFERING(content 首部判定 `<think>` 前缀)
            //       1 = STREAM(content 直接作为 output_text)
            //       2 = THINKING(等待 `</think>`:之前→reasoning,之后→output_text)
            private int _thinkMode;

            // BUFFERING:以 "<think>" 开头 → THINKING;仍是 "<think>" 的前缀 → 继续缓冲;
            // 其他 → STREAM 并把缓冲内容当普通正文 flush。
            private void PushContentDelta(string delta, StringBuilder output)
            {
                // In STREAM mode, content closes any open reasoning item first, so reasoning is
                // done before message text starts.
                if (_thinkMode == 1) { FinalizeReasoning(output); PushTextDelta(delta, output); return; }
                if (_thinkMode == 0)
                {
                    _thinkBuffer.Append(delta);
                    // "<th" is still a prefix of the tag and keeps waiting, "<think>x" switches to
                    // THINKING, and "Hi" switches to STREAM.
                    int d = ThinkPrefixDecision(_thinkBuffer.ToString());
                    if (d == 0) return;
                    if (d == 1)
                    {
                        _thinkMode = 2;
                        DrainCompleteThink(output);
                        return;
                    }
                    _thinkMode = 1;
                    // Everything held while deciding is released as one text delta.
                    string held = TakeThinkBuffer();
                    FinalizeReasoning(output);
                    PushTextDelta(held, output);
                    return;
                }
                // THINKING
                _thinkBuffer.Append(delta);
                // In THINKING mode every new piece is appended and the whole buffer is drained
                // again.
                DrainCompleteThink(output);
            }

            // THINKING:剥除 `<think>` 前缀;看到 `</think>` 即切 STREAM。
            // between→reasoning、after→text;未收口的内容直接作为推理增量发出。
            private void DrainCompleteThink(StringBuilder output)
            {
                // Splits the buffer at "</think>". For "<think>abc</think>hi" arriving in one
                // chunk, the result is a reasoning delta "abc", the reasoning item closes, then a
                // text delta "hi".
                string buffered = _thinkBuffer.ToString();
                const string openTag = "<think>"; const string closeTag = "</think>";
                if (buffered.StartsWith(openTag, StringComparison.Ordinal)) buffered = buffered.Substring(openTag.Length);
                int close = buffered.IndexOf(closeTag, StringComparison.Ordinal);
                // Without a closing tag, buffered reasoning is streamed at once rather than held,
                // except a tail that may begin a "</think>" split across two chunks, for example
                // "</thi" then "nk>". That tail stays buffered until the next chunk.
                if (close < 0)
                {
                    // Finds the longest buffer tail that could begin the closing tag. For
                    // "<think>abc</th" the stripped text is "abc</th": tails of 7, 6 and 5
                    // characters fail, and "</th" with 4 matches, so "abc" is emitted and "</th"
                    // is kept.
                    int hold = Math.Min(buffered.Length, closeTag.Length - 1);
                    while (hold > 0 && !closeTag.StartsWith(buffered.Substring(buffered.Length - hold), StringComparison.Ordinal)) hold--;
                    if (buffered.Length > hold)
                    {
                        // The buffer is emptied up to the held tail only after something was
                        // emitted. An empty remainder, such as exactly "<think>", leaves the tag
                        // in the buffer, and it is stripped on the next drain.
                        PushReasoningDelta(buffered.Substring(0, buffered.Length - hold), output);
                        // Removes from _thinkBuffer, which may still start with "<think>", so the
                        // tag leaves together with the emitted part.
                        _thinkBuffer.Remove(0, _thinkBuffer.Length - hold);
                    }
                    return;
                }
                string between = buffered.Substring(0, close);
                string after = buffered.Substring(close + closeTag.Length);
                // After the closing tag, the rest of the stream is plain text with no further tag
                // parsing.
                _thinkMode = 1;
                _thinkBuffer.Clear();
                if (between.Length > 0)
                {
                    PushReasoningDelta(between, output);
                }
                FinalizeReasoning(output);
                if (after.Length > 0) PushTextDelta(after, output);
            }

            // 工具调用边界与流结束时清空 think 缓冲。
            private void FlushInlineThinkAtBoundary(StringBuilder output)
            {
                // Nothing to do in STREAM mode, or in BUFFERING mode with nothing buffered.
                if (_thinkMode == 1 || (_thinkMode == 0 && _thinkBuffer.Length == 0)) return;
                // BUFFERING 下累积的内容当普通正文 flush,否则会被吞掉。
                if (_thinkMode == 0)
                {
                    _thinkMode = 1;
                    string held = TakeThinkBuffer();
                    FinalizeReasoning(output);
                    // A held partial tag such as "<th" is sent as visible text, not as reasoning.
                    PushTextDelta(held, output);
                    return;
                }
                // THINKING 下未收口的缓冲作为推理内容发出。
                string buffered = _thinkBuffer.ToString();
                _thinkMode = 1;
                _thinkBuffer.Clear();
                const string openTag = "<think>";
                if (buffered.StartsWith(openTag, StringComparison.Ordinal))
                {
                    buffered = buffered.Substring(openTag.Length);
                }
                if (buffered.Length > 0)
                {
                    // Unclosed thinking text is sent as reasoning, and the reasoning item is then
                    // closed.
                    PushReasoningDelta(buffered, output);
                }
                FinalizeReasoning(output);
            }

            // 1 = 以 "<think>" 开头;0 = 仍是 "<think>" 的前缀;2 = 普通正文。大小写敏感。
            private static int ThinkPrefixDecision(string buffered)
            {
                // Leading whitespace counts as plain text: " <think>" returns 2, so its tags are
                // streamed as text.
                if (buffered.StartsWith("<think>", StringComparison.Ordinal)) return 1;
                if ("<think>".StartsWith(buffered, StringComparison.Ordinal)) return 0;
                return 2;
            }

            private string TakeThinkBuffer()
            {
                // Returns the buffered text and empties the buffer in one step.
                string held = _thinkBuffer.ToString();
                _thinkBuffer.Clear();
                return held;
            }

            private void EnsureStarted(StringBuilder output)
            {
                if (_responseStarted) return;
                _responseStarted = true;
                // Both start events carry an empty output list and zero usage, since nothing has
                // been produced yet.
                PushSse(output, "response.created", ResponseEvent("response.created", BaseResponse("in_progress", new List<object>(), null)));
                PushSse(output, "response.in_progress", ResponseEvent("response.in_progress", BaseResponse("in_progress", new List<object>(), null)));
            }

            // reasoning_content 进入独立的 reasoning item/summary 流,绝不进正文。
            private void PushReasoningDelta(string delta, StringBuilder output)
            {
                if (!_reasoningAdded)
                {
                    _reasoningAdded = true;
                    _reasoningIndex = _nextOutputIndex++;
                    // The item id is built from _responseId as it stands at that moment; with no
                    // chunk id yet, it is "rs_resp_compat".
                    _reasoningItemId = "rs_" + ChatIdToResponseId(_responseId);
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = _reasoningItemId;
                    item["type"] = "reasoning";
                    item["status"] = "in_progress";
                    item["reasoning_content"] = "";
                    item["summary"] = new List<object>();
                    PushSse(output, "response.output_item.added", OutputItemEvent("response.output_item.added", _reasoningIndex, item));
                    PushSse(output, "response.reasoning_summary_part.added", SummaryPartEvent("response.reasoning_summary_part.added",
                        new Dictionary<string, object> { { "type", "summary_text" }, { "text", "" } }));
                }
                // The full text is kept for the done event, while each delta is also sent at once.
                _reasoningText.Append(delta);
                PushSse(output, "response.reasoning_summary_text.delta", SummaryDeltaEvent("response.reasoning_summary_text.delta", "delta", delta));
            }

            /// <summary>
            /// Emits the done event with the whole reasoning text. The item joins _outputItems in
            /// closing order, which is the order response.completed lists it.
            /// </summary>
            private void FinalizeReasoning(StringBuilder output)
            {
                if (!_reasoningAdded || _reasoningDone) return;
                _reasoningDone = true;
                List<object> summary = new List<object>();
                Dictionary<string, object> summaryText = new Dictionary<string, object>();
                summaryText["type"] = "summary_text";
                summaryText["text"] = _reasoningText.ToString();
                summary.Add(summaryText);
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["id"] = _reasoningItemId;
                item["type"] = "reasoning";
                item["status"] = "completed";
                item["reasoning_content"] = _reasoningText.ToString();
                item["summary"] = summary;
                PushSse(output, "response.output_item.done", OutputItemEvent("response.output_item.done", _reasoningIndex, item));
                _outputItems.Add(item);
            }

            /// <summary>
            /// The first delta opens the message item and its single output_text part, and every
            /// delta then emits output_text.delta.
            /// </summary>
            private void PushTextDelta(string delta, StringBuilder output)
            {
                if (!_textAdded)
                {
                    _textAdded = true;
                    _textIndex = _nextOutputIndex++;
                    _textItemId = "msg_" + ChatIdToResponseId(_responseId);
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = _textItemId;
                    item["type"] = "message";
                    item["status"] = "in_progress";
                    item["role"] = "assistant";
                    item["content"] = new List<object>();
                    PushSse(output, "response.output_item.added", OutputItemEvent("response.output_item.added", _textIndex, item));
                    PushSse(output, "response.content_part.added", ContentPartEvent("response.content_part.added",
                        new Dictionary<string, object> { { "type", "output_text" }, { "text", "" }, { "annotations", new List<object>() } }));
                }
                _text.Append(delta);
                PushSse(output, "response.output_text.delta", TextDeltaEvent(delta));
            }

            /// <summary>
            /// Closes the message item with the accumulated text as its only part and records it
            /// for response.completed.
            /// </summary>
            private void FinalizeText(StringBuilder output)
            {
                if (!_textAdded || _textDone) return;
                _textDone = true;
                List<object> content = new List<object>();
                Dictionary<string, object> part = new Dictionary<string, object>();
                part["type"] = "output_text";
                part["text"] = _text.ToString();
                part["annotations"] = new List<object>();
                content.Add(part);
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["id"] = _textItemId;
                item["type"] = "message";
                item["status"] = "completed";
                item["role"] = "assistant";
                item["content"] = content;
                PushSse(output, "response.output_item.done", OutputItemEvent("response.output_item.done", _textIndex, item));
                _outputItems.Add(item);
            }

            // tool_calls 按 index 聚合;函数调用参数以原始字符串缓冲,只发送未发出的部分。
            private void PushToolCallDelta(Dictionary<string, object> toolCall, StringBuilder output)
            {
                if (toolCall == null) return;
                int index = (int)AsLong(GetOrNull(toolCall, "index"), 0);
                Dictionary<string, object> function = AsDict(GetOrNull(toolCall, "function"));
                ToolState state;
                if (!_tools.TryGetValue(index, out state))
                {
                    state = new ToolState();
                    _tools[index] = state;
                }
                string callId = AsStr(GetOrNull(toolCall, "id"));
                if (!string.IsNullOrEmpty(callId)) state.CallId = callId;
                if (function != null)
                {
                    string name = AsStr(GetOrNull(function, "name"));
                    if (!string.IsNullOrEmpty(name)) state.Name = name;
                    state.Arguments.Append(AsStr(GetOrNull(function, "arguments")) ?? "");
                }
                // The item opens only once an id or a name is known. Argument fragments that
                // arrive before then are buffered and sent together when the item opens.
                if (!state.Added && (!string.IsNullOrEmpty(state.CallId) || !string.IsNullOrEmpty(state.Name)))
                {
                    // A tool item still open from an earlier parallel call is closed first, so
                    // only one item is in progress at a time.
                    FinalizeTools(output);
                    state.Added = true;
                    state.OutputIndex = _nextOutputIndex++;
                    // Fallback ids are made when only one of the two is known: index 2 with a name
                    // but no id gets "call_2".
                    if (string.IsNullOrEmpty(state.CallId)) state.CallId = "call_" + index;
                    if (string.IsNullOrEmpty(state.Name)) state.Name = "unknown_tool";
                    state.ItemId = "fc_" + ChatIdToResponseId(state.CallId);
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = state.ItemId;
                    item["type"] = "function_call";
                    item["status"] = "in_progress";
                    item["call_id"] = state.CallId;
                    item["name"] = state.Name;
                    item["arguments"] = "";
                    PushSse(output, "response.output_item.added", OutputItemEvent("response.output_item.added", state.OutputIndex, item));
                    if (state.Arguments.Length > 0)
                        PushSse(output, "response.function_call_arguments.delta", ArgumentsDeltaEvent(state, state.Arguments.ToString()));
                }
                else if (state.Added && state.Arguments.Length > 0)
                {
                    // Only the unsent suffix is emitted: with 5 characters sent and "{\"a\":1}" (7
                    // characters) buffered, the delta is the last 2.
                    string delta = state.Arguments.ToString(state.SentLength, state.Arguments.Length - state.SentLength);
                    if (delta.Length > 0) PushSse(output, "response.function_call_arguments.delta", ArgumentsDeltaEvent(state, delta));
                }
            }

            /// <summary>
            /// Closes every open tool item in output_index order. States never opened keep
            /// OutputIndex -1 and are skipped through their Added flag.
            /// </summary>
            private void FinalizeTools(StringBuilder output)
            {
                List<ToolState> calls = new List<ToolState>(_tools.Values);
                calls.Sort(delegate(ToolState a, ToolState b) { return a.OutputIndex.CompareTo(b.OutputIndex); });
                foreach (ToolState state in calls)
                {
                    if (!state.Added || state.Done) continue;
                    state.Done = true;
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = state.ItemId;
                    item["type"] = "function_call";
                    item["status"] = "completed";
                    item["call_id"] = state.CallId;
                    item["name"] = state.Name;
                    item["arguments"] = state.Arguments.ToString();
                    PushSse(output, "response.output_item.done", OutputItemEvent("response.output_item.done", state.OutputIndex, item));
                    _outputItems.Add(item);
                }
            }

            /// <summary>
            /// Closes everything in a fixed order (inline-think buffer, reasoning, text, tools),
            /// then emits response.completed with all recorded items.
            /// </summary>
            private void FinalizeInto(StringBuilder output)
            {
                if (_completed) return;
                _completed = true;
                // 流终止前刷掉未收口的行内 think 缓冲。
                FlushInlineThinkAtBoundary(output);
                FinalizeReasoning(output);
                FinalizeText(output);
                FinalizeTools(output);
                bool incomplete = string.Equals(_finishReason, "length", StringComparison.Ordinal);
                // Usage falls back to zeros inside BaseResponse when no usage chunk arrived.
                Dictionary<string, object> response = BaseResponse(incomplete ? "incomplete" : "completed", _outputItems, _latestUsage);
                if (incomplete)
                {
                    Dictionary<string, object> details = new Dictionary<string, object>();
                    details["reason"] = "max_output_tokens";
                    response["incomplete_details"] = details;
                }
                PushSse(output, "response.completed", ResponseEvent("response.completed", response));
            }

            /// <summary>
            /// Emits response.failed with an empty output list and zero usage, then marks the
            /// stream failed so no further events are produced.
            /// </summary>
            private void FailedInto(StringBuilder output, string message, string code)
            {
                Dictionary<string, object> response = BaseResponse("failed", new List<object>(), null);
                Dictionary<string, object> err = new Dictionary<string, object>();
                // A missing code becomes "upstream_error" and a missing message gets the fixed
                // Chinese default.
                err["code"] = code ?? "upstream_error";
                err["message"] = message ?? "上游返回错误";
                response["error"] = err;
                PushSse(output, "response.failed", ResponseEvent("response.failed", response));
                _failed = true;
            }

            /// <summary>
            /// Builds a response object from the stream's current id, creation time and model.
            /// </summary>
            private Dictionary<string, object> BaseResponse(string status, List<object> output, object usage)
            {
                Dictionary<string, object> r = new Dictionary<string, object>();
                r["id"] = _responseId;
                r["object"] = "response";
                r["created_at"] = _createdAt;
                r["status"] = status;
                r["model"] = _model;
                r["output"] = output;
                r["usage"] = usage ?? ConvertUsage(null);
                r["error"] = null;
                return r;
            }

            /// <summary>
            /// Every event object starts with its type field, and the helpers below add the fields
            /// for each event kind.
            /// </summary>
            private static Dictionary<string, object> Wrap(string type)
            {
                Dictionary<string, object> e = new Dictionary<string, object>();
                e["type"] = type;
                return e;
            }

            private Dictionary<string, object> ResponseEvent(string type, Dictionary<string, object> response)
            {
                Dictionary<string, object> e = Wrap(type);
                e["response"] = response;
                return e;
            }

            private Dictionary<string, object> OutputItemEvent(string type, int outputIndex, object item)
            {
                Dictionary<string, object> e = Wrap(type);
                e["output_index"] = outputIndex;
                e["item"] = item;
                return e;
            }

            /// <summary>
            /// summary_index is always 0 because each reasoning item has exactly one summary part.
            /// </summary>
            private Dictionary<string, object> SummaryPartEvent(string type, object part)
            {
                Dictionary<string, object> e = Wrap(type);
                e["item_id"] = _reasoningItemId;
                e["output_index"] = _reasoningIndex;
                e["summary_index"] = 0;
                e["part"] = part;
                return e;
            }

            private Dictionary<string, object> SummaryDeltaEvent(string type, string deltaKey, string delta)
            {
                Dictionary<string, object> e = Wrap(type);
                e["item_id"] = _reasoningItemId;
                e["output_index"] = _reasoningIndex;
                e["summary_index"] = 0;
                e[deltaKey] = delta;
                return e;
            }

            private Dictionary<string, object> ContentPartEvent(string type, object part)
            {
                Dictionary<string, object> e = Wrap(type);
                e["item_id"] = _textItemId;
                e["output_index"] = _textIndex;
                // content_index is always 0 because the message item has exactly one output_text
                // part.
                e["content_index"] = 0;
                e["part"] = part;
                return e;
            }

            private Dictionary<string, object> TextDeltaEvent(string delta)
            {
                Dictionary<string, object> e = Wrap("response.output_text.delta");
                e["item_id"] = _textItemId;
                e["output_index"] = _textIndex;
                e["content_index"] = 0;
                e["delta"] = delta;
                return e;
            }

            /// <summary>
            /// Advances SentLength as a side effect, so it must be called only for a delta that is
            /// actually emitted, as both call sites do.
            /// </summary>
            private Dictionary<string, object> ArgumentsDeltaEvent(ToolState state, string delta)
            {
                state.SentLength += delta.Length;
                Dictionary<string, object> e = Wrap("response.function_call_arguments.delta");
                e["item_id"] = state.ItemId;
                e["output_index"] = state.OutputIndex;
                e["delta"] = delta;
                return e;
            }

            /// <summary>
            /// Writes one SSE event as an "event:" line and a "data:" line of JSON, ended by a
            /// blank line.
            /// </summary>
            private static void PushSse(StringBuilder output, string eventName, object payload)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                output.Append("event: ").Append(eventName).Append('\n');
                output.Append("data: ").Append(serializer.Serialize(payload)).Append("\n\n");
            }

            /// <summary>
            /// Per-index tool-call state, kept from the first delta until the stream is finalized.
            /// </summary>
            private sealed class ToolState
            {
                public bool Added;
                public bool Done;
                public string ItemId;
                /// <summary>
                /// Number of Arguments characters already sent in delta events.
                /// </summary>
                public int SentLength;
                /// <summary>
                /// -1 until the item is opened, which also puts unopened calls first when sorted in
                /// FinalizeTools.
                /// </summary>
                public int OutputIndex = -1;
                public string CallId = string.Empty;
                public string Name = string.Empty;
                public readonly StringBuilder Arguments = new StringBuilder();
            }

            /// <summary>
            /// Kept across PushBytes calls so that a multi-byte character split between chunks
            /// decodes once.
            /// </summary>
            private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
            private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
            /// <summary>
            /// Decoded text not yet ended by a blank line, kept until the next PushBytes.
            /// </summary>
            private string _pending = string.Empty;
            /// <summary>
            /// Used for every id until a chunk supplies one, so events before that carry
            /// resp_compat.
            /// </summary>
            private string _responseId = "resp_compat";
            private string _model = string.Empty;
            private readonly StringBuilder _reasoningText = new StringBuilder();
            private readonly StringBuilder _text = new StringBuilder();
            private readonly StringBuilder _thinkBuffer = new StringBuilder();
            /// <summary>
            /// Keyed by the chat chunk's tool_calls index.
            /// </summary>
            private readonly Dictionary<int, ToolState> _tools = new Dictionary<int, ToolState>();
            /// <summary>
            /// Completed items in the order they were closed, returned as the output of
            /// response.completed.
            /// </summary>
            private readonly List<object> _outputItems = new List<object>();
        }
    }
}
