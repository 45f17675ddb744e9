/*
 * Drives the interactive parts of the main window: the hover overlay and tooltip on the usage
 * chart, modal dialogs with focus trapping, the change-password form, and the welcome link,
 * help-page ad and help QR image. Chart hover maps a record index to positions scaled from fixed
 * chart units to the plot's actual pixel size. Modals share _activeModal and _returnFocus, so only
 * one is treated as open at a time and closing it restores focus to the element that opened it.
 * The ad and QR loaders each keep a loading flag and a timestamp or painted URL, so overlapping or
 * repeated calls return early or reuse what is already shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ValdeVik.Client.Controls;
using ValdeVik.Client.Services;

namespace ValdeVik.Client.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Places the hover band, guide line and series dots for one record. Positions are computed
        /// in chart units and multiplied by scaleX/scaleY to reach pixels. Example: with 10 records
        /// each slot is 306.6 / 10 = 30.66 units wide, and index 2 centres at ChartLeft + 30.66 ×
        /// 2.5.
        /// </summary>
        private void SetChartHover(int index)
        {
            double plotWidth = ChartPlot.ActualWidth;
            double plotHeight = ChartPlot.ActualHeight;
            // Before the plot has been laid out its size is zero, so there is nothing to scale
            // against and the hover is skipped.
            if (plotWidth <= 0d || plotHeight <= 0d)
            {
                return;
            }

            double scaleX = plotWidth / ChartWidth;
            double scaleY = plotHeight / ChartHeight;
            int count = _records.Count;
            double slot = 306.6 / count;
            double centerX = ChartLeft + slot * (index + 0.5);

            Canvas.SetLeft(HoverBand, (ChartLeft + slot * index) * scaleX);
            Canvas.SetTop(HoverBand, ChartTop * scaleY);
            HoverBand.Width = slot * scaleX;
            HoverBand.Height = 160d * scaleY;
            HoverBand.Visibility = Visibility.Visible;

            HoverLine.X1 = centerX * scaleX;
            HoverLine.X2 = centerX * scaleX;
            HoverLine.Y1 = ChartTop * scaleY;
            HoverLine.Y2 = ChartBottom * scaleY;
            HoverLine.Visibility = Visibility.Visible;

            // Each dot's height is the series value as a fraction of the axis top, clamped to 0..1
            // so out-of-range values stay on the chart. Example: value 500 with axisTop 1000 gives
            // ratio 0.5, so y = (ChartBottom − 80) × scaleY. Only as many dots as both the series
            // list and the three ellipses allow are placed.
            double axisTop = TokenAxisTop();
            Ellipse[] dots = { HoverPointInput, HoverPointCache, HoverPointOutput };
            for (int i = 0; i < _series.Count && i < dots.Length; i++)
            {
                ChartSeries series = _series[i];
                double value = series.Value(_records[index]);
                double ratio = Math.Min(1d, Math.Max(0d, value / axisTop));
                double y = (ChartBottom - ratio * 160d) * scaleY;
                dots[i].Width = HoverDotSize;
                dots[i].Height = HoverDotSize;
                dots[i].StrokeThickness = HoverDotRingThickness;
                dots[i].Fill = series.Brush;
                // The dot size is subtracted by half so the ellipse is centred on the point rather
                // than hanging from its top-left corner.
                Canvas.SetLeft(dots[i], centerX * scaleX - HoverDotSize / 2d);
                Canvas.SetTop(dots[i], y - HoverDotSize / 2d);
                dots[i].Visibility = Visibility.Visible;
            }
        }

        private void SetHoverPointVisible(bool visible)
        {
            Visibility visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            HoverPointInput.Visibility = visibility;
            HoverPointCache.Visibility = visibility;
            HoverPointOutput.Visibility = visibility;
        }

        /// <summary>
        /// Collapses every hover element, including the tooltip, so the chart returns to its idle
        /// look.
        /// </summary>
        private void ClearChartHover()
        {
            HoverBand.Visibility = Visibility.Collapsed;
            HoverLine.Visibility = Visibility.Collapsed;
            SetHoverPointVisible(false);
            ChartTooltip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the tooltip contents from scratch for one record, then positions it near the
        /// cursor. Fixed rows come first (requests, total tokens, per-kind tokens, spend), followed
        /// by an optional section listing the models used.
        /// </summary>
        private void ShowTooltip(int index, Point position)
        {
            UsageRecord record = _records[index];
            StackPanel body = TooltipBody;
            body.Children.Clear();

            // An empty FullDate shows a dash. In the "today" period the first 10 characters of
            // FullDate are combined with DateLabel; other periods show FullDate as it is.
            string title = string.IsNullOrEmpty(record.FullDate)
                ? "—"
                : _period == "today"
                    ? record.FullDate.Substring(0, 10) + " " + record.DateLabel
                    : record.FullDate;
            body.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13d,
                FontWeight = FontWeights.SemiBold,
                Foreground = _whiteBrush,
                Margin = new Thickness(0d, 0d, 0d, 7d)
            });

            body.Children.Add(BuildTooltipRow("请求次数", "#FFFFFF", FormatCountPlain(record.Requests) + " 次", false, false));
            body.Children.Add(BuildTooltipRow("Token用量合计", null, FormatTokensPlain(record.InputTokens + record.CacheHits + record.OutputTokens), true, false));
            body.Children.Add(new Border
            {
                Height = 1d,
                Margin = new Thickness(0d, 7d, 0d, 1d),
                Background = (Brush)FindResource("WhitesmokeAlpha12Brush")
            });
            body.Children.Add(BuildTooltipRow("输入Token", InputLineColor, FormatTokensPlain(record.InputTokens), false, false));
            body.Children.Add(BuildTooltipRow("缓存Token", CacheLineColor, FormatTokensPlain(record.CacheHits), false, false));
            body.Children.Add(BuildTooltipRow("输出Token", OutputLineColor, FormatTokensPlain(record.OutputTokens), false, false));

            // Spend is the sum of every quota value in ModelQuota, so a record with no models
            // shows zero.
            long spend = 0L;
            foreach (long quota in record.ModelQuota.Values)
            {
                spend += quota;
            }
            body.Children.Add(BuildTooltipRow(SpendLabel, null, FormatUsage(spend), true, false));

            // Only series whose key starts with "model:" and whose value for this record is above
            // zero get a row. They are sorted by value, largest first, with ordinal name order
            // breaking ties. Example: values A=5, B=9, C=5 give B, A, C.
            var modelIndexes = new List<int>();
            for (int i = 0; i < _series.Count; i++)
            {
                if (_series[i].Key.StartsWith("model:", StringComparison.Ordinal) && !(_series[i].Value(record) <= 0d))
                {
                    modelIndexes.Add(i);
                }
            }
            modelIndexes.Sort((x, y) =>
            {
                int byValue = _series[y].Value(record).CompareTo(_series[x].Value(record));
                if (byValue == 0)
                {
                    return string.CompareOrdinal(_series[x].Name, _series[y].Name);
                }
                return byValue;
            });

            var modelRows = new List<UIElement>();
            foreach (int seriesIndex in modelIndexes)
            {
                double value = _series[seriesIndex].Value(record);
                var row = new Grid { Margin = new Thickness(0d, 0d, 0d, 4d) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
                labelPanel.Children.Add(new Border
                {
                    Width = 8d,
                    Height = 8d,
                    CornerRadius = new CornerRadius(2d),
                    Background = _series[seriesIndex].Brush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                labelPanel.Children.Add(new TextBlock
                {
                    Text = DisplayModelName(_series[seriesIndex].Name),
                    FontSize = 11d,
                    Foreground = _tooltipLabelBrush,
                    Margin = new Thickness(6d, 0d, 0d, 0d),
                    VerticalAlignment = VerticalAlignment.Center
                });

                var valueText = new TextBlock
                {
                    Text = FormatUsage((long)Math.Round(value)),
                    FontSize = 11d,
                    FontWeight = FontWeights.Bold,
                    Foreground = _whiteBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Grid.SetColumn(labelPanel, 0);
                Grid.SetColumn(valueText, 1);
                row.Children.Add(labelPanel);
                row.Children.Add(valueText);
                modelRows.Add(row);
            }

            // The model section, with its top border, is added only when at least one model row
            // exists, so records without model usage end at the spend row.
            if (modelRows.Count > 0)
            {
                var modelPanel = new StackPanel();
                foreach (UIElement row in modelRows)
                {
                    modelPanel.Children.Add(row);
                }
                var section = new Border
                {
                    BorderThickness = new Thickness(0d, 1d, 0d, 0d),
                    Margin = new Thickness(0d, 7d, 0d, 0d),
                    Padding = new Thickness(0d, 7d, 0d, 0d),
                    Child = modelPanel
                };
                // The border brush is set as a resource reference, so it follows later changes to
                // WhitesmokeAlpha12Brush.
                section.SetResourceReference(Border.BorderBrushProperty, "WhitesmokeAlpha12Brush");
                body.Children.Add(section);
            }

            PositionTooltip(position);
        }

        /// <summary>
        /// Centres the tooltip horizontally on the cursor and places its bottom edge above the
        /// cursor, keeping it inside the plot.
        /// </summary>
        private void PositionTooltip(Point position)
        {
            // The tooltip is made visible and laid out first; ActualWidth and ActualHeight only
            // reflect the newly built rows after layout.
            ChartTooltip.Visibility = Visibility.Visible;
            ChartTooltip.UpdateLayout();

            double margin = 8d;
            double width = ChartTooltip.ActualWidth;
            double height = ChartTooltip.ActualHeight;
            // maxLeft is never below the margin, so on a plot narrower than the tooltip it is
            // pinned at 8. Example: plot 400 wide, tooltip 200, cursor x 380 gives 280, which is
            // clamped to maxLeft 192.
            double maxLeft = Math.Max(margin, ChartPlot.ActualWidth - width - margin);
            double left = Math.Min(Math.Max(position.X - width / 2d, margin), maxLeft);
            double bottom = position.Y - TooltipGapAboveCursor;
            // The bottom edge is capped at the plot height minus TooltipBottomGap; Canvas.SetTop
            // then subtracts the height so the tooltip grows upward from that edge.
            bottom = Math.Min(bottom, ChartPlot.ActualHeight - TooltipBottomGap);

            Canvas.SetLeft(ChartTooltip, left);
            Canvas.SetTop(ChartTooltip, bottom - height);
        }

        /// <summary>
        /// Builds a two-column row with the label on the left (plus an optional colour square) and
        /// the value right-aligned in an auto-width column. Summary rows get a larger top margin (8
        /// instead of 5), a semibold label and a bold 14-point value.
        /// </summary>
        private UIElement BuildTooltipRow(string label, string markerColor, string value, bool summary, bool divider)
        {
            var row = new Grid
            {
                Margin = new Thickness(0d, summary ? 8 : 5, 0d, 0d),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            var labelPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // markerColor is a colour string parsed by ColorConverter; null means no square, and
            // the label then loses its 6-unit left margin.
            if (markerColor != null)
            {
                labelPanel.Children.Add(new Border
                {
                    Width = 8d,
                    Height = 8d,
                    CornerRadius = new CornerRadius(2d),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(markerColor)),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            labelPanel.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = summary ? _tooltipSummaryLabelBrush : _tooltipLabelBrush,
                FontWeight = summary ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(markerColor != null ? 6 : 0, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            });

            var valueText = new TextBlock
            {
                Text = value,
                FontSize = summary ? 14 : 12,
                FontWeight = summary ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = _whiteBrush,
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid.SetColumn(labelPanel, 0);
            Grid.SetColumn(valueText, 1);
            row.Children.Add(labelPanel);
            row.Children.Add(valueText);
            return row;
        }

        /// <summary>
        /// Creates a grid cell text block already assigned to the given column. Text that does not
        /// fit is trimmed with an ellipsis instead of wrapping.
        /// </summary>
        private static TextBlock MakeCell(string text, int column, double fontSize, Brush foreground, TextAlignment alignment, FontWeight weight)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = weight,
                Foreground = foreground,
                TextAlignment = alignment,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(cell, column);
            return cell;
        }

        /// <summary>
        /// Records the overlay as the active modal and remembers where focus should go back to when
        /// it closes. The overlay is made visible before the search, because CollectFocusables
        /// skips elements that are not visible.
        /// </summary>
        private void OpenModal(Border overlay, IInputElement returnFocus)
        {
            _activeModal = overlay;
            _returnFocus = returnFocus;
            overlay.Visibility = Visibility.Visible;
            IInputElement first = FirstFocusable(overlay);
            if (first != null)
            {
                first.Focus();
            }
        }

        /// <summary>
        /// Closes whichever modal is active; if none is open it does nothing, so repeated calls are
        /// harmless. _activeModal is cleared before the per-modal cleanup runs, and focus is
        /// restored last, after that cleanup.
        /// </summary>
        private void CloseActiveModal()
        {
            if (_activeModal == null)
            {
                return;
            }

            Border modal = _activeModal;
            _activeModal = null;
            modal.Visibility = Visibility.Collapsed;

            // The password modal clears its error texts. The recharge modal resets its state and
            // collapses the panel only if it was expanded automatically, leaving a panel the user
            // opened alone.
            if (modal == PasswordModal)
            {
                ClearPasswordErrors();
            }
            if (modal == RechargeModal)
            {
                ResetRecharge();
                if (_rechargeAutoExpanded)
                {
                    _rechargeAutoExpanded = false;
                    SetPanelExpanded(false);
                }
            }

            // _returnFocus is cleared before focusing, so a later close cannot move focus to a
            // stale element.
            IInputElement returnFocus = _returnFocus;
            _returnFocus = null;
            if (returnFocus != null)
            {
                returnFocus.Focus();
            }
        }

        private void ModalClose_Click(object sender, RoutedEventArgs e)
        {
            CloseActiveModal();
        }

        /// <summary>
        /// The handler closes only when the click lands on the overlay itself, meaning the
        /// backdrop; clicks inside the dialog's children have a different OriginalSource.
        /// </summary>
        private void PasswordModal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == PasswordModal)
            {
                CloseActiveModal();
            }
        }

        /// <summary>
        /// Keyboard handling shared by the modal overlays. It reacts only for the overlay that is
        /// currently active. Esc closes the modal, and Tab is kept inside it by wrapping focus
        /// between the first and last focusable controls.
        /// </summary>
        private void Modal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var modal = (Border)sender;
            if (modal != _activeModal)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Esc on the unsaved-draft dialog cancels the leave; a leave left pending would
                // block every later one in ResolveModelDraftBeforeLeave.
                if (modal == DraftModal)
                {
                    _pendingLeaveAction = null;
                }
                CloseActiveModal();
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Tab)
            {
                return;
            }

            // The focusable list is rebuilt on every Tab press, so controls that have been shown,
            // hidden or disabled since the modal opened are taken into account.
            var focusables = new List<IInputElement>();
            CollectFocusables(modal, focusables);
            if (focusables.Count == 0)
            {
                return;
            }

            IInputElement first = focusables[0];
            IInputElement last = focusables[focusables.Count - 1];
            IInputElement focused = Keyboard.FocusedElement;
            bool backwards = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Only the two edge cases are handled here: Shift+Tab on the first control jumps to
            // the last, and Tab on the last jumps to the first. Every other Tab press falls
            // through to normal WPF navigation.
            if (backwards && focused == first)
            {
                last.Focus();
                e.Handled = true;
                return;
            }
            if (!backwards && focused == last)
            {
                first.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and collects controls in visual order. A hidden
        /// FrameworkElement is skipped together with its whole subtree, while non-FrameworkElement
        /// nodes are still descended into.
        /// </summary>
        private static void CollectFocusables(DependencyObject root, List<IInputElement> output)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                var element = child as FrameworkElement;
                if (element == null || element.IsVisible)
                {
                    var control = child as Control;
                    // A ScrollViewer is left out as a focus stop, but its children are still
                    // searched by the recursive call below.
                    if (control != null && control.Focusable && control.IsEnabled && control.IsVisible && !(control is ScrollViewer))
                    {
                        output.Add(control);
                    }
                    CollectFocusables(child, output);
                }
            }
        }

        /// <summary>
        /// Returns the first focusable control in visual order, or null when the tree has none.
        /// </summary>
        private static IInputElement FirstFocusable(DependencyObject root)
        {
            var focusables = new List<IInputElement>();
            CollectFocusables(root, focusables);
            if (focusables.Count <= 0)
            {
                return null;
            }
            return focusables[0];
        }

        /// <summary>
        /// Resets the form each time the dialog opens, so earlier input, revealed state or errors
        /// are not carried over. Focus returns to the account password button on close.
        /// </summary>
        private void PasswordOpen_Click(object sender, RoutedEventArgs e)
        {
            ClearPasswordErrors();
            PwdCurrent.Password = string.Empty;
            PwdNew.Password = string.Empty;
            PwdConfirm.Password = string.Empty;
            PwdCurrent.IsRevealed = false;
            PwdNew.IsRevealed = false;
            PwdConfirm.IsRevealed = false;
            OpenModal(PasswordModal, BtnAccountPassword);
        }

        private void PasswordCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseActiveModal();
        }

        private void ClearPasswordErrors()
        {
            ErrPwCurrent.Text = string.Empty;
            ErrPwNew.Text = string.Empty;
            ErrPwConfirm.Text = string.Empty;
            PwdCurrent.HasError = false;
            PwdNew.HasError = false;
            PwdConfirm.HasError = false;
        }

        /// <summary>
        /// An empty or null message clears the field's error state; any other text marks the field
        /// as in error.
        /// </summary>
        private void SetPasswordError(FieldError error, PasswordField field, string message)
        {
            error.Text = message;
            field.HasError = !string.IsNullOrEmpty(message);
        }

        /// <summary>
        /// Checks all three fields before any request is sent, so every error appears at once, and
        /// focuses the first invalid field in form order.
        /// </summary>
        private async void PasswordSubmit_Click(object sender, RoutedEventArgs e)
        {
            // A visible spinner means a request is already in flight, so repeated clicks are
            // ignored.
            if (SpinPw.Visibility == Visibility.Visible)
            {
                return;
            }

            ClearPasswordErrors();
            string current = PwdCurrent.Password ?? string.Empty;
            string newPassword = PwdNew.Password ?? string.Empty;
            string confirm = PwdConfirm.Password ?? string.Empty;
            PasswordField firstInvalid = null;

            // The current password only has to be non-blank after trimming, but it is sent
            // untrimmed.
            if (current.Trim().Length == 0)
            {
                SetPasswordError(ErrPwCurrent, PwdCurrent, "请输入当前密码。");
                firstInvalid = firstInvalid ?? PwdCurrent;
            }
            // The new password needs at least 8 characters and must differ from the current one;
            // the equality check runs only once the length check passes.
            if (newPassword.Length < 8)
            {
                SetPasswordError(ErrPwNew, PwdNew, "新密码至少 8 位。");
                firstInvalid = firstInvalid ?? PwdNew;
            }
            else if (newPassword == current)
            {
                SetPasswordError(ErrPwNew, PwdNew, "新密码不能与当前密码相同。");
                firstInvalid = firstInvalid ?? PwdNew;
            }
            if (confirm.Length == 0)
            {
                SetPasswordError(ErrPwConfirm, PwdConfirm, "请再次输入新密码。");
                firstInvalid = firstInvalid ?? PwdConfirm;
            }
            else if (confirm != newPassword)
            {
                SetPasswordError(ErrPwConfirm, PwdConfirm, "两次输入的新密码不一致。");
                firstInvalid = firstInvalid ?? PwdConfirm;
            }

            if (firstInvalid != null)
            {
                firstInvalid.FocusInput();
                return;
            }

            // The busy state is undone in finally, so the button and label come back even if
            // PostAsync throws.
            SetPasswordBusy(true);
            ApiResponse response;
            try
            {
                response = await ApiClient.PostAsync(
                    "/api/v1/auth/password/change",
                    new Dictionary<string, object>
                    {
                        { "current_password", current },
                        { "new_password", newPassword }
                    },
                    null,
                    AccountSession.AccessToken);
            }
            finally
            {
                SetPasswordBusy(false);
            }

            // On success the dialog closes and a toast confirms the change; every other outcome is
            // passed to ApplyPasswordError.
            if (response.Ok)
            {
                CloseActiveModal();
                Notify(ToastKind.Success, "密码已修改，其他设备需重新登录");
                return;
            }
            ApplyPasswordError(response);
        }

        private void SetPasswordBusy(bool busy)
        {
            SpinPw.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            LblPw.Text = busy ? "修改中…" : "确认修改";
            BtnPwSubmit.IsHitTestVisible = !busy;
        }

        /// <summary>
        /// Maps a failed response to feedback. A field-specific error goes inline under that field
        /// and focuses it. Otherwise a toast is shown, in this order: network unreachable, expired
        /// login (AUTH_UNAUTHENTICATED), then the server message or a generic fallback.
        /// </summary>
        private void ApplyPasswordError(ApiResponse response)
        {
            // An empty server message is turned into null, so the ?? fallbacks below supply
            // default text.
            string message = string.IsNullOrEmpty(response.ErrorMessage) ? null : response.ErrorMessage;
            switch (response.ErrorField)
            {
                case "current_password":
                    SetPasswordError(ErrPwCurrent, PwdCurrent, message ?? "当前密码不正确。");
                    PwdCurrent.FocusInput();
                    return;
                case "new_password":
                    SetPasswordError(ErrPwNew, PwdNew, message ?? "新密码不合法。");
                    PwdNew.FocusInput();
                    return;
            }

            if (response.IsUnreachable)
            {
                Notify(ToastKind.Error, "网络异常，请检查网络后重试");
                return;
            }
            if (response.ErrorCode == "AUTH_UNAUTHENTICATED")
            {
                Notify(ToastKind.Error, "登录状态已失效，请重新登录");
                return;
            }
            Notify(ToastKind.Error, message ?? "服务暂时不可用，请稍后再试");
        }

        private void HelpDoc_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(HelpDocUrl);
        }

        private void WelcomeLink_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_welcomeLinkUrl);
        }

        /// <summary>
        /// The two loads run one after the other; the help ad starts only after the welcome ad call
        /// has finished.
        /// </summary>
        private async Task RefreshAdConfigsAsync()
        {
            await EnsureWelcomeAdAsync(false);
            await EnsureHelpAdAsync();
        }

        /// <summary>
        /// Fetches the welcome link configuration unless a fetch is already running or the last one
        /// is recent enough. force skips the age check but not the in-flight guard.
        /// </summary>
        private async Task EnsureWelcomeAdAsync(bool force)
        {
            if (_welcomeAdLoading)
            {
                return;
            }

            // After a failed fetch, AdRetryWindow replaces AdConfigReuseWindow, so failures are
            // retried on their own schedule.
            TimeSpan reuseWindow = _welcomeAdFailed ? AdRetryWindow : AdConfigReuseWindow;
            if (!force && DateTime.UtcNow - _welcomeAdFetchedAt < reuseWindow)
            {
                return;
            }

            _welcomeAdLoading = true;
            try
            {
                WelcomeAdInfo info = await WelcomeAdService.FetchAsync(AccountSession.AccessToken);
                // A null result counts as a failure but still stamps the fetch time, so the next
                // attempt waits for the retry window.
                _welcomeAdFailed = info == null;
                _welcomeAdFetchedAt = DateTime.UtcNow;
                ApplyWelcomeAd(info);
            }
            finally
            {
                _welcomeAdLoading = false;
            }
        }

        /// <summary>
        /// A null ad leaves the link as it is. A disabled ad hides it. An enabled ad that is not
        /// displayable also leaves the current link unchanged; only a displayable ad updates the
        /// text and URL and shows the button.
        /// </summary>
        private void ApplyWelcomeAd(WelcomeAdInfo ad)
        {
            if (ad == null)
            {
                return;
            }
            if (!ad.Enabled)
            {
                BtnWelcomeLink.Visibility = Visibility.Collapsed;
                return;
            }
            if (!ad.Displayable)
            {
                return;
            }

            BtnWelcomeLink.Content = ad.Text;
            _welcomeLinkUrl = ad.Url;
            BtnWelcomeLink.Visibility = Visibility.Visible;
        }

        private bool HelpAdClickable
        {
            get { return _helpAd != null && _helpAd.Clickable; }
        }

        private bool HelpPageVisible
        {
            get { return HelpDashboard != null && HelpDashboard.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Loads the help-page ad configuration and image, unless a load is running or the last
        /// fetch falls within the reuse or retry window. A cached image is painted first, so the
        /// slot can show something while the network request is pending.
        /// </summary>
        private async Task EnsureHelpAdAsync()
        {
            if (_helpAdLoading)
            {
                return;
            }

            TimeSpan reuseWindow = _helpAdFailed ? AdRetryWindow : AdConfigReuseWindow;
            if (DateTime.UtcNow - _helpAdConfigFetchedAt < reuseWindow)
            {
                return;
            }

            PaintCachedHelpAd();
            _helpAdLoading = true;
            try
            {
                AppAd ad = await AppAdService.FetchAsync(AccountSession.AccessToken);
                _helpAdFailed = ad == null;
                _helpAdConfigFetchedAt = DateTime.UtcNow;
                // A failed fetch keeps whatever is already displayed.
                if (ad == null)
                {
                    return;
                }
                // An ad without an image clears the image cache and hides the slot through
                // ShowHelpAd.
                if (!ad.HasImage)
                {
                    AppAdService.ForgetCachedImages();
                    ShowHelpAd(ad, null);
                    return;
                }

                byte[] image = await AppAdService.LoadImageAsync(ad.ImageUrl);
                ShowHelpAd(ad, image);
            }
            finally
            {
                _helpAdLoading = false;
            }
        }

        /// <summary>
        /// Used only while no ad has been shown yet. It tries the image cached for the last
        /// recorded URL, then the newest cached image, and paints it as an enabled ad with an empty
        /// link. The URL is blanked when the newest-image fallback is used.
        /// </summary>
        private void PaintCachedHelpAd()
        {
            if (_helpAd != null)
            {
                return;
            }

            string url = AppAdService.ReadCachedUrl();
            byte[] image = AppAdService.TryLoadCached(url);
            if (image == null)
            {
                image = AppAdService.TryLoadNewestCached();
                url = string.Empty;
            }
            if (image == null)
            {
                return;
            }

            ShowHelpAd(new AppAd { Enabled = true, ImageUrl = url, LinkUrl = string.Empty }, image);
        }

        /// <summary>
        /// Replaces the shown ad. The running animation is stopped and frame state is reset before
        /// decoding, so frames from the previous ad are never advanced. A null ad becomes
        /// AppAd.Hidden(), so _helpAd is never null after this call.
        /// </summary>
        private void ShowHelpAd(AppAd ad, byte[] bytes)
        {
            StopHelpAdAnimation();
            _helpAdFrames = null;
            _helpAdFrame = 0;
            _helpAd = ad ?? AppAd.Hidden();

            if (!_helpAd.HasImage)
            {
                HideHelpAd();
                return;
            }

            BitmapSource image = RenderHelpAdImage(bytes);
            if (image == null)
            {
                HideHelpAd();
                return;
            }

            HelpAdImage.Source = image;
            // Cursor and tooltip are set from HelpAdClickable, so the slot looks clickable only
            // when HelpAd_Click would actually open the link.
            HelpAdSlot.Cursor = HelpAdClickable ? Cursors.Hand : Cursors.Arrow;
            HelpAdSlot.ToolTip = HelpAdClickable ? "点击查看详情" : null;
            HelpAdSlot.Visibility = Visibility.Visible;
            // The animation is started only while the help page is showing.
            if (HelpPageVisible)
            {
                StartHelpAdAnimation();
            }
        }

        private void HideHelpAd()
        {
            HelpAdImage.Source = null;
            HelpAdSlot.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Decodes the bytes as a GIF first and, as a side effect, keeps its frames in
        /// _helpAdFrames. Anything else is decoded as a single static image, with _helpAdFrames
        /// left null. Returns null for missing or empty bytes.
        /// </summary>
        private BitmapSource RenderHelpAdImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            _helpAdFrames = AnimatedImage.TryDecodeGif(bytes);
            if (_helpAdFrames != null && _helpAdFrames.Count > 0)
            {
                return _helpAdFrames.Frames[0];
            }

            _helpAdFrames = null;
            return AnimatedImage.DecodeStatic(bytes);
        }

        /// <summary>
        /// Only multi-frame images on a visible help page animate. The timer is created once with a
        /// single Tick handler, so calling this again does not add handlers. A running timer is
        /// left alone, so the current frame's timing is not reset.
        /// </summary>
        private void StartHelpAdAnimation()
        {
            if (_helpAdFrames == null || _helpAdFrames.Count <= 1 || !HelpPageVisible)
            {
                return;
            }

            if (_helpAdTimer == null)
            {
                _helpAdTimer = new DispatcherTimer(DispatcherPriority.Render);
                _helpAdTimer.Tick += (sender, args) => AdvanceHelpAdFrame();
            }
            if (_helpAdTimer.IsEnabled)
            {
                return;
            }

            // The first interval is the delay of the current frame, so the animation resumes where
            // it stopped.
            _helpAdTimer.Interval = TimeSpan.FromMilliseconds(HelpAdFrameDelay(_helpAdFrame));
            _helpAdTimer.Start();
        }

        private void StopHelpAdAnimation()
        {
            if (_helpAdTimer != null)
            {
                _helpAdTimer.Stop();
            }
        }

        /// <summary>
        /// Moves to the next frame, wrapping at the end (with 3 frames: 0, 1, 2, 0), then sets the
        /// timer interval to the new frame's delay. If the frames have gone, the timer stops.
        /// </summary>
        private void AdvanceHelpAdFrame()
        {
            if (_helpAdFrames == null || _helpAdFrames.Count == 0)
            {
                StopHelpAdAnimation();
                return;
            }

            _helpAdFrame = (_helpAdFrame + 1) % _helpAdFrames.Count;
            HelpAdImage.Source = _helpAdFrames.Frames[_helpAdFrame];
            if (_helpAdTimer != null)
            {
                _helpAdTimer.Interval = TimeSpan.FromMilliseconds(HelpAdFrameDelay(_helpAdFrame));
            }
        }

        /// <summary>
        /// Returns a frame's delay in milliseconds, using 100 when no delays are known. The index
        /// is clamped to the delay list. Example: with 2 delays, index 5 uses the delay at index 1.
        /// </summary>
        private int HelpAdFrameDelay(int index)
        {
            if (_helpAdFrames == null || _helpAdFrames.DelaysMs == null || _helpAdFrames.DelaysMs.Count == 0)
            {
                return 100;
            }

            int clamped = Math.Max(0, Math.Min(index, _helpAdFrames.DelaysMs.Count - 1));
            return _helpAdFrames.DelaysMs[clamped];
        }

        private void HelpAd_Click(object sender, RoutedEventArgs e)
        {
            if (!HelpAdClickable)
            {
                return;
            }
            OpenUrl(_helpAd.LinkUrl);
        }

        /// <summary>
        /// Fetches the help QR configuration and paints its image. Without refreshImage, the cached
        /// image is painted first, and the download is skipped when the fetched URL matches the one
        /// already painted. With refreshImage, both shortcuts are bypassed and the flag is passed
        /// on to the image loader.
        /// </summary>
        private async Task EnsureHelpQrAsync(bool refreshImage = false)
        {
            if (_helpQrLoading)
            {
                return;
            }
            if (!refreshImage)
            {
                PaintCachedHelpQr();
            }

            _helpQrLoading = true;
            try
            {
                HelpQr qr = await HelpQrService.FetchAsync(AccountSession.AccessToken);
                if (qr == null)
                {
                    return;
                }
                // The server has no QR: the painted URL and cached URL are forgotten and the empty
                // placeholder is shown.
                if (!qr.HasImage)
                {
                    _helpQrPaintedUrl = null;
                    HelpQrService.ForgetCachedUrl();
                    ShowHelpQr(null);
                    return;
                }
                if (!refreshImage && string.Equals(_helpQrPaintedUrl, qr.ImageUrl, StringComparison.Ordinal))
                {
                    return;
                }

                byte[] image = await HelpQrService.LoadImageAsync(qr.ImageUrl, refreshImage);
                // A failed download keeps the current image and painted URL, so the same URL is
                // tried again next time.
                if (image == null)
                {
                    return;
                }
                ShowHelpQr(image);
                // The URL is recorded only after the image is shown, so _helpQrPaintedUrl always
                // describes what is on screen.
                _helpQrPaintedUrl = qr.ImageUrl;
            }
            finally
            {
                _helpQrLoading = false;
            }
        }

        /// <summary>
        /// Runs only while nothing has been painted yet, meaning _helpQrPaintedUrl is null. It
        /// tries the image cached for the recorded URL, then the newest cached image. The URL is
        /// stored as empty in that fallback case, and because it is non-null this method will not
        /// paint again.
        /// </summary>
        private void PaintCachedHelpQr()
        {
            if (_helpQrPaintedUrl != null)
            {
                return;
            }

            string url = HelpQrService.ReadCachedUrl();
            byte[] image = HelpQrService.TryLoadCached(url);
            if (image == null)
            {
                image = HelpQrService.TryLoadNewestCached();
                url = string.Empty;
            }
            if (image == null)
            {
                return;
            }

            ShowHelpQr(image);
            _helpQrPaintedUrl = url;
        }

        /// <summary>
        /// Manual refresh. The button is disabled and relabelled for the duration and always
        /// restored in finally, even if the load fails.
        /// </summary>
        private async void HelpQrRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (_helpQrLoading)
            {
                return;
            }

            SetHelpQrRefreshing(true);
            try
            {
                await EnsureHelpQrAsync(true);
            }
            finally
            {
                SetHelpQrRefreshing(false);
            }
        }

        private void SetHelpQrRefreshing(bool refreshing)
        {
            BtnHelpQrRefresh.IsEnabled = !refreshing;
            BtnHelpQrRefreshText.Text = refreshing ? "拉取中…" : "刷新二维码";
        }

        /// <summary>
        /// Missing or empty bytes, or an image that fails to decode, show the empty placeholder
        /// instead of the image.
        /// </summary>
        private void ShowHelpQr(byte[] bytes)
        {
            BitmapSource image = bytes != null && bytes.Length != 0 ? AnimatedImage.DecodeStatic(bytes) : null;
            if (image == null)
            {
                HelpQrImage.Source = null;
                HelpQrImage.Visibility = Visibility.Collapsed;
                HelpQrEmpty.Visibility = Visibility.Visible;
                return;
            }

            HelpQrImage.Source = image;
            HelpQrImage.Visibility = Visibility.Visible;
            HelpQrEmpty.Visibility = Visibility.Collapsed;
        }
    }
}
