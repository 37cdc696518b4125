using AdventureMMO.Net;
using AdventureMMO.Protocol;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.Screens;

/// <summary>The login screen. This screen's own job is the forms and the links; the
/// login request and its result belong to the session.</summary>
public partial class LoginScreen : Control, ISessionListener
{
    private string initialMessage = "";
    private Main? main;
    private LineEdit email = null!;
    private LineEdit password = null!;
    private Button loginButton = null!;
    private Button downloadButton = null!;
    private Label status = null!;

    private bool outdated;

    // What the status line says.
    public string StatusText => status.Text;

    /// <summary>`message` is shown on the status line once the screen is ready.</summary>
    public void Setup(Main main, string message)
    {
        this.main = main;
        initialMessage = message;
    }

    public override void _Ready()
    {
        email = GetNode<LineEdit>("%Email");
        password = GetNode<LineEdit>("%Password");
        loginButton = GetNode<Button>("%LoginButton");
        downloadButton = GetNode<Button>("%DownloadButton");
        status = GetNode<Label>("%Status");

        loginButton.Pressed += Submit;
        email.TextSubmitted += _ => password.GrabFocus();
        password.TextSubmitted += _ => Submit();
        downloadButton.Pressed += () => OpenWebsite("/download");
        GetNode<LinkButton>("%Register").Pressed += () => OpenWebsite("/register");
        GetNode<LinkButton>("%Forgot").Pressed += () => OpenWebsite("/forgot");

        // Reads main at _Ready, so Setup must be called before the screen enters the tree.
        GetNode<Label>("%ServerInfo").Text =
            $"Server: {main!.Session.ServerAddress}    Version {main.Version}";

        // An empty message still goes through ShowError, so the status line starts in the error
        // look with no text.
        ShowError(initialMessage);
        email.GrabFocus();
    }

    /// <summary>Fill the forms and press Login, as a person would.</summary>
    public void LogIn(string address, string secret)
    {
        email.Text = address;
        password.Text = secret;
        Submit();
    }

    private void Submit()
    {
        // A login already in flight wins; a second Enter or click is dropped rather than queued,
        // so the session never sees two requests at once.
        if (main!.Session.IsBusy) return;

        switch (LoginForm.Submit(email.Text, password.Text))
        {
            case LoginForm.Invalid bad:
                ShowError(bad.Message);
                (bad.Retry == LoginForm.Field.Email ? email : password).GrabFocus();
                break;

            case LoginForm.Valid good:
                // The form may normalise the address, so the box shows exactly what was sent to
                // the session.
                email.Text = good.Email;
                SetBusy(true);
                main.Session.Login(good.Email, good.Password);
                break;
        }
    }

    private void OpenWebsite(string path)
    {
        string url = main!.Config.Website + path;
        // When no browser can be opened, the full address is shown so the player can type it in.
        if (OS.ShellOpen(url) != Error.Ok)
            ShowError($"Open {url} in your browser");
    }

    // ----- The session, to a screen that is listening when logging in -----

    public void OnStatus(string text) => Show(text, "");

    public void OnLoggedIn(string email) => OnStatus("Entering the world...");

    public void OnCharacterNeeded() => main!.ShowCharacter("Name your character to start playing.");

    public void OnEnterWorld(EnterWorld enter) => main!.ShowWorld(enter, false);

    public void OnLoginFailed(string reason)
    {
        SetBusy(false);
        ShowError(reason);
        // After a refused login the password is cleared and focused, while the email is kept for
        // the next try.
        password.Text = "";
        password.GrabFocus();
    }

    public void OnDisconnected(string reason)
    {
        // Only the form is released; the password is kept since the server never judged it.
        SetBusy(false);
        ShowError(reason);
    }

    public void OnClientOutdated()
    {
        outdated = true;
        SetBusy(false);
        // Only a client this project distributed can be told where to fetch itself FROM.
        downloadButton.Visible = main!.Config.Distribution == Distribution.Direct;
        Show(main.Config.OutdatedText, "SuccessLabel");
    }

    private void SetBusy(bool busy)
    {
        // Once the session has reported the client outdated, Login stays disabled even after a
        // busy spell ends, so only a newer client can try again.
        loginButton.Disabled = busy || outdated;
        email.Editable = !busy;
        password.Editable = !busy;
    }

    private void ShowError(string text) => Show(text, "ErrorLabel");

    private void Show(string text, string look)
    {
        status.Text = text;
        // The look names a theme type variation; an empty string falls back to the plain Label
        // look.
        status.ThemeTypeVariation = look;
    }
}
