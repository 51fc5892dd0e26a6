namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// What a user may do with the documents of a document type.
    /// </summary>
    public enum UserDocumentTypePermission
    {
        None = 0,
        Editor = 1,
        Publisher = 2,
        Publish = Publisher,
        Validator = 3
    }
}
