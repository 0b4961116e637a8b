// Stand-in for the product's backend API (not in the files): records engagement events.
using System.Security.Claims;
using PeldaTia.Shared.Models.Engagement;

namespace PeldaTia.Stubs.ApiServer.Routes;

public static class EngagementRoutes
{
    public static void MapEngagementRoutes(this WebApplication app)
    {
        app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization()
            .MapPost("engagement/track", (TrackEngagementRequest request, ClaimsPrincipal principal, StandInState state) =>
            {
                lock (state)
                {
                    if (state.FindUser(principal) is not { } user)
                    {
                        return Results.Unauthorized();
                    }
                    state.EngagementEvents.AddRange(request.Events.Select(e => (user.Id, e)));
                    return Results.Ok(new { recorded = request.Events.Count });
                }
            });
    }
}
