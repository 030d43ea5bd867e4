/*
 * Wraps the launcher's HTTP API: manifest, news, login, session check and launch-session creation,
 * each returning only the payload of the server's success envelope. Every method joins the base
 * URL and a path with BuildUrl, sends one request through the shared HttpClient, reads the body as
 * text and deserializes it as an ApiEnvelope of the expected model. A failed HTTP status, a false
 * Success flag or missing Data becomes an InvalidOperationException. The authenticated calls take
 * a bearer token, such as one obtained from LoginAsync, as a parameter; the client keeps no
 * session state between calls.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelreTor.Core.Models;

namespace MelreTor.Core.Services;

public sealed class LauncherApiClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase response fields bind to PascalCase model
    /// properties; these options are used only for reading responses, never for serializing request
    /// bodies.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public LauncherApiClient()
    {
        // One HttpClient per instance is reused by every call, so the 20-second timeout applies to
        // each request this client sends.
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
    }

    public async Task<LauncherManifest> GetManifestAsync(
        string apiBaseUrl,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            BuildUrl(apiBaseUrl, "/launcher/manifest"),
            cancellationToken);

        // The body is read before the status check, but for the manifest and news calls a failed
        // status throws here without looking at it, so any server error text in that body is not
        // surfaced.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Manifest request failed: {response.StatusCode}");
        }

        // Deserialize returns null when the body is the JSON literal null, which is reported as an
        // invalid response.
        var envelope = JsonSerializer.Deserialize<ApiEnvelope<LauncherManifest>>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Manifest response was invalid.");

        // An HTTP success is not enough: the envelope itself can report failure or omit Data, and
        // its error message is preferred over the generic one.
        if (!envelope.Success || envelope.Data == null)
        {
            throw new InvalidOperationException(envelope.Error?.Message ?? "Manifest request failed.");
        }

        return envelope.Data;
    }

    public async Task<List<LauncherNewsItem>> GetNewsAsync(
        string apiBaseUrl,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            BuildUrl(apiBaseUrl, "/launcher/news"),
            cancellationToken);

        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"News request failed: {response.StatusCode}");
        }

        var envelope = JsonSerializer.Deserialize<ApiEnvelope<LauncherNewsResponse>>(json, _jsonOptions)
            ?? throw new InvalidOperationException("News response was invalid.");

        if (!envelope.Success || envelope.Data == null)
        {
            throw new InvalidOperationException(envelope.Error?.Message ?? "News request failed.");
        }

        // Only the Items list is handed back, so callers never see the LauncherNewsResponse
        // wrapper.
        return envelope.Data.Items;
    }

    public async Task<LoginResponse> LoginAsync(
        string apiBaseUrl,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new LoginRequest
        {
            Email = email,
            Password = password
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(apiBaseUrl, "/auth/login"))
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);

        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        // Unlike the manifest and news calls, the envelope is parsed before the status is checked,
        // so a rejected login still carries the server's error code and message into the
        // exception.
        var envelope = JsonSerializer.Deserialize<ApiEnvelope<LoginResponse>>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Login response was invalid.");

        if (!response.IsSuccessStatusCode || !envelope.Success || envelope.Data == null)
        {
            var code = envelope.Error?.Code ?? "LOGIN_FAILED";
            var message = envelope.Error?.Message ?? "Login failed.";
            // Messages take the form "CODE: message", falling back to "LOGIN_FAILED: Login
            // failed." when the envelope has no Error.
            throw new InvalidOperationException($"{code}: {message}");
        }

        return envelope.Data;
    }

    public async Task<MeResponse> GetMeAsync(
        string apiBaseUrl,
        string token,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl(apiBaseUrl, "/auth/me"));
        // The token is sent as an Authorization header with the Bearer scheme; the API rejecting
        // it surfaces as the exception below.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var envelope = JsonSerializer.Deserialize<ApiEnvelope<MeResponse>>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Auth validation response was invalid.");

        if (!response.IsSuccessStatusCode || !envelope.Success || envelope.Data == null)
        {
            var code = envelope.Error?.Code ?? "SESSION_VALIDATION_FAILED";
            var message = envelope.Error?.Message ?? "Session validation failed.";
            throw new InvalidOperationException($"{code}: {message}");
        }

        return envelope.Data;
    }

    public async Task<string> CreateLaunchSessionAsync(
        string apiBaseUrl,
        string authToken,
        string launcherVersion,
        string clientVersion,
        CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new CreateLaunchSessionRequest
        {
            LauncherVersion = launcherVersion,
            ClientVersion = clientVersion
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(apiBaseUrl, "/launcher/create-launch-session"))
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);

        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        var envelope = JsonSerializer.Deserialize<ApiEnvelope<CreateLaunchSessionResponse>>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Launch session response was invalid.");

        // A success envelope with an empty or whitespace-only LaunchToken is also treated as a
        // failure, so callers always receive a non-blank token.
        if (!response.IsSuccessStatusCode || !envelope.Success || envelope.Data == null || string.IsNullOrWhiteSpace(envelope.Data.LaunchToken))
        {
            var code = envelope.Error?.Code ?? "LAUNCH_SESSION_CREATE_FAILED";
            var message = envelope.Error?.Message ?? "Failed to create launch session.";
            throw new InvalidOperationException($"{code}: {message}");
        }

        return envelope.Data.LaunchToken;
    }

    private static string BuildUrl(string baseUrl, string path)
    {
        // Trailing slashes on the base are dropped before the path, which starts with one, is
        // appended: "base//" with "/auth/login" gives "base/auth/login".
        return $"{baseUrl.TrimEnd('/')}{path}";
    }

    /// <summary>
    /// JSON body sent to the create-launch-session endpoint.
    /// </summary>
    private sealed class CreateLaunchSessionRequest
    {
        /// <summary>
        /// Explicit names are needed because CreateLaunchSessionAsync serializes the request without
        /// _jsonOptions, so the payload would otherwise use PascalCase.
        /// </summary>
        [JsonPropertyName("launcherVersion")]
        public string LauncherVersion { get; set; } = string.Empty;

        [JsonPropertyName("clientVersion")]
        public string ClientVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Fields bind case-insensitively through _jsonOptions; only LaunchToken is returned to
    /// callers.
    /// </summary>
    private sealed class CreateLaunchSessionResponse
    {
        public int ExpiresInSeconds { get; set; }
        public string LaunchToken { get; set; } = string.Empty;
    }
}
