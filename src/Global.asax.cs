using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace SOLDANO.AuthorityCentral
{
    /// <summary>What a host MVC application supplies: the default route and the start of AuthorityCentral.</summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "AuthorityBook", action = "Index", id = UrlParameter.Optional });
            AutorityCentral.Initialization("AuthorityCentral");
        }
    }
}
