/*
 * Accepts a nullable Id and an Identificador capped at 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.ChoModule.Reporting
{
    public class CheckOneReportBuildInput
    {
        public long? Id { get; set; }

        [MaxLength(50)]
        public string Identificador { get; set; }

    }
}
