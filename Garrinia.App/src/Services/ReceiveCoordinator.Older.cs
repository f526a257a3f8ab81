/*
 * Connects the receive pipeline to the UI. ConfirmTransferAsync and ConfirmPairingAsync each
 * register a TaskCompletionSource under an id, queue the prompt onto the UI thread, and await
 * until a Resolve call, the pairing window or the cancellation token completes it. Their finally
 * blocks always remove the entry and tear the prompt down. The sink callbacks do all their work
 * inside DispatcherQueue lambdas. A transfer's recent card is kept in _active from TransferStarted
 * until TransferCompleted or TransferCancelled, so progress and file events for an id that isn't
 * there are dropped.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Dispatching;
using Garrinia.App.ViewModels;
using Garrinia.App.Views;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.App.Services;

/// <summary>
/// Bridges the network receive pipeline to the UI: turns inbound offers and pairing requests into
/// prompts, waits for the user's decision, and reflects progress/completion back into recents
/// and notifications.
/// </summary>
public sealed class ReceiveCoordinator : IReceivePrompt, IReceiveSink
{
    private readonly DispatcherQueue _ui;
    private readonly AppState _state;
    private readonly Notifications _notes;
    private readonly Func<KnownPolicy> _knownPolicy;
    private readonly Func<bool> _copyReceivedFiles;

    /// <summary>
    /// Keyed by request id. These are concurrent dictionaries because prompts are registered by the
    /// awaiting caller while decisions arrive from notification actions and card buttons.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<TransferDecision>> _transfers = new();
    /// <summary>
    /// Keyed by a fresh GUID per request, so two pairing prompts can never share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingPair> _pairs = new();
    /// <summary>
    /// Every access to this dictionary happens inside a UI-thread lambda.
    /// </summary>
    private readonly ConcurrentDictionary<string, RecentItem> _active = new(); // transfer id → card

    /// <summary>Raised on the UI thread when a sender asks to be added as a device.</summary>
    public event Action<PeerInfo>? AddDeviceRequested;

    /// <summary>Raised once for each new incoming prompt, on the UI thread.</summary>
    public event Action? PromptShown;

    /// <summary>
    /// The policy and copy settings are delegates read at the moment of use, so a changed setting
    /// takes effect without rebuilding the coordinator.
    /// </summary>
    public ReceiveCoordinator(DispatcherQueue ui, AppState state, Notifications notes,
        Func<KnownPolicy> knownPolicy, Func<bool> copyReceivedFiles)
    {
        _copyReceivedFiles = copyReceivedFiles;
        _ui = ui;
        _state = state;
        _notes = notes;
        _knownPolicy = knownPolicy;
    }

    // ---- IReceivePrompt ----

    public async Task<TransferDecision> ConfirmTransferAsync(TransferPromptRequest request, CancellationToken ct)
    {
        // RunContinuationsAsynchronously stops a TrySetResult called from a UI button from running
        // the awaiting receive pipeline inline on that thread.
        var tcs = new TaskCompletionSource<TransferDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the prompt is queued, so a decision made as soon as the
        // card appears finds it. A repeated RequestId replaces the earlier entry.
        _transfers[request.RequestId] = tcs;

        var card = new PendingRequest(request);
        _ui.TryEnqueue(() =>
        {
            _state.Pending.Insert(0, card);
            _notes.ShowTransferPrompt(request.RequestId, card.Title, card.Detail, !request.IsKnown,
                request.CanAddDevice);
            PromptShown?.Invoke();
        });

        try
        {
            // TrySetCanceled makes the await throw to the caller. The Try methods mean whichever
            // of cancel or decision comes first wins. Disposing the registration detaches the
            // callback once the await ends.
            using (ct.Register(() => tcs.TrySetCanceled(ct)))
                return await tcs.Task;
        }
        finally
        {
            // Removing the entry first turns a late ResolveTransfer into a no-op. The card removal
            // is queued because Pending is only changed on the UI thread here.
            _transfers.TryRemove(request.RequestId, out _);
            _notes.Remove(request.RequestId, "prompts");
            _ui.TryEnqueue(() => _state.Pending.Remove(card));
        }
    }

    /// <summary>Called from the prompt's notification actions / card buttons.</summary>
    public void ResolveTransfer(string requestId, TransferDecision decision)
    {
        // Ids that are unknown or already finished are ignored, and a second decision for the same
        // id is dropped by TrySetResult.
        if (_transfers.TryGetValue(requestId, out var tcs))
            tcs.TrySetResult(decision);
    }

    public async Task<PairDecision?> ConfirmPairingAsync(PairPromptRequest request, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString();
        var pending = new PendingPair();
        _pairs[id] = pending;

        _ui.TryEnqueue(() =>
        {
            var window = PairingWindow.ForIncoming(request.Sender.Name, request.Sender.Platform, request.Code,
                policyAlreadyAlways: _knownPolicy() == KnownPolicy.AutoAccept,
                alreadyKnown: request.AlreadyKnown);
            // Both the window's Decided event and ResolvePair can complete the same task, and the
            // first one wins.
            window.Decided += d => pending.Tcs.TrySetResult(d);
            // Window is set only inside this queued lambda. Until it runs, ResolvePair and
            // FocusPair see null.
            pending.Window = window;
            window.Present();
            _notes.ShowPairPrompt(id, request.Sender.Name, request.Code, request.AlreadyKnown);
        });

        try
        {
            using (ct.Register(() => pending.Tcs.TrySetCanceled(ct)))
                return await pending.Tcs.Task;
        }
        finally
        {
            // Same teardown as transfers: the entry is removed and the notification withdrawn. The
            // window is closed on the UI thread if one was created.
            _pairs.TryRemove(id, out _);
            _notes.Remove(id, "prompts");
            _ui.TryEnqueue(() => pending.Window?.CloseQuietly());
        }
    }

    public void ResolvePair(string id, bool accepted)
    {
        if (!_pairs.TryGetValue(id, out var pending)) return;
        // The window's checkbox wins when a window exists. Otherwise the current policy is used.
        // For example, with no window and AutoAccept the result is PairDecision(accepted, true).
        var always = pending.Window?.ReceiveWithoutAsking ?? _knownPolicy() == KnownPolicy.AutoAccept;
        pending.Tcs.TrySetResult(new PairDecision(accepted, always));
    }

    public void FocusPair(string id)
    {
        if (_pairs.TryGetValue(id, out var pending))
            pending.Window?.Present();
    }

    private sealed class PendingPair
    {
        public TaskCompletionSource<PairDecision> Tcs { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public PairingWindow? Window { get; set; }
    }

    // ---- IReceiveSink ----

    public void TextReceived(PeerInfo from, string text)
    {
        _ui.TryEnqueue(() =>
        {
            // The text goes onto the clipboard before the notification is shown. The recent title
            // keeps at most 60 characters plus an ellipsis, so a 75-character text shows 61
            // characters.
            Shell.CopyText(text);
            _notes.ShowText(from.Name, text);
            _state.AddRecent(new RecentItem
            {
                Kind = RecentKind.Text,
                Title = text.Length > 60 ? text[..60] + "…" : text,
                Subtitle = $"Text from {from.Name} · copied"
            });
        });
    }

    public void UrlReceived(PeerInfo from, string url)
    {
        _ui.TryEnqueue(() =>
        {
            _notes.ShowUrl(from.Name, url);
            _state.AddRecent(new RecentItem { Kind = RecentKind.Url, Url = url, Title = url, Subtitle = $"Link from {from.Name}" });
        });
    }

    public void TransferStarted(InboundTransferInfo transfer)
    {
        _ui.TryEnqueue(() =>
        {
            // Only items of kind "file" are counted. With exactly one, the title is its name, or
            // "File" if the name is null. Any other count shows "{n} files", including "0 files".
            var fileCount = transfer.Items.Count(i => i.Kind == "file");
            var card = new RecentItem
            {
                Kind = RecentKind.Files,
                TransferId = transfer.TransferId,
                Title = fileCount == 1 ? transfer.Items.First(i => i.Kind == "file").Name ?? "File" : $"{fileCount} files",
                Subtitle = $"Receiving from {transfer.Sender.Name}",
                IsActive = true,
            };
            // Registering the card lets the later progress, file and completion callbacks find it
            // by transfer id.
            _active[transfer.TransferId] = card;
            _state.AddRecent(card);
        });
    }

    public void TransferProgress(InboundTransferInfo transfer, long bytesReceived)
    {
        _ui.TryEnqueue(() =>
        {
            // The TotalBytes guard avoids dividing by zero. For example, 250 of 1000 bytes gives a
            // progress of 25.0.
            if (_active.TryGetValue(transfer.TransferId, out var card) && transfer.TotalBytes > 0)
                card.Progress = 100.0 * bytesReceived / transfer.TotalBytes;
        });
    }

    public void FileReceived(InboundTransferInfo transfer, ReceivedFile file)
    {
        _ui.TryEnqueue(() =>
        {
            if (_active.TryGetValue(transfer.TransferId, out var card))
                card.Paths.Add(file.SavedPath);
        });
    }

    public void TransferCompleted(InboundTransferInfo transfer, IReadOnlyList<ReceivedFile> files)
    {
        _ui.TryEnqueue(() =>
        {
            // TryRemove means only the first completion or cancel updates the card. The clipboard
            // copy and the notification still run even when no card was found.
            if (_active.TryRemove(transfer.TransferId, out var card))
            {
                card.IsActive = false;
                card.Subtitle = $"From {transfer.Sender.Name} · {Format.Bytes(transfer.TotalBytes)}";
                card.RefreshActions();
            }
            var paths = files.Select(f => f.SavedPath).ToList();
            // Files are copied only when at least one path exists and the setting is on.
            // CopyFilesAsync isn't awaited and handles its own failures.
            if (paths.Count > 0 && _copyReceivedFiles())
                Shell.CopyFilesAsync(paths);
            _notes.ShowFiles(transfer.Sender.Name, paths);
        });
    }

    public void TransferCancelled(InboundTransferInfo transfer, string reason)
    {
        _ui.TryEnqueue(() =>
        {
            if (_active.TryRemove(transfer.TransferId, out var card))
            {
                card.IsActive = false;
                // A partly received transfer says "stopped". For example, with one file saved and
                // reason "declined", the subtitle is "From X · stopped (declined)".
                card.Subtitle = card.Paths.Count > 0
                    ? $"From {transfer.Sender.Name} · stopped ({reason})"
                    : $"From {transfer.Sender.Name} · {reason}";
                card.RefreshActions();
            }
        });
    }

    public void DevicePaired(KnownDevice device)
    {
        _ui.TryEnqueue(() => _notes.ShowInfo($"{device.DisplayName} added", "It's now one of your devices."));
    }

    /// <summary>
    /// Implemented explicitly so this interface method doesn't clash with the public event of the
    /// same name. The event is re-raised on the UI thread.
    /// </summary>
    void IReceiveSink.AddDeviceRequested(PeerInfo sender)
    {
        _ui.TryEnqueue(() => AddDeviceRequested?.Invoke(sender));
    }
}
