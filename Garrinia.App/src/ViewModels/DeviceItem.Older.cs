/*
 * A bindable model for one device tile in the send list. Update copies a peer's name, platform,
 * known flag and nearby flag, while Progress, IsSending and Status are set separately. The derived
 * properties (Glyph, Subtitle, the visibilities and TileOpacity) have no backing fields, so each
 * setter that feeds one raises that property's change too, and only when Set returns true for an
 * actual change.
 */
using Microsoft.UI.Xaml;
using Garrinia.App.Services;
using Garrinia.Core;

namespace Garrinia.App.ViewModels;

public sealed class DeviceItem : ObservableObject
{
    public DeviceItem(string id) { Id = id; }

    public string Id { get; }

    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _platform = "";
    public string Platform
    {
        get => _platform;
        set
        {
            // Glyph is computed from Platform, so a new platform must also refresh the icon
            // binding.
            if (Set(ref _platform, value))
                OnPropertyChanged(nameof(Glyph));
        }
    }

    public string Glyph => Format.DeviceGlyph(Platform);

    private bool _isKnown;
    public bool IsKnown
    {
        get => _isKnown;
        set
        {
            // IsKnown feeds both badge visibilities and the Subtitle fallback text, so all three
            // are re-raised together.
            if (!Set(ref _isKnown, value)) return;
            OnPropertyChanged(nameof(KnownVisibility));
            OnPropertyChanged(nameof(UnknownVisibility));
            OnPropertyChanged(nameof(Subtitle));
        }
    }

    private bool _isNearby;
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

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private bool _isSending;
    public bool IsSending
    {
        get => _isSending;
        set
        {
            if (Set(ref _isSending, value))
                OnPropertyChanged(nameof(ProgressVisibility));
        }
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value))
                OnPropertyChanged(nameof(Subtitle));
        }
    }

    public string Subtitle
    {
        get
        {
            // Checks run in priority order: a non-empty Status always wins, then an unknown
            // device, then a known device that is not nearby. For example, a known "ios" peer that
            // is not nearby and has no status shows "Open Garrinia on iPhone". The result is empty
            // only when the device is known, nearby and has no status.
            if (Status.Length > 0) return Status;
            if (!IsKnown) return "Will ask to accept";
            if (!IsNearby) return Platform == "ios" ? "Open Garrinia on iPhone" : "Not nearby";
            return "";
        }
    }

    public Visibility KnownVisibility => IsKnown ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UnknownVisibility => IsKnown ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ProgressVisibility => IsSending ? Visibility.Visible : Visibility.Collapsed;
    public double TileOpacity => IsNearby ? 1.0 : 0.55;

    public string AccessibleName => IsKnown ? $"Send to {Name}" : $"Send to {Name}, not a known device";

    /// <summary>
    /// Because each setter stops when Set reports no change, refreshing with an identical peer
    /// raises no notifications.
    /// </summary>
    public void Update(PeerView peer)
    {
        Name = peer.Name;
        Platform = peer.Platform;
        IsKnown = peer.IsKnown;
        IsNearby = peer.IsNearby;
    }
}
