using AdventureMMO.World;
using Godot;

namespace AdventureMMO.Screens;

// One slot of a shown container: a swatch of art with a number under it,
// filled by `ShowItem`. Empty slots show `EmptyName`. The `active` frame
// marks the slot the screen is working with right now.
public partial class ItemSlot : PanelContainer
{
    // Sprites are scaled so their longer side fills this many pixels.
    const float IconPixels = 32f;

    [Export] public int Index { get; set; }
    [Export] public string EmptyName { get; set; } = "";

    [Signal] public delegate void ClickedEventHandler(int index, int button);
    [Signal] public delegate void HoveredEventHandler(int index, bool over);

    AnimatedSprite2D icon = null!;
    Label count = null!;
    Label slotName = null!;
    bool over;
    bool active;

    public override void _Ready()
    {
        icon = GetNode<AnimatedSprite2D>("Icon/Sprite");
        count = GetNode<Label>("Count");
        slotName = GetNode<Label>("SlotName");
        slotName.Text = EmptyName;

        MouseEntered += () => SetOver(true);
        MouseExited += () => SetOver(false);
        Restyle();
    }

    // A null `frames` is an empty slot. `known` false shows "?" instead of
    // the empty-slot name.
    public void ShowItem(SpriteFrames? frames, string animation, int howMany, bool known = true)
    {
        icon.Visible = frames != null;
        if (frames != null)
        {
            // Restarts the animation only when the art or animation changes, so refreshing the
            // same item doesn't snap it back to frame zero.
            if (icon.SpriteFrames != frames || icon.Animation != animation)
            {
                icon.SpriteFrames = frames;
                icon.Play(animation);
            }

            Vector2 size = Art.FrameSize(frames, animation);
            // Divides by the longer side so the icon keeps its aspect ratio; a 16x8 frame gets
            // scale 2 and becomes 32x16. The floor of 1 keeps a zero-size frame from dividing by
            // zero.
            icon.Scale = Vector2.One * (IconPixels / Mathf.Max(1f, Mathf.Max(size.X, size.Y)));
        }
        // A count of one or less shows nothing, so only real stacks get a number.
        count.Text = howMany > 1 ? howMany.ToString() : "";
        slotName.Text = frames == null ? (known ? EmptyName : "?") : "";
    }

    // Switches the active frame on or off.
    public void SetActive(bool working)
    {
        // Skips the restyle when nothing changed.
        if (active == working) return;
        active = working;
        Restyle();
    }

    void SetOver(bool now)
    {
        over = now;
        Restyle();
        EmitSignal(SignalName.Hovered, Index, now);
    }

    void Restyle()
    {
        // Active and hover are independent, so all four combinations need their own theme
        // variation.
        ThemeTypeVariation = (active, over) switch
        {
            (true, true) => "SlotPanelActiveHover",
            (true, false) => "SlotPanelActive",
            (false, true) => "SlotPanelHover",
            _ => "SlotPanel",
        };
    }

    public override void _GuiInput(InputEvent input)
    {
        if (input is not InputEventMouseButton press || !press.Pressed) return;
        if (press.ButtonIndex != MouseButton.Left && press.ButtonIndex != MouseButton.Right) return;
        EmitSignal(SignalName.Clicked, Index, (int)press.ButtonIndex);
        // Consumes the click so controls underneath don't also react to it.
        AcceptEvent();
    }
}
