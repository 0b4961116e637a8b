// Stand-in for the product's backend API (not in the files): announcements and their unread marker.
using System.Security.Claims;
using PeldaTia.Shared.Models.Announcements;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// The announcements of <see cref="StandInState.Announcements"/> (seeded), newest first. A user's
/// <c>unread_announcements</c> claim is <see cref="StandInUser.UnreadAnnouncements"/>: mark-all-as-read
/// clears it; <c>POST {api}/testing/announcement { "title": "...", "content": "&lt;p&gt;...&lt;/p&gt;" }</c>
/// publishes one and sets it for every user.
/// </summary>
public static class AnnouncementRoutes
{
    public static void MapAnnouncementRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapGet("announcement/latest", (StandInState state) =>
        {
            lock (state)
            {
                return Results.Ok(state.Announcements.OrderByDescending(a => a.Date).ToList());
            }
        });

        api.MapPost("announcement/mark-all-as-read", (ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user)
                {
                    return Results.Unauthorized();
                }
                user.UnreadAnnouncements = false;
                return Results.Ok();
            }
        });

        app.MapPost(ApiStandIn.ApiBase + "/testing/announcement", (AnnouncementDTO request, StandInState state) =>
        {
            if (string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Content))
            {
                return Results.BadRequest(new { message = "Title and content are required." });
            }
            lock (state)
            {
                request.Date = request.Date == default ? DateTime.UtcNow : request.Date;
                state.Announcements.Add(request);
                state.Users.ForEach(u => u.UnreadAnnouncements = true);
                return Results.Ok(request);
            }
        });
    }
}
