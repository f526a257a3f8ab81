/*
 * Listener settings: the port, the address, time limits defaulting to protocol constants, and an
 * optional free-space probe.
 */
namespace Garrinia.Core.Server;

using System.Net;

using Garrinia.Core.Protocol;

public sealed class GarriniaServerOptions
{
    /// <summary>
    /// Left at 0 unless set.
    /// </summary>
    public int Port { get; init; }

    /// <summary>Where to listen; defaults to <see cref="IPAddress.IPv6Any"/>.</summary>
    public IPAddress ListenAddress { get; init; } = IPAddress.IPv6Any;

    public TimeSpan DecisionTimeout { get; init; } = GarriniaProtocol.DecisionTimeout;
    public TimeSpan TransferExpiry { get; init; } = GarriniaProtocol.TransferExpiry;

    /// <summary>Free bytes on the volume holding a path.</summary>
    public Func<string, long?>? FreeSpaceProbe { get; init; }
}
