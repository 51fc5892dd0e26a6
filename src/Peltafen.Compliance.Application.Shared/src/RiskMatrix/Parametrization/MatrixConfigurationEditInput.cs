/*
 * Edit input for a matrix: a Name of at most 100 characters, four RiskLevel values each between 0
 * and 100, required SerializedConcepts text, and one concept collection for each concept kind,
 * each created on first read. ABP calls Normalize after validation, so MaxLength is checked
 * against the untrimmed Name.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class MatrixConfigurationEditInput : IShouldNormalize
    {
        private DirectConceptCollection _directConcepts;
        private FunctionConceptCollection _functionConcepts;
        private ListConceptCollection _listConcepts;
        private RangeConceptCollection _rangeConcepts;

        public long? Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [Required]
        public MatrixTargetEntity TargetEntity { get; set; }

        [Required]
        public bool SetEntityIGR { get; set; }

        /// <summary>
        /// The range is inclusive, so 0 and 100 pass and 101 fails.
        /// </summary>
        [Required]
        [Range(0, 100)]
        public int RiskLevel1 { get; set; }

        [Required]
        [Range(0, 100)]
        public int RiskLevel2 { get; set; }

        [Required]
        [Range(0, 100)]
        public int RiskLevel3 { get; set; }

        [Required]
        [Range(0, 100)]
        public int RiskLevel4 { get; set; }

        public string Documentation { get; set; }

        [Required]
        public string SerializedConcepts { get; set; }

        /// <summary>
        /// A null assignment is allowed; the next read replaces it with an empty collection.
        /// </summary>
        public DirectConceptCollection DirectConcepts { get => _directConcepts ?? (_directConcepts = new DirectConceptCollection()); set => _directConcepts = value; }
        public FunctionConceptCollection FunctionConcepts { get => _functionConcepts ?? (_functionConcepts = new FunctionConceptCollection()); set => _functionConcepts = value; }
        public ListConceptCollection ListConcepts { get => _listConcepts ?? (_listConcepts = new ListConceptCollection()); set => _listConcepts = value; }
        public RangeConceptCollection RangeConcepts { get => _rangeConcepts ?? (_rangeConcepts = new RangeConceptCollection()); set => _rangeConcepts = value; }

        /// <summary>
        /// Each text field is trimmed when IsPresent() holds and set to null otherwise; for
        /// example, " Low risk " becomes "Low risk".
        /// </summary>
        public void Normalize()
        {
            Name = Name.IsPresent() ? Name.Trim() : null;
            Documentation = Documentation.IsPresent() ? Documentation.Trim() : null;
        }
    }
}
