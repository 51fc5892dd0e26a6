/*
 * Flat banking operation row with the same fields as the Alyc list row: string id, date, number,
 * type and product with descriptions, amount, person name, expansion and alert count.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Banking
{
    /// <summary>
    /// [NotMapped] excludes the class from the Entity Framework model.
    /// </summary>
    [NotMapped]
    public class SosBankingOperacionListView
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
