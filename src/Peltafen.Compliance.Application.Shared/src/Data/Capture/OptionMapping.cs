/*
 * Pairs an output Value with the InputValues grouped under it, as one entry of a column's option
 * mappings.
 */
using System;

namespace Peltafen.Compliance.Data.Capture
{
    public class OptionMapping
    {
        private string[] _inputValues;

        public string Value { get; set; }

        public string[] InputValues 
        { 
            // An unset or null array is replaced by the shared empty array, so reads never return
            // null.
            get 
            {
                if(_inputValues == null)
                {
                    _inputValues = Array.Empty<string>();
                }
                return _inputValues;
            } 
            set
            {
                _inputValues = value;
            }
        }
    }
}
