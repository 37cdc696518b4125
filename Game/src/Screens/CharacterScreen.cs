using AdventureMMO.Net;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.Screens;

// Name your character, reach the world.
public partial class CharacterScreen : Control, ISessionListener
{
    private Main main;
    private string initialMessage = "";

    private LineEdit characterName;
    private Button createButton;
    private LinkButton logout;
    private Label status;

    // Main calls this before AddChild, while the nodes are not there yet, so the message is
    // kept and _Ready puts it on screen.
    public void Setup(Main main, string message)
    {
        this.main = main;
        initialMessage = message;
    }

    public override void _Ready()
    {
        characterName = GetNode<LineEdit>("%CharacterName");
        createButton = GetNode<Button>("%CreateButton");
        logout = GetNode<LinkButton>("%Logout");
        status = GetNode<Label>("%Status");

        createButton.Pressed += Submit;
        // Enter in the field takes the same checked path as the button.
        characterName.TextSubmitted += _ => Submit();
        logout.Pressed += () => main.Session.Logout();

        status.Text = initialMessage;
        characterName.GrabFocus();
    }

    // Submits a given name as if it had been typed.
    public void Submit(string name)
    {
        // The name goes into the field first, so the local check and the busy lock apply to it as
        // they do to a typed name.
        characterName.Text = name;
        Submit();
    }

    private void Submit()
    {
        // A request is already in flight, so a second press or Enter is ignored rather than sent
        // twice.
        if (main.Session.IsBusy)
            return;
        // Catch names the server would refuse before waiting for it to say so.
        var problem = CharacterRules.Problem(characterName.Text, main.Session.Email);
        if (problem != null)
        {
            ShowError(problem);
            return;
        }
        // Locks the form before sending. Only a refusal unlocks it; entering the world or
        // disconnecting replaces this screen instead.
        SetBusy(true);
        main.Session.CreateCharacter(characterName.Text);
    }

    public void OnStatus(string text)
    {
        status.Text = text;
        // A plain status replaces any error styling left by an earlier refusal.
        status.ThemeTypeVariation = "";
    }

    public void OnCharacterRefused(string reason)
    {
        SetBusy(false);
        ShowError(reason);
        // Focus returns to the field so the player can correct the name straight away.
        characterName.GrabFocus();
    }

    public void OnEnterWorld(EnterWorld enter) => main.ShowWorld(enter, true);
    public void OnLoginFailed(string reason) => main.ShowLogin(reason);
    public void OnDisconnected(string reason) => main.ShowLogin(reason);

    private void SetBusy(bool busy)
    {
        createButton.Disabled = busy;
        logout.Disabled = busy;
        characterName.Editable = !busy;
    }

    private void ShowError(string text)
    {
        status.Text = text;
        status.ThemeTypeVariation = "ErrorLabel";
    }
}
