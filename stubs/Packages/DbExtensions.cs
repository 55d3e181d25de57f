// A small stand-in for the NuGet package DbExtensions (which no registry here serves).
// It holds only the members this project calls (all from BLL/DataSourceManager/SqlGenerator.cs),
// written from those callers. It only builds SQL text; it keeps no parameters.
//
// Rendering rules chosen:
//  * Text comes out in the order it was appended. Each clause keyword (WITH, SELECT, FROM,
//    INNER JOIN, LEFT JOIN, WHERE, ORDER BY, UPDATE, SET, DELETE FROM, INSERT INTO, VALUES)
//    starts on a new line ("\n") unless the builder is still empty; the keyword is followed
//    by one space and then the text given, unchanged.
//  * Calling the same clause method again while that clause is the current one continues it:
//    WHERE joins with " AND "; SELECT, FROM, SET, ORDER BY, WITH, VALUES and the others join
//    with ", ". (No separator is written after a clause whose text so far is empty, e.g.
//    SELECT(null).)
//  * SELECT(null) / SELECT("") still writes "SELECT " (callers then Append the field list).
//  * WHERE() and ORDER_BY() with no text (and WHERE(null/"")) only open the clause: the keyword
//    is written later, by the first _If(true, text) that continues it. If nothing follows,
//    nothing is written, so "WHERE()._If(false, x)" leaves no dangling "WHERE".
//  * _If(condition, text): when condition is false it does nothing; when true it continues
//    the current clause exactly as calling that clause's method with text would (so after
//    WHERE() it writes "WHERE text", after WHERE(a) it writes " AND text", after ORDER_BY()
//    "ORDER BY text"). With no current clause it is a plain Append(text).
//  * Append(string) writes the text raw (no separator; null writes nothing) and keeps the
//    current clause.
//  * Append(SqlBuilder) writes a line break (if the builder is not empty) and then the inner
//    builder's text; the outer builder then continues in the inner builder's last clause.
//  * INNER_JOIN(t) / LEFT_JOIN(t) always write "INNER JOIN t" / "LEFT JOIN t" on a new line;
//    they count as part of the FROM clause (a later FROM(x) would add ", x").
//  * FROM(subquery, alias) writes "FROM (\n<subquery>\n) AS alias" (just "(...)" if the alias
//    is empty).
//  * VALUES(a, b, c) writes "VALUES ({0}, {1}, {2})": format placeholders, one per argument,
//    numbered on from earlier VALUES calls, because the caller passes the text to
//    string.Format(text, args). The column list is part of the INSERT_INTO text, e.g.
//    INSERT_INTO("[T]([a],[b])").
//
// Example: SQL.SELECT(null).Append("t.a AS a").Append(new SqlBuilder().FROM("T AS t"))
//              .WHERE()._If(true, "t.a = @p").ORDER_BY()._If(false, "t.a").ToString()
//   gives  "SELECT t.a AS a\nFROM T AS t\nWHERE t.a = @p"

using System;
using System.Text;

namespace DbExtensions
{
    public static class SQL
    {
        public static SqlBuilder WITH(string text)
        {
            return new SqlBuilder().Clause("WITH", ", ", text, false);
        }

        public static SqlBuilder SELECT(string text)
        {
            return new SqlBuilder().SELECT(text);
        }

        public static SqlBuilder UPDATE(string text)
        {
            return new SqlBuilder().Clause("UPDATE", ", ", text, false);
        }

        public static SqlBuilder DELETE_FROM(string text)
        {
            return new SqlBuilder().Clause("DELETE FROM", ", ", text, false);
        }

        public static SqlBuilder INSERT_INTO(string text)
        {
            return new SqlBuilder().Clause("INSERT INTO", ", ", text, false);
        }
    }

    public class SqlBuilder
    {
        private const string NewLine = "\n";

        private readonly StringBuilder _buffer = new StringBuilder();

        // The clause that later calls continue: its keyword, the separator between its parts,
        // whether the keyword has been written yet, and whether any text follows the keyword.
        private string _keyword;
        private string _separator;
        private bool _keywordWritten;
        private bool _hasText;

