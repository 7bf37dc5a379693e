/*
 * Pushes a changed source row into the columns that other tables keep as copies of it.
 * getRedundantRelational first reads the copy relations registered for the source table from the
 * WELTENEX metadata tables. AllUpdateRedundantData then runs one MySQL-style UPDATE with INNER
 * JOIN per target table and join key. Each update runs in its own thread-pool task and its own
 * unit of work. The tasks share only the injected repository, unit-of-work manager and logger.
 */
using Abp.Dapper.Repositories;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.ObjectMapping;
using Abp.UI;
using Mirero.SaasCore.Share.DraraNixs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Abp.AutoMapper;
using Castle.Core.Logging;

namespace Mirero.Saas.DraraNix
{
    public class UpdateRedundantDataServiceHelper : IUpdateRedundantDataServiceHelper
    {
        /// <summary>
        /// Used here only to run raw SQL: the metadata query and every generated UPDATE go through
        /// it, whatever table they touch.
        /// </summary>
        protected readonly IDapperRepository<DraraNixEntity, int> _repository;
        protected readonly IDapperRepository<DraraNixColumnEntity, int> _columnRepository;
        protected readonly IDapperRepository<DraraNixFKeyEntity, int> _fKeyRepository;
        protected readonly IDapperRepository<DraraNixFKeyRelationEntity, int> _fKeyRelationRepository;
        /// <summary>
        /// Shared by all parallel tasks. Each Begin with RequiresNew opens a separate transaction,
        /// so one group's update can commit while another fails.
        /// </summary>
        private readonly IUnitOfWorkManager unitOfWorkManager;
        private readonly IObjectMapper objectMapper;
        private readonly ILogger logger;

        public UpdateRedundantDataServiceHelper(IDapperRepository<DraraNixEntity, int> repository
            , IDapperRepository<DraraNixColumnEntity, int> columnRepository
            , IDapperRepository<DraraNixFKeyEntity, int> fKeyRepository
            , IDapperRepository<DraraNixFKeyRelationEntity, int> fKeyRelationRepository
            , IUnitOfWorkManager unitOfWorkManager
            , IObjectMapper objectMapper
            , ILogger logger
            )
        {
            _repository = repository;
            _columnRepository = columnRepository;
            _fKeyRepository = fKeyRepository;
            _fKeyRelationRepository = fKeyRelationRepository;
            this.unitOfWorkManager = unitOfWorkManager;
            this.objectMapper = objectMapper;
            this.logger = logger;
        }

