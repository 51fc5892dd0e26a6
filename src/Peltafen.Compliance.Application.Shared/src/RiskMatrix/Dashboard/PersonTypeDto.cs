namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    /// <summary>
    /// A person type as shown on the risk matrix dashboard: its code and localized legend.
    /// </summary>
    public class PersonTypeDto
    {
        public string Code { get; set; }

        public string Legend { get; set; }
    }
}
