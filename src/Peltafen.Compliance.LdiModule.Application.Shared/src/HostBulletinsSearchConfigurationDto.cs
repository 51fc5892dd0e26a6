/*
 * Bulletin-search settings for one country: an enabled flag, fuzziness and a cap on returned
 * results.
 */
namespace Peltafen.Compliance.LdiModule
{
    public class HostBulletinsSearchConfigurationDto
    {
        public bool IsEnabled { get; set; }

        public int CountryId { get; set; }

        public int Fuzziness { get; set; }

        public int MaxResults { get; set; }
    }
}
