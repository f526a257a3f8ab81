namespace Garrinia.Core.Client;

/// <summary>Progress snapshot raised during an outbound file upload.</summary>
/// <param name="BytesSent">Bytes transmitted so far for the current file.</param>
/// <param name="TotalBytes">Total bytes of the current file.</param>
/// <param name="FileIndex">Zero based index of the file being transferred.</param>
/// <param name="FileCount">Total number of files in the transfer.</param>
public sealed record SendProgress(long BytesSent, long TotalBytes, int FileIndex, int FileCount)
{
    /// <summary>Fraction of the current file sent, between 0 and 1.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesSent / TotalBytes : 1.0;
}
