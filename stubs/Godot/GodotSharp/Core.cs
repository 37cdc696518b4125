// A stand-in for the Godot engine: the part of GodotSharp 4.4.1's C# API that the game calls, run
// plainly in .NET (a scene tree, resources read from files), with no renderer, audio or physics.
// This file: objects, names, values, maths, collections and the engine's entry-point plumbing.
using System.Globalization;
using System.Reflection;

namespace Godot
{
    public enum Error : long
    {
        Ok = 0,
    }

    public enum MouseButton : long
    {
        Left = 1,
        Right = 2,
    }

    public enum PropertyHint : long
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(PropertyHint hint = default, string hintString = "") { }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ToolAttribute : Attribute
    {
    }

    public class GodotObject
    {
        private readonly Dictionary<string, Variant> meta = new();

        /// <summary>Set once the object is freed; IsInstanceValid is false from then on.</summary>
        internal bool Freed;

        public GodotObject() { }

        /// <summary>Each class's signal names: the game's classes add theirs.</summary>
        public class SignalName
        {
        }

        /// <summary>Raises the C# event of that name on this object, each handler on its own.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            var name = Engine.Pascal(signal!);
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                // A field-like event keeps its handlers in a field of the same name.
                if (type.GetEvent(name, Own) is not { } evt || type.GetField(name, Own) is not { } field)
                    continue;
                var parameters = evt.EventHandlerType!.GetMethod("Invoke")!.GetParameters();
                var values = parameters.Select((p, i) => Variant.ConvertTo(i < args.Length ? args[i].Obj : null, p.ParameterType)).ToArray();
                Engine.Emit((Delegate?)field.GetValue(this), values);
                return Error.Ok;
            }
            Engine.PrintError($"Can't emit non-existing signal \"{name}\".");
            return (Error)2; // Unavailable
        }

        /// <summary>
        /// A name that is not set gives the default here even when no default is passed; Godot
        /// prints an error in that case.
        /// </summary>
        public Variant GetMeta(StringName name, Variant @default = default) =>
            meta.TryGetValue(name, out var value) ? value : @default;

        public bool HasMeta(StringName name) => meta.ContainsKey(name);

        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;

        public void SetMeta(StringName name, Variant value) => meta[name] = value;

        public virtual void _Notification(int what) { }
    }

    public partial class RefCounted : GodotObject
    {
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string value;

        public StringName() : this("") { }

        public StringName(string name) => value = name ?? "";

        public static implicit operator StringName(string from) => new(from);

        public static implicit operator string?(StringName? from) => from?.value;

        public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(StringName? left, StringName? right) => !(left == right);

        public bool Equals(StringName? other) => other is not null && other.value == value;

        public override bool Equals(object? obj) => obj is StringName other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value;
    }

    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string path;

        public NodePath() : this("") { }

        public NodePath(string path) => this.path = path ?? "";

        public static implicit operator NodePath(string from) => new(from);


        public static bool operator ==(NodePath? left, NodePath? right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);

        public bool Equals(NodePath? other) => other is not null && other.path == path;

        public override bool Equals(object? obj) => obj is NodePath other && Equals(other);

        public override int GetHashCode() => path.GetHashCode();

        public override string ToString() => path;

        /// <summary>The node names, and after the first ':' the property names.</summary>
        internal string[] Names => path.Split(':')[0].Split('/');

        internal string[] SubNames => path.Split(':').Skip(1).ToArray();
    }

    public readonly struct Callable
    {
        internal readonly Delegate? Delegate;

        private Callable(Delegate action) => Delegate = action;

        public static Callable From(Action action) => new(action);
    }

    /// <summary>Any value the engine passes around: a boxed .NET value here.</summary>
    public partial struct Variant
    {
        internal readonly object? Obj;

        internal Variant(object? obj) => Obj = obj;

        public enum Type : long
        {
            String = 4,
        }

        public T As<T>() => (T)ConvertTo(Obj, typeof(T))!;

        public string AsString() => Obj switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Obj.ToString() ?? "",
        };

        public override string ToString() => AsString();

        public static explicit operator bool(Variant from) => from.As<bool>();
        public static explicit operator float(Variant from) => from.As<float>();
        public static explicit operator Color(Variant from) => from.As<Color>();

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new(from);
        public static implicit operator Variant(float from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(GodotObject from) => new(from);

        /// <summary>A value as the given type: numbers convert, nothing gives the type's default.</summary>
        internal static object? ConvertTo(object? value, System.Type type)
        {
            var plain = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || type.IsInstanceOfType(value))
                return value ?? (type.IsValueType && plain == type ? Activator.CreateInstance(type) : null);
            if (plain.IsEnum)
                return Enum.ToObject(plain, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (plain == typeof(string) || plain == typeof(StringName) || plain == typeof(NodePath))
            {
                var text = new Variant(value).AsString();
                return plain == typeof(string) ? text : plain == typeof(StringName) ? new StringName(text) : new NodePath(text);
            }
            if (value is IConvertible && plain.IsPrimitive)
                return Convert.ChangeType(value, plain, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Can't convert {value.GetType().Name} to {type.Name}");
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);

        public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));

        public float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);

        public float DistanceTo(Vector2 to) => MathF.Sqrt(DistanceSquaredTo(to));

        public Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));

        public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
        public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
        public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);

        public override bool Equals(object? obj) => obj is Vector2 other && other.X == X && other.Y == Y;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector2I
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y) { X = x; Y = y; }

        public static Vector2I Zero => new(0, 0);

        public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
        public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
        public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
        public static bool operator ==(Vector2I left, Vector2I right) => left.X == right.X && left.Y == right.Y;
        public static bool operator !=(Vector2I left, Vector2I right) => !(left == right);

        public override bool Equals(object? obj) => obj is Vector2I other && other == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Rect2
    {
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }

        public Rect2(float x, float y, float width, float height)
        {
            Position = new Vector2(x, y);
            Size = new Vector2(width, height);
        }
    }

    public struct Rect2I
    {
        internal Vector2I Position;
        internal Vector2I Size;

        public Rect2I(int x, int y, int width, int height)
        {
            Position = new Vector2I(x, y);
            Size = new Vector2I(width, height);
        }
    }

    public struct Color
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

        public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }

        public Color Lerp(Color to, float weight) => new(
            R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

        public override string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public static class Colors
    {
        public static Color White => new(1, 1, 1);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Round(float s) => MathF.Round(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static float Sin(float s) => MathF.Sin(s);
    }

    public static class GD
    {
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

        public static void Print(string what) => Console.WriteLine(what);

        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    }
}

namespace Godot.Collections
{
    using System.Collections;

    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> items;

        public Array() => items = new List<T>();

        public Array(IEnumerable<T> collection) => items = new List<T>(collection);

        public int Count => items.Count;

        T IList<T>.this[int index] { get => items[index]; set => items[index] = value; }
        T IReadOnlyList<T>.this[int index] => items[index];
        bool ICollection<T>.IsReadOnly => false;
        int IList<T>.IndexOf(T item) => items.IndexOf(item);
        void IList<T>.Insert(int index, T item) => items.Insert(index, item);
        void IList<T>.RemoveAt(int index) => items.RemoveAt(index);
        void ICollection<T>.Add(T item) => items.Add(item);
        void ICollection<T>.Clear() => items.Clear();
        bool ICollection<T>.Contains(T item) => items.Contains(item);
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        bool ICollection<T>.Remove(T item) => items.Remove(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();

        public Dictionary() { }

        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }

        public bool TryGetValue(TKey key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out TValue value) =>
            items.TryGetValue(key, out value);
    }
}

