/*
 * Models a recent-activity entry whose title, subtitle, progress and active flag change while a
 * transfer runs. The open and show buttons depend on IsActive and Paths, so they are re-announced
 * when activity stops or when RefreshActions is called.
 */
using Garrinia.App.Services;

namespace Garrinia.App.ViewModels;

public enum RecentKind { File, Sent, Text, Url }

/// One line of the recent-activity list. Transfers carry their id so progress and the
/// completed paths can find their way back; the others hold the content itself.
public sealed class RecentItem : ObservableObject
{
    public required RecentKind Kind { get; init; }
    public string? TransferId { get; init; }

    /// The files behind this line, if any.
    public List<string> Paths { get; } = [];
    public string? Url { get; init; }
    /// <summary>
    /// Set to the moment the item is created, unless an initializer gives another time.
    /// </summary>
    public DateTimeOffset When { get; init; } = DateTimeOffset.Now;

    private string _title = "";
    private string _subtitle = "";

    public string Title
    {
        get => _title;
        set => Set(ref _title, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        set => Set(ref _subtitle, value);
    }

    private double _progress;
    public double Progress
    {
        get => _progress;
        set => Set(ref _progress, value);
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (!Set(ref _isActive, value)) return;
            OnPropertyChanged(nameof(ProgressVisibility));
            // Ending a transfer is what can reveal the open and show buttons, so their visibility
            // is re-announced here.
            RefreshActions();
        }
    }

    public string Glyph => Kind switch
    {
        RecentKind.Text => "\uE8C8",
        RecentKind.Url => "\uE71B",
        RecentKind.Sent => "\uE724",
        _ => "\uE8A5",
    };

    public Microsoft.UI.Xaml.Visibility ProgressVisibility =>
        IsActive ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Open needs a single target, either a link or exactly one file; with two files only the show
    /// button appears.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility OpenVisibility =>
        !IsActive && (Url != null || Paths.Count == 1) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility ShowVisibility =>
        !IsActive && Paths.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public void RefreshActions()
    {
        OnPropertyChanged(nameof(OpenVisibility));
        OnPropertyChanged(nameof(ShowVisibility));
    }
}
