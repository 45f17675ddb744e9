/*
 * Keeps each agent tool card's switch, the tools' configuration on disk and the local forwarding
 * service in step with the model catalog. LoadModelCatalogAsync fetches and installs the catalog,
 * starts the forwarder, pushes route maps and per-tool catalogs through SyncForwardRouteMap, then
 * re-applies the tools the state store records as on. User toggles go through AgentSwitch_Changed
 * into ApplyEnable or ApplyDisable, which call the coordinator for each target and pull the toggle
 * back down when enabling fails. Each path that writes models builds its list with
 * CollectWriteSources from the card's selection slot, and refuses unless CanWriteModels holds.
 * _suppressAgentEvents lets code move a toggle without re-entering the change handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;
using ValdeVik.Client.Services.Forwarding;

namespace ValdeVik.Client.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>开启状态下优先用专门文案；关闭时用原本的文案。</summary>
        private static string HintForState(AgentSwitchUi ui, bool on)
        {
            // When HintTextOn is null, the card shows HintText in both states.
            if (on && ui.HintTextOn != null) return ui.HintTextOn;
            return ui.HintText;
        }

        private static void SetAgentHint(AgentSwitchUi ui, string text, Brush brush)
        {
            // Cards without a hint element are skipped; text and brush are always set together.
            if (ui.Hint == null) return;
            ui.Hint.Text = text;
            ui.Hint.Foreground = brush;
        }

        private void RefreshAgentSwitchVisuals(AgentSwitchUi ui)
        {
            // Refreshes the dot, then the model section, then the hint.
            UpdateAgentDot(ui);
            RefreshModelSection();

            // Cards without a toggle keep their current hint. Others get the text for the toggle's
            // state, reset to the muted brush.
            if (ui.Toggle != null)
                SetAgentHint(ui, HintForState(ui, ui.Toggle.IsChecked == true),
                    (Brush)FindResource("MainMutedBrush"));
        }

        private void UpdateAgentDot(AgentSwitchUi ui)
        {
            if (ui.Dot == null) return;

            // Launch-only cards and cards without a toggle have no lasting on/off state, so the
            // dot is hidden instead of coloured.
            if (ui.LaunchOnly || ui.Toggle == null)
            {
                ui.Dot.Visibility = Visibility.Collapsed;
                return;
            }

            var on = ui.Toggle.IsChecked == true;
            ui.Dot.Fill = (Brush)FindResource(on ? "AgentDotOnBrush" : "AgentDotOffBrush");
        }

        // 已安装的目标（Install 为 null 的目标不计入）
        private static List<AgentTarget> InstalledTargets(AgentSwitchUi ui)
        {
            // A target whose Install is null counts as not detected. A new list is built on each
            // call.
            var list = new List<AgentTarget>();
            foreach (var t in ui.Targets)
                if (t.Install != null) list.Add(t);
            return list;
        }

        // 全部目标（不论是否安装）
        private static List<AgentTarget> AllTargets(AgentSwitchUi ui)
        {
            // Returns ui.Targets itself, not a copy. ApplyDisable uses it so tools that are no
            // longer installed still get cleaned up.
            return ui.Targets;
        }

        // 超充客户端启动时补做的同步
        private async Task SyncAgentIntegrationsOnStartupAsync()
        {
            // Waits for the coordinator's startup purge before reading any state. Detection runs
            // next, so InstalledTargets reflects this machine.
            await AgentIntegrationCoordinator.StartupPurgeTask;

            await EnsureAgentDetectionAsync();

            if (!CanWriteModels())
            {
                // The warning appears only when the catalog is loaded but the forwarder is not
                // running. If the catalog itself is missing, the method returns silently.
                if (!LocalForwardService.IsRunning && _modelCatalogLoaded)
                    Notify(ToastKind.Warning, CannotWriteReason());
                return;
            }

            // 模型集合在 UI 线程快照，同步磁盘工作转后台
            var modelsByTool = BuildWriteSourcesByTool();
            // The model lists are snapshotted above on the UI thread, because they read _models
            // and the selection slots. Only the coordinator writes run on a worker thread.
            var outcomes = await Task.Run(() => RunStartupSync(modelsByTool));
            foreach (var o in outcomes)
            {
                // Cards with no installed persistent target are not Handled and keep their toggle.
                // Example: one enabled target whose write fails gives Enabled true and Failed
                // true, so the toggle drops and an error toast shows.
                if (!o.Handled) continue;
                SetToggleQuietly(o.Ui, o.Enabled && !o.Failed);
                if (o.Failed) Notify(ToastKind.Error, o.Message);
            }
        }

        // 每个已安装工具对应其卡片选中的模型集合
        private Dictionary<string, List<ModelWriteSource>> BuildWriteSourcesByTool()
        {
            // Ordinal keys. If two cards list the same tool key, the later card's sources
            // overwrite the earlier ones.
            var dict = new Dictionary<string, List<ModelWriteSource>>(StringComparer.Ordinal);
            foreach (var ui in _agentSwitches)
            {
                var sources = CollectWriteSources(Slot(ui.SelectionKey));
                foreach (var t in InstalledTargets(ui))
                    dict[t.Tool.Key] = sources;
            }
            return dict;
        }

        // 登记里开着的工具按当前目录重新写入；写入失败的把登记改为关闭
        private List<StartupSyncOutcome> RunStartupSync(Dictionary<string, List<ModelWriteSource>> modelsByTool)
        {
            var outcomes = new List<StartupSyncOutcome>();
            foreach (var ui in _agentSwitches)
            {
                var o = new StartupSyncOutcome { Ui = ui };
                var any = false;
                foreach (var t in InstalledTargets(ui))
                {
                    // Launch-only tools are skipped before Handled is set, so a card with only
                    // such tools is left alone.
                    if (t.Tool is ILaunchOnlyTool) continue;
                    o.Handled = true;
                    var rec = IntegrationStateStore.Get(t.Tool.Key);
                    List<ModelWriteSource> sources;
                    // Tools whose record is off, or whose key is missing from the snapshot, are
                    // not rewritten. If this happens for all of a card's tools, any stays false.
                    if (!rec.Enabled || !modelsByTool.TryGetValue(t.Tool.Key, out sources)) continue;

                    any = true;
                    AgentApplyResult result;
                    // Exceptions become a failure result, so one tool throwing does not stop the
                    // loop over the others.
                    try { result = AgentIntegrationCoordinator.Enable(t.Tool, sources); }
                    catch (Exception) { result = AgentApplyResult.Failure("写入配置时发生未预期的错误。"); }
                    if (!result.Ok)
                    {
                        // 写入失败：登记改为关闭，开关随之落下
                        o.Failed = true;
                        // If several tools fail, only the last message is kept.
                        o.Message = t.Tool.DisplayName + " 超充写入失败：" + result.Error;
                        // The record is switched off but its OwnedIds are passed back unchanged.
                        IntegrationStateStore.Save(t.Tool.Key, false, rec.OwnedIds);
                    }
                }
                // Enabled means at least one record was on, even if its write then failed. The
                // caller combines this with Failed.
                o.Enabled = any;
                outcomes.Add(o);
            }
            return outcomes;
        }

        // 同步开关状态 -> 卡片视觉（不触发刷新/切换逻辑）
        private void SetToggleQuietly(AgentSwitchUi ui, bool isChecked)
        {
            if (ui.Toggle == null) return;
            if (ui.Toggle.IsChecked != isChecked)
            {
                // The IsChecked setter fires AgentSwitch_Changed synchronously, and the flag makes
                // that handler return early. The finally block clears the flag even if the setter
                // throws.
                _suppressAgentEvents = true;
                try { ui.Toggle.IsChecked = isChecked; }
                finally { _suppressAgentEvents = false; }
            }
            // Visuals are refreshed even when the state was already correct.
            RefreshAgentSwitchVisuals(ui);
        }

        private void AgentSwitch_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes that arrive before _ready is set and changes made through
            // SetToggleQuietly.
            if (!_ready || _suppressAgentEvents) return;

            var toggle = sender as ToggleButton;
            if (toggle == null) return;

            var ui = FindByToggle(toggle);
            if (ui == null) return;

            // With no installed target, turning on is dropped and nothing is written; turning off
            // still cleans up what was written before the tool was uninstalled.
            if (toggle.IsChecked == true && InstalledTargets(ui).Count == 0)
            {
                // Rolls back quietly, so the rollback itself does not trigger ApplyDisable.
                SetToggleQuietly(ui, false);
                Notify(ToastKind.Warning, "本机未检测到 " + ui.Label + "，无法开启路由。");
                return;
            }

            // ApplyEnable may drop the toggle itself. Visuals are refreshed afterwards in every
            // case, so the dot and hint match the final state.
            if (toggle.IsChecked == true)
                ApplyEnable(ui);
            else
                ApplyDisable(ui);

            RefreshAgentSwitchVisuals(ui);
        }

        private void AgentCard_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null) return;

            int idx;
            // The Tag must convert to an integer string. Non-numeric tags and out-of-range indexes
            // are ignored.
            if (!int.TryParse(Convert.ToString(btn.Tag), out idx)) return;
            if (idx < 0 || idx >= _agentPages.Count) return;

            // 再点一次当前卡片收回抽屉
            var next = _agentPage == idx ? -1 : idx;
            // The page switch is passed as a callback to ResolveModelDraftBeforeLeave instead of
            // being done directly.
            ResolveModelDraftBeforeLeave(() => ShowAgentPage(next));
        }

        // ==================== 开关动作 ====================

        private bool CanWriteModels()
        {
            // Both a loaded catalog and a running forwarder are required. Otherwise configs could
            // point at routes the forwarder cannot serve.
            return _modelCatalogLoaded && LocalForwardService.IsRunning;
        }

        private string CannotWriteReason()
        {
            // The catalog is checked first, so when both conditions fail the message names the
            // catalog.
            if (!_modelCatalogLoaded) return "模型目录尚未加载，请先到「模型配置」页刷新后再试。";
            return "本机转发服务未在运行（端口 9317 可能已被另一个客户端占用），为避免写入无法使用的模型，本次未修改配置。请关闭多余的客户端后重试。";
        }

        private void ApplyEnable(AgentSwitchUi ui)
        {
            // Sources are collected before the guard. An empty selection is not rejected here.
            var sources = CollectWriteSources(Slot(ui.SelectionKey));

            if (!CanWriteModels())
            {
                SetToggleQuietly(ui, false);
                Notify(ToastKind.Warning, CannotWriteReason());
                return;
            }

            var failures = new List<string>();
            var applied = 0;
            // Unlike the refresh path, launch-only tools are not filtered out here.
            foreach (var t in InstalledTargets(ui))
            {
                AgentApplyResult result;
                try { result = AgentIntegrationCoordinator.Enable(t.Tool, sources); }
                catch (Exception) { result = AgentApplyResult.Failure("写入配置时发生未预期的错误。"); }

                if (result.Ok) applied++;
                else failures.Add(t.Tool.DisplayName + "：" + result.Error);
            }

            // A single failure turns the whole card off. Targets that did succeed keep what was
            // written.
            if (failures.Count > 0)
            {
                // 有写入失败就落下开关，别让界面说谎
                SetToggleQuietly(ui, false);
                Notify(ToastKind.Error, ui.Label + " 超充写入失败：" + string.Join("；", failures));
                return;
            }

            Notify(ToastKind.Success, ui.Label + " 超充已开启，模型已写入配置");
        }

        private void ApplyDisable(AgentSwitchUi ui)
        {
            var failures = new List<string>();
            // Removal does not require CanWriteModels. On failure the toggle stays off and only a
            // toast reports it.
            foreach (var t in AllTargets(ui))
            {
                AgentApplyResult result;
                try { result = AgentIntegrationCoordinator.Disable(t.Tool); }
                catch (Exception) { result = AgentApplyResult.Failure("移除配置时发生未预期的错误。"); }

                if (!result.Ok) failures.Add(t.Tool.DisplayName + "：" + result.Error);
            }

            if (failures.Count > 0)
                Notify(ToastKind.Error, ui.Label + " 超充关闭失败：" + string.Join("；", failures));
            else
                Notify(ToastKind.Success, ui.Label + " 超充已关闭，已清理写入的模型");
        }

        private AgentSwitchUi FindByToggle(ToggleButton toggle)
        {
            // Matches by reference, so the exact ToggleButton instance registered on the card is
            // needed.
            foreach (var ui in _agentSwitches)
                if (ReferenceEquals(ui.Toggle, toggle)) return ui;
            return null;
        }

        private async Task RefreshAgentIntegrationsAsync(AgentSwitchUi ui)
        {
            if (ui == null) return;

            // 仅拉起类：「刷新」= 重新拉起导入，而不是落盘
            if (ui.LaunchOnly)
            {
                await LaunchDeepLinkTargetsAsync(ui);
                return;
            }

            // 只刷新开关打开的应用
            await EnsureAgentDetectionAsync();

            // Returns silently here, whereas LaunchDeepLinkTargetsAsync warns.
            if (!CanWriteModels()) return;                          // 模型目录尚未加载/转发服务未运行：拒绝依当前目录改写配置

            // If the toggle is off, EnabledTools returns an empty list. RunRefreshSync then writes
            // nothing and no toast appears.
            var tools = EnabledTools(ui);
            var models = CollectWriteSources(Slot(ui.SelectionKey));

            // 顺序写入，转后台以免阻塞 UI
            var outcome = await Task.Run(() => RunRefreshSync(tools, models));
            // Only partial failure is reported. A fully successful refresh is silent.
            if (outcome.Failures > 0)
                Notify(ToastKind.Error, outcome.Affected + " 个软件的配置已更新，" + outcome.Failures + " 个写入失败");
        }

        private async Task LaunchDeepLinkTargetsAsync(AgentSwitchUi ui)
        {
            await EnsureAgentDetectionAsync();
            var targets = InstalledTargets(ui);
            // Checks run in order: detection, installed targets, CanWriteModels, non-empty
            // selection. Each failure gets its own warning.
            if (targets.Count == 0)
            {
                Notify(ToastKind.Warning, "本机未检测到 " + ui.Label + "，无法拉起导入。");
                return;
            }
            if (!CanWriteModels())
            {
                Notify(ToastKind.Warning, CannotWriteReason());
                return;
            }

            var sources = CollectWriteSources(Slot(ui.SelectionKey));
            if (sources.Count == 0)
            {
                Notify(ToastKind.Warning, "请先勾选至少一个模型再保存。");
                return;
            }

            foreach (var t in targets)
            {
                AgentApplyResult result;
                try
                {
                    // 显式拉起导入窗口：放行深链工具的 UI 副作用（其余路径仍阻止）
                    DeepLinkToolBase.UserLaunchGate = true;
                    try { result = AgentIntegrationCoordinator.Enable(t.Tool, sources); }
                    finally { DeepLinkToolBase.UserLaunchGate = false; }
                }
                catch (Exception) { result = AgentApplyResult.Failure("拉起导入时发生未预期的错误。"); }

                if (result.Ok) Notify(ToastKind.Success, "已拉起 " + t.Tool.DisplayName + " 导入，请在弹出的窗口中确认。");
                else Notify(ToastKind.Error, t.Tool.DisplayName + " 导入失败：" + result.Error);
            }
        }

        private static List<IAgentTool> EnabledTools(AgentSwitchUi ui)
        {
            var list = new List<IAgentTool>();
            // An off or missing toggle yields an empty list.
            if (ui.Toggle == null || ui.Toggle.IsChecked != true) return list;
            foreach (var t in InstalledTargets(ui))
            {
                // 仅拉起类不参与刷新式的持久写入
                if (t.Tool is ILaunchOnlyTool) continue;
                list.Add(t.Tool);
            }
            return list;
        }

        private static RefreshSyncOutcome RunRefreshSync(List<IAgentTool> tools, List<ModelWriteSource> models)
        {
            var o = new RefreshSyncOutcome();
            foreach (var t in tools)
            {
                AgentApplyResult result;
                try { result = AgentIntegrationCoordinator.Enable(t, models); }
                catch (Exception) { result = AgentApplyResult.Failure("写入配置时发生未预期的错误。"); }

                // Every tool lands in exactly one of the two counters.
                if (result.Ok) o.Affected++; else o.Failures++;
            }
            return o;
        }

        // ==================== 转发 route 映射 ====================

        // 把模型目录里每个模型的 Id -> 路由名、路由名 -> 线路协议同步给本地转发层，并刷新各软件的模型目录。
        private void SyncForwardRouteMap()
        {
            // For each model Id, the first model with a route name wins. For each route name, the
            // first model with a non-empty protocol list wins. Models without an Id or route name
            // are skipped.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var wires = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var m in _models)
            {
                if (string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(m.RouteName)) continue;
                if (!map.ContainsKey(m.Id)) map[m.Id] = m.RouteName;
                if (m.WireProtocols != null && m.WireProtocols.Length > 0 && !wires.ContainsKey(m.RouteName))
                    wires[m.RouteName] = m.WireProtocols;
            }
            // Aliases are added before the map is published. They fill only keys that are still
            // free, so a catalog model whose Id is literally an alias keeps its own route.
            AddClaudeTierAliases(map);
            LocalForwardService.SetRouteMap(map);
            LocalForwardService.SetWireProtocols(wires);
            SyncClaudeDiscoveryModels();
            SyncCodexCatalog();
            SyncClineCatalog();
            SyncOpenAiCatalog();
        }

        // Claude Desktop 的候选模型：取第一张单选卡片选中的模型，按其上下文是否为 1M 生成。
        private void SyncClaudeDiscoveryModels()
        {
            // The first card that is single-select on both the card and its slot, and whose
            // selection resolves to a routed model, decides the list. If no card qualifies,
            // discovery models are cleared with null.
            foreach (var ui in _agentSwitches)
            {
                if (!ui.SingleSelect) continue;
                var slot = Slot(ui.SelectionKey);
                if (!slot.SingleSelect) continue;
                var id = ResolveSingleSelection(slot.DraftSelected);
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(RouteNameOf(id))) continue;
                ModelInfo model = null;
                foreach (var m in _models)
                    if (string.Equals(m.PresetId, id, StringComparison.Ordinal)) { model = m; break; }
                // The 1M flag comes from the slot's context preference or the model's default
                // context. Every entry in DesktopRouteIds gets the same flag.
                var with1m = ContextLabelInSlot(slot, model) == "1M";
                var models = new List<DiscoveryModel>();
                foreach (var value in ClaudeDesktopTool.DesktopRouteIds)
                    models.Add(new DiscoveryModel { Id = value, Supports1m = with1m });
                LocalForwardService.SetDiscoveryModels(models);
                return;
            }
            LocalForwardService.SetDiscoveryModels(null);
        }

        // 把 Claude 档位名(opus/sonnet/haiku/fable)与 claude-* 兜底指向单选卡片选中模型的路由名。
        private void AddClaudeTierAliases(Dictionary<string, string> map)
        {
            // Each qualifying card is visited, but because of the ContainsKey checks the first
            // card with a route claims every tier and the claude-* key.
            string[] tiers = { "opus", "sonnet", "haiku", "fable" };
            foreach (var ui in _agentSwitches)
            {
                if (!ui.SingleSelect) continue;
                var slot = Slot(ui.SelectionKey);
                if (!slot.SingleSelect) continue;
                var route = RouteNameOf(ResolveSingleSelection(slot.DraftSelected));
                if (string.IsNullOrEmpty(route)) continue;
                foreach (var alias in tiers)
                    if (!map.ContainsKey(alias)) map[alias] = route;
                if (!map.ContainsKey("claude-*")) map["claude-*"] = route;
            }
        }

        // Codex 的模型目录：取 codex 卡片选中的模型
        private void SyncCodexCatalog()
        {
            var slot = Slot("codex");
            // Without a codex slot, the Codex catalog is cleared.
            if (slot == null) { LocalForwardService.SetCodexCatalog(null); return; }

            var sources = CollectWriteSources(slot);
            // Slug/DisplayName 都原样使用模型名
            var models = new List<CodexCatalogModel>(sources.Count);
            foreach (var s in sources)
            {
                // Entries without a name are skipped. Description is null rather than empty when
                // Vendor is empty.
                if (string.IsNullOrEmpty(s.DisplayName)) continue;
                models.Add(new CodexCatalogModel
                {
                    Slug = s.DisplayName,
                    DisplayName = s.DisplayName,
                    Description = string.IsNullOrEmpty(s.Vendor) ? null : s.Vendor,
                    ContextWindow = AgentIntegrationCoordinator.EffectiveContextTokens(s.SelectedContext, s.MaxContextTokens),
                    ReasoningLevel = MapCodexReasoning(s.DefaultReasoning)
                });
            }
            LocalForwardService.SetCodexCatalog(models);
        }

        // Cline 的模型目录：取 cline 卡片选中的模型，与写入配置同一条取值路径 CollectWriteSources
        private void SyncClineCatalog()
        {
            var slot = Slot("cline");
            if (slot == null) { LocalForwardService.SetClineCatalog(null); return; }

            var sources = CollectWriteSources(slot);
            // id 原样使用模型名
            var models = new List<DiscoveryModel>(sources.Count);
            foreach (var s in sources)
            {
                // Supports1m is always false for Cline entries.
                if (!string.IsNullOrEmpty(s.DisplayName))
                    models.Add(new DiscoveryModel { Id = s.DisplayName, Supports1m = false });
            }
            LocalForwardService.SetClineCatalog(models);
        }

        // 总目录：模型目录里所有带路由名的模型，按 id 去重
        private void SyncOpenAiCatalog()
        {
            var list = new List<DiscoveryModel>(_models.Count);
            foreach (var m in _models)
            {
                // Null entries are skipped here as well. Duplicates are removed below by keeping
                // the first occurrence of each Id.
                if (m == null || string.IsNullOrEmpty(m.Id) || string.IsNullOrEmpty(m.RouteName)) continue;
                list.Add(new DiscoveryModel { Id = m.Id, Supports1m = false });
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var deduped = new List<DiscoveryModel>(list.Count);
            foreach (var e in list)
                if (seen.Add(e.Id)) deduped.Add(e);

            LocalForwardService.SetOpenAiCatalog(deduped);
        }

        // 超充写入的推理档位词 → Codex 档位 id；max 映射为 xhigh。
        private static string MapCodexReasoning(string raw)
        {
            // Matching trims and ignores case, and unknown words give null. Example: " MAX "
            // becomes "max", which maps to "xhigh", and "off" maps to "minimal".
            if (string.IsNullOrEmpty(raw)) return null;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "off": case "minimal": return "minimal";
                case "low":    return "low";
                case "medium": return "medium";
                case "high":   return "high";
                case "xhigh":  return "xhigh";
                case "max":    return "xhigh";
                default: return null;
            }
        }

        private string RouteNameOf(string presetId)
        {
            // Returns the route of the first model with that PresetId and a non-empty route.
            // Returns null when none is found or the id is empty.
            if (string.IsNullOrEmpty(presetId)) return null;
            foreach (var m in _models)
                if (string.Equals(m.PresetId, presetId, StringComparison.Ordinal) && !string.IsNullOrEmpty(m.RouteName)) return m.RouteName;
            return null;
        }

        // 把推理档的界面文案映射到写入到配置里的档位词。
        private static string SelectedReasoningValue(ModelInfo model, string levelLabel)
        {
            // Null means nothing is written: no reasoning support, no options, or the off label
            // "关". A label that matches no option falls back to the first option. Example: options
            // low and high with an unmatched label give "low".
            if (model == null || !model.SupportsReasoning || model.ReasoningOptions == null || model.ReasoningOptions.Length == 0
                || string.Equals(levelLabel, "关", StringComparison.Ordinal)) return null;
            foreach (var o in model.ReasoningOptions)
                if (string.Equals(ReasoningLabel(o), levelLabel, StringComparison.Ordinal)) return o;
            return model.ReasoningOptions[0];
        }

        // 该卡片当前选中集合里是否包含这个模型
        private bool IsCheckedInSlot(ModelSelectionSlot slot, string presetId)
        {
            // Single-select: only the resolved selection counts, and an empty presetId never
            // matches.
            if (slot.SingleSelect)
            {
                var selected = ResolveSingleSelection(slot.DraftSelected);
                return !string.IsNullOrEmpty(presetId) && string.Equals(selected, presetId, StringComparison.Ordinal);
            }
            // Multi-select is opt-out. A model counts unless its presetId is in DraftUnchecked,
            // and an empty presetId always counts.
            return string.IsNullOrEmpty(presetId) || !slot.DraftUnchecked.Contains(presetId);
        }

        private static string LevelLabelInSlot(ModelSelectionSlot slot, ModelInfo model)
        {
            ModelPreference pref;
            if (!string.IsNullOrEmpty(model.PresetId) && slot.DraftPreferences.TryGetValue(model.PresetId, out pref) && pref != null && !string.IsNullOrEmpty(pref.Reasoning))
            {
                // A stored "off" maps to the off label, which makes SelectedReasoningValue return
                // null.
                if (pref.Reasoning == "off") return "关";
                return ReasoningLabel(pref.Reasoning);
            }
            return DefaultReasoningLabel(model);
        }

        private static string ContextLabelInSlot(ModelSelectionSlot slot, ModelInfo model)
        {
            ModelPreference pref;
            // A stored context preference overrides the default picked from the model's Contexts
            // and MaxContextTokens.
            if (!string.IsNullOrEmpty(model.PresetId) && slot.DraftPreferences.TryGetValue(model.PresetId, out pref) && pref != null && !string.IsNullOrEmpty(pref.Context))
                return pref.Context;
            return PickDefaultContext(model.Contexts, model.MaxContextTokens);
        }

        private List<ModelWriteSource> CollectWriteSources(ModelSelectionSlot slot)
        {
            var list = new List<ModelWriteSource>(_models.Count);
            foreach (var m in _models)
            {
                // Models without an Id are skipped. The Id becomes the DisplayName that the
                // catalogs and configs use as the model name.
                if (string.IsNullOrEmpty(m.Id)) continue;
                if (!IsCheckedInSlot(slot, m.PresetId)) continue;
                list.Add(new ModelWriteSource
                {
                    DisplayName = m.Id,
                    PresetId = m.PresetId,
                    RouteName = m.RouteName,
                    Vendor = m.Vendor,
                    Price = m.Price,
                    Intro = m.Intro,
                    SupportsToolCall = m.SupportsToolCall,
                    SupportsImages = m.SupportsImages,
                    SupportsReasoning = m.SupportsReasoning,
                    MaxContextTokens = m.MaxContextTokens,
                    MaxOutputTokens = m.MaxOutputTokens,
                    ReasoningOptions = m.ReasoningOptions,
                    DefaultReasoning = IsWorkBuddySlot(slot) ? m.DefaultReasoning : SelectedReasoningValue(m, LevelLabelInSlot(slot, m)),
                    AllowReasoningOff = m.AllowReasoningOff,
                    SelectedContext = ContextLabelInSlot(slot, m),
                });
            }
            return list;
        }


        private async Task LoadModelCatalogAsync(bool announce)
        {
            // No request is sent when signed out. The notice replaces the list even if models are
            // already loaded.
            if (!AccountSession.IsAuthenticated)
            {
                _modelNotice = "尚未登录，无法读取模型目录。";
                RenderModels();
                return;
            }

            // The loading notice is shown only when the list is empty, so a refresh keeps the
            // current list visible.
            if (_models.Count == 0)
            {
                _modelNotice = "正在读取模型目录…";
                RenderModels();
            }

            ApiResponse response;
            try
            {
                response = await ApiClient.GetAsync("/api/v1/models", AccountSession.AccessToken);
            }
            catch (Exception)
            {
                // A thrown exception is treated like an unreachable server.
                response = null;
            }

            if (response == null || !response.Ok)
            {
                var message = response == null || response.IsUnreachable
                    ? "网络异常，暂时无法读取模型目录。"
                    : string.IsNullOrEmpty(response.ErrorMessage) ? "暂时无法读取模型目录。" : response.ErrorMessage;

                // On failure the current models stay in place. The notice changes only if nothing
                // is displayed, but the error toast always shows.
                if (_models.Count == 0) { _modelNotice = message; RenderModels(); }
                Notify(ToastKind.Error, message);
                return;
            }

            // 目录下发不完整时保留当前列表
            if (!ReadCompleteFlag(response.Data))
            {
                var message = "模型目录下发不完整，已保留当前列表。";
                if (_models.Count == 0) { _modelNotice = message; RenderModels(); }
                Notify(ToastKind.Error, message);
                return;
            }

            // Saved selections for every card are adopted before the model list is replaced.
            foreach (var ui in _agentSwitches)
                AdoptSavedSelection(ui.SelectionKey, ModelSelectionStore.LoadUnchecked(ui.SelectionKey),
                    ModelSelectionStore.LoadPreferences(ui.SelectionKey), ModelSelectionStore.LoadSelected(ui.SelectionKey));

            var loaded = ReadCatalog(response.Data);
            _models.Clear();
            _models.AddRange(loaded);
            // The flag is set before the forwarder starts. The startup sync below needs both,
            // through CanWriteModels, and the route map needs the new models.
            _modelCatalogLoaded = true;
            _modelNotice = _models.Count == 0 ? "后台还没有配置可用的模型。" : null;
            ApplyPreferencesToModels();
            MarkModelDraftDirty();
            RenderModels();
            RebuildUsageChart();
            LocalForwardService.Start();
            SyncForwardRouteMap();

            // 模型目录就绪才有条件把开关开着的软件刷成真实目录
            await SyncAgentIntegrationsOnStartupAsync();

            // The success toast appears only when requested and only after the startup sync has
            // finished.
            if (announce) Notify(ToastKind.Success, "模型列表已更新");
        }
    }
}
