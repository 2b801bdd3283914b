using System.Web.Mvc;
using System.Web.Routing;

namespace zenridex
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Sign-in sends users to "user"; views are looked up by the controller's name as written,
            // and this file system tells case.
            routes.MapRoute(name: "UserHome", url: "user", defaults: new { controller = "User", action = "Index" });
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
