/*
 * Converts protocol messages to byte arrays and back, with no frame around them. Encode matches
 * the message's runtime type and writes a one-byte type id, then the fields in a fixed order
 * through a WireWriter. Decode reads that id through a WireReader, and Read rebuilds the message
 * by reading the same fields in the same order. It then rejects any bytes left over. Private
 * helpers handle the messages that need loops or checks: they refuse counts over the shared
 * limits, enum codes with no named member, and out-of-range values. The field order in Encode and
 * the order of reads in Read must be changed together.
 */
namespace AdventureMMO.Protocol;

/// <summary>The wire format: message ids, limits and the codec for them.</summary>
public static class Codec
{
    /// <summary>
    /// Sent as an int in ClientHello and carried back in ServerHello; Encode and Decode only copy
    /// it and never compare it against anything.
    /// </summary>
    public const int ProtocolVersion = 37;
    /// <summary>
    /// Encode and Decode do not check these three limits themselves.
    /// </summary>
    public const int MaxStringChars = 256;
    public const int MaxFrameBytes = 1024 * 1024;
    public const int TicksPerSecond = 20;

    /// <summary>
    /// Each id travels as one byte and is read back as an unsigned byte, so an id must lie within 0
    /// to 255. Two ids with the same value would give Read's switch a duplicate case label, which
    /// C# refuses to compile. The ids do not have to be contiguous, because Read looks each one up
    /// by its exact value.
    /// </summary>
    public const int ClientHelloId = 1;
    public const int ServerHelloId = 2;
    public const int LoginRequestId = 3;
    public const int LoginResultId = 4;
    public const int PingId = 5;
    public const int EnterWorldId = 6;
    public const int MoveRequestId = 7;
    public const int PlayerPositionId = 8;
    public const int EntityAppearedId = 9;
    public const int EntityMovedId = 10;
    public const int EntityDisappearedId = 11;
    public const int SetTargetId = 12;
    public const int TargetChangedId = 13;
    public const int EntityDamagedId = 14;
    public const int EntityNeedsId = 15;
    public const int TileChangedId = 16;
    public const int EntityGoalId = 17;
    public const int CharacterNeededId = 19;
    public const int CreateCharacterId = 20;
    public const int CharacterRefusedId = 21;
    public const int EntityPerceptionId = 22;
    public const int EntityHealthId = 23;
    public const int PlayerDiedId = 24;
    public const int RespawnRequestId = 25;
    public const int PlayerRespawnedId = 26;
    public const int PlayerTallyId = 27;
    public const int RankingRequestId = 28;
    public const int RankingId = 29;
    public const int WorldClockId = 30;
    public const int EntityDiedId = 31;
    public const int EntityAnchorId = 32;
    public const int PongId = 33;
    public const int EntityPoseId = 34;
    public const int EntityAlarmId = 35;
    public const int ChatSendId = 36;
    public const int ChatMessageId = 37;
    public const int InventoryContentsId = 38;
    public const int ButcherRequestId = 39;
    public const int EatRequestId = 40;
    public const int DropRequestId = 41;
    public const int TorchRequestId = 42;
    public const int EntityLightId = 43;
    public const int CraftRequestId = 44;
    public const int GatherRequestId = 45;
    public const int WieldRequestId = 46;
    public const int EntityHoldingId = 47;
    public const int PlayerHungerId = 48;
    public const int PlayerSkillId = 49;
    public const int DownloadRequestId = 50;
    public const int DownloadInfoId = 51;
    public const int DownloadChunkId = 52;
    public const int PlantStateId = 53;
    public const int EquipRequestId = 54;
    public const int UnequipRequestId = 55;
    public const int EquipmentContentsId = 56;

