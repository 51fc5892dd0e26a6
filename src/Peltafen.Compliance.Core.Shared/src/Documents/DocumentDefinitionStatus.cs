namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// Status of a document definition on its way from saved to published.
    /// </summary>
    public enum DocumentDefinitionStatus
    {
        Saved = 0,
        pendingValidation = 1,
        validated = 2,
        pendingPublish = 3,
        published = 4
    }
}
