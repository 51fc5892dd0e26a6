/*
 * Tree query by parent id, with an optional text filter and a switch to include deleted items.
 * Normalize trims the filter or nulls it.
 */
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoGetTreeInput : IShouldNormalize
    {
        public string ParentId { get; set; }
        public string Filter { get; set; }
        public bool ShowDeletedItems { get; set; }

        public void Normalize()
        {
            Filter = Filter.IsPresent() ? Filter.Trim() : null;
        }
    }
}
