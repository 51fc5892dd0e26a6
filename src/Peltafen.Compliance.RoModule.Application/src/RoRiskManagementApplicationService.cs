/*
 * Exposes tenant-side operations over a tree of risk-map nodes, together with read access to node
 * evaluations and their history. The tree has top-level maps whose ParentId is "__root__",
 * business-unit nodes below them and risk-category nodes, each linked to descriptive
 * typifications. Every endpoint takes the current unit of work's ComplianceDbContext, resolves the
 * tenant with GetCurrentTenantOrCrash and rejects rows whose TenantId differs. Many reads turn off
 * the soft-delete filter, so deleted nodes stay visible and RecoverRiskMapNode can restore them.
 * Paths and trees are built by following ParentId links one query at a time, and evaluation chains
 * by following PrevEvaluationId, while RoProcessService creates and registers evaluations.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Abp.Application.Services;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.Organizations;
using Abp.UI;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Only available on the tenant side; the endpoints below that change data also require the
    /// RiskMap manager permission.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Ro.Tenant", "Ro.Tenant.RiskMap")]
    public class RoRiskManagementApplicationService : RoApplicationServiceBase, IRoRiskManagementApplicationService
    {
        /// <summary>
        /// Receives evaluation creation and registration, which this class only forwards with the
        /// tenant and user ids.
        /// </summary>
        private readonly RoProcessService _roProcessService;
        /// <summary>
        /// Used where repository behaviour is wanted: soft-deleting a node in DeleteRiskMapNode and
        /// saving a recovered one in RecoverRiskMapNode.
        /// </summary>
        private readonly IRepository<RoRiskMap, string> _roRiskMapRepository;
        /// <summary>
        /// Used to remove typification rows that are no longer part of a node's selection.
        /// </summary>
        private readonly IRepository<RoRiskMapNodeTypification, long> _roRiskMapNodeTypificationRepository;

        public RoRiskManagementApplicationService(
            RoProcessService roProcessService,
            IRepository<RoRiskMap, string> roRiskMapRepository,
            IRepository<RoRiskMapNodeTypification, long> roRiskMapNodeTypificationRepository)
        {
            _roProcessService = roProcessService; 
            _roRiskMapRepository = roRiskMapRepository;
            _roRiskMapNodeTypificationRepository = roRiskMapNodeTypificationRepository;
        }

        /// <summary>
        /// Reads a string from the "Globals" localization source instead of the default source that
        /// L uses; here it supplies the date format for chart labels.
        /// </summary>
        private String LGlobal(String name)
        {
            return LocalizationManager.GetString("Globals", name);
        }

        /// <summary>
        /// Creates a child node when input.Id is absent and updates the stored node otherwise. Both
        /// branches save, then reload the node untracked with its responsible OU and its
        /// typifications, so the returned DTO has the same shape as the entries from GetBranch.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task<RoRiskMapDto> CreateOrUpdateRiskMapNode(RoRiskMapEditInput input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            // With the soft-delete filter off, the name check and the lookups below also see
            // deleted rows, so a deleted sibling still blocks its name.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Runs before either branch, so a duplicate name fails before anything is tracked
                // or saved.
                await ValidateUniqueName(tenantId, cntx, input);

                if (input.Id.IsPresent())
                {
                    //  0.1.11.17 business unit and categories, given that we are updating a node, we need to update the business units and categories
                    //  remove the business units and categories that are not in the input, and add the new ones. 
                    //  Then save the changes to the database.
                    var node = await cntx.RoRiskMap.FirstOrDefaultAsync(x => x.Id == input.Id);
                    // Only name, notes, workflow and, for business units, the responsible OU are
                    // copied from the input; the stored Kind and ParentId stay as they are.
                    if (node == null || node.TenantId != tenantId)
                        throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

                    node.Name = input.Name;
                    node.Notes = input.Notes;
                    // A workflow id for which IsPresent is false is stored as null rather than as
                    // an empty value.
                    node.WorkflowDefinitionId = (input.WorkflowDefinitionId.IsPresent()) ? input.WorkflowDefinitionId : null;
                    if (node.Kind == RoRiskMapNodeKind.BusinessUnit)
                    {
                        node.ResponsibleOUId = input.ResponsibleOUId;
                    }

                    // Update marks the whole entity as modified, so every column of the node is
                    // written at save, not only the ones changed above.
                    cntx.RoRiskMap.Update(node);
                    // Null lists are treated as empty, which makes the sync below remove every
                    // stored typification of that kind.
                    if (input.BusinessUnits == null)
                        input.BusinessUnits = Array.Empty<DescriptiveDto>();
                    if (input.Categories == null)
                        input.Categories = Array.Empty<DescriptiveDto>();
                    if (node.Kind == RoRiskMapNodeKind.BusinessUnit)
                    {
                        // Syncs by difference. With stored {A, B} and input {B, C}, A is deleted,
                        // C is added and B is left untouched. desiredIds is a lazy sequence over
                        // the input and is enumerated again for each stored row.
                        var desiredIds = input.BusinessUnits.Select(bu => bu.Id);
                        // Read with the soft-delete filter off, so rows soft-deleted earlier are
                        // included. An input id that matches one of them counts as already stored
                        // and is not added again.
                        var whStoredEntities = await cntx.RoRiskMapNodeTypification.Where(x => x.TenantId == tenantId && x.RiskNodeId == node.Id && x.Kind == "RiesgoOperativo.BusinessUnit").ToListAsync();
                        foreach (var existing in whStoredEntities)
                        {
                            if (!desiredIds.Contains(existing.DescriptionId))
                            {
                                try
                                {
                                    // Tries a physical delete first.
                                    await _roRiskMapNodeTypificationRepository.HardDeleteAsync(existing);
                                }
                                catch (DbUpdateException e)
                                {
                                    // When IsConstraintException classifies the failure as a
                                    // constraint violation, the row is soft-deleted instead; any
                                    // other database error propagates to the caller.
                                    if (e.IsConstraintException())
                                    {
                                        await _roRiskMapNodeTypificationRepository.DeleteAsync(existing);
                                    }
                                    else
                                        throw;
                                }
                            }
                        }

                        // Adds a row for each input id that has no stored match. An id listed
                        // twice in the input produces two rows.
                        foreach (var bu in input.BusinessUnits)
                        {
                            if (!whStoredEntities.Any(x => x.DescriptionId == bu.Id))
                            {
                                cntx.RoRiskMapNodeTypification.Add(new RoRiskMapNodeTypification()
                                {
                                    TenantId = tenantId,
                                    RiskNodeId = node.Id,
                                    DescriptionId = bu.Id,
                                    Kind = "RiesgoOperativo.BusinessUnit"
                                });
                            }
                        }
                    }

                    // Same difference sync as for business units, applied to typifications of kind
                    // "RiesgoOperativo.RiskCategory". The node's Kind selects which of the two
                    // syncs runs, so the other list in the input is ignored.
                    if (node.Kind == RoRiskMapNodeKind.RiskCategory)
                    {
                        var desiredIds = input.Categories.Select(bu => bu.Id);
                        var whStoredEntities = await cntx.RoRiskMapNodeTypification.Where(x => x.TenantId == tenantId && x.RiskNodeId == node.Id && x.Kind == "RiesgoOperativo.RiskCategory").ToListAsync();
                        foreach (var existing in whStoredEntities)
                        {
                            if (!desiredIds.Contains(existing.DescriptionId))
                            {
                                try
                                {
                                    await _roRiskMapNodeTypificationRepository.HardDeleteAsync(existing);
                                }
                                catch (DbUpdateException e)
                                {
                                    if (e.IsConstraintException())
                                    {
                                        await _roRiskMapNodeTypificationRepository.DeleteAsync(existing);
                                    }
                                    else
                                        throw;
                                }
                            }
                        }

                        foreach (var cat in input.Categories)
                        {
                            if (!whStoredEntities.Any(x => x.DescriptionId == cat.Id))
                            {
                                cntx.RoRiskMapNodeTypification.Add(new RoRiskMapNodeTypification()
                                {
                                    TenantId = tenantId,
                                    RiskNodeId = node.Id,
                                    DescriptionId = cat.Id,
                                    Kind = "RiesgoOperativo.RiskCategory"
                                });
                            }
                        }
                    }

                  
                    // The node changes and the added typifications are written in this save.
                    await CurrentUnitOfWork.SaveChangesAsync();
                    // Reloaded untracked with its includes so that the mapped DTO carries the OU
                    // and each typification's description.
                    return ObjectMapper.Map<RoRiskMapDto>(
                        await cntx.RoRiskMap
                            .AsNoTracking()
                            .Include(x => x.ResponsibleOU)
                            .Include(x => x.Typifications).ThenInclude(x => x.Description)
                            .FirstOrDefaultAsync(x => x.Id == node.Id));
                }
                else
                {
                    //  Check that the parent exists, then create the new node.
                    var parent = await cntx.RoRiskMap.FirstOrDefaultAsync(x => x.Id == input.ParentId);
                    // Because the soft-delete filter is off, a soft-deleted parent is still
                    // accepted as a parent.
                    if (parent == null || parent.TenantId != tenantId)
                        throw new UserFriendlyException(L("RoRiskMap.Val.ParentNodeNotFound"));

                    // Ids take the form "<guid>@<tenantId>". RootId points at the top-level map: a
                    // map has RootId null, so its direct child gets the map's Id, and deeper nodes
                    // copy their parent's RootId. For example, under map M, child BU gets RootId
                    // M, and BU's child also gets M.
                    var node = new RoRiskMap()
                    {
                        Id = $"{Guid.NewGuid()}@{tenantId}",
                        TenantId = tenantId,
                        ParentId = parent.Id,
                        RootId = parent.RootId ?? parent.Id,
                        Kind = input.Kind,
                        State = RoRiskMapNodeState.Created,
                        EvaluationState = RoRiskEvaluationState.NoEvaluado,
                        Name = input.Name,
                        Notes = input.Notes,
                        WorkflowDefinitionId = (input.WorkflowDefinitionId.IsPresent()) ? input.WorkflowDefinitionId : null
                    };
                    // The responsible OU is kept only on business-unit nodes.
                    if (node.Kind == RoRiskMapNodeKind.BusinessUnit)
                    {
                        node.ResponsibleOUId = input.ResponsibleOUId;
                    }

                    cntx.RoRiskMap.Add(node);
                    // Unlike the update branch, nothing has to be compared: every listed id
                    // becomes a typification row. A null or empty list adds none.
                    if (node.Kind == RoRiskMapNodeKind.BusinessUnit && input.BusinessUnits != null && input.BusinessUnits.Length > 0)
                    {
                        for (int i = 0; i < input.BusinessUnits.Length; i++)
                        {
                            cntx.RoRiskMapNodeTypification.Add(new RoRiskMapNodeTypification()
                            {
                                TenantId = tenantId,
                                RiskNodeId = node.Id,
                                DescriptionId = input.BusinessUnits[i].Id,
                                Kind = "RiesgoOperativo.BusinessUnit"
                            });
                        }
                    }

                    if (node.Kind == RoRiskMapNodeKind.RiskCategory && input.Categories != null && input.Categories.Length > 0)
                    {
                        for (int i = 0; i < input.Categories.Length; i++)
                        {
                            cntx.RoRiskMapNodeTypification.Add(new RoRiskMapNodeTypification()
                            {
                                TenantId = tenantId,
                                RiskNodeId = node.Id,
                                DescriptionId = input.Categories[i].Id,
                                Kind = "RiesgoOperativo.RiskCategory"
                            });
                        }
                    }
                    // The node and its typifications are inserted together in this save.
                    await CurrentUnitOfWork.SaveChangesAsync();
                    return ObjectMapper.Map<RoRiskMapDto>(await cntx
                        .RoRiskMap
                        .AsNoTracking()
                        .Include(x => x.ResponsibleOU)
                        .Include(x => x.Typifications).ThenInclude(x => x.Description)
                        .FirstOrDefaultAsync(x => x.Id == node.Id));
                }
            }
        }

        /// <summary>
        /// Names must be unique among nodes of the tenant that share input.ParentId; on update, the
        /// node's own row is left out of the check. The parent is taken from the input as sent, not
        /// from the stored row. Callers run it with the soft-delete filter off, so deleted siblings
        /// count as well.
        /// </summary>
        private async System.Threading.Tasks.Task ValidateUniqueName(int tenantId, ComplianceDbContext cntx, RoRiskMapEditInput input)
        {
            if (input.Id.IsPresent())
            {
                //  It is an update, check the uniqueness of the name among the other siblings
                if (await cntx.RoRiskMap.AnyAsync(x => x.Id != input.Id && x.Name == input.Name && x.ParentId == input.ParentId && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("RoRiskMap.Val.DuplicatedNode"));
            }
            else
            {
                //  It is an insert, check the uniqueness of the name among the siblings
                if (await cntx.RoRiskMap.AnyAsync(x => x.Name == input.Name && x.ParentId == input.ParentId && x.TenantId == tenantId))
                    throw new UserFriendlyException(L("RoRiskMap.Val.DuplicatedNode"));
            }
        }

        /// <summary>
        /// Creates a top-level map with ParentId "__root__", RootId null and Kind BusinessUnit. A
        /// blank name is rejected.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task<RoRiskMapDto> CreateRiskMap(RoCreateRiskMapInput input)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                if (string.IsNullOrWhiteSpace(input.Name))
                    throw new UserFriendlyException(L("RoRiskMap.Name.MandatoryMessage"));
                // Map names are unique per tenant only among top-level entries, deleted ones
                // included, because the filter is off; the same name may be reused deeper in the
                // tree.
                if (await cntx.RoRiskMap.AnyAsync(x => x.TenantId == tenantId && x.ParentId == "__root__" && x.Name == input.Name))
                    throw new UserFriendlyException(L("RoRiskMap.Val.DuplicatedMap"));

                var map = new RoRiskMap()
                {
                    Id = $"{Guid.NewGuid()}@{tenantId}",
                    TenantId = tenantId,
                    ParentId = "__root__",
                    RootId = null,
                    Kind = RoRiskMapNodeKind.BusinessUnit,
                    State = RoRiskMapNodeState.Created,
                    EvaluationState = RoRiskEvaluationState.NoEvaluado,
                    Name = input.Name
                };
                cntx.RoRiskMap.Add(map);
                await CurrentUnitOfWork.SaveChangesAsync();
                // The new entity is mapped without a reload, so navigation data such as
                // ResponsibleOU and typifications is empty in the result.
                return ObjectMapper.Map<RoRiskMapDto>(map);
            }
        }

        //  0.1 delete risk map node.
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task DeleteRiskMapNode(EntityDto<string> input)
        {
            // The soft-delete filter stays on here, so a node that is already deleted is reported
            // as not found. Only the given node is marked; this method does nothing to its
            // children.
            var tenantId = GetCurrentTenantOrCrash();
            var node = await _roRiskMapRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (node == null || node.TenantId != tenantId)
                throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

            await _roRiskMapRepository.DeleteAsync(node);  //  SoftDelete

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the direct children of parentId, ordered by name, with OU and typifications
        /// loaded; a blank parentId lists the tenant's top-level maps.
        /// </summary>
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetBranch(string parentId)
        {
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            // With the filter off, deleted children are returned alongside live ones, and callers
            // can tell them apart only by IsDeleted.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                if (string.IsNullOrWhiteSpace(parentId)) 
                {
                    parentId = "__root__";
                }

                var q = cntx.RoRiskMap
                    .AsNoTracking()
                    .Include(x => x.ResponsibleOU)
                    .Include(x => x.Typifications)
                    .ThenInclude(x => x.Description)
                    .Where(x => x.ParentId == parentId && x.TenantId == tenantId)
                    .OrderBy(x => x.Name);

                return ObjectMapper.Map<RoRiskMapDto[]>(await q.ToArrayAsync());
            }
        }

        //  1.1 Returns controls that are associated with the risk node.
        [HttpGet]
        public async Task<RoControlDto[]> GetControlesAsociadosAlRiesgo(string riskId)
        {
            // Only risk-category nodes of this tenant have controls. Any other node kind, a
            // missing node or one from another tenant returns an empty array instead of an error.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == riskId);

            if (node == null || node.TenantId != tenantId || node.Kind != RoRiskMapNodeKind.RiskCategory)
            {
                //  We just return an empty array on error.
                return Array.Empty<RoControlDto>();
            }

            // Kept as a query rather than loaded, so it is embedded in the control query below as
            // a subquery.
            var ctrlIdsQuery = cntx.RoRelationControlRisk
                .AsNoTracking()
                .Where(x => x.RiskId == riskId)
                .Select(x => x.ControlId);
            // Deleted controls are excluded through an explicit IsDeleted check.
            var controls = ObjectMapper.Map<RoControlDto[]>(await cntx.RoControl
                .AsNoTracking()
                .Where(x => ctrlIdsQuery.Contains(x.Id) && !x.IsDeleted)
                .OrderBy(x => x.Name)
                .ToArrayAsync());

            foreach (var control in controls)
            {
                // Runs one query per control; each control gets its ten most recent executions,
                // newest first, with creator, executor and comment loaded.
                var lastExecutions = await cntx.RoControlEjecucion.AsNoTracking()
                    .Include(x => x.CreatedByUser)
                    .Include(p => p.EjecutorUser)
                    .Include(p => p.ComentarioEjecucion)
                    .Where(x => x.ControlId == control.Id)
                    .OrderByDescending(x => x.CreatedOnUtc)
                    .Take(10)
                    .ToArrayAsync();

                // Replaces the mapped list, so a control with no executions gets an empty array.
                control.LastExecutions = ObjectMapper.Map<RoControlEjecucionDto[]>(lastExecutions);
            }

            return controls;
        }

        //  0.2.9 Returns a node with all its data; we assume the output will be pretty much the same as we get from GetBranch.
        [HttpGet]
        public async Task<RoRiskMapDto> GetRiskMapNode(EntityDto<string> input)
        {
            // Runs with the soft-delete filter off, so a deleted node is still returned. A tenant
            // mismatch and a missing id both throw NodeNotFound.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .Include(x => x.ResponsibleOU)
                    .Include(x => x.Typifications)
                    .ThenInclude(x => x.Description)
                    .FirstOrDefaultAsync(x => x.Id == input.Id);

                //  We assume that for the record to show, the filter result would include it as well.
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

                return ObjectMapper.Map<RoRiskMapDto>(node);

            }
        }

        //  0.2.9 Same as GetRiskMapNode but adds useful data such as lists of descriptives.
        [HttpPost]
        public async Task<RoRiskMapNodeEditDto> GetRiskMapNodeEditData(RoRiskMapNodeEditInput input)
        {
            // The node stays null when input.Id is absent, which is the create case; the parent
            // stays null when the node sits directly under "__root__".
            RoRiskMapDto dto = null;
            RoRiskMap parent = null;
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            // A top-level map has no parent row to load, so the path further down stays empty.
            if ("__root__".Equals(input.ParentId))
            {
                // this is Ok, for the root node
            }
            else
            {
                var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.ParentId);
                //  We assume that for the record to show, the filter result would include it as well.
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.ParentNodeNotFound"));
                parent = node; //  This is required later to fetch the path.
            }

            // The soft-delete filter is on here, so a deleted node is reported as not found.
            if (input.Id.IsPresent())
            {
                var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .Include(x => x.ResponsibleOU)
                    .Include(x => x.Typifications).ThenInclude(x => x.Description)
                    .FirstOrDefaultAsync(x => x.Id == input.Id);

                //  We assume that for the record to show, the filter result would include it as well.
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));
                
                dto = ObjectMapper.Map<RoRiskMapDto>(node);
            }


            // Editor option lists. Business units and categories come from Descriptives split by
            // PartitionKey, using the same keys stored as typification Kind; deleted entries are
            // excluded and the rest are sorted by description.
            var businessUnits = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.PartitionKey == "RiesgoOperativo.BusinessUnit" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();
            var categories = await cntx.Descriptives.AsNoTracking()
                .Where(x => x.PartitionKey == "RiesgoOperativo.RiskCategory" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            // All organization units of the tenant, in no particular order.
            var organizationUnits = await cntx.OrganizationUnits.AsNoTracking()
                .Where(x => x.TenantId == tenantId)
                .ToArrayAsync();

            // Only approved workflow definitions are offered.
            var workflows = await cntx.WorkflowDefinitions.AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.State == DefinitionState.Approved)
                .OrderBy(x => x.Name)
                .ToArrayAsync();

            // The path is built from the parent, so it ends at the parent rather than at the node
            // being edited.
            var risk = new RoRiskMapNodeEditDto()
            {
                Node = dto,
                Path = (parent != null) ? await GetRiskMapPathForNodeAsync(cntx, parent) : Array.Empty<RoRiskMapDto>(),
                Categories = ObjectMapper.Map<DescriptiveDto[]>(categories),
                BusinessUnits = ObjectMapper.Map<DescriptiveDto[]>(businessUnits),
                OrganizationUnits = ObjectMapper.Map<OrganizationUnitDto[]>(organizationUnits),
                Workflows = ObjectMapper.Map<WorkflowDefinitionDto[]>(workflows)
            };
            return risk;
        }

        //  0.2.13 It loads 10 records, max. Well, it should, given current implementation, but it is not hard to
        //  turn this into a lazy load chart which can keep chewing on the entire history, only as it gets needed
        //  in the future. That would be only necessary for massive data, otherwise it is OK to load it at once.
        [HttpGet]
        public async Task<ChartDataWithSeries[]> GetRiskMapNodeEvolution(EntityDto<string> input)
        {
            // Builds two chart series, inherent and residual risk, from the node's current
            // evaluation and up to nine earlier ones reached through PrevEvaluationId.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            var node = await cntx.RoRiskMap
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id);

            //  We assume that for the record to show, the filter result would include it as well.

            if (node == null || node.TenantId != tenantId)
                throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

            // A node without a current evaluation gets two empty series whose names carry the "not
            // evaluated" caption.
            if (node.RiskEvaluationId.IsPresent())
            {
                var eval = await cntx.RoRiskMapEvaluation
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == node.RiskEvaluationId);
                // evals is ordered newest first: the current evaluation, then each of its
                // predecessors.
                var evals = new List<RoRiskMapEvaluation>(10) { eval };

                // Nine more steps cap the history at ten entries. The walk ends early when a link
                // is blank or points at a missing row.
                for (int i = 0; i < 9; i++)
                {
                    if (!eval.PrevEvaluationId.IsPresent())
                    {
                        break;
                    }

                    eval = await cntx.RoRiskMapEvaluation
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == eval.PrevEvaluationId);

                    if (eval == null)
                    {
                        break; //  We are done here, and nothing was found.
                    }
                    evals.Add(eval);
                }


                //  0.2.13 We're just hardcoding series for now, which is what we want/need so far.
                //  The naming of the series is merely for descriptive purposes.
                var output = new[]
                {
                    new ChartDataWithSeries()
                    {
                        // The series names are localized captions only; the position in the array,
                        // 0 for inherent and 1 for residual, is what the loop below fills.
                        Name = L("RoRiskMap.RiesgoInherente.Caption"),
                    },
                    new ChartDataWithSeries()
                    {
                        Name = L("RoRiskMap.RiesgoResidual.Caption"),
                    }
                };
                // Both series get one point per evaluation, in the same order.
                output[0].Series = new ChartData[evals.Count];
                output[1].Series = new ChartData[evals.Count];
                // Fills points oldest first by reading evals backwards: with [E3, E2, E1], ix 0
                // gets E1 and ix 2 gets E3. Each point is labelled with the creation time in the
                // "Fmt.DateTime" global format and carries the evaluation id in Extra.
                for (int ii = evals.Count - 1, ix = 0; ii >= 0; ii--, ix++)
                {
                    // first serie (inherente) chart data 
                    output[0].Series[ix] = new ChartData()
                    {
                        Name = evals[ii].CreatedOnUtc.ToString(LGlobal("Fmt.DateTime")),
                        Value = Convert.ToDouble(evals[ii].RiesgoInherente),
                        Extra = evals[ii].Id
                    };
                    //  second serie (residual)
                    output[1].Series[ix] = new ChartData()
                    {
                        Name = evals[ii].CreatedOnUtc.ToString(LGlobal("Fmt.DateTime")),
                        Value = Convert.ToDouble(evals[ii].RiesgoResidual),
                        Extra = evals[ii].Id
                    };
                }

                return output;
            }
            else
            {
                return new[]
                {
                    new ChartDataWithSeries()
                    {
                        Name = L("RoRiskMap.RiesgoInherente.Caption") + " - " + L("RiskMS.EvalResult.SinEvaluar"),
                        Series = Array.Empty<ChartData>()
                    },
                    new ChartDataWithSeries()
                    {
                        Name = L("RoRiskMap.RiesgoResidual.Caption") + " - " + L("RiskMS.EvalResult.SinEvaluar"),
                        Series = Array.Empty<ChartData>()
                    }
                };
            }

        }

        //  0.2.9 The dto that represents a node does not include all the required data to have a path appear
        //  from said node, as that belongs to the container of two nodes.
        [HttpGet]
        public async Task<RoRiskMapDto[]> GetRiskMapPathForNode(EntityDto<string> input)
        {
            // Returns the chain from the top-level map down to the requested node, after checking
            // that the node belongs to the tenant.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            var node = await cntx.RoRiskMap
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.Id);

            //  We assume that for the record to show, the filter result would include it as well.
            if (node == null || node.TenantId != tenantId)
                throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

            return await GetRiskMapPathForNodeAsync(cntx, node);
        }

        /// <summary>
        /// Starts with the given node and follows ParentId one query at a time until it reaches a
        /// node whose ParentId is "__root__" or a lookup finds nothing. For map M, then BU, then
        /// Cat, starting at Cat, the list grows to [Cat, BU, M] and is reversed to [M, BU, Cat].
        /// Lookups run under the caller's filters, so when the soft-delete filter is active, a
        /// deleted ancestor ends the walk and the path starts below it.
        /// </summary>
        private async Task<RoRiskMapDto[]> GetRiskMapPathForNodeAsync(ComplianceDbContext cntx, RoRiskMap node)
        {
            var result = new List<RoRiskMapDto>(16)
            {
                ObjectMapper.Map<RoRiskMapDto>(node)
            };

            while (node != null && !"__root__".Equals(node.ParentId))
            {
                node = await cntx
                    .RoRiskMap
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == node.ParentId);
                if (node != null)
                {
                    result.Add(ObjectMapper.Map<RoRiskMapDto>(node));
                }
            }

            result.Reverse(); //  we want the node list in proper order
            return result.ToArray();
        }

        [HttpPost]
        public async Task<RoRiskMapDto[]> GetTreeChildren(RoGetTreeInput input)
        {
            // Lists the children of input.ParentId, optionally narrowed to names that contain
            // input.Filter.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // With the filter off, the parent itself may be a deleted node.
                var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.ParentId);

                //  We assume that for the record to show, the filter result would include it as well.
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

                // Children are matched by ParentId alone, since the tenant was checked on the
                // parent. IsDeleted must equal ShowDeletedItems, so the result holds only live
                // children or only deleted ones, never both.
                var q = cntx.RoRiskMap
                    .AsNoTracking()
                    .Where(x => x.ParentId == node.Id && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter))
                    .OrderBy(x => x.Name);

                var nodes = await q.ToArrayAsync();

                return ObjectMapper.Map<RoRiskMapDto[]>(nodes);
            }
        }

        [HttpPost]
        public async Task<RoRiskMapDto[]> GetTreeFiltered(RoGetTreeInput input)
        {
            // Without a filter, returns the tenant's top-level maps. With a filter, returns every
            // tenant node at any level whose name contains it, plus all of its ancestors, so each
            // match can be shown in place in a tree. In both cases matched nodes must have
            // IsDeleted equal to ShowDeletedItems.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // Exactly one of the two WhereIf conditions applies, chosen by whether Filter is
                // present.
                var nodes = await cntx.RoRiskMap
                    .AsNoTracking()
                    .WhereIf(input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter) && x.TenantId == tenantId &&
                             x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(!input.Filter.IsPresent(),
                        x => x.ParentId == "__root__" && x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .ToArrayAsync();

                var result = new List<RoRiskMap>(256);
                for (var i = 0; i < nodes.Length; i++)
                {
                    var node = nodes[i];
                    result.Add(node);
                    // Ancestors are added through the recursive helper and are not held to the
                    // ShowDeletedItems rule.
                    if (node.ParentId != "__root__")
                    {
                        await GetTreeFilteredUpwardsRecursively(cntx, node, result);
                    }
                }

                // Sorted by name across all levels, so the caller has to rebuild the hierarchy
                // from ParentId.
                return ObjectMapper.Map<RoRiskMapDto[]>(result.OrderBy(x => x.Name));
            }
        }

        /// <summary>
        /// Adds the parent of node if its id is not already listed, and recurses until the parent
        /// is a top-level map; a missing parent stops the climb.
        /// </summary>
        private async Task GetTreeFilteredUpwardsRecursively(ComplianceDbContext cntx, RoRiskMap node, List<RoRiskMap> result)
        {
            var parent = await cntx.RoRiskMap
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == node.ParentId);  //  SoftDelete filter does not matter here
            if (parent != null)
            {
                if (!result.Any(x => x.Id == parent.Id))
                {
                    result.Add(parent);
                }
                if (parent.ParentId != "__root__")
                {
                    await GetTreeFilteredUpwardsRecursively(cntx, parent, result);
                }
            }
        }

        public async Task<RoRiskMapDto[]> GetTreeForNode(string id)
        {
            // Returns what a tree needs to show id expanded: each ancestor up to the top-level
            // map, along with all children of each ancestor, which includes the node and its
            // siblings. For Cat under BU under M, the result holds M, BU and the other children of
            // M, and Cat and the other children of BU.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var node = await cntx.RoRiskMap
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id);
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

                var result = new List<RoRiskMap>(256);

                // A top-level map has no parent to climb to, so it is returned alone, without its
                // children.
                if (node.ParentId == "__root__")
                {
                    result.Add(node);
                }
                else
                {
                    await GetTreeNodeUpwardsRecursively(cntx, node, result);
                }

                return ObjectMapper.Map<RoRiskMapDto[]>(result.OrderBy(x => x.Name));
            }
        }

        /// <summary>
        /// Unlike the filtered climb, each step also loads every child of the parent, deleted ones
        /// included because the caller turned the filter off. The id check keeps each node in the
        /// list only once.
        /// </summary>
        private async Task GetTreeNodeUpwardsRecursively(ComplianceDbContext cntx, RoRiskMap node, List<RoRiskMap> result)
        {
            var parent = await cntx.RoRiskMap
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == node.ParentId);  //  We don't deal with deleted items on tree for now - SoftDelete Filter does not matter here
            if (parent != null)
            {
                if (!result.Any(x => x.Id == parent.Id))
                {
                    result.Add(parent);
                }

                //  We want all children from the parent in case we are asking for a node that
                //  is not at the leaf level.
                var children = await cntx.RoRiskMap
                    .AsNoTracking()
                    .Where(x => x.ParentId == parent.Id)
                    .ToArrayAsync();  //  We don't deal with deleted items on tree for now - SoftDelete Filter does not matter here
                for (int i = 0; i < children.Length; i++)
                {
                    if (!result.Any(x => x.Id == children[i].Id))
                    {
                        result.Add(children[i]);
                    }
                }
                //  Finally, we want the siblings from the parent.
                if (parent.ParentId != "__root__")
                {
                    await GetTreeNodeUpwardsRecursively(cntx, parent, result);
                }

            }
        }

        //  0.2.9 This method just allows us to recover a deleted node.
        [HttpPost]
        [AbpAuthorize("Ro.Tenant.RiskMap.Manager")]
        public async Task RecoverRiskMapNode(EntityDto<string> input)
        {
            // The node is loaded tracked and with the filter off, so a soft-deleted row can be
            // found and its deletion fields cleared. The save writes the change, and only the
            // given node is restored.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var node = await cntx.RoRiskMap
                    .FirstOrDefaultAsync(x => x.Id == input.Id);

                //  We assume that for the record to show, the filter result would include it as well.
                if (node == null || node.TenantId != tenantId)
                    throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));

                // Clears all three deletion fields, so the row looks like one that was never
                // deleted.
                node.IsDeleted = false;
                node.DeletionTime = null;
                node.DeleterUserId = null;

                await _roRiskMapRepository.UpdateAsync(node);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        public async Task<string> CreateRiskEvaluationOrGetTheCurrentOne(RoCreateRiskEvaluationEditInput input)
        {
            // AbpSession.UserId.Value throws when the session has no user, so a signed-in user is
            // required. Returns the id string that RoProcessService gives back.
            var tenantId = GetCurrentTenantOrCrash();
            var userId = AbpSession.UserId.Value;

            return await _roProcessService.CreateRiskEvaluationOrGetTheCurrentOneAsync(tenantId, userId, input);
        }

        [HttpGet]
        public async Task<string> FindWorstChildEvaluationIdOfRiskNode(string id)
        {
            // Descends from an evaluation through each node's WorstChildEvaluationId until it
            // reaches an evaluation of a risk-category node, and returns that evaluation's id.
            // Each step reloads the evaluation with its node and checks the tenant, so a missing
            // or foreign link throws NotFound. A map evaluation that points to a business-unit
            // evaluation, which points to a category evaluation, returns the category's id after
            // three queries.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            RoRiskMapEvaluation evaluation;
            do
            {
                evaluation = await cntx
                    .RoRiskMapEvaluation.AsNoTracking()
                    .Include(x => x.RiskNode)
                    .FirstOrDefaultAsync(x => x.Id == id);
                if (evaluation == null || evaluation.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("RiskMS.RoRiskEvaluation.NotFound"));
                }

                // Kind alone marks the leaf, so a category is returned even if its node has a
                // WorstChildEvaluationId set.
                if (RoRiskMapNodeKind.RiskCategory.Equals(evaluation.RiskNode.Kind))
                {
                    return evaluation.Id;  //  leaf node found: good, we're done
                }
                
                // The next id is read from the evaluation's risk node, not from the evaluation
                // itself. A blank id, or one equal to the current evaluation, ends the loop and
                // leads to WorstRiskNotFound.
                id = evaluation.RiskNode.WorstChildEvaluationId;
            } while (id.IsPresent() && !string.Equals(id, evaluation.Id));
            //  The while checks if it is blank or it is null, then there are no more children down the tree.
            //  The 2nd condition checks that the value equals itself - could be the evaluation is at the leaf level,
            //  but it was pointing to itself as children (not sure if we need to check this, but does no harm).

            //  Either we sank deep enough to find a leaf, or there is an issue. We're going with the
            //  latter option, for now.
            throw new UserFriendlyException(L("RoEvalHist.Msg.WorstRiskNotFound"));
        }

        [HttpGet]
        public async Task<RoRiskEvaluationDto> GetEvaluation(string id)
        {
            // Loads one evaluation with its node, creator, assignees, notes, details and system
            // logs with their creators, and pairs it with the option lists the evaluation form
            // needs.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            var evaluation = await cntx
                .RoRiskMapEvaluation
                .AsNoTracking()
                .Include(x => x.RiskNode)
                .Include(x => x.CreatedByUser)
                .Include(x => x.AsignadoOU)
                .Include(x => x.AsignadoUser)
                .Include(x => x.NotaPlanificacion)
                .Include(x => x.ComentarioEvaluacion)
                .Include(x => x.DetalleMitigacion)
                .Include(x => x.DetalleControles)
                .Include(x => x.DetalleRiesgoPorNoSegregacion)
                .Include(x => x.SystemLogs).ThenInclude(p => p.CreatorUser)
                .FirstOrDefaultAsync(x => x.Id == id);

            if(evaluation == null || evaluation.TenantId != tenantId) 
            {
                throw new UserFriendlyException(L("RiskMS.RoRiskEvaluation.NotFound"));
            }

            // The tenant's matrix size setting picks the scale for impact and probability: "3x3"
            // gives three levels, any other value gives five. The residual-adjustment options are
            // fixed at 0, 25, 50, 75 and 100 with localized labels.
            var riskEvaluationMatrixSize = await SettingManager.GetSettingValueForTenantAsync("Ro.Evaluation.Matrix.Size", tenantId);
            //  Obtain impactos and probabilidades based on settings
            var dto = new RoRiskEvaluationDto()
            {
                Evaluation = ObjectMapper.Map<RoRiskMapEvaluationDto>(evaluation),
                Impactos = GetImpactos(riskEvaluationMatrixSize),
                Probabilidades = GetProbabilidades(riskEvaluationMatrixSize),
                ValoresAjusteRiesgoResidual = new[]
                {
                    new NameValueDto(L("RiskMS.Opt.AjusteRiesgoResidual.0"), "0"),
                    new NameValueDto(L("RiskMS.Opt.AjusteRiesgoResidual.25"), "25"),
                    new NameValueDto(L("RiskMS.Opt.AjusteRiesgoResidual.50"), "50"),
                    new NameValueDto(L("RiskMS.Opt.AjusteRiesgoResidual.75"), "75"),
                    new NameValueDto(L("RiskMS.Opt.AjusteRiesgoResidual.100"), "100")
                }
            };

            return dto;
        }

        //  0.2.9.19 Returns history for a node evaluation. Up to 50 records.
        [HttpGet]
        public async Task<RoRiskMapEvaluationDto[]> GetEvaluationHistoryFromEvaluation(EntityDto<string> input)
        {
            // Returns the requested evaluation followed by its predecessors through
            // PrevEvaluationId, newest first, up to 50 entries. Each entry is loaded with the same
            // includes, which add EvaluadorUser compared with GetEvaluation but leave out the
            // system logs.
            var cntx = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();
            var tenantId = GetCurrentTenantOrCrash();
            RoRiskMapEvaluation eval = await cntx
                .RoRiskMapEvaluation
                .AsNoTracking()
                .Include(x => x.RiskNode)
                .Include(x => x.CreatedByUser)
                .Include(x => x.AsignadoOU)
                .Include(x => x.AsignadoUser)
                .Include(x => x.EvaluadorUser)
                .Include(x => x.NotaPlanificacion)
                .Include(x => x.ComentarioEvaluacion)
                .Include(x => x.DetalleMitigacion)
                .Include(x => x.DetalleControles)
                .Include(x => x.DetalleRiesgoPorNoSegregacion)
                .FirstOrDefaultAsync(x => x.Id == input.Id);

            if (eval == null || eval.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("RiskMS.RoRiskEvaluation.NotFound"));
            }

            var dto = ObjectMapper.Map<RoRiskMapEvaluationDto>(eval);
            // Each entry gets the path of its own node through GetRiskMapPathForNode, which checks
            // the tenant again and costs one query per ancestor.
            dto.RiskNode.Path = await GetRiskMapPathForNode(dto.RiskNode);
            var result = new List<RoRiskMapEvaluationDto>(50) { dto };
            // Starts at 1 because the first entry is already in the list, which keeps the total at
            // 50.
            for (int i = 1; i < 50; i++)
            {
                if (!eval.PrevEvaluationId.IsPresent())
                {
                    break;
                }

                eval = await cntx
                    .RoRiskMapEvaluation
                    .AsNoTracking()
                    .Include(x => x.RiskNode)
                    .Include(x => x.CreatedByUser)
                    .Include(x => x.AsignadoOU)
                    .Include(x => x.AsignadoUser)
                    .Include(x => x.EvaluadorUser)
                    .Include(x => x.NotaPlanificacion)
                    .Include(x => x.ComentarioEvaluacion)
                    .Include(x => x.DetalleMitigacion)
                    .Include(x => x.DetalleControles)
                    .Include(x => x.DetalleRiesgoPorNoSegregacion)
                    .FirstOrDefaultAsync(x => x.Id == eval.PrevEvaluationId);

                // A PrevEvaluationId that points at no row ends the history without an error.
                if (eval == null)
                {
                    break; //  We are done here, and nothing was found.
                }
                dto = ObjectMapper.Map<RoRiskMapEvaluationDto>(eval);
                dto.RiskNode.Path = await GetRiskMapPathForNode(dto.RiskNode);
                result.Add(dto);
            }

            return result.ToArray();
        }

        /// <summary>
        /// "3x3" gives levels 1, 3 and 5, so the lowest, middle and highest values match those of
        /// the five-level scale. Any other value, null included, gives 1 to 5. Labels come from the
        /// matching "RiskMS.Opt.Impacto.N" keys.
        /// </summary>
        private NameValueDto[] GetImpactos(string size)
        {
            if("3x3".Equals(size))
            {
                return new[]
                {
                    new NameValueDto(L("RiskMS.Opt.Impacto.1"), "1"),
                    new NameValueDto(L("RiskMS.Opt.Impacto.3"), "3"),
                    new NameValueDto(L("RiskMS.Opt.Impacto.5"), "5")
                };
            }

            return new[]
            {
                new NameValueDto(L("RiskMS.Opt.Impacto.1"), "1"),
                new NameValueDto(L("RiskMS.Opt.Impacto.2"), "2"),
                new NameValueDto(L("RiskMS.Opt.Impacto.3"), "3"),
                new NameValueDto(L("RiskMS.Opt.Impacto.4"), "4"),
                new NameValueDto(L("RiskMS.Opt.Impacto.5"), "5")
            };
        }

        /// <summary>
        /// Same mapping as GetImpactos, applied to the probability axis with the
        /// "RiskMS.Opt.Probabilidad.N" labels.
        /// </summary>
        private NameValueDto[] GetProbabilidades(string size)
        {
            if("3x3".Equals(size))
            {
                return new[]
                {
                    new NameValueDto(L("RiskMS.Opt.Probabilidad.1"), "1"),
                    new NameValueDto(L("RiskMS.Opt.Probabilidad.3"), "3"),
                    new NameValueDto(L("RiskMS.Opt.Probabilidad.5"), "5")
                };
            }

            return new[]
            {
                new NameValueDto(L("RiskMS.Opt.Probabilidad.1"), "1"),
                new NameValueDto(L("RiskMS.Opt.Probabilidad.2"), "2"),
                new NameValueDto(L("RiskMS.Opt.Probabilidad.3"), "3"),
                new NameValueDto(L("RiskMS.Opt.Probabilidad.4"), "4"),
                new NameValueDto(L("RiskMS.Opt.Probabilidad.5"), "5")
            };
        }

        /// <summary>
        /// Resolves the tenant and user the same way as CreateRiskEvaluationOrGetTheCurrentOne and
        /// leaves the registration itself to RoProcessService.
        /// </summary>
        public async Task RegisterRiskEvaluation(RoRiskEvaluationEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var userId = AbpSession.UserId.Value;

            await _roProcessService.RegisterRiskEvaluationAsync(tenantId, userId, input);
        }

    }
}
