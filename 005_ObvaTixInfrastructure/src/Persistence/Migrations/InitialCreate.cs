using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ObvaTix.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses the migration by dropping tables in dependency order. Child tables
            // such as movements, placements and field values go first, and the parents they
            // reference (samples, boxes, users, freezers, box types) go last, so no drop is
            // blocked by a foreign key.
            if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.Sqlite")
            {
                // The triggers only exist on SQLite, so other providers skip this block. IF EXISTS
                // keeps the rollback from failing when a trigger is already gone.
                migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_AuditEvents_NoUpdate;");
                migrationBuilder.Sql("DROP TRIGGER IF EXISTS TR_AuditEvents_NoDelete;");
            }

            migrationBuilder.DropTable(
                name: "AuditEvents");

            migrationBuilder.DropTable(
                name: "BarcodeSequences");

            migrationBuilder.DropTable(
                name: "Favorites");

            migrationBuilder.DropTable(
                name: "ImportJobs");

            migrationBuilder.DropTable(
                name: "LegacyIdMappings");

            migrationBuilder.DropTable(
                name: "PrinterProfiles");

            migrationBuilder.DropTable(
                name: "SampleFieldValues");

            migrationBuilder.DropTable(
                name: "SampleMovements");

            migrationBuilder.DropTable(
                name: "SamplePlacements");

            migrationBuilder.DropTable(
                name: "StorageConfigurationOverrides");

            migrationBuilder.DropTable(
                name: "StorageLevelDefinitions");

            migrationBuilder.DropTable(
                name: "StorageNodes");

            migrationBuilder.DropTable(
                name: "UserPreferences");

            // Field definitions are dropped after SampleFieldValues, and Samples after movements
            // and placements, because those tables reference them.
            migrationBuilder.DropTable(
                name: "SampleFieldDefinitions");

            migrationBuilder.DropTable(
                name: "Samples");

            migrationBuilder.DropTable(
                name: "Boxes");

            migrationBuilder.DropTable(
                name: "SampleTypes");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "Freezers");

            migrationBuilder.DropTable(
                name: "BoxTypes");
        }
    }
}
