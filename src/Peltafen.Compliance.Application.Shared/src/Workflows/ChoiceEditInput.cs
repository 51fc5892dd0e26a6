/*
 * Edit input for a workflow choice: its step, a name of at most 50 characters, and its targets.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceEditInput : IShouldNormalize
    {
        private ICollection<ChoiceTargetEditInput> _targets;

        public string Id { get; set; }

        [Required]
        public string StepId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public ICollection<ChoiceTargetEditInput> Targets
        {
            get
            {
                // A null list is swapped for an empty one on first read, so callers can add
                // targets without a null check.
                if (_targets == null)
                    _targets = new List<ChoiceTargetEditInput>();
                return _targets;
            }
            set => _targets = value;
        }

        public void Normalize()
        {
            // ABP runs this after validation, so Name is non-null here, and the 50-character limit
            // counted the spaces.
            Name = Name.Trim();
        }
    }
}
