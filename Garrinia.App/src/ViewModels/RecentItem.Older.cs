/*
 * A bindable Activity row. Kind, TransferId, Url and When are fixed at creation, while Title,
 * Subtitle, Progress and IsActive change as a transfer runs. Paths raises no notifications when
 * filled, so RefreshActions is what re-evaluates the Open and Show buttons afterwards.
 */
using Microsoft.UI.Xaml;
using Garrinia.App.Services;

namespace Garrinia.App.ViewModels;

/// <summary>
/// A row in Activity.
/// </summary>
public sealed class RecentItem : ObservableObject
{
    public required RecentKind Kind { get; init; }
    public List<string> Paths { get; } = [];
    public string? TransferId { get; init; }
    public string? Url { get; init; }
    public DateTimeOffset When { get; init; } = DateTimeOffset.Now;

    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }

    private string _subtitle = "";
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (!Set(ref _isActive, value)) return;
            OnPropertyChanged(nameof(ProgressVisibility));
            // Both action buttons are hidden while active, so ending activity must re-evaluate
            // them.
            RefreshActions();
        }
    }

    /// <summary>
    /// Kinds other than Text, Url and Sent share the default glyph.
    /// </summary>
    public string Glyph => Kind switch
    {
        RecentKind.Text => "\uE8C8",
        RecentKind.Url => "\uE71B",
        RecentKind.Sent => "\uE724",
        _ => "\uE8A5",
    };

    public Visibility ProgressVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Open needs the row to be idle and either a Url or exactly one path; two paths and no Url
    /// hide it.
    /// </summary>
    public Visibility OpenVisibility =>
        IsActive || (Url is null && Paths.Count != 1) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Show needs the row to be idle and at least one path.
    /// </summary>
    public Visibility ShowVisibility =>
        IsActive || Paths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

    public void RefreshActions()
    {
        OnPropertyChanged(nameof(OpenVisibility));
        OnPropertyChanged(nameof(ShowVisibility));
    }
}
