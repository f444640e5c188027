/*
 * Base for view models: SetProperty stores a new value and raises PropertyChanged named after the
 * calling property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarriTra.ViewModels;

/// <summary>
/// ViewModel基类
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values are skipped, so no notification fires and false tells the caller nothing
        // changed.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
