using Garrinia.App.ViewModels;
using Garrinia.Core;
using Garrinia.Core.Client;

namespace Garrinia.App.Services;

/// <summary>Sends with progress reflected into a device tile, and recents.</summary>
public sealed class SendCoordinator
{
    private readonly GarriniaNode _node;
    private readonly AppState _state;
    private readonly Dictionary<string, CancellationTokenSource> _running = new();

    public SendCoordinator(GarriniaNode node, AppState state)
    {
        _node = node;
        _state = state;
    }

    /// <summary>
    /// Sends, driving <paramref name="device"/>'s progress ring; a second call on the same
    /// device while one is running cancels it. Returns false when nothing was sent (cancelled,
    /// failed, or there was nothing to send).
    /// </summary>
    public async Task<bool> SendAsync(DeviceItem device, IReadOnlyList<OutgoingItem> items)
    {
        // A repeat call on a busy device acts as a cancel button for the running send, not a new
        // send.
        if (_running.TryGetValue(device.Id, out var already))
        {
            already.Cancel();
            return false;
        }
        if (items.Count == 0) return false;

        using var cts = new CancellationTokenSource();
        // _running is a plain Dictionary, so this relies on SendAsync being called from one thread
        // (the UI thread).
        _running[device.Id] = cts;
        device.IsSending = true;
        device.Progress = 0;
        device.Status = device.IsKnown ? "Sending…" : "Waiting for accept…";

        var progress = new Progress<SendProgress>(p =>
        {
            // Example: a fraction of 0.004 gives 0.4, shown as 1 so the ring isn't empty.
            device.Progress = Math.Max(1, p.Fraction * 100);          // at least a sliver, so 0% is visible
            device.Status = p.TotalBytes > 0 ? $"{(int)(p.Fraction * 100)}%" : "Sending…";
        });

        try
        {
            // The token also stops Task.Run from starting the send if cancelled before it is
            // scheduled.
            await Task.Run(() => _node.SendAsync(device.Id, items, progress, cts.Token), cts.Token);
            device.Progress = 100;
            device.Status = "Sent";
            _state?.AddRecent(new RecentItem
            {
                Kind = RecentKind.Sent,
                Title = Format.Items(items),
                Subtitle = $"Sent to {device.Name}"
            });
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, so a cancelled send reports through Format.SendError
            // and returns false.
            device.Status = Format.SendError(ex);
            return false;
        }
        finally
        {
            _running.Remove(device.Id);
            device.IsSending = false;
            // Fire-and-forget: after 4 seconds the status is cleared unless a newer send changed
            // it or is running.
            _ = ClearStatusLaterAsync(device);
        }
    }

    private static async Task ClearStatusLaterAsync(DeviceItem device)
    {
        var status = device.Status;
        await Task.Delay(TimeSpan.FromSeconds(4));
        // Compares with the status captured before the delay so a newer message is never wiped.
        if (device.Status == status && !device.IsSending)
            device.Status = "";
    }
}
