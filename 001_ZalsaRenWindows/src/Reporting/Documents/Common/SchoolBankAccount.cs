namespace ZalsaRen.Windows.Reporting.Documents.Common;

using System.ComponentModel;
using System.Linq;

/// <summary>The bank account the school is paid into.</summary>
public sealed class SchoolBankAccount
{
    /// <summary>The bank's name.</summary>
    [DisplayName("Bank")]
    public string? BankName { get; set; }

    /// <summary>The branch the account is held at.</summary>
    [DisplayName("Branch")]
    public string? Branch { get; set; }

    /// <summary>The branch's address.</summary>
    [DisplayName("Branch address")]
    public string? Address { get; set; }

    /// <summary>The name on the account.</summary>
    [DisplayName("Account name")]
    public string? AccountName { get; set; }

    /// <summary>The account number.</summary>
    [DisplayName("Account number")]
    public string? AccountNumber { get; set; }

    /// <summary>The SWIFT code or IBAN.</summary>
    [DisplayName("SWIFT or IBAN")]
    public string? Swift { get; set; }

    /// <summary>True when there is a bank to name.</summary>
    [DisplayName("Is set")]
    public bool HasBank => !string.IsNullOrWhiteSpace(this.BankName);

    /// <summary>True when the account itself is here, not just the bank.</summary>
    [DisplayName("Has an account")]
    public bool HasAccount => !string.IsNullOrWhiteSpace(this.AccountNumber) || !string.IsNullOrWhiteSpace(this.AccountName);

    /// <summary>The bank and branch, on one line.</summary>
    [DisplayName("Bank and branch")]
    public string BankLine => string.Join(" — ", new[] { this.BankName, this.Branch }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>The account name and number, on one line.</summary>
    [DisplayName("Account line")]
    public string AccountLine => string.Join(" — ", new[] { this.AccountName, this.AccountNumber }.Where(part => !string.IsNullOrWhiteSpace(part)));
}
