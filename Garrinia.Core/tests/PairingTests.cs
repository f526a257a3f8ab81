/*
 * Drives pairing end to end between two nodes on loopback. Both sides agreeing stores matching
 * tokens and lets later sends skip the prompt. Each refusal, timeout, cancellation or busy state
 * maps to a PairOutcome and stores no device. A local no after the remote yes rolls back both
 * sides. Hand-written confirm requests with a wrong nonce or signature are refused. The local
 * person's answer is passed to PairAsync as a task, so a test decides when it completes.
 */
using System.Net;
using System.Text;
using Garrinia.Core.Client;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Tests;

/// <summary>Pairing and unpairing through two real nodes on 127.0.0.1.</summary>
public class PairingTests
{
    /// <summary>
    /// Already completed, so the local side agrees as soon as it is asked.
    /// </summary>
    private static readonly Task<PairDecision> Yes = Task.FromResult(new PairDecision(true));

    /// <summary>A prompt that never answers: it ends when the server cancels it.</summary>
    private static async Task<PairDecision> NoAnswer(PairPromptRequest _, CancellationToken ct)
    {
        // Task.Delay throws once ct is cancelled, so this prompt ends only when the server gives
        // up on it.
        await Task.Delay(Timeout.Infinite, ct);
        return PairDecision.Declined;
    }

    [Fact]
    public async Task BothAcceptThenSendWithoutPromptThenRemoveOnBothSides()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        a.See(b);
        string? shown = null;

        // The callback gets the code shown locally; it must equal the code B's prompt received and
        // have exactly six digits.
        Assert.Equal(PairOutcome.Paired, await a.Node.PairAsync(b.Node.DeviceId, Yes, code => shown = code));

        var ab = a.Node.KnownDevices.Get(b.Node.DeviceId)!;
        var ba = b.Node.KnownDevices.Get(a.Node.DeviceId)!;
        // Tokens cross over: the token B issued to A is what A stores as its peer token, and the
        // reverse.
        Assert.Equal(ab.PeerToken, ba.IssuedToken);
        Assert.Equal(ab.IssuedToken, ba.PeerToken);
        Assert.Equal(("B", "windows", "A"), (ab.Name, ab.Platform, ba.Name));
        // A's record of B gets no policy of its own.
        Assert.Null(ab.Policy);
        Assert.Equal(b.Prompt.Pairings.Single().Code, shown);
        Assert.Matches("^[0-9]{6}$", shown);
        Assert.Equal(a.Node.DeviceId, (await b.Sink.Paired.Task).Id);

        await a.Node.SendAsync(b.Node.DeviceId, [OutgoingItem.Text("no prompt")]);
        // B stores the text without its transfer prompt being called.
        Assert.Empty(b.Prompt.Transfers);
        Assert.Equal(["no prompt"], b.Sink.Texts);

