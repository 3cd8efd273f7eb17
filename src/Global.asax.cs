/*
 * At start, log4net is configured from the app's config file, and one route sends a bare URL to
 * Patients/Search.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace FastPACSAdmin
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Patients", action = "Search", id = UrlParameter.Optional });
        }
    }
}
