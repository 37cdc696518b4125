/*
 * Checks how Transitions.At picks overlay pieces for one cell of a terrain grid: each neighbour of
 * a higher terrain adds an edge or corner piece whose column names the shape and whose row depends
 * on the terrains that meet. OfType maps a tile type name to a terrain.
 */
using AdventureMMO.Map;
using static AdventureMMO.Map.Transitions;
using T = AdventureMMO.Map.Terrain;

namespace AdventureMMO.Tests.Map;

public class TransitionsTests
{
    // A 3x3 of `here` with the listed cells (index 0..8, row by row) set to `there`.
    static List<Piece> Around(T here, T there, int x, int y, params int[] cells)
    {
        var terrain = Enumerable.Repeat<T?>(here, 9).ToArray();
        foreach (var cell in cells) terrain[cell] = there;
        return At(terrain, 3, 3, x, y);
    }

    /// <summary>
    /// Cell indices run row by row around the centre, so 5 is the right neighbour, 1 and 3 are top
    /// and left, and 2 is the top-right corner. A corner shows only when no adjacent edge covers
    /// it: with 1, 2 and 8 the top edge hides corner 2 and leaves corner 8. A lower neighbour, sand
    /// seen from grass, adds nothing.
    /// </summary>
    [Theory]
    [InlineData(T.Sand, T.Grass, new[] { 5 }, "1,0")]
    [InlineData(T.Sand, T.Grass, new[] { 1, 3 }, "0,0 3,0")]
    [InlineData(T.Sand, T.Grass, new[] { 2 }, "4,0")]
    [InlineData(T.Sand, T.Grass, new[] { 0, 2, 6, 8 }, "4,0 5,0 6,0 7,0")]
    [InlineData(T.Sand, T.Grass, new[] { 1, 2, 8 }, "0,0 5,0")]
    [InlineData(T.Grass, T.Path, new[] { 7 }, "2,1")]
    [InlineData(T.Grass, T.Sand, new[] { 5 }, "")]
    [InlineData(T.Water, T.Grass, new[] { 5 }, "1,4")]
    [InlineData(T.Water, T.Lush, new[] { 1 }, "0,7")]
    public void Edges_and_lone_corners_come_from_the_higher_terrains_rows(T here, T there, int[] cells, string pieces) =>
        Assert.Equal(pieces, string.Join(" ", Around(here, there, 1, 1, cells).Select(p => $"{p.Column},{p.Row}")));

    [Fact]
    public void Several_higher_terrains_add_pieces_lower_first_and_a_cell_without_terrain_none()
    {
        // From (0,0) sand sees grass below and path to the right; the grass piece comes first, and
        // the null cell at (1,1) gets no pieces.
        T?[] terrain = [T.Sand, T.Path, T.Grass, null];

        Assert.Equal([new Piece(Bottom, 0), new Piece(Right, 1)], At(terrain, 2, 2, 0, 0));
        Assert.Empty(At(terrain, 2, 2, 1, 1));
    }

    [Fact]
    public void The_second_way_is_chosen_by_place()
    {
        // Along the sand row under grass, x 0 and 2 take the second variant of the top edge and x
        // 1 the plain one.
        T?[] terrain = [T.Grass, T.Grass, T.Grass, T.Sand, T.Sand, T.Sand];

        Assert.Equal([SecondWay + Top, Top, SecondWay + Top], Enumerable.Range(0, 3).Select(x => At(terrain, 3, 2, x, 1)[0].Column));
    }

    /// <summary>
    /// Variant names such as deep_water and grass_flowers map to their terrain, lush_grass to Lush
    /// rather than Grass, and rock or null to none.
    /// </summary>
    [Theory]
    [InlineData("deep_water", T.Water)]
    [InlineData("grass_flowers", T.Grass)]
    [InlineData("lush_grass", T.Lush)]
    [InlineData("rock", null)]
    [InlineData(null, null)]
    public void Terrain_of_a_type(string? type, T? terrain) => Assert.Equal(terrain, OfType(type));
}
