/*
 * Exercises the chat model through its public calls. Typed turns what the player enters into an
 * outgoing ChatSend or a local command, Received filters and records incoming lines, and Latest
 * reads the kept window. The static Bubble and ChatRules.Clean shape text. Each test builds a
 * fresh Chat, so mutes and line ids start over.
 */
using AdventureMMO.Protocol;
using AdventureMMO.Rules;

namespace AdventureMMO.Tests.Rules;

public class ChatTests
{
    [Theory]
    [InlineData("  hello \t there ", "hello there", false)]
    [InlineData("/g  all of you", "all of you", true)]
    [InlineData("/GLOBAL hi", "hi", true)]
    [InlineData("a\u200Bb", "ab", false)]
    [InlineData("   ", null, false)]
    [InlineData("/g", null, false)]
    public void Typed_text_is_sent_cleaned(string input, string? text, bool global)
    {
        var chat = new Chat();

        // The sent text is cleaned: whitespace runs become one space and zero-width characters
        // vanish. A leading /g or /GLOBAL, in any case, only sets the global flag. Input left
        // empty after that gives null, and sending adds nothing to the local window.
        Assert.Equal(text is null ? null : new ChatSend(text, global), chat.Typed(input));
        Assert.Empty(chat.Latest(9));
    }

    [Theory]
    [InlineData("/mute", "Who? /mute name")]
    [InlineData("/unmute", "Who? /unmute name")]
    [InlineData("/unmute Bob", "Bob isn't muted.")]
    [InlineData("/dance now", Chat.Help)]
    [InlineData("/mute Bob ", "You won't see Bob's messages any more (/unmute Bob to undo).")]
    public void Commands_answer_with_a_note(string input, string note)
    {
        var chat = new Chat();

        Assert.Null(chat.Typed(input));
        Assert.Equal([new Chat.Line(1, note, Chat.Kind.Note)], chat.Latest(9));
    }

    [Fact]
    public void A_muted_sender_is_hidden_until_unmuted_but_system_lines_always_show()
    {
        var chat = new Chat();
        chat.Typed("/mute bob");

        // Names match ignoring case and surrounding spaces. A System line still shows from a muted
        // sender and is stored as a Note.
        Assert.False(chat.Received(" BOB", "hi", ChatChannel.Local));
        Assert.True(chat.Received("Bob", "restart soon", ChatChannel.System));
        chat.Typed("/unmute BOB");
        Assert.True(chat.Received("Bob", "hey", ChatChannel.Global));
        Assert.True(chat.Received("Ann", "yo", ChatChannel.Local));
        Assert.Equal(
            [("restart soon", Chat.Kind.Note), ("You'll see BOB's messages again.", Chat.Kind.Note),
             ("[All] Bob: hey", Chat.Kind.Global), ("Ann: yo", Chat.Kind.Local)],
            chat.Latest(4).Select(l => (l.Text, l.Kind)));
    }

    [Fact]
    public void The_window_keeps_the_latest_50_lines()
    {
        var chat = new Chat();
        for (var i = 1; i <= 60; i++) chat.Note("n" + i);

        var lines = chat.Latest(100);
        Assert.Equal(Chat.Kept, lines.Count);
        // Sixty notes with a window of 50 leave ids 11 to 60, oldest first.
        Assert.Equal((11, "n11"), (lines[0].Id, lines[0].Text));
        Assert.Equal(["n59", "n60"], chat.Latest(2).Select(l => l.Text));
    }

    [Theory]
    [InlineData(120, 120, "")]
    [InlineData(121, 120, "…")]
    public void Bubble_holds_to_120_characters(int length, int kept, string tail)
    {
        // Each emoji is two UTF-16 units, so the limit counts symbols, not string length. At 121
        // the bubble keeps 120 and adds an ellipsis.
        var smile = string.Concat(Enumerable.Repeat("\U0001F600", length));

        Assert.Equal(string.Concat(Enumerable.Repeat("\U0001F600", kept)) + tail, Chat.Bubble(smile));
    }

    [Theory]
    [InlineData("  a \t\n b\u0007c  ", "a b c")]
    [InlineData("a\u200B\u200Db\uFEFF", "ab")]
    [InlineData("\u00A0x\u2003y", "x y")]
    [InlineData(null, "")]
    public void Clean(string? text, string clean) => Assert.Equal(clean, ChatRules.Clean(text!));

    [Theory]
    [InlineData("", 250, 200)]
    [InlineData("y", 199, 199)]
    [InlineData("y", 198, 200)]
    public void Clean_holds_to_200_characters_and_never_ends_in_a_space(string after, int xs, int length)
    {
        // With 199 x's the input is 201 characters, and its first 200 end in the space. That space
        // is trimmed, leaving 199. With 198 x's the input is exactly 200 and stays whole.
        var clean = ChatRules.Clean(new string('x', xs) + " " + after);

        Assert.Equal(length, clean.Length);
        Assert.Equal(clean.Trim(), clean);
    }
}
