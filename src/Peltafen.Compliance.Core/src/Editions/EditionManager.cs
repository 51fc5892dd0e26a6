namespace Peltafen.Compliance.Editions
{
    /// <summary>
    /// The edition manager that services take; none of them calls a member of it yet.
    /// </summary>
    public class EditionManager
    {
    }
}