namespace Godot.Bridge
{
    public static class ScriptManagerBridge
    {
        /// <summary>The script classes of the game's assembly, which scenes are made of.</summary>
        internal static readonly List<Type> Scripts = new();

        public static void LookupScriptsInAssembly(Assembly assembly) =>
            Scripts.AddRange(assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(GodotObject)) && !t.IsAbstract));
    }

    public struct ManagedCallbacks
    {
        /// <summary>The engine would get the managed callbacks' table here; the stand-in calls
        /// into the game directly, so there is no table to fill.</summary>
        public static void Create(IntPtr outManagedCallbacks) { }
    }
}

namespace Godot.NativeInterop
{
    using System.Runtime.InteropServices;

    public enum godot_bool : byte
    {
        True = 1,
    }

    public static class GodotBoolExtensions
    {
        public static godot_bool ToGodotBool(this bool @bool) => @bool ? godot_bool.True : 0;
    }

    public class GodotDllImportResolver
    {
        private readonly IntPtr internalHandle;

        public GodotDllImportResolver(IntPtr internalHandle) => this.internalHandle = internalHandle;

        /// <summary>"__Internal" is the engine's own binary; anything else resolves as usual.</summary>
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) =>
            libraryName == "__Internal" ? internalHandle : IntPtr.Zero;
    }

    public static class NativeFuncs
    {
        /// <summary>The engine's native functions would be read from this table; the stand-in
        /// needs none of them.</summary>
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }
}
