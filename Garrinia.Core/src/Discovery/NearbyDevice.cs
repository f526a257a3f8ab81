using System.Net;
using Garrinia.Core.Client;

namespace Garrinia.Core.Discovery;

/// <summary>A Garrinia instance found on the local network via mDNS.</summary>
/// <remarks>
/// Every field comes out of the peer's own mDNS records and is therefore advisory — a claim, not a
/// verified fact.
/// </remarks>
public sealed record NearbyDevice(
    string Id,
    string Name,
    string Platform,
    string InstanceName,
    IReadOnlyList<IPEndPoint> Endpoints,
    DateTimeOffset LastSeen)
{
    /// <summary>The resolved endpoints, wrapped for dialing.</summary>
    public PeerEndpoint Endpoint => new(Endpoints);
}
