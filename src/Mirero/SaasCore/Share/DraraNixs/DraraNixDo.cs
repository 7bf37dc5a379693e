/*
 * Carries one table record together with its columns, foreign keys and foreign-key relations. The
 * AutoMapper profile maps the three Entry lists to the entity's TableColumns, TableFKeys and
 * TableFKeyRelations and back.
 */
using System.Collections.Generic;

namespace Mirero.SaasCore.Share.DraraNixs
{
    public class DraraNixDo
    {
        public int Id { get; set; }      
        public string DbTable { get; set; }
        public string DbTableName { get; set; }
        public string KeyColumn { get; set; }
        public string KeyColumnType { get; set; }
        public int TableInfoId { get; set; }
        public string Describe { get; set; }
        public List<DraraNixColumnDo> TableColumnEntry { get; set; }
        public List<DraraNixFKeyDo> TableFKeyEntry { get; set; }
        public List<DraraNixFKeyRelationDo> FKeyRelationEntry { get; set; }
    }
}
