namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// A named argument passed to a background job.
    /// </summary>
    public class JobArg
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
