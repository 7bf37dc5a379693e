using Abp.Domain.Entities;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mirero.SaasCore.Share.DraraNixs
{
    /// <summary>
    /// Stored row of one described table. The lists are filled by mapping only; the child rows
    /// live in their own tables.
    /// </summary>
    [Table("WELTENEX_DbTable")]
    public class DraraNixEntity : Entity
    {
        public string DbTable { get; set; }
        public string DbTableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyColumnType { get; set; }
        public int TableInfoId { get; set; }
        public string Describe { get; set; }
        public List<DraraNixColumnEntity> TableColumns { get; set; }
        public List<DraraNixFKeyEntity> TableFKeys { get; set; }
        public List<DraraNixFKeyRelationEntity> TableFKeyRelations { get; set; }
    }
}
