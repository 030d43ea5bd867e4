using LauncherApiStandIn;
using Microsoft.AspNetCore.Builder;

namespace MelreTor.Core.Tests;

/// <summary>
/// Starts the stand-in launcher API server on a free loopback port for the tests that talk to it.
/// </summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    public const string Email = "player@example.com";
    public const string Password = "correct-horse";

    private WebApplication? _server;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _server = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        BaseUrl = _server.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
    }
}

[CollectionDefinition(Name)]
public sealed class StandInServerCollection : ICollectionFixture<StandInServerFixture>
{
    public const string Name = "Stand-in server";
}
