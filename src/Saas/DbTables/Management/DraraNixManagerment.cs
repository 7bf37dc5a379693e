/*
 * Keeps a stored description of database tables as a head row plus three kinds of entry rows that
 * point back to it through FId: columns, foreign keys, and redundant-field relations. Create and
 * update write the head first and then the entries in column, foreign-key, relation order. The
 * order matters because each write stores the generated Id back into the passed-in object, and the
 * next kind resolves its links by finding those objects by column name. Update compares stored
 * entries with the incoming ones, deletes the missing ones after reference checks, and writes only
 * rows that differ. Reads rebuild the same shape and add the names and aliases of the tables and
 * columns that a key points to.
 */
using Abp.Dapper.Repositories;
using Abp.Dependency;
using Abp.ObjectMapping;
using Mirero.Saas.DraraNix;
using Mirero.SaasCore.Share.DraraNixs;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using Abp.Specifications;
using Castle.Core.Internal;
using Castle.Core.Logging;

namespace Saas.DbTables.Management
{
    /// <summary>
    /// Registered as transient, so each resolve gets a fresh instance; it holds no state of its own
    /// beyond the injected services.
    /// </summary>
    public class DraraNixManagerment : IDraraNixManagerment, ITransientDependency
    {
        /// <summary>
        /// Head rows; each describes one table, and its Id is the FId that every entry row of that
        /// table carries.
        /// </summary>
        protected readonly IDapperRepository<DraraNixEntity, int> _repository;

        /// <summary>
        /// Column entry rows of every head; also queried across heads when checking whether a
        /// column is still referenced.
        /// </summary>
        protected readonly IDapperRepository<DraraNixColumnEntity, int> _columnRepository;

        /// <summary>
        /// Foreign-key entry rows: FColumnId names a column of this head, FKeyColumnId a column of
        /// the table the key points to.
        /// </summary>
        protected readonly IDapperRepository<DraraNixFKeyEntity, int> _fKeyRepository;

        /// <summary>
        /// Redundant-field rows: RColumnId is a column of this head, RKeyColumnId a column of the
        /// source table, and FKeyId the foreign-key row they go through.
        /// </summary>
        protected readonly IDapperRepository<DraraNixFKeyRelationEntity, int> _fKeyRelationRepository;

        private readonly IUpdateRedundantDataServiceHelper updateRedundantDataServiceHelper;

        private readonly IObjectMapper objectMapper;

        private readonly ILogger logger;

        public DraraNixManagerment(IDapperRepository<DraraNixEntity, int> repository,
            IDapperRepository<DraraNixColumnEntity, int> columnRepository,
            IDapperRepository<DraraNixFKeyEntity, int> fKeyRepository,
            IDapperRepository<DraraNixFKeyRelationEntity, int> fKeyRelationRepository,
            IUpdateRedundantDataServiceHelper updateRedundantDataServiceHelper,
            IObjectMapper objectMapper,
            ILogger logger)
        {
            _repository = repository;
            _columnRepository = columnRepository;
            _fKeyRepository = fKeyRepository;
            _fKeyRelationRepository = fKeyRelationRepository;
            this.updateRedundantDataServiceHelper = updateRedundantDataServiceHelper;
            this.objectMapper = objectMapper;
            this.logger = logger;
        }

        /// <summary>
        /// Hands the tenant, head Id and table name straight to the helper; nothing here reads or
        /// changes entry rows.
        /// </summary>
        public virtual async Task AllUpdateRedundantData(int tenantId, int id, string tableName)
        {
            await updateRedundantDataServiceHelper.AllUpdateRedundantData(tenantId, id, tableName);
        }

        /// <summary>
        /// Each filter is optional, and an empty string or default value leaves the predicate as it
        /// is. As written, the DbTableName input is matched against the DbTable property and
        /// DbTableAlias against the DbTableName property. For example, DbTableName "order" with the
        /// rest empty gives Id &gt; 0 AND DbTable contains "order".
        /// </summary>
        public virtual async Task<List<DraraNixDo>> GetList(DraraNixGetListInputDo inputDo)
        {
            // Id > 0 is the seed every And clause is attached to, so the predicate is never empty.
            var expression = (Expression<Func<DraraNixEntity, bool>>)(g => g.Id > 0);
            expression = string.IsNullOrEmpty(inputDo.DbTableName) ? expression : expression.And(a => a.DbTable.Contains(inputDo.DbTableName));
            expression = string.IsNullOrEmpty(inputDo.DbTableAlias) ? expression : expression.And(a => a.DbTableName.Contains(inputDo.DbTableAlias));
            // DbTableInfo equal to its type's default means no filter on TableInfoId.
            expression = inputDo.DbTableInfo == default ? expression : expression.And(a => a.TableInfoId == inputDo.DbTableInfo);
            expression = string.IsNullOrEmpty(inputDo.Describe) ? expression : expression.And(a => a.Describe.Contains(inputDo.Describe));

            // The repository does the paging and sorting, with page number, page size, sort
            // property and direction taken unchanged from the input.
            var entityList = await _repository.GetAllPagedAsync(expression, inputDo.PageNumber, inputDo.ItemsPerPage, inputDo.SortingProperty, inputDo.Ascending);

            return objectMapper.Map<List<DraraNixDo>>(entityList.ToList());
        }

