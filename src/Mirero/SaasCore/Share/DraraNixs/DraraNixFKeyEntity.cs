/*
 * Stored foreign key of a described table: FId is the owning table row's Id, FKeyColumnId the
 * source column's Id.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mirero.SaasCore.Share.DraraNixs
{
    [Table("WELTENEX_DbTableFKey")]
    public class DraraNixFKeyEntity : Entity
    {
        public int FId { get; set; }
        public int FColumnId { get; set; }
        public int FKeyColumnId { get; set; }
        public string Describe { get; set; }
    }
}