    /// <summary>The whole message (type byte, then body), no frame around it.</summary>
    public static byte[] Encode(IMessage message)
    {
        // The writes in each case define the wire layout, so each case here must mirror the order
        // of reads for the same id in Read.
        WireWriter w = new();
        // Matches on the runtime type. Each case writes its id byte first and then the body. A new
        // message type needs a case here and a case in Read, or the default branches throw.
        switch (message)
        {
            case ClientHello m:
                w.Byte(ClientHelloId); w.Int(m.ProtocolVersion); break;
            case ServerHello m:
                w.Byte(ServerHelloId); w.Bool(m.Accepted); w.Int(m.ProtocolVersion); break;
            case LoginRequest m:
                w.Byte(LoginRequestId); w.String(m.Email); w.String(m.Password); break;
            case LoginResult m:
                // The enum is cast to its int code and written as one byte. Read sends it back
                // through Code, which rejects values with no named member.
                w.Byte(LoginResultId); w.Byte((int)m.Status); w.String(m.Email); break;
            case Ping m:
                w.Byte(PingId); w.Long(m.Stamp); break;
            case Pong m:
                w.Byte(PongId); w.Long(m.Stamp); break;
            case CharacterNeeded:
                w.Byte(CharacterNeededId); break;
            case CreateCharacter m:
                w.Byte(CreateCharacterId); w.String(m.Name); break;
            case CharacterRefused m:
                w.Byte(CharacterRefusedId); w.Byte((int)m.Status); break;
            case EnterWorld m:
                // The order is MapName, X, Y, MapChecksum, PlayerId, PlayerName, which is exactly
                // the order of the EnterWorld constructor arguments that Read fills.
                w.Byte(EnterWorldId); w.String(m.MapName); w.Int(m.X); w.Int(m.Y);
                w.String(m.MapChecksum); w.Long(m.PlayerId); w.String(m.PlayerName); break;
            case MoveRequest m:
                w.Byte(MoveRequestId); w.Int(m.Seq); w.Byte((int)m.Direction); w.Bool(m.Run); break;
            case PlayerPosition m:
                w.Byte(PlayerPositionId); w.Int(m.LastSeq); w.Int(m.X); w.Int(m.Y); break;
            case EntityAppeared m:
                w.Byte(EntityAppearedId); w.Long(m.EntityId); w.String(m.Appearance);
                w.String(m.Name); w.Int(m.X); w.Int(m.Y);
                w.Int(m.Health); w.Int(m.MaxHealth); break;
            case SetTarget m:
                w.Byte(SetTargetId); w.Long(m.EntityId); break;
            case TargetChanged m:
                w.Byte(TargetChangedId); w.Long(m.EntityId); break;
            case EntityDamaged m:
                w.Byte(EntityDamagedId); w.Long(m.EntityId); w.Int(m.Damage);
                w.Int(m.Health); w.Int(m.MaxHealth); break;
            case EntityNeeds m:
                w.Byte(EntityNeedsId); w.Long(m.EntityId); w.Byte(m.HungerPercent);
                w.Byte(m.ThirstPercent); w.Byte(m.StaminaPercent); break;
            case EntityGoal m:
                w.Byte(EntityGoalId); w.Long(m.EntityId); w.String(m.Activity);
                w.Int(m.X); w.Int(m.Y); break;
            case EntityPerception m:
                // Bit 0 seen, bit 1 fresh, packed so the frame stays small.
                w.Byte(EntityPerceptionId); w.Long(m.EntityId); w.Byte(m.SightTiles);
                // One byte of count precedes the entries. Encode does not check the count, but
                // ReadPerception refuses any count above EntityPerception.MaxPerceived.
                w.Byte(m.PerceivedList.Count);
                foreach (var p in m.PerceivedList)
                {
                    // For example, Seen true and Fresh false gives 1, and both true gives 3.
                    // ReadPerception recovers each flag with its own mask.
                    w.Long(p.EntityId); w.Byte((p.Seen ? 1 : 0) | (p.Fresh ? 2 : 0));
                    w.Int(p.X); w.Int(p.Y);
                }
                break;
            case EntityHealth m:
                w.Byte(EntityHealthId); w.Long(m.EntityId);
                w.Int(m.Health); w.Int(m.MaxHealth); break;
            case PlayerDied m:
                w.Byte(PlayerDiedId); w.String(m.KilledBy); break;
            case RespawnRequest:
                w.Byte(RespawnRequestId); break;
            case PlayerTally m:
                // Kills go first and deaths second, each as a counted list. Read rebuilds them in
                // that order because C# evaluates constructor arguments left to right.
                w.Byte(PlayerTallyId); WriteCounts(w, m.Kills); WriteCounts(w, m.Deaths); break;
            case RankingRequest:
                w.Byte(RankingRequestId); break;
            case Ranking m:
                // The entry count comes first, then each name and kill count, and YourRank and
                // YourKills come after the list.
                w.Byte(RankingId); w.Byte(m.Top.Count);
                foreach (RankingEntry e in m.Top)
                {
                    w.String(e.Name); w.Int(e.Kills);
                }
                w.Int(m.YourRank); w.Int(m.YourKills); break;
            case PlayerRespawned m:
                w.Byte(PlayerRespawnedId); w.Int(m.X); w.Int(m.Y); w.Int(m.Health); break;
            case WorldClock m:
                w.Byte(WorldClockId); w.Long(m.MillisIntoDay); break;
            case EntityDied m:
                w.Byte(EntityDiedId); w.Long(m.EntityId); break;
            case EntityAlarm m:
                w.Byte(EntityAlarmId); w.Long(m.EntityId); break;
            case ChatSend m:
                w.Byte(ChatSendId); w.String(m.Text); w.Bool(m.Global); break;
            case ChatMessage m:
                w.Byte(ChatMessageId); w.Long(m.SenderId); w.String(m.SenderName);
                w.String(m.Text); w.Byte((int)m.Channel); break;
            case InventoryContents m:
                // Capacity, then the number of slots actually sent, then for each slot its index,
                // item type and count. ReadInventory checks both numbers and each index against
                // InventoryMaxSlots.
                w.Byte(InventoryContentsId); w.Byte(m.Capacity); w.Byte(m.Slots.Count);
                foreach (InventorySlot s in m.Slots)
                {
                    w.Byte(s.Index); w.String(s.ItemType); w.Short(s.Count);
                }
                break;
            case ButcherRequest m:
                w.Byte(ButcherRequestId); w.Long(m.BodyId); break;
            case EatRequest m:
                w.Byte(EatRequestId); w.Byte(m.Slot); break;
            case DropRequest m:
                w.Byte(DropRequestId); w.Byte(m.Slot); break;
            case TorchRequest m:
                w.Byte(TorchRequestId); w.Bool(m.Lit); break;
            case CraftRequest m:
                w.Byte(CraftRequestId); w.String(m.RecipeId); break;
            case GatherRequest m:
                w.Byte(GatherRequestId); w.Short(m.X); w.Short(m.Y); break;
            case PlayerHunger m:
                w.Byte(PlayerHungerId); w.Byte(m.Percent); break;
            case EquipRequest m:
                w.Byte(EquipRequestId); w.Byte(m.Slot); break;
            case UnequipRequest m:
                w.Byte(UnequipRequestId); w.Byte(m.SlotCode); break;
            case EquipmentContents m:
                // The wire carries no count for equipment, because the reader takes exactly
                // EquipSlotCount strings. A list of 6 therefore throws "Equipment needs 7 slots,
                // not 6" before any byte is written.
                if (m.Worn.Count != Codes.EquipSlotCount)
                {
                    throw new ProtocolException(
                        $"Equipment needs {Codes.EquipSlotCount} slots, not {m.Worn.Count}");
                }
                w.Byte(EquipmentContentsId);
                foreach (string item in m.Worn)
                {
                    w.String(item);
                }
                // Armour follows the fixed run of slot strings, which is where ReadEquipment
                // expects it.
                w.Short(m.Armour);
                break;
            case PlantState m:
                w.Byte(PlantStateId); w.Short(m.X); w.Short(m.Y); w.Bool(m.Picked); break;
            case DownloadRequest:
                w.Byte(DownloadRequestId); break;
            case DownloadInfo m:
                // Status, version, size, then the hash string; ReadDownloadInfo rejects a negative
                // size.
                w.Byte(DownloadInfoId); w.Byte((int)m.Status); w.String(m.Version);
                w.Long(m.Size); w.String(m.Sha256); break;
            case DownloadChunk m:
                // The length prefix tells ReadDownloadChunk how many raw bytes to take. That
                // reader refuses a length of zero or one above DownloadChunk.MaxBytes.
                w.Byte(DownloadChunkId); w.Int(m.Data.Length); w.Bytes(m.Data); break;
            case PlayerSkill m:
                w.Byte(PlayerSkillId); w.String(m.Skill); w.Int(m.Level); w.Byte(m.Percent); break;
            case WieldRequest m:
                w.Byte(WieldRequestId); w.String(m.Item); break;
            case EntityHolding m:
                w.Byte(EntityHoldingId); w.Long(m.EntityId); w.String(m.Item); break;
            case EntityLight m:
                w.Byte(EntityLightId); w.Long(m.EntityId); w.Bool(m.Lit); break;
            case EntityPose m:
                // Toward is read back as a signed byte, and ReadPose accepts only -1, 0 or 1.
                w.Byte(EntityPoseId); w.Long(m.EntityId); w.Byte((int)m.Pose); w.Byte(m.Toward); break;
            case EntityAnchor m:
                w.Byte(EntityAnchorId); w.Long(m.EntityId); w.Int(m.X); w.Int(m.Y); break;
            case TileChanged m:
                w.Byte(TileChangedId); w.Int(m.X); w.Int(m.Y); w.Int(m.TileGid); break;
            case EntityMoved m:
                w.Byte(EntityMovedId); w.Long(m.EntityId); w.Int(m.X); w.Int(m.Y);
                w.Short(m.StepTicks); break;
            case EntityDisappeared m:
                w.Byte(EntityDisappearedId); w.Long(m.EntityId); break;
            default:
                // Reached for any message type that has no case above, so nothing partial is
                // returned.
                throw new ProtocolException("No encoding for " + message.GetType().Name);
        }
        // Only the body is returned; any framing is applied by whatever sends the array.
        return w.ToArray();
    }