        /// <summary>
        /// Builds the same predicate as GetList so the count matches the rows that paging walks
        /// over; a filter added to one must be added to the other.
        /// </summary>
        public virtual async Task<int> GetListTotalCount(DraraNixGetListInputDo inputDo)
        {
            var expression = (Expression<Func<DraraNixEntity, bool>>)(g => g.Id > 0);
            expression = string.IsNullOrEmpty(inputDo.DbTableName) ? expression : expression.And(a => a.DbTable.Contains(inputDo.DbTableName));
            expression = string.IsNullOrEmpty(inputDo.DbTableAlias) ? expression : expression.And(a => a.DbTableName.Contains(inputDo.DbTableAlias));
            expression = inputDo.DbTableInfo == default ? expression : expression.And(a => a.TableInfoId == inputDo.DbTableInfo);
            expression = string.IsNullOrEmpty(inputDo.Describe) ? expression : expression.And(a => a.Describe.Contains(inputDo.Describe));

            return await _repository.CountAsync(expression);
        }

        /// <summary>
        /// Looks up columns by the exact stored DbTable name, not by Id. Only Id, Column and
        /// ColumnName are selected, so every other field of the returned items keeps its default.
        /// An unknown name yields an empty list.
        /// </summary>
        public virtual async Task<List<DraraNixColumnDo>> GetColumns(string tableName)
        {
            #region sql
            var sql = @"
select 
    columnnTable.`Id` as `Id`
    ,columnnTable.`Column` as `Column`
    ,columnnTable.`ColumnName` as `ColumnName`
from 
    WELTENEX_DbTable dbTable 
    inner join WELTENEX_DbTableColumn columnnTable on dbTable.Id = columnnTable.FId 
where dbTable.DbTable = @tableName";
            #endregion

            // The name is passed as a query parameter, not spliced into the SQL text.
            var source = await _columnRepository.QueryAsync(sql, new { tableName });

            return objectMapper.Map<List<DraraNixColumnDo>>(source);
        }

        /// <summary>
        /// The checks run before the try block, so their exceptions reach the caller unwrapped.
        /// Anything failing after that is logged and rethrown as a plain Exception whose message
        /// starts with a fixed text.
        /// </summary>
        public virtual async Task<DraraNixDo> CreateAsync(DraraNixDo draraNixDo)
        {
            await createCheck(draraNixDo);

            try
            {
                var headEntity = objectMapper.Map<DraraNixEntity>(draraNixDo);

                var headId = await _repository.InsertAndGetIdAsync(headEntity);

                // Copying the new Id back lets the caller see the stored head's Id in the returned
                // object.
                draraNixDo.Id = headId;

                // Columns go first: each insert writes its new Id into the row object, and the
                // foreign-key step below finds those same objects by column name to take
                // FColumnId.
                foreach (var row in draraNixDo.TableColumnEntry)
                {
                    await insertOrUpdateTableColumnEntry(headId, row);
                }

                foreach (var row in draraNixDo.TableFKeyEntry)
                {
                    await insertOrUpdateTableFKeyEntry(headId, draraNixDo.TableColumnEntry, row);
                }

                // Runs last because it reads FKeyId from TableFKeyEntry and RColumnId from
                // TableColumnEntry, and those Ids are set only by the two loops above.
                foreach (var row in draraNixDo.FKeyRelationEntry)
                {
                    await insertOrUpdateFKeyRelationEntry(headId, draraNixDo.TableColumnEntry, draraNixDo.TableFKeyEntry, row);
                }

                return draraNixDo;
            }
            catch (Exception e)
            {
                logger.Error("创建【单据数据表结构】", e);
                throw new Exception("创建【单据数据表结构】发生错误:" + e.Message);
            }
        }

        /// <summary>
        /// Id 0 means a new head; a positive Id is accepted only if no head has it yet, and a
        /// negative one is refused. Every entry row must be new, and no head may already use the
        /// same DbTable, matched exactly.
        /// </summary>
        private async Task createCheck(DraraNixDo draraNixDo)
        {
            if (draraNixDo.Id != 0)
            {
                if (draraNixDo.Id < 0)
                {
                    throw new Exception("非法Id");
                }

                var exists = await _repository.GetAsync(draraNixDo.Id);

                if (exists != null)
                {
                    throw new Exception(string.Format("Id：{0} 已存在，违反数据库主键唯一性，不允许多次创建数据。", draraNixDo.Id));
                }
            }

            if (draraNixDo.TableColumnEntry.Any(a => a.Id != 0)
                || draraNixDo.TableFKeyEntry.Any(a => a.Id != 0)
                || draraNixDo.FKeyRelationEntry.Any(a => a.Id != 0))
            {
                throw new Exception("分录信息存在非法Id。创建时不应该存在Id不等于0的行");
            }

            // Any existing head with the same DbTable refuses the create, whatever its Id.
            var existSource = await _repository.GetAllAsync(g => g.DbTable == draraNixDo.DbTable);
            if (existSource.Count() > 0)
            {
                throw new Exception("已经存在【" + draraNixDo.DbTable + "】不允许重复新增");
            }
        }

