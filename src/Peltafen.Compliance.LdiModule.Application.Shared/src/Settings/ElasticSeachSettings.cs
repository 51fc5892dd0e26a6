/*
 * Endpoint settings extended with a required index name; Normalize runs the base endpoint
 * normalization first, then trims IndexName, leaving null as null.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Settings
{
    public class ElasticSeachSettings : ExternalServiceEndpoint, IShouldNormalize
    {
        [Required]
        public string IndexName { get; set; }

        public override void Normalize()
        {
            base.Normalize();
            IndexName = IndexName?.Trim();
        }
    }
}
