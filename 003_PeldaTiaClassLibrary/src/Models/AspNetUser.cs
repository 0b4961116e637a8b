/*
 * Holds one user account: sign-in, lockout and two-factor fields, profile and membership details,
 * chat and output preferences, feature switches, and navigation to the user's reads, deletion
 * requests, bans, messages, threads, agreements, devices, allowance overrides, badges and points
 * history. Every collection starts as an empty list, so items can be added to a newly built user
 * without a null check. The single gamification profile is nullable and stays null when none is
 * attached.
 */
using System;
using System.Collections.Generic;

namespace PeldaTia.ClassLibrary.Models;

public partial class AspNetUser
{
    /// <summary>
    /// Declared non-nullable but initialised with null!, so it holds null until assigned; code that
    /// builds a new user must set the key before using it.
    /// </summary>
    public string Id { get; set; } = null!;

    public string? UserName { get; set; }

    public string? NormalizedUserName { get; set; }

    public string? Email { get; set; }

    public string? NormalizedEmail { get; set; }

    public bool EmailConfirmed { get; set; }

    public string? PasswordHash { get; set; }

    public string? SecurityStamp { get; set; }

    public string? ConcurrencyStamp { get; set; }

    public string? PhoneNumber { get; set; }

    public bool PhoneNumberConfirmed { get; set; }

    public bool TwoFactorEnabled { get; set; }

    public DateTimeOffset? LockoutEnd { get; set; }

    public bool LockoutEnabled { get; set; }

    public int AccessFailedCount { get; set; }

    public string? ExternalUserId { get; set; }

    public string? FirstName { get; set; }

    public string? FullName { get; set; }

    public bool IsActiveMember { get; set; }

    public string? LastName { get; set; }

    public string? Prefix { get; set; }

    public bool HasActiveSubscription { get; set; }

    /// <summary>
    /// Nullable 64-bit id, wider than the int keys used elsewhere. It is set separately from
    /// HasActiveSubscription, and nothing here keeps the two in step.
    /// </summary>
    public long? SubscriptionId { get; set; }

    /// <summary>
    /// Non-nullable, so a newly built user holds DateTime.MinValue here until it is set, unlike the
    /// nullable BirthDate and PeldaTiaCancelledDate.
    /// </summary>
    public DateTime LastLoginDate { get; set; }

    public string? Country { get; set; }

    public string? Gender { get; set; }

    public string? MemberType { get; set; }

    public string? ProfessionalCategories { get; set; }

    public string? StateProvince { get; set; }

    public DateTime? BirthDate { get; set; }

    public string? MemberCategory { get; set; }

    public DateTime DateCreated { get; set; }

    public string? CustomOutputFormatInstruction { get; set; }

    public string? PreferredChatLanguage { get; set; }

    public string? PreferredOutputFormat { get; set; }

    public DateTime? PeldaTiaCancelledDate { get; set; }

    public string? PreferredLanguage { get; set; }

    public bool GamificationEnabled { get; set; }

    public bool PersonaPromptingEnabled { get; set; }

    public virtual ICollection<AnnouncementRead> AnnouncementReads { get; set; } = new List<AnnouncementRead>();

    public virtual ICollection<AspNetUserDeletionRequest> AspNetUserDeletionRequests { get; set; } = new List<AspNetUserDeletionRequest>();

    public virtual ICollection<BannedUser> BannedUsers { get; set; } = new List<BannedUser>();

    public virtual ICollection<Message> Messages { get; set; } = new List<Message>();

    public virtual ICollection<ResourceAccessLog> ResourceAccessLogs { get; set; } = new List<ResourceAccessLog>();

    public virtual ICollection<Thread> Threads { get; set; } = new List<Thread>();

    public virtual ICollection<UserAgreement> UserAgreements { get; set; } = new List<UserAgreement>();

    public virtual ICollection<UserDeviceInfo> UserDeviceInfos { get; set; } = new List<UserDeviceInfo>();

    public virtual ICollection<UserMessageAllowanceOverride> UserMessageAllowanceOverrides { get; set; } = new List<UserMessageAllowanceOverride>();

    /// <summary>
    /// The only single-valued optional navigation on the user; it stays null when no profile is
    /// attached.
    /// </summary>
    public virtual UserGamificationProfile? UserGamificationProfile { get; set; }

    public virtual ICollection<UserBadge> UserBadges { get; set; } = new List<UserBadge>();

    public virtual ICollection<PointsHistory> PointsHistories { get; set; } = new List<PointsHistory>();
}
