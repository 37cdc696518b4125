namespace AdventureMMO.Rules;

/// <summary>Working out what a right-click is aimed at, with no account of the
/// screen: whether you are close enough is geometry, not rendering.</summary>
public static class Reach
{
    public abstract record Action;
    public sealed record Gather(int X, int Y) : Action;
    public sealed record Butcher(long BodyId) : Action;
    public sealed record Nothing() : Action;

    public readonly record struct Body(long Id, int X, int Y, int Width);

    /// <summary>What to do with a right-click at a tile: butcher a body within reach,
    /// else gather a plant within reach, else a tree within reach.</summary>
    public static Action Choose(int x, int y, IEnumerable<Body> bodies, IEnumerable<(int X, int Y, bool Fruiting)> plants, IEnumerable<(int X, int Y)> trees)
    {
        // A body covers Width tiles from X, and reach runs one tile past each end, so with X = 10
        // and Width = 2 a click anywhere in x 9..12 counts.
        foreach (var body in bodies)
            if (x >= body.X - 1 && x <= body.X + body.Width && Math.Abs(y - body.Y) <= 1)
                return new Butcher(body.Id);

        (int X, int Y, bool Fruiting)? plant = null;
        // A fruiting plant in reach is not replaced by a later one, while a bare plant is, so a
        // fruiting plant wins when there is one.
        foreach (var p in plants.Where(p => Math.Abs(p.X - x) <= 1 && Math.Abs(p.Y - y) <= 1))
            if (plant == null || plant.Value.Fruiting) plant = p;
        if (plant is { } t) return new Gather(t.X, t.Y);

        // Trees come last and the first in reach is taken.
        foreach (var tree in trees.Where(t => Math.Abs(t.X - x) <= 1 && Math.Abs(t.Y - y) <= 1))
            return new Gather(tree.X, tree.Y);

        return new Nothing();
    }
}