        /// <summary>
        /// Validation before the try block throws unwrapped; errors inside it, including the entry
        /// checks, are logged and rethrown with a prefixed message. Rows missing from the input are
        /// deleted, and rows with Id 0 are inserted. Rows with an Id are updated only when they
        /// differ from the stored copy.
        /// </summary>
        public virtual async Task<DraraNixDo> UpdateAsync(DraraNixDo draraNixDo)
        {
            #region 更新前检查
            // Only a stored head can be updated; with Id 0 the entry rows would be written under
            // FId 0, which no head has.
            if (draraNixDo.Id <= 0)
            {
                throw new Exception("更新操作单据Id必须大于0！");
            }

            var oldDbEntity = await _repository.GetAsync(draraNixDo.Id);

            if (oldDbEntity == null)
            {
                throw new Exception(string.Format("Id：{0} 不存在", draraNixDo.Id));
            }

            // DbTable stays unique, as on create: no other row may hold the new name.
            var existSource = await _repository.GetAllAsync(g => g.DbTable == draraNixDo.DbTable);
            // The head being updated may keep its own name; only a match on another Id counts.
            if (existSource.Any(a => a.Id != draraNixDo.Id))
            {
                throw new Exception("已经存在【" + draraNixDo.DbTable + "】不允许重复");
            }
            #endregion

            try
            {
                var headEntity = objectMapper.Map<DraraNixEntity>(draraNixDo);

                // 更新单据头
                await _repository.UpdateAsync(headEntity);

                //Tip 更新过程为：删除分录 -> 然后逐行更新分录

                // 获取原表的冗余字段分录数据
                var oldTableFKeyRelations = await _fKeyRelationRepository.GetAllAsync(x => x.FId == draraNixDo.Id);

                // A stored row counts as deleted when no incoming row carries its Id. Example:
                // with stored Ids 5 and 6 and incoming rows with Id 5 and 0, row 6 is deleted, row
                // 5 is compared, and the Id 0 row is inserted.
                var deletedFKeyRelationEntry = oldTableFKeyRelations.Where(w => !draraNixDo.FKeyRelationEntry.Any(a => a.Id == w.Id)).ToList();

                // 获取原表的外键分录
                var oldTableFKeyEntry = await _fKeyRepository.GetAllAsync(x => x.FId == draraNixDo.Id);

                var deletedFKeyEntry = oldTableFKeyEntry.Where(w => !draraNixDo.TableFKeyEntry.Any(a => a.Id == w.Id)).ToList();

                // Checked against every stored relation of this head, including those this request
                // drops. A foreign key is therefore refused while any stored relation uses it as
                // FKeyId.
                checkUpdateDeleteFKeyEntry(deletedFKeyEntry, oldTableFKeyRelations.ToList());

                // 获取原表的字段分录
                var oldTableColumnEntry = await _columnRepository.GetAllAsync(x => x.FId == draraNixDo.Id);

                var deletedTableColumnEntry = oldTableColumnEntry.Where(w => !draraNixDo.TableColumnEntry.Any(a => a.Id == w.Id)).ToList();

                // Looks across all heads for foreign keys or relations that point at a dropped
                // column, and throws one combined message when any is found.
                checkUpdateDeleteColumnEntry(deletedTableColumnEntry);

                // An entry row may carry only the Id of a row this table holds; a row of another
                // table would be moved here and overwritten.
                if (draraNixDo.TableColumnEntry.Any(a => a.Id != 0 && !oldTableColumnEntry.Any(o => o.Id == a.Id))
                    || draraNixDo.TableFKeyEntry.Any(a => a.Id != 0 && !oldTableFKeyEntry.Any(o => o.Id == a.Id))
                    || draraNixDo.FKeyRelationEntry.Any(a => a.Id != 0 && !oldTableFKeyRelations.Any(o => o.Id == a.Id)))
                {
                    throw new Exception("分录信息存在非法Id。更新时Id不等于0的行必须是本单据已有的分录");
                }

                // Note 删除
                foreach (var row in deletedFKeyRelationEntry) await _fKeyRelationRepository.DeleteAsync(row);

                // Deletes run relation, then foreign key, then column, so each kind is removed
                // before the kind it points at.
                foreach (var row in deletedFKeyEntry) await _fKeyRepository.DeleteAsync(row);

                foreach (var row in deletedTableColumnEntry) await _columnRepository.DeleteAsync(row);

                // Note 添加或修改
                foreach (var row in draraNixDo.TableColumnEntry)
                {
                    // entityEquals compares only properties that the DTO and entity share by name,
                    // so DTO-only properties are ignored. A row equal to a stored row is skipped
                    // and keeps its Id, which the later lookups by name still use.
                    if (!oldTableColumnEntry.Any(a => entityEquals(a, row)))
                    {
                        await insertOrUpdateTableColumnEntry(draraNixDo.Id, row);
                    }
                }

                // Runs after the column loop, so columns added in this request already carry their
                // new Ids when FColumnId is resolved by name.
                foreach (var row in draraNixDo.TableFKeyEntry)
                {
                    if (!oldTableFKeyEntry.Any(a => entityEquals(a, row)))
                    {
                        await insertOrUpdateTableFKeyEntry(draraNixDo.Id, draraNixDo.TableColumnEntry, row);
                    }
                }

                // A changed foreign-key row keeps its Id and a new one got its Id in the loop
                // above, so FKeyId resolves for both.
                foreach (var row in draraNixDo.FKeyRelationEntry)
                {
                    if (!oldTableFKeyRelations.Any(a => entityEquals(a, row)))
                    {
                        await insertOrUpdateFKeyRelationEntry(draraNixDo.Id, draraNixDo.TableColumnEntry, draraNixDo.TableFKeyEntry, row);
                    }
                }

                return draraNixDo;
            }
            catch (Exception e)
            {
                logger.Error("更新【单据数据表结构】", e);
                throw new Exception("更新【单据数据表结构】发生错误:" + e.Message);
            }
        }