        private int _valueCount;

        public SqlBuilder()
        {
        }

        public SqlBuilder SELECT(string text)
        {
            return Clause("SELECT", ", ", text, false);
        }

        public SqlBuilder Append(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                _buffer.Append(text);
            }
            return this;
        }

        public SqlBuilder Append(SqlBuilder sql)
        {
            if (sql == null) return this;

            var text = sql.ToString();
            if (text.Length > 0)
            {
                NewLineIfNeeded();
                _buffer.Append(text);
            }

            _keyword = sql._keyword;
            _separator = sql._separator;
            _keywordWritten = sql._keywordWritten;
            _hasText = sql._hasText;
            return this;
        }

        public SqlBuilder WHERE()
        {
            return Clause("WHERE", " AND ", null, true);
        }

        public SqlBuilder WHERE(string text)
        {
            return Clause("WHERE", " AND ", text, true);
        }

        public SqlBuilder _If(bool condition, string text)
        {
            if (!condition) return this;

            if (_keyword == null) return Append(text);

            return Clause(_keyword, _separator, text, true);
        }

        public SqlBuilder FROM(string text)
        {
            return Clause("FROM", ", ", text, false);
        }

        public SqlBuilder FROM(SqlBuilder subquery, string alias)
        {
            var text = "(" + NewLine + (subquery == null ? "" : subquery.ToString()) + NewLine + ")";
            if (!string.IsNullOrEmpty(alias))
            {
                text += " AS " + alias;
            }
            return FROM(text);
        }

        public SqlBuilder ORDER_BY()
        {
            return Clause("ORDER BY", ", ", null, true);
        }

        public SqlBuilder INNER_JOIN(string text)
        {
            return Join("INNER JOIN", text);
        }

        public SqlBuilder LEFT_JOIN(string text)
        {
            return Join("LEFT JOIN", text);
        }

        public SqlBuilder SET(string text)
        {
            return Clause("SET", ", ", text, false);
        }

        public SqlBuilder VALUES(params object[] args)
        {
            var count = args == null ? 0 : args.Length;
            var text = new StringBuilder("(");
            for (var i = 0; i < count; i++)
            {
                if (i > 0) text.Append(", ");
                text.Append('{').Append(_valueCount + i).Append('}');
            }
            text.Append(')');
            _valueCount += count;

            return Clause("VALUES", ", ", text.ToString(), false);
        }

        public override string ToString()
        {
            return _buffer.ToString();
        }

        // Opens or continues a clause. "lazy" clauses (WHERE, ORDER BY) write their keyword
        // only once some text is given.
        internal SqlBuilder Clause(string keyword, string separator, string text, bool lazy)
        {
            var hasText = !string.IsNullOrEmpty(text);

            if (_keyword == keyword && (_keywordWritten || lazy))
            {
                // continue the current clause
                if (!hasText) return this;

                if (!_keywordWritten)
                {
                    WriteKeyword(keyword);
                }
                else if (_hasText)
                {
                    _buffer.Append(separator);
                }
                _buffer.Append(text);
                _hasText = true;
                return this;
            }

            _keyword = keyword;
            _separator = separator;
            _keywordWritten = false;
            _hasText = false;

            if (lazy && !hasText) return this;

            WriteKeyword(keyword);
            if (hasText)
            {
                _buffer.Append(text);
                _hasText = true;
            }
            return this;
        }

        private SqlBuilder Join(string keyword, string text)
        {
            NewLineIfNeeded();
            _buffer.Append(keyword).Append(' ').Append(text);

            _keyword = "FROM";
            _separator = ", ";
            _keywordWritten = true;
            _hasText = true;
            return this;
        }

        private void WriteKeyword(string keyword)
        {
            NewLineIfNeeded();
            _buffer.Append(keyword).Append(' ');
            _keywordWritten = true;
        }

        private void NewLineIfNeeded()
        {
            if (_buffer.Length > 0 && _buffer[_buffer.Length - 1] != '\n')
            {
                _buffer.Append(NewLine);
            }
        }
    }
}
