// Stand-in for the Telsatec distribution server (JOBS.md section B), for local runs of the launcher.
// It packs a content folder from real files (stand-in game from stubs/game/build.sh, one DLC, one
// modpack with three mods, artwork, original archives, server directory, update.json), writes
// catalog.json with sizes and SHA-256 computed from the bytes, and serves the folder over HTTPS on
// localhost with Basic auth, ETag and Range support. The self-signed certificate is made at every
// start and its PEM written to --cert-pem, for the launcher's SSL_CERT_FILE.
//
//   dotnet run --project stubs/distribution -- [--content DIR] [--port 8443] [--user U] [--password P]
//       [--cert-pem FILE] [--release N] [--game-script stubs/game/build.sh]
//   dotnet run --project stubs/distribution -- publish [--content DIR] [--release N] [--launcher-build N]
//       (packs release N, default the next one, into the folder and exits; a running server picks it up)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Net.Http.Headers;
using Telsatec.RimWorld.DistributionStandIn;

var publishOnly = args.Length > 0 && args[0] == "publish";
var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = publishOnly ? 1 : 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
    {
        Console.Error.WriteLine("Aufruf: [publish] --content DIR --port 8443 --user U --password P [--cert-pem FILE] [--release N] [--launcher-build N] [--launcher-file FILE] [--game-script FILE]");
        return 2;
    }
    options[args[i][2..]] = args[++i];
}
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var content = Path.GetFullPath(Option("content", Path.Combine(Path.GetTempPath(), "telsatec-distribution")));
var port = int.Parse(Option("port", "8443"));
var user = Option("user", "telsatec");
var password = Option("password", "rimworld-local");
var certPem = Path.GetFullPath(Option("cert-pem", Path.Combine(content, "localhost.pem")));
var packer = new Packer(content, options.GetValueOrDefault("game-script"));

Directory.CreateDirectory(content);
var published = packer.PublishedReleases();
if (publishOnly || published.Count == 0 || options.ContainsKey("release"))
{
    var release = options.TryGetValue("release", out var r) ? int.Parse(r) : published.Count == 0 ? 1 : published.Max() + 1;
    if (release < 1) throw new ArgumentException("--release muss mindestens 1 sein.");
    if (!published.Contains(release)) packer.Publish(release);
}
if (options.TryGetValue("launcher-build", out var launcherBuild) || !File.Exists(Path.Combine(content, "update.json")))
    packer.WriteLauncherUpdate(long.Parse(launcherBuild ?? "1"), options.GetValueOrDefault("launcher-file"));
packer.WriteCatalog();
Console.WriteLine($"Inhalt: {content} (Releases {string.Join(", ", packer.PublishedReleases().Order())})");
if (publishOnly) return 0;

using var certificate = CreateCertificate(certPem);
var baseUri = $"https://localhost:{port}/";
File.WriteAllText(Path.Combine(content, "launcher-deployment.json"), System.Text.Json.JsonSerializer.Serialize(new
{
    BaseUri = baseUri, LauncherUpdateUri = baseUri + "update.json", DownloadUser = user, DownloadPassword = password,
}, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + "\n");

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var expected = Encoding.UTF8.GetBytes(user + ":" + password);

app.Run(async context =>
{
    var request = context.Request;
    // Basic auth on every request; the credentials are compared in constant time.
    var given = System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header)
        && header.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) ? Decode(header.Parameter) : null;
    IResult result;
    if (given is null || !CryptographicOperations.FixedTimeEquals(given, expected))
    {
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"Telsatec Distribution\", charset=\"UTF-8\"";
        result = Results.StatusCode(StatusCodes.Status401Unauthorized);
    }
    else if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)) result = Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
    else if (Resolve(content, request.Path.Value) is not { } file) result = Results.NotFound();
    else
    {
        // The ETag changes whenever the file is rewritten; Results.File answers Range and If-Range
        // with 206 (or 200 when the tag no longer matches) and HEAD without a body.
        var info = new FileInfo(file);
        var tag = new EntityTagHeaderValue($"\"{info.Length:x}-{info.LastWriteTimeUtc.Ticks:x}\"");
        result = Results.File(file, ContentType(file), lastModified: info.LastWriteTimeUtc, entityTag: tag, enableRangeProcessing: true);
    }
    await result.ExecuteAsync(context);
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.Method} {request.Path} {request.Headers.Range} -> {context.Response.StatusCode}");
});

Console.WriteLine($"Verteilung: {baseUri}catalog.json, Update: {baseUri}update.json, Benutzer {user}");
Console.WriteLine($"Zertifikat: {certPem}  (Launcher mit SSL_CERT_FILE={certPem} starten)");
await app.RunAsync();
return 0;

static byte[]? Decode(string? parameter)
{
    try { return parameter is null ? null : Convert.FromBase64String(parameter); }
    catch (FormatException) { return null; }
}

static string? Resolve(string root, string? requestPath)
{
    var relative = (requestPath ?? "").TrimStart('/');
    if (relative.Length == 0 || relative.Contains('\\') || relative.Contains('\0')) return null;
    var full = Path.GetFullPath(Path.Combine(root, relative));
    return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full) ? full : null;
}

static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
{
    ".json" => "application/json",
    ".png" => "image/png",
    ".zip" => "application/zip",
    ".pem" => "application/x-pem-file",
    _ => "application/octet-stream",
};

// Self-signed server certificate for localhost, 127.0.0.1 and ::1, shaped like the ASP.NET
// development certificate; the PEM (public part only) is what the launcher has to trust.
static X509Certificate2 CreateCertificate(string pemPath)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
    Directory.CreateDirectory(Path.GetDirectoryName(pemPath)!);
    File.WriteAllText(pemPath, created.ExportCertificatePem() + "\n");
    // Re-imported from PKCS#12 so the private key is usable by SslStream on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}
