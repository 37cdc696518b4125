// Part of the stand-in for the Godot engine (see Core.cs): the scene tree, its frame, and tweens.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Godot;

public partial class Node : GodotObject
{
    public const long NotificationWMCloseRequest = 1006;

    private static int lastId;
    private StringName name = "";
    private readonly List<Node> children = new();
    private readonly HashSet<string> groups = new();
    private Node? parent;
    private bool ready;
    private bool processing = true;
    internal bool InTree;

    public Node() { }

    public new class SignalName : GodotObject.SignalName
    {
    }

    public enum InternalMode : long
    {
        Disabled = 0,
    }

    public event Action? TreeExiting;

    public StringName Name
    {
        get => name;
        set => name = parent == null ? value : parent.FreeName(value, this);
    }

    public Node Owner { get; set; } = null!;

    public virtual void _Ready() { }

    public virtual void _Process(double delta) { }

    public virtual void _ExitTree() { }

    public virtual void _Input(InputEvent @event) { }

    public virtual void _UnhandledInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node.parent != null)
        {
            Engine.PrintError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.parent.Name}'.");
            return;
        }
        node.name = FreeName(node.name, node);
        node.parent = this;
        children.Add(node);
        if (InTree)
        {
            node.Enter();
            node.MakeReady();
        }
    }

    public void AddSibling(Node sibling, bool forceReadableName = false)
    {
        parent!.AddChild(sibling, forceReadableName);
        parent.MoveChild(sibling, GetIndex() + 1);
    }

    public void AddToGroup(StringName group, bool persistent = false) => groups.Add(group);

    internal bool IsInGroup(string group) => groups.Contains(group);

    public Tween CreateTween() => SceneTree.Current.AddTween(new Tween { Bound = this });

    public int GetChildCount(bool includeInternal = false) => children.Count;

    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(children);

    public int GetIndex(bool includeInternal = false) => parent?.children.IndexOf(this) ?? -1;

    public void MoveChild(Node childNode, int toIndex)
    {
        if (toIndex < 0)
            toIndex += children.Count;
        children.Remove(childNode);
        children.Insert(Math.Clamp(toIndex, 0, children.Count), childNode);
    }

    public Node GetNode(NodePath path) => GetNode<Node>(path);

    /// <summary>Scenes aren't in this repository, so where no node stands at the path, one of the
    /// asked type is made there, with plain Nodes between.</summary>
    public T GetNode<T>(NodePath path) where T : class
    {
        if (Find(path) is { } found)
            return (T)(object)found;
        var names = path.Names;
        if (names[0].Length == 0 || names.Contains("..") || names.Contains(".") || typeof(T).IsAbstract || !typeof(Node).IsAssignableFrom(typeof(T)))
            throw new InvalidOperationException($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        var at = this;
        for (var i = 0; i < names.Length; i++)
        {
            var name = names[i].TrimStart('%');
            var next = i == 0 && names[0].StartsWith('%') ? at.Unique(name) : at.Child(name);
            if (next == null)
            {
                next = i == names.Length - 1 ? (Node)Activator.CreateInstance(typeof(T), nonPublic: true)! : new Node();
                next.name = name;
                next.Owner = Owner ?? this;
                at.AddChild(next);
            }
            at = next;
        }
        return (T)(object)at;
    }

    public Node GetNodeOrNull(NodePath path) => Find(path)!;

    public T GetNodeOrNull<T>(NodePath path) where T : class => (Find(path) as T)!;

    public bool HasNode(NodePath path) => Find(path) != null;

    public NodePath GetPath() => parent == null ? (InTree ? "/" + Name : "") : parent.GetPath() + "/" + Name;

    public SceneTree GetTree() => SceneTree.Current;

    public Viewport GetViewport() => SceneTree.Current.Root;

    public bool IsNodeReady() => ready;

    public void QueueFree()
    {
        if (!SceneTree.Current.Doomed.Contains(this))
            SceneTree.Current.Doomed.Add(this);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        var global = (this as Node2D)?.GlobalPosition;
        parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (keepGlobalTransform && global is { } position)
            ((Node2D)this).GlobalPosition = position;
    }

    public void SetProcess(bool enable) => processing = enable;

    internal Node? Parent => parent;

    internal void RemoveChild(Node child)
    {
        if (child.InTree)
            child.Exit();
        children.Remove(child);
        child.parent = null;
    }

    /// <summary>This node and all below it, parents before their children.</summary>
    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var child in children.ToList())
            foreach (var node in child.Subtree())
                yield return node;
    }

    internal void Process(double delta)
    {
        if (processing && InTree && !Freed)
            Engine.Guard(() => _Process(delta));
    }

    /// <summary>Called every frame for what the engine itself runs in a node (sounds that end).</summary>
    internal virtual void EngineProcess(double delta) { }

    /// <summary>Called as the node enters the tree.</summary>
    internal virtual void EnteredTree() { }

    internal void Free()
    {
        foreach (var node in Subtree())
            node.Freed = true;
    }

    private void Enter()
    {
        InTree = true;
        EnteredTree();
        foreach (var child in children.ToList())
            child.Enter();
    }

    private void MakeReady()
    {
        foreach (var child in children.ToList())
            child.MakeReady();
        if (ready || !InTree)
            return;
        ready = true;
        Engine.Guard(_Ready);
    }

    private void Exit()
    {
        for (var i = children.Count - 1; i >= 0; i--)
            if (i < children.Count)
                children[i].Exit();
        Engine.Guard(_ExitTree);
        Engine.Emit(TreeExiting);
        InTree = false;
    }

    private Node? Find(NodePath path)
    {
        var names = path.Names;
        var root = SceneTree.Current.Root;
        var absolute = names.Length > 1 && names[0].Length == 0; // "/root/..."
        Node? at = !absolute ? this : names[1] == (string)root.Name ? root : null;
        for (var i = absolute ? 2 : 0; i < names.Length && at != null; i++)
        {
            var name = names[i];
            at = name == "" || name == "." ? at : name == ".." ? at.parent
                : name.StartsWith('%') ? at.Unique(name[1..]) : at.Child(name);
        }
        return at;
    }

    private Node? Child(string childName) => children.FirstOrDefault(c => c.name == childName);

    /// <summary>A %Name: the scene's node of that name, looked for among the descendants.</summary>
    private Node? Unique(string uniqueName) => Subtree().Skip(1).FirstOrDefault(n => n.name == uniqueName);

    private StringName FreeName(StringName wanted, Node node)
    {
        string text = wanted;
        var godotType = node.GetType();
        while (godotType.Assembly != typeof(Node).Assembly)
            godotType = godotType.BaseType!;
        if (text.Length == 0 || children.Any(c => c != node && c.name == text))
            text = $"@{(text.Length == 0 ? godotType.Name : text)}@{++lastId}";
        return text;
    }
}

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
    /// <summary>The one tree the stand-in runs.</summary>
    internal static SceneTree Current { get; } = new();

    internal readonly List<Node> Doomed = new();
    private readonly List<Tween> tweens = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Queue<double> frameTimes = new();

    /// <summary>The exit code once Quit was called.</summary>
    internal int? QuitCode;

    public SceneTree() { }

    public Window Root { get; } = new() { Name = "root" };

    public bool AutoAcceptQuit { get; set; } = true;

    internal double Seconds => clock.Elapsed.TotalSeconds;

    internal int FramesPerSecond => frameTimes.Count;

    public Node GetFirstNodeInGroup(StringName group) =>
        Root.Subtree().FirstOrDefault(n => n.IsInGroup(group))!;

    public void Quit(int exitCode = 0) => QuitCode = exitCode;

    internal void Start()
    {
        Root.InTree = true;
        Root.Size = new Vector2I(
            ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).As<int>(),
            ProjectSettings.GetSetting("display/window/size/viewport_height", 648).As<int>());
    }

    /// <summary>What closing the window does: every node hears of it, then the tree quits if
    /// it is to do so on its own.</summary>
    internal void CloseRequested()
    {
        foreach (var node in Root.Subtree())
            Engine.Guard(() => node._Notification((int)Node.NotificationWMCloseRequest));
        if (AutoAcceptQuit)
            Quit();
    }

    /// <summary>One frame: every node's _Process in tree order, then tweens and the engine's own
    /// work, then what was queued for freeing leaves the tree.</summary>
    internal void Iterate(double delta)
    {
        frameTimes.Enqueue(Seconds);
        while (frameTimes.Peek() < Seconds - 1)
            frameTimes.Dequeue();

        var nodes = Root.Subtree().ToList();
        foreach (var node in nodes)
            node.Process(delta);
        foreach (var tween in tweens.ToList())
            if (!tween.Step(delta))
                tweens.Remove(tween);
        foreach (var node in nodes.Where(n => n.InTree))
            node.EngineProcess(delta);
        while (Doomed.Count > 0)
        {
            var node = Doomed[0];
            Doomed.RemoveAt(0);
            if (node.Freed)
                continue;
            node.Parent?.RemoveChild(node);
            node.Free();
        }
    }

    internal Tween AddTween(Tween tween)
    {
        tweens.Add(tween);
        return tween;
    }
}

