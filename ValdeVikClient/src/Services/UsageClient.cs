/*
 * Turns the usage endpoint's reply into rows and places them on a fixed time grid for a chart, and
 * sizes that chart's value axis. BuildPath and BuildPeriodSlots derive Shanghai-local ranges from
 * the same UTC instant. Parse gives each row a FullDate in the same text formats the slots use, so
 * BuildChartSlots can join rows to slots by exact string match. UsageAxis works only on numbers
 * and shares no state with the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ValdeVik.Client.Services {
    internal static class UsageAxis {
        const int MaxIntervals = 5;
        const double Epsilon = 1e-9;

        // Pick a nice step (1/2/5/10 × 10^k) for [0,max] aiming at `segments`
        // intervals, doubling it until at most MaxIntervals intervals remain.
        public static UsageAxisScale Nice(double max, int segments) {
            // Clamp segments first so the division below never runs with zero or a negative count.
            if (segments < 1) { segments = 1; }
            // The !(max > 0) test already rejects NaN and zero; empty or broken data gets a unit
            // step with one interval per segment.
            if (!(max > 0) || double.IsInfinity(max) || double.IsNaN(max)) {
                return new UsageAxisScale { Step = 1, Top = segments, Intervals = segments };
            }
            // Example: max 1000, segments 10 gives rough 100, exp 2, pow 100, frac 1, step 100.
            // That is 10 intervals, so the loop doubles the step to 200, leaving 5 intervals and
            // Top 1000.
            double rough = max / segments;
            int exp = (int)Math.Floor(Math.Log10(rough));
            double pow = Math.Pow(10, exp);
            double frac = rough / pow;
            // frac lies in roughly [1,10); the cut points round it to the nearest of 1, 2, 5 or
            // 10.
            double niceFrac = frac < 1.5 ? 1 : frac < 3 ? 2 : frac < 7 ? 5 : 10;
            double step = niceFrac * pow;
            int intervals = Intervals(max, step);
            while (intervals > MaxIntervals) {
                step *= 2;
                intervals = Intervals(max, step);
            }
            // Guard so Top is never zero even if max/step rounds down to nothing.
            if (intervals < 1) { intervals = 1; }
            return new UsageAxisScale { Step = step, Top = intervals * step, Intervals = intervals };
        }

        /// <summary>
        /// Epsilon stops float noise from adding an extra interval: 1000/200 may come out as
        /// 5.0000000001, and without it Ceiling would give 6.
        /// </summary>
        static int Intervals(double max, double step) {
            return (int)Math.Ceiling(max / step - Epsilon);
        }

        /// <summary>
        /// Decimals shown for ticks come from the step's order of magnitude: step 0.05 has Log10
        /// about -1.3 and Floor -2, giving 2 decimals. Step 200 gives -2, clamped to 0. The result
        /// is limited to 0..4.
        /// </summary>
        public static int StepDecimals(double step) {
            if (!(step > 0)) { return 0; }
            int decimals = -(int)Math.Floor(Math.Log10(step) + Epsilon);
            return Math.Max(0, Math.Min(4, decimals));
        }

        public static string FormatTick(double value, double step) {
            // Near-zero values print as a bare "0" instead of a signed or padded zero.
            if (Math.Abs(value) < Epsilon) { return "0"; }
            // The N format adds group separators, so 1200 with step 200 prints "1,200".
            return value.ToString("N" + StepDecimals(step), CultureInfo.InvariantCulture);
        }
    }

/// <summary>
/// One model's totals for one time bucket. FullDate is the key BuildChartSlots matches on.
/// </summary>
internal sealed class UsageRow { public string BucketLabel, FullDate, ModelName;
        public long InputTokens, CacheTokens, OutputTokens, QuotaConsumed;
        public int RequestCount;
        public bool Estimated, Settled; }
/// <summary>
/// Estimated and the two settled flags are ORed over every parsed row. An empty row list leaves all
/// three false.
/// </summary>
internal sealed class UsageData { public bool Estimated, HasSettledRows, HasUnsettledRows;
        public string CacheTokensNote; public long QuotaPerPoint;
        public List<UsageRow> Rows; }
/// <summary>
/// Rows starts as an empty list so BuildChartSlots can append matched rows straight away.
/// </summary>
internal sealed class UsagePeriodSlot { public string BucketLabel, FullDate;
        public bool HasData;
        public List<UsageRow> Rows = new List<UsageRow>(); }
internal static class UsageClient {
    /// <summary>
    /// Fallback divisor for FormatPoints when the reply gives no positive quota_per_point.
    /// </summary>
    internal const long DefaultQuotaPerPoint = 500000L;
    static TimeZoneInfo ResolveShanghaiTimeZone() {
        // Tries the Windows zone ID first and falls back to the IANA ID on systems that lack it.
        try { return TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Shanghai"); }
    }
    /// <summary>
    /// Resolved once. Every bucket label and range boundary in this class is computed in this zone.
    /// </summary>
    static readonly TimeZoneInfo Shanghai = ResolveShanghaiTimeZone();
    internal static string BuildPath(string period, DateTime nowUtc) {
        // SpecifyKind makes the input count as UTC whatever its Kind, so ConvertTimeFromUtc does
        // not reject a Local value.
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), Shanghai);
        // "today" starts at local midnight. "7" goes back 6 days and any other value back 29, so
        // the range covers 7 or 30 calendar days including today. Unlike BuildPeriodSlots, unknown
        // periods are not rejected here.
        DateTime start = period == "today" ? now.Date : now.Date.AddDays(period == "7" ? -6 : -29);
        string granularity = period == "today" ? "hour" : "day";
        // Both bounds are converted from Shanghai local time back to UTC before taking Unix
        // seconds.
        long fromUnix = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(start, Shanghai)).ToUnixTimeSeconds();
        long toUnix = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(now, Shanghai)).ToUnixTimeSeconds();
        return "/api/v1/me/usage?from=" + fromUnix.ToString(CultureInfo.InvariantCulture) +
               "&to=" + toUnix.ToString(CultureInfo.InvariantCulture) + "&granularity=" + granularity;
    }

    internal static List<UsagePeriodSlot> BuildPeriodSlots(string period, DateTime nowUtc) {
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), Shanghai);
        List<UsagePeriodSlot> slots = new List<UsagePeriodSlot>();
        // Hourly slots cover the whole current day, including hours that have not happened yet.
        // Their FullDate matches the hourly format Parse produces.
        if (period == "today") {
            for (int hour = 0; hour < 24; hour++) {
                DateTime bucket = now.Date.AddHours(hour);
                slots.Add(new UsagePeriodSlot {
                    BucketLabel = FormatHourRange(hour),
                    FullDate = bucket.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture)
                });
            }

            return slots;
        }

        int days = period == "7" ? 7 : period == "30" ? 30 : 0;
        // Only "today", "7" and "30" are accepted; anything else throws.
        if (days == 0) { throw new ArgumentOutOfRangeException("period"); }
        DateTime start = now.Date.AddDays(-(days - 1));
        for (int i = 0; i < days; i++) {
            DateTime day = start.AddDays(i);
            slots.Add(new UsagePeriodSlot {
                BucketLabel = day.ToString("MM/dd", CultureInfo.InvariantCulture),
                FullDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            });
        }

        return slots;
    }

    /// <summary>
    /// Hour 23 yields "23:00 - 24:00"; the end hour is not wrapped.
    /// </summary>
    static string FormatHourRange(int hour) {
        return hour.ToString(CultureInfo.InvariantCulture) + ":00 - " +
               (hour + 1).ToString(CultureInfo.InvariantCulture) + ":00";
    }

    /// <summary>
    /// Rows are grouped by FullDate and attached to the slot with the same key. Rows whose key
    /// matches no slot, such as hourly rows against daily slots or days outside the range, are
    /// dropped. Slot order stays chronological.
    /// </summary>
    internal static List<UsagePeriodSlot> BuildChartSlots(string period, DateTime nowUtc, IEnumerable<UsageRow> rows) {
        List<UsagePeriodSlot> slots = BuildPeriodSlots(period, nowUtc);
        Dictionary<string, UsagePeriodSlot> slotByDate = new Dictionary<string, UsagePeriodSlot>(StringComparer.Ordinal);
        foreach (UsagePeriodSlot slot in slots) { slotByDate[slot.FullDate] = slot; }
        Dictionary<string, List<UsageRow>> rowsByDate = new Dictionary<string, List<UsageRow>>(StringComparer.Ordinal);
        // A null sequence acts as empty. Null rows and rows without a FullDate are skipped.
        foreach (UsageRow row in rows ?? Enumerable.Empty<UsageRow>()) {
            if (row == null || string.IsNullOrEmpty(row.FullDate)) { continue; }
            List<UsageRow> bucket;
            if (!rowsByDate.TryGetValue(row.FullDate, out bucket)) {
                bucket = new List<UsageRow>();
                rowsByDate.Add(row.FullDate, bucket);
            }

            bucket.Add(row);
        }

        foreach (KeyValuePair<string, List<UsageRow>> item in rowsByDate) {
            UsagePeriodSlot slot;
            if (slotByDate.TryGetValue(item.Key, out slot)) {
                slot.Rows.AddRange(item.Value);
                // HasData is set only for slots that received at least one row.
                slot.HasData = true;
            }
        }

        return slots;
    }

    internal static UsageData Parse(ApiResponse response) {
        Dictionary<string, object> data = response.Data;
        // A missing data object or rows array is a hard error, not an empty result.
        if (data == null) { throw new FormatException("用量响应缺少 data。"); }
        object[] rawRows = ApiResponse.Array(ApiResponse.Value(data, "rows"));
        if (rawRows == null) { throw new FormatException("用量响应缺少 rows。"); }
        UsageData result = new UsageData {
            CacheTokensNote = ApiResponse.Text(data, "cache_tokens_note"),
            QuotaPerPoint = Long(data, "quota_per_point"),
            Rows = new List<UsageRow>()
        };
        foreach (object item in rawRows) {
            Dictionary<string, object> row = ApiResponse.Object(item);
            if (row == null) { throw new FormatException("用量记录格式无效。"); }
            object bucketValue = ApiResponse.Value(row, "bucket_start");
            // A string bucket_start is read as a daily bucket. Anything else is read as Unix
            // seconds and shown as a Shanghai hour.
            if (bucketValue is string) {
                DateTime day;
                if (!DateTime.TryParseExact(bucketValue.ToString(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) {
                    throw new FormatException("用量日期格式无效。");
                }

                // The date is kept as a calendar day with no zone conversion, so it matches the
                // day slots directly.
                day = DateTime.SpecifyKind(day, DateTimeKind.Unspecified);
                result.Rows.Add(new UsageRow {
                    BucketLabel = day.ToString("MM/dd", CultureInfo.InvariantCulture),
                    FullDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ModelName = ApiResponse.Text(row, "model_name") ?? "未知模型",
                    InputTokens = Long(row, "input_tokens"),
                    CacheTokens = Long(row, "cache_tokens"),
                    OutputTokens = Long(row, "output_tokens"),
                    QuotaConsumed = Long(row, "quota_consumed"),
                    RequestCount = (int)Long(row, "request_count"),
                    Estimated = Bool(row, "estimated"),
                    Settled = Bool(row, "settled")
                });
            } else {
                DateTime utc = DateTimeOffset.FromUnixTimeSeconds(Long(row, "bucket_start")).UtcDateTime;
                // The source Kind is Utc, so ConvertTime shifts it by the Shanghai offset.
                DateTime shanghai = TimeZoneInfo.ConvertTime(utc, Shanghai);
                result.Rows.Add(new UsageRow {
                    BucketLabel = shanghai.ToString("HH:00", CultureInfo.InvariantCulture),
                    FullDate = shanghai.ToString("yyyy-MM-dd HH:00", CultureInfo.InvariantCulture),
                    ModelName = ApiResponse.Text(row, "model_name") ?? "未知模型",
                    InputTokens = Long(row, "input_tokens"),
                    CacheTokens = Long(row, "cache_tokens"),
                    OutputTokens = Long(row, "output_tokens"),
                    QuotaConsumed = Long(row, "quota_consumed"),
                    RequestCount = (int)Long(row, "request_count"),
                    Estimated = Bool(row, "estimated"),
                    Settled = Bool(row, "settled")
                });
            }

            result.Estimated = result.Estimated || Bool(row, "estimated");
            result.HasSettledRows = result.HasSettledRows || Bool(row, "settled");
            // A row with no parseable settled flag counts as unsettled, so both flags can be true
            // at once.
            result.HasUnsettledRows = result.HasUnsettledRows || !Bool(row, "settled");
        }

        return result;
    }

    /// <summary>
    /// Example: quota 1250000 with quotaPerPoint 0 uses 500000 and returns "2.50".
    /// </summary>
    internal static string FormatPoints(long quota, long quotaPerPoint) {
        long unit = quotaPerPoint > 0L ? quotaPerPoint : DefaultQuotaPerPoint;
        return ((double)quota / unit).ToString("0.00", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The value's text form is parsed as an integer; missing or non-integer text such as "12.5"
    /// yields 0.
    /// </summary>
    static long Long(Dictionary<string, object> row, string key) {
        object value = ApiResponse.Value(row, key);
        long result;
        if (value == null || !long.TryParse(value.ToString(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) {
            return 0L;
        }

        return result;
    }
    static bool Bool(Dictionary<string, object> row, string key) {
        object value = ApiResponse.Value(row, key);
        bool result;
        // Accepts "true" or "True" (a boxed bool prints the latter); "1" and missing values give
        // false.
        return value != null && bool.TryParse(value.ToString(), out result) && result;
    }
}
}
