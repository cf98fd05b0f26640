/*
 * Base of the view models: raises PropertyChanged, and Set stores a new value and raises it only
 * when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalleDex.Launcher.Desktop;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
