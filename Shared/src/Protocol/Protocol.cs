/*
 * Defines the protocol's messages as immutable records under the IMessage marker, so each message
 * compares by value.
 */
using System;

namespace AdventureMMO.Protocol;

/// <summary>A message of the wire protocol, either way.</summary>
public interface IMessage;

public sealed record ServerHello(bool Accepted, int ProtocolVersion) : IMessage;

public sealed record DownloadRequest : IMessage;

public sealed record DownloadInfo(
    DownloadStatus Status, string Version, long Size, string? Sha256)
    : IMessage;

public sealed record DownloadChunk(byte[] Data) : IMessage
{
    /// <summary>
    /// 0x10000 is 65536 bytes.
    /// </summary>
    public const int MaxBytes = 0x10000;

    /// <summary>
    /// Compares Data byte by byte, because default record equality would compare only the array
    /// references, so two chunks with equal contents would differ.
    /// </summary>
    public bool Equals(DownloadChunk? other) =>
        other is not null && Data.AsSpan().SequenceEqual(other.Data);
    /// <summary>
    /// Hashing on the length gives equal chunks equal hashes, since equal byte sequences always
    /// share a length.
    /// </summary>
    public override int GetHashCode() => Data.Length;
}

public sealed record LoginRequest(string Email, string Password) : IMessage;

public sealed record LoginResult(LoginStatus Status, string Email) : IMessage;

public sealed record CharacterNeeded : IMessage;

public sealed record CreateCharacter(string Name) : IMessage;

public sealed record CharacterRefused(CharacterStatus Status) : IMessage;

public sealed record EnterWorld(
    string MapName, int X, int Y, string MapChecksum, long PlayerId,
    string PlayerName) : IMessage;

public sealed record Ping(long Stamp) : IMessage;
