using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorraRen.Models;

/// <summary><c>INotifyPropertyChanged</c> plumbing every model shares.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false on an equal value and raises nothing, so callers chain dependent Raise
        // calls only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// Raises PropertyChanged without going through Set<T> - for properties computed
    /// from other state.
    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
