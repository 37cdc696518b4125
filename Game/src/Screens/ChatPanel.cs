using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Rules;
using Godot;

namespace AdventureMMO.Screens;

// The latest chat lines, each shown for a while and then faded out. While typing, every
// shown line stays fully visible.
public partial class ChatPanel : VBoxContainer
{
    [Signal] public delegate void SaidEventHandler(string text);

    private const int Shown = 6;
    private const float ShowSeconds = 10f;
    private const float FadeSeconds = 2f;

    private VBoxContainer lines;
    private Control typing;
    private LineEdit edit;

    public bool Typing => typing.Visible;

    // By line id, so a later log recognises the lines already shown instead of adding them again.
    private readonly Dictionary<long, Label> shown = new();
    // When each line appeared, in seconds.
    private readonly Dictionary<Label, double> cameAt = new();

    public override void _Ready()
    {
        lines = GetNode<VBoxContainer>("%Lines");
        typing = GetNode<Control>("%Typing");
        edit = GetNode<LineEdit>("%Edit");

        edit.PlaceholderText = Chat.Hint;
        edit.MaxLength = ChatRules.MaxChars;
        edit.TextSubmitted += text =>
        {
            Close();
            EmitSignal(SignalName.Said, text);
        };
        edit.GuiInput += input =>
        {
            if (input.IsActionPressed("ui_cancel"))
            {
                Close();
                // The event is marked as handled so Esc goes no further than closing the edit.
                edit.AcceptEvent();
            }
        };
        // Losing focus mid-line abandons what was being typed.
        edit.FocusExited += () =>
        {
            // Close hides the edit before releasing focus, so the FocusExited this causes finds
            // Typing false and does not close again.
            if (Typing)
                Close();
        };
    }

    // Opens the edit with the given text already in it and the caret at its end.
    public void Open(string start = "")
    {
        typing.Visible = true;
        edit.Text = start;
        edit.CaretColumn = start.Length;
        edit.GrabFocus();
        edit.Edit();
        foreach (var line in shown.Values)
        {
            // The running fade is stopped before the line is made opaque again, otherwise the
            // tween would keep lowering alpha.
            FadeTween(line)?.Kill();
            line.Modulate = Colors.White;
        }
    }

    public void Close()
    {
        typing.Visible = false;
        edit.Text = "";
        if (edit.HasFocus())
            edit.ReleaseFocus();
        // Every line fades again from its own age, so lines that were held visible while typing
        // don't get a fresh full display time.
        foreach (var line in shown.Values)
            Fade(line);
    }

    public void ShowLog(Chat chat)
    {
        var latest = chat.Latest(Shown);

        var keep = latest.Select(l => l.Id).ToHashSet();
        // The ids are copied with ToList because the dictionary is changed inside the loop.
        foreach (var id in shown.Keys.Where(id => !keep.Contains(id)).ToList())
        {
            // The timestamp is keyed by the label, so it is removed while the label is still
            // reachable through shown.
            cameAt.Remove(shown[id]);
            shown[id].QueueFree();
            shown.Remove(id);
        }

        foreach (var item in latest.Where(l => !shown.ContainsKey(l.Id)))
        {
            var label = new Label
            {
                Text = item.Text,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = MouseFilterEnum.Ignore,
                ThemeTypeVariation = item.Kind switch
                {
                    Chat.Kind.Global => "ChatGlobalLabel",
                    Chat.Kind.Note => "ChatNoteLabel",
                    _ => "ChatLocalLabel",
                }
            };
            lines.AddChild(label);
            shown[item.Id] = label;
            cameAt[label] = Time.GetTicksMsec() / 1000.0;
            // While typing, new lines stay fully visible. Close fades them later.
            if (!Typing)
                Fade(label);
        }
    }

    // Submits the current text as if Enter had been pressed in the edit.
    public void Submit() =>
        edit.EmitSignal(LineEdit.SignalName.TextSubmitted, edit.Text);

    // The texts of the lines currently shown.
    public IEnumerable<string> ShownLines => shown.Values.Select(l => l.Text);

    private void Fade(Label line)
    {
        // Fade works out alpha and timing from the line's age. For example, at 4 s old the alpha
        // is 1, the fade waits 6 s and then lasts 2 s. At 11 s old the alpha is 0.5, the fade
        // starts at once and lasts 1 s. At 12 s or more the line is hidden and no tween is made.
        var age = (float)(Time.GetTicksMsec() / 1000.0 - cameAt[line]);
        // A line that has been up for a while already has part of its time used.
        var alpha = Mathf.Clamp(1f - (age - ShowSeconds) / FadeSeconds, 0f, 1f);
        line.Modulate = new Color(1, 1, 1, alpha);
        if (alpha <= 0f)
            return;

        var tween = line.CreateTween();
        // The tween is kept on the label so Open can stop it.
        line.SetMeta("fade", tween);
        tween.TweenProperty(line, "modulate:a", 0f, FadeSeconds * alpha)
            .SetDelay(Mathf.Max(0f, ShowSeconds - age));
    }

    private static Tween FadeTween(Label line) =>
        line.HasMeta("fade") ? line.GetMeta("fade").As<Tween>() : null;
}
