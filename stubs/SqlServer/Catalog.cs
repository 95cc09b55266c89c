// Part of the SQL Server stand-in: the data folder, one SQLite file a database, and the catalog
// tables that SQL Server's system views stand for.
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Catalog
{
    /// <summary>
    /// Engine takes this lock around each batch and each USE. All batches of all engines that share
    /// this catalog therefore run one at a time, unlike SQL Server, where sessions run
    /// concurrently.
    /// </summary>
    public readonly object Lock = new();
    readonly string folder;

    const string Tables = @"
CREATE TABLE IF NOT EXISTS [sys.objects](object_id int PRIMARY KEY, name nvarchar(128), type char(2), parent_object_id int DEFAULT 0, create_date datetime, modify_date datetime);
CREATE TABLE IF NOT EXISTS [sys.sql_modules](object_id int, definition nvarchar);
CREATE TABLE IF NOT EXISTS [sys.columns](object_id int, column_id int, name nvarchar(128), user_type_id int, max_length smallint, precision tinyint, scale tinyint, is_nullable bit, is_identity bit);
CREATE TABLE IF NOT EXISTS [sys.types](user_type_id int, system_type_id int, name nvarchar(128));
CREATE TABLE IF NOT EXISTS [sys.default_constraints](name nvarchar(128), parent_object_id int, parent_column_id int, definition nvarchar);
CREATE TABLE IF NOT EXISTS [sys.indexes](object_id int, index_id int, name nvarchar(128), is_primary_key bit, is_unique bit, is_unique_constraint bit);
CREATE TABLE IF NOT EXISTS [sys.index_columns](object_id int, index_id int, column_id int, key_ordinal int);
CREATE TABLE IF NOT EXISTS [sys.identity_columns](object_id int, last_value bigint);";

    /// <summary>The types of sys.types with their ids and sizes in bytes (0: from the declaration).</summary>
    public static readonly (string Name, int Id, int Size)[] Types =
    {
        ("image", 34, 16), ("text", 35, 16), ("uniqueidentifier", 36, 16), ("date", 40, 3), ("tinyint", 48, 1),
        ("smallint", 52, 2), ("int", 56, 4), ("smalldatetime", 58, 4), ("real", 59, 4), ("money", 60, 8),
        ("datetime", 61, 8), ("float", 62, 8), ("ntext", 99, 16), ("bit", 104, 1), ("decimal", 106, 17),
        ("numeric", 108, 17), ("smallmoney", 122, 4), ("bigint", 127, 8), ("varbinary", 165, 0), ("varchar", 167, 0),
        ("binary", 173, 0), ("char", 175, 0), ("nvarchar", 231, 0), ("nchar", 239, 0), ("datetime2", 42, 8),
    };

    public Catalog(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        if (!File.Exists(FileOf("master")))
        {
            using var master = Open("master");
            Run(master, "CREATE TABLE IF NOT EXISTS [sys.databases](database_id int PRIMARY KEY, name nvarchar(128), create_date datetime)");
            Run(master, "INSERT INTO [sys.databases] VALUES (1, 'master', @now)", ("@now", Engine.Now()));
        }
    }

    string FileOf(string db) => Path.Combine(folder, db.ToLowerInvariant() + ".sqlite");

    public static long Run(SqliteConnection conn, string sql, params (string, object)[] parameters)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    public static object Scalar(SqliteConnection conn, string sql, params (string, object)[] parameters)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>The database's name as created, or null when there is none.</summary>
    public string Find(string db)
    {
        using var master = Open("master");
        return Scalar(master, "SELECT name FROM [sys.databases] WHERE name = @n COLLATE NOCASE", ("@n", db)) as string;
    }

    public void Create(string db)
    {
        if (Find(db) != null)
            throw new SqlError(1801, $"Database '{db}' already exists. Choose a different database name.");
        using (Open(db)) { }
        using var master = Open("master");
        Run(master, "INSERT INTO [sys.databases] VALUES ((SELECT MAX(database_id) + 1 FROM [sys.databases]), @n, @now)", ("@n", db), ("@now", Engine.Now()));
    }

    public void Drop(string db)
    {
        string name = Find(db) ?? throw new SqlError(3701, $"Cannot drop the database '{db}', because it does not exist or you do not have permission.");
        if (name == "master")
            throw new SqlError(3708, "Cannot drop the database 'master' because it is a system database.");
        using (var master = Open("master"))
            Run(master, "DELETE FROM [sys.databases] WHERE name = @n", ("@n", name));
        SqliteConnection.ClearAllPools();
        File.Delete(FileOf(name));
    }

    /// <summary>Opens a database file, with its catalog tables, and master's attached as mastercat.</summary>
    public SqliteConnection Open(string db)
    {
        var conn = new SqliteConnection($"Data Source={FileOf(db)};Pooling=False");
        conn.Open();
        Run(conn, Tables);
        // Each database's sys.types gets only the entries of Types, with user_type_id equal to
        // system_type_id. Types such as sysname, xml or time are missing, unlike SQL Server.
        if (Scalar(conn, "SELECT COUNT(*) FROM [sys.types]") is long n && n == 0)
            foreach (var t in Types)
                Run(conn, "INSERT INTO [sys.types] VALUES (@id, @id, @name)", ("@id", t.Id), ("@name", t.Name));
        if (!db.Equals("master", StringComparison.OrdinalIgnoreCase))
            Run(conn, "ATTACH DATABASE @f AS mastercat", ("@f", FileOf("master")));
        return conn;
    }
}
