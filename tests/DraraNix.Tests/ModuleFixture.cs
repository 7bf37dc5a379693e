/*
 * Shared by every test in DraraNixManagermentTests through IClassFixture, so the module boots and
 * the catalogue is emptied once per class run, not once per test. Tests reach the module through
 * Managerment and BeginUnitOfWork. Execute and Scalar reach the database directly, each on its own
 * MySqlConnector connection outside any unit of work, to build live tables and count catalogue
 * rows.
 */
using Abp;
using Abp.Configuration.Startup;
using Abp.Domain.Uow;
using Castle.Core.Logging;
using Castle.Facilities.Logging;
using Dapper;
using MySqlConnector;
using Saas.DbTables;
using Saas.DbTables.Management;
using System;

namespace DraraNix.Tests
{
    /// <summary>
    /// Boots DraraNixModule as a host does, against the database named by SAAS_CONNECTION, with
    /// the catalogue emptied first.
    /// </summary>
    public class ModuleFixture : IDisposable
    {
        private readonly AbpBootstrapper bootstrapper = AbpBootstrapper.Create<DraraNixModule>();

        /// <summary>
        /// Null when SAAS_CONNECTION is unset.
        /// </summary>
        public string ConnectionString { get; } = Environment.GetEnvironmentVariable("SAAS_CONNECTION");

        public ModuleFixture()
        {
            // Added before Initialize, so components built during initialization get the console
            // logger; only Warn and above print.
            bootstrapper.IocManager.IocContainer.AddFacility<LoggingFacility>(f => f.LogUsing<ConsoleFactory>().WithLevel(LoggerLevel.Warn));
            bootstrapper.Initialize();
            // Set after Initialize and before the first catalogue query below.
            bootstrapper.IocManager.Resolve<IAbpStartupConfiguration>().DefaultNameOrConnectionString = ConnectionString;
            // Child tables are emptied before WELTENEX_DbTable, whose Ids their FId values hold.
            Execute("delete from WELTENEX_DbTableFKeyRelation; delete from WELTENEX_DbTableFKey; delete from WELTENEX_DbTableColumn; delete from WELTENEX_DbTable;");
        }

        /// <summary>
        /// Resolved from the container on each read; the tests read it once per instance.
        /// </summary>
        public IDraraNixManagerment Managerment => bootstrapper.IocManager.Resolve<IDraraNixManagerment>();

        public IUnitOfWorkCompleteHandle BeginUnitOfWork() => bootstrapper.IocManager.Resolve<IUnitOfWorkManager>().Begin();

        public void Execute(string sql, object param = null)
        {
            using (var connection = new MySqlConnection(ConnectionString)) connection.Execute(sql, param);
        }

        public T Scalar<T>(string sql, object param = null)
        {
            using (var connection = new MySqlConnection(ConnectionString)) return connection.ExecuteScalar<T>(sql, param);
        }

        /// <summary>
        /// Shuts the module down after the last test of the class.
        /// </summary>
        public void Dispose() => bootstrapper.Dispose();
    }
}
