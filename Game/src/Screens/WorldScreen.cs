/*
 * Runs the in-world screen: it loads the map, builds the world view, wires up the HUD and windows,
 * then each frame predicts the player's steps locally and redraws the HUD. Setup must run before
 * the node enters the tree, because _Ready reads the stored Main and EnterWorld. Each step gets a
 * sequence number and is kept in pending until a PlayerPosition reply confirms it, when Reconcile
 * replays the unconfirmed rest. OnWorldMessage sends each server message either to the HUD and
 * local state or on to the view. KilledBy is shared by input, movement and Ask: while it is set,
 * most actions are dropped.
 */
using Godot;

using System.Collections.Generic;
using AdventureMMO.Data;
using AdventureMMO.Map;
using AdventureMMO.Net;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using AdventureMMO.World;

namespace AdventureMMO.Screens;

public partial class WorldScreen : Node, ISessionListener
{
    /// <summary>
    /// A new step starts only after the last one ends, so these durations set the pace: about 2.9
    /// tiles a second walking and 5 running.
    /// </summary>
    const float WalkStepSeconds = 0.35f;
    const float RunStepSeconds = 0.20f;

    /// <summary>
    /// These three are filled only by Setup.
    /// </summary>
    Main main;
    EnterWorld enter;
    bool newCharacter;
    /// <summary>
    /// Non-null means dead. It is set by PlayerDied and cleared by PlayerRespawned, and it blocks
    /// moving, chatting, targeting and every request that goes through Ask.
    /// </summary>
    public string KilledBy { get; private set; }
    public int Health { get; private set; } = 100;
    public int MaxHealth { get; private set; } = 100;
    public int Hunger { get; private set; }
    readonly Pack pack = new();
    readonly Chat chat = new();
    public Pack Pack => pack;
    public bool InventorySeen { get; private set; }
    /// <summary>
    /// -1 means no combat report has come in yet, so ShowSkill shows no level-up notice for the
    /// first report.
    /// </summary>
    int combatLevel = -1;
    public string MapNote { get; private set; } = "";

    WorldView world;
    Label fpsText, pingText, info, help, legend, inspectLegend;
    LeaveBox leave;
    Label welcome, healthText;
    ProgressBar healthBar;
    DeathScreen death;
    TallyPanel tally;
    PackWindow packWindow;
    CraftingWindow crafting;
    Label hungerText;
    ProgressBar hungerBar;
    Control combat;
    Label combatText;
    ProgressBar combatBar;
    Recipes recipes;
    ChatPanel chatPanel;
    bool torchLit;
    /// <summary>
    /// At this hunger percent the label turns to the hungry style; 100 and above counts as
    /// starving.
    /// </summary>
    const int HungryPercent = 50;
    Tween noticeFade;

    /// <summary>
    /// Counts the move requests sent; the first request carries 1.
    /// </summary>
    int seq;
    /// <summary>
    /// Steps that were sent but not yet confirmed, in the order they were sent. Reconcile drops the
    /// confirmed ones and replays the others.
    /// </summary>
    readonly List<(int Seq, Direction Dir)> pending = new();
    /// <summary>
    /// When set, this direction is used instead of the keys on every frame; nothing here clears it.
    /// </summary>
    public Direction? ForcedDirection { get; set; }
    public Vector2I ServerTile { get; private set; }
    public int StepsSent => seq;
    public int StepsAnswered { get; private set; }
    public int Unanswered => pending.Count;
    public WorldView View => world;

    public void Setup(Main main, EnterWorld enter, bool newCharacter)
    {
        this.main = main;
        this.enter = enter;
        this.newCharacter = newCharacter;
    }

