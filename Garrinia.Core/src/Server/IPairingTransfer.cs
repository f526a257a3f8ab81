/*
 * Records passed between the listener and the UI for pairing and receiving. A pairing prompt
 * carries the sender and a code, and the user's PairDecision comes back. A transfer prompt lists
 * the offered items with their byte total, and ReceivedFile describes each file once it is
 * written.
 */
namespace Garrinia.Core.Server;
using System.Linq;
using Garrinia.Core.Protocol;
using Garrinia.Core.Storage;

/// <summary>What the pairing dialog needs to know.</summary>
public sealed record PairPromptRequest(PeerInfo Sender, string Code, bool AlreadyKnown = false);

/// <summary>
/// The user's answer to a pairing prompt.
/// </summary>
public sealed record PairDecision(bool Accepted, bool ReceiveWithoutAsking = true)
{
    /// <summary>
    /// Refusing also turns off receiving without asking, whereas the constructor default for that
    /// flag is true.
    /// </summary>
    public static readonly PairDecision Declined = new(false, false);
}

/// <summary>
/// What a receive dialog needs to show: who, what, how much.
/// </summary>
public sealed record TransferPromptRequest(
    string RequestId,
    PeerInfo Sender,
    bool IsKnown,
    IReadOnlyList<OfferItem> Items,
    IReadOnlyList<string>? Dirs = null)
{
    /// <summary>Whether “Add device” makes sense (not already paired).</summary>
    public bool CanAddDevice => !IsKnown;
    /// <summary>
    /// Only items of kind "file" count, and a file with no size adds 0, so sizes 100 and null total
    /// 100; this is recomputed on every read.
    /// </summary>
    public long TotalBytes => Items.Where(i => i.Kind == "file").Sum(i => i.Size ?? 0);
}

/// <summary>One file that's been received and written to disk.</summary>
public sealed record ReceivedFile(string ItemId, string OriginalName, string SavedPath, long Size, string Mime, string? FolderPath = null);
