/*
 * Sends outgoing items to a device on a thread-pool thread and mirrors progress and result onto
 * that device's card. At most one send per device is tracked in _running, and calling again while
 * it runs cancels it. The status text is cleared a few seconds later unless something newer has
 * replaced it.
 */
using System.Collections.Concurrent;
using Garrinia.App.ViewModels;
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Server;

namespace Garrinia.App.Services;

/// <summary>
/// Runs sends (one at a time per device) off the UI thread and surfaces progress/result on the device card.
/// </summary>
public sealed class SendCoordinator
{
    private readonly GarriniaNode _node;
    /// <summary>Null in send mode, which keeps no recent list.</summary>
    private readonly AppState? _state;
    /// <summary>
    /// Maps a device id to the token source of its running send. The entry is removed when the send
    /// ends.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new();

    public SendCoordinator(GarriniaNode node, AppState? state)
    {
        _node = node;
        _state = state;
    }

    public async Task<bool> SendAsync(DeviceItem device, IReadOnlyList<OutgoingItem> items)
    {
        // While a send is running, calling again cancels it and returns false, so the same action
        // both starts and stops a send.
        if (_running.TryGetValue(device.Id, out var running))
        {
            running.Cancel();
            return false;
        }

        if (items.Count == 0) return false;

        using var cts = new CancellationTokenSource();
        _running[device.Id] = cts;

        device.IsSending = true;
        device.Progress = 0;
        // An unknown device first has to accept on the other side.
        device.Status = device.IsKnown ? "Sending…" : "Waiting for accept…";

        // Progress<T> posts each report to the synchronization context captured here, so the card
        // is updated on that context.
        var progress = new Progress<SendProgress>(p =>
        {
            // The bar is held at 1 or above once progress arrives. A fraction of 0.004 shows 1
            // while the status reads "0%".
            device.Progress = Math.Max(1, p.Fraction * 100);
            device.Status = p.TotalBytes > 0 ? $"{(int)(p.Fraction * 100)}%" : "Sending…";
        });

        try
        {
            await Task.Run(() => _node.SendAsync(device.Id, items, progress, cts.Token), cts.Token);
            device.Progress = 100;
            device.Status = "Sent";
            _state?.AddRecent(new RecentItem
            {
                Kind = RecentKind.Sent,
                Title = Format.Items(items),
                Subtitle = $"Sent to {device.Name}",
            });
            return true;
        }
        catch (Exception ex)
        {
            device.Status = Format.SendError(ex, device.Name);
            if (ex is SendRefusedException || ex is GarriniaRequestException { ErrorCode: "no_space" })
                App.Current.Notes.ShowInfo(device.Status, "Nothing was sent.");
            return false;
        }
        finally
        {
            _running.Remove(device.Id);
            device.IsSending = false;
            // This is not awaited, so SendAsync returns without waiting for the clear.
            _ = ClearStatusLaterAsync(device);
        }
    }

    private static async Task ClearStatusLaterAsync(DeviceItem device)
    {
        var status = device.Status;
        await Task.Delay(TimeSpan.FromSeconds(4));
        // The status is cleared only if it is unchanged and no new send has started, so a later
        // send's status is never wiped.
        if (device.Status == status && !device.IsSending) device.Status = "";
    }
}
