/*
 * Base class for bindable objects: Set stores a value and raises PropertyChanged only when it
 * differs, returning whether it did, and Raise notifies for any named property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace SoldaFen.Client.ViewModels;
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
