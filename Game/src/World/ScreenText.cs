using Godot;

namespace AdventureMMO.World;

/// <summary>
/// Text drawn at a point in the world and read at a fixed size on the screen.
///
/// Its scale is set from the camera each frame to the inverse of the zoom, so the text
/// keeps the same size on screen however far the camera is zoomed in or out.
/// </summary>
public partial class ScreenText : Node2D
{
    /// <summary>The label to configure and move.</summary>
    public Label Label => GetNode<Label>("Label");

    /// <summary>
    /// Runs every frame, so the scale follows zoom changes and camera switches at once.
    /// </summary>
    public override void _Process(double delta)
    {
        Camera2D camera = GetViewport().GetCamera2D();
        // Without a camera the last scale is kept. At a zoom of 2, for example, the scale becomes
        // 0.5.
        if (camera != null) Scale = Vector2.One / camera.Zoom;
    }
}
