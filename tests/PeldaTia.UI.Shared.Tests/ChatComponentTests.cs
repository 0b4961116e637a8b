/*
 * Renders the shared chat components through TestHost, whose Server is given canned answers per
 * path and records requests. Each test drives one component through parameters, DOM events or its
 * public methods. It then checks the markup or the values passed to the callbacks.
 */
using Microsoft.AspNetCore.Components;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.UI.Shared.Components.Chat;

namespace PeldaTia.UI.Shared.Tests;

public class ChatComponentTests : TestHost
{
    [Fact]
    public void MessageList_ShowsEmptyStateThenConversationAndStreamedText()
    {
        // The same list instance is passed again below after a message is added to it.
        var messages = new List<MessageDTO>();
        RenderFragment empty = b => b.AddContent(0, "welcome");
        var cut = Render<ChatMessageList>(p => p.Add(x => x.Messages, messages).Add(x => x.NoMessagesContent, empty));
        Assert.Contains("welcome", cut.Markup);

        messages.Add(new MessageDTO(MessageRole.User, "What is REM sleep?"));
        var answer = new MessageDTO(MessageRole.Assistant, "REM");
        // Re-renders with the grown list and an in-progress answer, which replaces the empty-state
        // content.
        cut.Render(p => p.Add(x => x.Messages, messages).Add(x => x.InProgressMessage, answer));
        Assert.DoesNotContain("welcome", cut.Markup);
        Assert.Contains("What is REM sleep?", cut.Find(".user-message").TextContent);

        // Text streamed into the same instance shows once NotifyChanged names it.
        answer.Text += " is a sleep stage";
        // Changing Text alone re-renders nothing; the static NotifyChanged makes the item showing
        // this instance update.
        ChatMessageItem.NotifyChanged(answer);
        // Retried, since the item's re-render may not have finished when NotifyChanged returns.
        cut.WaitForAssertion(() => Assert.Equal("REM is a sleep stage", cut.Find("assistant-message").GetAttribute("markdown")));
    }

    [Fact]
    public void Input_SendsTrimmedUserMessage_NotEmptyOnes_AndStopsWhileSending()
    {
        var sent = new List<MessageDTO>();
        var settingsOpened = false;
        var cut = Render<ChatInput>(p => p
            .Add(x => x.OnSend, (MessageDTO m) => sent.Add(m))
            .Add(x => x.OnSettingsOpenRequest, () => settingsOpened = true));

        // Submitting an empty input sends nothing.
        cut.Find("form").Submit();
        Assert.Empty(sent);

        // Whitespace is trimmed before sending, and the input is cleared afterwards.
        cut.Find("input").Input("  Hello  ");
        cut.Find("form").Submit();
        Assert.Equal(MessageRole.User, Assert.Single(sent).Role);
        Assert.Equal("Hello", sent[0].Text);
        Assert.Equal("", cut.Find("input").GetAttribute("value"));

        // Setting MessageText from outside, on the dispatcher, shows in the input.
        cut.InvokeAsync(() => cut.Instance.MessageText = "restored");
        Assert.Equal("restored", cut.Find("input").GetAttribute("value"));
        // While sending, the submit button is removed, so the only button left opens the settings.
        cut.InvokeAsync(() => cut.Instance.SetSending(true));
        Assert.Empty(cut.FindAll("button[type=submit]"));
        cut.Find("button").Click();
        Assert.True(settingsOpened);
    }

    [Fact]
    public async Task HistoryModal_OpensSelectsRenamesDeletesAndSearches()
    {
        // Two hours old, so the list shows "2 hours ago".
        var thread = new ThreadHistoryDTO { ThreadId = 7, Title = "Insomnia", LastUpdated = DateTime.UtcNow.AddHours(-2) };
        ThreadHistoryDTO? selected = null, deleted = null;
        (int, string)? renamed = null;
        string? searched = null;
        var cut = Render<ThreadHistoryModal>(p => p
            .Add(x => x.History, [thread])
            .Add(x => x.OnThreadSelected, (ThreadHistoryDTO t) => selected = t)
            .Add(x => x.OnRename, ((int, string) r) => renamed = r)
            .Add(x => x.OnDelete, (ThreadHistoryDTO t) => deleted = t)
            .Add(x => x.OnSearch, (q, skip) =>
            {
                searched = $"{q}@{skip}";
                return Task.FromResult(new PaginatedThreadHistory { Items = [new() { ThreadId = 9, Title = "Apnea", MatchSnippet = "snore" }] });
            }));
        // Nothing is rendered until ShowAsync is called.
        Assert.Empty(cut.Markup.Trim());

        await cut.InvokeAsync(cut.Instance.ShowAsync);
        Assert.Contains("2 hours ago", cut.Markup);
        cut.Find("button[title=Rename]").Click();
        cut.Find("li input").Input("Sleep onset");
        cut.Find("li .btn-primary").Click();
        // Saving a rename reports the thread id with the new title.
        Assert.Equal((7, "Sleep onset"), renamed);
        cut.Find("button[title=Delete]").Click();
        Assert.Same(thread, deleted);

        cut.Find("input[type=search]").Input("snoring");
        cut.Find("form").Submit();
        // A new search starts at skip 0.
        Assert.Equal("snoring@0", searched);
        Assert.Contains("snore", cut.Find(".thread-snippet").TextContent);
        cut.Find(".thread-title").Click();
        Assert.Equal(9, selected!.ThreadId);
        // Choosing a search result reports it and closes the modal.
        Assert.Empty(cut.Markup.Trim());
    }

    [Fact]
    public async Task SettingsModal_LoadsAndSavesPreferredLanguage()
    {
        // Canned answer the modal reads when it opens.
        Server.Answers["api/v1/chat/settings"] = """{"preferredLanguage":"fr"}""";
        var cut = Render<ChatSettingsModal>();

        await cut.InvokeAsync(cut.Instance.ShowAsync);
        Assert.Equal("fr", cut.Find("select").GetAttribute("value"));
        cut.Find("select").Change("es");
        cut.Find(".modal-footer .btn-primary").Click();

        var post = Server.Requests.Last();
        // The save posts the whole settings object to the update path and also switches the UI
        // culture.
        Assert.Equal(("api/v1/chat/settings/update", """{"preferredLanguage":"es"}"""), (post.Path, post.Body));
        Assert.Equal("es", Localization.CurrentCulture);
        // Localization is shared by the host, so English is restored for later tests.
        await Localization.SetCultureAsync("en");
    }

    [Fact]
    public void WorkflowLauncher_ListsWorkflowsAndSendsTheChosenOne()
    {
        Server.Answers["api/v1/workflows"] = """[{"key":"insomnia-triage","title":"Insomnia triage","objective":"Sort out insomnia","examples":[],"revision":1}]""";
        MessageDTO? chosen = null;
        var cut = Render<WorkflowLauncher>(p => p.Add(x => x.OnSelected, (MessageDTO m) => chosen = m));

        cut.Find("button").Click();
        // Retries the click until the workflow list has loaded from the canned answer.
        cut.WaitForAssertion(() => cut.Find(".list-group-item-action").Click());
        Assert.Equal("Insomnia triage", chosen!.Text);
        // The chosen workflow's title becomes the message text, and its key is sent under
        // "workflow".
        Assert.Equal("insomnia-triage", chosen.WorkflowAnswers["workflow"]);
    }

    [Fact]
    public void SurveyPrompt_LinksToContribute()
    {
        var cut = Render<SurveyPrompt>();
        Assert.Equal("contribute", cut.Find("a").GetAttribute("href"));
        Assert.Contains("Share your feedback", cut.Markup);
    }
}