        // Removing on A also deletes A from B's store and completes B's Unpaired signal with A's
        // id.
        await a.Node.RemoveDeviceAsync(b.Node.DeviceId);
        Assert.Null(a.Node.KnownDevices.Get(b.Node.DeviceId));
        Assert.Null(b.Node.KnownDevices.Get(a.Node.DeviceId));
        Assert.Equal(a.Node.DeviceId, await b.Sink.Unpaired.Task);
    }

    [Fact]
    public async Task EachEndingMapsToItsOutcomeAndStoresNothing()
    {
        await using var a = await TestNode.StartAsync("A");
        // A one-second decision timeout lets the case where B never answers end quickly.
        await using var b = await TestNode.StartAsync("B", new GarriniaServerOptions
        {
            ListenAddress = IPAddress.Loopback, DecisionTimeout = TimeSpan.FromSeconds(1)
        });
        a.See(b);
        var id = b.Node.DeviceId;

        b.Prompt.OnPair = (_, _) => Task.FromResult(PairDecision.Declined);
        // A decline from B gives Refused.
        Assert.Equal(PairOutcome.Refused, await a.Node.PairAsync(id, Yes));

        b.Prompt.OnPair = NoAnswer;
        // B never answers, so the server's timeout gives Timeout. In the next call A's own person
        // says no while B is still waiting, which gives Cancelled.
        Assert.Equal(PairOutcome.Timeout, await a.Node.PairAsync(id, Yes));
        Assert.Equal(PairOutcome.Cancelled, await a.Node.PairAsync(id, Task.FromResult(PairDecision.Declined)));

        b.Node.SetReceiving(false);
        // With receiving off, B answers Busy.
        Assert.Equal(PairOutcome.Busy, await a.Node.PairAsync(id, Yes));

        b.Node.SetReceiving(true);
        // A blocked record for A on B makes the pairing Refused even with receiving on.
        b.Node.KnownDevices.Upsert(new KnownDevice { Id = a.Node.DeviceId, Blocked = true });
        Assert.Equal(PairOutcome.Refused, await a.Node.PairAsync(id, Yes));

        // After all five attempts A stored nothing, B keeps only the blocked record, and B's
        // Paired signal never fired.
        Assert.Empty(a.Node.KnownDevices.All);
        Assert.All(b.Node.KnownDevices.All, d => Assert.True(d.Blocked));
        Assert.False(b.Sink.Paired.Task.IsCompleted);
    }

    [Fact]
    public async Task LocalNoAfterRemoteYesUndoesTheOtherSide()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        a.See(b);
        var local = new TaskCompletionSource<PairDecision>();
        // B says yes but asks to be prompted for transfers, so its record of A is stored with
        // policy Ask.
        b.Prompt.OnPair = (_, _) => Task.FromResult(new PairDecision(true, ReceiveWithoutAsking: false));

        // Not awaited, so B's side can finish before A's answer is supplied.
        var pairing = a.Node.PairAsync(b.Node.DeviceId, local.Task);
        Assert.Equal(KnownPolicy.Ask, (await b.Sink.Paired.Task).Policy);
        await Task.Delay(2000); // the answer reaches A before A's person says no, even on a loaded machine
        local.SetResult(PairDecision.Declined);

        // A's late no gives Cancelled and removes the record B had already stored.
        Assert.Equal(PairOutcome.Cancelled, await pairing);
        Assert.Empty(a.Node.KnownDevices.All);
        Assert.Empty(b.Node.KnownDevices.All);
    }

    [Fact]
    public async Task ForgedRevealIsRefused()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        // Talks to B's pairing endpoints directly, acting as A in the protocol by hand.
        using var http = b.Http();
        async Task<(HttpStatusCode, string)> Post(string path, object body)
        {
            using var r = await http.PostAsync(path, new ByteArrayContent(GarriniaJson.SerializeToUtf8(body)));
            return (r.StatusCode, await r.Content.ReadAsStringAsync());
        }
        // Posts a commitment to the given nonce; the response carries the session and B's own
        // nonce.
        async Task<PairStartResponse> Start(string nonce)
        {
            var (_, json) = await Post("v2/pair/start", new PairStartRequest
            {
                Id = a.Node.DeviceId, Cert = Convert.ToBase64String(a.Node.Identity.Certificate.RawData),
                Name = "A", Commit = PairingProof.Commit(nonce)
            });
            return GarriniaJson.Deserialize<PairStartResponse>(Encoding.UTF8.GetBytes(json))!;
        }
        // Signs, with A's key, the transcript of both ids and both nonces, as a real sender would.
        string Proof(string nonce, string receiverNonce) => Convert.ToBase64String(a.Node.Identity.Sign(
            PairingProof.Transcript(a.Node.DeviceId, b.Node.DeviceId, nonce, receiverNonce)));

        // A nonce other than the one committed to, and a right nonce without the sender's signature.
        var s1 = await Start("n1");
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("v2/pair/confirm", new PairConfirmRequest
            { Session = s1.Session, Nonce = "other", Token = "t", Proof = Proof("other", s1.Nonce) })).Item1);
        // The nonce is right, but the signed transcript holds a wrong receiver nonce, so B answers
        // 400.
        var s2 = await Start("n2");
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("v2/pair/confirm", new PairConfirmRequest
            { Session = s2.Session, Nonce = "n2", Token = "t", Proof = Proof("n2", "not the receiver's") })).Item1);
        // A session is used once.
        Assert.Equal(HttpStatusCode.NotFound, (await Post("v2/pair/confirm", new PairConfirmRequest
            { Session = s2.Session, Nonce = "n2", Token = "t", Proof = Proof("n2", s2.Nonce) })).Item1);
        // No confirm succeeded, so B never prompted and stored nothing.
        Assert.Empty(b.Prompt.Pairings);
        Assert.Empty(b.Node.KnownDevices.All);
    }
}
