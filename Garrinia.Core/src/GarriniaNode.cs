using Garrinia.Core.Client;
using Garrinia.Core.Discovery;
using Garrinia.Core.Identity;
using Garrinia.Core.Server;
using Garrinia.Core.Storage;

namespace Garrinia.Core;

/// <summary>Everything <see cref="GarriniaNode"/> needs that depends on where it runs.</summary>
public sealed class GarriniaNodeOptions
{
    /// <summary>
    /// Device identity, the known-devices list and settings are written here — for the app this is
    /// the per-user app-data directory, <b>not</b> a folder the person chose to save files into.
    /// </summary>
    public required string DataDirectory { get; init; }

    /// <summary>How incoming transfers get approved. Required to run a server.</summary>
    public IReceivePrompt? Prompt { get; init; }

    /// <summary>Where accepted transfers and opened links are delivered.</summary>
    public IReceiveSink? Sink { get; init; }

    /// <summary>How the secrets inside <see cref="DataDirectory"/> are protected. Defaults to <see cref="PlainSecretProtector"/>.</summary>
    public ISecretProtector Protector { get; init; } = PlainSecretProtector.Instance;

    /// <summary>The name to advertise before anyone has chosen one. Defaults to the machine's name.</summary>
    public string DefaultName { get; init; } = Environment.MachineName;

    /// <summary>Port and limits. When unset, the server uses the port from the settings.</summary>
    public GarriniaServerOptions? ServerOptions { get; init; }

    /// <summary>
    /// Finds other nodes. Defaults to <see cref="MdnsDiscovery"/>. Injectable so tests can stand two
    /// nodes up and pair them over loopback without mDNS.
    /// </summary>
    public Func<string, IDiscovery>? DiscoveryFactory { get; init; }
}

/// <summary>
/// One running Garrinia node — identity + server + discovery + client.
///
/// Send and pair take a <b>device id</b> and resolve it to an endpoint: <see cref="EndpointFor"/> looks
/// it up in the node's own discovery list and falls back to the last one that was remembered.
/// </summary>
public sealed class GarriniaNode : IAsyncDisposable
{
    private readonly GarriniaNodeOptions _options;
    private GarriniaServer? _server;

    public DeviceIdentity Identity { get; }
    public SettingsStore Settings { get; }
    public KnownDevicesStore KnownDevices { get; }
    public IDiscovery Discovery { get; }
    public GarriniaClient Client { get; }

    public string DeviceId => Identity.DeviceId;
    public int Port => _server?.Port ?? 0;
    public bool IsServing => _server is not null;

    /// <summary>Fired (on an arbitrary thread) when the peer list changes.</summary>
    public event EventHandler? PeersChanged;

