// SQL Server stand-in for the tests and the example: it speaks TDS 7.4 over loopback and runs the SQL on SQLite.
// This file: rewriting the T-SQL that the project, EF6 and SqlClient send into SQLite's dialect.
// A batch is tokenized, split into statements (T-SQL needs no semicolons), and each statement is rewritten
// token by token. The select lists are read before the rewrites, to type the result columns as SQL Server would.
using System.Text;

namespace SqlServerStandIn;

enum TK { Word, Quoted, Str, Num, Param, Var, Op, LParen, RParen, Comma, Semi, Dot }

sealed class Tok
{
    public TK Kind; public string Text; public bool Space;
    public Tok(TK kind, string text, bool space = true) { Kind = kind; Text = text; Space = space; }
    public string Name => Kind == TK.Quoted ? Text.Substring(1, Text.Length - 2) : Text;
    public bool Is(string word) => Kind == TK.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == TK.Op && Text == op;
    public bool IsName => Kind == TK.Quoted || Kind == TK.Word && !Translator.Keywords.Contains(Text);
    public override string ToString() => Text;
}

/// <summary>A column of a select list: its alias, the type its expression gives or the column it takes it from,
/// and whether it is a plain column reference (which keeps its name; other unaliased expressions have none).</summary>
sealed record Hint(string Alias, SqlType Type, string Ref, bool Star, int Depth = 0, bool Plain = false);

sealed class ProcParam { public string Name, TypeText; public bool Output; public object Default; }

/// <summary>One T-SQL statement, rewritten into zero or more SQLite statements.</summary>
sealed class Stmt
{
    public string Kind = "DDL";           // SELECT INSERT UPDATE DELETE DDL BEGIN COMMIT ROLLBACK IGNORE ASSIGN PROC DROPPROC RENAME
    public List<string> Sql = new();
    public List<Hint> Columns;            // outermost select list, null if it has a * or cannot be read
    public Dictionary<int, Dictionary<string, SqlType>> Levels = new();   // per parenthesis depth: alias → type (null: unknown)
    public List<string> Targets;          // ASSIGN: the variables that the select's columns are stored into
    public string ProcName, ProcBody;
    public bool ProcAlter;
    public List<ProcParam> ProcParams;
}

/// <summary>Declared types of the tables' columns, for typing results and telling string '+' from numeric '+'.</summary>
interface ICatalog { SqlType Column(string table, string column); }

