// Stand-in for SQL Server, which can't be had here: an ADO.NET provider and an EF6 provider
// that run the project's T-SQL on MariaDB through MySqlConnector, translating only what
// MariaDB lacks. The MariaDB database is named dbo, so dbo.Table names work as written.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace AuthorityCentral.Stubs
{
    public class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();
        public override DbConnection CreateConnection() => new StandInConnection();
    }

    /// <summary>EF reads the store's manifest (SQL Server 2008) but builds no command trees.</summary>
    public class StandInServices : DbProviderServices
    {
        public static readonly StandInServices Instance = new StandInServices();
        protected override string GetDbProviderManifestToken(DbConnection connection) => "2008";
        protected override DbProviderManifest GetDbProviderManifest(string token) => SqlProviderServices.Instance.GetProviderManifest(token);
        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree) => throw new NotSupportedException("command trees");
    }

    public class StandInConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();
        // EF tracks the state through StateChange, so the inner connection's events are passed on.
        public StandInConnection() { Inner.StateChange += (s, e) => OnStateChange(e); }
        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        protected override DbProviderFactory DbProviderFactory => StandInFactory.Instance;
        public override void ChangeDatabase(string name) => Inner.ChangeDatabase(name);
        public override void Open() => Inner.Open();
        public override void Close() => Inner.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel level) => Inner.BeginTransaction(level);
        protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public class StandInCommand : DbCommand
    {
        readonly MySqlCommand inner = new MySqlCommand();
        StandInConnection connection;
        // Kept as given: EF may set it more than once, so it is translated only into the inner command.
        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        public override bool DesignTimeVisible { get; set; }
        protected override DbConnection DbConnection { get => connection; set { connection = (StandInConnection)value; inner.Connection = connection?.Inner; } }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbTransaction DbTransaction { get => inner.Transaction; set => inner.Transaction = (MySqlTransaction)value; }
        public override void Cancel() => inner.Cancel();
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => Translated().ExecuteNonQuery();
        public override object ExecuteScalar() { using (var r = ExecuteReader()) return r.Read() ? r.GetValue(0) : null; }

        // SQL Server hands COUNT back as int where MariaDB gives bigint, so bigint columns come back as Int32.
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var table = new DataTable();
            using (var reader = Translated().ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var type = reader.GetFieldType(i);
                    table.Columns.Add(reader.GetName(i), type == typeof(long) ? typeof(int) : type);
                }
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table.CreateDataReader();
        }

        MySqlCommand Translated()
        {
            var sql = Regex.Replace(CommandText, @"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "AUTO_INCREMENT", RegexOptions.IgnoreCase);
            // The code writes DateTime.Now.ToString() into datetime2 columns; MariaDB's date types refuse that text.
            sql = Regex.Replace(sql, @"\bdatetime2\s*(\(\s*\d+\s*\))?", "nvarchar(50)", RegexOptions.IgnoreCase);
            // SQL Server skips the IDENTITY column in an INSERT with no column list; MariaDB takes NULL for it.
            inner.CommandText = Regex.Replace(sql, @"\binsert\s+into\s+[\w.]+\s+values\s*\(", "$0NULL,", RegexOptions.IgnoreCase);
            return inner;
        }
    }
}
