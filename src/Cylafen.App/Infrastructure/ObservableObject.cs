using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cylafen.App.Infrastructure;

/// <summary>Base de los modelos de vista: notifica los cambios de propiedades a la vista.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// name defaults to the calling property through CallerMemberName, so setters pass no name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // An equal value returns false without notifying. Callers use the result to raise
        // dependent properties only on real changes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
