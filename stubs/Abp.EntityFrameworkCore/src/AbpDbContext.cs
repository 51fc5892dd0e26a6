// Stand-in for the Abp.EntityFrameworkCore package (not served here): the base DbContext that
// applies ABP's entity concepts (soft delete, tenant filters, audit fields, tenant id, Guid ids).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Base class for the application's DbContexts. Adds global query filters for
    /// <see cref="ISoftDelete"/>, <see cref="IMustHaveTenant"/> and <see cref="IMayHaveTenant"/>
    /// that follow the data filters of the current unit of work, and fills audit fields,
    /// tenant ids and Guid ids when saving.
    /// </summary>
    public abstract class AbpDbContext : DbContext
    {
        /// <summary>Key of the unit of work item where Abp's HardDelete extensions list entities to remove for real.</summary>
        private const string HardDeleteItemKey = "HardDelete";

        private static readonly MethodInfo ConfigureGlobalFiltersMethodInfo =
            typeof(AbpDbContext).GetMethod(nameof(ConfigureGlobalFilters), BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Session used for audit user ids and, outside a unit of work, the tenant id. Property-injected.</summary>
        public IAbpSession AbpSession { get; set; }

        /// <summary>Gives the current unit of work, whose filters and tenant id the query filters follow. Property-injected.</summary>
        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }

        /// <summary>Creates ids for new entities with a Guid key left empty.</summary>
        public IGuidGenerator GuidGenerator { get; set; }

        protected AbpDbContext(DbContextOptions options)
            : base(options)
        {
            AbpSession = NullAbpSession.Instance;
            GuidGenerator = SequentialGuidGenerator.Instance;
        }

        /// <summary>The current unit of work, or null outside one (or when the context was created by hand).</summary>
        protected virtual IActiveUnitOfWork CurrentUnitOfWork => CurrentUnitOfWorkProvider?.Current;

        /// <summary>Outside a unit of work the filters are off: the caller filters by hand.</summary>
        protected virtual bool IsSoftDeleteFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.SoftDelete) == true;

        protected virtual bool IsMustHaveTenantFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.MustHaveTenant) == true;

        protected virtual bool IsMayHaveTenantFilterEnabled =>
            CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.MayHaveTenant) == true;

        /// <summary>The tenant of the current unit of work (as set by SetTenantId), else the session's.</summary>
        protected virtual int? CurrentTenantId => GetCurrentTenantIdOrNull();

        protected virtual int? GetCurrentTenantIdOrNull()
        {
            var unitOfWork = CurrentUnitOfWork;
            if (unitOfWork != null)
            {
                return unitOfWork.GetTenantId();
            }

            return AbpSession?.TenantId;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
            {
                if (entityType.BaseType != null || entityType.IsOwned() || entityType.ClrType == null)
                {
                    continue;
                }

                ConfigureGlobalFiltersMethodInfo
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(this, new object[] { modelBuilder });
            }
        }

        protected void ConfigureGlobalFilters<TEntity>(ModelBuilder modelBuilder)
            where TEntity : class
        {
            var filter = CreateFilterExpression<TEntity>();
            if (filter != null)
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
            }
        }

        protected virtual Expression<Func<TEntity, bool>> CreateFilterExpression<TEntity>()
            where TEntity : class
        {
            Expression<Func<TEntity, bool>> expression = null;

            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> softDeleteFilter =
                    e => !IsSoftDeleteFilterEnabled || !((ISoftDelete)e).IsDeleted;
                expression = softDeleteFilter;
            }

            if (typeof(IMustHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> mustHaveTenantFilter =
                    e => !IsMustHaveTenantFilterEnabled || ((IMustHaveTenant)e).TenantId == CurrentTenantId;
                expression = expression == null ? mustHaveTenantFilter : CombineExpressions(expression, mustHaveTenantFilter);
            }

            if (typeof(IMayHaveTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> mayHaveTenantFilter =
                    e => !IsMayHaveTenantFilterEnabled || ((IMayHaveTenant)e).TenantId == CurrentTenantId;
                expression = expression == null ? mayHaveTenantFilter : CombineExpressions(expression, mayHaveTenantFilter);
            }

            return expression;
        }

        protected static Expression<Func<T, bool>> CombineExpressions<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var leftBody = new ReplaceParameterVisitor(left.Parameters[0], parameter).Visit(left.Body);
            var rightBody = new ReplaceParameterVisitor(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(leftBody, rightBody), parameter);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        /// <summary>
        /// Fills creation, modification and deletion fields, the tenant id of new entities and empty
        /// Guid ids, and turns the deletion of an <see cref="ISoftDelete"/> entity into an update.
        /// </summary>
        protected virtual void ApplyAbpConcepts()
        {
            if (ChangeTracker.AutoDetectChangesEnabled)
            {
                ChangeTracker.DetectChanges();
            }

            var userId = AbpSession?.UserId;
            var tenantId = GetCurrentTenantIdOrNull();

            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        CheckAndSetId(entry);
                        SetTenantIdIfNotSet(entry.Entity, tenantId);
                        SetCreationAuditProperties(entry.Entity, userId);
                        break;
                    case EntityState.Modified:
                        SetModificationAuditProperties(entry.Entity, userId);
                        if (entry.Entity is ISoftDelete softDeleted && softDeleted.IsDeleted &&
                            entry.Property(nameof(ISoftDelete.IsDeleted)).IsModified)
                        {
                            SetDeletionAuditProperties(entry.Entity, userId);
                        }
                        break;
                    case EntityState.Deleted:
                        if (entry.Entity is ISoftDelete && !IsHardDeleteEntry(entry, tenantId))
                        {
                            entry.State = EntityState.Modified;
                            ((ISoftDelete)entry.Entity).IsDeleted = true;
                            SetModificationAuditProperties(entry.Entity, userId);
                            SetDeletionAuditProperties(entry.Entity, userId);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// True when Abp's HardDelete/HardDeleteAsync listed this entity in the unit of work's items;
        /// the entry is taken off the list.
        /// </summary>
        protected virtual bool IsHardDeleteEntry(EntityEntry entry, int? tenantId)
        {
            var unitOfWork = CurrentUnitOfWork;
            if (unitOfWork?.Items == null ||
                !unitOfWork.Items.TryGetValue(HardDeleteItemKey, out var value) ||
                value is not ICollection<string> hardDeleteKeys)
            {
                return false;
            }

            var key = EntityHelper.GetHardDeleteKey(entry.Entity, tenantId);
            return hardDeleteKeys.Remove(key);
        }

        protected virtual void CheckAndSetId(EntityEntry entry)
        {
            if (entry.Entity is IEntity<Guid> entity && entity.Id == Guid.Empty)
            {
                entity.Id = GuidGenerator.Create();
            }
        }

        protected virtual void SetTenantIdIfNotSet(object entity, int? tenantId)
        {
            if (!tenantId.HasValue)
            {
                return;
            }

            if (entity is IMustHaveTenant mustHaveTenant && mustHaveTenant.TenantId == 0)
            {
                mustHaveTenant.TenantId = tenantId.Value;
            }
            else if (entity is IMayHaveTenant mayHaveTenant && mayHaveTenant.TenantId == null)
            {
                mayHaveTenant.TenantId = tenantId;
            }
        }

        protected virtual void SetCreationAuditProperties(object entity, long? userId)
        {
            if (entity is IHasCreationTime hasCreationTime && hasCreationTime.CreationTime == default)
            {
                hasCreationTime.CreationTime = Clock.Now;
            }

            if (entity is ICreationAudited creationAudited && creationAudited.CreatorUserId == null &&
                userId.HasValue && IsUserOfEntityTenant(entity))
            {
                creationAudited.CreatorUserId = userId;
            }
        }

        protected virtual void SetModificationAuditProperties(object entity, long? userId)
        {
            if (entity is IHasModificationTime hasModificationTime)
            {
                hasModificationTime.LastModificationTime = Clock.Now;
            }

            if (entity is IModificationAudited modificationAudited)
            {
                modificationAudited.LastModifierUserId = userId.HasValue && IsUserOfEntityTenant(entity) ? userId : null;
            }
        }

        protected virtual void SetDeletionAuditProperties(object entity, long? userId)
        {
            if (entity is IHasDeletionTime hasDeletionTime && hasDeletionTime.DeletionTime == null)
            {
                hasDeletionTime.DeletionTime = Clock.Now;
            }

            if (entity is IDeletionAudited deletionAudited && deletionAudited.DeleterUserId == null &&
                userId.HasValue && IsUserOfEntityTenant(entity))
            {
                deletionAudited.DeleterUserId = userId;
            }
        }

        /// <summary>
        /// A user id is written on a tenant's entity only when the session user belongs to that
        /// tenant (a host user's id means nothing in a tenant's rows and the other way round).
        /// </summary>
        protected virtual bool IsUserOfEntityTenant(object entity)
        {
            var sessionTenantId = AbpSession?.TenantId;

            if (entity is IMustHaveTenant mustHaveTenant)
            {
                return mustHaveTenant.TenantId == sessionTenantId;
            }

            if (entity is IMayHaveTenant mayHaveTenant)
            {
                return mayHaveTenant.TenantId == sessionTenantId;
            }

            return true;
        }

        private sealed class ReplaceParameterVisitor : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ReplaceParameterVisitor(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                return node == _from ? _to : base.VisitParameter(node);
            }
        }
    }
}
