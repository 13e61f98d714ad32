/*
 * Checks, before each MVC action runs, whether the signed-in user holds a role allowed on the
 * requested controller and action. It reads the page's roles from dbo.PageAuthority, counts the
 * user's matching rows in dbo.Authority, and redirects to the access-denied page when that count
 * is zero. Both lookups go through QueryAsync.
 */
using SOLDANO.AuthorityCentral.Helpers;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Linq;
using System.Collections.Generic;
namespace SOLDANO.AuthorityCentral
{
    public class AutorityCentral : ActionFilterAttribute
    {
        /// <summary>
        /// Set by Initialization; this same object is the one added to the global filters.
        /// </summary>
        static public AutorityCentral Instance;
       
        public AutorityCentral(string dbconnectname)
        {
          
        }
        /// <summary>
        /// Must run once at startup, before any request, so that the helper's connection name and
        /// tables exist before the filter queries them.
        /// </summary>
        public static void Initialization(string dbconnectname)
        {
            AuthorityDBHelper.Initialization(dbconnectname);
            Instance = new AutorityCentral(dbconnectname);
            GlobalFilters.Filters.Add(Instance);
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
          {
                    var user = filterContext.HttpContext.User.Identity.Name;
                        user = user.Substring (user.IndexOf ("\\") + 1);
                        var rd = filterContext.RouteData.Values.Values;
                        // Takes the first two route values by position, so it relies on controller
                        // and action being the first two entries.
                        var controller = rd.First();
                        var page = rd.ElementAt(1);
                        IEnumerable<dynamic> pages=null;
                    // Runs the query on the thread pool and blocks until it finishes, because this
                    // filter method is synchronous.
                    var task = Task.Run(async () => { pages = await QueryAsync("select RoleFK from dbo.PageAuthority where controllername=@controllername and actionname=@actionname", new Dictionary<string, object> { { "@controllername", Convert.ToString(controller) }, { "@actionname", Convert.ToString(page) } }); });
                        task.Wait();
                        // A page with no PageAuthority rows is unrestricted, and the action runs.
                        if (pages.Count() == 0)
                            return;
                        string rolefk = "";
                        var parameters = new Dictionary<string, object>();
                // Builds one parameter per role. RoleFK values 3 and 5 give @role0=3 and @role1=5,
                // with the list "@role0,@role1" for the IN clause.
                for (int i = 0; i < pages.Count(); i++)
                {
                    parameters.Add($"@role{i}", (object)pages.ElementAt(i).RoleFK);
                    if (i < pages.Count()-1)
                        rolefk += $"@role{i},";
                    else
                        rolefk += $"@role{i}";
                }
                parameters.Add("@user", user);
                    IEnumerable<dynamic> users = null;
                task = Task.Run(async () =>
                 { users =await QueryAsync($"select count(1) UserID from dbo.Authority where rolefk in({rolefk}) and UserID=@user", parameters); });
                        task.Wait();
                        task.Dispose();
            // The count comes back under the alias UserID. Setting Result stops the action from
            // running and redirects instead.
            if((int)users.First().UserID == 0)
            {
                filterContext.Result = new RedirectResult("~/AuthorityBook/AccessDenied");
            }

          }

        /// <summary>
        /// Opens its own context on each call and copies every row into a list, so the results stay
        /// usable after the connection is disposed. Null parameter values are sent as DBNull.
        /// </summary>
        private static async Task<IEnumerable<dynamic>> QueryAsync(string sql, IDictionary<string, object> parameters)
        {
            List<dynamic> list = new List<dynamic>();
            using (DbContext db = new DbContext(AuthorityDBHelper.DataBaseConnectionName))
            using (var cmd = db.Database.Connection.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = parameter.Key;
                    p.Value = parameter.Value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                if (cmd.Connection.State != System.Data.ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
                using (DbDataReader dataReader = await cmd.ExecuteReaderAsync())
                {
                    while (dataReader.Read())
                    {
                        dynamic row = new System.Dynamic.ExpandoObject();
                        // Column names become keys of the ExpandoObject, so a repeated column name
                        // would make Add throw.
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
