/*
 * A tab of a dynamic form configuration, holding groups and optional tab conditioning.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormTab
    {
        private List<DynFormGroup> _groups;

        public string Name { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Groups is created empty on first read. Conditioning is not created automatically and can
        /// be null.
        /// </summary>
        public List<DynFormGroup> Groups
        {
            get
            {
                _groups = _groups ?? new List<DynFormGroup>();
                return _groups;
            }
            set { _groups = value; }
        }

        public int Numerator { get; set; }

        public DynFormTabConditioning Conditioning { get; set; }
    }
}
