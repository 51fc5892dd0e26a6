/*
 * Carries one alert's full detail as plain properties with no behavior: the related configuration,
 * person, users, origin information, snapshot and system logs sit next to the scalar fields, while
 * the Empresa and Sucursal ids and the workflow instance id travel as bare keys.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Parametrization;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Alert detail with related objects and history logs; the plain ids duplicate the keys of
    /// those objects.
    /// </summary>
    public partial class SosAlertDto : EntityDto<long>
    {
        public long AlertNo { get; set; }
        public string ForcedClosureReason { get; set; }
        public string Opinion { get; set; }

        public SosAlertConfigurationDto AlertConfiguration { get; set; }
        public PersonDto2 Person { get; set; }
        public UserListDto CreatedByUser { get; set; }
        public UserListDto TreatedByUser { get; set; }
        public SosAlertOriginInformation OriginInformation { get; set; }
        public SosAlertSnapshot Snapshot { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless whoever builds the object fills it.
        /// </summary>
        public ICollection<SosAlertSystemLogDto> SystemLogs { get; set; }

        public long AlertConfigurationId { get; set; }
        public long PersonId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        /// <summary>
        /// Nullable, unlike PersonId and AlertConfigurationId, so an alert may carry no creating
        /// user.
        /// </summary>
        public long? CreatedByUserId { get; set; }
        public string WorkflowInstanceId { get; set; }
        public int? EmpresaOperacionId { get; set; }
        public int? SucursalOperacionId { get; set; }
        public int? EmpresaPersonaId { get; set; }
        public int? SucursalPersonaId { get; set; }
        public long? OficialCuentaUserId { get; set; }

        /// <summary>
        /// Null until the alert joins a case.
        /// </summary>
        public long? CaseNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? TreatedOnUtc { get; set; }
        /// <summary>
        /// Nullable like TreatedOnUtc, so both the treating user and the treatment time can be
        /// absent.
        /// </summary>
        public long? TreatedByUserId { get; set; }
        public bool ForcedClosure { get; set; }
        public bool Noncompliance { get; set; }
        /// <summary>
        /// Separate from Noncompliance; NoncomplianceAlertNo holds the related alert number when
        /// one exists.
        /// </summary>
        public bool NoncomplianceAlert { get; set; }
        public long? NoncomplianceAlertNo { get; set; }
        public bool DisableQualificationChange { get; set; }
        /// <summary>
        /// Not nullable here, unlike the list filter's Qualification, so it always holds a value:
        /// the enum's zero member when never set.
        /// </summary>
        public SosAlertQualification Qualification { get; set; }
    }
}
