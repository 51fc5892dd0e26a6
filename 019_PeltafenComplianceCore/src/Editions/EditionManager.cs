using Abp.Application.Editions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Peltafen.Compliance.Editions
{
    public class EditionManager : AbpEditionManager
    {
        public EditionManager(IRepository<Edition> editionRepository, IUnitOfWorkManager unitOfWorkManager)
            : base(editionRepository, unitOfWorkManager)
        {
        }
    }
}
