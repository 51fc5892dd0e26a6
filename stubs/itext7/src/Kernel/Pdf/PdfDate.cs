// Stand-in for the itext7 package (not served here): a date written as a PDF date string (D:yyyyMMddHHmmss with its offset when known).
using System;
using System.Globalization;

namespace iText.Kernel.Pdf
{
    public class PdfDate
    {
        private readonly PdfString _value;

        public PdfDate(DateTime date)
        {
            string text = "D:" + date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (date.Kind == DateTimeKind.Utc)
            {
                text += "Z";
            }
            else if (date.Kind == DateTimeKind.Local)
            {
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(date);
                text += (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hh", CultureInfo.InvariantCulture) + "'"
                    + offset.ToString("mm", CultureInfo.InvariantCulture) + "'";
            }

            _value = new PdfString(text);
        }

        public PdfString GetPdfObject()
        {
            return _value;
        }
    }
}
