namespace ZalsaRen.Windows.ViewModels.Forms;

/// <summary>
/// Confirmation payload showing the freshly-issued username +
/// temp password. Eight-component positional record
/// (UserId + name + username + roles + password + email + telephone
/// + one flag).
/// </summary>
public sealed record IssuedCredentialVm(
    long UserId,
    string FullName,
    string UserName,
    string RoleNames,
    string TempPassword,
    string? Email = null,
    string? Telephone = null,
    bool ReachedServer = false);
