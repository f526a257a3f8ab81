/*
 * Turns sizes, offer item lists, platform codes and send exceptions into the display strings the
 * bindings show. DeviceItem and KnownDeviceRow use it for glyphs and platform names.
 */
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;

namespace Garrinia.App.ViewModels;

/// <summary>
/// Display helpers. Strings here because XAML bindings want them ready made.
/// </summary>
public static class Format
{
    /// <summary>
    /// Uses decimal steps of 1000 and keeps at most one decimal. For example, 1,500,000 divides to
    /// 1500, then to 1.5, giving "1.5 MB". Values under 1000 stay whole ("999 bytes", "1 byte"),
    /// and anything above the TB range keeps growing in TB.
    /// </summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];

        double value = bytes;
        int unit = 0;
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        return unit == 0 ? $"{bytes} {(bytes == 1 ? "byte" : "bytes")}" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Files with a null Size count as 0, and kinds other than file, text and url are ignored. An
    /// empty list gives "". For example, two files of 300 and 900 bytes plus one url give "2 files
    /// (1.2 KB), a link".
    /// </summary>
    public static string Items(IReadOnlyList<OfferItem> items)
    {
        var files = items.Where(i => i.Kind == "file").ToList();
        int texts = items.Count(i => i.Kind == "text");
        int urls = items.Count(i => i.Kind == "url");

        var parts = new List<string>();
        if (files.Count == 1)
            parts.Add(files[0].Name + " (" + Bytes(files[0].Size ?? 0) + ")");
        else if (files.Count > 1)
            parts.Add($"{files.Count} files ({Bytes(files.Sum(f => f.Size ?? 0))})");

        if (texts > 0) parts.Add(texts == 1 ? "text" : $"{texts} texts");
        if (urls > 0) parts.Add(urls == 1 ? "a link" : $"{urls} links");

        return string.Join(", ", parts);
    }

    public static string Items(IReadOnlyList<OutgoingItem> items) =>
        Items(items.Select(i => i.Offer).ToList());

    /// <summary>
    /// Only the mobile platforms get a separate glyph, and every other value shares one.
    /// </summary>
    public static string DeviceGlyph(string platform) => platform switch
    {
        "ios" or "android" => "\uE8EA",
        "macos" => "\uE7F8",
        "windows" => "\uE7F8",
        _ => "\uE7F8",
    };

    public static string PlatformName(string platform) => platform switch
    {
        "ios" => "iPhone",
        "android" => "Android",
        "macos" => "Mac",
        "windows" => "Windows",
        _ => "Device",
    };

    /// <summary>
    /// What the user needs to know when a send didn't go through.
    /// </summary>
    public static string SendError(Exception e)
    {
        // The request exception's flags are tested in a fixed order, so a request flagged both
        // declined and timed out reads "Declined".
        if (e is GarriniaRequestException z)
            return z.IsDeclined ? "Declined"
                : z.IsNotReceiving ? "Not receiving"
                : z.IsTimeout ? "No answer"
                : "Failed (" + z.ErrorCode + ")";

        // Arms match top to bottom by type, so subclasses land on their base's text; a
        // TaskCanceledException, for example, reads "Cancelled".
        return e switch
        {
            PinMismatchException => "Identity didn't match",
            DeviceUnreachableException => "Not nearby",
            HttpRequestException => "Couldn't connect",
            OperationCanceledException => "Cancelled",
            IOException => "Couldn't read file",
            _ => "Failed",
        };
    }
}
