/*
 * Holds the byte counts of a running download; Percent gives 0 while Total is zero or negative,
 * otherwise Received × 100 / Total.
 */
namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>Fortschritt eines Downloads in Bytes.</summary>
    public sealed class DownloadProgress
    {
        public long Received { get; init; }
        public long Total { get; init; }

        public double Percent => Total <= 0 ? 0d : Received * 100d / Total;
    }
}
