/*
 * Runs a ClientSession against a real GameServer over loopback. The constructor writes a one-line
 * accounts file. Join builds a session aimed at the server's port and certificate. RunUntil pumps
 * Update, while Recorder turns listener callbacks into strings that the assertions search.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AdventureMMO.Map;
using AdventureMMO.Net;
using AdventureMMO.Protocol;
using AdventureMMO.Server;

namespace AdventureMMO.Tests.Server;

/// <summary>The client's session against the stand-in server, each test on its own port and folder.</summary>
public sealed class ServerTests : IDisposable
{
    private const string Email = "ana@example.com", Password = "anapass";
    private static readonly string Assets = Path.Combine(GameServer.RepositoryRoot(), "Game", "assets");
    private readonly string dir = Directory.CreateTempSubdirectory("ammo-server-").FullName;
    private readonly GameServer server;
    private readonly List<string> heard = [];

    public ServerTests()
    {
        File.WriteAllText(Path.Combine(dir, "accounts.txt"), $"{Email} {Password}\n");
        // Port 0 makes the server choose its own, which Join reads back from server.Port. The
        // certificate path points into the test folder, where Join expects to read it.
        server = new GameServer(Assets, Path.Combine(dir, "accounts.txt"), Path.Combine(dir, "tls", "server.crt"), 0);
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void A_new_account_names_its_character_and_enters_the_world()
    {
        var session = Join();
        session.Login(Email, Password);
        RunUntil(session, () => heard.Contains("CharacterNeeded"));

        session.CreateCharacter("Ana");
        RunUntil(session, () => heard.Any(h => h.StartsWith("Refused")));
        // "Ana" is refused because it matches the start of the login email.
        Assert.Contains("Refused: " + ClientSession.Describe(CharacterStatus.SameAsLogin), heard);

        session.CreateCharacter("bryn");
        RunUntil(session, () => session.InWorld);
        // The accepted name comes back capitalised.
        Assert.Equal("Bryn", session.PlayerName);
    }

    [Fact]
    public void A_pong_sets_the_ping()
    {
        var session = Join();
        session.Login(Email, Password);
        RunUntil(session, () => session.PingMillis >= 0);
    }

    [Theory]
    [InlineData("password", "Failed: Wrong email or password")]
    [InlineData("protocol", "Outdated")]
    [InlineData("certificate", "Disconnected: This isn't the server this client knows")]
    [InlineData("no server", "Disconnected: Can't reach the server at localhost:")]
    public void A_login_that_cannot_go_ahead_says_why(string wrong, string expected)
    {
        // Each failure is arranged in Join: a protocol one below the client's, a freshly made
        // certificate that is not the server's, or a port with no listener. Otherwise only the
        // password is wrong.
        var session = wrong switch
        {
            "protocol" => Join(protocol: Codec.ProtocolVersion - 1),
            "certificate" => Join(pem: GameServer.MakeCertificate().ExportCertificatePem()),
            "no server" => Join(port: FreePort()),
            _ => Join(),
        };
        session.Login(Email, wrong == "password" ? "nope" : Password);
        RunUntil(session, () => heard.Any(h => h.StartsWith(expected)));
    }

    /// <summary>Joined as Main joins them: the pinned connection and the map check over the shipped assets.</summary>
    private ClientSession Join(int port = 0, string? pem = null, int protocol = Codec.ProtocolVersion)
    {
        port = port == 0 ? server.Port : port;
        // The session pins the certificate the server wrote, unless a test passes another.
        pem ??= File.ReadAllText(Path.Combine(dir, "tls", "server.crt"));
        var session = new ClientSession($"localhost:{port}", () => new Connection("localhost", port, pem), protocol)
        {
            Listener = new Recorder(heard),
        };
        // The map check reads files under the shipped assets and gives null for a missing path.
        session.MapCheck = new MapCheck(path => File.Exists(Path.Combine(Assets, path)) ? File.ReadAllText(Path.Combine(Assets, path)) : null).Problem;
        return session;
    }

    private void RunUntil(ClientSession session, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        // Polls every 10 ms for up to 10 s, stepping the session 0.02 s each time. On timeout the
        // failure message lists everything heard.
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            session.Update(0.02f);
            Thread.Sleep(10);
        }
        Assert.True(done(), string.Join(" | ", heard));
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port. Stopping the listener leaves nothing there,
        // so connecting to it fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed class Recorder(List<string> heard) : ISessionListener
    {
        public void OnCharacterNeeded() => heard.Add("CharacterNeeded");
        public void OnCharacterRefused(string reason) => heard.Add("Refused: " + reason);
        public void OnLoginFailed(string reason) => heard.Add("Failed: " + reason);
        public void OnDisconnected(string reason) => heard.Add("Disconnected: " + reason);
        public void OnClientOutdated() => heard.Add("Outdated");
    }
}
