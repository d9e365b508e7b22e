/*
 * Stand-in for System.Data.OleDb (the Access engine behind Energy.mdb). Mono's OleDb throws
 * NotImplementedException in its constructor and again in its finalizer, which ends the process,
 * so these types are compiled into the program and win over System.Data's (warning CS0436). They
 * hand on to SQLite through Mono.Data.Sqlite and take the Access SQL the program writes as it
 * stands: "delete * from", #date# literals (read in the current culture, stored as
 * yyyy-MM-dd HH:mm:ss so that BETWEEN and ORDER BY compare right), [bracketed] and Chinese names.
 * Parameters are positional (?) as in OleDb. A Data Source joined with "\" is read with "/" off
 * Windows, and a database file that does not exist is created from Energy.sql in its folder.
 * Only the members the program calls.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public ConnectionState State
        {
            get { return Sqlite == null ? ConnectionState.Closed : Sqlite.State; }
        }

        public void Open()
        {
            string file = "";
            foreach (string part in ConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    file = part.Substring(eq + 1).Trim();
            }
            if (Path.DirectorySeparatorChar != '\\') file = file.Replace('\\', '/');
            string schema = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "Energy.sql");
            bool create = !File.Exists(file);
            Sqlite = new SqliteConnection("Data Source=" + file + ";Version=3");
            Sqlite.Open();
            if (create && File.Exists(schema))
            {
                using (SqliteCommand cmd = new SqliteCommand(File.ReadAllText(schema, Encoding.UTF8), Sqlite))
                    cmd.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            if (Sqlite != null) Sqlite.Close();
            Sqlite = null;
        }
    }

    public class OleDbCommand
    {
        readonly string text;
        readonly OleDbConnection connection;
        readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            text = cmdText;
            this.connection = connection;
        }

        public OleDbParameterCollection Parameters
        {
            get { return parameters; }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand cmd = ToSqlite())
                return cmd.ExecuteNonQuery();
        }

        internal SqliteCommand ToSqlite()
        {
            SqliteCommand cmd = new SqliteCommand(ToSqliteText(text), connection.Sqlite);
            foreach (object value in parameters.Values)
                cmd.Parameters.Add(new SqliteParameter { Value = value ?? DBNull.Value });
            return cmd;
        }

        /// <summary>
        /// Access SQL to SQLite: "delete * from" loses its "*", and each #date# outside a quoted
        /// string becomes 'yyyy-MM-dd HH:mm:ss'.
        /// </summary>
        static string ToSqliteText(string sql)
        {
            sql = Regex.Replace(sql, @"^\s*delete\s+\*\s+from\b", "delete from", RegexOptions.IgnoreCase);
            StringBuilder sb = new StringBuilder();
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '#')
                {
                    int end = sql.IndexOf('#', i + 1);
                    DateTime t = DateTime.Parse(sql.Substring(i + 1, end - i - 1), CultureInfo.CurrentCulture);
                    sb.Append("'" + t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'");
                    i = end;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public class OleDbParameterCollection
    {
        internal readonly System.Collections.Generic.List<object> Values = new System.Collections.Generic.List<object>();

        /// <summary>Adds a value; as in OleDb the name is ignored and values bind to ? in order.</summary>
        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(value);
        }
    }

    public class OleDbDataAdapter
    {
        readonly OleDbCommand select;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            select = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand cmd = select.ToSqlite())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
                return adapter.Fill(dataTable);
        }
    }
}
