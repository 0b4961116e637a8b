// Stand-in for the product's backend API (not in the files): in-app events (SLEEP 2026) and the contest.
using System.Security.Claims;
using PeldaTia.Shared.Models.Chat;
using PeldaTia.Shared.Models.Contest;
using PeldaTia.Shared.Models.InAppEvents;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>
/// Rules: an event is Upcoming before it starts, Active until its access ends, then Ended; it is
/// visible (listed, with its thank-you page once ended) until its menu hides, to an account that
/// holds its grant (testing grant "event-grant") or subscribes. The contest of an event is open
/// while the event is active; an entrant qualifies by asking <see cref="QuestionsToQualify"/>
/// questions since the event began, and a sign-in from the mobile app is recorded as the stage
/// before that.
/// </summary>
public static class EventRoutes
{
    public const int QuestionsToQualify = 3;
    public const string MobileAppType = "blazor-maui-device";

    public static void MapEventRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapGet("in-app-events/visible", (ClaimsPrincipal principal, StandInState state) =>
            AsUser(principal, state, user => Results.Ok(state.Events.Events
                .Where(e => IsVisible(e, user, DateTime.UtcNow))
                .Select(e => ToVisible(e, user, DateTime.UtcNow))
                .ToList())));

        api.MapGet("in-app-events/content/{eventKey}/{locale?}", (string eventKey, string? locale, StandInState state) =>
        {
            lock (state)
            {
                return state.Events.Find(eventKey) is { } e
                    ? Results.Ok(e.ContentFor(locale))
                    : Results.NotFound(new { message = $"No in-app event '{eventKey}'." });
            }
        });

        api.MapPost("contest/enter/{contestKey}", (string contestKey, ContestEnterRequest request, ClaimsPrincipal principal, StandInState state) =>
            AsUser(principal, state, user =>
            {
                if (state.Events.Find(contestKey) is not { } e)
                {
                    return Results.NotFound(new { message = $"No contest '{contestKey}'." });
                }
                var entry = state.Events.ContestEntries.FirstOrDefault(c => c.UserId == user.Id && c.ContestKey == e.Key);
                var alreadyEntered = entry is not null;
                if (entry is null)
                {
                    if (e.StateAt(DateTime.UtcNow) != InAppEventState.Active)
                    {
                        return Results.Conflict(new { message = $"The {e.Key} contest is closed." });
                    }
                    entry = new ContestEntryRecord { UserId = user.Id, ContestKey = e.Key, EnteredUtc = DateTime.UtcNow, EnteredAppType = request.AppType };
                    state.Events.ContestEntries.Add(entry);
                }
                var eligible = Advance(entry, e, user, state);
                return Results.Ok(new ContestEntryResultDTO
                {
                    ContestKey = e.Key,
                    Status = entry.Status,
                    IsEligible = eligible,
                    AlreadyEntered = alreadyEntered,
                    NewBadges = GamificationRoutes.Award(user, state)
                });
            }));

        api.MapGet("contest/status/{contestKey}", (string contestKey, ClaimsPrincipal principal, StandInState state) =>
            AsUser(principal, state, user =>
            {
                if (state.Events.Find(contestKey) is not { } e)
                {
                    return Results.NotFound(new { message = $"No contest '{contestKey}'." });
                }
                var entry = state.Events.ContestEntries.FirstOrDefault(c => c.UserId == user.Id && c.ContestKey == e.Key);
                var eligible = entry is null ? Qualifies(e, user, state) : Advance(entry, e, user, state);
                return Results.Ok(new ContestStatusDTO
                {
                    HasEntered = entry is not null,
                    Status = entry?.Status,
                    IsEligible = eligible,
                    IsOpen = e.StateAt(DateTime.UtcNow) == InAppEventState.Active
                });
            }));

