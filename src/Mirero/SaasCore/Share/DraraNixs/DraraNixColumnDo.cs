/*
 * Carries one column record with no behavior. The AutoMapper profile copies it to and from
 * DraraNixColumnEntity by matching property names.
 */
namespace Mirero.SaasCore.Share.DraraNixs
{
    public class DraraNixColumnDo
    {
        public int Id { get; set; }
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
