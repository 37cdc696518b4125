namespace AdventureMMO.Protocol;

/// <summary>Wire codes and their helpers.</summary>
public static class Codes
{
    /// <summary>The number of equip slots.</summary>
    public const int EquipSlotCount = 7;

    /// <summary>The most inventory slots the wire holds.</summary>
    public const int InventoryMaxSlots = 25;

    /// <summary>The tile step one facing means; None stands still.</summary>
    public static (int X, int Y) Delta(this Direction direction) => direction switch
    {
        Direction.North => (0, -1),
        Direction.East => (1, 0),
        Direction.South => (0, 1),
        Direction.West => (-1, 0),
        _ => (0, 0),
    };

    /// <summary>A stance's rule name, or empty for none.</summary>
    public static string Tag(this Pose pose) => pose switch
    {
        Pose.Graze => "graze",
        Pose.Drink => "drink",
        Pose.Bite => "bite",
        Pose.Eat => "eat",
        Pose.Rest => "rest",
        Pose.Butcher => "butcher",
        Pose.Pick => "pick",
        Pose.Craft => "craft",
        Pose.Gather => "gather",
        Pose.Fish => "fish",
        _ => "",
    };
}

public sealed record ClientHello(int ProtocolVersion) : IMessage;
