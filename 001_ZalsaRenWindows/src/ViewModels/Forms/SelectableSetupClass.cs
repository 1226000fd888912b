/*
 * Wraps one class-with-option row as a tickable item for exam setup; a parent listens to
 * SelectionChanged to react when the user ticks or unticks it.
 */
using ZalsaRen.Library.Models.DTOs;
using System;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    public sealed class SelectableSetupClass : ViewModelBase
    {
        private readonly ClassesWithOptions _row;
        private bool _isSelected;
        private bool _isAlreadyRegistered;

        public event EventHandler? SelectionChanged;

        public SelectableSetupClass(ClassesWithOptions row)
        {
            _row = row;
        }

        public long ClassId => _row.ClassId;

        public string? ClassCode => _row.ClassCode;

        public string ClassName => _row.ClassName;

        public string ClassDisplay => _row.ClassDisplay;

        public string? OptionName => _row.OptionName;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SelectionChanged fires only when SetFieldChanged reports a real change, so
                // assigning the same value twice raises nothing; IsAlreadyRegistered never raises
                // it.
                if (!SetFieldChanged(ref _isSelected, value)) return;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsAlreadyRegistered
        {
            get => _isAlreadyRegistered;
            set => SetField(ref _isAlreadyRegistered, value);
        }
    }
}
