/*
 * Plain data classes for the launcher's JSON traffic, mapped to camelCase property names through
 * JsonPropertyName. ApiEnvelope wraps a reply with a success flag plus either typed Data or an
 * ApiError. LauncherManifest describes the client package that LauncherInstallService downloads,
 * checks and installs. The login, profile and news classes carry only the few fields the launcher
 * reads.
 */
using System.Text.Json.Serialization;

namespace MelreTor.Core.Models;

public sealed class ApiEnvelope<T>
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public ApiError? Error { get; set; }
}

public sealed class ApiError
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class LauncherManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; set; } = string.Empty;

    /// <summary>
    /// Zero means the size is unknown: the install then skips its size check and the disk estimate
    /// falls back to a flat default.
    /// </summary>
    [JsonPropertyName("packageSizeBytes")]
    public long PackageSizeBytes { get; set; }

    /// <summary>
    /// An empty value skips hash checking; otherwise it is compared, ignoring case, with the
    /// package's lowercase hex SHA-256.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Its first folder segment, if any, names the package's top-level folder, which decides the
    /// install layout.
    /// </summary>
    [JsonPropertyName("exeRelativePath")]
    public string ExeRelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Null is treated the same as inactive maintenance.
    /// </summary>
    [JsonPropertyName("maintenance")]
    public LauncherMaintenance? Maintenance { get; set; }
}

public sealed class LauncherMaintenance
{
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class LauncherNewsResponse
{
    [JsonPropertyName("items")]
    public List<LauncherNewsItem> Items { get; set; } = new();
}

public sealed class LauncherNewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;
}

public sealed class LoginRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;
}

public sealed class MeResponse
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}
