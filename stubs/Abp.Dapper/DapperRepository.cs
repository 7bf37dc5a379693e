// Stand-in for the Abp.Dapper package, which the package registry does not serve: runs each call
// through Dapper on a MySqlConnector connection to ABP's DefaultNameOrConnectionString.
using Abp.Configuration.Startup;
using Abp.Domain.Entities;
using Dapper;
using MySqlConnector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace Abp.Dapper.Repositories
{
    public class DapperRepository<TEntity, TPrimaryKey> : IDapperRepository<TEntity, TPrimaryKey> where TEntity : class, IEntity<TPrimaryKey>
    {
        private static readonly string Table = typeof(TEntity).GetCustomAttribute<TableAttribute>().Name;

        // Stored columns: every property but the lists of child entities.
        private static readonly PropertyInfo[] Columns = typeof(TEntity).GetProperties()
            .Where(p => p.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(p.PropertyType)).ToArray();

        /// <summary>
        /// Only == and &gt; translate here, plus &amp;&amp; and string.Contains in Where; the
        /// Abp.Dapper package's expression translator also takes !=, &lt;, &lt;=, &gt;= and ||.
        /// </summary>
        private static readonly Dictionary<ExpressionType, string> Operators = new Dictionary<ExpressionType, string>
        {
            [ExpressionType.Equal] = "=",
            [ExpressionType.GreaterThan] = ">",
        };

        private readonly IAbpStartupConfiguration configuration;

        public DapperRepository(IAbpStartupConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Each call opens a new connection to DefaultNameOrConnectionString as it stands at that
        /// moment. Abp.Dapper instead runs on the active unit of work's connection and transaction,
        /// so in this stub no query or write joins the unit of work's transaction.
        /// </summary>
        private MySqlConnection Open() => new MySqlConnection(configuration.DefaultNameOrConnectionString);

        public int Execute(string sql, object param = null)
        {
            using (var connection = Open()) return connection.Execute(sql, param);
        }

        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            using (var connection = Open()) return connection.Query<T>(sql, param);
        }

        public IEnumerable<TEntity> Query(string sql, object param = null) => Query<TEntity>(sql, param);

        public async Task<IEnumerable<TEntity>> QueryAsync(string sql, object param = null)
        {
            using (var connection = Open()) return await connection.QueryAsync<TEntity>(sql, param);
        }

        public async Task<TEntity> GetAsync(TPrimaryKey id)
        {
            return (await QueryAsync($"select * from {Table} where Id = @id", new { id })).FirstOrDefault();
        }

        public Task<IEnumerable<TEntity>> GetAllAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var parameters = new DynamicParameters();
            return QueryAsync($"select * from {Table} where {Where(predicate.Body, parameters)}", parameters);
        }

        public Task<IEnumerable<TEntity>> GetAllPagedAsync(Expression<Func<TEntity, bool>> predicate, int pageNumber, int itemsPerPage, string sortingProperty, bool ascending = true)
        {
            var sorting = typeof(TEntity).GetProperty(sortingProperty) ?? throw new ArgumentException($"{typeof(TEntity).Name} has no property {sortingProperty}");
            var parameters = new DynamicParameters(new { skip = pageNumber * itemsPerPage, take = itemsPerPage });
            return QueryAsync($"select * from {Table} where {Where(predicate.Body, parameters)} order by `{sorting.Name}` {(ascending ? "asc" : "desc")} limit @take offset @skip", parameters);
        }

        public async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var parameters = new DynamicParameters();
            using (var connection = Open()) return await connection.ExecuteScalarAsync<int>($"select count(*) from {Table} where {Where(predicate.Body, parameters)}", parameters);
        }

        public async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            // A transient Id is left to AUTO_INCREMENT; a set one is written as it is.
            var columns = Columns.Where(p => p.Name != nameof(entity.Id) || !entity.IsTransient()).ToList();
            var sql = $"insert into {Table} ({string.Join(",", columns.Select(p => $"`{p.Name}`"))}) values ({string.Join(",", columns.Select(p => "@" + p.Name))})";
            using (var connection = Open())
            {
                // Held open, so LAST_INSERT_ID reads this session's insert.
                await connection.OpenAsync();
                await connection.ExecuteAsync(sql, entity);
                if (entity.IsTransient()) entity.Id = await connection.ExecuteScalarAsync<TPrimaryKey>("select LAST_INSERT_ID()");
            }
            return entity.Id;
        }

        public async Task UpdateAsync(TEntity entity)
        {
            var sets = Columns.Where(p => p.Name != nameof(entity.Id)).Select(p => $"`{p.Name}` = @{p.Name}");
            using (var connection = Open()) await connection.ExecuteAsync($"update {Table} set {string.Join(",", sets)} where Id = @Id", entity);
        }

        public async Task DeleteAsync(TEntity entity)
        {
            using (var connection = Open()) await connection.ExecuteAsync($"delete from {Table} where Id = @Id", entity);
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var parameters = new DynamicParameters();
            using (var connection = Open()) await connection.ExecuteAsync($"delete from {Table} where {Where(predicate.Body, parameters)}", parameters);
        }

        /// <summary>
        /// Turns a predicate into SQL: comparisons of an entity property with a value, joined by
        /// &amp;&amp;, and string.Contains as LIKE. Values are read from the expression and passed
        /// as parameters.
        /// </summary>
        private static string Where(Expression node, DynamicParameters parameters)
        {
            switch (node)
            {
                case BinaryExpression binary when binary.NodeType == ExpressionType.AndAlso:
                    return $"({Where(binary.Left, parameters)} and {Where(binary.Right, parameters)})";
                case BinaryExpression binary when Operators.ContainsKey(binary.NodeType):
                    var value = Value(binary.Right);
                    if (value == null && binary.NodeType == ExpressionType.Equal) return $"{Column(binary.Left)} is null";
                    return $"{Column(binary.Left)} {Operators[binary.NodeType]} {Parameter(value, parameters)}";
                case MethodCallExpression call when call.Method.DeclaringType == typeof(string) && call.Method.Name == nameof(string.Contains):
                    var text = ((string)Value(call.Arguments[0])).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                    return $"{Column(call.Object)} like {Parameter("%" + text + "%", parameters)}";
            }
            throw new NotSupportedException($"No SQL for the predicate {node}");
        }

        private static string Column(Expression node)
        {
            if (node is MemberExpression member && member.Expression is ParameterExpression) return $"`{member.Member.Name}`";
            throw new NotSupportedException($"{node} is not a property of {typeof(TEntity).Name}");
        }

        private static object Value(Expression node) => Expression.Lambda(node).Compile().DynamicInvoke();

        private static string Parameter(object value, DynamicParameters parameters)
        {
            var name = "@p" + parameters.ParameterNames.Count();
            parameters.Add(name, value);
            return name;
        }
    }
}
