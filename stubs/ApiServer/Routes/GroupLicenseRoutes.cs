// Stand-in for the product's backend API (not in the files): the group-licence admin routes of the Manage page.
// Invitation e-mails are recorded in StandInState.EmailInvites, never mailed.
using System.Net;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using PeldaTia.Shared.Models.GroupLicense;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>An invitation e-mail as it would have been sent.</summary>
public sealed record EmailInvite(int LicenseId, string Email, string LanguageCode, string Html, DateTime SentUtc);

/// <summary>
/// Routes for the administrator of a licence (made with <c>POST {api}/testing/group-license</c>);
/// anyone else is refused with 403.
/// </summary>
public static class GroupLicenseRoutes
{
    public const int MaxInvitesPerRequest = 50;

    // The invitation in each UI language: heading, "{0} gives you access" line, code instruction.
    private static readonly Dictionary<string, (string Heading, string Access, string Instructions)> InviteTexts = new()
    {
        ["en"] = ("You are invited to BELDATIX Link", "{0} gives you access to BELDATIX Link.", "Sign in or create an account, then enter this access code:"),
        ["es"] = ("Está invitado a BELDATIX Link", "{0} le da acceso a BELDATIX Link.", "Inicie sesión o cree una cuenta y después introduzca este código de acceso:"),
        ["fr"] = ("Vous êtes invité à BELDATIX Link", "{0} vous donne accès à BELDATIX Link.", "Connectez-vous ou créez un compte, puis saisissez ce code d'accès :"),
        ["de"] = ("Sie sind zu BELDATIX Link eingeladen", "{0} gibt Ihnen Zugang zu BELDATIX Link.", "Melden Sie sich an oder erstellen Sie ein Konto und geben Sie dann diesen Zugangscode ein:"),
        ["pt"] = ("Você foi convidado para o BELDATIX Link", "{0} dá-lhe acesso ao BELDATIX Link.", "Inicie sessão ou crie uma conta e depois introduza este código de acesso:"),
        ["it"] = ("Sei invitato a BELDATIX Link", "{0} ti dà accesso a BELDATIX Link.", "Accedi o crea un account, poi inserisci questo codice di accesso:"),
        ["zh"] = ("邀请您使用 BELDATIX Link", "{0} 为您提供 BELDATIX Link 的访问权限。", "请登录或创建账户，然后输入以下访问码："),
        ["ja"] = ("BELDATIX Link へのご招待", "{0} から BELDATIX Link へのアクセス権が付与されました。", "サインインまたはアカウントを作成し、次のアクセスコードを入力してください："),
        ["ar"] = ("أنت مدعو إلى BELDATIX Link", "تمنحك {0} حق الوصول إلى BELDATIX Link.", "سجّل الدخول أو أنشئ حساباً، ثم أدخل رمز الوصول هذا:")
    };

