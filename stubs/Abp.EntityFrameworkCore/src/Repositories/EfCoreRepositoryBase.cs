// Stand-in for the Abp.EntityFrameworkCore package (not served here): the IRepository implementation
// on EF Core, working on the DbContext that IDbContextProvider gives (the unit of work's).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore.Repositories
{
    /// <summary>
    /// Implements neither IRepositoryWithDbContext nor ISupportsExplicitLoading, both of which
    /// ABP's class implements, so casting a repository to either fails here.
    /// </summary>
    public class EfCoreRepositoryBase<TDbContext, TEntity, TPrimaryKey> :
        AbpRepositoryBase<TEntity, TPrimaryKey>
        where TEntity : class, IEntity<TPrimaryKey>
        where TDbContext : DbContext
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>The DbContext of the current unit of work.</summary>
        public virtual TDbContext Context => _dbContextProvider.GetDbContext();

        /// <summary>The entity's DbSet in <see cref="Context"/>.</summary>
        public virtual DbSet<TEntity> Table => Context.Set<TEntity>();

        public virtual Task<TDbContext> GetContextAsync()
        {
            return _dbContextProvider.GetDbContextAsync();
        }

        public virtual async Task<DbSet<TEntity>> GetTableAsync()
        {
            return (await GetContextAsync()).Set<TEntity>();
        }

        public override IQueryable<TEntity> GetAll()
        {
            return GetAllIncluding();
        }

        public override async Task<IQueryable<TEntity>> GetAllAsync()
        {
            return await GetTableAsync();
        }

        public override IQueryable<TEntity> GetAllIncluding(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            return AddIncludes(Table, propertySelectors);
        }

        public override async Task<IQueryable<TEntity>> GetAllIncludingAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            return AddIncludes(await GetTableAsync(), propertySelectors);
        }

        private static IQueryable<TEntity> AddIncludes(IQueryable<TEntity> query, Expression<Func<TEntity, object>>[] propertySelectors)
        {
            if (propertySelectors != null)
            {
                foreach (var propertySelector in propertySelectors)
                {
                    query = query.Include(propertySelector);
                }
            }

            return query;
        }

        public override async Task<List<TEntity>> GetAllListAsync()
        {
            return await (await GetAllAsync()).ToListAsync(CancellationTokenProvider.Token);
        }

        public override async Task<List<TEntity>> GetAllListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).Where(predicate).ToListAsync(CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> SingleAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).SingleAsync(predicate, CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> FirstOrDefaultAsync(TPrimaryKey id)
        {
            return await (await GetAllAsync()).FirstOrDefaultAsync(CreateEqualityExpressionForId(id), CancellationTokenProvider.Token);
        }

        public override async Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).FirstOrDefaultAsync(predicate, CancellationTokenProvider.Token);
        }

        public override TEntity Insert(TEntity entity)
        {
            return Table.Add(entity).Entity;
        }

        public override async Task<TEntity> InsertAsync(TEntity entity)
        {
            return (await (await GetTableAsync()).AddAsync(entity, CancellationTokenProvider.Token)).Entity;
        }

        /// <summary>Inserts and, when the id is made by the database, saves at once to learn it.</summary>
        public override TPrimaryKey InsertAndGetId(TEntity entity)
        {
            entity = Insert(entity);

            if (entity.IsTransient())
            {
                Context.SaveChanges();
            }

            return entity.Id;
        }

        public override async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            entity = await InsertAsync(entity);

            if (entity.IsTransient())
            {
                await (await GetContextAsync()).SaveChangesAsync(CancellationTokenProvider.Token);
            }

            return entity.Id;
        }

        public override TEntity Update(TEntity entity)
        {
            AttachIfNot(entity);
            Context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override async Task<TEntity> UpdateAsync(TEntity entity)
        {
            var context = await GetContextAsync();
            AttachIfNot(context, entity);
            context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override void Delete(TEntity entity)
        {
            AttachIfNot(entity);
            Table.Remove(entity);
        }

        public override async Task DeleteAsync(TEntity entity)
        {
            var context = await GetContextAsync();
            AttachIfNot(context, entity);
            context.Set<TEntity>().Remove(entity);
        }

        /// <summary>Deletes the entity with this id, if there is one.</summary>
        public override void Delete(TPrimaryKey id)
        {
            var entity = GetFromChangeTrackerOrNull(Context, id) ?? FirstOrDefault(id);
            if (entity != null)
            {
                Delete(entity);
            }
        }

        public override async Task DeleteAsync(TPrimaryKey id)
        {
            var entity = GetFromChangeTrackerOrNull(await GetContextAsync(), id) ?? await FirstOrDefaultAsync(id);
            if (entity != null)
            {
                await DeleteAsync(entity);
            }
        }

        public override async Task<int> CountAsync()
        {
            return await (await GetAllAsync()).CountAsync(CancellationTokenProvider.Token);
        }

        public override async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).Where(predicate).CountAsync(CancellationTokenProvider.Token);
        }

        public override async Task<long> LongCountAsync()
        {
            return await (await GetAllAsync()).LongCountAsync(CancellationTokenProvider.Token);
        }

        public override async Task<long> LongCountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetAllAsync()).Where(predicate).LongCountAsync(CancellationTokenProvider.Token);
        }

        protected virtual void AttachIfNot(TEntity entity)
        {
            AttachIfNot(Context, entity);
        }

        protected virtual void AttachIfNot(TDbContext context, TEntity entity)
        {
            if (context.Entry(entity).State == EntityState.Detached)
            {
                context.Set<TEntity>().Attach(entity);
            }
        }

        private static TEntity GetFromChangeTrackerOrNull(TDbContext context, TPrimaryKey id)
        {
            return context.ChangeTracker.Entries<TEntity>()
                .Select(entry => entry.Entity)
                .FirstOrDefault(entity => EqualityComparer<TPrimaryKey>.Default.Equals(entity.Id, id));
        }
    }

    /// <summary>Repository for entities with an int primary key.</summary>
    public class EfCoreRepositoryBase<TDbContext, TEntity> : EfCoreRepositoryBase<TDbContext, TEntity, int>, IRepository<TEntity>
        where TEntity : class, IEntity<int>
        where TDbContext : DbContext
    {
        public EfCoreRepositoryBase(IDbContextProvider<TDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }
    }
}