public partial class Viewport : Node
{
    private Control? focus;

    internal Viewport() { }

    /// <summary>The size of the window's picture, in pixels.</summary>
    internal Vector2I Size { get; set; }

    internal Camera2D? Camera { get; set; }

    public event Action? SizeChanged;

    public bool PhysicsObjectPicking { get; set; }

    public Camera2D GetCamera2D() => (Camera is { InTree: true } ? Camera : null)!;

    /// <summary>
    /// Each call makes a new texture that knows only the viewport's size and holds no picture.
    /// Godot returns the viewport's rendered texture.
    /// </summary>
    public ViewportTexture GetTexture() => new() { Dimensions = Size };

    /// <summary>
    /// The body is empty, so input is not marked handled. In Godot this stops the event from
    /// reaching further nodes.
    /// </summary>
    public void SetInputAsHandled() { }

    /// <summary>Focus moves only when the game moves it: the one that loses it hears so.</summary>
    internal void Focus(Control? control)
    {
        var old = focus;
        focus = control;
        if (old != null && old != control)
            old.LostFocus();
    }

    internal bool HasFocus(Control control) => focus == control;
}

public partial class Window : Viewport
{
    public Window() { }
}

public partial class Tweener : RefCounted
{
    internal Tweener() { }

    internal double Delay;
    internal double Duration;

