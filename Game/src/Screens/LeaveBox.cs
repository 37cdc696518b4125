using Godot;

namespace AdventureMMO.Screens;

// Log out or stay. Enter logs out, Escape stays; the logout button is
// disabled once pressed so the signal goes out only once per opening.
public partial class LeaveBox : ColorRect
{
	[Signal] public delegate void LogoutPressedEventHandler();

	private Button logout = null!;

	public override void _Ready()
	{
		logout = GetNode<Button>("%Logout");
		logout.Pressed += LogOut;
		GetNode<Button>("%Stay").Pressed += Hide;
		Hide();
	}

	public void Open()
	{
		// Re-enables the button, because a logout from an earlier opening left it disabled.
		logout.Disabled = false;
		logout.Text = "Log out  (Enter)";
		Show();
		logout.GrabFocus();
	}

	public override void _Input(InputEvent input)
	{
		if (!Visible || input is not InputEventKey { Pressed: true }) return;
		if (input.IsActionPressed("ui_cancel")) Hide();
		else if (input.IsActionPressed("ui_accept")) LogOut();
		// Every key press is swallowed while the box is open, so keys don't reach the game behind
		// it.
		GetViewport().SetInputAsHandled();
	}

	private void LogOut()
	{
		// Guards against the Enter key and the button both firing in the same opening.
		if (logout.Disabled) return;
		logout.Disabled = true;
		logout.Text = "Logging out...";
		EmitSignal(SignalName.LogoutPressed);
	}
}
