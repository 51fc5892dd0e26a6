/*
 * Holds the string error codes shared by the data-capture module. Each constant's value matches
 * its own name, so a code reads the same in logs as it does in code.
 */
namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Defines constants of this module.
    /// </summary>
    public static class DataCaptureConsts
    {
        /// <summary>
        /// Nested so callers write DataCaptureConsts.ErrorCodes.X. Being const, these values are
        /// compiled into the calling assemblies.
        /// </summary>
        public static class ErrorCodes
        {
            public const string BadRequest = "BadRequest";

            public const string ConfigurationInvalidated = "ConfigurationInvalidated";

            public const string ConfigurationInvalidatedReason = "ConfigurationInvalidatedReason";

            public const string InvalidJsonDocument = "InvalidJsonDocument";

            public const string RepositoryNotFound = "RepositoryNotFound";

            public const string SaveChangesFailed = "SaveChangesFailed";

            public const string ValidationException = "ValidationException";
        }
    }
}
