using System;
using System.IO;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// opencode：供应商条目写在全局配置 ~/.config/opencode/opencode.json（Windows 同为
    /// %USERPROFILE%\.config\opencode）。opencode 1.x 读 provider 方言、拒收 providers 键；
    /// 配置里已有 providers 映射的（opencode 2 方言）改用 v2 方言写入。
    /// </summary>
    internal sealed class OpencodeTool : JsonProviderToolBase
    {
        public OpencodeTool(string key) : base(key)
        {
        }

        public override string DisplayName { get { return "OpenCode"; } }

        // The dialect is read from the file on every call, so Apply and Revert both follow the
        // file as it is now.
        protected override JsonFlavour Flavour
        {
            get
            {
                var root = ModelsJsonDocument.TryReadObjectRoot(ConfigFilePath());
                var v2 = new OpencodeV2Flavour();
                return root != null && FindValue(root, v2.ProviderMapKey) != null ? v2 : new OpencodeFlavour();
            }
        }

        public override AgentInstallInfo Detect()
        {
            // The install script puts the binary in ~/.opencode/bin.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return DetectCommandTool(ConfigFilePath(), Path.Combine(home, ".opencode", "bin", "opencode.exe"));
        }

        private static string ConfigFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "opencode", "opencode.json");
        }
    }
}
