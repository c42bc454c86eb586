// Stand-in for SQL Server and Azure SQL, for running and testing the migration program here.
// This file holds what a server keeps in memory: its logins and its databases, with their tables,
// rows, schemas, users and roles. Nothing is written to disk.
namespace SqlServerStandIn;

public class SqlError : Exception
{
    public readonly int Number;
    public readonly byte Class;

    public SqlError(int number, string message, byte errorClass = 16) : base(message)
    {
        Number = number;
        Class = errorClass;
    }
}

/// <summary>A table column or a result column. Type is int, varchar, nvarchar, numeric, datetime or varbinary.</summary>
public class Col
{
    public string Name, Type;
    public int Length;
    public bool Nullable = true, Identity;

    public Col(string name, string type, int length = 0, bool nullable = true)
    {
        Name = name;
        Type = type;
        Length = length;
        Nullable = nullable;
    }

    /// <summary>The system type id that sys.types gives.</summary>
    public int TypeId => Type switch { "int" => 56, "varchar" => 167, "nvarchar" => 231, _ => 0 };
}

public class DbTable
{
    public string Name;
    public List<Col> Cols = new();
    public List<object[]> Rows = new();
    public string KeyName;
    public List<string> KeyCols = new();
    public long NextIdentity = 1, IdentityStep = 1;

    public int Ordinal(string column)
    {
        int i = Cols.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
            throw new SqlError(207, $"Invalid column name '{column}'.");
        return i;
    }
}

public class DbUser
{
    public string Login, DefaultSchema = "dbo";
}

public class DbRole
{
    public string Owner;
    public HashSet<string> Members = new(StringComparer.OrdinalIgnoreCase);
}

public class Database
{
    public string Name;
    public DateTime Created = DateTime.Now;
    public Dictionary<string, DbTable> Tables = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Schemas = new(StringComparer.OrdinalIgnoreCase) { ["dbo"] = "dbo" };
    public Dictionary<string, DbUser> Users = new(StringComparer.OrdinalIgnoreCase) { ["dbo"] = new DbUser() };
    public Dictionary<string, DbRole> Roles = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> GrantedAll = new(StringComparer.OrdinalIgnoreCase);
}

public class Server
{
    public string Name, Instance;
    public int Port;
    public Dictionary<string, string> Logins = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Database> Databases = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>One connection's state.</summary>
public class Session
{
    public Server Server;
    public Database Db;
    public decimal? LastIdentity;
    public bool FmtOnly;
    public string BulkTable;
}
