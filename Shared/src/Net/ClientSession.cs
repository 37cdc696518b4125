using System.Diagnostics;
using AdventureMMO.Protocol;

namespace AdventureMMO.Net;

/// <summary>
/// Everything a client needs to talk to the server: a protocol-framed connection over
/// TLS+TCP with a custom pinned certificate, protocol-version negotiation, login, and the
/// join handshake. The game UI is a listener: it reports user intents (Login, CreateCharacter,
/// Send, Logout), pumps simulation (Update), and reacts to the server through the callbacks
/// below. The same code drives every client; each supplies its own delta time and connect delegate.
///
/// Lifecycle: Disconnected -> Connecting -> AwaitingHello -> AwaitingLoginResult -> LoggedIn
/// -> [CreatingCharacter ->] InWorld. A refused login surfaces as OnLoginFailed
/// (LoginResult refused / ServerHello incompatible / MapCheck rejected), a lost connection
/// as OnDisconnected; everything else the server says while InWorld is delegated to the listener.
/// </summary>
public sealed class ClientSession
{
    private enum State
    {
        Disconnected, Connecting, AwaitingHello, AwaitingLoginResult, LoginFailed,
        LoggedIn, NamingCharacter, CreatingCharacter, InWorld,
        Outdated,
    }

    private readonly Func<ITransport> connect;
    private readonly Func<long> clockMillis;
    private ITransport transport;
    private State state = State.Disconnected;
    private int pingMillis = -1;
    private long unansweredSince = -1;
    private float secondsSincePing;
    private IMessage pendingLogin;

    public const float PingIntervalSeconds = 2f;

    /// <summary>The connection's address: the server's name or IP, and its TCP port.</summary>
    public string ServerAddress { get; }
    public int ProtocolVersion { get; }
    public ISessionListener Listener { get; set; } = new NoListener();
    /// <summary>Set once logged in: the email as the server returned it.</summary>
    public string Email { get; private set; } = "";
    public string PlayerName { get; private set; } = "";
    /// <summary>The server-assigned id for this character (0 until the player enters the world).</summary>
    public long PlayerId { get; private set; }
    /// <summary>
    /// Client-side check of the loaded map. Returns a status message (to fail the login with)
    /// or null (map ok). The default is a no-op.
    /// </summary>
    public Func<string, string, string> MapCheck { get; set; } = (_, _) => null;

    /// <param name="serverAddress">The server's name or IP, and its TCP port, e.g. "play.game.example:7777".</param>
    /// <param name="clockMillis">Monotonic milliseconds for ping timing; injectable so tests are deterministic. Defaults to a Stopwatch.</param>
    public ClientSession(string serverAddress, Func<ITransport> connect, int protocolVersion = Codec.ProtocolVersion, Func<long> clockMillis = null)
    {
        ServerAddress = serverAddress;
        this.connect = connect;
        ProtocolVersion = protocolVersion;
        var stopwatch = Stopwatch.StartNew();
        this.clockMillis = clockMillis ?? (() => stopwatch.ElapsedMilliseconds);
    }

    public bool IsConnected => state != State.Disconnected;
    /// <summary>Connected and in the game world; the only state in which <see cref="Send"/> does anything.</summary>
    public bool InWorld => state == State.InWorld;
    /// <summary>A request is in flight (connecting, waiting on a reply); the UI should disable its buttons.</summary>
    public bool IsBusy => state is State.Connecting or State.AwaitingHello or State.AwaitingLoginResult or State.CreatingCharacter;
    /// <summary>
    /// Latest round-trip time to the server, in milliseconds: -1 until the first reply
    /// arrives, then at least the last successful ping, and higher if there's an unanswered
    /// ping older than that; an unanswered one raises it tick by tick.
    /// </summary>
    public int PingMillis => unansweredSince < 0 ? pingMillis : Math.Max(pingMillis, (int)(clockMillis() - unansweredSince));

    /// <summary>Starts logging in. Connects first if needed; holds the email and password until the server says hello.</summary>
    public void Login(string email, string password)
    {
        pendingLogin = new LoginRequest(email, password);
        switch (state)
        {
            case State.Disconnected: Connect(); break;
            // The request is held in pendingLogin until the accepted ServerHello calls SendLogin.
            case State.Connecting or State.AwaitingHello: break; // the server's hello sends it
            case State.Outdated: // our build is stale: keep showing the notice
                pendingLogin = null;
                Listener.OnClientOutdated();
                break;
            default: SendLogin(); break;
        }
    }

