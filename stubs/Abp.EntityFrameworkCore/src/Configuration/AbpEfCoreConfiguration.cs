// Stand-in for the Abp.EntityFrameworkCore package (not served here): keeps the AddDbContext actions.
using System;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Configuration
{
    /// <summary>
    /// Keeps the actions in this object's dictionary, whereas ABP's class registers each one in the
    /// IoC container.
    /// </summary>
    public class AbpEfCoreConfiguration : IAbpEfCoreConfiguration
    {
        private readonly ConcurrentDictionary<Type, Delegate> _configurers = new ConcurrentDictionary<Type, Delegate>();

        public void AddDbContext<TDbContext>(Action<AbpDbContextConfiguration<TDbContext>> action)
            where TDbContext : DbContext
        {
            _configurers[typeof(TDbContext)] = action ?? throw new ArgumentNullException(nameof(action));
        }

        public Action<AbpDbContextConfiguration<TDbContext>> GetDbContextConfigurer<TDbContext>()
            where TDbContext : DbContext
        {
            return _configurers.TryGetValue(typeof(TDbContext), out var action)
                ? (Action<AbpDbContextConfiguration<TDbContext>>)action
                : null;
        }
    }
}
