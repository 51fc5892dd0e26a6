/*
 * Records a user's online verdict on one evaluation in the current tenant. It sets the result, the
 * evaluator and the truncated current time on the evaluation, then adds or updates its opinion
 * text, then updates the labels and result of each listed match. The evaluation and match lookups
 * are tenant-scoped and throw a user-friendly not-found error when no row is found. Changes go
 * through the repositories and the unit of work's DbContext, and one save at the end persists
 * them.
 */
using Abp.Authorization;
using Abp.MultiTenancy;
using System;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.LdiModule.Search;
using Abp.UI;
using Peltafen.Compliance.LdiModule;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Peltafen.Compliance.EntityFrameworkCore;
using Abp.EntityFrameworkCore.Uow;
using System.Collections.Generic;

namespace Peltafen.Compliance.LdiModule.Search
{
    public partial class LdiEvaluationApplicationService : LdiApplicationServiceBase, ILdiEvaluationApplicationService
    {
        public async Task OnLineEvaluation(OnLineEvaluationInput input)
        {
            var context = UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

            var tenantId = GetCurrentTenantIdOrCrash();
            var userId = AbpSession.UserId.Value;
            var now = Abp.Timing.Clock.Now.Truncate();

            var tags = new List<string>(32);

            // Filtering by tenant as well as id means an id from another tenant yields null and
            // the not-found error.
            var r = await _evaluationRepo.FirstOrDefaultAsync(x => x.Id == input.EvaluationId && x.TenantId == tenantId);

            if (r == null)
            {
                throw new UserFriendlyException(L("Ldi.Evaluation.NotFound"));
            }

            r.EvaluationResult = input.Evaluation;
            r.EvaluatedById = userId;
            r.EvaluatedOnUtc = now;

            await _evaluationRepo.UpdateAsync(r);

            // The opinion is kept in a separate row keyed by evaluation id. That row is updated
            // when it exists; otherwise a new row is added with the evaluation's tenant.
            var data = context.EvaluationClobData.FirstOrDefault(x => x.EvaluationId == r.Id);
            if (data != null)
            {
                data.Opinion = input.Opinion;
                context.EvaluationClobData.Update(data);
            }
            else
            {
                context.EvaluationClobData.Add(new EvaluationClobData
                {
                    TenantId = r.TenantId,
                    EvaluationId = r.Id,
                    Opinion = input.Opinion
                });
            }

            // When Matches is null or empty, only the evaluation and its opinion change.
            if (input.Matches is not null && input.Matches.Length > 0)
            {
                foreach (var m in input.Matches)
                {
                    // The first match that is not found throws, so the save below is not reached.
                    var em = await _evaluationMatchRepo.FirstOrDefaultAsync(x => x.Id == m.Id && x.TenantId == tenantId);
                    if (em == null)
                    {
                        throw new UserFriendlyException(L("Ldi.EvaluationMatches.NotFound"));
                    }

                    em.Labels = m.Labels.SerializeLabels();
                    em.EvaluationResult = m.Evaluation;

                    await _evaluationMatchRepo.UpdateAsync(em);

                    // The same tags list is passed on every iteration, so it is shared across all
                    // matches in this call.
                    await RegisterUserTagsAsync(tenantId, userId, m.Labels, tags);
                }
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }
    }
}
