/*
 * Entry point that reads the activation, turns it into a LaunchRequest and starts App. Send
 * launches always run in their own process. Other launches register under one key, so a second
 * process forwards its activation to the first and exits. While forwarding, the main STA thread
 * blocks on an event with a COM-pumping wait until the redirect finishes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using WinRT;

namespace Garrinia.App;

public static class Program
{
    private const string MainInstanceKey = "Garrinia.Main";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateEvent(nint attributes, bool manualReset, bool initialState, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEvent(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("ole32.dll")]
    private static extern uint CoWaitForMultipleObjects(uint flags, uint timeout, int count, nint[] handles, out uint index);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private const uint CWMO_DEFAULT = 0;
    private const uint INFINITE = 0xFFFFFFFF;
    private const int ASFW_ANY = -1;

    [STAThread]
    static int Main(string[] args)
    {
        ComWrappersSupport.InitializeComWrappers();

        // A toast clicked while Garrinia isn't running starts it through the manifest's COM server;
        // the click reaches GetActivatedEventArgs only once this process has registered for toasts.
        if (Environment.CommandLine.Contains("----AppNotificationActivated:", StringComparison.Ordinal))
            new Services.Notifications().Register();

        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var launch = LaunchRequest.From(activation, args);

        // Send launches skip single-instance registration, so each send runs its own window and
        // process.
        if (!launch.IsSend)
        {
            var target = AppInstance.FindOrRegisterForKey(MainInstanceKey);
            // Another process already owns the key, so this one forwards its activation and exits.
            if (!target.IsCurrent)
            {
                RedirectAndWait(target, activation);
                return 0;
            }

            // Raised in the main instance for each activation another process redirects here.
            target.Activated += (_, e) => App.OnRedirected(e);
        }

        Application.Start(p =>
        {
            // Lets awaits in App resume on the UI dispatcher thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App(launch);
        });
        return 0;
    }

    /// <summary>
    /// The redirect runs on the thread pool while this STA thread waits on a manual-reset event
    /// with CoWaitForMultipleObjects, which keeps pumping COM during the wait. The finally block
    /// sets the event even if the redirect throws, so the infinite wait always ends.
    /// </summary>
    private static void RedirectAndWait(AppInstance target, AppActivationArguments activation)
    {
        var done = CreateEvent(0, true, false, null);
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                target.RedirectActivationToAsync(activation).AsTask().Wait();
            }
            finally
            {
                SetEvent(done);
            }
        });
        _ = CoWaitForMultipleObjects(CWMO_DEFAULT, INFINITE, 1, new[] { done }, out _);
        _ = CloseHandle(done);
        // Lets any process, including the main instance, take the foreground so it can bring its
        // window to the front.
        try { _ = AllowSetForegroundWindow(ASFW_ANY); } catch { }
    }
}
