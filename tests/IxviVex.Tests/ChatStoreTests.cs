/*
 * Exercises the encrypted chat-history and usage stores against their real files under the user's
 * local application data folder. Each test starts from cleared stores and, when it needs malformed
 * or foreign content, writes the files itself with WriteProtected before checking what LoadAll
 * returns or throws. The history store skips a bad file or a bad message and keeps the rest, while
 * the usage store rejects its whole single file when one dated record is invalid. Save, Delete and
 * Record are checked to refuse the same inputs that loading would drop, and to write nothing when
 * they refuse.
 */
using System.Security.Cryptography;
using System.Text;
using IxviVex.AI.Models;
using IxviVex.AI.Storage;
using Xunit;

namespace IxviVex.Tests;

/// <summary>
/// The chat-history and usage stores as the chat pane calls them: save after each reply, load on
/// open, delete, delete all, record usage and reload it.
/// </summary>
public sealed class ChatStoreTests
{
    /// <summary>
    /// The paths are rebuilt here so tests can plant and inspect files where the stores read and
    /// write them; if the stores moved their folder, these tests would write where nothing loads.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Miverel", "IxviVex");
    private static readonly string HistoryFolder = Path.Combine(DataFolder, "ChatHistory");
    /// <summary>
    /// Every usage record lives in this one file, which is why one invalid record can fail the
    /// whole load below.
    /// </summary>
    private static readonly string UsagePath = Path.Combine(DataFolder, "Usage", "usage.dat");

    /// <summary>
    /// xUnit constructs the class once per test, so both Clear calls run before every test method.
    /// </summary>
    public ChatStoreTests()
    {
        // Other test classes may use the same stores; tests run one at a time, so each starts empty.
        new AIChatHistoryStore().Clear();
        new AIUsageStore().Clear();
    }

    [Fact]
    public void History_SavedChatsLoadPinnedFirst_AndDeleteAndClearRemoveThem()
    {
        var store = new AIChatHistoryStore();
        // Dated three days back, so its first place in LoadAll comes from IsPinned and not from
        // recency.
        var pinned = new ChatConversation
        {
            Provider = AIProvider.Claude,
            ModelId = "claude-test",
            IsPinned = true,
            UpdatedUtc = DateTimeOffset.UtcNow.AddDays(-3),
            Messages = [AIChatMessage.User("Count the walls"), AIChatMessage.Assistant("There are 12 walls.")]
        };
        // No Id or date is set: the test relies on the defaults ChatConversation supplies, and
        // Save accepts the default Id.
        var recent = new ChatConversation { Provider = AIProvider.Ollama, ModelId = "llama3" };
        store.Save(pinned);
        store.Save(recent);
        // The chat saves again after every reply; the conversation keeps its one file.
        recent.Title = "Renamed";
        store.Save(recent);

        var loaded = store.LoadAll();
        // Exactly these two Ids, in this order, also show that the third Save replaced the first
        // file of recent instead of adding one.
        Assert.Equal([pinned.Id, recent.Id], loaded.Select(conversation => conversation.Id));
        Assert.Equal(pinned.Messages, loaded[0].Messages);
        Assert.Equal("Renamed", loaded[1].Title);

        // Delete reports whether a file went away: true the first time, false once it is gone.
        Assert.True(store.Delete(recent.Id));
        Assert.False(store.Delete(recent.Id));
        Assert.Equal(pinned.Id, Assert.Single(store.LoadAll()).Id);
        store.Clear();
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void History_LoadAll_SkipsBadFiles_AndMendsOrDropsBadMessages()
    {
        // Clear in the constructor may leave no folder, so it is made before files are written
        // into it.
        Directory.CreateDirectory(HistoryFolder);
        // Bytes encrypted for nobody here stand for a file from another Windows user.
        File.WriteAllBytes(Path.Combine(HistoryFolder, "foreign.chat"), new byte[40]);
        WriteProtected(Path.Combine(HistoryFolder, "broken.chat"), "{\"Id\":");
        WriteProtected(Path.Combine(HistoryFolder, "badid.chat"), Conversation("not-a-guid", "\"Claude\"", "[]"));
        // The provider is written as the bare number 99, outside the enum, where valid files carry
        // a quoted name.
        WriteProtected(Path.Combine(HistoryFolder, "badprovider.chat"), Conversation(NewId(), "99", "[]"));
        // A null message list drops the whole file rather than being mended to an empty one.
        WriteProtected(Path.Combine(HistoryFolder, "nomessages.chat"), Conversation(NewId(), "\"Claude\"", "null"));
        string goodId = NewId();
        // Four messages in, two out: the null entry and the one with Role 7 are dropped, the blank
        // assistant reply becomes "(No response)", and the user message stays.
        WriteProtected(Path.Combine(HistoryFolder, goodId + ".chat"), Conversation(goodId, "\"Claude\"",
            "[null,{\"Role\":7,\"Content\":\"lost\"},{\"Role\":\"Assistant\",\"Content\":\"  \"},{\"Role\":\"User\",\"Content\":\"Tag the doors\"}]"));

        // Single fails if any of the five bad files loaded, and the call would fail if LoadAll
        // threw on them.
        var conversation = Assert.Single(new AIChatHistoryStore().LoadAll());

        Assert.Equal(goodId, conversation.Id);
        Assert.Equal(["(No response)", "Tag the doors"], conversation.Messages.Select(message => message.Content));
    }

    [Fact]
    public void History_SaveAndDelete_RejectWhatLoadAllWouldDrop()
    {
        var store = new AIChatHistoryStore();

        Assert.Throws<ArgumentException>(() => store.Save(new ChatConversation { Id = "not-a-guid" }));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Save(new ChatConversation { Provider = (AIProvider)99 }));
        // A path-like Id is refused before any file is touched.
        Assert.Throws<ArgumentException>(() => store.Delete("../settings"));
        // The folder may not exist at all, so its absence also counts as no file written.
        Assert.False(Directory.Exists(HistoryFolder) && Directory.EnumerateFiles(HistoryFolder, "*.chat").Any());
    }

