/*
 * Records one permission of one user on one document type; the permission kind is held in
 * UserDocumentTypePermission.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// A permission of one user on the documents of one document type.
    /// </summary>
    [Table("UserDocumentType", Schema = "Documents")]
    public class UserDocumentType : Entity<long>
    {
        /// <summary>
        /// Sets only the ids and the permission, so User stays null.
        /// </summary>
        public UserDocumentType(long userId, long documentTypeId, UserDocumentTypePermission userDocumentTypePermission)
        {
            UserId = userId;
            DocumentTypeId = documentTypeId;
            UserDocumentTypePermission = userDocumentTypePermission;
        }

        /// <summary>
        /// Reads user.Id while chaining to the id constructor, so a null user throws before
        /// anything is set. It then keeps the User object as well.
        /// </summary>
        public UserDocumentType(User user, long documentTypeId, UserDocumentTypePermission userDocumentTypePermission)
            : this(user.Id, documentTypeId, userDocumentTypePermission)
        {
            User = user;
        }

        public long UserId { get; set; }

        public long DocumentTypeId { get; set; }

        public UserDocumentTypePermission UserDocumentTypePermission { get; set; }

        public User User { get; set; }
    }
}
