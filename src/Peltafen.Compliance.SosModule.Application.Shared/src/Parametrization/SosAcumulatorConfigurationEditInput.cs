/*
 * Holds the create or edit form for an accumulator configuration: a name, the business, which
 * periods are active, how many of each period to keep, a risk level, and the operation types and
 * columns. The data-annotation attributes bound the values. The two array properties never read as
 * null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAcumulatorConfigurationEditInput
    {
        /// <summary>
        /// Backing fields for the lazily defaulted arrays below.
        /// </summary>
        private SosAcumulatorConfigurationOpType[] _opTypes;
        private SosAcumulatorColumn[] _columns;

        /// <summary>
        /// The getter swaps a null backing value for an empty array and keeps it. Setting null is
        /// allowed, and the next read returns an empty array.
        /// </summary>
        public SosAcumulatorConfigurationOpType[] OpTypes
        {
            get
            {
                if (_opTypes == null)
                {
                    _opTypes = new SosAcumulatorConfigurationOpType[0];
                }
                return _opTypes;
            }
            set
            {
                _opTypes = value;
            }
        }

        public SosAcumulatorColumn[] Columns
        {
            get
            {
                if (_columns == null)
                {
                    _columns = new SosAcumulatorColumn[0];
                }
                return _columns;
            }
            set
            {
                _columns = value;
            }
        }

        public long? Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        public SosBusinesses Business { get; set; }

        /// <summary>
        /// Required is always met on a non-nullable bool, so these flags are never rejected for
        /// being absent.
        /// </summary>
        [Required]
        public bool Diario { get; set; }

        [Required]
        public bool Mensual { get; set; }

        [Required]
        public bool Bimestral { get; set; }

        [Required]
        public bool Trimestral { get; set; }

        [Required]
        public bool Cuatrimestral { get; set; }

        [Required]
        public bool Semestral { get; set; }

        [Required]
        public bool Anual { get; set; }

        /// <summary>
        /// Each retention count is limited per period: daily 0–365, monthly 0–120, bimonthly 0–60,
        /// quarterly 0–40, four-monthly 0–30, half-yearly 0–20 and yearly 0–10. A value such as 400
        /// for daily fails validation.
        /// </summary>
        [Required]
        [Range(0, 365)]
        public short MantenerDiario { get; set; }

        [Required]
        [Range(0, 120)]
        public short MantenerMensual { get; set; }

        [Required]
        [Range(0, 60)]
        public short MantenerBimestral { get; set; }

        [Required]
        [Range(0, 40)]
        public short MantenerTrimestral { get; set; }

        [Required]
        [Range(0, 30)]
        public short MantenerCuatrimestral { get; set; }

        [Required]
        [Range(0, 20)]
        public short MantenerSemestral { get; set; }

        [Required]
        [Range(0, 10)]
        public short MantenerAnual { get; set; }

        /// <summary>
        /// Risk level must fall between 0 and 5 inclusive.
        /// </summary>
        [Required]
        [Range(0, 5)]
        public int RiskLevel { get; set; }

        [Required]
        public bool SkipPersonId { get; set; }

        /// <summary>
        /// Only the serialized operation types are required. SerializedColumns may be null.
        /// </summary>
        [Required]
        public string SerializedOpTypes { get; set; }

        public string SerializedColumns { get; set; }

        public string Documentation { get; set; }

        public DateTime? StartedOnUtc { get; set; }
    }
}