    /// <summary>A whole message back, refusing leftover bytes so a torn
    /// frame cannot hide.</summary>
    public static IMessage Decode(byte[] payload)
    {
        // The reader starts at the first byte of the payload, which must be the type id.
        WireReader r = new(payload);
        IMessage message = Read(r);
        // If the body is longer than the layout Read expects, Read stops early and this check
        // throws, naming the parsed type.
        if (r.Remaining != 0)
        {
            throw new ProtocolException(
                $"{r.Remaining} unexpected bytes after {message.GetType().Name}");
        }
        return message;
    }

    private static IMessage Read(WireReader r)
    {
        // Read as unsigned, so the value lies within 0 to 255. An id with no case here reaches the
        // default branch and throws.
        int type = r.UnsignedByte();
        switch (type)
        {
            case ClientHelloId:
                // C# evaluates arguments left to right, so the order of the reader calls inside
                // each constructor call is the wire order. Swapping two arguments of the same type
                // would silently swap the fields.
                return new ClientHello(r.Int());
            case ServerHelloId:
                return new ServerHello(r.Bool(), r.Int());
            case LoginRequestId:
                return new LoginRequest(r.String(), r.String());
            case LoginResultId:
                // The status byte passes through Code first, so an undefined status throws before
                // the email string is read.
                return new LoginResult(Code<LoginStatus>(r.UnsignedByte(), "login status"), r.String());
            case PingId:
                return new Ping(r.Long());
            case PongId:
                return new Pong(r.Long());
            case EnterWorldId:
                return new EnterWorld(r.String(), r.Int(), r.Int(), r.String(), r.Long(), r.String());
            case CharacterNeededId:
                return new CharacterNeeded();
            case CreateCharacterId:
                return new CreateCharacter(r.String());
            case CharacterRefusedId:
                return new CharacterRefused(Code<CharacterStatus>(r.UnsignedByte(), "character status"));
            case MoveRequestId:
                return new MoveRequest(r.Int(), Code<Direction>(r.UnsignedByte(), "direction"), r.Bool());
            case PlayerPositionId:
                return new PlayerPosition(r.Int(), r.Int(), r.Int());
            case EntityAppearedId:
                return new EntityAppeared(r.Long(), r.String(), r.String(), r.Int(), r.Int(), r.Int(), r.Int());
            case SetTargetId:
                return new SetTarget(r.Long());
            case TargetChangedId:
                return new TargetChanged(r.Long());
            case EntityDamagedId:
                return new EntityDamaged(r.Long(), r.Int(), r.Int(), r.Int());
            case EntityNeedsId:
                return new EntityNeeds(r.Long(), r.UnsignedByte(), r.UnsignedByte(), r.SignedByte());
            case EntityGoalId:
                return new EntityGoal(r.Long(), r.String(), r.Int(), r.Int());
            case EntityPerceptionId:
                // Messages with a counted list, fixed repetitions or range checks go through the
                // private helpers below.
                return ReadPerception(r);
            case EntityHealthId:
                return new EntityHealth(r.Long(), r.Int(), r.Int());
            case PlayerDiedId:
                return new PlayerDied(r.String());
            case RespawnRequestId:
                return new RespawnRequest();
            case PlayerTallyId:
                // Kills are read first and deaths second, matching the order in Encode.
                return new PlayerTally(ReadCounts(r), ReadCounts(r));
            case RankingRequestId:
                return new RankingRequest();
            case RankingId:
                return ReadRanking(r);
            case PlayerRespawnedId:
                return new PlayerRespawned(r.Int(), r.Int(), r.Int());
            case WorldClockId:
                return new WorldClock(r.Long());
            case EntityDiedId:
                return new EntityDied(r.Long());
            case EntityAlarmId:
                return new EntityAlarm(r.Long());
            case ChatSendId:
                return new ChatSend(r.String(), r.Bool());
            case ChatMessageId:
                return new ChatMessage(r.Long(), r.String(), r.String(), Code<ChatChannel>(r.UnsignedByte(), "chat channel"));
            case InventoryContentsId:
                return ReadInventory(r);
            case ButcherRequestId:
                return new ButcherRequest(r.Long());
            case EatRequestId:
                return new EatRequest(r.UnsignedByte());
            case DropRequestId:
                return new DropRequest(r.UnsignedByte());
            case TorchRequestId:
                return new TorchRequest(r.Bool());
            case CraftRequestId:
                return new CraftRequest(r.String());
            case GatherRequestId:
                return new GatherRequest(r.Short(), r.Short());
            case PlayerHungerId:
                return new PlayerHunger(r.UnsignedByte());
            case EquipRequestId:
                return new EquipRequest(r.UnsignedByte());
            case UnequipRequestId:
                return new UnequipRequest(r.UnsignedByte());
            case EquipmentContentsId:
                return ReadEquipment(r);
            case PlantStateId:
                return new PlantState(r.Short(), r.Short(), r.Bool());
            case DownloadRequestId:
                return new DownloadRequest();
            case DownloadInfoId:
                return ReadDownloadInfo(r);
            case DownloadChunkId:
                return ReadDownloadChunk(r);
            case PlayerSkillId:
                return new PlayerSkill(r.String(), r.Int(), r.UnsignedByte());
            case WieldRequestId:
                return new WieldRequest(r.String());
            case EntityHoldingId:
                return new EntityHolding(r.Long(), r.String());
            case EntityLightId:
                return new EntityLight(r.Long(), r.Bool());
            case EntityPoseId:
                return ReadPose(r);
            case EntityAnchorId:
                return new EntityAnchor(r.Long(), r.Int(), r.Int());
            case TileChangedId:
                return new TileChanged(r.Int(), r.Int(), r.Int());
            case EntityMovedId:
                return new EntityMoved(r.Long(), r.Int(), r.Int(), r.UnsignedShort());
            case EntityDisappearedId:
                return new EntityDisappeared(r.Long());
            default:
                throw new ProtocolException($"Unknown message type: {type}");
        }
    }

