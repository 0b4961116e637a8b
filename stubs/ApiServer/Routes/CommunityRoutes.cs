// Stand-in for the product's backend API (not in the files): the community forms of the Contribute page.
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using PeldaTia.Shared.Models.Community;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>One community form as posted, kept in <see cref="StandInState.CommunitySubmissions"/>.</summary>
public sealed record CommunitySubmission(int Id, string UserId, string Kind, object Request, DateTime ReceivedUtc);

/// <summary>
/// Each form is checked against its request type's annotations (400 with the field errors
/// otherwise), recorded, and answered with the recorded submission's id and kind.
/// </summary>
public static class CommunityRoutes
{
    public static void MapCommunityRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase + "/community").RequireAuthorization();

        api.MapPost("feedback", (GeneralFeedbackRequest request, ClaimsPrincipal principal, StandInState state) =>
            Record("feedback", request, principal, state));
        api.MapPost("error-report", (ErrorReportRequest request, ClaimsPrincipal principal, StandInState state) =>
            Record("error-report", request, principal, state));
        api.MapPost("suggest-resource", (ResourceSuggestionRequest request, ClaimsPrincipal principal, StandInState state) =>
            Record("suggest-resource", request, principal, state));
        api.MapPost("share-use-case", (UseCaseRequest request, ClaimsPrincipal principal, StandInState state) =>
            Record("share-use-case", request, principal, state));
    }

    private static IResult Record(string kind, object request, ClaimsPrincipal principal, StandInState state)
    {
        var errors = new List<ValidationResult>();
        if (!Validator.TryValidateObject(request, new ValidationContext(request), errors, validateAllProperties: true))
        {
            return Results.ValidationProblem(errors
                .SelectMany(e => e.MemberNames.Select(m => (Member: m, e.ErrorMessage)))
                .GroupBy(e => e.Member)
                .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage ?? "Invalid.").ToArray()));
        }
        lock (state)
        {
            if (state.FindUser(principal) is not { } user)
            {
                return Results.Unauthorized();
            }
            var submission = new CommunitySubmission(state.CommunitySubmissions.Count + 1, user.Id, kind, request, DateTime.UtcNow);
            state.CommunitySubmissions.Add(submission);
            return Results.Ok(new { submission.Id, submission.Kind, submission.ReceivedUtc });
        }
    }
}
