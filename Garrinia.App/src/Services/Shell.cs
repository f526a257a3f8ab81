/*
 * Wraps small shell actions: opening files, folders and http/https links through their default
 * handlers, selecting an item in Explorer, and putting text or storage items on the Windows
 * clipboard. Every action swallows its own failures, so none of these calls reports an error to
 * its caller.
 */
using System.Diagnostics;
using Windows.ApplicationModel.DataTransfer;

namespace Garrinia.App.Services;

/// <summary>Small bits of shell integration: open, reveal, copy text, put received files on the clipboard.</summary>
public static class Shell
{
    public static void OpenFile(string path) => Start(path);

    public static void ShowInFolder(string path)
    {
        // An existing item is opened in Explorer with that item selected. A missing one falls back
        // to its parent folder, which is created if needed, or to the path itself when it has no
        // parent.
        if (File.Exists(path) || Directory.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        else
            OpenFolder(Path.GetDirectoryName(path) ?? path);
    }

    public static void OpenFolder(string folder)
    {
        // Creating the folder first means a missing folder opens empty instead of failing.
        Directory.CreateDirectory(folder);
        Start(folder);
    }

    /// <summary>
    /// This is async void, so callers cannot await it. Any scheme other than absolute http or https
    /// is silently ignored.
    /// </summary>
    public static async void OpenUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(uri);
            }
            catch (Exception)
            {
                // no browser registered, or it declined
            }
        }
    }

    public static void CopyText(string text)
    {
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetText(text);
        Clipboard.SetContent(package);
        // Flush lets the text stay on the clipboard after the app exits. If Flush fails, the
        // content is still set.
        try { Clipboard.Flush(); } catch (Exception) { }
    }

    // Files (and delivered folders) on the clipboard as paste targets (CF_HDROP). A folder is set as
    // the folder itself, so it pastes as a folder rather than being flattened.
    public static async Task CopyFilesAsync(IReadOnlyList<string> paths)
    {
        try
        {
            var items = new List<Windows.Storage.IStorageItem>();
            foreach (var path in paths)
            {
                // Any path that is missing or unreadable throws, and the catch below then drops
                // the whole copy, not just that item.
                if (Directory.Exists(path))
                    items.Add(await Windows.Storage.StorageFolder.GetFolderFromPathAsync(path));
                else
                    items.Add(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
            }
            if (items.Count == 0) return;

            var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            package.SetStorageItems(items);
            Clipboard.SetContent(package);
            try { Clipboard.Flush(); } catch (Exception) { }
        }
        catch (Exception)
        {
        }
    }

    private static void Start(string target)
    {
        // Shell execute hands the target to its default handler, whether that is a file, a folder
        // or an app.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
