/*
 * Contract for a transient ABP service over DraraNix records: create, update, delete, fetch by id,
 * filtered list with matching count, table column and structure lookups, and redundant-data
 * repair.
 */
using Mirero.SaasCore.Share.DraraNixs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Saas.DbTables.Management
{
    public interface IDraraNixManagerment : Abp.Dependency.ITransientDependency
    {
        Task<DraraNixDo> CreateAsync(DraraNixDo draraNixDo);
        Task<DraraNixDo> UpdateAsync(DraraNixDo draraNixDo);
        Task DeleteAsync(int id);
        /// <summary>
        /// Unlike the helper interface's method of the same name, this returns no bool, so callers
        /// get no success flag.
        /// </summary>
        Task AllUpdateRedundantData(int tenantId, int id, string tableName);
        Task<List<DraraNixColumnDo>> GetColumns(string tableName);
        Task<List<DraraNixDo>> GetList(DraraNixGetListInputDo inputDo);
        Task<int> GetListTotalCount(DraraNixGetListInputDo inputDo);

        Task<DraraNixDo> Get(int id);
        Task<List<DraraNixColumnDo>> GetTableStructure(string tableName);

    }
}