    public void CreateCharacter(string name)
    {
        // This guard keeps CreatingCharacter from being re-entered while a request is outstanding.
        if (state != State.NamingCharacter) return; // a duplicate click or a stale screen; the server would only refuse us
        state = State.CreatingCharacter;
        Listener.OnStatus("Creating your character...");
        transport?.Send(new CreateCharacter(name));
    }

    /// <summary>Sends a game message; ignored (can't) unless the player is <see cref="InWorld"/>.</summary>
    public void Send(IMessage message)
    {
        if (state == State.InWorld) transport?.Send(message);
    }

    /// <summary>Closes the connection.</summary>
    public void Logout()
    {
        if (transport != null) Drop("");
    }

    /// <summary>
    /// Call every frame: polls the transport, dispatches messages to the listener,
    /// finishes connecting once TLS is up, and pings the server on the configured interval
    /// (the server is silent while you're idle, so this is what doubles as a keepalive).
    /// </summary>
    public void Update(float delta)
    {
        // Update snapshots the transport because Handle can call Drop, which disposes the
        // transport and nulls the field, partway through the poll loop.
        var live = transport; // our own dispatch can drop the session mid-loop; never read the field again
        if (live == null) return;

        if (state == State.Connecting && live.State == ConnectionState.Open)
        {
            // TLS is up: introduce ourselves. The server decides whether we're compatible.
            state = State.AwaitingHello;
            // Ping state is reset for each new connection so values from a previous server don't
            // carry over.
            pingMillis = -1;
            unansweredSince = -1;
            secondsSincePing = 0;
            Listener.OnStatus("Connected, checking version...");
            live.Send(new ClientHello(ProtocolVersion));
        }

        foreach (IMessage message in live.Poll())
        {
            // Messages that arrive after a drop are discarded rather than handled against a
            // disconnected session.
            if (transport != live) return; // a message dropped us (e.g. MapCheck refused)
            Handle(message);
        }

        // The closed check runs after the poll, so messages that arrived before the close are
        // still dispatched first.
        if (transport == live && live.State == ConnectionState.Closed)
        {
            Drop(string.IsNullOrEmpty(live.Error) ? "Disconnected" : live.Error);
            return;
        }

        // Keepalive and RTT probe in one: the server is silent while you're idle, so without
        // this an idle TCP link looks dead, and a server that never replies shows up as an ever-growing ping.
        secondsSincePing += delta;
        // The && binds tighter than "or" inside the pattern, so the interval check applies only to
        // InWorld; LoggedIn, NamingCharacter and CreatingCharacter match whatever the elapsed
        // time.
        if (state is State.LoggedIn or State.NamingCharacter or State.CreatingCharacter or State.InWorld && secondsSincePing >= PingIntervalSeconds)
        {
            secondsSincePing = 0;
            long now = clockMillis();
            // Only the oldest unanswered ping is kept, so PingMillis measures from the first
            // missed reply. For example, a ping sent at 1000 ms and still unanswered at 5000 ms
            // reads as at least 4000.
            unansweredSince = unansweredSince < 0 ? now : unansweredSince;
            live.Send(new Ping(now));
        }
    }

    private void Connect()
    {
        state = State.Connecting;
        Listener.OnStatus("Connecting to " + ServerAddress + "...");
        // connect may throw synchronously, for example while parsing the pinned PEM. A socket
        // failure surfaces later as a Closed transport.
        try { transport = connect(); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // No (usable) server certificate in this build: the pin can't exist without one.
            transport = null;
            state = State.Disconnected;
            pendingLogin = null;
            Listener.OnLoginFailed("This client is missing the server's certificate. Please update the game.");
        }
    }

    private void Drop(string reason)
    {
        // The check reads the state before it is reset, so a failure already reported through
        // OnLoginFailed or OnClientOutdated isn't reported a second time as a disconnect. An
        // explicit Logout (empty reason) is always reported.
        bool badCredentials = state is State.LoginFailed or State.Outdated;
        transport?.Dispose();
        transport = null;
        state = State.Disconnected;
        pendingLogin = null;
        if (!badCredentials || reason.Length == 0) Listener.OnDisconnected(reason);
    }

