/*
 * Holds the bindable state of one send target. Update copies in discovery data, while sending
 * progress and the status line are set on their own. Each setter announces the derived display
 * properties that read its field, so the tile's subtitle, visibilities and opacity redraw without
 * being stored.
 */
using Garrinia.App.Services;
using Garrinia.Core.Client;

namespace Garrinia.App.ViewModels;

/// One row in the picker's device grid.
public sealed class DeviceItem(string id) : ObservableObject
{
    private string _name = "";
    private string _platform = "";
    private bool _isKnown;
    private bool _isNearby;
    private double _progress;
    private bool _isSending;
    private string _status = "";

    public string Id { get; } = id;

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public string Platform
    {
        get => _platform;
        set
        {
            // Glyph is computed from Platform, so it is announced only when Set reports that the
            // value really changed.
            if (Set(ref _platform, value)) OnPropertyChanged(nameof(Glyph));
        }
    }

    public string Glyph => Format.DeviceGlyph(Platform);

    public bool IsKnown
    {
        get => _isKnown;
        set
        {
            // Set returns false when the value is unchanged, and the early return skips the
            // notices for the three properties derived from IsKnown.
            if (!Set(ref _isKnown, value)) return;
            OnPropertyChanged(nameof(KnownVisibility));
            OnPropertyChanged(nameof(UnknownVisibility));
            OnPropertyChanged(nameof(Subtitle));
        }
    }

    public bool IsNearby
    {
        get => _isNearby;
        set
        {
            if (!Set(ref _isNearby, value)) return;
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(TileOpacity));
        }
    }

    public double Progress
    {
        get => _progress;
        set => Set(ref _progress, value);
    }

    public bool IsSending
    {
        get => _isSending;
        set
        {
            if (!Set(ref _isSending, value)) return;
            OnPropertyChanged(nameof(ProgressVisibility));
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value)) OnPropertyChanged(nameof(Subtitle));
        }
    }

    public string Subtitle
    {
        get
        {
            // The order of these checks matters. A non-empty Status wins, then an untrusted
            // device, then an absent one. For example, an empty Status with IsKnown true, IsNearby
            // false and Platform "ios" gives "Open Garrinia on iPhone". A known, nearby device with
            // no status shows nothing.
            if (Status.Length > 0) return Status;
            if (!IsKnown) return "Will ask to accept";
            if (!IsNearby) return Platform == "ios" ? "Open Garrinia on iPhone" : "Not nearby";
            return "";
        }
    }

    public Microsoft.UI.Xaml.Visibility KnownVisibility => IsKnown ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility UnknownVisibility => IsKnown ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
    public Microsoft.UI.Xaml.Visibility ProgressVisibility => IsSending ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public double TileOpacity => IsNearby ? 1.0 : 0.55;

    public string AccessibleName => IsKnown ? $"Send to {Name}" : $"Send to {Name}, not a known device";

    /// <summary>
    /// Each setter notifies only on a real change, so calling this on every rediscovery leaves
    /// Progress, IsSending and Status untouched.
    /// </summary>
    public void Update(PeerView peer)
    {
        Name = peer.Name;
        Platform = peer.Platform;
        IsKnown = peer.IsKnown;
        IsNearby = peer.IsNearby;
    }
}