    /// <summary>Runs the tweener at this many seconds into its step; true once it is done.</summary>
    internal virtual bool Run(double time) => time >= Delay + Duration;
}

public partial class PropertyTweener : Tweener
{
    internal GodotObject Target = null!;
    internal NodePath Property = null!;
    internal object? Final;
    private object? initial;

    public PropertyTweener() { }

    public PropertyTweener SetDelay(double delay)
    {
        Delay = delay;
        return this;
    }

    internal override bool Run(double time)
    {
        if (time < Delay || !GodotObject.IsInstanceValid(Target))
            return time >= Delay + Duration;
        initial ??= Tween.Get(Target, Property);
        var weight = Duration <= 0 ? 1 : Math.Min(1, (time - Delay) / Duration);
        Tween.Set(Target, Property, Tween.Lerp(initial, Final, weight));
        return weight >= 1;
    }
}

public partial class CallbackTweener : Tweener
{
    internal Callable Callback;
    private bool called;

    public CallbackTweener() { }

    internal override bool Run(double time)
    {
        if (time >= Delay && !called)
        {
            called = true;
            Engine.Guard(() => Callback.Delegate?.DynamicInvoke());
        }
        return called;
    }
}

/// <summary>Steps run one after another, the tweeners of a step side by side; it runs with the
/// frame from the next one on, while the node it was made on is there.</summary>
public partial class Tween : RefCounted
{
    private readonly List<List<Tweener>> steps = new();
    private bool defaultParallel;
    private bool parallel;
    private bool killed;
    private int step;
    private double time;
    internal Node? Bound;

    public Tween() { }

    public Tween Chain()
    {
        parallel = false;
        return this;
    }

    public bool IsRunning() => !killed && step < steps.Count;

    public void Kill() => killed = true;

