/*
 * Exercises App.Db end to end against the shared data folder. It covers saving a chat turn with an
 * attachment and parsed reasoning, lifting think tags out of stored content, the history order,
 * and deleting messages and chats together with their attachment folders. Each test filters to the
 * ids it created, because other tests in the AppData collection write to the same database.
 */
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

[Collection("AppData")]
public class DatabaseTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so Initialize runs before each one. The history test
    /// calls it again to show that a repeated call keeps the data.
    /// </summary>
    public DatabaseTests() => App.Db.Initialize();

    /// <summary>A stored attachment: its own folder under the data root, holding the file.</summary>
    private static string StoredFile(string name, string text)
    {
        // Each file gets its own GUID-named folder, so the deletion test can tell each
        // attachment's folder apart and check that it is removed with its message.
        var dir = Directory.CreateDirectory(Path.Combine(AppPaths.Root, "attachments", Guid.NewGuid().ToString("N")));
        var path = Path.Combine(dir.FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Chat times are whole seconds.</summary>
    private static void WaitForNextSecond()
    {
        // Polls every 20 ms until the Unix second changes, so the next write gets a strictly later
        // time than the ones before it.
        var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() == start) Thread.Sleep(20);
    }

    [Fact]
    public async Task ChatTurnWithAttachmentAndReasoningRoundTrips()
    {
        var chatId = App.Db.CreateChat("Trip plan", "model-a");
        var file = StoredFile("notes.txt", "Pack light.");
        var text = await TextExtractor.ExtractAsync(file, "text/plain");
        var userId = App.Db.AddMessage(chatId, "user", "Read my notes");
        // 11 is the byte length of "Pack light.".
        App.Db.AddAttachment(userId, "notes.txt", file, "text/plain", 11, text);

        // The reply streams through the parser; its reasoning is saved beside the answer.
        var parser = new ReasoningParser();
        string answer = "", reasoning = "";
        // The open tag is split across two pieces, so the parser must hold back "<thi" until it
        // sees the rest. The four pieces yield visible "Take one bag." and thinking "They want
        // tips".
        foreach (var piece in new[] { "<thi", "nk>They want", " tips</think>", "Take one bag." })
        {
            var c = parser.Consume(piece);
            answer += c.Visible;
            reasoning += c.Thinking;
        }
        App.Db.AddMessage(chatId, "assistant", answer, "Tiny · F32", reasoning, 1500);
        // Changing the model afterwards must show up on the chat row, while the title stays as
        // created.
        App.Db.UpdateChatModel(chatId, "model-b");

        var messages = App.Db.GetMessages(chatId);
        Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => m.Role));
        var att = Assert.Single(messages[0].Attachments);
        Assert.Equal(("notes.txt", file, "text/plain", 11L, "Pack light."),
            (att.OriginalFilename, att.StoragePath, att.MimeType, att.SizeBytes, att.ExtractedText));
        Assert.Equal(userId, att.MessageId);
        // A message saved without reasoning reads back as an empty string, not null.
        Assert.Equal("", messages[0].Reasoning);
        Assert.Equal(("Take one bag.", "They want tips", 1500, "Tiny · F32"),
            (messages[1].Content, messages[1].Reasoning, messages[1].ReasoningDurationMs, messages[1].ModelName));
        Assert.Empty(messages[1].Attachments);

        var chat = App.Db.GetChats().Single(c => c.Id == chatId);
        Assert.Equal(("Trip plan", "model-b", true), (chat.Title, chat.ModelId, chat.HasReasoning));
    }

    [Fact]
    public void LegacyThinkTagsInContentAreLiftedIntoReasoning()
    {
        var chatId = App.Db.CreateChat("Old", "m");
        // Tags stored inside content are expected to be stripped on read. Content and reasoning
        // are trimmed and the duration is 0. An unclosed tag makes everything after it reasoning.
        App.Db.AddMessage(chatId, "assistant", "<think> plan\n</think>\n\nAfter");
        App.Db.AddMessage(chatId, "assistant", "Answer? <think>never closed");

        var m = App.Db.GetMessages(chatId);
        Assert.Equal(("After", "plan", 0), (m[0].Content, m[0].Reasoning, m[0].ReasoningDurationMs));
        Assert.Equal(("Answer?", "never closed"), (m[1].Content, m[1].Reasoning));
        Assert.True(App.Db.GetChats().Single(c => c.Id == chatId).HasReasoning);
    }

    [Fact]
    public void HistoryListsPinnedFirstThenNewest()
    {
        var pinned = App.Db.CreateChat("Pinned <think></think>", "m");
        var older = App.Db.CreateChat("Older", "m");
        var plain = App.Db.CreateChat("Plain", "m");
        // Pinned, older and plain may share a creation second; the wait forces newer into a later
        // one.
        WaitForNextSecond();
        var newer = App.Db.CreateChat("Newer", "m");
        App.Db.SetPinned(pinned, true);
        App.Db.SetCouncil(plain, true);
        App.Db.SetCouncilOn(older, true);
        // A rename keeps the chat where it was; a message moves it to the top. An empty
        // reasoning is no reasoning.
        App.Db.RenameChat(older, "Renamed");
        App.Db.AddMessage(pinned, "assistant", "Fine.", reasoning: "");
        WaitForNextSecond();
        // Order trace: this message moves plain past newer into the latest second, the rename
        // leaves older last, and pinned leads regardless of time.
        App.Db.AddMessage(plain, "user", "hi");
        App.Db.Initialize();

        var mine = App.Db.GetChats().Where(c => new[] { pinned, older, plain, newer }.Contains(c.Id)).ToList();
        Assert.Equal(new[] { pinned, plain, newer, older }, mine.Select(c => c.Id));
        // The empty think tags in the pinned chat's title are expected to be dropped.
        Assert.Equal(new[] { "Pinned", "Plain", "Newer", "Renamed" }, mine.Select(c => c.Title));
        Assert.Equal(new[] { true, false, false, false }, mine.Select(c => c.IsPinned));
        // IsCouncil and CouncilOn are separate flags, set by SetCouncil and SetCouncilOn
        // respectively.
        Assert.Equal((true, false), (mine[1].IsCouncil, mine[1].CouncilOn));
        Assert.Equal((false, true), (mine[3].IsCouncil, mine[3].CouncilOn));
        // The empty reasoning saved on pinned's message does not count as reasoning.
        Assert.False(mine[0].HasReasoning);
    }

    [Fact]
    public void DeletingAMessageOrChatDeletesItsAttachmentFolders()
    {
        var chatId = App.Db.CreateChat("Files", "m");
        var first = App.Db.AddMessage(chatId, "user", "one");
        var second = App.Db.AddMessage(chatId, "user", "two");
        var a = StoredFile("a.txt", "a");
        var b = StoredFile("b.txt", "b");
        App.Db.AddAttachment(first, "a.txt", a, "text/plain", 1, null);
        App.Db.AddAttachment(second, "b.txt", b, "text/plain", 1, null);
        // A null extracted text reads back as an empty string.
        Assert.Equal("", App.Db.GetMessages(chatId)[0].Attachments[0].ExtractedText);

        App.Db.DeleteMessage(first);
        Assert.False(Directory.Exists(Path.GetDirectoryName(a)));
        Assert.True(File.Exists(b));
        Assert.Equal(new[] { second }, App.Db.GetMessages(chatId).Select(m => m.Id));

        App.Db.DeleteChat(chatId);
        Assert.False(Directory.Exists(Path.GetDirectoryName(b)));
        Assert.DoesNotContain(App.Db.GetChats(), c => c.Id == chatId);
        Assert.Empty(App.Db.GetMessages(chatId));
        // Only each attachment's own folder is removed; the shared attachments root stays.
        Assert.True(Directory.Exists(Path.Combine(AppPaths.Root, "attachments")));
    }
}
