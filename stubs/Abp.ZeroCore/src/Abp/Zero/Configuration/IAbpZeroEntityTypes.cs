// Stand-in for the Abp.ZeroCore package (not served here): the user, role and tenant types the application chose.
using System;

namespace Abp.Zero.Configuration
{
    public interface IAbpZeroEntityTypes
    {
        Type User { get; set; }

        Type Role { get; set; }

        Type Tenant { get; set; }
    }

    public class AbpZeroEntityTypes : IAbpZeroEntityTypes
    {
        public Type User { get; set; }

        public Type Role { get; set; }

        public Type Tenant { get; set; }
    }
}
