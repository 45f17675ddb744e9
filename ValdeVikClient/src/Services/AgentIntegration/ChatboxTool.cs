/*
 * Turns the selected model entries into a one-shot provider-import deep link for the target app,
 * and reports whether that app looks installed. The shared base class calls BuildLaunchUrl from
 * Apply only after its save gate and non-empty-selection checks pass, then launches the returned
 * URI. Detect hands the probing to the base class and stamps this tool's key and display name onto
 * the result.
 */
using System;
using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Chatbox 接管。启动方式是 deep link：用户点「保存」才用
    /// <c>Process.Start("chatbox://provider/import?config=&lt;base64(JSON)&gt;")</c>
    /// 跳出 Chatbox 导入表单；表单里我们把 apiHost / apiPath / apiKey 预填好，
    /// 你只需点"导入"即可使用。
    /// 生效前提：Windows 上 Chatbox 版本已注册 ``chatbox://`` URL scheme 并支持该格式。
    /// 这里不替用户改 registry。
    /// </summary>
    internal sealed class ChatboxTool : DeepLinkToolBase
    {
        /// <summary>
        /// Fixed id sent as the provider id in every import payload this tool builds.
        /// </summary>
        private const string ProviderId = "tss-local";

        public override string Key { get { return "chatbox"; } }
        public override string DisplayName { get { return "Chatbox"; } }

        // Chatbox 的 deep-link scheme 是 chatbox://。
        // 安装目录/数据目录未知（安装器可改路径），故除协议注册与已知目录外，
        // 还以 Chatbox 自己的「添加/删除程序」条目作为安装证据。
        public override AgentInstallInfo Detect()
        {
            // Any one of these counts as install evidence: the chatbox scheme key in the registry,
            // one of the three roaming data folders, one of the per-user Programs folders, or an
            // uninstall entry whose name contains the last argument.
            var info = DetectBy("chatbox", new[] { "Chatbox", "chatbox", "xyz.chatboxapp.ce" }, new[] { "Chatbox", "chatbox" }, "Chatbox");
            if (info == null) return null;
            // The base probe leaves Key and DisplayName null, so they are filled in here before
            // returning.
            info.Key = Key;
            info.DisplayName = DisplayName;
            return info;
        }

        // Chatbox 支持的能力值：vision / tool_use / reasoning。
        protected override string BuildLaunchUrl(IReadOnlyList<AgentModelEntry> entries)
        {
            var models = new List<object>();
            foreach (var e in entries)
            {
                // Null or id-less entries are dropped from the payload; Apply has already required
                // the first entry to carry an id.
                if (e == null || string.IsNullOrEmpty(e.Id)) continue;
                // Capability order is fixed: an entry supporting images and tool calls but not
                // reasoning yields ["vision", "tool_use"].
                var caps = new List<string>();
                if (e.SupportsImages) caps.Add("vision");
                if (e.SupportsReasoning) caps.Add("reasoning");
                if (e.SupportsToolCall) caps.Add("tool_use");
                var model = new Dictionary<string, object>
                {
                    // modelId 与 nickname 都用上游 id。
                    ["modelId"] = e.Id,
                    ["nickname"] = e.Id,
                    ["type"] = "chat"
                };
                // Optional keys are written only when they carry a value: an empty capability
                // list, or a token limit of zero or less, leaves that key out entirely.
                if (caps.Count > 0) model["capabilities"] = caps;
                if (e.MaxInputTokens > 0) model["contextWindow"] = e.MaxInputTokens;
                if (e.MaxOutputTokens > 0) model["maxOutput"] = e.MaxOutputTokens;
                models.Add(model);
            }
            // The provider's settings point the app at the coordinator's forward origin, with the
            // OpenAI-style chat path and the forward token as the key.
            var settings = new Dictionary<string, object>
            {
                ["apiHost"] = AgentIntegrationCoordinator.ForwardOrigin,
                ["apiPath"] = "/v1/chat/completions",
                ["apiKey"] = AgentIntegrationCoordinator.ForwardToken,
                ["models"] = models
            };
            var provider = new Dictionary<string, object>
            {
                ["id"] = ProviderId,
                ["name"] = "Galtevan",
                ["type"] = "openai",
                ["settings"] = settings
            };
            string json = ToJson(provider);
            string b64 = Base64(json);
            // Standard base64 can contain '+', '/' and '=', which EscapeDataString percent-encodes
            // so the config value survives query parsing; for example, '/' becomes %2F.
            return "chatbox://provider/import?config=" + Uri.EscapeDataString(b64);
        }
    }
}
