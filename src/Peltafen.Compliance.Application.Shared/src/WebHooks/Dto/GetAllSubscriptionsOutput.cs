/*
 * A webhook subscription with its Guid Id from EntityDto, its target URI, an active flag and the
 * names of its webhooks.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllSubscriptionsOutput: EntityDto<Guid>
    {
        public string WebhookUri { get; set; }

        public bool IsActive { get; set; }

        public List<string> Webhooks { get; set; }

    }
}
