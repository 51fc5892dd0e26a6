using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// Form data kept as a record of its own (table Data.DynFormData): the attached form of a
    /// customer or supplier (their PersonalDFormDataId), filled in the dynamic form DynFormId.
    /// Its values (DynValues, the same list as Controls) are written by the form data encoder.
    /// </summary>
    [Table("DynFormData", Schema = "Data")]
    public partial class DynFormData : Entity<long>
    {
        [MaxLength(512)]
        public string Name { get; set; }

        public long DynFormId { get; set; }

        public DynamicFormConfig DynForm { get; set; }

        /// <summary>
        /// The version of the entity's form the data is filled in (Version).
        /// </summary>
        [NotMapped]
        public int EntityVersionId
        {
            get { return Version; }
            set { Version = value; }
        }

        [NotMapped]
        public List<DynFormDataControl> DynValues
        {
            get { return Controls; }
            set { Controls = value; }
        }
    }
}
