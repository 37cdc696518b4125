// Part of the stand-in for the Godot engine (see Core.cs): the node classes. With no renderer,
// audio or physics, their members keep the values set on them; sounds end after their length.
namespace Godot;

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName
    {
    }

    internal CanvasItem() { }

    public enum TextureFilterEnum : long
    {
        Nearest = 1,
    }

    public int LightMask { get; set; } = 1;
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public TextureFilterEnum TextureFilter { get; set; }
    public bool UseParentMaterial { get; set; }
    public bool Visible { get; set; } = true;
    public bool YSortEnabled { get; set; }
    public int ZIndex { get; set; }

    public Rect2 GetViewportRect()
    {
        var size = GetViewport().Size;
        return new Rect2(0, 0, size.X, size.Y);
    }

    public void Hide() => Visible = false;

    public void Show() => Visible = true;

    /// <summary>
    /// Every CanvasItem ancestor is checked here, even past a parent that is not a CanvasItem, such
    /// as a plain Node; Godot stops inheriting visibility at the first parent that is not a
    /// CanvasItem.
    /// </summary>
    public bool IsVisibleInTree()
    {
        for (Node? node = this; node != null; node = node.Parent)
            if (node is CanvasItem { Visible: false })
                return false;
        return InTree;
    }
}

public partial class Node2D : CanvasItem
{
    public Node2D() { }

    public new class SignalName : CanvasItem.SignalName
    {
    }

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>Position through the Node2D parents (the stand-in knows no rotation).</summary>
    public Vector2 GlobalPosition
    {
        get => Parent is Node2D parent ? parent.GlobalPosition + Times(parent.GlobalScale, Position) : Position;
        set => Position = Parent is Node2D parent ? (value - parent.GlobalPosition) / parent.GlobalScale : value;
    }

    private Vector2 GlobalScale => Parent is Node2D parent ? Times(parent.GlobalScale, Scale) : Scale;

    private static Vector2 Times(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
}

public partial class AnimatedSprite2D : Node2D
{
    private bool playing;

    public AnimatedSprite2D() { }

    public StringName Animation { get; set; } = "default";
    public string Autoplay { get; set; } = "";
    public bool Centered { get; set; } = true;
    public bool FlipH { get; set; }
    public int Frame { get; set; }
    public Vector2 Offset { get; set; }
    public float SpeedScale { get; set; } = 1f;
    public SpriteFrames SpriteFrames { get; set; } = null!;

    public bool IsPlaying() => playing;

    public void Pause() => playing = false;

    /// <summary>
    /// customSpeed and fromEnd are ignored here and Frame is left as it was; Godot scales the speed
    /// by customSpeed, can start from the last frame, and starts a newly chosen animation at frame
    /// 0.
    /// </summary>
    public void Play(StringName name = null!, float customSpeed = 1f, bool fromEnd = false)
    {
        if (name != null && name != "")
            Animation = name;
        playing = true;
    }

    internal override void EnteredTree()
    {
        if (Autoplay.Length > 0 && !playing)
            Play(Autoplay);
    }
}

public partial class Sprite2D : Node2D
{
    public Sprite2D() { }

    public bool FlipH { get; set; }
    public Texture2D Texture { get; set; } = null!;
}

public partial class Camera2D : Node2D
{
    public Camera2D() { }

    public int LimitBottom { get; set; } = 10000000;
    public int LimitRight { get; set; } = 10000000;
    public Vector2 Zoom { get; set; } = Vector2.One;

    public void MakeCurrent() => GetViewport().Camera = this;
}

public partial class AudioListener2D : Node2D
{
    public AudioListener2D() { }

    /// <summary>
    /// Does nothing here; in Godot this makes it the listener that 2D sounds are heard from.
    /// </summary>
    public void MakeCurrent() { }
}

public partial class CanvasLayer : Node
{
    public CanvasLayer() { }
}

public partial class CanvasModulate : Node2D
{
    public CanvasModulate() { }

    public Color Color { get; set; } = Colors.White;
}

public partial class CollisionObject2D : Node2D
{
    internal CollisionObject2D() { }

