using System.Net.Http.Json;
using PeldaTia.Shared.Models.Community;
using PeldaTia.Shared.Services;
using PeldaTia.UI.Shared.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace PeldaTia.UI.Shared.Components.Community;

/// <summary>
/// The community forms: general feedback, a data error report, a resource suggestion and a use
/// case. Each checks its required fields as its request type's annotations say and posts to its
/// own community route.
/// </summary>
public partial class ContributeHub : ComponentBase
{
    public enum FormKind { Feedback, ErrorReport, SuggestResource, UseCase }

    private static readonly string[] ErrorCategories = ["incorrect", "outdated", "citation", "other"];

    [Inject] private IApiUrlBuilder ApiUrlBuilder { get; set; } = default!;
    [Inject] private IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;

    private FormKind selected = FormKind.Feedback;
    private object model = new GeneralFeedbackRequest();
    private bool isSubmitting;
    private bool submitted;
    private string? errorMessage;

    private void Select(FormKind kind)
    {
        selected = kind;
        submitted = false;
        errorMessage = null;
        model = kind switch
        {
            FormKind.ErrorReport => new ErrorReportRequest(),
            FormKind.SuggestResource => new ResourceSuggestionRequest(),
            FormKind.UseCase => new UseCaseRequest(),
            _ => new GeneralFeedbackRequest(),
        };
    }

    private async Task SubmitAsync()
    {
        var url = selected switch
        {
            FormKind.ErrorReport => ApiUrlBuilder.CommunityErrorReport(),
            FormKind.SuggestResource => ApiUrlBuilder.CommunitySuggestResource(),
            FormKind.UseCase => ApiUrlBuilder.CommunityShareUseCase(),
            _ => ApiUrlBuilder.CommunityFeedback(),
        };

        isSubmitting = true;
        errorMessage = null;
        try
        {
            // The runtime type is posted, so each form sends its own request's fields.
            var response = await HttpClientFactory.CreateClient("Authenticated")
                .PostAsync(url, JsonContent.Create(model, model.GetType()));
            submitted = response.IsSuccessStatusCode;
            if (!submitted)
            {
                errorMessage = Loc["Contribute_Error"];
            }
        }
        catch (HttpRequestException)
        {
            errorMessage = Loc["Contribute_Error"];
        }
        finally
        {
            isSubmitting = false;
        }
    }
}
