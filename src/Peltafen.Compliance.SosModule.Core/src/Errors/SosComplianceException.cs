using System;
using Peltafen.Compliance.Errors;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// An error of the Sos module (a data set column or configuration it does not handle).
    /// </summary>
    public class SosComplianceException : PeltafenComplianceException
    {
        public SosComplianceException(string message)
            : base(message)
        {
        }

        public SosComplianceException(string message, Exception innerException)
            : base(message, null, innerException)
        {
        }
    }
}
