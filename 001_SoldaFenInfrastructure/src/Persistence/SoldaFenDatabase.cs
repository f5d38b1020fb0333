using Microsoft.EntityFrameworkCore;
using SoldaFen.Application.Abstractions;
using SoldaFen.Domain.Entities;

namespace SoldaFen.Infrastructure.Persistence;

public static class SoldaFenDatabase
{
    /// <summary>
    /// Applies the migrations in order and adds the single system settings row when it is missing.
    /// </summary>
    public static void Initialize(SoldaFenDbContext context, IClock clock)
    {
        context.Database.Migrate();
        if (!context.Set<SystemSettings>().Any())
        {
            context.Add(new SystemSettings(clock.UtcNow));
            context.SaveChanges();
        }
    }
}
