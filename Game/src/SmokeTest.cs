using System.IO;
using System.Linq;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using AdventureMMO.Screens;
using Godot;

namespace AdventureMMO;

/// <summary>
/// Logs into the real local server as a fresh account, creates a character, walks around for a few
/// seconds and reports whether the server agreed with where we ended up.
/// </summary>
public partial class SmokeTest : Node
{
    /// <summary>
    /// The chat check passes only if the player's speech bubble equals this text and a panel line
    /// ends with ": " followed by it, so changing it changes both checks.
    /// </summary>
    private const string Hello = "hello from Godot";

    private readonly Main main;
    private float seconds;
    private float worldSeconds;
    private bool loginSent;
    private bool named;
    private Vector2I start;
    private bool targeted;
    private string targetName = "";
    private bool typed;
    private bool said;
    private bool reopened;
    private bool leaveAsked;
    private Direction heading = Direction.East;

    public SmokeTest(Main main)
    {
        this.main = main;
    }

    public override void _Process(double delta)
    {
        seconds += (float)delta;
        // Forty seconds of wall time covers login, character creation and the nine seconds of
        // world time Walk needs before it reports.
        if (seconds > 40) { End(false, $"timed out on {main.Screen?.GetType().Name}"); return; }

        switch (main.Screen)
        {
            // The login is sent once; later frames on this screen fall through to the busy check
            // or the failure case below.
            case LoginScreen login when !loginSent:
            {
                // The temporary account, read as key=value lines.
                var account = File.ReadAllLines(main.SmokeAccount)
                    .Select(line => line.Split('=', 2))
                    .Where(kv => kv.Length == 2)
                    .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
                login.LogIn(account["email"], account["password"]);
                loginSent = true;
                break;
            }
            // While the session is working or already connected, staying on the login screen is
            // not a failure yet.
            case LoginScreen when main.Session.IsBusy || main.Session.IsConnected:
                break;
            // Back on the login screen with nothing in flight means the login was refused; its
            // status text becomes the failure message.
            case LoginScreen login:
                End(false, login.StatusText);
                break;
            case CharacterScreen character when !named:
                character.Submit("Godotest");
                named = true;
                break;
            case WorldScreen world:
                Walk(world, (float)delta);
                break;
        }
    }

