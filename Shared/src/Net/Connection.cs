using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using AdventureMMO.Protocol;
using Org.BouncyCastle.Tls;

namespace AdventureMMO.Net;

/// <summary>
/// A TLS-protected TCP connection speaking length-prefixed messages.
/// Trust is by fingerprint, not by path: the server's certificate must be the exact
/// certificate the client was built with (<see cref="PinnedTlsClient"/>). TLS 1.3 only.
///
/// The TLS protocol object is not thread-safe, so everything that touches it goes
/// through one lock: the reader thread feeding it and the game loop writing to it.
/// </summary>
public sealed class Connection : ITransport
{
    private readonly ConcurrentQueue<IMessage> incoming = new();
    private readonly BlockingCollection<byte[]> outgoing = new();
    private readonly Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
    private readonly TlsClientProtocol tls = new();
    private readonly object tlsLock = new();
    /// <summary>
    /// These fields are volatile because the reader and writer threads set them and the game loop
    /// reads them.
    /// </summary>
    private volatile ConnectionState state = ConnectionState.Connecting;
    private volatile string error = "";

    public ConnectionState State => state;
    public string Error => error;

    /// <param name="host">The server's host name or IP.</param>
    /// <param name="certificatePem">The server certificate this client trusts (the same file the server serves).</param>
    public Connection(string host, int port, string certificatePem)
    {
        var pinned = X509Certificate2.CreateFromPem(certificatePem);
        var thread = new Thread(() => Run(host, port, pinned)) { IsBackground = true, Name = "server-reader" };
        thread.Start();
    }

    public void Send(IMessage message)
    {
        // Send never blocks the game loop; frames are queued for the writer thread.
        if (state == ConnectionState.Closed) return;
        try { outgoing.Add(Frame(message)); }
        catch (InvalidOperationException) { } // closed between the check and the add: the session already saw it
    }

    public List<IMessage> Poll()
    {
        var messages = new List<IMessage>();
        while (incoming.TryDequeue(out var message)) messages.Add(message);
        return messages;
    }

    public void Dispose()
    {
        // A close_notify can only be sent over an established session; otherwise the socket is
        // simply closed.
        if (state == ConnectionState.Open)
        {
            try { lock (tlsLock) { tls.Close(); Flush(); } }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        }
        Close("");
    }

    private void Run(string host, int port, X509Certificate2 pinned)
    {
        try
        {
            socket.Connect(host, port);
            Handshake(new PinnedTlsClient(pinned));
            state = ConnectionState.Open;
            // The writer starts only after the handshake, so application data never enters the TLS
            // engine mid-handshake.
            new Thread(Write) { IsBackground = true, Name = "server-writer" }.Start();
            Read();
            Close("The server closed the connection");
        }
        catch (TlsFatalAlert a) when (a.AlertDescription == AlertDescription.bad_certificate)
        {
            Close("This isn't the server this client knows (its certificate isn't the one this client trusts)");
        }
        catch (TlsException e)
        {
            // Any other TLS failure.
            Close("This isn't the server this client knows (" + e.Message + ")");
        }
        catch (SocketException) when (state == ConnectionState.Connecting)
        {
            Close($"Can't reach the server at {host}:{port}");
        }
        catch (ProtocolException e)
        {
            Close("The server sent something this client doesn't understand: " + e.Message);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            Close("The connection was lost");
        }
    }

    private void Handshake(TlsClient client)
    {
        lock (tlsLock) { tls.Connect(client); Flush(); }
        var chunk = new byte[16 * 1024];
        while (true)
        {
            // IsHandshaking is read under the lock because the TLS object is not thread-safe.
            lock (tlsLock) { if (!tls.IsHandshaking) return; }
            int read = socket.Receive(chunk);
            if (read <= 0) throw new IOException("The server closed the connection during the handshake");
            lock (tlsLock) { tls.OfferInput(chunk, 0, read); Flush(); }
        }
    }

