/*
 * Root of a dynamic form configuration: a list of tabs, each holding groups of controls, plus an
 * integer Numerator. Tabs is created empty on first read.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms.Configuration
{
    public class DynForm
    {
        private List<DynFormTab> _tabs;

        public List<DynFormTab> Tabs
        {
            get
            {
                _tabs = _tabs ?? new List<DynFormTab>();
                return _tabs;
            }
            set { _tabs = value; }
        }

        public int Numerator { get; set; }
    }
}
