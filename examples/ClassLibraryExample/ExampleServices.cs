using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PeldaTia.ClassLibrary.Identity;
using PeldaTia.ClassLibrary.Services;

namespace PeldaTia.ClassLibraryExample;

/// <summary>
/// Joins the library the way a server would: the Identity store on SQLite (the provider that runs
/// here), ASP.NET Core Identity over it, and the receipt service with its HttpClient.
/// </summary>
public static class ExampleServices
{
    public static ServiceProvider Create(IConfiguration configuration)
    {
        var connection = new SqliteConnection(configuration.GetConnectionString("Identity"));
        connection.Open();
        // The model's default values are SQL Server's SYSUTCDATETIME(); SQLite has none, so this
        // connection gets it.
        connection.CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF"));

        var services = new ServiceCollection();
        services.AddSingleton(configuration).AddSingleton(connection).AddLogging();
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(connection));
        services.AddIdentityCore<ApplicationUser>().AddEntityFrameworkStores<ApplicationDbContext>();
        services.AddHttpClient<IAppleReceiptVerificationService, AppleReceiptVerificationService>();
        return services.BuildServiceProvider();
    }
}
