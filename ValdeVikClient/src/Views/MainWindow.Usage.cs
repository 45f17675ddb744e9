/*
 * Drives the usage page of the main window, plus a few model-settings field builders and handlers.
 * A period change or refresh click calls RefreshUsageAsync, which fetches usage rows for the
 * chosen period and sums them into one UsageRecord per time slot in _chartDays. RenderSummary then
 * points _records at that same list, fills the summary cards and calls RenderChart, which draws
 * grid lines, stacked per-model quota bars, token curves and the top-model ranking. Until data for
 * the current period has loaded, empty placeholder slots and dash values are shown. Mouse handlers
 * map the pointer back to a slot index using the same slot width the chart is drawn with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValdeVik.Client.Services;

namespace ValdeVik.Client.Views
{
  public partial class MainWindow : Window
  {

    /// <summary>Tighter read-only field: grey label + value, no spinner buttons.</summary>
    private StackPanel BuildReadonlyField(string title, string value)
    {
      // Both text blocks share font size 11 and a fixed 14px block line height, so label and value
      // sit on the same baseline whatever the font metrics.
      return new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Children =
        {
          new TextBlock { Text = title, FontSize = 11, Foreground = _mutedBrush, LineHeight = 14, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, VerticalAlignment = VerticalAlignment.Center },
          new TextBlock { Text = value, FontSize = 11, Foreground = _textBrush, LineHeight = 14, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) },
        },
      };
    }

    /// <summary>Compact label + segmented chip group on one line.</summary>
    private StackPanel BuildModelField(string title, ModelInfo model, string group, string[] options, string current)
    {
      // Builds the label followed by a rounded frame that holds one chip-style RadioButton per
      // option, with the chip matching current pre-selected.
      StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
      row.Children.Add(new TextBlock
      {
        Text = title,
        FontSize = 11,
        Foreground = _mutedBrush,
        LineHeight = 14,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        VerticalAlignment = VerticalAlignment.Center,
      });
      StackPanel segment = new StackPanel { Orientation = Orientation.Horizontal };
      foreach (string option in options)
      {
        // The GroupName joins model.Id and group, so chips of different models or groups never
        // uncheck each other. IsChecked is set here, before the Checked handler is attached, so
        // the initial selection does not call SetModelOption.
        RadioButton radio = new RadioButton
        {
          Style = (Style)FindResource("ModelChipButton"),
          Content = option,
          GroupName = model.Id + "-" + group,
          IsChecked = option == current,
          VerticalAlignment = VerticalAlignment.Center,
        };
        // Each handler gets its own copy of the option string and reports that option when its
        // chip becomes checked.
        string captured = option;
        radio.Checked += (object s, RoutedEventArgs e) => { SetModelOption(model, group, captured); };
        segment.Children.Add(radio);
      }
      Border frame = new Border
      {
        Padding = new Thickness(2, 1, 2, 1),
        CornerRadius = new CornerRadius(6),
        Background = (Brush)FindResource("ModelChipBackgroundBrush"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0),
        Child = segment,
      };
      row.Children.Add(frame);
      return row;
    }

    /// <summary>
    /// A pending draft is committed only when dirty and before the integration refresh is awaited,
    /// so the refresh runs after the commit. The page switch and the success toast come only after
    /// the refresh finishes.
    /// </summary>
    private async void ModelSave_Click(object sender, RoutedEventArgs e)
    {
      if (ModelDraftDirty)
        CommitModelDraft();

      AgentSwitchUi agentSwitch = CurrentSwitch();
      await RefreshAgentIntegrationsAsync(agentSwitch);
      ShowAgentPage(-1);
      Notify(ToastKind.Success, "已保存当前模型设置");
    }

    private async void ModelRefresh_Click(object sender, RoutedEventArgs e)
    {
      // Returns early while the button is disabled, so a cooldown is only started, and the catalog
      // only reloaded, from an enabled state.
      if (!BtnModelRefresh.IsEnabled) return;
      StartButtonCooldown(BtnModelRefresh, BtnModelRefreshText, RefreshCooldownSeconds, "s", null);
      await LoadModelCatalogAsync(announce: true);
    }

    /// <summary>
    /// Always at least two digits, in invariant culture: 7 gives "07", 123 stays "123".
    /// </summary>
    private static string Pad2(int value)
    {
      return value.ToString("00", CultureInfo.InvariantCulture);
    }

    private void Period_Checked(object sender, RoutedEventArgs e)
    {
      // Ignores Checked events raised before _ready is set.
      if (!_ready)
        return;
      RadioButton checkedRadio = (RadioButton)sender;
      // PeriodToday maps to "today", Period7 to "7", and any other radio to "30".
      string period = checkedRadio == PeriodToday ? "today" : (checkedRadio == Period7 ? "7" : "30");
      if (_period == period)
        return;
      _period = period;
      // Swaps in empty slots for the new period at once. RenderSummary then shows dashes, because
      // _usageLoadedPeriod no longer matches _period.
      _chartDays.Clear();
      _chartDays.AddRange(CreateEmptyUsageSlots(_period, DateTime.UtcNow));
      RenderSummary();
      // Not awaited. If a load is already running, this call returns at once, and that load's
      // finally block starts a fetch for the new period.
      RefreshUsageAsync(userInitiated: false);
    }

    /// <summary>
    /// One record per slot, with only the bucket label and full date copied. HasData is not set
    /// here, so the placeholders add nothing to totals or bars.
    /// </summary>
    private static List<UsageRecord> CreateEmptyUsageSlots(string period, DateTime nowUtc)
    {
      List<UsagePeriodSlot> slots = UsageClient.BuildPeriodSlots(period, nowUtc);
      List<UsageRecord> records = new List<UsageRecord>(slots.Count);
      foreach (UsagePeriodSlot slot in slots)
        records.Add(new UsageRecord { DateLabel = slot.BucketLabel, FullDate = slot.FullDate });
      return records;
    }

    /// <summary>
    /// Single-flight loader guarded by _usageLoading. The period and the request time are captured
    /// once, so the request path, the chart slots and the staleness checks all use the same values.
    /// </summary>
    private async Task RefreshUsageAsync(bool userInitiated)
    {
      // A second call while a load is running is dropped rather than queued. Any follow-up fetch
      // is handled in the finally block.
      if (_usageLoading)
        return;
      _usageLoading = true;
      string requestedPeriod = _period;
      DateTime requestedAtUtc = DateTime.UtcNow;
      // Clear stale data immediately on tab switch so charts never show the previous period.
      if (!_usageLoaded || _usageLoadedPeriod != requestedPeriod)
      {
        _chartDays.Clear();
        _chartDays.AddRange(CreateEmptyUsageSlots(requestedPeriod, requestedAtUtc));
        RenderSummary();
      }
      try
      {
        // created_at 按请求时刻（UTC）挡掉其它时区前缀误吸入的未来数据。
        ApiResponse response = await ApiClient.GetAsync(UsageClient.BuildPath(requestedPeriod, requestedAtUtc), AccountSession.AccessToken);
        // On failure the toast is shown and nothing is replaced. Data already loaded for this same
        // period stays on screen, and the finally block still resets the flag and re-renders.
        if (!response.Ok)
        {
          // An unreachable server gets the network message. Otherwise the server's error message
          // is used, or a generic fallback when that is null.
          string reason = response.IsUnreachable ? "网络异常，无法读取用量。" : (response.ErrorMessage ?? "读取用量失败，请稍后重试。");
          Notify(ToastKind.Error, reason);
          return;
        }
        // 解析失败（格式异常）不写缓存、不渲染，避免把服务端返回的伪数据当作真实用量展示。
        UsageData usage;
        try
        {
          // A FormatException from parsing becomes an error toast, and its message is shown as-is.
          usage = UsageClient.Parse(response);
        }
        catch (FormatException ex)
        {
          Notify(ToastKind.Error, ex.Message);
          return;
        }
        // Build chart slots from fetched rows (not from _chartDays) so period and buckets always match the request.
        List<UsagePeriodSlot> chartSlots = UsageClient.BuildChartSlots(requestedPeriod, requestedAtUtc, usage.Rows);
        // Sums every row in a slot into one record. Quota is also kept per ModelName, so the
        // stacked bars and the top-model list can split it by model.
        List<UsageRecord> rebuilt = new List<UsageRecord>(chartSlots.Count);
        foreach (UsagePeriodSlot slot in chartSlots)
        {
          UsageRecord record = new UsageRecord { DateLabel = slot.BucketLabel, FullDate = slot.FullDate, HasData = slot.HasData };
          foreach (UsageRow row in slot.Rows)
          {
            record.Requests += row.RequestCount;
            record.InputTokens += row.InputTokens;
            record.CacheHits += row.CacheTokens;
            record.OutputTokens += row.OutputTokens;
            long modelQuota;
            // TryGetValue leaves modelQuota at 0 for a model not seen yet in this slot. Two rows
            // for the same model with quota 300 and 200 give 500.
            record.ModelQuota.TryGetValue(row.ModelName, out modelQuota);
            record.ModelQuota[row.ModelName] = modelQuota + row.QuotaConsumed;
          }
          rebuilt.Add(record);
        }
        // Ignore stale responses if the user switched tabs while this request was in flight.
        if (requestedPeriod != _period)
          return;
        // _records refers to this same list after RenderSummary, so clearing and refilling it
        // changes what the chart and the hover code read.
        _chartDays.Clear();
        _chartDays.AddRange(rebuilt);
        // Only a positive QuotaPerPoint replaces the stored one; otherwise the previous rate is
        // kept.
        if (usage.QuotaPerPoint > 0)
          _quotaPerPoint = usage.QuotaPerPoint;
        RebuildUsageChart();
        // The period is marked as loaded before RenderSummary runs, so the cards show real totals
        // instead of dashes.
        _usageLoaded = true;
        _usageLoadedPeriod = requestedPeriod;
        if (userInitiated)
          Notify(ToastKind.Success, "用量信息已更新");
        RenderSummary();
      }
      finally
      {
        // Runs on success, failure and stale returns alike. Example: a fetch for "7" is in flight
        // when the user picks "30"; the "7" response is discarded above, and this block starts the
        // fetch for "30".
        _usageLoading = false;
        RenderSummary();
        if (requestedPeriod != _period && _usageLoadedPeriod != _period)
          RefreshUsageAsync(userInitiated: false);
      }
    }

    /// <summary>
    /// Clears the hover state first, because the records it indexes may have changed.
    /// </summary>
    private void RenderSummary()
    {
      ClearChartHover();
      _records = _chartDays;
      // No data yet for the current period: all three cards show "—" and the chart still renders
      // the empty slots.
      if (!_usageLoaded || _usageLoadedPeriod != _period)
      {
        UsageTotal.Text = UsageRequests.Text = UsageTokens.Text = "—";
        UsageTokens.ToolTip = "尚未取得真实用量数据";
        FitSummaryValues();
        RenderChart();
        return;
      }
      long totalRequests = 0L;
      long totalTokens = 0L;
      long totalQuota = 0L;
      // Only slots with HasData count. Tokens add non-cached input, cache and output; quota adds
      // every model's share.
      foreach (UsageRecord day in _records)
      {
        if (!day.HasData)
          continue;
        totalRequests += day.Requests;
        totalTokens += day.InputTokens + day.CacheHits + day.OutputTokens;
        foreach (long modelValue in day.ModelQuota.Values)
          totalQuota += modelValue;
      }
      UsageTotal.Text = FormatUsage(totalQuota);
      UsageRequests.Text = FormatRequests(totalRequests);
      UsageTokens.Text = FormatTokens(totalTokens);
      // The tooltip always carries the exact count, e.g. 123456789 gives "123,456,789 tokens".
      UsageTokens.ToolTip = totalTokens.ToString("#,##0", CultureInfo.InvariantCulture) + " tokens（非缓存输入 + 缓存 + 输出）";
      FitSummaryValues();
      RenderChart();
    }

    private static string FormatTokens(long value)
    {
      // Below 100,000,000 the full number is shown with separators. From there it switches to 亿,
      // so 300000000 gives "3亿" and 250000000 gives "2.50亿".
      if (value < 100000000L) return value.ToString("#,##0", CultureInfo.InvariantCulture);
      return FormatScaled(value, 100000000L, "亿");
    }

    /// <summary>Requests: thousand separators below 万; compact 万/亿 above.</summary>
    private static string FormatRequests(long value)
    {
      // Examples: 9999 gives "9,999", 12345 gives "1.23万", and 100000000 gives "1亿".
      if (value < 10000L) return value.ToString("#,##0", CultureInfo.InvariantCulture);
      if (value >= 100000000L) return FormatScaled(value, 100000000L, "亿");
      return FormatScaled(value, 10000L, "万");
    }

    private static string FormatScaled(long value, long unit, string suffix)
    {
      // Rounds to two decimals and strips only an exact ".00" suffix, so 1.5 stays "1.50" while
      // 3.0 becomes "3".
      string text = ((double)value / unit).ToString("F2", CultureInfo.InvariantCulture);
      if (text.EndsWith(".00", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 3);
      return text + suffix;
    }

    private string FormatMoney(long quota)
    {
      // Falls back to DefaultQuotaPerPoint when no positive rate is known, so the division never
      // uses zero. For example, quota 1000 at a rate of 500 passes 2.0 to FormatYuan.
      long per = _quotaPerPoint > 0 ? _quotaPerPoint : UsageClient.DefaultQuotaPerPoint;
      return PointsMoney.FormatYuan((double)quota / per);
    }

    /// <summary>消耗行标题：与「实付积分」切换一致（1元 = 1 积分口径）。</summary>
    private string SpendLabel
    {
      get { return _balanceShowMoney ? "消费" : "积分消费"; }
    }

    private void ApplyUsageLabels()
    {
      // The card title and the chart legend get the same text, so both follow the money/points
      // toggle together.
      UsageTotalLabel.Text = SpendLabel;
      UsageLegendSpend.Text = SpendLabel;
    }

    /// <summary>实付积分视图：1积分 = 1元，与购买金额对账（非扣费口径）。</summary>
    private string FormatUsage(long quota)
    {
      // _balanceShowMoney picks money formatting or points formatting for every quota figure on
      // the page, cards and top-model values alike.
      return _balanceShowMoney ? FormatMoney(quota) : FormatPointsValue(quota);
    }

    private string FormatPointsValue(long quota)
    {
      return UsageClient.FormatPoints(quota, _quotaPerPoint);
    }

    private static string FormatCountPlain(long value)
    {
      // No separators: 12345 gives "12345".
      return value.ToString("0", CultureInfo.InvariantCulture);
    }

    private static string FormatTokensPlain(long value)
    {
      // Same 亿 scaling as FormatTokens, but plain digits with no separators below 100,000,000.
      if (value >= 100000000L) return FormatScaled(value, 100000000L, "亿");
      return value.ToString("0", CultureInfo.InvariantCulture);
    }

    private string DisplayModelName(string modelName)
    {
      // Null or empty names come back unchanged. Otherwise the first model whose RouteName matches
      // by ordinal comparison supplies its Name. The raw name is returned when there is no match
      // or the matched Name is empty.
      if (string.IsNullOrEmpty(modelName)) return modelName;
      foreach (ModelInfo model in _models)
        if (string.Equals(model.RouteName, modelName, StringComparison.Ordinal))
          return string.IsNullOrEmpty(model.Name) ? modelName : model.Name;
      return modelName;
    }

    private void FitSummaryValues()
    {
      FitCardValue(UsageTotal);
      FitCardValue(UsageRequests);
      FitCardValue(UsageTokens);
    }

    /// <summary>
    /// Expects the card to be the grandparent of the value text. The text is measured at 26px and
    /// the font is scaled down to fit, never below 13. Example: card 200 wide gives 184 available;
    /// text 250 wide gives 26*182/250 = 18.93, floored to 18.9. Before layout, ActualWidth is 0 and
    /// the font is left unchanged.
    /// </summary>
    private void FitCardValue(TextBlock target)
    {
      if (target == null) return;
      string text = target.Text;
      if (string.IsNullOrEmpty(text)) return;
      FrameworkElement border = VisualTreeHelper.GetParent(target) as FrameworkElement;
      FrameworkElement card = border == null ? null : VisualTreeHelper.GetParent(border) as FrameworkElement;
      if (card == null || card.ActualWidth <= 0) return;
      double available = card.ActualWidth - 14 - 2;
      if (available <= 2) return;
      Typeface typeface = new Typeface(target.FontFamily, target.FontStyle, target.FontWeight, target.FontStretch);
      // Measured with the window's DPI scale, so the computed width matches what will actually
      // render.
      FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 26, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
      double textWidth = formatted.Width;
      if (textWidth <= 0) return;
      double size = Math.Min(26, 26 * (available - 2) / textWidth);
      target.FontSize = Math.Max(13, Math.Floor(size * 10) / 10);
    }

    private async void UsageRefresh_Click(object sender, RoutedEventArgs e)
    {
      // Same enabled-state guard as the model refresh button. Passing userInitiated makes a
      // successful load show a toast.
      if (!BtnUsageRefresh.IsEnabled) return;
      StartButtonCooldown(BtnUsageRefresh, BtnUsageRefreshText, UsageRefreshCooldownSeconds, string.Empty, BtnUsageRefreshIcon);
      await RefreshUsageAsync(userInitiated: true);
    }

    /// <summary>
    /// Rebuilds the whole chart on every call: the canvas and hover visuals are cleared, then the
    /// top-model list, grid, bars, curves and baseline are drawn in that order.
    /// </summary>
    private void RenderChart()
    {
      if (_records == null) return;
      ChartCanvas.Children.Clear();
      ChartOverlay.Visibility = Visibility.Visible;
      HoverBand.Visibility = Visibility.Collapsed;
      HoverLine.Visibility = Visibility.Collapsed;
      SetHoverPointVisible(false);
      ChartTooltip.Visibility = Visibility.Collapsed;

      // Runs before the n == 0 return, so the top-model list is refreshed even when there are no
      // slots.
      RenderTopModels();

      int n = _records.Count;
      if (n == 0) return;
      // Slot width in chart units. With 7 slots each is 43.8 wide. ChartPlot_MouseMove uses the
      // same 306.6, and the two must stay equal for hover to hit the right slot.
      double step = 306.6 / n;
      UsageAxisScale tokenAxis = UsageAxis.Nice(TokenMax(), ChartAxisSegments);
      UsageAxisScale quotaAxis = UsageAxis.Nice(ModelQuotaMax(), ChartAxisSegments);

      // Draws Intervals + 1 horizontal lines evenly over the 160-unit plot height, including the
      // top and bottom edges.
      for (int level = 0; level <= tokenAxis.Intervals; level++)
      {
        double y = ChartTop + (160.0 * level / tokenAxis.Intervals);
        ChartCanvas.Children.Add(new Line { X1 = ChartLeft, Y1 = y, X2 = ChartRight, Y2 = y, Stroke = _chartGridBrush, StrokeThickness = 1 });
      }

      // 模型消耗堆叠柱状图：每个模型一段，从 0（图表底部）向上堆叠；日期取该日全部模型之和。
      List<int> modelSeriesIndexes = new List<int>();
      // Series whose key starts with "model:" become stacked bars; all other series become curves.
      for (int seriesIndex = 0; seriesIndex < _series.Count; seriesIndex++)
        if (_series[seriesIndex].Key.StartsWith("model:", StringComparison.Ordinal))
          modelSeriesIndexes.Add(seriesIndex);
      double totalWidth = ChartPlot.ActualWidth > 0 ? ChartPlot.ActualWidth : ChartWidth;
      // The value computed here acts as the gap between bars: the bar width is step minus it, at
      // least 1. With a plot 830 wide and step 43.8, the gap is 1 and each bar 42.8 wide.
      double barWidth = Math.Min(830.0 / totalWidth, Math.Max(0, step - 1));
      double renderedBarWidth = Math.Max(1, step - barWidth);
      for (int i = 0; i < n; i++)
      {
        UsageRecord record = _records[i];
        // Slots without data get no bars. Each positive model value is stacked upward from
        // ChartBottom, scaled against the quota axis top over 160 units.
        if (!record.HasData) continue;
        double barCenter = ChartLeft + step * (i + 0.5);
        double stackBottom = ChartBottom;
        foreach (int seriesIndex in modelSeriesIndexes)
        {
          double quotaValue = _series[seriesIndex].Value(record);
          if (quotaValue <= 0) continue;
          double height = (quotaValue / quotaAxis.Top) * 160.0;
          double stackTop = stackBottom - height;
          Rectangle bar = new Rectangle
          {
            Width = renderedBarWidth,
            Height = Math.Max(0, height),
            Fill = _series[seriesIndex].Brush,
            Opacity = 0.96,
          };
          Canvas.SetLeft(bar, barCenter - renderedBarWidth / 2);
          Canvas.SetTop(bar, stackTop);
          ChartCanvas.Children.Add(bar);
          stackBottom = stackTop;
        }
      }

      // Falls back to 1 when the axis top is 0, so an all-zero period does not divide by zero.
      // Each ratio is clamped to 0–1, keeping points inside the plot.
      double maxHeight = tokenAxis.Top > 0 ? tokenAxis.Top : 1;
      // Token 趋势曲线：每条非模型序列一条曲线，点位忠实连接真实值。
      foreach (ChartSeries series in _series)
      {
        if (series.Key.StartsWith("model:", StringComparison.Ordinal))
          continue;
        List<Point> points = new List<Point>(n);
        for (int i = 0; i < n; i++)
        {
          // Unlike the bars, the curves take a point for every slot, including slots without data.
          double value = series.Value(_records[i]);
          double ratio = Math.Min(1.0, Math.Max(0, value / maxHeight));
          points.Add(new Point(ChartLeft + step * (i + 0.5), ChartBottom - ratio * 160.0));
        }
        AddSeriesSegment(series, points);
      }
      // The baseline is added last, so it draws over the bottom edge of the bars.
      ChartCanvas.Children.Add(new Line { X1 = ChartLeft, Y1 = ChartBottom, X2 = ChartRight, Y2 = ChartBottom, Stroke = _chartAxisBrush, StrokeThickness = 1 });
    }

    /// <summary>Top 5 models in the selected period, ranked by consumed points (quota / quota_per_point).</summary>
    private List<TopModelRow> TopModelRows()
    {
      // Sums each model's quota over the slots that have data, keyed by ordinal name. Only
      // positive totals are ranked.
      Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.Ordinal);
      if (_records != null)
        foreach (UsageRecord day in _records)
        {
          if (!day.HasData) continue;
          foreach (KeyValuePair<string, long> entry in day.ModelQuota)
          {
            long current;
            totals.TryGetValue(entry.Key, out current);
            totals[entry.Key] = current + entry.Value;
          }
        }
      long quotaPerPoint = _quotaPerPoint > 0 ? _quotaPerPoint : UsageClient.DefaultQuotaPerPoint;
      List<TopModelRow> rows = new List<TopModelRow>(totals.Count);
      foreach (KeyValuePair<string, long> entry in totals)
        if (entry.Value > 0)
          rows.Add(new TopModelRow { ModelName = entry.Key, Quota = entry.Value, Points = (double)entry.Value / quotaPerPoint });
      // Highest points first, ties broken by ordinal name: "a" and "b" both at 600 rank "a" first.
      // The list is then cut to TopModelLimit.
      rows.Sort((a, b) =>
      {
        int byPoints = b.Points.CompareTo(a.Points);
        return byPoints != 0 ? byPoints : string.CompareOrdinal(a.ModelName, b.ModelName);
      });
      if (rows.Count > TopModelLimit) rows.RemoveRange(TopModelLimit, rows.Count - TopModelLimit);
      return rows;
    }

    private void RenderTopModels()
    {
      if (TopModelsRows == null) return;
      // Removes only the visuals this code added, tracked in _topModelVisuals, so children of
      // TopModelsRows not added here remain.
      foreach (UIElement child in _topModelVisuals) TopModelsRows.Children.Remove(child);
      _topModelVisuals.Clear();
      TopModelsGridLines.Children.Clear();

      List<TopModelRow> rows = TopModelRows();
      TopModelsEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      // At least one star row is kept, so the empty message and the grid lines still have a row to
      // span. With no models the height returns to auto and the grid stretches.
      int displayRows = Math.Max(1, rows.Count);
      TopModelsRows.Height = rows.Count == 0 ? double.NaN : displayRows * TopModelRowHeight;
      TopModelsRows.VerticalAlignment = rows.Count == 0 ? VerticalAlignment.Stretch : VerticalAlignment.Top;
      TopModelsRows.RowDefinitions.Clear();
      for (int row = 0; row < displayRows; row++)
        TopModelsRows.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      Grid.SetRowSpan(TopModelsGridLines, displayRows);
      Grid.SetRowSpan(TopModelsEmpty, displayRows);
      if (rows.Count == 0) return;

      // rows[0] has the most points after sorting, so it sets the axis maximum.
      UsageAxisScale axis = UsageAxis.Nice(rows[0].Points, TopModelAxisSegments);
      double width = TopModelsGridLines.ActualWidth;
      for (int i = 0; i < rows.Count; i++)
        AddTopModelRow(rows[i], i, axis);
      // The row bars do not need the measured width, so they are added before this return. Only
      // the grid lines do.
      if (width <= 0) return;

      double gridHeight = TopModelsGridLines.ActualHeight;
      for (int level = 1; level < axis.Intervals; level++)
      {
        // Interior levels only; the +0.5 after rounding centres the 1px line on a pixel.
        double x = Math.Round(width * (axis.Step * level / axis.Top)) + 0.5;
        TopModelsGridLines.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = gridHeight, Stroke = _chartGridBrush, StrokeThickness = 1 });
      }
    }

    private void AddTopModelRow(TopModelRow row, int index, UsageAxisScale axis)
    {
      // Capped at 1. Example: 30 points on an axis topped at 40 gives star columns of 0.75 and
      // 0.25.
      double percent = Math.Min(1, row.Points / axis.Top);
      string displayName = DisplayModelName(row.ModelName);
      TextBlock name = new TextBlock
      {
        Text = displayName,
        FontSize = 11,
        LineHeight = 16,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0),
        Foreground = _topModelNameBrush,
        ToolTip = displayName,
      };
      // Name in column 0, bar track in column 1, value in column 2. The first row's value is drawn
      // semi-bold in white.
      Grid.SetRow(name, index);
      Grid.SetColumn(name, 0);

      Grid track = new Grid { Height = TopModelBarHeight, VerticalAlignment = VerticalAlignment.Center };
      track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(percent, GridUnitType.Star) });
      track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - percent, GridUnitType.Star) });
      Border fill = new Border { CornerRadius = new CornerRadius(2), Background = ModelBrush(row.ModelName) };
      Grid.SetColumn(fill, 0);
      track.Children.Add(fill);
      Grid.SetRow(track, index);
      Grid.SetColumn(track, 1);

      TextBlock value = new TextBlock
      {
        Text = FormatUsage(row.Quota),
        FontSize = 11,
        LineHeight = 16,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontWeight = index == 0 ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = index == 0 ? _whiteBrush : _mutedBrush,
      };
      Grid.SetRow(value, index);
      Grid.SetColumn(value, 2);

      // Each child is also recorded in _topModelVisuals so the next RenderTopModels can remove
      // exactly these.
      foreach (UIElement child in new UIElement[] { name, track, value })
      {
        TopModelsRows.Children.Add(child);
        _topModelVisuals.Add(child);
      }
    }

    /// <summary>趋势曲线：只有 1 点时退化为小圆点；≥2 点画实线，设置 Dash 时画虚线。</summary>
    private void AddSeriesSegment(ChartSeries series, List<Point> points)
    {
      // A single point becomes a 6px dot centred on it. An empty list draws nothing.
      if (points.Count == 1)
      {
        // 孤立点：小实心圆点（忠实显示，不丢弃、不强行连接）
        Ellipse dot = new Ellipse { Width = 6, Height = 6, Fill = series.Brush, Opacity = 0.95 };
        Canvas.SetLeft(dot, points[0].X - dot.Width / 2);
        Canvas.SetTop(dot, points[0].Y - dot.Height / 2);
        ChartCanvas.Children.Add(dot);
        return;
      }
      if (points.Count < 2) return;

      Geometry geometry = Geometry.Parse(SmoothPath(points));
      DoubleCollection dash = string.IsNullOrEmpty(series.Dash) ? null : ParseDashArray(series.Dash);
      // With a dash pattern, a solid path in _dashGapBrush is laid underneath, so the gaps of the
      // dashed curve show that brush instead of whatever lies beneath.
      if (dash != null)
      {
        ChartCanvas.Children.Add(new Path
        {
          Data = geometry,
          Stroke = _dashGapBrush,
          StrokeThickness = ChartLineThickness,
          StrokeStartLineCap = PenLineCap.Round,
          StrokeEndLineCap = PenLineCap.Round,
          StrokeLineJoin = PenLineJoin.Round,
        });
      }
      Path curve = new Path
      {
        Data = geometry,
        Stroke = series.Brush,
        StrokeThickness = ChartLineThickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Opacity = 0.95,
      };
      if (dash != null) curve.StrokeDashArray = dash;
      ChartCanvas.Children.Add(curve);
    }

    /// <summary>
    /// Splits on spaces, parses each part in invariant culture and keeps only positive numbers. "4
    /// x 0 2" gives {4, 2}; input with no valid part falls back to {2, 1.5}.
    /// </summary>
    private static DoubleCollection ParseDashArray(string dash)
    {
      DoubleCollection result = new DoubleCollection();
      string[] parts = dash.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string part in parts)
      {
        double value;
        if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0)
          result.Add(value);
      }
      if (result.Count <= 0) return new DoubleCollection { 2, 1.5 };
      return result;
    }

    /// <summary>
    /// Takes the largest single input, cache or output value, not their sum, because the curves are
    /// scaled against this.
    /// </summary>
    private double TokenMax()
    {
      double max = 0;
      if (_records == null) return max;
      foreach (UsageRecord record in _records)
      {
        if (!record.HasData) continue;
        max = Math.Max(max, record.InputTokens);
        max = Math.Max(max, record.CacheHits);
        max = Math.Max(max, record.OutputTokens);
      }
      return max;
    }

    /// <summary>模型消耗柱状图的单日最大额度（该日全部模型之和）。</summary>
    private double ModelQuotaMax()
    {
      // Sums all models for each slot and keeps the largest sum, because the bars stack.
      double max = 0;
      if (_records == null) return max;
      foreach (UsageRecord record in _records)
      {
        if (!record.HasData) continue;
        double sum = 0;
        foreach (long quotaValue in record.ModelQuota.Values)
          sum += quotaValue;
        if (sum > max) max = sum;
      }
      return max;
    }

    /// <summary>
    /// Returns the same token axis top that RenderChart scales the curves against.
    /// </summary>
    private double TokenAxisTop() { return UsageAxis.Nice(TokenMax(), ChartAxisSegments).Top; }

    private static double ClampBetween(double value, double a, double b)
    {
      // The bounds may come in either order: (5, 10, 2) gives 5, and (12, 10, 2) gives 10.
      return Math.Min(Math.Max(value, Math.Min(a, b)), Math.Max(a, b));
    }

    /// <summary>
    /// Joins the points with cubic Béziers whose control points follow the Catmull-Rom rule
    /// (neighbour difference / 6), reusing the end points at each edge. Each control Y is clamped
    /// between its segment's two Y values, so the curve never bulges past its data points. Numbers
    /// are written in invariant culture for Geometry.Parse.
    /// </summary>
    private static string SmoothPath(List<Point> points)
    {
      if (points.Count < 2) return string.Empty;
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(CultureInfo.InvariantCulture, "M {0:F2},{1:F2}", points[0].X, points[0].Y);
      for (int i = 0; i < points.Count - 1; i++)
      {
        Point p0 = points[Math.Max(0, i - 1)];
        Point p1 = points[i];
        Point p2 = points[i + 1];
        Point p3 = points[Math.Min(points.Count - 1, i + 2)];
        double c1x = p1.X + (p2.X - p0.X) / 6.0;
        double c1y = ClampBetween(p1.Y + (p2.Y - p0.Y) / 6.0, p1.Y, p2.Y);
        double c2x = p2.X - (p3.X - p1.X) / 6.0;
        double c2y = ClampBetween(p2.Y - (p3.Y - p1.Y) / 6.0, p1.Y, p2.Y);
        sb.AppendFormat(CultureInfo.InvariantCulture, " C {0:F2},{1:F2} {2:F2},{3:F2} {4:F2},{5:F2}", c1x, c1y, c2x, c2y, p2.X, p2.Y);
      }
      return sb.ToString();
    }

    private void ChartPlot_MouseMove(object sender, MouseEventArgs e)
    {
      if (_records == null || _records.Count == 0) return;
      double actualWidth = ChartPlot.ActualWidth;
      double actualHeight = ChartPlot.ActualHeight;
      if (actualWidth <= 0 || actualHeight <= 0) return;
      Point pos = e.GetPosition(ChartPlot);
      double scale = actualWidth / ChartWidth;
      double step = 306.6 / _records.Count;
      // Converts the pointer X to chart units by dividing by the plot's scale, then finds the slot
      // with the same 306.6 / n width RenderChart uses. With 7 slots, an offset of 100 past
      // ChartLeft gives floor(2.28) = 2. Positions outside the plot clamp to the first or last
      // slot.
      int index = (int)Math.Floor((pos.X / scale - ChartLeft) / step);
      index = Math.Max(0, Math.Min(_records.Count - 1, index));
      SetChartHover(index);
      ShowTooltip(index, pos);
    }

    private void ChartPlot_MouseLeave(object sender, MouseEventArgs e)
    {
      // Leaving the plot removes the hover marks, so none remain for a slot the pointer has left.
      ClearChartHover();
    }
  }
}
