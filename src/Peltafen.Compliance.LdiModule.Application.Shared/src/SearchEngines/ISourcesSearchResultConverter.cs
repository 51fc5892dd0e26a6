namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Marks the JSON converters that turn a search engine's response into an
    /// <see cref="ISourcesSearchResult"/>; the search services accept only such converters.
    /// </summary>
    public interface ISourcesSearchResultConverter
    {
    }
}
