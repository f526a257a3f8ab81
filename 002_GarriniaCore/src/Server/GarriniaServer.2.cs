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
    private readonly DeviceIdentity _identity;
    private readonly SettingsStore _settings;
    private readonly KnownDevicesStore _known;
    private readonly IReceivePrompt _prompt;
    private readonly IReceiveSink _sink;
    private readonly GarriniaServerOptions _options;

    private WebApplication? _app;
    private Timer? _sweeper;
    private readonly ConcurrentDictionary<string, InboundTransfer> _transfers = new(StringComparer.Ordinal);
    private readonly List<(string Id, PairSession Session)> _pairSessions = new();

    public int Port { get; private set; }

    public GarriniaServer(
        DeviceIdentity identity,
        SettingsStore settings,
        KnownDevicesStore known,
        IReceivePrompt prompt,
        IReceiveSink? sink = null,
        GarriniaServerOptions? options = null)
    {
        _identity = identity;
        _settings = settings;
        _known = known;
        _prompt = prompt;
        _sink = sink ?? NullReceiveSink.Instance;
        _options = options ?? new GarriniaServerOptions();
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_app is not null) throw new InvalidOperationException("Already started.");
        try
        {
            _app = await StartOnAsync(_options.ListenAddress, _options.Port, ct);
        }
        catch when (_options.Port != 0 || Equals(_options.ListenAddress, IPAddress.IPv6Any))
        {
            // Dual-stack IPv6Any can fail on hosts without IPv6, so the fallback swaps it for the
            // IPv4 wildcard. Any other address is kept as configured.
            var fallbackAddress = Equals(_options.ListenAddress, IPAddress.IPv6Any) ? IPAddress.Any : _options.ListenAddress;

            try
            {
                _app = await StartOnAsync(fallbackAddress, _options.Port, ct);
            }
            catch when (_options.Port != 0)
            {
                // Last resort: port 0 lets the OS choose a free port. The chosen value is read
                // back below, so callers must use Port, not the configured option.
                _app = await StartOnAsync(fallbackAddress, 0, ct);
            }
        }

        var addresses = _app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses;
        // The bound port can differ from the configured one after the port-0 fallback, so it is
        // taken from the live server addresses. Wildcard hosts are replaced with localhost before
        // parsing; only the port is used.
        Port = addresses.Select(a => new Uri(a.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost"))).First().Port;

        // Expiry is checked every 30 seconds. A stale transfer can therefore outlive
        // TransferExpiry by up to that much.
        _sweeper = new Timer(_ => SweepExpired(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private async Task<WebApplication> StartOnAsync(IPAddress address, int port, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = null; // file bodies are long-lived
            // Drops clients that average under 64 bytes per second once a 30 second grace period
            // has passed. Stalled uploads free their connection instead of holding it open
            // indefinitely.
            k.Limits.MinRequestBodyDataRate = new MinDataRate(64, TimeSpan.FromSeconds(30));
            k.Listen(address, port, listen =>
            {
                // HTTP/1.1 only, over TLS 1.2 or 1.3.
                listen.Protocols = HttpProtocols.Http1;
                listen.UseHttps(https =>
                {
                    https.ServerCertificate = _identity.Certificate;
                    https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                       | System.Security.Authentication.SslProtocols.Tls13;
                    // TLS here is confidentiality only. Knowing a device id
                    // must not be enough to impersonate it.
                    https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                });
            });
        });

        var app = builder.Build();
        MapRoutes(app);
        // A failed start disposes the half-built app, so the caller's retry starts from a fresh
        // builder.
        try
        {
            await app.StartAsync(ct);
            return app;
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    private void MapRoutes(IEndpointRouteBuilder app)
    {
        app.MapGet("/v1/info", HandleInfo);
        app.MapPost("/v2/pair/start", HandlePairStart);
        app.MapPost("/v2/pair/confirm", HandlePairConfirm);
        app.MapPost("/v1/unpair", HandleUnpair);
        app.MapPost("/v1/transfers", HandleOffer);
        app.MapPut("/v1/transfers/{transferId}/files/{itemId}", HandleUpload);
        app.MapDelete("/v1/transfers/{transferId}", HandleCancel);
        app.MapFallback(ctx => WriteError(ctx, 404, "not_found"));
    }

    // ---- /v1/info -----------------------------------------------------

    private Task HandleInfo(HttpContext ctx)
    {
        var settings = _settings.Current;
        return WriteJson(ctx, 200, new InfoResponse
        {
            Id = _identity.DeviceId,
            Name = settings.Name,
            Platform = "windows",
            Receiving = settings.Receiving
        });
    }

    // ---- pairing ------------------------------------------------------

    private void PrunePairSessionsLocked()
    {
        // A pairing session lives as long as a transfer decision may take. Certificates of expired
        // sessions are disposed before the entries are dropped, because the list holds the only
        // reference.
        var cutoff = DateTime.UtcNow - _options.DecisionTimeout;
        foreach (var expired in _pairSessions.Where(e => e.Session.Created < cutoff))
            expired.Session.Cert.Dispose();
        _pairSessions.RemoveAll(e => e.Session.Created < cutoff);
    }

    private async Task<T?> ReadPairJson<T>(HttpContext ctx) where T : class
    {
        var body = await ReadBodyAsync(ctx, 65536);
        if (body is null) { await WriteError(ctx, 413, "too_large"); return null; }
        T? req = null;
        try { req = GarriniaJson.Deserialize<T>(body); } catch (System.Text.Json.JsonException) { }
        if (req is null) { await WriteError(ctx, 400, "bad_request"); return null; }
        return req;
    }

    private async Task HandlePairStart(HttpContext ctx)
    {
        var req = await ReadPairJson<PairStartRequest>(ctx);
        if (req is null) return;

        // Ids are lowercased before validation, before the self-id comparison and before store
        // lookups. Ids differing only in case are therefore treated as the same device.
        var peerId = (req.Id ?? "").ToLowerInvariant();
        var commit = (req.Commit ?? "").ToLowerInvariant();
        if (!GarriniaProtocol.IsValidDeviceId(peerId) || peerId == _identity.DeviceId || !GarriniaProtocol.IsValidDeviceId(commit))
        {
            await WriteError(ctx, 400, "bad_request");
            return;
        }
        // A null result means the certificate failed the check against peerId, and the request is
        // rejected.
        var cert = PairingProof.SenderCertificate(req.Cert ?? "", peerId);
        if (cert is null) { await WriteError(ctx, 400, "bad_request"); return; }

        // Every rejection after this point disposes the parsed certificate, since it is never
        // stored.
        if (_known.Get(peerId)?.Blocked == true)
        {
            cert.Dispose();
            await WriteError(ctx, 403, "declined");
            return;
        }
        if (!_settings.Current.Receiving)
        {
            cert.Dispose();
            await WriteError(ctx, 403, "not_receiving");
            return;
        }

        var sessionId = Guid.NewGuid().ToString();
        var receiverNonce = Tokens.NewToken();
        lock (_pairSessions)
        {
            PrunePairSessionsLocked();
            // At most 8 sessions are kept. When full, the oldest entries are evicted and their
            // certificates disposed. Entries are appended in arrival order, so index 0 is the
            // oldest.
            while (_pairSessions.Count >= 8)
            {
                _pairSessions[0].Session.Cert.Dispose();
                _pairSessions.RemoveAt(0);
            }
            _pairSessions.Add((sessionId, new PairSession(
                peerId,
                Clean(req.Name, "Unknown device"),
                Clean(req.Platform, ""),
                cert,
                commit,
                receiverNonce,
                DateTime.UtcNow)));
        }

        await WriteJson(ctx, 200, new PairStartResponse { Session = sessionId, Nonce = receiverNonce });
    }

    private async Task HandleUnpair(HttpContext ctx)
    {
        var known = Authenticate(ctx);
        if (known is null) { await WriteError(ctx, 401, "unauthorized"); return; }
        // Removes the device whose token was presented. A peer can therefore only unpair itself.
        _known.Remove(known.Id);
        _sink.DeviceUnpaired(known.Id);
        ctx.Response.StatusCode = 204;
    }

    // ---- transfers ----------------------------------------------------

    private async Task HandleOffer(HttpContext ctx)
    {
        var body = await ReadBodyAsync(ctx, 1048576);
        if (body is null) { await WriteError(ctx, 413, "too_large"); return; }

        TransferOffer? offer = null;
        try { offer = GarriniaJson.Deserialize<TransferOffer>(body); } catch (System.Text.Json.JsonException) { }
        if (offer is null || !IsValidOffer(offer)) { await WriteError(ctx, 400, "bad_request"); return; }

        var settings = _settings.Current;
        if (!settings.Receiving) { await WriteError(ctx, 403, "not_receiving"); return; }

        // Headers are unauthenticated claims. They are only used for the block check and as a
        // display fallback.
        var claimed = ClaimedSender(ctx);
        var known = _known.Get(claimed.Id);
        if (known?.Blocked == true) { await WriteError(ctx, 403, "declined"); return; }

        // When the bearer token matches, the stored name and platform replace the claimed ones.
        // Only a known device skips the prompt, and only when its policy says so.
        var known2 = Authenticate(ctx);
        var sender = known2 is not null
            ? (claimed with { Name = known2.DisplayName, Platform = known2.Platform })
            : claimed;

        bool ask;
        if (known2 is not null)
            ask = (known2.Policy ?? settings.KnownPolicy) == KnownPolicy.Ask;
        else if (settings.UnknownPolicy == UnknownPolicy.OnlyMine)
        {
            await WriteError(ctx, 403, "declined");
            return;
        }
        else
            ask = true;

        var decision = TransferDecision.Accept;
        if (ask)
        {
            // The prompt ends on whichever comes first: the decision timeout or the sender
            // disconnecting.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            cts.CancelAfter(_options.DecisionTimeout);
            try
            {
                var request = new TransferPromptRequest(Guid.NewGuid().ToString(), sender, known2 is not null, offer.Items);
                decision = await _prompt.ConfirmTransferAsync(request, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout gets a 408 reply. After a disconnect, nobody is left to answer.
                if (!ctx.RequestAborted.IsCancellationRequested)
                    await WriteError(ctx, 408, "timeout");
                return;
            }
            // If the sender hung up while the user decided, the decision is discarded and no
            // transfer is created.
            if (ctx.RequestAborted.IsCancellationRequested) return;
            if (decision == TransferDecision.AcceptAndAddDevice && known2 is not null)
                decision = TransferDecision.Accept; // already paired
        }

        if (decision == TransferDecision.Decline) { await WriteError(ctx, 403, "declined"); return; }

        var transferId = Guid.NewGuid().ToString();
        var handle = new InboundTransfer(transferId, sender, offer.Items);
        var hasWork = handle.Files.Count > 0;
        // Only offers with files are registered for uploads. A text or URL-only offer is complete
        // once this response is sent.
        if (hasWork) _transfers[handle.Info.TransferId] = handle;

        // The reply goes out before sink callbacks, so a slow sink never delays the sender's
        // accept.
        await WriteJson(ctx, 200, new TransferAccepted { TransferId = handle.Info.TransferId });

        foreach (var item in offer.Items)
        {
            if (item.Kind == "text" && item.Text is not null) _sink.TextReceived(sender, item.Text);
            else if (item.Kind == "url" && item.Url is not null) _sink.UrlReceived(sender, item.Url);
        }
        if (hasWork) _sink.TransferStarted(handle.Info);
        if (decision == TransferDecision.AcceptAndAddDevice) _sink.AddDeviceRequested(sender);
    }

    private async Task HandleUpload(HttpContext ctx)
    {
        var transferId = ctx.Request.RouteValues["transferId"] as string ?? "";
        var fileId = ctx.Request.RouteValues["itemId"] as string ?? "";

        if (!_transfers.TryGetValue(transferId, out var transfer)) { await WriteError(ctx, 404, "not_found"); return; }
        if (!transfer.Files.TryGetValue(fileId, out var file)) { await WriteError(ctx, 404, "not_found"); return; }

        // Length must equal the offer exactly.
        var expected = file.Item.Size ?? 0;
        // A missing Content-Length is null and never equals expected, so chunked bodies are
        // rejected. Size is at least 0, as guaranteed by IsValidOffer.
        if (ctx.Request.ContentLength != expected) { await WriteError(ctx, 400, "length_mismatch"); return; }
        // Allows only one upload per file at a time, and none once the transfer is cancelled. A
        // concurrent or repeated PUT gets a 409.
        if (!transfer.TryBeginUpload(file)) { await WriteError(ctx, 409, "conflict"); return; }

        var directory = _settings.EffectiveSaveDirectory;
        string? temp = null;
        try
        {
            Directory.CreateDirectory(directory);
            // Hidden temp name with a fresh GUID. CreateNew makes a collision fail rather than
            // overwrite.
            temp = Path.Combine(directory, $".garrinia-{Guid.NewGuid():N}.partial");
            // Recorded so that cancellation or expiry can delete the partial file.
            file.TempPath = temp;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, transfer.Cancellation.Token);
            long received = 0;
            {
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    65536, FileOptions.Asynchronous))
                {
                    if (expected > 0) output.SetLength(expected); // may throw on full disk before we write a byte
                    var buffer = new byte[262144];
                    var lastReport = DateTime.UtcNow;
                    while (true)
                    {
                        var read = await ctx.Request.Body.ReadAsync(buffer.AsMemory(), linked.Token);
                        if (read == 0) break;
                        received += read;
                        // The overflowing chunk is never written. The mismatch check below then
                        // rejects the upload.
                        if (received > expected) break; // abort as soon as we see too many bytes
                        await output.WriteAsync(buffer.AsMemory(0, read), linked.Token);
                        transfer.Touch();
                        // Progress callbacks are throttled to about one per 150 ms.
                        if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(150))
                        {
                            lastReport = DateTime.UtcNow;
                            // Progress covers the whole transfer: bytes of finished files plus
                            // this file so far. Example: 3000 done + 500 received reports 3500.
                            _sink.TransferProgress(transfer.Info, transfer.CompletedBytes + received);
                        }
                    }
                }
            }

            // Covers a body that ended early as well as one that overflowed.
            if (received != expected)
            {
                TryDelete(temp);
                transfer.AbortUpload(file);
                await WriteError(ctx, 400, "length_mismatch");
                return;
            }

            // Publishing happens only after the full length has arrived. A partial file is never
            // visible under its final name.
            var finalPath = MoveIntoPlace(temp, directory, FileNames.Sanitize(file.Item.Name));
            var saved = new ReceivedFile(file.Item.Id, file.Item.Name ?? "", finalPath, expected, file.Item.Mime);
            var allDone = transfer.CompleteUpload(file, saved);

            ctx.Response.StatusCode = 201;
            _sink.TransferProgress(transfer.Info, transfer.CompletedBytes);
            _sink.FileReceived(transfer.Info, saved);
            if (allDone)
            {
                // TryRemove makes completion mutually exclusive with cancel, expiry and shutdown.
                // Only the caller that removes the entry reports the outcome and disposes it.
                if (_transfers.TryRemove(transferId, out _))
                {
                    _sink.TransferCompleted(transfer.Info, transfer.Saved);
                    transfer.Dispose();
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException)
        {
            if (temp is not null) TryDelete(temp);
            transfer.AbortUpload(file);
            if (!ctx.RequestAborted.IsCancellationRequested && !ctx.Response.HasStarted)
            {
                // Cancelling the transfer token means the transfer was cancelled, expired or shut
                // down, so the sender gets a 404 rather than a 400.
                var gone = transfer.Cancellation.IsCancellationRequested; // includes disposal during shutdown
                await WriteError(ctx, gone ? 404 : 400, gone ? "not_found" : "bad_request");
            }
        }
    }

    private Task HandleCancel(HttpContext ctx)
    {
        var transferId = ctx.Request.RouteValues["transferId"] as string ?? "";
        // Cancel always answers 204, including for unknown or already finished ids.
        if (_transfers.TryRemove(transferId, out var transfer))
        {
            transfer.CancelAndCleanUp();
            _sink.TransferCancelled(transfer.Info, "cancelled by sender");
            transfer.Dispose();
        }
        // Nothing is written here.
        ctx.Response.StatusCode = 204;
        return Task.CompletedTask;
    }

    // ---- helpers ------------------------------------------------------

    /// <summary>
    /// Returns the known device when the request carries its token, or null.
    /// </summary>
    private KnownDevice? Authenticate(HttpContext ctx)
    {
        var id = ctx.Request.Headers["X-Garrinia-Id"].ToString().ToLowerInvariant();
        var auth = ctx.Request.Headers.Authorization.ToString();
        // Both the id header and a Bearer scheme are required. The scheme name is matched
        // case-insensitively.
        if (!GarriniaProtocol.IsValidDeviceId(id) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var presented = auth["Bearer ".Length..].Trim();
        var known = _known.Get(id);
        // Blocked devices and devices without an issued token never authenticate.
        if (known is null || known.Blocked || string.IsNullOrEmpty(known.IssuedToken)) return null;
        // The comparison takes the same time whether or not the token matches early, so timing
        // gives nothing away about the stored token.
        return Tokens.FixedTimeEquals(presented, known.IssuedToken) ? known : null;
    }

    private static PeerInfo ClaimedSender(HttpContext ctx)
    {
        var h = ctx.Request.Headers;
        var id = h["X-Garrinia-Id"].ToString().ToLowerInvariant();
        string name;
        // The name header is percent-decoded. If decoding throws, the raw header value is used
        // instead.
        try { name = Uri.UnescapeDataString(h["X-Garrinia-Name"].ToString()); }
        catch (UriFormatException) { name = h["X-Garrinia-Name"].ToString(); }
        return new PeerInfo(id, Clean(name, "Unknown device"), Clean(h["X-Garrinia-Platform"].ToString(), ""));
    }

    private static string Clean(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Control characters are removed and surrounding whitespace trimmed, then the result is
        // cut to 100 chars. Example: "\tPhone\n" becomes "Phone". An input of only control
        // characters falls back.
        var cleaned = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length > 100) cleaned = cleaned[..100];
        return cleaned.Length == 0 ? fallback : cleaned;
    }

    private static bool IsValidOffer(TransferOffer offer)
    {
        // An offer needs at least one item, and item ids must be non-empty and unique. Duplicates
        // would break the per-file dictionary.
        if (offer.Items is null || offer.Items.Count == 0) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in offer.Items)
        {
            if (item is null || string.IsNullOrEmpty(item.Id) || !ids.Add(item.Id)) return false;
            switch (item.Kind)
            {
                // Files need a declared size of 0 or more. URLs must be absolute.
                case "file" when item.Size is >= 0: break;
                case "text" when item.Text is not null: break;
                case "url" when Uri.TryCreate(item.Url, UriKind.Absolute, out _): break;
                default: return false;
            }
        }
        return true;
    }

    private static async Task<byte[]?> ReadBodyAsync(HttpContext ctx, int limit)
    {
        // The declared length is checked first, then actual bytes are counted. An undeclared or
        // understated body is still capped at the limit.
        if (ctx.Request.ContentLength > limit) return null;
        await using var ms = new MemoryStream();
        var buffer = new byte[16384];
        while (true)
        {
            var n = await ctx.Request.Body.ReadAsync(buffer.AsMemory(), ctx.RequestAborted);
            if (n == 0) break;
            if (ms.Length + n > limit) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    private static string MoveIntoPlace(string temp, string directory, string sanitizedName)
    {
        // Tries up to 10000 candidate names, skipping any taken by a file or a directory.
        for (var attempt = 0; attempt < 10000; attempt++)
        {
            var target = Path.Combine(directory, FileNames.CandidateName(sanitizedName, attempt));
            if (File.Exists(target) || Directory.Exists(target)) continue;
            try
            {
                File.Move(temp, target, overwrite: false); // atomic exclusive publish
                return target;
            }
            catch (IOException) when (File.Exists(target))
            {
                continue; // raced with another file; pick the next candidate
            }
        }
        throw new IOException("No free file name.");
    }

    /// <summary>
    /// Best effort: failures to delete are swallowed.
    /// </summary>
    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static Task WriteError(HttpContext ctx, int status, string code)
        => WriteJson(ctx, status, new ErrorResponse { Error = code });

    private static async Task WriteJson<T>(HttpContext ctx, int status, T value)
    {
        var body = GarriniaJson.SerializeToUtf8(value);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength = body.Length;
        await ctx.Response.Body.WriteAsync(body, ctx.RequestAborted);
    }

    private void SweepExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var (id, transfer) in _transfers)
        {
            // TryRemove ensures a transfer finishing at the same moment is not also reported as
            // expired.
            if (now - transfer.LastActivity > _options.TransferExpiry && _transfers.TryRemove(id, out _))
            {
                transfer.CancelAndCleanUp();
                _sink.TransferCancelled(transfer.Info, "expired");
                transfer.Dispose();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _sweeper?.Dispose();
        // Transfers are cancelled first, so running uploads stop and delete their partial files
        // before the host is stopped.
        foreach (var (id, transfer) in _transfers)
        {
            if (_transfers.TryRemove(id, out _))
            {
                transfer.CancelAndCleanUp();
                transfer.Dispose();
            }
        }
        if (_app is not null)
        {
            // Shutdown waits at most 2 seconds for in-flight requests.
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try { await _app.StopAsync(stop.Token); } catch (OperationCanceledException) { }
            await _app.DisposeAsync();
            _app = null;
        }
    }

    private sealed record PairSession(string Id, string Name, string Platform,
        System.Security.Cryptography.X509Certificates.X509Certificate2 Cert,
        string Commit, string ReceiverNonce, DateTime Created);

    private enum FileState { Pending, Uploading, Done }

    private sealed class InboundFile
    {
        public required OfferItem Item { get; init; }
        public FileState State { get; set; }
        public string? TempPath { get; set; }
    }

    /// <summary>
    /// Per-offer state.
    /// </summary>
    private sealed class InboundTransfer : IDisposable
    {
        public InboundTransferInfo Info { get; }
        public Dictionary<string, InboundFile> Files { get; }
        public CancellationTokenSource Cancellation { get; } = new();
        public DateTime LastActivity { get; private set; } = DateTime.UtcNow;
        private readonly object _gate = new();
        private long _completedBytes;
        private readonly List<ReceivedFile> _saved = new();

        public long CompletedBytes { get { lock (_gate) return _completedBytes; } }
        public IReadOnlyList<ReceivedFile> Saved { get { lock (_gate) return _saved.ToList(); } }

        public InboundTransfer(string id, PeerInfo sender, IReadOnlyList<OfferItem> items)
        {
            Info = new InboundTransferInfo { TransferId = id, Sender = sender, Items = items };
            Files = items.Where(i => i.Kind == "file")
                         .ToDictionary(i => i.Id, i => new InboundFile { Item = i }, StringComparer.Ordinal);
        }

        public void Touch() => LastActivity = DateTime.UtcNow;

        public bool TryBeginUpload(InboundFile f)
        {
            lock (_gate)
            {
                // Only a Pending file may start. A Done file is never uploaded twice.
                if (f.State != FileState.Pending || Cancellation.IsCancellationRequested) return false;
                f.State = FileState.Uploading;
                Touch();
                return true;
            }
        }

        public void AbortUpload(InboundFile f)
        {
            lock (_gate)
            {
                // Only an Uploading file goes back to Pending, so a retry can start. A Done file
                // stays Done.
                if (f.State == FileState.Uploading) f.State = FileState.Pending;
                f.TempPath = null;
            }
        }

        /// <summary>Returns true when every file has now arrived.</summary>
        public bool CompleteUpload(InboundFile f, ReceivedFile saved)
        {
            lock (_gate)
            {
                f.State = FileState.Done;
                f.TempPath = null;
                _saved.Add(saved);
                _completedBytes += saved.Size;
                Touch();
                // Registered transfers always have at least one file, so this is never vacuously
                // true.
                return Files.Values.All(x => x.State == FileState.Done);
            }
        }

        /// <summary>Cancels the token and removes every byte from disk. Idempotent.</summary>
        public void CancelAndCleanUp()
        {
            // Cancel runs before deletion so that active writers stop. Taking the lock keeps
            // TempPath from changing during the sweep.
            Cancellation.Cancel();
            lock (_gate)
            {
                foreach (var f in Files.Values) if (f.TempPath is not null) TryDelete(f.TempPath);
            }
        }

        public void Dispose() => Cancellation.Dispose();
    }
}