        /// <summary>
        /// Copies the configured redundant columns from the source row with this id into every
        /// table that holds copies, one parallel task per target table and foreign key. tenantId is
        /// not read.
        /// Returns true only when every task finishes; any failure is rethrown as a single
        /// Exception.
        /// </summary>
        public async Task<bool> AllUpdateRedundantData(int tenantId, int id, string tableName)
        {
            // This query finishes before any task starts. With no relations for tableName, no task
            // is added, WaitAll returns at once and the method returns true.
            var allReCollection = this.getRedundantRelational(tableName);
            var taskList = new List<Task>();
            // Grouping by target table and join keys lets one UPDATE set all copied columns joined
            // through the same foreign key. The source table is taken from the group's first row;
            // every row has the one source table that tableName names.
            foreach (var item in allReCollection.GroupBy(g=>new { g.TargetTableName, g.TargetFKeyColumnName, g.SourceFKeyColumnName },s=>s).ToList())
            {
                // Each task runs outside the caller's async flow and opens a unit of work of its
                // own, so its SQL does not go through the caller's unit of work, nor share it with
                // another task.
                using (ExecutionContext.SuppressFlow())
                taskList.Add(Task.Run(() =>
                {
                    // Each lambda captures its own item, because a foreach variable is new on
                    // every iteration, and shares the same id.
                    try
                    {
                        // Example: relations Name→CustomerName and Phone→CustomerPhone joined by
                        // Order.CustomerId = Customer.Id form one group. They give "update Order …
                        // set targetTable.`CustomerName` =
                        // sourceTable.`Name`,targetTable.`CustomerPhone` = sourceTable.`Phone`
                        // where sourceTable.Id = 5".
                        var sql = $@"
update {item.Key.TargetTableName} as targetTable
inner join {item.FirstOrDefault().SourceTableName} as sourceTable
on targetTable.{item.FirstOrDefault().TargetFKeyColumnName} = sourceTable.{item.FirstOrDefault().SourceFKeyColumnName}
set {string.Join(",",item.Select(s=>$@"targetTable.`{s.TargetTableFKeyRelationColumnName}` = sourceTable.`{s.SourceTableFKeyRelationColumnName}`")) }
where sourceTable.Id = {id}
";
                        // Complete must run before disposal, or the unit of work ends without
                        // committing the update.
                        using (var uow = unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
                        {
                            _repository.Execute(sql);
                            uow.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged inside the task so the record names the source table, then
                        // rethrown so WaitAll sees this task as faulted.
                        logger.Error($@"更新【{item.FirstOrDefault().SourceTableName}】冗余数据发生未知错误：{ex.Message}",ex);
                        throw new Exception($@"更新【{item.FirstOrDefault().SourceTableName}】冗余数据发生未知错误：{ex.Message}", ex);
                    }
                }));
            }
            try
            {
                // Blocks until every task ends. The method has no await, so it runs to completion
                // on the caller's thread before its task is returned.
                Task.WaitAll(taskList.ToArray());
            }
            catch (AggregateException ex)
            {
                // Example: two failed groups give entries "1、…" and "2、…", each with its stack
                // trace. Their messages come from the wrapping exceptions thrown in the tasks,
                // which already name the source table.
                StringBuilder stringBuilder = new StringBuilder();
                for (var i = 0; i < ex.InnerExceptions.Count; i++)
                {
                    stringBuilder.Append($@"{i + 1}、{ex.InnerExceptions[i].Message}
staclTrace:{ex.InnerExceptions[i].StackTrace}
");
                }
                logger.Error($@"更新冗余数据发生未知错误：{stringBuilder}",ex);
                throw new Exception($@"更新冗余数据发生未知错误：{stringBuilder}", ex);
            }
            catch (Exception ex)
            {
                logger.Error($@"更新冗余数据发生未知错误：{ex.Message}",ex);
                throw new Exception($@"更新冗余数据发生未知错误：{ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Returns one RedundantRelationalEntity per relation whose foreign key references a column
        /// of tableName. tableName is passed as a Dapper parameter.
        /// </summary>
        private List<RedundantRelationalEntity> getRedundantRelational(string tableName)
        {
            // The joins run: source column referenced by a foreign key (FKeyColumnId) → that key's
            // column in the target (FColumnId) → each relation of the key. RColumnId is the target
            // column written and RKeyColumnId the source column read. Grouping by relation Id
            // gives one row per relation.
            string sql = $@"
select 
	max(sourceTable.DbTable) as SourceTableName
	,max(sourceTableColumn.`Column`) as SourceFKeyColumnName
	,max(sourceTableFKeyRelationColumn.`Column`) as SourceTableFKeyRelationColumnName
	,max(targetTable.DbTable) as TargetTableName
	,max(targetTableFKeyColumn.`Column`) as TargetFKeyColumnName
	,max(targetTableFKeyRelationColumn.`Column`) as TargetTableFKeyRelationColumnName
from 
	WELTENEX_DbTable sourceTable
	inner join WELTENEX_DbTableColumn sourceTableColumn on sourceTable.Id = sourceTableColumn.FId
	inner join WELTENEX_DbTableFKey targetTableFKey on targetTableFKey.FKeyColumnId = sourceTableColumn.Id
	inner join WELTENEX_DbTableColumn targetTableFKeyColumn on targetTableFKey.FColumnId = targetTableFKeyColumn.Id
	inner join WELTENEX_DbTableFKeyRelation targetTableFKeyRelation on targetTableFKey.Id = targetTableFKeyRelation.FKeyId
	inner join WELTENEX_DbTableColumn targetTableFKeyRelationColumn on targetTableFKeyRelation.RColumnId = targetTableFKeyRelationColumn.Id
	inner join WELTENEX_DbTableColumn sourceTableFKeyRelationColumn on targetTableFKeyRelation.RKeyColumnId = sourceTableFKeyRelationColumn.Id
	inner join WELTENEX_DbTable targetTable on targetTableFKeyRelationColumn.FId = targetTable.Id
where sourceTable.DbTable = @tableName
group by targetTableFKeyRelation.Id;";
            // Switches the current unit of work to the host for this query and restores the tenant
            // on disposal. There must be an ambient unit of work for Current.
            using (unitOfWorkManager.Current.SetTenantId(null))
            {
                using (var uow = unitOfWorkManager.Begin(System.Transactions.TransactionScopeOption.RequiresNew))
                {
                    var queryResult = _repository.Query<RedundantRelationalEntity>(sql, new { tableName }).ToList();
                    uow.Complete();
                    return queryResult;
                }
            }
        }

        /// <summary>
        /// Dapper fills these by matching the query's column aliases to property names, so both
        /// sides must be renamed together.
        /// </summary>
        private class RedundantRelationalEntity
        {
            public string SourceTableName { get; set; }

            public string SourceFKeyColumnName { get; set; }

            public string SourceTableFKeyRelationColumnName { get; set; }

            public string TargetTableName { get; set; }

            public string TargetFKeyColumnName { get; set; }

            public string TargetTableFKeyRelationColumnName { get; set; }
        }
    }
}
