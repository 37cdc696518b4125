using System.Linq;

namespace AdventureMMO.Rules;

/// <summary>A sound the crows make, and where it comes from.</summary>
public readonly record struct Call(string Sound, float X, float Y);

/// <summary>The crows drawn to a carcass. They come in from afar, circle it, settle on it and
/// peck while they're there. A player nearby scares them back up, and they fly off when the
/// body is gone or when it grows dark.</summary>
public sealed class Crows
{
    /// <summary>
    /// Seconds a body must have lain, counted only on ticks that see it in the bodies, before a
    /// flock can form.
    /// </summary>
    public const float ArriveAfter = 4f;            // after the death...
    public const float ArriveFrom = 14f;            // ...they come in along a ray from here
    public const float FlightHeight = 3.5f;         // tiles above the body
    public const float CircleRadius = 1.8f;
    public const float FlightSpeed = 4.5f;          // tiles/second
    public const float CircleSpeed = 1.1f;          // radians/second
    public const float CircleSeconds = 6f;
    public const float ScareTiles = 3f;

    private readonly System.Random random;
    private readonly Dictionary<long, List<Crow>> flocks = new();
    private readonly Dictionary<long, float> bodyAges = new();
    private readonly List<Crow> leaving = new();

    public Crows(System.Random random) { this.random = random; }

    /// <summary>Advances the flocks one tick. <paramref name="bodies"/>: the carcasses still worth
    /// hanging around, by death id, where each lies. <paramref name="others"/>: the players near
    /// enough to scare them off. The returned calls are the sounds the flocks make this tick.</summary>
    public List<Call> Update(float delta,
                             IReadOnlyDictionary<long, (float x, float y)> bodies,
                             IReadOnlyList<(float x, float y)> others, double darkness)
    {
        var calls = new List<Call>();
        // Flocks persist and new ones form only while darkness is zero or below. Any darkness
        // above zero sends every flock off.
        var daylight = darkness <= 0;

        // flocks whose bodies are gone, or caught by the dark, fly off; new bodies get their crows
        foreach (var id in flocks.Keys.ToList())
        {
            // A flock stays only if it is not dark and its body is still listed. Otherwise each
            // crow gets a random heading and joins the leavers.
            if (daylight && bodies.ContainsKey(id)) continue;
            foreach (var crow in flocks[id])
            {
                crow.State = State.Leaving;
                crow.Seconds = 0;
                crow.Angle = random.NextSingle() * 2 * float.Pi;
            }
            leaving.AddRange(flocks[id]);
            flocks.Remove(id);
        }
        // Ages of bodies no longer listed are dropped, so a reused id starts again from zero.
        foreach (var id in bodyAges.Keys.Where(id => !bodies.ContainsKey(id)).ToList())
            bodyAges.Remove(id);

        foreach (var (id, (bx, by)) in bodies)
        {
            // Age builds up only over ticks that list the body. A missing entry starts at 0.
            var age = bodyAges[id] = bodyAges.GetValueOrDefault(id) + delta;
            // At most one flock per body. Once its crows have left, a new flock can form if the
            // body is still listed and the light allows.
            if (daylight && !flocks.ContainsKey(id) && age >= ArriveAfter)
                flocks[id] = NewFlock(id, bx, by);
            if (!flocks.TryGetValue(id, out var crows)) continue;

            var scared = AnyNear(others, bx, by);
            var flagged = false;
            // Uses |= rather than ||, so every crow flies this tick even after one has been
            // flagged.
            foreach (var crow in crows) flagged |= Fly(crow, delta, bx, by, scared);
            // One flap and one caw per flock, however many crows were scared up together.
            if (flagged) { calls.Add(new Call("flap", bx, by)); calls.Add(new Call("caw", bx, by)); }
            else if (crows.Count > 0 && crows[0].State == State.Circling && random.NextSingle() < delta / 3)
                calls.Add(new Call("caw", bx, by));
        }

        // Walks backwards so RemoveAt does not skip the next crow.
        for (var i = leaving.Count - 1; i >= 0; i--)
        {
            var crow = leaving[i];
            crow.Seconds += delta;
            MoveBy(crow, float.Cos(crow.Angle) * FlightSpeed * delta,
                         float.Sin(crow.Angle) * FlightSpeed * delta);
            crow.Height = float.Min(FlightHeight, crow.Height + delta);
            // Dropped once it has flown more than 18 tiles: at 4.5 tiles/second, after 4 seconds.
            if (crow.Seconds * FlightSpeed > 18) leaving.RemoveAt(i);
        }
        return calls;
    }

    /// <summary>Everything to draw: the crows flying off and those at a body.</summary>
    public IEnumerable<Crow> All => leaving.Concat(flocks.Values.SelectMany(flock => flock));

