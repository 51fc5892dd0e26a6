/*
 * Describes one flat row of the operation list, with descriptions and person name already resolved
 * beside their ids. NotMapped keeps Entity Framework from treating the class as an entity or
 * table, so it serves only as a shape for query results.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Cva
{
    [NotMapped]
    public class SosCvaOperacionListView
    {
        public string Id { get; set; }

        public int TenantId { get; set; }

        public DateTime FechaOperacion { get; set; }

        public string OperacionNro { get; set; }

        public long OperacionTipoId { get; set; }

        public string OperacionTipoDescription { get; set; }

        public long? ProductoId { get; set; }

        public string ProductoDescription { get; set; }

        public decimal MontoMonedaLocal { get; set; }

        public string PersonName { get; set; }

        public int Expansion { get; set; }

        public int AlertCount { get; set; }
    }
}
