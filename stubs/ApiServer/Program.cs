// The API server's stand-in: a small working replacement of the product's API server, which is not
// in this repository. It is written from the client's calls (src/Services/Server*.cs,
// src/Storage/ServerStorageProvider.cs), keeps everything in memory, and does the work for real
// with the program's own records and helpers: hashed passwords, TOTP, access and refresh tokens,
// connections visible by assignment, an audit list. As the licence authority it always refuses.
// It listens only on 127.0.0.1; see README.md ("The API stand-in") for how to start it.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Cynovik.RemoteManager.Services;

namespace Cynovik.RemoteManager.ApiServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        Announce(app, Console.Out);
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Arguments: --port N (0 picks a free one), --https, --connection-file PATH, --seed FILE,
    /// --access-seconds N, --release X.Y.Z, --certificate-file PATH. Each area of the API maps its own routes from its own file.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var options = Options.Parse(args);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var certificate = options.Https ? CreateCertificate() : null;
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Limits.MaxRequestBodySize = ApiInputPolicy.MaxRequestBodyBytes;
            kestrel.Listen(IPAddress.Loopback, options.Port, listen =>
            {
                if (certificate is not null) listen.UseHttps(certificate);
            });
        });

        var state = new State();
        if (options.AccessSeconds is { } seconds) state.AccessLifetime = TimeSpan.FromSeconds(seconds);
        if (options.Seed is { } seed) Seed.Load(state, seed);
        builder.Services.AddSingleton(state).AddSingleton(options);
        if (certificate is not null) builder.Services.AddSingleton(certificate);

        var app = builder.Build();
        // Any 2xx tells the client the server is there; the body is not read.
        app.MapGet("/health", () => Results.Ok(new { status = "Healthy" }));
        app.MapAuth(state);
        app.MapCatalogue(state);
        app.MapLicences(state);
        app.MapAdmin(state);
        app.MapUpdates(state);
        app.MapImport(state);
        app.MapAudit(state);
        return app;
    }

    /// <summary>
    /// Prints where it listens and the bootstrap token; with HTTPS, writes the connection file for
    /// its origin and returns its path.
    /// </summary>
    public static string? Announce(WebApplication app, TextWriter output)
    {
        var origin = app.Urls.First();
        var state = app.Services.GetRequiredService<State>();
        output.WriteLine($"API stand-in listening on {origin}");
        output.WriteLine($"Bootstrap token: {state.BootstrapToken}");
        if (app.Services.GetService<X509Certificate2>() is not { } certificate) return null;

        var options = app.Services.GetRequiredService<Options>();
        var path = Path.GetFullPath(options.ConnectionFile
            ?? $"stand-in-{new Uri(origin).Port}{ServerConnectionFile.Extension}");
        File.WriteAllText(path, JsonSerializer.Serialize(new ServerConnectionFile
        {
            Version = 1,
            ServerUrl = origin,
            Certificate = Convert.ToBase64String(certificate.RawData),
        }));
        output.WriteLine($"Connection file: {path}");
        // A PEM copy for whoever trusts it by file, as the update check's HTTPS does.
        if (options.CertificateFile is { } pem) File.WriteAllText(pem, certificate.ExportCertificatePem());
        return path;
    }

    /// <summary>
    /// A self-signed RSA 2048 server certificate for 127.0.0.1 and localhost, made at each start,
    /// as the client's connection-file trust requires, and for updates.example, the manifest's host.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        names.AddDnsName("updates.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

public sealed record Options(int Port, bool Https, string? ConnectionFile, string? Seed, int? AccessSeconds,
    string? Release, string? CertificateFile)
{
    public static Options Parse(string[] args)
    {
        string? Value(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        return new Options(
            int.Parse(Value("--port") ?? "5080"),
            args.Contains("--https"),
            Value("--connection-file"),
            Value("--seed"),
            Value("--access-seconds") is { } seconds ? int.Parse(seconds) : null,
            Value("--release"),
            Value("--certificate-file"));
    }
}
