namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// The priorities of a job as the inbox counts them: Value is the number stored in the job's
    /// Priority column (a JobPriority).
    /// </summary>
    public sealed class Priority
    {
        public static readonly Priority Low = new Priority(-1);
        public static readonly Priority Normal = new Priority(0);
        public static readonly Priority High = new Priority(1);
        public static readonly Priority VeryHigh = new Priority(2);

        private Priority(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }
}
