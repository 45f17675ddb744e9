using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Cherry Studio 接管。deep link 语法是
    /// <c>cherrystudio://providers/api-keys?v=1&amp;data=&lt;url-safe-base64(JSON)&gt;</c>。
    /// 用户点保存后由 Cherry Studio 导入名为 ``Galtevan`` 的服务商。
    /// </summary>
    internal sealed class CherryStudioTool : DeepLinkToolBase
    {
        private const string ProviderId = "tss-local";

        public override string Key { get { return "cherrystudio"; } }
        public override string DisplayName { get { return "Cherry Studio"; } }

        // Cherry Studio 的 deep-link scheme 是 cherrystudio://。
        // 安装目录/数据目录未知（安装器可改路径），故除协议注册与已知目录外，
        // 还以 Cherry Studio 自己的「添加/删除程序」条目作为安装证据。
        public override AgentInstallInfo Detect()
        {
            // The base detection leaves Key and DisplayName null, so they are set from this tool
            // below.
            var info = DetectBy("cherrystudio", new[] { "CherryStudio", "Cherry Studio", "cherry-studio" }, new[] { "CherryStudio", "Cherry Studio" }, "Cherry Studio");
            if (info == null) return null;
            info.Key = Key;
            info.DisplayName = DisplayName;
            return info;
        }

        // Cherry Studio 的 deep link 导入格式：
        //   cherrystudio://providers/api-keys?v=1&data=<url-safe-base64(JSON)>
        // JSON 形状：
        //   { "id":"tss-local","baseUrl":"http://127.0.0.1:9317/v1",
        //     "apiKey":"tss-local","name":"Galtevan","type":"openai" }
        protected override string BuildLaunchUrl(IReadOnlyList<AgentModelEntry> entries)
        {
            // Only the provider is imported; no model list goes into this link.
            var provider = new Dictionary<string, object>
            {
                ["id"] = ProviderId,
                ["baseUrl"] = AgentIntegrationCoordinator.ForwardBaseUrl,
                ["apiKey"] = AgentIntegrationCoordinator.ForwardToken,
                ["name"] = "Galtevan",
                ["type"] = "openai"
            };
            string json = ToJson(provider);
            string b64 = Base64Cherry(json);
            // No further escaping is done here; the URL-safe alphabet avoids '+' and '/', but '='
            // padding stays in the value.
            return "cherrystudio://providers/api-keys?v=1&data=" + b64;
        }
    }
}