    private readonly Dictionary<string, PeerEndpoint> _lastEndpoints = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="options"/>'s <see cref="GarriniaNodeOptions.DataDirectory"/> must be creatable
    /// and writable — it's where the identity keypair lives.
    /// </summary>
    public GarriniaNode(GarriniaNodeOptions options)
    {
        _options = options;
        Identity = new IdentityStore(options.DataDirectory, options.Protector).LoadOrCreate();
        Settings = new SettingsStore(options.DataDirectory, options.DefaultName);
        KnownDevices = new KnownDevicesStore(options.DataDirectory, options.Protector);
        Discovery = options.DiscoveryFactory?.Invoke(Identity.DeviceId) ?? new MdnsDiscovery(Identity.DeviceId);
        Client = new GarriniaClient(Identity, () => Settings.Current.Name);

        // The endpoint cache only ever grows here; entries are never evicted, so a device that
        // left keeps its last address until overwritten.
        Discovery.DevicesChanged += (_, _) =>
        {
            // Remember where the nearby devices were, so a send/pair that arrives while the
            // browser is mid-refresh still has an address to use.
            lock (_lastEndpoints)
                foreach (var d in Discovery.Devices)
                    _lastEndpoints[d.Id] = d.Endpoint;
            PeersChanged?.Invoke(this, EventArgs.Empty);
        };

        KnownDevices.Changed += (_, _) => PeersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Starts the HTTP server (when <paramref name="serve"/>) and discovery. When serving and
    /// receiving is on, the device is advertised; either way a discovery refresh is started.
    /// </summary>
    public async Task StartAsync(bool serve = true, CancellationToken ct = default)
    {
        if (serve)
        {
            if (_options.Prompt is null) throw new InvalidOperationException("A receive prompt is required to serve.");
            // Explicit server options win entirely, so the port saved in settings is ignored when
            // they are supplied.
            var options = _options.ServerOptions ?? new GarriniaServerOptions { Port = Settings.Current.Port };
            _server = new GarriniaServer(Identity, Settings, KnownDevices, _options.Prompt, _options.Sink, options);
            try
            {
                await _server.StartAsync(ct);
            }
            catch
            {
                await _server.DisposeAsync();
                _server = null;
                throw;
            }
        }

        Discovery.Start();
        // Port is read after the server started, so a server bound to an ephemeral port advertises
        // the port it actually got.
        if (serve && Settings.Current.Receiving) Discovery.Advertise(Settings.Current.Name, Port);
        Discovery.Refresh();
    }

    /// <summary>
    /// Saves the receive toggle and, while serving, starts or stops advertising this device.
    /// </summary>
    public void SetReceiving(bool on)
    {
        Settings.Update(s => s.Receiving = on);
        if (!IsServing) return;
        if (on) Discovery.Advertise(Settings.Current.Name, Port);
        else Discovery.StopAdvertising();
    }

    public void SetName(string name)
    {
        // A name that is blank after trimming is ignored rather than saved, leaving the advertised
        // name unchanged.
        name = name.Trim();
        if (name.Length == 0) return;
        Settings.Update(s => s.Name = name);
        if (IsServing && Settings.Current.Receiving) Discovery.Advertise(name, Port);
    }

    /// <summary>Paired devices (nearby or not, unless blocked) plus pairable nearby devices.</summary>
    public IReadOnlyList<PeerView> Peers
    {
        get
        {
            // ToDictionary throws if discovery ever lists the same id twice; removing each paired
            // id below keeps paired devices from appearing twice.
            var nearby = Discovery.Devices.ToDictionary(d => d.Id, StringComparer.Ordinal);
            var list = new List<PeerView>();
            foreach (var k in KnownDevices.All)
            {
                if (k.Blocked) continue;
                nearby.TryGetValue(k.Id, out var n);
                // A pairing without a stored platform takes the one the nearby device advertises.
                var platform = !string.IsNullOrEmpty(k.Platform) ? k.Platform : n?.Platform ?? "";
                list.Add(new PeerView(k.Id, k.DisplayName, platform, IsKnown: true, IsNearby: n != null, k, n));
                nearby.Remove(k.Id);
            }

            // Blocked ids are gathered separately because the loop above skips blocked entries
            // before removing them from the nearby map, so they would otherwise reappear as
            // pairable.
            var blockedIds = KnownDevices.All.Where(k => k.Blocked).Select(k => k.Id).ToHashSet();
            foreach (var n in nearby.Values)
                if (!blockedIds.Contains(n.Id))
                    list.Add(new PeerView(n.Id, n.Name, n.Platform, IsKnown: false, IsNearby: true, null, n));
            return list;
        }
    }

    /// <summary>
    /// Where to reach a device right now: the nearby listing when it's there, otherwise the last
    /// remembered endpoint. Null when it's never been reachable.
    /// </summary>
    public PeerEndpoint? EndpointFor(string deviceId)
    {
        // Live discovery is checked before the cache so a device that moved is reached at its
        // current address.
        var nearby = Discovery.Devices.FirstOrDefault(d => d.Id == deviceId);
        if (nearby is not null) return nearby.Endpoint;
        lock (_lastEndpoints) return _lastEndpoints.TryGetValue(deviceId, out var e) ? e : null;
    }

    /// <summary>Remembers where a device was last reached.</summary>
    public void RememberEndpoint(string deviceId, PeerEndpoint endpoint)
    {
        lock (_lastEndpoints) _lastEndpoints[deviceId] = endpoint;
    }

    /// <summary>Sends files/text/links to a device.</summary>
    /// <exception cref="DeviceUnreachableException">Nowhere to reach that device right now.</exception>
    public Task<string> SendAsync(string deviceId, IReadOnlyList<OutgoingItem> items,
        IProgress<SendProgress>? progress = null, CancellationToken ct = default)
    {
        var endpoint = EndpointFor(deviceId) ?? throw new DeviceUnreachableException();
        var known = KnownDevices.Get(deviceId);
        // A blocked device is sent to without a token, even though its pairing record still holds
        // one.
        var peerToken = known is { Blocked: false } ? known.PeerToken : null;
        return Client.SendAsync(endpoint, deviceId, peerToken, items, progress, ct);
    }

    /// <summary>Runs the pairing handshake, storing the paired device.</summary>
    /// <exception cref="DeviceUnreachableException">Nowhere to reach that device right now.</exception>
    public Task<PairOutcome> PairAsync(string deviceId, Task<PairDecision> localDecision,
        Action<string>? onCode = null, CancellationToken ct = default)
    {
        var endpoint = EndpointFor(deviceId) ?? throw new DeviceUnreachableException();
        return Client.PairWithConfirmationAsync(endpoint, deviceId, localDecision, KnownDevices, Settings.Current.KnownPolicy, ct, onCode);
    }

    /// <summary>
    /// Forgets a paired device: the peer is told to drop its copy first — best-effort, since either
    /// side might already be gone — then the local record is removed.
    /// </summary>
    public async Task RemoveDeviceAsync(string deviceId)
    {
        var known = KnownDevices.Get(deviceId);
        if (known is null) return;
        var endpoint = EndpointFor(deviceId);
        // Without an endpoint or a token there is no way to tell the peer, so only the local
        // record is dropped.
        if (endpoint is not null && !string.IsNullOrEmpty(known.PeerToken))
        {
            try { await Client.UnpairAsync(endpoint, known, default); }
            catch (Exception e) when (e is HttpRequestException or GarriniaRequestException
                                            or PinMismatchException or OperationCanceledException or IOException) { }
        }
        KnownDevices.Remove(deviceId);
    }

    /// <summary>
    /// Does nothing for a device that isn't paired, since Update returns false without saving.
    /// </summary>
    public void SetBlocked(string deviceId, bool blocked)
        => KnownDevices.Update(deviceId, d => d.Blocked = blocked);

    /// <summary>Sets (or clears) the name <em>this device</em> gives the other as a label.</summary>
    public void Rename(string deviceId, string? localName)
        => KnownDevices.Update(deviceId, d => d.LocalName = string.IsNullOrWhiteSpace(localName) ? null : localName.Trim());

    /// <summary>Overrides (or, with <c>null</c>, clears) the global known-device policy for one device.</summary>
    public void SetPolicy(string deviceId, KnownPolicy? policy)
        => KnownDevices.Update(deviceId, d => d.Policy = policy);

    public async ValueTask DisposeAsync()
    {
        // Discovery goes first so no more change events fire while the server and identity are
        // torn down.
        Discovery.Dispose();
        if (_server is not null) await _server.DisposeAsync();
        _server = null;
        Identity.Dispose();
    }
}

/// <summary>Thrown when there's no known endpoint for a device and discovery hasn't sighted it.</summary>
public sealed class DeviceUnreachableException : Exception
{
    public DeviceUnreachableException() : base("The device isn't reachable right now.") { }
}