    public override void _Ready()
    {
        TiledMap map = TiledMap.Load(path => FileAccess.GetFileAsString("res://assets/" + path),
            enter.MapName);
        MapNote = enter.MapChecksum.Length == 0 || map.Checksum == enter.MapChecksum
            ? "map: same as the server's"
            : "map: DIFFERENT from the server's";

        // The sky colour stays set for as long as the screen lives; _ExitTree puts the project
        // default back.
        RenderingServer.SetDefaultClearColor(new Color(0.11f, 0.24f, 0.42f));
        world = GetNode<WorldView>("World");
        world.Build(map, enter);
        ServerTile = new Vector2I(enter.X, enter.Y);

        fpsText = GetNode<Label>("%Fps");
        pingText = GetNode<Label>("%Ping");
        info = GetNode<Label>("%Info");
        help = GetNode<Label>("%Help");
        legend = GetNode<Label>("%Legend");
        legend.Text = AiDebug.Legend;
        inspectLegend = GetNode<Label>("%InspectLegend");
        inspectLegend.Text = AiDebug.InspectLegend;
        leave = GetNode<LeaveBox>("%Leave");
        leave.LogoutPressed += () => main.Session.Logout();
        welcome = GetNode<Label>("%Welcome");
        healthText = GetNode<Label>("%HealthText");
        healthBar = GetNode<ProgressBar>("%HealthBar");
        hungerText = GetNode<Label>("%HungerText");
        hungerBar = GetNode<ProgressBar>("%HungerBar");
        combat = GetNode<Control>("%Combat");
        combatText = GetNode<Label>("%CombatText");
        combatBar = GetNode<ProgressBar>("%CombatBar");
        recipes = Recipes.Parse(FileAccess.GetFileAsString("res://assets/data/recipes.csv"));
        packWindow = GetNode<PackWindow>("%Pack");
        // Button 1 uses the slot and any other button drops it. Going through Ask means a null
        // result, or a click made after death, sends nothing.
        packWindow.SlotClicked += (index, button) => Ask(button == 1 ? pack.Use(index, world.Items, torchLit) : pack.Drop(index));
        packWindow.EquipmentClicked += (code) => Ask(pack.Unequip((EquipSlot)code));
        chatPanel = GetNode<ChatPanel>("%Chat");
        chatPanel.Said += (text) =>
        {
            // Only a message that Typed returns is sent, but the log is redrawn either way, so
            // input handled locally still shows.
            ChatSend send = chat.Typed(text);
            chatPanel.ShowLog(chat);
            if (send != null) main.Session.Send(send);
        };
        crafting = GetNode<CraftingWindow>("%Crafting");
        crafting.Setup(recipes, world.Items);
        crafting.CraftPressed += (id) =>
        {
            // The craft time is set before the request goes out; an unknown recipe id gives 0
            // seconds.
            world.Player.CraftSeconds = recipes.Get(id)?.Seconds ?? 0;
            Ask(new CraftRequest(id));
        };
        // Empty pack and 0% hunger are shown until the server's first reports arrive.
        ShowPack();
        ShowHunger(0);
        death = GetNode<DeathScreen>("%Death");
        death.RespawnAsked += () => main.Session.Send(new RespawnRequest());
        tally = GetNode<TallyPanel>("%Tally");
        tally.Monsters = world.Monsters;
        ShowHealth(Health, MaxHealth);

        Notice(LoginForm.Welcome(enter.PlayerName, newCharacter), "WelcomeLabel");
    }

    public void Target(long id)
    {
        // An id of 0 clears the target, so nothing is sent when there is no target to clear.
        if (id == 0 && world.TargetId == 0) return; // nothing asked for
        main.Session.Send(new SetTarget(id));
    }

    public void ToggleTally()
    {
        tally.Visible = !tally.Visible;
        if (tally.Visible)
        {
            tally.SetRanking(null); // until the server says, not last time's
            main.Session.Send(new RankingRequest());
        }
    }

    /// <summary>
    /// A null message means there is nothing to ask and is dropped.
    /// </summary>
    void Ask(IMessage ask)
    {
        // a message built before you were killed shouldn't reach the server afterwards
        if (ask != null && KilledBy == null) main.Session.Send(ask);
    }

    public void ToggleInventory()
    {
        packWindow.Visible = !packWindow.Visible;
        // The pack is redrawn on every toggle, hiding included.
        ShowPack();
    }

    public void ToggleCrafting()
    {
        crafting.Visible = !crafting.Visible;
    }

    public bool WindowsOpen => packWindow.Visible || crafting.Visible;
    public bool TallyOpen => tally.Visible;

    public void UseNearest()
    {
        if (KilledBy != null) return;
        switch (world.Reachable())
        {
            case Reach.Butcher b:
                Ask(new ButcherRequest(b.BodyId));
                break;
            case Reach.Gather g:
                Ask(new GatherRequest(g.X, g.Y));
                break;
            default:
                Note("E: next to a body, to butcher it; next to a plant, to pick it; "
                    + "next to a tree, for a stick.");
                break;
        }
    }

