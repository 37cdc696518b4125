namespace AdventureMMO.Map;

/// <summary>
/// Where the terrain introduces its edge tiles, and what part of each it uses.
/// Pure geometry: which piece goes where is the map's business.
/// </summary>
public static class Transitions
{
    // The columns a sheet has: four edges and four corners, then the four edges once more
    // in a second way, the choice held down by the place rather than redrawn on every paint.
    public const int Top = 0, Right = 1, Bottom = 2, Left = 3;
    public const int TopRight = 4, BottomRight = 5, BottomLeft = 6, TopLeft = 7;
    /// <summary>How far along the second way the four single edges are drawn in begins.</summary>
    public const int SecondWay = 8;
    public const int Columns = 12, Rows = 8;

    /// <summary>
    /// How far down the sheet the rows for edges laid over water begin.
    /// </summary>
    private const int ShoreRows = 4;

    /// <summary>
    /// The row a terrain's edges start at on the sheet; -1 if it has none.
    /// </summary>
    public static int RowOf(Terrain terrain)
    {
        return terrain switch
        {
            Terrain.Sand => 2,
            Terrain.Grass => 0,
            Terrain.Lush => 3,
            Terrain.Path => 1,
            _ => -1
        };
    }

    /// <summary>The terrain each cell type lays down.</summary>
    private static readonly Dictionary<string, Terrain?> TypeOf = new()
    {
        ["sand"] = Terrain.Sand,
        ["path"] = Terrain.Path,
        ["grass"] = Terrain.Grass,
        ["grass_flowers"] = Terrain.Grass,
        ["lush_grass"] = Terrain.Lush
    };

    public static Terrain? OfType(string? type)
    {
        if (type == null)
        {
            return null;
        }

        // Any type ending in "water" is Water, before the table is consulted; other unknown types
        // give null.
        return type.EndsWith("water", StringComparison.Ordinal)
            ? Terrain.Water
            : TypeOf.GetValueOrDefault(type);
    }

    /// <summary>
    /// The cell's pieces, one for every edge or corner where the cell's terrain meets a
    /// higher one. Each piece is taken from the higher terrain's rows, from those against
    /// water where the cell itself is water.
    /// </summary>
    public static List<Piece> At(Terrain?[] terrain, int width, int height, int x, int y)
    {
        var pieces = new List<Piece>();
        // A cell with no terrain (an unknown or null type) gets no pieces at all.
        if (terrain[y * width + x] is not { } here)
        {
            return pieces;
        }

        // Each strictly higher terrain adds its own pieces in enum order, so a cell may hold
        // pieces from several sheets' rows, lower terrains first.
        foreach (Terrain there in Enum.GetValues<Terrain>())
        {
            if (there <= here)
            {
                continue;
            }

            // Water sits on its own rows, ShoreRows further down the higher terrain's block, so a
            // Grass edge over water lands on row 0 + 4 = 4. RowOf gives -1 for Water, but Water is
            // never higher than a cell here unless it is the enum's last member.
            int row = RowOf(there) + (here == Terrain.Water ? ShoreRows : 0);
            // which of the two ways these edges are drawn in — chosen by place, so it stays
            // the same from one paint to the next
            int secondWay = Mod(x * 5 + y * 3, 2) * SecondWay;
            bool top = Is(terrain, width, height, x, y - 1, there);
            bool right = Is(terrain, width, height, x + 1, y, there);
            bool bottom = Is(terrain, width, height, x, y + 1, there);
            bool left = Is(terrain, width, height, x - 1, y, there);
            Add(pieces, top, secondWay + Top, row);
            Add(pieces, right, secondWay + Right, row);
            Add(pieces, bottom, secondWay + Bottom, row);
            Add(pieces, left, secondWay + Left, row);
            // a corner stands alone only where neither edge next to it does
            Add(pieces, !top && !right && Is(terrain, width, height, x + 1, y - 1, there), TopRight, row);
            Add(pieces, !bottom && !right && Is(terrain, width, height, x + 1, y + 1, there), BottomRight, row);
            Add(pieces, !bottom && !left && Is(terrain, width, height, x - 1, y + 1, there), BottomLeft, row);
            Add(pieces, !top && !left && Is(terrain, width, height, x - 1, y - 1, there), TopLeft, row);
        }

        return pieces;
    }

    /// <summary>
    /// Neighbours off the map never count, so border cells show no edge towards the outside.
    /// </summary>
    private static bool Is(Terrain?[] terrain, int width, int height, int x, int y, Terrain wanted)
    {
        return x >= 0 && y >= 0 && x < width && y < height && terrain[y * width + x] == wanted;
    }

    private static void Add(List<Piece> pieces, bool wanted, int column, int row)
    {
        if (wanted)
        {
            pieces.Add(new Piece(column, row));
        }
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so -3 % 2 is -1; adding n and taking % again gives 1.
    /// </summary>
    private static int Mod(int a, int n)
    {
        return ((a % n) + n) % n;
    }

    /// <summary>The position of a piece on the sheet.</summary>
    public readonly record struct Piece(int Column, int Row);
}
