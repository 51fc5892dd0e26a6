/*
 * Registers the Pyc entities and configures their relations so that no deletion cascades. Every
 * relationship set here uses Restrict, so removing a group, chapter, document type, document
 * definition or user that is still referenced fails and leaves the rows that point to it in place.
 */
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.Pyc.Core;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// The Pyc module's tables: groups of chapters, chapters and the users' reading records.
    /// </summary>
    public partial class ComplianceDbContext
    {
        public virtual DbSet<PycGroup> PycGroups { get; set; }

        public virtual DbSet<PycChapter> PycChapters { get; set; }

        public virtual DbSet<PycUserChapter> PycUserChapters { get; set; }

        partial void OnModelCreatingPyc(ModelBuilder modelBuilder)
        {
            // WithOne() names no back navigation, so a chapter reaches its group only through the
            // foreign key found or added by convention. A group must have no chapters left before
            // it can be deleted.
            modelBuilder.Entity<PycGroup>().HasMany(x => x.Chapters).WithOne().OnDelete(DeleteBehavior.Restrict);

            modelBuilder.Entity<PycChapter>(b =>
            {
                b.HasOne(x => x.DocumentType).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.ActualDocumentDefinition).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasOne(x => x.PublishedDocumentDefinition).WithMany().OnDelete(DeleteBehavior.Restrict);
                b.HasMany(x => x.UserPublishedChapterRelationship).WithOne().OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<PycUserChapter>(b =>
            {
                // Only the key properties live on the reading record, but the constraints on
                // DocumentDefinitionId and UserId are still created.
                b.HasOne<DocumentDefinition>().WithMany().HasForeignKey(x => x.DocumentDefinitionId).OnDelete(DeleteBehavior.Restrict);
                b.HasOne<User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
                // A user's test questions of a chapter point back to its reading record.
                b.HasMany(x => x.UserTests).WithOne().OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
