// A plain stand-in for the game server, not the game server itself: TLS 1.3 on localhost, accounts
// from a file, characters kept in memory, and the answers the client waits for. No simulation.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AdventureMMO.Data;
using AdventureMMO.Map;
using AdventureMMO.Net;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;

namespace AdventureMMO.Server;

public sealed class GameServer : IDisposable
{
    /// <summary>The one map this stand-in runs, from the game's assets (Game/assets).</summary>
    public const string MapName = "meadow";
    /// <summary>Step lengths in server ticks, as the client walks (0.35 s) and runs (0.20 s).</summary>
    private const int WalkTicks = 7, RunTicks = 4;

    private readonly object gate = new();
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly TiledMap map;
    private readonly (int X, int Y) spawn;
    private readonly List<InventorySlot> kit;
    private readonly Dictionary<string, string> passwords;
    /// <summary>By email; lost when the server stops.</summary>
    private readonly Dictionary<string, Character> characters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Every open connection, logged in or not.</summary>
    private readonly List<Client> clients = [];
    private long lastId;

    /// <summary>The port it listens on (a free one when started with port 0).</summary>
    public int Port { get; }

    /// <param name="assets">Game/assets: the map, its tilesets and the data tables.</param>
    /// <param name="accountsFile">An email and a password a line; '#' starts a comment.</param>
    /// <param name="certificateFile">Where the certificate it makes is written as PEM.</param>
    public GameServer(string assets, string accountsFile, string certificateFile, int port)
    {
        map = TiledMap.Load(path => File.ReadAllText(Path.Combine(assets, path)), MapName);
        spawn = Spawn(map);
        // Everyone starts with the knife and the torch the simulation gives out, if the table has them.
        var items = ItemTypes.Parse(File.ReadAllText(Path.Combine(assets, "data", "items.csv")));
        kit = new[] { ItemTypes.Knife, ItemTypes.Torch }.Where(id => items.Get(id) != null)
            .Select((id, slot) => new InventorySlot(slot, id, 1)).ToList();
        passwords = File.ReadAllLines(accountsFile).Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);

