// The host's part of using a Garrinia node: what the app does, on the console.
// Usage: dotnet run --project Garrinia.Core/example -- [--data DIR] [--port N] [pair ID | send ID FILE...]
using Garrinia.Core;
using Garrinia.Core.Client;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

var dataDir = "garrinia-example-data";
var port = 0;
var command = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--data") dataDir = args[++i];
    else if (args[i] == "--port") port = int.Parse(args[++i]);
    else command.Add(args[i]);
}

var host = new ConsoleHost();
await using var node = new GarriniaNode(new GarriniaNodeOptions
{
    DataDirectory = Path.GetFullPath(dataDir),
    // Named after its data directory, so two copies on one machine advertise two mDNS instances.
    DefaultName = new DirectoryInfo(dataDir).Name,
    Prompt = host,
    Sink = host,
    ServerOptions = new GarriniaServerOptions { Port = port },
});
node.PeersChanged += (_, _) =>
{
    Console.WriteLine("Devices:");
    foreach (var p in node.Peers)
        Console.WriteLine($"  {p.Id} {p.Name} ({p.Platform}){(p.IsKnown ? " paired" : "")}{(p.IsNearby ? " nearby" : "")}");
};
await node.StartAsync();
Console.WriteLine($"Device id: {node.DeviceId}");
Console.WriteLine($"Port: {node.Port}");
Console.WriteLine($"Saving to: {node.Settings.EffectiveSaveDirectory}");

if (command is ["pair", var pairId])
{
    await WaitUntilSeen(pairId);
    var local = new TaskCompletionSource<PairDecision>();
    var outcome = await node.PairAsync(pairId, local.Task, code => Task.Run(() =>
        local.TrySetResult(new PairDecision(ConsoleHost.Ask($"Code {code}: does the other device show the same code?")))));
    Console.WriteLine($"Pairing: {outcome}");
}
else if (command is ["send", var sendId, _, ..])
{
    await WaitUntilSeen(sendId);
    var progress = new Progress<SendProgress>(p => Console.WriteLine($"File {p.FileIndex + 1}/{p.FileCount}: {p.BytesSent}/{p.TotalBytes} bytes"));
    await node.SendAsync(sendId, command.Skip(2).Select(f => OutgoingItem.FromFile(f)).ToList(), progress);
    Console.WriteLine("Sent.");
}
else
{
    var stop = new TaskCompletionSource();
    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
    await stop.Task;
}

// A device id from the command line is reachable once discovery has seen it.
async Task WaitUntilSeen(string id)
{
    for (var i = 0; i < 50 && node.EndpointFor(id) is null; i++) await Task.Delay(200);
}

/// <summary>Asks on the console (a line "y" accepts) and prints what arrives.</summary>
sealed class ConsoleHost : IReceivePrompt, IReceiveSink
{
    public static bool Ask(string question)
    {
        Console.Write($"{question} [y/n] ");
        return Console.ReadLine()?.Trim().ToLowerInvariant() == "y";
    }

    public Task<TransferDecision> ConfirmTransferAsync(TransferPromptRequest request, CancellationToken ct)
    {
        var what = string.Join(", ", request.Items.Select(i => i.Name ?? i.Url ?? "text"));
        return Task.Run(() => Ask($"{request.Sender.Name} wants to send {what} ({request.TotalBytes} bytes). Accept?")
            ? TransferDecision.Accept : TransferDecision.Decline).WaitAsync(ct);
    }

    public Task<PairDecision> ConfirmPairingAsync(PairPromptRequest request, CancellationToken ct)
        => Task.Run(() => Ask($"{request.Sender.Name} wants to pair, code {request.Code}. Same code on both?")
            ? new PairDecision(true) : PairDecision.Declined).WaitAsync(ct);

    public void TextReceived(PeerInfo from, string text) => Console.WriteLine($"Text from {from.Name}: {text}");
    public void UrlReceived(PeerInfo from, string url) => Console.WriteLine($"Link from {from.Name}: {url}");
    public void FileReceived(InboundTransferInfo transfer, ReceivedFile file) => Console.WriteLine($"Saved {file.SavedPath}");
    public void TransferCancelled(InboundTransferInfo transfer, string reason) => Console.WriteLine($"Transfer cancelled: {reason}");
    public void DevicePaired(KnownDevice device) => Console.WriteLine($"Paired with {device.Name} ({device.Id})");
    public void DeviceUnpaired(string deviceId) => Console.WriteLine($"Unpaired from {deviceId}");
}
