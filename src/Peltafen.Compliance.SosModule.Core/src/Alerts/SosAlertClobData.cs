using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// This type has no Id property, so EF Core needs AlertId configured as its key elsewhere in
    /// the model.
    /// </summary>
    [Table("AlertClobData", Schema = "Sos")]
    public class SosAlertClobData
    {
        /// <summary>
        /// Keep AlertId equal to the Id of the SosAlert row it belongs to.
        /// </summary>
        [Required]
        public long AlertId { get; set; }   // Sólo se especifica long Id porque el Clob no es una IEntity

        [Required]
        public int TenantId { get; set; }

        // Alert Details

        public string SerializedSnapshot { get; set; }

        public string Opinion { get; set; }

        public string Payload { get; set; }

        public string ForcedClosureReason { get; set; }
    }
}
