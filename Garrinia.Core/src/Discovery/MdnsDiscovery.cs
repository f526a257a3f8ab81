using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Makaretu.Dns;
using Garrinia.Core.Protocol;

namespace Garrinia.Core.Discovery;

/// <summary>
/// IDiscovery over mDNS-SD with the Garrinia TXT schema.
/// </summary>
public sealed class MdnsDiscovery : IDiscovery
{
    /// <summary>
    /// The bare service type is what gets advertised; QualifiedService below is the same type under
    /// "local", used for queries.
    /// </summary>
    private static readonly DomainName ServiceName = new("_garrinia._tcp");
    private static readonly DomainName QualifiedService = new("_garrinia._tcp.local");
    private static readonly TimeSpan QueryInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Just under four query intervals (4 × 20 s = 80 s), so an instance is dropped after roughly
    /// three missed answers.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(75);

    private readonly string _ownId;
    private readonly object _gate = new();
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private ServiceProfile? _profile;
    private (string name, int port)? _advertised;
    private Timer? _timer;

    /// <summary>
    /// Keyed by Key(name), so instance names differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, Instance> _instances = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by SRV target host name; several instances on one host share one address list.
    /// </summary>
    private readonly Dictionary<string, HostAddresses> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<NearbyDevice> _devices = Array.Empty<NearbyDevice>();

    public MdnsDiscovery(string ownDeviceId) => _ownId = ownDeviceId;

    public IReadOnlyList<NearbyDevice> Devices { get { lock (_gate) return _devices; } }
    public event EventHandler? DevicesChanged;

    public void Start()
    {
        // Calling Start twice is a no-op; the service, timer and handlers are created only once.
        if (_mdns is not null) return;

        // Must run before the multicast service starts reading packets, so TXT records are decoded
        // as UTF-8 from the first answer.
        Utf8TxtRecord.Register();
        _mdns = new MulticastService();
        // IPv6 is enabled only when the OS supports it, so link-local AAAA answers can be used
        // where possible.
        _mdns.UseIpv6 = Socket.OSSupportsIPv6;
        _sd = new ServiceDiscovery(_mdns);

        _mdns.AnswerReceived += OnAnswer;
        // Interfaces coming up late (Wi-Fi joining after launch) don't return an error — they just silently
        // miss the initial probe round. Re-announcing on this event is what closes that gap.
        _mdns.NetworkInterfaceDiscovered += (_, _) =>
        {
            lock (_gate)
                if (_advertised is (var n, var p)) AdvertiseLocked(n, p);
            Refresh();
        };

        _mdns.Start();
        // First tick after one second, then every 20 s; each tick queries and also expires stale
        // instances.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), QueryInterval);
    }

    public void Advertise(string name, int port)
    {
        lock (_gate)
        {
            // Remembered even before Start, so the interface-discovered handler can re-announce
            // with the latest name and port.
            _advertised = (name, port);
            if (_mdns is not null) AdvertiseLocked(name, port);
        }
    }

    public void StopAdvertising()
    {
        lock (_gate)
        {
            _advertised = null;
            if (_profile is not null && _sd is not null)
            {
                try
                {
                    // Unadvertise failures are swallowed so StopAdvertising, and therefore
                    // Dispose, always reaches the reset below.
                    _sd.Unadvertise(_profile);
                }
                catch (Exception ex) when (ex is SocketException or InvalidOperationException or ArgumentException) { }
            }
            // Cleared even if Unadvertise threw, so the profile is never unadvertised twice.
            _profile = null;
        }
    }

    /// <summary>Queries again even if the last query is still within its cache lifetime — the listen side's
    /// explicit "scan now".</summary>
    public void Refresh()
    {
        try
        {
            // No-op before Start (_mdns is null); socket errors are swallowed because the timer
            // retries every interval.
            _mdns?.SendQuery(QualifiedService, type: DnsType.PTR);
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException) { }
    }

