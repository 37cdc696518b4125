using Godot;

namespace AdventureMMO.Screens;

/// <summary>Shown on top of the play view when you die. Respawn goes out as a request
/// through the RespawnAsked signal.</summary>
public partial class DeathScreen : ColorRect
{
    [Signal] public delegate void RespawnAskedEventHandler();

    private Button respawn = null!;

    public override void _Ready()
    {
        respawn = GetNode<Button>("%Respawn");
        // Disabled on the first press so a second press does not ask again.
        respawn.Pressed += () =>
        {
            respawn.Disabled = true;
            respawn.Text = "Coming back...";
            EmitSignal(SignalName.RespawnAsked);
        };
        Hide();
    }

    public void ShowDeath(string killedBy)
    {
        // Hunger gets its own wording; any other cause is put into the sentence as given.
        GetNode<Label>("%Reason").Text = killedBy == "hunger"
            ? "You starved"
            : "Killed by a " + killedBy;
        // The button stays disabled after a press, so it is re-enabled here on each death.
        respawn.Disabled = false;
        respawn.Text = "Respawn  (Enter)";
        Show();
        // Focused so Enter presses the button.
        respawn.GrabFocus();
    }
}
