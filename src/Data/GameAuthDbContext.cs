using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;

namespace VelteDor.Data.Entities
{
    /// <summary>A player account, as the "Accounts" table holds it.</summary>
    public sealed class Account
    {
        public Guid AccountId { get; set; }
        public int PlayerId { get; set; }
        public string Username { get; set; } = string.Empty;
        public UserRole Role { get; set; }
        public DateTime? RoleExpiresAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>An item the world can hold, from the seeded reference data.</summary>
    public sealed class ItemDefinition
    {
        public int ItemDefinitionId { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}

namespace VelteDor.Data
{
    /// <summary>
    /// The game database as far as the launcher reads and writes it. Entity and property names map
    /// straight onto the quoted PascalCase tables and columns that schema.sql creates.
    /// </summary>
    public sealed class GameAuthDbContext : DbContext
    {
        public GameAuthDbContext(DbContextOptions<GameAuthDbContext> options) : base(options)
        {
        }

        public DbSet<Account> Accounts => Set<Account>();
        public DbSet<ItemDefinition> ItemDefinitions => Set<ItemDefinition>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Account>().ToTable("Accounts").HasKey(a => a.AccountId);
            modelBuilder.Entity<ItemDefinition>().ToTable("ItemDefinitions").HasKey(i => i.ItemDefinitionId);
        }
    }
}
