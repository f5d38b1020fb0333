using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SoldaFen.Infrastructure.Persistence.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AdminAuditLogs");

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

            // Feedback is dropped only after FeedbackAttachments, which depends on it; dropping it
            // first would fail on the foreign key.
            migrationBuilder.DropTable(
                name: "Feedback");

            // Applications, Users and SoftwareCategories go last, so the dependent tables above
            // are already gone.
            migrationBuilder.DropTable(
                name: "Applications");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "SoftwareCategories");
        }
    }
}
