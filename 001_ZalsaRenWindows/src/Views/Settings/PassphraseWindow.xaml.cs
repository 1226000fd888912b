/*
 * Asks for the passphrase of a school data file: twice when an export sets one, so a slip of the
 * finger cannot seal a file nobody can open, and once when a file is opened. Each Ask returns the
 * passphrase, or null when the window is cancelled.
 */
using System.Windows;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Views.Settings;

public partial class PassphraseWindow : Window
{
    private readonly ILocalizationService _localization;
    private readonly bool _confirm;

    private PassphraseWindow(Window? owner, ILocalizationService localization, bool confirm, string title, string hint)
    {
        InitializeComponent();
        _localization = localization;
        _confirm = confirm;
        Owner = owner;
        Title = title;
        HintText.Text = hint;
        ConfirmPanel.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => PassphraseBox.Focus();
    }

    /// <summary>Asks for a new passphrase, typed twice, for an export.</summary>
    public static string? AskToSet(Window? owner, ILocalizationService localization) =>
        Ask(new PassphraseWindow(owner, localization, true,
            localization.Translate("Passphrase_Set_Title", "Choose a passphrase"),
            localization.Translate("Passphrase_Set_Hint",
                "The file is locked with this passphrase. Write it down: without it the file cannot be opened.")));

    /// <summary>Asks for the passphrase a file was exported with.</summary>
    public static string? AskToOpen(Window? owner, ILocalizationService localization) =>
        Ask(new PassphraseWindow(owner, localization, false,
            localization.Translate("Passphrase_Open_Title", "Enter the passphrase"),
            localization.Translate("Passphrase_Open_Hint", "Type the passphrase this file was exported with.")));

    private static string? Ask(PassphraseWindow window) =>
        window.ShowDialog() == true ? window.PassphraseBox.Password : null;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(PassphraseBox.Password))
            ShowError(_localization.Translate("Passphrase_Error_Empty", "Please type a passphrase."));
        else if (_confirm && PassphraseBox.Password != ConfirmBox.Password)
            ShowError(_localization.Translate("Passphrase_Error_Mismatch", "The two passphrases are not the same."));
        else
            DialogResult = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
