using System.Collections.ObjectModel;
using Garrinia.App.ViewModels;
using Garrinia.Core;
using Garrinia.Core.Server;

namespace Garrinia.App.Services;

/// <summary>
/// The UI's whole picture of the app, kept as plain collections so it can be exercised
/// without a window.
/// </summary>
public sealed class AppState
{
    public ObservableCollection<DeviceItem> Devices { get; } = [];
    public ObservableCollection<PendingRequest> Pending { get; } = [];
    public ObservableCollection<RecentItem> Recent { get; } = [];

    public void SyncDevices(IReadOnlyList<PeerView> peers) => DeviceSync.Sync(Devices, peers);

    /// <summary>
    /// Newest first, capped at 20 entries. Older ones drop off the end.
    /// </summary>
    public void AddRecent(RecentItem item)
    {
        Recent.Insert(0, item);
        while (Recent.Count > 20)
            Recent.RemoveAt(Recent.Count - 1);
    }
}

/// <summary>
/// Reconciles an observable collection against the current peers in place, so devices keep
/// their identity and their progress as the set changes, instead of being rebuilt on every
/// refresh.
/// </summary>
public static class DeviceSync
{
    public static void Sync(ObservableCollection<DeviceItem> target, IEnumerable<PeerView> peers)
    {
        // Order: known devices first, then nearby ones, then by name without regard to case in the
        // current culture.
        var wanted = peers
            .OrderByDescending(p => p.IsKnown)
            .ThenByDescending(p => p.IsNearby)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Iterate backwards so removing an item doesn't shift the indices still to visit.
        for (int i = target.Count - 1; i >= 0; i--)
            // A device mid-send is kept even if it stopped advertising, and lingers until done.
            if (wanted.All(p => p.Id != target[i].Id) && !target[i].IsSending)
                target.RemoveAt(i);

        for (int i = 0; i < wanted.Count; i++)
        {
            var peer = wanted[i];
            var existing = target.FirstOrDefault(d => d.Id == peer.Id);
            if (existing is null)
            {
                existing = new DeviceItem(peer.Id);
                // Clamped, because devices kept mid-send can leave the list shorter or longer than
                // the wanted positions.
                target.Insert(Math.Min(i, target.Count), existing);
            }
            existing.Update(peer);

            int at = target.IndexOf(existing);
            // Items that are not wanted but are still sending end up after all the wanted ones.
            if (at != i && i < target.Count) target.Move(at, i);
        }
    }
}
