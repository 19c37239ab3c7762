/*
 * Base class that raises PropertyChanged from setters, naming the calling property by default.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace TabExplorer.Helpers;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise nothing and return false, so callers raise dependent properties only
        // on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
