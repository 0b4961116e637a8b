/*
 * Defines the Entity Framework Core context for the class library: each DbSet property exposes one
 * entity type as a queryable, change-tracked set, and OnModelCreating passes each listed type to
 * the model builder. The per-entity blocks there are empty, so the table, key and relation mapping
 * rests on EF Core conventions plus whatever OnModelCreatingPartial adds, which runs after them.
 * Because the class is partial, other parts can supply members such as that hook. Properties
 * declared below OnModelCreating are discovered the same way as those above it. Reads and writes
 * through one instance share its change tracker across all sets.
 */
using Microsoft.EntityFrameworkCore;

namespace PeldaTia.ClassLibrary.Models;

public partial class PeldaTiaContext : DbContext
{
    /// <summary>
    /// EF Core assigns every public DbSet property that has a setter when the context is
    /// constructed, so none of these needs initialising here. Being virtual lets a derived class or
    /// a test double replace a set.
    /// </summary>
    public virtual DbSet<BehaviorDomain> BehaviorDomains { get; set; }
    public virtual DbSet<BehaviorIntent> BehaviorIntents { get; set; }
    public virtual DbSet<MessageBehaviorClassification> MessageBehaviorClassifications { get; set; }
    public virtual DbSet<UserSession> UserSessions { get; set; }
    public virtual DbSet<UserSessionMessage> UserSessionMessages { get; set; }

    /// <summary>User-submitted requests to add a new behavior domain or
    /// intent. Drives the admin Taxonomy Proposals review queue.</summary>
    public virtual DbSet<TaxonomyProposal> TaxonomyProposals { get; set; }

    /// <summary>One row per admin-triggered intelligence computation pass
    /// (or snapshot rebuild). Anchors the UI render contract + the
    /// runtime/version dimension. Migration:
    /// 20261028000000_AddQBehaviorIntelligenceTables.cs.</summary>
    public virtual DbSet<BehaviorIntelligenceRun> BehaviorIntelligenceRuns { get; set; }

    /// <summary>Page-sequence workflows mined by GuidanceWorkflowMiningService
    /// from UserSession transitions (districts). Migration:
    /// 20261029000000_AddQWorkflowPatterns.cs</summary>
    public virtual DbSet<WorkflowPattern> WorkflowPatterns { get; set; }

    /// <summary>Per-session partial-match scoring into known workflows.
    /// Drives the future Dispatch Agent dispatch rule.</summary>
    public virtual DbSet<SessionWorkflow> SessionWorkflows { get; set; }

    /// <summary>Per-user behavior profile generated alongside user FAISS snapshots.
    /// Migration: 20261103000000_AddQBehaviorIntelligence.cs</summary>
    public virtual DbSet<UserBehaviorProfile> UserBehaviorProfiles { get; set; }
    public virtual DbSet<Agreement> Agreements { get; set; }
    public virtual DbSet<AgreementTranslation> AgreementTranslations { get; set; }
    public virtual DbSet<Announcement> Announcements { get; set; }
    public virtual DbSet<AnnouncementRead> AnnouncementReads { get; set; }
    public virtual DbSet<AnnouncementTranslation> AnnouncementTranslations { get; set; }
    public virtual DbSet<AspNetUser> AspNetUsers { get; set; }
    public virtual DbSet<AspNetUserDeletionRequest> AspNetUserDeletionRequests { get; set; }
    public virtual DbSet<BannedUser> BannedUsers { get; set; }
    public virtual DbSet<CitationHistory> CitationHistories { get; set; }
    public virtual DbSet<Message> Messages { get; set; }
    public virtual DbSet<MessageImage> MessageImages { get; set; }
    public virtual DbSet<MessageStatistic> MessageStatistics { get; set; }
    public virtual DbSet<Resource> Resources { get; set; }
    public virtual DbSet<ResourceAccessLog> ResourceAccessLogs { get; set; }
    public virtual DbSet<ResourceCategory> ResourceCategories { get; set; }
    public virtual DbSet<ResourceCategoryRelationship> ResourceCategoryRelationships { get; set; }
    public virtual DbSet<ResourceVersion> ResourceVersions { get; set; }
    public virtual DbSet<ResourceFigure> ResourceFigures { get; set; }
    public virtual DbSet<ResourceFigureAnnotation> ResourceFigureAnnotations { get; set; }
    public virtual DbSet<SharedMessage> SharedMessages { get; set; }
    public virtual DbSet<Thread> Threads { get; set; }
    public virtual DbSet<TrendingTopic> TrendingTopics { get; set; }
    public virtual DbSet<TrendingTopicTranslation> TrendingTopicTranslations { get; set; }
    public virtual DbSet<UserAgreement> UserAgreements { get; set; }
    public virtual DbSet<UserDeviceInfo> UserDeviceInfos { get; set; }
    public virtual DbSet<UserMessageAllowanceOverride> UserMessageAllowanceOverrides { get; set; }

