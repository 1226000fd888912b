/*
 * Drives the first-run activation wizard through three stages: ChooseMode, PasteActivationKey and
 * Done. InitializeAsync has to run first, because it is the only place that sets ClockTampered,
 * and ActivateAsync refuses while that flag is true. The key text in PastedKey comes from typing
 * or from LoadLicenseFileAsync. ValidateKey only checks it and reports the result, while
 * ActivateAsync passes it to the registration service. Finish raises CloseRequested so the view
 * can close itself.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Services.Licensing;
using ZalsaRen.Library.Services.Provisioning;
using ZalsaRen.Windows.Services;
using ZalsaRen.Windows.Services.Setup;

namespace ZalsaRen.Windows.ViewModels.Setup;

/// <summary>State machine for the first-time school setup wizard.</summary>
public partial class SchoolSetupViewModel : ObservableObject
{
    private readonly ISchoolRegistrationService _schoolRegistration;
    private readonly IActivationKeyService _activationKey;
    private readonly ISystemTimeValidationService _time;
    private readonly LicenseFileService _files;
    private readonly ILogger<SchoolSetupViewModel>? _logger;

    [ObservableProperty]
    private SetupStage _stage = SetupStage.ChooseMode;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Clearing messages on a stage change removes the warning text but leaves this flag set, so
    /// activation stays blocked until InitializeAsync runs again and finds the clock correct.
    /// </summary>
    [ObservableProperty]
    private bool _clockTampered;

    [ObservableProperty]
    private string _pastedKey = string.Empty;

    public SchoolSetupViewModel(
        ISchoolRegistrationService schoolRegistration,
        IActivationKeyService activationKey,
        ISystemTimeValidationService time,
        LicenseFileService files,
        ILogger<SchoolSetupViewModel>? logger = null)
    {
        _schoolRegistration = schoolRegistration;
        _activationKey = activationKey;
        _time = time;
        _files = files;
        _logger = logger;
    }

    public bool ShowChooseMode => Stage == SetupStage.ChooseMode;
    public bool ShowPasteKey => Stage == SetupStage.PasteActivationKey;
    public bool ShowDone => Stage == SetupStage.Done;

    /// <summary>
    /// The Show* properties are computed, so they raise no change notification of their own.
    /// Without these calls the view would keep showing the previous stage's panel.
    /// </summary>
    partial void OnStageChanged(SetupStage value)
    {
        OnPropertyChanged(nameof(ShowChooseMode));
        OnPropertyChanged(nameof(ShowPasteKey));
        OnPropertyChanged(nameof(ShowDone));
    }

    [RelayCommand]
    private async Task InitializeAsync()
    {
        using var busy = Busy.Begin();
        try
        {
            // If this check throws, ClockTampered keeps its false value, so a failed check shows
            // an error but does not block activation.
            ClockTampered = await _time.IsBackdatedAsync();
            if (ClockTampered)
            {
                ErrorMessage = "Warning: your system clock appears to be backdated. Activation will be blocked until you correct it.";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SchoolSetup initialise failed.");
            ErrorMessage = ex.Message;
        }
    }

    // --- stage transitions ---

    [RelayCommand]
    private void StartActivate()
    {
        ClearMessages();
        Stage = SetupStage.PasteActivationKey;
    }

    [RelayCommand]
    private void Back()
    {
        ClearMessages();
        Stage = SetupStage.ChooseMode;
    }

    [RelayCommand]
    private void OpenHelp()
    {
        // The help service is resolved when the command runs. If no IHelpService is registered,
        // the command does nothing.
        if (App.Services.GetService(typeof(IHelpService)) is IHelpService help)
        {
            help.OpenTo("forms.school-setup");
        }
    }

    // --- file / key handling ---

    [RelayCommand]
    private async Task LoadLicenseFileAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ZalsaRen License (*.smlic)|*.smlic|All files (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool, so both cancel and null end here and leave the key
        // unchanged.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        var raw = await _files.LoadLicenseAsync(dlg.FileName);
        // A null result keeps the current key and only sets the error.
        if (raw is null)
        {
            ErrorMessage = "Could not read file.";
            return;
        }

        PastedKey = raw;
        SuccessMessage = $"Loaded {Path.GetFileName(dlg.FileName)}.";
    }

    [RelayCommand]
    private void ValidateKey()
    {
        ClearMessages();
        if (string.IsNullOrWhiteSpace(PastedKey))
        {
            ErrorMessage = "Paste a key or load a license file.";
            return;
        }

        var info = _activationKey.DecodeAndVerify(PastedKey);
        if (!info.IsValid)
        {
            // Falls back to the status name when the service gives no message, so the error is
            // never blank.
            ErrorMessage = info.Message ?? info.Status.ToString();
            return;
        }

        // Payload is treated as present whenever IsValid is true.
        SuccessMessage = $"Key is valid for school '{info.Payload!.SchoolName}', " +
                         $"academic year {info.Payload.AcademicYearName}.";
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        ClearMessages();
        // The finally block clears IsBusy, including after the early returns for a tampered clock
        // or a failed result.
        IsBusy = true;
        try
        {
            // This is checked before the service call, so no activation request is made while the
            // flag is set.
            if (ClockTampered)
            {
                ErrorMessage = "System clock is backdated; correct it and restart before activating.";
                return;
            }

            var result = await _schoolRegistration.ActivateFromKeyAsync(PastedKey);
            if (!result.IsSuccess)
            {
                ErrorMessage = result.Message;
                return;
            }

            SuccessMessage =
                "Activation successful. Sign in with the username and password issued with this licence. " +
                "This licence is now tied to this computer — do not apply it on another one.";
            Stage = SetupStage.Done;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Activation failed unexpectedly.");
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs on every stage change and at the start of validation and activation, so messages from
    /// one step do not carry over into the next.
    /// </summary>
    private void ClearMessages()
    {
        ErrorMessage = null;
        SuccessMessage = null;
    }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Finish()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public enum SetupStage
    {
        ChooseMode,
        PasteActivationKey,
        Done,
    }
}
