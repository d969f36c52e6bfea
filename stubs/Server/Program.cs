// Stand-in server for local runs and tests: it replaces the publisher's update server, the account
// service and the world server, none of which is reachable here. Not part of the shipped game.
// Usage: dotnet StubServer.dll --urls http://127.0.0.1:5080 --game <JalriNia.exe> --setup <JalriNiaSetup.exe>
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/", () => "Take A Walk stand-in server");
Updates.Map(app, builder.Configuration);
Accounts.Map(app);
World.Map(app);
app.Run();
