using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PeldaTia.AppleReceiptStandIn;
using PeldaTia.ClassLibrary.Identity;
using PeldaTia.ClassLibrary.Services;
using PeldaTia.ClassLibrary.Workflows;
using PeldaTia.ClassLibraryExample;

namespace PeldaTia.ClassLibrary.Tests;

public abstract class StoreTestsBase : IAsyncLifetime
{
    /// <summary>
    /// Built in InitializeAsync; xUnit makes a new instance for each test, so every test gets its
    /// own provider and database.
    /// </summary>
    protected ServiceProvider Provider = null!;
    /// <summary>
    /// Db and every service the tests resolve come from this one scope, so they share one scoped
    /// DbContext.
    /// </summary>
    protected IServiceScope Scope = null!;
    protected ApplicationUser User = new() { UserName = "ana", Email = "ana@example.org" };
    /// <summary>
    /// Resolved on each access, but from the same scope, so every access returns the same context.
    /// </summary>
    protected ApplicationDbContext Db => Scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

    /// <summary>
    /// Hook for subclasses. The base sets the connection string after calling it, so an override
    /// cannot replace that entry.
    /// </summary>
    protected virtual Dictionary<string, string?> Settings() => [];

    public virtual async Task InitializeAsync()
    {
        var settings = Settings();
        settings["ConnectionStrings:Identity"] = "Data Source=:memory:";
        Provider = ExampleServices.Create(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        Scope = Provider.CreateScope();
        // Builds the schema straight from the model, with no migrations, on the new database.
        await Db.Database.EnsureCreatedAsync();
        // The password has to pass the identity password rules; the assert stops the test here if
        // it does not. After this, tests read User.Id as a foreign key.
        Assert.True((await Scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().CreateAsync(User, "Passw0rd!x")).Succeeded);
    }

    public virtual async Task DisposeAsync() => await Provider.DisposeAsync();
}

public class IdentityStoreTests : StoreTestsBase
{
    [Fact]
    public async Task LicenceAndDeviceTokenRoundTripAndASecondSeatIsRefused()
    {
        // One licence with two seats, one code and one seat already held by the user.
        Db.GroupLicenses.Add(new GroupLicense { AdminUserId = User.Id, TotalSeats = 2, Codes = { new GroupLicenseCode { Code = "C1" } }, Seats = { new GroupLicenseSeat { UserId = User.Id } } });
        Db.UserDeviceTokens.Add(new UserDeviceToken { AspNetUserId = User.Id, FcmToken = "t", Platform = "windows" });
        await Db.SaveChangesAsync();
        // Clearing the tracker makes the reads below load from the database instead of returning
        // the tracked instances.
        Db.ChangeTracker.Clear();

        var licence = await Db.GroupLicenses.Include(g => g.Codes).Include(g => g.Seats).SingleAsync();
        Assert.Equal(("C1", User.Id), (licence.Codes.Single().Code, licence.Seats.Single().UserId));
        // CreatedUtc is not set above, so a non-default value shows the store fills it in on save.
        Assert.NotEqual(default, (await Db.UserDeviceTokens.SingleAsync()).CreatedUtc);

        // With TotalSeats 2 and one seat taken, the count alone leaves room. Saving fails because
        // the same user is seated twice on one licence.
        Db.GroupLicenseSeats.Add(new GroupLicenseSeat { GroupLicenseId = licence.GroupLicenseId, UserId = User.Id });
        await Assert.ThrowsAsync<DbUpdateException>(() => Db.SaveChangesAsync());
    }
}

public class ReceiptVerificationTests : StoreTestsBase
{
    /// <summary>
    /// Runs before InitializeAsync. Port 0 lets the system pick a free port, and the shared secret
    /// matches the Apple:SharedSecret the service is given.
    /// </summary>
    private readonly WebApplication standIn = ReceiptStandIn.Create(["--urls", "http://127.0.0.1:0", "--Apple:SharedSecret", "s3cret"]);
    /// <summary>
    /// The same receipt text is used both to record a purchase and to verify it.
    /// </summary>
    private static readonly string Receipt = Convert.ToBase64String("receipt"u8.ToArray());
    private IAppleReceiptVerificationService Service => Scope.ServiceProvider.GetRequiredService<IAppleReceiptVerificationService>();
    private string Url => standIn.Urls.Single();

    protected override Dictionary<string, string?> Settings() => new()
    {
        ["Apple:SharedSecret"] = "s3cret", ["Apple:ProductionUrl"] = Url + "/verifyReceipt", ["Apple:SandboxUrl"] = Url + "/sandbox/verifyReceipt"
    };

