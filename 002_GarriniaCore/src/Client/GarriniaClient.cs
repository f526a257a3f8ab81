using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garrinia.Core.Protocol;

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
/// certificate to the device id it dialled.
/// </summary>
public sealed class GarriniaClient(Garrinia.Core.Identity.DeviceIdentity identity, Func<string> name)
{
    public Task<string> SendAsync(PeerEndpoint endpoint, string deviceId, string? peerToken,
        IReadOnlyList<OutgoingItem> items, IProgress<SendProgress>? progress, CancellationToken ct)
        => throw new NotImplementedException();

    public Task<PairOutcome> PairWithConfirmationAsync(PeerEndpoint endpoint, string deviceId, Task<Garrinia.Core.Server.PairDecision> localDecision,
        Garrinia.Core.Storage.KnownDevicesStore known, Garrinia.Core.Storage.KnownPolicy policy, CancellationToken ct, Action<string>? onCode)
        => throw new NotImplementedException();

    public Task UnpairAsync(PeerEndpoint endpoint, Garrinia.Core.Storage.KnownDevice known, CancellationToken ct)
        => throw new NotImplementedException();
}