    public Tween SetParallel(bool parallel = true)
    {
        defaultParallel = this.parallel = parallel;
        return this;
    }

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener { Callback = callback });

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener { Target = @object, Property = property, Final = finalVal.Obj, Duration = duration });

    private T Append<T>(T tweener) where T : Tweener
    {
        if (parallel && steps.Count > 0)
            steps[^1].Add(tweener);
        else
            steps.Add(new List<Tweener> { tweener });
        parallel = defaultParallel;
        return tweener;
    }

    /// <summary>One frame; false once the tween is over.</summary>
    internal bool Step(double delta)
    {
        if (Bound is { Freed: true })
            killed = true;
        if (killed || Bound is { InTree: false })
            return !killed;
        time += delta;
        while (step < steps.Count)
        {
            var done = steps[step].Select(t => t.Run(time)).ToList();
            if (done.Contains(false))
                return true;
            time -= steps[step].Max(t => t.Delay + t.Duration);
            step++;
        }
        return false;
    }

    /// <summary>A property by its path: "position" is Position, "modulate:a" its A.</summary>
    internal static object? Get(GodotObject target, NodePath path) =>
        Names(path).Aggregate((object?)target, (owner, name) => Read(owner!, name));

    internal static void Set(GodotObject target, NodePath path, object? value)
    {
        var names = Names(path);
        var owners = new object[names.Length];
        owners[0] = target;
        for (var i = 1; i < names.Length; i++)
            owners[i] = Read(owners[i - 1], names[i - 1])!;
        // From the innermost value out: a struct's field is set on its box, which is then set back.
        for (var i = names.Length - 1; i >= 0; i--)
        {
            var member = Member(owners[i].GetType(), names[i]);
            if (member is PropertyInfo p) p.SetValue(owners[i], Variant.ConvertTo(value, p.PropertyType));
            else if (member is FieldInfo f) f.SetValue(owners[i], Variant.ConvertTo(value, f.FieldType));
            value = owners[i];
        }
    }

    private static string[] Names(NodePath path) => new[] { path.Names[^1] }.Concat(path.SubNames).ToArray();

    private static object? Read(object owner, string name) => Member(owner.GetType(), name) switch
    {
        PropertyInfo p => p.GetValue(owner),
        FieldInfo f => f.GetValue(owner),
        _ => throw new InvalidOperationException($"No property {name} on {owner.GetType().Name}"),
    };

    internal static object? Lerp(object? from, object? to, double weight)
    {
        float W(float a, float b) => a + (b - a) * (float)weight;
        return (from, to) switch
        {
            (Vector2 a, Vector2 b) => new Vector2(W(a.X, b.X), W(a.Y, b.Y)),
            (Color a, Color b) => a.Lerp(b, (float)weight),
            (IConvertible a, IConvertible b) when a is not string => Convert.ToDouble(a, CultureInfo.InvariantCulture)
                + (Convert.ToDouble(b, CultureInfo.InvariantCulture) - Convert.ToDouble(a, CultureInfo.InvariantCulture)) * weight,
            _ => weight >= 1 ? to : from,
        };
    }

    private static MemberInfo? Member(System.Type type, string snake)
    {
        var pascal = Engine.Pascal(snake);
        return (MemberInfo?)type.GetProperty(pascal) ?? type.GetField(pascal);
    }
}

public static class Engine
{
    public static double GetFramesPerSecond() => SceneTree.Current.FramesPerSecond;

    public static bool IsEditorHint() => false;

    /// <summary>An exception out of the game's code is printed, and the frame goes on.</summary>
    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            PrintError((e is TargetInvocationException { InnerException: { } inner } ? inner : e).ToString());
        }
    }

    /// <summary>A signal: each handler is called on its own.</summary>
    internal static void Emit(Delegate? handlers, params object?[] args)
    {
        foreach (var handler in handlers?.GetInvocationList() ?? [])
            Guard(() => handler.DynamicInvoke(args));
    }

    internal static void PrintError(string message) => Console.Error.WriteLine("ERROR: " + message);

    /// <summary>The engine's snake_case names as the C# API spells them: "text_submitted" is TextSubmitted.</summary>
    internal static string Pascal(string snake) =>
        string.Concat(snake.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
}
