/*
 * Holds one flat SGR operation list row with its id, tenant, date and number, the operation type
 * and product with descriptions, the local amount, the person name, the expansion and the alert
 * count.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Sgr
{
    /// <summary>
    /// [NotMapped] keeps Entity Framework from mapping this class as an entity in its model.
    /// </summary>
    [NotMapped]
    public class SosSgrOperacionListView
    {
        public string Id { get; set; }
        public int TenantId { get; set; }

        public DateTime FechaOperacion { get; set; }

        public string OperacionNro { get; set; }
        // tipo
        public long OperacionTipoId { get; set; }
        public string OperacionTipoDescription { get; set; }

        public long? ProductoId { get; set; }
        public string ProductoDescription { get; set; }

        public decimal MontoMonedaLocal { get; set; }

        public string PersonName { get; set; }

        // other
        public int Expansion { get; set; }

        // alerts
        public int AlertCount { get; set; }
    }
}
