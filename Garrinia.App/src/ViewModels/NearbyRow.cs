namespace Garrinia.App.ViewModels;

/// <summary>
/// One row in Settings · Devices. The subtitle carries the platform; strings and the glyph
/// are ready made so the XAML stays declarative.
/// </summary>
public sealed class NearbyRow
{
    /// <summary>
    /// A row offering to add a nearby device. The platform is not kept; only its glyph and display
    /// name are.
    /// </summary>
    public NearbyRow(string id, string name, string platform)
    {
        Id = id;
        Name = name;
        Glyph = Format.DeviceGlyph(platform);
        Subtitle = Format.PlatformName(platform);
    }

    public string Id { get; }
    public string Name { get; }
    public string Glyph { get; }
    public string Subtitle { get; }
    public string AddLabel => "Add " + Name;
}
