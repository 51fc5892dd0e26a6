/*
 * Exceptions for input-file problems: one records the line it refers to, the other groups many of
 * them.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.Data.Capture
{
    public class InputFileException : PeltafenComplianceException
    {
        public InputFileException(long line, string msg) : base(msg)
        {
            Line = line;
        }

        public long Line { get; }
    }

    public class TooManyValidationErrorsException : PeltafenComplianceException
    {
        public TooManyValidationErrorsException(string msg, List<InputFileException> errors = null) : base(msg)
        {
            // Errors is never null after construction, because a null argument becomes an empty
            // list.
            this.Errors = errors ?? new List<InputFileException>();
        }

        public List<InputFileException> Errors { get; set; }
    }

}
