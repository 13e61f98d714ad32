/*
 * Keeps the authority database's connection name, makes sure its Role, Authority and PageAuthority
 * tables exist, and runs raw SQL against it. Initialization stores the name, then checks and
 * creates each table in turn. Every other method opens a fresh DbContext from that stored name and
 * disposes it when done. The query methods return rows as dynamic objects with one property per
 * column.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace SOLDANO.AuthorityCentral.Helpers
{
    public class AuthorityDBHelper
    {
        /// <summary>
        /// Empty until Initialization sets it, so every helper here and the filter's queries depend
        /// on Initialization having run first.
        /// </summary>
        public static string DataBaseConnectionName = "";
        public static void Initialization(string dbname)
        {
            DataBaseConnectionName = dbname;
            // Each table is checked on its own, so one that an earlier start failed to create is
            // created now. Role must be created first because the foreign keys added for
            // Authority and PageAuthority reference dbo.Role(RolePK).
            if (!CheckHasTable("Role"))
                CreateTable("Role", 1);
            
            if (!CheckHasTable("Authority"))
                CreateTable("Authority", 2);
           
            if (!CheckHasTable("PageAuthority"))
                CreateTable("PageAuthority", 3);

        }

        private static bool CheckHasTable(string tableName)
        {
            DbContext db = new DbContext(DataBaseConnectionName);
            try
            {
                // Finds the table through information_schema, so a database without it gives 0
                // rather than an error.
                string sql = "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = 'dbo' AND table_name = @p0;";
                
                // tableName is bound as @p0 rather than pasted into the SQL text. The count is 1
                // when the dbo table exists and 0 otherwise.
                return db.Database.SqlQuery<int>(sql, tableName).First() > 0;
            }
            catch (System.Exception )
            {
                throw;
            }
            finally
            {
                db.Dispose();
            }


        }
        /// <summary>
        /// type picks the schema: 1 for Role, 2 for Authority with RoleFK and UserID, and 3 for
        /// PageAuthority with RoleFK, ControllerName and ActionName. The key column is tableName
        /// plus "PK", so "Role" yields RolePK, the column the later foreign keys point to. Returns
        /// true whenever no exception is thrown.
        /// </summary>
        private static bool CreateTable(string tableName,int type)
        {
            DbContext db = new DbContext(DataBaseConnectionName);
            try
            {
                string sql = "";
                if (type == 1)
                    sql = $"create table dbo.{tableName} ({tableName}PK int IDENTITY(1,1) primary key,RoleName nvarchar(100),Description nvarchar(1000), UPDATED datetime2(3) )";
                if (type == 2)
                    sql = $"create table dbo.{tableName} ({tableName}PK int IDENTITY(1,1) primary key,RoleFK int not null,UserID nvarchar(100) not null, UPDATED datetime2(3) )";
                if (type == 3)
                    sql = $"create table dbo.{tableName} ({tableName}PK int IDENTITY(1,1) primary key,RoleFK int not null,ControllerName nvarchar(100),ActionName nvarchar(100), UPDATED datetime2(3) )";

                // Creates the table in one command. The foreign key is added in a second command,
                // only for types 2 and 3.
                db.Database.ExecuteSqlCommand(sql);
                if (type == 2)
                {
                    sql = "ALTER TABLE dbo.Authority "
                        +"ADD CONSTRAINT Authority_Role "
                        +"FOREIGN KEY(RoleFK) REFERENCES dbo.Role(RolePK); ";
                    db.Database.ExecuteSqlCommand(sql);
                }else if (type == 3)
                {
                    sql = "ALTER TABLE dbo.PageAuthority "
                        + "ADD CONSTRAINT PageAuthority_Role "
                        + "FOREIGN KEY(RoleFK) REFERENCES dbo.Role(RolePK); ";
                    db.Database.ExecuteSqlCommand(sql);
                }
               
                
                return true;
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                db.Dispose();
            }
        }
        /// <summary>
        /// Runs caller-supplied SQL as a command with no parameters and returns the count that
        /// ExecuteSqlCommand reports.
        /// </summary>
        public static int SQLExcute(string sql)
        {
            DbContext db = new DbContext(DataBaseConnectionName);
            try
            {
                return db.Database.ExecuteSqlCommand(sql);
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                db.Dispose();
            }
        }
        public static async Task<IEnumerable<dynamic>> SQLQueryAsync(string sql)
        {
            DbContext db = new DbContext(DataBaseConnectionName);
            try
            {
                // The call is awaited inside the try, so the finally disposes the context only
                // after all rows are read. Returning the task unawaited would dispose the context
                // while the query is still running.
                return await DynamicListFromSql(db, sql);
            }
            catch (System.Exception e)
            {
                throw e;
            }
            finally
            {
                db.Dispose();
            }
        }
        /// <summary>
        /// Uses the given context's connection, opening it if it is closed. The caller owns the
        /// context and disposes it.
        /// </summary>
        private static async Task<IEnumerable<dynamic>> DynamicListFromSql(DbContext db, string Sql)
        {
            List<dynamic> list = new List<dynamic>();
            using (var cmd = db.Database.Connection.CreateCommand())
            {
                cmd.CommandText = Sql;
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }

                using (DbDataReader dataReader = await cmd.ExecuteReaderAsync())
                {
                    while (dataReader.Read())
                    {
                        dynamic row = new System.Dynamic.ExpandoObject();
                        // Each row becomes an ExpandoObject keyed by column name, so the query's
                        // column names must be distinct or Add throws.
                        for (var i = 0; i < dataReader.FieldCount; i++)
                        {
                            ((IDictionary<string, object>)row).Add(dataReader.GetName(i), dataReader[i]);
                        }
                        list.Add(row);
                    }
                }
            }

            return list;
        }
    }
}
