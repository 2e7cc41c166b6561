/*
 * Entity Framework Core context exposing a single DbSet of DorraTorItem rows, keyed by AgName.
 */
using Microsoft.EntityFrameworkCore;

namespace DorraTorApi.Data;

public class DorraTorContext : DbContext
{
    public DorraTorContext(DbContextOptions<DorraTorContext> options) : base(options)
    {
    }

    public DbSet<DorraTorApi.Models.DorraTorItem> DorraTorItems { get; set; } = default!;
}
