/*
 * Mutable data holder for one Codex model catalog entry; LocalForwardService copies lists of these
 * into arrays and hands them out through ForwardCredentials.
 */
namespace ValdeVik.Client.Services.Forwarding
{
    /// <summary>
    /// OpenAI Codex CLI 读取的模型目录项。
    /// </summary>
    internal sealed class CodexCatalogModel
    {
        public string Slug { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public long ContextWindow { get; set; }
        public string ReasoningLevel { get; set; }
    }
}
