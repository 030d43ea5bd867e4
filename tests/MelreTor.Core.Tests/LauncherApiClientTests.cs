/*
 * Tests LauncherApiClient against the StandInServer that StandInServerFixture starts on a loopback
 * port. Each check compares what the client parses with what that server builds from its client
 * folder, its settings and its data files. Through the collection attribute, both tests share one
 * running server, and so they share its in-memory sessions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MelreTor.Core.Services;

namespace MelreTor.Core.Tests;

[Collection(StandInServerCollection.Name)]
public sealed class LauncherApiClientTests(StandInServerFixture server)
{
    private readonly LauncherApiClient _apiClient = new();

    [Fact]
    public async Task ManifestAndNewsComeFromTheServedPackageAndDataFile()
    {
        var manifest = await _apiClient.GetManifestAsync(server.BaseUrl);
        using var http = new HttpClient();
        // The package is fetched from the URL the manifest reports, which the server builds from
        // the request's scheme and host. Its size and hash are then recomputed from the downloaded
        // bytes rather than hard-coded, because the server zips its client folder afresh at
        // start-up.
        var package = await http.GetByteArrayAsync(manifest.PackageUrl);

        Assert.Equal("1.0.0", manifest.Version);
        Assert.Equal(package.LongLength, manifest.PackageSizeBytes);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), manifest.Sha256);
        // These expected values have to match the server's Manifest:Version and
        // Manifest:ExeRelativePath settings.
        Assert.Equal("StandInGame/Binaries/StandInGame.exe", manifest.ExeRelativePath);
        // Assert.False on a bool? fails on null as well, so a missing maintenance object fails
        // here just as an active one would.
        Assert.False(manifest.Maintenance?.IsActive);

        // The trailing slash is deliberate: the test expects the news call to succeed when the
        // base URL ends in "/".
        var news = await _apiClient.GetNewsAsync(server.BaseUrl + "/");
        // Comments are skipped as in the server's DataOptions. The file must hold a root array
        // whose items have a "title", and the client has to keep their order.
        using var data = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        Assert.Equal(
            data.RootElement.EnumerateArray().Select(item => item.GetProperty("title").GetString()),
            news.Select(item => item.Title));
    }

    [Fact]
    public async Task LoginReadsTheProfileAndFailsWithTheServersCode()
    {
        var login = await _apiClient.LoginAsync(server.BaseUrl, StandInServerFixture.Email, StandInServerFixture.Password);
        var me = await _apiClient.GetMeAsync(server.BaseUrl, login.Token);
        Assert.Equal(StandInServerFixture.Email, me.Email);

        var wrongPassword = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _apiClient.LoginAsync(server.BaseUrl, StandInServerFixture.Email, "wrong"));
        // The server answers 401 with code INVALID_CREDENTIALS, and the client is expected to
        // surface it as "CODE: message" in an InvalidOperationException.
        Assert.StartsWith("INVALID_CREDENTIALS: ", wrongPassword.Message);

        // accounts.json must hold this address with the same password and EmailVerified false, so
        // that the server returns 403 EMAIL_NOT_VERIFIED.
        var unverified = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _apiClient.LoginAsync(server.BaseUrl, "unverified@example.com", StandInServerFixture.Password));
        Assert.Contains("EMAIL_NOT_VERIFIED", unverified.Message);

        // The server only issues 64-character hex tokens, and only after a login, so this value is
        // never found among its sessions.
        var unknownToken = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _apiClient.GetMeAsync(server.BaseUrl, "not-a-token"));
        Assert.StartsWith("INVALID_TOKEN: ", unknownToken.Message);
    }
}