    public void Note(string text)
    {
        // The note goes into the chat log as local text and the panel is redrawn at once.
        chat.Note(text);
        chatPanel.ShowLog(chat);
    }

    public void AskToLeave() => leave.Open();

    public void StartTyping(string start = "") => chatPanel.Open(start);

    public ChatPanel ChatPanel => chatPanel;

    /// <summary>
    /// The node is looked up again on each access.
    /// </summary>
    public DayNight DayNight => GetNode<DayNight>("%DayNight");

    void ShowPack()
    {
        world.Player.ButcherSeconds = pack.ButcherSeconds; // what you do now is shown on your body
        packWindow.ShowPack(pack, world.Items, torchLit);
    }

    void ShowHunger(int percent)
    {
        Hunger = percent;
        // For example, 49 gives "Hunger 49%" in HudLabel, 50 gives "Hungry 50%" in the hungry
        // style, and 100 or more gives "Starving!". The bar changes style only at 100.
        hungerText.Text = percent >= 100 ? "Starving!"
            : percent >= HungryPercent ? $"Hungry {percent}%" : $"Hunger {percent}%";
        hungerText.ThemeTypeVariation = percent >= 100 ? "HudStarvingLabel"
            : percent >= HungryPercent ? "HudHungryLabel" : "HudLabel";
        hungerBar.ThemeTypeVariation = percent >= 100 ? "HudStarvingBar" : "HudHungerBar";
        hungerBar.Value = percent;
    }

    void ShowSkill(PlayerSkill skill)
    {
        // Only the combat skill is shown; reports for any other skill are ignored.
        if (skill.Skill != "combat") return;
        // the first report is only how far along you are: no level-up before there is a level
        if (combatLevel >= 0 && skill.Level > combatLevel)
        {
            Notice($"Combat level {skill.Level}!", "LevelUpLabel");
            world.Sounds.Here(new Noise("chime", 0.7f, 1f, 1f)); // once, where you are: yours is everywhere
        }
        // The level is stored even when it didn't rise. For example, a first report of level 3
        // gives no notice, and a later report of 4 gives one.
        combatLevel = skill.Level;
        combat.Visible = true;
        combatText.Text = $"Combat {skill.Level}  ({skill.Percent}%)";
        combatBar.Value = skill.Percent;
    }

    public bool RankingSeen { get; private set; }

    void Notice(string text, string look)
    {
        // The old tween is killed so it can't fade a newer notice. The label is made fully opaque,
        // then after 3 seconds it fades to transparent over 1 second.
        noticeFade?.Kill();
        welcome.Text = text;
        welcome.ThemeTypeVariation = look;
        welcome.Modulate = Colors.White;
        noticeFade = CreateTween();
        noticeFade.TweenProperty(welcome, "modulate:a", 0f, 1.0).SetDelay(3.0);
    }

    void ShowHealth(int health, int max)
    {
        Health = health;
        MaxHealth = max;
        healthText.Text = $"Health {health} / {max}";
        // Max(1, max) keeps a zero maximum from dividing by zero; 50 of 200 fills the bar to 25.
        healthBar.Value = 100.0 * health / System.Math.Max(1, max);
    }

