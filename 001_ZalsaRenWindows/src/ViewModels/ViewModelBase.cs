/*
 * Gives view models WPF change notification: the two setters compare with
 * EqualityComparer<T>.Default and raise PropertyChanged only when the value differs, and the
 * caller's property name fills in automatically.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaRen.Windows.ViewModels
{
    /// <summary>
    /// Base class for all ViewModels.
    /// Implements INotifyPropertyChanged for data binding in WPF.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raises PropertyChanged for the specified property.</summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // A null name is passed through unchanged; WPF treats a null or empty name as all
            // properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Helper to set a backing field and raise PropertyChanged in one step
        /// when the value changed.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // For strings this compares text, so setting an equal string raises nothing.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Like SetField but returns true if the value actually changed.
        /// Useful when the setter needs additional side-effects only on change.
        /// </summary>
        protected bool SetFieldChanged<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // This mirrors SetField but returns whether the value changed, so callers can raise
            // dependent properties, as SchoolName does for AppTitle.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
