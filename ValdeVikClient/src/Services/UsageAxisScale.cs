namespace ValdeVik.Client.Services
{
    /// <summary>A chart axis from UsageAxis.Nice: Intervals gridlines of Step each, up to Top.</summary>
    internal sealed class UsageAxisScale
    {
        public double Step;
        public double Top;
        public int Intervals;
    }
}
