using Garrinia.Core.Discovery;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Client;

/// <summary>
/// One row in the trusted-peers list — a paired device, whether or not it's currently nearby, merged
/// with its record in the nearby list so clients don't have to join the two themselves.
/// </summary>
public sealed record PeerView(
    string Id,
    string Name,
    string Platform,
    bool IsKnown,
    bool IsNearby,
    KnownDevice? Known,
    NearbyDevice? Nearby)
{
    /// <summary>True for iPhone / Android devices.</summary>
    public bool IsPhone => Platform is "ios" or "android";
}