    public override async Task InitializeAsync() { await standIn.StartAsync(); await base.InitializeAsync(); }
    /// <summary>
    /// The provider goes first, so the service is gone before the endpoint it calls stops.
    /// </summary>
    public override async Task DisposeAsync() { await base.DisposeAsync(); await standIn.DisposeAsync(); }

    [Fact]
    public async Task AnUnpaidReceiptVerifiesWithoutASubscription()
    {
        // With no purchase recorded, the receipt still verifies, but no active subscription
        // follows.
        var result = await Service.VerifyReceiptAsync(Receipt, User.Id, isSandbox: false);
        Assert.True(result.Success);
        Assert.False(await Service.HasActiveAppleSubscriptionAsync(User.Id));
    }

    // A sandbox purchase gets 21007 from production, and the service retries the sandbox.
    [Theory]
    [InlineData("Production")]
    [InlineData("Sandbox")]
    public async Task APurchaseMadeByTheTestGivesAnActiveSubscription(string environment)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/testing/purchases", new PurchaseRequest(Receipt, "plus.monthly", DateTime.UtcNow.AddDays(30), environment))).EnsureSuccessStatusCode();

        // Always verified as production. In the Sandbox case the service has to find the purchase
        // through its retry.
        Assert.True((await Service.VerifyReceiptAsync(Receipt, User.Id, isSandbox: false)).Success);
        var subscription = await Service.GetActiveAppleSubscriptionAsync(User.Id);
        // The stored environment must match the one the purchase was recorded in.
        Assert.Equal(("plus.monthly", environment, AppleSubscriptionStatus.Active), (subscription?.ProductId, subscription?.Environment, subscription?.Status));
    }
}

public class WorkflowCatalogTests
{
    [Fact]
    public void BuiltInsAreValidBeforeAndAfterAJsonRoundTrip()
    {
        foreach (var d in BuiltInWorkflowCatalog.All)
        {
            Assert.Empty(WorkflowCatalogValidator.Validate(d));
            // The same JsonOptions are used for both directions of the round trip.
            var json = JsonSerializer.Serialize(d, WorkflowCatalogDefinition.JsonOptions);
            Assert.Empty(WorkflowCatalogValidator.Validate(JsonSerializer.Deserialize<WorkflowCatalogDefinition>(json, WorkflowCatalogDefinition.JsonOptions)));
            d.Actions = null!; // actions are optional
            Assert.Empty(WorkflowCatalogValidator.Validate(d));
        }
    }

    [Fact]
    public void ABrokenDefinitionReportsEachFault()
    {
        // Breaks the first built-in in three ways. Each fault must come back as its own issue,
        // matched by substring.
        var d = BuiltInWorkflowCatalog.All[0];
        d.Candidates[0].DefaultStatus = "applies";
        d.Variables[0].Options.RemoveAll(o => o.Value == d.Variables[0].UnknownValue);
        // A rule with status applies whose only condition is the first variable being missing.
        d.Candidates[1].Rules.Add(new() { Status = "applies", Rationale = "r", Conditions = [new(d.Variables[0].Key, "missing", "")] });

        var issues = WorkflowCatalogValidator.Validate(d);
        Assert.Contains(issues, i => i.Contains("defaultStatus must be needs_info"));
        Assert.Contains(issues, i => i.Contains("options must include unknownValue"));
        Assert.Contains(issues, i => i.Contains("a missing fact cannot make a rule actionable"));
    }

    // The conflict itself (error 51001) needs SQL Server; these refusals come before any connection.
    [Fact]
    public async Task TheSqlStoreRefusesBadInputBeforeReachingSqlServer()
    {
        // Port 1 with a one-second timeout. If a check ever reached the connection, the test would
        // still end quickly.
        var store = new SqlWorkflowCatalogStore("Server=127.0.0.1,1;Connect Timeout=1");
        var json = JsonSerializer.Serialize(BuiltInWorkflowCatalog.All[0], WorkflowCatalogDefinition.JsonOptions);
        // The serialized definition carries its own key, which differs from other-key.
        Assert.Equal("The workflow key cannot change.", (await Assert.ThrowsAsync<ArgumentException>(() => store.SaveDraftAsync("other-key", json, 0, "test"))).Message);
        // Refused for the whitespace-only third argument.
        await Assert.ThrowsAsync<ArgumentException>(() => store.PublishAsync("osa-pap-alternatives", 1, " ", "test"));
    }
}
