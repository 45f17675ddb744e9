/*
 * Connects pi to the shared JSON provider writer. PiTool supplies pi's config file for detection
 * and hands the base class a PiFlavour. PiFlavour says where things go in that file: entries sit
 * under the "providers" map, the base URL is a top-level field of each entry, there is no separate
 * options object, and models go in a "models" array. It also adds a fixed request protocol field.
 * BuildModels turns the model entries into that array, writing the context and output limits only
 * when they are known.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValdeVik.Client.Services.AgentIntegration
{
    /// <summary>
    /// pi（pi coding agent）：自定义供应商写在 ~/.pi/agent/models.json 的 providers.&lt;id&gt;，
    /// baseUrl / apiKey 为条目顶层字段（扁平方言），models 是模型数组。
    /// </summary>
    internal sealed class PiTool : JsonProviderToolBase
    {
        public PiTool(string key) : base(key)
        {
        }

        public override string DisplayName { get { return "Pi"; } }

        /// <summary>
        /// A new flavour is returned on each access. It holds no state, so this costs nothing.
        /// </summary>
        protected override JsonFlavour Flavour { get { return new PiFlavour(); } }

        public override AgentInstallInfo Detect()
        {
            // Only the config file path is passed here. OpencodeTool also passes an executable
            // path.
            return DetectCommandTool(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pi", "agent", "models.json"));
        }
    }

    // pi：providers.<id> 顶层带 baseUrl、apiKey 与 api（请求协议），models 为
    // [ { id, name, reasoning, input, contextWindow, maxTokens } ] 数组，未知上限不写。
    internal sealed class PiFlavour : JsonFlavour
    {
        public override string ProviderMapKey { get { return "providers"; } }
        public override string BaseUrlKey { get { return "baseUrl"; } }
        public override string OptionsKey { get { return null; } }
        public override bool NestedOptions { get { return false; } }
        public override string ModelsKey { get { return "models"; } }

        public override List<KeyValuePair<string, object>> FixedFields()
        {
            // Every provider entry written for pi gets api set to "openai-completions".
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("api", "openai-completions"),
            };
        }

        public override object BuildModels(IReadOnlyList<AgentModelEntry> entries)
        {
            List<object> models = new List<object>();
            foreach (AgentModelEntry entry in entries)
            {
                // Null entries and entries without an id are skipped, so the array can be shorter
                // than the input; no entries at all gives an empty array.
                if (entry == null || string.IsNullOrEmpty(entry.Id))
                {
                    continue;
                }
                // The display name repeats the id. The input list is ["text","image"] when images
                // are supported and ["text"] otherwise.
                Dictionary<string, object> model = new Dictionary<string, object>
                {
                    { "id", entry.Id },
                    { "name", entry.Id },
                    { "reasoning", entry.SupportsReasoning },
                    { "input", entry.SupportsImages ? new List<object> { "text", "image" } : new List<object> { "text" } },
                };
                // Only positive limits are written. For example, MaxInputTokens 128000 writes
                // contextWindow 128000, while MaxOutputTokens 0 writes no maxTokens key.
                if (entry.MaxInputTokens > 0)
                {
                    model["contextWindow"] = entry.MaxInputTokens;
                }
                if (entry.MaxOutputTokens > 0)
                {
                    model["maxTokens"] = entry.MaxOutputTokens;
                }
                models.Add(model);
            }
            return models;
        }
    }
}
