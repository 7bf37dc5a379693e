/*
 * Carries one foreign-key record and maps by name onto DraraNixFKeyEntity. The redundant-data
 * query reads same-named fields: FKeyColumnId is the referenced source column and FColumnId the
 * referencing column.
 */
namespace Mirero.SaasCore.Share.DraraNixs
{
    public class DraraNixFKeyDo
    {
        public int Id { get; set; }
        public int FId { get; set; }
        public virtual string FKeySourceTableName { get; set; }
        public virtual string FKeySourceTableAlias { get; set; }
        public virtual string FColumnName { get; set; }
        public virtual string FColumnAlias { get; set; }
        public virtual int FColumnId { get; set; }
        public virtual string FKeySourceTableColumnName { get; set; }
        public virtual string FKeSourceTableColumnAlias { get; set; }
        public virtual int FKeyColumnId { get; set; }
        public virtual string Describe { get; set; }
    }
}
