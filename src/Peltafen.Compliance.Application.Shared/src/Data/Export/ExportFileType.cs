namespace Peltafen.Compliance.Data.Export
{
    /// <summary>
    /// File format of an export: CSV, or an Excel workbook.
    /// </summary>
    public enum ExportFileType
    {
        CSV = 0,
        Excel = 1
    }
}
