/*
 * Turns transfer contents, sizes, platforms and exceptions into short English wording for tiles,
 * prompts and status lines. Items groups entries that have a path under their top-level folder,
 * then appends loose files, texts and links in a fixed order. Bytes and FileCount do the number
 * wording that Items reuses.
 */
using Garrinia.Core.Protocol;

namespace Garrinia.App.ViewModels;

/// Wording for what is being sent/received and for the status lines.
public static class Format
{
    /// `dirs` are the chosen folders themselves (their own names count, so an empty
    /// folder still shows up as one); callers can leave it out and only top-level
    /// folders found in the item paths are told apart.
    public static string Items(IReadOnlyList<OfferItem> items, IReadOnlyList<string>? dirs = null)
    {
        // folders keeps first-seen order for the output, while byTop finds a folder by its
        // top-level name; both hold the same FolderSummary objects.
        var folders = new List<FolderSummary>();
        var byTop = new Dictionary<string, FolderSummary>(StringComparer.Ordinal);
        FolderSummary FolderOf(string path)
        {
            // The top segment is everything before the first '/', or the whole path when there is
            // none, so "Photos/trip/a.jpg" and "Photos" both land in "Photos".
            var i = path.IndexOf('/');
            var top = i < 0 ? path : path[..i];
            if (!byTop.TryGetValue(top, out var folder))
            {
                folder = new(top);
                byTop[top] = folder;
                folders.Add(folder);
            }
            return folder;
        }
        foreach (var item in items)
        {
            if (item.Kind == "file" && item.Path is { } path)
            {
                var folder = FolderOf(path);
                folder.Files++;
                folder.Bytes += item.Size ?? 0;
            }
            else if (item.Kind == "dir" && item.Path is { } dirPath)
            {
                // A dir entry only registers its folder, so a folder with no files still appears,
                // reading "empty folder".
                FolderOf(dirPath);
            }
        }
        foreach (var dir in dirs ?? [])
        {
            FolderOf(dir);
        }
        // Only files without a path are loose files here; files with a path were already counted
        // into their folder.
        var files = items.Where(i => i.Kind == "file" && i.Path == null).ToList();
        int texts = items.Count(i => i.Kind == "text");
        int urls = items.Count(i => i.Kind == "url");
        var parts = new List<string>();
        // A single folder with nothing else reads "Photos, 3 files, 2.4 MB". As soon as other
        // parts are present, each folder is bracketed instead, as "Photos (3 files, 2.4 MB)".
        bool folderAlone = folders.Count == 1 && files.Count == 0 && texts == 0 && urls == 0;
        foreach (var folder in folders)
        {
            var what = folder.Files == 0
                ? "empty folder"
                : $"{FileCount(folder.Files)}, {Bytes(folder.Bytes)}";
            parts.Add(folderAlone ? $"{folder.Name}, {what}" : $"{folder.Name} ({what})");
        }
        if (files.Count == 1)
        {
            parts.Add($"{files[0].Name} ({Bytes(files[0].Size ?? 0)})");
        }
        else if (files.Count > 1)
        {
            parts.Add($"{files.Count} files ({Bytes(files.Sum(f => f.Size ?? 0))})");
        }
        if (texts > 0)
        {
            parts.Add(texts == 1 ? "text" : $"{texts} texts");
        }
        if (urls > 0)
        {
            parts.Add(urls == 1 ? "a link" : $"{urls} links");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Passes no folder list, so only top-level folders found in the item paths are grouped.
    /// </summary>
    public static string Items(IReadOnlyList<Core.Client.OutgoingItem> items) =>
        Items(items.Select(i => i.Offer).ToList());

    /// <summary>
    /// N0 adds group separators for the current culture, so 1234 gives "1,234 files" under an
    /// English culture.
    /// </summary>
    public static string FileCount(int n) => n == 1 ? "1 file" : $"{n:N0} files";

    private sealed class FolderSummary(string name)
    {
        public string Name { get; } = name;
        public int Files { get; set; }
        public long Bytes { get; set; }
    }

    /// Decimal units; exact byte counts for anything below a kilobyte.
    public static string Bytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = 0;
        // Divides by 1000 until the value is below 1000 or the unit reaches TB. For 2,400,000
        // bytes the value goes to 2400 and then 2.4 at MB. The 0.# format prints this as "2.4 MB",
        // with one decimal that is dropped when it is zero.
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // Below 1000 the exact integer is printed, with singular "byte" only for 1, so 0 gives "0
        // bytes"; negative counts never divide and also end up here.
        return unit == 0 ? $"{bytes} {(bytes == 1 ? "byte" : "bytes")}" : $"{value:0.#} {units[unit]}";
    }

    /// Segoe Fluent Icons / MDL2: a phone for mobile platforms, a laptop for everything
    /// else.
    public static string DeviceGlyph(string platform) => platform switch
    {
        "ios" or "android" => "\uE8EA",
        "macos" => "\uE7F8",
        "windows" => "\uE7F8",
        _ => "\uE7F8",
    };

    /// <summary>
    /// Any platform string that is not recognised falls back to "Device".
    /// </summary>
    public static string PlatformName(string platform) => platform switch
    {
        "ios" => "iPhone",
        "android" => "Android",
        "macos" => "Mac",
        "windows" => "Windows",
        _ => "Device",
    };

    /// How a failed send reads to the person who pressed the button: what refused or
    /// vanished rather than whichever HTTP or socket detail was underneath.
    public static string SendError(Exception e, string? deviceName = null) => e switch
    {
        Core.Client.SendRefusedException refused => refused.Message,
        Core.Client.GarriniaRequestException { ErrorCode: "no_space" } =>
            deviceName is { Length: > 0 } d ? $"Not enough space on {d}" : "Not enough space",
        Core.Client.GarriniaRequestException { IsDeclined: true } => "Declined",
        Core.Client.GarriniaRequestException { IsNotReceiving: true } => "Not receiving",
        Core.Client.GarriniaRequestException { IsTimeout: true } => "No answer",
        Core.Client.GarriniaRequestException failed => $"Failed ({failed.ErrorCode})",
        Core.Client.PinMismatchException => "Identity didn't match",
        Core.DeviceUnreachableException => "Not nearby",
        HttpRequestException => "Couldn't connect",
        OperationCanceledException => "Cancelled",
        IOException => "Couldn't read file",
        _ => "Failed",
    };
}
