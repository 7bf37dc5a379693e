/*
 * Stored copy rule of a described table: FId is the owning row's Id, RKeyColumnId the column
 * copied from.
 */
using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mirero.SaasCore.Share.DraraNixs
{
    [Table("WELTENEX_DbTableFKeyRelation")]
    public class DraraNixFKeyRelationEntity : Entity
    {
        public int FId { get; set; }
        public int FKeyId { get; set; }
        public int RColumnId { get; set; }
        public int RKeyColumnId { get; set; }
    }
}
