// Stand-in for the Abp.ZeroCore package (not served here): the edition manager.
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;

namespace Abp.Application.Editions
{
    public class AbpEditionManager
    {
        protected IRepository<Edition> EditionRepository { get; }

        protected IUnitOfWorkManager UnitOfWorkManager { get; }

        public AbpEditionManager(IRepository<Edition> editionRepository, IUnitOfWorkManager unitOfWorkManager)
        {
            EditionRepository = editionRepository;
            UnitOfWorkManager = unitOfWorkManager;
        }

        public virtual IQueryable<Edition> Editions => EditionRepository.GetAll();

        public virtual Task<Edition> FindByIdAsync(int id)
        {
            return EditionRepository.FirstOrDefaultAsync(id);
        }

        public virtual async Task CreateAsync(Edition edition)
        {
            await EditionRepository.InsertAsync(edition);
            await UnitOfWorkManager.Current.SaveChangesAsync();
        }
    }
}
