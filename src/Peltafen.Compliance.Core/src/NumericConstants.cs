namespace Peltafen.Compliance
{
    /// <summary>
    /// Numbers used as arguments (command timeouts, counts) by name.
    /// </summary>
    public static class NumericConstants
    {
        public const int ZeroInt32 = 0;

        public const int OneInt32 = 1;

        public const int TwoInt32 = 2;

        public const long ZeroInt64 = 0L;
    }
}
