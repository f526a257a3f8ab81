/*
 * Callback surface through which the listener reports received text and links, each stage of a
 * transfer, and pairing changes. Default bodies make every event optional, and NullReceiveSink
 * overrides none, so it ignores them all.
 */
namespace Garrinia.Core.Server;
using Garrinia.Core.Storage;

/// <summary>
/// Where incoming things get reported. Every method defaults to a no-op, so an implementation only
/// overrides what it cares about — or passes <see cref="NullReceiveSink.Instance"/>.
/// </summary>
public interface IReceiveSink
{
    public void TextReceived(PeerInfo from, string text) { }
    public void UrlReceived(PeerInfo from, string url) { }
    public void TransferStarted(InboundTransferInfo transfer) { }
    public void TransferProgress(InboundTransferInfo transfer, long bytesReceived) { }
    public void FileReceived(InboundTransferInfo transfer, ReceivedFile file) { }
    public void TransferCompleted(InboundTransferInfo transfer, IReadOnlyList<ReceivedFile> files) { }
    public void TransferCancelled(InboundTransferInfo transfer, string reason) { }
    public void DevicePaired(KnownDevice device) { }
    public void DeviceUnpaired(string deviceId) { }
    public void AddDeviceRequested(PeerInfo sender) { }
}

/// <summary>
/// Default interface methods are callable only through an IReceiveSink reference, not through a
/// NullReceiveSink-typed variable.
/// </summary>
public sealed class NullReceiveSink : IReceiveSink
{
    /// <summary>
    /// Holds no state, so one shared object serves every caller.
    /// </summary>
    public static readonly NullReceiveSink Instance = new();
}
