/*
 * A user reduced to its id and name.
 */
namespace Peltafen.Compliance.Workflows
{
    public class UserIdInfo
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
