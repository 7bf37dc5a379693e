/*
 * Stored row of one column of a described table; FId holds the Id of the owning WELTENEX_DbTable
 * row, which the tests count child rows by.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mirero.SaasCore.Share.DraraNixs
{
    [Table("WELTENEX_DbTableColumn")]
    public class DraraNixColumnEntity : Entity
    {
        public int FId { get; set; }
        public string Column { get; set; }
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
        public bool IsMayNull { get; set; }
        public bool IsPrimaryKey { get; set; }
        public string DefaultValue { get; set; }
        public string Describe { get; set; }
    }
}