    /// <summary>
    /// Only the first action that matches is handled. Input that matches nothing returns before it
    /// is marked as handled, so other nodes still receive it.
    /// </summary>
    public override void _UnhandledInput(InputEvent input)
    {
        if (input.IsActionPressed("chat") && KilledBy == null)
        {
            chatPanel.Open("");
        }
        else if (input.IsActionPressed("chat_command") && KilledBy == null)
        {
            chatPanel.Open("/");
        }
        else if (input.IsActionPressed("volume_down") || input.IsActionPressed("volume_up"))
        {
            // The volume_up action raises the volume by one step; volume_down lowers it by one
            // step.
            SoundSettings.ChangeVolume(input.IsActionPressed("volume_up") ? SoundSettings.Step : -SoundSettings.Step);
            Notice(SoundSettings.Text, "HudLabel");
        }
        else if (input.IsActionPressed("mute"))
        {
            SoundSettings.ToggleMute();
            Notice(SoundSettings.Text, "HudLabel");
        }
        else if (input.IsActionPressed("tally")) { ToggleTally(); }
        else if (input.IsActionPressed("inventory")) { ToggleInventory(); }
        else if (input.IsActionPressed("crafting")) { ToggleCrafting(); }
        // Esc closes the things that opened here before asking to leave
        else if (input.IsActionPressed("close_windows"))
        {
            // If either window is open, both are hidden.
            if (WindowsOpen) { packWindow.Hide(); crafting.Hide(); }
            else leave.Open();
        }
        else if (input.IsActionPressed("ai_debug")) { world.AiDebug.Toggle(); }
        else if (input.IsActionPressed("use")) { UseNearest(); }
        // Right-click: the body under the mouse, otherwise (AI debug shown) what that animal notices
        else if (input.IsActionPressed("butcher") && KilledBy == null && world.BodyUnderMouse is { } body) { Ask(new ButcherRequest(body.EntityId)); }
        else if (input.IsActionPressed("butcher") && world.AiDebug.Shown) { world.AiDebug.Inspect(world.AnimalUnderMouse?.EntityId ?? 0); }
        else if (input.IsActionPressed("select") && KilledBy == null) { Target(world.AnimalUnderMouse?.EntityId ?? 0); }
        else return;
        // Marking the event as handled stops it from reaching any other node.
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // Back to the login screen's road: the sky doesn't leak into the login
        RenderingServer.SetDefaultClearColor(
            (Color)ProjectSettings.GetSetting("rendering/environment/defaults/default_clear_color"));
    }

    public override void _Process(double delta)
    {
        // Movement runs first, so the crafting window and the HUD show the tile of a step that
        // just started.
        Move();
        // Whether you can build depends on what is near
        if (crafting.Visible)
            crafting.Refresh(pack, world.Items, world.Player.Pose, world.NearStation);
        ShowHud();
    }

    void ShowHud()
    {
        // All the HUD text is rebuilt on every frame.
        Vector2I t = world.Player.Tile;
        info.Text = Hud.Info(enter.MapName, t.X, t.Y, world.PlayersInView, world.AnimalsInView);
        help.Text = Hud.Help(world.AiDebug.ServerSends);
        legend.Visible = inspectLegend.Visible = world.AiDebug.Shown;
        int fps = (int)Engine.GetFramesPerSecond();
        fpsText.Text = Hud.Fps(fps);
        fpsText.ThemeTypeVariation = GradeLabel(Hud.FpsGrade(fps));
        int ping = main.Session.PingMillis;
        pingText.Text = Hud.Ping(ping);
        pingText.ThemeTypeVariation = GradeLabel(Hud.PingGrade(ping));
    }

    /// <summary>
    /// Any grade other than these three is shown in the muted style.
    /// </summary>
    static string GradeLabel(Hud.Grade grade) => grade switch
    {
        Hud.Grade.Good => "HudGoodLabel",
        Hud.Grade.Okay => "HudOkayLabel",
        Hud.Grade.Bad => "HudBadLabel",
        _ => "HudMutedLabel",
    };

    void Move()
    {
        // No steps are taken while the player is dead, typing in chat, or looking at the leave
        // dialog.
        if (KilledBy != null || chatPanel.Typing || leave.Visible) return;
        Character me = world.Player;
        if (!me.Arrived) return; // act only after the current step has ended
        Direction? dir = ForcedDirection ?? PressedDirection();
        if (dir is not { } pressed) return;
        // Running is read when a step starts and applies to that step only.
        bool run = Input.IsActionPressed("run");
        (int dx, int dy) = Codes.Delta(pressed);
        Vector2I target = me.Tile + new Vector2I(dx, dy);
        // Bumping into a blocked tile uses no sequence number and sends no request.
        if (!world.Map.IsWalkable(target.X, target.Y))
        {
            me.Face(pressed); // turning into a wall is still your choice
            return;
        }
        seq++;
        // The step is added to pending before it is sent, so a reply that confirms it finds it
        // there.
        pending.Add((seq, pressed));
        main.Session.Send(new MoveRequest(seq, pressed, run));
        // The local step starts at once without waiting for the server; Reconcile corrects it
        // later if needed.
        me.StepTo(target, run ? RunStepSeconds : WalkStepSeconds);
        // The running step sound is louder than a walking one and pitched a little higher.
        world.Sounds.Here(run
            ? new Noise("step", 0.35f, 1.08f, 1.08f)
            : new Noise("step", 0.22f, 1, 1)); // yours, here: no falloff
    }

