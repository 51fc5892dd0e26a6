using System.Collections.Generic;

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// A group of display controls under a legend. The list is created empty on first read.
    /// </summary>
    public class FormGroupView
    {
        private List<FormControlView> _controls;

        public string Legend { get; set; }

        public List<FormControlView> Controls
        {
            get { return _controls ?? (_controls = new List<FormControlView>()); }
            set { _controls = value; }
        }
    }
}
