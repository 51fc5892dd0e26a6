namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Kind of information a character column of a Gdd repository holds; alphabetic columns need a
    /// length.
    /// </summary>
    public enum DataKind
    {
        Alfabetico,
    }
}
