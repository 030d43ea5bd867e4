// Stand-in for the launcher API server, which does not exist here. It answers the paths that
// LauncherApiClient and LauncherInstallService call, in the ApiEnvelope shape, from its settings
// (appsettings.json, overridable on the command line) and the data files beside it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LauncherApiStandIn;

public static class StandInServer
{
    private static readonly JsonSerializerOptions DataOptions = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static WebApplication Build(string[] args)
    {
        string root = AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = root });
        var app = builder.Build();
        var settings = app.Configuration;

        string exeRelativePath = settings["Manifest:ExeRelativePath"] ?? string.Empty;
        byte[] package = BuildPackage(Path.Combine(root, "client"), exeRelativePath);
        string sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        var accounts = ReadData<List<Account>>(Path.Combine(root, "accounts.json"));
        var news = ReadData<JsonElement>(Path.Combine(root, "news.json"));
        // Auth token -> account email, kept in memory for the life of the process.
        var sessions = new ConcurrentDictionary<string, string>();

        string? AccountOf(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var email)
                    ? email
                    : null;
        }

        app.MapGet("/launcher/manifest", (HttpRequest request) => Ok(new
        {
            version = settings["Manifest:Version"],
            packageUrl = $"{request.Scheme}://{request.Host}/launcher/package.zip",
            packageSizeBytes = package.LongLength,
            sha256,
            exeRelativePath,
            maintenance = new
            {
                isActive = settings.GetValue<bool>("Maintenance:IsActive"),
                message = settings["Maintenance:Message"]
            }
        }));

        app.MapGet("/launcher/package.zip", () => Results.File(package, "application/zip"));

        app.MapGet("/launcher/news", () => Ok(new { items = news }));

        app.MapPost("/auth/login", (LoginBody body) =>
        {
            var account = accounts.FirstOrDefault(a =>
                string.Equals(a.Email, body.Email, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);

            if (account is null)
            {
                return Error(StatusCodes.Status401Unauthorized, "INVALID_CREDENTIALS", "Invalid email or password.");
            }

            if (!account.EmailVerified)
            {
                return Error(StatusCodes.Status403Forbidden, "EMAIL_NOT_VERIFIED", "Your email address has not been verified.");
            }

            string token = NewToken();
            sessions[token] = account.Email;
            return Ok(new { token });
        });

        app.MapGet("/auth/me", (HttpRequest request) => AccountOf(request) is { } email
            ? Ok(new { email })
            : Error(StatusCodes.Status401Unauthorized, "INVALID_TOKEN", "Session is not valid."));

        app.MapPost("/launcher/create-launch-session", (HttpRequest request) => AccountOf(request) is not null
            ? Ok(new { launchToken = NewToken(), expiresInSeconds = 300 })
            : Error(StatusCodes.Status401Unauthorized, "INVALID_TOKEN", "Session is not valid."));

        return app;
    }

    /// <summary>
    /// Zips the stand-in client folder. The client entry is marked executable so that it can be
    /// started once extracted.
    /// </summary>
    private static byte[] BuildPackage(string clientDirectory, string exeRelativePath)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (string file in Directory.GetFiles(clientDirectory, "*", SearchOption.AllDirectories).Order())
            {
                string name = Path.GetRelativePath(clientDirectory, file).Replace('\\', '/');
                var entry = zip.CreateEntryFromFile(file, name);
                if (name == exeRelativePath)
                {
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                }
            }
        }

        return buffer.ToArray();
    }

    private static T ReadData<T>(string path)
    {
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), DataOptions)
            ?? throw new InvalidOperationException($"Data file {path} is empty.");
    }

    private static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    private static IResult Ok(object data)
    {
        return Results.Json(new { success = true, data, error = (object?)null });
    }

    private static IResult Error(int statusCode, string code, string message)
    {
        return Results.Json(new { success = false, data = (object?)null, error = new { code, message } }, statusCode: statusCode);
    }

    private sealed record Account(string Email, string Password, bool EmailVerified);

    private sealed record LoginBody(string Email, string Password);
}
