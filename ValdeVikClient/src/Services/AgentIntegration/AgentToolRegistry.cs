/*
 * Holds the fixed list of supported tools, one instance of each, and exposes it for enumeration
 * and lookup. The array order is the order every caller sees through All, so it sets the display
 * order and also the order in which the coordinator detects, refreshes, purges and reverts tools.
 * Find does a linear, case-sensitive search on Key and returns the first match, or null when no
 * tool has that key.
 */
using System.Collections.Generic;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// 受支持工具的全集。外壳只通过这个入口枚举工具，不直接引用具体类型。
    /// 顺序即界面展示顺序。
    /// </summary>
    internal static class AgentToolRegistry
    {
        /// <summary>
        /// Two WorkBuddy variants share a tool type and differ by data folder; the intl one also
        /// accepts the "WorkBuddy.exe" executable name.
        /// </summary>
        private static readonly IAgentTool[] Tools = new IAgentTool[]
        {
            new WorkBuddyTool("workbuddy-cn", ".workbuddy\\models.json", ".workbuddy", "WorkBuddy", false,
                new[] { "WorkBuddy.exe" }),
            new WorkBuddyTool("workbuddy-intl", ".workbuddy-ai\\models.json", ".workbuddy-ai", "WorkBuddyAI", true,
                new[] { "WorkBuddyAI.exe", "WorkBuddy.exe" }),
            new CodeBuddyTool("codebuddy", ".codebuddy\\models.json", ".codebuddy", "CodeBuddy",
                new[] { "CodeBuddy.exe" }),
            new ClaudeCliTool("claude-cli"),
            new ClaudeDesktopTool("claude-desktop"),
            new CodexTool("codex"),
            new OpencodeTool("opencode"),
            new PiTool("pi"),
            new DshTool(),
            new ClineTool(),
            new ReasonixTool(),
            new ChatboxTool(),
            new CherryStudioTool()
        };

        /// <summary>
        /// Returns the array itself typed as a read-only list; no copy is made.
        /// </summary>
        public static IReadOnlyList<IAgentTool> All
        {
            get { return Tools; }
        }

        public static IAgentTool Find(string key)
        {
            foreach (IAgentTool tool in Tools)
            {
                if (tool.Key == key)
                {
                    return tool;
                }
            }
            return null;
        }
    }
}
