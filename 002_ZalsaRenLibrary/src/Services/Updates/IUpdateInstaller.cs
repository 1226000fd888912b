/*
 * CanElevate lets a caller check for administrator rights before calling Apply.
 */
namespace ZalsaRen.Library.Services.Updates;

/// <summary>Runs a downloaded installer.</summary>
public interface IUpdateInstaller
{
    bool CanElevate { get; }

    UpdateApplyResult Apply(string installerPath);
}