        /// <summary>
        /// Id 0 skips the existence check, and the deletes below then run with FId 0 and Id 0. A
        /// negative Id or a missing head throws before anything is deleted.
        /// </summary>
        public virtual async Task DeleteAsync(int id)
        {
            var oldDbEntity = new DraraNixEntity();
            if (id != 0)
            {
                if (id < 0)
                {
                    throw new Exception("更新操作单据Id必须大于0！");
                }

                oldDbEntity = await _repository.GetAsync(id);

                if (oldDbEntity == null)
                {
                    throw new Exception(string.Format("Id：{0} 不存在", id));
                }
            }

            // Note 删除外键关系分录
            var oldTableFKeyRelations = await _fKeyRelationRepository.GetAllAsync(x => x.FId == id);

            foreach (var row in oldTableFKeyRelations) await _fKeyRelationRepository.DeleteAsync(row);

            // Note 删除外键分录
            var oldTableFKeyEntry = await _fKeyRepository.GetAllAsync(x => x.FId == id);

            foreach (var row in oldTableFKeyEntry) await _fKeyRepository.DeleteAsync(row);

            // Note 删除字段分录
            var oldTableColumnEntry = await _columnRepository.GetAllAsync(x => x.FId == id);

            // This table's own foreign keys and relations are gone by now, so only a column that
            // another table still uses as a foreign-key target or redundant source refuses the
            // delete.
            checkUpdateDeleteColumnEntry(oldTableColumnEntry.ToList());

            // Columns are deleted after the reference check, and the head row goes last, once none
            // of its entry rows is left.
            foreach (var row in oldTableColumnEntry) await _columnRepository.DeleteAsync(row);

            // Note 删除单据
            await _repository.DeleteAsync(d => d.Id == id);
        }

        /// <summary>
        /// Rebuilds the head with its three entry lists. The order matters: foreign keys take
        /// column names from the column list, and relations need both lists.
        /// </summary>
        public virtual async Task<DraraNixDo> Get(int id)
        {
            var header = await _repository.GetAsync(id);

            var billHeadDo = objectMapper.Map<DraraNixDo>(header);

            // Note 表头-TableColumnEntry
            billHeadDo.TableColumnEntry = await buildTableColumnsEntryEntityWhenGet(billHeadDo);

            // Note 表头-TableFKeyEntry
            billHeadDo.TableFKeyEntry = await buildTableFKeyEntryEntityWhenGet(billHeadDo, billHeadDo.TableColumnEntry);

            // Note 表头-FKeyRelationEntry
            billHeadDo.FKeyRelationEntry = await buildTableFKeyRelationEntryEntityWhenGet(billHeadDo, billHeadDo.TableColumnEntry, billHeadDo.TableFKeyEntry);

            return billHeadDo;
        }

