namespace Peltafen.Compliance.Workflows.Processes
{
    /// <summary>
    /// One condition of a dynamic inbox filter: a member of the row, an operator (==, !=, &gt;,
    /// &gt;=, &lt;, &lt;=) and the index of its value in the request's parameters.
    /// </summary>
    public class DynamicFilter
    {
        public string Field { get; set; }

        public string Operator { get; set; }

        public int ParameterIndex { get; set; }
    }
}
