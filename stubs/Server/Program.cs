// Stand-in server for local runs and tests: it replaces the publisher's update server (and, later,
// the account service and world server) that are not reachable here. Not part of the shipped game.
// Usage: dotnet StubServer.dll --urls http://127.0.0.1:5080 [--game path/to/JalriNia.exe]
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/", () => "Take A Walk stand-in server");
app.Run();
