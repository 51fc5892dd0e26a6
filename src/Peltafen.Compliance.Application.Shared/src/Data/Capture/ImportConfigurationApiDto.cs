/*
 * Entity DTO with a long Id that describes an API import configuration, its repository and its
 * validity.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Data.Capture
{
    public class ImportConfigurationApiDto : EntityDto<long>
    {
        private string _repositoryDisplayName;

        public string Name { get; set; }

        public string RepositoryName
        {
            get;
            set;
        }

        public string RepositoryDisplayName
        {
            get
            {
                // Falls back to RepositoryName when the stored display name is null, empty or
                // whitespace, and caches that value. For example, with no display name set and
                // RepositoryName 'Loans', a read returns 'Loans'. After caching, later changes to
                // RepositoryName are not reflected.
                if(string.IsNullOrWhiteSpace(_repositoryDisplayName))
                {
                    _repositoryDisplayName = RepositoryName;
                }
                return _repositoryDisplayName;
            }
            set
            {
                _repositoryDisplayName = value;
            }
        }

        public ApiImportConfiguration ImportConfiguration { get; set; }

        public bool IsValid { get; set; }

        public string InvalidationReason { get; set; }
    }
}
