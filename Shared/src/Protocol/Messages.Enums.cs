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
public enum Direction { North, East, South, West }   // north is -y, as in Codes.Delta

/// <summary>A body movement and animation pose, held until the next
/// EntityPose for that entity.</summary>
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
/// server alike; UnequipRequest sends the value.</summary>
public enum EquipSlot
{
    Head, Body, Legs, Feet, Hands, Weapon,
    /// <summary>
    /// Last value, 6.
    /// </summary>
    Pouch,   // a worn bag that opens a row of pack slots
}

/// <summary>Login outcome codes: the status byte of LoginResult.</summary>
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

/// <summary>CreateCharacter outcome codes, kept apart from login codes since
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

/// <summary>The state byte of DownloadInfo, kept apart from login codes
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
