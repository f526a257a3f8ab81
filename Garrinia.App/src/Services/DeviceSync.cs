/*
 * Reconciles the device grid against a fresh peer list in two passes: it first removes stale rows,
 * then inserts, updates and moves rows into sorted order.
 */
using System.Collections.ObjectModel;
using Garrinia.App.ViewModels;
using Garrinia.Core.Client;

namespace Garrinia.App.Services;

/// Brings an observable device collection in line with what discovery currently sees:
/// trusted devices first, then nearby ones, then by name; gone ones leave unless a
/// send to them is still running.
public static class DeviceSync
{
    public static void Sync(ObservableCollection<DeviceItem> target, IEnumerable<PeerView> peers)
    {
        // bool sorts false before true, so descending puts known peers first and then nearby ones;
        // names compare case-insensitively in the current culture.
        var wanted = peers
            .OrderByDescending(p => p.IsKnown)
            .ThenByDescending(p => p.IsNearby)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Let go of anything that is no longer around, updates in place otherwise so
        // selection and any in-progress state survive the rediscovery.
        for (int i = target.Count - 1; i >= 0; i--)
        {
            // A row that is mid-send is kept even when discovery no longer reports it, so its
            // progress stays on screen.
            if (!wanted.Any(p => p.Id == target[i].Id) && !target[i].IsSending)
            {
                target.RemoveAt(i);
            }
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            var peer = wanted[i];
            var item = target.FirstOrDefault(d => d.Id == peer.Id);
            if (item is null)
            {
                item = new(peer.Id);
                // Math.Min keeps the index in range while the collection is still shorter than
                // position i.
                target.Insert(Math.Min(i, target.Count), item);
            }
            item.Update(peer);
            int current = target.IndexOf(item);
            // Moving the row keeps the same DeviceItem instance and its bindings. For example, a
            // peer now sorted to 0 but found at 2 is moved from 2 to 0.
            if (current != i && i < target.Count)
            {
                target.Move(current, i);
            }
        }
    }
}
