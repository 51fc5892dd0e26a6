/*
 * A group inside a dynamic form tab, with a name, a legend, controls, an integer Numerator, a
 * layout column count and organization unit ids.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynFormGroup
    {
        private List<DynFormControl> _controls;
        private List<long> _requiresOrganizationUnitMembership;

        public string Name { get; set; }

        public string Legend { get; set; }

        /// <summary>
        /// DynFormDataJsonConverter searches these controls in order, and the first name match
        /// wins, so a duplicate name in a later group is never reached.
        /// </summary>
        public List<DynFormControl> Controls
        {
            get
            {
                _controls = _controls ?? new List<DynFormControl>();
                return _controls;
            }
            set { _controls = value; }
        }

        public int Numerator { get; set; }

        public int LayoutColumns { get; set; }

        public List<long> RequiresOrganizationUnitMembership
        {
            get
            {
                // Holds long ids, and an empty list is created on first read when unset.
                _requiresOrganizationUnitMembership = _requiresOrganizationUnitMembership ?? new List<long>();
                return _requiresOrganizationUnitMembership;
            }
            set { _requiresOrganizationUnitMembership = value; }
        }
    }
}
