namespace Garrinia.Core.Server;


/// <summary>
/// Who is talking to us.
/// </summary>
public sealed record PeerInfo(string Id, string Name, string Platform);