    private void Walk(WorldScreen world, float delta)
    {
        // World time starts at zero on the first frame in the world, so this records the starting
        // tile exactly once.
        if (worldSeconds == 0)
        {
            start = world.View.Player.Tile;
        }
        worldSeconds += delta;

        // Head east for a moment. Heading for open ground and turning when blocked keeps the
        // player off the trees.
        world.ForcedDirection = worldSeconds is > 1.5f and < 7f ? OpenDirection(world) : null;

        // Target the nearest animal and open the tally.
        if (worldSeconds > 7f && !targeted)
        {
            targeted = true;
            targetName = world.View.NearestAnimal?.DisplayName ?? "none";
            // With no animal nearby this targets id 0; the outcome then accepts an unconfirmed
            // target because the name is "none".
            world.Target(world.View.NearestAnimal?.EntityId ?? 0);
            world.ToggleTally();
        }

        // Say something nearby and count the lines that come back around.
        if (worldSeconds > 7.2f && !typed)
        {
            typed = true;
            world.StartTyping(Hello);
        }
        if (worldSeconds > 7.6f && !said)
        {
            said = true;
            // The first Submit sends the typed text; the second runs on a panel that is already
            // closed.
            world.ChatPanel.Submit();
            world.ChatPanel.Submit();
        }

        // Chat runs only: start a message on a channel.
        if (worldSeconds > 8.6f && main.SmokeChat && !reopened)
        {
            reopened = true;
            world.StartTyping("/g anyone near the lake?");
        }

        // Night runs only: set the clock to deep night and light the test character.
        if (worldSeconds > 1 && main.SmokeNight)
        {
            // Both of these run on every frame after one second, so the clock stays pinned at deep
            // night for the rest of the run.
            world.DayNight.MillisIntoDay = DayCycle.Midnight;
            world.OnWorldMessage(new EntityLight(main.Session.PlayerId, true));
        }

        // Once the server has had a moment to answer, look around and do what this run asks for.
        if (worldSeconds > 8)
        {
            world.View.LookFrom = main.SmokeLook;

            // Open the windows together and leave them open; the tally may already be open from the
            // targeting step.
            if (main.SmokeWindows && !world.WindowsOpen)
            {
                if (!world.TallyOpen) world.ToggleTally();
                world.ToggleInventory();
                world.ToggleCrafting();
            }

            if (main.SmokeAiDebug && !world.View.AiDebug.Shown)
            {
                world.View.AiDebug.Toggle();
                world.View.AiDebug.Inspect(world.View.NearestAnimal?.EntityId ?? 0);
            }

            if (main.SmokeLeave && !leaveAsked)
            {
                leaveAsked = true;
                world.AskToLeave();
            }

            // Death runs only: toggle the tally and hand the world a death message.
            if (main.SmokeDeath && world.KilledBy == null)
            {
                // The guard relies on KilledBy staying null until a death message arrives, so the
                // message is sent once.
                world.ToggleTally();
                world.OnWorldMessage(new PlayerDied("wolf"));
            }
        }

        if (worldSeconds > 9)
        {
            if (main.SmokeShot is not null)
            {
                GetViewport().GetTexture().GetImage().SavePng(main.SmokeShot);
            }

            var tile = world.View.Player.Tile;
            var heard = world.View.Player.Saying == Hello
                        && world.ChatPanel.ShownLines.Any(line => line.EndsWith($": {Hello}"));

            // Every step sent has been answered, unless this is the death run.
            var allAnswered = main.SmokeDeath || world.Unanswered == 0;

            // Everything in the run has to hold for it to pass.
            var outcome = allAnswered
                          && tile == world.ServerTile
                          && world.StepsSent > 0
                          && world.RankingSeen
                          && world.InventorySeen
                          && (heard || main.SmokeDeath)
                          && (!main.SmokeAiDebug || world.View.AiDebug.Shown)
                          && (targetName == "none" || world.View.TargetId != 0 || main.SmokeDeath);
            // End stops processing, so this report is produced only once, on the first frame past
            // nine seconds.
            End(outcome,
                $"{world.MapNote}; " +
                $"{world.View.Summary}; " +
                $"view {world.View.TilesInView.X:0.#} x {world.View.TilesInView.Y:0.#} tiles; " +
                $"walked {start.X},{start.Y} -> {tile.X},{tile.Y} (server says {world.ServerTile.X},{world.ServerTile.Y}); " +
                $"{world.StepsSent} steps sent, {world.StepsAnswered} answers; " +
                $"others in view {world.View.OthersInView}; " +
                $"target {targetName}: {(world.View.TargetId != 0 ? "confirmed" : "NOT confirmed")}; " +
                $"ranking {(world.RankingSeen ? "came" : "DIDN'T come")}; health {world.Health}/{world.MaxHealth}, hunger {world.Hunger}%; " +
                $"chat {(heard ? "said and heard back" : "NOT heard back")} ({string.Join(" | ", world.ChatPanel.ShownLines)}); " +
                $"darkness {world.DayNight.Darkness:0.##}; " +
                $"{world.View.AiDebug.Summary}{(world.View.AiDebug.Shown ? $", shown, inspecting {world.View.AiDebug.InspectedId}" : "")}; wildlife: {world.View.Wildlife.Summary}; " +
                $"sounds playing {world.View.Sounds.GetChildCount() - 3}, volume {SoundSettings.Text}; " +
                $"carrying {(world.InventorySeen ? Carried(world.Pack) : "NOTHING SAID")}; " +
                $"ping {main.Session.PingMillis} ms");
        }
    }

    /// <summary>What the bag holds, slot by slot, and the armour worn.</summary>
    private static string Carried(Pack pack)
    {
        var slots = Enumerable.Range(0, pack.Capacity)
            .Select(i => pack[i])
            .Where(s => s is not null)
            .Select(s => $"{s!.Count} {s.ItemType}")
            .ToList();
        return $"{slots.Count}/{pack.Capacity} slots ({string.Join(", ", slots)}), armour {pack.Armour}";
    }

    /// <summary>
    /// The first direction with an open tile ahead, starting from the current heading and turning
    /// until one is found; null when every side is blocked.
    /// </summary>
    private Direction? OpenDirection(WorldScreen world)
    {
        for (var turn = 0; turn < 4; turn++)
        {
            var (dx, dy) = Codes.Delta(heading);
            var ahead = world.View.Player.Tile + new Vector2I(dx, dy);
            if (world.View.Map.IsWalkable(ahead.X, ahead.Y))
            {
                return heading;
            }

            // Turns clockwise through the four directions; the heading that works is kept, so
            // later frames start from it.
            heading = (Direction)(((int)heading + 1) % 4);
        }

        return null;
    }

    private void End(bool ok, string what)
    {
        GD.Print((ok ? "SMOKE OK: " : "SMOKE FAIL: ") + what);
        SetProcess(false);
        main.Quit(ok ? 0 : 1);
    }
}
