/*
 * A test harness for real nodes. Each TestNode gets its own temp directory and builds a
 * GarriniaNode whose data and save folders live inside it, with a loopback server by default, a
 * ScriptedPrompt, a RecordingSink and a discovery that finds nothing. StartAsync builds and starts
 * the node, and the constructor is private, so tests only ever hold started nodes. Tests link
 * nodes with See, wait on sink tasks or Until, and dispose to stop the node and delete its
 * directory.
 */
using System.Collections.Concurrent;
using System.Net;
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Discovery;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.Core.Tests;

/// <summary>A real node serving HTTPS on 127.0.0.1, with a scripted prompt and a recording sink.</summary>
public sealed class TestNode : IAsyncDisposable
{
    public GarriniaNode Node { get; }
    public ScriptedPrompt Prompt { get; } = new();
    public RecordingSink Sink { get; } = new();
    public string Dir { get; }
    public string SaveDir => Path.Combine(Dir, "save");
    /// <summary>
    /// Built from Node.Port on every read, so it reflects the port the running node reports.
    /// </summary>
    public PeerEndpoint Endpoint => new(new IPEndPoint(IPAddress.Loopback, Node.Port));

    private TestNode(string name, GarriniaServerOptions? options, Func<string, IDiscovery>? discovery)
    {
        // A fresh temp subdirectory per node keeps two nodes in one test from sharing data or save
        // folders.
        Dir = Directory.CreateTempSubdirectory("garrinia-test-").FullName;
        Node = new GarriniaNode(new GarriniaNodeOptions
        {
            DataDirectory = Path.Combine(Dir, "data"),
            DefaultName = name,
            Prompt = Prompt,
            Sink = Sink,
            ServerOptions = options ?? new GarriniaServerOptions { ListenAddress = IPAddress.Loopback },
            DiscoveryFactory = discovery ?? (_ => new NoDiscovery()),
        });
        // Points saving into the temp directory, so received files can be checked at SaveDir and
        // are removed on dispose.
        Node.Settings.Update(s => s.SaveDirectory = SaveDir);
    }

    public static async Task<TestNode> StartAsync(string name = "Test", GarriniaServerOptions? options = null,
        Func<string, IDiscovery>? discovery = null)
    {
        var node = new TestNode(name, options, discovery);
        await node.Node.StartAsync();
        return node;
    }

    /// <summary>A plain HTTPS client to this node's server, trusting its self-signed certificate.</summary>
    public HttpClient Http() => new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } }
    }) { BaseAddress = new Uri($"https://127.0.0.1:{Node.Port}/") };

    /// <summary>Polls until <paramref name="done"/> holds, failing after <paramref name="within"/>.</summary>
    public static async Task Until(Func<bool> done, TimeSpan within)
    {
        // The deadline is fixed once. The condition is checked before each 20 ms sleep, so a
        // condition that already holds returns at once.
        var deadline = DateTime.UtcNow + within;
        while (!done())
        {
            // Fails the test through Assert, with the timeout in seconds in the message.
            Assert.True(DateTime.UtcNow < deadline, $"not done within {within.TotalSeconds} s");
            await Task.Delay(20);
        }
    }

    /// <summary>Lets this node reach <paramref name="other"/> at its loopback port.</summary>
    public void See(TestNode other) => Node.RememberEndpoint(other.Node.DeviceId, other.Endpoint);

    public async ValueTask DisposeAsync()
    {
        // The node is disposed before its directory is deleted. An IOException from the delete is
        // swallowed, so a file still in use does not fail the test.
        await Node.DisposeAsync();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>Answers prompts as told, and records what it was asked.</summary>
public sealed class ScriptedPrompt : IReceivePrompt
{
    /// <summary>
    /// Accepts by default; a test overrides it to decline or delay.
    /// </summary>
    public Func<TransferPromptRequest, CancellationToken, Task<TransferDecision>> OnTransfer { get; set; }
        = (_, _) => Task.FromResult(TransferDecision.Accept);
    public Func<PairPromptRequest, CancellationToken, Task<PairDecision>> OnPair { get; set; }
        = (_, _) => Task.FromResult(new PairDecision(true));
    /// <summary>
    /// Requests are queued before the delegate runs, so even a declining or throwing handler leaves
    /// a record.
    /// </summary>
    public ConcurrentQueue<TransferPromptRequest> Transfers { get; } = new();
    public ConcurrentQueue<PairPromptRequest> Pairings { get; } = new();

    public Task<TransferDecision> ConfirmTransferAsync(TransferPromptRequest request, CancellationToken ct)
    {
        Transfers.Enqueue(request);
        return OnTransfer(request, ct);
    }

    public Task<PairDecision> ConfirmPairingAsync(PairPromptRequest request, CancellationToken ct)
    {
        Pairings.Enqueue(request);
        return OnPair(request, ct);
    }
}

/// <summary>Records every callback; the tasks complete on the first of their kind.</summary>
public sealed class RecordingSink : IReceiveSink
{
    /// <summary>
    /// Concurrent queues let callbacks enqueue from any thread while a test reads them.
    /// </summary>
    public ConcurrentQueue<string> Texts { get; } = new();
    public ConcurrentQueue<string> Urls { get; } = new();
    public ConcurrentQueue<ReceivedFile> Files { get; } = new();
    public ConcurrentQueue<long> Progress { get; } = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting test code off the thread that calls the sink,
    /// so completing a task does not run the test's continuation inside the node's callback.
    /// </summary>
    public TaskCompletionSource<InboundTransferInfo> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<(InboundTransferInfo Transfer, IReadOnlyList<ReceivedFile> Files)> Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<(InboundTransferInfo Transfer, string Reason)> Cancelled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<KnownDevice> Paired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<string> Unpaired { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public TaskCompletionSource<PeerInfo> AddDevice { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void TextReceived(PeerInfo from, string text) => Texts.Enqueue(text);
    public void UrlReceived(PeerInfo from, string url) => Urls.Enqueue(url);
    /// <summary>
    /// TrySetResult keeps only the first transfer; later calls are ignored without throwing.
    /// </summary>
    public void TransferStarted(InboundTransferInfo transfer) => Started.TrySetResult(transfer);
    /// <summary>
    /// Records each reported byte count in arrival order.
    /// </summary>
    public void TransferProgress(InboundTransferInfo transfer, long bytesReceived) => Progress.Enqueue(bytesReceived);
    public void FileReceived(InboundTransferInfo transfer, ReceivedFile file) => Files.Enqueue(file);
    public void TransferCompleted(InboundTransferInfo transfer, IReadOnlyList<ReceivedFile> files) => Completed.TrySetResult((transfer, files));
    public void TransferCancelled(InboundTransferInfo transfer, string reason) => Cancelled.TrySetResult((transfer, reason));
    public void DevicePaired(KnownDevice device) => Paired.TrySetResult(device);
    public void DeviceUnpaired(string deviceId) => Unpaired.TrySetResult(deviceId);
    public void AddDeviceRequested(PeerInfo sender) => AddDevice.TrySetResult(sender);
}

/// <summary>Discovery that finds nothing: tests reach nodes through RememberEndpoint.</summary>
public sealed class NoDiscovery : IDiscovery
{
    /// <summary>
    /// Always an empty list, and the event accessors drop handlers, so subscribers are never
    /// called.
    /// </summary>
    public IReadOnlyList<NearbyDevice> Devices => [];
    public event EventHandler? DevicesChanged { add { } remove { } }
    public void Start() { }
    public void Advertise(string name, int port) { }
    public void StopAdvertising() { }
    public void Refresh() { }
    public void Dispose() { }
}