    private void AdvertiseLocked(string name, int port)
    {
        // A profile's records cannot be edited in place (Unadvertise sets their TTLs to 0), so a
        // change of name or port replaces it; the goodbyes tell the others to drop the old one.
        if (_profile is not null)
        {
            try { _sd!.Unadvertise(_profile); }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException or ArgumentException) { }
        }
        // One label (the string constructor would split at dots), so a dotted name stays one instance.
        _profile = new ServiceProfile(new DomainName([InstanceLabel(name)]), ServiceName, (ushort)port);
        // Makaretu's own TXTRecord refuses non-ASCII when written; the name may have any characters.
        var txt = _profile.Resources.OfType<TXTRecord>().First();
        _profile.Resources[_profile.Resources.IndexOf(txt)] = new Utf8TxtRecord { Name = txt.Name, TTL = txt.TTL, Strings = txt.Strings };
        _profile.AddProperty("v", "2");
        _profile.AddProperty("id", _ownId);
        _profile.AddProperty("n", name);
        _profile.AddProperty("p", "windows");
        _sd!.Advertise(_profile);
        _sd.Announce(_profile);
    }

    private void OnAnswer(object? sender, MessageEventArgs e)
    {
        var now = DateTime.UtcNow;
        var from = e.RemoteEndPoint.Address;
        lock (_gate)
        {
            // Address records go last: they are kept only for hosts that a Garrinia SRV named,
            // whichever order the responder put them in.
            foreach (var rr in e.Message.Answers.Concat(e.Message.AdditionalRecords).OrderBy(r => r is AddressRecord))
            {
                var goodbye = rr.TTL == TimeSpan.Zero;
                if (rr is AddressRecord a)
                {
                    if (_hosts.TryGetValue(Key(a.Name), out var h)) h.Set(a.Address, goodbye, from);
                    continue;
                }
                var name = rr is PTRRecord ptr ? ptr.DomainName : rr.Name;
                if (rr is not (PTRRecord or SRVRecord or TXTRecord) || !IsGarriniaInstance(name)) continue;
                if (goodbye) { _instances.Remove(Key(name)); continue; }

                var inst = GetOrAdd(name, now);
                inst.LastSeen = now;
                if (rr is SRVRecord srv)
                {
                    inst.Host = Key(srv.Target);
                    inst.Port = srv.Port;
                    // The answer came from this host, so its source address is one the host is
                    // reachable on (and carries the scope a link-local AAAA lacks).
                    Host(inst.Host).AddObserved(from);
                }
                else if (rr is TXTRecord txt) inst.Txt = ParseTxt(txt.Strings);
            }
        }
        // Rebuild takes the lock itself and raises DevicesChanged after releasing it.
        Rebuild();
    }

    private void Tick()
    {
        Refresh();
        bool changed;
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Expiry is measured against LastSeen from answers, so an instance that keeps
            // answering is never removed here.
            var stale = _instances.Where(kv => now - kv.Value.LastSeen > StaleAfter)
                                  .Select(kv => kv.Key).ToList();
            foreach (var key in stale) _instances.Remove(key);
            changed = stale.Count > 0;
        }
        // Called outside the lock; Rebuild takes the lock itself and raises DevicesChanged only
        // after releasing it.
        if (changed) Rebuild();
    }

    private Instance GetOrAdd(DomainName name, DateTime now)
    {
        var key = Key(name);
        // A new instance is stamped with the answer time rather than construction time, so its
        // staleness counts from the first answer.
        if (!_instances.TryGetValue(key, out var i)) _instances[key] = i = new Instance(name) { LastSeen = now };
        return i;
    }

    private HostAddresses Host(string key)
    {
        if (!_hosts.TryGetValue(key, out var h)) _hosts[key] = h = new HostAddresses();
        return h;
    }

    private static bool IsGarriniaInstance(DomainName name)
    {
        // The service type itself also appears here — it is a PTR, not an instance, and has no TXT.
        var labels = name.Labels;
        // Needs at least one instance label ahead of "_garrinia._tcp.local"; the bare service type
        // has only three labels and is rejected.
        return labels.Count >= 4
            && labels[^3].Equals("_garrinia", StringComparison.OrdinalIgnoreCase)
            && labels[^2].Equals("_tcp", StringComparison.OrdinalIgnoreCase)
            && labels[^1].Equals("local", StringComparison.OrdinalIgnoreCase);
    }

    private void Rebuild()
    {
        lock (_gate)
        {
            var byId = new Dictionary<string, NearbyDevice>(StringComparer.Ordinal);

            foreach (var inst in _instances.Values)
            {
                // An instance becomes a device only once it has all three of TXT, SRV port and SRV
                // host; until then it is skipped, not dropped.
                if (inst.Txt is null || inst.Port == 0 || inst.Host is null) continue;
                // Only TXT version "2" is accepted; any other or absent version is ignored.
                if (!inst.Txt.TryGetValue("v", out var v) || v != "2") continue;
                if (!inst.Txt.TryGetValue("id", out var id)) continue;
                // Ids are lowercased before validation and before comparison with our own id, so
                // case differences in a peer's TXT don't matter.
                id = id.ToLowerInvariant();
                inst.Id = id;

                // Our own announcement comes back over multicast; it is filtered by id here.
                if (!GarriniaProtocol.IsValidDeviceId(id) || id == _ownId) continue;
                if (!_hosts.TryGetValue(inst.Host, out var ha) || ha.All.Count == 0) continue;

                var endpoints = ha.All.Select(a => new IPEndPoint(a, inst.Port)).ToList();
                var name = inst.Txt.TryGetValue("n", out var n) && n.Length > 0 ? n : inst.Label;
                var platform = inst.Txt.TryGetValue("p", out var p) ? p : "";
                var device = new NearbyDevice(id, name, platform, inst.Label, endpoints,
                    new DateTimeOffset(inst.LastSeen, TimeSpan.Zero));

                // When one id is announced under several instance names, the most recently seen
                // instance wins.
                if (!byId.TryGetValue(id, out var existing) || existing.LastSeen < device.LastSeen)
                    byId[id] = device;
            }

            // Sorted by display name so the list order is stable between rebuilds.
            var next = byId.Values.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            // Unchanged content still replaces the snapshot (for fresh LastSeen values) but raises
            // no event.
            if (next.SequenceEqual(_devices, NearbyComparer.Instance))
            {
                _devices = next;
                return;
            }
            _devices = next;
        }
        // Invoked outside the lock so handlers may read Devices without deadlocking.
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Dictionary<string, string> ParseTxt(IEnumerable<string> strings)
    {
        // Each TXT string carries one key=value pair, so a straightforward split on the first '=' is
        // sufficient. Keys are case-insensitive per RFC 6763 §6.4.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in strings)
        {
            var i = s.IndexOf('=');
            // Pairs with no '=' or an empty key are dropped; on duplicate keys the first one wins.
            if (i > 0) dict.TryAdd(s[..i], s[(i + 1)..]);
        }
        return dict;
    }

    private static string Key(DomainName name) => string.Join('\u0001', name.Labels).ToLowerInvariant();

    private static string InstanceLabel(string name)
    {
        var label = string.IsNullOrWhiteSpace(name) ? "Garrinia" : name.Trim();
        // A DNS label holds at most 63 bytes, so the limit is counted in UTF-8 bytes rather than
        // chars.
        return TruncateUtf8(label, 63);
    }

    private static string TruncateUtf8(string s, int maxBytes)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        var b = new System.Text.StringBuilder();
        var used = 0;
        for (var i = 0; i < s.Length; i++)
        {
            // Surrogate pairs are measured and copied together so a truncation never splits one
            // character; "é" counts 2 bytes, an emoji 4.
            var extra = char.IsSurrogatePair(s, i) ? 2 : 1;
            var n = System.Text.Encoding.UTF8.GetByteCount(s.AsSpan(i, extra));
            if (used + n > maxBytes) break;
            b.Append(s, i, extra);
            used += n;
            i += extra - 1;
        }
        return b.ToString();
    }

    public void Dispose()
    {
        // The timer goes first so no tick runs against the service being torn down.
        _timer?.Dispose();
        StopAdvertising();
        _sd?.Dispose();
        _mdns?.Stop();
        _mdns?.Dispose();
        _mdns = null;
    }

    /// <summary>One mDNS instance seen on the wire. Mutation happens on the answer-receive thread; snapshot into
    /// <see cref="NearbyDevice"/>s before handing across.</summary>
    private sealed class Instance(DomainName name)
    {
        public DomainName Name { get; } = name;
        public string Label => Name.Labels.Count > 0 ? Name.Labels[0] : "";
        public DateTime LastSeen { get; set; } = DateTime.UtcNow;
        public string? Host { get; set; }
        public ushort Port { get; set; }
        public Dictionary<string, string>? Txt { get; set; }
        public string? Id { get; set; }
    }

    /// <summary>
    /// Dual-stack host resolution keyed by the SRV target name.
    /// </summary>
    /// <remarks>
    /// An IPv6 link-local address cannot be used from the AAAA record alone — its 16 bytes do not contain the
    /// scope id — so it takes the scope of the link-local address it arrived from.
    /// </remarks>
    private sealed class HostAddresses
    {
        public List<IPAddress> Addresses { get; } = [];
        private readonly List<IPAddress> _observed = [];

        /// <summary>The observed addresses first, then the advertised ones not already among them.
        /// See <see cref="AddObserved"/>.</summary>
        public IReadOnlyList<IPAddress> All => [.. _observed, .. Addresses.Where(a => !_observed.Contains(a))];

        public void Set(IPAddress address, bool goodbye, IPAddress? from)
        {
            // Example: fe80::1 arriving from fe80::9%3 is stored as fe80::1%3.
            if (address.IsIPv6LinkLocal && address.ScopeId == 0 && from is { IsIPv6LinkLocal: true })
                address = new IPAddress(address.GetAddressBytes(), from.ScopeId);

            // Goodbye removal runs after rescoping so it matches the scoped address stored
            // earlier.
            if (goodbye) { Addresses.Remove(address); return; }
            if (address.IsIPv6LinkLocal && address.ScopeId == 0) return;  // unusable by definition
            if (!Addresses.Contains(address)) Addresses.Add(address);
        }

        /// <summary>Record an address that a connection to this host was actually answered on.</summary>
        public void AddObserved(IPAddress address)
        {
            // An inbound connection from an IPv4-mapped peer shows up on a dual-stack listener as
            // ::ffff:x.x.x.x. Store it as the IPv4 it is.
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (address.IsIPv6LinkLocal && address.ScopeId == 0) return;

            // The observed list is capped at four entries; an address seen again keeps its
            // original position.
            if (!_observed.Contains(address)) _observed.Add(address);
            // Keep at most four, dropping the oldest.
            if (_observed.Count > 4) _observed.RemoveAt(0);
        }
    }

    /// <summary>
    /// Stable equality for <see cref="NearbyDevice"/> — Endpoints is a list, so plain record equality would
    /// compare it by reference.
    /// </summary>
    private sealed class NearbyComparer : IEqualityComparer<NearbyDevice>
    {
        public static readonly NearbyComparer Instance = new();
        /// <summary>
        /// LastSeen is excluded, so a refreshed timestamp alone never counts as a change.
        /// </summary>
        public bool Equals(NearbyDevice? x, NearbyDevice? y) => x is not null && y is not null
            && x.Id == y.Id && x.Name == y.Name && x.Platform == y.Platform
            && x.Endpoints.SequenceEqual(y.Endpoints);
        public int GetHashCode(NearbyDevice obj) => obj.Id.GetHashCode();
    }
}

