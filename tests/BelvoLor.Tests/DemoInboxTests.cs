/*
 * Calls the API client directly against the demo server, with no view model, to check the server
 * rules that the inbox and conversation jobs rest on. Most tests sign in a fresh agent client with
 * Demo.AgentAsync. The file test builds its own service provider, so that its transfer client and
 * API client share one demo server. Wav builds a small PCM WAV in memory for the dictation test.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using BelvoLor.Client.Api;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Tests;

/// <summary>Inbox and conversation jobs of the client against the demo server.</summary>
public class DemoInboxTests
{
    [Fact]
    public async Task Inbox_filters_counts_and_the_conversation_lifecycle()
    {
        var api = await Demo.AgentAsync();

        // The handoff filter's total must equal the handoff count, both two, and the lowercase
        // search must still find exactly one conversation.
        var handoffs = await api.GetConversationsAsync(new ConversationQuery { Statuses = ["handoff"] });
        var found = await api.GetConversationsAsync(new ConversationQuery { Search = "österreich" });
        Assert.Equal((2, 2), (handoffs.Total, (await api.GetConversationCountsAsync()).Handoff));
        Assert.Equal("c0a80001-0000-4000-8000-000000000002", Assert.Single(found.Items).Id);

        // The lifecycle runs in this order: take over, transfer with a note, close, a refused
        // second close, reopen, set urgent priority and a refused department transfer. The end
        // state is assigned, urgent and held by the colleague.
        await api.TakeOverConversationAsync(Demo.Handoff);
        Assert.Equal(DemoData.AgentId, (await api.GetConversationAsync(Demo.Handoff)).AssignedUserId);
        await api.TransferConversationAsync(Demo.Handoff, DemoData.ColleagueId, "Bitte übernehmen");
        await api.CloseConversationAsync(Demo.Handoff);
        var closed = await Assert.ThrowsAsync<ApiException>(() => api.CloseConversationAsync(Demo.Handoff));
        await api.ReopenConversationAsync(Demo.Handoff);
        await api.UpdateConversationAsync(Demo.Handoff, new ConversationUpdate(null, "urgent", null));
        // Department d-3 has no agents, so the transfer is refused with DepartmentNoAgents, as
        // asserted below.
        var noAgents = await Assert.ThrowsAsync<ApiException>(() => api.TransferToDepartmentAsync(Demo.Handoff, "d-3"));

        var after = await api.GetConversationAsync(Demo.Handoff);
        Assert.Equal(("assigned", "urgent", DemoData.ColleagueId), (after.Status, after.Priority, after.AssignedUserId));
        Assert.Equal((ApiErrorCodes.ConversationClosed, ApiErrorCodes.DepartmentNoAgents), (closed.Code, noAgents.Code));
    }

    [Fact]
    public async Task A_sent_message_stands_in_the_history_with_its_reaction()
    {
        var api = await Demo.AgentAsync();

        var sent = await api.SendMessageAsync(Demo.Handoff, "Ich sehe mir das an.");
        // Toggling a reaction that the message does not yet have must report add.
        var toggle = await api.ToggleReactionAsync(sent!.Id, ReactionKeys.Heart);
        await api.MarkMessagesReadAsync(Demo.Handoff);
        var history = await api.GetConversationHistoryAsync(Demo.Handoff, 1, 500);

        Assert.Equal(("Ich sehe mir das an.", "add"), (history.Items[^1].Content, toggle.Action));
        Assert.True(Assert.Single(history.Reactions[sent.Id]).ReactedByMe);
        // After MarkMessagesReadAsync the conversation's unread count must be zero.
        Assert.Equal(0, (await api.GetConversationAsync(Demo.Handoff)).UnreadCount);
    }

    [Fact]
    public async Task Notes_are_added_listed_and_deleted()
    {
        var api = await Demo.AgentAsync();

        var note = await api.AddNoteAsync(Demo.Handoff, "Kundin ruft morgen an.");
        Assert.Equal("Kundin ruft morgen an.", Assert.Single(await api.GetNotesAsync(Demo.Handoff)).Content);
        await api.DeleteNoteAsync(note!.Id);

        Assert.Empty(await api.GetNotesAsync(Demo.Handoff));
    }

    [Fact]
    public async Task An_uploaded_file_is_posted_and_downloads_with_the_same_bytes()
    {
        // A fresh demo handler on the system clock. The FileTransferClient resolved from this
        // provider reaches the same server the API signs in to.
        using var sp = Demo.Over(new DemoApiHandler(TimeProvider.System));
        var api = await sp.SignInAsync();
        var transfer = sp.GetRequiredService<FileTransferClient>();
        // Random bytes, so the equality check proves the download returns exactly what was
        // uploaded.
        var bytes = RandomNumberGenerator.GetBytes(3000);

        // Three steps: a ticket with an upload URL and a file id, the byte upload to that URL,
        // then the confirmation that posts the file message.
        var ticket = await api.StartFileUploadAsync(Demo.Handoff, "bericht.pdf", "application/pdf", bytes.Length);
        await transfer.UploadAsync(ticket.UploadUrl, new MemoryStream(bytes), bytes.Length, "application/pdf");
        var message = await api.ConfirmFileUploadAsync(ticket.FileId, Demo.Handoff);
        var copy = new MemoryStream();
        await transfer.DownloadAsync(await api.GetFileDownloadUrlAsync(ticket.FileId), copy);

        Assert.Equal(("file", "bericht.pdf"), (message!.ContentType, message.Content));
        Assert.Equal(bytes, copy.ToArray());
    }

    [Fact]
    public async Task Copilot_suggests_from_the_knowledge_base_and_reads_the_conversation()
    {
        var api = await Demo.AgentAsync();

        var suggestion = await api.SuggestReplyAsync(Demo.Handoff);
        await api.SendCopilotFeedbackAsync(suggestion!.Id!, CopilotFeedback.Accepted);

        Assert.True((await api.GetCopilotStatusAsync()).IsEnabled);
        Assert.Equal("kb-1", Assert.Single(suggestion.Sources).Id);
        Assert.Equal("negative", (await api.AnalyzeSentimentAsync(Demo.Handoff))!.Label);
        Assert.Contains("Frage zur Rechnung", (await api.SummarizeConversationAsync(Demo.Handoff))!.Text);
        // The concise tone must turn this untidy draft into exactly this text.
        Assert.Equal("Danke für die Geduld.", (await api.ImproveDraftAsync("danke   für die Geduld. Bis bald", CopilotTones.Concise))!.Text);
    }

    [Fact]
    public async Task Knowledge_search_opens_articles_and_snippets()
    {
        var api = await Demo.AgentAsync();

        var hit = Assert.Single(await api.SearchKnowledgeAsync("Rückerstattung Fristen"));
        var article = await api.GetKnowledgeArticleAsync(hit.Id);
        var snippets = await api.GetKnowledgeSnippetsAsync();
        var snippet = await api.GetKnowledgeSnippetAsync(snippets.Items[0].Id);

        Assert.Equal(("kb-2", true, 3), (hit.Id, article!.IsPublished, snippets.Total));
        Assert.Equal(snippets.Items[0].Answer, snippet!.Answer);
    }

    [Fact]
    public async Task Translation_is_switched_on_and_a_translation_without_engine_is_marked_failed()
    {
        var api = await Demo.AgentAsync();

        // Translation on must report German as the detected source. Translating now to English
        // processes two messages, and the first message's metadata marks its English translation
        // failed.
        var conversation = await api.SetConversationTranslationAsync(Demo.Handoff, true, "de");
        var processed = await api.TranslateConversationNowAsync(Demo.Handoff, "en");
        var history = await api.GetConversationHistoryAsync(Demo.Handoff, 1, 500);

        Assert.Equal((true, "de", 2), (conversation!.TranslationEnabled, conversation.TranslationDetectedSource, processed));
        Assert.True(MessageTranslations.Failed(history.Items[0].Metadata, "en"));
    }

    [Fact]
    public async Task Dictation_reads_the_wav_and_refuses_silence()
    {
        var api = await Demo.AgentAsync();

        // Two seconds of square wave must yield text. Amplitude 0 gives all-zero samples, which
        // are refused with VoiceUnintelligible.
        var dictation = await api.DictateAsync(Demo.Handoff, Wav(8000), TimeSpan.FromSeconds(2), "de");
        var silence = await Assert.ThrowsAsync<ApiException>(() => api.DictateAsync(Demo.Handoff, Wav(0), TimeSpan.FromSeconds(2), "de"));

        Assert.NotEmpty(dictation.Text);
        Assert.Equal((2.0, ApiErrorCodes.VoiceUnintelligible), (dictation.DurationSeconds, silence.Code));
    }

    /// <summary>Two seconds of 8 kHz 16-bit mono, a square wave of the given amplitude.</summary>
    private static byte[] Wav(short amplitude)
    {
        // 32000 bytes hold 16000 samples of 16 bits, which is 2 s at 8000 Hz.
        var samples = new byte[32000];
        for (var i = 0; i < samples.Length; i += 2)
        {
            // The index counts bytes, so each run of 40 bytes is 20 samples of one sign. Bytes 0
            // to 39 carry +amplitude and bytes 40 to 79 carry -amplitude, a 40-sample period, 200
            // Hz at 8 kHz.
            BinaryPrimitives.WriteInt16LittleEndian(samples.AsSpan(i), (short)(i / 40 % 2 == 0 ? amplitude : -amplitude));
        }

        var header = new byte[44];
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts all bytes after the first eight: 36 header bytes plus 32000 data
        // bytes, 32036.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + samples.Length);
        "WAVEfmt "u8.CopyTo(header.AsSpan(8));
        // A fmt chunk of 16 bytes, format 1 (PCM), one channel.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), 1);
        // 8000 samples a second. The byte rate is 8000 × 2 = 16000, the block align is 2 and there
        // are 16 bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), 8000);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), 16000);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), 2);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), 16);
        "data"u8.CopyTo(header.AsSpan(36));
        // The data chunk length goes last in the header, and then header and samples are joined
        // into one array.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), samples.Length);
        return [.. header, .. samples];
    }
}
