using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garrinia.Core.Identity;

namespace Garrinia.Core.Storage;

/// <summary>
/// A device you've paired with. The two tokens are the symmetric "Bearer" secrets:
/// <see cref="IssuedToken"/> is the one this device gave you, <see cref="PeerToken"/> is the one
/// presented when sending to the device. The on-disk form keeps them under other names and
/// protects them with <see cref="ISecretProtector"/>.
/// </summary>
public sealed class KnownDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A local label for the device — not the advertised <see cref="Name"/> (which stays whatever
    /// the peer calls itself). Null/blank means "show <see cref="Name"/>". Clients render
    /// <see cref="DisplayName"/>, so the local label shows everywhere and the advertised name is
    /// never overwritten.
    /// </summary>
    public string? LocalName { get; set; }

    /// <summary>
    /// How transfers from this device are handled, overriding the device-wide policy in
    /// <see cref="GarriniaSettings.KnownPolicy"/>. Null = no override, use the global policy.
    /// </summary>
    public KnownPolicy? Policy { get; set; }

    /// <summary>
    /// Platform slug the device advertised when paired ("android"/"ios"/"windows"/…, "" if unknown).
    /// When empty, the peer list uses the platform the nearby device advertises.
    /// </summary>
    public string Platform { get; set; } = "";
    /// <summary>Set by Block; blocked devices are hidden from the peer list and sent to without a token.</summary>
    public bool Blocked { get; set; }
    /// <summary>
    /// The plain tokens never reach disk; SaveLocked copies them into the protected properties just
    /// before serializing.
    /// </summary>
    [JsonIgnore] public string IssuedToken { get; set; } = "";
    [JsonIgnore] public string PeerToken { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("issuedToken")] public string IssuedTokenProtected { get; set; } = "";
    [JsonPropertyName("peerToken")] public string PeerTokenProtected { get; set; } = "";

    /// <summary>The local label when set, otherwise the advertised name.</summary>
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(LocalName) ? LocalName : Name;

    /// <summary>
    /// A shallow copy is enough because every member is a string, value type or nullable enum.
    /// </summary>
    public KnownDevice Clone() => (KnownDevice)MemberwiseClone();
}

/// <summary>Persists known devices to <c>known-devices.json</c> in the config directory.</summary>
public sealed class KnownDevicesStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly ISecretProtector _protector;
    private Dictionary<string, KnownDevice> _devices = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised (on an arbitrary thread) after the list changes — so a host can push the new pairing
    /// list to the UI without waiting for the next discovery refresh.
    /// </summary>
    public event EventHandler? Changed;

    public KnownDevicesStore(string directory, ISecretProtector protector)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "known-devices.json");
        _protector = protector;
        Reload();
    }

    /// <summary>
    /// Re-reads the file from disk, replacing the in-memory list. A missing file, or one that
    /// isn't valid JSON, leaves the list empty.
    /// </summary>
    public void Reload()
    {
        var loaded = new Dictionary<string, KnownDevice>(StringComparer.Ordinal);
        if (File.Exists(_path))
        {
            try
            {
                // A JSON error after some entries were read still drops them, because only a fully
                // parsed list replaces the in-memory one.
                foreach (var d in JsonSerializer.Deserialize<List<KnownDevice>>(File.ReadAllText(_path), JsonOptions) ?? [])
                {
                    d.IssuedToken = UnprotectToken(d.IssuedTokenProtected);
                    d.PeerToken = UnprotectToken(d.PeerTokenProtected);
                    // Duplicate ids in the file collapse to the last entry.
                    loaded[d.Id] = d;
                }
            }
            catch (JsonException) { /* keep what's loaded rather than failing to start */ }
        }

        // The swap is the only step under the lock, so readers see either the old list or the
        // complete new one.
        lock (_gate) _devices = loaded;
    }

    public IReadOnlyList<KnownDevice> All
    {
        // Callers get clones sorted by display name, so edits to them never reach the store
        // without Upsert or Update.
        get { lock (_gate) return _devices.Values.Select(d => d.Clone()).OrderBy(d => d.DisplayName).ToList(); }
    }

    public KnownDevice? Get(string id)
    {
        lock (_gate) return _devices.TryGetValue(id, out var d) ? d.Clone() : null;
    }

    public void Upsert(KnownDevice device)
    {
        lock (_gate)
        {
            _devices[device.Id] = device.Clone();
            SaveLocked();
        }
        // Events are raised outside the lock so a handler that reads the store can't deadlock or
        // re-enter mid-save.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies <paramref name="change"/> to the stored copy of one device and saves. Returns false if not paired.</summary>
    public bool Update(string id, Action<KnownDevice> change)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(id, out var d)) return false;

            change(d);
            SaveLocked();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Remove(string id)
    {
        bool removed;
        lock (_gate)
        {
            removed = _devices.Remove(id);
            if (removed) SaveLocked();
        }

        if (removed) Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    private void SaveLocked()
    {
        // Every device is re-protected on each save, not only the changed one, so the whole file
        // is rewritten from the plain tokens.
        foreach (var d in _devices.Values)
        {
            d.IssuedTokenProtected = ProtectToken(d.IssuedToken);
            d.PeerTokenProtected = ProtectToken(d.PeerToken);
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(_devices.Values.ToList(), JsonOptions);
        AtomicFile.WriteAllBytes(_path, bytes);
    }

    /// <summary>
    /// An empty token stays empty instead of being protected, matching UnprotectToken's treatment
    /// of empty input.
    /// </summary>
    private string ProtectToken(string token) =>
        token.Length == 0 ? "" : Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(token)));

    private string UnprotectToken(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(stored)));
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return ""; // an undecryptable secret behaves exactly like a missing one
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
