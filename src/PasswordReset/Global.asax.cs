/*
 * Sets up the MVC application at start: registers global filters, leaves .axd handler requests
 * unrouted, and maps URLs to controller/action/id, defaulting to Account/Index.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace PasswordReset
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            SelfServiceRequest.FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Account", action = "Index", id = UrlParameter.Optional });
        }
    }
}
