using System.Text.Json;

namespace Garrinia.Core.Storage;

/// <summary>
/// User-facing settings persisted to <c>settings.json</c>: the descriptive name advertised over
/// mDNS/HTTP and the receive toggle that starts/stops announcing.
/// </summary>
public sealed class GarriniaSettings
{
    /// <summary>Descriptive name (e.g. the machine hostname until the user renames it).</summary>
    public string Name { get; set; } = "";

    /// <summary>When true, actively announces via discovery; when false, the device stays quiet.</summary>
    public bool Receiving { get; set; } = true;

    /// <summary>
    /// How incoming transfers from a paired (known) device are handled. Per-device overrides live on
    /// <see cref="KnownDevice.Policy"/>.
    /// </summary>
    public KnownPolicy KnownPolicy { get; set; }

    /// <summary>How incoming transfers from a device that <b>isn't</b> paired are handled.</summary>
    public UnknownPolicy UnknownPolicy { get; set; }

    /// <summary>Whether the send shortcut is enabled.</summary>
    public bool SendToShortcut { get; set; } = true;

    /// <summary>Folder accepted files are saved into (<c>~/Downloads</c> when unset).</summary>
    public string? SaveDirectory { get; set; }

    /// <summary>Whether received files are copied to the clipboard.</summary>
    public bool CopyReceivedFiles { get; set; } = true;

    /// <summary>TCP port the server binds.</summary>
    public int Port { get; set; }
}

/// <summary>Loads and saves <see cref="GarriniaSettings"/> as indented JSON in the config directory.</summary>
public sealed class SettingsStore
{
    private readonly object _gate = new();
    private readonly string _path;
    public GarriniaSettings Current { get; private set; }

    /// <summary>Raised after the settings change (e.g. the receive toggle or advertised name) so the UI can reflect it.</summary>
    public event EventHandler? Changed;

    public SettingsStore(string directory, string defaultName)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "settings.json");

        GarriniaSettings? loaded = null;
        if (File.Exists(_path))
        {
            try
            {
                loaded = JsonSerializer.Deserialize<GarriniaSettings>(File.ReadAllText(_path), JsonOptions);
            }
            catch (JsonException) { /* fall back to defaults rather than failing to start */ }
        }

        // A file containing only null deserializes to null and also falls back to defaults.
        Current = loaded ?? new GarriniaSettings();
        // The default name is applied in memory only; it reaches disk on the first Update.
        if (string.IsNullOrWhiteSpace(Current.Name)) Current.Name = defaultName;
    }

    /// <summary>Applies <paramref name="change"/> to the current settings and saves.</summary>
    public void Update(Action<GarriniaSettings> change)
    {
        lock (_gate)
        {
            // The change runs on the shared Current instance, so readers outside the lock can see
            // it before the save finishes.
            change(Current);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(Current, JsonOptions);
            AtomicFile.WriteAllBytes(_path, bytes);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Built from the user profile path, so the folder is not checked for existence here.
    /// </summary>
    public static string DefaultDownloadsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// Where an accepted file lands: the selected directory, else <c>~/Downloads</c>.
    /// </summary>
    public string EffectiveSaveDirectory =>
        !string.IsNullOrWhiteSpace(Current.SaveDirectory)
            ? Current.SaveDirectory!
            : DefaultDownloadsDirectory();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