/// <summary>
/// TXT strings are explicitly UTF-8 per RFC 6763 §6.7, but Makaretu's TXTRecord reader calls
/// <c>Encoding.ASCII.GetString</c>. A device name is the one TXT value a user can put arbitrary characters in,
/// and without this an accented character arrives as '?' for that peer's entire session — so it is replaced
/// process-wide at first use.
/// </summary>
public sealed class Utf8TxtRecord : TXTRecord
{
    private static int _registered;

    public static void Register()
    {
        // Interlocked guard makes registration happen once even if several instances start
        // concurrently.
        if (Interlocked.Exchange(ref _registered, 1) == 1) return;
        lock (ResourceRegistry.Records)
            ResourceRegistry.Records[DnsType.TXT] = () => new Utf8TxtRecord();
    }

    public override void ReadData(WireReader reader, int length)
    {
        Strings.Clear();
        while (length > 0)
        {
            var bytes = reader.ReadByteLengthPrefixedBytes();
            // Each string costs its bytes plus one length byte; the loop stops when the record's
            // declared length is used up.
            length -= bytes.Length + 1;
            Strings.Add(System.Text.Encoding.UTF8.GetString(bytes));
        }
    }

    public override void WriteData(WireWriter writer)
    {
        foreach (var s in Strings)
        {
            var b = System.Text.Encoding.UTF8.GetBytes(s);
            // One TXT string's length prefix is a single byte, so anything over 255 bytes is cut;
            // the cut can split a multi-byte character.
            if (b.Length > 255) b = b[..255];
            writer.WriteByteLengthPrefixedBytes(b);
        }
    }
}
