namespace Garrinia.Core.Discovery;

/// <summary>Finds other nodes nearby and makes this one findable.</summary>
public interface IDiscovery : IDisposable
{
    /// <summary>The devices seen now, this device left out.</summary>
    IReadOnlyList<NearbyDevice> Devices { get; }

    /// <summary>Raised (on an arbitrary thread) when <see cref="Devices"/> changes.</summary>
    event EventHandler? DevicesChanged;

    void Start();

    /// <summary>Advertises this device under <paramref name="name"/>, or re-advertises it when the name or port changed.</summary>
    void Advertise(string name, int port);

    void StopAdvertising();

    /// <summary>Asks the network again now.</summary>
    void Refresh();
}
