/*
 * Defines the first database schema as an Entity Framework Core migration using PostgreSQL column
 * types such as uuid, text and timestamp with time zone. Up creates the tables that reference
 * nothing before the tables whose foreign keys point at them, and adds every index only after all
 * tables exist. Several of those indexes are unique, so the database itself rejects duplicate
 * usernames, application keys, idempotency keys and release versions. Down drops each dependent
 * table before the table it references, because an existing foreign key would block dropping its
 * target. Eight of the nine relationships use Restrict, so a referenced row cannot be deleted
 * while children exist; feedback attachments are the one cascading case.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SoldaFen.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SoldaFenDbContext))]
    [Migration("20260901000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>Creates the eleven tables of the first schema; AddCatalogScreenshots adds the screenshot column later.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created with no foreign keys, so OperatorUserId and TargetId are plain values that
            // the database never checks against Users or any target table, and deleting those rows
            // is never blocked by audit entries. TargetId is text, so it is not limited to uuid
            // keys.
            migrationBuilder.CreateTable(
                name: "AdminAuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OperatorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    TargetType = table.Column<string>(type: "text", nullable: false),
                    TargetId = table.Column<string>(type: "text", nullable: false),
                    BeforeJson = table.Column<string>(type: "text", nullable: true),
                    AfterJson = table.Column<string>(type: "text", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only index this table gets; nothing below indexes
                    // OperatorUserId, TargetId or CreatedAtUtc.
                    table.PrimaryKey("PK_AdminAuditLogs", x => x.Id);
                });

            // Has to exist before Applications, whose CategoryId foreign key references this
            // table. ParentId is a nullable uuid with no foreign key, so the database does not
            // check that a parent category exists or stop a parent from being deleted.
            migrationBuilder.CreateTable(
                name: "SoftwareCategories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsVisible = table.Column<bool>(type: "boolean", nullable: false),
                    ContentType = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // No index is created on ParentId, unlike the foreign key columns of other
                    // tables.
                    table.PrimaryKey("PK_SoftwareCategories", x => x.Id);
                });

            // Has no relationships to other tables. The revision, sequence and version counters
            // are bigint, which holds values up to 9,223,372,036,854,775,807 instead of the
            // 2,147,483,647 limit of integer. Only MaxActiveDevices and ModeChangedAtUtc may be
            // null; every other column needs a value on insert.
            migrationBuilder.CreateTable(
                name: "SystemSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GuestSessionMinutes = table.Column<int>(type: "integer", nullable: false),
                    DefaultSubscriptionMonths = table.Column<int>(type: "integer", nullable: false),
                    MinFeedbackRewardMonths = table.Column<int>(type: "integer", nullable: false),
                    MaxActiveDevices = table.Column<int>(type: "integer", nullable: true),
                    MinimumLauncherVersion = table.Column<string>(type: "text", nullable: false),
                    RegistrationEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    RegistrationWithoutEmail = table.Column<bool>(type: "boolean", nullable: false),
                    RegistrationRevision = table.Column<long>(type: "bigint", nullable: false),
                    MaintenanceMode = table.Column<bool>(type: "boolean", nullable: false),
                    StarlightRevision = table.Column<long>(type: "bigint", nullable: false),
                    ShowShowcaseItems = table.Column<bool>(type: "boolean", nullable: false),
                    ShowPublicReviews = table.Column<bool>(type: "boolean", nullable: false),
                    StarlightJson = table.Column<string>(type: "text", nullable: false),
                    EntitlementSequence = table.Column<long>(type: "bigint", nullable: false),
                    AccessMode = table.Column<int>(type: "integer", nullable: false),
                    ModeVersion = table.Column<long>(type: "bigint", nullable: false),
                    ModeChangedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Apart from the primary key, no constraint or index is placed on this table.
                    table.PrimaryKey("PK_SystemSettings", x => x.Id);
                });

            // Created before PaymentOrders, SubscriptionLedger, Feedback and Reviews, which all
            // hold foreign keys to it. RecoveryKeyHash, OptionalEmail, NormalizedEmail and
            // SubscriptionExpiresAtUtc are the only nullable columns.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Username = table.Column<string>(type: "text", nullable: false),
                    NormalizedUsername = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    RecoveryKeyHash = table.Column<string>(type: "text", nullable: true),
                    OptionalEmail = table.Column<string>(type: "text", nullable: true),
                    NormalizedEmail = table.Column<string>(type: "text", nullable: true),
                    EmailVerified = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordOnlyRegistration = table.Column<bool>(type: "boolean", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "boolean", nullable: false),
                    SecurityVersion = table.Column<long>(type: "bigint", nullable: false),
                    PermissionLevel = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubscriptionExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Uniqueness of NormalizedUsername and NormalizedEmail comes from the indexes
                    // created at the end of Up, not from this constraint block.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Needs SoftwareCategories to exist already. CurrentVersionId is a nullable uuid with
            // no foreign key, so the database does not check that it names a SoftwareReleases row,
            // and that table can be created after this one.
            migrationBuilder.CreateTable(
                name: "Applications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AppKey = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    ShortDescription = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: false),
                    ContentType = table.Column<int>(type: "integer", nullable: false),
                    ShowcasePackageObjectKey = table.Column<string>(type: "text", nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    IsVisible = table.Column<bool>(type: "boolean", nullable: false),
                    IconObjectKey = table.Column<string>(type: "text", nullable: true),
                    CoverImageObjectKey = table.Column<string>(type: "text", nullable: true),
                    CurrentVersionId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Applications", x => x.Id);
                    // CategoryId is not nullable, so every application must name an existing
                    // category. Restrict makes deleting a category fail while any application
                    // still references it.
                    table.ForeignKey(
                        name: "FK_Applications_SoftwareCategories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "SoftwareCategories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Amount is numeric without precision or scale, so PostgreSQL keeps the exact decimal
            // value as given. Provider, BusinessType and Status are stored as integer codes, and
            // no check constraint limits their range.
            migrationBuilder.CreateTable(
                name: "PaymentOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Provider = table.Column<int>(type: "integer", nullable: false),
                    Months = table.Column<int>(type: "integer", nullable: false),
                    BusinessType = table.Column<int>(type: "integer", nullable: false),
                    TermsVersion = table.Column<string>(type: "text", nullable: true),
                    ConsentAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ProviderReference = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentOrders", x => x.Id);
                    // Restrict means a user with payment orders cannot be deleted. The payment
                    // rows have to be removed first.
                    table.ForeignKey(
                        name: "FK_PaymentOrders_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // NewExpiresAtUtc is required while OldExpiresAtUtc, DeltaMonths and DeltaDays may be
            // null. RelatedOrderId, RelatedFeedbackId and OperatorUserId have no foreign keys, so
            // the database does not check them against PaymentOrders, Feedback or Users. Sequence
            // has no database default here, so each insert must supply it.
            migrationBuilder.CreateTable(
                name: "SubscriptionLedger",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    DeltaMonths = table.Column<int>(type: "integer", nullable: true),
                    DeltaDays = table.Column<int>(type: "integer", nullable: true),
                    OldExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    NewExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    RelatedOrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    RelatedFeedbackId = table.Column<Guid>(type: "uuid", nullable: true),
                    OperatorUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Sequence = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionLedger", x => x.Id);
                    // Restrict keeps a user row in place for as long as any ledger entry
                    // references it.
                    table.ForeignKey(
                        name: "FK_SubscriptionLedger_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after both Applications and Users because it references both. IdempotencyKey
            // is nullable here, unlike in PaymentOrders and SubscriptionLedger, and ReviewedBy has
            // no foreign key to Users.
            migrationBuilder.CreateTable(
                name: "Feedback",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApplicationVersion = table.Column<string>(type: "text", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    RewardMonths = table.Column<int>(type: "integer", nullable: true),
                    AdminComment = table.Column<string>(type: "text", nullable: true),
                    ReviewedBy = table.Column<Guid>(type: "uuid", nullable: true),
                    ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Feedback", x => x.Id);
                    // Restrict blocks deleting an application that still has feedback.
                    table.ForeignKey(
                        name: "FK_Feedback_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict blocks deleting a user who still has feedback.
                    table.ForeignKey(
                        name: "FK_Feedback_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Rating is required and RatingOutOfTen is optional. Neither has a check constraint,
            // so any bounds on their values are enforced outside the database.
            migrationBuilder.CreateTable(
                name: "Reviews",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Rating = table.Column<int>(type: "integer", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    RatingOutOfTen = table.Column<int>(type: "integer", nullable: true),
                    IsHidden = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reviews", x => x.Id);
                    // Like Feedback, reviews keep their application from being deleted.
                    table.ForeignKey(
                        name: "FK_Reviews_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Reviews also keep their author's user row from being deleted.
                    table.ForeignKey(
                        name: "FK_Reviews_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Size is bigint, so packages larger than 2,147,483,647 bytes fit. Sha256, Version and
            // MinLauncherVersion are unbounded text with no format check. Channel, LicenseMode and
            // Status are integer codes.
            migrationBuilder.CreateTable(
                name: "SoftwareReleases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<string>(type: "text", nullable: false),
                    EntryExecutable = table.Column<string>(type: "text", nullable: false),
                    PackageObjectKey = table.Column<string>(type: "text", nullable: false),
                    Sha256 = table.Column<string>(type: "text", nullable: false),
                    MinLauncherVersion = table.Column<string>(type: "text", nullable: false),
                    ReleaseNotes = table.Column<string>(type: "text", nullable: false),
                    ApplicationId = table.Column<Guid>(type: "uuid", nullable: false),
                    Channel = table.Column<int>(type: "integer", nullable: false),
                    LicenseMode = table.Column<int>(type: "integer", nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    PublishedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SoftwareReleases", x => x.Id);
                    // With Feedback and Reviews, this is the third Restrict relationship on
                    // Applications. An application can only be deleted once its releases, feedback
                    // and reviews are gone.
                    table.ForeignKey(
                        name: "FK_SoftwareReleases_Applications_ApplicationId",
                        column: x => x.ApplicationId,
                        principalTable: "Applications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created last because it references Feedback, which must already exist.
            migrationBuilder.CreateTable(
                name: "FeedbackAttachments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FeedbackId = table.Column<Guid>(type: "uuid", nullable: false),
                    ObjectKey = table.Column<string>(type: "text", nullable: false),
                    MimeType = table.Column<string>(type: "text", nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FeedbackAttachments", x => x.Id);
                    // Cascade, unlike every other relationship here: deleting a feedback row
                    // deletes its attachment rows in the database, while the stored objects named
                    // by ObjectKey are outside the database and untouched.
                    table.ForeignKey(
                        name: "FK_FeedbackAttachments_Feedback_FeedbackId",
                        column: x => x.FeedbackId,
                        principalTable: "Feedback",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique, so inserting a second application with an existing AppKey fails with a
            // constraint violation.
            migrationBuilder.CreateIndex(
                name: "IX_Applications_AppKey",
                table: "Applications",
                column: "AppKey",
                unique: true);

            // Indexes the foreign key column so category lookups and the Restrict check on
            // category delete can use an index.
            migrationBuilder.CreateIndex(
                name: "IX_Applications_CategoryId",
                table: "Applications",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_Feedback_ApplicationId",
                table: "Feedback",
                column: "ApplicationId");

            // Unique on the pair and also serves UserId lookups as its leading column, which is
            // why no separate UserId index is made for Feedback. PostgreSQL treats nulls as
            // distinct by default: user U sending key k1 twice is rejected the second time, but
            // two rows for U with a null key are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Feedback_UserId_IdempotencyKey",
                table: "Feedback",
                columns: new[] { "UserId", "IdempotencyKey" },
                unique: true);

            // Supports the cascade from Feedback, which has to find the attachment rows of the
            // deleted feedback.
            migrationBuilder.CreateIndex(
                name: "IX_FeedbackAttachments_FeedbackId",
                table: "FeedbackAttachments",
                column: "FeedbackId");

            // Unique across all users, not per user: two orders with the same IdempotencyKey
            // cannot coexist even for different users.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentOrders_IdempotencyKey",
                table: "PaymentOrders",
                column: "IdempotencyKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PaymentOrders_UserId",
                table: "PaymentOrders",
                column: "UserId");

            // Separate index because ApplicationId is the second column of the composite below and
            // cannot serve lookups by application alone.
            migrationBuilder.CreateIndex(
                name: "IX_Reviews_ApplicationId",
                table: "Reviews",
                column: "ApplicationId");

            // Allows one review per user per application, and covers UserId lookups as the leading
            // column.
            migrationBuilder.CreateIndex(
                name: "IX_Reviews_UserId_ApplicationId",
                table: "Reviews",
                columns: new[] { "UserId", "ApplicationId" },
                unique: true);

            // Version alone is not unique: for one application, version 1.2.0 may exist once in
            // channel 0 and once in channel 1, but a second 1.2.0 in channel 0 is rejected. The
            // leading ApplicationId column also serves the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_SoftwareReleases_ApplicationId_Version_Channel",
                table: "SoftwareReleases",
                columns: new[] { "ApplicationId", "Version", "Channel" },
                unique: true);

            // Unique across the whole ledger, so replaying an entry with an existing key fails
            // instead of adding a second row.
            migrationBuilder.CreateIndex(
                name: "IX_SubscriptionLedger_IdempotencyKey",
                table: "SubscriptionLedger",
                column: "IdempotencyKey",
                unique: true);

            // Each Sequence value can appear at most once, so two entries given the same number
            // conflict and the later insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_SubscriptionLedger_Sequence",
                table: "SubscriptionLedger",
                column: "Sequence",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SubscriptionLedger_UserId",
                table: "SubscriptionLedger",
                column: "UserId");

            // Unique but on a nullable column; under PostgreSQL's default null handling, any
            // number of users without an email can coexist, while two users with the same
            // normalized email cannot.
            migrationBuilder.CreateIndex(
                name: "IX_Users_NormalizedEmail",
                table: "Users",
                column: "NormalizedEmail",
                unique: true);

            // Uniqueness is checked on the normalized form, so two usernames that normalize to the
            // same value conflict even if Username differs.
            migrationBuilder.CreateIndex(
                name: "IX_Users_NormalizedUsername",
                table: "Users",
                column: "NormalizedUsername",
                unique: true);
        
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables and their indexes and constraints are dropped in an order where each table
            // that holds a foreign key goes before the table it references. AdminAuditLogs and
            // SystemSettings have no relationships, so their place in the order does not matter.
            migrationBuilder.DropTable(
                name: "AdminAuditLogs");

            // Must be dropped before Feedback, whose rows it references.
            migrationBuilder.DropTable(
                name: "FeedbackAttachments");

            migrationBuilder.DropTable(
                name: "PaymentOrders");

            migrationBuilder.DropTable(
                name: "Reviews");

            migrationBuilder.DropTable(
                name: "SoftwareReleases");

            migrationBuilder.DropTable(
                name: "SubscriptionLedger");

            migrationBuilder.DropTable(
                name: "SystemSettings");

            // Dropped only after FeedbackAttachments, which references it; it must go before
            // Applications and Users, which it references.
            migrationBuilder.DropTable(
                name: "Feedback");

            // Feedback, Reviews and SoftwareReleases all reference this table and have been
            // dropped by this point.
            migrationBuilder.DropTable(
                name: "Applications");

            // Reached only after PaymentOrders, Reviews, SubscriptionLedger and Feedback, the four
            // tables with foreign keys to Users, are gone.
            migrationBuilder.DropTable(
                name: "Users");

            // Dropped last because Applications held the only foreign key to it.
            migrationBuilder.DropTable(
                name: "SoftwareCategories");
        }
    }
}
