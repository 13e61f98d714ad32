// Stand-in for Windows authentication, which Mono lacks: takes the user name (DOMAIN\user)
// from the request's Basic credentials as the identity; without them the request stays anonymous.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace AuthorityCentral.Stubs
{
    public class WindowsSignIn : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) =>
            {
                var header = app.Context.Request.Headers["Authorization"];
                if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    return;
                var name = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
                app.Context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
            };
        }

        public void Dispose() { }
    }
}
