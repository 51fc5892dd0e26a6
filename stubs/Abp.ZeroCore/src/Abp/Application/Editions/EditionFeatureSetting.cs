// Stand-in for the Abp.ZeroCore package (not served here): a feature value set for one edition.
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Application.Features;

namespace Abp.Application.Editions
{
    public class EditionFeatureSetting : FeatureSetting
    {
        public virtual int EditionId { get; set; }

        [ForeignKey(nameof(EditionId))]
        public virtual Edition Edition { get; set; }

        public EditionFeatureSetting()
        {
        }

        public EditionFeatureSetting(int editionId, string name, string value)
            : base(name, value)
        {
            EditionId = editionId;
        }
    }
}
