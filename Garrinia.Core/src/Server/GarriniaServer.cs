/*
 * Runs an HTTPS endpoint that pairs with other devices, accepts uploads and reports the results to
 * an IReceiveSink. StartAsync binds Kestrel, with fallbacks, maps the routes and starts a
 * 30-second timer. From then on the handlers share two pieces of state: _pairSessions, a short
 * list of pending pairing sessions guarded by its own lock, and _transfers, the live inbound
 * transfers keyed by id. Each upload streams into a temporary file under the save directory and is
 * then renamed to a free name. A transfer leaves _transfers when its last file completes, when it
 * is cancelled, or when the sweeper finds it idle, and only the caller whose TryRemove succeeds
 * cancels, reports and disposes it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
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

public sealed partial class GarriniaServer : IAsyncDisposable
{
    private readonly DeviceIdentity _identity;
    private readonly SettingsStore _settings;
    private readonly KnownDevicesStore _known;
    private readonly IReceivePrompt _prompt;
    private readonly IReceiveSink _sink;
    private readonly GarriniaServerOptions _options;
    /// <summary>
    /// Live transfers, compared by ordinal transfer id. A successful TryRemove here decides which
    /// of completion, cancel, sweep or disposal tears a transfer down, so each teardown happens
    /// once.
    /// </summary>
    private readonly ConcurrentDictionary<string, InboundTransfer> _transfers = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending pairing sessions in insertion order, oldest first. Every access locks the list
    /// itself, and each entry owns its certificate, which must be disposed when the entry is
    /// dropped.
    /// </summary>
    private readonly List<(string Token, PairSession Session)> _pairSessions = [];
    private WebApplication? _app;
    private Timer? _sweeper;

    /// <summary>
    /// The port actually bound, read back after start. It differs from the configured port when
    /// that was 0 or when the last fallback picked a free port.
    /// </summary>
    public int Port { get; private set; }

    public GarriniaServer(DeviceIdentity identity, SettingsStore settings, KnownDevicesStore known,
        IReceivePrompt prompt, IReceiveSink? sink = null, GarriniaServerOptions? options = null)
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
        // A second start on a running instance is refused; DisposeAsync clears _app.
        if (_app is not null) throw new InvalidOperationException("Already started.");
        // Prefer the configured address and port. If that fails, a dual-stack
        // listener falls back to IPv4, and a fixed port finally gives way to
        // any free port.
        try
        {
            _app = await StartOnAsync(_options.ListenAddress, _options.Port, ct);
        }
        catch (Exception) when (_options.Port != 0 || Equals(_options.ListenAddress, IPAddress.IPv6Any))
        {
            var fallback = Equals(_options.ListenAddress, IPAddress.IPv6Any)
                ? IPAddress.Any : _options.ListenAddress;
            try
            {
                _app = await StartOnAsync(fallback, _options.Port, ct);
            }
            catch (Exception) when (_options.Port != 0)
            {
                _app = await StartOnAsync(fallback, 0, ct);
            }
        }
        var addresses = _app.Services.GetRequiredService<IServer>().Features
            .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses;
        // Wildcard hosts are swapped for localhost before parsing, and only the port of the first
        // reported address is kept. Kestrel reports the bound port, so a requested port 0 resolves
        // to the one the OS chose.
        Port = addresses.Select(a => new Uri(a.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost")).Port).First();
        // The first sweep runs after 30 seconds and then every 30 seconds, on a thread-pool thread
        // that runs alongside the request handlers.
        _sweeper = new Timer(_ => SweepExpired(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private async Task<WebApplication> StartOnAsync(IPAddress address, int port, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        // The slim builder leaves out Kestrel's HTTPS configuration; this adds it back so UseHttps
        // below works.
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Request bodies have no size cap. HandleUpload bounds each upload by the file size
            // the offer declared.
            k.Limits.MaxRequestBodySize = null;
            // Bodies slower than 64 B/s are cut off after a 30s grace
            // period (slowloris).
            k.Limits.MinRequestBodyDataRate = new MinDataRate(64, TimeSpan.FromSeconds(30));
            k.Listen(address, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
                listen.UseHttps(https =>
                {
                    https.ServerCertificate = _identity.Certificate;
                    https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                        | System.Security.Authentication.SslProtocols.Tls13;
                    // No client certificate is requested; callers prove who they are with the
                    // bearer token checked in Authenticate.
                    https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                });
            });
        });
        var app = builder.Build();
        MapRoutes(app);
        try
        {
            await app.StartAsync(ct);
        }
        catch
        {
            // A failed attempt must not leak its host/listeners.
            await app.DisposeAsync();
            throw;
        }
        return app;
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
        // Any unmatched path or method gets a JSON 404 rather than an empty response.
        app.MapFallback(ctx => WriteError(ctx, StatusCodes.Status404NotFound, "not_found"));
    }

    // ---- info -----------------------------------------------------------

    private Task HandleInfo(HttpContext ctx)
    {
        // Needs no authentication: any caller can read the device id, the name and whether
        // receiving is on.
        var s = _settings.Current;
        return WriteJson(ctx, StatusCodes.Status200OK, new InfoResponse
        {
            Id = _identity.DeviceId, Name = s.Name, Platform = "windows",
            Receiving = s.Receiving, Folders = true
        });
    }

    // ---- v2 pairing -----------------------------------------------------

    private void PrunePairSessionsLocked()
    {
        // Must be called with _pairSessions locked. Sessions older than DecisionTimeout have their
        // certificates disposed first, and then the same cutoff removes them, so both passes act
        // on the same set.
        var cutoff = DateTime.UtcNow - _options.DecisionTimeout;
        foreach (var expired in _pairSessions.Where(e => e.Session.Created < cutoff))
            expired.Session.Cert.Dispose();
        _pairSessions.RemoveAll(e => e.Session.Created < cutoff);
    }

    /// <summary>Reads a small pairing request. A null return means the
    /// response is already written.</summary>
    private async Task<T?> ReadPairJson<T>(HttpContext ctx) where T : class
    {
        // Capped at 64 KiB; a larger body gets 413.
        var body = await ReadBodyAsync(ctx, 64 * 1024);
        if (body is null) { await WriteError(ctx, StatusCodes.Status413PayloadTooLarge, "too_large"); return null; }
        T? req = null;
        try { req = GarriniaJson.Deserialize<T>(body); }
        catch (JsonException) { }
        // Malformed JSON and a body that deserializes to null both end as 400. Callers must return
        // at once when they get null.
        if (req is null) await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request");
        return req;
    }

    private async Task HandlePairStart(HttpContext ctx)
    {
        if (await ReadPairJson<PairStartRequest>(ctx) is not { } req) return;
        // Lowercasing makes later comparisons and store lookups ignore case; missing values become
        // empty and fail validation.
        var id = (req.Id ?? "").ToLowerInvariant();
        var commit = (req.Commit ?? "").ToLowerInvariant();
        // A device may not pair with itself, and the commit must pass the same format check as a
        // device id.
        if (!GarriniaProtocol.IsValidDeviceId(id) || id == _identity.DeviceId
            || !GarriniaProtocol.IsValidDeviceId(commit))
        {
            await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request");
            return;
        }
        // This handler owns the returned certificate until it is stored in a session, so every
        // rejection below disposes it.
        var cert = PairingProof.SenderCertificate(req.Cert ?? "", id);
        if (cert is null)
        {
            await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request");
            return;
        }
        // Blocked devices are refused before the receiving setting is checked, so they get
        // "declined" even while receiving is off.
        var existing = _known.Get(id);
        if (existing?.Blocked == true)
        {
            cert.Dispose();
            await WriteError(ctx, StatusCodes.Status403Forbidden, "declined");
            return;
        }
        if (!_settings.Current.Receiving)
        {
            cert.Dispose();
            await WriteError(ctx, StatusCodes.Status403Forbidden, "not_receiving");
            return;
        }
        var sessionId = Guid.NewGuid().ToString();
        var nonce = Tokens.NewToken();
        lock (_pairSessions)
        {
            PrunePairSessionsLocked();
            // At most 8 sessions survive. With 8 live ones, a ninth start first evicts the oldest
            // at index 0 and disposes its certificate.
            while (_pairSessions.Count >= 8)
            {
                _pairSessions[0].Session.Cert.Dispose();
                _pairSessions.RemoveAt(0);
            }
            _pairSessions.Add((sessionId, new PairSession(
                id, Clean(req.Name, "Unknown device"), Clean(req.Platform, ""),
                cert, commit, nonce, DateTime.UtcNow)));
        }
        // The sender gets the session id and a fresh receiver nonce; the certificate and commit
        // stay in the session entry.
        await WriteJson(ctx, StatusCodes.Status200OK, new PairStartResponse
        {
            Session = sessionId, Nonce = nonce
        });
    }

    private async Task HandlePairConfirm(HttpContext ctx)
    {
        if (await ReadPairJson<PairConfirmRequest>(ctx) is not { } req) return;
        // A session is used once: taking it out of the list makes this handler own its
        // certificate, disposed on every way out.
        PairSession? session;
        lock (_pairSessions)
        {
            PrunePairSessionsLocked();
            var i = _pairSessions.FindIndex(e => e.Token == req.Session);
            session = i < 0 ? null : _pairSessions[i].Session;
            if (i >= 0) _pairSessions.RemoveAt(i);
        }
        if (session is null) { await WriteError(ctx, StatusCodes.Status404NotFound, "not_found"); return; }
        using var cert = session.Cert;
        // The reveal must open the commit from pair/start, signed by the key behind the sender's id.
        var nonce = req.Nonce ?? "";
        if (string.IsNullOrEmpty(req.Token) || !PairingProof.MatchesCommit(nonce, session.Commit)
            || !PairingProof.Verify(cert, PairingProof.Transcript(session.Id, _identity.DeviceId, nonce, session.ReceiverNonce), req.Proof))
        {
            await WriteError(ctx, StatusCodes.Status400BadRequest, "bad_request");
            return;
        }

        var sender = new PeerInfo(session.Id, session.Name, session.Platform);
        var code = PairingProof.Code(session.Id, _identity.DeviceId, nonce, session.ReceiverNonce);
        PairDecision decision;
        // Like a transfer prompt, the question ends at the decision timeout or when the sender
        // hangs up.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted))
        {
            cts.CancelAfter(_options.DecisionTimeout);
            try
            {
                decision = await _prompt.ConfirmPairingAsync(new PairPromptRequest(sender, code, _known.Get(session.Id) is not null), cts.Token);
            }
            catch (OperationCanceledException)
            {
                if (!ctx.RequestAborted.IsCancellationRequested)
                    await WriteError(ctx, StatusCodes.Status408RequestTimeout, "timeout");
                return;
            }
        }
        if (ctx.RequestAborted.IsCancellationRequested) return;
        if (!decision.Accepted) { await WriteError(ctx, StatusCodes.Status403Forbidden, "declined"); return; }

        // The per-device policy is stored only where the answer differs from the global one.
        var policy = decision.ReceiveWithoutAsking ? KnownPolicy.Auto : KnownPolicy.Ask;
        var device = new KnownDevice
        {
            Id = session.Id, Name = session.Name, Platform = session.Platform,
            Policy = policy == _settings.Current.KnownPolicy ? null : policy,
            IssuedToken = Tokens.NewToken(), PeerToken = req.Token
        };
        _known.Upsert(device);
        _sink.DevicePaired(device);
        await WriteJson(ctx, StatusCodes.Status200OK, new PairConfirmResponse
        {
            Token = device.IssuedToken, Name = _settings.Current.Name, Platform = "windows"
        });
    }

    private async Task HandleUnpair(HttpContext ctx)
    {
        // Only a paired device presenting its issued token can unpair itself.
        var sender = Authenticate(ctx);
        if (sender is null) { await WriteError(ctx, StatusCodes.Status401Unauthorized, "unauthorized"); return; }
        _known.Remove(sender.Id);
        _sink.DeviceUnpaired(sender.Id);
        ctx.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    // ---- transfers ------------------------------------------------------

    private async Task HandleUpload(HttpContext ctx)
    {
        var transferId = ctx.Request.RouteValues["transferId"] as string ?? "";
        var itemId = ctx.Request.RouteValues["itemId"] as string ?? "";
        // Files holds only file items, so the id of a text or url item also gets 404.
        if (!_transfers.TryGetValue(transferId, out var transfer)
            || !transfer.Files.TryGetValue(itemId, out var file))
        { await WriteError(ctx, StatusCodes.Status404NotFound, "not_found"); return; }
        // Comparing a long? with a long: a request without Content-Length never matches, so even
        // an empty file must send a Content-Length of 0.
        var expected = file.Item.Size ?? 0;
        if (ctx.Request.ContentLength != expected)
        { await WriteError(ctx, StatusCodes.Status400BadRequest, "length_mismatch"); return; }
        // Moves the item from Pending to Uploading under the transfer lock. A concurrent PUT for
        // the same item, a finished item or a cancelled transfer gets 409.
        if (!transfer.TryBeginUpload(file)) // single use
        { await WriteError(ctx, StatusCodes.Status409Conflict, "conflict"); return; }

        var saveDirectory = _settings.EffectiveSaveDirectory;
        string? temp = null;
        try
        {
            Directory.CreateDirectory(saveDirectory);
            // For an item with a Path this gives its folder inside the top folder chosen for the
            // transfer; for a plain file it gives the save directory itself.
            var (targetDirectory, folderPath) = transfer.TargetDirectory(file.Item, saveDirectory);
            // Recording the temp path lets CancelAndCleanUp delete it if the transfer is cancelled
            // mid-stream.
            temp = Path.Combine(saveDirectory, $".garrinia-{Guid.NewGuid():N}.partial");
            file.TempPath = temp;

            // If the client drops the connection or the transfer is cancelled, the loop stops with
            // OperationCanceledException.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                ctx.RequestAborted, transfer.Cancellation.Token);
            long received = 0;
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65536, FileOptions.Asynchronous))
            {
                // The full size is allocated up front. If fewer bytes arrive, the file is deleted
                // below, so the zero-filled tail never reaches the save folder.
                if (expected > 0) output.SetLength(expected);
                var buffer = new byte[256 * 1024];
                var lastReport = DateTime.UtcNow;
                while (true)
                {
                    var n = await ctx.Request.Body.ReadAsync(buffer.AsMemory(), linked.Token);
                    if (n == 0) break;
                    received += n;
                    // Reading stops as soon as more than the announced size has arrived. For
                    // example, with 1000 bytes expected and a 1200-byte body, received ends above
                    // 1000, the overflowing chunk is not written, and a 400 follows.
                    if (received > expected) break; // length mismatch
                    await output.WriteAsync(buffer.AsMemory(0, n), linked.Token);
                    // Each written chunk refreshes the activity time, so a slow but live upload is
                    // not swept as expired.
                    transfer.Touch();
                    if (DateTime.UtcNow - lastReport > TimeSpan.FromMilliseconds(150))
                    {
                        lastReport = DateTime.UtcNow;
                        // Reports at most one update per 150 ms; the count is the transfer's
                        // finished files plus this file's bytes so far.
                        _sink.TransferProgress(transfer.Info, transfer.CompletedBytes + received);
                    }
                }
            }
            // The output stream, opened with FileShare.None, is closed by now, before the file is
            // deleted or moved.
            if (received != expected)
            {
                TryDelete(temp);
                // Going back to Pending lets the sender retry this item.
                transfer.AbortUpload(file);
                await WriteError(ctx, StatusCodes.Status400BadRequest, "length_mismatch");
                return;
            }
            Directory.CreateDirectory(targetDirectory);
            // Top-level and in-folder names use different sanitizers. The returned path can differ
            // from the sanitized name when that name was taken.
            var finalPath = MoveIntoPlace(temp, targetDirectory,
                file.Item.Path is null ? FileNames.Sanitize(file.Item.Name) : FileNames.SanitizeInFolder(file.Item.Name));
            var saved = new ReceivedFile(file.Item.Id, file.Item.Name ?? "", finalPath, expected,
                file.Item.Mime, folderPath);
            var itemComplete = transfer.CompleteUpload(file, saved);
            ctx.Response.StatusCode = StatusCodes.Status201Created;

            _sink.TransferProgress(transfer.Info, transfer.CompletedBytes);
            _sink.FileReceived(transfer.Info, saved);
            // TryRemove guards against a cancel or sweep arriving at the same moment; only the
            // winner reports completion and disposes the transfer.
            if (itemComplete && _transfers.TryRemove(transferId, out _))
            {
                _sink.TransferCompleted(transfer.Info, transfer.Saved);
                transfer.Dispose();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            if (temp is not null) TryDelete(temp);
            transfer.AbortUpload(file);
            // Nothing is written to a client that is gone or once headers are sent. A cancelled
            // transfer answers 404, like one that no longer exists; anything else answers 400.
            if (!ctx.RequestAborted.IsCancellationRequested && !ctx.Response.HasStarted)
            {
                var cancelled = transfer.Cancellation.IsCancellationRequested;
                await WriteError(ctx,
                    cancelled ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest,
                    cancelled ? "not_found" : "bad_request");
            }
        }
    }

    private Task HandleCancel(HttpContext ctx)
    {
        var transferId = ctx.Request.RouteValues["transferId"] as string ?? "";
        // Unknown or already finished ids still get 204, so repeating a cancel does nothing. Only
        // the request that removes the entry cancels, reports and disposes it.
        if (_transfers.TryRemove(transferId, out var t))
        {
            t.CancelAndCleanUp();
            _sink.TransferCancelled(t.Info, "cancelled by sender");
            t.Dispose();
        }
        ctx.Response.StatusCode = StatusCodes.Status204NoContent;
        return Task.CompletedTask;
    }

    // ---- helpers --------------------------------------------------------

    private KnownDevice? Authenticate(HttpContext ctx)
    {
        // Both the id header and the token must match. For example, "Bearer abc " yields "abc"
        // after trimming, which is compared with the token issued to that id.
        var senderId = ctx.Request.Headers["X-Garrinia-Id"].ToString().ToLowerInvariant();
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!GarriniaProtocol.IsValidDeviceId(senderId) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var token = auth[7..].Trim();
        var known = _known.Get(senderId);
        // Unknown, blocked or token-less devices fail; every failure returns null with no reason
        // given.
        if (known is null || known.Blocked || string.IsNullOrEmpty(known.IssuedToken)) return null;
        return Tokens.FixedTimeEquals(token, known.IssuedToken) ? known : null;
    }

    private static PeerInfo ClaimedSender(HttpContext ctx)
    {
        var h = ctx.Request.Headers;
        var id = h["X-Garrinia-Id"].ToString().ToLowerInvariant();
        string name;
        // The name header is percent-decoded; a malformed escape keeps the raw text instead of
        // failing.
        try { name = Uri.UnescapeDataString(h["X-Garrinia-Name"].ToString()); }
        catch (UriFormatException) { name = h["X-Garrinia-Name"].ToString(); }
        return new PeerInfo(id, Clean(name, "Unknown device"), Clean(h["X-Garrinia-Platform"].ToString(), ""));
    }

    private static string Clean(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        // Control characters are stripped, then the rest is trimmed and capped at 100 characters.
        // For example, "\tPhone\n" becomes "Phone", and a value made only of control characters
        // gives the fallback.
        var v = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return v.Length > 100 ? v[..100] : (v.Length == 0 ? fallback : v);
    }

    /// <summary>
    /// Static, so folder creation is serialized across every server instance in the process.
    /// </summary>
    private static readonly object FolderGate = new();

    internal static bool IsValidOffer(TransferOffer offer)
    {
        if (offer.Items is null) return false;
        var dirs = offer.Dirs ?? [];
        // An offer needs at least one item or one directory; Items may be empty when only
        // directories are sent.
        if (offer.Items.Count == 0 && dirs.Count == 0) return false;
        // Linear validation below; cap the adversarial sizes.
        if ((long)offer.Items.Count + dirs.Count > 100_000) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in offer.Items)
        {
            // Ids must be non-empty and unique under ordinal comparison. A null item or a repeated
            // id rejects the whole offer.
            if (item is null || string.IsNullOrEmpty(item.Id) || !ids.Add(item.Id)) return false;
            switch (item.Kind)
            {
                // A file needs a non-negative size, and a null Size fails the pattern. Any kind
                // other than file, text or url falls to default and rejects the offer.
                case "file" when item.Size is >= 0 && IsValidFilePath(item):
                case "text" when item.Text is not null:
                case "url" when Uri.TryCreate(item.Url, UriKind.Absolute, out _):
                    break;
                default:
                    return false;
            }
        }
        foreach (var d in dirs)
            if (!GarriniaProtocol.IsValidRelativePath(d, false))
                return false;
        return true;
    }

    private static bool IsValidFilePath(OfferItem item)
    {
        // Absent is a plain top-level file; present must be a safe relative
        // path whose leaf matches the file's name.
        if (item.Path is null) return true;
        if (!GarriniaProtocol.IsValidRelativePath(item.Path, true)) return false;
        // With no slash, LastIndexOf returns -1 and the leaf is the whole path. For example, Path
        // "Photos/2020/a.jpg" passes only with Name "a.jpg".
        var slash = item.Path.LastIndexOf('/') + 1;
        return item.Path[slash..] == item.Name;
    }

    /// <summary>False when the save location clearly cannot hold an offer.
    /// It moves the failure from "after you accepted a 10 GB folder"
    /// to "before the prompt". Indeterminate answers never block.</summary>
    private bool HasRoomFor(IReadOnlyList<OfferItem> items)
    {
        long total = 0;
        try
        {
            foreach (var item in items)
                if (item.Kind == "file") total = checked(total + (item.Size ?? 0));
            // 64L << 20 is 64 MiB. For example, files of 1 GiB and 512 MiB need 1600 MiB free.
            total = checked(total + (64L << 20)); // headroom: metadata, temp
        }
        catch (OverflowException) { return false; } // absurd sizes: cannot hold
        // The options can supply the probe; otherwise FreeBytes is used.
        var probe = _options.FreeSpaceProbe ?? FreeBytes;
        var free = probe(_settings.EffectiveSaveDirectory);
        return free is null || total <= free.Value;
    }

    /// <summary>Free bytes on the volume holding, or nearest existing to,
    /// this directory; null when it cannot be determined.</summary>
    public static long? FreeBytes(string directory)
    {
        try
        {
            // Walks up from the full path until a directory exists, so a save folder that does not
            // exist yet is measured on its nearest existing parent. Past the root,
            // GetDirectoryName returns null and the loop ends.
            for (var d = Path.GetFullPath(directory); d != null; d = Path.GetDirectoryName(d))
                if (Directory.Exists(d)) return new DriveInfo(d).AvailableFreeSpace;
            return null;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }

    private static void PrepareFolders(InboundTransfer transfer, string saveDirectory, IReadOnlyList<string> dirs)
    {
        // Collects the distinct first components of item paths and declared directories. Plain
        // files contribute none, and with no tops nothing is created.
        var tops = transfer.Info.Items.Where(i => i.Path is not null).Select(i => TopComponent(i.Path!))
            .Concat(dirs.Select(TopComponent)).Distinct(StringComparer.Ordinal).ToList();
        if (tops.Count == 0) return;
        Directory.CreateDirectory(saveDirectory);
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Creating possibly several top folders must not interleave: two
        // imports that both see "Photos" free would otherwise merge.
        lock (FolderGate)
            foreach (var top in tops)
            {
                var baseName = FileNames.SanitizeFolder(top);
                var n = 0;
                while (true)
                {
                    if (n >= 10000) throw new IOException("No free folder name.");
                    var candidate = Path.Combine(saveDirectory, FileNames.CandidateFolderName(baseName, n));
                    if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    {
                        // The folder is created inside the lock so a concurrent transfer sees the
                        // name as taken. If the sanitized base already exists, n moves to 1 and
                        // the next candidate is tried.
                        Directory.CreateDirectory(candidate);
                        map[top] = candidate;
                        break;
                    }
                    n++;
                }
            }
        // This map must be set before any lookup, because FolderFor and TargetDirectory index it
        // by top component.
        transfer.SetTopFolders(map);
        // Declared directories are created even when no file lands in them, so empty folders come
        // through.
        foreach (var d in dirs) Directory.CreateDirectory(transfer.FolderFor(d));
    }

    private static string TopComponent(string path)
    {
        var slash = path.IndexOf('/');
        // "Photos/2020/a.jpg" gives "Photos"; a path without a slash is its own top component.
        return slash < 0 ? path : path[..slash];
    }

    /// <summary>
    /// A file goes from Pending to Uploading to Done; a failed or aborted upload goes back to
    /// Pending.
    /// </summary>
    private enum FileState { Pending, Uploading, Done }

    private sealed class InboundFile
    {
        public required OfferItem Item { get; init; }
        public FileState State { get; set; } = FileState.Pending;
        public string? TempPath { get; set; }
    }

    /// <summary>
    /// One pending pairing request. The _pairSessions entry owns Cert, and Created drives expiry.
    /// </summary>
    private sealed record PairSession(string Id, string Name, string Platform,
        X509Certificate2 Cert, string Commit, string ReceiverNonce, DateTime Created);

    private sealed class InboundTransfer : IDisposable
    {
        /// <summary>
        /// Guards the file states, _saved, _completedBytes and _remaining. The activity time uses
        /// Interlocked instead, so Touch can run without the lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly List<ReceivedFile> _saved = [];
        private long _completedBytes;
        private long _lastActivityTicks = DateTime.UtcNow.Ticks;
        /// <summary>
        /// Counts file items that are not done yet; text and url items never enter it.
        /// </summary>
        private int _remaining;
        private IReadOnlyDictionary<string, string> _topFolders = new Dictionary<string, string>();

        public InboundTransferInfo Info { get; }
        public CancellationTokenSource Cancellation { get; } = new();
        public Dictionary<string, InboundFile> Files { get; }
        public DateTime LastActivity => new(Interlocked.Read(ref _lastActivityTicks), DateTimeKind.Utc);
        public long CompletedBytes { get { lock (_gate) return _completedBytes; } }
        /// <summary>
        /// Returns a copy that callers can enumerate while uploads continue.
        /// </summary>
        public IReadOnlyList<ReceivedFile> Saved { get { lock (_gate) return [.._saved]; } }

        public InboundTransfer(string id, PeerInfo sender, IReadOnlyList<OfferItem> items, IReadOnlyList<string> dirs)
        {
            Info = new InboundTransferInfo { TransferId = id, Sender = sender, Items = items, Dirs = dirs };
            Files = items.Where(i => i.Kind == "file").ToDictionary(i => i.Id, i => new InboundFile { Item = i }, StringComparer.Ordinal);
            _remaining = Files.Count;
        }

        public void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

        public void SetTopFolders(IReadOnlyDictionary<string, string> map)
        {
            // Must run before FolderFor or TargetDirectory is called for any item with a Path.
            _topFolders = map;
            Info.FolderPaths = [..map.Values];
        }

        public string FolderFor(string relative)
        {
            // The first component maps to the unique top folder, and each deeper component is
            // sanitized and appended. For example, "Photos/2020" becomes the chosen Photos folder
            // plus "2020".
            var parts = relative.Split('/');
            var folder = _topFolders[parts[0]];
            for (var i = 1; i < parts.Length; i++)
                folder = Path.Combine(folder, FileNames.SanitizeFolder(parts[i]));
            return folder;
        }

        public (string TargetDirectory, string? FolderPath) TargetDirectory(
            OfferItem item, string saveDirectory)
        {
            if (item.Path is null) return (saveDirectory, null);
            var folder = _topFolders[item.Path[..item.Path.IndexOf('/')]];
            // For "Photos/2020/a.jpg" the top is "Photos" and the parent is "Photos/2020". The
            // second value names the top folder the received file belongs to.
            var relativeDirectory = item.Path[..item.Path.LastIndexOf('/')]; // parent of the file
            return (FolderFor(relativeDirectory), folder);
        }

        public bool TryBeginUpload(InboundFile f)
        {
            lock (_gate)
            {
                // Refuses an item that is already uploading or done, and every item once the
                // transfer is cancelled.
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
                // A Done item is never reverted, so a late abort cannot undo a completed file.
                if (f.State == FileState.Uploading) f.State = FileState.Pending;
                f.TempPath = null;
            }
        }

        public bool CompleteUpload(InboundFile f, ReceivedFile saved)
        {
            lock (_gate)
            {
                f.State = FileState.Done;
                f.TempPath = null;
                _saved.Add(saved);
                _completedBytes += saved.Size;
                Touch();
                // Returns true exactly once, when the last file finishes.
                return --_remaining == 0;
            }
        }

        public void CancelAndCleanUp()
        {
            // Cancellation happens before the lock is taken, so active upload loops start
            // unwinding while the temp files are deleted.
            Cancellation.Cancel();
            lock (_gate)
                foreach (var f in Files.Values)
                    if (f.TempPath is not null)
                        TryDelete(f.TempPath);
        }

        public void Dispose() => Cancellation.Dispose();
    }

    /// <summary>Adopts <paramref name="temp"/> as the file
    /// <paramref name="sanitizedName"/> in <paramref name="directory"/>, bumping
    /// " (n)" until the name is free. The winner is the filesystem's decision:
    /// File.Move(overwrite: false) fails rather than clobber a file that
    /// appeared meanwhile, and the next candidate is tried.</summary>
    private static string MoveIntoPlace(string temp, string directory, string sanitizedName)
    {
        for (var n = 0; n < 10000; n++)
        {
            var candidate = Path.Combine(directory, FileNames.CandidateName(sanitizedName, n));
            // Names already used by a file or a directory are skipped without a move attempt.
            if (File.Exists(candidate) || Directory.Exists(candidate)) continue;
            try { File.Move(temp, candidate, overwrite: false); return candidate; }
            catch (IOException) when (File.Exists(candidate)) { continue; }
        }
        throw new IOException("No free file name.");
    }

    internal static void TryDelete(string path)
    {
        // Best effort: a file that cannot be deleted is left in place without an error.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static Task WriteError(HttpContext ctx, int status, string code)
        => WriteJson(ctx, status, new ErrorResponse { Error = code });

    /// <summary>Bounded body read: null if the body exceeds the limit
    /// (Content-Length pre-check first).</summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpContext ctx, int limit)
    {
        if (ctx.Request.ContentLength is { } cl && cl > limit) return null;
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var n = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted);
            if (n == 0) break;
            // This check also bounds bodies with a missing or understated Content-Length. With a
            // 65,536 limit, 60,000 bytes buffered and a 16,384-byte read, the total of 76,384
            // exceeds the limit and null is returned.
            if (ms.Length + n > limit) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    private static async Task WriteJson<T>(HttpContext ctx, int status, T value)
    {
        // Serializing first lets Content-Length be set exactly; this must run before the response
        // has started.
        var bytes = GarriniaJson.SerializeToUtf8(value);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength = bytes.Length;
        await ctx.Response.Body.WriteAsync(bytes, ctx.RequestAborted);
    }

    private void SweepExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var (id, t) in _transfers)
        {
            // A transfer is expired once it has been idle longer than TransferExpiry since its
            // last Touch; an active upload keeps touching it and survives.
            if (now - t.LastActivity <= _options.TransferExpiry) continue;
            // Removing entries while enumerating a ConcurrentDictionary is allowed. TryRemove
            // ensures a transfer that is completing or being cancelled at the same moment is
            // handled only once.
            if (_transfers.TryRemove(id, out var removed))
            {
                removed.CancelAndCleanUp();
                _sink.TransferCancelled(removed.Info, "expired");
                removed.Dispose();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The sweeper is stopped first so it cannot race the teardown below.
        _sweeper?.Dispose();
        foreach (var (id, t) in _transfers)
            if (_transfers.TryRemove(id, out var removed))
            {
                // Transfers are cancelled and their temp files removed without notifying the sink.
                removed.CancelAndCleanUp();
                removed.Dispose();
            }
        if (_app is not null)
        {
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Stopping is given two seconds; if the token fires, the cancellation is swallowed and
            // the host is disposed anyway.
            try { await _app.StopAsync(stop.Token); } catch (OperationCanceledException) { }
            await _app.DisposeAsync();
            _app = null;
        }
    }
}
