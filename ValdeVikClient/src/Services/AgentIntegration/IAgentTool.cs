using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// One supported agent tool: finds its installation and writes, reverts or purges the local
    /// forwarder's entries in the tool's own config.
    /// </summary>
    internal interface IAgentTool
    {
        /// <summary>Stable key; the state store and the views look tools up by it.</summary>
        string Key { get; }
        string DisplayName { get; }
        /// <summary>Null when the tool is not installed.</summary>
        AgentInstallInfo Detect();
        /// <summary>Writes the entries; ownedIds are the ids an earlier Apply recorded as ours.</summary>
        AgentApplyResult Apply(AgentInstallInfo install, IReadOnlyList<AgentModelEntry> entries, IReadOnlyCollection<string> ownedIds);
        AgentApplyResult Revert(AgentInstallInfo install, IReadOnlyCollection<string> ownedIds);
        /// <summary>Removes every entry of ours, whatever the recorded state says.</summary>
        AgentApplyResult PurgeAll(AgentInstallInfo install);
    }

    /// <summary>
    /// A tool that is only launched to import the models itself (deep link): it keeps no enabled
    /// state, so start-up sync and refresh skip it.
    /// </summary>
    internal interface ILaunchOnlyTool : IAgentTool
    {
    }

    /// <summary>
    /// Describes one installation found on the machine. Each tool's <see cref="IAgentTool.Detect"/>
    /// fills in the fields it knows; unknown ones stay null and the card simply doesn't draw them.
    /// </summary>
    internal sealed class AgentInstallInfo
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string InstallDirectory { get; set; }
        /// <summary>
        /// Holds whatever path Detect reports as the tool's config; other fields may be null when
        /// unknown.
        /// </summary>
        public string ConfigPath { get; set; }
    }

    /// <summary>
    /// One model to expose to an agent tool, with its capabilities, token limits and the user's
    /// selected context option.
    /// </summary>
    internal sealed class AgentModelEntry
    {
        public string Id { get; set; }
        public string PresetId { get; set; }
        public string Vendor { get; set; }
        public string Credits { get; set; }
        public string DescriptionZh { get; set; }
        public string DescriptionEn { get; set; }
        public string Url { get; set; }
        public string ApiKey { get; set; }
        public bool SupportsToolCall { get; set; }
        public bool SupportsImages { get; set; }
        public bool SupportsReasoning { get; set; }
        /// <summary>
        /// Zero or negative means no known limit; such limits are left out of generated configs.
        /// </summary>
        public long MaxInputTokens { get; set; }
        public long MaxContextTokens { get; set; }
        public long MaxOutputTokens { get; set; }
        public string[] ReasoningOptions { get; set; }
        public string DefaultReasoning { get; set; }
        public bool AllowReasoningOff { get; set; }
        /// <summary>
        /// The user's selected context option for this model.
        /// </summary>
        public string SelectedContext { get; set; }
    }
}