    public bool InputPickable { get; set; } = true;

    public event Action? MouseEntered;
    public event Action? MouseExited;
}

public partial class Area2D : CollisionObject2D
{
    public Area2D() { }
}

public partial class CollisionShape2D : Node2D
{
    public CollisionShape2D() { }

    public Shape2D Shape { get; set; } = null!;
}

public partial class Light2D : Node2D
{
    internal Light2D() { }

    public Color Color { get; set; } = Colors.White;
    public bool Enabled { get; set; } = true;
    public float Energy { get; set; } = 1f;
}

public partial class PointLight2D : Light2D
{
    public PointLight2D() { }

    public Texture2D Texture { get; set; } = null!;
    public float TextureScale { get; set; } = 1f;
}

public partial class Line2D : Node2D
{
    public Line2D() { }

    public bool Closed { get; set; }
    public Color DefaultColor { get; set; } = Colors.White;
    public Vector2[] Points { get; set; } = [];
    public float Width { get; set; } = 10f;
}

public partial class RemoteTransform2D : Node2D
{
    public RemoteTransform2D() { }

    public NodePath RemotePath { get; set; } = new();
    public bool UpdatePosition { get; set; } = true;
    public bool UpdateRotation { get; set; } = true;
    public bool UpdateScale { get; set; } = true;
}

public partial class AudioStreamPlayer : Node
{
    private double played;

    public AudioStreamPlayer() { }

    public event Action? Finished;

    public float PitchScale { get; set; } = 1f;
    public bool Playing { get; set; }
    public AudioStream Stream { get; set; } = null!;
    public float VolumeLinear { get; set; } = 1f;

    public void Play(float fromPosition = 0f)
    {
        played = fromPosition;
        Playing = Stream != null;
    }

    public void Stop() => Playing = false;

    /// <summary>Nothing is heard, but a sound lasts its length and then says it has finished.</summary>
    internal override void EngineProcess(double delta)
    {
        if (AudioStream.Ends(Stream, Playing, ref played, delta * PitchScale))
        {
            Playing = false;
            Engine.Emit(Finished);
        }
    }
}

public partial class AudioStreamPlayer2D : Node2D
{
    private double played;
    private bool playing;

    public AudioStreamPlayer2D() { }

    public event Action? Finished;

    public float Attenuation { get; set; } = 1f;
    public bool Autoplay { get; set; }
    public float MaxDistance { get; set; } = 2000f;
    public float PitchScale { get; set; } = 1f;
    public AudioStream Stream { get; set; } = null!;
    public float VolumeLinear { get; set; } = 1f;

    public void Play(float fromPosition = 0f)
    {
        played = fromPosition;
        playing = Stream != null;
    }

    public void Stop() => playing = false;

    internal override void EnteredTree()
    {
        if (Autoplay)
            Play();
    }

    internal override void EngineProcess(double delta)
    {
        if (AudioStream.Ends(Stream, playing, ref played, delta * PitchScale))
        {
            playing = false;
            Engine.Emit(Finished);
        }
    }
}

public partial class TileMapLayer : Node2D
{
    private readonly Dictionary<Vector2I, (int Source, Vector2I Atlas, int Alternative)> cells = new();

    public TileMapLayer() { }

    public TileSet TileSet { get; set; } = null!;

    public void EraseCell(Vector2I coords) => cells.Remove(coords);

    public TileData GetCellTileData(Vector2I coords) =>
        (cells.TryGetValue(coords, out var cell) && TileSet?.Sources.GetValueOrDefault(cell.Source) is TileSetAtlasSource atlas
            ? atlas.GetTileData(cell.Atlas, cell.Alternative)
            : null)!;

    public Godot.Collections.Array<Vector2I> GetUsedCells() => new(cells.Keys);

    /// <summary>
    /// Does nothing here, whereas Godot makes the layer run its runtime tile data update again.
    /// </summary>
    public void NotifyRuntimeTileDataUpdate() { }