        /// <summary>
        /// Only COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_KEY and COLUMN_DEFAULT are used, and Id
        /// and ColumnName of each result stay unset. DATA_TYPE holds the bare type, such as
        /// varchar, without a length. A table that does not exist yields an empty list.
        /// </summary>
        public virtual async Task<List<DraraNixColumnDo>> GetTableStructure(string tableName)
        {
            var sql = @"
SELECT 
    distinct *
FROM 
	INFORMATION_SCHEMA.COLUMNS 
WHERE 
	TABLE_NAME = @tableName
	AND TABLE_SCHEMA = DATABASE()";

            // Reads the live schema of the named table in the connection's own database.
            // COLUMN_KEY comes from MySQL's INFORMATION_SCHEMA layout, and "PRI" there marks a
            // primary-key column.
            var dynamicSet = _repository.Query<dynamic>(sql, new { tableName });

            var result = new List<DraraNixColumnDo>();

            foreach (var row in dynamicSet)
            {
                result.Add(new DraraNixColumnDo
                {
                    Column = row.COLUMN_NAME,
                    ColumnType = row.DATA_TYPE,
                    IsMayNull = row.IS_NULLABLE.ToString() == "YES",
                    IsPrimaryKey = row.COLUMN_KEY.ToString() == "PRI",
                    DefaultValue = row.COLUMN_DEFAULT,
                });
            }

            return result;
        }

        #region 私有方法

        /// <summary>
        /// 获取字段信息
        /// </summary>
        /// <param name="billHeadDo"></param>
        /// <returns></returns>
        private async Task<List<DraraNixColumnDo>> buildTableColumnsEntryEntityWhenGet(DraraNixDo billHeadDo)
        {
            // Loads every column row whose FId is this head and maps each one as stored, with no
            // extra lookups.
            var source = await _columnRepository.GetAllAsync(x => x.FId == billHeadDo.Id);

            if (source.Count() == 0) return new List<DraraNixColumnDo>();

            var result = new List<DraraNixColumnDo>();

            foreach (var row in source)
            {
                var entryDo = objectMapper.Map<DraraNixColumnDo>(row);

                result.Add(entryDo);
            }

            return result;
        }

        /// <summary>
        /// 获取外键信息
        /// </summary>
        /// <param name="billHeadDo"></param>
        /// <param name="draraNixColumnDos"></param>
        /// <returns></returns>
        private async Task<List<DraraNixFKeyDo>> buildTableFKeyEntryEntityWhenGet(DraraNixDo billHeadDo, List<DraraNixColumnDo> draraNixColumnDos)
        {
            var source = await _fKeyRepository.GetAllAsync(x => x.FId == billHeadDo.Id);

            // Returning early also keeps the source lookup from building an IN clause with an
            // empty list, which MySQL rejects as a syntax error.
            if (source.Count() == 0) return new List<DraraNixFKeyDo>();

            var result = new List<DraraNixFKeyDo>();

            #region 补充说明的数据
            // Two batched queries rather than one per row: Item1 holds the heads of the referenced
            // columns, and Item2 holds the referenced columns.
            var (dbSource, columnSource) = getTableFKeyEntrySource(source);
            #endregion

            foreach (var row in source)
            {
                #region 构建实体
                var tableFKeyEntryDoRow = objectMapper.Map<DraraNixFKeyDo>(row);
                #endregion

                // FKeyColumnId points into another head's columns; that column's FId then selects
                // the head, which gives the source table's name and alias.
                var columnSourceRow = columnSource.FirstOrDefault(f => f.Id == tableFKeyEntryDoRow.FKeyColumnId);
                var dbSourceRow = dbSource.FirstOrDefault(f => f.Id == columnSourceRow.FId);
                tableFKeyEntryDoRow.FKeySourceTableName = dbSourceRow.DbTable;
                tableFKeyEntryDoRow.FKeySourceTableAlias = dbSourceRow.DbTableName;

                // The key's own column is taken from this head's column list by FColumnId.
                tableFKeyEntryDoRow.FColumnName = draraNixColumnDos.FirstOrDefault(f => f.Id == row.FColumnId).Column;
                tableFKeyEntryDoRow.FColumnAlias = draraNixColumnDos.FirstOrDefault(f => f.Id == row.FColumnId).ColumnName;
                tableFKeyEntryDoRow.FKeySourceTableColumnName = columnSourceRow.Column;
                tableFKeyEntryDoRow.FKeSourceTableColumnAlias = columnSourceRow.ColumnName;

                result.Add(tableFKeyEntryDoRow);
            }

            return result;
        }

