namespace AdventureMMO.Map;

/// <summary>A terrain kind, in the atlas's column order.</summary>
public enum Terrain { Water, Sand, Grass, Lush, Path }
