using System.Threading.Tasks;

namespace Mirero.Saas.DraraNix
{
    /// <summary>
    /// 冗余数据
    /// </summary>
    public interface IUpdateRedundantDataServiceHelper
    {
        /// <summary>
        /// 一键修复冗余数据
        /// </summary>
        Task<bool> AllUpdateRedundantData(int tenantId, int id, string tableName);
    }
}