    public static void MapGroupLicenseRoutes(this WebApplication app)
    {
        var api = app.MapGroup(ApiStandIn.ApiBase + "/group-license").RequireAuthorization();

        api.MapGet("users", (ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
            Results.Ok(Members(state, license).Select(u => new GroupLicenseUserDTO
            {
                UserId = u.Id,
                Email = u.Email,
                FullName = u.FirstName ?? u.Username,
                LastActivityDate = state.Chat.ThreadsOf(u).Select(t => (DateTime?)t.LastUpdated).FirstOrDefault(),
                QuestionCount = Questions(state, u),
                DateGranted = license.CreatedUtc
            }).ToList())));

        api.MapGet("stats", (ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
            Results.Ok(new GroupLicenseStatsDTO
            {
                TotalUsers = license.MemberUserIds.Count,
                TotalSeats = license.Seats,
                ActiveUsersLast30Days = Members(state, license).Count(u => state.Chat.ThreadsOf(u).Any(t => t.LastUpdated > DateTime.UtcNow.AddDays(-30))),
                TotalQuestionsAsked = Members(state, license).Sum(u => Questions(state, u)),
                ActiveCode = license.Code,
                OrganizationName = license.OrganizationName
            })));

        api.MapPost("update-org-name", (UpdateOrganizationNameRequest request, ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
        {
            if (string.IsNullOrWhiteSpace(request.OrganizationName))
            {
                return Results.BadRequest(new { message = "An organisation name is required." });
            }
            license.OrganizationName = request.OrganizationName.Trim();
            return Results.Ok(new { license.OrganizationName });
        }));

        api.MapPost("regenerate-code", (ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
        {
            string code;
            do
            {
                code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            }
            while (state.GroupLicenses.Any(l => l.Code == code));
            license.Code = code;
            return Results.Ok(new RegenerateCodeResponse { Success = true, NewCode = code });
        }));

        api.MapPost("remove", (RemoveUserRequest request, ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
            license.MemberUserIds.Remove(request.UserId)
                ? Results.Ok()
                : Results.NotFound(new { message = "This user has no access under your organisation." })));

        api.MapGet("preview-email/{lang}", (string lang, ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
            Results.Content(InviteHtml(license, lang), "text/html")));

        api.MapPost("send-email-invites", (SendEmailInvitesRequest request, ClaimsPrincipal principal, StandInState state) => AsAdmin(principal, state, (_, license) =>
        {
            var addresses = request.EmailAddresses ?? [];
            if (addresses.Count == 0 || addresses.Count > MaxInvitesPerRequest)
            {
                return Results.BadRequest(new { message = $"Send between 1 and {MaxInvitesPerRequest} e-mail addresses at a time." });
            }
            var html = InviteHtml(license, request.LanguageCode);
            var failed = addresses.Where(a => !MailAddress.TryCreate(a, out var m) || m.Address != a.Trim()).ToList();
            foreach (var address in addresses.Except(failed))
            {
                state.EmailInvites.Add(new EmailInvite(license.Id, address.Trim(), request.LanguageCode, html, DateTime.UtcNow));
            }
            return Results.Ok(new SendEmailInvitesResponse { TotalSent = addresses.Count - failed.Count, TotalFailed = failed.Count, FailedEmails = failed });
        }));
    }

    private static IEnumerable<StandInUser> Members(StandInState state, GroupLicenseEntry license) =>
        license.MemberUserIds.Select(state.FindById).OfType<StandInUser>();

    /// <summary>The questions a member asked in the chat (Routes/ChatRoutes.cs).</summary>
    private static int Questions(StandInState state, StandInUser user) =>
        state.Chat.ThreadsOf(user).Sum(t => t.Messages.Count(m => m.Role == PeldaTia.Shared.Models.Chat.MessageRole.User));

    /// <summary>Runs <paramref name="action"/> under the state lock for the licence the caller administers.</summary>
    private static IResult AsAdmin(ClaimsPrincipal principal, StandInState state, Func<StandInUser, GroupLicenseEntry, IResult> action)
    {
        lock (state)
        {
            var user = state.FindUser(principal);
            var license = user is null ? null : state.GroupLicenses.FirstOrDefault(l => l.AdminUserId == user.Id);
            return license is null
                ? Results.Json(new { message = "Only the administrator of a group licence can do this." }, statusCode: StatusCodes.Status403Forbidden)
                : action(user!, license);
        }
    }

    /// <summary>The invitation e-mail in the given language (English when it has none), with the licence's name and code.</summary>
    private static string InviteHtml(GroupLicenseEntry license, string? lang)
    {
        var code = lang is not null && InviteTexts.ContainsKey(lang) ? lang : "en";
        var text = InviteTexts[code];
        var org = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(license.OrganizationName) ? "BELDATIX" : license.OrganizationName);
        return $"""
            <!DOCTYPE html>
            <html lang="{code}" dir="{(code == "ar" ? "rtl" : "ltr")}"><head><meta charset="utf-8"><title>{text.Heading}</title></head>
            <body style="font-family: sans-serif; color: #333; padding: 24px;">
            <h1 style="color: #007cb2;">{text.Heading}</h1>
            <p>{string.Format(text.Access, $"<strong>{org}</strong>")}</p>
            <p>{text.Instructions}</p>
            <p style="font-family: monospace; font-size: 28px; font-weight: 700; letter-spacing: 0.15em;">{WebUtility.HtmlEncode(license.Code)}</p>
            </body></html>
            """;
    }
}
