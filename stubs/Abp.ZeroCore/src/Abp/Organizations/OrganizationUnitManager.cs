// Stand-in for the Abp.ZeroCore package (not served here): creating, moving and deleting organization units, keeping their codes.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Repositories;
using Abp.Domain.Services;

namespace Abp.Organizations
{
    public class OrganizationUnitManager : DomainService
    {
        protected IRepository<OrganizationUnit, long> OrganizationUnitRepository { get; }

        public OrganizationUnitManager(IRepository<OrganizationUnit, long> organizationUnitRepository)
        {
            OrganizationUnitRepository = organizationUnitRepository;
        }

        /// <summary>Adds the unit as the last child of its parent and saves, so it has its id.</summary>
        public virtual async Task CreateAsync(OrganizationUnit organizationUnit)
        {
            organizationUnit.Code = await GetNextChildCodeAsync(organizationUnit.ParentId);
            await OrganizationUnitRepository.InsertAsync(organizationUnit);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        public virtual async Task UpdateAsync(OrganizationUnit organizationUnit)
        {
            await OrganizationUnitRepository.UpdateAsync(organizationUnit);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        public virtual async Task<string> GetNextChildCodeAsync(long? parentId)
        {
            var lastChild = (await FindChildrenAsync(parentId, false)).OrderBy(c => c.Code).LastOrDefault();
            if (lastChild == null)
            {
                var parentCode = parentId != null ? await GetCodeAsync(parentId.Value) : null;
                return OrganizationUnit.AppendCode(parentCode, OrganizationUnit.CreateCode(1));
            }

            return OrganizationUnit.CalculateNextCode(lastChild.Code);
        }

        public virtual async Task<string> GetCodeAsync(long id)
        {
            return (await OrganizationUnitRepository.GetAsync(id)).Code;
        }

        /// <summary>Deletes the unit and all units under it.</summary>
        public virtual async Task DeleteAsync(long id)
        {
            foreach (var child in await FindChildrenAsync(id, true))
            {
                await OrganizationUnitRepository.DeleteAsync(child);
            }

            await OrganizationUnitRepository.DeleteAsync(id);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>Puts the unit (with the units under it) last under the new parent, rewriting their codes.</summary>
        public virtual async Task MoveAsync(long id, long? parentId)
        {
            var organizationUnit = await OrganizationUnitRepository.GetAsync(id);
            if (organizationUnit.ParentId == parentId)
            {
                return;
            }

            var children = await FindChildrenAsync(id, true);
            var oldCode = organizationUnit.Code;

            organizationUnit.Code = await GetNextChildCodeAsync(parentId);
            organizationUnit.ParentId = parentId;

            foreach (var child in children)
            {
                child.Code = OrganizationUnit.AppendCode(organizationUnit.Code, OrganizationUnit.GetRelativeCode(child.Code, oldCode));
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <param name="recursive">All units under the parent rather than its direct children; with a null parent, all units.</param>
        public virtual async Task<List<OrganizationUnit>> FindChildrenAsync(long? parentId, bool recursive = false)
        {
            if (!recursive)
            {
                return await OrganizationUnitRepository.GetAllListAsync(ou => ou.ParentId == parentId);
            }

            if (!parentId.HasValue)
            {
                return await OrganizationUnitRepository.GetAllListAsync();
            }

            var code = await GetCodeAsync(parentId.Value);
            return await OrganizationUnitRepository.GetAllListAsync(ou => ou.Code.StartsWith(code + ".") && ou.Id != parentId.Value);
        }
    }
}
