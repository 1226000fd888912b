/*
 * One existing discount in the discount form's list, with the student, class and fee names looked
 * up for it. The amount can be edited in place and saved, or the discount deleted; after either
 * write the row calls the form back so the list is rebuilt.
 */
using System.Windows.Input;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Library.Services;
using ZalsaRen.Windows.Infrastructure;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.ViewModels.Forms;

public sealed class DiscountRowViewModel : ViewModelBase
{
    private readonly IDiscountRepository _discountRepo;
    private readonly ISchoolContext _schoolContext;
    private readonly ILocalizationService _localization;
    private readonly Action _onAfterSave;
    private bool _isEditing;
    private long _editedAmount;
    private string? _errorMessage;

    public DiscountRowViewModel(
        long id, long schoolId, long academicYearId, long classId, long studentId, long schoolFeeId,
        long discountAmount, string studentName, string className, string feeName,
        IDiscountRepository discountRepo, ISchoolContext schoolContext, ILocalizationService localization,
        Action onAfterSave)
    {
        Id = id;
        DiscountAmount = discountAmount;
        StudentName = studentName;
        ClassName = className;
        FeeName = feeName;
        _discountRepo = discountRepo;
        _schoolContext = schoolContext;
        _localization = localization;
        _onAfterSave = onAfterSave;
        _editedAmount = discountAmount;

        EditCommand = new AsyncRelayCommand(_ => ToggleEditAsync());
        CancelEditCommand = new RelayCommand(_ => { EditedAmount = DiscountAmount; IsEditing = false; });
        DeleteCommand = new AsyncRelayCommand(_ => DeleteAsync());
    }

    public long Id { get; }
    public long DiscountAmount { get; }
    public string StudentName { get; }
    public string ClassName { get; }
    public string FeeName { get; }

    public bool IsEditing { get => _isEditing; private set => SetField(ref _isEditing, value); }
    public long EditedAmount { get => _editedAmount; set => SetField(ref _editedAmount, value); }
    public string? ErrorMessage { get => _errorMessage; private set => SetField(ref _errorMessage, value); }

    public ICommand EditCommand { get; }
    public ICommand CancelEditCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>The first call opens the amount for editing; the next saves it. A negative amount is refused.</summary>
    private async Task ToggleEditAsync()
    {
        if (!IsEditing)
        {
            IsEditing = true;
            return;
        }
        if (EditedAmount < 0)
        {
            ErrorMessage = _localization.Translate("Discount_Error_Amount", "The discount amount cannot be negative.");
            return;
        }
        try
        {
            await _discountRepo.UpdateAmountAsync(_schoolContext.CurrentSchoolId, Id, EditedAmount);
            IsEditing = false;
            _onAfterSave();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task DeleteAsync()
    {
        try
        {
            await _discountRepo.DeleteAsync(_schoolContext.CurrentSchoolId, Id);
            _onAfterSave();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}
