/*
 * Input for a new version of a document definition; Lang defaults to "es".
 */
using System;

namespace Peltafen.Compliance.Documents
{
    public class NewDocumentVersionInputDto
    {
        public virtual long DocumentDefinitionId { get; set; }

        public virtual string Lang { get; set; } = "es";

        public virtual DateTime NewEffectiveDate { get; set; }
    }
}