    /// <summary>
    /// Enum.ToObject turns the int into T without checking it, and Enum.IsDefined then rejects
    /// values with no named member. For example, a direction byte with no matching member throws
    /// "Unknown direction code: N", where N is the byte read.
    /// </summary>
    private static T Code<T>(int code, string what) where T : struct, Enum
    {
        T value = (T)Enum.ToObject(typeof(T), code);
        if (!Enum.IsDefined(typeof(T), value))
        {
            throw new ProtocolException($"Unknown {what} code: {code}");
        }
        return value;
    }

    /// <summary>
    /// Writes one byte of count, then each name and number in list order. ReadCounts reads them
    /// back the same way.
    /// </summary>
    private static void WriteCounts(WireWriter w, IReadOnlyList<(string Name, int Count)> counts)
    {
        // A player tallies few kinds, so one byte of count is plenty.
        w.Byte(counts.Count);
        foreach ((string name, int count) in counts)
        {
            w.String(name);
            w.Int(count);
        }
    }

    private static List<(string Name, int Count)> ReadCounts(WireReader r)
    {
        // The limit is checked before any entry is read. An oversized count therefore fails at
        // once, and the list capacity is never sized from a rejected count.
        int count = r.UnsignedByte();
        if (count > PlayerTally.MaxEntries)
        {
            throw new ProtocolException($"Too many tally entries: {count}");
        }
        List<(string, int)> counts = new(count);
        for (int i = 0; i < count; i++)
        {
            counts.Add((r.String(), r.Int()));
        }
        return counts;
    }