    /// <summary>
    /// When several keys are held, the first in this order wins, so up plus right gives North and
    /// there are no diagonal steps.
    /// </summary>
    static Direction? PressedDirection()
    {
        if (Input.IsActionPressed("move_up")) return Direction.North;
        if (Input.IsActionPressed("move_down")) return Direction.South;
        if (Input.IsActionPressed("move_left")) return Direction.West;
        if (Input.IsActionPressed("move_right")) return Direction.East;
        return null;
    }

    void Reconcile(PlayerPosition answer)
    {
        StepsAnswered++;
        // For example, with pending steps 5, 6 and 7 and LastSeq 6, only step 7 is left. If the
        // server puts the player at (10,4) and step 7 was East, the expected tile is (11,4), as
        // long as it is walkable.
        pending.RemoveAll(s => s.Seq <= answer.LastSeq);
        // Start from the server position and replay the steps it hasn't answered yet: taken
        // against the CURRENT map, so a wall added since the reply still blocks. A step that
        // became illegal is skipped.
        ServerTile = new Vector2I(answer.X, answer.Y);
        Vector2I expected = ServerTile;
        foreach ((_, Direction dir) in pending)
        {
            (int dx, int dy) = Codes.Delta(dir);
            Vector2I next = expected + new Vector2I(dx, dy);
            if (world.Map.IsWalkable(next.X, next.Y)) expected = next;
        }
        // The player is snapped only on a mismatch, so a correct prediction keeps moving smoothly.
        if (expected != world.Player.Tile) world.Player.SnapTo(expected);
    }

    /// <summary>
    /// Cases that return are handled here only. Cases that break, and messages with no case, also
    /// go to world.Handle.
    /// </summary>
    public void OnWorldMessage(IMessage message)
    {
        switch (message)
        {
            case PlayerPosition pos: Reconcile(pos); return;
            // Damage and health reports for other entities fall through to the view.
            case EntityDamaged d when d.EntityId == enter.PlayerId:
                ShowHealth(d.Health, d.MaxHealth); break;
            case EntityHealth h when h.EntityId == enter.PlayerId:
                ShowHealth(h.Health, h.MaxHealth); break;
            case PlayerDied d:
                KilledBy = d.KilledBy;
                ShowHealth(0, MaxHealth);
                death.ShowDeath(d.KilledBy);
                break;
            case PlayerRespawned r:
                KilledBy = null;
                // Unconfirmed steps from before death are dropped so they can't be replayed from
                // the respawn tile.
                pending.Clear();
                ServerTile = new Vector2I(r.X, r.Y);
                // The old maximum is kept, because the respawn message brings only the current
                // health.
                ShowHealth(r.Health, MaxHealth);
                death.Hide();
                Notice("You're back at the start, with half your health.", "HudGoodLabel");
                break;
            case InventoryContents inv:
                InventorySeen = true;
                pack.Set(inv); ShowPack();
                return;
            case EquipmentContents worn:
                pack.Set(worn); ShowPack();
                return;
            case PlayerHunger hunger:
                ShowHunger(hunger.Percent);
                return;
            case PlayerSkill skill:
                ShowSkill(skill);
                return;
            case EntityLight light when light.EntityId == enter.PlayerId:
                // The torch state is passed to pack.Use and to the pack window, so the pack is
                // redrawn.
                torchLit = light.Lit; ShowPack();
                break;
            case WorldClock clock:
                DayNight.MillisIntoDay = clock.MillisIntoDay;
                return;
            case ChatMessage said:
                // A speech bubble appears only if Received returns true and the channel is not
                // System; the log is redrawn in every case.
                if (chat.Received(said.SenderName, said.Text, said.Channel)
                    && said.Channel != ChatChannel.System) // the server speaks it, nobody in view
                {
                    world.Say(said.SenderId, Chat.Bubble(said.Text),
                        global: said.Channel == ChatChannel.Global);
                }
                chatPanel.ShowLog(chat);
                return;
            case PlayerTally mine:
                tally.SetTally(mine);
                return;
            case Ranking places:
                RankingSeen = true;
                tally.SetRanking(places);
                return;
        }
        world.Handle(message); // the rest also goes to the view
    }

    /// <summary>
    /// Losing the connection returns to the login screen with the reason shown.
    /// </summary>
    public void OnDisconnected(string reason) => main.ShowLogin(reason);
}
