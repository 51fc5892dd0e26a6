/*
 * One numbered step in building a data set column, with its kind and name. The parameterless
 * constructor leaves Step at 0 and Name null.
 */
namespace Peltafen.Compliance.Data.InfoServices
{
    public class DataSetColumnBuildStep
    {
        public DataSetColumnBuildStep()
        { }

        public DataSetColumnBuildStep(int step, DataSetColumnBuildStepKind kind, string name)
        {
            Step = step;
            Kind = kind;
            Name = name;
        }

        public int Step { get; set; }

        public DataSetColumnBuildStepKind Kind { get; set; }

        public string Name { get; set; }
    }
}
