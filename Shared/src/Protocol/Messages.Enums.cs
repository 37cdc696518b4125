namespace AdventureMMO.Protocol;

public enum ChatChannel
{
    /// <summary>
    /// Receivers are limited by zone, unlike Global.
    /// </summary>
    Local,   // visible world around the sender's zone
    Global,  // server-wide; addressed to everyone, zone or not, while it runs
    /// <summary>
    /// Clients never send on this channel.
    /// </summary>
    System,  // server announcement (server -> client only)
}

/// <summary>Where to step this tick; no action means stand and look that way.</summary>
public enum Direction { North, East, South, West }   // north is -y, matching Facing

/// <summary>A body movement and animation pose.
/// Poses ride C2S_MOVE (held across steps) and are echoed back on the
/// mover's S2C_SNAP (snap-only, so watchers learn of it); see
/// PROTOCOL.md, "Actions".</summary>
public enum Pose
{
    /// <summary>
    /// None is the default value, so a move with no pose set stands straight.
    /// </summary>
    None,    // standing straight, nothing else held
    Graze, Drink,                            // bending over the ground
    Bite, Eat,                               // lifting food to the mouth
    Rest,    // lying in the shade
    Butcher, Gather, Pick, Craft, Fish,      // the working poses
}

/// <summary>Where an item is worn - a fixed set named by clients and the
/// server alike (see PROTOCOL.md; C2S_DROP uses the value, plus 255 for a
/// bag slot, as its `from`).</summary>
public enum EquipSlot
{
    Head, Body, Legs, Feet, Hands, Weapon,
    /// <summary>
    /// Last value, 6; drop sources above it use 255 for a bag slot instead.
    /// </summary>
    Pouch,   // a carried bag spilled out onto the ground (server rooms, not these clients)
}

/// <summary>Login outcome codes (see PROTOCOL.md). Also
/// used inside other messages' status bytes (e.g. S2C_SPELL_RESULT).</summary>
public enum LoginStatus
{
    Success = 0,
    /// <summary>
    /// The values are wire bytes with gaps between them, so never renumber them or fill the gaps.
    /// </summary>
    WrongCredentials = 2,
    AlreadyOnline = 5,
    ServerError = 6,
    ServerBusy = 7,
    TooManyAttempts = 8,
    Banned = 11,
    EmailNotVerified = 12,
}

/// <summary>C2S_CHARACTER outcome codes, kept apart from login codes since
/// the two share wire bytes without meaning the same thing.</summary>
public enum CharacterStatus
{
    /// <summary>
    /// These overlap login codes on the wire, so 2 here means a taken name, not wrong credentials.
    /// </summary>
    InvalidName = 1,
    NameTaken = 2,
    SameAsLogin = 3,
    ServerBusy = 4,
    ServerError = 5,
}

/// <summary>The state byte of S2C_DOWNLOAD, kept apart from login codes
/// since it shares none of their meaning.</summary>
public enum DownloadStatus
{
    /// <summary>
    /// These values are wire bytes, so their numbers must not change.
    /// </summary>
    Ready = 0,
    None = 1,
    Busy = 2,
    Limited = 3,
}
