// Part of the SQL Server stand-in: runs T-SQL batches on SQLite. Statements that SQLite knows
// are translated ([sys.x] tables, TOP, N'', dbo.); CREATE/ALTER/DROP of tables, indexes,
// procedures, functions, views and triggers, USE, CREATE DATABASE, IF and EXEC are done here and
// kept in the catalog.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public enum Kind { Word, Quoted, String, Number, Variable, Punct, Space, Comment }

public record Tok(string Text, Kind Kind, int Pos, int Line)
{
    public string Up => Text.ToUpperInvariant();
    /// <summary>An identifier without its brackets.</summary>
    public string Name => Kind == Kind.Quoted ? Text[1..^1] : Text;
}

/// <summary>A statement: its tokens, or the statements of a BEGIN ... END block; IF has a body and an ELSE.</summary>
public class Stmt
{
    public List<Tok> Toks = new();
    public List<Stmt> Block;
    public Stmt Body, Else;
    public int Line => Toks.Count > 0 ? Toks[0].Line : 1;
}

public class Engine : IDisposable
{
    static readonly Regex TokenRegex = new(
        @"(?<Comment>--[^\n]*|/\*.*?(\*/|$))|(?<String>[Nn]?'([^']|'')*')|(?<Quoted>\[[^\]]*\]|""[^""]*"")|(?<Variable>@@?[\w#$@]+)|" +
        @"(?<Number>0x[0-9A-Fa-f]*|\d+(\.\d*)?([eE][-+]?\d+)?)|(?<Word>[\p{L}_#][\w#$@]*)|(?<Space>\s+)|(?<Punct>.)", RegexOptions.Singleline);

    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "USE", "DBCC", "SET", "PRINT",
        "IF", "ELSE", "DECLARE", "TRUNCATE", "BEGIN", "END", "RETURN", "WHILE", "COMMIT", "ROLLBACK", "GRANT", "RAISERROR"
    };
    static readonly string[] Modules = { "PROCEDURE", "PROC", "FUNCTION", "VIEW", "TRIGGER" };

    readonly Catalog catalog;
    SqliteConnection conn;
    Dictionary<string, long> objectIds = new(StringComparer.OrdinalIgnoreCase);
    public string Database { get; private set; }

    public Engine(Catalog catalog) => this.catalog = catalog;

    public void Dispose() => conn?.Dispose();

    public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public void Use(string db)
    {
        lock (catalog.Lock)
        {
            string name = catalog.Find(db) ?? throw new SqlError(911, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
            conn?.Dispose();
            conn = catalog.Open(name);
            Database = name;
            conn.CreateFunction("getdate", () => Now(), isDeterministic: false);
            conn.CreateFunction("isnull", (object a, object b) => a ?? b);
            conn.CreateFunction("len", (string s) => s?.TrimEnd(' ').Length);
            conn.CreateFunction("db_name", () => Database);
            conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), isDeterministic: false);
            conn.CreateFunction("object_id", (string n) => ObjectId(n));
            // The type argument is ignored, so any object of that name gives its id. SQL Server's
            // OBJECT_ID returns NULL when the object is of another type.
            conn.CreateFunction("object_id", (string n, string t) => ObjectId(n));
            LoadObjectIds();
        }
    }

    object ObjectId(string name)
    {
        if (name == null) return null;
        // Only the last part of a dotted name is looked up, and only in the current database. A
        // name qualified with another database or schema still finds a local object, unlike SQL
        // Server.
        string plain = name.Split('.')[^1].Trim('[', ']');
        return objectIds.TryGetValue(plain, out long id) ? id : null;
    }

    void LoadObjectIds()
    {
        objectIds.Clear();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name, object_id FROM [sys.objects]";
        using var r = cmd.ExecuteReader();
        while (r.Read()) objectIds[r.GetString(0)] = r.GetInt64(1);
    }

    public static List<Tok> Tokenize(string sql)
    {
        var toks = new List<Tok>();
        int line = 1;
        foreach (Match m in TokenRegex.Matches(sql))
        {
            Kind kind = Enum.GetValues<Kind>().First(k => m.Groups[k.ToString()].Success);
            toks.Add(new Tok(m.Value, kind, m.Index, line));
            line += m.Value.Count(c => c == '\n');
        }
        return toks;
    }

    // ---------------------------------------------------------------- statements

    /// <summary>Splits the significant tokens of a batch into statements.</summary>
    static List<Stmt> Split(List<Tok> toks)
    {
        var list = new List<Stmt>();
        int i = 0;
        while (i < toks.Count)
        {
            if (toks[i].Text == ";") { i++; continue; }
            list.Add(Parse(toks, ref i));
        }
        return list;
    }

    static Stmt Parse(List<Tok> toks, ref int i)
    {
        var s = new Stmt();
        string first = toks[i].Up;
        if (first == "BEGIN" && !(i + 1 < toks.Count && toks[i + 1].Up is "TRAN" or "TRANSACTION"))
        {
            s.Toks.Add(toks[i++]);
            s.Block = new List<Stmt>();
            while (i < toks.Count && toks[i].Up != "END")
            {
                if (toks[i].Text == ";") { i++; continue; }
                s.Block.Add(Parse(toks, ref i));
            }
            i++;
            return s;
        }
        if (first == "IF" || first == "WHILE")
        {
            s.Toks.Add(toks[i++]);
            Consume(toks, ref i, s, "IF");
            if (i < toks.Count) s.Body = Parse(toks, ref i);
            while (i < toks.Count && toks[i].Text == ";") i++;
            if (first == "IF" && i < toks.Count && toks[i].Up == "ELSE")
            {
                i++;
                if (i < toks.Count) s.Else = Parse(toks, ref i);
            }
            return s;
        }
        s.Toks.Add(toks[i++]);
        bool module = (first == "CREATE" || first == "ALTER") && i < toks.Count && Modules.Contains(toks[i].Up);
        if (module)
        {
            while (i < toks.Count) s.Toks.Add(toks[i++]);
            return s;
        }
        Consume(toks, ref i, s, first);
        return s;
    }

    /// <summary>Takes tokens into the statement up to the next statement at depth 0.</summary>
    static void Consume(List<Tok> toks, ref int i, Stmt s, string first)
    {
        int depth = 0, cases = 0;
        for (; i < toks.Count; i++)
        {
            Tok t = toks[i];
            if (t.Text == "(") depth++;
            else if (t.Text == ")") depth--;
            else if (t.Text == ";" && depth == 0) break;
            else if (t.Up == "CASE") cases++;
            else if (t.Up == "END" && cases > 0) cases--;
            else if (depth == 0 && cases == 0 && t.Kind == Kind.Word && Starters.Contains(t.Text))
            {
                string prev = s.Toks[^1].Up;
                bool continues = t.Up switch
                {
                    // only an INSERT without VALUES takes a SELECT or EXEC as its source
                    "SELECT" => InsertSource(s, first) || prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT",
                    "SET" => first == "UPDATE",
                    "EXEC" or "EXECUTE" => InsertSource(s, first),
                    "DELETE" or "UPDATE" or "INSERT" => prev is "FOR" or "AFTER" or "OF" or "," or "ON",
                    _ => false,
                };
                if (!continues) break;
            }
            s.Toks.Add(t);
        }
    }

    static bool InsertSource(Stmt s, string first) => first == "INSERT" && !s.Toks.Any(t => t.Up == "VALUES");

    public List<Result> ExecuteBatch(string sql, Dictionary<string, object> parameters)
    {
        lock (catalog.Lock)
        {
            var results = new List<Result>();
            List<Tok> toks = Tokenize(sql).Where(t => t.Kind != Kind.Space && t.Kind != Kind.Comment).ToList();
            List<Stmt> stmts = Split(toks);
            for (int n = 0; n < stmts.Count; n++)
            {
                Stmt s = stmts[n];
                if (IsModule(s) && n > 0)
                    throw new SqlError(111, $"'{s.Toks[0].Up} {ModuleType(s)}' must be the first statement in a query batch.", s.Line);
                Run(s, sql, parameters, results);
            }
            return results;
        }
    }

    static bool IsModule(Stmt s) => s.Toks.Count > 1 && s.Toks[0].Up is "CREATE" or "ALTER" && Modules.Contains(s.Toks[1].Up);
    static string ModuleType(Stmt s) => s.Toks[1].Up == "PROC" ? "PROCEDURE" : s.Toks[1].Up;

    void Run(Stmt s, string sql, Dictionary<string, object> parameters, List<Result> results)
    {
        try
        {
            if (s.Block != null)
            {
                foreach (Stmt child in s.Block) Run(child, sql, parameters, results);
                return;
            }
            string first = s.Toks[0].Up;
            string second = s.Toks.Count > 1 ? s.Toks[1].Up : "";
            switch (first)
            {
                case "IF":
                    bool yes = System.Convert.ToInt64(Evaluate(s.Toks.Skip(1).ToList(), parameters, true) ?? 0L) != 0;
                    Stmt branch = yes ? s.Body : s.Else;
                    if (branch != null) Run(branch, sql, parameters, results);
                    return;
                case "USE":
                    Use(s.Toks[1].Name);
                    return;
                // These statements do nothing here, unlike on SQL Server: DECLARE creates no
                // variable, PRINT sends no message, ROLLBACK undoes nothing, and RETURN does not
                // stop the statements after it.
                case "SET": case "DBCC": case "PRINT": case "DECLARE": case "BEGIN": case "COMMIT": case "ROLLBACK":
                case "RETURN": case "GRANT": case "END":
                    return;
                case "EXEC": case "EXECUTE":
                    Exec(s, parameters, results);
                    return;
                case "TRUNCATE":
                    // TRUNCATE becomes a DELETE, so sys.identity_columns keeps its last value and
                    // identity numbering carries on. SQL Server's TRUNCATE TABLE resets the
                    // identity to its seed.
                    results.Add(Sql($"DELETE FROM [{ObjectName(s.Toks, 2, out _)}]", s.Toks, parameters));
                    return;
                case "CREATE" when second == "DATABASE":
                    catalog.Create(s.Toks[2].Name);
                    return;
                case "DROP" when second == "DATABASE":
                    if (s.Toks[2].Name.Equals(Database, StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(3702, $"Cannot drop database \"{Database}\" because it is currently in use.");
                    catalog.Drop(s.Toks[2].Name);
                    return;
                case "CREATE" when second == "TABLE":
                    CreateTable(s);
                    return;
                case "DROP" when second == "TABLE":
                    DropObject(s, "U", "table");
                    return;
                case "CREATE" when second is "INDEX" or "UNIQUE" or "CLUSTERED" or "NONCLUSTERED":
                    CreateIndex(s);
                    return;
                case "CREATE" or "ALTER" when Modules.Contains(second):
                    StoreModule(s, sql);
                    return;
                case "DROP" when Modules.Contains(second):
                    DropObject(s, TypeCode(second, null), ModuleType(s).ToLowerInvariant());
                    return;
                case "SELECT": case "INSERT": case "UPDATE": case "DELETE": case "WITH":
                    results.Add(Sql(Translate(s.Toks), s.Toks, parameters));
                    return;
                default:
                    // WHILE, RAISERROR, ALTER TABLE and DROP INDEX, among others, end here with
                    // error 102, although SQL Server runs them.
                    throw new SqlError(102, $"Incorrect syntax near '{s.Toks[0].Text}'.", s.Line);
            }
        }
        catch (SqliteException e)
        {
            throw Map(e, s);
        }
        catch (SqlError e) when (e.Line == 1 && s.Line > 1)
        {
            e.Line = s.Line;
            throw;
        }
    }

    /// <summary>SQLite's message as SQL Server's error.</summary>
    static SqlError Map(SqliteException e, Stmt s)
    {
        string msg = Regex.Match(e.Message, "'(.*)'").Groups[1].Value;
        if (msg.Length == 0) msg = e.Message;
        Match m;
        int line = s.Line;
        if ((m = Regex.Match(msg, "near \"(.*)\": syntax error")).Success)
        {
            Tok at = s.Toks.FirstOrDefault(t => t.Text.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            return new SqlError(102, $"Incorrect syntax near '{m.Groups[1].Value}'.", at?.Line ?? line);
        }
        if ((m = Regex.Match(msg, "no such table: (\\S+)")).Success)
            return new SqlError(208, $"Invalid object name '{m.Groups[1].Value.Split('.')[^1]}'.", line);
        if ((m = Regex.Match(msg, "no such column: (\\S+)")).Success)
            return new SqlError(207, $"Invalid column name '{m.Groups[1].Value.Split('.')[^1]}'.", line);
        // The message lists SQLite's table.column text for the key. SQL Server's 2627 text names
        // the constraint, the table and the duplicate value.
        if ((m = Regex.Match(msg, "UNIQUE constraint failed: (\\S+)")).Success)
            return new SqlError(2627, $"Violation of UNIQUE KEY or PRIMARY KEY constraint. Cannot insert duplicate key ({m.Groups[1].Value}).", line);
        if ((m = Regex.Match(msg, "NOT NULL constraint failed: (\\w+)\\.(\\w+)")).Success)
            return new SqlError(515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.", line);
        // Any other SQLite failure, such as a call of a function SQLite lacks, comes back as error
        // 50000 with SQLite's wording instead of SQL Server's own number and text.
        return new SqlError(50000, msg, line);
    }

    // ---------------------------------------------------------------- SQL that SQLite runs

    /// <summary>T-SQL tokens as SQLite text: [sys.x] tables, TOP n as LIMIT, no N'' and dbo.</summary>
    string Translate(List<Tok> toks)
    {
        var sb = new StringBuilder();
        string limit = null;
        for (int i = 0; i < toks.Count; i++)
        {
            Tok t = toks[i];
            bool dotNext = i + 2 < toks.Count && toks[i + 1].Text == ".";
            if ((t.Up == "DBO" || t.Up == "[DBO]") && dotNext)
            {
                i++;
                continue;
            }
            if (t.Up == "SYS" && dotNext)
            {
                string table = "[sys." + toks[i + 2].Name + "]";
                sb.Append(toks[i + 2].Name.Equals("databases", StringComparison.OrdinalIgnoreCase) && Database != "master" ? "mastercat." + table : table).Append(' ');
                i += 2;
                continue;
            }
            // Only the first TOP becomes a LIMIT, placed at the end of the whole text. A TOP
            // inside a subquery therefore limits the outer query here, unlike SQL Server.
            if (t.Up == "TOP" && limit == null)
            {
                bool paren = toks[i + 1].Text == "(";
                limit = toks[i + (paren ? 2 : 1)].Text;
                i += paren ? 3 : 1;
                continue;
            }
            if (t.Kind == Kind.String && (t.Text[0] == 'N' || t.Text[0] == 'n'))
            {
                sb.Append(t.Text[1..]).Append(' ');
                continue;
            }
            sb.Append(t.Text).Append(t.Text == "." || (i + 1 < toks.Count && toks[i + 1].Text is "." or "(" or ")" or ",") ? "" : " ");
        }
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
        return sb.ToString();
    }

    SqliteCommand Command(string text, List<Tok> toks, Dictionary<string, object> parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = text;
        foreach (Tok t in toks.Where(t => t.Kind == Kind.Variable).DistinctBy(t => t.Up))
        {
            if (!parameters.TryGetValue(t.Text, out object v))
                throw new SqlError(137, $"Must declare the scalar variable \"{t.Text}\".", t.Line);
            cmd.Parameters.AddWithValue(t.Text, v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : v is bool b ? (b ? 1 : 0) : v ?? DBNull.Value);
        }
        return cmd;
    }

    object Evaluate(List<Tok> expr, Dictionary<string, object> parameters, bool condition)
    {
        string text = Translate(expr);
        using var cmd = Command(condition ? $"SELECT CASE WHEN {text} THEN 1 ELSE 0 END" : $"SELECT {text}", expr, parameters);
        object v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    Result Sql(string text, List<Tok> toks, Dictionary<string, object> parameters)
    {
        using var cmd = Command(text, toks, parameters);
        using var r = cmd.ExecuteReader();
        var result = new Result();
        if (r.FieldCount == 0)
        {
            r.Close();
            result.Count = r.RecordsAffected;
            return result;
        }
        var declared = new string[r.FieldCount];
        for (int c = 0; c < r.FieldCount; c++)
        {
            try { declared[c] = r.GetDataTypeName(c); } catch (Exception) { declared[c] = ""; }
        }
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int c = 0; c < row.Length; c++) row[c] = r.IsDBNull(c) ? null : r.GetValue(c);
            result.Rows.Add(row);
        }
        result.Columns = new List<Column>();
        for (int c = 0; c < r.FieldCount; c++)
        {
            // an expression without a name stays without one, as SQL Server sends it
            string name = r.GetName(c);
            if (!Regex.IsMatch(name, @"^[\p{L}_#@][\w#@$]*$") && !toks.Any(t => t.Kind == Kind.Quoted && t.Name == name))
                name = "";
            Column col = ColumnOf(name, declared[c], result.Rows.Select(x => x[c]).Where(v => v != null).ToList());
            result.Columns.Add(col);
            foreach (object[] row in result.Rows) row[c] = Convert(col, row[c]);
        }
        result.Count = result.Rows.Count;
        return result;
    }

    /// <summary>The column's type from its declaration, else from its values.</summary>
    static Column ColumnOf(string name, string declared, List<object> values)
    {
        string decl = Regex.Replace(declared ?? "", @"\s*\(.*", "").Trim().ToLowerInvariant();
        // Declared types fold into eight. char, varchar, nchar, text and uniqueidentifier come
        // back as nvarchar, and money as decimal, whereas SQL Server reports each column's own
        // type.
        string type = decl switch
        {
            "int" or "integer" or "smallint" or "tinyint" => "int",
            "bigint" => "bigint",
            "bit" => "bit",
            "float" or "real" or "double" => "float",
            "datetime" or "smalldatetime" or "date" or "datetime2" => "datetime",
            "decimal" or "numeric" or "money" or "smallmoney" => "decimal",
            "binary" or "varbinary" or "image" or "blob" => "varbinary",
            "" => values.Count == 0 ? "nvarchar"
                : values.All(v => v is long) ? (values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? "int" : "bigint")
                : values.All(v => v is long || v is double) ? "float"
                : values.All(v => v is byte[]) ? "varbinary" : "nvarchar",
            _ => "nvarchar",
        };
        if (type == "int" && values.Any(v => v is long l && l is < int.MinValue or > int.MaxValue)) type = "bigint";
        // SQLite gives the declared type without its scale: the values tell it
        byte scale = (byte)(type != "decimal" ? 0 : values.Select(v => (decimal.GetBits(System.Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max());
        return new Column(name, type, Math.Min(scale, (byte)10));
    }

    static object Convert(Column col, object v)
    {
        if (v == null) return null;
        try
        {
            return col.Type switch
            {
                "datetime" => v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : (object)null,
                "bit" => v is string s2 ? s2 is "1" or "true" or "True" : System.Convert.ToInt64(v) != 0,
                "int" => System.Convert.ToInt32(v, CultureInfo.InvariantCulture),
                "bigint" => System.Convert.ToInt64(v, CultureInfo.InvariantCulture),
                "float" => System.Convert.ToDouble(v, CultureInfo.InvariantCulture),
                "decimal" => System.Convert.ToDecimal(v, CultureInfo.InvariantCulture),
                "varbinary" => v as byte[],
                _ => v is double d ? d.ToString(CultureInfo.InvariantCulture) : v,
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------- catalog

    /// <summary>Changes of the catalog and the tables that are undone together on an error.</summary>
    sealed class Savepoint : IDisposable
    {
        readonly Engine engine;
        bool done;
        public Savepoint(Engine engine) { this.engine = engine; Catalog.Run(engine.conn, "SAVEPOINT ddl"); }
        public void Commit() { Catalog.Run(engine.conn, "RELEASE ddl"); done = true; }
        public void Dispose()
        {
            if (done) return;
            Catalog.Run(engine.conn, "ROLLBACK TO ddl; RELEASE ddl");
            engine.LoadObjectIds();
        }
    }

    /// <summary>The name of [db].[dbo].[name] at toks[at]; next is the index after it.</summary>
    static string ObjectName(List<Tok> toks, int at, out int next)
    {
        if (at >= toks.Count) throw new SqlError(102, "Incorrect syntax near the end of the statement.", toks[^1].Line);
        string name = toks[at].Name;
        next = at + 1;
        while (next + 1 < toks.Count && toks[next].Text == ".")
        {
            name = toks[next + 1].Name;
            next += 2;
        }
        return name;
    }

    static string TypeCode(string word, List<Tok> toks) => word switch
    {
        "PROC" or "PROCEDURE" => "P",
        "VIEW" => "V",
        "TRIGGER" => "TR",
        "TABLE" => "U",
        _ => toks != null && toks.Any(t => t.Up == "RETURNS") && toks.SkipWhile(t => t.Up != "RETURNS").Skip(1).FirstOrDefault()?.Up == "TABLE" ? "IF" : "FN",
    };

    long NewObjectId() => (Catalog.Scalar(conn, "SELECT IFNULL(MAX(object_id), 1000) + 1 FROM [sys.objects]") as long?) ?? 1001;

    long AddObject(string name, string type, long parent)
    {
        if (objectIds.ContainsKey(name))
            throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        long id = NewObjectId();
        string now = Now();
        Catalog.Run(conn, "INSERT INTO [sys.objects] VALUES (@id, @n, @t, @p, @now, @now)", ("@id", id), ("@n", name), ("@t", type), ("@p", parent), ("@now", now));
        objectIds[name] = id;
        return id;
    }

    void CreateTable(Stmt s)
    {
        var toks = s.Toks;
        string table = ObjectName(toks, 2, out int i);
        if (i >= toks.Count || toks[i].Text != "(")
            throw new SqlError(102, $"Incorrect syntax near '{table}'.", s.Line);
        // the parts between the commas of the outer parentheses
        var parts = new List<List<Tok>> { new() };
        int depth = 0;
        for (i++; i < toks.Count; i++)
        {
            if (toks[i].Text == "(") depth++;
            if (toks[i].Text == ")" && depth-- == 0) break;
            if (toks[i].Text == "," && depth == 0) parts.Add(new List<Tok>());
            else parts[^1].Add(toks[i]);
        }
        using var tx = new Savepoint(this);
        long id = AddObject(table, "U", 0);
        var sqlite = new List<string>();
        var columns = new List<string>();
        var keys = new List<(string Name, bool Primary, List<string> Cols)>();
        var triggers = new List<string>();
        foreach (var part in parts.Where(p => p.Count > 0))
        {
            string head = part[0].Up;
            if (head is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK")
            {
                int k = 0;
                string cname = null;
                if (head == "CONSTRAINT") { cname = part[1].Name; k = 2; }
                if (part[k].Up is "PRIMARY" or "UNIQUE")
                {
                    bool primary = part[k].Up == "PRIMARY";
                    var cols = part.SkipWhile(t => t.Text != "(").Where(t => t.Kind is Kind.Word or Kind.Quoted && t.Up is not ("ASC" or "DESC")).Select(t => t.Name).ToList();
                    keys.Add((cname ?? (primary ? "PK_" : "UQ_") + table + (primary ? "" : "_" + string.Join("_", cols)), primary, cols));
                }
                else
                    sqlite.Add(Translate(part.Skip(k).ToList()));
                continue;
            }
            string col = part[0].Name;
            string type = part[1].Name.ToLowerInvariant();
            int j = 2;
            string args = "";
            if (j < part.Count && part[j].Text == "(")
            {
                int end = part.FindIndex(j, t => t.Text == ")");
                args = string.Concat(part.Skip(j + 1).Take(end - j - 1).Select(t => t.Text));
                j = end + 1;
            }
            bool nullable = true, identity = false;
            string def = null;
            for (; j < part.Count; j++)
            {
                switch (part[j].Up)
                {
                    case "IDENTITY":
                        identity = true;
                        // IDENTITY's seed and increment are skipped. Values start after the
                        // column's largest value and step by 1, whereas SQL Server applies
                        // IDENTITY(seed, increment).
                        if (j + 1 < part.Count && part[j + 1].Text == "(") j = part.FindIndex(j, t => t.Text == ")");
                        break;
                    case "NOT": nullable = false; j++; break;
                    case "NULL": break;
                    // The constraint name is skipped, so a named DEFAULT is still recorded as
                    // DF_table_column and a named column PRIMARY KEY as PK_table. SQL Server keeps
                    // the given names.
                    case "CONSTRAINT": j++; break;
                    case "PRIMARY": nullable = false; keys.Add(("PK_" + table, true, new List<string> { col })); j++; break;
                    case "UNIQUE": keys.Add(("UQ_" + table + "_" + col, false, new List<string> { col })); break;
                    case "DEFAULT":
                        int start = ++j;
                        if (part[j].Text == "(" || (j + 1 < part.Count && part[j + 1].Text == "("))
                        {
                            int d = 0;
                            for (; j < part.Count; j++)
                            {
                                if (part[j].Text == "(") d++;
                                if (part[j].Text == ")" && --d == 0) break;
                            }
                        }
                        else if (part[j].Text == "-" ) j++;
                        def = string.Concat(part.Skip(start).Take(j - start + 1).Select(t => t.Text));
                        break;
                }
            }
            // A type missing from Catalog.Types, such as time, xml or sysname, fails here with
            // 2715, although SQL Server accepts it.
            var info = Catalog.Types.FirstOrDefault(t => t.Name == type);
            if (info.Name == null)
                throw new SqlError(2715, $"Column, parameter, or variable #{columns.Count + 1}: Cannot find data type {type}.", s.Line);
            // Fixed types take their size from Catalog.Types, so every decimal or numeric column
            // gets max_length 17. SQL Server gives 5, 9, 13 or 17 bytes by precision.
            int size = info.Size, precision = 0, scale = 0;
            string[] a = args.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // nvarchar(50) gives 100 and varchar(max) gives -1, as on SQL Server. A type with no
            // length gets 1, even for nchar or nvarchar, where SQL Server gives 2.
            if (size == 0)
                size = a.Length == 0 ? 1 : a[0].Equals("MAX", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a[0]) * (type.StartsWith('n') ? 2 : 1);
            if (type is "decimal" or "numeric")
            {
                precision = a.Length > 0 ? int.Parse(a[0]) : 18;
                scale = a.Length > 1 ? int.Parse(a[1]) : 0;
            }
            columns.Add(col);
            Catalog.Run(conn, "INSERT INTO [sys.columns] VALUES (@o, @c, @n, @t, @l, @p, @s, @nul, @id)", ("@o", id), ("@c", columns.Count),
                ("@n", col), ("@t", info.Id), ("@l", size), ("@p", precision), ("@s", scale), ("@nul", nullable ? 1 : 0), ("@id", identity ? 1 : 0));
            string sqliteDef = "";
            if (def != null)
            {
                string inner = def.Trim();
                while (inner.StartsWith('(') && inner.EndsWith(')')) inner = inner[1..^1];
                Catalog.Run(conn, "INSERT INTO [sys.default_constraints] VALUES (@n, @o, @c, @d)", ("@n", $"DF_{table}_{col}"), ("@o", id), ("@c", columns.Count),
                    ("@d", Regex.IsMatch(inner, @"^-?[\d.]+$") ? $"(({inner}))" : $"({inner})"));
                sqliteDef = inner.Equals("getdate()", StringComparison.OrdinalIgnoreCase) ? " DEFAULT CURRENT_TIMESTAMP"
                    : " DEFAULT (" + Translate(Tokenize(inner).Where(t => t.Kind != Kind.Space).ToList()) + ")";
            }
            sqlite.Insert(columns.Count - 1, $"[{col}] {type}{(args.Length > 0 && size >= 0 ? "(" + args + ")" : "")}{(nullable || identity ? "" : " NOT NULL")}{sqliteDef}");
            if (identity)
            {
                // values are not used again after a delete, as on SQL Server
                Catalog.Run(conn, "INSERT INTO [sys.identity_columns] VALUES (@o, 0)", ("@o", id));
                // Explicit values in an identity column are stored as given, because the trigger
                // only fills NULLs and SET IDENTITY_INSERT is ignored. SQL Server refuses them
                // with error 544 unless IDENTITY_INSERT is ON.
                triggers.Add($"CREATE TRIGGER [identity_{table}] AFTER INSERT ON [{table}] WHEN NEW.[{col}] IS NULL BEGIN " +
                    $"UPDATE [sys.identity_columns] SET last_value = MAX(last_value, (SELECT IFNULL(MAX([{col}]), 0) FROM [{table}])) + 1 WHERE object_id = {id}; " +
                    $"UPDATE [{table}] SET [{col}] = (SELECT last_value FROM [sys.identity_columns] WHERE object_id = {id}) WHERE rowid = NEW.rowid; END");
            }
        }
        // Only PRIMARY KEY and UNIQUE keys get sys.indexes rows, numbered from 1 in order. A table
        // without keys has no rows here, while SQL Server lists its heap with index_id 0.
        int index = 0;
        foreach (var key in keys)
        {
            sqlite.Add($"{(key.Primary ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", key.Cols.Select(c => $"[{c}]"))})");
            AddIndex(id, ++index, key.Name, key.Primary, true, !key.Primary, key.Cols, columns);
        }
        Catalog.Run(conn, $"CREATE TABLE [{table}] ({string.Join(", ", sqlite)})");
        triggers.ForEach(t => Catalog.Run(conn, t));
        tx.Commit();
    }

    void AddIndex(long objectId, int indexId, string name, bool primary, bool unique, bool constraint, List<string> cols, List<string> columns)
    {
        Catalog.Run(conn, "INSERT INTO [sys.indexes] VALUES (@o, @i, @n, @p, @u, @c)", ("@o", objectId), ("@i", indexId), ("@n", name),
            ("@p", primary ? 1 : 0), ("@u", unique ? 1 : 0), ("@c", constraint ? 1 : 0));
        for (int k = 0; k < cols.Count; k++)
        {
            int colId = columns.FindIndex(c => c.Equals(cols[k], StringComparison.OrdinalIgnoreCase)) + 1;
            if (colId == 0) throw new SqlError(1911, $"Column name '{cols[k]}' does not exist in the target table or view.");
            Catalog.Run(conn, "INSERT INTO [sys.index_columns] VALUES (@o, @i, @c, @k)", ("@o", objectId), ("@i", indexId), ("@c", colId), ("@k", k + 1));
        }
    }

    void CreateIndex(Stmt s)
    {
        var toks = s.Toks;
        bool unique = toks.Take(4).Any(t => t.Up == "UNIQUE");
        int at = toks.FindIndex(t => t.Up == "INDEX");
        string name = toks[at + 1].Name;
        string table = ObjectName(toks, at + 3, out int i);
        if (!objectIds.TryGetValue(table, out long id))
            throw new SqlError(1088, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.", s.Line);
        var cols = toks.Skip(i).TakeWhile(t => t.Text != ")").Where(t => t.Kind is Kind.Word or Kind.Quoted && t.Up is not ("ASC" or "DESC")).Select(t => t.Name).ToList();
        var columns = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM [sys.columns] WHERE object_id = @o ORDER BY column_id";
            cmd.Parameters.AddWithValue("@o", id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) columns.Add(r.GetString(0));
        }
        long next = (long)Catalog.Scalar(conn, "SELECT IFNULL(MAX(index_id), 1) + 1 FROM [sys.indexes] WHERE object_id = @o", ("@o", id));
        using var tx = new Savepoint(this);
        AddIndex(id, (int)next, name, false, unique, false, cols, columns);
        Catalog.Run(conn, $"CREATE {(unique ? "UNIQUE " : "")}INDEX [{table}.{name}] ON [{table}] ({string.Join(", ", cols.Select(c => $"[{c}]"))})");
        tx.Commit();
    }

    void RemoveObject(long id)
    {
        foreach (string t in new[] { "sys.objects", "sys.sql_modules", "sys.columns", "sys.indexes", "sys.index_columns", "sys.identity_columns" })
            Catalog.Run(conn, $"DELETE FROM [{t}] WHERE object_id = @o", ("@o", id));
        Catalog.Run(conn, "DELETE FROM [sys.default_constraints] WHERE parent_object_id = @o", ("@o", id));
    }

    void DropObject(Stmt s, string type, string what)
    {
        string name = ObjectName(s.Toks, 2, out _);
        object found = Catalog.Scalar(conn, "SELECT object_id FROM [sys.objects] WHERE name = @n COLLATE NOCASE AND type = @t", ("@n", name), ("@t", type));
        if (found == null && type == "FN")
            found = Catalog.Scalar(conn, "SELECT object_id FROM [sys.objects] WHERE name = @n COLLATE NOCASE AND type IN ('IF','TF')", ("@n", name));
        if (found is not long id)
            throw new SqlError(3701, $"Cannot drop the {what} '{name}', because it does not exist or you do not have permission.", s.Line);
        using var tx = new Savepoint(this);
        if (type == "U")
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT object_id FROM [sys.objects] WHERE parent_object_id = @o";
                cmd.Parameters.AddWithValue("@o", id);
                using var r = cmd.ExecuteReader();
                var triggers = new List<long>();
                while (r.Read()) triggers.Add(r.GetInt64(0));
                r.Close();
                triggers.ForEach(RemoveObject);
            }
            Catalog.Run(conn, $"DROP TABLE [{name}]");
        }
        if (type == "V") Catalog.Run(conn, $"DROP VIEW IF EXISTS [{name}]");
        RemoveObject(id);
        tx.Commit();
        LoadObjectIds();
    }

    /// <summary>CREATE or ALTER of a procedure, function, view or trigger: its text is kept as created.</summary>
    void StoreModule(Stmt s, string sql)
    {
        var toks = s.Toks;
        bool alter = toks[0].Up == "ALTER";
        string type = TypeCode(toks[1].Up, toks);
        string name = ObjectName(toks, 2, out int after);
        string text = sql[toks[0].Pos..];
        if (alter) text = "CREATE" + text[5..];
        long parent = 0;
        if (type == "TR")
        {
            int on = toks.FindIndex(t => t.Up == "ON");
            string table = on > 0 ? ObjectName(toks, on + 1, out _) : "";
            if (!objectIds.TryGetValue(table, out parent))
                throw new SqlError(8197, $"The object '{table}' does not exist or is invalid for this operation.", s.Line);
        }
        // Triggers and functions are only stored as text: a trigger never fires and a function
        // cannot be called from a query, unlike on SQL Server. Only views are created in SQLite,
        // and procedures run through EXEC.
        string body = null;
        if (type == "V")
        {
            int asAt = toks.FindIndex(after, t => t.Up == "AS");
            body = Translate(toks.Skip(asAt + 1).ToList());
        }
        using var tx = new Savepoint(this);
        if (alter)
        {
            object found = Catalog.Scalar(conn, "SELECT object_id FROM [sys.objects] WHERE name = @n COLLATE NOCASE", ("@n", name));
            if (found is not long id)
                throw new SqlError(208, $"Invalid object name '{name}'.", s.Line);
            Catalog.Run(conn, "UPDATE [sys.sql_modules] SET definition = @d WHERE object_id = @o", ("@d", text), ("@o", id));
            Catalog.Run(conn, "UPDATE [sys.objects] SET modify_date = @now WHERE object_id = @o", ("@now", Now()), ("@o", id));
            if (type == "V") Catalog.Run(conn, $"DROP VIEW IF EXISTS [{name}]");
        }
        else
        {
            long id = AddObject(name, type, parent);
            Catalog.Run(conn, "INSERT INTO [sys.sql_modules] VALUES (@o, @d)", ("@o", id), ("@d", text));
        }
        if (type == "V") Catalog.Run(conn, $"CREATE VIEW [{name}] AS {body}");
        tx.Commit();
    }

    /// <summary>EXEC of a stored procedure: its body runs with the arguments as parameters.</summary>
    void Exec(Stmt s, Dictionary<string, object> parameters, List<Result> results)
    {
        var toks = s.Toks;
        string name = ObjectName(toks, 1, out int i);
        string text = Catalog.Scalar(conn, "SELECT m.definition FROM [sys.sql_modules] m JOIN [sys.objects] o ON o.object_id = m.object_id " +
            "WHERE o.name = @n COLLATE NOCASE AND o.type = 'P'", ("@n", name)) as string;
        if (text == null)
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.", s.Line);

        // the procedure's parameters: @name type [= default] up to AS
        List<Tok> def = Tokenize(text).Where(t => t.Kind is not (Kind.Space or Kind.Comment)).ToList();
        ObjectName(def, 2, out int h);
        int asAt = h;
        var names = new List<string>();
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int depth = 0; asAt < def.Count && !(def[asAt].Up == "AS" && depth == 0); asAt++)
        {
            if (def[asAt].Text == "(") depth++;
            if (def[asAt].Text == ")") depth--;
            if (def[asAt].Kind == Kind.Variable && depth <= 1)
            {
                names.Add(def[asAt].Text);
                int eq = asAt + 2;
                while (eq < def.Count && def[eq].Text is not ("=" or "," or ")") && def[eq].Up != "AS") eq++;
                // A parameter without a default gets NULL, so leaving it out runs the body with
                // NULL, where SQL Server fails with error 201.
                values[def[asAt].Text] = eq < def.Count && def[eq].Text == "=" ? Evaluate(def.Skip(eq + 1).Take(1).ToList(), parameters, false) : null;
            }
        }
        // the arguments: values in order, or @name = value
        int position = 0;
        var args = new List<List<Tok>> { new() };
        foreach (Tok t in toks.Skip(i)) { if (t.Text == ",") args.Add(new List<Tok>()); else args[^1].Add(t); }
        foreach (var arg in args.Where(a => a.Count > 0))
        {
            string target = arg.Count > 2 && arg[0].Kind == Kind.Variable && arg[1].Text == "=" ? arg[0].Text : position < names.Count ? names[position] : null;
            var expr = target == arg[0].Text && arg.Count > 2 ? arg.Skip(2).ToList() : arg;
            position++;
            if (target == null || !values.ContainsKey(target))
                throw new SqlError(8144, $"Procedure or function {name} has too many arguments specified.", s.Line);
            // OUTPUT is dropped and no value is copied back, so the caller's variable is not set,
            // unlike on SQL Server.
            values[target] = Evaluate(expr.Where(t => t.Up != "OUTPUT").ToList(), parameters, false);
        }
        int bodyStart = def[asAt].Pos + 2;
        foreach (Stmt stmt in Split(Tokenize(text[bodyStart..]).Where(t => t.Kind is not (Kind.Space or Kind.Comment)).ToList()))
            Run(stmt, text[bodyStart..], values, results);
    }
}
