// Stand-in for the outside services that ZALVETIA calls, which can't be had here; started by the
// README's test command with the test data folder (ZALVETIA_TESTDATA: server.p12, ca.crt).
// - http://localhost:5080: the e-invoice exchange service (EInvoice.cs) and /hzzo/requests.
// - https on 127.0.0.1:443 and :8443: the HZZO services (Hzzo.cs), for the HZZO host names that the
//   hosts file maps to this machine; https on localhost:8444: the endpoint websend posts to. They
//   ask for a client certificate issued by the test CA.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;

string data = Environment.GetEnvironmentVariable("ZALVETIA_TESTDATA") ?? ".testdata";
var serverCertificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(data, "server.p12"), "test");
var ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(data, "ca.crt"));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k =>
{
    k.ListenLocalhost(5080);
    void Https(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listen) => listen.UseHttps(https =>
    {
        https.ServerCertificate = serverCertificate;
        https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
        https.ClientCertificateValidation = (certificate, _, _) =>
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        };
    });
    k.Listen(IPAddress.Loopback, 443, Https);
    k.Listen(IPAddress.Loopback, 8443, Https);
    k.ListenLocalhost(8444, Https);
});
var app = builder.Build();
EInvoice.Map(app);
Hzzo.Map(app);
app.Run();
