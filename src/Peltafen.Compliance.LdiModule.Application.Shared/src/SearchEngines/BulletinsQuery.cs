namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Terms and filters of a bulletins full-text query.
    /// </summary>
    public class BulletinsQuery
    {
        public string Name { get; set; }

        public string Document { get; set; }

        public int Fuzziness { get; set; }

        public string Term { get; set; }

        public string Country { get; set; }

        public string Region { get; set; }

        public int Year { get; set; }
    }
}
