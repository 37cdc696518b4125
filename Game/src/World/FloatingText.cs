/*
 * Builds a coloured label from a scene; once in the tree, it drifts up 30 pixels while fading out
 * over Seconds, then frees itself.
 */
using Godot;

namespace AdventureMMO.World;

public partial class FloatingText : ScreenText
{
    public const float Seconds = 1.0f;

    public static FloatingText Make(string text, Color color)
    {
        var node = GD.Load<PackedScene>("res://scenes/FloatingText.tscn").Instantiate<FloatingText>();
        node.Label.Text = text;
        node.Label.Modulate = color;
        return node;
    }

    public override void _Ready()
    {
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(Label, "position:y", Label.Position.Y - 30, Seconds);
        tween.TweenProperty(Label, "modulate:a", 0.0f, Seconds);
        // Chain waits for both parallel tweens to finish before the free.
        tween.Chain().TweenCallback(Callable.From(QueueFree));
    }
}
