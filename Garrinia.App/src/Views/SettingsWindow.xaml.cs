using System.Collections.ObjectModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage.Pickers;
using Garrinia.App.Services;
using Garrinia.App.ViewModels;
using Garrinia.Core;
using Garrinia.Core.Storage;

namespace Garrinia.App.Views;

/// <summary>
/// The settings window. Every control writes through at once (the node's setters or
/// Settings.Update); there is no Save button. App keeps one instance and calls Present again.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    public ObservableCollection<KnownDeviceRow> Known { get; } = new();
    public ObservableCollection<NearbyRow> Nearby { get; } = new();

    private static GarriniaNode Node => App.Current.Node;

    // Filling the controls from the settings raises their change events; this keeps those from
    // writing the same values back.
    private bool _loading;

    public SettingsWindow()
    {
        InitializeComponent();

        Title = "Garrinia settings";
        WindowHelper.ApplyBackdrop(this, Root, false);
        WindowHelper.UseCustomTitleBar(this, TitleBar, Root);
        WindowHelper.SetIcon(this);
        if (AppWindow.Presenter is OverlappedPresenter p) { p.IsMaximizable = false; p.IsMinimizable = false; }

        AppWindow.Closing += (s, e) =>
        {
            // Hidden, not closed, so Present can show this same window again. A name still being
            // typed is kept, since hiding the window doesn't move focus out of the box.
            e.Cancel = true;
            CommitName();
            AppWindow.Hide();
        };

        // PeersChanged (also raised when a known device changes) may arrive off the UI thread, so
        // Refresh is queued onto this window's dispatcher before it touches the lists.
        Node.PeersChanged += (_, _) => DispatcherQueue.TryEnqueue(Refresh);
    }

    public void Present()
    {
        Load();
        Refresh();
        Node.Discovery.Refresh();
        WindowHelper.Resize(this, 480, 640);
        WindowHelper.CenterOnScreen(this);
        WindowHelper.BringToFront(this);
    }

    private void Load()
    {
        var s = Node.Settings.Current;
        _loading = true;
        NameBox.Text = s.Name;
        ReceivingSwitch.IsOn = s.Receiving;
        KnownPolicyBox.SelectedIndex = (int)s.KnownPolicy;
        UnknownPolicyBox.SelectedIndex = (int)s.UnknownPolicy;
        SaveFolderText.Text = Node.Settings.EffectiveSaveDirectory;
        SendToSwitch.IsOn = s.SendToShortcut;
        CopySwitch.IsOn = s.CopyReceivedFiles;
        _loading = false;
    }

    private void Refresh()
    {
        // Rows are immutable snapshots, so both lists are simply rebuilt.
        var peers = Node.Peers;
        var global = Node.Settings.Current.KnownPolicy;
        Known.Clear();
        foreach (var d in Node.KnownDevices.All)
            Known.Add(new KnownDeviceRow(d, global, peers.Any(p => p.Id == d.Id && p.IsNearby)));
        Nearby.Clear();
        foreach (var p in peers.Where(p => !p.IsKnown && p.IsNearby))
            Nearby.Add(new NearbyRow(p.Id, p.Name, p.Platform));
    }

    // Only a real change is saved, since SetName also re-advertises the device on the network.
    private void CommitName()
    {
        if (NameBox.Text.Trim() != Node.Settings.Current.Name) Node.SetName(NameBox.Text);
    }

    private void OnNameLostFocus(object sender, RoutedEventArgs e) => CommitName();

    private void OnNameKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter) CommitName();
    }

    private void OnReceivingToggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) Node.SetReceiving(ReceivingSwitch.IsOn);
    }

    private void OnKnownPolicyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || KnownPolicyBox.SelectedIndex < 0) return;
        Node.Settings.Update(s => s.KnownPolicy = (KnownPolicy)KnownPolicyBox.SelectedIndex);
        // Rows that follow the default show the global policy in their subtitle.
        Refresh();
    }

    private void OnUnknownPolicyChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || UnknownPolicyBox.SelectedIndex < 0) return;
        Node.Settings.Update(s => s.UnknownPolicy = (UnknownPolicy)UnknownPolicyBox.SelectedIndex);
    }

    private async void OnChangeFolderClick(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker();
        picker.FileTypeFilter.Add("*");
        // WinUI 3 windows have no CoreWindow, so the picker is given its owner's handle.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        if (await picker.PickSingleFolderAsync() is not { } folder) return;
        Node.Settings.Update(s => s.SaveDirectory = folder.Path);
        SaveFolderText.Text = folder.Path;
    }

    private void OnSendToToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = SendToSwitch.IsOn;
        Node.Settings.Update(s => s.SendToShortcut = on);
        SendToShortcut.Set(on);
    }

    private void OnCopyToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = CopySwitch.IsOn;
        Node.Settings.Update(s => s.CopyReceivedFiles = on);
    }

    // The device id a row's menu item or button carries in Tag.
    private static string IdOf(object sender) => (string)((FrameworkElement)sender).Tag;

    // Each change to a known device raises PeersChanged, which redraws the list.
    private void OnPolicyDefaultClick(object sender, RoutedEventArgs e) => Node.SetPolicy(IdOf(sender), null);
    private void OnPolicyAutoClick(object sender, RoutedEventArgs e) => Node.SetPolicy(IdOf(sender), KnownPolicy.Auto);
    private void OnPolicyAskClick(object sender, RoutedEventArgs e) => Node.SetPolicy(IdOf(sender), KnownPolicy.Ask);

    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        var id = IdOf(sender);
        var box = new TextBox { Text = Known.FirstOrDefault(r => r.Id == id)?.Name ?? "" };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Rename device",
            Content = box,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // A blank name clears the local label, so the device's own name shows again.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) Node.Rename(id, box.Text);
    }

    private void OnBlockClick(object sender, RoutedEventArgs e)
    {
        var id = IdOf(sender);
        Node.SetBlocked(id, Known.FirstOrDefault(r => r.Id == id)?.IsBlocked != true);
    }

    private async void OnRemoveClick(object sender, RoutedEventArgs e) => await Node.RemoveDeviceAsync(IdOf(sender));

    private void OnAddClick(object sender, RoutedEventArgs e) => App.Current.StartPairing(IdOf(sender));
}
