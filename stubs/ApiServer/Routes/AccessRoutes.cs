// Stand-in for the product's backend API (not in the files): the required agreement and group-licence code redeem.
using System.Security.Claims;
using PeldaTia.Shared.Models.Agreement;
using PeldaTia.Shared.Models.GroupLicense;

namespace PeldaTia.Stubs.ApiServer.Routes;

public static class AccessRoutes
{
    public const int RequiredAgreementId = 3;

    private static readonly DateTime EffectiveDate = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static readonly (string Heading, string Text)[] Sections =
    [
        ("Acceptance", "By using the application you agree to these terms. If you do not agree, do not use it."),
        ("Eligibility", "Access is given to members, subscribers and users of an organisation holding a group licence."),
        ("Clinical judgement", "Answers are drawn from the library's resources and support, but never replace, professional clinical judgement."),
        ("Accounts", "Keep your credentials private. You are responsible for the activity of your account."),
        ("Content", "Resources remain the property of their publishers. Do not copy or redistribute them beyond personal study."),
        ("Conversations", "Questions you ask are stored with your account so that you can return to them, and may be reviewed to improve answers."),
        ("Group licences", "An access code joins you to its organisation's licence while seats remain. The organisation's administrator can remove your access."),
        ("Availability", "The service is offered as is and may change or be interrupted for maintenance."),
        ("Privacy", "Personal data is handled as the privacy notice describes. You may ask for your account to be deleted at any time."),
        ("Changes", "When these terms change you will be asked to read and accept them again before you continue.")
    ];

    public static void MapAccessRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase).RequireAuthorization();

        api.MapGet("agreement/required", (ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                return state.FindUser(principal) is { } user ? Results.Ok(RequiredAgreement(user)) : Results.Unauthorized();
            }
        });

        api.MapPost("agreement/accept/{agreementId:int}", (int agreementId, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user)
                {
                    return Results.Unauthorized();
                }
                if (agreementId != RequiredAgreementId)
                {
                    return Results.NotFound(new { message = $"No agreement {agreementId} is waiting for acceptance." });
                }
                user.AcceptedRequiredAgreements = true;
                user.AgreementAcceptedUtc ??= DateTime.UtcNow;
                return Results.Ok(RequiredAgreement(user));
            }
        });

        api.MapPost("group-license/redeem-code", (RedeemCodeRequest request, ClaimsPrincipal principal, StandInState state) =>
        {
            lock (state)
            {
                if (state.FindUser(principal) is not { } user)
                {
                    return Results.Unauthorized();
                }
                var code = request.Code?.Trim();
                if (string.IsNullOrEmpty(code))
                {
                    return RedeemRefused(StatusCodes.Status400BadRequest, "Please enter an access code.");
                }
                var license = state.GroupLicenses.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
                if (license is null)
                {
                    return RedeemRefused(StatusCodes.Status404NotFound, "This access code is not valid.");
                }
                if (!license.MemberUserIds.Contains(user.Id) && license.MemberUserIds.Count >= license.Seats)
                {
                    return RedeemRefused(StatusCodes.Status409Conflict, "All seats of this access code are taken. Please contact your organisation.");
                }
                license.MemberUserIds.Add(user.Id);
                return Results.Ok(new RedeemCodeResponse { Success = true, OrganizationName = license.OrganizationName });
            }
        });
    }

    private static AgreementDTO RequiredAgreement(StandInUser user) => new()
    {
        AgreementId = RequiredAgreementId,
        Title = "Terms of Use",
        EffectiveDate = EffectiveDate,
        DateAgreed = user.AcceptedRequiredAgreements ? user.AgreementAcceptedUtc : null,
        HtmlContent = string.Concat(Sections.Select((s, i) => $"<h2>{i + 1}. {s.Heading}</h2><p>{s.Text}</p><hr />"))
    };

    private static IResult RedeemRefused(int statusCode, string message) =>
        Results.Json(new RedeemCodeResponse { Success = false, ErrorMessage = message }, statusCode: statusCode);
}
