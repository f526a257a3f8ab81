using Garrinia.Core.Protocol;

namespace Garrinia.Core.Server;

/// <summary>A device as seen on the wire.</summary>
public sealed record PeerInfo(string Id, string Name, string Platform);

/// <summary>
/// Shown to the user when a device asks to pair.
/// </summary>
public sealed record PairPromptRequest(PeerInfo Sender, string Code, bool AlreadyKnown = false);

/// <summary>How the user answered a pairing prompt, possibly asking to be receivable in one step.</summary>
public sealed record PairDecision(bool Accepted, bool ReceiveWithoutAsking = true)
{
    /// <summary>
    /// Declining also turns off receiving without asking, so a refusal never grants that
    /// permission.
    /// </summary>
    public static readonly PairDecision Declined = new(false, false);
}

/// <summary>The questions a user is asked for one incoming transfer.</summary>
public sealed record TransferPromptRequest(
    string RequestId,
    PeerInfo Sender,
    bool IsKnown,
    IReadOnlyList<OfferItem> Items)
{
    /// <summary>Only a sender that is not yet known can be added as a device.</summary>
    public bool CanAddDevice => !IsKnown;

    /// <summary>
    /// Only items of kind "file" count toward the total, and a file with no size counts as zero. An
    /// empty list gives 0, and text or link items never add bytes.
    /// </summary>
    public long TotalBytes => Items.Where(i => i.Kind == "file").Sum(i => i.Size ?? 0);
}

/// <summary>A file that has been received and saved.</summary>
public sealed record ReceivedFile(string ItemId, string OriginalName, string SavedPath, long Size, string Mime);

/// <summary>An incoming transfer as reported to the embedder.</summary>
public sealed class InboundTransferInfo
{
    public required string TransferId { get; init; }
    public required PeerInfo Sender { get; init; }
    public required IReadOnlyList<OfferItem> Items { get; init; }

    /// <summary>
    /// Computed on every read, so the total follows the Items list. It uses the same rule as the
    /// transfer prompt's total, so the two figures match.
    /// </summary>
    public long TotalBytes => Items.Where(i => i.Kind == "file").Sum(i => i.Size ?? 0);
}