    /// <summary>2–4 crows out along a ray from the body, each with its own nearby spot to settle on.</summary>
    private List<Crow> NewFlock(long id, float bx, float by)
    {
        // The double modulo keeps the result in 0..2 for negative ids too: id -1 gives 2 + 2 = 4
        // crows, id 3 gives 2.
        var count = 2 + (int)((id % 3 + 3) % 3);
        var bearing = random.NextSingle() * 2 * float.Pi;
        var flock = new List<Crow>();
        for (var i = 0; i < count; i++)
        {
            // Each later crow starts 2.5 tiles further out along the same ray: 14, 16.5, 19 tiles.
            var near = ArriveFrom + i * 2.5f;                                    // a file, not a clump
            // Spots are spread evenly around the body, plus up to 0.6 rad of jitter. They lie on
            // an ellipse 0.9 wide and 0.5 tall, centred 0.2 below the body.
            var spot = 2 * float.Pi * i / count + random.NextSingle() * 0.6f;
            flock.Add(new Crow(bx + float.Cos(bearing) * near, by + float.Sin(bearing) * near,
                               bearing + float.Pi + i * 0.9f,
                               bx + float.Cos(spot) * 0.9f, by + 0.2f + float.Sin(spot) * 0.5f));
        }
        return flock;
    }

    /// <summary>What the crows around a carcass are doing.</summary>
    public enum State { Arriving, Circling, Landing, Landed, Leaving }

    public sealed class Crow
    {
        public float X, Y, Height;
        public State State = State.Arriving;
        public bool FacingLeft;
        public float Seconds;
        internal float Angle;
        internal readonly float SpotX, SpotY;

        internal Crow(float x, float y, float angle, float spotX, float spotY)
        {
            X = x; Y = y; Height = FlightHeight; Angle = angle; SpotX = spotX; SpotY = spotY;
        }

        public string Tag => State switch
        {
            State.Landed => (Seconds % 3) < 1 ? "peck" : "idle",
            State.Landing => Height > 0.3f ? "glide" : "fly",   // tucked wings while they drop
            State.Circling => (Seconds % 2.5f) < 1.4f ? "glide" : "fly",
            _ => "fly",
        };
    }

    /// <returns>Whether it was scared up off the body this tick.</returns>
    private bool Fly(Crow crow, float delta, float bx, float by, bool scared)
    {
        crow.Seconds += delta;
        switch (crow.State)
        {
            case State.Arriving:
                var (cx, cy) = CirclePoint(crow, bx, by);
                if (FlyTowards(crow, cx, cy, delta)) Enter(crow, State.Circling);
                break;
            case State.Circling:
                crow.Angle += CircleSpeed * delta;
                var (nx, ny) = CirclePoint(crow, bx, by);
                // Chases its moving circle point at 1.5 times the step, so it can close the gap
                // while the angle advances.
                FlyTowards(crow, nx, ny, delta * 1.5f);    // keeping up
                crow.Height = float.Min(FlightHeight, crow.Height + delta * 2);
                // A scared crow keeps circling with the clock running, so it lands at once when no
                // one is near.
                if (!scared && crow.Seconds >= CircleSeconds) Enter(crow, State.Landing);
                break;
            case State.Landing:
                if (scared) { Enter(crow, State.Circling); break; }
                var onTarget = FlyTowards(crow, crow.SpotX, crow.SpotY, delta * 0.6f);
                crow.Height = float.Max(0, crow.Height - delta * 2.2f);
                // Lands only when it has reached its spot and come down to height 0.
                if (onTarget && crow.Height == 0) Enter(crow, State.Landed);
                break;
            case State.Landed:
                if (!scared) break;
                Enter(crow, State.Circling);
                // A negative clock delays the next landing by up to 2 extra seconds, so scared
                // crows do not all drop back together.
                crow.Seconds = -random.NextSingle() * 2;
                return true;
        }
        return false;
    }

    private static void Enter(Crow crow, State state) { crow.State = state; crow.Seconds = 0; }

    private static (float x, float y) CirclePoint(Crow crow, float bx, float by) =>
        (bx + float.Cos(crow.Angle) * CircleRadius, by + float.Sin(crow.Angle) * CircleRadius * 0.6f);

    /// <returns>Whether they got there (this tick).</returns>
    private static bool FlyTowards(Crow crow, float x, float y, float delta)
    {
        var (dx, dy) = (x - crow.X, y - crow.Y);
        var distance = float.Sqrt(dx * dx + dy * dy);
        var step = FlightSpeed * delta;
        // Snaps exactly onto the target instead of overshooting. This also avoids dividing by a
        // zero distance.
        if (distance <= step) { MoveBy(crow, dx, dy); return true; }
        MoveBy(crow, dx / distance * step, dy / distance * step);
        return false;
    }

    private static void MoveBy(Crow crow, float dx, float dy)
    {
        // Tiny horizontal moves leave the facing as it was, so a crow going straight up or down
        // does not flicker.
        if (float.Abs(dx) > 0.0001f) crow.FacingLeft = dx < 0;
        crow.X += dx; crow.Y += dy;
    }

    private static bool AnyNear(IReadOnlyList<(float x, float y)> others, float x, float y) =>
        others.Any(o => (o.x - x) * (o.x - x) + (o.y - y) * (o.y - y) <= ScareTiles * ScareTiles);
}
