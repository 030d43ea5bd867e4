// Stand-in for the launcher API server: start it with
// dotnet run --project stubs/LauncherApiStandIn -- --urls http://127.0.0.1:5080
LauncherApiStandIn.StandInServer.Build(args).Run();
