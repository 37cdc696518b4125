using AdventureMMO.Map;
using Godot;

namespace AdventureMMO.World;

/// <summary>A scripted tile layer whose only data is each cell's own-height edges: tiles
/// drawn from the same sheets as the terrain, each swung by its own body. Those edges are
/// all the physics needs, and they cannot lie, because the art is what it reports.</summary>
[Tool]
public partial class RoofLayer : TileMapLayer
{
    /// <summary>The custom-data field a roof tile carries.</summary>
    public const string EdgeData = "roof_edge";

    /// <summary>
    /// An empty placeholder, so Update and the runtime tile hooks can run before Build; its edges
    /// are null rather than an array.
    /// </summary>
    private Roofs roofs = new Roofs(0, 0, System.Array.Empty<bool>(), null);

    /// <summary>The roofs as last built from the layer.</summary>
    public Roofs Roofs => roofs;

    /// <summary>Reads the tiles out of the layer Tiled built.</summary>
    public void Build(int width, int height)
    {
        // Puts the layer on light layer 2, so only lights whose cull mask includes that layer
        // shade the roofs.
        LightMask = 2;

        // Both arrays are row-major, one entry per map cell, indexed as y * width + x.
        var solid = new bool[width * height];
        var edges = new int[width * height];
        // Cells outside the given width and height are skipped rather than growing the arrays.
        foreach (Vector2I cell in GetUsedCells())
            if (cell.X >= 0 && cell.Y >= 0 && cell.X < width && cell.Y < height)
            {
                int index = cell.Y * width + cell.X;
                solid[index] = true;
                // A tile with no tile data passes null to Roofs.Edges.
                edges[index] = Roofs.Edges(GetCellTileData(cell)?.GetCustomData(EdgeData).AsString());
            }

        // A fresh Roofs replaces the old one, so any fading in progress is not carried over a
        // rebuild.
        roofs = new Roofs(width, height, solid, edges);
    }

    /// <summary>One frame for the body: every tile it touches fades.</summary>
    public void Update(Vector2I tile, float delta)
    {
        // Only ask the layer to regenerate its runtime tile data when an opacity actually changed.
        if (roofs.Update(tile.X, tile.Y, delta))
            NotifyRuntimeTileDataUpdate();
    }

    /// Most cells are solid through, and a regeneration per visible cell per frame buys nothing.
    public override bool _UseTileDataRuntimeUpdate(Vector2I coords) => roofs.OpacityAt(coords.X, coords.Y) < 1f;

    /// <summary>A roof that swung away is air. Nothing else fades a tile.</summary>
    public override void _TileDataRuntimeUpdate(Vector2I coords, TileData tileData)
        => tileData.Modulate = new Color(1, 1, 1, roofs.OpacityAt(coords.X, coords.Y));
}
