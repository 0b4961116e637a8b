/*
 * Exercises the chat's side features from start to finish. Each test renders a chat component, or
 * resolves a service from the test container, and checks it against a new ApiStandIn server
 * started for that test. InitializeAsync signs in through AuthService first. It then registers
 * that service, an "Authenticated" HttpClient that carries the access token, and the Recorder, so
 * components rendered later find all three. The plain http client sends the same bearer token and
 * lets tests read back what the server stored, as AskAsync does. JSInterop setups take the place
 * of the browser side.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Configuration;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.UI.Shared.Components.Chat;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.UI.Shared.Tests;

/// <summary>
/// The chat's other jobs (images, voice, progress, answer modes, refinements, study cards, drug summaries, workflows,
/// tracking, file save) through the program's components and services, against the API stand-in, signed in as alice.
/// </summary>
public class ChatExtrasTests : TestHost, IAsyncLifetime
{
    /// <summary>A platform recorder that hands back the audio a test gives it.</summary>
    private sealed class Recorder : INativeAudioRecorder
    {
        /// <summary>
        /// The permission test sets this to false, so the microphone button goes through the
        /// JSInterop setups instead of this recorder.
        /// </summary>
        public bool IsAvailable { get; set; } = true;
        public byte[] Audio { get; set; } = [];
        public Task StartAsync() => Task.CompletedTask;
        /// <summary>
        /// Returns whatever Audio holds at the moment of stopping, labelled as WAV, so a test sets
        /// Audio before it clicks the done button.
        /// </summary>
        public Task<NativeRecordingResult?> StopAsync() => Task.FromResult<NativeRecordingResult?>(new() { AudioData = Audio, MimeType = "audio/wav", FileName = "r.wav" });
        public Task CancelAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Image bytes that the upload service accepts as PNG and that the image endpoint returns
    /// unchanged. The transcription test reuses them as audio the server refuses as an unsupported
    /// format.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>
    /// LoginAsync fills this in InitializeAsync, and both HTTP clients read Access from it only
    /// after sign-in.
    /// </summary>
    private readonly MemoryTokens tokens = new();
    private readonly Recorder recorder = new();
    private ApiStandIn api = null!;
    private HttpClient http = null!;

    public async Task InitializeAsync()
    {
        // Each test gets a new class instance, so every test starts its own server and signs in
        // again.
        api = await ApiStandIn.StartAsync();
        var auth = new AuthService(new HttpClient { BaseAddress = api.BaseAddress }, tokens, new TokenManager(),
            new ApiUrlBuilder(Options.Create(new ApiConfiguration { Version = "1" })), "tests", new LinuxDevice());
        // Sign-in has to come before the lines below that read tokens.Access, or their
        // Authorization headers would carry no valid token.
        await auth.LoginAsync("alice", "alice-pass-1");
        Services.AddSingleton(auth);
        // The configure delegate runs when a component's factory creates the named client, and it
        // copies the token current at that moment.
        Services.AddHttpClient("Authenticated", c =>
        {
            c.BaseAddress = api.BaseAddress;
            c.DefaultRequestHeaders.Authorization = new("Bearer", tokens.Access);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());
        // Registered so that ChatInput records through this Recorder instead of a device recorder.
        Services.AddSingleton<INativeAudioRecorder>(recorder);
        http = new HttpClient { BaseAddress = api.BaseAddress };
        http.DefaultRequestHeaders.Authorization = new("Bearer", tokens.Access);
    }

    /// <summary>
    /// Stops this test's server.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync() => await api.DisposeAsync();

    /// <summary>Asks the stand-in's chat and returns its stored answer.</summary>
    private async Task<MessageDTO> AskAsync(string question)
    {
        (await http.PostAsJsonAsync("api/v1/chat/send", new { message = question })).EnsureSuccessStatusCode();
        // Takes the first thread in the history as the one the send went into, and the last
        // message of that thread as the stored answer.
        var thread = (await http.GetFromJsonAsync<PaginatedThreadHistory>("api/v1/chat/thread-history"))!.Items[0];
        return (await http.GetFromJsonAsync<List<MessageDTO>>($"api/v1/chat/thread-messages?threadId={thread.ThreadId}"))!.Last();
    }

    /// <summary>Finds and clicks in one step on the renderer's thread (no render in between can make the handler
    /// stale) and waits for the handler.</summary>
    private static Task Click<T>(IRenderedComponent<T> cut, string selector, int index = 0) where T : IComponent =>
        cut.InvokeAsync(() => cut.FindAll(selector)[index].ClickAsync(new()));

    /// <summary>A silent 16 kHz mono WAV recording of the given length.</summary>
    private static byte[] Wav(double seconds)
    {
        // 16000 samples per second at 2 bytes each makes 32000 bytes per second, so 1.5 s gives
        // 48000 data bytes and 0.1 s gives 3200.
        var data = (int)(seconds * 32000);
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        // The RIFF size, 36 + data, is the file length after the first 8 bytes: "WAVE" (4) plus
        // the fmt chunk (24) plus the data chunk header (8). The fmt chunk has length 16, format 1
        // (PCM) and one channel.
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Sample rate 16000, byte rate 32000, block align 2 and 16 bits per sample, then the data
        // chunk with zeroed samples, which is silence after a 44-byte header.
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        return wav.ToArray();
    }

    [Fact]
    public void Input_AttachesImagesThroughTheUploadService_AndSendsThemWithTheMessage()
    {
        MessageDTO? sent = null;
        // The OnSend handler captures the message the input hands up, so the test can check its
        // type and image URLs.
        var cut = Render<ChatInput>(p => p.Add(x => x.OnSend, (MessageDTO m) => sent = m));

        // A text file is refused first, and the error appears in the markup without reaching the
        // server.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("minutes", "notes.txt"));
        cut.WaitForAssertion(() => Assert.Contains("Invalid file type", cut.Markup));
        // The PNG does go through the upload service, and the preview's src is the URL on the
        // server where the image was stored.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Png, "scan.png", contentType: "image/png"));
        var url = cut.WaitForElement(".chat-attachment img").GetAttribute("src")!;
        Assert.StartsWith(api.BaseAddress + "api/v1/image/", url);
        // Reading the URL back returns the same bytes, so the server keeps the upload unchanged.
        Assert.Equal(Png, http.GetByteArrayAsync(url).Result);

        cut.Find("input[type=text]").Input("What does this show?");
        cut.Find("form").Submit();
        // Sending with one attachment makes the message an Image message that carries exactly that
        // one URL.
        Assert.Equal((MessageType.Image, url), (sent!.Type, Assert.Single(sent.ImageUrls)));
        // The attachment strip is emptied once the message is sent.
        Assert.Empty(cut.FindAll(".chat-attachment"));
    }

    [Fact]
    public async Task ImageUpload_ChecksTypeAndSize_AndReportsTheServersRefusal()
    {
        var images = Services.GetRequiredService<IImageUploadService>();
        // The extension check ignores case (".JPG" passes); ".bmp" and a name with no extension
        // are both refused.
        Assert.True(images.IsValidImageType("Scan.JPG"));
        Assert.False(images.IsValidImageType("scan.bmp"));
        Assert.False(images.IsValidImageType("scan"));
        // One byte more than GetMaxFileSize is refused with the size message.
        var tooBig = await images.UploadImageAsync(new MemoryStream(new byte[images.GetMaxFileSize() + 1]), "big.png", "image/png");
        Assert.Equal("File size exceeds 20MB limit.", tooBig.ErrorMessage);
        // A .png name and an image/png type do not help when the bytes begin with a PDF header;
        // the content is judged, and the reported refusal names the allowed formats.
        var notAnImage = await images.UploadImageAsync(new MemoryStream("%PDF-1.4"u8.ToArray()), "fake.png", "image/png");
        Assert.False(notAnImage.Success);
        Assert.Contains("not a JPEG, PNG, GIF or WebP", notAnImage.ErrorMessage);
    }

    [Fact]
    public async Task Input_PutsTheTranscribedRecordingInTheBox()
    {
        // The transcript the server returns reports the recording's length, so 1.5 s of audio
        // shows up as "1.5 s of WAV".
        recorder.Audio = Wav(1.5);
        var cut = Render<ChatInput>();
        // Text already in the box stays, and the transcript is appended after a space.
        cut.Find("input[type=text]").Input("Question:");

        // The microphone button starts the Recorder, and the done button stops it, sends the audio
        // for transcription and closes the overlay.
        await Click(cut, "button:has(.bi-mic)");
        await Click(cut, ".recording-btn-done");
        Assert.StartsWith("Question: Voice question (1.5 s of WAV", cut.Find("input[type=text]").GetAttribute("value"));
        Assert.Empty(cut.FindAll(".recording-overlay"));
    }

    [Fact]
    public async Task Overlay_ShowsThePermissionText_WhenTheMicrophoneIsRefused()
    {
        recorder.IsAvailable = false;
        // The module path, including its query string, has to match the path the component
        // imports, or this setup would not apply.
        var module = JSInterop.SetupModule("/_content/PeldaTia.UI.Shared/js/audioRecorder.js?v=3");
        module.SetupVoid("startRecording", _ => true).SetException(new JSException("PERMISSION_DENIED: Permission denied"));
        // Both the module function and the global interop function throw a permission error, so
        // either recording path ends in the same refusal.
        JSInterop.SetupVoid("audioRecorderInterop.startRecording", _ => true).SetException(new JSException("PERMISSION_DENIED"));
        var cut = Render<ChatInput>();

        await Click(cut, "button:has(.bi-mic)");
        // An error that begins with PERMISSION_DENIED is shown as the microphone-denied text
        // inside the overlay, and cancelling removes the overlay.
        Assert.Contains("Microphone access was denied", cut.Find(".recording-error").TextContent);
        await Click(cut, ".recording-btn-cancel");
        Assert.Empty(cut.FindAll(".recording-overlay"));
    }

    [Fact]
    public async Task Transcription_ReportsTheServersErrors()
    {
        var service = Services.GetRequiredService<IAudioTranscriptionService>();
        // No bytes, a 0.1 s WAV (3200 data bytes), image bytes sent as webm, and an unknown
        // content type each bring back a different message from the server.
        Assert.Equal("No audio was received.", (await service.TranscribeAudioAsync([], "r.webm", "audio/webm")).ErrorMessage);
        Assert.Equal("The recording is too short to transcribe.", (await service.TranscribeAudioAsync(Wav(0.1), "r.wav", "audio/wav")).ErrorMessage);
        Assert.Equal("Unsupported audio format.", (await service.TranscribeAudioAsync(Png, "r.webm", "audio/webm")).ErrorMessage);
        Assert.Equal("An unexpected error occurred during transcription.", (await service.TranscribeAudioAsync(Wav(1), "r.wav", "no type")).ErrorMessage);
    }

    [Fact]
    public async Task MessageList_ShowsTheProgressPhasesSentBeforeTheText()
    {
        var session = Services.GetRequiredService<ChatSession>();
        // A streamSSE setup with no result stays pending, so StreamAsync does not finish and its
        // arguments are recorded.
        var stream = JSInterop.SetupVoid("streamSSE", _ => true);
        var question = new MessageDTO(MessageRole.User, "Is zolpidem right for chronic insomnia?");
        session.BeginSend(question);
        _ = session.StreamAsync(question, "api/v1/chat/send", "{}", null, tokens.Access);
        // Argument 5 is the stream id; OnStreamUpdate drops events that arrive with any other id.
        var streamId = (string)stream.Invocations.Single().Arguments[5]!;

        // Fetches the raw SSE body from the server itself. Events are separated by blank lines,
        // and only the parts that start with "data:" carry JSON.
        var events = await (await http.PostAsJsonAsync("api/v1/chat/send", new { message = question.Text })).Content.ReadAsStringAsync();
        foreach (var data in events.Split("\n\n").Where(e => e.StartsWith("data:")))
        {
            // "data:" is 5 characters long, so data[5..] is the JSON payload.
            await session.OnStreamUpdate(data[5..].Trim(), streamId);
        }
        var cut = Render<ChatMessageList>(p => p.Add(x => x.Messages, session.Messages)
            .Add(x => x.InProgressMessage, session.InProgressMessage).Add(x => x.InProgressPhases, session.InProgressPhases));
        // ChatMessageList shows the phases as chips in this order: a "+3" chip first, then four
        // phase labels.
        Assert.Equal(["+3", "Looking up zolpidem", "Ambien → zolpidem", "Assembling response", "Generating response"],
            cut.FindAll(".progress-chip").Select(c => c.TextContent.Trim()));
        // The text streamed so far is rendered through the assistant-message element's markdown
        // attribute.
        Assert.Contains("chronic insomnia", cut.Find("assistant-message").GetAttribute("markdown"));
    }

    [Fact]
    public async Task AnswerModes_ShowTakeawaysStudyCardsAndAPrintableHandout()
    {
        // The answer has to be stored on the server first, because the answer modes are built from
        // an actual message.
        var answer = await AskAsync("When should I use medicines for chronic insomnia?");
        var cut = Render<ChatMessageItem>(p => p.Add(x => x.Message, answer));

        // Tab 1 shows the key takeaways, tab 2 the study deck, tab 3 a handout with a print button
        // that calls into JS, and tab 0 the original answer.
        await Click(cut, ".answer-mode-tab", 1);
        Assert.StartsWith("**Key takeaways**", cut.Find("assistant-message").GetAttribute("markdown"));
        await Click(cut, ".answer-mode-tab", 2);
        Assert.Contains("Card 1 of", cut.Find(".study-deck-progress").TextContent);
        await Click(cut, ".answer-mode-tab", 3);
        Assert.StartsWith("# Patient handout", cut.Find("assistant-message").GetAttribute("markdown"));
        await Click(cut, ".answer-mode-print");
        JSInterop.VerifyInvoke("chatRenderer.openPrintWindowFromMessage");
        await Click(cut, ".answer-mode-tab", 0);
        // Going back to tab 0 restores the stored answer text exactly.
        Assert.Equal(answer.Text, cut.Find("assistant-message").GetAttribute("markdown"));
    }

    [Fact]
    public async Task Refinements_StreamTheChosenOneAsTheNextAnswer()
    {
        var answer = await AskAsync("When should I use medicines for chronic insomnia?");
        // Set up before rendering, so the stream call made by the refinement click is recorded and
        // left pending.
        var stream = JSInterop.SetupVoid("streamSSE", _ => true);
        var cut = Render<ChatMessageItem>(p => p.Add(x => x.Message, answer));

        // The refinement buttons appear only after the component has loaded them, so the test
        // waits for them before clicking.
        cut.WaitForElement(".btn-refinement");
        await Click(cut, ".btn-refinement");
        // Clicking removes every refinement button and adds the chosen label to ChatSession as the
        // newest message.
        Assert.Empty(cut.FindAll(".btn-refinement"));
        // Argument 0 is the URL and argument 1 is the JSON body of the refine request.
        var call = stream.Invocations.Single().Arguments;
        Assert.Equal("Compare in a table", Services.GetRequiredService<ChatSession>().Messages.Last().Text);
        Assert.EndsWith("api/v1/chat/refine", (string)call[0]!);
        (await http.PostAsync((string)call[0]!, new StringContent((string)call[1]!, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        var thread = (await http.GetFromJsonAsync<PaginatedThreadHistory>("api/v1/chat/thread-history"))!.Items[0];
        var messages = await http.GetFromJsonAsync<List<MessageDTO>>($"api/v1/chat/thread-messages?threadId={thread.ThreadId}");
        Assert.StartsWith("| Topic | Key point |", messages!.Last().Text);
    }

    [Fact]
    public async Task StudyDeck_ParsesTheCardsAndRunsTheMarkAndReviewLoop()
    {
        // Only lines inside the :::study block count. "**Q:**" and "Answer:" are accepted as
        // markers, an answer may run over two lines, a question with no answer is dropped, and the
        // pair after ":::" is ignored, which leaves 2 cards.
        var markdown = "Intro\n:::study\n**Q:** What is REM?\nA: Rapid eye movement sleep\nwith dreams\nQ: Stage N3?\nAnswer: Deep sleep\nQ: Dangling\n:::\nQ: Outside\nA: ignored";
        var cut = Render<StudyCardDeck>(p => p.Add(x => x.Markdown, markdown));
        Assert.Equal("Card 1 of 2", cut.Find(".study-deck-progress").TextContent.Trim());
        // Face body 1 is the back of the first card, with its two answer lines kept together.
        Assert.Equal("Rapid eye movement sleep\nwith dreams", cut.FindAll(".study-face-body assistant-message")[1].GetAttribute("markdown"));

        // Flipping the first card and grading it "review", then flipping the second and grading it
        // "known", ends the deck.
        await Click(cut, ".study-face-action");
        Assert.Contains("is-flipped", cut.Find(".study-card").ClassName);
        await Click(cut, ".study-grade-review");
        await Click(cut, ".study-face-action");
        await Click(cut, ".study-grade-known");
        Assert.Equal("1 known, 1 to review", cut.Find(".study-complete-summary").TextContent);

        // The primary button starts a review pass over the one card marked for review, shown as
        // "Card 1 of 1" with a review-pass pill.
        await Click(cut, ".study-btn-primary");
        Assert.Contains("Card 1 of 1", cut.Find(".study-deck-progress").TextContent);
        Assert.NotNull(cut.Find(".study-review-pass-pill"));

        // An answer holding cards in that format shows as the deck.
        var item = Render<ChatMessageItem>(p => p.Add(x => x.Message, new MessageDTO(MessageRole.Assistant, markdown) { MessageId = 9 }));
        Assert.NotNull(item.Find(".study-deck"));
    }

    [Fact]
    public async Task DrugSummary_ShowsTheLabelForABrandOrGenericName()
    {
        var cut = Render<DrugSummaryModal>();
        // A brand name padded with spaces still finds its label, and the modal titles it with the
        // generic name.
        await cut.InvokeAsync(() => cut.Instance.Show(" Ambien "));
        cut.WaitForAssertion(() => Assert.Equal("Zolpidem tartrate", cut.Find(".modal-title").TextContent));
        Assert.Contains("Schedule IV", cut.Markup);
        Assert.Contains("Complex sleep behaviors", cut.Find(".boxed-warning-body").TextContent);
        // The label renders as seven collapsible sections, and JS sets up the summary and then
        // shows the modal.
        Assert.Equal(7, cut.FindAll("details.drug-summary-section").Count);
        JSInterop.VerifyInvoke("chatRenderer.drugSummary.init");
        JSInterop.VerifyInvoke("badgeModalInterop.show");

        // The same modal is reused for a name that has no label and shows a no-information
        // message.
        await cut.InvokeAsync(() => cut.Instance.Show("aspirin"));
        cut.WaitForAssertion(() => Assert.Contains("No FDA label information available for aspirin", cut.Find(".modal-body").TextContent));
    }

    [Fact]
    public async Task Workflows_AreListed_AndTheBridgeSendsTheFormsAnswers()
    {
        MessageDTO? chosen = null;
        var launcher = Render<WorkflowLauncher>(p => p.Add(x => x.OnSelected, (MessageDTO m) => chosen = m));
        // The launcher button opens a list of two workflows, and picking the first sends a message
        // whose WorkflowAnswers names that workflow.
        await Click(launcher, "button");
        Assert.Equal(2, launcher.FindAll(".list-group-item-action").Count);
        await Click(launcher, ".list-group-item-action");
        Assert.Equal("adult-insomnia-behavioral", chosen!.WorkflowAnswers["workflow"]);

        var bridge = Render<GuidanceWorkflowBridge>(p => p.Add(x => x.OnSelected, (MessageDTO m) => chosen = m));
        JSInterop.VerifyInvoke("chatRenderer.guidanceWorkflow.init");
        // The button text is trimmed, and the JSON string is parsed into WorkflowAnswers.
        await bridge.InvokeAsync(() => bridge.Instance.SendWorkflowMessage(" Adult (18+) ", """{"workflow":"adult-insomnia-behavioral","age_group":"adult"}"""));
        Assert.Equal(("Adult (18+)", "adult"), (chosen.Text, chosen.WorkflowAnswers["age_group"]));
        // Text that is not JSON still reaches OnSelected, but with WorkflowAnswers set to null.
        await bridge.InvokeAsync(() => bridge.Instance.SendWorkflowMessage("Yes", "not json"));
        Assert.Null(chosen.WorkflowAnswers);
    }

    [Fact]
    public async Task EngagementBridge_PostsEventsAndOpensCitedPassages()
    {
        var cut = Render<EngagementBridge>();
        JSInterop.VerifyInvoke("chatRenderer.engagement.init");
        // The event is posted to the server, which records its type, message id and target key.
        await cut.InvokeAsync(() => cut.Instance.TrackEngagement("citation_click", 2, "102", """{"page":4}"""));
        Assert.Contains(api.State.EngagementEvents, e => e.Event is { EventType: "citation_click", MessageId: 2, TargetKey: "102" });

        // Returns true and navigates to the viewer. The quotes and the trailing period are
        // stripped from the search text, and the space is encoded as '+', so "\"sleep diary.\""
        // becomes search=sleep+diary.
        Assert.True(await cut.InvokeAsync(() => cut.Instance.OpenCitationInViewer(102, null, 4, "\"sleep diary.\"", "Insomnia Assessment Guide")));
        Assert.EndsWith("/viewresource?id=102&page=4&search=sleep+diary&origin=citation", Services.GetRequiredService<NavigationManager>().Uri);

        // Page 2 of resource 102 has figure annotations and returns them as JSON; page 3 has none
        // and returns null.
        Assert.Contains("\"figureId\":502", await cut.InvokeAsync(() => cut.Instance.FetchFigureAnnotations(102, 2)));
        Assert.Null(await cut.InvokeAsync(() => cut.Instance.FetchFigureAnnotations(102, 3)));
    }

    [Fact]
    public void FileSaveBridge_LeavesSavesToTheBrowserDownload_WhenTheHostHasNoSaver()
    {
        // With no native saver registered in the host, the bridge never makes the register call.
        Render<NativeFileSaveBridge>();
        Assert.Empty(JSInterop.Invocations["beldatixFileSave.registerNativeSaver"]);
    }
}
