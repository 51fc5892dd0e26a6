/*
 * Returns the host's source kinds and sources together in one answer.
 */
namespace Peltafen.Compliance.LdiModule.Api
{
    public class GetSourcesResponse
    {
        public HostSourceKindDto[] SourceKinds { get; set; }

        public HostSourceDto[] Sources { get; set; }
    }
}