    private static Ranking ReadRanking(WireReader r)
    {
        // The announced count is checked against Ranking.MaxTop before any entry is read.
        int announced = r.UnsignedByte();
        if (announced > Ranking.MaxTop)
        {
            throw new ProtocolException($"Too many ranking entries: {announced}");
        }
        List<RankingEntry> top = new(announced);
        for (int i = 0; i < announced; i++)
        {
            // The name comes first, matching Ranking.Top's own order.
            top.Add(new RankingEntry(r.String(), r.Int()));
        }
        // Both trailing ints are read after the loop, first YourRank and then YourKills, matching
        // Encode.
        return new Ranking(top, r.Int(), r.Int());
    }

    private static EntityPerception ReadPerception(WireReader r)
    {
        // The order is the observer id, then the sight byte, then the count, as Encode writes
        // them.
        long entityId = r.Long();
        int sight = r.UnsignedByte();
        int count = r.UnsignedByte();
        if (count > EntityPerception.MaxPerceived)
        {
            throw new ProtocolException($"Too many perceived entries: {count}");
        }
        List<Perceived> perceived = new(count);
        for (int i = 0; i < count; i++)
        {
            long other = r.Long();
            // Only the two low bits are tested, so bits above bit 1 are ignored rather than
            // rejected. A flag byte of 4, for example, decodes as neither seen nor fresh.
            int flags = r.UnsignedByte();
            perceived.Add(new Perceived(
                other, (flags & 0b01) != 0, (flags & 0b10) != 0, r.Int(), r.Int()));
        }
        return new EntityPerception(entityId, sight, perceived);
    }

