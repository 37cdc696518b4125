/*
 * Checks room detection and fading of roofs: a Roofs holds a roofed mask and per-tile edge flags,
 * splits roofed tiles into numbered rooms, and Update moves the player so the room overhead fades
 * while OpacityAt and Hides report each tile. Row builds a one-row strip, all roofed, from edge
 * letters.
 */
using AdventureMMO.Map;

namespace AdventureMMO.Tests.Map;

public class RoofsTests
{
    static Roofs Row(params string[] edges) =>
        new(edges.Length, 1, Enumerable.Repeat(true, edges.Length).ToArray(), edges.Select(Roofs.Edges).ToArray());

    /// <summary>
    /// Four tiles in a row: an east or west edge, in either case, splits rooms there, so e on tile
    /// 0 and w on tile 2 give three; north, south and unknown letters do not split a single row.
    /// </summary>
    [Theory]
    [InlineData(1, "", "", "", "")]
    [InlineData(2, "", "e", "", "")]
    [InlineData(2, "", "", "W", "")]
    [InlineData(3, "e", "", "w", "")]
    [InlineData(1, "ns", "n", "x", "")]
    public void Edges_part_rooms(int rooms, params string[] edges) => Assert.Equal(rooms, Row(edges).Count);

    [Fact]
    public void Rooms_are_numbered_by_first_tile_and_ground_is_none()
    {
        // Rooms are numbered in tile order: (0,0) and (0,1) form room 0 and (2,0) room 1, while
        // unroofed tiles and off-map points give -1; a mask of the wrong size throws.
        var roofs = new Roofs(3, 2, [true, false, true, true, false, false]);

        Assert.Equal(2, roofs.Count);
        Assert.Equal([0, -1, 1, 0, -1, -1], Enumerable.Range(0, 6).Select(k => roofs.RoofAt(k % 3, k / 3)));
        Assert.Equal(-1, roofs.RoofAt(3, 0));
        Assert.Throws<ArgumentException>(() => new Roofs(2, 2, [true]));
    }

    [Fact]
    public void The_room_overhead_fades_out_and_back_in()
    {
        // Tiles 0 and 1 form one room, tiles 2 and 3 another.
        var roofs = Row("", "e", "", "");

        // Fading runs at about 3.33 per second: 0.15 s takes the player's room from 1 to 0.5, the
        // other room stays 1, and an off-map tile reads 0. Another 0.2 s completes it, a further
        // second inside changes nothing and returns false, and 0.1 s outside brings it back to
        // 1/3.
        Assert.True(roofs.Update(0, 0, 0.15f));
        Assert.Equal(0.5f, roofs.OpacityAt(1, 0), 3);
        Assert.Equal(1f, roofs.OpacityAt(2, 0));
        Assert.Equal(0f, roofs.OpacityAt(-1, 0));
        roofs.Update(0, 0, 0.2f);
        Assert.False(roofs.Hides(0, 0));
        Assert.False(roofs.Update(1, 0, 1));
        Assert.True(roofs.Update(-5, 0, 0.1f));
        Assert.Equal(1 / 3f, roofs.OpacityAt(0, 0), 3);
        roofs.Update(9, 9, 1);
        Assert.True(roofs.Hides(0, 0));
    }

    [Fact]
    public void A_north_eave_keeps_the_room_and_cuts_holes_around_the_player()
    {
        // Four by two, all roofed; tile (1,0) carries a north edge and (3,0) an east edge.
        var roofs = new Roofs(4, 2, [true, true, true, true, true, true, true, true],
            [0, Roofs.North, 0, Roofs.East, 0, 0, 0, 0]);

        // On the north-edge tile the room is not faded: the player's tile drops to BehindOpacity
        // and its east and west neighbours to BesideOpacity at once, with a zero step, while the
        // row below stays 1; time then changes nothing, and moving to (1,1) restores (1,0).
        Assert.True(roofs.Update(1, 0, 0));
        Assert.Equal([Roofs.BesideOpacity, Roofs.BehindOpacity, Roofs.BesideOpacity, 1f, 1f],
            new[] { (0, 0), (1, 0), (2, 0), (1, 1), (0, 1) }.Select(p => roofs.OpacityAt(p.Item1, p.Item2)));
        Assert.False(roofs.Update(1, 0, 1));
        Assert.True(roofs.Update(1, 1, 0));
        Assert.Equal(1f, roofs.OpacityAt(1, 0));
    }
}
