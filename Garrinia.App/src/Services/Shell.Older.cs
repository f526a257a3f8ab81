/*
 * Wraps shell and clipboard actions: opening files and folders, revealing files in Explorer,
 * launching web links, and putting text or files on the clipboard. Most of these catch and ignore
 * failures.
 */
using System.Diagnostics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace Garrinia.App.Services;

/// <summary>Small helpers for talking to the shell: open, reveal, copy.</summary>
public static class Shell
{
    public static void OpenFile(string path) => Start(path);

    public static void ShowInFolder(string path)
    {
        // An existing file is selected in Explorer. Otherwise its parent folder is opened, and
        // created first if missing.
        if (File.Exists(path))
        {
            // explorer.exe needs a quoted path when it contains spaces.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
            {
                UseShellExecute = true
            });
        }
        else
        {
            // GetDirectoryName returns null for a root path, in which case the path itself is
            // opened.
            OpenFolder(Path.GetDirectoryName(path) ?? path);
        }
    }

    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Start(folder);
    }

    public static async void OpenUrl(string url)
    {
        // Only absolute http and https URLs are launched. Anything else is silently ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try { await Launcher.LaunchUriAsync(uri); } catch (Exception) { }
        }
    }

    public static void CopyText(string text)
    {
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(text);
        Clipboard.SetContent(package);
        // Flush keeps the clipboard content available after the app exits. A failure to flush is
        // ignored.
        try { Clipboard.Flush(); } catch (Exception) { }
    }

    /// <summary>
    /// If any path can't be loaded as a file, the whole copy is abandoned by the outer catch. An
    /// empty list returns without touching the clipboard.
    /// </summary>
    public static async Task CopyFilesAsync(IReadOnlyList<string> paths)
    {
        try
        {
            var items = new List<IStorageItem>();
            foreach (var p in paths)
                items.Add(await StorageFile.GetFileFromPathAsync(p));
            if (items.Count == 0) return;
            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            package.SetStorageItems(items);
            Clipboard.SetContent(package);
            try { Clipboard.Flush(); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    private static void Start(string target)
    {
        // UseShellExecute lets a file open in its default app and a folder open in Explorer.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
