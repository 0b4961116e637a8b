using PeldaTia.ClassLibrary.Enums;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace PeldaTia.ClassLibrary.Identity
{
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public DbSet<RefreshToken> RefreshTokens { get; set; }
        public DbSet<RevokedToken> RevokedTokens { get; set; }
        /// <summary>
        /// Typed DbSet properties are initialised with null! only to silence nullable warnings; the
        /// base DbContext fills them in at runtime.
        /// </summary>
        public DbSet<AppleSubscription> AppleSubscriptions { get; set; } = null!;
        public DbSet<DownloadClickEvent> DownloadClickEvents { get; set; } = null!;
        public DbSet<GroupLicense> GroupLicenses { get; set; } = null!;
        public DbSet<GroupLicenseCode> GroupLicenseCodes { get; set; } = null!;
        public DbSet<GroupLicenseSeat> GroupLicenseSeats { get; set; } = null!;
        public DbSet<UserDeviceToken> UserDeviceTokens { get; set; } = null!;
        public DbSet<InAppEventGrant> InAppEventGrants { get; set; } = null!;
        public DbSet<InAppEventContent> InAppEventContents { get; set; } = null!;
        public DbSet<Sleep2026ContestEntry> Sleep2026ContestEntries { get; set; } = null!;

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Must run first so the Identity tables and keys exist before the entities below refer
            // to ApplicationUser.
            base.OnModelCreating(builder);

            // Deleting a user also deletes their Apple subscription rows.
            builder.Entity<AppleSubscription>()
                .HasOne(a => a.User)
                .WithMany()
                .HasForeignKey(a => a.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // A unique index on OriginalTransactionId lets only one row per subscription chain
            // exist, so a second insert for the same chain fails in the database.
            builder.Entity<AppleSubscription>()
                .HasIndex(a => a.OriginalTransactionId)
                .IsUnique();

            builder.Entity<AppleSubscription>()
                .HasIndex(a => a.UserId);

            // Restrict stops deleting a user who still administers a licence; the licence must be
            // reassigned or removed first.
            builder.Entity<GroupLicense>()
                .HasOne(g => g.AdminUser)
                .WithMany()
                .HasForeignKey(g => g.AdminUserId)
                .OnDelete(DeleteBehavior.Restrict);

            // Claim codes are unique across all licences, so a code alone identifies its licence.
            builder.Entity<GroupLicenseCode>()
                .HasIndex(c => c.Code)
                .IsUnique();

            // Removing a licence deletes its codes and its seats with it.
            builder.Entity<GroupLicenseCode>()
                .HasOne(c => c.GroupLicense)
                .WithMany(g => g.Codes)
                .HasForeignKey(c => c.GroupLicenseId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.Entity<GroupLicenseSeat>()
                .HasOne(s => s.GroupLicense)
                .WithMany(g => g.Seats)
                .HasForeignKey(s => s.GroupLicenseId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.Entity<GroupLicenseSeat>()
                .HasOne(s => s.User)
                .WithMany()
                .HasForeignKey(s => s.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            // A user can hold at most one seat per licence; a repeated claim fails on this index.
            builder.Entity<GroupLicenseSeat>()
                .HasIndex(s => new { s.GroupLicenseId, s.UserId })
                .IsUnique();

            // DownloadClickEvent configuration
            builder.Entity<DownloadClickEvent>()
                .Property(d => d.Platform)
                .HasMaxLength(50)
                .IsRequired();

            builder.Entity<DownloadClickEvent>()
                .Property(d => d.UserId)
                .IsRequired();

            // The default is getdate(), which is server local time, while the other tables use
            // SYSUTCDATETIME().
            builder.Entity<DownloadClickEvent>()
                .Property(d => d.ClickedAt)
                .HasDefaultValueSql("getdate()");

            builder.Entity<DownloadClickEvent>()
                .HasIndex(d => d.UserId);

            builder.Entity<DownloadClickEvent>()
                .HasIndex(d => d.Platform);

            // UserDeviceToken configuration
            builder.Entity<UserDeviceToken>()
                .Property(d => d.CreatedUtc)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            builder.Entity<UserDeviceToken>()
                .Property(d => d.LastSeenUtc)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            // The same FCM token may appear under different users, but only once per user.
            builder.Entity<UserDeviceToken>()
                .HasIndex(d => new { d.AspNetUserId, d.FcmToken })
                .IsUnique();

            builder.Entity<UserDeviceToken>()
                .HasIndex(d => d.AspNetUserId);

            builder.Entity<UserDeviceToken>()
                .HasIndex(d => d.LastSeenUtc);

            // InAppEventGrant configuration
            builder.Entity<InAppEventGrant>()
                .Property(g => g.CreatedAtUtc)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            // Enforces one redemption per user and event; a second grant for the same pair fails.
            builder.Entity<InAppEventGrant>()
                .HasIndex(g => new { g.AspNetUserId, g.EventKey })
                .IsUnique();

            builder.Entity<InAppEventGrant>()
                .HasIndex(g => new { g.AspNetUserId, g.ExpiresAtUtc });

            // InAppEventContent configuration
            builder.Entity<InAppEventContent>()
                .Property(c => c.Locale)
                .HasMaxLength(10)
                .HasDefaultValue(string.Empty);

            builder.Entity<InAppEventContent>()
                .Property(c => c.UpdatedUtc)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            // One content row per event and locale; the empty locale counts as its own value.
            builder.Entity<InAppEventContent>()
                .HasIndex(c => new { c.EventKey, c.Locale })
                .IsUnique();

            // Sleep2026ContestEntry configuration
            builder.Entity<Sleep2026ContestEntry>()
                .Property(c => c.EnteredUtc)
                .HasDefaultValueSql("SYSUTCDATETIME()");

            // Each user can enter a given contest only once.
            builder.Entity<Sleep2026ContestEntry>()
                .HasIndex(c => new { c.AspNetUserId, c.ContestKey })
                .IsUnique();

            builder.Entity<Sleep2026ContestEntry>()
                .HasIndex(c => new { c.ContestKey, c.Status });
        }
    }
}
