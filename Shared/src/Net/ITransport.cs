using AdventureMMO.Protocol;

namespace AdventureMMO.Net;

/// <summary>
/// Error is only meaningful once a connect has failed.
/// </summary>
public enum ConnectionState { Connecting, Open, Closed }

/// <summary>How a client transport gets its messages across:
/// directly over authenticated TLS, or as blobs on Steam lobby
/// messaging. The rest of the client only sees this - never sockets or Steam.</summary>
public interface ITransport : IDisposable
{
    ConnectionState State { get; }

    /// <summary>Why a connect failed, for the title screen.</summary>
    string? Error { get; }

    /// <summary>Queue a message for sending (non-blocking).</summary>
    void Send(IMessage message);

    /// <summary>Take the messages that have arrived so far, oldest first.</summary>
    List<IMessage> Poll();
}

/// <summary>
/// Chooses which ITransport a client builds: direct TLS or Steam lobby messaging.
/// </summary>
public enum Distribution { Direct, Steam }