    [Fact]
    public void Usage_RecordedUsageLoadsBack_UntilCleared()
    {
        var store = new AIUsageStore();
        string conversationId = NewId();

        store.Record(conversationId, AIProvider.OpenAI, "gpt-test", new AIChatTokenUsage(1_200, 300));
        // Zero is a valid report; only negative counts are refused.
        store.Record(conversationId, AIProvider.OpenAI, "gpt-test", new AIChatTokenUsage(0, 0));

        var records = store.LoadAll();
        Assert.Equal(2, records.Count);
        // The first record matches the first call, so LoadAll returns records in the order they
        // were recorded.
        Assert.Equal((AIProvider.OpenAI, "gpt-test", 1_200L, 300L, conversationId),
            (records[0].Provider, records[0].ModelId, records[0].InputTokens, records[0].OutputTokens, records[0].ConversationId));
        store.Clear();
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void Usage_Record_RejectsInvalidReports_AndWritesNothing()
    {
        var store = new AIUsageStore();
        var usage = new AIChatTokenUsage(10, 5);

        // "chat-1" is not a GUID, so the conversation link is refused.
        Assert.Throws<ArgumentException>(() => store.Record("chat-1", AIProvider.Claude, "m", usage));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Record(NewId(), (AIProvider)99, "m", usage));
        Assert.Throws<ArgumentException>(() => store.Record(NewId(), AIProvider.Claude, " ", usage));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.Record(NewId(), AIProvider.Claude, "m", new AIChatTokenUsage(-1, 0)));
        // The file never appears, so every check runs before the store writes.
        Assert.False(File.Exists(UsagePath));
    }

    /// <summary>
    /// Cases in order: a null list, a null record, a good record followed by one with negative
    /// input tokens, a record linked to a non-GUID conversation, and truncated JSON; each one fails
    /// the entire file with the same exception type.
    /// </summary>
    [Theory]
    [InlineData("{\"Records\":null}")]
    [InlineData("{\"Records\":[null]}")]
    [InlineData("{\"Records\":[" + GoodRecord + ",{\"RecordedUtc\":\"2025-03-01T10:00:00+00:00\",\"Provider\":\"Claude\",\"ModelId\":\"m\",\"InputTokens\":-5,\"OutputTokens\":0}]}")]
    [InlineData("{\"Records\":[{\"RecordedUtc\":\"2025-03-01T10:00:00+00:00\",\"Provider\":\"Claude\",\"ModelId\":\"m\",\"InputTokens\":1,\"OutputTokens\":1,\"ConversationId\":\"chat-1\"}]}")]
    [InlineData("{\"Records\":[")]
    public void Usage_LoadAll_RejectsTheWholeFile_ForOneInvalidRecord(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UsagePath)!);
        WriteProtected(UsagePath, json);

        Assert.Throws<InvalidDataException>(() => new AIUsageStore().LoadAll());
    }

    [Fact]
    public void Usage_LoadAll_DropsUndatedRecords_AndThrowsForAnotherUsersFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UsagePath)!);
        // The second record has no RecordedUtc and also -5 input tokens; it is dropped instead of
        // failing the file, so the missing date is dealt with before the counts are checked.
        WriteProtected(UsagePath, "{\"Records\":[" + GoodRecord + ",{\"Provider\":\"Claude\",\"ModelId\":\"m\",\"InputTokens\":-5,\"OutputTokens\":0}]}");

        // 42 is the InputTokens of GoodRecord, the only record left.
        Assert.Equal(42, Assert.Single(new AIUsageStore().LoadAll()).InputTokens);

        File.WriteAllBytes(UsagePath, new byte[40]);
        // Unlike history files, an unreadable usage file is not skipped: the decryption error
        // reaches the caller, and ThrowsAny also accepts subclasses of CryptographicException.
        Assert.ThrowsAny<CryptographicException>(() => new AIUsageStore().LoadAll());
    }

    /// <summary>
    /// A valid record whose ConversationId is null, showing that an absent link is allowed where a
    /// non-GUID link is not.
    /// </summary>
    private const string GoodRecord =
        "{\"RecordedUtc\":\"2025-03-01T10:00:00+00:00\",\"Provider\":\"Gemini\",\"ModelId\":\"gemini-test\",\"InputTokens\":42,\"OutputTokens\":7,\"ConversationId\":null}";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, the Id form the stores accept.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// provider and messages are spliced in as raw JSON, so callers can pass a quoted name, a bare
    /// number or null.
    /// </summary>
    private static string Conversation(string id, string provider, string messages) =>
        $"{{\"Id\":\"{id}\",\"Title\":\"t\",\"Provider\":{provider},\"ModelId\":\"m\",\"UpdatedUtc\":\"2025-03-01T10:00:00+00:00\",\"Messages\":{messages}}}";

    /// <summary>
    /// Encrypts with DPAPI for the current user, so the stores can decrypt the file and reach the
    /// JSON inside it.
    /// </summary>
    private static void WriteProtected(string path, string json) =>
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), optionalEntropy: null, DataProtectionScope.CurrentUser));
}