        // Testing: move an event's schedule, e.g. { "key": "SLEEP2026", "accessEndsUtc": "2020-01-01T00:00:00Z" } to end it.
        app.MapPost(ApiStandIn.ApiBase + "/testing/in-app-event", (EventScheduleRequest request, StandInState state) =>
        {
            lock (state)
            {
                if (state.Events.Find(request.Key) is not { } e)
                {
                    return Results.NotFound(new { message = $"No in-app event '{request.Key}'." });
                }
                e.StartsUtc = request.StartsUtc ?? e.StartsUtc;
                e.AccessEndsUtc = request.AccessEndsUtc ?? e.AccessEndsUtc;
                e.MenuHideUtc = request.MenuHideUtc ?? e.MenuHideUtc;
                return Results.Ok(new { e.Key, e.StartsUtc, e.AccessEndsUtc, e.MenuHideUtc, State = e.StateAt(DateTime.UtcNow).ToString() });
            }
        });
    }

    private static IResult AsUser(ClaimsPrincipal principal, StandInState state, Func<StandInUser, IResult> answer)
    {
        lock (state)
        {
            return state.FindUser(principal) is { } user ? answer(user) : Results.Unauthorized();
        }
    }

    public static bool IsVisible(InAppEventEntry e, StandInUser user, DateTime now) =>
        now >= e.StartsUtc && now < e.MenuHideUtc
        && (user.HasInAppEventGrant || user.HasSubscription || user.HasAppleSubscription);

    private static VisibleInAppEvent ToVisible(InAppEventEntry e, StandInUser user, DateTime now) => new()
    {
        Key = e.Key,
        RouteSlug = e.RouteSlug,
        NavLabelResxKey = e.NavLabelResxKey,
        State = e.StateAt(now),
        AccessExpiresUtc = e.AccessEndsUtc,
        MenuHideUtc = e.MenuHideUtc,
        ShowSubscribeCta = !(user.HasSubscription || user.HasAppleSubscription)
    };

    /// <summary>Questions the user asked in chat threads active since the event began.</summary>
    private static bool Qualifies(InAppEventEntry e, StandInUser user, StandInState state) =>
        state.Chat.ThreadsOf(user).Where(t => t.LastUpdated >= e.StartsUtc)
            .SelectMany(t => t.Messages).Count(m => m.Role == MessageRole.User) >= QuestionsToQualify;

    /// <summary>Moves the entry to the stage the user's recorded activity has reached; true when eligible.</summary>
    private static bool Advance(ContestEntryRecord entry, InAppEventEntry e, StandInUser user, StandInState state)
    {
        if (entry.MobileSignInDetectedUtc is null && user.SignInAppTypes.Contains(MobileAppType))
        {
            entry.MobileSignInDetectedUtc = DateTime.UtcNow;
        }
        if (entry.EligibleUtc is null && Qualifies(e, user, state))
        {
            entry.EligibleUtc = DateTime.UtcNow;
        }
        entry.Status = entry.EligibleUtc is not null ? ContestEntryStatus.Eligible
            : entry.MobileSignInDetectedUtc is not null ? ContestEntryStatus.MobileSignInDetected
            : ContestEntryStatus.Entered;
        return entry.EligibleUtc is not null;
    }

    public sealed record EventScheduleRequest(string Key, DateTime? StartsUtc, DateTime? AccessEndsUtc, DateTime? MenuHideUtc);
}

/// <summary>The events the stand-in runs; SLEEP 2026 started two days before the stand-in and runs 30 days.</summary>
public sealed class EventStore
{
    public List<InAppEventEntry> Events { get; } = [InAppEventEntry.Sleep2026(DateTime.UtcNow.AddDays(-2))];
    public List<ContestEntryRecord> ContestEntries { get; } = [];

    public InAppEventEntry? Find(string key) => Events.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
}

public sealed class ContestEntryRecord
{
    public string UserId { get; set; } = string.Empty;
    public string ContestKey { get; set; } = string.Empty;
    public ContestEntryStatus Status { get; set; }
    public DateTime EnteredUtc { get; set; }
    public string? EnteredAppType { get; set; }
    public DateTime? MobileSignInDetectedUtc { get; set; }
    public DateTime? EligibleUtc { get; set; }
}

