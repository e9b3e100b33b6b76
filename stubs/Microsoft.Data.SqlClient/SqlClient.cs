// Stand-in for Microsoft.Data.SqlClient (see README): the members that Nexus and ElveNo call, handing on to
// Npgsql and the PostgreSQL server that stubs/sqlserver starts in place of SQL Server. It turns the few T-SQL
// forms that the programs send into PostgreSQL's and nothing more.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Unlike SqlClient's builder, these properties can only be set, and each just stores its value
    /// under the keyword shown, with no typed getter.
    /// </summary>
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string ApplicationName { set => this["Application Name"] = value; }
        public int ConnectTimeout { set => this["Connect Timeout"] = value; }
        public string DataSource { set => this["Data Source"] = value; }
        public string InitialCatalog { set => this["Initial Catalog"] = value; }
        public bool IntegratedSecurity { set => this["Integrated Security"] = value; }
        public bool MultipleActiveResultSets { set => this["Multiple Active Result Sets"] = value; }
        public bool PersistSecurityInfo { set => this["Persist Security Info"] = value; }
        public bool Pooling { set => this["Pooling"] = value; }
        public string UserID { set => this["User ID"] = value; }
        public string Password { set => this["Password"] = value; }
        public bool TrustServerCertificate { set => this["Trust Server Certificate"] = value; }
        public int ConnectRetryCount { set => this["Connect Retry Count"] = value; }
    }

    /// <summary>
    /// Not a DbConnection, as SqlClient's is: it offers only Open, CreateCommand and Dispose.
    /// </summary>
    public sealed class SqlConnection : IDisposable
    {
        /// <summary>The port of SQL Server's default instance, on which stubs/sqlserver starts PostgreSQL.</summary>
        private const int PortImplicit = 1433;

        private readonly NpgsqlConnection _connection;

        public SqlConnection(string connectionString)
        {
            // Data Source, Initial Catalog, User ID, Password, Connect Timeout and Application
            // Name must all be in the string, because DbConnectionStringBuilder's indexer throws
            // on a missing keyword, whereas SqlClient falls back to defaults for them.
            var cs = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // "host\instance,port": the instance names no port here, "." "(local)" and this machine's name mean localhost
            var parti = ((string)cs["Data Source"]).Split(',');
            var host = parti[0].Split('\\')[0].Trim();
            if (host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                host = "localhost";
            }

            // The instance name is dropped and the port is 1433 unless one follows a comma.
            // Pooling is always off here, where SqlClient pools by default. Integrated Security,
            // Multiple Active Result Sets, Trust Server Certificate and the other keys are
            // ignored.
            _connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = parti.Length > 1 ? int.Parse(parti[1]) : PortImplicit,
                Database = (string)cs["Initial Catalog"],
                Username = (string)cs["User ID"],
                Password = (string)cs["Password"],
                Timeout = Convert.ToInt32(cs["Connect Timeout"]),
                ApplicationName = (string)cs["Application Name"],
                Pooling = false
            }.ConnectionString);
        }

        public void Open() => _connection.Open();

        public SqlCommand CreateCommand() => new(_connection.CreateCommand());

        public void Dispose() => _connection.Dispose();
    }

    public sealed class SqlCommand : IDisposable
    {
        private readonly NpgsqlCommand _command;

        internal SqlCommand(NpgsqlCommand command)
        {
            _command = command;
            Parameters = new SqlParameterCollection(command.Parameters);
        }

        public int CommandTimeout { set => _command.CommandTimeout = value; }
        /// <summary>
        /// Stored but never passed on, so StoredProcedure changes nothing here, unlike SqlClient.
        /// </summary>
        public CommandType CommandType { get; set; }
        /// <summary>
        /// Rewritten by PostgreSql before it reaches Npgsql, with no getter, whereas SqlClient
        /// sends the text unchanged and lets it be read back.
        /// </summary>
        public string CommandText { set => _command.CommandText = PostgreSql(value); }
        public SqlParameterCollection Parameters { get; }

        public int ExecuteNonQuery() => _command.ExecuteNonQuery();

        public object ExecuteScalar() => _command.ExecuteScalar();

        public SqlDataReader ExecuteReader() => new(_command.ExecuteReader());

        public void Dispose() => _command.Dispose();

        /// <summary>TOP n, [name], exec P a, b (or P alone) and nvarchar(max) in PostgreSQL's words.</summary>
        private static string PostgreSql(string sql)
        {
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            sql = Regex.Replace(sql, @"nvarchar\s*\(\s*max\s*\)", "text", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"^\s*(?:exec(?:ute)?\s+([\w.]+)\s*(.*?)|([\w.]+))\s*$", "select * from $1$3($2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Each TOP n, the last first, becomes a LIMIT n at the end of its own (sub)query
            Match top;
            while ((top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft)).Success)
            {
                int sfarsit = top.Index + top.Length, nivel = 0;
                for (; sfarsit < sql.Length; sfarsit++)
                {
                    if (sql[sfarsit] == '(') nivel++;
                    else if (sql[sfarsit] == ')' && nivel-- == 0) break;
                }
                sql = sql.Insert(sfarsit, " LIMIT " + top.Groups[1].Value).Remove(top.Index, top.Length).Insert(top.Index, "select ");
            }
            return sql;
        }
    }

    public sealed class SqlParameter
    {
        internal readonly NpgsqlParameter Parametru;

        public SqlParameter(string parameterName, object value) => Parametru = new NpgsqlParameter(parameterName, value);
    }

    public sealed class SqlParameterCollection
    {
        private readonly NpgsqlParameterCollection _parameters;

        internal SqlParameterCollection(NpgsqlParameterCollection parameters) => _parameters = parameters;

        public SqlParameter Add(SqlParameter value)
        {
            _parameters.Add(value.Parametru);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value) => Add(new SqlParameter(parameterName, value));
    }

    /// <summary>The rows of a command, read through Npgsql's reader.</summary>
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly NpgsqlDataReader _reader;

        internal SqlDataReader(NpgsqlDataReader reader) => _reader = reader;

        public override int Depth => _reader.Depth;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override object this[int ordinal] => _reader[ordinal];
        public override object this[string name] => _reader[name];
        public override bool GetBoolean(int ordinal) => _reader.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _reader.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _reader.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => _reader.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _reader.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _reader.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => _reader.GetEnumerator();
        public override Type GetFieldType(int ordinal) => _reader.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => _reader.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _reader.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _reader.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => _reader.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => _reader.GetInt64(ordinal);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetString(int ordinal) => _reader.GetString(ordinal);
        public override object GetValue(int ordinal) => _reader.GetValue(ordinal);
        public override int GetValues(object[] values) => _reader.GetValues(values);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);
        public override bool NextResult() => _reader.NextResult();
        public override bool Read() => _reader.Read();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
