/*
 * Repository lookup filter, normalized through ABP's IShouldNormalize hook.
 */
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Data.Capture
{
    public class GetRepositoriesInput : IShouldNormalize
    {
        public string RepositoryName {get; set;}

        public string[] CategoryFilter { get; set; }

        public void Normalize()
        {
            RepositoryName = RepositoryName.IsPresent() ? RepositoryName.Trim() : null;
            // A missing CategoryFilter becomes an empty array, so consumers can enumerate it
            // without a null check.
            CategoryFilter = CategoryFilter ?? System.Array.Empty<string>();
        }
    }
}
