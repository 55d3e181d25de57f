// SQL Server stand-in for the tests and the example: it speaks TDS 7.4 over loopback and runs the SQL on SQLite.
// Usage: SqlServer PORT DATABASE.db   (port 0 picks a free one). Prints "listening on 127.0.0.1:PORT" when ready.
// SQLSERVER_TRACE=1 logs each statement and its SQLite form to stderr; errors are always logged there.
// This file: the listener and one session per client connection (login, batches, RPC, transactions, results).
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

static class Program
{
    public static string DbPath;

    static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port)) { Console.Error.WriteLine("usage: SqlServer PORT DATABASE.db"); return 2; }
        DbPath = Path.GetFullPath(args[1]);
        using (var c = Session.Open("master"))
            Session.Exec(c.Handle, "PRAGMA journal_mode=WAL;" +
                "CREATE TABLE IF NOT EXISTS __procedures(name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT);" +
                "CREATE TABLE IF NOT EXISTS __procedure_parameters(procedure_name nvarchar(128) COLLATE NOCASE, ordinal int, " +
                "name nvarchar(128), data_type nvarchar(128), mode nvarchar(10), default_value)");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

sealed class Session : ICatalog
{
    readonly TcpClient client;
    NetworkStream ns;
    SqliteConnection conn;
    sqlite3 db;
    readonly TdsWriter w = new();
    int packetSize = 4096, lastDone = -1;
    string database = "master";
    long txn;
    static long lastTxn;
    static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_TRACE") == "1";   // log every statement to stderr
    static int catalogVersion;
    int loadedCatalog = -1;
    Dictionary<string, Dictionary<string, SqlType>> tables;
    Dictionary<string, SqlType> byName;

    public Session(TcpClient c) { client = c; }

    bool InTxn => db != null && raw.sqlite3_get_autocommit(db) == 0;

    public void Run()
    {
        try
        {
            client.NoDelay = true;
            ns = client.GetStream();
            while (true)
            {
                var (type, status, payload) = ReadMessage();
                if (payload == null) break;
                if ((status & 0x08) != 0 && InTxn) Exec(db, "ROLLBACK");
                lastDone = -1;
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(payload); break;
                    case 0x01: Batch(payload); break;
                    case 0x03: Rpc(payload); break;
                    case 0x0E: Transaction(payload); break;
                    case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                    default: w.Error(4002, $"The stand-in does not handle TDS packets of type 0x{type:X2}."); w.Done(0xFD, TdsWriter.DoneError, 0, 0); break;
                }
                w.Send(ns, packetSize);
                if (type == 0x10) packetSize = newPacketSize;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine("session failed: " + e); }
        finally
        {
            try { if (InTxn) Exec(db, "ROLLBACK"); } catch (Exception) { }
            conn?.Dispose();
            client.Dispose();
        }
    }

    (int, int, byte[]) ReadMessage()
    {
        var hdr = new byte[8];
        var body = new MemoryStream();
        int type = 0, status = 0;
        do
        {
            if (!ReadExact(hdr)) return (0, 0, null);
            if (body.Length == 0) { type = hdr[0]; status = hdr[1]; }
            var part = new byte[((hdr[2] << 8) | hdr[3]) - 8];
            if (!ReadExact(part)) return (0, 0, null);
            body.Write(part);
        } while ((hdr[1] & 0x01) == 0);
        return (type, status, body.ToArray());
    }

