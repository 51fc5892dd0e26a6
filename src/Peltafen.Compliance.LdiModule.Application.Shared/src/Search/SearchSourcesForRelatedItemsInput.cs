namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Looks for items related to a hit by its document or tax id, leaving out the hit's own
    /// source.
    /// </summary>
    public class SearchSourcesForRelatedItemsInput
    {
        public string SearchedDocument { get; set; }

        public string SearchedIdTributaria { get; set; }

        public string ExcludeSource { get; set; }
    }
}
