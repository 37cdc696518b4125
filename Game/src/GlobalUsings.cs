// Godot and this project both name these types: the game means these.
global using FileAccess = Godot.FileAccess;
global using Noise = AdventureMMO.Rules.Noise;
