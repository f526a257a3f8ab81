using Garrinia.Core.Protocol;

namespace Garrinia.Core.Client;

/// <summary>
/// One item to send. The stream is opened for each upload, so an item that is sent twice (to several
/// devices) is read twice from the source, not taken as a one-shot stream.
/// </summary>
public sealed class OutgoingItem
{
    public required OfferItem Offer { get; init; }
    /// <summary>
    /// Null for text and URL items, whose content travels in the offer itself.
    /// </summary>
    public Func<Stream>? OpenRead { get; init; }

    public static OutgoingItem FromFile(string path, string? mime = null)
    {
        // Length is read once here; the offer announces this size even if the file changes before
        // it is opened.
        var fi = new FileInfo(path);
        return new OutgoingItem
        {
            Offer = OfferItem.File(fi.Name, fi.Length, mime ?? MimeTypes.FromFileName(fi.Name)),
            OpenRead = () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous),
        };
    }

    /// <summary>
    /// open must return a new readable stream on each call, and size must match what it yields.
    /// </summary>
    public static OutgoingItem FromStream(string name, long size, Func<Stream> open, string? mime = null)
        => new()
        {
            Offer = OfferItem.File(name, size, mime ?? MimeTypes.FromFileName(name)),
            OpenRead = open,
        };

    public static OutgoingItem Text(string text) => new() { Offer = OfferItem.ForText(text) };
    public static OutgoingItem Url(string url) => new() { Offer = OfferItem.ForUrl(url) };
}
