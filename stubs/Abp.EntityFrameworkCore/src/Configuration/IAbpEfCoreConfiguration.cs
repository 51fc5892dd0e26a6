// Stand-in for the Abp.EntityFrameworkCore package (not served here): module configuration reached
// through Configuration.Modules.AbpEfCore().
using System;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Configuration
{
    public interface IAbpEfCoreConfiguration
    {
        /// <summary>Sets how the options of <typeparamref name="TDbContext"/> are built (provider, connection).</summary>
        void AddDbContext<TDbContext>(Action<AbpDbContextConfiguration<TDbContext>> action)
            where TDbContext : DbContext;

        /// <summary>The action given to AddDbContext for <typeparamref name="TDbContext"/>, or null.</summary>
        Action<AbpDbContextConfiguration<TDbContext>> GetDbContextConfigurer<TDbContext>()
            where TDbContext : DbContext;
    }
}