    private void Read()
    {
        var frames = new FrameBuffer();
        var chunk = new byte[64 * 1024];
        var buffer = new byte[64 * 1024];
        // The chunk that finished the handshake may have carried application data too, so the first
        // pass takes what the TLS engine already holds before waiting on the socket.
        var first = true;
        while (state == ConnectionState.Open)
        {
            int read = first ? 0 : socket.Receive(chunk);
            if (read <= 0 && !first) return;
            first = false;

            bool closed;
            lock (tlsLock)
            {
                if (read > 0) tls.OfferInput(chunk, 0, read);
                Flush();
                int available;
                while ((available = tls.GetAvailableInputBytes()) > 0)
                {
                    int wanted = tls.ReadInput(buffer, 0, Math.Min(available, buffer.Length));
                    frames.Add(buffer, wanted);
                }
                closed = tls.IsClosed; // the server closed the connection
            }
            foreach (var message in frames.Messages()) incoming.Enqueue(message);
            if (closed) return;
        }
    }

    private void Write()
    {
        try
        {
            // Completes when the queue is sealed and drained (Close).
            foreach (var payload in outgoing.GetConsumingEnumerable())
            {
                lock (tlsLock)
                {
                    // Once the TLS session is closed, queued payloads are abandoned instead of
                    // being written.
                    if (tls.IsClosed) return;
                    tls.WriteApplicationData(payload, 0, payload.Length);
                    Flush();
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            Close("The connection was lost");
        }
    }

    /// <summary>Sends everything the TLS engine has produced. The caller holds <see cref="tlsLock"/>.</summary>
    private void Flush()
    {
        int available;
        while ((available = tls.GetAvailableOutputBytes()) > 0)
        {
            var record = new byte[available];
            int n = tls.ReadOutput(record, 0, available);
            socket.Send(record, 0, n, SocketFlags.None);
        }
    }

    private void Close(string why)
    {
        // The first reason wins, so a later generic close can't overwrite a more specific error.
        // Sealing the queue and closing the socket are safe to repeat.
        if (state != ConnectionState.Closed)
        {
            error = why;
            state = ConnectionState.Closed;
        }
        outgoing.CompleteAdding();
        socket.Close();
    }

    /// <summary>Length-prefixed frame: int32 big-endian length, then that many bytes of one message.</summary>
    public static byte[] Frame(IMessage message)
    {
        var payload = Codec.Encode(message);
        var frame = new byte[4 + payload.Length];
        frame[0] = (byte)(payload.Length >> 24);
        frame[1] = (byte)(payload.Length >> 16);
        frame[2] = (byte)(payload.Length >> 8);
        frame[3] = (byte)payload.Length;
        payload.CopyTo(frame, 4);
        return frame;
    }
}

/// <summary>
/// The TLS client side of the pin: the server's first certificate must equal the pinned one
/// byte for byte and be within its validity period; no client certificate is offered.
/// </summary>
internal sealed class PinnedTlsClient : DefaultTlsClient
{
    private readonly X509Certificate2 pinned;

    public PinnedTlsClient(X509Certificate2 pinned)
        : base(new Org.BouncyCastle.Tls.Crypto.Impl.BC.BcTlsCrypto(new Org.BouncyCastle.Security.SecureRandom()))
    {
        this.pinned = pinned;
    }

    protected override Org.BouncyCastle.Tls.ProtocolVersion[] GetSupportedVersions() => Org.BouncyCastle.Tls.ProtocolVersion.TLSv13.Only();

    public override TlsAuthentication GetAuthentication() => new PinnedAuthentication(pinned);

    private sealed class PinnedAuthentication : TlsAuthentication
    {
        private readonly X509Certificate2 pinned;

        public PinnedAuthentication(X509Certificate2 pinned) => this.pinned = pinned;

        public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
        {
            var certificateList = serverCertificate.Certificate;
            var now = DateTime.Now;
            // Only the leaf certificate is compared; no chain or host name check is made. The
            // validity period is read from the pinned copy, in local time.
            bool ok = certificateList is { IsEmpty: false }
                && certificateList.GetCertificateAt(0).GetEncoded().AsSpan().SequenceEqual(pinned.RawData)
                && now >= pinned.NotBefore && now <= pinned.NotAfter;
            if (!ok) throw new TlsFatalAlert(AlertDescription.bad_certificate);
        }

        public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) => null; // no client certificates
    }
}