        certificate = MakeCertificate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(certificateFile))!);
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());

        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true, Name = "accept" }.Start();
    }

    /// <summary>A fresh self-signed certificate for localhost, valid from yesterday for a year.</summary>
    public static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Read back through PKCS#12 so that SslStream can use its key on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The folder holding Game/, above the working folder or this program.</summary>
    public static string RepositoryRoot()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "Game"))) return dir.FullName;
        throw new DirectoryNotFoundException("No Game above " + Directory.GetCurrentDirectory());
    }

    public void Dispose()
    {
        listener.Stop();
        lock (gate) foreach (var client in clients.ToList()) client.Close();
    }

    /// <summary>The walkable tile nearest the map's middle with room to step every way.</summary>
    private static (int X, int Y) Spawn(TiledMap map) =>
        Enumerable.Range(0, map.Width * map.Height)
            .Select(i => (X: i % map.Width, Y: i / map.Width))
            .Where(t => map.IsWalkable(t.X, t.Y) && map.IsWalkable(t.X + 1, t.Y) && map.IsWalkable(t.X - 1, t.Y)
                        && map.IsWalkable(t.X, t.Y + 1) && map.IsWalkable(t.X, t.Y - 1))
            .MinBy(t => Math.Abs(t.X - map.Width / 2) + Math.Abs(t.Y - map.Height / 2));

    private void Accept()
    {
        while (true)
        {
            Socket socket;
            try { socket = listener.AcceptSocket(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; } // stopped
            new Thread(() => Serve(socket)) { IsBackground = true, Name = "client" }.Start();
        }
    }

    private void Serve(Socket socket)
    {
        string peer = socket.RemoteEndPoint?.ToString() ?? "?";
        using var ssl = new SslStream(new NetworkStream(socket, ownsSocket: true));
        var client = new Client(ssl);
        lock (gate) clients.Add(client);
        try
        {
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                EnabledSslProtocols = SslProtocols.Tls13,
            });
            var frames = new FrameBuffer();
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = ssl.Read(chunk)) > 0)
            {
                frames.Add(chunk, read);
                foreach (var message in frames.Messages())
                {
                    Console.WriteLine($"{client.Email ?? peer}: {message}");
                    if (!Handle(client, message))
                    {
                        ssl.ShutdownAsync().Wait();
                        return;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ProtocolException
                                      or ObjectDisposedException or AggregateException)
        {
            Console.WriteLine($"{client.Email ?? peer}: {e.Message}");
        }
        finally
        {
            Leave(client);
        }
    }

    /// <summary>Answers one message; false closes the connection.</summary>
    private bool Handle(Client client, IMessage message)
    {
        switch (message)
        {
            case ClientHello hello:
                client.Hello = hello.ProtocolVersion == Codec.ProtocolVersion;
                client.Send(new ServerHello(client.Hello, Codec.ProtocolVersion));
                return client.Hello;
            case Ping ping:
                client.Send(new Pong(ping.Stamp));
                break;
            case LoginRequest login when client.Hello && client.Email == null:
                return Login(client, login);
            case CreateCharacter create when client.Email != null && client.Character == null:
                Create(client, create.Name);
                break;
            case MoveRequest move when client.Character != null:
                Move(client, move);
                break;
            case ChatSend chat when client.Character is { } speaker:
                lock (gate)
                    foreach (var other in InWorld())
                        other.Send(new ChatMessage(speaker.Id, speaker.Name, chat.Text, chat.Global ? ChatChannel.Global : ChatChannel.Local));
                break;
            case RankingRequest when client.Character is { } mine:
                lock (gate)
                {
                    // Nobody kills anything here, so every character stands at 0, in name order.
                    var all = characters.Values.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
                    client.Send(new Ranking(all.Take(10).Select(c => new RankingEntry(c.Name, 0)).ToList(), all.IndexOf(mine) + 1, 0));
                }
                break;
            case SetTarget target when client.Character != null:
                // Only another player in the world can be targeted; anything else clears the target.
                lock (gate)
                    client.Send(new TargetChanged(InWorld().Any(o => o != client && o.Character!.Id == target.EntityId) ? target.EntityId : 0));
                break;
        }
        return true;
    }

    private bool Login(Client client, LoginRequest login)
    {
        string email = AccountRules.NormaliseEmail(login.Email);
        lock (gate)
        {
            var status = !passwords.TryGetValue(email, out var password) || password != login.Password ? LoginStatus.WrongCredentials
                : clients.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)) ? LoginStatus.AlreadyOnline
                : LoginStatus.Success;
            client.Send(new LoginResult(status, status == LoginStatus.Success ? email : ""));
            if (status != LoginStatus.Success) return false;
            client.Email = email;
            if (characters.TryGetValue(email, out var character)) Enter(client, character);
            else client.Send(new CharacterNeeded());
        }
        return true;
    }

    private void Create(Client client, string requested)
    {
        string name = CharacterRules.Normalise(requested);
        lock (gate)
        {
            CharacterStatus? refused = !CharacterRules.IsValidName(name) ? CharacterStatus.InvalidName
                : CharacterRules.GivesAwayEmail(name, client.Email!) ? CharacterStatus.SameAsLogin
                : characters.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) ? CharacterStatus.NameTaken
                : null;
            if (refused is { } status)
            {
                client.Send(new CharacterRefused(status));
                return;
            }
            var character = new Character(++lastId, name);
            characters[client.Email!] = character;
            Enter(client, character);
        }
    }

    /// <summary>Puts a character at the spawn and tells it and everyone in the world about each other. Holds the gate.</summary>
    private void Enter(Client client, Character character)
    {
        (client.X, client.Y) = spawn;
        client.Send(new EnterWorld(MapName, client.X, client.Y, map.Checksum, character.Id, character.Name));
        client.Send(new InventoryContents(Pack.Slots, kit));
        client.Send(new EquipmentContents(Enumerable.Repeat("", Codes.EquipSlotCount).ToList(), 0));
        client.Send(new WorldClock(DayCycle.MillisIntoDay(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
        foreach (var other in InWorld())
        {
            client.Send(Appeared(other));
            other.Send(Appeared(client, character));
        }
        client.Character = character;
    }

    private void Move(Client client, MoveRequest move)
    {
        lock (gate)
        {
            var (dx, dy) = move.Direction.Delta();
            bool step = map.IsWalkable(client.X + dx, client.Y + dy);
            if (step) { client.X += dx; client.Y += dy; }
            client.Send(new PlayerPosition(move.Seq, client.X, client.Y));
            if (!step) return;
            foreach (var other in InWorld().Where(o => o != client))
                other.Send(new EntityMoved(client.Character!.Id, client.X, client.Y, move.Run ? RunTicks : WalkTicks));
        }
    }

    private void Leave(Client client)
    {
        lock (gate)
        {
            clients.Remove(client);
            if (client.Character is { } gone)
                foreach (var other in InWorld()) other.Send(new EntityDisappeared(gone.Id));
        }
    }

    /// <summary>The connections with a character in the world. The caller holds the gate.</summary>
    private IEnumerable<Client> InWorld() => clients.Where(c => c.Character != null);

    private static EntityAppeared Appeared(Client client, Character? character = null)
    {
        var who = character ?? client.Character!;
        return new EntityAppeared(who.Id, "player", who.Name, client.X, client.Y, 100, 100);
    }

    private sealed record Character(long Id, string Name);

    private sealed class Client(SslStream ssl)
    {
        private readonly object writeLock = new();
        public bool Hello;
        public string? Email;
        public Character? Character;
        public int X, Y;

        public void Send(IMessage message)
        {
            var frame = Connection.Frame(message);
            lock (writeLock)
            {
                try { ssl.Write(frame); }
                // A connection that is gone ends on its own reader thread.
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }

        public void Close() => ssl.Dispose();
    }
}
