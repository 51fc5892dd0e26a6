/*
 * Grid query shapes: CheckOneDtoFilter gives nullable control ids, a StartRow and EndRow window
 * and a sort list, and CheckOneExportDtoFilter adds a non-nullable id.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneDtoFilter
    {
        public int? ControlId { get; set; }
        public int? ControlRecordId { get; set; }
        public int? StartRow { get; set; }
        public int? EndRow { get; set; }
        public int? GridConfigId { get; set; }
        /// <summary>
        /// SortModel is never initialized, so it stays null unless it is assigned.
        /// </summary>
        public List<CheckOneDtoFilterSortModel> SortModel{ get; set; }
    }

    public class CheckOneDtoFilterSortModel
    {
        public string sort { get; set; }
        public string colId { get; set; }
    }

    public class CheckOneExportDtoFilter
    {
        public int id { get; set; }        
        public int? ControlId { get; set; }        
        public int? ControlRecordId { get; set; }        
    } 
}
