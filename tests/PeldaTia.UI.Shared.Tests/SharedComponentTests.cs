/*
 * Renders shared components inside TestHost and checks localization, the resource grid, the
 * contribution forms and the language selector. The form test reads the requests RecordingHandler
 * captured, so no real API is reached. The language test sets the culture back to en at its end,
 * since other tests compare English text.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PeldaTia.Shared.Models.Resources;
using PeldaTia.UI.Shared.Components;
using PeldaTia.UI.Shared.Components.Community;
using PeldaTia.UI.Shared.Localization;
using PeldaTia.UI.Shared.Settings;

namespace PeldaTia.UI.Shared.Tests;

public class SharedComponentTests : TestHost
{
    [Fact]
    public void Strings_ComeFromTheLibraryResource()
    {
        var loc = Services.GetRequiredService<IStringLocalizer<SharedResource>>();
        Assert.False(loc["Chat_NewChat"].ResourceNotFound);
        // The name string is formatted with Ann first, and that result is the welcome string's
        // single argument.
        Assert.Equal("Hello, Ann! How can I help you today?", string.Format(loc["Chat_Welcome"], string.Format(loc["Chat_WelcomeName"], "Ann")));
    }

    [Fact]
    public void ResourceGrid_ShowsCardsAndReportsTheClickedResource()
    {
        (int, string, string)? clicked = null;
        var resources = new List<ResourceDTO>
        {
            new() { ResourceId = 4, Title = "Sleep Atlas", CoverImageUrl = "img/atlas.webp", IsNew = true },
            new() { ResourceId = 5, Title = "Scoring Manual" },
        };
        // With IsLoading true only the loader is checked; the later render supplies the data.
        var cut = Render<ResourceGrid>(p => p.Add(x => x.IsLoading, true));
        Assert.NotEmpty(cut.FindAll(".loader-container"));

        cut.Render(p => p.Add(x => x.IsLoading, false).Add(x => x.HasActiveSubscription, true).Add(x => x.Resources, resources)
            .Add(x => x.OnResourceClicked, ((int, string, string) r) => clicked = r));
        Assert.Equal(2, cut.FindAll(".resource-card").Count);
        cut.FindAll(".resource-card")[1].Click();
        // The second card is Scoring Manual, which has no cover image, so the third item of the
        // reported tuple is an empty string.
        Assert.Equal((5, "Scoring Manual", ""), clicked);
        Assert.Empty(cut.FindAll(".locked"));
    }

    [Fact]
    public void ContributeHub_RefusesMissingFieldsAndPostsEachForm()
    {
        var cut = Render<ContributeHub>();
        cut.Find("form").Submit();
        Assert.Contains("The Title field is required.", cut.Markup);
        // Validation stops the empty form before any request is sent.
        Assert.Empty(Server.Requests);

        // The third button in the group picks the form whose inputs, in order title, topic and
        // URL, and textarea are filled below.
        cut.FindAll(".btn-group button")[2].Click();
        string[] values = ["Sleep Atlas", "Apnea", "https://example.org/atlas"];
        for (var i = 0; i < values.Length; i++)
            cut.FindAll("input")[i].Change(values[i]);
        cut.Find("textarea").Change("Covers apnea scoring.");
        cut.Find("form").Submit();

        var post = Assert.Single(Server.Requests);
        // The path has no leading slash because RecordingHandler trims it.
        Assert.Equal("api/v1/community/suggest-resource", post.Path);
        Assert.Contains("\"resourceUrl\":\"https://example.org/atlas\"", post.Body);
        Assert.Contains("Thank you!", cut.Markup);
    }

    [Fact]
    public async Task LanguageSelector_SetsAndStoresTheChosenCulture()
    {
        var cut = Render<LanguageSelector>(p => p.Add(x => x.Compact, true));
        Assert.Equal(9, cut.FindAll("option").Count);
        Assert.Empty(cut.FindAll("label"));

        cut.Find("select").Change("de");
        Assert.Equal("de", Localization.CurrentCulture);
        await Localization.InitializeAsync();
        // A second InitializeAsync must keep de rather than fall back to the en-US device locale
        // TestLocalization reports.
        Assert.Equal("de", Localization.CurrentCulture);
        // Puts English back for later tests, since the culture is process-wide; InvokeAsync runs
        // the change on the renderer's dispatcher.
        await cut.InvokeAsync(() => Localization.SetCultureAsync("en"));
    }
}
