// Part of the SQL Server stand-in (see Program.cs): runs the T-SQL subset on SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class SqlErr : Exception { public int Number; public SqlErr(int n, string m) : base(m) { Number = n; } }

    class Column { public string Name; public char Type; } // b bit, i int, l bigint, d datetime, s nvarchar
    class Result { public Column[] Cols; public List<object[]> Rows; public int Cmd; public long Count; }
    class Tok { public char K; public string T; } // K: w space/comment, s string, i identifier/@name, n number, p punctuation
    class Param { public string Name, Type; }
    class Proc { public string Name; public List<Param> Params = new List<Param>(); public List<List<Tok>> Body; }

    class Engine
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex TokRx = new Regex(
            @"(?<w>\s+|--[^\n]*|/\*.*?\*/)|(?<s>[Nn]?'(?:[^']|'')*')|(?<i>@@?\w+|[\p{L}_#][\w#$]*|\[[^\]]*\]|""[^""]*"")|(?<n>\d+(?:\.\d+)?)|(?<p>.)",
            RegexOptions.Singleline);
        readonly SqliteConnection db;
        readonly Dictionary<string, Proc> procs = new Dictionary<string, Proc>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, char> identities = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase); // "table.col" -> i/l

        public Engine(string file)
        {
            // Deleting the file means every start begins with no tables, rows or procedures,
            // unlike SQL Server, which keeps its databases; synchronous=OFF also lets SQLite skip
            // flushing writes to disk.
            if (File.Exists(file)) File.Delete(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            using (var c = db.CreateCommand()) { c.CommandText = "PRAGMA synchronous=OFF"; c.ExecuteNonQuery(); }
        }

        public static IEnumerable<string> SplitGo(string text) =>
            Regex.Split(text, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            foreach (Match m in TokRx.Matches(sql))
                list.Add(new Tok { K = m.Groups["w"].Success ? 'w' : m.Groups["s"].Success ? 's' : m.Groups["i"].Success ? 'i' : m.Groups["n"].Success ? 'n' : 'p', T = m.Value });
            return list;
        }

        static List<Tok> Sig(IEnumerable<Tok> toks) => toks.Where(t => t.K != 'w').ToList();
        static bool Is(Tok t, string word) => t.K == 'i' && t.T.Equals(word, StringComparison.OrdinalIgnoreCase);
        public static string Unquote(string name) => name.Trim('[', ']', '"');
        public static string At(string name) => name.StartsWith("@") ? name : "@" + name;

        // Splits on a separator token at parenthesis depth 0.
        static List<List<Tok>> Split(List<Tok> toks, string sep)
        {
            var parts = new List<List<Tok>> { new List<Tok>() }; int depth = 0;
            foreach (var t in toks)
            {
                if (t.T == "(") depth++;
                if (t.T == ")") depth--;
                if (depth == 0 && t.K == 'p' && t.T == sep) parts.Add(new List<Tok>());
                else parts[parts.Count - 1].Add(t);
            }
            return parts.Where(p => p.Any(t => t.K != 'w')).ToList();
        }

        // T-SQL to SQLite, only where the subset differs: N'..' literals, (MAX) sizes.
        static string Translate(List<Tok> toks)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.K == 's' && char.ToUpperInvariant(t.T[0]) == 'N') sb.Append(t.T.Substring(1));
                else if (t.T == "(" && i + 2 < toks.Count && Is(toks[i + 1], "MAX") && toks[i + 2].T == ")") i += 2;
                else sb.Append(t.T);
            }
            return sb.ToString();
        }

        /// <summary>Runs a batch with its parameters (@name, case-insensitive); results are added to res.</summary>
        public void Execute(string batch, Dictionary<string, object> prms, List<Result> res)
        {
            lock (this)
            {
                var toks = Tokenize(batch);
                var sig = Sig(toks);
                if (sig.Count > 1 && Is(sig[0], "CREATE") && (Is(sig[1], "PROC") || Is(sig[1], "PROCEDURE")))
                    DefineProc(toks, sig);
                else
                    foreach (var st in Split(toks, ";")) Statement(st, prms, res);
            }
        }

        /// <summary>An RPC call of a procedure by name with named (or unnamed, positional) parameters.</summary>
        public void CallByName(string name, List<string> names, List<object> values, List<Result> res)
        {
            lock (this)
            {
                var named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); var pos = new List<object>();
                // An unnamed value takes its place among the unnamed ones wherever it stands in
                // the call; SQL Server rejects an unnamed value that follows a named one with
                // error 119.
                for (int i = 0; i < names.Count; i++)
                    if (names[i] == "") pos.Add(values[i]); else named[At(names[i])] = values[i];
                Call(Unquote(name), pos, named, res);
            }
        }

        void Statement(List<Tok> st, Dictionary<string, object> prms, List<Result> res)
        {
            var sig = Sig(st);
            string w0 = sig[0].T.ToUpperInvariant();
            // Every SET statement is skipped without effect, including a variable assignment such
            // as SET @x = 1, which SQL Server carries out.
            if (w0 == "SET") return;
            int at = w0 == "EXEC" || w0 == "EXECUTE" ? 1 : sig[0].K == 'i' && procs.ContainsKey(Unquote(sig[0].T)) ? 0 : -1;
            if (at >= 0) { Exec(sig, at, prms, res); return; }
            string sql = sig.Count > 1 && w0 == "CREATE" && Is(sig[1], "TABLE") ? CreateTable(st) : Translate(st);
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var name in sig.Where(t => t.K == 'i' && t.T.StartsWith("@")).Select(t => t.T).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    object v;
                    if (!prms.TryGetValue(name, out v)) throw new SqlErr(137, "Must declare the scalar variable \"" + name + "\".");
                    cmd.Parameters.Add(new SqliteParameter(name, ToSqlite(v)));
                }
                int code = w0 == "SELECT" ? 0xC1 : w0 == "INSERT" ? 0xC3 : w0 == "DELETE" ? 0xC4 : w0 == "UPDATE" ? 0xC5 : 0;
                // Any SQLite failure becomes error 50000 with SQLite's message, where SQL Server
                // reports its own numbers, such as 2627 for a duplicate key or 515 for a null in a
                // NOT NULL column.
                try
                {
                    var r = cmd.ExecuteReader();
                    Result x = new Result { Cmd = code };
                    if (r.FieldCount > 0) x = ReadSet(r, code);
                    r.Close();
                    if (x.Cols == null) x.Count = r.RecordsAffected;
                    res.Add(x);
                }
                catch (SqliteException e) { throw new SqlErr(50000, Regex.Replace(e.Message, @"\s+", " ")); }
            }
        }

        Result ReadSet(SqliteDataReader r, int code)
        {
            var cols = new Column[r.FieldCount];
            DataTable schema = null;
            for (int i = 0; i < cols.Length; i++)
            {
                string decl = r.GetDataTypeName(i).ToUpperInvariant();
                char t = decl.Contains("BIT") ? 'b' : decl.Contains("BIGINT") ? 'l' : decl.Contains("INT") ? 'i' : decl.Contains("DATE") ? 'd'
                    : decl.Contains("CHAR") ? 's' : '?';
                if (decl == "INTEGER") // an IDENTITY column: its declared INT or BIGINT
                {
                    schema = schema ?? r.GetSchemaTable();
                    char id;
                    if (identities.TryGetValue(schema.Rows[i]["BaseTableName"] + "." + schema.Rows[i]["BaseColumnName"], out id)) t = id;
                }
                cols[i] = new Column { Name = r.GetName(i), Type = t };
            }
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[cols.Length];
                for (int i = 0; i < row.Length; i++) { var v = r.GetValue(i); row[i] = v is DBNull ? null : v; }
                rows.Add(row);
            }
            for (int i = 0; i < cols.Length; i++) // expressions: the type follows the values
            {
                var vals = rows.Select(x => x[i]).Where(v => v != null).ToList();
                if (cols[i].Type == '?')
                {
                    var v = vals.FirstOrDefault();
                    cols[i].Type = v is bool ? 'b' : v is DateTime ? 'd' : v is long || v is int ? 'i' : 's';
                }
                if (cols[i].Type == 'i' && vals.Any(v => v is long n && (n > int.MaxValue || n < int.MinValue))) cols[i].Type = 'l';
            }
            return new Result { Cols = cols, Rows = rows, Cmd = code, Count = rows.Count };
        }

        // CREATE TABLE: IDENTITY becomes INTEGER PRIMARY KEY AUTOINCREMENT, text columns compare NOCASE.
        string CreateTable(List<Tok> st)
        {
            int open = st.FindIndex(t => t.T == "("), close = st.FindLastIndex(t => t.T == ")");
            var head = st.GetRange(0, open);
            string table = Unquote(Sig(head).Last().T);
            var defs = new List<string>();
            foreach (var def in Split(st.GetRange(open + 1, close - open - 1), ","))
            {
                var sig = Sig(def);
                int i = 2;
                string type = sig[1].T.ToUpperInvariant();
                if (i < sig.Count && sig[i].T == "(")
                {
                    int end = sig.FindIndex(i, t => t.T == ")");
                    if (!Is(sig[i + 1], "MAX")) type += string.Concat(sig.GetRange(i, end - i + 1).Select(t => t.T));
                    i = end + 1;
                }
                var rest = sig.Skip(i).ToList();
                int idn = rest.FindIndex(t => Is(t, "IDENTITY"));
                if (idn >= 0)
                {
                    identities[table + "." + Unquote(sig[0].T)] = type.Contains("BIGINT") ? 'l' : 'i';
                    // IDENTITY's seed and increment are dropped, so keys start at 1 and step by 1
                    // as SQLite AUTOINCREMENT gives them, while SQL Server applies IDENTITY(seed,
                    // increment) as declared.
                    int end = idn + 1 < rest.Count && rest[idn + 1].T == "(" ? rest.FindIndex(idn, t => t.T == ")") : idn;
                    rest.RemoveRange(idn, end - idn + 1);
                    int key = rest.FindIndex(t => Is(t, "KEY"));
                    if (key >= 0) rest.Insert(key + 1, new Tok { K = 'i', T = "AUTOINCREMENT" });
                    else rest.AddRange(Tokenize("PRIMARY KEY AUTOINCREMENT").Where(t => t.K != 'w'));
                    type = "INTEGER";
                }
                // SQLite's NOCASE folds only ASCII letters, so 'É' and 'é' compare as different
                // here, while SQL Server's case-insensitive collations treat them as equal.
                if (type.Contains("CHAR")) type += " COLLATE NOCASE";
                defs.Add(sig[0].T + " " + type + " " + Translate(rest.SelectMany(t => new[] { t, new Tok { K = 'w', T = " " } }).ToList()));
            }
            return Translate(head) + "(" + string.Join(", ", defs) + ")";
        }

        // CREATE PROCEDURE Name @p TYPE, ... AS [BEGIN] stmt; ... [END]
        void DefineProc(List<Tok> toks, List<Tok> sig)
        {
            int i = sig.FindIndex(t => Is(t, "PROC") || Is(t, "PROCEDURE")) + 1;
            var p = new Proc { Name = Unquote(sig[i++].T) };
            Func<Tok, int, bool> stop = (t, depth) => depth == 0 && (t.T == "," || t.T == ")" || Is(t, "AS"));
            while (i < sig.Count && !Is(sig[i], "AS"))
            {
                if (!sig[i].T.StartsWith("@")) { i++; continue; }
                var prm = new Param { Name = sig[i++].T }; var type = new StringBuilder(); int depth = 0;
                for (; i < sig.Count && !stop(sig[i], depth); i++)
                {
                    if (sig[i].T == "(") depth++;
                    if (sig[i].T == ")") depth--;
                    type.Append(sig[i].T);
                }
                prm.Type = type.ToString().ToUpperInvariant();
                p.Params.Add(prm);
            }
            if (i >= sig.Count) throw new SqlErr(102, "Incorrect syntax near '" + p.Name + "': AS expected.");
            var body = toks.Skip(toks.IndexOf(sig[i]) + 1).ToList();
            var bs = Sig(body);
            while (bs.Count > 0 && bs.Last().T == ";") { body.Remove(bs.Last()); bs.RemoveAt(bs.Count - 1); }
            if (bs.Count > 1 && Is(bs[0], "BEGIN") && Is(bs.Last(), "END")) { body.Remove(bs[0]); body.Remove(bs.Last()); }
            p.Body = Split(body, ";");
            if (procs.ContainsKey(p.Name)) throw new SqlErr(2714, "There is already an object named '" + p.Name + "' in the database.");
            procs[p.Name] = p;
        }

        // exec Proc @a, @b, ...: the arguments are the batch's @parameters, in the procedure's order.
        void Exec(List<Tok> sig, int at, Dictionary<string, object> prms, List<Result> res)
        {
            // Each argument must be a lone @variable: a literal such as 5 or 'x', or the named
            // form @p = @v, throws 102 here, though SQL Server accepts both.
            var pos = Split(sig.Skip(at + 1).ToList(), ",").Select(arg => Argument(arg, prms)).ToList();
            Call(Unquote(sig[at].T), pos, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), res);
        }

        void Call(string name, List<object> pos, Dictionary<string, object> named, List<Result> res)
        {
            Proc p;
            if (!procs.TryGetValue(name, out p)) throw new SqlErr(2812, "Could not find stored procedure '" + name + "'.");
            if (pos.Count > p.Params.Count) throw new SqlErr(8144, "Procedure or function " + name + " has too many arguments specified.");
            foreach (var n in named.Keys)
                if (!p.Params.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlErr(8145, n + " is not a parameter for procedure " + name + ".");
            var local = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int k = 0; k < p.Params.Count; k++)
            {
                var prm = p.Params[k]; object v;
                // A declared default such as @p INT = 0 ends up in the parameter's type text as
                // INT=0 and is never applied, so omitting that parameter throws 201, where SQL
                // Server would use the default.
                if (k < pos.Count) v = pos[k];
                else if (!named.TryGetValue(prm.Name, out v))
                    throw new SqlErr(201, "Procedure or function '" + name + "' expects parameter '" + prm.Name + "', which was not supplied.");
                local[prm.Name] = Convert(v, prm.Type);
            }
            foreach (var st in p.Body) Statement(st, local, res);
        }

        static object Argument(List<Tok> ts, Dictionary<string, object> prms)
        {
            if (ts.Count == 1 && ts[0].T.StartsWith("@"))
            {
                object v;
                if (!prms.TryGetValue(ts[0].T, out v)) throw new SqlErr(137, "Must declare the scalar variable \"" + ts[0].T + "\".");
                return v;
            }
            throw new SqlErr(102, "Incorrect syntax near '" + string.Concat(ts.Select(x => x.T)) + "'.");
        }

        // A value given to a procedure parameter takes the parameter's declared type.
        static object Convert(object v, string type)
        {
            if (v == null) return null;
            try
            {
                if (type.Contains("CHAR")) return ToText(v);
                if (type.Contains("BIT"))
                {
                    var s = v as string;
                    if (s == null) return ToBool(v);
                    s = s.Trim();
                    if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    throw new FormatException();
                }
                if (type.Contains("INT")) return v is string s2 ? long.Parse(s2.Trim(), Inv) : System.Convert.ToInt64(v, Inv);
                if (type.Contains("DATE")) return v is DateTime ? v : DateTime.Parse(ToText(v), Inv);
                return v;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new SqlErr(8114, "Error converting data type " + (v is string ? "nvarchar" : v.GetType().Name) + " to " + type.ToLowerInvariant() + ".");
            }
        }

        public static bool ToBool(object v) =>
            v is bool b ? b : v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : System.Convert.ToDouble(v, Inv) != 0;

        public static string ToText(object v) =>
            v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv) : v is bool b ? (b ? "1" : "0") : System.Convert.ToString(v, Inv);

        static object ToSqlite(object v) =>
            v == null ? DBNull.Value : v is bool b ? (object)(b ? 1L : 0L) : v is DateTime ? ToText(v) : v;
    }
}
