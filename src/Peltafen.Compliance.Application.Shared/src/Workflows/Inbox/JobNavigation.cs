/*
 * Lists what can be done with one job: postpone it up to an optional date, return it, or follow a
 * choice to the steps it can move to.
 */
using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class JobNavigation
    {
        private ICollection<ChoiceInfo> _choices;
        private ICollection<StepInfo> _targetSteps;

        public string JobId { get; set; }

        public bool CanBePosponed { get; set; }
        public DateTime? MaxPosponeDate { get; set; }
        public bool CanBeReturned { get; set; }

        public ICollection<ChoiceInfo> Choices
        {
            get
            {
                // Both collections are created empty on first read, so neither getter returns
                // null.
                if (_choices == null)
                    _choices = new List<ChoiceInfo>();
                return _choices;
            }
            set => _choices = value;
        }

        public ICollection<StepInfo> TargetSteps
        {
            get
            {
                if (_targetSteps == null)
                    _targetSteps = new List<StepInfo>();
                return _targetSteps;
            }
            set => _targetSteps = value;
        }
    }
}
