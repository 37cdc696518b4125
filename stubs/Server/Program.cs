// The stand-in for the game server, started with `dotnet run --project stubs/Server [-- --port N]`.
using AdventureMMO.Net;
using AdventureMMO.Server;

int port = ServerAddress.DefaultPort;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i].StartsWith("--port=")) port = int.Parse(args[i]["--port=".Length..]);
}

// The certificate goes where the game's development build reads it (Main.RepositoryAssets).
string root = GameServer.RepositoryRoot();
string? env = Environment.GetEnvironmentVariable("AMMO_ASSETS");
string certificate = Path.Combine(string.IsNullOrEmpty(env) ? Path.Combine(root, "assets") : env, "tls", "server.crt");
using var server = new GameServer(Path.Combine(root, "Game", "assets"),
    Path.Combine(root, "stubs", "Server", "accounts.txt"), certificate, port);
Console.WriteLine($"Stand-in game server on localhost:{server.Port}, certificate written to {Path.GetFullPath(certificate)}");
Thread.Sleep(Timeout.Infinite);
