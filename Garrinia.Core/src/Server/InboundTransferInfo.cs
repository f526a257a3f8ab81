/*
 * Describes one incoming transfer for the receive callbacks: its id, sender, offered items and
 * directories, with totals derived from the file items. FolderPaths can only be set from inside
 * the assembly.
 */
namespace Garrinia.Core.Server;

using System.Linq;

using Garrinia.Core.Protocol;

/// <summary>An incoming transfer.</summary>
public sealed class InboundTransferInfo
{
    private long? _totalBytes;

    public required string TransferId { get; init; }
    public required PeerInfo Sender { get; init; }
    public required IReadOnlyList<OfferItem> Items { get; init; }
    public IReadOnlyList<string> Dirs { get; init; } = [];
    public long TotalBytes
    {
        get
        {
            // Summed on the first read and cached, so later changes behind the Items list are not
            // reflected.
            _totalBytes ??= Items.Where(i => i.Kind == "file").Sum(i => i.Size ?? 0);
            return _totalBytes.Value;
        }
    }
    public int FileCount { get => Items.Count(i => i.Kind == "file"); }
    /// <summary>Folders the files were saved under.</summary>
    public IReadOnlyList<string> FolderPaths { get; internal set; } = [];
}
