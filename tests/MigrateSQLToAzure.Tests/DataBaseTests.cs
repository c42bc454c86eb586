/*
 * Builds one table through GetTable and GetColumn, then checks three things: a second GetTable
 * with true returns the same table, GetTable with false creates nothing, and both scripts list the
 * columns in the order they were added.
 */
using Xunit;

namespace MigrateSQLToAzure.Tests
{
    public class DataBaseTests
    {
        [Fact]
        public void ScriptsQuoteNamesGiveLengthsAndKeysAndKeepTheColumnOrder()
        {
            DataBase database = new DataBase();
            Table table = database.GetTable("Order]s", true);
            Column id = table.GetColumn("Id", true);
            id.DataType = "int";
            id.IsPromaryKey = true;
            table.GetPrimaryKey("PK_Orders", true).Columns.Add(id);
            table.GetColumn("Name", true).DataType = "nvarchar";
            table.GetColumn("Name", true).Length = 40;
            table.GetColumn("Code", true).DataType = "char";
            table.GetColumn("Code", true).Length = 2;

            Assert.Same(table, database.GetTable("Order]s", true));
            Assert.Null(database.GetTable("Other", false));
            Assert.Single(database.Tables);
            // Only the key column gets NOT NULL, the character types get their lengths, and the ]
            // in the table name is doubled inside the brackets.
            Assert.Equal("CREATE TABLE [Order]]s] ([Id] int NOT NULL, [Name] nvarchar(40), [Code] char(2), CONSTRAINT [PK_Orders] PRIMARY KEY ([Id]))", table.CreateTableSQLScript);
            Assert.Equal("SELECT [Id], [Name], [Code] FROM [Order]]s]", table.RetrieveDataScript);
        }
    }
}
