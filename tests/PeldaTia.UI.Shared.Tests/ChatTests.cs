/*
 * Drives ChatSession's stream callbacks by hand. Begin starts a send whose streamSSE call is left
 * pending. Tests then feed OnStreamUpdate, OnStreamComplete or OnMessageLimit with the recorded
 * stream id, and complete or fail the JS call so that StreamAsync returns. The JSON fed in uses
 * PascalCase names and numeric enum values, such as Role 2 with Type 3 for text and Type 4 for
 * metadata. The assertions read the committed messages, the failure, the sending flag and
 * DataTransferService's allowance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.UI.Shared.Tests;

/// <summary>
/// The rules of ChatSession's stream handling: the events streamSSE hands over (PascalCase, numeric enums) and the
/// ways a stream ends.
/// </summary>
public class ChatTests : TestHost
{
    private ChatSession Session => Services.GetRequiredService<ChatSession>();
    private DataTransferService DataTransfer => Services.GetRequiredService<DataTransferService>();

    /// <summary>Begins a send and returns the stream's task and id, with streamSSE left pending.</summary>
    private (Task Stream, string StreamId, MessageDTO Question) Begin(string text = "What is CPAP?")
    {
        var question = new MessageDTO(MessageRole.User, text);
        Session.BeginSend(question);
        // The thread id 4 passed here has to arrive as argument 2 of the JS call.
        var stream = Session.StreamAsync(question, "http://127.0.0.1/api/v1/chat/send", "{}", 4, "token");
        // Last() picks the call this Begin made.
        var call = JSInterop.Invocations["streamSSE"].Last();
        Assert.Equal(4, call.Arguments[2]);
        return (stream, (string)call.Arguments[5]!, question);
    }

    [Fact]
    public async Task StreamedEvents_BuildTheAnswer_AndCompleteCommitsIt()
    {
        var js = JSInterop.SetupVoid("streamSSE", _ => true);
        var (stream, id, question) = Begin();

        // The first event carries only MessageId 12, which the committed answer keeps.
        await Session.OnStreamUpdate("""{"Role":2,"Type":4,"MessageId":12}""", id);
        // A Type 4 event whose Text holds progress JSON adds a phase and keeps the payload as raw
        // JSON.
        await Session.OnStreamUpdate("""{"Role":2,"Type":4,"Text":"{\"type\":\"progress\",\"phase\":\"searching\",\"payload\":{\"n\":2}}"}""", id);
        // Type 3 chunks are appended in order.
        await Session.OnStreamUpdate("""{"Role":2,"Type":3,"Text":"CPAP keeps "}""", id);
        await Session.OnStreamUpdate("""{"Role":2,"Type":3,"Text":"the airway open."}""", id);
        // An event with a different stream id is ignored, so " stale" never reaches the answer.
        await Session.OnStreamUpdate("""{"Role":2,"Type":3,"Text":" stale"}""", Guid.NewGuid().ToString());
        Assert.Equal("CPAP keeps the airway open.", Session.InProgressMessage!.Text);
        Assert.Equal("searching", Assert.Single(Session.InProgressPhases!).Phase);

        // A finalText event replaces all of the streamed text.
        await Session.OnStreamUpdate("""{"Role":2,"Type":4,"Text":"{\"type\":\"finalText\",\"text\":\"CPAP splints the airway.\"}"}""", id);
        // The completion carries thread 4 and 9 remaining messages.
        await Session.OnStreamComplete(4, 9, id);
        // Completing the JS call afterwards lets StreamAsync return.
        js.SetVoidResult();
        await stream;

        Assert.False(Session.IsSending);
        Assert.Null(Session.FailedSend);
        Assert.Equal(new[] { question.Text, "CPAP splints the airway." }, Session.Messages.Select(m => m.Text));
        Assert.Equal(12, Session.Messages[1].MessageId);
        Assert.Equal("""{"n":2}""", Session.Messages[1].ProgressPhases.Single().PayloadJson);
        Assert.Equal((4, 9), (Session.ThreadId!.Value, DataTransfer.RemainingMessages!.Value));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AStreamEndingWithoutComplete_FailsTheSend(bool network)
    {
        var js = JSInterop.SetupVoid("streamSSE", _ => true);
        var (stream, id, question) = Begin();
        // In the network case the partial text goes to another stream id, so no text reaches the
        // answer before the call fails.
        await Session.OnStreamUpdate("""{"Role":2,"Type":3,"Text":"Partial"}""", network ? Guid.NewGuid().ToString() : id);
        if (network) js.SetException(new JSException("Failed to fetch")); else js.SetVoidResult();
        await stream;

        // An early end is the server's failure, a rejected stream the network's. Partial text stays as an answer;
        // without any, the question is taken out again to be offered for resending.
        Assert.Equal(network ? ChatSession.SendFailure.Network : ChatSession.SendFailure.Server, Session.FailedSend!.Reason);
        Assert.Same(question, Session.FailedSend.Message);
        // Without any text the question is removed from Messages; in the server case, "Partial"
        // stays as the answer.
        Assert.Equal(network ? Array.Empty<string>() : new[] { question.Text, "Partial" }, Session.Messages.Select(m => m.Text));
        Assert.False(Session.IsSending);
    }

    [Fact]
    public async Task TheMessageLimit_EndsTheSendQuietly_AndZeroesTheAllowance()
    {
        JSInterop.SetupVoid("streamSSE", _ => true);
        DataTransfer.RemainingMessages = 3;
        var limitReached = false;
        Session.MessageLimitReached += () => limitReached = true;
        var (_, id, _) = Begin();

        // The test never completes the JS call, yet the limit event alone ends the send without a
        // failure.
        await Session.OnMessageLimit(id);

        Assert.True(limitReached);
        Assert.False(Session.IsSending);
        Assert.Null(Session.FailedSend);
        Assert.Equal(0, DataTransfer.RemainingMessages);
    }
}
