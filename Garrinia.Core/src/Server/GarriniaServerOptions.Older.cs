using Garrinia.Core.Protocol;

namespace Garrinia.Core.Server;

public sealed class GarriniaServerOptions
{
    /// <summary>
    /// This is left at 0 unless it is set.
    /// </summary>
    public int Port { get; init; }

    /// <summary>
    /// The default is the IPv6 wildcard address.
    /// </summary>
    public System.Net.IPAddress ListenAddress { get; init; } = System.Net.IPAddress.IPv6Any;

    /// <summary>How long a transfer prompt may sit unanswered.</summary>
    public TimeSpan DecisionTimeout { get; init; } = GarriniaProtocol.DecisionTimeout;

    /// <summary>How long an accepted transfer is kept.</summary>
    public TimeSpan TransferExpiry { get; init; } = GarriniaProtocol.TransferExpiry;
}
