namespace Garrinia.Core.Server;

/// <summary>
/// How the server asks the person at this device. Both calls are cancelled when the decision
/// timeout passes or the other device hangs up.
/// </summary>
public interface IReceivePrompt
{
    Task<TransferDecision> ConfirmTransferAsync(TransferPromptRequest request, CancellationToken ct);
    Task<PairDecision> ConfirmPairingAsync(PairPromptRequest request, CancellationToken ct);
}

/// <summary>The answer to a transfer prompt.</summary>
public enum TransferDecision
{
    Accept,
    Decline,
    /// <summary>Accept, then start pairing with the sender (<see cref="IReceiveSink.AddDeviceRequested"/>).</summary>
    AcceptAndAddDevice,
}
