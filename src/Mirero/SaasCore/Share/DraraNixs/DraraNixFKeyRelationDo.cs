/*
 * Carries one record of a column copied along a foreign key, mapped by name to
 * DraraNixFKeyRelationEntity. In the redundant-data query, FKeyId selects the foreign key,
 * RColumnId is the target column that receives the copy, and RKeyColumnId is the source column
 * read.
 */
namespace Mirero.SaasCore.Share.DraraNixs
{
    public class DraraNixFKeyRelationDo
    {
        public int Id { get; set; }
        public virtual int FId { get; set; }
        public virtual string RColumnSourceTableName { get; set; }
        public virtual string RColumnSourceTableAlias { get; set; }
        public virtual string FColumnName { get; set; }
        public virtual string FColumnAlias { get; set; }
        public virtual int FKeyId { get; set; }
        public virtual string RColumnName { get; set; }
        public virtual string RColumnAlias { get; set; }
        public virtual int RColumnId { get; set; }
        public virtual string RColumnSourceTableColumnName { get; set; }
        public virtual string RColumnSourceTableColumnAlias { get; set; }
        public virtual int RKeyColumnId { get; set; }
    }
}
