/*
 * Drives ClientSession through login, character creation, world entry, failures and ping timing
 * with an in-memory transport and a listener that records each callback as text. Every test starts
 * after the constructor has called Login, set the transport Open and run one Update, so
 * ClientHello and LoginRequest are already sent. Feed queues incoming messages and runs Update,
 * which polls and dispatches them in arrival order.
 */
using AdventureMMO.Net;
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Net;

public class ClientSessionTests
{
    /// <summary>
    /// Stands in for the network: Send records outgoing messages, Poll hands over and clears what
    /// tests queued in In, and State and Error are set by hand to simulate opening or closing.
    /// </summary>
    sealed class Pipe : ITransport
    {
        public ConnectionState State { get; set; }
        public string? Error { get; set; }
        public List<IMessage> Sent = [], In = [];
        public bool Disposed;
        public void Send(IMessage m) => Sent.Add(m);
        public List<IMessage> Poll() { var l = In.ToList(); In.Clear(); return l; }
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Records each listener call as a short string so a whole sequence can be compared at once.
    /// </summary>
    sealed class Log : List<string>, ISessionListener
    {
        public void OnLoggedIn(string email) => Add("in " + email);
        public void OnCharacterNeeded() => Add("naming");
        public void OnCharacterRefused(string reason) => Add("refused " + reason);
        public void OnEnterWorld(EnterWorld enter) => Add("world " + enter.PlayerName);
        public void OnWorldMessage(IMessage message) => Add("msg " + message);
        public void OnLoginFailed(string reason) => Add("failed " + reason);
        public void OnDisconnected(string reason) => Add("down " + reason);
        public void OnClientOutdated() => Add("outdated");
    }

    readonly Pipe t = new();
    readonly Log l = [];
    /// <summary>
    /// Fake clock in milliseconds, read by the session through a delegate; ping tests move it by
    /// hand.
    /// </summary>
    long now = 1000;
    readonly ClientSession s;

    public ClientSessionTests()
    {
        // The session is given protocol version 37 and reads time from now.
        s = new ClientSession("h:1", () => t, 37, () => now) { Listener = l };
        s.Login("a@b.c", "pw");
        t.State = ConnectionState.Open;
        s.Update(0);
    }

    void Feed(params IMessage[] m)
    {
        t.In.AddRange(m);
        s.Update(0);
    }

    /// <summary>
    /// The server's reply spells the email differently, and the session keeps the server's
    /// spelling.
    /// </summary>
    void LogIn() => Feed(new ServerHello(true, 37), new LoginResult(LoginStatus.Success, "A@b.c"));

    void Enter() { LogIn(); Feed(new EnterWorld("meadow", 1, 2, "abc", 9, "Ana")); }

    [Fact]
    public void Login_names_a_character_and_enters_the_world()
    {
        LogIn();
        Feed(new CharacterNeeded());
        // Sent before entering the world, this ping never reaches the transport; the second
        // CreateCharacter is likewise dropped while the first awaits an answer, and only messages
        // after EnterWorld, such as SetTarget, go out.
        s.Send(new Ping(5));
        s.CreateCharacter("Ana");
        s.CreateCharacter("Bob");
        Feed(new EnterWorld("meadow", 1, 2, "abc", 9, "Ana"), new TorchRequest(true));
        s.Send(new SetTarget(3));
        Assert.Equal([new ClientHello(37), new LoginRequest("a@b.c", "pw"), new CreateCharacter("Ana"), new SetTarget(3)], t.Sent);
        // Messages arriving after EnterWorld are passed on as world messages, shown here by their
        // record text.
        Assert.Equal(["in A@b.c", "naming", "world Ana", "msg TorchRequest { Lit = True }"], l);
        Assert.True(s.InWorld);
        Assert.Equal((9L, "Ana", "A@b.c"), (s.PlayerId, s.PlayerName, s.Email));
    }

    [Fact]
    public void A_newer_servers_refusal_parks_on_outdated_and_a_later_login_reports_it_again()
    {
        // A refusal naming a higher version marks this client outdated: a new Login reports
        // outdated again without sending anything, and the later close is not reported as a
        // disconnect.
        Feed(new ServerHello(false, 38));
        s.Login("a@b.c", "pw");
        t.State = ConnectionState.Closed;
        s.Update(0);
        Assert.Equal(["outdated", "outdated"], l);
        Assert.Equal([new ClientHello(37)], t.Sent);
    }

    /// <summary>
    /// A refusal from an older server tells the player to wait; one at the same version blames the
    /// client and quotes the number.
    /// </summary>
    [Theory]
    [InlineData(36, "The server hasn't been updated to this version yet. Try again later.")]
    [InlineData(37, "This client is out of date (server protocol v37)")]
    public void An_older_or_same_servers_refusal_fails_the_login(int v, string why)
    {
        Feed(new ServerHello(false, v));
        Assert.Equal(["failed " + why], l);
    }

