/*
 * Runs the app in one of two modes chosen by LaunchRequest. Send mode starts a node that does not
 * serve, collects the shared or command-line items into a send window, and exits when that window
 * closes. Resident mode starts a serving node, routes receive prompts and notification actions
 * through ReceiveCoordinator, and stays in the tray with lazily created windows that are then
 * reused. A static instance lets activations redirected by Program reach the running app, and each
 * one is marshalled onto the UI dispatcher. Exit tears down the tray, notifications and node once
 * before the application exits.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Garrinia.App.Services;
using Garrinia.App.Views;
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.App;

public partial class App : Application
{
    /// <summary>
    /// Set in the constructor, so Current throws if it is read before App is built.
    /// </summary>
    private static App? _instance;

    public static new App Current => _instance ?? throw new InvalidOperationException("App not started.");

    public LaunchRequest Launch { get; }
    public DispatcherQueue UI { get; private set; } = null!;
    public GarriniaNode Node { get; private set; } = null!;
    public ReceiveCoordinator Receiver { get; private set; } = null!;
    public SendCoordinator Sender { get; private set; } = null!;
    public AppState State { get; } = new();
    public Notifications Notes { get; } = new();

    private TrayIconService? _tray;
    private FlyoutWindow? _flyout;
    private SettingsWindow? _settings;
    private NearbyDevicesWindow? _addDevice;
    private Windows.UI.ViewManagement.UISettings? _uiSettings;
    private bool _exiting;
    /// <summary>
    /// Time of the last flyout hide; ToggleFlyout uses it to ignore a toggle that arrives within
    /// 400 ms of the flyout hiding, so it does not reopen at once.
    /// </summary>
    private DateTime _flyoutHiddenAt;

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garrinia");

    public App(LaunchRequest launch)
    {
        _instance = this;
        Launch = launch;
        InitializeComponent();
        // Marks every unhandled UI exception handled and logs it, so the tray process keeps
        // running instead of terminating.
        UnhandledException += (_, e) =>
        {
            e.Handled = true;
            Log(e.Exception);
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        UI = DispatcherQueue.GetForCurrentThread();
        // The dispatcher stays alive with no window open, which the tray needs; it ends only
        // through Exit.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;

        // Send mode returns before anything below runs, so Receiver, the tray and the settings
        // handlers stay unset in that mode.
        if (Launch.IsSend)
        {
            await RunSendModeAsync();
            return;
        }

        Notes.Invoked += a => UI.TryEnqueue(() => HandleNotification(a));
        Notes.Register();

        // Receiver must exist before Node because the node options take it as Prompt and Sink; its
        // lambdas read Node lazily and so only work once Node is assigned below.
        Receiver = new ReceiveCoordinator(UI, State, Notes, () => Node.Settings.Current.KnownPolicy, () => Node.Settings.Current.CopyReceivedFiles);
        Receiver.AddDeviceRequested += OnAddDeviceRequested;
        Receiver.PromptShown += () => { if (_flyout?.IsShown == true) _flyout.Present(); };

        Node = new GarriniaNode(new GarriniaNodeOptions
        {
            DataDirectory = DataDirectory,
            Protector = new DpapiProtector(),
            DefaultName = Environment.MachineName,
            Prompt = Receiver,
            Sink = Receiver
        });

        Sender = new SendCoordinator(Node, State);
        Node.PeersChanged += (_, _) => UI.TryEnqueue(RefreshDevices);

        // If serving fails, the error is logged, the user is told, and the node is started again
        // without serving so that sending still works.
        try
        {
            await Node.StartAsync(serve: true);
        }
        catch (Exception e)
        {
            Log(e);
            Notes.ShowInfo("Garrinia can't receive right now", "Another app may be blocking the network. You can still send.");
            await Node.StartAsync(serve: false);
        }

        RefreshDevices();

        _tray = new TrayIconService(ToggleFlyout, ShowSettings, OpenDownloads, Exit);
        UpdateTrayToolTip();
        Node.Settings.Changed += (_, _) => UI.TryEnqueue(UpdateTrayToolTip);

        _uiSettings = new Windows.UI.ViewManagement.UISettings();
        _uiSettings.ColorValuesChanged += (_, _) => UI.TryEnqueue(() => _tray?.UpdateIcon());

        // Runs on the thread pool so the shortcut update does not block the UI thread.
        if (Node.Settings.Current.SendToShortcut)
            _ = Task.Run(() => SendToShortcut.Set(true));

        // Handled last because HandleNotification needs Receiver and the flyout wiring already in
        // place.
        if (Launch.NotificationArguments is { } notification)
            HandleNotification(notification);

        if (!Launch.Silent)
            ShowFlyout();
    }

    /// <summary>
    /// Called from Program's Activated handler, which is not on the UI thread. It does nothing
    /// until OnLaunched has set UI and Node. Notification activations dispatch their arguments,
    /// startup-task activations stay silent, and every other kind shows the flyout.
    /// </summary>
    public static void OnRedirected(AppActivationArguments e)
    {
        var app = _instance;
        if (app?.UI is not { } ui) return;
        ui.TryEnqueue(() =>
        {
            if (app.Node is null) return;
            if (e.Kind == ExtendedActivationKind.AppNotification &&
                e.Data is Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs n)
            {
                app.HandleNotification(n.Arguments);
            }
            else if (e.Kind != ExtendedActivationKind.StartupTask)
                app.ShowFlyout();
        });
    }

    public void RefreshDevices() => State.SyncDevices(Node.Peers);

    public void ToggleFlyout()
    {
        if (_flyout?.IsShown == true) _flyout.HideFlyout();
        else if (DateTime.UtcNow - _flyoutHiddenAt >= TimeSpan.FromMilliseconds(400)) ShowFlyout();
    }

    public void ShowFlyout()
    {
        if (_flyout is null)
        {
            _flyout = new FlyoutWindow();
            _flyout.Hidden += () => _flyoutHiddenAt = DateTime.UtcNow;
        }
        // Refreshes discovery on every show so the device list is current when the flyout opens.
        Node.Discovery.Refresh();
        _flyout.Present();
    }

    public void ShowSettings()
    {
        _flyout?.HideFlyout();
        _settings ??= new SettingsWindow();
        _settings.Present();
    }

    public void ShowAddDevice()
    {
        _flyout?.HideFlyout();
        _addDevice ??= new NearbyDevicesWindow();
        _addDevice.Present();
    }

    public void OpenDownloads() => Shell.OpenFolder(Node.Settings.EffectiveSaveDirectory);

    /// <summary>
    /// Pairing only starts with a known peer that is currently nearby. The local task completes
    /// with the user's decision from the pairing window, and shown completes with that window so
    /// the outcome can be shown in it. Both use asynchronous continuations so that completing them
    /// on the UI thread does not run the node's pairing code inline there.
    /// </summary>
    public void StartPairing(string deviceId)
    {
        var peer = Node.Peers.FirstOrDefault(p => p.Id == deviceId);
        if (peer is null || !peer.IsNearby)
        {
            Notes.ShowInfo("Device not nearby", "Open Garrinia on the other device and try again.");
            return;
        }

        var local = new TaskCompletionSource<PairDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        var shown = new TaskCompletionSource<PairingWindow>(TaskCreationOptions.RunContinuationsAsynchronously);

        // PairAsync calls this back with the code to compare; the window is built on the UI
        // thread. The last argument tells the window whether the known-device policy is Auto.
        _ = RunPairingAsync(peer, local.Task, shown, code =>
        {
            UI.TryEnqueue(() =>
            {
                var window = PairingWindow.ForOutgoing(peer.Name, peer.Platform, code, Node.Settings.Current.KnownPolicy == KnownPolicy.Auto);
                window.Decided += d => local.TrySetResult(d);
                window.Present();
                shown.TrySetResult(window);
            });
        });
    }

    private async Task RunPairingAsync(PeerView peer, Task<PairDecision> local, TaskCompletionSource<PairingWindow> shown, Action<string> onCode)
    {
        PairOutcome outcome;
        try
        {
            // Runs pairing off the UI thread; any exception becomes Failed, so the user always
            // gets a result.
            outcome = await Task.Run(() => Node.PairAsync(peer.Id, local, onCode));
        }
        catch (Exception e)
        {
            Log(e);
            outcome = PairOutcome.Failed;
        }

        // Cancelled yields an empty message and leads to no notification; Failed and any other
        // outcome fall to "Couldn't reach".
        var message = outcome switch
        {
            PairOutcome.Paired => $"{peer.Name} added",
            PairOutcome.Refused => $"{peer.Name} said the codes don't match",
            PairOutcome.Busy => $"{peer.Name} isn't receiving right now",
            PairOutcome.Timeout => "No answer. Try again.",
            PairOutcome.Cancelled => "",
            _ => $"Couldn't reach {peer.Name}"
        };
        var success = outcome == PairOutcome.Paired;

        await Task.Yield();
        // If the window was shown, the outcome appears in it. Otherwise a non-empty message
        // becomes a notification. For example, Refused from peer "Desk" gives the title "Couldn't
        // add device" and the body "Desk said the codes don't match".
        if (shown.Task.IsCompletedSuccessfully) shown.Task.Result.ShowOutcome(message, success);
        else if (!string.IsNullOrEmpty(message)) Notes.ShowInfo(success ? message : "Couldn't add device", success ? "" : message);

        RefreshDevices();
    }

    private void OnAddDeviceRequested(PeerInfo peer) => StartPairing(peer.Id);

    private void UpdateTrayToolTip()
    {
        var s = Node.Settings.Current;
        // For example, a device named Laptop with receiving on shows "Garrinia · Receiving as
        // Laptop".
        _tray?.SetToolTip(s.Receiving ? $"Garrinia · Receiving as {s.Name}" : "Garrinia · Receiving is off");
    }

    private void HandleNotification(IDictionary<string, string> a)
    {
        // Missing keys leave action or req null. A null or unknown action shows the flyout, and a
        // null req is passed on as an empty string.
        a.TryGetValue("action", out var action);
        a.TryGetValue("req", out var req);

        switch (action)
        {
            case "accept": Receiver.ResolveTransfer(req ?? "", TransferDecision.Accept); break;
            case "acceptadd": Receiver.ResolveTransfer(req ?? "", TransferDecision.AcceptAndAddDevice); break;
            case "decline": Receiver.ResolveTransfer(req ?? "", TransferDecision.Decline); break;
            case "pairyes": Receiver.ResolvePair(req ?? "", true); break;
            case "pairno": Receiver.ResolvePair(req ?? "", false); break;
            case "pairopen": Receiver.FocusPair(req ?? ""); break;
            // The url and path cases match only when that key is present; otherwise the action
            // falls to default and shows the flyout.
            case "openurl" when a.TryGetValue("url", out var url): Shell.OpenUrl(url); break;
            case "copyurl" when a.TryGetValue("url", out var url): Shell.CopyText(url); break;
            case "openfile" when a.TryGetValue("path", out var path): Shell.OpenFile(path); break;
            case "show" when a.TryGetValue("path", out var path): Shell.ShowInFolder(path); break;
            default: ShowFlyout(); break;
        }
    }

    /// <summary>
    /// Builds a node with no prompt or sink and does not serve, and passes null state to
    /// SendCoordinator. If collecting items throws, the send window still opens with an empty list.
    /// Closing the window reports the share as completed, ignoring errors, disposes the node and
    /// exits.
    /// </summary>
    private async Task RunSendModeAsync()
    {
        Node = new GarriniaNode(new GarriniaNodeOptions
        {
            DataDirectory = DataDirectory,
            Protector = new DpapiProtector(),
            DefaultName = Environment.MachineName
        });

        await Node.StartAsync(serve: false);
        Sender = new SendCoordinator(Node, null);

        List<OutgoingItem> items;
        try
        {
            if (Launch.Share is { } share)
                items = await ItemCollector.FromDataAsync(share.Data);
            else
                items = ItemCollector.FromPaths(Launch.Files);
        }
        catch (Exception e)
        {
            Log(e);
            items = new List<OutgoingItem>();
        }

        var window = new SendWindow(items);
        window.Closed += async (_, _) =>
        {
            try
            {
                Launch.Share?.ReportCompleted();
            }
            catch { }

            await Node.DisposeAsync();
            Exit();
        };
        window.Present();
    }

    /// <summary>
    /// The _exiting flag makes teardown run once even when Exit is called more than once. In send
    /// mode the node is skipped because the window's Closed handler has already disposed it.
    /// base.Exit runs even if teardown throws.
    /// </summary>
    public new async void Exit()
    {
        if (_exiting) return;
        _exiting = true;
        try
        {
            _tray?.Dispose();
            Notes.Dispose();
            if (!Launch.IsSend && Node is not null) await Node.DisposeAsync();
        }
        catch (Exception e)
        {
            Log(e);
        }
        base.Exit();
    }

    /// <summary>
    /// Appends the exception with a universal sortable timestamp and swallows any I/O error, so
    /// logging from handlers never throws.
    /// </summary>
    public static void Log(Exception e)
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            File.AppendAllText(Path.Combine(DataDirectory, "garrinia.log"), $"{DateTimeOffset.Now:u} {e}\n");
        }
        catch { }
    }
}

public sealed class LaunchRequest
{
    public ExtendedActivationKind Kind { get; init; } = ExtendedActivationKind.Launch;
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    public ShareOperation? Share { get; init; }
    public IDictionary<string, string>? NotificationArguments { get; init; }
    public bool Silent { get; init; }
    /// <summary>
    /// Send mode means a share operation or at least one existing file or folder path.
    /// </summary>
    public bool IsSend => Share is not null || Files.Count > 0;

    /// <summary>
    /// Share, startup-task and notification activations return early. A share activation without
    /// share data falls through to the command line. Of the arguments, only those not starting with
    /// "-" that exist on disk are kept, as full paths. For example, ["--background"] gives no files
    /// with Silent true, so the launch is resident; ["C:\a.txt"], if that file exists, gives a send
    /// launch.
    /// </summary>
    public static LaunchRequest From(AppActivationArguments activation, string[] args)
    {
        switch (activation.Kind)
        {
            case ExtendedActivationKind.ShareTarget:
                if (activation.Data is Windows.ApplicationModel.Activation.IShareTargetActivatedEventArgs share)
                    return new LaunchRequest { Kind = activation.Kind, Share = share.ShareOperation };
                break;
            case ExtendedActivationKind.StartupTask:
                return new LaunchRequest { Kind = activation.Kind, Silent = true };
            case ExtendedActivationKind.AppNotification:
                if (activation.Data is Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs n)
                    return new LaunchRequest { Kind = activation.Kind, Silent = true, NotificationArguments = n.Arguments };
                break;
        }

        var paths = args
            .Where(a => !a.StartsWith("-", StringComparison.Ordinal))
            .Where(a => File.Exists(a) || Directory.Exists(a))
            .Select(Path.GetFullPath)
            .ToList();

        var background = args.Contains("--background", StringComparer.OrdinalIgnoreCase);

        return new LaunchRequest { Kind = activation.Kind, Files = paths, Silent = background };
    }
}