    private static InventoryContents ReadInventory(WireReader r)
    {
        // Capacity and count are both read before the check, because both are needed for it.
        int capacity = r.UnsignedByte();
        int count = r.UnsignedByte();
        // A byte of Capacity can claim 255, so anything over the slot
        // limit is damage.
        if (capacity > Codes.InventoryMaxSlots || count > Codes.InventoryMaxSlots)
        {
            throw new ProtocolException($"Too many inventory slots: {capacity}, {count}");
        }
        List<InventorySlot> slots = new(count);
        for (int i = 0; i < count; i++)
        {
            // Valid indexes run from 0 to InventoryMaxSlots minus 1, so with 25 slots an index of
            // 25 throws.
            int index = r.UnsignedByte();
            if (index >= Codes.InventoryMaxSlots)
            {
                throw new ProtocolException($"No inventory slot {index}");
            }
            slots.Add(new InventorySlot(index, r.String(), r.UnsignedShort()));
        }
        return new InventoryContents(capacity, slots);
    }

    private static EquipmentContents ReadEquipment(WireReader r)
    {
        // No count is read here. Exactly EquipSlotCount strings are taken, mirroring the length
        // check in Encode.
        List<string> worn = new(Codes.EquipSlotCount);
        for (int i = 0; i < Codes.EquipSlotCount; i++)
        {
            worn.Add(r.String());
        }
        // Armour is read after the slot strings, because the list must be complete before this
        // call.
        return new EquipmentContents(worn, r.UnsignedShort());
    }

    private static EntityPose ReadPose(WireReader r)
    {
        long entityId = r.Long();
        // The pose code is checked before the direction byte is read, so a bad pose fails first.
        Pose pose = Code<Pose>(r.UnsignedByte(), "pose");
        // Read as signed so that -1 comes back as -1 and not as 255.
        int toward = r.SignedByte();
        if (toward is < -1 or > 1)
        {
            throw new ProtocolException($"Bad pose direction: {toward}");
        }
        return new EntityPose(entityId, pose, toward);
    }

    private static DownloadInfo ReadDownloadInfo(WireReader r)
    {
        DownloadStatus status = Code<DownloadStatus>(r.UnsignedByte(), "download status");
        string version = r.String();
        long size = r.Long();
        // The size is checked before the hash string is read, so a negative size throws without
        // consuming the rest.
        if (size < 0)
        {
            throw new ProtocolException($"Negative download size: {size}");
        }
        return new DownloadInfo(status, version, size, r.String());
    }

    private static DownloadChunk ReadDownloadChunk(WireReader r)
    {
        // A chunk stays within 64 KiB.
        int length = r.Int();
        // A length of zero is refused as well as an oversized one, so a chunk always carries at
        // least one byte.
        if (length <= 0 || length > DownloadChunk.MaxBytes)
        {
            throw new ProtocolException($"Bad download chunk length: {length}");
        }
        // Takes exactly the announced number of bytes. Decode's leftover check then catches a
        // length prefix that was smaller than the data actually sent.
        return new DownloadChunk(r.Bytes(length));
    }
}
