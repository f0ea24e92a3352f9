/*
 * Base for the view models: Set stores a changed value and raises PropertyChanged under the
 * calling property's name, and Raise(null) signals that all properties changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HLauncher.App.ViewModels;

/// <summary>INotifyPropertyChanged with the one Set helper every window here needs.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value changes nothing, raises nothing and returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