    /// <summary>
    /// Only a negative source or atlas coordinate erases here; Godot also erases when
    /// alternativeTile is -1, which this stub stores as a cell.
    /// </summary>
    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        var atlas = atlasCoords ?? new Vector2I(-1, -1);
        if (sourceId < 0 || atlas.X < 0 || atlas.Y < 0)
            cells.Remove(coords);
        else
            cells[coords] = (sourceId, atlas, alternativeTile);
    }

    public virtual bool _UseTileDataRuntimeUpdate(Vector2I coords) => false;

    public virtual void _TileDataRuntimeUpdate(Vector2I coords, TileData tileData) { }
}

public partial class Control : CanvasItem
{
    public new class SignalName : CanvasItem.SignalName
    {
    }

    private Vector2 size;

    public Control() { }

    public enum MouseFilterEnum : long
    {
        Ignore = 2,
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event Action? FocusExited;
    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? Resized;

    public Vector2 CustomMinimumSize { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public float OffsetBottom { get; set; }
    public float OffsetTop { get; set; }
    public Vector2 Position { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";

    /// <summary>Never smaller than the minimum size; a change is reported as Resized.</summary>
    public Vector2 Size
    {
        get => size;
        set
        {
            var min = GetCombinedMinimumSize();
            var next = new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
            if (next.Equals(size))
                return;
            size = next;
            Engine.Emit(Resized);
        }
    }

    public void AcceptEvent() => GetViewport().SetInputAsHandled();

    /// <summary>
    /// Only CustomMinimumSize here; Godot also takes the control's own minimum size, such as a
    /// label's text or a container's children, and uses the larger of the two on each axis.
    /// </summary>
    public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;

    public void GrabFocus() => GetViewport().Focus(this);

    public bool HasFocus() => GetViewport().HasFocus(this);

    public void ReleaseFocus()
    {
        if (HasFocus())
            GetViewport().Focus(null);
    }

    public void ResetSize() => Size = GetCombinedMinimumSize();

    public virtual void _GuiInput(InputEvent @event) { }

    internal void LostFocus() => Engine.Emit(FocusExited);
}

public partial class ColorRect : Control
{
    public ColorRect() { }

    public new class SignalName : Control.SignalName
    {
    }
}

public partial class ReferenceRect : Control
{
    public ReferenceRect() { }
}

public partial class Label : Control
{
    public Label() { }

    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public string Text { get; set; } = "";
}

public partial class LineEdit : Control
{
    public LineEdit() { }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public delegate void TextSubmittedEventHandler(string newText);

    public event TextSubmittedEventHandler? TextSubmitted;

    public int CaretColumn { get; set; }
    public bool Editable { get; set; } = true;
    public int MaxLength { get; set; }
    public string PlaceholderText { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// Does nothing here; Godot puts the LineEdit into edit mode.
    /// </summary>
    public void Edit() { }
}

public partial class BaseButton : Control
{
    public BaseButton() { }

    public event Action? Pressed;

    public bool Disabled { get; set; }
}

public partial class Button : BaseButton
{
    public Button() { }

    public string Text { get; set; } = "";
}

public partial class LinkButton : BaseButton
{
    public LinkButton() { }
}

public partial class Range : Control
{
    public Range() { }

    public double Value { get; set; }
}

public partial class ProgressBar : Range
{
    public ProgressBar() { }
}

public partial class Container : Control
{
    public new class SignalName : Control.SignalName
    {
    }

    public Container() { }
}

public partial class BoxContainer : Container
{
    public new class SignalName : Container.SignalName
    {
    }

    public BoxContainer() { }
}

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer() { }

    public new class SignalName : BoxContainer.SignalName
    {
    }
}

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() { }

    public new class SignalName : BoxContainer.SignalName
    {
    }
}

public partial class CenterContainer : Container
{
    public CenterContainer() { }
}

public partial class PanelContainer : Container
{
    public PanelContainer() { }

    public new class SignalName : Container.SignalName
    {
    }
}

public partial class ScrollContainer : Container
{
    public ScrollContainer() { }
}
