/*
 * EF Core context for the agent's local PendingUpload queue. It sets length limits on the text
 * columns and adds two composite indexes: one matching the duplicate lookup in UploadQueue by
 * company, path, size and last-write time, and one over status and next attempt time for picking
 * due rows.
 */
using Microsoft.EntityFrameworkCore;

namespace BrareNor.Agent.Service.Storage;

public class AgentDbContext : DbContext
{
    public AgentDbContext(DbContextOptions<AgentDbContext> options) : base(options) { }

    public DbSet<PendingUpload> PendingUploads => Set<PendingUpload>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<PendingUpload>(e =>
        {
            e.HasKey(x => x.Id);
            // Path and name are both required, so saving a row with either one null fails.
            e.Property(x => x.FilePath).HasMaxLength(1024).IsRequired();
            e.Property(x => x.FileName).HasMaxLength(260).IsRequired();
            e.Property(x => x.LastError).HasMaxLength(4000);
            e.Property(x => x.RemoteFileImportId).HasMaxLength(64);

            // Dedup: uma empresa nao pode enfileirar o mesmo path+size+lastWrite duas vezes.
            e.HasIndex(x => new { x.ConfiguredCompanyId, x.FilePath, x.FileSize, x.FileLastWriteTimeUtc })
             .HasDatabaseName("IX_PendingUploads_Dedup");

            // Pra drenar pendentes vencidos do retry em ordem.
            e.HasIndex(x => new { x.Status, x.NextAttemptAt })
             .HasDatabaseName("IX_PendingUploads_Drain");
        });
    }
}
