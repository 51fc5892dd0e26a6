/*
 * Three scopes. None is the default value because it is 0.
 */
namespace Peltafen.Compliance.Data
{
    public enum ScopeType
    {
        None,
        All,
        Distinct
    }
}
