/*
 * Gathers decrypted bytes and cuts out complete frames (four-byte big-endian length, then the
 * payload) for Codec to decode; the reader calls Add per chunk, then Messages, and a partial frame
 * waits for later bytes.
 */
using AdventureMMO.Protocol;

namespace AdventureMMO.Net;

/// <summary>Reassembles length-prefixed frames from a TCP byte stream.</summary>
public sealed class FrameBuffer
{
    private const int HeaderBytes = 4;

    private byte[] pending = new byte[4096];
    private int length;

    public void Add(byte[] data, int count)
    {
        // Grows to double, or to exactly fit: 4096 holding 4000 plus 10000 becomes 14000.
        if (length + count > pending.Length)
            Array.Resize(ref pending, Math.Max(pending.Length * 2, length + count));
        Array.Copy(data, 0, pending, length, count);
        length += count;
    }

    public IEnumerable<IMessage> Messages()
    {
        var messages = new List<IMessage>();
        int consumed = 0;
        while (length - consumed >= HeaderBytes)
        {
            int payload = (pending[consumed] << 24) | (pending[consumed + 1] << 16) | (pending[consumed + 2] << 8) | pending[consumed + 3];
            // A zero, negative or oversized length throws at once, before waiting for its payload.
            if (payload <= 0 || payload > Codec.MaxFrameBytes) throw new ProtocolException($"Invalid frame length: {payload}");
            if (length - consumed < HeaderBytes + payload) break;
            messages.Add(Codec.Decode(pending.AsSpan(consumed + HeaderBytes, payload).ToArray()));
            consumed += HeaderBytes + payload;
        }
        // Moves the unread tail to the front so the next Add appends after it.
        Array.Copy(pending, consumed, pending, 0, length - consumed);
        length -= consumed;
        return messages;
    }
}