public sealed class InAppEventEntry
{
    public string Key { get; set; } = string.Empty;
    public string RouteSlug { get; set; } = string.Empty;
    public string NavLabelResxKey { get; set; } = string.Empty;
    public DateTime StartsUtc { get; set; }
    public DateTime AccessEndsUtc { get; set; }
    public DateTime MenuHideUtc { get; set; }
    /// <summary>Content by locale tag ("" is the default), as InAppEventContents keys it.</summary>
    public Dictionary<string, InAppEventContentDTO> Contents { get; } = new(StringComparer.OrdinalIgnoreCase);

    public InAppEventState StateAt(DateTime now) =>
        now < StartsUtc ? InAppEventState.Upcoming : now < AccessEndsUtc ? InAppEventState.Active : InAppEventState.Ended;

    /// <summary>The exact locale, else its language ("es-MX" → "es"), else the default.</summary>
    public InAppEventContentDTO ContentFor(string? locale) =>
        Contents.GetValueOrDefault(locale ?? "") ?? Contents.GetValueOrDefault((locale ?? "").Split('-')[0]) ?? Contents[""];

    public static InAppEventEntry Sleep2026(DateTime starts)
    {
        var e = new InAppEventEntry
        {
            Key = "SLEEP2026", RouteSlug = "sleep2026", NavLabelResxKey = "Nav_Sleep2026",
            StartsUtc = starts, AccessEndsUtc = starts.AddDays(30), MenuHideUtc = starts.AddDays(37)
        };
        e.Contents[""] = new InAppEventContentDTO
        {
            Headline = "SLEEP 2026: ask about sleep, without limits",
            Intro = "For 30 days every question about sleep medicine is on us. Try the ways clinicians use BELDATIX Link below.",
            WaysToUse =
            [
                new WayToUseCard { Icon = "bi-clipboard2-pulse", Title = "Assess a patient", Body = "Work through a sleep history step by step.", SampleQuestions = ["How do I take a sleep history for insomnia?", "What does the STOP-BANG questionnaire score?"] },
                new WayToUseCard { Icon = "bi-patch-check", Title = "Check a guideline", Body = "Find what the current recommendations say.", SampleQuestions = ["What is first-line treatment for chronic insomnia?"] },
                new WayToUseCard { Icon = "bi-receipt", Title = "Explain to patients", Body = "Turn an answer into a handout.", SampleQuestions = ["How can I explain sleep hygiene to a patient?"] },
                new WayToUseCard { Icon = "bi-journal-text", Title = "Study for boards", Body = "Quiz yourself with study cards.", SampleQuestions = ["How is the apnea-hypopnea index graded?", "What happens in REM sleep?"] }
            ],
            UpsellHeadline = "Keep asking after SLEEP 2026",
            UpsellBody = "Unlimited access ends with the event. Subscribe to keep every answer and resource.",
            SubscribeCtaLabel = "Subscribe now",
            OpenChatCtaLabel = "Open the chat",
            ThankYouHeadline = "Thank you for joining SLEEP 2026",
            ThankYouBody = "The event has ended. Your questions and answers stay in your history."
        };
        e.Contents["es"] = new InAppEventContentDTO
        {
            Headline = "SLEEP 2026: pregunte sobre el sueño sin límites",
            Intro = "Durante 30 días, todas las preguntas sobre medicina del sueño corren de nuestra cuenta.",
            WaysToUse =
            [
                new WayToUseCard { Icon = "bi-clipboard2-pulse", Title = "Evaluar a un paciente", Body = "Recorra la historia del sueño paso a paso.", SampleQuestions = ["¿Cómo tomo la historia del sueño en el insomnio?"] },
                new WayToUseCard { Icon = "bi-patch-check", Title = "Consultar una guía", Body = "Vea qué dicen las recomendaciones actuales.", SampleQuestions = ["¿Cuál es el tratamiento de primera línea del insomnio crónico?"] }
            ],
            UpsellHeadline = "Siga preguntando después de SLEEP 2026",
            UpsellBody = "El acceso ilimitado termina con el evento. Suscríbase para conservarlo.",
            SubscribeCtaLabel = "Suscribirse",
            OpenChatCtaLabel = "Abrir el chat",
            ThankYouHeadline = "Gracias por participar en SLEEP 2026",
            ThankYouBody = "El evento ha terminado. Sus preguntas y respuestas siguen en su historial."
        };
        return e;
    }
}
