// Stand-in for SQL Server and Azure SQL: runs one batch of T-SQL against the in-memory catalog.
// It knows only the statements that the migration program and SqlClient send, and answers with
// SQL Server's error numbers and messages where they fail.
using System.Globalization;

namespace SqlServerStandIn;

public class Batch
{
    record Tok(char Kind, string Text); // w word, q quoted name, s string, n number, v variable, p punctuation

    readonly Session s;
    readonly TdsWriter w;
    readonly Dictionary<string, object> args;
    readonly List<Tok> t;
    int p, end;

    Server Srv => s.Server;
    Database Db => s.Db;

    public Batch(Session session, TdsWriter writer, string sql, Dictionary<string, object> arguments = null)
    {
        s = session;
        w = writer;
        args = arguments ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // GetSchema("Databases") asks for sysdatabases only where OBJECT_ID('master..sysdatabases')
        // is not null, which it never is here: its ELSE branch is what runs.
        if (sql.Contains("master..sysdatabases"))
            sql = "select name as database_name, dbid, crdate as create_date from master..sysdatabases";
        t = Lex(sql);
        end = t.Count;
    }

    public void Run()
    {
        // The batch holds the server lock until it ends, so batches from different sessions run
        // one after another; SQL Server runs them concurrently.
        lock (Srv)
            Block(0, t.Count);
    }

