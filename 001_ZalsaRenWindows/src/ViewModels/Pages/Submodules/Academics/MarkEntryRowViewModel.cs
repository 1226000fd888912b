/*
 * Holds one student's row in the mark entry grid, with identity details, exam mark cells and a
 * read-only summary derived from those cells. The constructor subscribes to the ExamMarks
 * collection so that any added cell or any mark edit re-raises change notifications for every
 * average-based property; those properties compute their values on each read rather than storing
 * them. DoesNotOffer drives the row's offering state: changing it locks the mark cells and
 * refreshes the name decoration, icon and change flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace ZalsaRen.Windows.ViewModels.Pages.Submodules.Academics
{
    public class MarkEntryRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Database Student ID. Used to Update Student Subject Offerings Table Rows.
        /// </summary>
        public required long StudentId { get; init; }

        /// <summary>
        /// The row number.
        /// </summary>
        private int _rowNumber;
        public int RowNumber
        {
            get { return _rowNumber; }
            set { SetField(ref _rowNumber, value); }
        }

        public string StudentCode { get; init; } = string.Empty;
        public string StudentName { get; init; } = string.Empty;
        public string SubjectCode { get; init; } = string.Empty;
        public string SubjectTitle { get; init; } = string.Empty;

        /// <summary>
        /// Students initials to show on the mark entry grid beside the student name.
        /// </summary>
        public string StudentInitials
        {
            get
            {
                // StudentName is init-only, so this value never needs a change notification; for
                // example "Jane Mary Doe" gives "JD" and "Jane" gives "J".
                var parts = StudentName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return parts.Length >= 2 ? $"{parts[0][0]}{parts[^1][0]}".ToUpper() : (StudentName.Length > 0 ? StudentName[0].ToString().ToUpper() : "?");
            }
        }
        
        /// <summary>
        /// Students assigned color brush. Used to show on the mark entry grid beside the student name.
        /// </summary>
        private static readonly string[] _palette =
        [
            "#2196F3", "#4CAF50", "#FF9800", "#9C27B0",
            "#F44336", "#00BCD4", "#795548", "#607D8B"
        ];
        /// <summary>
        /// Built once from _palette in the same order, so index i here is the brush for
        /// _palette[i]; frozen brushes cannot be modified and can be shared by every row.
        /// </summary>
        private static readonly SolidColorBrush[] _brushes =
            [.. _palette.Select(hex =>
            {
                var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            })];

        /// <summary>
        /// AccentColor and AccentBrush use the same index formula, so the hex text and the brush
        /// always match, and a given StudentId always gets the same colour.
        /// </summary>
        public string AccentColor => _palette[Math.Abs(StudentId.GetHashCode()) % _palette.Length];

        public Brush AccentBrush => _brushes[Math.Abs(StudentId.GetHashCode()) % _brushes.Length];

        

        public ObservableCollection<MarkEntryExamCellViewModel> ExamMarks { get; } = [];
        private bool _doesNotOffer;

        public MarkEntryRowViewModel()
        {
            ExamMarks.CollectionChanged += OnExamMarksCollectionChanged;
        }

        private void OnExamMarksCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (MarkEntryExamCellViewModel vm in e.NewItems)
                {
                    // The handler is attached once for each cell added to the collection, so the
                    // average follows later mark edits as well as insertions.
                    vm.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(MarkEntryExamCellViewModel.Mark))
                            NotifyAverage();
                    };
                }
            }
            // Runs for every collection change, including removals and resets, which add no
            // handlers but still change the average.
            NotifyAverage();
        }

        private void NotifyAverage()
        {
            OnPropertyChanged(nameof(AverageRatio));
            OnPropertyChanged(nameof(AverageGrade));
            OnPropertyChanged(nameof(AverageGradeColor));
            OnPropertyChanged(nameof(AverageGradeForeground));
            OnPropertyChanged(nameof(AverageDisplay));
        }

        public double? AverageRatio
        {
            get
            {
                var valid = ExamMarks.Where(c => c.Mark.HasValue && !c.IsInvalid && c.ExamTotal > 0).ToList();
                // Each valid cell contributes Mark divided by ExamTotal, and these ratios are
                // averaged with equal weight, so an exam out of 20 counts as much as one out of
                // 100; with no valid cell the result is null.
                return valid.Count == 0 ? null : valid.Sum(c => c.Mark!.Value / c.ExamTotal) / valid.Count;
            }
        }

        /// <summary>
        /// Shows at most one decimal place, so 0.7 displays as "70%" and 0.8333 as "83.3%".
        /// </summary>
        public string AverageDisplay => AverageRatio.HasValue
            ? $"{AverageRatio.Value * 100:0.#}%"
            : "—";

        /// <summary>
        /// The arms are tested in order, so 0.85 fails the 0.9 test and stops at "A".
        /// </summary>
        public string AverageGrade => AverageRatio switch
        {
            null => string.Empty,
            >= 0.9 => "A+",
            >= 0.8 => "A",
            >= 0.7 => "B",
            >= 0.6 => "C",
            >= 0.5 => "D",
            _ => "F"
        };

        /// <summary>
        /// Uses the same 0.7 and 0.5 bands as AverageGradeForeground; the 1A alpha prefix gives a
        /// faint tint behind the grade text.
        /// </summary>
        public string AverageGradeColor => AverageRatio switch
        {
            null => "#1A9E9E9E",
            >= 0.7 => "#1A4CAF50",
            >= 0.5 => "#1AFF9800",
            _ => "#1AF44336"
        };

        public string AverageGradeForeground => AverageRatio switch
        {
            null => "#9E9E9E",
            >= 0.7 => "#2E7D32",
            >= 0.5 => "#E65100",
            _ => "#C62828"
        };


        /// <summary>
        /// Whether the student does not take this subject this term.
        /// </summary>
        public bool DoesNotOffer
        {
            get => _doesNotOffer;
            set
            {
                // Returns early when SetFieldChanged reports no change, so the dependent
                // notifications and cell locking run only on a real change.
                if (!SetFieldChanged(ref _doesNotOffer, value))
                    return;

                OnPropertyChanged(nameof(OfferingWasChanged));
                OnPropertyChanged(nameof(NameDecoration));
                OnPropertyChanged(nameof(OfferIconKind));
                foreach (var exam in ExamMarks)
                    exam.IsReadOnly = value || exam.IsReadOnly;  // lock mark inputs for non-takers
            }
        }

        public bool DidNotOfferOnOpen { get; set; }

        /// <summary>
        /// DidNotOfferOnOpen raises no notification, so this flag is only re-announced when
        /// DoesNotOffer changes.
        /// </summary>
        public bool OfferingWasChanged => DoesNotOffer != DidNotOfferOnOpen;
        public TextDecorationCollection? NameDecoration => DoesNotOffer ? TextDecorations.Strikethrough : null;
        public string OfferIconKind => DoesNotOffer ? "AccountOff" : "AccountMinusOutline";
    }
}
