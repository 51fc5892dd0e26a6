/*
 * Groups one SOS alert with its customer, workflow instance, clob data and the related Domicilios,
 * corporate structure, Cuentas, earlier alerts, jobs and attachments in a single mutable object.
 */
using System.Collections.Generic;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// With no access modifier the class is internal, so only this assembly can use it.
    /// </summary>
    class AlertReportModel
    {
        /// <summary>
        /// The single-object properties stay null until a caller assigns them.
        /// </summary>
        public SosAlertDto Alert { get; set; }
        public CustomerDto Customer { get; set; }
        public WorkflowInstanceDto WorkflowInstance { get; set; }
        public SosAlertClobData AlertClobData { get; set; }
        /// <summary>
        /// Each list starts empty, so it can be enumerated without a null check when nothing was
        /// loaded.
        /// </summary>
        public List<DomicilioDto> Domicilios { get; set; } = new List<DomicilioDto>();
        public List<CorporateStructureDto> CorporateStructure { get; set; } = new List<CorporateStructureDto>();
        public List<SosCuentaPersonDto> Cuentas { get; set; } = new List<SosCuentaPersonDto>();
        public List<SosAlertDto> AlertHistory { get; set; } = new List<SosAlertDto>();
        public List<JobDto> Jobs { get; set; } = new List<JobDto>();
        public List<SosAlertAttachmentDto> AlertAttachments { get; set; } = new List<SosAlertAttachmentDto>();
    }
}
