/*
 * Builds the agent-switching part of the main window: one switch record per agent tool, with its
 * toggle, hint, status dot, detection targets and page index, plus the matching row of card
 * buttons and the detail pages those cards open. Each switch's SelectionKey names a lazily created
 * model-selection slot, so every agent page keeps its own model preferences. Opening a page makes
 * its slot active, normalizes that slot's stored preferences, then re-renders the models. Install
 * detection runs once on a background thread. Its results then set each switch's enabled state,
 * hint and marks, and move installed agents' cards to the front.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;

namespace ValdeVik.Client.Views
{
    public partial class MainWindow
    {
        // 主页面的业务：壳子只负责窗口与生命周期，登录 / 模型 / 使用明细都在这里。
        private Task _agentDetection;
        /// <summary>
        /// Holds the flag used to keep toggle changes made in code apart from user clicks.
        /// </summary>
        private bool _suppressAgentEvents;

        private const long DefaultContextTokens = 300000;

        // 充值
        private const int RechargePollSeconds = 3;
        private const int RechargeCheckSeconds = 15;
        private const double RechargeCardWidth = 340;
        /// <summary>
        /// A comma-separated list of order statuses, three of the six Order* values below.
        /// </summary>
        private const string RechargeRecordStatuses = "credited,paid_pending_credit,failed";
        private const double QrCardWidth = 280;
        private const string OrderPending = "pending";
        private const string OrderPaidPendingCredit = "paid_pending_credit";
        private const string OrderCredited = "credited";
        private const string OrderCanceled = "canceled";
        private const string OrderExpired = "expired";
        private const string OrderFailed = "failed";
        private const string ChannelAlipay = "alipay";
        private const string ChannelWechat = "wechat";
        private const string ChannelGift = "gift";
        private RechargePlan _selectedPlan;
        private RechargeOrder _currentOrder;
        private DispatcherTimer _rechargeTimer;
        private int _rechargeRendered;
        private bool _rechargeLoading;
        private bool _rechargeAutoExpanded;
        private bool _plansLoaded;
        private bool _plansLoading;
        private bool _orderBusy;
        private bool _orderPolling;
        private int _orderTicks;
        private int _payAttempt;
        private int _orderChecks;
        private bool _orderChecking;
        private string _orderIdempotencyKey;
        private string _rechargeCursor;
        private bool _recordsLoaded;
        private bool _paymentReady;

        private const int RefreshCooldownSeconds = 10;
        private const int RechargeBatchSize = 20;
        private const int ToastDurationMs = 2300;
        private const int BalanceRefreshSeconds = 30;
        private const int BalanceActivationRefreshSeconds = 30;
        private const string BalancePlaceholder = "—";
        private const int BalanceRefreshCooldownSeconds = 5;
        private const int UsageRefreshCooldownSeconds = 10;
        private const int UsagePollSeconds = 180;
        private const string HelpDocUrl = "https://www.talneto.com/products#doc-tss";
        private const string DefaultWelcomeLinkText = "WorkBuddy 官网";
        private const string DefaultWelcomeLinkUrl = "https://www.workbuddy.cn";

        // 使用图表
        private const double ChartLeft = 21;
        /// <summary>
        /// ChartRight and ChartBottom lie inside ChartWidth × ChartHeight (327.6 &lt; 332, 172 &lt;
        /// 176), leaving small margins around the plotted area.
        /// </summary>
        private const double ChartRight = 327.6;
        private const double ChartTop = 12;
        private const double ChartBottom = 172;
        private const double ChartWidth = 332;
        private const double ChartHeight = 176;
        private const int ChartAxisSegments = 4;
        private const double HoverDotSize = 9;
        private const double HoverDotRingThickness = 2.2;
        private const double ChartLineThickness = 2;
        private const double TooltipGapAboveCursor = 5;
        private const double TooltipBottomGap = 80;
        private const string InputLineColor = "#D7FF4F";
        private const string CacheLineColor = "#5CE1E6";
        private const string OutputLineColor = "#FF6FAE";

        private string _modelNotice;
        private bool _modelCatalogLoaded;
        private Action _pendingLeaveAction;
        private bool _usageLoading;
        private bool _usageLoaded;
        private string _usageLoadedPeriod;
        private bool _ready;
        private List<UsageRecord> _records;
        private bool _balanceLoading;
        private Border _activeModal;
        private IInputElement _returnFocus;
        private Brush _whiteBrush;
        private Brush _textBrush;
        private Brush _mutedBrush;
        private Brush _quietBrush;
        private Brush _tooltipTextBrush;
        private Brush _tooltipLabelBrush;
        private Brush _tooltipSummaryLabelBrush;
        private Brush _chartGridBrush;
        private Brush _chartAxisBrush;
        private Brush _dashGapBrush;
        private Brush _topModelBarBrush;
        private Brush _topModelNameBrush;
        private const int TopModelLimit = 5;
        private const int TopModelAxisSegments = 3;
        private const double TopModelBarHeight = 8;
        private const double TopModelRowHeight = 19.5;

        // 欢迎 / 帮助页
        private bool _welcomeAdFailed;
        private bool _welcomeAdLoading;
        private AppAd _helpAd;
        private bool _helpAdFailed;
        private bool _helpAdLoading;
        private AnimatedFrames _helpAdFrames;
        private int _helpAdFrame;
        private DispatcherTimer _helpAdTimer;
        private bool _helpQrLoading;
        private string _helpQrPaintedUrl;

        // 余额
        private bool _balanceShowMoney;
        private Brush _balanceModeActiveBrush;
        private const double BalanceTooltipGap = 6;
        private const double BalanceTooltipLineHeight = 15;
        private ToolTip _balanceTip;
        private TextBlock _balanceTipText;
        private Run _balanceTipLabel;
        private Run _balanceTipAmount;
        private const string BalanceTooltipLabelText = "约等值于模型官方API额度：";

        private TrayIcon _tray;
        private FloatWindow _float;
        private bool _realCloseAllowed;

        /// <summary>
        /// PageIndex values 0 to 10 must follow the order of AgentCardButtons() and of _agentPages
        /// in InitializeAgentCards. ReorderAgentCardsByInstall indexes buttons[ui.PageIndex], and
        /// ShowAgentPage shows _agentPages[index], so adding or reordering an agent means updating
        /// all three lists together.
        /// </summary>
        private void InitializeAgentSwitches()
        {
            _agentSwitches.Clear();

            // key 用于识别模型槽；Toggle 只表达某个套餐目标是否加入切换器
            var workBuddy = new AgentSwitchUi
            {
                Label = "WorkBuddy",
                SelectionKey = "workbuddy",
                PageIndex = 0,
                Toggle = AgentWorkBuddy,
                Hint = AgentWorkBuddyHint,
                HintText = AgentWorkBuddyHint.Text,
                HintTextOn = "已为 WorkBuddy 添加模型",
                Dot = AgentDotWorkBuddy,
            };
            // WorkBuddy is the only switch with two targets, so it counts as installed when either
            // edition is detected.
            AddTarget(workBuddy, "workbuddy-cn");
            AddTarget(workBuddy, "workbuddy-intl");
            _agentSwitches.Add(workBuddy);

            var codeBuddy = new AgentSwitchUi
            {
                Label = "CodeBuddy",
                SelectionKey = "codebuddy",
                PageIndex = 1,
                Toggle = AgentCodeBuddy,
                Hint = AgentCodeBuddyHint,
                HintText = AgentCodeBuddyHint.Text,
                HintTextOn = "已为 CodeBuddy 添加模型",
                Dot = AgentDotCodeBuddy,
            };
            AddTarget(codeBuddy, "codebuddy");
            _agentSwitches.Add(codeBuddy);

            var claude = new AgentSwitchUi
            {
                Label = "Claude",
                SelectionKey = "claude",
                PageIndex = 2,
                Toggle = AgentClaude,
                Hint = AgentClaudeHint,
                HintText = AgentClaudeHint.Text,
                HintTextOn = "已切换默认模型",
                Dot = AgentDotClaude,
                SingleSelect = true,
            };
            // AddTarget drops keys that AgentToolRegistry does not know, so a switch can end up
            // with no targets and will then always render as not installed.
            AddTarget(claude, "claude-cli");
            AddTarget(claude, "claude-desktop");
            _agentSwitches.Add(claude);

            var codex = new AgentSwitchUi
            {
                Label = "Codex",
                SelectionKey = "codex",
                PageIndex = 3,
                Toggle = AgentCodex,
                Hint = AgentCodexHint,
                HintText = AgentCodexHint.Text,
                HintTextOn = "已切换默认模型",
                Dot = AgentDotCodex,
            };
            AddTarget(codex, "codex");
            _agentSwitches.Add(codex);

            var opencode = new AgentSwitchUi
            {
                Label = "OpenCode",
                SelectionKey = "opencode",
                PageIndex = 4,
                Toggle = AgentOpenCode,
                Hint = AgentOpenCodeHint,
                HintText = AgentOpenCodeHint.Text,
                HintTextOn = "已为 OpenCode 添加模型",
                Dot = AgentDotOpenCode,
            };
            AddTarget(opencode, "opencode");
            _agentSwitches.Add(opencode);

            var pi = new AgentSwitchUi
            {
                Label = "Pi",
                SelectionKey = "pi",
                PageIndex = 5,
                Toggle = AgentPi,
                Hint = AgentPiHint,
                HintText = AgentPiHint.Text,
                HintTextOn = "已为 Pi 添加模型",
                Dot = AgentDotPi,
            };
            AddTarget(pi, "pi");
            _agentSwitches.Add(pi);

            var dsh = new AgentSwitchUi
            {
                Label = "DeepSeek Harness",
                SelectionKey = "dsh",
                PageIndex = 6,
                Toggle = AgentDsh,
                Hint = AgentDshHint,
                HintText = AgentDshHint.Text,
                HintTextOn = "已为 DSH 添加模型",
                Dot = AgentDotDsh,
            };
            AddTarget(dsh, "dsh");
            _agentSwitches.Add(dsh);

            var cline = new AgentSwitchUi
            {
                Label = "Cline",
                SelectionKey = "cline",
                PageIndex = 7,
                Toggle = AgentCline,
                Hint = AgentClineHint,
                HintText = AgentClineHint.Text,
                HintTextOn = "已为 Cline 添加模型",
                Dot = AgentDotCline,
            };
            AddTarget(cline, "cline");
            _agentSwitches.Add(cline);

            var reasonix = new AgentSwitchUi
            {
                Label = "Reasonix",
                SelectionKey = "reasonix",
                PageIndex = 8,
                Toggle = AgentReasonix,
                Hint = AgentReasonixHint,
                HintText = AgentReasonixHint.Text,
                HintTextOn = "已为 Reasonix 添加模型",
                Dot = AgentDotReasonix,
            };
            AddTarget(reasonix, "reasonix");
            _agentSwitches.Add(reasonix);

            // 纯启动目标没有 WorkBuddy 式的 Toggle，只保留入口和状态点
            var chatbox = new AgentSwitchUi
            {
                Label = "Chatbox",
                SelectionKey = "chatbox",
                PageIndex = 9,
                LaunchOnly = true,
                Dot = AgentDotChatbox,
            };
            AddTarget(chatbox, "chatbox");
            _agentSwitches.Add(chatbox);

            var cherry = new AgentSwitchUi
            {
                Label = "Cherry Studio",
                SelectionKey = "cherrystudio",
                PageIndex = 10,
                LaunchOnly = true,
                Dot = AgentDotCherryStudio,
            };
            AddTarget(cherry, "cherrystudio");
            _agentSwitches.Add(cherry);

            // 先登记模型槽规则，再用默认值刷新 UI，避免切页撞上旧偏好。
            foreach (var ui in _agentSwitches)
            {
                // The SingleSelect rule is copied onto the slot before any page opens, so the slot
                // follows it from the first render.
                Slot(ui.SelectionKey).SingleSelect = ui.SingleSelect;
                RefreshAgentSwitchVisuals(ui);
            }
            // The first switch's slot (WorkBuddy) becomes active even though no page is shown yet.
            // It gives model code a slot to work with before any card is clicked.
            if (_agentSwitches.Count > 0) _activeSlot = Slot(_agentSwitches[0].SelectionKey);
        }

        private void InitializeAgentCards()
        {
            _agentCards.Clear();
            // AddCard skips a null ring, so _agentCards can hold fewer than eleven entries.
            // _agentPages always gets all eleven.
            AddCard(0, AgentRingWorkBuddy);
            AddCard(1, AgentRingCodeBuddy);
            AddCard(2, AgentRingClaude);
            AddCard(3, AgentRingCodex);
            AddCard(4, AgentRingOpenCode);
            AddCard(5, AgentRingPi);
            AddCard(6, AgentRingDsh);
            AddCard(7, AgentRingCline);
            AddCard(8, AgentRingReasonix);
            AddCard(9, AgentRingChatbox);
            AddCard(10, AgentRingCherryStudio);

            _agentPages.Clear();
            _agentPages.Add(AgentPageWorkBuddy);
            _agentPages.Add(AgentPageCodeBuddy);
            _agentPages.Add(AgentPageClaude);
            _agentPages.Add(AgentPageCodex);
            _agentPages.Add(AgentPageOpenCode);
            _agentPages.Add(AgentPagePi);
            _agentPages.Add(AgentPageDsh);
            _agentPages.Add(AgentPageCline);
            _agentPages.Add(AgentPageReasonix);
            _agentPages.Add(AgentPageChatbox);
            _agentPages.Add(AgentPageCherryStudio);

            AgentCardsScroll.PreviewMouseWheel += (s, e) =>
            {
                // Mouse wheel input scrolls the card row sideways. Scrolling down gives a negative
                // Delta, which raises HorizontalOffset and moves toward the right. At the usual
                // 120 per notch, each notch moves 120 units.
                AgentCardsScroll.ScrollToHorizontalOffset(
                    AgentCardsScroll.HorizontalOffset - e.Delta);
                // Marking the event handled keeps the wheel from also scrolling any outer
                // container.
                e.Handled = true;
            };

            // -1 collapses every page and clears every ring. SwitchModelSelection then returns
            // early, because no key maps to a negative index.
            ShowAgentPage(-1);
        }

        private void AddCard(int index, Border ring)
        {
            if (ring != null) _agentCards.Add(new AgentCardUi { Index = index, Ring = ring });
        }

        private void AgentCardsScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 自适应：维持 6 列可见，超出滚动
            var viewport = AgentCardsScroll.ViewportWidth;
            if (viewport <= 0) return;
            // About six cards fit per row: 44 is taken off for spacing and the rest is split six
            // ways. A viewport of 500 gives (500 − 44) / 6 = 76 per card. A viewport of 300 gives
            // 42.7, which is raised to the 60 minimum, so fewer cards show and the row scrolls.
            var cardWidth = Math.Max(60, (viewport - 44) / 6);
            foreach (var b in AgentCardButtons()) b.Width = cardWidth;
        }

        private Button[] AgentCardButtons()
        {
            return new[]
            {
                AgentCardWorkBuddy, AgentCardCodeBuddy, AgentCardClaude, AgentCardCodex,
                AgentCardOpenCode, AgentCardPi, AgentCardDsh, AgentCardCline,
                AgentCardReasonix, AgentCardChatbox, AgentCardCherryStudio
            };
        }

        private void ShowAgentPage(int index)
        {
            _agentPage = index;

            for (var i = 0; i < _agentPages.Count; i++)
                _agentPages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;

            // FindResource throws if the key is missing, so AgentIconActiveBrush must exist in the
            // window's resources.
            var activeBorder = (Brush)FindResource("AgentIconActiveBrush");
            foreach (var c in _agentCards)
                c.Ring.BorderBrush = c.Index == index ? activeBorder : Brushes.Transparent;

            // The slot switches before the section refreshes, so the section reflects the newly
            // selected page.
            SwitchModelSelection(index);
            RefreshModelSection();
        }

        // --- 每大模型下软件独立：切页即切槽 ------------------------------------

        private void SwitchModelSelection(int pageIndex)
        {
            var key = SelectionKeyForPage(pageIndex);
            if (key == null) return;                      // 单卡首页无槽位
            var slot = Slot(key);
            // Each key maps to one slot instance, so reference equality is enough. Reopening the
            // same page skips the reload, keeping the current draft intact.
            if (ReferenceEquals(slot, _activeSlot)) return;
            _activeSlot = slot;
            // The steps run in order: clean up this slot's stored choices, mark the draft as
            // changed, apply the preferences to _models, then draw.
            NormalizeSlotPreferences(slot);
            MarkModelDraftDirty();
            ApplyPreferencesToModels();
            RenderModels();
        }

        private string SelectionKeyForPage(int pageIndex)
        {
            // Negative indexes mean no page is open. Unmatched indexes also return null, so the
            // caller does nothing.
            if (pageIndex < 0) return null;
            foreach (var ui in _agentSwitches)
                if (ui.PageIndex == pageIndex) return ui.SelectionKey;
            return null;
        }

        private AgentSwitchUi CurrentSwitch()
        {
            // This returns null when _agentPage is -1 or matches no switch. RefreshModelSection
            // then hides the model section.
            foreach (var ui in _agentSwitches)
                if (ui.PageIndex == _agentPage) return ui;
            return null;
        }

        private ModelSelectionSlot Slot(string key)
        {
            ModelSelectionSlot slot;
            // The slot is created on first request and kept, so a page's choices remain after the
            // user moves to another page and back.
            if (!_modelSlots.TryGetValue(key, out slot))
            {
                slot = new ModelSelectionSlot { Key = key };
                _modelSlots[key] = slot;
            }
            return slot;
        }

        // 模型设置只在选中了该软件的某个套餐目标后才露出来配置
        private void RefreshModelSection()
        {
            var ui = CurrentSwitch();
            // The section shows for launch-only tools, or when the tool's toggle is checked. A
            // null IsChecked (indeterminate) counts as off.
            var show = ui != null && (ui.LaunchOnly || (ui.Toggle.IsChecked ?? false));
            AgentModelSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        // 旧偏好不由任何显示通道兜底：保存和发布前都先整理为当前合法档位。
        private void NormalizeSlotPreferences(ModelSelectionSlot slot)
        {
            foreach (var model in _models)
            {
                // Models without a PresetId have no key to store a preference under, so they are
                // skipped.
                if (string.IsNullOrEmpty(model.PresetId)) continue;
                // Null option lists are replaced with empty arrays so NormalizeStoredPreference
                // always gets arrays. Both the saved and the draft maps are normalized with the
                // same limits.
                var thinking = model.Thinking ?? new string[0];
                var reasoningOptions = model.ReasoningOptions ?? new string[0];
                NormalizeStoredPreference(slot.SavedPreferences, model.PresetId, model.Contexts, thinking, reasoningOptions, model.SupportsReasoning);
                NormalizeStoredPreference(slot.DraftPreferences, model.PresetId, model.Contexts, thinking, reasoningOptions, model.SupportsReasoning);
            }
        }

        // --- AI Agent 切换（检测 + WorkBuddy 套餐切换 + 外部软件启动）--------

        // 工具侧契约改用 AgentToolRegistry；这里只做 key/文案对齐。
        private static void AddTarget(AgentSwitchUi ui, string key)
        {
            var tool = AgentToolRegistry.Find(key);
            if (tool != null) ui.Targets.Add(new AgentTarget { Tool = tool });
        }

        // 启动只做一次：切页回首页会再起 Load，不能每次都重新检测并把选中态覆盖掉
        private Task EnsureAgentDetectionAsync()
        {
            // The first call starts detection and stores the task. Later calls return that same
            // task, even after it has finished, so detection and the selection it sets happen once
            // per window.
            if (_agentDetection == null) _agentDetection = DetectAgentSwitchesAsync();
            return _agentDetection;
        }

        private async Task DetectAgentSwitchesAsync()
        {
            // Detect runs on a thread pool thread so the window stays responsive while tools are
            // probed.
            await Task.Run(() =>
            {
                foreach (var ui in _agentSwitches)
                    foreach (var t in ui.Targets)
                    {
                        // 逐目标隔离失败，免得一个错误判掉一整组
                        try { t.Install = t.Tool.Detect(); }
                        catch (Exception) { t.Install = null; }
                    }
            });
            // After the await, execution resumes on the calling context. Called from the UI
            // thread, this lets these lines update controls directly.
            foreach (var ui in _agentSwitches) RenderAgentSwitch(ui);
            ReorderAgentCardsByInstall();
        }

        private void RenderAgentSwitch(AgentSwitchUi ui)
        {
            RefreshAgentSwitchVisuals(ui);

            var hasInstalled = InstalledTargets(ui).Count > 0;
            // A switch with nothing installed has its toggle disabled. The red mark and the status
            // dot are shown in opposite cases, and launch-only tools never show the dot.
            if (ui.Toggle != null) ui.Toggle.IsEnabled = hasInstalled;
            EnsureAgentMark(ui).Visibility =
                hasInstalled ? Visibility.Collapsed : Visibility.Visible;
            ui.Dot.Visibility = hasInstalled && !ui.LaunchOnly ? Visibility.Visible : Visibility.Collapsed;

            if (!hasInstalled)
            {
                // Unchecking here goes through SetToggleQuietly rather than IsChecked directly.
                // The hint then says the tool was not found, in the quieter brush.
                SetToggleQuietly(ui, false);   // 没装的软件不该带着一个默认选中
                SetAgentHint(ui, "未检测到" + ui.Label, (Brush)FindResource("MainQuietBrush"));
                return;
            }

            // Installed tools get the hint for their current toggle state, and launch-only tools
            // count as unchecked.
            SetAgentHint(ui, HintForState(ui, ui.Toggle != null && (ui.Toggle.IsChecked ?? false)),
                (Brush)FindResource("MainMutedBrush"));
        }

        private TextBlock EnsureAgentMark(AgentSwitchUi ui)
        {
            // The mark is built once per switch and reused on later renders.
            if (ui.Mark != null) return ui.Mark;
            // The mark starts collapsed, and RenderAgentSwitch sets its visibility afterward.
            var mark = new TextBlock
            {
                Text = "✕", FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("DangerBrush"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -1, -1, 0),
                Visibility = Visibility.Collapsed,
                ToolTip = "未检测到该软件",
            };
            ((Grid)ui.Dot.Parent).Children.Add(mark);
            // The cast requires ui.Dot's parent to be a Grid. The mark is placed in that Grid's
            // top-right corner, next to the dot.
            ui.Mark = mark;
            return mark;
        }

        // 检测完按"已检测到"重排图标位：装了的靠前，没装的挪到末尾
        private void ReorderAgentCardsByInstall()
        {
            var buttons = AgentCardButtons();
            // The first button's parent is assumed to hold all eleven buttons. If it is not a
            // Panel, nothing is reordered.
            var panel = buttons[0].Parent as Panel;
            if (panel == null) return;
            // Pass 0 moves installed tools and pass 1 moves the rest. Each button is removed and
            // appended, so each group keeps page order. For example, if only Claude and Pi are
            // installed, the row becomes Claude, Pi, WorkBuddy, CodeBuddy, Codex and so on.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var ui in _agentSwitches)
                {
                    if ((InstalledTargets(ui).Count > 0) != (pass == 0)) continue;
                    var btn = buttons[ui.PageIndex];
                    panel.Children.Remove(btn);
                    panel.Children.Add(btn);
                }
            }
        }
    }
}
