using Garrinia.Core.Storage;

namespace Garrinia.Core.Server;

/// <summary>
/// Everything the core hands to its embedder, or <see cref="NullReceiveSink"/> when there is none.
/// </summary>
public interface IReceiveSink
{
    // ---- Arrived content ------------------------------------------------------------
    void TextReceived(PeerInfo from, string text) { }
    /// <summary>
    /// Every member has an empty default body, so an embedder overrides only the events it cares
    /// about.
    /// </summary>
    void UrlReceived(PeerInfo from, string url) { }

    // ---- Files ----------------------------------------------------------------------
    void TransferStarted(InboundTransferInfo transfer) { }
    /// <summary>
    /// bytesReceived is a running count for the whole transfer. Compare it with
    /// transfer.TotalBytes, not with the size of one file.
    /// </summary>
    void TransferProgress(InboundTransferInfo transfer, long bytesReceived) { }
    void FileReceived(InboundTransferInfo transfer, ReceivedFile file) { }
    /// <summary>
    /// The transfer is reported by its info object, so embedders can pair start, progress and end
    /// events through TransferId.
    /// </summary>
    void TransferCompleted(InboundTransferInfo transfer, IReadOnlyList<ReceivedFile> files) { }
    void TransferCancelled(InboundTransferInfo transfer, string reason) { }

    // ---- Devices --------------------------------------------------------------------
    void DevicePaired(KnownDevice device) { }
    void DeviceUnpaired(string deviceId) { }

    /// <summary>A sender asked to be added as a known device.</summary>
    void AddDeviceRequested(PeerInfo sender) { }
}

/// <summary>
/// It relies entirely on the empty interface defaults, so every event is ignored.
/// </summary>
public sealed class NullReceiveSink : IReceiveSink
{
    public static readonly NullReceiveSink Instance = new();
}
