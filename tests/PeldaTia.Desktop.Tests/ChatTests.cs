/*
 * Drives the Chat component end to end through a bUnit context whose own container holds the
 * navigation service, ChatSession and the streamSSE handler, and otherwise falls back to the app
 * scope. InitializeAsync creates the server account, sets its allowance and grants, then refreshes
 * the client token; tests then type, click and assert on markup and on the services behind it.
 * Every question goes through StreamSse, which performs the HTTP post itself and feeds each
 * server-sent event into ChatSession on the renderer's dispatcher. Settle, Click and Type wait on
 * StreamSse.Running and the render count, so nothing is touched while an answer streams.
 * Server-side state is edited directly, under a lock on the API state object.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.JSInterop.Infrastructure;
using PeldaTia.Desktop.Components.Layout;
using PeldaTia.Desktop.Services;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer.Routes;
using PeldaTia.UI.Shared.Components.Chat;
using PeldaTia.UI.Shared.Services;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// The chat of Home, rendered with bUnit over one scope of the program's services and answered by the API stand-in.
/// Each test signs up its own user, and only its own call to the testing route grants access.
/// </summary>
public sealed class ChatTests : IClassFixture<DesktopAppFixture>, IAsyncLifetime
{
    /// <summary>
    /// Upper bound for every WaitForAssertion here: answers arrive asynchronously from a real HTTP
    /// server, so assertions retry until this elapses.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly DesktopAppFixture _fixture;
    private readonly IServiceScope _scope;
    private readonly BunitContext _ctx;
    private readonly StreamSse _browser;
    /// <summary>
    /// 'u' plus the first ten hex digits of a GUID, e.g. u3f2a9c01b7, so tests sharing the
    /// fixture's server never reuse a username.
    /// </summary>
    private readonly string _user = "u" + Guid.NewGuid().ToString("N")[..10];

    public ChatTests(DesktopAppFixture fixture)
    {
        _fixture = fixture;
        // A fresh scope per test gives each user its own scoped services, such as AuthService and
        // DataTransferService; DisposeAsync disposes it after the bUnit context that falls back to
        // it.
        _scope = fixture.App.Services.CreateScope();
        (_ctx, _browser) = Page(_scope);
    }

    /// <summary>A page over one scope of the program's services; the session talks to this page's JavaScript.</summary>
    private static (BunitContext, StreamSse) Page(IServiceScope scope)
    {
        var ctx = new BunitContext();
        var browser = new StreamSse(ctx);
        // Loose mode returns defaults for calls no handler plans for (sessionStorage, console)
        // while still recording them in Invocations, which the tests read.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.JSInterop.AddInvocationHandler(browser);
        // These two are registered in bUnit's container because they need its NavigationManager
        // and IJSRuntime; their other dependencies come from the given scope, so they share state
        // with the services the test reads.
        ctx.Services.AddScoped<IAuthNavigationService>(sp => new CustomLoginNavigationService(sp.GetRequiredService<NavigationManager>(), scope.ServiceProvider.GetRequiredService<DataTransferService>()));
        // ActivatorUtilities fills ChatSession's constructor from the scope, except the IJSRuntime
        // passed explicitly, which is bUnit's runtime and so reaches StreamSse.
        ctx.Services.AddScoped(sp => ActivatorUtilities.CreateInstance<ChatSession>(scope.ServiceProvider, sp.GetRequiredService<IJSRuntime>()));
        // Anything not registered in the bUnit container is resolved from this scope.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        return (ctx, browser);
    }

    /// <summary>
    /// Resolves through the bUnit container first, so ChatSession is the page's instance and
    /// everything else comes from the fallback scope.
    /// </summary>
    private T Get<T>() where T : notnull => _ctx.Services.GetRequiredService<T>();

    /// <summary>
    /// The null-forgiving lookup holds only after SignUpAsync has created the account in
    /// InitializeAsync.
    /// </summary>
    private Stubs.ApiServer.StandInUser ServerUser => _fixture.Api.State.FindByUsername(_user)!;

    public async Task InitializeAsync()
    {
        // The order matters: the account must exist before its allowance and grants can be set,
        // and the token is refreshed last, with forceRefresh, so the client sees the grants made
        // just before.
        await _fixture.SignUpAsync(Get<AuthService>(), _user);
        // 25 is the starting allowance the tests count down from, e.g. one answer leaves 24. The
        // lock guards the state shared with the server's request threads.
        lock (_fixture.Api.State) ServerUser.RemainingMessages = 25;
        using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
        foreach (var grant in new[] { "member", "agreement-accepted" })
        {
            (await http.PostAsJsonAsync("api/v6.0/testing/grant", new { username = _user, grant })).EnsureSuccessStatusCode();
        }
        await Get<AuthService>().RefreshTokenAsync(forceRefresh: true);
    }

    public Task DisposeAsync()
    {
        // The context goes first, since its services fall back to the scope.
        _ctx.Dispose();
        _scope.Dispose();
        return Task.CompletedTask;
    }

    private IRenderedComponent<Chat> RenderChat()
    {
        // Rendered with ShowSurvey false. The wait for the trending-topics loading dots to
        // disappear means the initial fetch has rendered before any test clicks.
        var chat = _ctx.Render<Chat>(p => p.Add(c => c.ShowSurvey, false));
        chat.WaitForAssertion(() => Assert.Empty(chat.FindAll(".trending-topics .lds-ellipsis")), Wait);
        return chat;
    }

    /// <summary>
    /// The chat input belongs to a form, so Type submits it rather than clicking a button.
    /// </summary>
    private void Ask(IRenderedComponent<Chat> chat, string question) =>
        Type(chat, ".chat-input input", question, ".chat-input form");

    /// <summary>
    /// Clicks once the chat has stopped re-rendering: a re-render between finding an element and clicking it would
    /// replace the handler.
    /// </summary>
    private void Click(IRenderedComponent<Chat> chat, string selector, int n = 0)
    {
        Settle(chat);
        // Waits for at least n+1 matches, then queries again rather than keeping the list from the
        // assertion, so the element clicked comes from the latest render.
        chat.WaitForAssertion(() => Assert.True(chat.FindAll(selector).Count > n), Wait);
        chat.FindAll(selector)[n].Click();
    }

    private void Type(IRenderedComponent<Chat> chat, string input, string text, string submit)
    {
        Settle(chat);
        // The input event binds the text first; then a FORM target is submitted and anything else
        // is clicked, e.g. the rename's .btn-primary.
        chat.Find(input).Input(text);
        var target = chat.Find(submit);
        if (target.TagName == "FORM") target.Submit(); else target.Click();
    }

    /// <summary>Waits until no answer streams and the chat has not rendered for a moment.</summary>
    private void Settle(IRenderedComponent<Chat> chat)
    {
        // Samples every 150 ms until two samples in a row show the same render count and no stream
        // runs. last starts at -1, so there is always at least one sleep; counts 7, 9, 9 stop at
        // the third sample.
        for (var last = -1; last != chat.RenderCount || _browser.Running > 0; Thread.Sleep(150))
        {
            last = chat.RenderCount;
        }
    }

    /// <summary>Waits until <paramref name="count"/> answers are finished and returns the markdown of the last.</summary>
    private static string Answers(IRenderedComponent<Chat> chat, int count)
    {
        // Counts only messages marked data-streaming=false, so an answer still streaming does not
        // end the wait. The markdown returned is the count-th message in document order.
        chat.WaitForAssertion(() => Assert.Equal(count, chat.FindAll("assistant-message[data-streaming=false]").Count), Wait);
        return chat.FindAll("assistant-message")[count - 1].GetAttribute("markdown")!;
    }

    private void OpenHistory(IRenderedComponent<Chat> chat, int expected)
    {
        // The first header control opens the history; the tests use index 1 to start a new chat.
        Click(chat, ".chat-header-controls button", 0);
        chat.WaitForAssertion(() => Assert.Equal(expected, chat.FindAll(".thread-title").Count), Wait);
    }

    [Fact]
    public void AQuestionStreamsAnAnswerFromTheResources_AndASuggestionAsksOn()
    {
        var chat = RenderChat();

        Ask(chat, "What counts as CPAP adherence?");

        var answer = Answers(chat, 1);
        Assert.Contains("at least four hours a night", answer);
        Assert.Contains("*Obstructive Sleep Apnea Pocket Reference*, page 3", answer);
        // One answer used one of the 25; the client's count is taken from the remainingMessages of
        // the complete event.
        Assert.Equal(24, Get<DataTransferService>().RemainingMessages);
        chat.WaitForAssertion(() => Assert.NotEmpty(chat.FindAll(".suggestions button")), Wait);
        var suggestion = chat.Find(".suggestions button").TextContent;
        Assert.Contains("Obstructive Sleep Apnea Pocket Reference", suggestion);
        Click(chat, ".suggestions button");
        Answers(chat, 2);
        // Messages alternate question and answer, so index 2 is the second question: the
        // suggestion's text, sent unchanged.
        Assert.Equal(suggestion, Get<ChatSession>().Messages[2].Text);
        Assert.Equal(23, Get<DataTransferService>().RemainingMessages);
    }

    [Fact]
    public void ATrendingTopicSends_AndThreadsOpenRenameAndDelete()
    {
        var chat = RenderChat();
        // The text is read before the click so it can be compared with the sent message and,
        // later, with the title of the thread that remains.
        var topic = chat.Find(".trending-topics button").TextContent;
        Click(chat, ".trending-topics button");
        Answers(chat, 1);
        Assert.Equal(topic, Get<ChatSession>().Messages[0].Text);
        // A new chat, so the next question starts a second thread and Answers counts from one
        // again.
        Click(chat, ".chat-header-controls button", 1);
        Ask(chat, "How is the AHI graded?");
        Answers(chat, 1);

        OpenHistory(chat, 2);
        // Only the AHI thread matches the search.
        Type(chat, "input[type=search]", "ahi", ".modal-body form");
        chat.WaitForAssertion(() => Assert.Single(chat.FindAll(".thread-title")), Wait);
        // From a fresh chat, the chosen thread's messages are fetched.
        Click(chat, ".chat-header-controls button", 1);
        Click(chat, ".thread-title");
        chat.WaitForAssertion(() => Assert.Contains("above 30 severe", chat.Find("assistant-message").GetAttribute("markdown")), Wait);

        OpenHistory(chat, 1);
        // An empty search lists both threads again.
        Type(chat, "input[type=search]", "", ".modal-body form");
        chat.WaitForAssertion(() => Assert.Equal(2, chat.FindAll(".thread-title").Count), Wait);
        Click(chat, "button[title=Rename]");
        Type(chat, ".thread-list input", "Apnea grading", ".thread-list .btn-primary");
        chat.WaitForAssertion(() => Assert.Equal("Apnea grading", chat.Find(".thread-title").TextContent), Wait);
        // Rename and Delete act on the first listed thread, the renamed AHI thread. What remains
        // is the trending-topic thread, whose title starts with the topic's first 30 characters.
        Click(chat, "button[title=Delete]");
        chat.WaitForAssertion(() => Assert.StartsWith(topic[..30], chat.Find(".thread-title").TextContent), Wait);
        // The deleted thread was the open one, so the chat starts afresh.
        Assert.Empty(Get<ChatSession>().Messages);
    }

    [Fact]
    public void HistoryPagesTwentyThreadsAtATime()
    {
        // Threads are added straight to the server state under the same lock the server uses.
        lock (_fixture.Api.State)
        {
            for (var i = 1; i <= 23; i++)
            {
                // Each thread is a minute older than the one before, so Thread 1 is the newest and
                // is listed first. The first page shows 20; the button fetches the other 3.
                _fixture.Api.State.Chat.Threads.Add(new ChatThread { Id = 100000 + i, UserId = ServerUser.Id, Title = $"Thread {i}", LastUpdated = DateTime.UtcNow.AddMinutes(-i) });
            }
        }
        var chat = RenderChat();

        OpenHistory(chat, 20);
        Assert.Equal("Thread 1", chat.Find(".thread-title").TextContent);
        // The outline button placed directly in the modal body loads the next page; once all 23
        // are shown it disappears.
        Click(chat, ".modal-body > .btn-outline-secondary");
        chat.WaitForAssertion(() => Assert.Equal(23, chat.FindAll(".thread-title").Count), Wait);
        Assert.Empty(chat.FindAll(".modal-body > .btn-outline-secondary"));
    }

    [Fact]
    public void TheAllowanceRunsOut_WithTheLimitBanner_AndNothingMoreIsSent()
    {
        // An allowance of 1, so the first answer uses it up.
        lock (_fixture.Api.State) ServerUser.RemainingMessages = 1;
        var chat = RenderChat();

        Ask(chat, "How much sleep do adults need?");
        Answers(chat, 1);
        chat.WaitForAssertion(() => Assert.Contains("You have used all your free messages", chat.Markup), Wait);
        Assert.Equal(0, Get<DataTransferService>().RemainingMessages);

        // With the client's count at zero the question is not sent: only the first question and
        // answer exist, and streamSSE was called once.
        Ask(chat, "And children?");
        Settle(chat);
        Assert.Equal(2, Get<ChatSession>().Messages.Count);
        Assert.Single(_browser.Invocations["streamSSE"]);

        // A count the client still thinks positive meets the server's limit event: the send ends without an answer.
        Get<DataTransferService>().RemainingMessages = 5;
        Ask(chat, "And children?");
        // The server's message-limit event sets the client's count back to zero.
        chat.WaitForAssertion(() => Assert.Equal(0, Get<DataTransferService>().RemainingMessages), Wait);
        Settle(chat);
        Assert.False(Get<ChatSession>().IsSending);
        Assert.Null(Get<ChatSession>().FailedSend);
        Assert.Equal(0, ServerUser.RemainingMessages);
    }

    [Fact]
    public async Task AQuestionAskedAfterTheSessionEnded_IsKeptForLater_AndNotSent()
    {
        var chat = RenderChat();
        using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
        (await http.PostAsJsonAsync("api/v6.0/testing/end-sessions", new { username = _user })).EnsureSuccessStatusCode();
        await Get<AuthService>().RefreshTokenAsync(forceRefresh: true);

        Ask(chat, "How much sleep do adults need?");
        Settle(chat);

        // The question is kept in sessionStorage. setItem's second argument is the stored value.
        Assert.Equal("How much sleep do adults need?", _ctx.JSInterop.Invocations["sessionStorage.setItem"][0].Arguments[1]);
        Assert.Empty(Get<ChatSession>().Messages);
    }

    [Fact]
    public async Task AnEventGrantLiftsTheAllowance_UntilTheEventsAccessEnds()
    {
        using var http = new HttpClient { BaseAddress = _fixture.Api.BaseAddress };
        (await http.PostAsJsonAsync("api/v6.0/testing/grant", new { username = _user, grant = "event-grant" })).EnsureSuccessStatusCode();
        var chat = RenderChat();

        Ask(chat, "How much sleep do adults need?");
        Answers(chat, 1);
        // Under the grant the complete event carries no number, so the client's count becomes
        // null.
        Assert.Null(Get<DataTransferService>().RemainingMessages);

        (await http.PostAsJsonAsync("api/v6.0/testing/in-app-event", new { key = "SLEEP2026", accessEndsUtc = DateTime.UtcNow.AddMinutes(-1) })).EnsureSuccessStatusCode();
        Ask(chat, "And children?");
        Answers(chat, 2);
        Assert.Equal(24, Get<DataTransferService>().RemainingMessages);
    }

    [Fact]
    public void SettingsSaveTheLanguage_AndTheLayoutAppliesTheServersOnAnotherStart()
    {
        // Taken before rendering so the test can watch the culture the settings dialog sets.
        var localization = Get<ILocalizationService>();
        var chat = RenderChat();
        Click(chat, ".chat-input button[title]");
        // A new user's saved language is "auto".
        chat.WaitForAssertion(() => Assert.Equal("auto", chat.Find("#chatSettingsLanguage").GetAttribute("value")), Wait);
        chat.Find("#chatSettingsLanguage").Change("de");
        Click(chat, ".modal-footer .btn-primary");
        try
        {
            chat.WaitForAssertion(() => Assert.Equal("de", localization.CurrentCulture), Wait);
        }
        finally
        {
            // Runs in finally, on the renderer's dispatcher, so a failed wait does not leave
            // German set for later tests in this process.
            chat.InvokeAsync(() => localization.SetCultureAsync("en")).GetAwaiter().GetResult();
        }

        // On another device the language is English until the layout reads the server's. The layout reads it again,
        // unawaited, on its first tab focus, so that device keeps its language to itself (not this process's culture).
        var (device, _) = Page(_scope);
        using var page = device;
        // Reads the same app storage as the first page.
        var deviceLanguage = new OtherDevice(Get<IAppStorage>());
        // Registered in the device's own container, so it takes the place of the scope's
        // localization service for this page only.
        device.Services.AddSingleton<ILocalizationService>(deviceLanguage);
        device.Render<MainLayout>().WaitForAssertion(() => Assert.Equal("de", deviceLanguage.CurrentCulture), Wait);
    }

    private sealed class OtherDevice(IAppStorage storage) : LocalizationServiceDesktop(storage)
    {
        /// <summary>
        /// Does nothing, so this device never changes the process's culture.
        /// </summary>
        protected override void ApplyCulture(string cultureCode) { }
    }

    [Fact]
    public void ANetworkFailureOffersTryAgain_AndTheConversationOutlivesThePage()
    {
        var chat = RenderChat();
        // The next streamSSE call throws as a failed fetch does.
        _browser.FailNext = true;
        Ask(chat, "Who should be screened for sleep apnea?");
        chat.WaitForAssertion(() => Assert.Contains("A network error occurred", chat.Find(".alert-warning").TextContent), Wait);

        // The warning's button sends the same question again. FailNext is already reset, so this
        // attempt streams.
        Click(chat, ".alert-warning button");
        Assert.Contains("STOP-BANG", Answers(chat, 1));
        // With no stream running, the session has saved what it keeps, so the reload below can
        // find the thread.
        Settle(chat);

        // A reload gets a new scope: the thread is found again through the stored state and fetched from the server.
        using var reload = _fixture.App.Services.CreateScope();
        var (ctx, _) = Page(reload);
        using var page = ctx;
        // Storage is loaded before rendering, so the new scope's state already names the thread
        // when Chat starts.
        ctx.Services.GetRequiredService<DataTransferService>().LoadFromStorage().GetAwaiter().GetResult();
        var again = ctx.Render<Chat>(p => p.Add(c => c.ShowSurvey, false));
        again.WaitForAssertion(() => Assert.Contains("STOP-BANG", again.Find("assistant-message").GetAttribute("markdown")), Wait);
        // Restored, the input takes questions again.
        Assert.NotEmpty(again.FindAll(".chat-input button[type=submit]"));
    }

    /// <summary>
    /// The page's streamSSE (wwwroot/js/chat.js) as the browser runs it: posts the question with the bearer token and
    /// hands each server-sent event to the session on the renderer's dispatcher. FailNext rejects once, as fetch does
    /// when the network fails.
    /// </summary>
    private sealed class StreamSse(BunitContext ctx) : JSRuntimeInvocationHandler(i => i.Identifier == "streamSSE", false)
    {
        /// <summary>
        /// Set by a test and reset by the next call, so exactly one invocation fails.
        /// </summary>
        public bool FailNext { get; set; }

        /// <summary>Streams playing now (when none, the session has saved what it keeps).</summary>
        public int Running { get; private set; }

        /// <summary>
        /// The base call records the invocation, which tests read through Invocations. Its task is
        /// discarded because this handler finishes the call itself once the stream has played.
        /// </summary>
        protected override async Task<IJSVoidResult> HandleAsync(JSRuntimeInvocation invocation)
        {
            _ = base.HandleAsync(invocation);
            // Decremented in finally, so a thrown JSException does not leave Settle waiting
            // forever.
            Running++;
            try
            {
                await PlayAsync(invocation);
            }
            finally
            {
                Running--;
            }
            // A void JS call has no result to hand back.
            return null!;
        }

        private async Task PlayAsync(JSRuntimeInvocation invocation)
        {
            if (FailNext)
            {
                FailNext = false;
                throw new JSException("TypeError: Failed to fetch");
            }
            var args = invocation.Arguments;
            // Arguments in streamSSE's order: URL, JSON body, thread id or null, bearer token, the
            // session's object reference, and the stream id every callback passes back.
            var session = ((DotNetObjectReference<ChatSession>)args[4]!).Value;
            var streamId = (string)args[5]!;
            using var http = new HttpClient();
            // The thread id is appended only when it is an int: a thread 7 adds ?threadId=7, and a
            // new chat posts to the bare URL.
            using var request = new HttpRequestMessage(HttpMethod.Post, (string)args[0]! + (args[2] is int thread ? $"?threadId={thread}" : ""))
            {
                Content = new StringContent((string)args[1]!, Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new("Bearer", (string)args[3]!);
            // ResponseHeadersRead lets lines be read as they arrive instead of after the whole
            // body is buffered.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            var name = "message";
            // A non-success status yields no events; otherwise lines are read until the stream
            // ends.
            while (response.IsSuccessStatusCode && await reader.ReadLineAsync() is { } line)
            {
                // An event line names the data lines after it. Any other non-data line, such as
                // the blank separator, resets the name to message, so "event: complete", "data:
                // {...}", "" dispatches a complete, then resets.
                if (line.StartsWith("event: "))
                {
                    name = line[7..];
                    continue;
                }
                if (!line.StartsWith("data: "))
                {
                    name = "message";
                    continue;
                }
                var data = line[6..];
                // Only a complete event carries JSON; it is parsed here, before the dispatch.
                var info = name == "complete" ? JsonDocument.Parse(data).RootElement : default;
                // Session updates run on the renderer's dispatcher, as the JS callbacks would, and
                // are awaited, so events apply in arrival order. A non-numeric remainingMessages
                // becomes null.
                await ctx.Renderer.Dispatcher.InvokeAsync(() => name switch
                {
                    "complete" => session.OnStreamComplete(info.GetProperty("threadId").GetInt32(),
                        info.GetProperty("remainingMessages") is { ValueKind: JsonValueKind.Number } r ? r.GetInt32() : null, streamId),
                    "message-limit" => session.OnMessageLimit(streamId),
                    _ => session.OnStreamUpdate(data, streamId)
                });
            }
        }
    }
}
