/*
 * Application service contract for a legal person's corporate structure. One call creates or
 * updates a structure, and others delete it, load it for editing, list it by personaJuridicaId and
 * report a related person's membership. FindPersonByIdentification looks up a person by
 * identification and returns a result type specific to the structure editor.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.People.Structures;

namespace Peltafen.Compliance.People
{
    public interface ICorporateStructureApplicationService : IApplicationService
    {
        Task CreateOrUpdateCorporateStructure(CorporateStructureEditInput input);
        Task DeleteCorporateStructure(EntityDto<long> input);
        Task<CorporateSructureEditorFindPersonResult> FindPersonByIdentification(FindPersonInput input);
        Task<CorporateStructureEditDto> GetCorporateStructureForEdit(EntityDto<long> input);
        Task<CorporateStructureDto[]> GetCorporateStructureForList(long personaJuridicaId);
        Task<CorporateStructureMembershipDto> GetRelatedPersonMembership(long relatedPersonId);
    }
}
