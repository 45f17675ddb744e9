/*
 * Builds and drives the main window: the constructor resolves theme brushes, seeds the three token
 * chart lines and renders the empty model list. It then starts two dispatcher timers (balance plus
 * API key retry, usage plus ad configs), and the Loaded handler runs the first fetches. Leaving
 * the model tab or collapsing the function panel while the model draft is dirty re-checks the
 * current control and hands a retry callback to ResolveModelDraftBeforeLeave. Each catalog model
 * becomes a card whose context and reasoning fields are pickers, or read-only caps when the active
 * slot is WorkBuddy. Chart model lines are rebuilt from usage days, and ModelBrush reuses their
 * brushes so bars match lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ValdeVik.Client.Services;

namespace ValdeVik.Client.Views
{
    /// <summary>主界面：用量 / 模型挂载 / 账户 / 帮助与支持。</summary>
    public partial class MainWindow : Window
    {
        private readonly List<AgentSwitchUi> _agentSwitches = new List<AgentSwitchUi>();
        private readonly List<AgentCardUi> _agentCards = new List<AgentCardUi>();
        private readonly List<FrameworkElement> _agentPages = new List<FrameworkElement>();
        /// <summary>
        /// Starts at -1 rather than a valid page index.
        /// </summary>
        private int _agentPage = -1;
        private readonly List<RechargePlan> _plans = new List<RechargePlan>();
        private readonly List<PlanCardRefs> _planCards = new List<PlanCardRefs>();

        private readonly List<RechargeOrder> _rechargeRecords = new List<RechargeOrder>();
        private long _quotaPerPoint = 500000;

        private readonly List<ModelInfo> _models = new List<ModelInfo>();
        /// <summary>
        /// Slots are keyed with ordinal comparison, so keys that differ only in case are different
        /// slots.
        /// </summary>
        private readonly Dictionary<string, ModelSelectionSlot> _modelSlots = new Dictionary<string, ModelSelectionSlot>(StringComparer.Ordinal);
        /// <summary>
        /// Starts as a fresh slot rather than null; UsesModelPickers reads it whenever a model row
        /// is built, so the field mode follows whichever slot is active at render time.
        /// </summary>
        private ModelSelectionSlot _activeSlot = new ModelSelectionSlot();
        /// <summary>
        /// Holds the token lines first and the per-model quota lines after them; ModelBrush
        /// searches this list linearly by key.
        /// </summary>
        private readonly List<ChartSeries> _series = new List<ChartSeries>();
        /// <summary>
        /// When this list is empty, RebuildUsageChart returns early and the previous series stay in
        /// place.
        /// </summary>
        private readonly List<UsageRecord> _chartDays = new List<UsageRecord>();
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer();
        private string _period = "today";

        /// <summary>
        /// One cooldown timer per button, keyed by the button instance.
        /// </summary>
        private readonly Dictionary<Button, DispatcherTimer> _buttonCooldowns = new Dictionary<Button, DispatcherTimer>();
        private readonly DispatcherTimer _balanceTimer = new DispatcherTimer();
        private readonly DispatcherTimer _usageTimer = new DispatcherTimer();
        /// <summary>
        /// MinValue is earlier than any real fetch time, so the first comparison against it finds
        /// the balance never fetched.
        /// </summary>
        private DateTime _balanceFetchedAt = DateTime.MinValue;
        private readonly List<UIElement> _topModelVisuals = new List<UIElement>();
        private string _welcomeLinkUrl = DefaultWelcomeLinkUrl;
        private DateTime _welcomeAdFetchedAt = DateTime.MinValue;
        private DateTime _helpAdConfigFetchedAt = DateTime.MinValue;
        private string _balancePointsText = BalancePlaceholder;
        private bool _floatEnabled = true;

        /// <summary>
        /// Takes the signed-in user's display name; an empty or null name falls back to a fixed
        /// placeholder name.
        /// </summary>
        public MainWindow(string userName)
        {
            InitializeComponent();
            // FindResource throws when a key is missing, so every key below must exist in the
            // window's resources. The values are snapshots and do not follow later resource
            // changes, unlike the SetResourceReference calls in the badge and tooltip builders.
            _whiteBrush = Brushes.White;
            _textBrush = (Brush)FindResource("TextBrush");
            _mutedBrush = (Brush)FindResource("MainMutedBrush");
            _quietBrush = (Brush)FindResource("MainQuietBrush");
            _tooltipTextBrush = (Brush)FindResource("TooltipTextBrush");
            _tooltipLabelBrush = (Brush)FindResource("TooltipLabelBrush");
            _tooltipSummaryLabelBrush = (Brush)FindResource("TooltipSummaryLabelBrush");
            _chartGridBrush = (Brush)FindResource("ChartGridBrush");
            _chartAxisBrush = (Brush)FindResource("ChartAxisBrush");
            _dashGapBrush = Brushes.White;
            _topModelBarBrush = (Brush)FindResource("AccentBrush");
            _topModelNameBrush = (Brush)FindResource("UsageStatLabelBrush");
            _balanceModeActiveBrush = (Brush)FindResource("WhitesmokeAlpha16Brush");
            SetupBalanceTooltip();

            WelcomeUser.Text = string.IsNullOrEmpty(userName) ? "张三" : userName;
            SetBalanceText(BalancePlaceholder);
            AppVersion.Text = "v" + ClientVersion();

            // Only the interval and handler are set here; the toast timer is not started in the
            // constructor.
            _toastTimer.Interval = TimeSpan.FromMilliseconds(ToastDurationMs);
            _toastTimer.Tick += OnToastTick;

            // Token lines exist before any usage arrives, so the first RenderChart has series to
            // lay out.
            BuildChartSeries();
            ChartCanvas.Width = ChartWidth;
            ChartCanvas.Height = ChartHeight;
            TopModelsRows.SizeChanged += (sender, args) => RenderTopModels();
            // Set before ActivateTab: Tab_Checked ignores events until this flag is true, so radio
            // buttons checked while InitializeComponent runs cannot activate a tab before brushes
            // and series exist.
            _ready = true;
            ActivateTab(TabUsage);
            // _models is still empty here, so this shows the placeholder until
            // LoadModelCatalogAsync fills the catalog.
            RenderModels();
            RenderSummary();
            InitializeAgentSwitches();
            InitializeAgentCards();

            // Balance polls every 30 seconds; the first fetch is forced from Loaded, and
            // activation may refresh again through RefreshBalanceOnActivation. The same tick
            // fetches the forwarder's API key again until it has arrived.
            _balanceTimer.Interval = TimeSpan.FromSeconds(BalanceRefreshSeconds);
            _balanceTimer.Tick += (s, e) =>
            {
                RefreshBalance(false);
                if (!AccountSession.HasApiKey)
                {
                    // The call is not awaited; each tick starts another attempt until
                    // AccountSession reports a key.
                    AccountClient.FetchApiKeyAsync();
                }
            };
            _balanceTimer.Start();

            // 用量数据较重、变化不如余额频繁，3 分钟静默刷新一次。
            _usageTimer.Interval = TimeSpan.FromSeconds(UsagePollSeconds);
            _usageTimer.Tick += (s, e) =>
            {
                RefreshUsageAsync(false);
                RefreshAdConfigsAsync();
            };
            _usageTimer.Start();

            // Loaded fires after layout, so the tray, the forced balance fetch (true) and the
            // catalog and agent loads start only once the window exists on screen.
            Loaded += (s, e) =>
            {
                EnsureTray();
                RefreshBalance(true);
                RefreshAdConfigsAsync();
                RefreshUsageAsync(false);
                LoadModelCatalogAsync(false);
                EnsureAgentDetectionAsync();
            };
            Activated += (s, e) => RefreshBalanceOnActivation();
            // Started DispatcherTimers keep ticking until stopped, so both pollers and the help
            // animation are halted once the window closes.
            Closed += (s, e) =>
            {
                _balanceTimer.Stop();
                _usageTimer.Stop();
                StopHelpAdAnimation();
            };
            // Summary fitting and chart drawing depend on actual sizes, so both are redone on
            // every resize.
            SizeChanged += (s, e) =>
            {
                FitSummaryValues();
                RenderChart();
            };
        }

        private static string ClientVersion()
        {
            var version = typeof(MainWindow).Assembly.GetName().Version;
            return version == null ? "1.0.0" : string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Adds three series on the "token" axis, each reading one counter from a UsageRecord; the
        /// output line is drawn dashed with pattern "3 1.5". Appends to _series, so callers clear
        /// it first when rebuilding.
        /// </summary>
        private void BuildChartSeries()
        {
            _series.Add(new ChartSeries { Key = "inputTokens", Name = "输入Token", Axis = "token", Brush = LineBrush(InputLineColor), Value = d => d.InputTokens });
            _series.Add(new ChartSeries { Key = "cacheHits", Name = "缓存Token", Axis = "token", Brush = LineBrush(CacheLineColor), Value = d => d.CacheHits });
            _series.Add(new ChartSeries { Key = "outputTokens", Name = "输出Token", Axis = "token", Dash = "3 1.5", Brush = LineBrush(OutputLineColor), Value = d => d.OutputTokens });
        }

        /// <summary>
        /// ColorConverter throws on a string it cannot parse, and each call returns a new brush
        /// instance.
        /// </summary>
        private static Brush LineBrush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>按统计时段重建折线：Token 三条线 + 真被用过的各模型额度线。</summary>
        private void RebuildUsageChart()
        {
            if (_chartDays.Count == 0)
            {
                return;
            }
            // Clearing and re-adding keeps the token lines first and drops model lines for models
            // that no longer appear in the period.
            _series.Clear();
            BuildChartSeries();
            BuildModelSeries(_chartDays);
            RenderChart();
        }

        /// <summary>只加**实际被用过**的模型线：取有数据的各天 <c>modelQuota</c> 里出现过的 model。
        /// 不看挂载开关；目录里的模型按目录顺序排在前面，其余按名字追加在后。</summary>
        private void BuildModelSeries(IEnumerable<UsageRecord> records)
        {
            // Days with HasData false are skipped even if their ModelQuota has keys, so only days
            // with data contribute model lines.
            var captured = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in records)
            {
                if (!r.HasData)
                {
                    continue;
                }
                foreach (var key in r.ModelQuota.Keys)
                {
                    captured.Add(key);
                }
            }
            var ordered = new List<string>();
            // Catalog order comes first; empty route names are skipped and a route repeated in the
            // catalog is added once.
            foreach (var m in _models)
            {
                var key = m.RouteName;
                if (key.Length > 0 && captured.Contains(key) && !ordered.Contains(key))
                {
                    ordered.Add(key);
                }
            }
            // Remaining keys follow in ordinal order: captured {"b","a","x"} with a catalog
            // holding only "x" gives x, a, b.
            foreach (var key in new SortedSet<string>(captured.Where(k => !ordered.Contains(k)), StringComparer.Ordinal))
            {
                ordered.Add(key);
            }
            // Colors go by position in this ordering, so the same model can get a different color
            // when the set of used models changes.
            for (var i = 0; i < ordered.Count; i++)
            {
                // Declared inside the loop body, so each lambda captures its own route name
                // instead of the last one.
                var routeName = ordered[i];
                // Days that lack this model's key contribute 0 to the line.
                _series.Add(new ChartSeries { Key = "model:" + routeName, Name = routeName, Axis = "quota", Brush = PaletteBrush(i), Value = r => r.ModelQuota.ContainsKey(routeName) ? r.ModelQuota[routeName] : 0L });
            }
        }

        /// <summary>模型折线/柱条可用的颜色（用于与折线图一一对应）。</summary>
        private Brush ModelBrush(string routeName)
        {
            var key = "model:" + routeName;
            foreach (var s in _series)
            {
                if (string.Equals(s.Key, key, StringComparison.Ordinal))
                {
                    return s.Brush;
                }
            }
            return _topModelBarBrush;
        }

        /// <summary>
        /// Wraps with modulo, so with N palette colors index N reuses the first color; callers pass
        /// only non-negative indices.
        /// </summary>
        private static Brush PaletteBrush(int index)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ModelPalette[index % ModelPalette.Length]));
        }

        #region 面板 / 页签

        private void SetPanelExpanded(bool expanded)
        {
            // The click has already unchecked the toggle, so it is checked again while the draft
            // is resolved; the callback re-enters this method, which repeats the dirty check
            // before collapsing.
            if (!expanded && FunctionPanel.Visibility == Visibility.Visible && ModelDraftDirty)
            {
                PanelToggle.IsChecked = true;
                ResolveModelDraftBeforeLeave(() => SetPanelExpanded(false));
                return;
            }
            PanelToggle.IsChecked = expanded;
            PanelToggle.ToolTip = expanded ? "收起功能面板" : "展开功能面板";
            FunctionPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            if (expanded)
            {
                // Deferred to Loaded priority so the newly visible panel has been measured and
                // summary fitting and chart drawing see real widths.
                Dispatcher.BeginInvoke(new Action(delegate { FitSummaryValues(); RenderChart(); }), DispatcherPriority.Loaded);
            }
        }

        private void PanelToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; only true expands, and both false and null collapse.
            SetPanelExpanded(PanelToggle.IsChecked == true);
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Blocks Checked events raised before the constructor sets _ready.
            if (!_ready)
            {
                return;
            }
            ActivateTab((RadioButton)sender);
        }

        private void ActivateTab(RadioButton tab)
        {
            // Applies only when leaving the model tab while it is visible with a dirty draft;
            // ModelsDashboard is null-checked because this can run before the named parts are
            // connected.
            if (tab != TabModels && ModelsDashboard != null && ModelsDashboard.Visibility == Visibility.Visible && ModelDraftDirty)
            {
                // Puts the radio selection back on the model tab until the draft is resolved; the
                // callback re-checks the target tab and activates it.
                TabModels.IsChecked = true;
                ResolveModelDraftBeforeLeave(() =>
                {
                    tab.IsChecked = true;
                    ActivateTab(tab);
                });
                return;
            }
            // Exactly one dashboard is left visible, the one matching the chosen tab.
            UsageDashboard.Visibility = tab == TabUsage ? Visibility.Visible : Visibility.Collapsed;
            ModelsDashboard.Visibility = tab == TabModels ? Visibility.Visible : Visibility.Collapsed;
            AccountDashboard.Visibility = tab == TabAccount ? Visibility.Visible : Visibility.Collapsed;
            HelpDashboard.Visibility = tab == TabHelp ? Visibility.Visible : Visibility.Collapsed;
            // The help tab starts its ad and QR loads and its animation; every other tab stops the
            // animation so it does not run while hidden.
            if (tab == TabHelp)
            {
                EnsureHelpAdAsync();
                EnsureHelpQrAsync(false);
                StartHelpAdAnimation();
            }
            else
            {
                StopHelpAdAnimation();
            }
            // Any chart hover state is cleared when the usage dashboard is hidden.
            if (tab != TabUsage)
            {
                ClearChartHover();
            }
            // Usage values and the chart are refitted on entry, because sizes measured while the
            // dashboard was collapsed may be stale.
            if (tab == TabUsage)
            {
                FitSummaryValues();
                RenderChart();
            }
            // Recharge records load lazily on the first visit to the account tab, and the loaded
            // and loading flags keep repeated visits from starting a second request.
            if (tab == TabAccount && !_recordsLoaded && !_rechargeLoading)
            {
                LoadRechargeRecordsAsync();
            }
        }

        #endregion

        #region 模型列表

        /// <summary>
        /// Rebuilds every row from scratch; each row's toggle and fields close over their
        /// ModelInfo, so the old rows are discarded rather than updated.
        /// </summary>
        private void RenderModels()
        {
            ModelList.Children.Clear();
            if (_models.Count == 0)
            {
                ModelList.Children.Add(BuildModelPlaceholder());
                return;
            }
            foreach (var model in _models)
            {
                ModelList.Children.Add(BuildModelRow(model));
            }
        }

        private UIElement BuildModelPlaceholder()
        {
            // Shows _modelNotice when it is set, otherwise a fixed empty-catalog message.
            return new TextBlock
            {
                Text = string.IsNullOrEmpty(_modelNotice) ? "模型目录为空。" : _modelNotice,
                FontSize = 11.5,
                LineHeight = 18,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                Foreground = _mutedBrush,
                Margin = new Thickness(2, 6, 2, 6)
            };
        }

        /// <summary>
        /// Lays out a header (name, badges and price) across row 0, the context and reasoning
        /// fields in row 1, and the switch spanning both rows on the right, all inside a rounded
        /// card.
        /// </summary>
        private UIElement BuildModelRow(ModelInfo model)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameBlock = new TextBlock
            {
                Text = model.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = _textBrush,
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var chips = new StackPanel { Orientation = Orientation.Horizontal };
            if (model.Multimodal)
            {
                chips.Children.Add(BuildMultimodalBadge());
            }
            foreach (var tag in model.Tags)
            {
                chips.Children.Add(BuildTagBadge(tag));
            }
            var head = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            head.Children.Add(nameBlock);
            head.Children.Add(chips);
            Grid.SetColumn(head, 0);

            var priceBlock = new TextBlock
            {
                Text = model.Price,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("ModelPriceBrush"),
                LineHeight = 16,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(priceBlock, 1);

            grid.Children.Add(head);
            grid.Children.Add(priceBlock);
            grid.ToolTip = BuildModelTooltip(model);
            // Clamping runs on both Loaded and SizeChanged, because the price and badge widths are
            // known only after layout.
            grid.SizeChanged += (s, e) => ClampModelNameWidth(grid, nameBlock, chips, priceBlock);
            grid.Loaded += (s, e) => ClampModelNameWidth(grid, nameBlock, chips, priceBlock);

            var contextPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Decided once per render from _activeSlot, so switching between WorkBuddy and other
            // slots needs RenderModels again to swap pickers and read-only fields.
            var usesPickers = UsesModelPickers();
            contextPanel.Children.Add(usesPickers
                ? BuildModelField("上下文限制", model, "context", model.Contexts, model.Context)
                : BuildContextCapField(model));
            var reasoningField = usesPickers
                ? BuildModelField("思考等级", model, "thinking", model.Thinking, model.Level)
                : BuildReasoningCapField(model);
            reasoningField.Margin = new Thickness(0, 4, 0, 0);
            contextPanel.Children.Add(reasoningField);

            // IsChecked is set before the handlers are attached, so building the row does not call
            // SetModelChecked.
            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = model.On,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // Each flip of the switch writes straight through SetModelChecked for this model.
            toggle.Checked += (s, e) => SetModelChecked(model, true);
            toggle.Unchecked += (s, e) => SetModelChecked(model, false);

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(grid, 0);
            Grid.SetColumn(grid, 0);
            Grid.SetColumnSpan(grid, 2);
            Grid.SetRow(contextPanel, 1);
            Grid.SetColumn(contextPanel, 0);
            Grid.SetRow(toggle, 0);
            Grid.SetRowSpan(toggle, 2);
            Grid.SetColumn(toggle, 1);
            row.Children.Add(grid);
            row.Children.Add(contextPanel);
            row.Children.Add(toggle);
            return new Border
            {
                Padding = new Thickness(9, 7, 9, 7),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("CardBorderBrush"),
                Background = (Brush)FindResource("WhitesmokeAlpha04Brush"),
                Margin = new Thickness(0, 0, 0, 6),
                Child = row
            };
        }

        /// <summary>给模型名留出价格与标签之外的宽度，超出部分按省略号截断。</summary>
        private static void ClampModelNameWidth(Grid head, TextBlock name, StackPanel chips, TextBlock price)
        {
            // Before the first layout ActualWidth is 0, and there is nothing to measure yet.
            if (head.ActualWidth <= 0)
            {
                return;
            }
            // A 300-wide header with a 60-wide price and a 6 left margin leaves 234; 50-wide
            // badges then cap the name at 184. A negative result is clamped to 0.
            var available = head.ActualWidth - price.ActualWidth - price.Margin.Left - price.Margin.Right;
            var nameWidth = Math.Max(0, available - chips.DesiredSize.Width);
            // Writes only on changes over half a pixel, so a MaxWidth change that triggers another
            // SizeChanged settles instead of looping.
            if (Math.Abs(name.MaxWidth - nameWidth) > 0.5)
            {
                name.MaxWidth = nameWidth;
            }
        }

        private static Border BuildMultimodalBadge()
        {
            var border = new Border
            {
                Height = 14,
                Padding = new Thickness(5, 0, 5, 0),
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            // Resource references keep the badge following theme brush changes, unlike the
            // constructor's snapshot brushes.
            border.SetResourceReference(Border.BorderBrushProperty, "AccentAlpha50BorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "AccentAlpha14Brush");
            var label = new TextBlock
            {
                Text = "多模态",
                FontSize = 9,
                LineHeight = 11.5,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "ModelBadgeTextBrush");
            border.Child = label;
            return border;
        }

        private static Border BuildTagBadge(ModelTag tag)
        {
            var border = new Border
            {
                Height = 14,
                Padding = new Thickness(5, 0, 5, 0),
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)
            };
            // Border, background and text brushes come from the same color family so a tag stays
            // consistent.
            border.SetResourceReference(Border.BorderBrushProperty, TagBrushKey(tag.Color, "Border"));
            border.SetResourceReference(Border.BackgroundProperty, TagBrushKey(tag.Color, "Background"));
            var label = new TextBlock
            {
                Text = tag.Name,
                FontSize = 9,
                LineHeight = 11.5,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, TagBrushKey(tag.Color, "Text"));
            border.Child = label;
            return border;
        }

        /// <summary>
        /// Normalizes the color name and builds a resource key: " Blue " with slot "Border" gives
        /// "TagBlueBorderBrush"; null or unknown colors map to the neutral family.
        /// </summary>
        private static string TagBrushKey(string color, string slot)
        {
            string name;
            switch ((color ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "blue": name = "TagBlue"; break;
                case "red": name = "TagRed"; break;
                case "green": name = "TagGreen"; break;
                case "yellow": name = "TagYellow"; break;
                case "purple": name = "TagPurple"; break;
                default: name = "TagNeutral"; break;
            }
            return name + slot + "Brush";
        }

        /// <summary>
        /// Stacks the name, an optional intro, an optional speed row and an optional description;
        /// the speed row appears only when FormatSpeed yields text.
        /// </summary>
        private ToolTip BuildModelTooltip(ModelInfo model)
        {
            var panel = new StackPanel { MaxWidth = 260 };
            panel.Children.Add(TooltipLine(model.Name, 13, FontWeights.SemiBold, "TooltipSummaryLabelBrush", 0));
            if (!string.IsNullOrEmpty(model.Intro))
            {
                panel.Children.Add(TooltipLine(model.Intro, 11.5, FontWeights.Normal, "TooltipLabelBrush", 8));
            }
            var speed = FormatSpeed(model.Price);
            if (speed.Length > 0)
            {
                var split = new Grid { Margin = new Thickness(0, 9, 0, 0) };
                split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var label = TooltipLine("消耗速度", 13, FontWeights.SemiBold, "TooltipSummaryLabelBrush", 0);
                var value = TooltipLine(speed, 13, FontWeights.Normal, "TooltipSpeedBrush", 0);
                value.HorizontalAlignment = HorizontalAlignment.Right;
                value.TextWrapping = TextWrapping.NoWrap;
                Grid.SetColumn(label, 0);
                Grid.SetColumn(value, 1);
                split.Children.Add(label);
                split.Children.Add(value);
                panel.Children.Add(split);
            }
            if (!string.IsNullOrEmpty(model.Description))
            {
                panel.Children.Add(TooltipLine(model.Description, 11.5, FontWeights.Normal, "TooltipLabelBrush", 9));
            }
            var tip = new ToolTip { Content = panel, Style = (Style)FindResource("ModelTooltipStyle") };
            // 自定义放置器把气泡收进主窗体内侧，避免被裁掉。
            tip.Placement = PlacementMode.Custom;
            // The callback closes over the tooltip so it can read PlacementTarget when the popup
            // opens.
            tip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => PlaceTooltipInsideWindow(tip, popupSize, targetSize);
            return tip;
        }

        /// <summary>工具提示一律贴住主窗口内侧显示：默认放在目标下方，水平、竖直方向都收进主窗口里。</summary>
        private static CustomPopupPlacement[] PlaceTooltipInsideWindow(
            ToolTip tip, Size popupSize, Size targetSize)
        {
            // Without a target or host window it falls back to an offset directly below the
            // target.
            var target = tip.PlacementTarget as FrameworkElement;
            var window = target == null ? null : Window.GetWindow(target);
            if (target == null || window == null)
            {
                return new[]
                {
                    new CustomPopupPlacement(
                        new Point(0, targetSize.Height),
                        PopupPrimaryAxis.Horizontal)
                };
            }
            var origin = target.TranslatePoint(new Point(0, 0), window);
            var wantX = origin.X;
            // The preferred spot is 4 units under the target's left edge, in window coordinates.
            var wantY = origin.Y + targetSize.Height + 4;
            var maxX = Math.Max(0, window.ActualWidth - popupSize.Width);
            var maxY = Math.Max(0, window.ActualHeight - popupSize.Height);
            // Clamps into the window: in an 800×600 window, a 200×50 popup wanted at (700, 124) is
            // moved to (600, 124), giving an offset of (-100, 24) from a target at (700, 100).
            var inX = Math.Min(Math.Max(wantX, 0), maxX);
            var inY = Math.Min(Math.Max(wantY, 0), maxY);
            return new[]
            {
                // 放置点是相对 target 左上角的偏移，所以要转回 target 局部坐标系里的差值。
                new CustomPopupPlacement(
                    new Point(inX - origin.X, inY - origin.Y),
                    PopupPrimaryAxis.Horizontal)
            };
        }

        private static TextBlock TooltipLine(string text, double fontSize, FontWeight weight, string brushKey, double topMargin)
        {
            // Line height is the font size plus 4, and the foreground follows the named brush
            // through a resource reference.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = weight,
                LineHeight = fontSize + 4,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, topMargin, 0, 0)
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return tb;
        }

        /// <summary>把目录里的 "0.8" 等倍率值规范化成 "0.80x 倍率"。</summary>
        private static string FormatSpeed(string priceLabel)
        {
            // "0.8" and "0.8x" both become "0.80x 倍率". Empty input gives an empty string, and text
            // that does not parse with the invariant culture, such as "0,8", is returned trimmed
            // but unchanged.
            var raw = (priceLabel ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return string.Empty;
            }
            var numeric = raw.EndsWith("x", StringComparison.OrdinalIgnoreCase) ? raw.Substring(0, raw.Length - 1).Trim() : raw;
            double value;
            if (!double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return raw;
            }
            return value.ToString("0.00", CultureInfo.InvariantCulture) + "x 倍率";
        }

        /// <summary>WorkBuddy 槽位不提供上下文 / 思考等级的选择，卡片上只读展示模型的上限。</summary>
        private bool UsesModelPickers()
        {
            return !IsWorkBuddySlot(_activeSlot);
        }

        private static bool IsWorkBuddySlot(ModelSelectionSlot slot)
        {
            // A null slot counts as not WorkBuddy, and the key match is case-sensitive.
            return slot != null && string.Equals(slot.Key, "workbuddy", StringComparison.Ordinal);
        }

        private StackPanel BuildContextCapField(ModelInfo model)
        {
            // A context limit that formats to an empty label is shown as "未标注".
            var label = FormatTokenLabel(model.MaxContextTokens);
            return BuildReadonlyField("上下文上限", string.IsNullOrEmpty(label) ? "未标注" : label);
        }

        private StackPanel BuildReasoningCapField(ModelInfo model)
        {
            // Reports no support when the model lacks the reasoning flag or has no options;
            // otherwise it lists every option's label joined with " / ".
            if (!model.SupportsReasoning || model.ReasoningOptions == null || model.ReasoningOptions.Length == 0)
            {
                return BuildReadonlyField("支持思考等级", "不支持");
            }
            var labels = new List<string>(model.ReasoningOptions.Length);
            foreach (var level in model.ReasoningOptions)
            {
                labels.Add(ReasoningLabel(level));
            }
            return BuildReadonlyField("支持思考等级", string.Join(" / ", labels));
        }

        #endregion
    }
}
