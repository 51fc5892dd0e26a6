using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Configuration;
using Abp.Domain.Uow;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Net.Mail;
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Localization;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.Organizations;
using Peltafen.Compliance.Storage;
using Peltafen.Compliance.Users;
using Peltafen.Compliance.Workflows.Inbox;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
    }
}