        /// <summary>
        /// 获取冗余字段信息
        /// </summary>
        /// <param name="billHeadDo"></param>
        /// <param name="draraNixColumnDos"></param>
        /// <param name="draraNixFKeyDos"></param>
        /// <returns></returns>
        private async Task<List<DraraNixFKeyRelationDo>> buildTableFKeyRelationEntryEntityWhenGet(DraraNixDo billHeadDo, List<DraraNixColumnDo> draraNixColumnDos, List<DraraNixFKeyDo> draraNixFKeyDos)
        {
            var source = await _fKeyRelationRepository.GetAllAsync(x => x.FId == billHeadDo.Id);

            // Same early return as for foreign keys, for the same reason of avoiding an empty IN
            // list.
            if (source.Count() == 0) return new List<DraraNixFKeyRelationDo>();

            var result = new List<DraraNixFKeyRelationDo>();

            #region 补充说明的数据
            var (tableSource, columnSource) = getTableFKeyRelationsEntrySource(source);
            #endregion

            foreach (var row in source)
            {
                #region 构建实体
                var fKeyRelationDoRow = objectMapper.Map<DraraNixFKeyRelationDo>(row);
                #endregion

                // RKeyColumnId is the source column in another table; its FId selects that table's
                // head.
                var columnSourceRow = columnSource.FirstOrDefault(f => f.Id == row.RKeyColumnId);
                var dbSourceRow = tableSource.FirstOrDefault(f => f.Id == columnSourceRow.FId);
                fKeyRelationDoRow.RColumnSourceTableName = dbSourceRow.DbTable;
                fKeyRelationDoRow.RColumnSourceTableAlias = dbSourceRow.DbTableName;

                // The foreign-key column is reached in two steps: FKeyId gives the foreign-key
                // row, and its FColumnId gives the column in this head. Example: FKeyId 3 leads to
                // the key row with FColumnId 10, which leads to column 10's Column and ColumnName.
                fKeyRelationDoRow.FColumnName = draraNixColumnDos.FirstOrDefault(f => f.Id == draraNixFKeyDos.FirstOrDefault(ff => ff.Id == row.FKeyId).FColumnId).Column;
                fKeyRelationDoRow.FColumnAlias = draraNixColumnDos.FirstOrDefault(f => f.Id == draraNixFKeyDos.FirstOrDefault(ff => ff.Id == row.FKeyId).FColumnId).ColumnName;

                // RColumnId is the column of this head that holds the copied value.
                fKeyRelationDoRow.RColumnName = draraNixColumnDos.FirstOrDefault(f => f.Id == row.RColumnId).Column;
                fKeyRelationDoRow.RColumnAlias = draraNixColumnDos.FirstOrDefault(f => f.Id == row.RColumnId).ColumnName;
                fKeyRelationDoRow.RColumnSourceTableColumnName = columnSourceRow.Column;
                fKeyRelationDoRow.RColumnSourceTableColumnAlias = columnSourceRow.ColumnName;

                result.Add(fKeyRelationDoRow);
            }

            return result;
        }
        #endregion

        #region 获取更新界面列表所需的数据

        /// <summary>
        /// 获取更新界面列表所需的数据
        /// </summary>
        /// <param name="tableFKeyEntryEntity"></param>
        /// <returns></returns>
        private Tuple<List<DraraNixEntity>, List<DraraNixColumnEntity>> getTableFKeyEntrySource(IEnumerable<DraraNixFKeyEntity> tableFKeyEntryEntity)
        {
            // The table name comes from the [Table] attribute on the entity type, so the SQL
            // follows the entity mapping.
            var columnSourceTableName = AttributesUtil.GetAttribute<TableAttribute>(typeof(DraraNixColumnEntity)).Name;
            // The Ids are ints joined with commas. For example, FKeyColumnIds 12 and 15 give where
            // Id in (12,15); repeated Ids do no harm in an IN list.
            var columnSourceSql = "select * from " + columnSourceTableName + " where Id in (" + String.Join<int>(",", tableFKeyEntryEntity.Select(s => s.FKeyColumnId)) + ")";
            var columnSourceResult = _columnRepository.Query(columnSourceSql).ToList();

            var dbSourceTableName = AttributesUtil.GetAttribute<TableAttribute>(typeof(DraraNixEntity)).Name;
            // The second query loads the heads those columns belong to, through each column's FId.
            var dbSourceSql = "select * from " + dbSourceTableName + " where Id in (" + String.Join<int>(",", columnSourceResult.Select(s => s.FId)) + ")";
            var dbSourceResult = _repository.Query(dbSourceSql).ToList();

            return new Tuple<List<DraraNixEntity>, List<DraraNixColumnEntity>>(dbSourceResult, columnSourceResult);
        }

        /// <summary>
        /// 获取更新界面列表所需的数据
        /// </summary>
        /// <param name="tableFKeyRelationsEntryEntity"></param>
        /// <returns></returns>
        private Tuple<List<DraraNixEntity>, List<DraraNixColumnEntity>> getTableFKeyRelationsEntrySource(IEnumerable<DraraNixFKeyRelationEntity> tableFKeyRelationsEntryEntity)
        {
            // Works the same as the foreign-key lookup, keyed on RKeyColumnId instead of
            // FKeyColumnId.
            var columnSourceTableName = AttributesUtil.GetAttribute<TableAttribute>(typeof(DraraNixColumnEntity)).Name;
            var columnSourceSql = "select * from " + columnSourceTableName + " where Id in (" + String.Join<int>(",", tableFKeyRelationsEntryEntity.Select(s => s.RKeyColumnId)) + ")";
            var columnSourceResult = _columnRepository.Query(columnSourceSql).ToList();

            var dbSourceTableName = AttributesUtil.GetAttribute<TableAttribute>(typeof(DraraNixEntity)).Name;
            var dbSourceSql = "select * from " + dbSourceTableName + " where Id in (" + String.Join<int>(",", columnSourceResult.Select(s => s.FId)) + ")";
            var dbSourceResult = _repository.Query(dbSourceSql).ToList();

            return new Tuple<List<DraraNixEntity>, List<DraraNixColumnEntity>>(dbSourceResult, columnSourceResult);
        }
        #endregion

