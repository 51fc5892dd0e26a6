/*
 * Carries an accumulator configuration with full audit fields and a long id. It holds a name, a
 * business, a risk level, a flag per period, a Mantener value per period, and the operation types
 * and columns both as arrays and as serialized strings.
 */
using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAcumulatorConfigurationDto : FullAuditedEntityDto<long>
    {
        private SosAcumulatorConfigurationOpType[] _opTypes;
        private SosAcumulatorColumn[] _columns;

        /// <summary>
        /// Never returns null: a missing or null-assigned array is replaced by a shared empty array
        /// on first read.
        /// </summary>
        public SosAcumulatorConfigurationOpType[] OpTypes
        {
            get => _opTypes ?? (_opTypes = Array.Empty<SosAcumulatorConfigurationOpType>());
            set => _opTypes = value;
        }

        public SosAcumulatorColumn[] Columns
        {
            get => _columns ?? (_columns = Array.Empty<SosAcumulatorColumn>());
            set => _columns = value;
        }

        public string Name { get; set; }
        public SosBusinesses Business { get; set; }
        public bool Diario { get; set; }
        public bool Mensual { get; set; }
        public bool Bimestral { get; set; }
        public bool Trimestral { get; set; }
        public bool Cuatrimestral { get; set; }
        public bool Semestral { get; set; }
        public bool Anual { get; set; }
        /// <summary>
        /// Each Mantener value pairs by name with the flag above, for example MantenerMensual with
        /// Mensual.
        /// </summary>
        public short MantenerDiario { get; set; }
        public short MantenerMensual { get; set; }
        public short MantenerBimestral { get; set; }
        public short MantenerTrimestral { get; set; }
        public short MantenerCuatrimestral { get; set; }
        public short MantenerSemestral { get; set; }
        public short MantenerAnual { get; set; }

        // Nivel de riesgo del acumulador
        public int RiskLevel { get; set; }
        public bool SkipPersonId { get; set; }
        /// <summary>
        /// These serialized strings are separate properties, and nothing in this class keeps them
        /// in step with OpTypes and Columns.
        /// </summary>
        public string SerializedOpTypes { get; set; }
        public string SerializedColumns { get; set; }
        public string Documentation { get; set; }
        public DateTime? StartedOnUtc { get; set; }
    }
}
