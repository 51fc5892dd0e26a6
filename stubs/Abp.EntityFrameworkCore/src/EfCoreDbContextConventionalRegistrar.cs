// Stand-in for the Abp.EntityFrameworkCore package (not served here): registers the AbpDbContext
// classes of each assembly registered by convention, and a repository for every entity of their DbSets.
using System;
using System.Linq;
using System.Reflection;
using Abp.Dependency;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.EntityFrameworkCore.Repositories;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Registers repositories during each assembly's conventional registration, so an AbpDbContext
    /// in an assembly never registered that way gets none. ABP instead does this in its EF Core
    /// module's Initialize for every AbpDbContext its type finder locates, and it also honours
    /// AutoRepositoryTypes on the context, which this stub ignores.
    /// </summary>
    public class EfCoreDbContextConventionalRegistrar : IConventionalDependencyRegistrar
    {
        public void RegisterAssembly(IConventionalRegistrationContext context)
        {
            var dbContextTypes = context.Assembly.GetTypes()
                .Where(type => type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition &&
                               typeof(AbpDbContext).IsAssignableFrom(type));

            foreach (var dbContextType in dbContextTypes)
            {
                if (!context.IocManager.IsRegistered(dbContextType))
                {
                    context.IocManager.Register(dbContextType, DependencyLifeStyle.Transient);
                }

                RegisterRepositories(context.IocManager, dbContextType);
            }
        }

        /// <summary>
        /// IRepository&lt;TEntity, TKey&gt; (and IRepository&lt;TEntity&gt; for int keys) for each
        /// DbSet&lt;TEntity&gt; property whose entity implements IEntity&lt;TKey&gt;, unless the
        /// service is already registered.
        /// </summary>
        public static void RegisterRepositories(IIocManager iocManager, Type dbContextType)
        {
            var entityTypes = dbContextType
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.PropertyType.IsGenericType &&
                                   property.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(property => property.PropertyType.GetGenericArguments()[0])
                .Distinct();

            foreach (var entityType in entityTypes)
            {
                var primaryKeyType = entityType.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))
                    .Select(i => i.GetGenericArguments()[0])
                    .FirstOrDefault();

                if (primaryKeyType == null)
                {
                    continue;
                }

                if (primaryKeyType == typeof(int))
                {
                    Register(
                        iocManager,
                        typeof(IRepository<>).MakeGenericType(entityType),
                        typeof(EfCoreRepositoryBase<,>).MakeGenericType(dbContextType, entityType));
                }

                Register(
                    iocManager,
                    typeof(IRepository<,>).MakeGenericType(entityType, primaryKeyType),
                    typeof(EfCoreRepositoryBase<,,>).MakeGenericType(dbContextType, entityType, primaryKeyType));
            }
        }

        private static void Register(IIocManager iocManager, Type serviceType, Type implementationType)
        {
            if (iocManager.IsRegistered(serviceType))
            {
                return;
            }

            iocManager.IocContainer.Register(
                Component.For(serviceType)
                    .ImplementedBy(implementationType)
                    .Named(Guid.NewGuid().ToString("N"))
                    .LifestyleTransient());
        }
    }
}
