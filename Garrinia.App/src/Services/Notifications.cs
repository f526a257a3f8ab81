/*
 * Toasts through the Windows App SDK's AppNotificationManager. A toast or button carries the
 * arguments App.HandleNotification reads: "action", and "req" (a prompt's id), "url" or "path" as
 * the action needs; a toast without arguments opens the flyout. Prompts are tagged with their id in
 * the group "prompts", so ReceiveCoordinator can withdraw one once it is answered or expires.
 */
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Garrinia.App.Services;

public sealed class Notifications : IDisposable
{
    /// <summary>Per process: Program registers early for a toast launch, App.Notes again later.</summary>
    private static bool _registered;

    /// <summary>Per process, like the manager's one handler that raises it.</summary>
    private static event Action<IDictionary<string, string>>? _invoked;

    /// <summary>A clicked toast's or button's arguments, raised off the UI thread.</summary>
    public event Action<IDictionary<string, string>>? Invoked
    {
        add => _invoked += value;
        remove => _invoked -= value;
    }

    /// <summary>
    /// Makes this process the one clicks reach. The handler must be attached before Register, as
    /// the manager requires, and both may run only once.
    /// </summary>
    public void Register()
    {
        if (_registered) return;
        AppNotificationManager.Default.NotificationInvoked += (_, e) => _invoked?.Invoke(e.Arguments);
        AppNotificationManager.Default.Register();
        _registered = true;
    }

    public void ShowInfo(string title, string body) => Show(Build(title, body));

    public void ShowTransferPrompt(string id, string title, string detail, bool isUnknown, bool canAdd)
    {
        var toast = Build(title, detail, isUnknown ? "Not a known device" : "")
            .AddButton(Button("Accept", "accept", "req", id));
        if (canAdd) toast.AddButton(Button("Accept and add", "acceptadd", "req", id));
        Show(toast.AddButton(Button("Decline", "decline", "req", id)).SetTag(id).SetGroup("prompts"));
    }

    /// <summary>A click on the toast itself brings up the pairing window (pairopen).</summary>
    public void ShowPairPrompt(string id, string name, string code, bool alreadyKnown) =>
        Show(Build($"Add {name}?", $"Code {code}: check that {name} shows the same.", alreadyKnown ? "It's already one of your devices." : "")
            .AddArgument("action", "pairopen").AddArgument("req", id)
            .AddButton(Button("Codes match", "pairyes", "req", id))
            .AddButton(Button("Don't match", "pairno", "req", id))
            .SetTag(id).SetGroup("prompts"));

    public void ShowText(string sender, string text) =>
        Show(Build($"Text from {sender}", Cut(text), "Copied to the clipboard"));

    public void ShowUrl(string sender, string url) =>
        Show(Build($"Link from {sender}", Cut(url))
            .AddButton(Button("Open", "openurl", "url", url))
            .AddButton(Button("Copy", "copyurl", "url", url)));

    /// <summary>
    /// paths are the received loose files and folders. One item can be opened; for several, the
    /// first is shown in its folder, where the others lie too.
    /// </summary>
    public void ShowFiles(string sender, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        var one = paths.Count == 1;
        var toast = Build($"Received from {sender}", one ? Path.GetFileName(paths[0]) : $"{paths.Count} items")
            .AddArgument("action", one ? "openfile" : "show").AddArgument("path", paths[0]);
        if (one) toast.AddButton(Button("Open", "openfile", "path", paths[0]));
        Show(toast.AddButton(Button("Show in folder", "show", "path", paths[0])));
    }

    /// <summary>Called from network threads; the removal runs on without being awaited.</summary>
    public async void Remove(string tag, string group)
    {
        try
        {
            await AppNotificationManager.Default.RemoveByTagAndGroupAsync(tag, group);
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }

    public void Dispose()
    {
        if (_registered) AppNotificationManager.Default.Unregister();
        _registered = false;
    }

    /// <summary>Up to three lines; empty ones are left out.</summary>
    private static AppNotificationBuilder Build(params string[] lines)
    {
        var toast = new AppNotificationBuilder();
        foreach (var line in lines.Where(l => l.Length > 0)) toast.AddText(line);
        return toast;
    }

    private static AppNotificationButton Button(string content, string action, string key, string value) =>
        new AppNotificationButton(content).AddArgument("action", action).AddArgument(key, value);

    /// <summary>A toast's whole payload is limited to 5 KB, so long texts are shortened.</summary>
    private static string Cut(string text) => text.Length > 200 ? text[..200] + "…" : text;

    /// <summary>
    /// A toast that can't be shown (notifications turned off, payload too large) is logged rather
    /// than thrown into the caller.
    /// </summary>
    private static void Show(AppNotificationBuilder toast)
    {
        try
        {
            AppNotificationManager.Default.Show(toast.BuildNotification());
        }
        catch (Exception e)
        {
            App.Log(e);
        }
    }
}
