using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// Reasonix：全局配置 ~/.reasonix/config.json 顶层的 baseUrl 与 apiKey 指向本地转发。
    /// 它没有供应商映射，只接管这两个全局键：首次接管前备份原值，撤销时按备份还原。
    /// </summary>
    internal sealed class ReasonixTool : JsonProviderToolBase
    {
        private const string BaseUrlKey = "baseUrl";
        private const string ApiKeyKey = "apiKey";
        private static readonly string[] ManagedKeys = { BaseUrlKey, ApiKeyKey };

        public ReasonixTool() : base("reasonix")
        {
        }

        public override string DisplayName { get { return "Reasonix"; } }

        protected override JsonFlavour Flavour { get { return null; } }

        // No provider map: only the root keys below are written.
        protected override JsonFlavour[] Flavours { get { return new JsonFlavour[0]; } }

        public override AgentInstallInfo Detect()
        {
            return DetectCommandTool(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".reasonix", "config.json"));
        }

        protected override void ApplyRootExtras(
            List<KeyValuePair<string, object>> root,
            IReadOnlyList<AgentModelEntry> entries,
            Dictionary<string, string> mergedBackup,
            ref bool backupDirty)
        {
            // Backed up only while the root does not already point at us, so a repeated Apply
            // never records our own values as the user's.
            if (!IsOurs(root))
            {
                foreach (string key in ManagedKeys)
                {
                    object existing = FindValue(root, key);
                    mergedBackup["root:" + key] = existing == null ? null : new JavaScriptSerializer().Serialize(existing);
                }
                backupDirty = true;
            }
            SetRootKey(root, BaseUrlKey, AgentIntegrationCoordinator.ForwardBaseUrl);
            SetRootKey(root, ApiKeyKey, AgentIntegrationCoordinator.ForwardToken);
        }

        protected override bool RevertRootExtras(List<KeyValuePair<string, object>> root, Dictionary<string, string> backup)
        {
            // A base URL the user has since changed is left alone, with its key.
            if (!IsOurs(root))
            {
                return false;
            }
            foreach (string key in ManagedKeys)
            {
                string original;
                if (backup != null && backup.TryGetValue("root:" + key, out original) && original != null)
                {
                    SetRootKey(root, key, new JavaScriptSerializer().DeserializeObject(original));
                }
                else
                {
                    RemoveKey(root, key);
                }
            }
            return true;
        }

        private static bool IsOurs(List<KeyValuePair<string, object>> root)
        {
            return string.Equals(FindValue(root, BaseUrlKey) as string, AgentIntegrationCoordinator.ForwardBaseUrl, StringComparison.Ordinal);
        }
    }
}
