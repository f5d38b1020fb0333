using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace SoldaFen.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
