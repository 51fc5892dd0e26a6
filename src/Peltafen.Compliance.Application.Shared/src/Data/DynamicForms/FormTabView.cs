using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// A display tab holding groups. The list is created empty on first read.
    /// </summary>
    public class FormTabView
    {
        private List<FormGroupView> _groups;

        public string Label { get; set; }

        public List<FormGroupView> Groups
        {
            get { return _groups ?? (_groups = new List<FormGroupView>()); }
            set { _groups = value; }
        }
    }
}
