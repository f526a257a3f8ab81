/*
 * Holds the three observable lists the windows bind to. Devices are reconciled through DeviceSync,
 * and recent activity is kept newest first.
 */
using System.Collections.ObjectModel;
using Garrinia.App.ViewModels;

namespace Garrinia.App.Services;

/// The UI side of the app: the lists every window reads from.
public sealed class AppState
{
    public ObservableCollection<DeviceItem> Devices { get; } = [];
    public ObservableCollection<PendingRequest> Pending { get; } = [];
    public ObservableCollection<RecentItem> Recent { get; } = [];

    /// Keeps the device grid aligned with what discovery currently sees, updating it
    /// in place so the collection never reads as empty while a fresh list is applied.
    public void SyncDevices(IReadOnlyList<Core.Client.PeerView> peers) => DeviceSync.Sync(Devices, peers);

    public void AddRecent(RecentItem item)
    {
        // The newest item goes to the top and the list is trimmed from the end to 20 entries, so
        // the 21st insert drops the oldest.
        Recent.Insert(0, item);
        while (Recent.Count > 20)
        {
            Recent.RemoveAt(Recent.Count - 1);
        }
    }
}
