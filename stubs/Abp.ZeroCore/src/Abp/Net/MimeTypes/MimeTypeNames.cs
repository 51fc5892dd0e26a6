// Stand-in for ABP's MIME type names (Abp.Net.MimeTypes), which no served package holds: the
// names that the code uses.
namespace Abp.Net.MimeTypes
{
    public static class MimeTypeNames
    {
        public const string ApplicationPdf = "application/pdf";
    }
}