static class Translator
{
    public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","FROM","WHERE","AND","OR","NOT","NULL","IS","IN","ON","AS","JOIN","INNER","LEFT","RIGHT","OUTER","FULL","CROSS",
        "GROUP","BY","ORDER","HAVING","UNION","ALL","CASE","WHEN","THEN","ELSE","END","DISTINCT","TOP",
        "INSERT","INTO","VALUES","UPDATE","SET","DELETE","WITH","LIKE","BETWEEN","EXISTS","ASC","DESC","OVER","PARTITION",
        "OFFSET","FETCH","NEXT","ROWS","ROW","ONLY","ESCAPE","CREATE","TABLE","ALTER","DROP","ADD","PRIMARY","KEY","CONSTRAINT",
        "DEFAULT","IDENTITY","REFERENCES","FOREIGN","UNIQUE","CHECK","INDEX","BEGIN","COMMIT","ROLLBACK","TRANSACTION","TRAN",
        "PROCEDURE","PROC","DECLARE","OUTPUT","OUT","EXEC","EXECUTE","RETURN","IF","OPTION","FOR" };

    // ---------------- tokenizer ----------------

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0; bool space = false;
        while (i < s.Length)
        {
            char c = s[i], n = i + 1 < s.Length ? s[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { space = true; i++; continue; }
            if (c == '-' && n == '-') { while (i < s.Length && s[i] != '\n') i++; space = true; continue; }
            if (c == '/' && n == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; space = true; continue; }
            int start = i; TK kind; string text;
            if ((c == 'N' || c == 'n') && n == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder(); i++;
                // A string or bracketed name with no closing quote runs to the end of the batch
                // without error, where SQL Server reports an unclosed quotation mark.
                while (i < s.Length)
                {
                    if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                // Double-quoted text always becomes an identifier here, as in SQL Server with
                // QUOTED_IDENTIFIER ON. With it OFF, SQL Server reads it as a string.
                kind = c == '\'' ? TK.Str : TK.Quoted;
                text = c == '\'' ? sb.ToString() : "[" + sb.ToString().Replace("]", "]]") + "]";
            }
            else if (c == '0' && (n == 'x' || n == 'X'))
            {
                i += 2; while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                kind = TK.Num; text = "X'" + s.Substring(start + 2, i - start - 2) + "'";
            }
            else if (char.IsDigit(c) || c == '.' && char.IsDigit(n))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                kind = TK.Num; text = s.Substring(start, i - start);
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                i++;
                if (c == '@' && n == '@') i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                text = s.Substring(start, i - start);
                kind = text.StartsWith("@@") ? TK.Var : c == '@' ? TK.Param : TK.Word;
            }
            else
            {
                i++;
                kind = c switch { '(' => TK.LParen, ')' => TK.RParen, ',' => TK.Comma, ';' => TK.Semi, '.' => TK.Dot, _ => TK.Op };
                if (kind == TK.Op && i < s.Length && ("<=>!|".Contains(c) && "=<>|".Contains(s[i]))) i++;
                text = s.Substring(start, i - start);
            }
            list.Add(new Tok(kind, text, space));
            space = false;
        }
        return list;
    }

    public static string Emit(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok prev = null;
        foreach (var t in toks)
        {
            if (prev != null && (t.Space || WordLike(prev) && WordLike(t))) sb.Append(' ');
            sb.Append(t.Kind == TK.Str ? "'" + t.Text.Replace("'", "''") + "'" : t.Text);
            prev = t;
        }
        return sb.ToString();
    }

    static bool WordLike(Tok t) => t.Kind is TK.Word or TK.Quoted or TK.Num or TK.Param or TK.Var or TK.Str;

    static int Match(List<Tok> t, int open)
    {
        for (int d = 0, i = open; i < t.Count; i++)
        {
            if (t[i].Kind == TK.LParen) d++;
            else if (t[i].Kind == TK.RParen && --d == 0) return i;
        }
        throw new TdsError(102, "Incorrect syntax: unbalanced parentheses.");
    }

    /// <summary>Splits t[from..to) at commas outside parentheses.</summary>
    static List<List<Tok>> SplitCommas(List<Tok> t, int from, int to)
    {
        var items = new List<List<Tok>> { new() };
        for (int d = 0, i = from; i < to; i++)
        {
            if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
            if (t[i].Kind == TK.Comma && d == 0) items.Add(new List<Tok>()); else items[^1].Add(t[i]);
        }
        return items;
    }

    // ---------------- statement splitting ----------------

    public static List<List<Tok>> Split(List<Tok> toks)
    {
        var result = new List<List<Tok>>();
        var cur = new List<Tok>();
        string head = null; int depth = 0; bool rest = false, sawValues = false, sawSelect = false, sawSet = false;
        for (int i = 0; i < toks.Count; i++)
        {
            var t = toks[i];
            if (t.Kind == TK.Semi && depth == 0 && !rest) { if (cur.Count > 0) result.Add(cur); cur = new(); continue; }
            if (depth == 0 && t.Kind == TK.Word && cur.Count > 0 && !rest && Starts(t, cur[^1], i + 1 < toks.Count ? toks[i + 1] : null,
                    i + 2 < toks.Count ? toks[i + 2] : null, head, sawValues, sawSelect, sawSet))
            { result.Add(cur); cur = new(); }
            if (cur.Count == 0)
            {
                head = t.Text.ToUpperInvariant(); sawValues = sawSelect = sawSet = false;
                var next = i + 1 < toks.Count ? toks[i + 1] : null;
                rest = (head == "CREATE" || head == "ALTER") && next != null && (next.Is("PROC") || next.Is("PROCEDURE") || next.Is("TRIGGER"));
            }
            if (t.Kind == TK.LParen) depth++; else if (t.Kind == TK.RParen) depth--;
            if (depth == 0) { sawValues |= t.Is("VALUES"); sawSelect |= t.Is("SELECT") && cur.Count > 0 || head == "SELECT"; sawSet |= t.Is("SET") && cur.Count > 0; }
            cur.Add(t);
        }
        if (cur.Count > 0) result.Add(cur);
        return result;
    }

    static bool Starts(Tok t, Tok prev, Tok next, Tok next2, string head, bool sawValues, bool sawSelect, bool sawSet)
    {
        switch (t.Text.ToUpperInvariant())
        {
            case "SELECT":
                if (prev.Is("UNION") || prev.Is("ALL")) return false;
                if (head == "INSERT" && !sawValues && !sawSelect) return false;
                if (head == "WITH" && !sawSelect) return false;
                return true;
            case "INSERT": case "UPDATE": case "DELETE":
                return !prev.Is("ON") && !(head == "WITH" && !sawSelect);
            case "SET":
                return !(head == "UPDATE" && !sawSet) && !prev.Is("DELETE") && !prev.Is("UPDATE");
            case "WITH":
                return next != null && next.IsName && next2 != null && (next2.Is("AS") || next2.Kind == TK.LParen);
            case "ALTER": case "DROP":
                return head != "ALTER";
            case "CREATE": case "BEGIN": case "COMMIT": case "ROLLBACK": case "DECLARE": case "EXEC": case "EXECUTE":
            case "TRUNCATE": case "PRINT": case "USE": case "IF": case "RETURN":
                return true;
            default: return false;
        }
    }

    // ---------------- translation of one statement ----------------

    public static Stmt Translate(List<Tok> t, ICatalog cat)
    {
        var st = new Stmt();
        t = new List<Tok>(t);
        Cleanup(t);
        if (t.Count == 0) { st.Kind = "IGNORE"; return st; }
        var head = t[0].Text.ToUpperInvariant();
        var second = t.Count > 1 ? t[1].Text.ToUpperInvariant() : "";
        switch (head)
        {
            // A bare BEGIN is taken as the start of a transaction. In T-SQL it opens a BEGIN ...
            // END block and starts no transaction.
            case "BEGIN" when second is "TRAN" or "TRANSACTION" || t.Count == 1: st.Kind = "BEGIN"; return st;
            case "COMMIT": st.Kind = "COMMIT"; return st;
            case "ROLLBACK": st.Kind = "ROLLBACK"; return st;
            case "USE": case "PRINT": st.Kind = "IGNORE"; return st;
            case "SET":
                // Only SET @var = expr runs. SET @var += 1 (the tokenizer yields '+' and '=' as
                // two tokens) and session options such as NOCOUNT or IDENTITY_INSERT are ignored,
                // where SQL Server applies them.
                if (t.Count > 2 && t[1].Kind == TK.Param && t[2].IsOp("="))
                {
                    st.Kind = "ASSIGN"; st.Targets = new() { t[1].Text };
                    st.Sql.Add("SELECT " + Emit(Rewrite(t.GetRange(3, t.Count - 3), cat)));
                }
                else st.Kind = "IGNORE";
                return st;
            case "DECLARE":
                st.Kind = "ASSIGN"; st.Targets = new();
                var inits = new List<string>();
                foreach (var item in SplitCommas(t, 1, t.Count))
                {
                    // The declared type is dropped, so a variable keeps the type of its initial
                    // value: DECLARE @n int = '5' holds the text '5' here, where SQL Server stores
                    // 5.
                    st.Targets.Add(item[0].Text);
                    int eq = item.FindIndex(x => x.IsOp("="));
                    inits.Add(eq < 0 ? "NULL" : Emit(Rewrite(item.GetRange(eq + 1, item.Count - eq - 1), cat)));
                }
                st.Sql.Add("SELECT " + string.Join(", ", inits));
                return st;
            case "CREATE" or "ALTER" when second is "PROC" or "PROCEDURE": ParseProcedure(t, st); return st;
            // Only the first name is taken, unlike SQL Server: DROP PROCEDURE IF EXISTS p makes IF
            // the name, and names after a comma are not dropped.
            case "DROP" when second is "PROC" or "PROCEDURE": st.Kind = "DROPPROC"; st.ProcName = t[2].Name; return st;
            case "EXEC" or "EXECUTE" when second == "SP_RENAME": st.Kind = "RENAME"; st.Sql.Add("SELECT " + Emit(t.Skip(2))); return st;
            case "CREATE" when second == "TRIGGER": Trigger(t, st, cat); return st;
            case "CREATE" when second == "TABLE": st.Sql.Add(Emit(Rewrite(CreateTable(t), cat))); return st;
            case "ALTER" when second == "TABLE" && t.Count > 4 && t[3].Is("ADD") && !t[4].Is("CONSTRAINT"):
                foreach (var item in SplitCommas(t, 4, t.Count))
                    st.Sql.Add(Emit(Rewrite(t.GetRange(0, 3).Append(new Tok(TK.Word, "ADD")).Append(new Tok(TK.Word, "COLUMN")).Concat(ColumnDef(item, out _)).ToList(), cat)));
                return st;
            case "INSERT":
                st.Kind = "INSERT";
                if (!t[1].Is("INTO")) t.Insert(1, new Tok(TK.Word, "INTO"));
                ConvertInsertValues(t, cat);
                break;
            case "DELETE":
                st.Kind = "DELETE";
                if (!t[1].Is("FROM")) t.Insert(1, new Tok(TK.Word, "FROM"));
                break;
            case "UPDATE": st.Kind = "UPDATE"; Update(t, cat); break;
            case "SELECT": case "WITH":
                st.Kind = "SELECT";
                if (head == "WITH")
                {
                    for (int d = 0, i = 0; i < t.Count; i++)
                    {
                        if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
                        else if (d == 0 && (t[i].Is("INSERT") || t[i].Is("UPDATE") || t[i].Is("DELETE") || t[i].Is("SELECT")))
                        { st.Kind = t[i].Text.ToUpperInvariant(); break; }
                    }
                }
                Analyze(t, st, cat);
                if (head == "SELECT" && t.Count > 2 && t[1].Kind == TK.Param && t[2].IsOp("="))
                {
                    // SELECT @a = expr, @b = expr FROM ...: the values go into variables, no result set.
                    st.Kind = "ASSIGN"; st.Targets = new();
                    int end = SelectListEnd(t, 1);
                    for (int i = end - 1; i >= 1; i--)
                        if (t[i].Kind == TK.Param && i + 1 < end && t[i + 1].IsOp("=") && (t[i - 1].Is("SELECT") || t[i - 1].Kind == TK.Comma))
                        { st.Targets.Insert(0, t[i].Text); t.RemoveRange(i, 2); end -= 2; }
                }
                break;
        }
        // Heads with no case above, such as IF or TRUNCATE, keep Kind DDL and go to SQLite as
        // plain rewritten text. SQL Server runs IF as control flow and TRUNCATE TABLE empties a
        // table, and SQLite knows neither.
        st.Sql.Add(Emit(Rewrite(t, cat)));
        return st;
    }

    /// <summary>Rewrites that apply to every statement: schema prefixes and table hints.</summary>
    static void Cleanup(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsName && k.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 2 < t.Count && t[i + 1].Kind == TK.Dot)
            {
                int from = i >= 2 && t[i - 1].Kind == TK.Dot && t[i - 2].IsName ? i - 2 : i;   // [db].[dbo].[T] too
                t[i + 2] = new Tok(t[i + 2].Kind, t[i + 2].Text, t[from].Space);
                t.RemoveRange(from, i + 2 - from); i = from - 1;
            }
            else if (k.IsName && k.Name.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && i + 2 < t.Count && t[i + 1].Kind == TK.Dot)
            { t[i] = new Tok(TK.Word, "INFORMATION_SCHEMA_" + t[i + 2].Name.ToUpperInvariant(), k.Space); t.RemoveRange(i + 1, 2); }
            else if (k.Is("WITH") && i + 1 < t.Count && t[i + 1].Kind == TK.LParen)
            { t.RemoveRange(i, Match(t, i + 1) - i + 1); i--; }
        }
    }

    /// <summary>Expression rewrites: functions, CAST/CONVERT, TOP, OFFSET/FETCH, string '+'.</summary>
    static List<Tok> Rewrite(List<Tok> t, ICatalog cat)
    {
        Concat(t, cat);
        CompareDates(t, cat);
        for (int i = t.Count - 1; i >= 0; i--)
        {
            var k = t[i];
            bool call = i + 1 < t.Count && t[i + 1].Kind == TK.LParen;
            // When the connection has inserted no row, last_insert_rowid gives 0 rather than NULL.
            // It also keeps its value across batches, where SCOPE_IDENTITY is NULL in a scope that
            // inserted nothing.
            if (k.Is("SCOPE_IDENTITY") && call) t[i] = new Tok(TK.Word, "last_insert_rowid", k.Space);
            else if (k.Kind == TK.Var && k.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) t[i] = new Tok(TK.Word, "changes()", k.Space);
            else if ((k.Is("CAST") || k.Is("CONVERT")) && call)
            {
                int close = Match(t, i + 1);
                List<Tok> expr, type;
                if (k.Is("CAST"))
                {
                    int asAt = close - 1;
                    for (int d = 0, j = close - 1; j > i + 1; j--)
                    {
                        if (t[j].Kind == TK.RParen) d++; else if (t[j].Kind == TK.LParen) d--;
                        else if (d == 0 && t[j].Is("AS")) { asAt = j; break; }
                    }
                    expr = t.GetRange(i + 2, asAt - i - 2); type = t.GetRange(asAt + 1, close - asAt - 1);
                }
                else
                {
                    var args = SplitCommas(t, i + 2, close);
                    type = args[0]; expr = args.Count > 1 ? args[1] : new();
                }
                var repl = CastTo(expr, type);
                if (repl != null) { repl[0].Space = k.Space; t.RemoveRange(i, close - i + 1); t.InsertRange(i, repl); }
            }
            else if (k.Is("SELECT")) Top(t, i);
            else if (k.Is("OFFSET"))
            {
                int rows = t.FindIndex(i, x => x.Is("ROWS") || x.Is("ROW"));
                if (rows < 0) continue;
                var offset = t.GetRange(i + 1, rows - i - 1);
                List<Tok> limit = new() { new Tok(TK.Num, "-1") };
                int end = rows + 1;
                if (end < t.Count && t[end].Is("FETCH"))
                {
                    int rows2 = t.FindIndex(end, x => x.Is("ROWS") || x.Is("ROW"));
                    limit = t.GetRange(end + 2, rows2 - end - 2);
                    end = rows2 + 1 < t.Count && t[rows2 + 1].Is("ONLY") ? rows2 + 2 : rows2 + 1;
                }
                t.RemoveRange(i, end - i);
                t.InsertRange(i, new[] { new Tok(TK.Word, "LIMIT") }.Concat(limit).Append(new Tok(TK.Word, "OFFSET")).Concat(offset));
            }
        }
        return t;
    }

    /// <summary>column op 'text' with a datetime column: the text is converted to the stored form, as SQL Server converts
    /// it, so that a filter's '20240101' equals a stored midnight.</summary>
    static void CompareDates(List<Tok> t, ICatalog cat)
    {
        for (int i = t.Count - 1; i >= 2; i--)
        {
            if (t[i].Kind != TK.Str || !(t[i - 1].Kind == TK.Op && t[i - 1].Text is "=" or "<" or ">" or "<=" or ">=" or "<>" or "!=")) continue;
            int s = i - 2;
            while (s >= 2 && t[s - 1].Kind == TK.Dot && t[s - 2].IsName) s -= 2;
            if (!t[s].IsName) continue;
            var type = Resolve(ClassifyHint(t.GetRange(s, i - 1 - s)), null, cat);
            if (type?.Kind is SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.Date) ConvertValue(t, i, type);
        }
    }

    /// <summary>CAST(expr AS type) / CONVERT(type, expr) in SQLite terms, keeping the stored forms of the types.</summary>
    static List<Tok> CastTo(List<Tok> expr, List<Tok> typeToks)
    {
        var type = SqlType.FromDeclared(Emit(typeToks));
        if (type == null) return null;
        string fn = null, to = null;
        switch (type.Kind)
        {
            case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt: case SqlKind.Bit: to = "INTEGER"; break;
            // Decimal becomes REAL, so exact decimal values turn into binary floating point. The
            // length of nvarchar(n) is not kept either: CAST('abcd' AS nvarchar(2)) gives 'abcd'
            // here and 'ab' in SQL Server.
            case SqlKind.Float: case SqlKind.Real: case SqlKind.Decimal: to = "REAL"; break;
            case SqlKind.NVarChar: to = "TEXT"; break;
            case SqlKind.VarBinary: to = "BLOB"; break;
            case SqlKind.Guid: fn = "lower"; to = "TEXT"; break;
            case SqlKind.DateTime: case SqlKind.DateTime2: fn = "tds_datetime"; break;
            case SqlKind.Date: fn = "tds_date"; break;
            default: return null;
        }
        var r = new List<Tok>();
        if (fn != null) r.AddRange(new[] { new Tok(TK.Word, fn), new Tok(TK.LParen, "(", false) });
        if (to != null) r.AddRange(new[] { new Tok(TK.Word, "CAST"), new Tok(TK.LParen, "(", false) });
        r.AddRange(expr);
        if (to != null) r.AddRange(new[] { new Tok(TK.Word, "AS"), new Tok(TK.Word, to), new Tok(TK.RParen, ")", false) });
        if (fn != null) r.Add(new Tok(TK.RParen, ")", false));
        return r;
    }

    /// <summary>SELECT [DISTINCT] TOP n / TOP (n) ... → SELECT [DISTINCT] ... LIMIT n, at the end of that select.</summary>
    static void Top(List<Tok> t, int sel)
    {
        int i = sel + 1;
        if (i < t.Count && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) i++;
        // TOP n PERCENT and WITH TIES are not handled: only the token or parenthesized group right
        // after TOP becomes the LIMIT.
        if (i + 1 >= t.Count || !t[i].Is("TOP")) return;
        int valueEnd = t[i + 1].Kind == TK.LParen ? Match(t, i + 1) + 1 : i + 2;
        var value = t.GetRange(i + 1, valueEnd - i - 1);
        t.RemoveRange(i, valueEnd - i);
        int end = i;
        for (int d = 0; end < t.Count; end++)
        {
            if (t[end].Kind == TK.LParen) d++;
            else if (t[end].Kind == TK.RParen && --d < 0) break;
            else if (d == 0 && (t[end].Kind == TK.Semi || t[end].Is("UNION"))) break;
        }
        t.InsertRange(end, new[] { new Tok(TK.Word, "LIMIT") }.Concat(value));
    }

    /// <summary>Turns '+' into '||' in chains of operands of which one is a string (SQLite's '+' is only numeric).</summary>
    static void Concat(List<Tok> t, ICatalog cat)
    {
        var plus = new List<(int At, int LeftStart, int RightEnd)>();
        var marked = new HashSet<int>();
        for (int i = 1; i < t.Count - 1; i++)
        {
            if (!t[i].IsOp("+") || !(t[i - 1].Kind is TK.Word or TK.Quoted or TK.Str or TK.Num or TK.Param or TK.Var or TK.RParen) || t[i - 1].Is("THEN") || t[i - 1].Is("ELSE") || t[i - 1].Is("WHEN")) continue;
            int ls = LeftStart(t, i - 1), re = Primary(t, i + 1);
            if (ls < 0 || re < 0) continue;
            plus.Add((i, ls, re));
            // A string operand turns '+' into concatenation even beside a number. 1 + '2' becomes
            // 1 || '2', giving '12', where SQL Server converts '2' to int by type precedence and
            // gives 3.
            if (IsString(t.GetRange(ls, i - ls), cat) || IsString(t.GetRange(i + 1, re - i - 1), cat)) marked.Add(i);
        }
        for (bool changed = true; changed;)
        {
            changed = false;
            foreach (var a in plus)
                foreach (var b in plus)
                    if (marked.Contains(a.At) && !marked.Contains(b.At) && (a.RightEnd == b.At || b.RightEnd == a.At)) { marked.Add(b.At); changed = true; }
        }
        foreach (var i in marked) t[i] = new Tok(TK.Op, "||", t[i].Space);
    }

    /// <summary>End (exclusive) of the operand that starts at p, or -1.</summary>
    static int Primary(List<Tok> t, int p)
    {
        if (p >= t.Count) return -1;
        if (t[p].IsOp("-")) p++;
        if (p >= t.Count) return -1;
        if (t[p].Kind == TK.LParen) return Match(t, p) + 1;
        if (t[p].Is("CASE")) { for (int d = 0; p < t.Count; p++) { if (t[p].Is("CASE")) d++; else if (t[p].Is("END") && --d == 0) return p + 1; } return -1; }
        if (t[p].Kind is TK.Str or TK.Num or TK.Param or TK.Var) return p + 1;
        if (t[p].Kind is TK.Word or TK.Quoted)
        {
            int q = p + 1;
            while (q + 1 < t.Count && t[q].Kind == TK.Dot && t[q + 1].Kind is TK.Word or TK.Quoted) q += 2;
            if (q < t.Count && t[q].Kind == TK.LParen) q = Match(t, q) + 1;
            return q;
        }
        return -1;
    }

    /// <summary>Start of the operand that ends at e (inclusive), or -1.</summary>
    static int LeftStart(List<Tok> t, int e)
    {
        int p = e;
        if (t[p].Kind == TK.RParen)
        {
            for (int d = 0; p >= 0; p--) { if (t[p].Kind == TK.RParen) d++; else if (t[p].Kind == TK.LParen && --d == 0) break; }
            if (p > 0 && t[p - 1].Kind == TK.Word && !Keywords.Contains(t[p - 1].Text)) p--;
            return p;
        }
        if (t[p].Is("END")) { for (int d = 0; p >= 0; p--) { if (t[p].Is("END")) d++; else if (t[p].Is("CASE") && --d == 0) return p; } return -1; }
        while (p >= 2 && t[p - 1].Kind == TK.Dot && t[p - 2].Kind is TK.Word or TK.Quoted) p -= 2;
        return p;
    }

    static bool IsString(List<Tok> operand, ICatalog cat) => Resolve(ClassifyHint(operand), null, cat)?.Kind == SqlKind.NVarChar;

    /// <summary>UPDATE T SET T.a = S.a FROM T INNER JOIN T AS S ON cond [WHERE w] → UPDATE T SET a = S.a FROM T AS S WHERE cond [AND (w)].</summary>
    static void Update(List<Tok> t, ICatalog cat)
    {
        if (t.Count < 3) return;
        var target = t[1];
        int set = t.FindIndex(x => x.Is("SET"));
        if (set < 0) return;
        // SQLite takes no table name on the left of an assignment.
        for (int d = 0, i = set + 1, item = set + 1; i < t.Count; i++)
        {
            if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
            else if (d == 0 && (t[i].Is("FROM") || t[i].Is("WHERE"))) break;
            if (i == item && i + 3 < t.Count && t[i].IsName && t[i + 1].Kind == TK.Dot && t[i + 2].IsName && t[i + 3].IsOp("="))
            { t[i + 2] = new Tok(t[i + 2].Kind, t[i + 2].Text, t[i].Space); t.RemoveRange(i, 2); }
            if (i == item && i + 2 < t.Count && t[i].IsName && t[i + 1].IsOp("=")) ConvertValue(t, i + 2, cat.Column(target.Name, t[i].Name));
            if (t[i].Kind == TK.Comma && d == 0) item = i + 1;
        }
        int from = -1, where = -1;
        for (int d = 0, i = set; i < t.Count; i++)
        {
            if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
            else if (d == 0 && t[i].Is("FROM") && from < 0) from = i;
            else if (d == 0 && t[i].Is("WHERE") && from >= 0) { where = i; break; }
        }
        if (from < 0) return;
        int fromEnd = where < 0 ? t.Count : where;
        if (!(t[from + 1].IsName && t[from + 1].Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase))) return;
        int j = from + 2;
        if (j >= fromEnd) { t.RemoveRange(from, fromEnd - from); return; }      // FROM T alone
        if (t[j].Is("INNER")) j++;
        if (!t[j].Is("JOIN")) return;
        int on = -1, condEnd = fromEnd;
        for (int d = 0, i = j + 1; i < fromEnd; i++)
        {
            if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
            else if (d == 0 && t[i].Is("ON") && on < 0) on = i;
            else if (d == 0 && on >= 0 && (t[i].Is("INNER") || t[i].Is("LEFT") || t[i].Is("JOIN") || t[i].Is("CROSS"))) { condEnd = i; break; }
        }
        if (on < 0) return;
        var source = t.GetRange(j + 1, on - j - 1);
        var cond = t.GetRange(on + 1, condEnd - on - 1);
        var moreJoins = t.GetRange(condEnd, fromEnd - condEnd);
        var whereToks = where < 0 ? new List<Tok>() : t.GetRange(where + 1, t.Count - where - 1);
        var r = new List<Tok> { new(TK.Word, "FROM") };
        r.AddRange(source); r.AddRange(moreJoins);
        r.Add(new Tok(TK.Word, "WHERE")); r.Add(new Tok(TK.LParen, "(")); r.AddRange(cond); r.Add(new Tok(TK.RParen, ")"));
        if (whereToks.Count > 0) { r.Add(new Tok(TK.Word, "AND")); r.Add(new Tok(TK.LParen, "(")); r.AddRange(whereToks); r.Add(new Tok(TK.RParen, ")")); }
        t.RemoveRange(from, t.Count - from);
        t.AddRange(r);
    }

    /// <summary>INSERT INTO T (a, b) VALUES (@x, 'y'): values written to datetime or bit columns are converted as SQL Server
    /// converts them on write (a string such as '16.01.2024 14:00' becomes a stored datetime).</summary>
    static void ConvertInsertValues(List<Tok> t, ICatalog cat)
    {
        if (t.Count < 5 || t[3].Kind != TK.LParen) return;
        int close = Match(t, 3);
        var cols = SplitCommas(t, 4, close).Select(c => c.Count == 1 ? c[0].Name : null).ToList();
        int values = close + 1;
        if (values >= t.Count || !t[values].Is("VALUES")) return;
        for (int open = values + 1; open < t.Count && t[open].Kind == TK.LParen;)
        {
            int end = Match(t, open), col = 0, start = open + 1;
            for (int d = 0, i = open + 1; i <= end && col < cols.Count; i++)
            {
                if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
                if (d < 0 || t[i].Kind == TK.Comma && d == 0)
                {
                    if (i - start == 1 && cols[col] != null) { i += ConvertValue(t, start, cat.Column(t[2].Name, cols[col])); end = Match(t, open); }
                    col++; start = i + 1;
                }
            }
            open = end + 1;
            if (open < t.Count && t[open].Kind == TK.Comma) open++;
        }
    }

    /// <summary>Wraps the single-token value at i (a parameter or a string) in the conversion its column's type needs;
    /// returns the number of tokens added.</summary>
    static int ConvertValue(List<Tok> t, int i, SqlType column)
    {
        if (column == null || i >= t.Count || !(t[i].Kind is TK.Param or TK.Str) || i + 1 < t.Count && !(t[i + 1].Kind is TK.Comma or TK.RParen or TK.Word)) return 0;
        string fn = column.Kind switch { SqlKind.DateTime or SqlKind.DateTime2 => "tds_datetime", SqlKind.Date => "tds_date", SqlKind.Bit => "tds_bit", _ => null };
        if (fn == null) return 0;
        t.Insert(i + 1, new Tok(TK.RParen, ")", false));
        t.Insert(i, new Tok(TK.LParen, "(", false));
        t.Insert(i, new Tok(TK.Word, fn, t[i + 1].Space));
        return 3;
    }

    // ---------------- DDL ----------------

    static readonly string[] TableConstraintWords = { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX" };

    /// <summary>CREATE TABLE with SQL Server column types: an IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT,
    /// types keep their names (SQLite's decltype returns them) with a storage affinity that orders as SQL Server does.</summary>
    static List<Tok> CreateTable(List<Tok> t)
    {
        int open = t.FindIndex(x => x.Kind == TK.LParen);
        if (open < 0) return t;
        int close = Match(t, open);
        var items = SplitCommas(t, open + 1, close);
        string identity = null;
        var defs = new List<List<Tok>>();
        foreach (var item in items.Where(x => x.Count > 0))
        {
            if (TableConstraintWords.Any(w => item[0].Is(w))) { defs.Add(item); continue; }
            var def = ColumnDef(item, out bool isIdentity);
            if (isIdentity) identity = item[0].Name;
            defs.Add(def);
        }
        var r = t.GetRange(0, open + 1);
        bool first = true;
        foreach (var def in defs)
        {
            if (TableConstraintWords.Any(w => def[0].Is(w)) && identity != null)
            {
                int pk = def.FindIndex(x => x.Is("PRIMARY"));
                if (pk >= 0)
                {
                    var cols = def.Skip(pk).SkipWhile(x => x.Kind != TK.LParen).Where(x => x.IsName && !x.Is("ASC") && !x.Is("DESC")).ToList();
                    if (cols.Count == 1 && cols[0].Name.Equals(identity, StringComparison.OrdinalIgnoreCase)) continue;
                }
            }
            if (!first) r.Add(new Tok(TK.Comma, ",", false));
            r.AddRange(def); first = false;
        }
        r.Add(new Tok(TK.RParen, ")"));
        return r;
    }

    static List<Tok> ColumnDef(List<Tok> item, out bool identity)
    {
        identity = false;
        int typeEnd = 2;
        if (item.Count > 2 && item[2].Kind == TK.LParen) typeEnd = Match(item, 2) + 1;
        var typeToks = item.GetRange(1, Math.Min(typeEnd, item.Count) - 1);
        typeToks[0] = new Tok(TK.Word, typeToks[0].Name, true);   // [nvarchar](max) → nvarchar(max)
        var rest = item.Skip(typeEnd).ToList();
        var r = new List<Tok> { item[0] };
        int id = rest.FindIndex(x => x.Is("IDENTITY"));
        if (id >= 0)
        {
            identity = true;
            // IDENTITY(seed, increment) is dropped with its arguments, so values start at 1 and
            // step by 1 whatever the declaration says.
            rest.RemoveRange(id, id + 1 < rest.Count && rest[id + 1].Kind == TK.LParen ? Match(rest, id + 1) - id + 1 : 1);
            int pk = rest.FindIndex(x => x.Is("PRIMARY"));
            if (pk >= 0) rest.RemoveRange(pk, pk + 2 < rest.Count && (rest[pk + 2].Is("ASC") || rest[pk + 2].Is("DESC")) ? 3 : 2);
            r.AddRange(Tokenize("INTEGER PRIMARY KEY AUTOINCREMENT"));
            r.AddRange(rest);
            return r;
        }
        var type = SqlType.FromDeclared(Emit(typeToks));
        var args = typeToks.Skip(1).Select(x => x.Is("max") ? new Tok(TK.Num, "-1", x.Space) : x).ToList();
        r.Add(typeToks[0]);
        if (type != null && type.Kind is SqlKind.Guid or SqlKind.DateTime or SqlKind.DateTime2 or SqlKind.Date or SqlKind.Time)
            r.Add(new Tok(TK.Word, "text"));  // TEXT affinity: '20240101' must stay text to compare with stored datetimes
        // The length arguments stay only in the declared type text, and SQLite does not enforce
        // them. A value too long for nvarchar(n) is stored whole, where SQL Server raises a
        // truncation error.
        r.AddRange(args);
        // NOCASE folds only ASCII letters and counts trailing spaces in comparisons. SQL Server's
        // usual case-insensitive collations fold other letters too and ignore trailing spaces in
        // equality.
        if (type != null && type.Kind is SqlKind.NVarChar or SqlKind.Guid) r.AddRange(new[] { new Tok(TK.Word, "COLLATE"), new Tok(TK.Word, "NOCASE") });
        r.AddRange(rest);
        return r;
    }

    /// <summary>CREATE TRIGGER name ON table AFTER|FOR INSERT, UPDATE, DELETE AS body: a SQLite trigger for each event,
    /// running the rewritten body once a row.</summary>
    static void Trigger(List<Tok> t, Stmt st, ICatalog cat)
    {
        int on = t.FindIndex(x => x.Is("ON")), body = t.FindIndex(x => x.Is("AS"));
        var statements = Split(t.Skip(body + 1).ToList()).SelectMany(x => Translate(x, cat).Sql);
        foreach (var e in t.GetRange(on + 3, body - on - 3).Where(x => x.Kind == TK.Word))
            st.Sql.Add($"CREATE TRIGGER [{t[2].Name}_{e.Text}] AFTER {e.Text} ON {t[on + 1].Text} BEGIN {string.Join("; ", statements)}; END");
    }

    /// <summary>CREATE PROCEDURE name @p type [= default] [OUTPUT], ... AS body: the stand-in keeps the body and runs it when called.</summary>
    static void ParseProcedure(List<Tok> t, Stmt st)
    {
        st.Kind = "PROC"; st.ProcName = t[2].Name; st.ProcAlter = t[0].Is("ALTER"); st.ProcParams = new();
        int i = 3;
        bool paren = i < t.Count && t[i].Kind == TK.LParen;
        if (paren) i++;
        while (i < t.Count && t[i].Kind == TK.Param)
        {
            var p = new ProcParam { Name = t[i].Text };
            int typeEnd = i + 2 < t.Count && t[i + 2].Kind == TK.LParen ? Match(t, i + 2) + 1 : i + 2;
            p.TypeText = Emit(t.GetRange(i + 1, typeEnd - i - 1));
            i = typeEnd;
            if (i < t.Count && t[i].IsOp("="))
            {
                bool neg = t[i + 1].IsOp("-"); var v = t[i + (neg ? 2 : 1)];
                p.Default = v.Kind == TK.Str ? v.Text : v.Kind == TK.Num ? (v.Text.Contains('.') ? double.Parse(v.Text, SqlType.Inv) * (neg ? -1 : 1) : long.Parse(v.Text) * (neg ? -1 : 1)) : null;
                i += neg ? 3 : 2;
            }
            while (i < t.Count && (t[i].Is("OUTPUT") || t[i].Is("OUT"))) { p.Output = true; i++; }
            st.ProcParams.Add(p);
            if (i < t.Count && t[i].Kind == TK.Comma) i++;
        }
        int body = t.FindIndex(i, x => x.Is("AS"));
        if (body < 0) throw new TdsError(102, "Incorrect syntax near the procedure's body: AS expected.");
        st.ProcBody = Emit(t.Skip(body + 1));
    }

    // ---------------- select lists and result column types ----------------

    /// <summary>Reads every select list of the statement: the outermost one gives names and types by position,
    /// the inner ones the types of their aliases.</summary>
    static void Analyze(List<Tok> t, Stmt st, ICatalog cat)
    {
        var selects = new List<(int At, int Depth)>();
        for (int d = 0, i = 0; i < t.Count; i++)
        {
            if (t[i].Kind == TK.LParen) d++; else if (t[i].Kind == TK.RParen) d--;
            else if (t[i].Is("SELECT")) selects.Add((i, d));
        }
        // Innermost first, so that a column taken from a derived table or CTE finds the type of the alias below it.
        foreach (var (i, d) in selects.OrderByDescending(x => x.Depth))
        {
            if (!st.Levels.TryGetValue(d, out var level)) st.Levels[d] = level = new(StringComparer.OrdinalIgnoreCase);
            int start = i + 1;
            if (start < t.Count && (t[start].Is("DISTINCT") || t[start].Is("ALL"))) start++;
            if (start + 1 < t.Count && t[start].Is("TOP")) start = t[start + 1].Kind == TK.LParen ? Match(t, start + 1) + 1 : start + 2;
            var hints = new List<Hint>();
            foreach (var item in SplitCommas(t, start, SelectListEnd(t, start)))
            {
                if (item.Count == 0) continue;
                string alias = null; var expr = item;
                if (item.Count > 2 && item[^2].Is("AS") && item[^1].IsName) { alias = item[^1].Name; expr = item.GetRange(0, item.Count - 2); }
                else if (item.Count > 1 && item[^1].IsName && item[^2].Kind is TK.RParen or TK.Word or TK.Quoted or TK.Str or TK.Num && !item[^2].Is("CASE"))
                { alias = item[^1].Name; expr = item.GetRange(0, item.Count - 1); }
                var (type, name) = Classify(expr);
                var hint = new Hint(alias, type, name, name == "*", d, expr.All(x => x.IsName || x.Kind == TK.Dot));
                if (alias != null) level.TryAdd(alias, Resolve(hint, st, cat));
                hints.Add(hint);
            }
            if (d == 0 && i == selects[0].At) st.Columns = hints.Any(h => h.Star) ? null : hints;
        }
    }

    static int SelectListEnd(List<Tok> t, int start)
    {
        int i = start;
        for (int d = 0; i < t.Count; i++)
        {
            if (t[i].Kind == TK.LParen) d++;
            else if (t[i].Kind == TK.RParen && --d < 0) break;
            else if (d == 0 && (t[i].Kind == TK.Semi || t[i].Is("FROM") || t[i].Is("WHERE") || t[i].Is("GROUP") || t[i].Is("ORDER") || t[i].Is("UNION")
                     || t[i].Is("INTO") || t[i].Is("HAVING") || t[i].Is("OPTION"))) break;
        }
        return i;
    }

    /// <summary>The SQL Server type an expression gives, or the column it names (name "*" for a star).</summary>
    static (SqlType, string) Classify(List<Tok> e)
    {
        if (e.Count == 0) return (null, null);
        if (e[^1].IsOp("*") && (e.Count == 1 || e[^2].Kind == TK.Dot)) return (null, "*");
        if (e[0].IsName && Enumerable.Range(1, e.Count - 1).All(i => i % 2 == 1 ? e[i].Kind == TK.Dot : e[i].IsName))
            return (null, e.Count > 1 ? e[^3].Name + "." + e[^1].Name : e[0].Name);
        var f = e[0];
        if (f.Kind == TK.Str && e.Count == 1) return (SqlType.NVarCharMax, null);
        // An integer literal above the int range is typed bigint here, while SQL Server types it
        // as decimal.
        if (f.Kind == TK.Num && e.Count == 1 && !f.Text.Contains('.') && !f.Text.Contains('e') && long.TryParse(f.Text, out var n))
            return (n > int.MaxValue ? SqlType.BigInt : SqlType.Int, null);
        if (f.Kind == TK.Var) return f.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) ? (SqlType.Int, null) : (null, null);
        if (f.Kind == TK.LParen && Match(e, 0) == e.Count - 1)
            return e[1].Is("SELECT") ? (null, null) : Classify(e.GetRange(1, e.Count - 2));
        if (f.Is("CASE"))
        {
            int then = -1, end = -1;
            for (int d = 0, i = 0; i < e.Count; i++)
            {
                if (e[i].Is("CASE")) d++; else if (e[i].Is("END")) d--;
                else if (d == 1 && e[i].Is("THEN") && then < 0) then = i;
                else if (d == 1 && then >= 0 && (e[i].Is("WHEN") || e[i].Is("ELSE")) && end < 0) end = i;
                if (d == 0 && end < 0 && then >= 0) end = i;
            }
            return then < 0 ? (null, null) : Classify(e.GetRange(then + 1, end - then - 1));
        }
        if (f.Kind != TK.Word || e.Count < 3 || e[1].Kind != TK.LParen) return (null, null);
        int close = Match(e, 1);
        var args = SplitCommas(e, 2, close);
        bool whole = close == e.Count - 1;
        switch (f.Text.ToUpperInvariant())
        {
            case "COUNT": return (SqlType.Int, null);
            case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": case "NTILE": return (SqlType.BigInt, null);
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return (SqlType.Identity, null);
            // LEN, DATALENGTH and CHARINDEX are typed int even on max-length arguments, for which
            // SQL Server returns bigint.
            case "LEN": case "DATALENGTH": case "CHARINDEX": return (SqlType.Int, null);
            case "GETDATE": return (SqlType.DateTime, null);
            case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "SUBSTRING": case "REPLACE": case "LEFT": case "RIGHT": case "CONCAT": case "REPLICATE":
                return (SqlType.NVarCharMax, null);
            case "CONVERT" when whole: return (SqlType.FromDeclared(Emit(args[0])), null);
            case "CAST" when whole:
                {
                    int asAt = args[0].FindLastIndex(x => x.Is("AS"));
                    return asAt < 0 ? (null, null) : (SqlType.FromDeclared(Emit(args[0].Skip(asAt + 1))), null);
                }
            case "COALESCE": case "IFNULL": case "MAX": case "MIN": case "SUM": case "AVG":
                if (!whole) return (null, null);
                var first = Classify(args[0]);
                // The type of the first typed argument is used. SQL Server types COALESCE by its
                // highest-precedence argument, and SUM of tinyint or smallint as int.
                return first.Item1 == null && first.Item2 == null && args.Count > 1 ? Classify(args[1]) : first;
            default: return (null, null);
        }
    }

    public static SqlType Resolve(Hint h, Stmt st, ICatalog cat)
    {
        if (h.Type != null) return h.Type;
        if (h.Ref == null || h.Star) return null;
        int dot = h.Ref.LastIndexOf('.');
        string table = dot < 0 ? null : h.Ref.Substring(0, dot), col = h.Ref.Substring(dot + 1);
        if (st != null && st.Levels.TryGetValue(h.Depth + 1, out var below) && below.TryGetValue(col, out var a)) return a;
        return cat.Column(table, col);
    }

    static Hint ClassifyHint(List<Tok> operand) { var (t, n) = Classify(operand); return new Hint(null, t, n, false); }
}
