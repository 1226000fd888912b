namespace ZalsaRen.Windows.Services.AccountImport;

/// <summary>
/// How a proposed account stands against the accounts already on file — drives
/// the wizard's per-row badge and the sheet's Import toggle.
/// </summary>
public enum AccountImportState
{
    /// <summary>Neither the AccountNO nor the current-language name is on file.</summary>
    New,

    /// <summary>The AccountNO is already on file — the code cannot be used.</summary>
    CodeTaken,

    /// <summary>The AccountNO is free, but the name is already on file — pick another name to import.</summary>
    NameTaken,
}
