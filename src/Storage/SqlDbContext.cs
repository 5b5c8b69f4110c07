using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Cynovik.RemoteManager.Models;

namespace Cynovik.RemoteManager.Storage;

/// <summary>
/// The API server's database on SQL Server. Each table is named after its set. No retrying
/// execution strategy is set: the services open their own serializable transactions, which that
/// strategy refuses.
/// </summary>
public sealed class SqlDbContext : DbContext
{
    private readonly string _connectionString;

    public SqlDbContext(string connectionString)
    {
        _connectionString = connectionString;
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<Group> Groups => Set<Group>();
    public DbSet<Connection> Connections => Set<Connection>();
    public DbSet<ConnectionAssignment> ConnectionAssignments => Set<ConnectionAssignment>();
    public DbSet<LicenseAssignment> LicenseAssignments => Set<LicenseAssignment>();
    public DbSet<License> Licenses => Set<License>();
    public DbSet<SharedCredential> SharedCredentials => Set<SharedCredential>();
    public DbSet<ApiSession> ApiSessions => Set<ApiSession>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.UseSqlServer(_connectionString);

    /// <summary>
    /// The [NotMapped] members (the connection's plain username and password and its display
    /// labels, the user's in-memory assignment set) stay out by their attribute.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The saves compare these versions and reload them after writing, so SQL Server keeps them.
        modelBuilder.Entity<Group>().Property(g => g.RowVersion).IsRowVersion();
        modelBuilder.Entity<SharedCredential>().Property(c => c.RowVersion).IsRowVersion();

        modelBuilder.Entity<Connection>(connection =>
        {
            connection.Property(c => c.RowVersion).IsRowVersion();
            // The admin editor stores null here.
            connection.Property(c => c.CredentialRef).IsRequired(false);
            // Deleting a group keeps its connections as ungrouped.
            connection.HasOne<Group>().WithMany().HasForeignKey(c => c.GroupId)
                .OnDelete(DeleteBehavior.SetNull);
            // A shared credential still in use cannot be deleted (SQL error 547).
            connection.HasOne<SharedCredential>().WithMany().HasForeignKey(c => c.SharedCredentialId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Deleting a connection takes its assignments with it; the delete paths do not remove them.
        modelBuilder.Entity<ConnectionAssignment>(assignment =>
        {
            assignment.HasOne<Connection>().WithMany().HasForeignKey(a => a.ConnectionId);
            assignment.HasOne<User>().WithMany().HasForeignKey(a => a.UserId);
            assignment.HasIndex(a => new { a.UserId, a.ConnectionId }).IsUnique();
        });

        // One seat per user at most.
        modelBuilder.Entity<LicenseAssignment>(assignment =>
        {
            assignment.HasOne<License>().WithMany().HasForeignKey(a => a.LicenseId);
            assignment.HasOne<User>().WithMany().HasForeignKey(a => a.UserId);
            assignment.HasIndex(a => a.UserId).IsUnique();
        });

        modelBuilder.Entity<User>().HasIndex(u => u.Email).IsUnique();
        modelBuilder.Entity<ApiSession>().HasOne<User>().WithMany().HasForeignKey(s => s.UserId);
        // Audit rows keep no foreign keys: they outlive the users and entities they name.
        modelBuilder.Entity<AuditEvent>().HasIndex(e => e.CreatedUtc);
    }
}

/// <summary>
/// Lets dotnet-ef build the model for migrations; it needs the provider but no server.
/// </summary>
public sealed class SqlDbContextDesignTimeFactory : IDesignTimeDbContextFactory<SqlDbContext>
{
    public SqlDbContext CreateDbContext(string[] args) => new("Database=CynovikRemoteManager");
}
