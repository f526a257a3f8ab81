/*
 * Starts two nodes that advertise over mDNS, waits until each lists the other by name, then checks
 * three things: a rename reaches the other side, a text can be sent to the discovered peer, and
 * turning receiving off removes the node from the other's discovered devices. Announcements arrive
 * asynchronously, so each check is a poll with a time limit.
 */
using System.Net;
using System.Net.NetworkInformation;
using Garrinia.Core.Client;
using Garrinia.Core.Discovery;

namespace Garrinia.Core.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Upper limit for each poll; running out fails the test.
    /// </summary>
    private static readonly TimeSpan SeenWithin = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task TwoNodesFindRenameSendToAndLoseEachOther()
    {
        // This test multicasts, so it must never reach a real network.
        Assert.False(NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up),
            "DiscoveryTests multicast: run the tests inside a network namespace with only lo up (see /work/shared/DISCOVERY.md).");
        await using var a = await TestNode.StartAsync("Alice", discovery: id => new MdnsDiscovery(id));
        var changed = 0;
        // Interlocked keeps the count correct if the event is raised on another thread.
        a.Node.PeersChanged += (_, _) => Interlocked.Increment(ref changed);
        await using var b = await TestNode.StartAsync("Bob", discovery: id => new MdnsDiscovery(id));
        PeerView? Seen(TestNode by, TestNode of) => by.Node.Peers.FirstOrDefault(p => p.Id == of.Node.DeviceId);

        await TestNode.Until(() => Seen(a, b)?.Name == "Bob" && Seen(b, a)?.Name == "Alice", SeenWithin);
        Assert.True(changed > 0);
        Assert.Equal("windows", Seen(a, b)!.Platform);
        Assert.Contains(new IPEndPoint(IPAddress.Loopback, b.Node.Port), Seen(a, b)!.Nearby!.Endpoints);

        // Not ASCII, so the advertised TXT must be written as UTF-8.
        b.Node.SetName("Zoë.pc");
        await TestNode.Until(() => Seen(a, b)?.Name == "Zoë.pc", SeenWithin);

        await a.Node.SendAsync(b.Node.DeviceId, [OutgoingItem.Text("hi")]);
        Assert.Equal(["hi"], b.Sink.Texts);

        // With receiving off, B must leave A's discovered devices; the poll ends once B's id is no
        // longer listed.
        b.Node.SetReceiving(false);
        await TestNode.Until(() => a.Node.Discovery.Devices.All(d => d.Id != b.Node.DeviceId), SeenWithin);
    }
}
