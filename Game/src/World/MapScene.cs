using System;
using System.Collections.Generic;
using System.Linq;
using AdventureMMO.Map;
using Godot;

namespace AdventureMMO.World;

/// <summary>
/// Assembles one map into a node tree: its tile layers, the sprites that stand on it,
/// the lights, the soft edges between terrains, and the roofs.
/// </summary>
[Tool]
public partial class MapScene : Node2D
{
	public const int Tile = 32;

	public const string GroundLayer = "ground";
	public const string OverheadLayer = "overhead";
	public const string StandingNode = "Standing";

	/// <summary>
	/// The Godot source id of each of the map's tile sets, in the map's order;
	/// −1 where the tile set's art is missing.
	/// </summary>
	[Export] public int[] TilesetSources { get; set; } = [];
	/// <summary>
	/// The source id of each animated tile's strip, by the tile's gid.
	/// </summary>
	[Export] public Godot.Collections.Dictionary<int, int> AnimatedSources { get; set; } = new();
	/// <summary>The terrain-edges atlas; −1 when the art is missing.</summary>
	[Export] public int EdgeSource { get; set; } = -1;
	[Export] public string Summary { get; set; } = "";

	private TiledMap map;
	private TileMapLayer? ground;
	private int[]? groundGids;
	/// <summary>
	/// The ground, reduced to what the soft-edge system sees: which terrain, indexed
	/// like the cells.  Empty until the floor exists; nulls where a tile names none.
	/// </summary>
	private Terrain?[] terrain = [];

	/// <summary>
	/// One layer per overlapping transition at a cell.  Layers are added as a cell
	/// needs more of them, and found again by name when a saved scene is attached.
	/// </summary>
	private readonly List<TileMapLayer> edgeLayers = new();

	public Node2D Standing => GetNode<Node2D>(StandingNode);
	public RoofLayer? Roofs => GetNodeOrNull<RoofLayer>(OverheadLayer);
	public IEnumerable<TileSprite> TileSprites => Standing.GetChildren().OfType<TileSprite>();

