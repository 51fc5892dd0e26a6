using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// Root of a form laid out for display. Tabs is never null when read.
    /// </summary>
    public class FormView
    {
        private List<FormTabView> _tabs;

        public List<FormTabView> Tabs
        {
            get { return _tabs ?? (_tabs = new List<FormTabView>()); }
            set { _tabs = value; }
        }
    }
}
