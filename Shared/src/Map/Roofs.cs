namespace AdventureMMO.Map;

// Which rooms a character is standing under, for fading their roofs out around them.
//
// This is the arithmetic only: it decides which room has to fade, and how far along,
// and nothing about pixels.
public sealed class Roofs
{
    // How long a room takes to appear or go, whichever way.
    public const float FadeSeconds = 0.3f;

    // Standing on a room's north edge leaves the room drawn, but the roof on the
    // character's own tile drops to BehindOpacity and the tiles either side of it to
    // BesideOpacity, so the character stays visible.
    public const float BehindOpacity = 0.45f;
    /// <summary>
    /// Both values are caps: OpacityAt takes the smaller of this and the room's own fade, so a roof
    /// that is already fading is never drawn darker.
    /// </summary>
    public const float BesideOpacity = 0.725f;

    // Which way a tile's edge faces, as bits of an edge mask.
    public const int North = 1, East = 2, South = 4, West = 8;

    private readonly int width, height;
    /// <summary>
    /// Room numbers run from 0 with no gaps, in order of the first tile of each room found scanning
    /// row by row.
    /// </summary>
    private readonly int[] roofOf;      // -1 for a tile of the ground
    private readonly float[] opacity;   // per room
    private readonly bool[] northEave;  // roof tiles on a room's north edge

    // The north-edge tile the character is standing on, or -1.
    private int behindX = -1, behindY = -1;

    // `covered` marks the tiles a roof is over. `edges` holds each tile's edge mask;
    // without it every connected covered area is one room.
    public Roofs(int width, int height, bool[] covered, int[]? edges = null)
    {
        // Without edges, the default mask is all zeros, so no walls exist.
        edges ??= new int[width * height];
        if (covered.Length != width * height || edges.Length != width * height)
        {
            throw new ArgumentException($"Expected {width * height} tiles");
        }
        this.width = width;
        this.height = height;
        roofOf = Enumerable.Repeat(-1, width * height).ToArray();

        // A covered tile with a north edge is where a character can stand while the
        // room around it stays drawn.
        northEave = new bool[width * height];
        for (int k = 0; k < northEave.Length; k++)
        {
            // A north edge on a tile that isn't covered is ignored.
            northEave[k] = covered[k] && (edges[k] & North) != 0;
        }

        var room = 0;
        var pending = new Queue<int>();
        for (int k = 0; k < covered.Length; k++)
        {
            // Tiles that earlier flood fills already reached are skipped, so each room is numbered
            // once.
            if (!covered[k] || roofOf[k] >= 0) continue;
            var first = room++;
            roofOf[k] = first;
            pending.Enqueue(k);
            while (pending.TryDequeue(out var at))
            {
                var x = at % width;
                var y = at / width;
                // The edge that faces each way, and the edge of the neighbour that faces
                // back, so one mask held on either tile counts as the wall between them.
                ReadOnlySpan<(int tx, int ty, int here, int there)> sides =
                [
                    (x + 1, y, East, West), (x - 1, y, West, East),
                    (x, y + 1, South, North), (x, y - 1, North, South),
                ];
                foreach (var (tx, ty, here, there) in sides)
                {
                    if (tx < 0 || tx >= width || ty < 0 || ty >= height) continue;
                    var thereAt = ty * width + tx;
                    // A wall on either side stops the fill, so one tile's mask is enough to
                    // separate two rooms.
                    var seal = (edges[at] & here) == 0 && (edges[thereAt] & there) == 0;
                    if (!covered[thereAt] || !seal || roofOf[thereAt] >= 0) continue;
                    roofOf[thereAt] = first;
                    pending.Enqueue(thereAt);
                }
            }
        }
        // Every room starts fully drawn.
        opacity = Enumerable.Repeat(1f, room).ToArray();
    }

    // `"nw"` is the north and west edges.
    public static int Edges(string? sides)
    {
        var bits = 0;
        foreach (var side in (sides ?? "").ToLowerInvariant())
        {
            // Unknown letters add nothing, and a null string gives 0.
            bits |= side switch { 'n' => North, 'e' => East, 's' => South, 'w' => West, _ => 0 };
        }
        return bits;
    }

    public int Count => opacity.Length;

    public int RoofAt(int x, int y) =>
        x < 0 || x >= width || y < 0 || y >= height ? -1 : roofOf[y * width + x];

    // Moves every room toward wherever it is going and reports whether anything changed,
    // so a game that sits still is not redrawn every frame.
    public bool Update(int playerX, int playerY, float delta)
    {
        // Coordinates outside the map give -1, which covers no room, so an off-map player fades
        // every roof back in.
        var covering = RoofAt(playerX, playerY);
        var behindX0 = behindX;
        var behindY0 = behindY;
        // Standing on a north eave keeps the whole room drawn and only cuts holes around the
        // player in OpacityAt.
        if (covering >= 0 && northEave[playerY * width + playerX])
        {
            behindX = playerX;
            behindY = playerY;
            covering = -1;
        }
        else
        {
            behindX = -1;
            behindY = -1;
        }

        // Moving onto or off an eave changes the holes with no fade, so that alone counts as a
        // change.
        var behindMoved = behindX0 != behindX || behindY0 != behindY;
        // The fade is linear: with a 0.3 s fade, a 0.1 s frame moves an opacity by about 0.33.
        var step = delta / FadeSeconds;
        var changed = behindMoved;
        for (var k = 0; k < opacity.Length; k++)
        {
            var target = k == covering ? 0f : 1f;
            var next = opacity[k] < target
                ? Math.Min(target, opacity[k] + step)
                : Math.Max(target, opacity[k] - step);
            changed |= next != opacity[k];
            opacity[k] = next;
        }
        return changed;
    }
    public float OpacityAt(int x, int y)
    {
        var room = RoofAt(x, y);
        if (room < 0) return 0;
        // Only the eave tile and its left and right neighbours in the same row and room are cut; a
        // neighbour in another room stays as drawn.
        if (y == behindY && room == RoofAt(behindX, behindY) && Math.Abs(x - behindX) <= 1)
        {
            return Math.Min(opacity[room], x == behindX ? BehindOpacity : BesideOpacity);
        }
        return opacity[room];
    }

    // Whether the roof over a tile is still mostly drawn.
    public bool Hides(int x, int y) => OpacityAt(x, y) > 0.5f;
}
