// Stand-in for SQL Server, for this project's tests and tries only (SQL Server can't be had here).
// It speaks TDS 7.4 on 127.0.0.1 to System.Data.SqlClient (PRELOGIN answered "encryption not
// supported", LOGIN7 with any user), keeps its tables in SQLite (Mono.Data.Sqlite), loads the
// tables and stored procedures of the schema file at start and runs the T-SQL subset that file
// and its callers use: SQL batches, sp_executesql and stored procedure calls by name.
// Usage: SqlServerStandIn.exe --port 14330 --schema epb.sql --db /tmp/epb.db
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 14330;
            string db = Path.Combine(Path.GetTempPath(), "sqlserver-standin.db");
            string schema = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--db") db = args[i + 1];
                else if (args[i] == "--schema") schema = args[i + 1];
            }
            var engine = new Engine(db);
            if (schema != null)
                foreach (var batch in Engine.SplitGo(File.ReadAllText(schema)))
                {
                    try { engine.Execute(batch, new Dictionary<string, object>(), new List<Result>()); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Schema " + schema + ": " + e.Message + "\n" + batch);
                        return 1;
                    }
                }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, engine).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>Builds a server response; tokens are little-endian as TDS wants.</summary>
    class W
    {
        public MemoryStream Ms = new MemoryStream();
        public void B(int b) { Ms.WriteByte((byte)b); }
        public void Bytes(byte[] b) { Ms.Write(b, 0, b.Length); }
        public void U2(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void I4(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void I8(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVar(string s) { U2(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public int Mark() { U2(0); return (int)Ms.Position; }
        public void Patch(int mark)
        {
            long end = Ms.Position; Ms.Position = mark - 2; U2((int)(end - mark)); Ms.Position = end;
        }
        public void Done(int token, int status, int cmd, long count) { B(token); U2(status); U2(cmd); I8(count); }
        public void Error(int number, string msg)
        {
            B(0xAA); int m = Mark();
            I4(number); B(1); B(16); UsVar(msg); BVar("standin"); BVar(""); I4(1);
            Patch(m);
        }
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    }

    /// <summary>Reads a client message.</summary>
    class R
    {
        byte[] b; public int P;
        public R(byte[] data, int p) { b = data; P = p; }
        public bool End => P >= b.Length;
        public int B() => b[P++];
        public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, P, r, 0, n); P += n; return r; }
        public int U2() { int v = BitConverter.ToUInt16(b, P); P += 2; return v; }
        public int I4() { int v = BitConverter.ToInt32(b, P); P += 4; return v; }
        public long I8() { long v = BitConverter.ToInt64(b, P); P += 8; return v; }
        public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    }

    class Session
    {
        TcpClient client; NetworkStream s; Engine engine; int packetSize = 4096, nextPacketSize;
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        public Session(TcpClient c, Engine e) { client = c; s = c.GetStream(); engine = e; }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int type;
                    var msg = ReadMessage(out type);
                    if (msg == null) break;
                    var w = new W();
                    try
                    {
                        // Only PRELOGIN, LOGIN7, SQL batch and RPC messages are handled. Any other
                        // type, an attention (cancel) among them, gets error 40000, whereas SQL
                        // Server answers an attention by ending the running request.
                        if (type == 0x12) PreLogin(w);
                        else if (type == 0x10) Login(msg, w);
                        else if (type == 1) Batch(msg, w);
                        else if (type == 3) Rpc(msg, w);
                        else throw new SqlErr(40000, "Packet type " + type + " is not supported by the stand-in.");
                    }
                    catch (Exception e)
                    {
                        w = new W();
                        w.Error(e is SqlErr se ? se.Number : 50000, e.Message);
                        w.Done(type == 3 ? 0xFE : 0xFD, 2, 0, 0);
                    }
                    Send(w.Ms.ToArray());
                    if (nextPacketSize > 0) { packetSize = nextPacketSize; nextPacketSize = 0; }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally { client.Close(); }
        }

        byte[] ReadExact(int n)
        {
            var buf = new byte[n]; int got = 0;
            while (got < n) { int k = s.Read(buf, got, n - got); if (k <= 0) return null; got += k; }
            return buf;
        }

        // Joins the packets of one message; the reset-connection status bits need nothing here.
        byte[] ReadMessage(out int type)
        {
            var ms = new MemoryStream(); type = 0;
            while (true)
            {
                var h = ReadExact(8);
                if (h == null) return null;
                type = h[0];
                var body = ReadExact(((h[2] << 8) | h[3]) - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0) return ms.ToArray();
            }
        }

        void Send(byte[] data)
        {
            int max = packetSize - 8, off = 0, id = 1;
            do
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + n >= data.Length;
                var h = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
                s.Write(h, 0, 8); s.Write(data, off, n); off += n;
            } while (off < data.Length);
            s.Flush();
        }

        void PreLogin(W w)
        {
            // VERSION 11.0, ENCRYPTION = 2 (not supported), INSTOPT = 0, MARS = 0, terminator.
            byte[][] opts = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0, 1, 2, 4 };
            int off = ids.Length * 5 + 1;
            for (int i = 0; i < ids.Length; i++)
            {
                w.B(ids[i]); w.B(off >> 8); w.B(off); w.B(0); w.B(opts[i].Length); off += opts[i].Length;
            }
            w.B(0xFF);
            foreach (var o in opts) w.Bytes(o);
        }

        /// <summary>
        /// Any login name and password get a LOGINACK here, since only the packet size and database
        /// name are read from LOGIN7. SQL Server checks the credentials and fails the login when
        /// they are wrong.
        /// </summary>
        void Login(byte[] msg, W w)
        {
            var r = new R(msg, 8);
            int size = r.I4();
            r.P = 68; int dbOff = r.U2(), dbLen = r.U2();
            r.P = dbOff; string db = r.Str(dbLen);
            if (db == "") db = "master";
            w.B(0xAD); int m = w.Mark();
            w.B(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 }); w.BVar("Microsoft SQL Server"); w.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
            w.Patch(m);
            w.B(0xE3); m = w.Mark(); w.B(1); w.BVar(db); w.BVar("master"); w.Patch(m);
            w.B(0xE3); m = w.Mark(); w.B(7); w.B(5); w.Bytes(W.Collation); w.B(0); w.Patch(m);
            if (size >= 512 && size <= 32767)
            {
                w.B(0xE3); m = w.Mark(); w.B(4); w.BVar(size.ToString()); w.BVar("4096"); w.Patch(m);
            }
            w.Done(0xFD, 0, 0, 0);
            if (size >= 512 && size <= 32767) nextPacketSize = size; // applies after this reply
        }

        static R Body(byte[] msg)
        {
            var r = new R(msg, 0);
            r.P = r.I4(); // ALL_HEADERS: skip by its total length
            return r;
        }

        void Batch(byte[] msg, W w)
        {
            var r = Body(msg);
            string sql = r.Str((msg.Length - r.P) / 2);
            Run(w, false, res => engine.Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), res));
        }

        void Rpc(byte[] msg, W w)
        {
            var r = Body(msg);
            int nameLen = r.U2();
            string proc = nameLen == 0xFFFF ? (r.U2() == 10 ? "sp_executesql" : "?") : r.Str(nameLen);
            r.U2(); // option flags
            var names = new List<string>(); var values = new List<object>();
            while (!r.End)
            {
                int len = r.B();
                if (len == 0x80 || len == 0xFF) break; // next RPC of a batch: not supported
                names.Add(r.Str(len)); r.B(); values.Add(ReadValue(r));
            }
            if (Engine.Unquote(proc).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 2; i < names.Count; i++) prms[Engine.At(names[i])] = values[i];
                Run(w, true, res => engine.Execute((string)values[0], prms, res));
            }
            else Run(w, true, res => engine.CallByName(proc, names, values, res));
        }

        void Run(W w, bool rpc, Action<List<Result>> exec)
        {
            var res = new List<Result>(); Exception err = null;
            try { exec(res); } catch (Exception e) { err = e; }
            foreach (var x in res)
            {
                if (x.Cols != null) WriteSet(w, x);
                w.Done(rpc ? 0xFF : 0xFD, 1 | (x.Cmd != 0 ? 0x10 : 0), x.Cmd, x.Count);
            }
            if (err != null) w.Error(err is SqlErr se ? se.Number : 50000, err.Message);
            if (rpc && err == null) { w.B(0x79); w.I4(0); }
            w.Done(rpc ? 0xFE : 0xFD, err != null ? 2 : 0, 0, 0);
        }

        void WriteSet(W w, Result x)
        {
            w.B(0x81); w.U2(x.Cols.Length);
            foreach (var c in x.Cols)
            {
                w.I4(0); w.U2(1); // user type, flags: nullable
                switch (c.Type)
                {
                    case 'b': w.B(0x68); w.B(1); break;
                    case 'i': w.B(0x26); w.B(4); break;
                    case 'l': w.B(0x26); w.B(8); break;
                    case 'd': w.B(0x6F); w.B(8); break;
                    // Every column that is not bit, int, bigint or datetime goes out as
                    // NVARCHAR(MAX), and every column is flagged nullable, whereas SQL Server
                    // describes each column by its declared type and nullability.
                    default: w.B(0xE7); w.U2(0xFFFF); w.Bytes(W.Collation); break; // NVARCHAR(MAX)
                }
                w.BVar(c.Name);
            }
            foreach (var row in x.Rows)
            {
                w.B(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i]; char t = x.Cols[i].Type;
                    if (v == null) { if (t == 's') w.I8(-1); else w.B(0); continue; }
                    switch (t)
                    {
                        case 'b': w.B(1); w.B(Engine.ToBool(v) ? 1 : 0); break;
                        case 'i': w.B(4); w.I4(checked((int)Convert.ToInt64(v, CultureInfo.InvariantCulture))); break;
                        case 'l': w.B(8); w.I8(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                        case 'd':
                            var d = v is DateTime dt ? dt : DateTime.Parse(v.ToString(), CultureInfo.InvariantCulture);
                            w.B(8); w.I4((d.Date - Base1900).Days);
                            w.I4((int)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)); break;
                        default:
                            var b = Encoding.Unicode.GetBytes(Engine.ToText(v));
                            w.I8(b.Length);
                            if (b.Length > 0) { w.I4(b.Length); w.Bytes(b); }
                            w.I4(0); break;
                    }
                }
            }
        }

        // One RPC parameter value: TYPE_INFO then the value, as SqlClient sends them.
        static object ReadValue(R r)
        {
            int t = r.B();
            switch (t)
            {
                case 0x26: case 0x68: case 0x6F: // INTN BITN DATETIMN
                    {
                        r.B(); int n = r.B();
                        if (n == 0) return null;
                        var b = r.Bytes(n);
                        if (t == 0x68) return b[0] != 0;
                        if (t == 0x6F) return Base1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                        return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                    }
                case 0xE7: case 0xA7: // NVARCHAR VARCHAR
                    {
                        int max = r.U2();
                        r.Bytes(5); // collation
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            if (r.I8() == -1) return null;
                            var ms = new MemoryStream();
                            for (int n = r.I4(); n > 0; n = r.I4()) ms.Write(r.Bytes(n), 0, n);
                            data = ms.ToArray();
                        }
                        else
                        {
                            int n = r.U2();
                            if (n == 0xFFFF) return null;
                            data = r.Bytes(n);
                        }
                        return t == 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                    }
                default:
                    // Any other parameter type fails the call with error 40000, whereas SQL Server
                    // also accepts the other TDS parameter types.
                    throw new SqlErr(40000, "Parameter type 0x" + t.ToString("X2") + " is not supported by the stand-in.");
            }
        }
    }

}
