/*
 * Turns what the user chose (paths from Send To, the command line or the picker, or a share's data)
 * into items to send. A folder is sent whole: each file inside carries its path from the folder's
 * parent ("Photos/2020/a.jpg", the chosen folder's own name first), and each folder holding nothing
 * becomes a "dir" item so the receiver recreates it.
 */
using Windows.ApplicationModel.DataTransfer;
using Garrinia.Core.Client;
using Garrinia.Core.Protocol;

namespace Garrinia.App.Services;

public static class ItemCollector
{
    /// <summary>Paths that exist neither as a file nor as a folder are skipped.</summary>
    public static List<OutgoingItem> FromPaths(IReadOnlyList<string> paths)
    {
        var items = new List<OutgoingItem>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path)) AddFolder(items, path, Path.GetFileName(Path.TrimEndingDirectorySeparator(path)));
            else if (File.Exists(path)) items.Add(OutgoingItem.FromFile(path));
        }
        return items;
    }

    /// <summary>
    /// Files and folders through FromPaths; then a web link, or else text. A browser shares a page as
    /// both its link and its title or address as text, and the link alone is what is meant.
    /// </summary>
    public static async Task<List<OutgoingItem>> FromDataAsync(DataPackageView data)
    {
        var items = data.Contains(StandardDataFormats.StorageItems)
            ? FromPaths((await data.GetStorageItemsAsync()).Select(i => i.Path).ToList())
            : new List<OutgoingItem>();
        if (data.Contains(StandardDataFormats.WebLink))
            items.Add(OutgoingItem.Url((await data.GetWebLinkAsync()).AbsoluteUri));
        else if (data.Contains(StandardDataFormats.Text))
            items.Add(OutgoingItem.Text(await data.GetTextAsync()));
        return items;
    }

    private static void AddFolder(List<OutgoingItem> items, string folder, string relative)
    {
        var files = Directory.GetFiles(folder);
        var folders = Directory.GetDirectories(folder);
        if (files.Length == 0 && folders.Length == 0)
            items.Add(new OutgoingItem { Offer = new OfferItem { Kind = "dir", Name = Path.GetFileName(folder), Path = relative } });
        foreach (var file in files)
        {
            var item = OutgoingItem.FromFile(file);
            items.Add(new OutgoingItem { Offer = item.Offer with { Path = $"{relative}/{item.Offer.Name}" }, OpenRead = item.OpenRead });
        }
        foreach (var sub in folders) AddFolder(items, sub, $"{relative}/{Path.GetFileName(sub)}");
    }
}
