/*
 * The INotifyPropertyChanged base of the view models: Set stores a new value and announces it, and
 * its result lets a setter announce the properties derived from that field only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garrinia.App.Services;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Returns false, announcing nothing, when the value equals the stored one.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
