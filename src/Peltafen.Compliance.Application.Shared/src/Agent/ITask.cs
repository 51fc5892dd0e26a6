using System;
using Peltafen.Compliance.Agent.Configuration;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// A kind of background task a tenant can launch and configure: its names, the job type that
    /// runs it and the options its configuration offers.
    /// </summary>
    public interface ITask
    {
        string Name { get; }

        string FriendlyName { get; }

        string Description { get; }

        /// <summary>
        /// The format of a run's display name.
        /// </summary>
        string InstanceNameFormat { get; }

        Type JobType { get; }

        ConfigurationOptions GetConfigurationOptions(int? tenantId);
    }
}
