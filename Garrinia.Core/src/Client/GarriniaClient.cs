using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Garrinia.Core.Identity;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Client;

/// <summary>The addresses at which one device can be dialed.</summary>
public sealed record PeerEndpoint(IReadOnlyList<IPEndPoint> Addresses)
{
    /// <summary>Single-address form for callers (loopback tests, a manual address) that have exactly one.</summary>
    public PeerEndpoint(IPEndPoint single) : this([single]) { }
}

/// <summary>The server answered with a non-2xx status; carries the wire error code.</summary>
public sealed class GarriniaRequestException(int statusCode, string errorCode)
    : Exception($"HTTP {statusCode}: {errorCode}")
{
    public int StatusCode { get; } = statusCode;
    public string ErrorCode { get; } = errorCode;
    /// <summary>
    /// Error codes are compared exactly, case-sensitively.
    /// </summary>
    public bool IsDeclined => ErrorCode == "declined";
    public bool IsNotReceiving => ErrorCode == "not_receiving";
    /// <summary>
    /// Timeout is detected by HTTP status 408 alone, whatever the error code.
    /// </summary>
    public bool IsTimeout => StatusCode == 408;
}

/// <summary>The presented certificate's identity did not match the pin.</summary>
public sealed class PinMismatchException(Exception inner) : Exception("The device's identity did not match. Nothing was sent.", inner);

/// <summary>How a pairing attempt started here ended.</summary>
public enum PairOutcome { Paired, Refused, Busy, Timeout, Cancelled, Failed }

/// <summary>The send was refused on this side before anything was sent; the message says why.</summary>
public sealed class SendRefusedException(string message) : Exception(message);

