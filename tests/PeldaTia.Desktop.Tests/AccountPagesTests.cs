using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using PeldaTia.Desktop.Pages;
using PeldaTia.Shared.Services;
using PeldaTia.Stubs.ApiServer;
using PeldaTia.Stubs.Maui.Hosting;

namespace PeldaTia.Desktop.Tests;

/// <summary>
/// The sign-in page's links push pages whose web view shows the website's forms, on the configured API host.
/// </summary>
public sealed class AccountPagesTests
{
    [Fact]
    public async Task TheAccountPagesFormsCreateAnAccountAndMailOnlyKnownUsers()
    {
        await using var api = await ApiStandIn.StartAsync();
        // Set before the app starts so its configuration reads it. The double underscore maps to
        // ApiConfiguration:BaseAddress, and the variable stays set for the rest of the process.
        Environment.SetEnvironmentVariable("ApiConfiguration__BaseAddress", api.BaseAddress.ToString());
        // Port 0 picks a free port, and the temporary directory keeps this run's Essentials data
        // apart.
        await using var app = await StandInHost.StartAsync(MauiProgram.CreateMauiApp, "http://127.0.0.1:0", Directory.CreateTempSubdirectory("peldatia-account-tests").FullName);
        using var http = new HttpClient();
        // Single also checks that each page holds exactly one WebView, with a URL source.
        static string Address(Page page) => ((UrlWebViewSource)page.GetVisualTreeDescendants().OfType<WebView>().Single().Source).Url;
        Task<HttpResponseMessage> Post(string url, params (string Name, string Value)[] fields) =>
            http.PostAsync(url, new FormUrlEncodedContent(fields.ToDictionary(f => f.Name, f => f.Value)));

        var register = Address(new RegisterPage());
        Assert.Equal(api.BaseAddress + "account/register", register);
        var created = await Post(register, ("username", "newcomer"), ("password", "new-pass"), ("email", "newcomer@example.org"));
        // HttpClient follows the redirect, so the final request path shows a successful
        // registration leads to the login form.
        Assert.Equal("/account/login", created.RequestMessage!.RequestUri!.AbsolutePath);
        // The same name in upper case is a conflict, so usernames compare without case.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(register, ("username", "NEWCOMER"), ("password", "x"), ("email", "other@example.org"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(register, ("username", "other"), ("password", ""), ("email", "other@example.org"))).StatusCode);
        using (var scope = app.MauiApp.Services.CreateScope())
        {
            Assert.True((await scope.ServiceProvider.GetRequiredService<AuthService>().LoginAsync("newcomer", "new-pass")).Success);
        }

        // An unknown email sends nothing and a known one written with a capital letter sends one
        // mail. Assert.Single proves the first post added none.
        await Post(Address(new ForgotUsernamePage()), ("email", "nobody@example.org"));
        await Post(Address(new ForgotUsernamePage()), ("email", "Newcomer@example.org"));
        Assert.Equal("Your username is newcomer.", Assert.Single(api.State.Mails).Body);
        await Post(Address(new ForgotPasswordPage()), ("login", "newcomer"));
        // The password reset mails the same address again, giving two mails in all.
        Assert.Equal(["newcomer@example.org", "newcomer@example.org"], api.State.Mails.Select(m => m.To));
    }
}
