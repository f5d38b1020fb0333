using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SoldaFen.Infrastructure.Persistence.Migrations
{
    /// <summary>Adds the ordered screenshot-object-keys column to the Applications catalog table.</summary>
    [DbContext(typeof(SoldaFenDbContext))]
    [Migration("20260925090000_AddCatalogScreenshots")]
    public sealed class AddCatalogScreenshots : Migration
    {
        /// <summary>Applies the additive catalog-screenshots column to the Applications catalog table, storing the ordered object-key list as a JSON text array with a safe empty-array default.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows receive the "[]" default when the column is added, so no row holds
            // null and every value parses as a JSON array whose element order is the screenshot
            // order.
            migrationBuilder.AddColumn<string>(
                name: "ScreenshotObjectKeysJson",
                table: "Applications",
                type: "text",
                nullable: false,
                defaultValue: "[]");
        }

        /// <summary>Reverts the additive catalog-screenshots column from the Applications catalog table so the previous schema is restored cleanly.</summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored key, and applying Up again restores only
            // empty arrays.
            migrationBuilder.DropColumn(
                name: "ScreenshotObjectKeysJson",
                table: "Applications");
        }
    }
}
