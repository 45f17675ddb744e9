/*
 * Runs the recharge panel of the main window. It shows plan cards in points or money, creates a
 * payment order through the API, shows its QR code and watches it with a one-second timer until it
 * is paid, closed or expired, and pages through the recharge history. The current order lives in
 * _currentOrder, and each reply is applied only while it still matches that order. Creating an
 * order goes StartPayAsync, then RenderCurrentOrder, then StartOrderWatch. On each tick the watch
 * calls the server check endpoint every RechargeCheckSeconds ticks and polls the order with a GET
 * every RechargePollSeconds ticks. History rows are fetched page by page by cursor into
 * _rechargeRecords and added to the list in batches as the user scrolls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ValdeVik.Client.Services;
using ValdeVik.Client.Services.AgentIntegration;

namespace ValdeVik.Client.Views {
public partial class MainWindow : Window {

    /// <summary>
    /// Rewrites one plan card's total and breakdown in the current unit, and does nothing if the
    /// card has no total block. In money mode the bonus is the rounded-up yuan of the total minus
    /// the rounded-up yuan of the base. The two parts shown therefore add up to the rounded total,
    /// instead of the bonus being rounded on its own.
    /// </summary>
    private void ApplyPlanCardText(PlanCardRefs refs, RechargePlan plan) {
      if (refs == null || plan == null || refs.Total == null) {
        return;
      }
      // Clearing first makes repeated unit switches replace the inlines instead of adding more.
      refs.Total.Inlines.Clear();
      if (_balanceShowMoney) {
        refs.Total.Inlines.Add(new Run(PointsMoney.FormatYuanCeil(plan.TotalPoints)));
        refs.Total.Inlines.Add(new Run(" 元") { FontSize = 16, FontWeight = FontWeights.Normal });
      } else {
        refs.Total.Inlines.Add(new Run(plan.TotalPoints.ToString(CultureInfo.InvariantCulture)));
        refs.Total.Inlines.Add(new Run(" 积分") { FontSize = 16, FontWeight = FontWeights.Normal });
      }
      if (refs.Breakdown != null) {
        if (_balanceShowMoney) {
          var baseYuan = PointsMoney.ToYuanCeil(plan.BasePoints);
          var bonusYuan = PointsMoney.ToYuanCeil(plan.TotalPoints) - baseYuan;
          refs.Breakdown.Text = "(" + baseYuan.ToString("0.0", CultureInfo.InvariantCulture) + "+赠送" + bonusYuan.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        } else {
          refs.Breakdown.Text = "(" + plan.BasePoints.ToString(CultureInfo.InvariantCulture) + "+赠送" + plan.BonusPoints.ToString(CultureInfo.InvariantCulture) + ")";
        }
      }
    }

    /// <summary>
    /// Money mode rounds up through PointsMoney, so a part-point value never shows as less than it
    /// is.
    /// </summary>
    private string FormatCredit(int points) {
      if (!_balanceShowMoney) {
        return points.ToString(CultureInfo.InvariantCulture) + " 积分";
      }
      return PointsMoney.FormatYuanCeil(points) + " 元";
    }

    /// <summary>
    /// Relabels the whole panel after the unit toggles: the title, the subtitle, each card tagged
    /// with a RechargePlan, the meta line of an open order and the history rows already shown.
    /// </summary>
    private void ApplyRechargeUnit() {
      RechargeTitle.Text = _balanceShowMoney ? "余额充值" : "积分充值";
      RechargeSubtitle.Text = _balanceShowMoney
        ? "充值余额与赠送余额均永久有效、不限时使用！"
        : "充值积分与赠送积分均永久有效、不限时使用！";
      foreach (var refs in _planCards) {
        var plan = refs == null || refs.Card == null ? null : refs.Card.Tag as RechargePlan;
        if (plan != null) {
          ApplyPlanCardText(refs, plan);
        }
      }
      if (_currentOrder != null) {
        QrMeta.Text = ChannelLabel(_currentOrder.Channel) + " · ¥" + _currentOrder.AmountCNY +
          " · " + FormatCredit(_currentOrder.TotalPoints);
      }
      RefreshRechargeRecords();
    }

    /// <summary>
    /// Rebuilds only the rows already shown, so their credit column picks up the new unit. If 25
    /// were marked rendered but only 20 records exist, count is 20. It does nothing when the list
    /// is empty.
    /// </summary>
    private void RefreshRechargeRecords() {
      var count = Math.Min(_rechargeRendered, _rechargeRecords.Count);
      if (count > 0 && RechargeList.Children.Count != 0) {
        RechargeList.Children.Clear();
        for (var i = 0; i < count; i++) {
          RechargeList.Children.Add(BuildRechargeRow(_rechargeRecords[i], i > 0));
        }
        _rechargeRendered = count;
      }
    }

    /// <summary>
    /// Only the empty case clears _selectedPlan here. Otherwise the plan follows from checking the
    /// first card, which Plan_Checked turns into _selectedPlan.
    /// </summary>
    private void SelectDefaultPlan() {
      if (_planCards.Count == 0) {
        _selectedPlan = null;
        return;
      }
      _planCards[0].Card.IsChecked = true;
      PaintPlanCards();
    }

    /// <summary>
    /// The card's Tag carries its RechargePlan. A sender that is not a RadioButton is ignored.
    /// </summary>
    private void Plan_Checked(object sender, RoutedEventArgs e) {
      var card = sender as RadioButton;
      if (card != null) {
        _selectedPlan = card.Tag as RechargePlan;
        PaintPlanCards();
      }
    }

    /// <summary>
    /// The checked card gets the success text brush and the others the normal brushes. Total and
    /// Amount are used without a null check, but Breakdown is checked.
    /// </summary>
    private void PaintPlanCards() {
      var accentText = (Brush)FindResource("SuccessTextBrush");
      foreach (var refs in _planCards) {
        var isChecked = refs.Card.IsChecked == true;
        refs.Total.Foreground = isChecked ? accentText : _textBrush;
        refs.Amount.Foreground = isChecked ? accentText : _textBrush;
        if (refs.Breakdown != null) {
          refs.Breakdown.Foreground = isChecked ? accentText : _mutedBrush;
        }
      }
    }

    /// <summary>
    /// The returned task is not awaited. Overlapping clicks are filtered inside StartPayAsync by
    /// _orderBusy.
    /// </summary>
    private void PayAlipay_Click(object sender, RoutedEventArgs e) {
      StartPayAsync(ChannelAlipay);
    }

    private void PayWechat_Click(object sender, RoutedEventArgs e) {
      StartPayAsync(ChannelWechat);
    }

    /// <summary>
    /// Refuses to start when an order request is in flight, when no plan is chosen or when payment
    /// is not ready. The last two cases show a warning toast.
    /// </summary>
    private async Task StartPayAsync(string channel) {
      if (_orderBusy) {
        return;
      }
      if (_selectedPlan == null) {
        Notify(ToastKind.Warning, "请先选择充值套餐");
        return;
      }
      if (!_paymentReady) {
        Notify(ToastKind.Warning, "支付通道尚未配置，暂时无法充值");
        return;
      }
      // The attempt number is remembered so that, if _payAttempt has moved on by the time the
      // reply arrives, the stale reply is dropped and does not touch the newer attempt's state.
      var attempt = ++_payAttempt;
      _orderBusy = true;
      BeginQrLoading(channel);
      try {
        var payload = new Dictionary<string, object> {
          { "amount_cny_fen", _selectedPlan.AmountCNYFen },
          { "channel", channel }
        };
        // Sends the amount in fen plus the channel. _orderIdempotencyKey goes with every request
        // until RetryPay_Click replaces it.
        var response = await ApiClient.PostAsync("/api/v1/recharges", payload, _orderIdempotencyKey, AccountSession.AccessToken);
        if (attempt != _payAttempt) {
          return;
        }
        // On failure the panel returns to plan selection with a message chosen by
        // PaymentFailureText.
        if (response == null || !response.Ok) {
          ShowRechargeStep("select");
          Notify(ToastKind.Error, PaymentFailureText(response));
          return;
        }
        var order = ParseOrder(ApiResponse.Object(ApiResponse.Value(response.Data, "order")));
        // An order without QR content counts as a failure, because there is nothing to scan.
        if (order == null || string.IsNullOrEmpty(order.QrContent)) {
          ShowRechargeStep("select");
          Notify(ToastKind.Error, "支付二维码获取失败，请稍后重试。");
          return;
        }
        _currentOrder = order;
        RenderCurrentOrder();
        StartOrderWatch();
      } finally {
        // Only the attempt that is still current releases the busy flag.
        if (attempt == _payAttempt) {
          _orderBusy = false;
        }
      }
    }

    /// <summary>
    /// Switches to the QR step before the server answers. It clears any earlier order and image and
    /// disables cancel, since there is no order id yet.
    /// </summary>
    private void BeginQrLoading(string channel) {
      _currentOrder = null;
      QrImage.Source = null;
      QrLoading.Visibility = Visibility.Visible;
      QrMeta.Text = ChannelLabel(channel) + " · ¥" + _selectedPlan.AmountCNY;
      QrTimer.Text = "正在创建订单…";
      BtnCancelOrder.IsEnabled = false;
      ShowRechargeStep("qr");
    }

    /// <summary>
    /// Relies on _currentOrder being set, which StartPayAsync does just before calling this.
    /// </summary>
    private void RenderCurrentOrder() {
      var order = _currentOrder;
      QrImage.Source = QrCodeRenderer.Render(order.QrContent, 8);
      QrLoading.Visibility = Visibility.Collapsed;
      BtnCancelOrder.IsEnabled = true;
      QrMeta.Text = ChannelLabel(order.Channel) + " · ¥" + order.AmountCNY +
        " · " + FormatCredit(order.TotalPoints);
      QrTimer.Text = "订单将在 " + RemainText(order) + " 后失效";
    }

    /// <summary>
    /// Any earlier watch timer is stopped and both counters reset, so a new order starts its
    /// cadence from zero.
    /// </summary>
    private void StartOrderWatch() {
      StopRechargeTimer();
      _orderTicks = 0;
      _orderChecks = 0;
      _rechargeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      // The DispatcherTimer keeps firing while a tick awaits. The _orderChecking and _orderPolling
      // flags stop a second request of the same kind from starting before the first ends.
      _rechargeTimer.Tick += async (s, e) =>
      {
        if (_currentOrder == null) {
          StopRechargeTimer();
          return;
        }
        // Ceiling means 0.2 seconds left counts as 1, so the order is marked expired only once the
        // deadline has passed on the local clock.
        var remain = (int)Math.Ceiling((_currentOrder.ExpiresAtUtc - DateTime.UtcNow).TotalSeconds);
        if (remain <= 0) {
          QrTimer.Text = "订单已过期";
          StopRechargeTimer();
          FailCopy.Text = "订单已超时关闭，未产生扣款。";
          ShowRechargeStep("fail");
          return;
        }
        QrTimer.Text = "订单将在 " + RemainText(_currentOrder) + " 后失效";
        _orderTicks++;
        _orderChecks++;
        // Every RechargeCheckSeconds ticks the order is checked on the server. Exceptions are
        // swallowed so that the timer keeps running.
        if (_orderChecks >= RechargeCheckSeconds && !_orderChecking) {
          _orderChecks = 0;
          _orderChecking = true;
          var settled = false;
          try {
            settled = await CheckOrderSilentlyAsync();
          } catch (Exception) {
          } finally {
            _orderChecking = false;
          }
          // A settled order (paid or closed) has already changed the step, so the poll below is
          // skipped.
          if (settled) {
            return;
          }
        }
        // The poll runs on ticks that are multiples of RechargePollSeconds. If that is 3, it runs
        // on ticks 3, 6, 9 and so on.
        if (_orderTicks % RechargePollSeconds == 0 && !_orderPolling) {
          _orderPolling = true;
          try {
            await PollCurrentOrderAsync();
          } catch (Exception) {
          } finally {
            _orderPolling = false;
          }
        }
      };
      _rechargeTimer.Start();
    }

    /// <summary>
    /// Takes a snapshot of _currentOrder before awaiting. Failed replies are ignored, and the
    /// result goes through ApplyOrderOutcome, which rejects it if the current order has changed in
    /// the meantime.
    /// </summary>
    private async Task PollCurrentOrderAsync() {
      var order = _currentOrder;
      if (order == null || string.IsNullOrEmpty(order.Id)) {
        return;
      }
      var response = await ApiClient.GetAsync("/api/v1/recharges/" + order.Id, AccountSession.AccessToken);
      if (response == null || !response.Ok) {
        return;
      }
      ApplyOrderOutcome(ParseOrder(ApiResponse.Object(ApiResponse.Value(response.Data, "order"))));
    }

    /// <summary>
    /// Asks the server to check the order and returns true only when ApplyOrderOutcome finds it
    /// paid or closed. Missing orders and failed replies give false.
    /// </summary>
    private async Task<bool> CheckOrderSilentlyAsync() {
      var order = _currentOrder;
      if (order == null || string.IsNullOrEmpty(order.Id)) {
        return false;
      }
      var response = await ApiClient.PostAsync("/api/v1/recharges/" + order.Id + "/check", new Dictionary<string, object>(), null, AccountSession.AccessToken);
      if (response == null || !response.Ok) {
        return false;
      }
      return ApplyOrderOutcome(ParseOrder(ApiResponse.Object(ApiResponse.Value(response.Data, "order"))));
    }

    /// <summary>
    /// Drops updates for any order other than the current one, such as a reply that arrives after a
    /// retry cleared _currentOrder. It returns true for the two final outcomes.
    /// </summary>
    private bool ApplyOrderOutcome(RechargeOrder updated) {
      if (updated == null || _currentOrder == null || _currentOrder.Id != updated.Id) {
        return false;
      }
      _currentOrder = updated;
      if (updated.Paid) {
        ApplyPaidResult(updated);
        return true;
      }
      if (updated.Closed) {
        StopRechargeTimer();
        // The wording depends on whether the server reports the order as canceled or as closed for
        // another reason.
        FailCopy.Text = updated.Status == OrderCanceled
          ? "订单已取消，未产生扣款。" : "订单已关闭，未产生扣款。";
        ShowRechargeStep("fail");
        return true;
      }
      return false;
    }

    /// <summary>
    /// A paid order whose status is not yet credited shows a "credit on its way" message and gets
    /// one more balance refresh five seconds later.
    /// </summary>
    private void ApplyPaidResult(RechargeOrder order) {
      StopRechargeTimer();
      var pendingCredit = order.Status != OrderCredited;
      var credit = FormatCredit(order.TotalPoints);
      OkCopy.Text = pendingCredit ? credit + "正在到账，稍后会自动更新余额。" : credit + "已到账。";
      ShowRechargeStep("ok");
      Notify(ToastKind.Success, "充值成功，" + credit + "已到账");
      RefreshBalance(false);
      if (pendingCredit) {
        DelayedBalanceRefresh();
      }
    }

    /// <summary>
    /// A one-shot timer that stops itself on its first tick, so it refreshes the balance exactly
    /// once.
    /// </summary>
    private void DelayedBalanceRefresh() {
      var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      timer.Tick += (s, e) =>
      {
        timer.Stop();
        RefreshBalance(false);
      };
      timer.Start();
    }

    /// <summary>
    /// Moves to the fail step at once, without waiting for the server. A cancel request is sent
    /// only for a pending order that has an id.
    /// </summary>
    private void CancelOrder_Click(object sender, RoutedEventArgs e) {
      var order = _currentOrder;
      if (order != null && order.Status == OrderPending && !string.IsNullOrEmpty(order.Id)) {
        CancelOrderAsync(order.Id);
      }
      FailCopy.Text = "订单已取消，未产生扣款。";
      ShowRechargeStep("fail");
    }

    /// <summary>
    /// Errors are ignored. The local status becomes canceled only if the same order is still
    /// current when the reply arrives.
    /// </summary>
    private async Task CancelOrderAsync(string orderId) {
      try {
        await ApiClient.PostAsync("/api/v1/recharges/" + orderId + "/cancel", new Dictionary<string, object>(), null, AccountSession.AccessToken);
        if (_currentOrder != null && _currentOrder.Id == orderId) {
          _currentOrder.Status = OrderCanceled;
        }
      } catch (Exception) {
      }
    }

    /// <summary>
    /// A new key means the next payment request is not sent with the previous order's key.
    /// </summary>
    private void RetryPay_Click(object sender, RoutedEventArgs e) {
      _orderIdempotencyKey = Guid.NewGuid().ToString("N");
      _currentOrder = null;
      ShowRechargeStep("select");
    }

    /// <summary>
    /// Formats the time left as minutes:seconds, never below zero. For example, 125.3 seconds
    /// rounds up to 126, which gives 2 minutes and a seconds part of 6.
    /// </summary>
    private string RemainText(RechargeOrder order) {
      var seconds = (int)Math.Ceiling((order.ExpiresAtUtc - DateTime.UtcNow).TotalSeconds);
      if (seconds < 0) {
        seconds = 0;
      }
      return (seconds / 60) + ":" + Pad2(seconds % 60);
    }

    /// <summary>
    /// Loads one page of history and guards against overlapping loads with _rechargeLoading. The
    /// cursor from the previous page is escaped into the query.
    /// </summary>
    private async Task LoadRechargeRecordsAsync() {
      if (_rechargeLoading) {
        return;
      }
      _rechargeLoading = true;
      SetRechargeMoreText("正在加载…");
      try {
        var path = "/api/v1/recharges?limit=" + RechargeBatchSize.ToString(CultureInfo.InvariantCulture) + "&status=" + RechargeRecordStatuses;
        if (!string.IsNullOrEmpty(_rechargeCursor)) {
          path += "&cursor=" + Uri.EscapeDataString(_rechargeCursor);
        }
        var response = await ApiClient.GetAsync(path, AccountSession.AccessToken);
        if (response == null || !response.Ok) {
          SetRechargeMoreText("充值记录加载失败，下拉重试");
          return;
        }
        // The first successful load clears whatever the list held before. Later pages append to
        // the same records.
        if (!_recordsLoaded) {
          RechargeList.Children.Clear();
          _rechargeRecords.Clear();
          _rechargeRendered = 0;
          _recordsLoaded = true;
        }
        // A missing array is treated as empty, and items without an id are skipped.
        foreach (var item in ApiResponse.Array(ApiResponse.Value(response.Data, "orders")) ?? new object[0]) {
          var order = ParseOrder(ApiResponse.Object(item));
          if (order != null) {
            _rechargeRecords.Add(order);
          }
        }
        // An empty next_cursor ends paging, since the scroll handler fetches only while a cursor
        // exists.
        _rechargeCursor = ApiResponse.Text(response.Data, "next_cursor");
        AppendRechargeBatch();
      } finally {
        _rechargeLoading = false;
      }
    }

    /// <summary>
    /// Called from other threads too, so it runs itself on the UI thread and blocks until that is
    /// done.
    /// </summary>
    private void SetRechargeMoreText(string text) {
      if (!Dispatcher.CheckAccess()) {
        Dispatcher.Invoke(new Action(() => SetRechargeMoreText(text)));
        return;
      }
      RechargeMore.Text = text;
    }

    /// <summary>
    /// Shows up to RechargeBatchSize more cached rows. With 45 records, 20 rendered and a batch of
    /// 20, it adds rows 20 to 39. The footer then reports no records, all shown, or more to load.
    /// </summary>
    private void AppendRechargeBatch() {
      var limit = Math.Min(_rechargeRecords.Count, _rechargeRendered + RechargeBatchSize);
      for (var i = _rechargeRendered; i < limit; i++) {
        RechargeList.Children.Add(BuildRechargeRow(_rechargeRecords[i], i > 0));
      }
      _rechargeRendered = limit;
      if (_rechargeRecords.Count == 0) {
        RechargeMore.Text = "暂无充值记录";
      } else if (_rechargeRendered >= _rechargeRecords.Count) {
        RechargeMore.Text = "已显示全部 " + _rechargeRecords.Count.ToString(CultureInfo.InvariantCulture) + " 条记录";
      } else {
        RechargeMore.Text = "向下滚动加载更多";
      }
    }

    /// <summary>
    /// Builds a fixed-height row with fixed columns for time, channel, price and status, a star
    /// column for the credit, and narrow spacers between them. Rows after the first get a top
    /// divider.
    /// </summary>
    private UIElement BuildRechargeRow(RechargeOrder order, bool divider) {
      var grid = new Grid { Height = 34, Margin = new Thickness(9, 0, 9, 0) };
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
      var time = order.CreatedAtUtc.ToLocalTime();
      // Dates in the current year show month, day and time. Older ones show the full date only.
      var timeText = time.Year == DateTime.Now.Year
        ? (Pad2(time.Month) + "-" + Pad2(time.Day) + " " + Pad2(time.Hour) + ":" + Pad2(time.Minute))
        : time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      grid.Children.Add(MakeCell(timeText, 0, 11, _mutedBrush, TextAlignment.Left, FontWeights.Normal));
      grid.Children.Add(MakeCell(ChannelLabel(order.Channel), 2, 11, _mutedBrush, TextAlignment.Left, FontWeights.Normal));
      grid.Children.Add(MakeCell("+" + FormatCredit(order.TotalPoints), 4, 12, _textBrush, TextAlignment.Right, FontWeights.SemiBold));
      // A zero-fen order shows "¥0" instead of the amount text.
      var price = order.AmountCNYFen == 0 ? "¥0" : ("¥" + order.AmountCNY);
      grid.Children.Add(MakeCell(price, 6, 11, _mutedBrush, TextAlignment.Right, FontWeights.Normal));
      grid.Children.Add(MakeCell(StatusLabel(order.Status), 8, 11, StatusBrush(order.Status), TextAlignment.Right, FontWeights.Normal));
      var wrap = new Border { Child = grid };
      if (divider) {
        wrap.BorderThickness = new Thickness(0, 1, 0, 0);
        wrap.SetResourceReference(Border.BorderBrushProperty, "RechargeRowDividerBrush");
      }
      return wrap;
    }

    /// <summary>
    /// Within 40 pixels of the bottom, cached rows are rendered first. A new page is fetched only
    /// when every cached record is shown and a cursor remains.
    /// </summary>
    private void RechargeScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) {
      if (_rechargeLoading) {
        return;
      }
      if (_rechargeRendered < _rechargeRecords.Count) {
        if (RechargeScroll.ScrollableHeight - RechargeScroll.VerticalOffset < 40) {
          AppendRechargeBatch();
        }
      } else if (!string.IsNullOrEmpty(_rechargeCursor) && RechargeScroll.ScrollableHeight - RechargeScroll.VerticalOffset < 40) {
        LoadRechargeRecordsAsync();
      }
    }

    /// <summary>
    /// Statuses without a special brush fall back to the muted brush.
    /// </summary>
    private Brush StatusBrush(string status) {
      switch (status) {
        case OrderCredited:
          return (Brush)FindResource("SuccessBrush");
        case OrderPaidPendingCredit:
          return (Brush)FindResource("WarningBrush");
        case OrderFailed:
          return (Brush)FindResource("RechargeFailedTextBrush");
        default:
          return _mutedBrush;
      }
    }

    /// <summary>
    /// Unknown statuses are shown as the raw server text.
    /// </summary>
    private static string StatusLabel(string status) {
      switch (status) {
        case OrderCredited:
          return "已到账";
        case OrderPaidPendingCredit:
          return "处理中";
        case OrderPending:
          return "待支付";
        case OrderCanceled:
          return "已取消";
        case OrderExpired:
          return "已过期";
        case OrderFailed:
          return "失败";
        default:
          return status;
      }
    }

    /// <summary>
    /// Unknown channels are shown as the raw value.
    /// </summary>
    private static string ChannelLabel(string channel) {
      if (channel == ChannelAlipay) {
        return "支付宝";
      }
      if (channel == ChannelWechat) {
        return "微信";
      }
      if (channel == ChannelGift) {
        return "新用户赠送";
      }
      return channel;
    }

    /// <summary>
    /// Returns null when there is no source or no id. Missing amount text is derived from fen, so
    /// 1990 becomes "19.90". A missing expiry becomes 15 minutes from the time of parsing.
    /// </summary>
    private static RechargeOrder ParseOrder(Dictionary<string, object> source) {
      if (source == null) {
        return null;
      }
      var order = new RechargeOrder {
        Id = ApiResponse.Text(source, "id"),
        Status = ApiResponse.Text(source, "status"),
        Channel = ApiResponse.Text(source, "channel"),
        AmountCNYFen = ApiResponse.Int(source, "amount_cny_fen", 0),
        AmountCNY = ApiResponse.Text(source, "amount_cny"),
        TotalPoints = ApiResponse.Int(source, "total_points", 0),
        QrContent = ApiResponse.Text(source, "qr_content"),
        ExpiresAtUtc = ParseTime(source, "expires_at"),
        CreatedAtUtc = ParseTime(source, "created_at")
      };
      if (string.IsNullOrEmpty(order.Id)) {
        return null;
      }
      if (string.IsNullOrEmpty(order.AmountCNY)) {
        order.AmountCNY = (order.AmountCNYFen / 100m).ToString("0.00", CultureInfo.InvariantCulture);
      }
      if (order.ExpiresAtUtc == DateTime.MinValue) {
        order.ExpiresAtUtc = DateTime.UtcNow.AddMinutes(15);
      }
      return order;
    }

    /// <summary>
    /// RoundtripKind keeps any offset or Z suffix before converting to UTC. Empty or unparsable
    /// text gives DateTime.MinValue, which ParseOrder treats as missing.
    /// </summary>
    private static DateTime ParseTime(Dictionary<string, object> source, string key) {
      var text = ApiResponse.Text(source, key);
      if (string.IsNullOrEmpty(text)) {
        return DateTime.MinValue;
      }
      DateTime parsed;
      if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) {
        return parsed.ToUniversalTime();
      }
      return DateTime.MinValue;
    }

    /// <summary>
    /// Accepts a real bool or any value Convert can turn into one. A missing value is false.
    /// </summary>
    private static bool ApiBool(Dictionary<string, object> source, string key) {
      var value = ApiResponse.Value(source, key);
      if (value is bool) {
        return (bool)value;
      }
      return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Picks the message in this order: no response, unreachable server, known error code, server
    /// message, generic text.
    /// </summary>
    private static string PaymentFailureText(ApiResponse response) {
      if (response == null) {
        return "网络异常，请稍后重试。";
      }
      if (response.IsUnreachable) {
        return "无法连接服务器，请检查网络后重试。";
      }
      switch (response.ErrorCode) {
        case "PAYMENT_NOT_READY":
          return "支付通道尚未配置完成，请联系管理员。";
        case "PAYMENT_UNAVAILABLE":
        case "PAYMENT_GATEWAY_FAILED":
          return "支付网关暂时不可用，请稍后重试。";
        case "PAYMENT_REJECTED":
          return "支付网关拒绝了这笔请求，请稍后重试。";
        case "RECHARGE_ORDER_NOT_FOUND":
          return "订单不存在或已失效。";
        case "AUTH_UNAUTHENTICATED":
          return "登录状态已失效，请重新登录。";
        default:
          if (!string.IsNullOrEmpty(response.ErrorMessage)) {
            return response.ErrorMessage;
          }
          break;
      }
      return "操作失败，请稍后重试。";
    }

    /// <summary>
    /// These properties forward to _activeSlot, so they always read the slot that is active at the
    /// time of the call.
    /// </summary>
    private HashSet<string> UncheckedPresets {
      get {
        return _activeSlot.DraftUnchecked;
      }
    }

    private Dictionary<string, ModelPreference> ModelPreferences {
      get {
        return _activeSlot.DraftPreferences;
      }
    }

    private HashSet<string> SavedUncheckedPresets {
      get {
        return _activeSlot.SavedUnchecked;
      }
    }

    private Dictionary<string, ModelPreference> SavedModelPreferences {
      get {
        return _activeSlot.SavedPreferences;
      }
    }

    private bool ModelDraftDirty {
      get {
        return _activeSlot.Dirty;
      }
      set {
        _activeSlot.Dirty = value;
      }
    }
}
}
