/*
 * Checks the message codec end to end: Ms holds one instance of each message type with values at
 * or near the decoder's limits, and each is framed, buffered and decoded back to an equal message.
 * Reflection ensures Ms misses no message class, and hex inputs check each decode refusal and its
 * text.
 */
using AdventureMMO.Net;
using AdventureMMO.Protocol;

namespace AdventureMMO.Tests.Protocol;

public class CodecTests
{
    /// <summary>
    /// The value exceeds the int range and its low 32 bits have the top bit set, so it comes back
    /// equal only if all 64 bits are kept.
    /// </summary>
    const long L = 0x1_8000_0001L;

    /// <summary>
    /// Builds a list of n items from their index.
    /// </summary>
    static List<T> N<T>(int n, Func<int, T> f) => Enumerable.Range(0, n).Select(f).ToList();

    /// <summary>
    /// Values sit at limits: long.MinValue, int.MaxValue, 65535, 255, -32768 and 32767, a 256-char
    /// string, 64 tally and perceived entries and 10 ranking entries, each one below a count
    /// refused further down, 25 inventory slots with the last used, a full DownloadChunk and
    /// exactly seven equipment slots. Strings carry a null char, non-ASCII letters and an emoji.
    /// </summary>
    static readonly IMessage[] Ms = [
        new ClientHello(37), new ServerHello(true, -5), new LoginRequest("a@b.c", "pä\0ss"),
        new LoginResult(LoginStatus.EmailNotVerified, "a@b.c"), new Ping(long.MinValue), new Pong(L),
        new EnterWorld("meadow", -3, 4, "abc", L, "Ana"), new CharacterNeeded(), new CreateCharacter("Ana"),
        new CharacterRefused(CharacterStatus.ServerError), new MoveRequest(int.MaxValue, Direction.West, true),
        new PlayerPosition(1, -2, 3), new EntityAppeared(L, "wolf", "Grey", 5, -6, 7, 8),
        new EntityMoved(L, 1, 2, 65535), new EntityDisappeared(-1), new SetTarget(L), new TargetChanged(0),
        new EntityDamaged(L, 9, -1, 10), new EntityNeeds(L, 255, 0, 100), new TileChanged(1, 2, -3),
        new EntityGoal(L, "drink", 3, 4), new EntityAnchor(L, -1, 1), new EntityHealth(L, 1, 2),
        new EntityPerception(L, 255, N(64, i => new Perceived(i, i % 2 == 0, i % 3 == 0, -i, i))),
        new PlayerDied("wolf"), new RespawnRequest(), new PlayerRespawned(1, 2, 3),
        new PlayerTally(N(64, i => ("p" + i, i)), [("x", -1)]), new RankingRequest(),
        new Ranking(N(10, i => new RankingEntry("r" + i, i)), 11, 12), new WorldClock(L), new EntityDied(L),
        new EntityPose(L, Pose.Fish, -1), new EntityAlarm(L), new ChatSend("hi \U0001F600", true),
        new ChatMessage(L, "Ana", new string('x', 256), ChatChannel.System),
        new InventoryContents(25, [new(0, "wood", 65535), new(24, "stone", 1)]), new ButcherRequest(L),
        new EatRequest(24), new DropRequest(255), new TorchRequest(true), new EntityLight(L, false),
        new CraftRequest("axe"), new GatherRequest(-32768, 32767), new WieldRequest("axe"), new EntityHolding(L, ""),
        new PlayerHunger(100), new PlayerSkill("fishing", 7, 99), new DownloadRequest(),
        new DownloadInfo(DownloadStatus.Limited, "1.2", long.MaxValue, "ab"),
        new DownloadChunk(N(DownloadChunk.MaxBytes, i => (byte)(i * 7)).ToArray()), new PlantState(-1, 2, true),
        new EquipRequest(6), new UnequipRequest(255), new EquipmentContents(["cap", "", "", "", "", "axe", ""], 65535)];

    public static TheoryData<IMessage> All => new(Ms);

    [Theory, MemberData(nameof(All))]
    public void A_message_comes_back_equal_through_frame_and_buffer(IMessage sent)
    {
        // The frame is a 4-byte prefix followed by exactly the encoded body.
        var f = Connection.Frame(sent);
        Assert.Equal(Codec.Encode(sent), f[4..]);
        var b = new FrameBuffer();
        b.Add(f, f.Length);
        Assert.Equal(sent, Assert.Single(b.Messages()));
    }

    [Fact]
    public void The_table_holds_every_message_type()
    {
        // Every class implementing IMessage must appear in Ms, compared as sorted name lists, so a
        // new message type fails here until an example is added.
        var types = typeof(IMessage).Assembly.GetTypes().Where(t => t.IsClass && typeof(IMessage).IsAssignableFrom(t));
        Assert.Equal(types.Select(t => t.Name).Order(), Ms.Select(m => m.GetType().Name).Order());
    }

    /// <summary>
    /// Each input is a raw body with no frame prefix; the first byte selects the message type and
    /// the rest is shaped to hit one check, whose text must appear within the exception message.
    /// </summary>
    [Theory]
    [InlineData("12", "Unknown message type: 18")]
    [InlineData("00", "Unknown message type: 0")]
    [InlineData("050000000000000000FF", "1 unexpected bytes after Ping")]
    [InlineData("01000000", "ends too soon")]
    [InlineData("04010000", "Unknown login status code: 1")]
    [InlineData("1500", "Unknown character status code: 0")]
    [InlineData("07000000000400", "Unknown direction code: 4")]
    [InlineData("2500000000000000010000000003", "Unknown chat channel code: 3")]
    [InlineData("2200000000000000010B00", "Unknown pose code: 11")]
    [InlineData("330400000000000000000000000000", "Unknown download status code: 4")]
    [InlineData("1B41", "Too many tally entries: 65")]
    [InlineData("1B0041", "Too many tally entries: 65")]
    [InlineData("1600000000000000010041", "Too many perceived entries: 65")]
    [InlineData("1D0B", "Too many ranking entries: 11")]
    [InlineData("261A00", "Too many inventory slots: 26, 0")]
    [InlineData("26001A", "Too many inventory slots: 0, 26")]
    [InlineData("26190119", "No inventory slot 25")]
    [InlineData("22000000000000000100FE", "Bad pose direction: -2")]
    [InlineData("2200000000000000010002", "Bad pose direction: 2")]
    [InlineData("33000000FFFFFFFFFFFFFFFF", "Negative download size: -1")]
    [InlineData("3400000000", "Bad download chunk length: 0")]
    [InlineData("3400010001", "Bad download chunk length: 65537")]
    [InlineData("34FFFFFFFF", "Bad download chunk length: -1")]
    public void Decode_refuses(string hex, string why) =>
        Assert.Contains(why, Assert.Throws<ProtocolException>(() => Codec.Decode(Convert.FromHexString(hex))).Message);

    /// <summary>
    /// Six or eight slots throw on encode, matching the seven used in Ms.
    /// </summary>
    [Theory, InlineData(6), InlineData(8)]
    public void Encode_refuses_equipment_of_other_than_seven_slots(int n) =>
        Assert.Throws<ProtocolException>(() => Codec.Encode(new EquipmentContents(N(n, _ => ""), 0)));
}