    bool ReadExact(byte[] b)
    {
        for (int n = 0, k; n < b.Length; n += k)
            if ((k = ns.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    // ---------------- login ----------------

    void PreLogin()
    {
        var opts = new (byte Token, byte[] Data)[] { (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
        int off = opts.Length * 5 + 1;
        foreach (var (tok, data) in opts) { w.U8(tok); w.U8(off >> 8); w.U8(off); w.U8(data.Length >> 8); w.U8(data.Length); off += data.Length; }
        w.U8(0xFF);
        foreach (var (_, data) in opts) w.Bytes(data);
    }

    int newPacketSize = 4096;

    void Login(byte[] p)
    {
        int size = BitConverter.ToInt32(p, 8);
        newPacketSize = size >= 512 && size <= 32767 ? size : 4096;
        int dbOff = BitConverter.ToUInt16(p, 68), dbLen = BitConverter.ToUInt16(p, 70);
        // Any database name is accepted, and every name opens the same SQLite file
        // (Program.DbPath). SQL Server keeps each database separate and refuses a login to a
        // database that does not exist.
        if (dbLen > 0) database = Encoding.Unicode.GetString(p, dbOff, dbLen * 2);
        conn = Open(database);
        db = conn.Handle;
        w.EnvChange(1, database, "master");
        w.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, Array.Empty<byte>());
        const string name = "Microsoft SQL Server";
        w.U8(0xAD); w.U16(1 + 4 + 1 + name.Length * 2 + 4); w.U8(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 }); w.BVarChar(name); w.Bytes(new byte[] { 13, 0, 0x0F, 0xA1 });
        w.EnvChange(4, newPacketSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    /// <summary>A SQLite connection with the functions and INFORMATION_SCHEMA views that the rewritten SQL uses.</summary>
    public static SqliteConnection Open(string database)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Program.DbPath, Pooling = false }.ToString());
        c.Open();
        raw.sqlite3_busy_timeout(c.Handle, 20000);
        Exec(c.Handle, "PRAGMA foreign_keys=ON; PRAGMA synchronous=OFF");
        static bool Null(object o) => o is null or DBNull;
        string Now() => DateTime.Now.ToString(SqlType.StoredDateFormat, SqlType.Inv);
        c.CreateFunction("getdate", Now);
        c.CreateFunction("len", (object v) => Null(v) ? null : (object)(long)Convert.ToString(v, SqlType.Inv).TrimEnd(' ').Length, true);
        c.CreateFunction("charindex", (object find, object s) => Null(find) || Null(s) ? null : (object)(long)(Convert.ToString(s, SqlType.Inv).IndexOf(Convert.ToString(find, SqlType.Inv), StringComparison.OrdinalIgnoreCase) + 1), true);
        c.CreateFunction("charindex", (object find, object s, object start) => Null(find) || Null(s) ? null
            : (object)(long)(Convert.ToString(s, SqlType.Inv).IndexOf(Convert.ToString(find, SqlType.Inv), Math.Max(0, Convert.ToInt32(start) - 1), StringComparison.OrdinalIgnoreCase) + 1), true);
        // Only these three property names give a value; every other name gives NULL. SQL Server
        // answers many more properties.
        c.CreateFunction("serverproperty", (object name) => Convert.ToString(name) switch
        {
            "EngineEdition" => 3L, "ProductVersion" => "13.0.4001.0", "Edition" => "Developer Edition (64-bit)", _ => (object)null
        });
        c.CreateFunction("tds_datetime", (object v) => Date(v, false), true);
        c.CreateFunction("tds_date", (object v) => Date(v, true), true);
        c.CreateFunction("tds_bit", (object v) => Null(v) ? null : (object)((bool)SqlType.Bit.FromStorage(v is string s ? s.Trim() : v) ? 1L : 0L), true);
        c.CreateFunction("tds_coltype", (string decl, string what) => ColumnType(decl, what), true);
        // Every table and view is listed under schema dbo and the login's database name, and
        // stored procedures are the only routines. SQL Server reports each object's own schema.
        Exec(c.Handle, $@"
CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT '{database}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME,
  p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT,
  CASE WHEN p.""notnull"" OR p.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, tds_coltype(p.type, 'type') AS DATA_TYPE,
  tds_coltype(p.type, 'len') AS CHARACTER_MAXIMUM_LENGTH, tds_coltype(p.type, 'prec') AS NUMERIC_PRECISION, tds_coltype(p.type, 'scale') AS NUMERIC_SCALE
  FROM main.sqlite_master m JOIN pragma_table_info(m.name) p
  WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite%' AND m.name NOT LIKE '\_\_%' ESCAPE '\';
CREATE TEMP VIEW INFORMATION_SCHEMA_ROUTINES AS SELECT '{database}' AS SPECIFIC_CATALOG, 'dbo' AS SPECIFIC_SCHEMA, name AS SPECIFIC_NAME,
  '{database}' AS ROUTINE_CATALOG, 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE, body AS ROUTINE_DEFINITION
  FROM main.__procedures;
CREATE TEMP VIEW INFORMATION_SCHEMA_PARAMETERS AS SELECT '{database}' AS SPECIFIC_CATALOG, 'dbo' AS SPECIFIC_SCHEMA, procedure_name AS SPECIFIC_NAME,
  ordinal AS ORDINAL_POSITION, mode AS PARAMETER_MODE, 'NO' AS IS_RESULT, 'NO' AS AS_LOCATOR, name AS PARAMETER_NAME,
  tds_coltype(data_type, 'type') AS DATA_TYPE, tds_coltype(data_type, 'len') AS CHARACTER_MAXIMUM_LENGTH,
  tds_coltype(data_type, 'prec') AS NUMERIC_PRECISION, tds_coltype(data_type, 'scale') AS NUMERIC_SCALE
  FROM main.__procedure_parameters;");
        return c;
    }

    static object Date(object v, bool dateOnly)
    {
        DateTime d;
        if (v is string s) { if (!SqlType.TryParseDate(s, out d)) throw new TdsError(241, "Conversion failed when converting date and/or time from character string."); }
        else if (v is long or double) d = new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
        else return null;
        return (dateOnly ? d.Date : d).ToString(SqlType.StoredDateFormat, SqlType.Inv);
    }

    static object ColumnType(string decl, string what)
    {
        var t = SqlType.FromDeclared(decl);
        if (t == null) return what == "type" ? decl : null;
        string name = new string(decl.Trim().ToLowerInvariant().TakeWhile(char.IsLetterOrDigit).ToArray());
        return what switch
        {
            "type" => name == "integer" ? "int" : name,
            "len" => t.Kind is SqlKind.NVarChar or SqlKind.VarBinary ? (long)t.Length : null,
            "prec" => t.Kind switch { SqlKind.Int => 10L, SqlKind.BigInt => 19L, SqlKind.SmallInt => 5L, SqlKind.TinyInt => 3L, SqlKind.Decimal => (long)t.Precision, SqlKind.Float => 53L, SqlKind.Real => 24L, _ => null },
            _ => t.Kind switch { SqlKind.Int or SqlKind.BigInt or SqlKind.SmallInt or SqlKind.TinyInt => 0L, SqlKind.Decimal => (long)t.Scale, _ => null }
        };
    }

    public static void Exec(sqlite3 handle, string sql)
    {
        if (raw.sqlite3_exec(handle, sql) != raw.SQLITE_OK) throw SqliteError(handle);
    }

    // ---------------- requests ----------------

    void Batch(byte[] p)
    {
        var r = new TdsReader(p); r.SkipAllHeaders();
        var text = Encoding.Unicode.GetString(p, r.Pos, p.Length - r.Pos);
        bool ok = RunBatch(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
        if (!ok) w.Done(0xFD, TdsWriter.DoneError, 0, 0);
        else if (lastDone < 0) w.Done(0xFD, 0, 0, 0);
        else w.Buf.GetBuffer()[lastDone] &= 0xFE;   // the last DONE of the reply ends it
    }

    void Rpc(byte[] p)
    {
        var r = new TdsReader(p); r.SkipAllHeaders();
        int nameLen = r.U16();
        // A procedure sent by number is understood only when it is sp_executesql. Any other number
        // becomes an unknown name and fails with 2812, whereas SQL Server also serves other
        // numbered calls.
        string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "#unsupported") : r.Unicode(nameLen);
        r.U16();
        var ps = new List<(string Name, bool Out, SqlType Type, object Value)>();
        while (!r.End && p[r.Pos] != 0x80 && p[r.Pos] != 0xFF)
        {
            string name = r.BVarChar(); bool output = (r.U8() & 1) != 0;
            var (type, value) = SqlType.Read(r);
            ps.Add((name.Length > 0 && !name.StartsWith('@') ? "@" + name : name, output, type, value));
        }
        proc = proc.Split('.').Last().Trim('[', ']');
        var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var outTypes = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        string sql;
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            sql = (string)ps[0].Value;
            // The second argument, the parameter definitions, is skipped and not parsed. The
            // values are bound by the names they arrive with and are not checked against those
            // definitions, unlike SQL Server.
            foreach (var x in ps.Skip(2)) vars[x.Name] = SqlType.ToStorage(x.Value);
        }
        else
        {
            var body = Query("SELECT body FROM __procedures WHERE name = @n", new() { ["@n"] = proc }).Rows;
            if (body.Count == 0)
            {
                w.Error(2812, $"Could not find stored procedure '{proc}'."); w.Done(0xFE, TdsWriter.DoneError, 0, 0);
                return;
            }
            sql = (string)body[0][0];
            var decl = Query("SELECT name, data_type, default_value FROM __procedure_parameters WHERE procedure_name = @n ORDER BY ordinal", new() { ["@n"] = proc }).Rows;
            for (int i = 0; i < decl.Count; i++)
            {
                string name = (string)decl[i][0];
                int given = ps.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (given < 0 && i < ps.Count && ps[i].Name.Length == 0) given = i;
                vars[name] = given >= 0 ? SqlType.ToStorage(ps[given].Value) : decl[i][2];
                if (given >= 0) ps[given] = ps[given] with { Name = name };
                outTypes[name] = SqlType.FromDeclared((string)decl[i][1]);
            }
        }
        if (!RunBatch(sql, vars, true)) { w.Done(0xFE, TdsWriter.DoneError, 0, 0); return; }
        // The return status is always 0 here. SQL Server sends the value the procedure returns.
        w.U8(0x79); w.I32(0);
        for (int i = 0; i < ps.Count; i++)
        {
            if (!ps[i].Out) continue;
            var type = outTypes.GetValueOrDefault(ps[i].Name) ?? ps[i].Type;
            object value;
            // A stored value that cannot be converted to the output parameter's type comes back as
            // NULL. SQL Server would raise the conversion error instead.
            try { value = type.FromStorage(vars.GetValueOrDefault(ps[i].Name)); } catch (TdsError) { value = null; }
            w.ReturnValue(i, ps[i].Name, type, value);
        }
        w.Done(0xFE, 0, 0, 0);
    }

    void Transaction(byte[] p)
    {
        var r = new TdsReader(p); r.SkipAllHeaders();
        int request = r.U16();
        try
        {
            // Transaction-manager requests other than begin, commit and rollback change nothing
            // and get a plain DONE. SQL Server acts on them.
            if (request == 5) Begin();
            else if (request == 7 || request == 8)
            {
                End(request == 7 ? "COMMIT" : "ROLLBACK");
                if (!r.End) { r.BVarChar(); if (!r.End && r.U8() == 1) Begin(); }
            }
            w.Done(0xFD, 0, 0, 0);
        }
        catch (TdsError e) { w.Error(e.Number, e.Message); w.Done(0xFD, TdsWriter.DoneError, 0, 0); }
    }

    void Begin()
    {
        // A BEGIN inside an open transaction is ignored, so transactions do not nest and one
        // COMMIT or ROLLBACK ends the whole transaction. SQL Server counts nested BEGINs and
        // commits only at the outermost COMMIT.
        if (InTxn) return;
        // This takes SQLite's write lock on the whole file at BEGIN. Another session's BEGIN then
        // waits up to the 20-second busy timeout and fails as error 1222, whereas SQL Server locks
        // only the data that statements touch.
        Exec(db, "BEGIN IMMEDIATE");
        txn = Interlocked.Increment(ref lastTxn);
        w.EnvChange(8, BitConverter.GetBytes(txn), Array.Empty<byte>());
    }

    void End(string how)
    {
        // COMMIT or ROLLBACK with no open transaction raises no error here and still reports the
        // transaction as ended. SQL Server answers with error 3902 or 3903.
        if (InTxn) Exec(db, how);
        w.EnvChange(how == "COMMIT" ? 9 : 10, Array.Empty<byte>(), BitConverter.GetBytes(txn));
    }

    // ---------------- statements ----------------

    /// <summary>Runs a T-SQL batch (or a procedure body), writing each statement's results and DONE. On an error
    /// it writes the ERROR token and stops; the caller writes the closing DONE.</summary>
    bool RunBatch(string text, Dictionary<string, object> vars, bool rpc)
    {
        List<List<Tok>> statements;
        try { statements = Translator.Split(Translator.Tokenize(text)); }
        catch (TdsError e) { Report(e, text, null); return false; }
        foreach (var toks in statements)
        {
            Stmt st = null;
            try
            {
                st = Translator.Translate(toks, this);
                if (Trace) Console.Error.WriteLine($"T-SQL:  {Translator.Emit(toks)}\nSQLite: {string.Join(" ; ", st.Sql)}");
                Execute(st, vars, rpc);
            }
            catch (TdsError e) { Report(e, Translator.Emit(toks), st); return false; }
            catch (Exception e) { Report(new TdsError(50000, "The stand-in failed: " + e.Message), Translator.Emit(toks), st); Console.Error.WriteLine(e); return false; }
        }
        return true;
    }

    void Report(TdsError e, string tsql, Stmt st)
    {
        Console.Error.WriteLine($"error {e.Number}: {e.Message}\n  T-SQL:  {tsql}" + (st == null ? "" : "\n  SQLite: " + string.Join(" ; ", st.Sql)));
        w.Error(e.Number, e.Message);
    }

    void Done(bool rpc, int status, int cmd, long count)
    {
        lastDone = (int)w.Buf.Length + 1;
        w.Done(rpc ? (byte)0xFF : (byte)0xFD, status | TdsWriter.DoneMore, cmd, count);
    }

    void Execute(Stmt st, Dictionary<string, object> vars, bool rpc)
    {
        switch (st.Kind)
        {
            case "IGNORE": Done(rpc, 0, 0, 0); return;
            case "BEGIN": Begin(); Done(rpc, 0, 0, 0); return;
            case "COMMIT": case "ROLLBACK": End(st.Kind); Done(rpc, 0, 0, 0); return;
            case "PROC": SaveProcedure(st); Done(rpc, 0, 0, 0); return;
            case "DROPPROC":
                Query("DELETE FROM __procedures WHERE name = @n", new() { ["@n"] = st.ProcName });
                Query("DELETE FROM __procedure_parameters WHERE procedure_name = @n", new() { ["@n"] = st.ProcName });
                Done(rpc, 0, 0, 0); return;
            case "RENAME":
                {
                    // sp_rename 'Table.Column', 'NewName', 'COLUMN': SQLite renames the column in place.
                    var args = Query(st.Sql[0], vars).Rows[0];
                    string name = Convert.ToString(args[0], SqlType.Inv);
                    int dot = name.LastIndexOf('.');
                    Query($"ALTER TABLE [{name.Substring(0, dot).Trim('[', ']')}] RENAME COLUMN [{name.Substring(dot + 1).Trim('[', ']')}] TO [{args[1]}]", vars);
                    Interlocked.Increment(ref catalogVersion);
                    Done(rpc, 0, 0, 0); return;
                }
            case "ASSIGN":
                {
                    var rs = Query(st.Sql[0], vars);
                    if (rs.Rows.Count > 0)
                        for (int i = 0; i < st.Targets.Count && i < rs.Names.Length; i++) vars[st.Targets[i]] = rs.Rows[^1][i];
                    else foreach (var target in st.Targets) vars.TryAdd(target, null);
                    Done(rpc, 0, 0, 0); return;
                }
        }
        foreach (var sql in st.Sql)
        {
            var rs = Query(sql, vars);
            if (rs.Names.Length > 0) { SendResult(rs, st); Done(rpc, TdsWriter.DoneCount, 0xC1, rs.Rows.Count); }
            else if (st.Kind is "INSERT" or "UPDATE" or "DELETE")
                Done(rpc, TdsWriter.DoneCount, st.Kind == "INSERT" ? 0xC3 : st.Kind == "UPDATE" ? 0xC5 : 0xC4, raw.sqlite3_changes(db));
            else Done(rpc, 0, 0, 0);
        }
        if (st.Kind == "DDL") Interlocked.Increment(ref catalogVersion);
    }

    void SaveProcedure(Stmt st)
    {
        var n = new Dictionary<string, object> { ["@n"] = st.ProcName };
        bool exists = Query("SELECT 1 FROM __procedures WHERE name = @n", n).Rows.Count > 0;
        if (exists && !st.ProcAlter) throw new TdsError(2714, $"There is already an object named '{st.ProcName}' in the database.");
        Query("DELETE FROM __procedures WHERE name = @n", n);
        Query("DELETE FROM __procedure_parameters WHERE procedure_name = @n", n);
        Query("INSERT INTO __procedures(name, body) VALUES (@n, @b)", new() { ["@n"] = st.ProcName, ["@b"] = st.ProcBody });
        for (int i = 0; i < st.ProcParams.Count; i++)
        {
            var p = st.ProcParams[i];
            Query("INSERT INTO __procedure_parameters VALUES (@n, @o, @p, @t, @m, @d)", new()
            {
                ["@n"] = st.ProcName, ["@o"] = (long)(i + 1), ["@p"] = p.Name, ["@t"] = p.TypeText, ["@m"] = p.Output ? "INOUT" : "IN", ["@d"] = p.Default
            });
        }
    }

    sealed class Result { public string[] Names = Array.Empty<string>(); public string[] Decl; public List<object[]> Rows = new(); }

    /// <summary>Runs one SQLite statement with the variables it names bound; returns its columns and rows.</summary>
    Result Query(string sql, Dictionary<string, object> vars)
    {
        var res = new Result();
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt, out string tail) != raw.SQLITE_OK) throw SqliteError(db);
        if (stmt == null) return res;
        try
        {
            for (int i = 1, n = raw.sqlite3_bind_parameter_count(stmt); i <= n; i++)
            {
                string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                if (!vars.TryGetValue(name, out var v)) throw new TdsError(137, $"Must declare the scalar variable \"{name}\".");
                switch (v)
                {
                    case null: raw.sqlite3_bind_null(stmt, i); break;
                    case long l: raw.sqlite3_bind_int64(stmt, i, l); break;
                    case double d: raw.sqlite3_bind_double(stmt, i, d); break;
                    case byte[] b: raw.sqlite3_bind_blob(stmt, i, b); break;
                    default: raw.sqlite3_bind_text(stmt, i, Convert.ToString(v, SqlType.Inv)); break;
                }
            }
            int cols = raw.sqlite3_column_count(stmt);
            res.Names = new string[cols]; res.Decl = new string[cols];
            for (int c = 0; c < cols; c++)
            {
                res.Names[c] = raw.sqlite3_column_name(stmt, c).utf8_to_string();
                res.Decl[c] = raw.sqlite3_column_decltype(stmt, c).utf8_to_string();
            }
            int rc;
            while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
            {
                var row = new object[cols];
                for (int c = 0; c < cols; c++)
                    row[c] = raw.sqlite3_column_type(stmt, c) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, c),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, c),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, c).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, c).ToArray(),
                        _ => null
                    };
                res.Rows.Add(row);
            }
            if (rc != raw.SQLITE_DONE) throw SqliteError(db);
        }
        finally { raw.sqlite3_finalize(stmt); }
        if (!string.IsNullOrWhiteSpace(tail)) throw new TdsError(102, "Incorrect syntax: more than one statement in a piece of the batch: " + tail);
        return res;
    }

    /// <summary>COLMETADATA and ROWs, each column typed as SQL Server would type it.</summary>
    void SendResult(Result rs, Stmt st)
    {
        int n = rs.Names.Length;
        bool positional = st.Columns != null && st.Columns.Count == n;
        var cols = new List<(string, SqlType)>();
        var values = rs.Rows.Select(r => new object[n]).ToList();
        for (int c = 0; c < n; c++)
        {
            var hint = positional ? st.Columns[c] : null;
            string name = hint == null ? rs.Names[c] : hint.Alias ?? (hint.Plain ? rs.Names[c] : "");
            var type = SqlType.FromDeclared(rs.Decl[c])
                ?? Translator.Resolve(hint ?? new Hint(null, null, name, false), st, this)
                ?? SqlType.FromValues(rs.Rows.Select(r => r[c]));
            for (int i = 0; i < rs.Rows.Count; i++) values[i][c] = type.FromStorage(rs.Rows[i][c]);
            if (type.Kind is SqlKind.NVarChar or SqlKind.VarBinary && !type.IsMax
                && values.Any(v => v[c] is string s && s.Length > type.Length || v[c] is byte[] b && b.Length > type.Length))
                type = new SqlType(type.Kind, -1);
            cols.Add((name, type));
        }
        w.ColMetadata(cols);
        foreach (var row in values) w.Row(cols, row);
    }

    static TdsError SqliteError(sqlite3 handle)
    {
        string m = raw.sqlite3_errmsg(handle).utf8_to_string();
        string After(string prefix) => m.Substring(m.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length).Trim();
        var (number, text) =
            m.Contains("no such table:") ? (208, $"Invalid object name '{After("no such table:")}'.") :
            m.Contains("no such column:") ? (207, $"Invalid column name '{After("no such column:")}'.") :
            m.Contains("UNIQUE constraint failed") ? (2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key ({After("failed:")}).") :
            m.Contains("NOT NULL constraint failed") ? (515, $"Cannot insert the value NULL into column '{After("failed:")}'; column does not allow nulls.") :
            m.Contains("FOREIGN KEY constraint failed") ? (547, "The statement conflicted with a FOREIGN KEY constraint.") :
            m.Contains("already exists") ? (2714, $"There is already an object named '{m.Split(' ').ElementAtOrDefault(1)}' in the database.") :
            m.Contains("database is locked") ? (1222, "Lock request time out period exceeded.") :
            m.Contains("syntax error") ? (102, "Incorrect syntax.") :
            m.Contains("Conversion failed") ? (241, m) : (50000, m);
        return new TdsError(number, text == m ? m : text + " (SQLite: " + m + ")");
    }

    // ---------------- catalog ----------------

    /// <summary>The declared type of a table's column; with no (known) table, of the column of that name if all tables agree.</summary>
    public SqlType Column(string table, string column)
    {
        if (loadedCatalog != catalogVersion)
        {
            loadedCatalog = catalogVersion;
            tables = new(StringComparer.OrdinalIgnoreCase); byName = new(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in Query("SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'", new()).Rows)
            {
                string t = (string)row[0], c = (string)row[1];
                var type = SqlType.FromDeclared(row[2] as string);
                if (!tables.TryGetValue(t, out var cols)) tables[t] = cols = new(StringComparer.OrdinalIgnoreCase);
                cols[c] = type;
                var prev = byName.GetValueOrDefault(c);
                if (seen.Add(c)) byName[c] = type;
                else if (prev == null || type == null || prev.Kind != type.Kind) byName[c] = null;   // the tables disagree
                else if (prev.Length != type.Length) byName[c] = new SqlType(type.Kind, -1, type.Precision, type.Scale);
            }
        }
        if (table != null && tables.TryGetValue(table, out var tcols)) return tcols.GetValueOrDefault(column);
        return byName.GetValueOrDefault(column);
    }
}
