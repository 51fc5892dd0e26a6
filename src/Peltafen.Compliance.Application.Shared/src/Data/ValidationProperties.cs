/*
 * Holds a mandatory flag and optional decimal bounds. The copy constructor copies all three from a
 * non-null source.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Data
{
    public sealed class ValidationProperties
    {
        public ValidationProperties()
        {
        }

        public ValidationProperties(ValidationProperties source)
        {
            // A null source throws ArgumentNullException instead of yielding default values.
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            Mandatory = source.Mandatory;
            MinValue = source.MinValue;
            MaxValue = source.MaxValue;
        }

        public bool Mandatory { get; set; }

        public decimal? MinValue { get; set; }

        public decimal? MaxValue { get; set; }
    }
}
