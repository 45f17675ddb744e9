using System.Collections.Generic;

namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// 转发端点的上游凭据快照：上游地址 + API Key，以及路由相关的目录与开关。
    /// </summary>
    internal sealed class ForwardCredentials
    {
        /// <summary>是否已就绪：上游地址 + API Key 都有才放行请求。</summary>
        public bool IsUsable =>
            !string.IsNullOrWhiteSpace(BaseUrl)
            && !string.IsNullOrWhiteSpace(ApiKey);

        /// <summary>上游网关根地址。</summary>
        public string BaseUrl { get; set; }

        /// <summary>上游使用的 API Key。</summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// 对标名 → 真实模型 ID。
        /// 取自 LocalForwardService 当前注入的映射。
        /// </summary>
        public IReadOnlyDictionary<string, string> RouteMap { get; set; }

        /// <summary>
        /// 对标名 → 可接受协议。
        /// </summary>
        public IReadOnlyDictionary<string, string[]> RouteWires { get; set; }

        /// <summary>/v1/models 发现用的模型目录；null 表示未注入。</summary>
        public IReadOnlyList<DiscoveryModel> DiscoveryModels { get; set; }

        /// <summary>Codex 专用的模型目录项；null 表示未注入。</summary>
        public IReadOnlyList<CodexCatalogModel> CodexCatalog { get; set; }

        /// <summary>Cline 专用的模型目录项；null 表示未注入。</summary>
        public IReadOnlyList<DiscoveryModel> ClineCatalog { get; set; }

        /// <summary>OpenAI Codex 专用的模型目录项；null 表示未注入。</summary>
        public IReadOnlyList<DiscoveryModel> OpenAiCatalog { get; set; }

        /// <summary>Claude 路由是否启用。</summary>
        public bool ClaudeRouteEnabled { get; set; } = true;

        /// <summary>Codex 路由是否启用。</summary>
        public bool CodexRouteEnabled { get; set; } = true;

        /// <summary>Cline 路由是否启用。</summary>
        public bool ClineRouteEnabled { get; set; } = true;
    }
}
