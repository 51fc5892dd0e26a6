/*
 * Two kinds, Options and Value, numbered 0 and 1 by default.
 */
namespace Peltafen.Compliance.Data.InfoServices
{
    public enum DataSetColumnBuildStepKind
    {
        Options,
        Value
    }
}
