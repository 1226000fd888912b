/*
 * Stand-in for the update feed that UpdateService and UpdateDownloader read, which is not part of
 * this tree: serves the files of one folder (the manifest and the installer it names) over https on
 * 127.0.0.1, byte ranges included, under a self-signed certificate for 127.0.0.1 and localhost made
 * at start. The certificate's public part is written to Feed:CertificateFile (DER) so that a client
 * can trust it. Settings: Feed:Folder (the folder served), Feed:CertificateFile (default feed.cer in
 * the current folder), --urls (default https://127.0.0.1:5443).
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var folder = Path.GetFullPath(config["Feed:Folder"]
    ?? throw new ArgumentException("Name the folder to serve with --Feed:Folder <folder>."));

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
File.WriteAllBytes(config["Feed:CertificateFile"] ?? "feed.cer", certificate.Export(X509ContentType.Cert));

builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
if (config["urls"] is null) builder.WebHost.UseUrls("https://127.0.0.1:5443");

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
app.Run();
