using System;
using System.Linq;
using AdventureMMO.Screens;
using AdventureMMO.Net;
using Godot;

namespace AdventureMMO;

public partial class Main : Node
{
    public ClientSession Session { get; private set; } = null!;
    public ClientConfig Config { get; private set; }
    public string Version { get; private set; } = "";

    /// <summary>
    /// The root node of the game. It owns the network session and switches the screens.
    ///
    /// Arguments:
    ///   --server=host:port                 the game server.
    ///   --website=host:httpPort            the website the install is served by.
    ///   --pretend-protocol=n               send another protocol number (lets the update prompt be
    ///                                      met in testing).
    ///   --smoke=account                    drive screens from a script instead of the Ui (used by the
    ///                                      test harness).
    ///   --shot=path                        grab the running game window to path after the smoke run.
    ///   --show-death                       after the smoke run, show the dying window (testing it).
    ///   --show-windows                     after the smoke run, open the windows (testing them).
    ///   --show-chat                        type a chat line in the world log.
    ///   --look=x,y                         make the account look there.
    ///   --night                            start at night (tests the lighting).
    ///   --show-leave                       after the smoke run, confirm leaving the game (testing it).
    ///   --ai-debug                         turn on the AI debugging aids.
    /// </summary>
    public override void _Ready()
    {
        // With auto quit off, the close box only raises a notification, giving the logout a chance
        // to go out.
        GetTree().AutoAcceptQuit = false; // _Notification logs out first
        SoundSettings.Load();

        ui = GetNode<CanvasLayer>("Ui");
        Version = ReadVersion();

        string? configHint = null;
        try
        {
            // The installation's own settings and cert; the repository's cert is read only on demand.
            Config = ClientConfig.Load(
                ReadResource("res://release/server.properties"),
                ReadResource("res://release/server.crt"),
                () => ReadFile(System.IO.Path.Combine(RepositoryAssets(), "tls", "server.crt")));
        }
        catch (Exception e)
        {
            configHint = e.Message;
            // A fallback so the login screen can still appear; the load error is shown there
            // instead.
            Config = new ClientConfig(ServerAddress.Local, ServerAddress.LocalWebsite, "", false, Distribution.Direct);
        }

        // Sent unless overridden by --pretend-protocol.
        int pretend = Protocol.Codec.ProtocolVersion;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // Everything after the first '=', so a value may itself contain '='; flags without one
            // get an empty value.
            var value = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..] : "";
            // Settings from arguments override the loaded config, and a later repeat of a flag
            // wins.
            if (arg.StartsWith("--server=")) Config = Config with { Server = ServerAddress.Parse(value) };
            else if (arg.StartsWith("--website=")) Config = Config with { Website = ServerAddress.Website(value) };
            else if (arg.StartsWith("--pretend-protocol=")) pretend = int.Parse(value);
            else if (arg.StartsWith("--smoke=")) SmokeAccount = value;
            else if (arg.StartsWith("--shot=")) SmokeShot = value;
            else if (arg == "--show-death") SmokeDeath = true;
            else if (arg == "--show-windows") SmokeWindows = true;
            else if (arg == "--show-chat") SmokeChat = true;
            else if (arg == "--night") SmokeNight = true;
            else if (arg == "--show-leave") SmokeLeave = true;
            else if (arg == "--ai-debug") SmokeAiDebug = true;
            else if (arg.StartsWith("--look="))
            {
                var xy = value.Split(',');
                // Needs exactly "x,y" with integers; a malformed value throws out of _Ready.
                SmokeLook = new Vector2I(int.Parse(xy[0]), int.Parse(xy[1]));
            }
            else GD.PushWarning($"Unknown argument: {arg}");
        }

        // Copied into a local so the connection factory captures the settings as they are now, not
        // later changes to Config.
        var config = Config;
        Session = new ClientSession(config.Server.ToString(),
            () => new Connection(config.Server.Host, config.Server.Port, config.CertificatePem),
            pretend);

        // Maps are checked against the shipped asset files.
        var check = new Map.MapCheck(path => ReadResource("res://assets/" + path));
        Session.MapCheck = check.Problem;
        // An empty hint means the login screen shows no message.
        ShowLogin(configHint ?? "");
        if (SmokeAccount != null) AddChild(new SmokeTest(this));
    }

    public override void _Process(double delta)
    {
        // While quitting, the session is no longer updated; only the wait for disconnect runs.
        if (quitting >= 0)
        {
            quitting += delta;
            // Leaving at once could cut the logout short, so wait for the connection to end (or two seconds).
            if (!Session.IsConnected || quitting > 2) GetTree().Quit(exitCode);
            return;
        }
        Session.Update((float)delta);
    }

    public string? SmokeAccount { get; private set; }
    public string? SmokeShot { get; private set; }
    public Vector2I? SmokeLook { get; private set; }
    public bool SmokeDeath { get; private set; }
    public bool SmokeWindows { get; private set; }
    public bool SmokeChat { get; private set; }
    public bool SmokeNight { get; private set; }
    public bool SmokeLeave { get; private set; }
    public bool SmokeAiDebug { get; private set; }

    /// <summary>Quitting through the system close box, so the logout frame goes out first.</summary>
    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest)
            Quit(0);
    }

    /// <summary>
    /// Set to 0 by Quit and then counts seconds since the logout was sent.
    /// </summary>
    private double quitting = -1;   // < 0 while the game runs
    private int exitCode;

    /// <summary>
    /// Asks the server to log the account out, and leaves once the connection has closed (or after a
    /// couple of seconds if it never does).
    /// </summary>
    public void Quit(int code)
    {
        // Calling Quit again restarts the wait and sends another logout.
        exitCode = code;
        Session.Logout();
        quitting = 0;
    }

    /// <summary>The login screen takes over, saying why the last connection ended.</summary>
    public void ShowLogin(string message)
    {
        var screen = GD.Load<PackedScene>("res://scenes/LoginScreen.tscn").Instantiate<LoginScreen>();
        screen.Setup(this, message);
        Switch(screen, toUi: true);
    }

    public void ShowCharacter(string message)
    {
        var screen = GD.Load<PackedScene>("res://scenes/CharacterScreen.tscn").Instantiate<CharacterScreen>();
        screen.Setup(this, message);
        Switch(screen, toUi: true);
    }

    public void ShowWorld(Protocol.EnterWorld enter, bool newCharacter)
    {
        var screen = GD.Load<PackedScene>("res://scenes/WorldScreen.tscn").Instantiate<WorldScreen>();
        screen.Setup(this, enter, newCharacter);
        Switch(screen, toUi: false);     //< the world is drawn in 2D space, the forms are widgets
    }

    public Node? Screen { get { return screen; } }    //< what the smoke test talks to

    private CanvasLayer ui = null!;
    private Node? screen;

    private void Switch(Node next, bool toUi)
    {
        // QueueFree frees the old screen at the end of the frame, so it is still in the tree until
        // then.
        screen?.QueueFree();
        screen = next;
        if (toUi) ui.AddChild(next); else AddChild(next);

        // The session now reports to the new screen.
        Session.Listener = (ISessionListener)next;
    }

    // The repository's assets folder sits beside the project; AMMO_ASSETS names another.

    private static string RepositoryAssets()
    {
        var env = System.Environment.GetEnvironmentVariable("AMMO_ASSETS");
        // An empty variable counts as unset.
        return string.IsNullOrEmpty(env) ? System.IO.Path.GetFullPath(System.IO.Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "assets")) : env;
    }

    /// <summary>The release version, as packaging stamped it.</summary>
    private static string ReadVersion()
    {
        var stamped = ReadResource("res://release/version.txt");
        if (stamped != null) return stamped.Trim();

        // No stamp means a source checkout run straight from the editor.
        var gradle = ReadFile(System.IO.Path.GetFullPath(System.IO.Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "gradle.properties")));
        // The first line starting with "ammoVersion=" is used; a missing file or key gives
        // "unknown".
        var value = gradle?.Split('\n', StringSplitOptions.None).Select(line => line.Trim())
                          .FirstOrDefault(line => line.StartsWith("ammoVersion="));
        var version = value != null ? value["ammoVersion=".Length..] : null;
        return (version ?? "unknown") + " (development)";
    }

    private static string? ReadResource(string path) =>
        Godot.FileAccess.FileExists(path) ? Godot.FileAccess.GetFileAsString(path) : null;

    private static string? ReadFile(string path) =>
        System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
}
