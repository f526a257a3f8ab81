/*
 * Builds read-only rows for the known-devices settings page. KnownDeviceRow flattens a stored
 * trusted device and the global policy into display text, and NearbyRow does the same for an
 * untrusted device seen nearby.
 */
using Garrinia.Core.Storage;

namespace Garrinia.App.ViewModels;

/// A trusted device for the Known devices settings page; blocked ones stay listed.
public sealed class KnownDeviceRow
{
    public KnownDeviceRow(Core.Storage.KnownDevice d, KnownPolicy global, bool nearby)
    {
        Id = d.Id;
        Name = d.DisplayName;
        Glyph = Format.DeviceGlyph(d.Platform);
        IsBlocked = d.Blocked;
        Policy = d.Policy;
        // A device without its own policy follows the global one and is marked as the default; a
        // null policy with a global Auto reads "Saves automatically (default)".
        var behaviour = (d.Policy ?? global) == KnownPolicy.Auto ? "Saves automatically" : "Asks first";
        if (d.Policy is null)
        {
            behaviour += " (default)";
        }
        // A blocked device shows only "Blocked", and the nearby marker is added only to the
        // unblocked text because + binds tighter than the conditional.
        Subtitle = d.Blocked ? "Blocked" : $"{Format.PlatformName(d.Platform)} · {behaviour}"
            + (nearby ? " · nearby" : "");
    }

    public string Id { get; }
    public string Name { get; }
    public string Glyph { get; }
    public string Subtitle { get; }
    public bool IsBlocked { get; }
    public KnownPolicy? Policy { get; }
    /// <summary>
    /// At most one of IsAuto, IsAsk and IsDefault is true, matching the single Policy value.
    /// </summary>
    public bool IsAuto => Policy == KnownPolicy.Auto;
    public bool IsAsk => Policy == KnownPolicy.Ask;
    public bool IsDefault => Policy is null;
    public string BlockText => IsBlocked ? "Unblock" : "Block";
    public double RowOpacity => IsBlocked ? 0.6 : 1;
}

/// A device seen nearby but not yet trusted, for the same settings page.
public sealed class NearbyRow(string id, string name, string platform)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Glyph { get; } = Format.DeviceGlyph(platform);
    public string Subtitle { get; } = Format.PlatformName(platform);
    public string AddLabel => "Add " + Name;
}
