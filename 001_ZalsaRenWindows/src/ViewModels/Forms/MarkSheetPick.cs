/*
 * A selectable option with a fixed id, label and detail. Its selection flag is the only state that
 * changes, and each real change is reported to listeners.
 */
using System;
using ZalsaRen.Windows.Infrastructure;

namespace ZalsaRen.Windows.ViewModels.Forms
{
    /// <summary>
    /// A generic Class or Exam chip. <see cref="IsSelected"/> is its only
    /// changeable state, and a change to it raises <see cref="SelectionChanged"/>.
    /// </summary>
    public sealed class MarkSheetPick : ViewModelBase
    {
        private bool _isSelected;

        public MarkSheetPick(long id, string label, string detail)
        {
            Id = id;
            Label = label;
            Detail = detail;
        }

        public long Id { get; }
        public string Label { get; }
        public string Detail { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value again raises nothing, so listeners see only actual
                // toggles.
                if (!SetFieldChanged(ref _isSelected, value)) return;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler? SelectionChanged;
    }
}
