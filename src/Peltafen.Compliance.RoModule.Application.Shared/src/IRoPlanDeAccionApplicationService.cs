/*
 * Declares the action-plan application service. It reads a plan by string id in two shapes, a view
 * DTO and an edit DTO, and has separate registration calls for step 1 and step 2, each with its
 * own input type. ABP registers implementations as transient.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Timing;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.Configuration;
using Peltafen.Compliance.RoModule.Operational;
using Abp.Threading;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.RoModule.Parametrization;
using Abp.Auditing;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.RoModule;

public interface IRoPlanDeAccionApplicationService : IApplicationService, ITransientDependency
{
    Task<RoPlanDeAccionDto> GetPlanDeAccionForView(string id);

    Task RegisterExecutionOfStep1(RoPlanDeAccionStep1EditInput input);

    Task RegisterExecutionOfStep2(RoPlanDeAccionStep2EditInput input);

    Task<RoPlanDeAccionEditDto> GetPlanDeAccion(string id);
}
