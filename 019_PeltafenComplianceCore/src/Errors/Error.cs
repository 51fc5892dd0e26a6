using System.Collections.Generic;

namespace Peltafen.Compliance.Errors
{
    /// <summary>
    /// An error as the API returns it: a code, the target it concerns, a message and nested
    /// details (one entry per inner cause).
    /// </summary>
    public class Error
    {
        public string Code { get; set; }

        public string Target { get; set; }

        public string Message { get; set; }

        public ErrorCollection Details { get; set; } = new ErrorCollection();
    }

    /// <summary>
    /// The details of an <see cref="Error"/>.
    /// </summary>
    public class ErrorCollection : List<Error>
    {
    }
}
