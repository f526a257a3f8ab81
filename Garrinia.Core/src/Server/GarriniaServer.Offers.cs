using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Garrinia.Core.Identity;
using Garrinia.Core.Protocol;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Server;

/// <summary>
/// The Garrinia receiver: an HTTPS server that accepts pairings and transfers from peers.
/// It owns nothing about UI. Implement <see cref="IReceivePrompt"/> to decide
/// pairings and inbound transfers, and <see cref="IReceiveSink"/> to observe
/// what arrives.
/// </summary>
public sealed partial class GarriniaServer : IAsyncDisposable
{
    // ---- transfers ----------------------------------------------------

    private async Task HandleOffer(HttpContext ctx)
    {
        var body = await ReadBodyAsync(ctx, 1024 * 1024);
        if (body is null) { await WriteError(ctx, StatusCodes.Status413PayloadTooLarge, "too_large"); return; }

        TransferOffer? offer = null;
        try { offer = GarriniaJson.Deserialize<TransferOffer>(body); } catch (System.Text.Json.JsonException) { }
        if (offer is null || !IsValidOffer(offer)) { await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request"); return; }

        var settings = _settings.Current;
        var dirs = offer.Dirs ?? [];

        // Headers are unauthenticated claims. They are only used for the block check and as a
        // display fallback.
        var claimed = ClaimedSender(ctx);
        var known = _known.Get(claimed.Id);
        if (known?.Blocked == true) { await WriteError(ctx, StatusCodes.Status403Forbidden, "declined"); return; }
        // Checked after the block, as pairing does, so a blocked device gets "declined" either way.
        if (!settings.Receiving) { await WriteError(ctx, StatusCodes.Status403Forbidden, "not_receiving"); return; }

        // When the bearer token matches, the stored name and platform replace the claimed ones.
        // Only a known device skips the prompt, and only when its policy says so.
        var authenticated = Authenticate(ctx);
        var sender = authenticated is not null
            ? (claimed with { Name = authenticated.DisplayName, Platform = authenticated.Platform })
            : claimed;

        bool ask;
        if (authenticated is not null)
            ask = (authenticated.Policy ?? settings.KnownPolicy) == KnownPolicy.Ask;
        else if (settings.UnknownPolicy == UnknownPolicy.OnlyMine)
        {
            await WriteError(ctx, StatusCodes.Status403Forbidden, "declined");
            return;
        }
        else
            ask = true;

        // Refused before anyone is asked: accepting would only fail later. A sender the policy
        // declines is told "declined", not how full the disk is.
        if (!HasRoomFor(offer.Items!)) { await WriteError(ctx, StatusCodes.Status507InsufficientStorage, "no_space"); return; }

        var decision = TransferDecision.Accept;
        if (ask)
        {
            // The prompt ends on whichever comes first: the decision timeout or the sender
            // disconnecting.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            cts.CancelAfter(_options.DecisionTimeout);
            try
            {
                var request = new TransferPromptRequest(Guid.NewGuid().ToString(), sender, authenticated is not null, offer.Items!, dirs);
                decision = await _prompt.ConfirmTransferAsync(request, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout gets a 408 reply. After a disconnect, nobody is left to answer.
                if (!ctx.RequestAborted.IsCancellationRequested)
                    await WriteError(ctx, StatusCodes.Status408RequestTimeout, "timeout");
                return;
            }
            // If the sender hung up while the user decided, the decision is discarded and no
            // transfer is created.
            if (ctx.RequestAborted.IsCancellationRequested) return;
            if (decision == TransferDecision.AcceptAndAddDevice && authenticated is not null)
                decision = TransferDecision.Accept; // already paired
        }

        if (decision == TransferDecision.Decline) { await WriteError(ctx, StatusCodes.Status403Forbidden, "declined"); return; }

        var handle = new InboundTransfer(Guid.NewGuid().ToString(), sender, offer.Items!, dirs);
        // Top folders are chosen and declared folders created now, so empty folders arrive too.
        PrepareFolders(handle, _settings.EffectiveSaveDirectory, dirs);
        var hasWork = handle.Files.Count > 0;
        // Only offers with files are registered for uploads. A text, URL or folder-only offer is
        // complete once this response is sent.
        if (hasWork) _transfers[handle.Info.TransferId] = handle;

        // The reply goes out before sink callbacks, so a slow sink never delays the sender's
        // accept.
        await WriteJson(ctx, StatusCodes.Status200OK, new TransferAccepted { TransferId = handle.Info.TransferId });

        foreach (var item in offer.Items!)
        {
            if (item.Kind == "text" && item.Text is not null) _sink.TextReceived(sender, item.Text);
            else if (item.Kind == "url" && item.Url is not null) _sink.UrlReceived(sender, item.Url);
        }
        if (hasWork || dirs.Count > 0) _sink.TransferStarted(handle.Info);
        // Folders alone have nothing left to upload, so they are complete now.
        if (!hasWork && dirs.Count > 0) _sink.TransferCompleted(handle.Info, handle.Saved);
        if (decision == TransferDecision.AcceptAndAddDevice) _sink.AddDeviceRequested(sender);
    }

}
