/*
 * Contract for reducing a service name by stripping its namespace part.
 */
namespace Peltafen.Compliance.Auditing
{
    public interface INamespaceStripper
    {
        string StripNameSpace(string serviceName);
    }
}
