using System;
using System.Globalization;

namespace ValdeVik.Client.Services
{
    /// <summary>
    /// Points shown as money for the points/yuan switch: 1 point = 1 yuan, the rate purchases are
    /// reconciled at (not the billing rate).
    /// </summary>
    internal static class PointsMoney
    {
        private const decimal YuanPerPoint = 1m;

        /// <summary>
        /// Yuan rounded up to one decimal, so a plan or balance is never shown as less than it is.
        /// Callers subtract two of these (total - base gives the bonus), so it stays a decimal.
        /// </summary>
        public static decimal ToYuanCeil(int points)
        {
            return Math.Ceiling(points * YuanPerPoint * 10m) / 10m;
        }

        /// <summary>For example 100 points gives "100.0".</summary>
        public static string FormatYuanCeil(int points)
        {
            return ToYuanCeil(points).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Spend in yuan from a fractional point count, to the fen like UsageClient.FormatPoints:
        /// 2.5 points gives "2.50".
        /// </summary>
        public static string FormatYuan(double points)
        {
            return (points * (double)YuanPerPoint).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