        #region 写入和更新分录

        /// <summary>
        /// 更新
        /// </summary>
        private async Task insertOrUpdateTableColumnEntry(int fId, DraraNixColumnDo draraNixColumnDo)
        {
            // Note 设置FId和HeadId的关联关系
            draraNixColumnDo.FId = fId;

            #region 构建表体实体
            var entryEntity = objectMapper.Map<DraraNixColumnEntity>(draraNixColumnDo);
            #endregion

            // An Id above 0 means a stored row to update; any other value inserts.
            if (entryEntity.Id > 0)
            {
                await _columnRepository.UpdateAsync(entryEntity);
                return;
            }

            // The new Id is written back to the DTO so that foreign-key and relation rows of the
            // same request can resolve this column.
            var insertedId = await _columnRepository.InsertAndGetIdAsync(entryEntity);
            draraNixColumnDo.Id = insertedId;
        }

        /// <summary>
        /// 更新表体外键
        /// </summary>
        private async Task insertOrUpdateTableFKeyEntry(int fId, List<DraraNixColumnDo> draraNixColumnDos, DraraNixFKeyDo draraNixFKeyDo)
        {
            // Note 设置FId和HeadId的关联关系
            draraNixFKeyDo.FId = fId;

            // Note 外键字段的ColumnId
            var draraNixColumnDo = draraNixColumnDos.FirstOrDefault(f => f.Column.Equals(draraNixFKeyDo.FColumnName));

            // The match is on the exact Column text, case-sensitive; a name not present in this
            // request's column list stops the write.
            if (draraNixColumnDo == null)
            {
                throw new Exception($"外键列名：【{draraNixFKeyDo.FColumnName}】在字段分录中不存在");
            }

            // FColumnId is always replaced from the column list, whatever the input carried;
            // FKeyColumnId is kept as given.
            draraNixFKeyDo.FColumnId = draraNixColumnDo.Id;

            #region 构建表体实体
            var entryEntity = objectMapper.Map<DraraNixFKeyEntity>(draraNixFKeyDo);
            #endregion

            if (entryEntity.Id > 0)
            {
                await _fKeyRepository.UpdateAsync(entryEntity);
                return;
            }

            // Writing the new Id back lets relation rows resolve FKeyId to this row.
            var insertedId = await _fKeyRepository.InsertAndGetIdAsync(entryEntity);
            draraNixFKeyDo.Id = insertedId;
        }

        /// <summary>
        /// 更新表体冗余字段
        /// </summary>
        private async Task insertOrUpdateFKeyRelationEntry(int fId, List<DraraNixColumnDo> draraNixColumnDos, List<DraraNixFKeyDo> draraNixFKeyDos, DraraNixFKeyRelationDo draraNixFKeyRelationDo)
        {
            // Note 设置FId和HeadId的关联关系
            draraNixFKeyRelationDo.FId = fId;

            // Note 冗余字段的ColumnId
            var draraNixColumnDo = draraNixColumnDos.FirstOrDefault(f => f.Column.Equals(draraNixFKeyRelationDo.RColumnName));

            // RColumnName must match a Column in this request's column list exactly.
            if (draraNixColumnDo == null)
            {
                throw new Exception($"冗余字段列名：【{draraNixFKeyRelationDo.RColumnName}】在字段分录中不存在");
            }

            draraNixFKeyRelationDo.RColumnId = draraNixColumnDo.Id;

            // Note 外键字段的在表中ColumnId
            var fkeyRow = draraNixFKeyDos.FirstOrDefault(f => f.FColumnName.Equals(draraNixFKeyRelationDo.FColumnName));

            // The foreign key is found by its FColumnName, so if two foreign-key rows are on the
            // same column, the first one is used.
            if (fkeyRow == null)
            {
                throw new Exception($"冗余字段列名：【{draraNixFKeyRelationDo.RColumnName}】在外键分录中不存在");
            }

            // FKeyId comes from the matched foreign-key row, which already has its Id because
            // foreign keys are written before relations.
            draraNixFKeyRelationDo.FKeyId = fkeyRow.Id;

            #region 构建表体实体
            var entryEntity = objectMapper.Map<DraraNixFKeyRelationEntity>(draraNixFKeyRelationDo);
            #endregion

            if (entryEntity.Id > 0)
            {
                await _fKeyRelationRepository.UpdateAsync(entryEntity);
                return;
            }

            var insertedId = await _fKeyRelationRepository.InsertAndGetIdAsync(entryEntity);
            draraNixFKeyRelationDo.Id = insertedId;
        }
        #endregion

