/*
 * Manages role-based access records in three tables: roles, user-to-role assignments and per-role
 * page grants. GET actions load rows for views, and POST actions insert or delete rows, then
 * redirect back with a result message in the query string. Listing actions look up each row's role
 * name with one query per row and put a role dropdown in ViewBag. GetPages reflects over every
 * loaded assembly to list controller actions, marking their HTTP verb attributes and whether each
 * one renders a page.
 */
using SOLDANO.AuthorityCentral.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace SOLDANO.AuthorityCentral.Controllers
{
    public class AuthorityBookController : Controller
    {
        // GET: AuthorityBook
        public ActionResult Index()
        {
            return View();
        }


        /// <summary>
        /// msg carries the result text that the POST and delete actions below pass back through
        /// their redirects.
        /// </summary>
        public async Task<ActionResult> CreateAuthority(string msg)
        {
            ViewBag.Msg = msg;
            var roles = await AuthorityDBHelper.SQLQueryAsync("select * from dbo.Role");
            return View(roles);

        }

        [HttpPost]
        public ActionResult CreateAuthority(string name,string dec)
        {
            // The context is used only to run raw SQL through its Database property, and the
            // finally block disposes it on every path, including the early redirect.
            System.Data.Entity.DbContext dc = new System.Data.Entity.DbContext(AuthorityDBHelper.DataBaseConnectionName);
            try
            {
                // count(1) always returns one row, so First cannot meet an empty sequence, and any
                // count above zero means the role name is already taken.
                var num = dc.Database.SqlQuery<int>("select count(1) from dbo.Role where RoleName=@p0", name).First();
                if (num > 0)
                {
                    return RedirectToAction("CreateAuthority", new { msg = "Exist Role name: " + name });
                }
                // Three positional values fill dbo.Role in column order: name, description, then
                // the current time as text in the server's culture format. The result is the
                // number of rows affected, so 1 reports success.
                int result = dc.Database.ExecuteSqlCommand("insert into dbo.Role values(@p0,@p1,@p2)", name, dec, DateTime.Now.ToString());
                return RedirectToAction("CreateAuthority", new { msg = result > 0 ? "Create Authority Success!" : "Create Authority Failed" });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dc.Dispose();
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteRole(int pk)
        {
            try
            {
                // pk is an int, so the formatted statement contains only its digits. An affected
                // count of 0 means no role had that key.
                int result = AuthorityDBHelper.SQLExcute(string.Format("delete from dbo.Role where rolepk={0}", pk));
                return RedirectToAction("CreateAuthority", new { msg = result > 0 ? "Delete Authority Success!" : "Delete Authority Failed" });
            }
            catch (Exception e)
            {
                // Any exception here is reported as the role still being used by a user
                // assignment, with the exception text appended.
                return RedirectToAction("CreateAuthority", new { msg = "Failed: this role has been use by user,please delete user authority at first!" +e.Message});
            }
        }

        public async Task<ActionResult> AssignAuthority(string msg)
        {
            ViewBag.Msg = msg;
            var Users = await AuthorityDBHelper.SQLQueryAsync("select * from dbo.Authority");
            // Each assignment row needs its own role-name query, and RoleName is written onto the
            // row before the view gets it. First throws if RoleFK matches no role.
            foreach (var item in Users)
            {
                var role = await AuthorityDBHelper.SQLQueryAsync(string.Format("select RoleName from dbo.Role where rolepk={0}", (int)item.RoleFK));
                item.RoleName =role.First().RoleName;
            }
            var roles = await AuthorityDBHelper.SQLQueryAsync("select * from dbo.Role");
            // SelectList reads the id property as each option's value and name as its text.
            var rolelist = new List<object>();
            foreach (var item in roles)
            {
                rolelist.Add(new { id = item.RolePK, name = item.RoleName });
            }
            ViewBag.Roles = new SelectList(rolelist, "id", "name");
            return View(Users);

        }

        [HttpPost]
        public ActionResult AssignAuthority(int rolefk, string userid)
        {
            System.Data.Entity.DbContext dc = new System.Data.Entity.DbContext(AuthorityDBHelper.DataBaseConnectionName);
            try
            {
                // A user ID that already has any assignment row is refused, whatever role was
                // chosen, so each user holds at most one assignment.
                var num = dc.Database.SqlQuery<int>("select count(1) from dbo.Authority where UserID=@p0", userid).First();
                if (num > 0)
                {
                    return RedirectToAction("AssignAuthority", new { msg = "Exist Authority name: " + userid });
                }
                // The values go in column order: role key, user ID, then the current time as text.
                int result = dc.Database.ExecuteSqlCommand("insert into dbo.Authority values(@p0,@p1,@p2)", rolefk, userid, DateTime.Now.ToString());
                return RedirectToAction("AssignAuthority", new { msg = result > 0 ? "Create User Authority Success!" : "Create User Authority Failed" });
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                dc.Dispose();
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteAuthority(int pk)
        {
            int result = AuthorityDBHelper.SQLExcute(string.Format("delete from dbo.Authority where Authoritypk={0}", pk));
            return RedirectToAction("AssignAuthority", new { msg = result > 0 ? "Delete User Authority Success!" : "Delete User Authority Failed" });
        }

        public async Task<ActionResult> PageAuthority(string msg)
        {
            ViewBag.Msg = msg;
            var Pages = await AuthorityDBHelper.SQLQueryAsync("select * from dbo.PageAuthority");
            foreach (var item in Pages)
            {
                var role = await AuthorityDBHelper.SQLQueryAsync(string.Format("select RoleName from dbo.Role where rolepk={0}", (int)item.RoleFK));
                item.RoleName = role.First().RoleName;
            }
            var roles = await AuthorityDBHelper.SQLQueryAsync("select * from dbo.Role");
            var rolelist = new List<object>();
            foreach (var item in roles)
            {
                rolelist.Add(new { id = item.RolePK, name = item.RoleName });
            }
            ViewBag.Roles = new SelectList(rolelist, "id", "name");
            return View(Pages);

        }
        [HttpPost]
        public JsonResult AddPageAccess(int rolefk, string controller,string[] pages)
        {
            try
            {
                string sql = "";
                // Single quotes are doubled so that a quote inside a value stays within the SQL
                // string literal. A null controller becomes empty.
                string safeController = (controller ?? "").Replace("'", "''");
                foreach (string item in pages ?? new string[0])
                {
                    // The inserts are joined into one batch separated by semicolons. For pages
                    // ["Index","Edit"] the batch holds two insert statements sent in a single
                    // call. rolefk is quoted as well, so the database converts it.
                    sql +=string.Format( "insert into dbo.PageAuthority values('{0}','{1}','{2}','{3}');",rolefk,safeController,(item ?? "").Replace("'", "''"), System.DateTime.Now.ToString());
                }
                // With no pages the batch is empty and nothing runs, so result stays 0 and the
                // reply is "Create Failed".
                int result = sql == "" ? 0 : AuthorityDBHelper.SQLExcute(sql);
                return Json(new {msg=result > 0 ? "Create Success" : "Create Failed"},JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeletePageAuthority(int pk)
        {
            int result = AuthorityDBHelper.SQLExcute(string.Format("delete from dbo.PageAuthority where PageAuthoritypk={0}", pk));
            return RedirectToAction("PageAuthority", new { msg = result > 0 ? "Delete Page Access Success!" : "Delete Page Access Failed" });
        }

        public ActionResult AccessDenied()
        {
            return View();
        }
        
        public JsonResult GetPages()
        {
            //获取所有控制器
            List<Type> controllers = GetControllers();
            //分析控制器，输出结果
            List<ControllerAndActions> Cand = new List<ControllerAndActions>();
            // Each public action of every non-abstract controller becomes one entry. An overloaded
            // GET and POST pair, such as CreateAuthority, yields two entries with the same action
            // name.
            foreach (Type t in controllers)
            {

                // Virtual methods are dropped, which removes overrides and Controller's virtual
                // members. IsSpecialName removes property accessors. The DeclaringType test drops
                // methods declared on Controller or any of its base types, because those types are
                // assignable from Controller.
                List<MethodInfo> methods = t.GetMethods().Where(a => a.IsPublic && !a.IsAbstract && !a.IsConstructor && !a.IsVirtual && !a.IsSpecialName && !a.IsSecuritySafeCritical && !a.DeclaringType.IsAssignableFrom(typeof(Controller))).ToList();
                foreach (MethodInfo m in methods)
                {
                    var ca = new ControllerAndActions();
                    // Replace removes every occurrence of "Controller", not only the suffix; for
                    // example, "AuthorityBookController" becomes "AuthorityBook".
                    ca.ControllerName = t.Name.Replace("Controller", "");
                    ca.Action = m.Name;
                    var post = m.GetCustomAttribute<HttpPostAttribute>();
                    if (post != null)
                    {
                        ca.IsPost = true;
                    }
                    var get = m.GetCustomAttribute<HttpGetAttribute>();
                    if (get!=null)
                    {
                        ca.IsGet = true;
                    }
                    // Only a declared return type whose direct base is ViewResultBase, such as
                    // ViewResult, passes here. ActionResult and Task<ActionResult> returns fall
                    // through to the view-file check.
                    ca.IsPage = m.ReturnType.BaseType == typeof(ViewResultBase);
                    ca.IsPage = ca.IsPage || HasPage(ca.ControllerName, m.Name);
                    Cand.Add(ca);

                }
            }
            return Json(Cand, JsonRequestBehavior.AllowGet);
        }
        //获取当前应用程序域中所有控制器的类型（存于一个List中）
        private List<Type> GetControllers()
        {
            Type[] types;
            List<Type> controllers = new List<Type>();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly a in assemblies)
            {
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // When some types fail to load, the types that did load are still scanned
                    // rather than skipping the whole assembly.
                    types = e.Types.Where(t => t != null).ToArray();
                }
                //循环每个类型，并判断是否该类型是否继承了Controller类
                controllers.AddRange(types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Controller))).ToList());
            }
            return controllers;
        }

        private bool HasPage(string controller, string action)
        {
            // Names coming from GetPages have already lost "Controller", so this repeat changes
            // nothing for them.
            controller = controller.Replace("Controller", "");
            
            try
            {
                // AccessDenied is excluded by name, so a view file can never mark it as a page.
                if (controller== "AuthorityBook"&&action== "AccessDenied")
                {
                    return false;
                }
                // MapPath gives the physical Views folder. For Home and Index the checks are
                // Views/Home/Index.cshtml, then Views/Home/Index.html.
                var path = Server.MapPath("~/Views/");
                path = path + controller + "/" + action;
                if (System.IO.File.Exists(path+".cshtml"))
                    return true;
                if (System.IO.File.Exists(path + ".html"))
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// GetPages serializes these entries to JSON. IsGet and IsPost start false, so an action with
    /// neither attribute reports both false.
    /// </summary>
    public class ControllerAndActions
    {
        public string ControllerName { get; set; }
        public string Action { get; set; }

        public bool IsPage { get; set; }
        public bool IsPost { get; set; }
        public bool IsGet { get; set; }
    }
}
