/*
 * Flat operation row matching the Alyc and banking list rows field for field: string id, tenant,
 * date, number, type and product ids with descriptions, local amount, person name, expansion and
 * alert count.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Concesionarios
{
    /// <summary>
    /// [NotMapped] excludes the class from the Entity Framework model.
    /// </summary>
    [NotMapped]
    public class SosConcesionariosOperacionListView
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
