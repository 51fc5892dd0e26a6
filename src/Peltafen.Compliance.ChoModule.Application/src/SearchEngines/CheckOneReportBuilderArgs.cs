/*
 * Holds the user, tenant, CheckOne record id and report options as one serializable object, with
 * no logic or validation of its own.
 */
using System;
using Abp;

namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    [Serializable]
    public class CheckOneReportBuilderArgs
    {
        public UserIdentifier User { get; set; }

        public long CheckOneId { get; set; }

        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public bool InlcuirNSE { get; set; }

        public string Plan { get; set; }

        /// <summary>
        /// Nullable, so it stays null unless a caller sets it; this class applies no default.
        /// </summary>
        public int? CantidadElementosInfo { get; set; }
    }
}
