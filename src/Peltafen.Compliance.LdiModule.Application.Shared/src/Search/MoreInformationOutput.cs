/*
 * Returns a status message with the extra-information result.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class MoreInformationOutput
    {
        public string Message { get; set; }

        public MoreInformationDto MoreInformation { get; set; }
    }
}