        /// <summary>
        /// Refuses to drop columns that any head's foreign keys name as FKeyColumnId or any head's
        /// relations name as RKeyColumnId. An empty list returns at once, which also avoids an
        /// empty IN clause. Both checks add to one message, formatted for HTML with &lt;br/&gt;
        /// breaks and thrown only at the end.
        /// </summary>
        private void checkUpdateDeleteColumnEntry(List<DraraNixColumnEntity> deletedTableColumnEntry)
        {
            if (deletedTableColumnEntry.Count <= 0) return;

            var ids = deletedTableColumnEntry.Select(s => s.Id).ToList();

            StringBuilder checkMessage = new StringBuilder();

            var sql = @"select t1.DbTable as tableName,t1.DbTableName as tableAlias,t2.FKeyColumnId as FKeyColumnId from WELTENEX_DbTable t1 inner join WELTENEX_DbTableFKey t2 on t1.Id = t2.FId where t2.FKeyColumnId in (" + string.Join(",", ids) + ")";
            var fKeyColumnIdResult = _repository.Query<dynamic>(sql).ToList();

            if (fKeyColumnIdResult.Count() > 0)
            {
                // Groups by referenced column, so each column gets one block listing every table
                // that points at it, written as alias(name) and joined by 、. Example: column 7
                // used by two tables gives one block naming both.
                fKeyColumnIdResult.GroupBy(g => g.FKeyColumnId, s => s).ToList().ForEach(item =>
                {
                    var columnName = deletedTableColumnEntry.FirstOrDefault(f => f.Id.Equals(item.Key)).Column;
                    var columnAlias = deletedTableColumnEntry.FirstOrDefault(f => f.Id.Equals(item.Key)).ColumnName;

                    checkMessage.AppendLine($"{columnAlias}({columnName})已被以下表标记为【外键】<br/>");
                    checkMessage.AppendLine(string.Join("、", item.Select(s => string.Format("{0}({1})", s.tableAlias, s.tableName))) + "<br/>");
                });

                checkMessage.AppendLine($"这个字段不允许删除<br/>");
            }


            // The second check covers tables that copy values from these columns as redundant
            // fields.
            sql = @"select t1.DbTable as tableName,t1.DbTableName as tableAlias,t2.RKeyColumnId as RKeyColumnId from WELTENEX_DbTable t1 inner join WELTENEX_DbTableFKeyRelation t2 on t1.Id = t2.FId where t2.RKeyColumnId in (" + string.Join(",", ids) + ")";
            var rKeyColumnIdResult = _repository.Query<dynamic>(sql).ToList();

            if (rKeyColumnIdResult.Count() > 0)
            {
                rKeyColumnIdResult.GroupBy(g => g.RKeyColumnId, s => s).ToList().ForEach(item =>
                {
                    var columnName = deletedTableColumnEntry.FirstOrDefault(f => f.Id.Equals(item.Key)).Column;
                    var columnAlias = deletedTableColumnEntry.FirstOrDefault(f => f.Id.Equals(item.Key)).ColumnName;

                    checkMessage.AppendLine($"{columnAlias}({columnName})已被以下表标记为【冗余字段】<br/>");
                    checkMessage.AppendLine(string.Join("、", item.Select(s => string.Format("{0}({1})", s.tableAlias, s.tableName))) + "<br/>");
                });

                checkMessage.AppendLine($"这个字段不允许删除<br/>");
            }

            // Throwing only here reports foreign-key and redundant-field uses together.
            if (checkMessage.Length > 0)
            {
                throw new Exception(checkMessage.ToString());
            }
        }

        /// <summary>
        /// Throws if any dropped foreign key is the FKeyId of one of the given relation rows; an
        /// empty drop list passes.
        /// </summary>
        private void checkUpdateDeleteFKeyEntry(List<DraraNixFKeyEntity> deletedFKeyEntry, List<DraraNixFKeyRelationEntity> oldTableFKeyRelations)
        {
            if (deletedFKeyEntry.Count > 0)
            {
                if (deletedFKeyEntry.Where(w => oldTableFKeyRelations.Any(a => a.FKeyId.Equals(w.Id))).ToList().Count() > 0)
                {
                    throw new Exception("外键字段已经被冗余字段标记为外键关系，不允许删除，请自行检查。");
                }
            }
        }

        /// <summary>
        /// Compares the public properties both objects have by name, using their runtime types, so
        /// a DTO and an entity can be compared. Values go through object.Equals: two nulls match,
        /// and boxed values of different types, such as int and long, do not. With no shared
        /// property the result is true.
        /// </summary>
        private bool entityEquals(object obj1, object obj2)
        {
            var properties1 = obj1.GetType().GetProperties().ToList();
            var properties2 = obj2.GetType().GetProperties().ToList();

            var sharedProperties = properties1.Where(w => properties2.Any(a => a.Name == w.Name));

            foreach (var row in sharedProperties)
            {
                var value1 = obj1.GetType().GetProperty(row.Name).GetValue(obj1, null);
                var value2 = obj2.GetType().GetProperty(row.Name).GetValue(obj2, null);

                if (!Equals(value1, value2))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