/// <summary>
/// Talks to other nodes over HTTPS: sends, pairs and unpairs. Each call pins the server's
/// certificate to the device id it dialled, so nothing reaches a device that only claims the id.
/// </summary>
public sealed class GarriniaClient(DeviceIdentity identity, Func<string> name)
{
    private const string Platform = "windows";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Offers the items, then uploads each file. Returns the transfer id. Cancelling, or a failed
    /// upload, tells the receiver to drop the transfer.
    /// </summary>
    /// <exception cref="SendRefusedException">The receiver can't take what is sent; nothing was sent.</exception>
    /// <exception cref="GarriniaRequestException">The receiver refused (declined, timeout, no_space…).</exception>
    public async Task<string> SendAsync(PeerEndpoint endpoint, string deviceId, string? peerToken,
        IReadOnlyList<OutgoingItem> items, IProgress<SendProgress>? progress, CancellationToken ct)
    {
        // "dir" items travel as the offer's Dirs, so empty folders come through.
        var offer = new TransferOffer
        {
            Items = items.Where(i => i.Offer.Kind != "dir").Select(i => i.Offer).ToList(),
            Dirs = items.Where(i => i.Offer.Kind == "dir").Select(i => i.Offer.Path!).ToList(),
        };
        var files = items.Where(i => i.Offer.Kind == "file").ToList();
        using var peer = new Peer(identity.DeviceId, name(), endpoint, deviceId, peerToken);
        return await peer.Pinned(async () =>
        {
            if (offer.Dirs.Count > 0 || offer.Items.Any(i => i.Path is not null))
            {
                var info = await peer.RequestAsync<InfoResponse>(HttpMethod.Get, "/v1/info", null, ct);
                if (!info!.Folders) throw new SendRefusedException($"{info.Name} can't receive folders");
            }
            var id = (await peer.RequestAsync<TransferAccepted>(HttpMethod.Post, "/v1/transfers", offer, ct))!.TransferId;
            try
            {
                for (var n = 0; n < files.Count; n++)
                {
                    var (file, index) = (files[n], n);
                    var size = file.Offer.Size ?? 0;
                    await peer.RequestAsync<object>(HttpMethod.Put,
                        $"/v1/transfers/{Uri.EscapeDataString(id)}/files/{Uri.EscapeDataString(file.Offer.Id)}",
                        new Upload(file, size, sent => progress?.Report(new SendProgress(sent, size, index, files.Count))), ct);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or HttpRequestException or GarriniaRequestException or IOException)
            {
                using var cancel = new CancellationTokenSource(ConnectTimeout);
                try { await peer.RequestAsync<object>(HttpMethod.Delete, $"/v1/transfers/{Uri.EscapeDataString(id)}", null, cancel.Token); }
                catch (Exception d) when (d is OperationCanceledException or HttpRequestException or GarriniaRequestException) { }
                throw;
            }
            return id;
        });
    }

    /// <summary>
    /// Pairs with a device: start, the code through <paramref name="onCode"/>, then confirm while
    /// the person here decides. Both must say yes; each side then stores the other.
    /// </summary>
    public async Task<PairOutcome> PairWithConfirmationAsync(PeerEndpoint endpoint, string deviceId, Task<PairDecision> localDecision,
        KnownDevicesStore known, KnownPolicy policy, CancellationToken ct, Action<string>? onCode)
    {
        using var peer = new Peer(identity.DeviceId, name(), endpoint, deviceId, null);
        try
        {
            return await peer.Pinned(async () =>
            {
                var nonce = Tokens.NewToken();
                var start = (await peer.RequestAsync<PairStartResponse>(HttpMethod.Post, "/v2/pair/start", new PairStartRequest
                {
                    Id = identity.DeviceId, Cert = Convert.ToBase64String(identity.Certificate.RawData),
                    Name = name(), Platform = Platform, Commit = PairingProof.Commit(nonce)
                }, ct))!;
                onCode?.Invoke(PairingProof.Code(identity.DeviceId, deviceId, nonce, start.Nonce));

                // Confirm goes out at once so both people decide at the same time. Declining here
                // hangs up, which ends the question on the other side.
                var issued = Tokens.NewToken();
                using var hangUp = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var confirm = peer.RequestAsync<PairConfirmResponse>(HttpMethod.Post, "/v2/pair/confirm", new PairConfirmRequest
                {
                    Session = start.Session, Nonce = nonce, Token = issued,
                    Proof = Convert.ToBase64String(identity.Sign(PairingProof.Transcript(identity.DeviceId, deviceId, nonce, start.Nonce)))
                }, hangUp.Token);
                if (await Task.WhenAny(localDecision, confirm) == localDecision && !localDecision.Result.Accepted)
                    hangUp.Cancel();
                PairConfirmResponse remote;
                try { remote = (await confirm)!; }
                catch (Exception e) when (hangUp.IsCancellationRequested && e is OperationCanceledException or HttpRequestException)
                { return PairOutcome.Cancelled; }
                var local = await localDecision;
                var result = new OutboundPairResult(local.Accepted, remote.Name, remote.Platform, issued, remote.Token);
                if (!result.Accepted)
                {
                    // The other side said yes (before it heard the hang-up) and stored the pairing:
                    // it is told to drop it.
                    peer.Token = result.PeerToken;
                    await peer.RequestAsync<object>(HttpMethod.Post, "/v1/unpair", null, ct);
                    return PairOutcome.Cancelled;
                }
                // The per-device policy is stored only where the answer differs from the global one.
                var chosen = local.ReceiveWithoutAsking ? KnownPolicy.Auto : KnownPolicy.Ask;
                known.Upsert(new KnownDevice
                {
                    Id = deviceId, Name = result.PeerName, Platform = result.PeerPlatform,
                    IssuedToken = result.IssuedToken, PeerToken = result.PeerToken,
                    Policy = chosen == policy ? null : chosen
                });
                return PairOutcome.Paired;
            });
        }
        catch (GarriniaRequestException e)
        {
            return e.IsTimeout ? PairOutcome.Timeout : e.IsNotReceiving ? PairOutcome.Busy
                : e.IsDeclined ? PairOutcome.Refused : PairOutcome.Failed;
        }
        catch (Exception e) when (e is HttpRequestException or PinMismatchException or IOException) { return PairOutcome.Failed; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return PairOutcome.Cancelled; }
    }

    /// <summary>Tells a paired device to forget this one.</summary>
    public async Task UnpairAsync(PeerEndpoint endpoint, KnownDevice known, CancellationToken ct)
    {
        using var peer = new Peer(identity.DeviceId, name(), endpoint, known.Id, known.PeerToken);
        await peer.Pinned(() => peer.RequestAsync<object>(HttpMethod.Post, "/v1/unpair", null, ct));
    }

    /// <summary>One call's connection to one device: its addresses, the pin, and who is asking.</summary>
    private sealed class Peer : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _selfId, _selfName;
        private bool _pinMismatch;

        /// <summary>The bearer token presented, when there is one.</summary>
        public string? Token { get; set; }

        public Peer(string selfId, string selfName, PeerEndpoint endpoint, string deviceId, string? token)
        {
            (_selfId, _selfName) = (selfId, selfName);
            Token = token;
            var handler = new SocketsHttpHandler
            {
                // The URI's host is only a label: every connection dials the endpoint's addresses.
                ConnectCallback = (_, ct) => ConnectAsync(endpoint, ct),
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        !(_pinMismatch = cert is not X509Certificate2 c || DeviceIdentity.IdOf(c) != deviceId),
                },
            };
            // Prompts on the other side may take minutes; cancellation comes from the caller.
            _http = new HttpClient(handler) { BaseAddress = new Uri("https://garrinia/"), Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>Runs <paramref name="call"/>, turning a refused certificate into <see cref="PinMismatchException"/>.</summary>
        public async Task<T> Pinned<T>(Func<Task<T>> call)
        {
            try { return await call(); }
            catch (HttpRequestException e) when (_pinMismatch) { throw new PinMismatchException(e); }
        }

        /// <summary>Sends JSON (or <paramref name="body"/> as it is when it is content) and reads JSON back.</summary>
        public async Task<T?> RequestAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, path.TrimStart('/'));
            request.Headers.Add("X-Garrinia-Id", _selfId);
            request.Headers.Add("X-Garrinia-Name", Uri.EscapeDataString(_selfName));
            request.Headers.Add("X-Garrinia-Platform", Platform);
            if (!string.IsNullOrEmpty(Token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            request.Content = body as HttpContent
                ?? (body is null ? null : new ByteArrayContent(GarriniaJson.SerializeToUtf8(body)) { Headers = { ContentType = new("application/json") } });
            using var response = await _http.SendAsync(request, ct);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                string? code = null;
                try { code = GarriniaJson.Deserialize<ErrorResponse>(bytes)?.Error; } catch (JsonException) { }
                throw new GarriniaRequestException((int)response.StatusCode, code ?? "");
            }
            return bytes.Length == 0 || typeof(T) == typeof(object) ? default : GarriniaJson.Deserialize<T>(bytes);
        }

        /// <summary>The first of the endpoint's addresses that answers.</summary>
        private static async ValueTask<Stream> ConnectAsync(PeerEndpoint endpoint, CancellationToken ct)
        {
            Exception? last = null;
            foreach (var address in endpoint.Addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(ConnectTimeout);
                try
                {
                    await socket.ConnectAsync(address, timeout.Token);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
                {
                    socket.Dispose();
                    last = e;
                }
            }
            throw new IOException("None of the device's addresses answered.", last);
        }

        public void Dispose() => _http.Dispose();
    }

    /// <summary>One file's body, streamed from its source with progress.</summary>
    private sealed class Upload(OutgoingItem item, long size, Action<long> report) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            await using var source = item.OpenRead!();
            var buffer = new byte[256 * 1024];
            long sent = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n), ct);
                report(sent += n);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long length)
        {
            length = size;
            return true;
        }
    }
}