    static List<Tok> Lex(string sql)
    {
        var r = new List<Tok>();
        int i = 0;
        char At(int k) => k < sql.Length ? sql[k] : '\0';
        while (i < sql.Length)
        {
            char c = sql[i];
            int start = i;
            if (char.IsWhiteSpace(c))
                i++;
            else if (c == '-' && At(i + 1) == '-')
                i = sql.IndexOf('\n', i) is var e && e >= 0 ? e : sql.Length;
            else if (c == '/' && At(i + 1) == '*')
                i = sql.IndexOf("*/", i) is var e && e >= 0 ? e + 2 : sql.Length;
            else if (c == '[' || c == '"' || c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\''))
            {
                if (c == 'N' || c == 'n')
                    i++;
                char close = sql[i] == '[' ? ']' : sql[i];
                var text = new System.Text.StringBuilder();
                for (i++; i < sql.Length; i++)
                {
                    if (sql[i] == close && At(i + 1) == close)
                        text.Append(sql[i++]);
                    else if (sql[i] == close)
                        break;
                    else
                        text.Append(sql[i]);
                }
                if (i++ >= sql.Length)
                    throw new SqlError(105, $"Unclosed quotation mark after the character string '{text}'.", 15);
                r.Add(new Tok(close == '\'' ? 's' : 'q', text.ToString()));
            }
            else if (char.IsDigit(c))
            {
                while (char.IsDigit(At(i)) || At(i) == '.')
                    i++;
                r.Add(new Tok('n', sql[start..i]));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (char.IsLetterOrDigit(At(i)) || At(i) == '_' || At(i) == '#' || At(i) == '@' || At(i) == '$')
                    i++;
                r.Add(new Tok(c == '@' ? 'v' : 'w', sql[start..i]));
            }
            else
            {
                i += c == ':' && At(i + 1) == ':' ? 2 : 1;
                r.Add(new Tok('p', sql[start..i]));
            }
        }
        return r;
    }

    Tok Cur => p < end ? t[p] : null;
    bool Is(string word) => Cur is { Kind: 'w' } k && k.Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    bool IsP(string punct) => Cur is { Kind: 'p' } k && k.Text == punct;
    bool Accept(string word) => Is(word) && ++p > 0;
    bool AcceptP(string punct) => IsP(punct) && ++p > 0;
    SqlError Syntax() => new SqlError(102, $"Incorrect syntax near '{Cur?.Text ?? "end of batch"}'.", 15);

    void Expect(string word)
    {
        if (!Accept(word))
            throw Syntax();
    }

    void ExpectP(string punct)
    {
        if (!AcceptP(punct))
            throw Syntax();
    }

    /// <summary>A name of one or more parts (db.schema.name, ..name); the last part is the object's.</summary>
    string Name()
    {
        while (AcceptP(".")) { }
        if (Cur is not { Kind: 'w' or 'q' })
            throw Syntax();
        string name = t[p++].Text;
        // Only the last part is kept, so otherdb.dbo.T names table T of the current database; SQL
        // Server resolves the database and schema parts.
        while (AcceptP("."))
        {
            while (AcceptP(".")) { }
            name = Name();
        }
        return name;
    }

    int Number()
    {
        bool minus = AcceptP("-");
        if (Cur is not { Kind: 'n' })
            throw Syntax();
        int n = int.Parse(t[p++].Text, CultureInfo.InvariantCulture);
        return minus ? -n : n;
    }

    void Block(int from, int to)
    {
        int outer = end;
        p = from;
        end = to;
        try
        {
            // Statements are parsed and run one at a time, so those before a syntax error have
            // already run; SQL Server compiles the whole batch first. Any SqlError also ends the
            // rest of the batch here, while SQL Server ends only the failing statement for errors
            // such as a duplicate key.
            while (p < end)
                Statement();
        }
        finally
        {
            end = outer;
        }
    }

    /// <summary>The END that closes the BEGIN just read (BEGIN TRY and BEGIN CATCH included).</summary>
    int MatchEnd()
    {
        for (int i = p, depth = 1; i < end; i++)
        {
            if (t[i] is { Kind: 'w' } k && k.Text.Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
                depth++;
            else if (t[i] is { Kind: 'w' } e && e.Text.Equals("END", StringComparison.OrdinalIgnoreCase) && --depth == 0)
                return i;
        }
        throw Syntax();
    }

    void Statement()
    {
        if (AcceptP(";"))
            return;
        if (Cur is not { Kind: 'w' })
            throw Syntax();
        switch (t[p++].Text.ToUpperInvariant())
        {
            case "CREATE": Create(); break;
            case "ALTER": Alter(); break;
            case "DROP": Drop(); break;
            case "INSERT": Insert(); break;
            case "SELECT": Select(true); break;
            case "GRANT": Grant(); break;
            case "EXEC": case "EXECUTE": Exec(); break;
            case "PRINT": w.Message(0xAB, 0, 0, System.Convert.ToString(Expr(null), CultureInfo.InvariantCulture)); break;
            case "SET": Set(); break;
            case "IF": If(); break;
            case "BEGIN": Begin(); break;
            default: p--; throw Syntax();
        }
    }

    static SqlError Missing(string what, string name) =>
        new SqlError(15151, $"Cannot {what} '{name}', because it does not exist or you do not have permission.");

    bool Principal(string name) => Db.Users.ContainsKey(name) || Db.Roles.ContainsKey(name);

    void Create()
    {
        if (Accept("TABLE"))
        {
            CreateTable();
        }
        else if (Accept("LOGIN"))
        {
            string login = Name();
            Expect("WITH");
            Expect("PASSWORD");
            ExpectP("=");
            string password = System.Convert.ToString(Expr(null));
            if (Srv.Logins.ContainsKey(login))
                throw new SqlError(15025, $"The server principal '{login}' already exists.");
            Srv.Logins[login] = password;
        }
        else if (Accept("SCHEMA"))
        {
            string schema = Name();
            // The owner is not checked, so AUTHORIZATION with an unknown name succeeds; SQL Server
            // fails instead.
            string owner = Accept("AUTHORIZATION") ? Name() : "dbo";
            if (Db.Schemas.ContainsKey(schema))
                throw new SqlError(2714, $"There is already an object named '{schema}' in the database.");
            Db.Schemas[schema] = owner;
        }
        else if (Accept("USER"))
        {
            string user = Name(), login = user;
            if (Accept("FOR") || Accept("FROM"))
            {
                Expect("LOGIN");
                login = Name();
            }
            if (Principal(user))
                throw new SqlError(15023, $"User, group, or role '{user}' already exists in the current database.");
            if (!Srv.Logins.ContainsKey(login))
                throw new SqlError(15007, $"'{login}' is not a valid login or you do not have permission.");
            Db.Users[user] = new DbUser { Login = login };
        }
        else if (Accept("ROLE"))
        {
            string role = Name();
            string owner = Accept("AUTHORIZATION") ? Name() : "dbo";
            if (Principal(role))
                throw new SqlError(15023, $"User, group, or role '{role}' already exists in the current database.");
            if (!Principal(owner))
                throw Missing("find the user", owner);
            Db.Roles[role] = new DbRole { Owner = owner };
        }
        else
        {
            throw Syntax();
        }
    }

    void CreateTable()
    {
        var tab = new DbTable { Name = Name() };
        if (Db.Tables.ContainsKey(tab.Name))
            throw new SqlError(2714, $"There is already an object named '{tab.Name}' in the database.");
        ExpectP("(");
        do
        {
            if (Accept("CONSTRAINT"))
            {
                // A second PRIMARY KEY constraint replaces the key name and adds its columns to
                // the first key; SQL Server rejects a second primary key.
                tab.KeyName = Name();
                Expect("PRIMARY");
                Expect("KEY");
                if (!Accept("CLUSTERED"))
                    Accept("NONCLUSTERED");
                ExpectP("(");
                do
                {
                    tab.Cols[tab.Ordinal(Name())].Nullable = false;
                    tab.KeyCols.Add(t[p - 1].Text);
                    if (!Accept("ASC"))
                        Accept("DESC");
                } while (AcceptP(","));
                ExpectP(")");
                if (Db.Tables.Values.Any(x => string.Equals(x.KeyName, tab.KeyName, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(2714, $"There is already an object named '{tab.KeyName}' in the database.");
                continue;
            }
            var col = new Col(Name(), Name().ToLowerInvariant());
            if (AcceptP("("))
            {
                // The length must be a number, so varchar(max) is a syntax error, though SQL
                // Server accepts it.
                col.Length = Number();
                ExpectP(")");
            }
            if (col.TypeId == 0)
                throw new SqlError(2715, $"Column, parameter, or variable #{tab.Cols.Count + 1}: Cannot find data type {col.Type}.");
            while (true)
            {
                if (Accept("IDENTITY"))
                {
                    col.Identity = true;
                    col.Nullable = false;
                    if (AcceptP("("))
                    {
                        tab.NextIdentity = Number();
                        ExpectP(",");
                        tab.IdentityStep = Number();
                        ExpectP(")");
                    }
                }
                else if (Accept("NOT"))
                {
                    Expect("NULL");
                    col.Nullable = false;
                }
                else if (!Accept("NULL"))
                {
                    break;
                }
            }
            tab.Cols.Add(col);
        } while (AcceptP(","));
        ExpectP(")");
        Db.Tables[tab.Name] = tab;
    }

    DbTable Table(string name) =>
        Db.Tables.TryGetValue(name, out var tab) ? tab : throw new SqlError(208, $"Invalid object name '{name}'.");

    void Alter()
    {
        if (Accept("USER"))
        {
            string user = Name();
            Expect("WITH");
            Expect("DEFAULT_SCHEMA");
            ExpectP("=");
            string schema = Name();
            if (!Db.Users.TryGetValue(user, out var u))
                throw Missing("alter the user", user);
            u.DefaultSchema = schema;
        }
        else if (Accept("AUTHORIZATION"))
        {
            Expect("ON");
            Expect("SCHEMA");
            ExpectP("::");
            string schema = Name();
            Expect("TO");
            string owner = Name();
            if (!Db.Schemas.ContainsKey(schema))
                throw Missing("find the schema", schema);
            if (!Principal(owner))
                throw Missing("find the user", owner);
            Db.Schemas[schema] = owner;
        }
        else if (Accept("TABLE"))
        {
            DbTable tab = Table(Name());
            Expect("DROP");
            Expect("CONSTRAINT");
            string key = Name();
            if (!string.Equals(tab.KeyName, key, StringComparison.OrdinalIgnoreCase))
                throw new SqlError(3728, $"'{key}' is not a constraint.");
            tab.KeyName = null;
            tab.KeyCols.Clear();
        }
        else
        {
            throw Syntax();
        }
    }

    void Drop()
    {
        if (Accept("TABLE"))
        {
            string name = Name();
            if (!Db.Tables.Remove(name))
                throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
        }
        else if (Accept("LOGIN"))
        {
            string login = Name();
            if (!Srv.Logins.Remove(login))
                throw Missing("drop the login", login);
        }
        else if (Accept("SCHEMA"))
        {
            string schema = Name();
            if (!Db.Schemas.Remove(schema))
                throw new SqlError(3701, $"Cannot drop the schema '{schema}', because it does not exist or you do not have permission.");
        }
        else if (Accept("USER"))
        {
            string user = Name();
            if (!Db.Users.ContainsKey(user))
                throw Missing("drop the user", user);
            if (Db.Schemas.Values.Contains(user, StringComparer.OrdinalIgnoreCase))
                throw new SqlError(15138, "The database principal owns a schema in the database, and cannot be dropped.");
            if (Db.Roles.Values.Any(r => string.Equals(r.Owner, user, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(15138, "The database principal owns a database role and cannot be dropped.");
            Db.Users.Remove(user);
            Db.GrantedAll.Remove(user);
        }
        else if (Accept("ROLE"))
        {
            string role = Name();
            if (!Db.Roles.TryGetValue(role, out var r))
                throw Missing("drop the role", role);
            if (r.Members.Count > 0)
                throw new SqlError(15144, "The role has members. It must be empty before it can be dropped.");
            Db.Roles.Remove(role);
            Db.GrantedAll.Remove(role);
        }
        else
        {
            throw Syntax();
        }
    }

    void Grant()
    {
        Expect("ALL");
        Accept("PRIVILEGES");
        Expect("TO");
        string grantee = Name();
        if (!Principal(grantee))
            throw Missing("find the user", grantee);
        Db.GrantedAll.Add(grantee);
    }

    void Set()
    {
        string option = Name();
        bool on = Accept("ON");
        if (!on)
            Expect("OFF");
        if (option.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase))
            s.FmtOnly = on;
    }

    void If()
    {
        bool not = Accept("NOT");
        Expect("EXISTS");
        ExpectP("(");
        Expect("SELECT");
        bool found = Select(false).Rows.Count > 0;
        ExpectP(")");
        // The body must be BEGIN ... END and there is no ELSE; SQL Server accepts both a single
        // statement and an ELSE.
        Expect("BEGIN");
        int close = MatchEnd();
        if (found != not)
            Block(p, close);
        p = close + 1;
    }

    void Begin()
    {
        if (!Accept("TRY"))
        {
            int close = MatchEnd();
            Block(p, close);
            p = close + 1;
            return;
        }
        int endTry = MatchEnd();
        bool failed = false;
        try
        {
            Block(p, endTry);
        }
        catch (SqlError)
        {
            failed = true;
        }
        p = endTry + 1;
        Expect("TRY");
        Expect("BEGIN");
        Expect("CATCH");
        int endCatch = MatchEnd();
        if (failed)
            Block(p, endCatch);
        p = endCatch + 1;
        Expect("CATCH");
    }

    void Exec()
    {
        string proc = Name().ToLowerInvariant();
        var a = new List<object>();
        if (Cur is { Kind: 's' or 'n' or 'v' } || Is("NULL"))
        {
            do
                a.Add(Expr(null));
            while (AcceptP(","));
        }
        string Arg(int i) => i < a.Count ? a[i] as string : null;
        switch (proc)
        {
            case "sp_addrolemember":
            case "sp_droprolemember":
                if (!Db.Roles.TryGetValue(Arg(0), out var role))
                    throw new SqlError(15014, $"The role '{Arg(0)}' does not exist in the current database.");
                if (!Principal(Arg(1)))
                    throw new SqlError(15410, $"User or role '{Arg(1)}' does not exist in this database.");
                if (proc == "sp_addrolemember")
                    role.Members.Add(Arg(1));
                else
                    role.Members.Remove(Arg(1));
                break;
            case "sp_rename":
                // The old name is looked up as given, so 'dbo.T' is not found, though SQL Server
                // accepts a schema-qualified name. The object-type argument is ignored.
                if (!Db.Tables.TryGetValue(Arg(0), out var tab))
                    throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (object) is wrong.");
                if (Db.Tables.ContainsKey(Arg(1)))
                    throw new SqlError(15335, $"Error: The new name '{Arg(1)}' is already in use as a object name and would cause a duplicate that is not permitted.");
                w.Message(0xAB, 15477, 10, "Caution: Changing any part of an object name could break scripts and stored procedures.");
                Db.Tables.Remove(tab.Name);
                tab.Name = Arg(1);
                Db.Tables[tab.Name] = tab;
                break;
            case "sp_tablecollations_100":
                var cols = Table(new Batch(s, w, Arg(0)).Name()).Cols;
                Result(new[] { new Col("colid", "int"), new Col("name", "nvarchar", 128), new Col("tds_collation", "varbinary", 5), new Col("collation", "nvarchar", 128) },
                    cols.Select((c, i) => new object[] { i + 1, c.Name, null, null }).ToList());
                break;
            case "sp_columns_managed":
                // Only nine columns are returned, and character lengths are null only for int. SQL
                // Server's result also has COLUMN_DEFAULT, NUMERIC_PRECISION and others, with null
                // lengths for all non-character types.
                Result(new[] { Str("TABLE_CATALOG"), Str("TABLE_SCHEMA"), Str("TABLE_NAME"), Str("COLUMN_NAME"), new Col("ORDINAL_POSITION", "int"),
                        new Col("IS_NULLABLE", "varchar", 3), Str("DATA_TYPE"), new Col("CHARACTER_MAXIMUM_LENGTH", "int"), new Col("CHARACTER_OCTET_LENGTH", "int") },
                    Restrict(a, (tab, c, i) => new object[] { Db.Name, "dbo", tab.Name, c.Name, i + 1, c.Nullable ? "YES" : "NO", c.Type,
                        c.Type == "int" ? null : c.Length, c.Type == "int" ? null : c.Length * (c.Type == "nvarchar" ? 2 : 1) }, 3));
                break;
            case "sp_indexcolumns_managed":
                Result(new[] { Str("constraint_catalog"), Str("constraint_schema"), Str("constraint_name"), Str("table_catalog"), Str("table_schema"),
                        Str("table_name"), Str("column_name"), new Col("ordinal_position", "int"), new Col("KeyType", "int"), Str("index_name") },
                    Restrict(a, (tab, c, i) => tab.KeyCols.FindIndex(x => x.Equals(c.Name, StringComparison.OrdinalIgnoreCase)) is var k && k >= 0 && (Arg(3) == null || Arg(3) == tab.KeyName)
                        ? new object[] { Db.Name, "dbo", tab.KeyName, Db.Name, "dbo", tab.Name, c.Name, k + 1, c.TypeId, tab.KeyName } : null, 4));
                break;
            default:
                throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        }
    }

    static Col Str(string name) => new Col(name, "nvarchar", 128);

    /// <summary>A row per column of every table, within the catalog, owner, table and column restrictions given.</summary>
    List<object[]> Restrict(List<object> a, Func<DbTable, Col, int, object[]> row, int columnArg) =>
        Db.Tables.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Where(x => (a.ElementAtOrDefault(0) ?? Db.Name) as string == Db.Name && (a.ElementAtOrDefault(1) ?? "dbo") as string == "dbo"
                && (a.ElementAtOrDefault(2) == null || string.Equals(x.Name, a[2] as string, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(x => x.Cols.Select((c, i) => a.ElementAtOrDefault(columnArg) is string only && !string.Equals(only, c.Name, StringComparison.OrdinalIgnoreCase)
                ? null : row(x, c, i)))
            .Where(r => r != null).ToList();

    void Result(IList<Col> cols, List<object[]> rows)
    {
        w.Result(cols, s.FmtOnly ? new List<object[]>() : rows);
        w.Count(s.FmtOnly ? 0 : rows.Count);
    }

    object Expr(Func<string, object> column)
    {
        if (Cur == null)
            throw Syntax();
        Tok k = t[p++];
        switch (k.Kind)
        {
            case 's':
                return k.Text;
            case 'n':
                return k.Text.Contains('.') ? decimal.Parse(k.Text, CultureInfo.InvariantCulture) : int.Parse(k.Text, CultureInfo.InvariantCulture);
            case 'v':
                if (k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                    return s.LastIdentity;
                // There are no transactions here: @@TRANCOUNT is always 0, and BEGIN TRAN fails as
                // a syntax error.
                if (k.Text.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase))
                    return 0;
                return args.TryGetValue(k.Text, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{k.Text}\".", 15);
            case 'p' when k.Text == "-":
                return Expr(column) switch { int i => -i, decimal d => -d, var x => x };
            case 'w' when k.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase):
                return null;
            case 'w' when IsP("("):
                p++;
                var a = new List<object>();
                do
                    a.Add(Expr(column));
                while (AcceptP(","));
                ExpectP(")");
                if (k.Text.Equals("IS_ROLEMEMBER", StringComparison.OrdinalIgnoreCase) && a.Count == 2)
                    return Db.Roles.TryGetValue(a[0] as string ?? "", out var role) && role.Members.Contains(a[1] as string ?? "") ? 1 : 0;
                throw new SqlError(195, $"'{k.Text}' is not a recognized built-in function name.", 15);
            case 'w':
            case 'q':
                p--;
                string name = Name();
                return column?.Invoke(name);
        }
        p--;
        throw Syntax();
    }

    /// <summary>The rows and columns of a table, or of one of the catalog views this stand-in knows.</summary>
    DbTable Source(string name)
    {
        DbTable View(Col[] cols, IEnumerable<object[]> rows) => new DbTable { Name = name, Cols = cols.ToList(), Rows = rows.ToList() };
        switch (name.ToLowerInvariant())
        {
            case "tables":
                return View(new[] { Str("TABLE_CATALOG"), Str("TABLE_SCHEMA"), Str("TABLE_NAME"), new Col("TABLE_TYPE", "varchar", 10) },
                    Db.Tables.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => new object[] { Db.Name, "dbo", x.Name, "BASE TABLE" }));
            case "schemata":
                return View(new[] { Str("CATALOG_NAME"), Str("SCHEMA_NAME"), Str("SCHEMA_OWNER") },
                    Db.Schemas.Select(x => new object[] { Db.Name, x.Key, x.Value }));
            case "sql_logins":
                return View(new[] { Str("name") }, Srv.Logins.Keys.Select(x => new object[] { x }));
            case "sysdatabases":
                return View(new[] { Str("name"), new Col("dbid", "int"), new Col("crdate", "datetime") },
                    Srv.Databases.Values.Select((d, i) => new object[] { d.Name, i + 1, d.Created }));
            case "database_principals":
                return View(new[] { Str("name"), new Col("type", "varchar", 1), Str("default_schema_name") },
                    Db.Users.Select(u => new object[] { u.Key, "S", u.Value.DefaultSchema }).Concat(Db.Roles.Select(r => new object[] { r.Key, "R", null })));
            default:
                return Table(name);
        }
    }

    public (List<Col> Cols, List<object[]> Rows) Select(bool output)
    {
        var items = new List<(int At, string Alias)>();
        bool count = false;
        do
        {
            int at = p;
            if (AcceptP("*"))
            {
                items.Add((at, null));
                continue;
            }
            if (Accept("COUNT"))
            {
                ExpectP("(");
                ExpectP("*");
                ExpectP(")");
                count = true;
            }
            else
            {
                Expr(null);
            }
            string alias = Accept("AS") || Cur is { Kind: 'w' or 'q' } && !Is("FROM") && !Is("SET") && !Is("EXEC") && !Is("SELECT") ? Name() : null;
            items.Add((at, alias));
        } while (AcceptP(","));

        DbTable from = new DbTable { Rows = { Array.Empty<object>() } };
        if (Accept("FROM"))
            from = Source(Name());
        object Get(object[] row, string col) => row[from.Ordinal(col)];
        IEnumerable<object[]> rows = from.Rows;
        if (Accept("WHERE"))
        {
            int at = p;
            Condition(null);
            rows = rows.Where(r => { p = at; return Condition(c => Get(r, c)); }).ToList();
        }
        if (Accept("ORDER"))
        {
            Expect("BY");
            do
            {
                int i = from.Ordinal(Name());
                bool desc = Accept("DESC");
                if (!desc)
                    Accept("ASC");
                // Each key re-sorts all the rows, so the last ORDER BY column becomes the main
                // order and earlier columns only break ties; in SQL Server the first column leads.
                rows = desc ? rows.OrderByDescending(r => r[i], Comparer.Instance) : rows.OrderBy(r => r[i], Comparer.Instance);
            } while (AcceptP(","));
        }
        int after = p;

        var cols = new List<Col>();
        var result = new List<object[]>();
        if (count)
        {
            cols.Add(new Col(items[0].Alias ?? "", "int"));
            result.Add(new object[] { rows.Count() });
        }
        else
        {
            var list = rows.ToList();
            foreach (var (at, alias) in items)
            {
                p = at;
                if (IsP("*"))
                {
                    cols.AddRange(from.Cols);
                    continue;
                }
                Tok first = Cur;
                Expr(null);
                if (p - at == 1 && first.Kind is 'w' or 'q')
                {
                    Col source = from.Cols[from.Ordinal(first.Text)];
                    cols.Add(new Col(alias ?? source.Name, source.Type, source.Length, source.Nullable) { Identity = source.Identity });
                }
                else
                {
                    p = at;
                    object sample = list.Count > 0 ? Expr(c => Get(list[0], c)) : null;
                    // A computed column's type is guessed from its value in the first row, or is
                    // int when there are no rows; SQL Server derives the type from the expression.
                    cols.Add(new Col(alias ?? "", sample is decimal ? "numeric" : sample is string ? "nvarchar" : "int", 4000));
                }
            }
            foreach (object[] row in list)
            {
                var values = new List<object>();
                foreach (var (at, _) in items)
                {
                    p = at;
                    if (AcceptP("*"))
                        values.AddRange(row);
                    else
                        values.Add(Expr(c => Get(row, c)));
                }
                result.Add(values.ToArray());
            }
        }
        p = after;
        if (output)
            Result(cols, result);
        return (cols, result);
    }

    /// <summary>Comparisons (=, IS [NOT] NULL) joined by AND and OR, with parentheses.</summary>
    bool Condition(Func<string, object> column)
    {
        bool result = false;
        do
        {
            bool all = true;
            do
            {
                bool one;
                if (AcceptP("("))
                {
                    one = Condition(column);
                    ExpectP(")");
                }
                else
                {
                    object left = Expr(column);
                    if (Accept("IS"))
                    {
                        bool not = Accept("NOT");
                        Expect("NULL");
                        one = (left == null) != not;
                    }
                    else
                    {
                        ExpectP("=");
                        object right = Expr(column);
                        one = left != null && right != null && Comparer.Instance.Compare(left, right) == 0;
                    }
                }
                all &= one;
            } while (Accept("AND"));
            result |= all;
        } while (Accept("OR"));
        return result;
    }

    void Insert()
    {
        if (Accept("BULK"))
        {
            s.BulkTable = Table(Name()).Name;
            p = end;
            return;
        }
        Accept("INTO");
        DbTable tab = Table(Name());
        var ordinals = new List<int>();
        if (AcceptP("("))
        {
            do
                ordinals.Add(tab.Ordinal(Name()));
            while (AcceptP(","));
            ExpectP(")");
        }
        else
        {
            ordinals.AddRange(Enumerable.Range(0, tab.Cols.Count).Where(i => !tab.Cols[i].Identity));
        }
        var rows = new List<object[]>();
        if (Accept("SELECT"))
        {
            rows = Select(false).Rows;
        }
        else
        {
            Expect("VALUES");
            do
            {
                ExpectP("(");
                var values = new List<object>();
                do
                    values.Add(Expr(null));
                while (AcceptP(","));
                ExpectP(")");
                rows.Add(values.ToArray());
            } while (AcceptP(","));
        }
        foreach (object[] values in rows)
        {
            // Rows before a failing row stay inserted; in SQL Server an INSERT stores all of its
            // rows or none.
            if (values.Length != ordinals.Count)
                throw new SqlError(213, "Column name or number of supplied values does not match table definition.");
            AddRow(s, tab, ordinals, values);
        }
        w.Count(rows.Count);
    }

    /// <summary>Checks and stores one row, giving it the table's next identity value.</summary>
    public static void AddRow(Session s, DbTable tab, IList<int> ordinals, object[] values)
    {
        var row = new object[tab.Cols.Count];
        for (int i = 0; i < ordinals.Count; i++)
        {
            Col c = tab.Cols[ordinals[i]];
            if (c.Identity)
                throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{tab.Name}' when IDENTITY_INSERT is set to OFF.");
            row[ordinals[i]] = ToColumn(c, values[i]);
        }
        int identity = tab.Cols.FindIndex(c => c.Identity);
        if (identity >= 0)
            row[identity] = (int)tab.NextIdentity;
        foreach (Col c in tab.Cols.Where(c => !c.Nullable && row[tab.Cols.IndexOf(c)] == null))
            throw new SqlError(515, $"Cannot insert the value NULL into column '{c.Name}', table '{s.Db.Name}.dbo.{tab.Name}'; column does not allow nulls. INSERT fails.");
        int[] key = tab.KeyCols.Select(tab.Ordinal).ToArray();
        if (key.Length > 0 && tab.Rows.Any(r => key.All(k => Comparer.Instance.Compare(r[k], row[k]) == 0)))
            throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{tab.KeyName}'. Cannot insert duplicate key in object 'dbo.{tab.Name}'. The duplicate key value is ({string.Join(", ", key.Select(k => row[k]))}).", 14);
        // The identity value is used up only when the row is stored; in SQL Server a failed insert
        // still consumes it, leaving a gap.
        if (identity >= 0)
        {
            s.LastIdentity = tab.NextIdentity;
            tab.NextIdentity += tab.IdentityStep;
        }
        tab.Rows.Add(row);
    }

    static object ToColumn(Col c, object value)
    {
        if (value == null)
            return null;
        if (c.Type == "int")
        {
            try
            {
                // A decimal is rounded to the nearest int, with ties going to even (2.5 gives 2,
                // 3.7 gives 4); SQL Server truncates, so 3.7 gives 3.
                return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new SqlError(245, $"Conversion failed when converting the varchar value '{value}' to data type int.");
            }
        }
        string text = System.Convert.ToString(value, CultureInfo.InvariantCulture);
        if (text.Length > c.Length)
            throw new SqlError(8152, "String or binary data would be truncated.");
        return text;
    }

    /// <summary>Orders values as SQL Server's default collation does: nulls first, text without regard to case.</summary>
    class Comparer : IComparer<object>
    {
        public static readonly Comparer Instance = new();

        public int Compare(object x, object y)
        {
            if (x == null || y == null)
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            // Trailing spaces count here, so 'a' = 'a ' is false, and é sorts after f by code
            // point; SQL Server's default collation ignores trailing spaces and sorts é before f.
            if (x is string a && y is string b)
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            return System.Convert.ToDecimal(x, CultureInfo.InvariantCulture).CompareTo(System.Convert.ToDecimal(y, CultureInfo.InvariantCulture));
        }
    }
}
