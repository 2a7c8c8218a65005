// Stand-in for System.Data.SqlServerCe (SQL Server Compact), which no registry serves.
// It hands the work on to SQLite through Mono.Data.Sqlite, with only the members the project
// calls. The SQL is kept as the project writes it; where SQLite rejects a SQL Server Compact form
// the statement is translated (IDENTITY(1,1) becomes AUTOINCREMENT), and text columns are declared
// COLLATE NOCASE so that '=' compares text without regard to case, as SQL Server Compact does.
// Mono.Data.Sqlite already reads bit columns back as bool and matches parameter names regardless
// of case.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public ConnectionState State { get { return Inner.State; } }

        public void Open() { Inner.Open(); }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    public class SqlCeParameterCollection
    {
        internal readonly SqliteParameterCollection Inner;

        internal SqlCeParameterCollection(SqliteParameterCollection inner) { Inner = inner; }

        /// <summary>
        /// Returns nothing here, whereas the SQL Server Compact collection's Add returns the
        /// SqlCeParameter it adds.
        /// </summary>
        public void Add(string parameterName, object value)
        {
            Inner.AddWithValue(parameterName, value);
        }
    }

    public class SqlCeCommand : IDisposable
    {
        /// <summary>
        /// Only a bigint PRIMARY KEY IDENTITY(seed, step) column is rewritten, and the seed and
        /// step are dropped, so numbering follows SQLite's AUTOINCREMENT instead of the given seed
        /// and increment as in SQL Server Compact; any other IDENTITY form reaches SQLite
        /// unchanged.
        /// </summary>
        static readonly Regex Identity = new Regex(@"\bbigint(\s+not\s+null)?\s+PRIMARY\s+KEY\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The nvarchar length stays in the declaration but SQLite does not enforce it, so longer
        /// text is stored whole where SQL Server Compact refuses it.
        /// </summary>
        static readonly Regex Text = new Regex(@"\bnvarchar\s*\(\s*\d+\s*\)", RegexOptions.IgnoreCase);
        readonly SqliteCommand inner = new SqliteCommand();

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection(inner.Parameters);
        }

        public string CommandText { get; set; }

        public SqlCeConnection Connection { get; set; }

        public SqlCeParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery() { return Prepared().ExecuteNonQuery(); }

        public object ExecuteScalar() { return Prepared().ExecuteScalar(); }

        public SqlCeDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }

        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Prepared().ExecuteReader(behavior));
        }

        public void Dispose() { inner.Dispose(); }

        SqliteCommand Prepared()
        {
            string sql = Identity.Replace(CommandText, m => "INTEGER" + m.Groups[1].Value + " PRIMARY KEY AUTOINCREMENT");
            inner.CommandText = Text.Replace(sql, m => m.Value + " COLLATE NOCASE");
            // With no Connection set this throws NullReferenceException, where SQL Server Compact
            // throws InvalidOperationException.
            inner.Connection = Connection.Inner;
            return inner;
        }
    }

    public class SqlCeDataReader : DbDataReader
    {
        readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner) { this.inner = inner; }

        public override object this[string name] { get { return inner[name]; } }
        public override object this[int ordinal] { get { return inner[ordinal]; } }
        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override bool Read() { return inner.Read(); }
        public override bool NextResult() { return inner.NextResult(); }
        public override void Close() { inner.Close(); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public override bool GetBoolean(int ordinal) { return inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override DateTime GetDateTime(int ordinal) { return inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return inner.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return inner.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return inner.GetString(ordinal); }
        public override IEnumerator GetEnumerator() { return inner.GetEnumerator(); }
    }
}
