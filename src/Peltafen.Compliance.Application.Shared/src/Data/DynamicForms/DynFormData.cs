/*
 * Saved values of one dynamic form: an entity name and version, which select its configuration,
 * and one entry per control.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms
{
    public partial class DynFormData
    {
        private List<DynFormDataControl> _controls;

        public string EntityName { get; set; }

        public int Version { get; set; }

        public List<DynFormDataControl> Controls
        {
            // Created empty on first read, so it can be filled without a null check.
            get { return _controls ?? (_controls = new List<DynFormDataControl>()); }
            set { _controls = value; }
        }
    }
}