    /// <summary>
    /// Each non-success status maps to its own text through OnLoginFailed.
    /// </summary>
    [Theory]
    [InlineData(LoginStatus.WrongCredentials, "Wrong email or password")]
    [InlineData(LoginStatus.AlreadyOnline, "That account is already logged in")]
    [InlineData(LoginStatus.ServerError, "The server had a problem, try again")]
    [InlineData(LoginStatus.ServerBusy, "The server is busy, try again in a moment")]
    [InlineData(LoginStatus.TooManyAttempts, "Too many attempts, wait a little and try again")]
    [InlineData(LoginStatus.Banned, "This account is banned")]
    [InlineData(LoginStatus.EmailNotVerified, "Verify your email first: open the link we sent you (no email? get a new one on the website)")]
    public void Each_refused_login_has_its_text(LoginStatus st, string why)
    {
        Feed(new ServerHello(true, 37), new LoginResult(st, ""));
        Assert.Equal(["failed " + why], l);
    }

    [Fact]
    public void A_refused_character_goes_back_to_naming()
    {
        LogIn();
        Feed(new CharacterNeeded());
        s.CreateCharacter("Ana");
        // After a refusal the session accepts a new name, without a second naming callback.
        Feed(new CharacterRefused(CharacterStatus.NameTaken));
        s.CreateCharacter("Bob");
        Assert.Equal(["in A@b.c", "naming", "refused That name is taken"], l);
        Assert.Equal(new CreateCharacter("Bob"), t.Sent[^1]);
    }

    [Fact]
    public void A_map_check_refusal_is_reported_once_without_a_disconnect()
    {
        // The map check gets the entered map name and checksum; a non-null result fails the login,
        // disposes the transport and drops the world message that followed, and a further Update
        // reports nothing more.
        s.MapCheck = (n, c) => $"bad {n} {c}";
        LogIn();
        Feed(new EnterWorld("meadow", 1, 2, "abc", 9, "Ana"), new TorchRequest(true));
        s.Update(0);
        Assert.Equal(["in A@b.c", "failed bad meadow abc"], l);
        Assert.True(t.Disposed);
        Assert.False(s.IsConnected);
    }

    /// <summary>
    /// Messages polled in the same Update are delivered before the close is reported, and an empty
    /// or null error becomes Disconnected. Skip(2) passes over the login and world-entry lines.
    /// </summary>
    [Theory, InlineData("lost", "down lost"), InlineData("", "down Disconnected"), InlineData(null, "down Disconnected")]
    public void A_closed_transport_reports_its_error_after_what_came_before(string? e, string down)
    {
        Enter();
        t.Error = e;
        t.State = ConnectionState.Closed;
        Feed(new TorchRequest(true));
        Assert.Equal(["msg TorchRequest { Lit = True }", down], l.Skip(2));
        Assert.False(s.IsConnected);
    }

    [Fact]
    public void PingMillis_grows_while_a_ping_goes_unanswered()
    {
        // With these step sizes pings go out on the first and third Update, stamped with the
        // clock. PingMillis reads -1 right after the first is sent, then grows with the time since
        // the oldest unanswered ping: 1500 - 1000 = 500 and 4100 - 1000 = 3100. A Pong echoing
        // 4000 sets it to the round trip 4100 - 4000 = 100.
        Enter();
        s.Update(1);
        Assert.Equal(-1, s.PingMillis);
        s.Update(1);
        now = 1500;
        Assert.Equal(500, s.PingMillis);
        now = 4000;
        s.Update(2);
        now = 4100;
        Assert.Equal(3100, s.PingMillis);
        Feed(new Pong(4000));
        Assert.Equal(100, s.PingMillis);
        Assert.Equal([new Ping(1000), new Ping(4000)], t.Sent.OfType<Ping>());
    }

    [Fact]
    public void Logout_always_reports_even_after_a_failed_login()
    {
        // Logout reports a disconnect with an empty reason even after a failed login and disposes
        // the transport; the second Logout adds nothing.
        Feed(new ServerHello(true, 37), new LoginResult(LoginStatus.Banned, ""));
        s.Logout();
        s.Logout();
        Assert.Equal(["failed This account is banned", "down "], l);
        Assert.True(t.Disposed);
    }

    [Fact]
    public void A_connect_that_throws_reports_the_missing_certificate()
    {
        // A connect factory that throws InvalidOperationException is reported as a missing
        // certificate, and the session stays disconnected.
        var x = new ClientSession("h:1", () => throw new InvalidOperationException()) { Listener = l };
        x.Login("a@b.c", "pw");
        Assert.Equal(["failed This client is missing the server's certificate. Please update the game."], l);
        Assert.False(x.IsConnected);
    }
}
