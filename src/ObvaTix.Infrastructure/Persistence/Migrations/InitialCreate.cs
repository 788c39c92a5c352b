/*
 * Builds the initial database schema through Entity Framework Core migrations, and on SQLite also
 * adds triggers that stop audit rows from being changed or removed. Up creates the tables with no
 * foreign keys first. It then creates Freezers, SampleFieldDefinitions, Samples and
 * UserPreferences, then Boxes and the three freezer storage tables, and finally the tables that
 * point at samples or boxes, so every referenced table exists before its dependents. Indexes come
 * after all tables, and the raw-SQL triggers come last. Down runs the reverse: it removes the
 * triggers, then drops each dependent table before the tables it references. The TEXT, INTEGER and
 * REAL column types are SQLite storage classes: Guid, DateTime and DateOnly values are stored as
 * text, booleans as integers and doubles as REAL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ObvaTix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuditEvents declares no foreign keys, so UserId and UserName are plain stored
            // values. Deleting any other row never blocks, changes or removes an audit row.
            // Succeeded is a required boolean stored as INTEGER 0 or 1, while every descriptive
            // column except UserName and Action may be null.
            migrationBuilder.CreateTable(
                name: "AuditEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OccurredUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<string>(type: "TEXT", nullable: true),
                    Summary = table.Column<string>(type: "TEXT", nullable: true),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: true),
                    Succeeded = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is the table's only key and only index in this migration. The
                    // triggers created at the end of Up are the only other database object
                    // attached to this table.
                    table.PrimaryKey("PK_AuditEvents", x => x.Id);
                });

            // NextValue is a required 64-bit counter and Padding a required int, both stored as
            // INTEGER. Prefix may be null. The unique index on Name created further down keeps two
            // sequences from sharing a name.
            migrationBuilder.CreateTable(
                name: "BarcodeSequences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: true),
                    NextValue = table.Column<long>(type: "INTEGER", nullable: false),
                    Padding = table.Column<int>(type: "INTEGER", nullable: false),
                    AutoAssign = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Like most tables here, this one carries a required Version long with no
                    // database default, so any insert must supply a value. Its CreatedById and
                    // UpdatedById are nullable Guids with no foreign key to Users.
                    table.PrimaryKey("PK_BarcodeSequences", x => x.Id);
                });

            // Rows and Columns are required integers. DisabledPositions is required text, so even
            // a box type with nothing disabled must store some non-null string.
            migrationBuilder.CreateTable(
                name: "BoxTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Rows = table.Column<int>(type: "INTEGER", nullable: false),
                    Columns = table.Column<int>(type: "INTEGER", nullable: false),
                    DisabledPositions = table.Column<string>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Freezers.DefaultBoxTypeId and Boxes.BoxTypeId both point at this key with
                    // Restrict. A box type still named by any freezer or box cannot be deleted.
                    table.PrimaryKey("PK_BoxTypes", x => x.Id);
                });

            // SampleTypeId and OwnerId are required Guids, but this migration gives them no
            // foreign key, so a job row neither blocks nor follows the deletion of what they name.
            // Status is an enum stored as INTEGER. CompletedUtc and FailureReason stay nullable,
            // so a job row can exist before either is known.
            migrationBuilder.CreateTable(
                name: "ImportJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    StoredFileName = table.Column<string>(type: "TEXT", nullable: false),
                    SampleTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Delimiter = table.Column<string>(type: "TEXT", nullable: false),
                    HasPositions = table.Column<bool>(type: "INTEGER", nullable: false),
                    TotalRows = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorsJson = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ImportedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CompletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FailureReason = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // TotalRows, ErrorCount and ImportedCount are separate required integers. The
                    // schema keeps no rule linking them, so any consistency between them rests
                    // with the code that writes the job.
                    table.PrimaryKey("PK_ImportJobs", x => x.Id);
                });

            // Each row pairs an EntityType and LegacyKey with a NewId for one MigrationRunId. No
            // unique index or foreign key is declared, so the schema itself accepts repeated
            // legacy keys and NewId values that match no row.
            migrationBuilder.CreateTable(
                name: "LegacyIdMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    LegacyKey = table.Column<string>(type: "TEXT", nullable: false),
                    NewId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MigrationRunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike most tables, this one has only CreatedUtc and no Version or Updated
                    // columns.
                    table.PrimaryKey("PK_LegacyIdMappings", x => x.Id);
                });

            // Driver is an enum stored as INTEGER. The label sizes are REAL doubles in
            // millimetres, and each Include flag is a separate required boolean. Nothing in the
            // schema limits how many rows have IsDefault set at the same time.
            migrationBuilder.CreateTable(
                name: "PrinterProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Driver = table.Column<int>(type: "INTEGER", nullable: false),
                    Target = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutoPrintOnCreate = table.Column<bool>(type: "INTEGER", nullable: false),
                    LabelWidthMm = table.Column<double>(type: "REAL", nullable: false),
                    LabelHeightMm = table.Column<double>(type: "REAL", nullable: false),
                    IncludeName = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeDescription = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeBarcode = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeBarcodeText = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeSampleType = table.Column<bool>(type: "INTEGER", nullable: false),
                    IncludeLocation = table.Column<bool>(type: "INTEGER", nullable: false),
                    RawTemplate = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // RawTemplate is nullable text. A profile row is valid with or without it as
                    // far as the database is concerned.
                    table.PrimaryKey("PK_PrinterProfiles", x => x.Id);
                });

            // SampleTypes is the principal for SampleFieldDefinitions and Samples, both with
            // Cascade. Deleting a type removes its field definitions and all its samples, and
            // through those their field values, movements and placements.
            migrationBuilder.CreateTable(
                name: "SampleTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Icon = table.Column<string>(type: "TEXT", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    BarcodeSuffixes = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Icon is required while Description and BarcodeSuffixes may be null. The
                    // suffix list is a single text column, not a related table.
                    table.PrimaryKey("PK_SampleTypes", x => x.Id);
                });

            // Code gets a unique index further down. Samples.StudyCodes is free text with no
            // foreign key to this table, so deleting a study leaves samples untouched.
            migrationBuilder.CreateTable(
                name: "Studies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Studies", x => x.Id);
                });

            // NormalizedUserName is the required, uniquely indexed column, while UserName itself
            // has no index. PasswordHash, PasswordFormat and SecurityStamp are all required.
            // LockoutEndUtc, LastLoginUtc and PasswordChangedUtc stay null until first set.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: false),
                    NormalizedUserName = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSuperAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailedLoginCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LockoutEndUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastLoginUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PasswordChangedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Samples.OwnerId, UserPreferences.UserId and Favorites.UserId all point here
                    // with Cascade. Deleting a user removes their samples, with each sample's
                    // field values, movements and placements, plus their preferences and
                    // favorites.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Freezers is created after BoxTypes because DefaultBoxTypeId is a required foreign
            // key into it. TemperatureCelsius is an optional REAL. DefaultScheme, BoxesPerNode and
            // DisplayNumber are required integers with no range enforced by the schema.
            migrationBuilder.CreateTable(
                name: "Freezers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    TemperatureCelsius = table.Column<double>(type: "REAL", nullable: true),
                    ContainerKind = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultBoxTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DefaultScheme = table.Column<int>(type: "INTEGER", nullable: false),
                    BoxesPerNode = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Freezers", x => x.Id);
                    // With Restrict, deleting a BoxTypes row fails while any freezer still uses it
                    // as its default, instead of removing or nulling that freezer.
                    table.ForeignKey(
                        name: "FK_Freezers_BoxTypes_DefaultBoxTypeId",
                        column: x => x.DefaultBoxTypeId,
                        principalTable: "BoxTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each definition belongs to one sample type. Options is required text while
            // DefaultValue may be null. DisplayOrder has no unique index, so two definitions may
            // share an order value.
            migrationBuilder.CreateTable(
                name: "SampleFieldDefinitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    FieldType = table.Column<int>(type: "INTEGER", nullable: false),
                    Options = table.Column<string>(type: "TEXT", nullable: false),
                    DefaultValue = table.Column<string>(type: "TEXT", nullable: true),
                    IsRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SampleFieldDefinitions", x => x.Id);
                    // With Cascade, deleting a sample type deletes its definitions. That in turn
                    // deletes every SampleFieldValues row pointing at those definitions.
                    table.ForeignKey(
                        name: "FK_SampleFieldDefinitions_SampleTypes_SampleTypeId",
                        column: x => x.SampleTypeId,
                        principalTable: "SampleTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SampleTypeId and OwnerId are required foreign keys. DeletedUtc and DeletedById are
            // nullable columns, so a row with them set still exists in the table and still takes
            // part in every cascade below. PatientBirthDate and ReceptionDate are DateOnly values
            // stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Samples",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleNumber = table.Column<long>(type: "INTEGER", nullable: false),
                    SampleTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    IsPrivate = table.Column<bool>(type: "INTEGER", nullable: false),
                    PatientNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PatientDocument = table.Column<string>(type: "TEXT", nullable: true),
                    PatientBirthDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ReferringHospital = table.Column<string>(type: "TEXT", nullable: true),
                    ReceptionDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Sector = table.Column<string>(type: "TEXT", nullable: true),
                    StudyCodes = table.Column<string>(type: "TEXT", nullable: true),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeletedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Samples", x => x.Id);
                    // Cascade here and on OwnerId gives each sample two parents that can delete
                    // it: removing either its sample type or its owner removes the sample.
                    table.ForeignKey(
                        name: "FK_Samples_SampleTypes_SampleTypeId",
                        column: x => x.SampleTypeId,
                        principalTable: "SampleTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // OwnerId must match an existing Users row, so a sample cannot be inserted
                    // before its owner exists.
                    table.ForeignKey(
                        name: "FK_Samples_Users_OwnerId",
                        column: x => x.OwnerId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index on UserId created later allows at most one preferences row per
            // user. LastFreezerId and LastBoxId have no foreign key, so deleting that freezer or
            // box leaves their values unchanged here.
            migrationBuilder.CreateTable(
                name: "UserPreferences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Language = table.Column<string>(type: "TEXT", nullable: false),
                    DateFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    LoginLanding = table.Column<int>(type: "INTEGER", nullable: false),
                    PageSize = table.Column<int>(type: "INTEGER", nullable: false),
                    FreezerSort = table.Column<int>(type: "INTEGER", nullable: false),
                    LastFreezerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastBoxId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike most tables, this one has a Version column but no Created or Updated
                    // columns.
                    table.PrimaryKey("PK_UserPreferences", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UserPreferences_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A box's place in a freezer is the five level numbers L1 to L5 plus Slot, all
            // required integers. The unique index created further down makes that combination
            // distinct within one freezer.
            migrationBuilder.CreateTable(
                name: "Boxes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FreezerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    L1 = table.Column<int>(type: "INTEGER", nullable: false),
                    L2 = table.Column<int>(type: "INTEGER", nullable: false),
                    L3 = table.Column<int>(type: "INTEGER", nullable: false),
                    L4 = table.Column<int>(type: "INTEGER", nullable: false),
                    L5 = table.Column<int>(type: "INTEGER", nullable: false),
                    Slot = table.Column<int>(type: "INTEGER", nullable: false),
                    BoxTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Scheme = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Boxes", x => x.Id);
                    // Restrict on BoxTypeId means a box type in use by any box cannot be deleted,
                    // even when no freezer names it as default.
                    table.ForeignKey(
                        name: "FK_Boxes_BoxTypes_BoxTypeId",
                        column: x => x.BoxTypeId,
                        principalTable: "BoxTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade on FreezerId deletes a freezer's boxes along with it, and through
                    // them their placements. Favorites uses Restrict on BoxId, though, so a box
                    // with any favorite makes the whole freezer delete fail.
                    table.ForeignKey(
                        name: "FK_Boxes_Freezers_FreezerId",
                        column: x => x.FreezerId,
                        principalTable: "Freezers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each override is tied to a freezer and addresses a node by Level and the same L1 to
            // L5 path as Boxes, with a required ChildCount. Only FreezerId is indexed, so the
            // schema allows two overrides for the same path.
            migrationBuilder.CreateTable(
                name: "StorageConfigurationOverrides",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FreezerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Level = table.Column<int>(type: "INTEGER", nullable: false),
                    L1 = table.Column<int>(type: "INTEGER", nullable: false),
                    L2 = table.Column<int>(type: "INTEGER", nullable: false),
                    L3 = table.Column<int>(type: "INTEGER", nullable: false),
                    L4 = table.Column<int>(type: "INTEGER", nullable: false),
                    L5 = table.Column<int>(type: "INTEGER", nullable: false),
                    ChildCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Overrides cascade with their freezer, so they never outlive it.
                    table.PrimaryKey("PK_StorageConfigurationOverrides", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StorageConfigurationOverrides_Freezers_FreezerId",
                        column: x => x.FreezerId,
                        principalTable: "Freezers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table has no Id column. Its identity is the freezer together with the level
            // depth, and each row gives that depth a required Name and Count.
            migrationBuilder.CreateTable(
                name: "StorageLevelDefinitions",
                columns: table => new
                {
                    FreezerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Depth = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Count = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one definition per depth per freezer: a second row
                    // for the same freezer at depth 2 fails, while depth 3 succeeds. Because
                    // FreezerId leads this key, no separate FreezerId index is created for it
                    // further down.
                    table.PrimaryKey("PK_StorageLevelDefinitions", x => new { x.FreezerId, x.Depth });
                    table.ForeignKey(
                        name: "FK_StorageLevelDefinitions_Freezers_FreezerId",
                        column: x => x.FreezerId,
                        principalTable: "Freezers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StorageNodes uses the same Level and L1 to L5 shape as the overrides, plus a
            // required Label. Only FreezerId is indexed, so path uniqueness is not enforced here.
            migrationBuilder.CreateTable(
                name: "StorageNodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FreezerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Level = table.Column<int>(type: "INTEGER", nullable: false),
                    L1 = table.Column<int>(type: "INTEGER", nullable: false),
                    L2 = table.Column<int>(type: "INTEGER", nullable: false),
                    L3 = table.Column<int>(type: "INTEGER", nullable: false),
                    L4 = table.Column<int>(type: "INTEGER", nullable: false),
                    L5 = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedById = table.Column<Guid>(type: "TEXT", nullable: true),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Nodes cascade with their freezer, like boxes, overrides and level
                    // definitions.
                    table.PrimaryKey("PK_StorageNodes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_StorageNodes_Freezers_FreezerId",
                        column: x => x.FreezerId,
                        principalTable: "Freezers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each value links one sample to one field definition and holds required text. Unlike
            // the nullable UpdatedById of the other tables, UpdatedById here is required. No
            // unique index covers SampleId with FieldDefinitionId, so the schema allows more than
            // one value for the same pair.
            migrationBuilder.CreateTable(
                name: "SampleFieldValues",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FieldDefinitionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedById = table.Column<Guid>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SampleFieldValues", x => x.Id);
                    // Cascade from the definition means removing a field definition removes every
                    // stored value for it across all samples.
                    table.ForeignKey(
                        name: "FK_SampleFieldValues_SampleFieldDefinitions_FieldDefinitionId",
                        column: x => x.FieldDefinitionId,
                        principalTable: "SampleFieldDefinitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from the sample means a value row also disappears with its sample,
                    // giving this table two delete paths.
                    table.ForeignKey(
                        name: "FK_SampleFieldValues_Samples_SampleId",
                        column: x => x.SampleId,
                        principalTable: "Samples",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only SampleId carries a foreign key. FromBoxId, ToBoxId and UserId are free values,
            // so deleting a box, or the user named in UserId, never blocks or removes a movement
            // row by itself. The positions and location texts are all optional, so a movement can
            // have no origin or no destination.
            migrationBuilder.CreateTable(
                name: "SampleMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    FromBoxId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FromPosition = table.Column<int>(type: "INTEGER", nullable: true),
                    FromLocation = table.Column<string>(type: "TEXT", nullable: true),
                    ToBoxId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ToPosition = table.Column<int>(type: "INTEGER", nullable: true),
                    ToLocation = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OccurredUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Movements cascade with their sample, which also means they go when the
                    // sample's owner or type is deleted.
                    table.PrimaryKey("PK_SampleMovements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SampleMovements_Samples_SampleId",
                        column: x => x.SampleId,
                        principalTable: "Samples",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Favorites is created after Boxes and Users because it points at both.
            migrationBuilder.CreateTable(
                name: "Favorites",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BoxId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Favorites", x => x.Id);
                    // Restrict on BoxId means a box named by any favorite cannot be deleted. A
                    // freezer delete that would cascade to such a box fails as a whole.
                    table.ForeignKey(
                        name: "FK_Favorites_Boxes_BoxId",
                        column: x => x.BoxId,
                        principalTable: "Boxes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade on UserId removes a user's favorites with the user, so only
                    // favorites block box deletion, never the other way round.
                    table.ForeignKey(
                        name: "FK_Favorites_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SamplePlacements is created last because it references both Boxes and Samples.
            // Position is a required integer that the schema does not check against the box type's
            // Rows and Columns.
            migrationBuilder.CreateTable(
                name: "SamplePlacements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SampleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BoxId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    PlacedById = table.Column<Guid>(type: "TEXT", nullable: false),
                    PlacedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SamplePlacements", x => x.Id);
                    // Cascade from Boxes empties a box's placements when the box is deleted, which
                    // lets a freezer delete proceed through its boxes when no favorites block it.
                    table.ForeignKey(
                        name: "FK_SamplePlacements_Boxes_BoxId",
                        column: x => x.BoxId,
                        principalTable: "Boxes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from Samples removes a sample's placement rows when the sample is
                    // deleted.
                    table.ForeignKey(
                        name: "FK_SamplePlacements_Samples_SampleId",
                        column: x => x.SampleId,
                        principalTable: "Samples",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // All indexes are created after every table exists because each one names its table. A
            // unique Name means two barcode sequences cannot share one. SQLite's default BINARY
            // collation compares text case-sensitively, so names differing only in case are
            // distinct.
            migrationBuilder.CreateIndex(
                name: "IX_BarcodeSequences_Name",
                table: "BarcodeSequences",
                column: "Name",
                unique: true);

            // This index serves the Restrict check when a box type is deleted, and lookups of
            // boxes by type.
            migrationBuilder.CreateIndex(
                name: "IX_Boxes_BoxTypeId",
                table: "Boxes",
                column: "BoxTypeId");

            // A second box with the same FreezerId, L1 to L5 and Slot is rejected, while one
            // differing only in Slot is accepted. All seven columns are NOT NULL, so every level
            // takes part in the comparison. Because FreezerId leads this index, it also serves the
            // freezer foreign key, and no separate FreezerId index is created.
            migrationBuilder.CreateIndex(
                name: "IX_Boxes_FreezerId_L1_L2_L3_L4_L5_Slot",
                table: "Boxes",
                columns: new[] { "FreezerId", "L1", "L2", "L3", "L4", "L5", "Slot" },
                unique: true);

            // Indexing BoxId lets the Restrict check on box deletion find any favorites without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_Favorites_BoxId",
                table: "Favorites",
                column: "BoxId");

            // Indexing UserId supports the cascade from Users and per-user lookups. It is not
            // unique, so a user can have many favorites.
            migrationBuilder.CreateIndex(
                name: "IX_Favorites_UserId",
                table: "Favorites",
                column: "UserId");

            // This index serves the Restrict check when a box type is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Freezers_DefaultBoxTypeId",
                table: "Freezers",
                column: "DefaultBoxTypeId");

            // This index serves the cascade from SampleTypes to its definitions.
            migrationBuilder.CreateIndex(
                name: "IX_SampleFieldDefinitions_SampleTypeId",
                table: "SampleFieldDefinitions",
                column: "SampleTypeId");

            // This index and the next serve the two cascade paths into SampleFieldValues.
            migrationBuilder.CreateIndex(
                name: "IX_SampleFieldValues_FieldDefinitionId",
                table: "SampleFieldValues",
                column: "FieldDefinitionId");

            migrationBuilder.CreateIndex(
                name: "IX_SampleFieldValues_SampleId",
                table: "SampleFieldValues",
                column: "SampleId");

            // This index finds a sample's movements for the cascade and for history lookups.
            migrationBuilder.CreateIndex(
                name: "IX_SampleMovements_SampleId",
                table: "SampleMovements",
                column: "SampleId");

            // At most one placement can hold a given position in a given box. A second row for box
            // B at position 5 fails, while position 6 succeeds. Because BoxId leads this index, it
            // also serves the box foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_SamplePlacements_BoxId_Position",
                table: "SamplePlacements",
                columns: new[] { "BoxId", "Position" },
                unique: true);

            // This index is not unique, so the schema itself allows several placement rows for one
            // sample.
            migrationBuilder.CreateIndex(
                name: "IX_SamplePlacements_SampleId",
                table: "SamplePlacements",
                column: "SampleId");

            // This index and the next serve the two cascade paths from Users and SampleTypes into
            // Samples.
            migrationBuilder.CreateIndex(
                name: "IX_Samples_OwnerId",
                table: "Samples",
                column: "OwnerId");

            migrationBuilder.CreateIndex(
                name: "IX_Samples_SampleTypeId",
                table: "Samples",
                column: "SampleTypeId");

            // This index and the next serve the freezer cascades. StorageLevelDefinitions needs
            // none because its key starts with FreezerId.
            migrationBuilder.CreateIndex(
                name: "IX_StorageConfigurationOverrides_FreezerId",
                table: "StorageConfigurationOverrides",
                column: "FreezerId");

            migrationBuilder.CreateIndex(
                name: "IX_StorageNodes_FreezerId",
                table: "StorageNodes",
                column: "FreezerId");

            // Study codes must be distinct, compared case-sensitively under SQLite's default
            // collation.
            migrationBuilder.CreateIndex(
                name: "IX_Studies_Code",
                table: "Studies",
                column: "Code",
                unique: true);

            // Making UserId unique limits each user to one preferences row.
            migrationBuilder.CreateIndex(
                name: "IX_UserPreferences_UserId",
                table: "UserPreferences",
                column: "UserId",
                unique: true);

            // Usernames are kept unique through their normalized form. Any two names whose stored
            // normalized values are equal conflict, even if UserName differs.
            migrationBuilder.CreateIndex(
                name: "IX_Users_NormalizedUserName",
                table: "Users",
                column: "NormalizedUserName",
                unique: true);

            // Audit events are append-only: the database itself refuses to change or remove them.
            if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // SQLite runs a BEFORE UPDATE trigger for each row an UPDATE touches. RAISE(ABORT,
                // ...) stops the statement, undoes its changes and returns the message as an
                // error. No trigger exists for INSERT, so appending new audit rows still works.
                migrationBuilder.Sql("CREATE TRIGGER TR_AuditEvents_NoUpdate BEFORE UPDATE ON AuditEvents BEGIN SELECT RAISE(ABORT, 'Audit events cannot be updated.'); END;");
                // The delete trigger works the same way, so a DELETE that matches even one audit
                // row fails as a whole and removes nothing. When the provider is not SQLite, the
                // whole block is skipped and neither trigger is created.
                migrationBuilder.Sql("CREATE TRIGGER TR_AuditEvents_NoDelete BEFORE DELETE ON AuditEvents BEGIN SELECT RAISE(ABORT, 'Audit events cannot be deleted.'); END;");
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down checks the same provider as Up, so it only removes triggers under the provider
            // that created them.
            if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // IF EXISTS lets Down succeed even when a trigger is already gone, instead of
                // raising an error.
                migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_AuditEvents_NoUpdate;");
                migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_AuditEvents_NoDelete;");
            }

            // AuditEvents, BarcodeSequences and the other tables that no foreign key points at can
            // be dropped in any order. They go first here.
            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "BarcodeSequences");

            // Favorites references Boxes and Users, so it must go before either of them.
            migrationBuilder.DropTable(
                name: "Favorites");

            migrationBuilder.DropTable(
                name: "ImportJobs");

            migrationBuilder.DropTable(
                name: "LegacyIdMappings");

            migrationBuilder.DropTable(
                name: "PrinterProfiles");

            // Field values reference both definitions and samples, so they are dropped before
            // both.
            migrationBuilder.DropTable(
                name: "SampleFieldValues");

            migrationBuilder.DropTable(
                name: "SampleMovements");

            // Placements reference Boxes and Samples, so they are dropped before either.
            migrationBuilder.DropTable(
                name: "SamplePlacements");

            // The three freezer storage tables must be dropped before Freezers, which they
            // reference.
            migrationBuilder.DropTable(
                name: "StorageConfigurationOverrides");

            migrationBuilder.DropTable(
                name: "StorageLevelDefinitions");

            migrationBuilder.DropTable(
                name: "StorageNodes");

            migrationBuilder.DropTable(
                name: "Studies");

            migrationBuilder.DropTable(
                name: "UserPreferences");

            // Definitions can be dropped only once their values are gone, and must be gone before
            // SampleTypes.
            migrationBuilder.DropTable(
                name: "SampleFieldDefinitions");

            // Samples goes after all of its child tables and before SampleTypes and Users, which
            // it references.
            migrationBuilder.DropTable(
                name: "Samples");

            // Boxes goes after Favorites and SamplePlacements, and before Freezers and BoxTypes.
            migrationBuilder.DropTable(
                name: "Boxes");

            migrationBuilder.DropTable(
                name: "SampleTypes");

            // Users is dropped after Samples, UserPreferences and Favorites, which all reference
            // it.
            migrationBuilder.DropTable(
                name: "Users");

            // Freezers goes after Boxes and the storage tables, and before BoxTypes, which it
            // references.
            migrationBuilder.DropTable(
                name: "Freezers");

            // BoxTypes is dropped last because both Freezers and Boxes referenced it.
            migrationBuilder.DropTable(
                name: "BoxTypes");
        }
    }
}
