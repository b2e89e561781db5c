// Stand-in for the NorvoNia servers: starts, in one process with one shared state, the website API (norvonia.nl,
// www.norvonia.nl and media.giphy.com on 127.0.0.1:443) and IRC over WebSocket (irc.chat-host.example on 127.0.0.1:8443),
// with its own certificate for those names, trusted through the CurrentUser Root store.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorvoNia.StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    public static readonly string[] HostNames = ["norvonia.nl", "www.norvonia.nl", "irc.chat-host.example", "media.giphy.com"];
    private const string Subject = "CN=NorvoNia stand-in";

    private readonly WebApplication _app;

    private StandInServer(WebApplication app) => _app = app;

    public static async Task<StandInServer> StartAsync(CancellationToken ct = default)
    {
        var certificate = TrustedCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Loopback, 8443, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.UseWebSockets();
        var state = new StandInState();
        var hub = new IrcHub(state);
        app.Map("/irc", hub.RunAsync).RequireHost("irc.chat-host.example:8443");
        new SiteApi(state, hub).Map(app);
        await app.StartAsync(ct).ConfigureAwait(false);
        return new StandInServer(app);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    // Made once and kept in the CurrentUser My store, so later starts reuse it; its public part goes to CurrentUser Root.
    private static X509Certificate2 TrustedCertificate()
    {
        using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        var certificate = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Subject, false)
            .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(7));
        if (certificate is null)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(Subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var name in HostNames) names.AddDnsName(name);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
            certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet);
            my.Add(certificate);
        }
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        if (root.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
            root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return certificate;
    }
}
