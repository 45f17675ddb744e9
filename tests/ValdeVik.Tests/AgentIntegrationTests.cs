/*
 * Tests that drive AgentIntegrationCoordinator against tool config files in the shared test home
 * folder. Each test first calls HomeCollection.Reset, writes or creates a tool's files under
 * HomeCollection.Home, and runs Enable, Disable, RevertAllEnabled or a startup purge with tools
 * looked up by key in AgentToolRegistry. It then reads the files back to check two things: that
 * the "tss-local" entries pointing at the local forwarder are added, and that the user's own keys
 * stay in place or come back exactly. xUnit runs the tests of one named collection one at a time,
 * which lets every class in the "Home" collection share and reset the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ValdeVik.Client.Services.AgentIntegration;
using Xunit;

namespace ValdeVik.Tests
{
    /// <summary>
    /// The agent cards' jobs, through AgentIntegrationCoordinator and the registered tools as the
    /// main window calls them, with the test home folder standing in for the user's.
    /// </summary>
    [Collection("Home")]
    public class AgentIntegrationTests
    {
        /// <summary>
        /// Base URL the tests expect in OpenAI-style tool configs; the Cline and Claude tests
        /// expect other paths on the same host and port ("/v1/tss" and "/claude").
        /// </summary>
        private const string Forwarder = "http://127.0.0.1:9317/v1";

        /// <summary>
        /// Puts HomeCollection.Home in front of the parts so Path.Combine gets one array, e.g.
        /// HomePath(".pi", "agent") gives Home/.pi/agent.
        /// </summary>
        private static string HomePath(params string[] parts)
        {
            return Path.Combine(new[] { HomeCollection.Home }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Creates any missing parent folders first, since a reset home has none of the tool
        /// folders, and returns the full path so the test can read the file back later.
        /// </summary>
        private static string Write(string text, params string[] parts)
        {
            string path = HomePath(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Copies the pairs read by ModelsJsonDocument.TryReadObjectRoot into a new Dictionary so
        /// tests can index by key and compare a whole object with Assert.Equal.
        /// </summary>
        private static Dictionary<string, object> Json(string path)
        {
            return ModelsJsonDocument.TryReadObjectRoot(path).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Both the map and its child must be Dictionary&lt;string, object&gt;, which is how the
        /// reader returns JSON objects; a missing key throws and fails the test.
        /// </summary>
        private static Dictionary<string, object> At(object map, string key)
        {
            return (Dictionary<string, object>)((Dictionary<string, object>)map)[key];
        }

        /// <summary>
        /// Every model gets PresetId "p-" + name, tool-call support, 200000 context and 8000 output
        /// tokens; OwnedIds records those "p-" ids, and the dsh test looks for the 8000 in the YAML
        /// it writes.
        /// </summary>
        private static List<ModelWriteSource> Models(params string[] names)
        {
            return names.Select(n => new ModelWriteSource
            {
                DisplayName = n, PresetId = "p-" + n, SupportsToolCall = true, MaxContextTokens = 200000, MaxOutputTokens = 8000
            }).ToList();
        }

        /// <summary>
        /// Enables the registered tool with the named models, e.g. Enable("pi", "m1") builds one
        /// model with preset "p-m1"; tests check the result's Ok.
        /// </summary>
        private static AgentApplyResult Enable(string key, params string[] models)
        {
            return AgentIntegrationCoordinator.Enable(AgentToolRegistry.Find(key), Models(models));
        }

        [Fact]
        public void Detect_FindsToolsWhoseConfigExists()
        {
            // With an empty home nothing is detected, and enabling opencode fails because its
            // config file is absent.
            HomeCollection.Reset();
            Assert.Empty(AgentIntegrationCoordinator.DetectInstalled());
            Assert.False(Enable("opencode", "m1").Ok);

            Write("model = \"gpt-5\"\n", ".codex", "config.toml");
            // For pi an existing agent folder is enough to be detected, and its ConfigPath still
            // names models.json even though no such file exists yet.
            Directory.CreateDirectory(HomePath(".pi", "agent"));
            List<AgentInstallInfo> found = AgentIntegrationCoordinator.DetectInstalled();

            // Detection lists codex before pi, so found[1] below is pi.
            Assert.Equal(new[] { "codex", "pi" }, found.Select(i => i.Key));
            Assert.Equal(HomePath(".pi", "agent", "models.json"), found[1].ConfigPath);
        }

        [Fact]
        public void Enable_WritesForwarderProviderWithChosenModelsAndRecordsOn()
        {
            HomeCollection.Reset();
            // Both files already hold user content ("theme", provider "mine", provider "ollama")
            // that must survive next to the new entries.
            string opencode = Write("{\"theme\":\"dark\",\"provider\":{\"mine\":{\"options\":{\"baseURL\":\"http://x\"}}}}",
                ".config", "opencode", "opencode.json");
            string pi = Write("{\"providers\":{\"ollama\":{\"baseUrl\":\"http://localhost:11434/v1\"}}}", ".pi", "agent", "models.json");

            foreach (string key in new[] { "opencode", "pi" })
            {
                // Each Enable is recorded as on, and the record owns the chosen models' preset ids
                // ("p-m2" for model "m2").
                Assert.True(Enable(key, "m1", "m2").Ok);
                IntegrationRecord record = IntegrationStateStore.Get(key);
                Assert.True(record.Enabled);
                Assert.Contains("p-m2", record.OwnedIds);
            }

            Dictionary<string, object> config = Json(opencode);
            Assert.Equal("dark", config["theme"]);
            Assert.True(At(config, "provider").ContainsKey("mine"));
            Dictionary<string, object> ours = At(config["provider"], "tss-local");
            Assert.Equal(Forwarder, At(ours, "options")["baseURL"]);
            Assert.Equal("tss-local", At(ours, "options")["apiKey"]);
            // opencode keeps its models as an object keyed by display name, in the order the
            // models were given.
            Assert.Equal(new[] { "m1", "m2" }, At(ours, "models").Keys);

            Assert.True(At(Json(pi), "providers").ContainsKey("ollama"));
            Dictionary<string, object> piOurs = At(Json(pi)["providers"], "tss-local");
            Assert.Equal(Forwarder, piOurs["baseUrl"]);
            Assert.Equal("tss-local", piOurs["apiKey"]);
            // pi keeps its models as an array of objects whose "id" is the display name.
            Assert.Equal(new object[] { "m1", "m2" }, ((object[])piOurs["models"]).Select(m => ((Dictionary<string, object>)m)["id"]));
        }

        [Fact]
        public void Disable_RemovesOurEntriesRestoresTheReplacedOneAndRecordsOff()
        {
            HomeCollection.Reset();
            // Cline's "openai-compatible" entry already holds the user's own base URL, which
            // Enable overwrites and Disable must put back.
            string providers = Write("{\"providers\":{\"openai-compatible\":{\"settings\":{\"baseUrl\":\"https://user.example/v1\"}},"
                + "\"anthropic\":{\"settings\":{\"model\":\"x\"}}}}", ".cline", "data", "settings", "providers.json");
            // The test never writes this catalog; Enable creates it and adds the chosen models to
            // it.
            string catalog = HomePath(".cline", "data", "settings", "models.json");

            Assert.True(Enable("cline", "m1").Ok);
            // Cline gets the forwarder URL with "/tss" appended, not the plain Forwarder value.
            Assert.Equal("http://127.0.0.1:9317/v1/tss", At(At(Json(providers)["providers"], "openai-compatible"), "settings")["baseUrl"]);
            Assert.Contains("\"m1\"", File.ReadAllText(catalog));

            // Disable must restore the user's URL, leave "anthropic" alone, remove "m1" from the
            // catalog and record the tool as off.
            Assert.True(AgentIntegrationCoordinator.Disable(AgentToolRegistry.Find("cline")).Ok);
            Dictionary<string, object> map = At(Json(providers), "providers");
            Assert.Equal("https://user.example/v1", At(map["openai-compatible"], "settings")["baseUrl"]);
            Assert.True(map.ContainsKey("anthropic"));
            Assert.DoesNotContain("\"m1\"", File.ReadAllText(catalog));
            Assert.False(IntegrationStateStore.Get("cline").Enabled);
        }

        [Fact]
        public void Reasonix_OnThenOff_RestoresTheUsersRootKeys()
        {
            HomeCollection.Reset();
            string config = Write("{\"apiKey\":\"sk-user\",\"baseUrl\":\"https://api.deepseek.com\",\"lang\":\"zh\"}", ".reasonix", "config.json");

            // The second Enable must not record our own values as the user's.
            Assert.True(Enable("reasonix", "m1").Ok);
            Assert.True(Enable("reasonix", "m1").Ok);
            // After both Enables the root keys hold the forwarder values, while "lang" is not
            // touched.
            Assert.Equal(Forwarder, Json(config)["baseUrl"]);
            Assert.Equal("tss-local", Json(config)["apiKey"]);

            Assert.True(AgentIntegrationCoordinator.Disable(AgentToolRegistry.Find("reasonix")).Ok);
            // The whole object must equal the user's original, which would fail if the second
            // Enable had stored "tss-local" as the user's key.
            Assert.Equal(new Dictionary<string, object> { ["apiKey"] = "sk-user", ["baseUrl"] = "https://api.deepseek.com", ["lang"] = "zh" }, Json(config));
        }

        [Fact]
        public async Task StartupPurgeAndExitRevert_ClearOurEntriesFromEveryDetectedTool()
        {
            HomeCollection.Reset();
            // dsh is patched in YAML and pi in JSON, so the two clearing paths are checked on both
            // formats.
            string patch = Write("- id: my-item\n  config:\n    foo: 1\n", ".dsh", "profiles", "web", "cordis.patch.yml");
            string pi = Write("{\"theme\":\"dark\"}", ".pi", "agent", "models.json");
            Action enableBoth = () =>
            {
                Assert.True(Enable("dsh", "m1").Ok);
                Assert.True(Enable("pi", "m1").Ok);
                Assert.Contains(Forwarder, File.ReadAllText(patch));
                Assert.Contains(Forwarder, File.ReadAllText(pi));
            };
            Action assertCleared = () =>
            {
                Assert.Equal("- id: my-item\n  config:\n    foo: 1\n", File.ReadAllText(patch));
                // The test never writes this credentials file, so Enable creates it; it must still
                // exist after clearing, or ReadAllText would throw.
                Assert.DoesNotContain("TSS_LOCAL_API_KEY", File.ReadAllText(HomePath(".dsh", ".credentials.yaml")));
                Assert.Equal(new[] { "theme" }, Json(pi).Keys);
            };

            enableBoth();
            // Exit path: synchronous revert of every enabled tool.
            AgentIntegrationCoordinator.RevertAllEnabled();
            assertCleared();

            // Enabling a second time on the reverted files also checks that a revert leaves the
            // tools ready to be enabled again.
            enableBoth();
            // Startup path: the purge runs in the background, so the test awaits StartupPurgeTask
            // before checking the files.
            AgentIntegrationCoordinator.BeginStartupPurge();
            await AgentIntegrationCoordinator.StartupPurgeTask;
            assertCleared();
        }

        [Fact]
        public void LaunchOnlyTools_BuildTheirDeepLinkAndAreSkippedAtStartupSync()
        {
            HomeCollection.Reset();
            // These tools are detected by their folders alone; nothing is written to them.
            Directory.CreateDirectory(HomePath(".config", "Chatbox"));
            Directory.CreateDirectory(HomePath(".config", "CherryStudio"));
            var launched = new List<string>();
            // The hook records each deep link instead of opening it, and returns true as a
            // successful launch.
            DeepLinkToolBase.LaunchHook = url => { launched.Add(url); return true; };
            DeepLinkToolBase.UserLaunchGate = true;
            try
            {
                Assert.True(Enable("chatbox", "m1").Ok);
                Assert.True(Enable("cherrystudio", "m1").Ok);
            }
            finally
            {
                // Both statics are put back in finally so a failed Enable doesn't leave them set
                // for later tests.
                DeepLinkToolBase.LaunchHook = null;
                DeepLinkToolBase.UserLaunchGate = false;
            }

            Assert.StartsWith("chatbox://provider/import?config=", launched[0]);
            // The value after "config=" is URL-unescaped and then base64-decoded into the JSON
            // that Chatbox imports.
            string chatbox = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(launched[0].Split('=')[1])));
            Assert.Contains("\"apiKey\":\"tss-local\"", chatbox);
            Assert.Contains("\"modelId\":\"m1\"", chatbox);
            Assert.StartsWith("cherrystudio://providers/api-keys?v=1&data=", launched[1]);
            // Everything after "data=" is base64 text; the test maps '_' and '-' back before
            // decoding and checks that the forwarder URL is inside.
            string cherry = launched[1].Substring(launched[1].IndexOf("data=", StringComparison.Ordinal) + 5);
            Assert.Contains(Forwarder, Encoding.UTF8.GetString(Convert.FromBase64String(cherry.Replace('_', '+').Replace('-', '/'))));
            // Start-up sync and refresh pass over exactly the tools that are ILaunchOnlyTool.
            Assert.Equal(new[] { "chatbox", "cherrystudio" }, AgentToolRegistry.All.Where(t => t is ILaunchOnlyTool).Select(t => t.Key));
        }

        [Fact]
        public void ModelSelection_SurvivesSaveAndLoad()
        {
            HomeCollection.Reset();
            // SaveAll is called after SaveSelected for the same key, and the selected "p-opus"
            // must still load afterwards.
            ModelSelectionStore.SaveSelected("claude", "p-opus");
            ModelSelectionStore.SaveAll("claude", new HashSet<string> { "p-a" },
                new Dictionary<string, ModelPreference> { ["p-opus"] = new ModelPreference { Context = "1M", Reasoning = "off" } });
            ModelSelectionStore.SaveAll("codex", new HashSet<string> { "p-b", "p-c" }, new Dictionary<string, ModelPreference>());

            Assert.Equal("p-opus", ModelSelectionStore.LoadSelected("claude"));
            Assert.Equal(new[] { "p-a" }, ModelSelectionStore.LoadUnchecked("claude"));
            ModelPreference preference = ModelSelectionStore.LoadPreferences("claude")["p-opus"];
            Assert.Equal("1M", preference.Context);
            Assert.Equal("off", preference.Reasoning);
            Assert.Equal(2, ModelSelectionStore.LoadUnchecked("codex").Count);
            // codex only had SaveAll, so nothing is selected for it, and pi, never saved, has no
            // preferences.
            Assert.Null(ModelSelectionStore.LoadSelected("codex"));
            Assert.Empty(ModelSelectionStore.LoadPreferences("pi"));
        }

        [Fact]
        public void Dsh_OnThenOff_KeepsTheUsersConfigCredentialsAndDefaultModel()
        {
            HomeCollection.Reset();
            // web holds both an llm-pi-ai entry with the user's own config child and an
            // agent-default-model entry naming the user's provider.
            string web = Write("- id: llm-pi-ai\n  config:\n    foo: 1\n- id: agent-default-model\n  config:\n    provider: mine\n",
                ".dsh", "profiles", "web", "cordis.patch.yml");
            // The desktop patch writes its config inline as "{}".
            string desktop = Write("- id: llm-pi-ai\n  config: {}\n", ".dsh", "profiles", "desktop", "cordis.patch.yml");
            string credentials = Write("MY_KEY: \"abc\"\n", ".dsh", ".credentials.yaml");

            // The desktop patch is refused after web was rewritten; web's originals must still be kept.
            Assert.False(Enable("dsh", "m1").Ok);
            // Our providers go under the user's one config key, beside its own children.
            Assert.StartsWith("- id: llm-pi-ai\n  config:\n    providers:\n      tss-local:\n", File.ReadAllText(web));
            // The providers block ends with the model's maxTokens 8000, then the user's "foo"
            // follows, and the next entry is still there.
            Assert.Contains("maxTokens: 8000\n    foo: 1\n- id: agent-default-model\n", File.ReadAllText(web));

            // With the refused desktop patch gone, the same Enable succeeds.
            File.Delete(desktop);
            Assert.True(Enable("dsh", "m1").Ok);
            // A credentials file without a version key keeps its refs flat.
            Assert.Equal("MY_KEY: \"abc\"\nTSS_LOCAL_API_KEY: \"tss-local\"\n", File.ReadAllText(credentials));

            Assert.True(AgentIntegrationCoordinator.Disable(AgentToolRegistry.Find("dsh")).Ok);
            // Disable removes only the added line, leaving the user's key as it was.
            Assert.Equal("MY_KEY: \"abc\"\n", File.ReadAllText(credentials));
            // The end of the web patch, including the user's default model entry, is back to its
            // original text.
            Assert.EndsWith("    foo: 1\n- id: agent-default-model\n  config:\n    provider: mine\n", File.ReadAllText(web));
        }

        [Fact]
        public void ClaudeCli_OnThenOff_KeepsTheUsersDisable1MContext()
        {
            HomeCollection.Reset();
            // An empty executable at this path is enough for the claude-cli tool to be found.
            Write("", ".local", "bin", "claude.exe");
            string settings = Write("{\"env\":{\"CLAUDE_CODE_DISABLE_1M_CONTEXT\":\"1\",\"FOO\":\"bar\"}}", ".claude", "settings.json");
            List<ModelWriteSource> models = Models("opus");
            // Choosing the "1M" context makes Enable write the model as "opus[1m]" and drop the
            // user's CLAUDE_CODE_DISABLE_1M_CONTEXT flag.
            models[0].SelectedContext = "1M";

            Assert.True(AgentIntegrationCoordinator.Enable(AgentToolRegistry.Find("claude-cli"), models).Ok);
            Dictionary<string, object> env = At(Json(settings), "env");
            // Claude gets the "/claude" path on the forwarder host, not the "/v1" Forwarder.
            Assert.Equal("http://127.0.0.1:9317/claude", env["ANTHROPIC_BASE_URL"]);
            Assert.Equal("opus[1m]", env["ANTHROPIC_MODEL"]);
            Assert.False(env.ContainsKey("CLAUDE_CODE_DISABLE_1M_CONTEXT"));

            Assert.True(AgentIntegrationCoordinator.Disable(AgentToolRegistry.Find("claude-cli")).Ok);
            // Disable brings back the user's flag and leaves FOO, so env equals its original
            // content.
            Assert.Equal(new Dictionary<string, object> { ["CLAUDE_CODE_DISABLE_1M_CONTEXT"] = "1", ["FOO"] = "bar" }, At(Json(settings), "env"));
        }

        [Fact]
        public void Codex_ReapplyAndEachStartupSync_LeaveConfigTomlAsItWas()
        {
            HomeCollection.Reset();
            // The [features] header carries a trailing space.
            const string original = "model = \"gpt-5\"\n\n[features] \nweb_search = true\n";
            string config = Write(original, ".codex", "config.toml");

            // The second round runs on the file the first round's purge restored, so it also
            // checks that purging leaves nothing that changes the next Enable.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(Enable("codex", "m1").Ok);
                string once = File.ReadAllText(config);
                Assert.Contains("model_provider = \"tss-local\"", once);
                // The new key goes right under the user's header, trailing space kept, and the
                // header is not written a second time.
                Assert.Contains("[features] \napi_key_model_discovery = true\nweb_search = true\n", once);
                Assert.Single(once.Split('\n'), line => line.StartsWith("[features]", StringComparison.Ordinal));
                // Applying again while on (a save or switch-on) leaves the file as applying once did.
                Assert.True(Enable("codex", "m1").Ok);
                Assert.Equal(once, File.ReadAllText(config));
                // The startup purge is expected to turn the file back into the original text each
                // round.
                AgentIntegrationCoordinator.PurgeStaleOnStartup();
            }

            Assert.Equal(original, File.ReadAllText(config));
        }

        [Fact]
        public void Cline_CatalogNotAnObject_TheUsersProviderEntryComesBack()
        {
            HomeCollection.Reset();
            string providers = Write("{\"providers\":{\"openai-compatible\":{\"settings\":{\"baseUrl\":\"https://user.example/v1\"}}}}",
                ".cline", "data", "settings", "providers.json");
            // A JSON array where the catalog object should be.
            Write("[]", ".cline", "data", "settings", "models.json");

            // providers.json is already written when the catalog turns out not to be an object.
            Assert.False(Enable("cline", "m1").Ok);
            // The startup purge must undo the providers.json change even though the Enable that
            // made it failed.
            AgentIntegrationCoordinator.PurgeStaleOnStartup();
            Assert.Equal("https://user.example/v1", At(At(Json(providers)["providers"], "openai-compatible"), "settings")["baseUrl"]);
        }
    }
}
