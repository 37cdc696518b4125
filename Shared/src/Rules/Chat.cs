using System.Globalization;
using System.Text;
using AdventureMMO.Protocol;

namespace AdventureMMO.Rules;

/// <summary>What chat is, for the client, the console and the server alike.</summary>
public static class ChatRules
{
    /// <summary>At most, after cleaning.</summary>
    public const int MaxChars = 200;

    /// <summary>Tidies a message of what would make it look wrong: whitespace and control characters become single spaces, invisible ones go, and it is trimmed.</summary>
    /// <param name="text">What was typed.</param>
    /// <returns>What to send, possibly nothing.</returns>
    public static string Clean(string text)
    {
        if (text is null)
        {
            return "";
        }
        var result = new StringBuilder();
        int count = 0;
        bool gap = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format)
            {
                continue; // zero-width and the rest: they vanish
            }
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune))
            {
                gap = true;
                continue;
            }
            if (gap && result.Length > 0)
            {
                result.Append(' ');
                count++;
            }
            gap = false;
            if (count >= MaxChars)
            {
                break;
            }
            result.Append(rune.ToString());
            count++;
        }
        return result.ToString().TrimEnd(); // a gap just before the cap would leave a space at the end
    }
}

/// <summary>The chat box: what has been said (plus what the client shows afterwards), what to type today (/g for everyone, /mute name), each message over the speaker's head held to a length.</summary>
public sealed class Chat
{
    /// <summary>Lines kept.</summary>
    public const int Kept = 50;

    /// <summary>The commands, for a slash that is not one.</summary>
    public const string Help = "Say something, or /g to talk to everyone, /mute name, /unmute name.";

    /// <summary>The hint, for the box.</summary>
    public const string Hint = "Enter to say it to those around you, /g for everyone, Esc to cancel.";

    /// <summary>At most characters of text over someone's head.</summary>
    public const int BubbleMaxChars = 120;

    private readonly LinkedList<Line> lines = new();
    private readonly HashSet<string> muted = new();
    private long nextId = 1;

    /// <summary>What to send of what was typed: a slash command (it is handled, and what is to go onwards comes back; /g everyone, /mute name, /unmute name) or plain text (local chat), or nothing at all (empty or not allowed, said back).</summary>
    /// <param name="input">What was typed.</param>
    public ChatSend Typed(string input)
    {
        string text = input.Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (!text.StartsWith('/'))
        {
            return Send(text, global: false);
        }
        string[] parts = text.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
        string command = parts[0].ToLowerInvariant();
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (command)
        {
            case "/g" or "/global":
                return Send(rest, global: true);
            case "/mute":
                if (rest.Length == 0)
                {
                    Note("Who? /mute name");
                }
                else
                {
                    muted.Add(Key(rest));
                    Note($"You won't see {rest}'s messages any more (/unmute {rest} to undo).");
                }
                return null;
            case "/unmute":
                if (muted.Remove(Key(rest)))
                {
                    Note($"You'll see {rest}'s messages again.");
                }
                else
                {
                    Note(rest.Length == 0 ? "Who? /unmute name" : $"{rest} isn't muted.");
                }
                return null;
            default:
                Note(Help);
                return null;
        }
    }

    private static ChatSend Send(string text, bool global)
    {
        string clean = ChatRules.Clean(text);
        return clean.Length == 0 ? null : new ChatSend(clean, global);
    }

    /// <summary>A message that came in: whether to show it (what is local, what is shouted, and what the operator said, unless the speaker is muted).</summary>
    /// <param name="senderName">Whose, for the line and for mute.</param>
    /// <param name="text">What was said.</param>
    /// <param name="channel">Where.</param>
    public bool Received(string senderName, string text, ChatChannel channel)
    {
        if (channel == ChatChannel.System)
        {
            Note(text);
            return true;
        }
        if (IsMuted(senderName))
        {
            return false;
        }
        bool global = channel == ChatChannel.Global;
        Add((global ? "[All] " : "") + senderName + ": " + text, global ? Kind.Global : Kind.Local);
        return true;
    }

    /// <summary>What to show over someone's head of a message: the start, held to BubbleMaxChars with "…" after.</summary>
    /// <param name="text">What was said.</param>
    public static string Bubble(string text) => text.EnumerateRunes().Count() <= BubbleMaxChars
        ? text
        : string.Concat(text.EnumerateRunes().Take(BubbleMaxChars)) + "…";

    /// <summary>Whose messages are <see langword="not"/> shown.</summary>
    /// <param name="name">Name.</param>
    public bool IsMuted(string name) => muted.Contains(Key(name));

    /// <summary>A line said by no one in particular: help, joining and leaving, and such.</summary>
    /// <param name="text">Text.</param>
    public void Note(string text) => Add(text, Kind.Note);

    /// <summary>The most recent lines, oldest first.</summary>
    /// <param name="count">Count.</param>
    public IReadOnlyList<Line> Latest(int count) => lines.Skip(Math.Max(0, lines.Count - count)).ToList();

    /// <summary>Adds a line, dropping the oldest when the window is full.</summary>
    /// <param name="text">Text.</param>
    /// <param name="kind">Kind.</param>
    private void Add(string text, Kind kind)
    {
        lines.AddLast(new Line(nextId++, text, kind));
        while (lines.Count > Kept)
        {
            lines.RemoveFirst();
        }
    }

    private static string Key(string name) => name.Trim().ToLowerInvariant();

    /// <summary>One line in the chat box.</summary>
    /// <param name="Id">Id.</param>
    /// <param name="Text">What was said, including <c>Name:</c> and who.</param>
    /// <param name="Kind">Who said it to whom.</param>
    public sealed record Line(long Id, string Text, Kind Kind);

    /// <summary>Whose words what is.</summary>
    public enum Kind
    {
        Local,
        Global,

        /// <summary>What the client or the server said into the box: its own help, joining and leaving, and such.</summary>
        Note,
    }
}
