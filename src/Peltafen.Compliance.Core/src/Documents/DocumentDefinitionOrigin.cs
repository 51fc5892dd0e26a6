namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Where the file of a new document definition comes from; passed to
    /// IDocumentManager.CreateDocumentDefinition (the Pyc chapters pass 1, an edited document).
    /// </summary>
    public static class DocumentDefinitionOrigin
    {
        /// <summary>
        /// Written in the document editor: the definition starts with an empty file.
        /// </summary>
        public const int Edited = 1;
    }
}
