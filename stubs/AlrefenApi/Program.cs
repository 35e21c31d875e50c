// Stand-in for the Alrefen API server.
// dotnet run --project stubs/AlrefenApi -- --urls http://127.0.0.1:5080 [--refuse-websocket] [--tenant FILE]
Alrefen.Stubs.Api.StubServer.Build(args).Run();
