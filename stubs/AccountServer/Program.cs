// Stand-in for the Clementine account server (see AccountServer.cs):
// dotnet run --project stubs/AccountServer -- --urls http://127.0.0.1:5080 --links servers.txt
using Clementine.Stubs.AccountServer;

await using var server = await AccountServer.StartAsync(args);
Console.WriteLine($"Account server stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