	public static MapScene Build(TiledMap map, string name)
	{
		var scene = new MapScene { Name = name, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, map = map };
		var tileSet = scene.BuildTileSet();
		var standing = new Node2D { Name = StandingNode, YSortEnabled = true };
		var sprites = new List<TileSprite>();

		foreach (var (layerName, cells) in map.Layers)
		{
			//Overhead cells draw over everything
			TileMapLayer layer = layerName == OverheadLayer ? new RoofLayer() { ZIndex = 10 } : new TileMapLayer();
			layer.Name = layerName;
			layer.TileSet = tileSet;
			scene.Own(layer);

			//A cell whose tile stands up becomes a sprite; the rest are painted into the layer
			for (var y = 0; y < map.Height; y++)
				for (var x = 0; x < map.Width; x++)
				{
					var gid = cells[y * map.Width + x];
					var sprite = MakeTileSprite(map, gid, x, y);
					if (sprite != null)
						sprites.Add(sprite);
					else
						scene.SetCell(layer, gid, x, y);
				}

			if (layerName == GroundLayer)
			{
				scene.ground = layer;
				scene.groundGids = cells;
				//Soft edges are worked out from the floor only
				scene.FindTerrain();
				for (var y = 0; y < map.Height; y++)
					for (var x = 0; x < map.Width; x++)
						scene.SetEdges(x, y);
			}
		}

		//The standing node goes under the overhead layer, so roofs draw over the sprites
		var overhead = scene.GetNodeOrNull(OverheadLayer);
		scene.Own(standing);
		// MoveChild to the overhead layer's index puts standing just below it in draw order; with
		// no overhead layer it stays last.
		if (overhead != null)
			scene.MoveChild(standing, overhead.GetIndex());

		//Standing cells are one sprite each, drawn in depth order
		foreach (var sprite in sprites)
		{
			standing.AddChild(sprite, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			sprite.Owner = scene;
		}

		var lights = scene.AddLights();

		// Counted after every ground cell has been given its edges; roofs are built afterwards
		// from the finished layers.
		var transitions = scene.edgeLayers.Sum(layer => layer.GetUsedCells().Count);
		var roofs = scene.Roofs;
		roofs?.Build(map.Width, map.Height);

		scene.Summary =
			$"{transitions} soft edges in {scene.edgeLayers.Count} layers, " +
			$"{roofs?.Roofs.Count ?? 0} roofs, " +
			$"{sprites.Count} tile sprites " +
			$"({sprites.Count(s => s.IsTall)} tall, {sprites.Count(s => s.Gives.Length > 0)} plants, " +
			$"{sprites.Count(s => s.Kind == "tree")} trees, {sprites.Count(s => s.Station.Length > 0)} stations), " +
			$"{lights} lights";
		return scene;
	}

	/// <summary>
	/// One fire light, with its crackle, for every cell whose tile has a light radius.
	/// Returns how many were placed.
	/// </summary>
	int AddLights()
	{
		var holder = new Node2D { Name = "Lights" };
		Own(holder);
		var prefab = GD.Load<PackedScene>("res://scenes/FireLight.tscn");
		foreach (var (_, cells) in map.Layers)
			for (var p = 0; p < cells.Length; p++)
			{
				// A missing, non-numeric, zero or negative light_radius places no light.
				if (!int.TryParse(map.KindOf(cells[p])?.Property("light_radius"), out var radius) || radius <= 0)
					continue;
				// The flat index splits back into column and row: with a width of 40, index 85 is
				// tile (5, 2).
				var tx = p % map.Width;
				var ty = p / map.Width;
				var fire = prefab.Instantiate<FireLight>();
				fire.Name = $"light_{tx}_{ty}";
				fire.RadiusTiles = radius;
				// A per-tile phase, so neighbouring fires do not flicker in step; a fire at (2, 1)
				// gets 2×1.7 + 1×2.3 = 5.7.
				fire.Phase = tx * 1.7f + ty * 2.3f;
				// Centred in the cell: tile (2, 1) sits at (80, 48) pixels.
				fire.Position = new Vector2((tx + 0.5f) * Tile, (ty + 0.5f) * Tile);
				holder.AddChild(fire);
				fire.Owner = this;
				//Each fire crackles, fading out nine tiles away
				var sound = new AudioStreamPlayer2D
				{
					Name = "Crackle",
					Stream = GD.Load<AudioStream>("res://assets/sounds/fire.wav"),
					MaxDistance = Tile * 9,
					Attenuation = 1f,
					VolumeLinear = 0.6f,
					Autoplay = true,
				};
				fire.AddChild(sound);
				sound.Owner = this;
			}
		// Only fires are added to the holder, so its child count is the number of lights.
		return holder.GetChildCount();
	}

	/// <summary>Adds a child that is saved with this scene</summary>
	void Own(Node node)
	{
		AddChild(node);
		node.Owner = this;
	}

	TileSet BuildTileSet()
	{
		var tileSet = new TileSet { TileSize = new Vector2I(Tile, Tile) };
		//Each tile's roof edge, read from the tile set's own properties
		tileSet.AddCustomDataLayer();
		tileSet.SetCustomDataLayerName(0, RoofLayer.EdgeData);
		tileSet.SetCustomDataLayerType(0, Variant.Type.String);

		//Godot picks each source's id; this list maps the map's tile sets to them
		var sources = new List<int>();
		foreach (var set in map.Tilesets)
		{
			//Missing art leaves a hole of the right length: the alternative is that
			//every tile set after the absent one resolves to the wrong source
			if (Art.Texture(set.ImagePath) is not { } texture)
			{
				GD.PushWarning($"No tileset image {set.ImagePath}");
				sources.Add(-1);
				continue;
			}

			var source = new TileSetAtlasSource
			{
				Texture = texture,
				TextureRegionSize = new Vector2I(set.TileWidth, set.TileHeight),
			};
			// Only whole rows count: a partial row at the bottom of the image gets no tiles.
			int rows = texture.GetHeight() / set.TileHeight;
			for (var id = 0; id < set.Columns * rows; id++)
				source.CreateTile(new Vector2I(id % set.Columns, id / set.Columns));

			sources.Add(tileSet.AddSource(source));

			//Roof edges live next to the tiles they describe, in the same file
			foreach (var kind in set.Kinds.Values)
				if (kind.Property("roof_edge") is { } turn)
					source.GetTileData(new Vector2I(kind.Id % set.Columns, kind.Id / set.Columns), 0)
						.SetCustomData(RoofLayer.EdgeData, turn);

			//An animated tile gets an atlas of its own: its frames are copied side by
			//side into one strip
			var tiledSheet = texture.GetImage();
			//A sheet exported compressed cannot be blitted from
			if (tiledSheet.IsCompressed())
				tiledSheet.Decompress();
			foreach (var kind in set.Kinds.Values.Where(k => k.Animation.Count > 1))
			{
				var strip = Image.CreateEmpty(set.TileWidth * kind.Animation.Count, set.TileHeight, false, tiledSheet.GetFormat());
				for (var frame = 0; frame < kind.Animation.Count; frame++)
				{
					var tile = kind.Animation[frame].Tile;
					strip.BlitRect(tiledSheet,
						new Rect2I((tile % set.Columns) * set.TileWidth, (tile / set.Columns) * set.TileHeight,
							set.TileWidth, set.TileHeight), new Vector2I(frame * set.TileWidth, 0));
				}

				var animated = new TileSetAtlasSource
				{
					Texture = ImageTexture.CreateFromImage(strip),
					TextureRegionSize = new Vector2I(set.TileWidth, set.TileHeight),
				};
				animated.CreateTile(Vector2I.Zero);
				//The frames run along the strip in a single row
				animated.SetTileAnimationColumns(Vector2I.Zero, 0);
				animated.SetTileAnimationFramesCount(Vector2I.Zero, kind.Animation.Count);
				for (var frame = 0; frame < kind.Animation.Count; frame++)
					animated.SetTileAnimationFrameDuration(Vector2I.Zero, frame, kind.Animation[frame].Duration / 1000f);
				// Keyed by gid, so SetCell must compute set.FirstGid plus the variant-adjusted
				// local id to find the strip.
				AnimatedSources[set.FirstGid + kind.Id] = tileSet.AddSource(animated);
			}
		}
		TilesetSources = sources.ToArray();

		//Soft edges come from one terrain-edges atlas: 96 pieces, 12 to a row
		if (Art.Texture("tiles/transitions.png") is { } edges)
		{
			var source = new TileSetAtlasSource { Texture = edges, TextureRegionSize = new Vector2I(Tile, Tile) };
			for (var id = 0; id < Transitions.Columns * Transitions.Rows; id++)
				source.CreateTile(new Vector2I(id % Transitions.Columns, id / Transitions.Columns));
			//AddSource appends, so this lands after the map's own tile sets
			EdgeSource = tileSet.AddSource(source);
		}
		return tileSet;
	}

	/// <summary>One tile that stands up off the ground as a sprite, or null for a flat tile</summary>
	static TileSprite? MakeTileSprite(TiledMap map, int gid, int x, int y)
	{
		var type = map.KindOf(gid);
		var sprite = type?.Property("sprite");
		if (string.IsNullOrWhiteSpace(sprite))
			return null;

		//A list of names, so an outcrop can have three shapes without three types
		//that differ only in their sprite
		var names = sprite.Split(',');
		// The weights 7 and 13 mix x and y so neighbouring cells tend to get different shapes; Mod
		// keeps the index non-negative even if the sum overflows to a negative value.
		var frames = Art.Frames(names[Mod(x * 7 + y * 13, names.Length)].Trim()); //stable per tile
		if (frames == null)
			return null;

		var picked = type.Type == "plant" ? type.Property("picked_sprite") : null;
		var tileSprite = new TileSprite
		{
			Name = $"{type.Type}_{x}_{y}",
			Tile = new Vector2I(x, y),
			Look = frames,
			Picked = string.IsNullOrWhiteSpace(picked) ? null : Art.Frames(picked.Trim()),
			Gives = type.Type == "plant" ? type.Property("gives") ?? "" : "",
			Kind = type.Type ?? "",
			Station = type.Property("station")?.Trim() ?? "",
		};
		tileSprite.Stand(frames);
		return tileSprite;
	}

	/// <summary>
	/// Unlike the % operator, the result always falls in 0..n-1 for positive n, e.g. Mod(-3, 5) is
	/// 2.
	/// </summary>
	static int Mod(int a, int n) => ((a % n) + n) % n;

	/// <summary>
	/// Picks up a scene built earlier: finds its ground and edge layers by name,
	/// works out the terrain again and rebuilds the roofs.
	/// </summary>
	public void Attach(TiledMap map)
	{
		this.map = map;
		ground = GetNodeOrNull<TileMapLayer>(GroundLayer);
		groundGids = map.Layers.FirstOrDefault(layer => layer.name == GroundLayer).data;
		edgeLayers.Clear();
		// Edge layers are found by consecutive names from edges0 up; a gap in the numbering stops
		// the search, and later layers are not reattached.
		for (var i = 0; HasNode($"edges{i}"); i++)
			edgeLayers.Add(GetNode<TileMapLayer>($"edges{i}"));
		FindTerrain();
		Roofs?.Build(map.Width, map.Height);
	}

	/// <summary>
	/// Replaces the floor under a cell: chopping, mining and deforestation decide this
	/// locally, the instant the server agrees.
	/// </summary>
	public void ChangeGround(int x, int y, int gid)
	{
		// Out-of-map coordinates, or a scene without a ground layer, change nothing.
		if (ground == null || groundGids == null || x < 0 || y < 0 || x >= map.Width || y >= map.Height)
			return;

		// The gid array is shared with the map's layer, so this write also changes the map's
		// ground data.
		groundGids[y * map.Width + x] = gid;
		SetCell(ground, gid, x, y);
		//The cell's terrain follows its new tile
		terrain[y * map.Width + x] = TerrainOf(gid);

		//Only the cell and its neighbours can change their edges, so only those nine
		//are redrawn
		for (int j = Math.Max(0, y - 1); j <= Math.Min(map.Height - 1, y + 1); j++)
		for (int i = Math.Max(0, x - 1); i <= Math.Min(map.Width - 1, x + 1); i++)
			SetEdges(i, j);
	}

	/// <summary>
	/// Places one cell from its definition in the file: which tile of which set,
	/// in the variant picked for this spot.
	/// </summary>
	void SetCell(TileMapLayer layer, int gid, int x, int y)
	{
		var cell = new Vector2I(x, y);
		// A gid that resolves to no tile set erases the cell, so changing ground to such a gid
		// clears it.
		if (map.Resolve(gid) is not var (set, local))
		{
			//A gid no tile set holds leaves the cell empty
			layer.EraseCell(cell);
			return;
		}
		local = VariantOf(map.KindOf(gid), local, x, y);

		//A tile that animates uses the atlas built from its strip
		if (AnimatedSources.TryGetValue(set.FirstGid + local, out var animated))
		{
			layer.SetCell(cell, animated, Vector2I.Zero);
			return;
		}

		var source = map.Tilesets.IndexOf(set);
		// Tile sets whose art was missing hold −1 here, so their cells stay as they were rather
		// than pointing at another set's source.
		if (source < 0 || source >= TilesetSources.Length || TilesetSources[source] < 0)
			return;
		layer.SetCell(cell, TilesetSources[source], new Vector2I(local % set.Columns, local / set.Columns));
	}

	static int VariantOf(TileKind? kind, int localId, int x, int y)
	{
		var variants = kind?.Property("variants");
		if (string.IsNullOrWhiteSpace(variants))
			return localId;
		//One more slot than there are variants: the base tile has to live
		//somewhere, and plain ground stays most common that way
		var pick = Mod(x * 31 + y * 17 + x * y % 7, variants.Split(',').Length + 1);
		return pick == variants.Split(',').Length ? localId : int.Parse(variants.Split(',')[pick].Trim());
	}

	/// <summary>The terrain for one cell, or null off the map or where nothing is known: the renderer treats
	/// both as "no opinion" rather than a terrain of its own</summary>
	public Terrain? TerrainAt(int x, int y) =>
		map != null && x >= 0 && y >= 0 && x < map.Width && y < map.Height && terrain.Length > 0
			? terrain[y * map.Width + x]
			: null;

	/// <summary>Reads the whole floor once, against the map's own tile contents</summary>
	void FindTerrain()
	{
		// Always sized to the whole map, so TerrainAt can index it even when the ground layer is
		// missing and every entry stays null.
		terrain = new Terrain?[map.Width * map.Height];
		if (groundGids == null)
			return;
		for (var i = 0; i < terrain.Length; i++)
			terrain[i] = TerrainOf(groundGids[i]);
	}

	/// <summary>What a floor tile is, going by its type, or null when the type names no terrain</summary>
	Terrain? TerrainOf(int gid) => Transitions.OfType(map.KindOf(gid)?.Type);

	/// <summary>Draws the soft edges around one cell, one layer per conflict running through it</summary>
	void SetEdges(int x, int y)
	{
		if (EdgeSource < 0 || ground == null)
			return;
		var pieces = Transitions.At(terrain, map.Width, map.Height, x, y);
		// Layers only grow here and are never removed, so a cell that once needed three layers
		// leaves three in the scene; cells needing fewer erase the extra layers below.
		while (edgeLayers.Count < pieces.Count)
		{
			//Each new layer sits directly on top of the last, so several conflicts
			//stack and blend instead of one winning and the rest vanishing outright
			var layer = new TileMapLayer { Name = $"edges{edgeLayers.Count}", TileSet = ground.TileSet };
			(edgeLayers.Count == 0 ? ground : edgeLayers[^1]).AddSibling(layer);
			// Owner is preferred over this so edge layers added during a live ground change inside
			// a saved scene are still saved with the outer scene.
			layer.Owner = Owner ?? this;
			edgeLayers.Add(layer);
		}
		var cell = new Vector2I(x, y);
		for (var i = 0; i < edgeLayers.Count; i++)
			if (i < pieces.Count)
				edgeLayers[i].SetCell(cell, EdgeSource, new Vector2I(pieces[i].Column, pieces[i].Row));
			else
				edgeLayers[i].EraseCell(cell); //left over from an earlier drawing of this cell
	}
}
