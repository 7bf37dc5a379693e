/*
 * Filter and paging options for listing tables. With no caller values, it asks for PageNumber 0
 * with 10 items per page, sorted by Id with Ascending false.
 */
namespace Mirero.SaasCore.Share.DraraNixs
{
    public class DraraNixGetListInputDo
    {
        public string DbTableName { get; set; }
        public string DbTableAlias { get; set; }
        public int DbTableInfo { get; set; }
        public string Describe { get; set; }
        public int PageNumber { get; set; } = 0;
        public int ItemsPerPage { get; set; } = 10;
        public bool Ascending { get; set; } = false;
        public string SortingProperty { get; set; } = "Id";
    }
}
