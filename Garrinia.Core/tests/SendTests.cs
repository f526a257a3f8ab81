/*
 * Two real nodes start on loopback, the sender learns the receiver's endpoint through See, and
 * items go out through GarriniaNode.SendAsync. Each test then checks the receiver's RecordingSink,
 * ScriptedPrompt and save directory. The cases are: a mixed batch with progress, a declined
 * prompt, a sender cancelling mid-stream, and a direct client call that must fail with
 * PinMismatchException.
 */
using Garrinia.Core.Client;
using Garrinia.Core.Protocol;
using Garrinia.Core.Server;

namespace Garrinia.Core.Tests;

/// <summary>GarriniaNode.SendAsync between two nodes on 127.0.0.1.</summary>
public class SendTests
{
    /// <summary>Reports at once, on the sending thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<SendProgress> report) : IProgress<SendProgress>
    {
        /// <summary>
        /// Calls the delegate straight away, so reports.Add and the cancel check run inside
        /// SendAsync, before it returns or moves on.
        /// </summary>
        public void Report(SendProgress value) => report(value);
    }

    [Fact]
    public async Task FilesFoldersTextAndLinksArrive()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        a.See(b);
        var src = Path.Combine(a.Dir, "note.txt");
        File.WriteAllText(src, "hello");
        // Only the stream factory and the offer are reused. The offer is copied with a nested
        // Path, so the receiver stores the bytes under Album/x.bin.
        var inFolder = OutgoingItem.FromStream("x.bin", 3, () => new MemoryStream([1, 2, 3]));
        var reports = new List<SendProgress>();

        await a.Node.SendAsync(b.Node.DeviceId,
        [
            OutgoingItem.FromFile(src),
            new OutgoingItem { Offer = inFolder.Offer with { Path = "Album/x.bin" }, OpenRead = inFolder.OpenRead },
            new OutgoingItem { Offer = new OfferItem { Kind = "dir", Path = "Album/empty" } },
            OutgoingItem.Text("some text"),
            OutgoingItem.Url("https://example.org/"),
        ], new SyncProgress(reports.Add));

        // WaitAsync bounds the wait, so a transfer that never completes fails the test after 10 s
        // instead of hanging it.
        var (transfer, files) = await b.Sink.Completed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(b.SaveDir, "note.txt")));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(b.SaveDir, "Album", "x.bin")));
        Assert.True(Directory.Exists(Path.Combine(b.SaveDir, "Album", "empty")));
        // Only note.txt and x.bin count as files; the empty directory, the text and the URL are
        // not in this list.
        Assert.Equal(2, files.Count);
        Assert.Equal("A", transfer.Sender.Name);
        Assert.Equal(["some text"], b.Sink.Texts);
        Assert.Equal(["https://example.org/"], b.Sink.Urls);
        // The first file is "hello", 5 bytes, so one report must show 5 of 5 sent, with FileCount
        // 2 matching the two file items.
        Assert.Contains(reports, p => p.FileIndex == 0 && p.BytesSent == 5 && p.TotalBytes == 5 && p.FileCount == 2);
    }

    [Fact]
    public async Task DeclinedSendThrowsDeclined()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        a.See(b);
        // The receiver's prompt declines, so the sender must see a GarriniaRequestException
        // flagged as declined, and no text reaches the sink.
        b.Prompt.OnTransfer = (_, _) => Task.FromResult(TransferDecision.Decline);

        var e = await Assert.ThrowsAsync<GarriniaRequestException>(() => a.Node.SendAsync(b.Node.DeviceId, [OutgoingItem.Text("no")]));
        Assert.True(e.IsDeclined);
        Assert.Empty(b.Sink.Texts);
    }

    [Fact]
    public async Task CancelledSendLeavesNothingAndReceiverReportsCancelled()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");
        a.See(b);
        using var cts = new CancellationTokenSource();
        // 64 << 20 is 67,108,864 bytes, so progress is reported many times and can pass the
        // halfway mark before the stream ends.
        const int size = 64 << 20;
        var item = OutgoingItem.FromStream("big.bin", size, () => new MemoryStream(new byte[size]));

        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException, whichever one
        // the send raises.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => a.Node.SendAsync(b.Node.DeviceId, [item],
            new SyncProgress(p => { if (p.BytesSent > size / 2) cts.Cancel(); }), cts.Token));

        var (_, reason) = await b.Sink.Cancelled.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("cancelled by sender", reason);
        // Gives the receiver a short pause after its cancel report before the save directory is
        // checked for leftover files.
        await Task.Delay(200);
        Assert.Empty(Directory.GetFiles(b.SaveDir, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task WrongPinThrowsAndSendsNothing()
    {
        await using var a = await TestNode.StartAsync("A");
        await using var b = await TestNode.StartAsync("B");

        // There is no See call here: the client is aimed at the receiver's endpoint directly, with
        // the sender's own device id and a null argument.
        await Assert.ThrowsAsync<PinMismatchException>(() =>
            a.Node.Client.SendAsync(b.Endpoint, a.Node.DeviceId, null, [OutgoingItem.Text("hi")], null, default));
        // An empty queue shows the receiver's prompt was never asked.
        Assert.Empty(b.Prompt.Transfers);
    }
}
