// Stand-in for the product's website on the API host (not in the files): the pages the desktop opens in a web
// view or the browser — create account, forgot username, forgot password — as plain HTML forms over the stand-in's
// own store, and the subscription page, which sells nothing. Mail is recorded in StandInState.Mails and logged, never sent.
using System.Net;

namespace PeldaTia.Stubs.ApiServer.Routes;

/// <summary>A mail as it would have been sent.</summary>
public sealed record SentMail(string To, string Subject, string Body, DateTime SentUtc);

public static class WebsiteRoutes
{
    public static void MapWebsiteRoutes(this WebApplication app)
    {
        app.MapGet("account/register", () => Page("Create account", RegisterForm(null)));

        // Same rules as an account made anywhere on the stand-in: every field but the first name is required, and a
        // username or e-mail already in use is refused. The desktop's register page returns to sign-in at a /login address.
        app.MapPost("account/register", async (HttpRequest request, StandInState state) =>
        {
            var form = await request.ReadFormAsync();
            string username = form["username"].ToString().Trim(), password = form["password"].ToString(), email = form["email"].ToString().Trim();
            if (username.Length == 0 || password.Length == 0 || email.Length == 0)
            {
                return Page("Create account", RegisterForm("Username, password and e-mail are required."), StatusCodes.Status400BadRequest);
            }
            lock (state)
            {
                if (state.FindByUsername(username) is not null || state.FindByEmail(email) is not null)
                {
                    return Page("Create account", RegisterForm("An account with this username or e-mail already exists."), StatusCodes.Status409Conflict);
                }
                state.Users.Add(new StandInUser
                {
                    Id = $"u-{Guid.NewGuid():N}",
                    Username = username,
                    Password = password,
                    Email = email,
                    FirstName = form["firstName"].ToString().Trim() is { Length: > 0 } firstName ? firstName : null
                });
            }
            return Results.Redirect("/account/login");
        });

        app.MapGet("account/login", () => Page("Sign in", "<p>Your account is ready: sign in with it in the program.</p>"));

        app.MapGet("account/forgot-username", () => Page("Forgot username", EmailForm("email", "E-mail")));

        // The answer is the same whether or not the e-mail is known; only a known one gets a mail.
        app.MapPost("account/forgot-username", async (HttpRequest request, StandInState state) =>
        {
            var email = (await request.ReadFormAsync())["email"].ToString().Trim();
            lock (state)
            {
                if (email.Length > 0 && state.FindByEmail(email) is { } user)
                {
                    Send(app, state, user.Email, "Your username", $"Your username is {user.Username}.");
                }
            }
            return Page("Forgot username", "<p>If an account uses this e-mail, its username has been sent there.</p>");
        });

        app.MapGet("account/forgot-password", () => Page("Forgot password", EmailForm("login", "Username or e-mail")));

        app.MapPost("account/forgot-password", async (HttpRequest request, StandInState state) =>
        {
            var login = (await request.ReadFormAsync())["login"].ToString().Trim();
            lock (state)
            {
                if (login.Length > 0 && (state.FindByUsername(login) ?? state.FindByEmail(login)) is { } user)
                {
                    Send(app, state, user.Email, "Reset your password", $"A password reset was asked for the account {user.Username}.");
                }
            }
            return Page("Forgot password", "<p>If an account matches, a mail to reset its password has been sent to its e-mail.</p>");
        });

        app.MapGet("account/subscription", () => Page("Subscription",
            "<p>No subscription can be bought here: this is the API stand-in, and it sells nothing.</p>"
            + "<p>Access comes only through its testing routes, e.g. <code>POST api/v6.0/testing/grant</code>.</p>"));
    }

    private static void Send(WebApplication app, StandInState state, string to, string subject, string body)
    {
        state.Mails.Add(new SentMail(to, subject, body, DateTime.UtcNow));
        app.Logger.LogInformation("Mail to {To}: {Subject}: {Body}", to, subject, body);
    }

    private static string RegisterForm(string? error) =>
        (error is null ? "" : $"<p role=\"alert\">{WebUtility.HtmlEncode(error)}</p>")
        + "<form method=\"post\"><label>Username <input name=\"username\" required></label><br>"
        + "<label>E-mail <input name=\"email\" type=\"email\" required></label><br>"
        + "<label>First name <input name=\"firstName\"></label><br>"
        + "<label>Password <input name=\"password\" type=\"password\" required></label><br>"
        + "<button type=\"submit\">Create account</button></form>";

    private static string EmailForm(string field, string label) =>
        $"<form method=\"post\"><label>{label} <input name=\"{field}\" required></label> <button type=\"submit\">Send</button></form>";

    private static IResult Page(string title, string body, int statusCode = StatusCodes.Status200OK) =>
        Results.Content($"<!DOCTYPE html><title>{title}</title><h1>{title}</h1>{body}", "text/html", statusCode: statusCode);
}
