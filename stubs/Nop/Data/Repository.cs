// Stands in for the nopCommerce host: Nop.Data (the data provider over one SQLite file and the entity repository).
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Data.Sqlite;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data
{
    /// <summary>The one SQLite file of the host, reached through linq2db with Microsoft.Data.Sqlite</summary>
    public partial class NopDataProvider
    {

        private readonly MappingSchema _mappingSchema = new();

        public NopDataProvider(string dataFilePath)
        {
            DataFilePath = Path.GetFullPath(dataFilePath);
            ConnectionString = new SqliteConnectionStringBuilder
            {
                DataSource = DataFilePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                DefaultTimeout = 60
            }.ToString();
            _mappingSchema.AddMetadataReader(new EntityMetadataReader());
            Options = new DataOptions().UseSQLite(ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(_mappingSchema);
        }

        public string DataFilePath { get; }

        public string ConnectionString { get; }

        public DataOptions Options { get; }

        public MappingSchema MappingSchema => _mappingSchema;

        /// <summary>A connection for one unit of work (dispose it)</summary>
        public DataConnection CreateDataConnection() => new(Options);

        /// <summary>A query over the entity's table; the connection opens and closes with each query</summary>
        public IQueryable<TEntity> GetTable<TEntity>() where TEntity : class
        {
            return new DataContext(Options).GetTable<TEntity>();
        }

        public async Task CreateTableIfNotExistsAsync<TEntity>() where TEntity : class
        {
            await using var db = CreateDataConnection();
            await db.CreateTableAsync<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
        }
    }

    public partial interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        Task<TEntity> GetByIdAsync(int? id);

        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue);

        /// <param name="publishEvent">kept for the host's signature; no entity events are published by the stand-in</param>
        Task InsertAsync(TEntity entity, bool publishEvent = true);

        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        Task DeleteAsync(TEntity entity, bool publishEvent = true);

        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

        /// <returns>the number of rows deleted</returns>
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    public partial class EntityRepository<TEntity>(NopDataProvider dataProvider) : IRepository<TEntity> where TEntity : BaseEntity
    {
        public virtual IQueryable<TEntity> Table => dataProvider.GetTable<TEntity>();

        public virtual async Task<TEntity> GetByIdAsync(int? id) =>
            id is null or 0 ? null : await LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(Table, entity => entity.Id == id.Value);

        public virtual async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
        {
            if (ids == null || ids.Count == 0)
                return new List<TEntity>();

            var found = (await LinqToDB.Async.AsyncExtensions.ToListAsync(Table.Where(entity => ids.Contains(entity.Id))))
                .ToDictionary(entity => entity.Id);
            return ids.Where(found.ContainsKey).Select(id => found[id]).ToList();
        }

        public virtual async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = func != null ? func(Table) : Table;
            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = dataProvider.CreateDataConnection();
            entity.Id = await db.InsertWithInt32IdentityAsync(entity);
        }

        public virtual async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entities);
            await using var db = dataProvider.CreateDataConnection();
            await using var transaction = await db.BeginTransactionAsync();
            foreach (var entity in entities)
                entity.Id = await db.InsertWithInt32IdentityAsync(entity);
            await transaction.CommitAsync();
        }

        /// <summary>
        /// publishEvent is ignored here. nopCommerce publishes an entity-updated event when it is
        /// true.
        /// </summary>
        public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = dataProvider.CreateDataConnection();
            await db.UpdateAsync(entity);
        }

        /// <summary>
        /// Removes the row outright and ignores publishEvent. The nopCommerce repository instead
        /// marks entities that implement ISoftDeletedEntity as deleted and updates them. It also
        /// publishes an entity-deleted event when publishEvent is true.
        /// </summary>
        public virtual async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await using var db = dataProvider.CreateDataConnection();
            await db.DeleteAsync(entity);
        }

        /// <summary>
        /// This also deletes the rows by Id for every entity type. nopCommerce marks soft-deletable
        /// entities as deleted rather than removing them.
        /// </summary>
        public virtual async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entities);
            var ids = entities.Select(entity => entity.Id).ToList();
            await DeleteAsync(entity => ids.Contains(entity.Id));
        }

        public virtual async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            ArgumentNullException.ThrowIfNull(predicate);
            await using var db = dataProvider.CreateDataConnection();
            return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }
    }
}
