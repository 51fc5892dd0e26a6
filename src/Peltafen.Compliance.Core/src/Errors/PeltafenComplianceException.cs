using System;

namespace Peltafen.Compliance.Errors
{
    /// <summary>
    /// Base of the program's own exceptions; the optional context names the method or component
    /// that raised it and becomes the exception's Source.
    /// </summary>
    public class PeltafenComplianceException : Exception
    {
        public PeltafenComplianceException(string message)
            : base(message)
        {
        }

        public PeltafenComplianceException(string message, string context)
            : base(message)
        {
            if (context != null)
            {
                Source = context;
            }
        }

        public PeltafenComplianceException(string message, string context, Exception innerException)
            : base(message, innerException)
        {
            if (context != null)
            {
                Source = context;
            }
        }
    }

    /// <summary>
    /// A rule of the input was broken; <see cref="Errors"/> holds the single problems when several
    /// were collected.
    /// </summary>
    public class ValidationException : PeltafenComplianceException
    {
        public ValidationException(string message)
            : base(message)
        {
        }

        public ValidationException(string message, string context)
            : base(message, context)
        {
        }

        public System.Collections.Generic.List<ValidationException> Errors { get; } = new System.Collections.Generic.List<ValidationException>();

        /// <summary>
        /// The message followed by the collected problems, one a line: what the workflow services
        /// show the user.
        /// </summary>
        public override string ToString()
        {
            return Errors.Count == 0
                ? Message
                : Message + System.Environment.NewLine + string.Join(System.Environment.NewLine, Errors.ConvertAll(x => x.ToString()));
        }
    }

    /// <summary>
    /// A setting or configuration the process needs is missing or invalid.
    /// </summary>
    public class ConfigurationException : PeltafenComplianceException
    {
        public ConfigurationException(string message)
            : base(message)
        {
        }

        public ConfigurationException(string message, string context)
            : base(message, context)
        {
        }
    }

    /// <summary>
    /// A failure that carries the HTTP status code and the <see cref="Error"/> to answer with. It
    /// is no <see cref="PeltafenComplianceException"/>: the capture API catches the two apart, the
    /// program's own exception first.
    /// </summary>
    public class StatusCodeException : Exception
    {
        public StatusCodeException(Error error, int statusCode, string source = null)
            : base(error?.Message)
        {
            if (source != null)
            {
                Source = source;
            }
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }

        public int StatusCode { get; }
    }

    /// <summary>
    /// The request is invalid (HTTP 400).
    /// </summary>
    public class BadRequestException : StatusCodeException
    {
        public BadRequestException(Error error, string source = null)
            : base(error, 400, source)
        {
        }
    }
}
