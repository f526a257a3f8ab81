/*
 * Shows a preview of shared items and the devices they can be sent to. The constructor stores the
 * items, builds the preview once, and subscribes to the node's peer changes so the device lists
 * follow the node. Refresh splits the node's peers by IsKnown into two bound collections and sets
 * the visibility of each section and of the empty state from their counts. Clicking a device
 * passes it and every item to the app's sender. Closing the window also removes the peer
 * subscription.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Garrinia.App.Services;
using Garrinia.App.ViewModels;
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Protocol;

namespace Garrinia.App.Views;

/// <summary>
/// The panel opened from the system Share surface: previews the shared items
/// and lists known and nearby devices to send them to.
/// </summary>
public sealed partial class SendWindow : Window
{
    /// <summary>
    /// Changed only by Refresh, which passes these same instances to DeviceSync.Sync.
    /// </summary>
    public ObservableCollection<DeviceItem> Known { get; } = new();
    public ObservableCollection<DeviceItem> Nearby { get; } = new();

    /// <summary>
    /// An empty list makes the preview read "Nothing to send" and makes device clicks do nothing.
    /// </summary>
    private readonly IReadOnlyList<OutgoingItem> _items;

    public SendWindow(IReadOnlyList<OutgoingItem> items)
    {
        _items = items;
        InitializeComponent();

        Title = "Send with Garrinia";
        WindowHelper.ApplyBackdrop(this, Root, false);
        WindowHelper.UseCustomTitleBar(this, TitleBar, Root);
        WindowHelper.SetIcon(this);

        ShowPreview();
        var network = NetworkInfo.CurrentNetworkName();
        NetworkText.Text = network is null ? "Devices on this network" : "On " + network;

        // PeersChanged may be raised off the UI thread, so Refresh is queued onto this window's
        // dispatcher before it touches the bound collections. The node outlives the window, so the
        // handler goes when the window closes.
        EventHandler peersChanged = (_, _) =>
            DispatcherQueue.TryEnqueue(Refresh);
        App.Current.Node.PeersChanged += peersChanged;
        Closed += (_, _) => App.Current.Node.PeersChanged -= peersChanged;
        // Fills the lists once up front rather than waiting for the first PeersChanged event.
        Refresh();
    }

    /// <summary>
    /// Raises this window: resized, centered, and pulled forward.
    /// </summary>
    public void Present()
    {
        WindowHelper.Resize(this, 460, 600);
        WindowHelper.CenterOnScreen(this);
        WindowHelper.BringToFront(this);
    }

    private void ShowPreview()
    {
        if (_items.Count == 0)
        {
            PreviewTitle.Text = "Nothing to send";
            PreviewDetail.Text = "This item couldn't be read.";
            return;
        }

        var files = _items.Where(i => i.Offer.Kind == "file")
                          .ToList();
        // Used only when every item is a file. A null Size counts as 0, so files of 2 MB, 3 MB and
        // unknown size show 5 MB.
        if (files.Count == _items.Count)
        {
            // One glyph if every file's MIME type is photo or video, the other as soon as any file
            // is not.
            PreviewGlyph.Glyph = files.All(f => MimeTypes.IsPhotoOrVideo(f.Offer.Mime))
                ? "\uEB9F" : "\uE8A5";
            PreviewTitle.Text = files.Count == 1
                ? files[0].Offer.Name ?? "File" : $"{files.Count} files";
            PreviewDetail.Text = Format.Bytes(files.Sum(f => f.Offer.Size ?? 0));
            return;
        }

        // A single link or a single text item gets its own preview. Mixes such as a file plus a
        // link fall through to the summary at the end.
        if (_items.Count == 1 && _items[0].Offer.Kind == "url")
        {
            PreviewGlyph.Glyph = "\uE71B";
            PreviewTitle.Text = "Link";
            PreviewDetail.Text = _items[0].Offer.Url;
            return;
        }

        if (_items.Count == 1 && _items[0].Offer.Kind == "text")
        {
            PreviewGlyph.Glyph = "\uE8C8";
            PreviewTitle.Text = "Text";
            PreviewDetail.Text = _items[0].Offer.Text;
            return;
        }

        PreviewTitle.Text = Format.Items(_items);
    }

    private void Refresh()
    {
        var peers = App.Current.Node.Peers;
        DeviceSync.Sync(Known, peers.Where(p => p.IsKnown));
        DeviceSync.Sync(Nearby, peers.Where(p => !p.IsKnown));

        KnownSection.Visibility = Known.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NearbySection.Visibility = Nearby.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Shown only when both lists are empty, so it never appears beside a section.
        EmptyState.Visibility = Known.Count + Nearby.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnDeviceClick(object sender, ItemClickEventArgs e)
    {
        // Ignores clicks on anything other than a DeviceItem, and ignores all clicks when there is
        // nothing to send.
        if (e.ClickedItem is not DeviceItem device || _items.Count == 0)
            return;
        // The window stays open after sending, so the same items can go to several devices.
        await App.Current.Sender.SendAsync(device, _items);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e) => Close();
}
