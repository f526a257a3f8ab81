namespace Garrinia.Core.Protocol;

/// <summary>GET /v1/info.</summary>
public sealed class InfoResponse
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public bool Receiving { get; set; }
    /// <summary>The receiver takes folders (item paths and Dirs).</summary>
    public bool Folders { get; set; }
}

/// <summary>The body of every non-2xx answer.</summary>
public sealed class ErrorResponse
{
    public string Error { get; set; } = "";
}

/// <summary>POST /v2/pair/start: who the sender is, and its commit to a secret nonce.</summary>
public sealed class PairStartRequest
{
    public string? Id { get; set; }
    /// <summary>The sender's certificate, DER in base64; its public key must hash to Id.</summary>
    public string? Cert { get; set; }
    public string? Name { get; set; }
    public string? Platform { get; set; }
    public string? Commit { get; set; }
}

public sealed class PairStartResponse
{
    public string Session { get; set; } = "";
    /// <summary>The receiver's nonce.</summary>
    public string Nonce { get; set; } = "";
}

/// <summary>POST /v2/pair/confirm: reveals the sender's nonce, signed, with the token the sender issues to the receiver.</summary>
public sealed class PairConfirmRequest
{
    public string? Session { get; set; }
    public string? Nonce { get; set; }
    public string? Token { get; set; }
    /// <summary>The sender's signature over the pairing transcript (<see cref="PairingProof.Transcript"/>), base64.</summary>
    public string? Proof { get; set; }
}

/// <summary>The receiver said yes: the token it issued to the sender, and who it is.</summary>
public sealed class PairConfirmResponse
{
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
}

/// <summary>POST /v1/transfers.</summary>
public sealed class TransferOffer
{
    public IReadOnlyList<OfferItem>? Items { get; set; }
    /// <summary>Folders to create, including empty ones, as relative paths.</summary>
    public IReadOnlyList<string>? Dirs { get; set; }
}

public sealed class TransferAccepted
{
    public string TransferId { get; set; } = "";
}
