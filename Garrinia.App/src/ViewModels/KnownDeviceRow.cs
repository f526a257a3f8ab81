/*
 * Builds a read-only snapshot row from a stored device, the global policy and a nearby flag. No
 * property raises change notifications, so a changed device needs a new row.
 */
namespace Garrinia.App.ViewModels;

using Garrinia.Core.Storage;

/// <summary>
/// One row in Settings · Devices. Strings and visibilities are computed here so the XAML
/// stays declarative.
/// </summary>
public sealed class KnownDeviceRow
{
    public KnownDeviceRow(KnownDevice d, KnownPolicy globalPolicy, bool nearby)
    {
        Id = d.Id;
        Name = d.DisplayName;
        Glyph = Format.DeviceGlyph(d.Platform);
        IsBlocked = d.Blocked;
        Policy = d.Policy;

        // The text uses the effective policy: the device's own, or the global one when none is
        // set. A null policy with global Auto gives "Saves automatically (default)".
        string policy = (d.Policy ?? globalPolicy) == KnownPolicy.Auto ? "Saves automatically" : "Asks first";
        if (d.Policy is null) policy += " (default)";

        // Blocked replaces the whole subtitle, hiding platform, policy and nearby.
        Subtitle = d.Blocked ? "Blocked"
            : Format.PlatformName(d.Platform) + " · " + policy + (nearby ? " · nearby" : "");
    }

    public string Id { get; }
    public string Name { get; }
    public string Glyph { get; }
    public string Subtitle { get; }
    public bool IsBlocked { get; }
    public KnownPolicy? Policy { get; }

    /// <summary>
    /// These read the device's own setting, not the effective one, so a null policy makes only
    /// IsDefault true.
    /// </summary>
    public bool IsAuto => Policy == KnownPolicy.Auto;
    public bool IsAsk => Policy == KnownPolicy.Ask;
    public bool IsDefault => Policy is null;

    public double RowOpacity => IsBlocked ? 0.6 : 1;
    public string BlockText => IsBlocked ? "Unblock" : "Block";
}
