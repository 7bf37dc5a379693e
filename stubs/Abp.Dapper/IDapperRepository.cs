// Stand-in for the Abp.Dapper package, which the package registry does not serve: only the members
// that this project calls.
using Abp.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Abp.Dapper.Repositories
{
    public interface IDapperRepository<TEntity, TPrimaryKey> where TEntity : class, IEntity<TPrimaryKey>
    {
        int Execute(string sql, object param = null);

        IEnumerable<T> Query<T>(string sql, object param = null);

        IEnumerable<TEntity> Query(string sql, object param = null);

        Task<IEnumerable<TEntity>> QueryAsync(string sql, object param = null);

        /// <summary>Returns null where no row has the id.</summary>
        Task<TEntity> GetAsync(TPrimaryKey id);

        Task<IEnumerable<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>pageNumber counts from 0; sortingProperty names a property of the entity.</summary>
        Task<IEnumerable<TEntity>> GetAllPagedAsync(Expression<Func<TEntity, bool>> predicate, int pageNumber, int itemsPerPage, string sortingProperty, bool ascending = true);

        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity);

        Task UpdateAsync(TEntity entity);

        Task DeleteAsync(TEntity entity);

        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }
}
