namespace Garrinia.Core.Protocol;

/// <summary>
/// One entry of a transfer offer. Kind is "file", "text" or "url" on the wire; the sending side
/// also uses "dir" for a folder to recreate (sent as the offer's Dirs, never as an item).
/// </summary>
public sealed record OfferItem
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Kind { get; init; } = "file";
    public string? Name { get; init; }
    public long? Size { get; init; }
    public string? Mime { get; init; }
    /// <summary>For a file inside a sent folder: its path from the folder's parent, '/'-separated ("Photos/2020/a.jpg").</summary>
    public string? Path { get; init; }
    public string? Text { get; init; }
    public string? Url { get; init; }

    public static OfferItem File(string name, long size, string mime) => new() { Kind = "file", Name = name, Size = size, Mime = mime };
    public static OfferItem ForText(string text) => new() { Kind = "text", Text = text };
    public static OfferItem ForUrl(string url) => new() { Kind = "url", Url = url };
}
