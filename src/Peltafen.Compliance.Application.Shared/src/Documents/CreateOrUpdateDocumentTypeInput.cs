/*
 * Carries the fields for creating or updating a document type, including three lists of user ids
 * grouped by role. It can be filled through setters after the parameterless constructor, or all at
 * once through the full constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Documents
{
    public class CreateOrUpdateDocumentTypeInput
    {
        public virtual long Id { get; set; }

        [Required]
        [MaxLength(32)]
        public virtual string Name { get; set; }

        /// <summary>
        /// ValidationDouble starts as true only with the parameterless constructor; the full
        /// constructor overwrites it with its argument.
        /// </summary>
        [Required]
        public virtual bool ValidationDouble { get; set; } = true;

        public virtual bool? UseAsDefaultInNewTenants { get; set; }

        [MaxLength(256)]
        public virtual string Description { get; set; }

        /// <summary>
        /// These lists are not created here, so they stay null until assigned.
        /// </summary>
        public virtual List<long> UsersEditors { get; set; }
        public virtual List<long> UsersPublishers { get; set; }
        public virtual List<long> UsersValidators { get; set; }


        /// <summary>
        /// Parameter names match the property names, so each assignment needs this. to reach the
        /// property rather than the parameter.
        /// </summary>
        public CreateOrUpdateDocumentTypeInput(long Id, string Name, bool ValidationDouble, bool? UseAsDefaultInNewTenants, string Description, List<long> UsersEditors, List<long> UsersPublishers, List<long> UsersValidators)
        {
            this.Id = Id;
            this.Name = Name;
            this.ValidationDouble = ValidationDouble;
            this.UseAsDefaultInNewTenants = UseAsDefaultInNewTenants;
            this.Description = Description;
            this.UsersEditors = UsersEditors;
            this.UsersPublishers = UsersPublishers;
            this.UsersValidators = UsersValidators;
        }

        public CreateOrUpdateDocumentTypeInput()
        {
        }
    }
}
