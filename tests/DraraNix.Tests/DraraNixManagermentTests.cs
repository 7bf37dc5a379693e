/*
 * Exercises IDraraNixManagerment against a live database through the shared ModuleFixture. Each
 * test builds descriptions with Table, or a linked pair with CustomersAndOrders, calls one
 * managerment method, and checks what Get, GetColumns or direct SQL through the fixture then
 * shows. Refusals are checked by fragments of the exception message and, where it matters, by
 * reading the descriptions again to see them unchanged. Tests that need real rows create live
 * tables with fixture.Execute.
 */
using Abp.Domain.Uow;
using Mirero.SaasCore.Share.DraraNixs;
using Saas.DbTables.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DraraNix.Tests
{
    /// <summary>
    /// One class, so the tests that share the database run one at a time; each uses table names
    /// of its own.
    /// </summary>
    public class DraraNixManagermentTests : IClassFixture<ModuleFixture>, IDisposable
    {
        private readonly ModuleFixture fixture;
        private readonly IDraraNixManagerment managerment;
        private readonly IUnitOfWorkCompleteHandle unitOfWork;

        public DraraNixManagermentTests(ModuleFixture fixture)
        {
            this.fixture = fixture;
            managerment = fixture.Managerment;
            // xUnit builds a new instance for each test, so each test runs inside its own unit of
            // work, which Dispose disposes without CompleteAsync being called.
            unitOfWork = fixture.BeginUnitOfWork();
        }

        public void Dispose() => unitOfWork.Dispose();

        /// <summary>
        /// Builds a description with no Ids whose column entries all have type varchar and the name
        /// plus " alias" as alias; the key and relation lists are empty, not null. Example:
        /// Table("t5_goods", "Id", "Name") gives DbTableName "t5_goods alias" and the columns Id
        /// and Name.
        /// </summary>
        private static DraraNixDo Table(string name, params string[] columns) => new DraraNixDo
        {
            DbTable = name,
            DbTableName = name + " alias",
            Describe = name + " describe",
            TableColumnEntry = columns.Select(c => new DraraNixColumnDo { Column = c, ColumnName = c + " alias", ColumnType = "varchar" }).ToList(),
            TableFKeyEntry = new List<DraraNixFKeyDo>(),
            FKeyRelationEntry = new List<DraraNixFKeyRelationDo>(),
        };

        /// <summary>
        /// customers (Id, Name) and orders (Id, CustomerId, CustomerName), whose foreign key
        /// CustomerId points at customers.Id and whose relation copies Name into CustomerName.
        /// </summary>
        private async Task<(DraraNixDo customers, DraraNixDo orders)> CustomersAndOrders(string prefix)
        {
            // Customers is stored first, because the orders entries refer to its columns by stored
            // Id, which GetColumns then reads back by table name.
            var customers = await managerment.CreateAsync(Table(prefix + "customers", "Id", "Name"));
            var sourceColumns = await managerment.GetColumns(prefix + "customers");
            var orders = Table(prefix + "orders", "Id", "CustomerId", "CustomerName");
            // FColumnName names a column of orders itself; FKeyColumnId is the stored Id of
            // customers.Id.
            orders.TableFKeyEntry.Add(new DraraNixFKeyDo { FColumnName = "CustomerId", FKeyColumnId = sourceColumns.Single(c => c.Column == "Id").Id });
            // The relation names the same FColumnName, CustomerId, as the key, and copies from the
            // column whose Id is RKeyColumnId, customers.Name.
            orders.FKeyRelationEntry.Add(new DraraNixFKeyRelationDo { FColumnName = "CustomerId", RColumnName = "CustomerName", RKeyColumnId = sourceColumns.Single(c => c.Column == "Name").Id });
            // CreateAsync returns the description with its stored Ids filled in, which the tests
            // compare with what Get gives.
            return (customers, await managerment.CreateAsync(orders));
        }

        [Fact]
        public async Task CreateThenGetResolvesEntryNames()
        {
            var (_, orders) = await CustomersAndOrders("t1_");

            var got = await managerment.Get(orders.Id);

            Assert.Equal("t1_orders", got.DbTable);
            // Sequences are compared in order, so column entries must come back in the given order
            // with the Ids CreateAsync returned.
            Assert.Equal(orders.TableColumnEntry.Select(c => (c.Id, c.Column)), got.TableColumnEntry.Select(c => (c.Id, c.Column)));
            var fKey = Assert.Single(got.TableFKeyEntry);
            // The source table, its alias and the source column (t1_customers, "t1_customers
            // alias", Id) must be resolved from FKeyColumnId alone.
            Assert.Equal((orders.TableFKeyEntry[0].Id, "t1_customers", "t1_customers alias", "CustomerId", "Id"),
                (fKey.Id, fKey.FKeySourceTableName, fKey.FKeySourceTableAlias, fKey.FColumnName, fKey.FKeySourceTableColumnName));
            var relation = Assert.Single(got.FKeyRelationEntry);
            // relation.FKeyId must equal the key's Id, linking the two through their shared
            // FColumnName, CustomerId; RKeyColumnId must resolve to Name in t1_customers.
            Assert.Equal((orders.FKeyRelationEntry[0].Id, fKey.Id, "t1_customers", "CustomerId", "CustomerName", "Name"),
                (relation.Id, relation.FKeyId, relation.RColumnSourceTableName, relation.FColumnName, relation.RColumnName, relation.RColumnSourceTableColumnName));
        }

        [Fact]
        public async Task UpdateAddsChangesAndDropsColumns()
        {
            var created = await managerment.CreateAsync(Table("t2_items", "Id", "Name", "Note"));
            var changed = await managerment.Get(created.Id);
            changed.Describe = "changed";
            // Note is dropped and Price is added with no Id; the other entries keep the Ids Get
            // gave them.
            changed.TableColumnEntry.RemoveAll(c => c.Column == "Note");
            changed.TableColumnEntry.Add(new DraraNixColumnDo { Column = "Price", ColumnName = "Price alias", ColumnType = "decimal" });

            await managerment.UpdateAsync(changed);

            var got = await managerment.Get(created.Id);
            Assert.Equal("changed", got.Describe);
            // Ordering by Id puts Price last: Id and Name keep their first Ids, Price must get a
            // higher new one, and Note must be gone.
            Assert.Equal(new[] { "Id", "Name", "Price" }, got.TableColumnEntry.OrderBy(c => c.Id).Select(c => c.Column));
        }

        [Fact]
        public async Task DeleteRemovesTheDescriptionAndItsEntries()
        {
            var (customers, orders) = await CustomersAndOrders("t3_");

            // Customers is refused while orders' key points at its Id column; the expected message
            // carries 【外键】.
            Assert.Contains("【外键】", (await Assert.ThrowsAsync<Exception>(() => managerment.DeleteAsync(customers.Id))).Message);
            // Both column entries must survive the refusal, so a refused delete has to leave the
            // description whole.
            Assert.Equal(2, (await managerment.Get(customers.Id)).TableColumnEntry.Count);
            await managerment.DeleteAsync(orders.Id);

            // Sums the rows for orders.Id in the four catalogue tables, finding child rows by FId;
            // 0 means the description and all its entries are gone.
            Assert.Equal(0, fixture.Scalar<int>(@"select (select count(*) from WELTENEX_DbTable where Id = @Id)
                + (select count(*) from WELTENEX_DbTableColumn where FId = @Id) + (select count(*) from WELTENEX_DbTableFKey where FId = @Id)
                + (select count(*) from WELTENEX_DbTableFKeyRelation where FId = @Id)", new { orders.Id }));
        }

        [Fact]
        public async Task GetListFiltersPagesAndCounts()
        {
            // Created in the order a, b, c.
            foreach (var name in new[] { "t4_a", "t4_b", "t4_c" }) await managerment.CreateAsync(Table(name, "Id"));
            var input = new DraraNixGetListInputDo { DbTableName = "T4_", ItemsPerPage = 2 };

            // The filter is upper case yet must match the t4_ names, and the first page of two is
            // expected in descending order: t4_c, then t4_b.
            Assert.Equal(new[] { "t4_c", "t4_b" }, (await managerment.GetList(input)).Select(d => d.DbTable));
            // PageNumber counts from 0, so page 1 with two per page holds only the third match,
            // t4_a.
            input.PageNumber = 1;
            Assert.Equal(new[] { "t4_a" }, (await managerment.GetList(input)).Select(d => d.DbTable));
            // The total counts every match, 3, whatever PageNumber and ItemsPerPage say.
            Assert.Equal(3, await managerment.GetListTotalCount(input));
        }

        [Fact]
        public async Task GetColumnsListsTheDescribedColumns()
        {
            var created = await managerment.CreateAsync(Table("t5_goods", "Id", "Name"));

            var columns = await managerment.GetColumns("t5_goods");

            // Only the result is ordered by Id, since GetColumns is not held to an order; Ids,
            // names and aliases must match what CreateAsync returned.
            Assert.Equal(created.TableColumnEntry.Select(c => (c.Id, c.Column, c.ColumnName)), columns.OrderBy(c => c.Id).Select(c => (c.Id, c.Column, c.ColumnName)));
        }

        [Fact]
        public async Task GetTableStructureReadsTheLiveTable()
        {
            // information_schema, another schema on the server, has a table EVENTS too.
            fixture.Execute("drop table if exists events; create table events (Id int primary key, Name varchar(20) null default 'none')");

            // Keyed by column name, so the asserts do not depend on the order of the result.
            var columns = (await managerment.GetTableStructure("events")).ToDictionary(c => c.Column);

            // Exactly the two columns of this database's events may appear; columns of
            // information_schema's EVENTS would add more keys.
            Assert.Equal(new[] { "Id", "Name" }, columns.Keys.OrderBy(k => k));
            Assert.Equal(("int", false, true), (columns["Id"].ColumnType, columns["Id"].IsMayNull, columns["Id"].IsPrimaryKey));
            // Types are expected without length (varchar, not varchar(20)), the default keeps its
            // quotes, 'none', and Id, a primary key, must not be nullable.
            Assert.Equal(("varchar", true, false, "'none'"), (columns["Name"].ColumnType, columns["Name"].IsMayNull, columns["Name"].IsPrimaryKey, columns["Name"].DefaultValue));
        }

        [Fact]
        public async Task AllUpdateRedundantDataCopiesTheSourceRowOnly()
        {
            var (_, orders) = await CustomersAndOrders("t7_");
            // A second foreign key to the same source: SellerId, whose relation copies Name into SellerName.
            var withSeller = await managerment.Get(orders.Id);
            // SellerId and SellerName become columns of orders first, so the second key and
            // relation can name them.
            withSeller.TableColumnEntry.AddRange(new[] { "SellerId", "SellerName" }.Select(c => new DraraNixColumnDo { Column = c, ColumnName = c, ColumnType = "varchar" }));
            // Reuses the first entries' FKeyColumnId and RKeyColumnId, so both keys point at
            // customers.Id and both relations copy customers.Name.
            withSeller.TableFKeyEntry.Add(new DraraNixFKeyDo { FColumnName = "SellerId", FKeyColumnId = withSeller.TableFKeyEntry[0].FKeyColumnId });
            withSeller.FKeyRelationEntry.Add(new DraraNixFKeyRelationDo { FColumnName = "SellerId", RColumnName = "SellerName", RKeyColumnId = withSeller.FKeyRelationEntry[0].RKeyColumnId });
            await managerment.UpdateAsync(withSeller);
            // Live tables matching the descriptions: orders 1 and 3 have CustomerId 1 and order 2
            // has CustomerId 2; SellerId is 2, 1, 1.
            fixture.Execute(@"drop table if exists t7_customers, t7_orders;
                create table t7_customers (Id int primary key, Name varchar(20));
                create table t7_orders (Id int primary key, CustomerId int, CustomerName varchar(20), SellerId int, SellerName varchar(20));
                insert into t7_customers values (1, 'Ann'), (2, 'Bob');
                insert into t7_orders values (1, 1, null, 2, null), (2, 2, 'old', 1, 'old'), (3, 1, 'old', 1, 'old');");

            // Only orders pointing at customer 1, Ann, through either key, are expected to take
            // the copy.
            await managerment.AllUpdateRedundantData(0, 1, "t7_customers");

            // Worked through: CustomerName becomes Ann for orders 1 and 3 and stays old for order
            // 2 (customer 2). SellerName stays null, shown as empty, for order 1 (seller 2) and
            // becomes Ann for orders 2 and 3. Bob is never copied.
            Assert.Equal("Ann,old,Ann|,Ann,Ann", fixture.Scalar<string>(@"select concat(group_concat(coalesce(CustomerName, '') order by Id), '|',
                group_concat(coalesce(SellerName, '') order by Id)) from t7_orders"));
        }

        [Fact]
        public async Task CreateRefusesAnExistingTableEntryIdsAndUnknownForeignKeyColumns()
        {
            await managerment.CreateAsync(Table("t8_once", "Id"));
            var withEntryId = Table("t8_entry", "Id");
            // A column entry that arrives on create with an Id already set is expected to be
            // refused.
            withEntryId.TableColumnEntry[0].Id = 5;
            var withUnknownColumn = Table("t8_fkey", "Id");
            // Missing is not among the column entries, so the key names no column of its table.
            withUnknownColumn.TableFKeyEntry.Add(new DraraNixFKeyDo { FColumnName = "Missing" });

            // A second description named t8_once is refused, since the first call above stored
            // one.
            Assert.Contains("已经存在【t8_once】", (await Assert.ThrowsAsync<Exception>(() => managerment.CreateAsync(Table("t8_once", "Id")))).Message);
            Assert.Contains("分录信息存在非法Id", (await Assert.ThrowsAsync<Exception>(() => managerment.CreateAsync(withEntryId))).Message);
            Assert.Contains("外键列名：【Missing】在字段分录中不存在", (await Assert.ThrowsAsync<Exception>(() => managerment.CreateAsync(withUnknownColumn))).Message);
        }

        [Fact]
        public async Task UpdateRefusesToRemoveWhatAnotherEntryUses()
        {
            var (customers, orders) = await CustomersAndOrders("t9_");
            // Each variant comes from its own Get, so every refused update starts from the stored
            // state, not from an earlier edit.
            var withoutId = await managerment.Get(customers.Id);
            // Removes customers.Id, which orders' key points at.
            withoutId.TableColumnEntry.RemoveAll(c => c.Column == "Id");
            var withoutName = await managerment.Get(customers.Id);
            // Removes customers.Name, which orders' relation copies from.
            withoutName.TableColumnEntry.RemoveAll(c => c.Column == "Name");
            var withoutFKey = await managerment.Get(orders.Id);
            // Drops orders' only key while its relation still names CustomerId.
            withoutFKey.TableFKeyEntry.Clear();
            var withOrdersColumn = await managerment.Get(customers.Id);
            // orders.TableColumnEntry[2] is CustomerName; its Id is put on a customers entry, so
            // the entry carries an Id of another description.
            withOrdersColumn.TableColumnEntry.Add(new DraraNixColumnDo { Id = orders.TableColumnEntry[2].Id, Column = "Taken", ColumnName = "Taken", ColumnType = "varchar" });
            var renamed = await managerment.Get(customers.Id);
            // Renames customers onto the name that orders already holds.
            renamed.DbTable = "t9_orders";

            Assert.Contains("【外键】", (await Assert.ThrowsAsync<Exception>(() => managerment.UpdateAsync(withoutId))).Message);
            Assert.Contains("【冗余字段】", (await Assert.ThrowsAsync<Exception>(() => managerment.UpdateAsync(withoutName))).Message);
            Assert.Contains("外键字段已经被冗余字段标记为外键关系", (await Assert.ThrowsAsync<Exception>(() => managerment.UpdateAsync(withoutFKey))).Message);
            Assert.Contains("分录信息存在非法Id", (await Assert.ThrowsAsync<Exception>(() => managerment.UpdateAsync(withOrdersColumn))).Message);
            Assert.Contains("已经存在【t9_orders】", (await Assert.ThrowsAsync<Exception>(() => managerment.UpdateAsync(renamed))).Message);
            // After all five refusals both descriptions must be unchanged: customers keeps its
            // name and two columns, and orders its three columns, one key and one relation.
            var customersAfter = await managerment.Get(customers.Id);
            Assert.Equal(("t9_customers", 2), (customersAfter.DbTable, customersAfter.TableColumnEntry.Count));
            var ordersAfter = await managerment.Get(orders.Id);
            Assert.Equal((3, 1, 1), (ordersAfter.TableColumnEntry.Count, ordersAfter.TableFKeyEntry.Count, ordersAfter.FKeyRelationEntry.Count));
        }
    }
}
