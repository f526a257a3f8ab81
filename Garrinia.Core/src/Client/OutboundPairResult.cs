namespace Garrinia.Core.Client;

/// <summary>Outcome of an active pairing attempt started by this peer.</summary>
/// <param name="Accepted">True when the remote peer approved and returned its token.</param>
/// <param name="PeerName">Display name reported by the remote peer.</param>
/// <param name="PeerPlatform">Platform descriptor reported by the remote peer.</param>
/// <param name="IssuedToken">Token this peer issued to the remote peer.</param>
/// <param name="PeerToken">Token issued to this peer by the remote peer.</param>
public sealed record OutboundPairResult(bool Accepted, string PeerName, string PeerPlatform, string IssuedToken, string PeerToken);
