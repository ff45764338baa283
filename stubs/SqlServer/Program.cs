// Stand-in for SQL Server, which this machine lacks: a small TDS server on 127.0.0.1 that holds
// one database in memory, seeded from a file of statements (one a line), and runs only the
// statements that DBHelper and the index upgrade send. Sign-in is not rebuilt: any login is
// accepted. sp_spaceused counts 8 KB of data for each row held and 1 KB of index for each column
// of an index per row of its table; reserved is their sum and unused is 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    class Index
    {
        public string Name, Table;
        public List<string> Keys, Includes;
    }

    class Result
    {
        public string[] Columns;
        public List<object[]> Rows = new List<object[]>();

        public Result(params string[] columns)
        {
            Columns = columns;
        }
    }

    static class Program
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Dictionary<string, List<Dictionary<string, object>>> Tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Index> Indexes = new List<Index>();

        /// <summary>
        /// Arguments: the port (1433) and the seed file (seed.sql beside the program).
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            foreach (string line in File.ReadAllLines(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.sql")))
            {
                if (line.Trim().Length > 0 && !line.StartsWith("--"))
                    Execute(line);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        byte type;
                        byte[] message = Read(reader, out type);
                        var w = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                        {
                            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            string name = "SqlServer stand-in";
                            w.Write((byte)0xAD);
                            w.Write((ushort)(10 + name.Length * 2));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                            BVarChar(w, name);
                            w.Write(new byte[] { 15, 0, 0, 0 });
                            Done(w, 0xFD, 0, 0);
                        }
                        else
                        {
                            Reply(w, message, type == 0x03);
                        }
                        Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        static byte[] Read(BinaryReader reader, out byte type)
        {
            var message = new MemoryStream();
            byte status;
            do
            {
                type = reader.ReadByte();
                status = reader.ReadByte();
                int length = reader.ReadByte() << 8 | reader.ReadByte();
                reader.ReadBytes(4);
                byte[] data = reader.ReadBytes(length - 8);
                message.Write(data, 0, data.Length);
            } while ((status & 1) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            int sent = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4088, data.Length - sent);
                byte status = (byte)(sent + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(data, sent, n);
                sent += n;
            } while (sent < data.Length);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter w, byte token, int status, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        /// <summary>
        /// Answers a SQL batch or an RPC call: its result sets, or an ERROR token that makes the
        /// client throw SqlException.
        /// </summary>
        static void Reply(BinaryWriter w, byte[] message, bool rpc)
        {
            int start = BitConverter.ToInt32(message, 0);
            string text = rpc ? Encoding.Unicode.GetString(message, start + 2, BitConverter.ToUInt16(message, start) * 2)
                : Encoding.Unicode.GetString(message, start, message.Length - start);
            List<Result> results;
            try
            {
                lock (Indexes)
                {
                    results = rpc ? Procedure(text) : Execute(text);
                }
            }
            catch (Exception e)
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * e.Message.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write(new byte[] { 0, 0 });
                w.Write(1);
                Done(w, 0xFD, 2, 0);
                return;
            }
            for (int i = 0; i < results.Count; i++)
            {
                WriteResult(w, results[i]);
                Done(w, 0xFD, rpc || i < results.Count - 1 ? 0x11 : 0x10, results[i].Rows.Count);
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
            else if (results.Count == 0)
            {
                Done(w, 0xFD, 0, 0);
            }
        }

        /// <summary>
        /// A column is BIGINT when all its values are numbers, else NVARCHAR.
        /// </summary>
        static void WriteResult(BinaryWriter w, Result result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Length);
            var bigint = new bool[result.Columns.Length];
            for (int i = 0; i < bigint.Length; i++)
            {
                bigint[i] = result.Rows.All(row => row[i] is long);
                w.Write(0);
                w.Write((ushort)1);
                w.Write(bigint[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                BVarChar(w, result.Columns[i]);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (bigint[i])
                    {
                        w.Write((byte)8);
                        w.Write((long)row[i]);
                    }
                    else if (row[i] == null)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(row[i].ToString());
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
        }

        static List<Dictionary<string, object>> Table(string name)
        {
            if (!Tables.ContainsKey(name))
                Tables[name] = new List<Dictionary<string, object>>();
            return Tables[name];
        }

        static Index Find(string name, string table)
        {
            return Indexes.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && i.Table.Equals(table, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Column names of a list such as "a, b DESC".
        /// </summary>
        static List<string> Columns(string list)
        {
            return list.Split(',').Select(c => c.Trim().Split(' ')[0]).Where(c => c.Length > 0).ToList();
        }

        static string Kilobytes(long size)
        {
            return String.Format("{0} KB", size);
        }

        static List<Result> Procedure(string name)
        {
            if (!name.Equals("sp_spaceused", StringComparison.OrdinalIgnoreCase))
                throw new Exception(String.Format("Could not find stored procedure '{0}'.", name));
            long data = 8 * Tables.Values.Sum(t => t.Count);
            long index = Indexes.Sum(i => (long)(i.Keys.Count + i.Includes.Count) * Table(i.Table).Count);
            return new List<Result> {
                new Result("database_size") { Rows = { new object[] { Kilobytes(data + index) } } },
                new Result("reserved", "data", "index_size", "unused") { Rows = { new object[] { Kilobytes(data + index), Kilobytes(data), Kilobytes(index), Kilobytes(0) } } } };
        }

        static List<Result> Execute(string sql)
        {
            sql = sql.Replace("[", "").Replace("]", "").Trim().TrimEnd(';');
            var result = new Result();
            Match m;
            if ((m = Regex.Match(sql, @"^INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)$", Options)).Success)
            {
                List<string> names = Columns(m.Groups[2].Value);
                MatchCollection values = Regex.Matches(m.Groups[3].Value, @"'((?:[^']|'')*)'|[^,\s]+");
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < names.Count; i++)
                {
                    row[names[i]] = values[i].Groups[1].Success ? (object)values[i].Groups[1].Value.Replace("''", "'") : long.Parse(values[i].Value);
                }
                Table(m.Groups[1].Value).Add(row);
                return new List<Result>();
            }
            if ((m = Regex.Match(sql, @"^CREATE\s+(NONCLUSTERED\s+)?INDEX\s+(\w+)\s+ON\s+(dbo\.)?(\w+)\s*\(([^)]*)\)(\s*INCLUDE\s*\(([^)]*)\))?(\s*WITH\s*\(.*\))?$", Options)).Success)
            {
                if (Find(m.Groups[2].Value, m.Groups[4].Value) != null)
                    throw new Exception(String.Format("The index '{0}' already exists on table '{1}'.", m.Groups[2].Value, m.Groups[4].Value));
                Indexes.Add(new Index { Name = m.Groups[2].Value, Table = m.Groups[4].Value, Keys = Columns(m.Groups[5].Value), Includes = Columns(m.Groups[7].Value) });
                return new List<Result>();
            }
            if ((m = Regex.Match(sql, @"^DROP\s+INDEX\s+(\w+)\s+ON\s+(dbo\.)?(\w+)$", Options)).Success)
            {
                Index index = Find(m.Groups[1].Value, m.Groups[3].Value);
                if (index == null)
                    throw new Exception(String.Format("Cannot drop the index '{0}', because it does not exist.", m.Groups[1].Value));
                Indexes.Remove(index);
                return new List<Result>();
            }
            if ((m = Regex.Match(sql, @"^SELECT(.*?)\bFROM\b.*sys\.indexes.*t\.name\s*=\s*'(\w+)'", Options)).Success)
            {
                // The columns as the query names them, each computed from its source (t.name, ...).
                var sources = Regex.Matches(m.Groups[1].Value, @"(\w+)\s*=\s*(\w+\.\w+)").Cast<Match>().ToList();
                result.Columns = sources.Select(s => s.Groups[1].Value).ToArray();
                long indexId = 1;
                foreach (Index index in Indexes.Where(i => i.Table.Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
                {
                    List<string> columns = index.Keys.Concat(index.Includes).ToList();
                    indexId++;
                    for (int c = 0; c < columns.Count; c++)
                    {
                        var values = new Dictionary<string, object> { { "t.name", index.Table }, { "ind.name", index.Name }, { "ind.index_id", indexId },
                            { "ic.index_column_id", (long)c + 1 }, { "col.name", columns[c] }, { "ind.type", 2L }, { "ic.key_ordinal", c < index.Keys.Count ? (long)c + 1 : 0L } };
                        result.Rows.Add(sources.Select(s => values.ContainsKey(s.Groups[2].Value) ? values[s.Groups[2].Value] : null).ToArray());
                    }
                }
            }
            else if (sql.Contains("SERVERPROPERTY"))
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) {
                    { "MachineName", Environment.MachineName }, { "ServerName", Environment.MachineName }, { "Edition", "Stand-in Edition" },
                    { "ProductVersion", typeof(Program).Assembly.GetName().Version.ToString() }, { "ProductLevel", "stand-in" } };
                var asked = Regex.Matches(sql, @"SERVERPROPERTY\('(\w+)'\)\s+AS\s+(\w+)", Options).Cast<Match>().ToList();
                result.Columns = asked.Select(a => a.Groups[2].Value).ToArray();
                result.Rows.Add(asked.Select(a => properties.ContainsKey(a.Groups[1].Value) ? properties[a.Groups[1].Value] : null).ToArray());
            }
            else if (sql.Contains("'Total Server Memory (KB)'"))
            {
                result = new Result("cntr_value") { Rows = { new object[] { Process.GetCurrentProcess().WorkingSet64 / 1024 } } };
            }
            else if ((m = Regex.Match(sql, @"dm_db_partition_stats.*OBJECT_ID\('(\w+)'\)", Options)).Success)
            {
                long count = Table(m.Groups[1].Value).Count;
                result = new Result("") { Rows = { new object[] { count > 0 ? (object)count : null } } };
            }
            else if ((m = Regex.Match(sql, @"^SELECT\s+(\w+)\s+FROM\s+(\w+)\s+WHERE\s+(.*)$", Options)).Success)
            {
                string column = m.Groups[1].Value;
                var conditions = Regex.Matches(m.Groups[3].Value, @"(\w+)\s*=\s*'((?:[^']|'')*)'").Cast<Match>();
                result = new Result(column);
                foreach (var row in Table(m.Groups[2].Value).Where(r => conditions.All(c => r.ContainsKey(c.Groups[1].Value)
                    && String.Equals(r[c.Groups[1].Value].ToString(), c.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase))))
                {
                    result.Rows.Add(new[] { row.ContainsKey(column) ? row[column] : null });
                }
            }
            else
            {
                throw new Exception(String.Format("The stand-in cannot run this statement: {0}", sql));
            }
            return new List<Result> { result };
        }
    }
}