    private void Handle(IMessage message)
    {
        switch (message)
        {
            case ServerHello hello when state == State.AwaitingHello:
                if (hello.Accepted)
                {
                    state = State.AwaitingLoginResult;
                    SendLogin();
                }
                else if (hello.ProtocolVersion > ProtocolVersion)
                {
                    // Our build is stale: park on a notice instead of retrying.
                    state = State.Outdated;
                    pendingLogin = null;
                    Listener.OnClientOutdated();
                }
                else if (hello.ProtocolVersion < ProtocolVersion)
                {
                    state = State.LoginFailed;
                    Listener.OnLoginFailed("The server hasn't been updated to this version yet. Try again later.");
                }
                else
                {
                    state = State.LoginFailed;
                    Listener.OnLoginFailed($"This client is out of date (server protocol v{hello.ProtocolVersion})");
                }
                break;
            case LoginResult result when state == State.AwaitingLoginResult:
                if (result.Status == LoginStatus.Success)
                {
                    state = State.LoggedIn;
                    Email = result.Email;
                    Listener.OnLoggedIn(Email);
                }
                else
                {
                    state = State.LoginFailed;
                    Listener.OnLoginFailed(Describe(result.Status));
                }
                break;
            case CharacterNeeded when state == State.LoggedIn:
                state = State.NamingCharacter;
                Listener.OnCharacterNeeded();
                break;
            case CharacterRefused refused when state == State.CreatingCharacter:
                state = State.NamingCharacter;
                Listener.OnCharacterRefused(Describe(refused.Status));
                break;
            case EnterWorld enter when state is State.LoggedIn or State.CreatingCharacter:
                string mapProblem = MapCheck(enter.MapName, enter.MapChecksum);
                if (mapProblem != null)
                {
                    state = State.LoginFailed;
                    Listener.OnLoginFailed(mapProblem);
                    // The state is set to LoginFailed before Drop, so Drop suppresses
                    // OnDisconnected. The return skips the InWorld assignment below.
                    Drop("Disconnected"); // suppressed: the failure was already reported
                    return;
                }
                state = State.InWorld;
                PlayerName = enter.PlayerName;
                PlayerId = enter.PlayerId;
                Listener.OnEnterWorld(enter);
                break;
            case Pong pong: // handled in any state
                // Stamp is the clock value this session put in the Ping, so the result is a round
                // trip on one clock. For example, sent at 1200 and answered at 1290 gives 90 ms.
                pingMillis = (int)(clockMillis() - pong.Stamp);
                unansweredSince = -1;
                break;
            default:
                if (state == State.InWorld) Listener.OnWorldMessage(message);
                break;
        }
    }

    private void SendLogin()
    {
        if (pendingLogin == null) return;
        // This also moves LoggedIn or InWorld back to AwaitingLoginResult when Login is called
        // again after the hello.
        state = State.AwaitingLoginResult;
        Listener.OnStatus("Logging in...");
        transport?.Send(pendingLogin);
        // The request is cleared after sending so a later hello or Login call cannot resend the
        // same credentials.
        pendingLogin = null;
    }

    public static string Describe(LoginStatus status) => status switch
    {
        LoginStatus.WrongCredentials => "Wrong email or password",
        LoginStatus.AlreadyOnline => "That account is already logged in",
        LoginStatus.ServerError => "The server had a problem, try again",
        LoginStatus.ServerBusy => "The server is busy, try again in a moment",
        LoginStatus.TooManyAttempts => "Too many attempts, wait a little and try again",
        LoginStatus.Banned => "This account is banned",
        LoginStatus.EmailNotVerified => "Verify your email first: open the link we sent you (no email? get a new one on the website)",
        _ => "Logged in"
    };

    public static string Describe(CharacterStatus status) => status switch
    {
        CharacterStatus.InvalidName => "Name: 3-16 letters, no spaces or digits",
        CharacterStatus.NameTaken => "That name is taken",
        CharacterStatus.SameAsLogin => "Choose a name other than the start of your email: others will see it",
        CharacterStatus.ServerBusy => "The server is busy, try again in a moment",
        _ => "The server had a problem, try again"
    };

    private sealed class NoListener : ISessionListener { }
}