    // Badges and gamification
    public virtual DbSet<BadgeDefinition> BadgeDefinitions { get; set; }
    /// <summary>
    /// These sets are independent in this context. When several of them are changed on one
    /// instance, a single SaveChanges call writes them together, in one transaction on relational
    /// providers.
    /// </summary>
    public virtual DbSet<UserBadge> UserBadges { get; set; }
    public virtual DbSet<UserGamificationProfile> UserGamificationProfiles { get; set; }
    public virtual DbSet<PointsHistory> PointsHistories { get; set; }
    public virtual DbSet<UserContribution> UserContributions { get; set; }
    
    public virtual DbSet<EngagementEvent> EngagementEvents { get; set; }
    public virtual DbSet<RetrievalCandidateReview> RetrievalCandidateReviews { get; set; }

    // Clinical-claim grounding (QClinicalGrounding). Reviewer's to-do
    // list for ungrounded response sentences. One row per strip-claims
    // pass that saw ≥ 1 UNVERIFIED sentence; status tracks reviewer
    // action (Open/LinkedExisting/Requested/Resolved).
    public virtual DbSet<UnverifiedClaim> UnverifiedClaims { get; set; }

    /// <summary>
    /// EF Core calls this while building the model and by default caches the result per context
    /// type. It therefore runs once, not for every new instance, and anything set here applies to
    /// the whole model rather than to one context.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Entity<T> with an empty action only makes sure T is in the model, and every type
        // configured below already has a DbSet. So none of these blocks changes the mapping, and a
        // type with such a call, like Agreement, is mapped the same as one without, like
        // ResourceFigure.
        modelBuilder.Entity<Agreement>(entity =>
        {
        });

        modelBuilder.Entity<AgreementTranslation>(entity =>
        {
        });

        modelBuilder.Entity<Announcement>(entity =>
        {
        });

        modelBuilder.Entity<AnnouncementRead>(entity =>
        {
        });

        modelBuilder.Entity<AnnouncementTranslation>(entity =>
        {
        });

        modelBuilder.Entity<AspNetUser>(entity =>
        {
        });

        modelBuilder.Entity<AspNetUserDeletionRequest>(entity =>
        {
        });

        modelBuilder.Entity<BannedUser>(entity =>
        {
        });

        modelBuilder.Entity<CitationHistory>(entity =>
        {
        });

        modelBuilder.Entity<Message>(entity =>
        {
        });

        modelBuilder.Entity<MessageImage>(entity =>
        {
        });

        modelBuilder.Entity<MessageStatistic>(entity =>
        {
        });

        modelBuilder.Entity<Resource>(entity =>
        {
        });

        modelBuilder.Entity<ResourceAccessLog>(entity =>
        {
        });

        modelBuilder.Entity<ResourceCategory>(entity =>
        {
        });

        modelBuilder.Entity<ResourceCategoryRelationship>(entity =>
        {
        });

        modelBuilder.Entity<ResourceVersion>(entity =>
        {
        });

        modelBuilder.Entity<Thread>(entity =>
        {
        });

        modelBuilder.Entity<TrendingTopic>(entity =>
        {
        });

        modelBuilder.Entity<TrendingTopicTranslation>(entity =>
        {
        });

        modelBuilder.Entity<UserAgreement>(entity =>
        {
        });

        modelBuilder.Entity<UserDeviceInfo>(entity =>
        {
        });

        modelBuilder.Entity<UserMessageAllowanceOverride>(entity =>
        {
        });

        modelBuilder.Entity<SharedMessage>(entity =>
        {
        });

        // Gamification entity configurations
        modelBuilder.Entity<BadgeDefinition>(entity =>
        {
        });

        modelBuilder.Entity<UserBadge>(entity =>
        {
        });

        modelBuilder.Entity<UserGamificationProfile>(entity =>
        {
        });

        modelBuilder.Entity<PointsHistory>(entity =>
        {
        });

        modelBuilder.Entity<UserContribution>(entity =>
        {
        });

            modelBuilder.Entity<ResourceFigureAnnotation>(entity =>
        {
        });

        modelBuilder.Entity<UnverifiedClaim>(entity =>
        {
        });

        modelBuilder.Entity<RetrievalCandidateReview>(entity =>
        {
        });

        modelBuilder.Entity<EngagementEvent>(entity =>
        {
        });

        // This call comes last so that configuration in another part of the partial class can
        // build on, or override, anything the blocks above set for the same entity.
        OnModelCreatingPartial(modelBuilder);
    }

    /// <summary>
    /// This is declared without a body or access modifier. If no other part of the class implements
    /// it, C# drops both the declaration and the call, and the model is built from the blocks above
    /// alone.
    /// </summary>
    partial void OnModelCreatingPartial(ModelBuilder modelBuilder);

    /// <summary>
    /// Placement after OnModelCreating makes no difference. EF Core finds DbSet properties by
    /// reflecting over the whole type, so these sets join the model like those at the top, with no
    /// Entity call needed.
    /// </summary>
    public virtual DbSet<DeviceReference> DeviceReferences { get; set; }

    public virtual DbSet<DrugReference> DrugReferences { get; set; }
    public virtual DbSet<GuidanceWorkflowSession> GuidanceWorkflowSessions { get; set; }
}
