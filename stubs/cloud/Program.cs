// Stand-in for the cloud broker, which cannot be had here: ASP.NET Core on the SDK's own web
// server, all state in memory. It serves the protocol the app speaks (HTTP JSON in camelCase,
// WebSocket JSON in PascalCase) and, as plain HTTP under /miniapp, the Mini App user's side.
// Start: dotnet run --project stubs/cloud --urls http://127.0.0.1:5080
StubCloud.Cloud.Build(args).Run();
