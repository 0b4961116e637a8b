// Stand-in for the product's backend API (not in the files): the stakeholder preview feedback form.
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using PeldaTia.Shared.Models.Community;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// Checks the form against its annotations (400 with the field errors otherwise) and records it in
/// <see cref="StandInState.CommunitySubmissions"/> as "stakeholder-feedback"; the digest mail is not rebuilt.
/// </summary>
public static class StakeholderFeedbackRoutes
{
    public static void MapStakeholderFeedbackRoutes(this WebApplication app)
    {
        app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization()
            .MapPost("community/stakeholder-feedback", (StakeholderFeedbackRequest request, ClaimsPrincipal principal, StandInState state) =>
            {
                var errors = new List<ValidationResult>();
                if (!Validator.TryValidateObject(request, new ValidationContext(request), errors, validateAllProperties: true))
                {
                    return Results.ValidationProblem(errors.SelectMany(e => e.MemberNames.Select(m => (m, e.ErrorMessage ?? "Invalid.")))
                        .GroupBy(e => e.m).ToDictionary(g => g.Key, g => g.Select(e => e.Item2).ToArray()));
                }
                lock (state)
                {
                    if (state.FindUser(principal) is not { } user)
                    {
                        return Results.Unauthorized();
                    }
                    var submission = new CommunitySubmission(state.CommunitySubmissions.Count + 1, user.Id, "stakeholder-feedback", request, DateTime.UtcNow);
                    state.CommunitySubmissions.Add(submission);
                    return Results.Ok(new { submission.Id, submission.Kind, submission.ReceivedUtc });
                }
            });
    }
}
