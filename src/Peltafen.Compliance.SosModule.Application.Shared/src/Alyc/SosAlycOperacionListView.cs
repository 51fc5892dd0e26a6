/*
 * Flat operation row with a string id, date, number, type and product ids with descriptions, local
 * amount, person name, expansion value and alert count.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Alyc
{
    /// <summary>
    /// [NotMapped] keeps Entity Framework from adding this class to its model as an entity.
    /// </summary>
    [NotMapped]
    public class SosAlycOperacionListView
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
