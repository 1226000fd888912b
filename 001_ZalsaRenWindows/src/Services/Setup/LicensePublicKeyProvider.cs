/*
 * Supplies the public key that licences are verified against, as RSA key XML. The maker embeds it
 * in the program as the resource ZalsaRen.Windows.LicensePublicKey.xml; a build without it cannot
 * verify any licence, so building the signature service fails with a message saying so and
 * neither activation nor sign-in can go on.
 */
using System.IO;

namespace ZalsaRen.Windows.Services.Setup;

public static class LicensePublicKeyProvider
{
    private const string ResourceName = "ZalsaRen.Windows.LicensePublicKey.xml";

    public static string LoadPublicKeyXml()
    {
        using Stream stream = typeof(LicensePublicKeyProvider).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                "This build carries no licence public key, so no licence can be verified and activation is refused.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
