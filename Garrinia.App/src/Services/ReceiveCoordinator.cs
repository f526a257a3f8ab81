/*
 * Receives callbacks from the network server on its own threads and turns them into UI changes by
 * posting each one to the dispatcher queue. Transfer and pairing prompts each park the network
 * thread's await on a TaskCompletionSource that is kept in a dictionary under an id. A later UI
 * action completes that source through ResolveTransfer, ResolvePair or the pairing window. A
 * received transfer's recent-list entry is kept in _active from start to completion or cancel, so
 * that progress and file callbacks can update it.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Dispatching;
using Garrinia.App.ViewModels;
using Garrinia.App.Views;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.App.Services;

/// <summary>
/// Turns the receive server's callbacks (which arrive on network threads) into app state and
/// notifications. Transfers prompt as a pending card + a toast; verification codes open
/// the pairing window.
/// </summary>
public sealed class ReceiveCoordinator : IReceivePrompt, IReceiveSink
{
    /// <summary>
    /// Open transfer prompts keyed by the server's request id. The dictionaries are concurrent
    /// because network threads add and remove entries while UI handlers look them up.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TransferDecision>> _transfers = new();
    /// <summary>
    /// Open pairing prompts keyed by an id made locally, because the pairing request carries none.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPair> _pairs = new();
    /// <summary>
    /// In-flight received transfers by transfer id. It is only read and written inside lambdas
    /// queued to the UI thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, RecentItem> _active = new();
    private readonly DispatcherQueue _ui;
    private readonly AppState _state;
    private readonly Notifications _notes;
    private readonly Func<KnownPolicy> _knownPolicy;
    private readonly Func<bool> _copyReceivedFiles;

    /// <summary>
    /// Fires when a peer asks to be added as a device.
    /// </summary>
    public event Action<PeerInfo>? AddDeviceRequested;

    /// <summary>Fires after a transfer prompt is posted.</summary>
    public event Action? PromptShown;

    public ReceiveCoordinator(DispatcherQueue ui, AppState state, Notifications notes,
        Func<KnownPolicy> knownPolicy, Func<bool> copyReceivedFiles)
    {
        _copyReceivedFiles = copyReceivedFiles;
        _ui = ui;
        _state = state;
        _notes = notes;
        _knownPolicy = knownPolicy;
    }

    // IReceivePrompt (from the network thread)

    public async Task<TransferDecision> ConfirmTransferAsync(TransferPromptRequest request, CancellationToken ct)
    {
        // Continuations run asynchronously, so a ResolveTransfer call made on the UI thread never
        // runs the network side's continuation inline.
        var tcs = new TaskCompletionSource<TransferDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second request with the same id replaces the earlier entry.
        _transfers[request.RequestId] = tcs;

        var card = new PendingRequest(request);
        _ui.TryEnqueue(() =>
        {
            _state.Pending.Insert(0, card);
            // The last two flags are !IsKnown and CanAddDevice, which let the toast show options
            // for an unknown sender.
            _notes.ShowTransferPrompt(request.RequestId, card.Title, card.Detail, !request.IsKnown, request.CanAddDevice);
            PromptShown?.Invoke();
        });

        try
        {
            // A cancelled token makes the await below throw instead of returning a decision, so
            // the server sees the cancellation.
            using var ctr = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task;
        }
        finally
        {
            _transfers.TryRemove(request.RequestId, out _);
            _notes.Remove(request.RequestId, "prompts");
            _ui.TryEnqueue(() => _state.Pending.Remove(card));
        }
    }

    public void ResolveTransfer(string requestId, TransferDecision decision)
    {
        // Ids that are unknown or already removed are ignored, and a second decision for the same
        // id is dropped by TrySetResult.
        if (_transfers.TryGetValue(requestId, out var tcs)) tcs.TrySetResult(decision);
    }

    public async Task<PairDecision> ConfirmPairingAsync(PairPromptRequest request, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString();
        var pending = new PendingPair();
        _pairs[id] = pending;

        _ui.TryEnqueue(() =>
        {
            // "Receive without asking" starts at the global policy (as in App.StartPairing), so no
            // per-device override is made unless the user changes it.
            var window = PairingWindow.ForIncoming(request.Sender.Name, request.Sender.Platform,
                request.Code, _knownPolicy() == KnownPolicy.Auto, request.AlreadyKnown);
            window.Decided += d => pending.Tcs.TrySetResult(d);
            pending.Window = window;
            window.Present();
            // The toast carries the same id, so its buttons can reach ResolvePair or FocusPair.
            _notes.ShowPairPrompt(id, request.Sender.Name, request.Code, request.AlreadyKnown);
        });

        try
        {
            using var ctr = ct.Register(() => pending.Tcs.TrySetCanceled(ct));
            return await pending.Tcs.Task;
        }
        finally
        {
            _pairs.TryRemove(id, out _);
            _notes.Remove(id, "prompts");
            _ui.TryEnqueue(() => pending.Window?.CloseQuietly());
        }
    }

    public void ResolvePair(string id, bool accepted)
    {
        if (!_pairs.TryGetValue(id, out var pending)) return;
        // Without a window, the known-device policy decides.
        // Receiving without asking then follows the global policy, as the checkbox does by default.
        var receiveWithoutAsking = pending.Window?.ReceiveWithoutAsking ?? _knownPolicy() == KnownPolicy.Auto;
        pending.Tcs.TrySetResult(new PairDecision(accepted, receiveWithoutAsking));
    }

    public void FocusPair(string id)
    {
        // This does nothing once the prompt has finished or before its window exists.
        if (_pairs.TryGetValue(id, out var p)) p.Window?.Present();
    }

    // IReceiveSink (network thread -> UI thread)

    public void TextReceived(PeerInfo from, string text)
    {
        _ui.TryEnqueue(() =>
        {
            Shell.CopyText(text);
            _notes.ShowText(from.Name, text);
            _state.AddRecent(new RecentItem
            {
                Kind = RecentKind.Text,
                Title = text.Length > 60 ? text[..60] + "…" : text,
                Subtitle = $"Text from {from.Name} · copied",
            });
        });
    }

    public void UrlReceived(PeerInfo from, string url)
    {
        _ui.TryEnqueue(() =>
        {
            _notes.ShowUrl(from.Name, url);
            _state.AddRecent(new RecentItem
            {
                Kind = RecentKind.Url,
                Url = url,
                Title = url,
                Subtitle = $"Link from {from.Name}",
            });
        });
    }

    public void TransferStarted(InboundTransferInfo transfer)
    {
        _ui.TryEnqueue(() =>
        {
            // A transfer counts as multi when it has directories or any item with a Path. Only
            // otherwise does a lone file get titled by its own name, or "File" if the name is
            // null.
            var multi = transfer.Dirs.Count > 0 ||
                        transfer.Items.Any(i => i.Path != null);
            var entry = new RecentItem
            {
                Kind = RecentKind.File,
                TransferId = transfer.TransferId,
                Title = multi ? Format.Items(transfer.Items, transfer.Dirs)
                            : transfer.FileCount == 1 ? transfer.Items.First(i => i.Kind == "file").Name ?? "File"
                            : Format.FileCount(transfer.FileCount),
                Subtitle = $"Receiving from {transfer.Sender.Name}",
                IsActive = true,
            };
            // The entry is stored before callbacks that are queued later look it up.
            _active[transfer.TransferId] = entry;
            _state.AddRecent(entry);
        });
    }

    public void TransferProgress(InboundTransferInfo transfer, long bytesReceived)
    {
        _ui.TryEnqueue(() =>
        {
            // A TotalBytes of zero skips the update, which avoids division by zero. For example,
            // 512 of 2048 bytes gives 25.
            if (_active.TryGetValue(transfer.TransferId, out var item) && transfer.TotalBytes > 0)
                item.Progress = 100.0 * bytesReceived / transfer.TotalBytes;
        });
    }

    public void FileReceived(InboundTransferInfo transfer, ReceivedFile file)
    {
        _ui.TryEnqueue(() =>
        {
            // Callbacks that arrive after completion or cancel find no entry and are dropped.
            if (!_active.TryGetValue(transfer.TransferId, out var item)) return;
            var path = file.FolderPath ?? file.SavedPath;
            // A file inside a delivered folder reports that folder, and the folder path is added
            // only once. A loose file's saved path is always added.
            if (file.FolderPath is null || !item.Paths.Contains(path)) item.Paths.Add(path);
        });
    }

    public void TransferCompleted(InboundTransferInfo transfer, IReadOnlyList<ReceivedFile> files)
    {
        _ui.TryEnqueue(() =>
        {
            if (_active.TryRemove(transfer.TransferId, out var item))
            {
                item.IsActive = false;
                item.Subtitle = $"From {transfer.Sender.Name} · {Format.Bytes(transfer.TotalBytes)}";
                item.RefreshActions();
            }

            // The paths are the delivered folders plus the loose files only, so files inside
            // folders are not listed twice. The copy is started and not awaited.
            var paths = transfer.FolderPaths.Concat(files.Where(f => f.FolderPath is null).Select(f => f.SavedPath)).ToList();
            if (paths.Count > 0 && _copyReceivedFiles()) _ = Shell.CopyFilesAsync(paths);
            _notes.ShowFiles(transfer.Sender.Name, paths);
        });
    }

    public void TransferCancelled(InboundTransferInfo transfer, string reason)
    {
        _ui.TryEnqueue(() =>
        {
            if (_active.TryRemove(transfer.TransferId, out var item))
            {
                item.IsActive = false;
                // The wording depends on whether any file arrived before the stop.
                item.Subtitle = item.Paths.Count > 0 ? $"From {transfer.Sender.Name} · stopped ({reason})" : $"From {transfer.Sender.Name} · {reason}";
                item.RefreshActions();
            }
        });
    }

    public void DevicePaired(KnownDevice device)
    {
        _ui.TryEnqueue(() => _notes.ShowInfo($"{device.DisplayName} added", "It's now one of your devices."));
    }

    /// <summary>
    /// This is implemented explicitly because the public event has the same name. It raises that
    /// event on the UI thread.
    /// </summary>
    void IReceiveSink.AddDeviceRequested(PeerInfo sender)
        => _ui.TryEnqueue(() => AddDeviceRequested?.Invoke(sender));

    private sealed class PendingPair
    {
        /// <summary>
        /// Like the transfer source, this completes without running the awaiting network code on
        /// the caller's thread.
        /// </summary>
        public TaskCompletionSource<PairDecision> Tcs { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public PairingWindow? Window { get; set; }
    }
}
