/*
 * Input pairing one DocumentId with lists of OuId and LevelId values; both lists start null.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Documents
{
    public class DistributionInputDto
    {
        public virtual long DocumentId { get; set; }
        public virtual List<long> OuId { get; set; }
        public virtual List<long> LevelId { get; set; }


    }
}
