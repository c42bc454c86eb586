/*
 * Keeps an in-memory list of tables, each with its columns and primary keys, and turns each table
 * into a CREATE TABLE statement and a SELECT of all its columns. GetTable, GetColumn and
 * GetPrimaryKey all go through Find, which matches names without regard to case and, when asked
 * to, appends a new item. Because of this, repeated calls that spell a name in different cases
 * return the same object. Columns keep the order in which they were first added, and both scripts
 * list them in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MigrateSQLToAzure
{
    /// <summary>
    /// The tables of a database as read from GetSchema, kept in the order they were first added.
    /// </summary>
    public class DataBase
    {
        public List<Table> Tables = new List<Table>();

        public Table GetTable(string name, bool create)
        {
            return Find(Tables, t => t.Name, name, create, () => new Table { Name = name });
        }

        /// <summary>
        /// Returns the first item whose name matches without regard to case. If there is none and
        /// create is false, it returns default(T), which is null for these classes. Otherwise it
        /// appends the result of make(), so a later lookup finds that item.
        /// </summary>
        internal static T Find<T>(List<T> items, Func<T, string> nameOf, string name, bool create, Func<T> make)
        {
            T item = items.FirstOrDefault(i => string.Equals(nameOf(i), name, StringComparison.OrdinalIgnoreCase));
            if (item == null && create)
            {
                item = make();
                items.Add(item);
            }
            return item;
        }
    }

    public class Table
    {
        private static readonly string[] TypesWithLength = { "char", "varchar", "nchar", "nvarchar", "binary", "varbinary" };

        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<PrimaryKey> PrimaryKeys = new List<PrimaryKey>();

        public Column GetColumn(string name, bool create)
        {
            return DataBase.Find(Columns, c => c.Name, name, create, () => new Column { Name = name });
        }

        public PrimaryKey GetPrimaryKey(string name, bool create)
        {
            return DataBase.Find(PrimaryKeys, k => k.Name, name, create, () => new PrimaryKey { Name = name });
        }

        public string CreateTableSQLScript
        {
            get
            {
                // Only a DataType spelled exactly as in TypesWithLength gets a length, so varchar
                // with Length 50 becomes varchar(50), while VARCHAR gets no length because
                // Contains is case-sensitive. Only columns with IsPromaryKey set get NOT NULL; all
                // other columns get no nullability clause.
                IEnumerable<string> parts = Columns.Select(c => MasterDataMigrateForm.QuoteName(c.Name) + " " + c.DataType
                    + (TypesWithLength.Contains(c.DataType) ? "(" + c.Length + ")" : "")
                    + (c.IsPromaryKey ? " NOT NULL" : ""));
                // Each key becomes a named CONSTRAINT clause placed after all the column
                // definitions, with its columns in the order they were added to
                // PrimaryKey.Columns.
                parts = parts.Concat(PrimaryKeys.Select(k => "CONSTRAINT " + MasterDataMigrateForm.QuoteName(k.Name) + " PRIMARY KEY ("
                    + string.Join(", ", k.Columns.Select(c => MasterDataMigrateForm.QuoteName(c.Name))) + ")"));
                return "CREATE TABLE " + MasterDataMigrateForm.QuoteName(Name) + " (" + string.Join(", ", parts) + ")";
            }
        }

        /// <summary>
        /// The columns come in the order of CreateTableSQLScript, since SqlBulkCopy maps them by position.
        /// </summary>
        public string RetrieveDataScript
        {
            get { return "SELECT " + string.Join(", ", Columns.Select(c => MasterDataMigrateForm.QuoteName(c.Name))) + " FROM " + MasterDataMigrateForm.QuoteName(Name); }
        }
    }

    public class Column
    {
        public string Name;
        public string DataType;
        public int Length;
        /// <summary>
        /// Set apart from PrimaryKey.Columns; this flag alone decides whether CreateTableSQLScript
        /// writes NOT NULL.
        /// </summary>
        public bool IsPromaryKey;
    }

    public class PrimaryKey
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
    }
}
