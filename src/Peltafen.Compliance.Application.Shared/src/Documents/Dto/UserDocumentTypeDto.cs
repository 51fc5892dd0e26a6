/*
 * Holds two transfer objects: one bundling a document definition with a document, and one
 * describing a user together with a UserDocumentTypePermission.
 */
namespace Peltafen.Compliance.Documents.Dto
{
    /// <summary>
    /// Nothing here sets either property, so both start null.
    /// </summary>
    public class DocumentDefinitionAndDocumentDto
    {
        public virtual DocumentDefinitionDto DocumentDefinition { get; set; }

        public virtual DocumentDto Document { get; set; }


    }

    public class UserDocumentTypeDto
    {
        public virtual long Id { get; set; }

        public virtual long UserId { get; set; }

        public virtual string Name { get; set; }

        public virtual string Surname { get; set; }

        public virtual string EmailAddress { get; set; }

        public virtual string UserName { get; set; }

        public virtual UserDocumentTypePermission UserDocumentTypePermission { get; set; }
    }
}
