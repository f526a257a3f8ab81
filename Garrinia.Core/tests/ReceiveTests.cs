/*
 * Acts as a sender with a bare HttpClient against a node on loopback. It checks that a known
 * sender's offer is saved with no prompt, with names renamed on collision; that unknown senders
 * and Ask senders are prompted; each refusal's status and error code; and that a stalled upload is
 * cancelled or expired with its partial file removed. The helpers register a known device whose
 * token is "tok-" plus its id, build a client carrying the identity headers and bearer token, and
 * post offers and file bodies, returning the status with a transfer id or an error code.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Tests;

/// <summary>The receive path over HTTPS on 127.0.0.1; a plain HttpClient plays the sender.</summary>
public class ReceiveTests
{
    /// <summary>
    /// Limit for waiting on sink signals and directory polls.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task KnownAutoSender_SavesFilesFoldersTextAndLinks_WithoutPrompt()
    {
        await using var n = await TestNode.StartAsync("Recv");
        // The device is registered with no policy of its own, and the test expects no prompt.
        var id = Known(n);
        using var http = Http(n, id, "tok-" + id);
        var info = GarriniaJson.Deserialize<InfoResponse>(await http.GetByteArrayAsync("/v1/info"))!;
        // The info endpoint reports id, name, receiving state and folder support.
        Assert.Equal((n.Node.DeviceId, "Recv", true, true), (info.Id, info.Name, info.Receiving, info.Folders));

        // These create collisions. "a?.txt" is sanitized to "a_.txt", which already exists, so it
        // is saved as "a_ (1).txt". The offered Photos folder lands as "Photos (1)".
        Directory.CreateDirectory(Path.Combine(n.SaveDir, "Photos"));
        File.WriteAllText(Path.Combine(n.SaveDir, "a_.txt"), "old");
        var a = OfferItem.File("a?.txt", 5, "text/plain");
        var b = OfferItem.File("b.jpg", 3, "image/jpeg") with { Path = "Photos/2020/b.jpg" };
        // Dirs asks for an empty folder "Photos/empty", and b goes to "Photos/2020/b.jpg" under
        // the same renamed top folder.
        var (status, tid) = await Offer(http, [a, b, OfferItem.ForText("hi"), OfferItem.ForUrl("https://example.org/")], "Photos/empty");
        Assert.Equal(200, status);
        var started = await n.Sink.Started.Task.WaitAsync(Wait);
        var photos = Path.Combine(n.SaveDir, "Photos (1)");
        Assert.Equal([photos], started.FolderPaths);
        Assert.True(Directory.Exists(Path.Combine(photos, "empty")));
        // Text and link arrive with the offer, before any upload.
        Assert.Equal(["hi"], n.Sink.Texts);
        Assert.Equal(["https://example.org/"], n.Sink.Urls);

        // The length must match the offer exactly; a refused upload can be retried.
        Assert.Equal((400, "length_mismatch"), await Put(http, tid, a.Id, "abc"));
        // After the 3-byte body for the 5-byte item was refused, the same item succeeds with the
        // right length.
        Assert.Equal(201, (await Put(http, tid, a.Id, "hello")).Status);
        Assert.Equal(201, (await Put(http, tid, b.Id, "jpg")).Status);
        var (_, files) = await n.Sink.Completed.Task.WaitAsync(Wait);

        Assert.Empty(n.Prompt.Transfers);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(n.SaveDir, "a_ (1).txt")));
        Assert.Equal("jpg", File.ReadAllText(Path.Combine(photos, "2020", "b.jpg")));
        // The loose file has no folder path; the file under Photos reports the renamed top folder.
        Assert.Equal([(a.Id, (string?)null), (b.Id, photos)], files.Select(f => (f.ItemId, f.FolderPath)));
        Assert.Equal(2, n.Sink.Files.Count);
        // The final progress is 5 + 3 = 8 bytes.
        Assert.Equal(8, n.Sink.Progress.Last());
        // Once complete the transfer is gone, so a repeated PUT gets 404.
        Assert.Equal(404, (await Put(http, tid, b.Id, "jpg")).Status);
    }

    /// <summary>
    /// Rows are (policy, decision, status). A null policy uses a fresh unknown id; Ask registers a
    /// known device with that policy.
    /// </summary>
    [Theory]
    [InlineData(null, TransferDecision.Accept, 200)]
    [InlineData(KnownPolicy.Ask, TransferDecision.Decline, 403)]
    [InlineData(null, TransferDecision.AcceptAndAddDevice, 200)]
    public async Task UnknownOrAskSender_IsPrompted(KnownPolicy? policy, TransferDecision decision, int expected)
    {
        await using var n = await TestNode.StartAsync("Recv");
        n.Prompt.OnTransfer = (_, _) => Task.FromResult(decision);
        var id = policy is null ? NewId() : Known(n, policy);
        using var http = Http(n, id, "tok-" + id);
        var (status, body) = await Offer(http, [OfferItem.ForText("note")]);

        Assert.Equal(expected, status);
        var asked = Assert.Single(n.Prompt.Transfers);
        // An unknown sender is shown with the unescaped name from its header; a known one is shown
        // with the stored name "Phone".
        Assert.Equal((policy is not null, policy is null ? "Sender Phone" : "Phone"), (asked.IsKnown, asked.Sender.Name));
        if (status == 403) { Assert.Equal("declined", body); Assert.Empty(n.Sink.Texts); return; }
        await TestNode.Until(() => !n.Sink.Texts.IsEmpty, Wait);
        // Only AcceptAndAddDevice completes AddDevice, and it does so with the sender's id.
        if (decision == TransferDecision.AcceptAndAddDevice) Assert.Equal(id, (await n.Sink.AddDevice.Task.WaitAsync(Wait)).Id);
        else Assert.False(n.Sink.AddDevice.Task.IsCompleted);
    }

    // "blocked" also has receiving off and "onlymine" a full disk: the first refusal named wins.
    [Theory]
    [InlineData("blocked", 403, "declined")]
    [InlineData("off", 403, "not_receiving")]
    [InlineData("onlymine", 403, "declined")]
    [InlineData("nospace", 507, "no_space")]
    [InlineData("timeout", 408, "timeout")]
    [InlineData("badpath", 400, "bad_request")]
    public async Task Offer_IsRefused(string why, int expected, string error)
    {
        // The 200 ms timeout ends the timeout case quickly. The probe reports 0 free bytes for
        // nospace and onlymine, and null otherwise.
        await using var n = await TestNode.StartAsync("Recv", new GarriniaServerOptions
        {
            ListenAddress = IPAddress.Loopback, DecisionTimeout = TimeSpan.FromMilliseconds(200),
            FreeSpaceProbe = _ => why is "nospace" or "onlymine" ? 0 : null,
        });
        // This prompt never answers and ends only on cancellation, so the timeout case gives 408.
        n.Prompt.OnTransfer = async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return TransferDecision.Accept; };
        var id = NewId();
        if (why == "blocked") { id = Known(n); n.Node.SetBlocked(id, true); }
        if (why is "blocked" or "off") n.Node.SetReceiving(false);
        if (why == "onlymine") n.Node.Settings.Update(s => s.UnknownPolicy = UnknownPolicy.OnlyMine);
        using var http = Http(n, id, "tok-" + id);
        // For badpath the file's path climbs out with "..", which gives bad_request.
        var file = OfferItem.File("a.txt", 1, "text/plain") with { Path = why == "badpath" ? "../a.txt" : null };

        Assert.Equal((expected, error), await Offer(http, [file]));
        // The prompt is consulted only in the timeout case; every other refusal happens before
        // asking.
        Assert.Equal(why == "timeout", !n.Prompt.Transfers.IsEmpty);
        // No refused offer leaves anything in the save directory.
        Assert.Empty(Directory.Exists(n.SaveDir) ? Directory.GetFileSystemEntries(n.SaveDir) : []);
    }

    [Theory]
    [InlineData("cancelled by sender")]
    [InlineData("expired")]
    public async Task StalledUpload_IsCancelledOrExpired_AndPartialFileRemoved(string reason)
    {
        // A 1 ms expiry means the transfer has expired by the time SweepExpired is called.
        await using var n = await TestNode.StartAsync("Recv", new GarriniaServerOptions
        {
            ListenAddress = IPAddress.Loopback, TransferExpiry = TimeSpan.FromMilliseconds(1),
        });
        var id = Known(n);
        using var http = Http(n, id, "tok-" + id);
        OfferItem a = OfferItem.File("a.bin", 1000, "application/octet-stream"), b = OfferItem.File("b.bin", 1, "application/octet-stream");
        var (_, tid) = await Offer(http, [a, b]);
        Directory.CreateDirectory(n.SaveDir); // the upload creates it; made here so the poll below can look
        using var stop = new CancellationTokenSource();
        // Not awaited. The body sends 100 of its 1000 declared bytes, then waits until stop or the
        // server ends it.
        var put = http.PutAsync($"/v1/transfers/{tid}/files/{a.Id}", new Stalling(1000), stop.Token);
        // One .partial file appears once the server has started writing the stalled upload.
        await TestNode.Until(() => Directory.GetFiles(n.SaveDir, "*.partial").Length == 1, Wait);

        if (reason == "expired")
        {
            await Task.Delay(50);
            // Reflection reaches the node's private server and calls the private SweepExpired, so
            // the test decides when expiry is checked.
            var server = typeof(GarriniaNode).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(n.Node);
            typeof(GarriniaServer).GetMethod("SweepExpired", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(server, null);
        }
        else Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/v1/transfers/{tid}")).StatusCode);

        // Either path raises Cancelled with the given reason string.
        var cancelled = await n.Sink.Cancelled.Task.WaitAsync(Wait);
        Assert.Equal((tid, reason), (cancelled.Transfer.TransferId, cancelled.Reason));
        await TestNode.Until(() => Directory.GetFiles(n.SaveDir, "*.partial").Length == 0, Wait);
        // The whole transfer is gone, including its second file that was never sent.
        Assert.Equal((404, "not_found"), await Put(http, tid, b.Id, "x"));
        stop.Cancel();
        // Record.ExceptionAsync swallows whatever error the cancelled PUT ends with.
        await Record.ExceptionAsync(() => put); // however the stalled PUT ends, nothing is saved
        Assert.Empty(Directory.GetFileSystemEntries(n.SaveDir));
        Assert.False(n.Sink.Completed.Task.IsCompleted);
    }

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, the shape of a device id.
    /// </summary>
    static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    static string Known(TestNode n, KnownPolicy? policy = null)
    {
        var id = NewId();
        // The issued token "tok-" plus the id is the bearer token that Http sends, so requests
        // authenticate as this device.
        n.Node.KnownDevices.Upsert(new KnownDevice { Id = id, Name = "Phone", IssuedToken = "tok-" + id, PeerToken = "peer", Policy = policy });
        return id;
    }

    static HttpClient Http(TestNode n, string id, string token)
    {
        var http = n.Http();
        http.DefaultRequestHeaders.Add("X-Garrinia-Id", id);
        // The header carries the name URL-escaped; prompts show it unescaped as "Sender Phone".
        http.DefaultRequestHeaders.Add("X-Garrinia-Name", Uri.EscapeDataString("Sender Phone"));
        http.DefaultRequestHeaders.Add("X-Garrinia-Platform", "android");
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>POSTs an offer: (status, transfer id) or (status, error code).</summary>
    static async Task<(int Status, string Body)> Offer(HttpClient http, OfferItem[] items, params string[] dirs)
    {
        using var r = await http.PostAsync("/v1/transfers", new ByteArrayContent(GarriniaJson.SerializeToUtf8(new TransferOffer { Items = items, Dirs = dirs })));
        var body = await r.Content.ReadAsByteArrayAsync();
        // A success body is read as TransferAccepted and any other body as ErrorResponse.
        return ((int)r.StatusCode, r.IsSuccessStatusCode
            ? GarriniaJson.Deserialize<TransferAccepted>(body)!.TransferId : GarriniaJson.Deserialize<ErrorResponse>(body)!.Error);
    }

    /// <summary>PUTs one file: (status, error code or "").</summary>
    static async Task<(int Status, string Error)> Put(HttpClient http, string tid, string itemId, string text)
    {
        using var r = await http.PutAsync($"/v1/transfers/{tid}/files/{itemId}", new StringContent(text));
        var body = await r.Content.ReadAsByteArrayAsync();
        // An empty body, as after a 201, gives "" instead of an error code.
        return ((int)r.StatusCode, body.Length == 0 ? "" : GarriniaJson.Deserialize<ErrorResponse>(body)!.Error);
    }

    /// <summary>Sends a tenth of its declared length, then stalls until the request is cancelled.</summary>
    sealed class Stalling(long length) : HttpContent
    {
        /// <summary>
        /// Delegates to the cancellable overload with no token.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            // A tenth of the declared length, for example 100 bytes of 1000.
            await stream.WriteAsync(new byte[length / 10], ct);
            await stream.FlushAsync(ct);
            await Task.Delay(Timeout.Infinite, ct);
        }

        /// <summary>
        /// Reports the full declared length, so the request promises 1000 bytes and the server
        /// keeps waiting for the rest.
        /// </summary>
        protected override bool TryComputeLength(out long l) { l = length; return true; }
    }
}
