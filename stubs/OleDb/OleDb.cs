// Stand-in for System.Data.OleDb with the Jet 4.0 provider, which exist on Windows only (Mono's
// OleDb throws NotImplementedException). It serves the members Program and LegacyDBParser call and
// hands the reading on to mdbtools: "select * from T" runs "mdb-export <Data Source> T" and the
// reader serves that CSV. Compiled into the importer only when not building on Windows.
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider
        {
            get { return TryGetValue("Provider", out var value) ? (string)value : ""; }
            set { this["Provider"] = value; }
        }

        public string DataSource
        {
            get { return TryGetValue("Data Source", out var value) ? (string)value : ""; }
            set { this["Data Source"] = value; }
        }
    }

    public class OleDbConnection : IDisposable
    {
        public string ConnectionString { get; set; }

        internal string DataSource { get; private set; }

        public void Open()
        {
            DataSource = new OleDbConnectionStringBuilder { ConnectionString = ConnectionString }.DataSource;
        }

        public void Dispose()
        {
        }
    }

    public class OleDbCommand
    {
        private static readonly Regex SelectAll = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        /// <summary>
        /// Only "select * from T" is understood; a table the file lacks, or any other failure of
        /// mdb-export, throws with what mdb-export said.
        /// </summary>
        public OleDbDataReader ExecuteReader()
        {
            var match = SelectAll.Match(commandText);
            if (!match.Success)
            {
                throw new NotSupportedException("Only \"select * from <table>\" is supported: " + commandText);
            }
            var start = new ProcessStartInfo("mdb-export", Quote(connection.DataSource) + " " + Quote(match.Groups[1].Value))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(start))
            {
                var csv = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("mdb-export failed: " + error.Trim());
                }
                return new OleDbDataReader(ParseCsv(csv));
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// mdb-export's CSV: quoted fields may hold commas, doubled quotes and line breaks, and
        /// every row ends with a line break. An empty unquoted field is NULL.
        /// </summary>
        private static List<List<object>> ParseCsv(string csv)
        {
            var rows = new List<List<object>>();
            var row = new List<object>();
            var field = new StringBuilder();
            var quoted = false;
            var inQuotes = false;
            for (var i = 0; i < csv.Length; i++)
            {
                var c = csv[i];
                if (inQuotes)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append(c);
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else if (c == '"')
                {
                    inQuotes = quoted = true;
                }
                else if (c == ',' || c == '\n')
                {
                    row.Add(quoted || field.Length > 0 ? (object)field.ToString() : DBNull.Value);
                    field.Clear();
                    quoted = false;
                    if (c == '\n')
                    {
                        rows.Add(row);
                        row = new List<object>();
                    }
                }
                else if (c != '\r')
                {
                    field.Append(c);
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Serves the rows of one table; the first CSV row holds the column names.
    /// </summary>
    public class OleDbDataReader : IDisposable
    {
        private readonly List<List<object>> rows;
        private int current;

        internal OleDbDataReader(List<List<object>> rows)
        {
            this.rows = rows;
        }

        public bool HasRows
        {
            get { return rows.Count > 1; }
        }

        public int FieldCount
        {
            get { return rows.Count > 0 ? rows[0].Count : 0; }
        }

        public object this[int ordinal]
        {
            get { return rows[current][ordinal]; }
        }

        public string GetName(int ordinal)
        {
            return (string)rows[0][ordinal];
        }

        public bool Read()
        {
            return ++current < rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
