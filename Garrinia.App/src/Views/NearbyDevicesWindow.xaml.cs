/*
 * Keeps a window of peers that are nearby but not yet known in sync with the node's peer list.
 * While the window is shown, a three-second timer asks discovery to rescan, and each peer-change
 * event rebuilds the rows on the UI thread. Closing the window only hides it so Present can reuse
 * it, and clicking a row hides it and starts pairing with that peer.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;
using Garrinia.App.Services;
using Garrinia.App.ViewModels;
using Garrinia.Core;

namespace Garrinia.App.Views;

// Lists unknown peers found on the local network; clicking one starts pairing.
public sealed partial class NearbyDevicesWindow : Window
{
    private readonly DispatcherTimer _scan = new() { Interval = TimeSpan.FromSeconds(3) };

    public ObservableCollection<NearbyRow> Rows { get; } = new();

    public NearbyDevicesWindow()
    {
        InitializeComponent();

        Title = "Add device";
        WindowHelper.ApplyBackdrop(this, Root, false);
        WindowHelper.UseCustomTitleBar(this, TitleBar, Root);
        WindowHelper.SetIcon(this);
        if (AppWindow.Presenter is OverlappedPresenter p) { p.IsMaximizable = false; p.IsMinimizable = false; }

        AppWindow.Closing += (s, e) =>
        {
            // Cancelling the close keeps this window alive for the next Present, and hiding stops
            // the scan timer.
            e.Cancel = true;
            HideWindow();
        };

        App.Current.Node.PeersChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(Refresh);

        _scan.Tick += (_, _) => App.Current.Node.Discovery.Refresh();
    }

    public void Present()
    {
        Refresh();
        App.Current.Node.Discovery.Refresh();
        _scan.Start();
        WindowHelper.Resize(this, 440, 520);
        WindowHelper.CenterOnScreen(this);
        WindowHelper.BringToFront(this);
    }

    private void HideWindow()
    {
        _scan.Stop();
        AppWindow.Hide();
    }

    private void Refresh()
    {
        var nearby = App.Current.Node.Peers
            .Where(p => !p.IsKnown && p.IsNearby)
            .ToList();

        // The loop walks backwards so removals don't shift indices still to be checked, and it
        // removes only stale rows so existing rows stay in place.
        for (int i = Rows.Count - 1; i >= 0; i--)
        {
            if (!nearby.Any(p => p.Id == Rows[i].Id))
                Rows.RemoveAt(i);
        }

        foreach (var peer in nearby)
        {
            if (!Rows.Any(r => r.Id == peer.Id))
                Rows.Add(new NearbyRow(peer.Id, peer.Name, peer.Platform));
        }

        EmptyState.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeviceList.Visibility = Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnDeviceClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not NearbyRow row) return;
        // Hiding first stops the rescan timer before pairing starts.
        HideWindow();
        App.Current.StartPairing(row.Id);
    }
}
