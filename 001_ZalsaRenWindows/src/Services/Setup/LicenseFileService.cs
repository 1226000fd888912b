/*
 * Reads a licence file (.smlic) that the user picked, for the activation screen. The file holds
 * the activation key as text; a file that cannot be read gives null.
 */
using System.IO;

namespace ZalsaRen.Windows.Services.Setup;

public sealed class LicenseFileService
{
    public async Task<string?> LoadLicenseAsync(string path)
    {
        try
        {
            return (await File.ReadAllTextAsync(path)).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
