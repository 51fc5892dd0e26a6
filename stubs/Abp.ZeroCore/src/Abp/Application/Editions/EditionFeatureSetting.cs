// Stand-in for the Abp.ZeroCore package (not served here): a feature value set for one edition.
using Abp.Application.Features;

namespace Abp.Application.Editions
{
    public class EditionFeatureSetting : FeatureSetting
    {
        public virtual int EditionId { get; set; }
    }
}
