namespace ZalsaRen.Windows.Views.Forms;

/// <summary>
/// Small dialog that asks for a link address and shows back the
/// text the link is going to cover.
/// </summary>
public partial class LinkPromptWindow : Window
{
    private LinkPromptWindow(string covers)
    {
        InitializeComponent();

        // The covered text is trimmed and put in place of every {0} in the localized template, or
        // in the fallback text when no resource is found.
        CoversText.Text = (TryFindResource("Posts_Rte_LinkCovers") as string
            ?? "The link will cover “{0}”.").Replace("{0}", covers.Trim());

        Loaded += (_, _) => AddressBox.Focus();
    }

    /// <summary>The address that was entered, or <c>null</c>.</summary>
    public string? Address { get; private set; }

    /// <summary>Ask for an address for <paramref name="covers"/>.</summary>
    /// <returns><c>null</c> when the writer cancels.</returns>
    public static string? Ask(Window owner, string covers)
    {
        var window = new LinkPromptWindow(covers) { Owner = owner };

        // Address is set only on a successful OK, so cancelling or closing the window returns
        // null.
        return window.ShowDialog() == true ? window.Address : null;
    }

    private void AddressBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var address = AddressBox.Text.Trim();

        if (address.Length == 0)
        {
            Fail("Posts_Rte_LinkEmpty", "Enter an address.");
            return;
        }

        // A bare domain gets https:// filled in rather than
        // being refused.
        if (!address.Contains("://", StringComparison.Ordinal) &&
            !address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            address = "https://" + address;
        }

        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "mailto"))
        {
            Fail("Posts_Rte_LinkBad",
                "That is not a web or email address. Links may only be http, https or mailto.");
            return;
        }

        Address = address;
        // Setting DialogResult on the modal window closes it and returns true from ShowDialog.
        DialogResult = true;
    }

    private void Fail(string key, string fallback)
    {
        ErrorText.Text = TryFindResource(key) as string ?? fallback;
        ErrorText.Visibility = Visibility.Visible;
        AddressBox.Focus();
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
